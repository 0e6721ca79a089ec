/*
 * Mirrors the six-byte header that starts an .ico file.
 */
using System;

namespace DorreTix
{
    /// <summary>
    /// Define ICONDIR
    /// </summary>
    public struct ICONDIR
    {
        public UInt16 idReserved;
        public UInt16 idType;
        public UInt16 idCount;
    }
}
