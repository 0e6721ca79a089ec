// Stand-in for the installation's DreamShield virtual file system (see README): directories and
// files kept as entries of a database, file data in a blob, compressed with GZip or LZMA.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DreamShield.Data;
using DreamShield.Data.IO;
using DreamShield.Deployment;
using DreamShield.Luna.BaseTypes;
using SharpCompress.Compressors.LZMA;

namespace DreamShield.IO.Utils.VFS
{
    /// <summary>
    /// How GetFile opens a file; each mode makes the file when it is absent and none empties it.
    /// </summary>
    public enum FileOpenMode { Open, OpenOrCreate, Create }

    /// <summary>
    /// How Merge treats elements that the target already holds.
    /// </summary>
    public enum OverwriteMode { Overwrite }

    public interface IVFSIOImage
    {
        IVFSDirectory RootDrive { get; }
    }

    public interface IVFSElement
    {
        string Name { get; }
        string FullName { get; }
        string FullNameFrom(IVFSDirectory root);
        string FullNameFrom(IVFSDirectory root, bool leadingSeparator);
        IVFSElement ParentElement { get; }
        IDataEntry Meta { get; }
        FileAttributes Attributes { get; set; }
        DateTime CreationDate { get; set; }
    }

    public interface IVFSDirectory : IVFSElement
    {
        IVFSDirectory GetDirectory(string path, bool create);
        IVFSDirectory[] Directories { get; }
        IVFSFile[] Files { get; }
        string[] FileNames { get; }
        IVFSFile GetFile(string path, FileOpenMode mode);
        bool FileExists(string path);
        bool DirectoryExists(string path);
        bool FileOrDirectoryExists(string name);
        void Merge(IVFSDirectory target, OverwriteMode mode, MTBufferUtils.CopyStreamsCallBackFunction progress);
    }

    public interface IVFSFile : IVFSElement
    {
        IStreamObject OpenData(bool readOnly);
        bool SupportCompression { get; }
        CompressionMethod CompressionMethod { get; set; }
    }

    /// <summary>
    /// A file system image whose root directory is an entry; the same entry always gives the
    /// same element object.
    /// </summary>
    public class StdVFSIOImage : IVFSIOImage
    {
        internal readonly DataEntry root;
        private readonly Dictionary<DataEntry, VFSElement> elements = new Dictionary<DataEntry, VFSElement>();

        public StdVFSIOImage(IDataEntry entry) { root = (DataEntry)entry; }

        public IVFSDirectory RootDrive { get { return (IVFSDirectory)Element(root); } }

        internal VFSElement Element(DataEntry entry)
        {
            VFSElement e;
            if (!elements.TryGetValue(entry, out e))
                elements[entry] = e = (entry == root || entry["Type"].Value == "D") ? (VFSElement)new VFSDirectory(this, entry) : new VFSFile(this, entry);
            return e;
        }
    }

    internal abstract class VFSElement : IVFSElement
    {
        protected readonly StdVFSIOImage image;
        internal readonly DataEntry entry;

        protected VFSElement(StdVFSIOImage image, DataEntry entry)
        {
            this.image = image;
            this.entry = entry;
        }

        public string Name { get { return entry.Name; } }

        public string FullName { get { return FullNameFrom(image.RootDrive, true); } }

        public string FullNameFrom(IVFSDirectory root) { return FullNameFrom(root, true); }

        /// <summary>
        /// The '/'-separated path of this element below root.
        /// </summary>
        public string FullNameFrom(IVFSDirectory root, bool leadingSeparator)
        {
            var names = new List<string>();
            for (IVFSElement e = this; e != null && e != root; e = e.ParentElement) names.Insert(0, e.Name);
            return (leadingSeparator ? "/" : "") + string.Join("/", names);
        }

        public IVFSElement ParentElement
        {
            get { return entry == image.root ? null : image.Element(entry.parent); }
        }

        public IDataEntry Meta { get { return entry.Property("Meta"); } }

        public FileAttributes Attributes
        {
            get { return DatabaseUtils.SafeGetValue<FileAttributes>(entry["Attributes"]); }
            set { entry["Attributes"].setValue<FileAttributes>(value); }
        }

        public DateTime CreationDate
        {
            get { return DatabaseUtils.SafeGetValue<DateTime>(entry["CreationDate"]); }
            set { entry["CreationDate"].setValue<DateTime>(value); }
        }
    }

    internal class VFSDirectory : VFSElement, IVFSDirectory
    {
        public VFSDirectory(StdVFSIOImage image, DataEntry entry) : base(image, entry) { }

        /// <summary>
        /// The element at a '/' or '\' separated path, made when create is set; null when absent.
        /// </summary>
        private VFSElement Walk(string path, bool create, bool file)
        {
            string[] parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            VFSElement cur = this;
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                if (!(cur is VFSDirectory)) return null;
                if (!cur.entry.ChildExists(parts[i]))
                {
                    if (!create) return null;
                    cur.entry.Child(parts[i])["Type"].Value = (last && file) ? "F" : "D";
                }
                cur = image.Element((DataEntry)cur.entry.Child(parts[i]));
            }
            return cur;
        }

        public IVFSDirectory GetDirectory(string path, bool create)
        {
            VFSElement e = Walk(path, create, false);
            if (e != null && !(e is IVFSDirectory)) throw new IOException(path + " is a file.");
            return (IVFSDirectory)e;
        }

        private VFSElement[] Elements { get { return entry.ChildNames.Select(n => image.Element((DataEntry)entry.Child(n))).ToArray(); } }

        public IVFSDirectory[] Directories { get { return Elements.OfType<IVFSDirectory>().ToArray(); } }

        public IVFSFile[] Files { get { return Elements.OfType<IVFSFile>().ToArray(); } }

        public string[] FileNames { get { return Files.Select(f => f.Name).ToArray(); } }

        public IVFSFile GetFile(string path, FileOpenMode mode)
        {
            VFSElement e = Walk(path, true, true);
            if (!(e is IVFSFile)) throw new IOException(path + " is a directory.");
            return (IVFSFile)e;
        }

        public bool FileExists(string path) { return Walk(path, false, true) is IVFSFile; }

        public bool DirectoryExists(string path) { return Walk(path, false, false) is IVFSDirectory; }

        public bool FileOrDirectoryExists(string name) { return Walk(name, false, false) != null; }

        /// <summary>
        /// Copies every element of this directory, with its data and meta, into target.
        /// </summary>
        public void Merge(IVFSDirectory target, OverwriteMode mode, MTBufferUtils.CopyStreamsCallBackFunction progress)
        {
            DataEntry t = ((VFSElement)target).entry;
            foreach (string n in entry.ChildNames)
                DataEntry.Copy((DataEntry)entry.Child(n), (DataEntry)t.Child(n), true, true, true, true, true);
        }
    }

    internal class VFSFile : VFSElement, IVFSFile
    {
        public VFSFile(StdVFSIOImage image, DataEntry entry) : base(image, entry) { }

        public bool SupportCompression { get { return true; } }

        /// <summary>
        /// Changing the method recompresses the data already stored.
        /// </summary>
        public CompressionMethod CompressionMethod
        {
            get { return DatabaseUtils.SafeGetValue<CompressionMethod>(entry["Compression"]); }
            set
            {
                byte[] data = Read();
                entry["Compression"].setValue<CompressionMethod>(value);
                Store(data);
            }
        }

        /// <summary>
        /// The file's bytes, uncompressed.
        /// </summary>
        internal byte[] Read()
        {
            IStreamObject blob = entry["Data"].BlobStream;
            byte[] stored = new byte[blob.Length];
            blob.Position = 0;
            blob.Read(stored, 0, stored.Length);
            if (stored.Length == 0) return stored;
            var output = new MemoryStream();
            switch (CompressionMethod)
            {
                case CompressionMethod.GZip:
                    using (var z = new GZipStream(new MemoryStream(stored), CompressionMode.Decompress)) z.CopyTo(output);
                    break;
                case CompressionMethod.LZMA:
                    var props = stored.Take(5).ToArray();
                    long size = BitConverter.ToInt64(stored, 5);
                    new LzmaStream(props, new MemoryStream(stored, 13, stored.Length - 13), stored.Length - 13, size).CopyTo(output);
                    break;
                default:
                    return stored;
            }
            return output.ToArray();
        }

        internal void Store(byte[] data)
        {
            var output = new MemoryStream();
            // No data is kept as no bytes, whatever the method; Read gives it back as it is.
            switch (data.Length == 0 ? CompressionMethod.None : CompressionMethod)
            {
                case CompressionMethod.GZip:
                    using (var z = new GZipStream(output, CompressionMode.Compress, true)) z.Write(data, 0, data.Length);
                    break;
                case CompressionMethod.LZMA:
                    using (var z = new LzmaStream(new LzmaEncoderProperties(), false, output))
                    {
                        output.Write(z.Properties, 0, z.Properties.Length);
                        output.Write(BitConverter.GetBytes((long)data.Length), 0, 8);
                        z.Write(data, 0, data.Length);
                    }
                    break;
                default:
                    output.Write(data, 0, data.Length);
                    break;
            }
            byte[] bytes = output.ToArray();
            IStreamObject blob = entry["Data"].BlobStream;
            blob.SetLength(0);
            blob.Write(bytes, 0, bytes.Length);
            blob.Position = 0;
        }

        /// <summary>
        /// A stream over the file's bytes; unless readOnly, Flush and Dispose store them back.
        /// </summary>
        public IStreamObject OpenData(bool readOnly)
        {
            var content = new MemoryStream();
            byte[] data = Read();
            content.Write(data, 0, data.Length);
            content.Position = 0;
            return new FileData(this, content, readOnly);
        }

        private class FileData : StreamCounterOverrider
        {
            private readonly VFSFile file;
            private readonly bool readOnly;

            public FileData(VFSFile file, MemoryStream content, bool readOnly) : base(content)
            {
                this.file = file;
                this.readOnly = readOnly;
            }

            public override void Flush()
            {
                if (!readOnly) file.Store(((MemoryStream)stream).ToArray());
            }
        }
    }
}
