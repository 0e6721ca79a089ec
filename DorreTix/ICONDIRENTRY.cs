/*
 * Mirrors a 16-byte .ico directory entry; dwImageOffset is the image's byte position in the file,
 * unlike the nID of GRPICONDIRENTRY.
 */
using System;

namespace DorreTix
{
    /// <summary>
    /// Define ICONDIRENTRY
    /// </summary>
    public struct ICONDIRENTRY
    {
        public Byte bWidth;
        public Byte bHeight;
        public Byte bColorCount;
        public Byte bReserved;
        public UInt16 wPlanes;
        public UInt16 wBitCount;
        public UInt32 dwBytesInRes;
        public UInt32 dwImageOffset;
    }
}
