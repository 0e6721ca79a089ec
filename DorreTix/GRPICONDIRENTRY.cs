/*
 * Mirrors an icon group resource entry. Pack = 2 keeps it at 14 bytes instead of 16, matching the
 * resource format, where nID replaces the file offset.
 */
using System;
using System.Runtime.InteropServices;

namespace DorreTix
{
    /// <summary>
    /// Define GRPICONDIRENTRY.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct GRPICONDIRENTRY
    {
        public Byte bWidth;
        public Byte bHeight;
        public Byte bColorCount;
        public Byte bReserved;
        public UInt16 wPlanes;
        public UInt16 wBitCount;
        public UInt32 dwBytesInRes;
        public UInt16 nID;

    }
}
