using System.IO;

namespace DorreTix
{
    /// <summary>
    /// An .ico file read into its entries and image bytes, to be written as icon resources.
    /// </summary>
    public class IconFile
    {
        private ICONDIR iconDir;
        private ICONDIRENTRY[] entries;
        private byte[][] images;

        /// <summary>
        /// Load an .ico file
        /// </summary>
        /// <param name="path">Icon file name</param>
        /// <exception cref="InvalidDataException">The file is not an icon</exception>
        public void Load(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                iconDir.idReserved = reader.ReadUInt16();
                iconDir.idType = reader.ReadUInt16();
                iconDir.idCount = reader.ReadUInt16();
                if (iconDir.idReserved != 0 || iconDir.idType != 1)
                    throw new InvalidDataException(path + " is not an icon file");
                entries = new ICONDIRENTRY[iconDir.idCount];
                for (int i = 0; i < entries.Length; i++)
                {
                    entries[i].bWidth = reader.ReadByte();
                    entries[i].bHeight = reader.ReadByte();
                    entries[i].bColorCount = reader.ReadByte();
                    entries[i].bReserved = reader.ReadByte();
                    entries[i].wPlanes = reader.ReadUInt16();
                    entries[i].wBitCount = reader.ReadUInt16();
                    entries[i].dwBytesInRes = reader.ReadUInt32();
                    entries[i].dwImageOffset = reader.ReadUInt32();
                }
                images = new byte[entries.Length][];
                for (int i = 0; i < entries.Length; i++)
                {
                    reader.BaseStream.Seek(entries[i].dwImageOffset, SeekOrigin.Begin);
                    images[i] = reader.ReadBytes((int)entries[i].dwBytesInRes);
                    if (images[i].Length != entries[i].dwBytesInRes)
                        throw new InvalidDataException(path + " is not an icon file");
                    if (entries[i].wPlanes == 0 || entries[i].wBitCount == 0)
                        ReadPlanesAndBitCount(ref entries[i], images[i]);
                }
            }
        }

        /// <summary>
        /// Take the planes and bit count of an entry from its image's BITMAPINFOHEADER
        /// </summary>
        /// <param name="entry">Icon entry</param>
        /// <param name="image">Image bytes</param>
        private static void ReadPlanesAndBitCount(ref ICONDIRENTRY entry, byte[] image)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(image)))
            {
                BITMAPINFOHEADER header = new BITMAPINFOHEADER();
                header.biSize = reader.ReadUInt32();
                // A PNG-compressed image starts with "\x89PNG" and has no BITMAPINFOHEADER, so its
                // entry keeps its values.
                if (header.biSize == 0x474E5089)
                    return;
                header.biWidth = reader.ReadInt32();
                header.biHeight = reader.ReadInt32();
                header.biPlanes = reader.ReadUInt16();
                header.biBitCount = reader.ReadUInt16();
                entry.wPlanes = header.biPlanes;
                entry.wBitCount = header.biBitCount;
            }
        }

        /// <summary>
        /// Number of images
        /// </summary>
        /// <returns>Image count</returns>
        public int GetImageCount()
        {
            return images.Length;
        }

        /// <summary>
        /// Image bytes, as written in an RT_ICON resource
        /// </summary>
        /// <param name="i">Image index</param>
        /// <returns>Image bytes</returns>
        public byte[] GetImageData(int i)
        {
            return images[i];
        }

        /// <summary>
        /// Create the RT_GROUP_ICON resource data
        /// </summary>
        /// <param name="baseId">Resource id of the first image; image i gets baseId + i</param>
        /// <returns>ICONDIR followed by one GRPICONDIRENTRY per image</returns>
        public byte[] CreateIconGroupData(uint baseId)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(iconDir.idReserved);
                writer.Write(iconDir.idType);
                writer.Write(iconDir.idCount);
                for (int i = 0; i < entries.Length; i++)
                {
                    GRPICONDIRENTRY entry = new GRPICONDIRENTRY();
                    entry.bWidth = entries[i].bWidth;
                    entry.bHeight = entries[i].bHeight;
                    entry.bColorCount = entries[i].bColorCount;
                    entry.bReserved = entries[i].bReserved;
                    entry.wPlanes = entries[i].wPlanes;
                    entry.wBitCount = entries[i].wBitCount;
                    entry.dwBytesInRes = entries[i].dwBytesInRes;
                    entry.nID = (ushort)(baseId + i);
                    writer.Write(entry.bWidth);
                    writer.Write(entry.bHeight);
                    writer.Write(entry.bColorCount);
                    writer.Write(entry.bReserved);
                    writer.Write(entry.wPlanes);
                    writer.Write(entry.wBitCount);
                    writer.Write(entry.dwBytesInRes);
                    writer.Write(entry.nID);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
