// Stand-in for the installation's DreamShield data layer (see README): a hierarchical database of
// entries with fields, blobs, property sub-entries and hard links, stored as one XML file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DreamShield.Data.Implementations.Luna;
using DreamShield.Data.IO;

namespace DreamShield.Data
{
    /// <summary>
    /// How LunaDatabaseFactory.LoadFile opens a file: ReadWriteForce needs the file, OpenOrCreate
    /// starts empty when it is missing.
    /// </summary>
    public enum DatabaseOpenFileMode { ReadWriteForce, OpenOrCreate }

    /// <summary>
    /// An object that writes itself to its own file.
    /// </summary>
    public interface IComitable
    {
        void Commit();
    }

    /// <summary>
    /// An object with a name that can be changed.
    /// </summary>
    public interface INamableObject
    {
        string Name { get; set; }
    }

    /// <summary>
    /// An object that tells before it is deleted.
    /// </summary>
    public interface IDatabaseDeletable
    {
        event EventHandler OnBeforeDelete;
    }

    /// <summary>
    /// A database: one tree of entries, written whole on Commit.
    /// </summary>
    public interface IDatabase : IComitable, IDisposable
    {
        IDataEntry RootKey { get; }
        void Commit(string fileName, bool canOverwrite);
        void Commit(IStreamObject stream);
        void ReadSourceComplete();
        void Close();
    }

    /// <summary>
    /// An entry of a database: named children, property sub-entries and fields.
    /// </summary>
    public interface IDataEntry : INamableObject, IDatabaseDeletable
    {
        string FullName { get; }
        IDatabase ParentDatabase { get; }
        IDataEntry Child(string path);
        IDataEntry Child(string path, bool canCreate);
        bool ChildExists(string name);
        string[] ChildNames { get; }
        IDataEntry Property(string path);
        DataField this[string name] { get; }
        bool FieldExists(string name);
        DataField ValueField { get; }
        void ClearAll();
        string HardLinkTarget { get; set; }
        bool IsAccessingHardLink { get; }
        IDataEntry HardLinkTargetEntry { get; }
        void DeleteHardLink();
        bool DeleteKeyOnDeleteLink { get; set; }
        bool DisableHardLinkRedirect { get; set; }
    }

    /// <summary>
    /// A field of an entry: a text value and a blob.
    /// </summary>
    public class DataField
    {
        internal string value;
        internal MemoryStream blob;
        private StreamCounterOverrider blobStream;

        /// <summary>
        /// The stored text, null when unset.
        /// </summary>
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public bool IsNullValue { get { return value == null; } }

        public void setValue<T>(T v) { value = ValueText.ToText(v); }

        public T getValue<T>() { return (T)ValueText.FromText(value, typeof(T)); }

        /// <summary>
        /// The blob kept in the field; the same stream object on every read.
        /// </summary>
        public IStreamObject BlobStream
        {
            get
            {
                if (blob == null) blob = new MemoryStream();
                if (blobStream == null) blobStream = new StreamCounterOverrider(blob);
                return blobStream;
            }
        }

        internal bool Stored { get { return value != null || blob != null; } }
    }

    /// <summary>
    /// The one entry class of the data layer. A hard-linked entry reads and writes through to its
    /// target unless DisableHardLinkRedirect is set.
    /// </summary>
    public class DataEntry : IDataEntry
    {
        /// <summary>
        /// Marks a property sub-entry in a FullName.
        /// </summary>
        internal const string PropertyMark = "?";

        private string name;
        internal DataEntry parent;
        internal bool isProperty;
        internal LunaDatabase database;
        internal readonly List<DataEntry> children = new List<DataEntry>();
        internal readonly List<DataEntry> properties = new List<DataEntry>();
        internal readonly Dictionary<string, DataField> fields = new Dictionary<string, DataField>(StringComparer.OrdinalIgnoreCase);
        internal string linkTarget;
        private bool deleteKeyOnDeleteLink, disableHardLinkRedirect;

        internal DataEntry(LunaDatabase database, DataEntry parent, string name, bool isProperty)
        {
            this.database = database;
            this.parent = parent;
            this.name = name;
            this.isProperty = isProperty;
        }

        public event EventHandler OnBeforeDelete;

        /// <summary>
        /// The entry that reads and writes go to: the link target, or this entry.
        /// </summary>
        internal DataEntry Target
        {
            get { return (IsAccessingHardLink && !disableHardLinkRedirect) ? (DataEntry)HardLinkTargetEntry : this; }
        }

        /// <summary>
        /// Setting the name renames the entry in its parent.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                if (parent != null && !string.Equals(name, value, StringComparison.OrdinalIgnoreCase)
                    && Find(isProperty ? parent.properties : parent.children, value) != null)
                    throw new ArgumentException("An entry named " + value + " already exists.");
                name = value;
            }
        }

        public string FullName
        {
            get { return parent == null ? "" : parent.FullName + "/" + (isProperty ? PropertyMark : "") + name; }
        }

        public IDatabase ParentDatabase { get { return database; } }

        public IDataEntry Child(string path) { return Child(path, true); }

        public IDataEntry Child(string path, bool canCreate) { return Target.Walk(path, canCreate, false); }

        public bool ChildExists(string name) { return Find(Target.children, name) != null; }

        public string[] ChildNames { get { return Target.children.Select(c => c.name).ToArray(); } }

        /// <summary>
        /// The first part of the path names a property sub-entry; the rest are its children.
        /// </summary>
        public IDataEntry Property(string path) { return Target.Walk(path, true, true); }

        private DataEntry Walk(string path, bool canCreate, bool property)
        {
            DataEntry cur = this;
            foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                cur = cur.Target;
                List<DataEntry> list = property ? cur.properties : cur.children;
                DataEntry next = Find(list, part);
                if (next == null)
                {
                    if (!canCreate) throw new KeyNotFoundException(FullName + "/" + path);
                    next = new DataEntry(database, cur, part, property);
                    list.Add(next);
                }
                cur = next;
                property = false;
            }
            return cur;
        }

        internal static DataEntry Find(List<DataEntry> list, string name)
        {
            return list.Find(e => string.Equals(e.name, name, StringComparison.OrdinalIgnoreCase));
        }

        public DataField this[string name]
        {
            get
            {
                DataEntry t = Target;
                DataField f;
                if (!t.fields.TryGetValue(name, out f)) t.fields[name] = f = new DataField();
                return f;
            }
        }

        public bool FieldExists(string name)
        {
            DataField f;
            return Target.fields.TryGetValue(name, out f) && f.Stored;
        }

        public DataField ValueField { get { return this[""]; } }

        public void ClearAll()
        {
            DataEntry t = Target;
            t.fields.Clear();
            t.children.Clear();
            t.properties.Clear();
        }

        /// <summary>
        /// The FullName of the entry this one links to, null for a plain entry.
        /// </summary>
        public string HardLinkTarget
        {
            get { return linkTarget; }
            set { linkTarget = value; }
        }

        public bool IsAccessingHardLink { get { return linkTarget != null; } }

        public IDataEntry HardLinkTargetEntry
        {
            get { return linkTarget == null ? null : ((DataEntry)database.RootKey).Resolve(linkTarget); }
        }

        private DataEntry Resolve(string fullName)
        {
            DataEntry cur = this;
            foreach (string part in fullName.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                bool property = part.StartsWith(PropertyMark, StringComparison.Ordinal);
                cur = Find(property ? cur.properties : cur.children, property ? part.Substring(PropertyMark.Length) : part);
                if (cur == null) throw new KeyNotFoundException(fullName);
            }
            return cur;
        }

        /// <summary>
        /// Removes the link; the entry itself goes too when DeleteKeyOnDeleteLink is set.
        /// </summary>
        public void DeleteHardLink()
        {
            linkTarget = null;
            if (deleteKeyOnDeleteLink) Delete();
        }

        public bool DeleteKeyOnDeleteLink
        {
            get { return deleteKeyOnDeleteLink; }
            set { deleteKeyOnDeleteLink = value; }
        }

        public bool DisableHardLinkRedirect
        {
            get { return disableHardLinkRedirect; }
            set { disableHardLinkRedirect = value; }
        }

        /// <summary>
        /// Raises OnBeforeDelete and removes the entry from its parent.
        /// </summary>
        internal void Delete()
        {
            if (OnBeforeDelete != null) OnBeforeDelete(this, EventArgs.Empty);
            if (parent != null) (isProperty ? parent.properties : parent.children).Remove(this);
        }

        /// <summary>
        /// Copies fields, links, properties and children of source into target, overwriting
        /// fields that both hold.
        /// </summary>
        internal static void Copy(DataEntry source, DataEntry target, bool fields, bool children, bool properties, bool blobs, bool links)
        {
            if (links && source.linkTarget != null)
            {
                target.linkTarget = source.linkTarget;
                target.deleteKeyOnDeleteLink = source.deleteKeyOnDeleteLink;
                target.disableHardLinkRedirect = source.disableHardLinkRedirect;
            }
            if (fields)
                foreach (var f in source.fields)
                {
                    if (!f.Value.Stored) continue;
                    DataField t = target.DirectField(f.Key);
                    t.value = f.Value.value;
                    if (blobs && f.Value.blob != null)
                    {
                        t.BlobStream.SetLength(0);
                        t.blob.Write(f.Value.blob.ToArray(), 0, (int)f.Value.blob.Length);
                        t.blob.Position = 0;
                    }
                }
            if (properties)
                foreach (DataEntry p in source.properties)
                    Copy(p, target.Walk(p.name, true, true), fields, children, properties, blobs, links);
            if (children)
                foreach (DataEntry c in source.children)
                    Copy(c, target.Walk(c.name, true, false), fields, children, properties, blobs, links);
        }

        private DataField DirectField(string name)
        {
            DataField f;
            if (!fields.TryGetValue(name, out f)) fields[name] = f = new DataField();
            return f;
        }

        internal XElement ToXml(string tag)
        {
            var x = new XElement(tag, new XAttribute("n", name));
            if (linkTarget != null)
                x.Add(new XAttribute("link", linkTarget), new XAttribute("dk", deleteKeyOnDeleteLink), new XAttribute("nr", disableHardLinkRedirect));
            foreach (var f in fields.Where(f => f.Value.Stored))
                x.Add(new XElement("f", new XAttribute("n", f.Key),
                    f.Value.value == null ? null : new XAttribute("v", f.Value.value),
                    f.Value.blob == null ? null : new XAttribute("b", Convert.ToBase64String(f.Value.blob.ToArray()))));
            foreach (DataEntry p in properties) x.Add(p.ToXml("p"));
            foreach (DataEntry c in children) x.Add(c.ToXml("e"));
            return x;
        }

        internal void FromXml(XElement x)
        {
            linkTarget = (string)x.Attribute("link");
            deleteKeyOnDeleteLink = (bool?)x.Attribute("dk") ?? false;
            disableHardLinkRedirect = (bool?)x.Attribute("nr") ?? false;
            foreach (XElement e in x.Elements())
            {
                string n = (string)e.Attribute("n");
                if (e.Name == "f")
                {
                    DataField f = DirectField(n);
                    f.value = (string)e.Attribute("v");
                    if (e.Attribute("b") != null)
                    {
                        byte[] b = Convert.FromBase64String((string)e.Attribute("b"));
                        f.BlobStream.Write(b, 0, b.Length);
                        f.blob.Position = 0;
                    }
                }
                else
                {
                    var child = new DataEntry(database, this, n, e.Name == "p");
                    (child.isProperty ? properties : children).Add(child);
                    child.FromXml(e);
                }
            }
        }
    }

    /// <summary>
    /// An entry outside any database.
    /// </summary>
    public class FlatDataEntry : DataEntry
    {
        public FlatDataEntry(string name) : base(null, null, name, false) { }
    }

    /// <summary>
    /// The text form of the values kept in fields.
    /// </summary>
    internal static class ValueText
    {
        public static string ToText(object v)
        {
            if (v == null) return null;
            if (v is DateTime) return ((DateTime)v).ToString("o", CultureInfo.InvariantCulture);
            if (v is DoubleVersion) return ((DoubleVersion)v).ToText();
            if (v is IConvertible) return Convert.ToString(v, CultureInfo.InvariantCulture);
            return v.ToString();
        }

        public static object FromText(string s, Type type)
        {
            if (s == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return s;
            if (type.IsEnum) return Enum.Parse(type, s, true);
            if (type == typeof(DateTime)) return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(DoubleVersion)) return DoubleVersion.FromText(s);
            if (type == typeof(Guid) || type == typeof(Version)) return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(s);
            return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Reads field values without throwing.
    /// </summary>
    public static class DatabaseUtils
    {
        public static T SafeGetValue<T>(DataField field)
        {
            return SafeGetValue<T>(field, default(T));
        }

        public static T SafeGetValue<T>(DataField field, T defaultValue)
        {
            if (field.IsNullValue) return defaultValue;
            try { return field.getValue<T>(); }
            catch { return defaultValue; }
        }

        /// <summary>
        /// With storeDefault, a field that holds no value gets the default stored in it.
        /// </summary>
        public static T SafeGetValue<T>(DataField field, T defaultValue, bool storeDefault)
        {
            if (storeDefault && field.IsNullValue) field.setValue<T>(defaultValue);
            return SafeGetValue<T>(field, defaultValue);
        }

        public static bool SafeGetBool(DataField field, bool defaultValue)
        {
            return SafeGetValue<bool>(field, defaultValue);
        }

        /// <summary>
        /// Copies the whole source database into the target, after emptying the target when
        /// clearTarget is set.
        /// </summary>
        public static void Merge(IDatabase source, IDatabase target, bool fields, bool children, bool properties, bool blobs, bool links, bool clearTarget)
        {
            if (clearTarget) target.RootKey.ClearAll();
            DataEntry.Copy((DataEntry)source.RootKey, (DataEntry)target.RootKey, fields, children, properties, blobs, links);
        }

        /// <summary>
        /// Copies the database's own fields, those of its root entry, into the target.
        /// </summary>
        public static void UpdateInternalDatabaseFields(IDatabase source, IDatabase target)
        {
            DataEntry.Copy((DataEntry)source.RootKey, (DataEntry)target.RootKey, true, false, false, true, false);
        }
    }

    /// <summary>
    /// A version of four parts; every change raises Modified.
    /// </summary>
    public class DoubleVersion : IComparable<DoubleVersion>
    {
        private double[] parts = new double[4];

        public event EventHandler Modified;

        public DoubleVersion(int major, int minor, int build, int revision)
        {
            parts = new double[] { major, minor, build, revision };
        }

        private double Get(int i) { return parts[i]; }

        private void Set(int i, double v)
        {
            parts[i] = v;
            if (Modified != null) Modified(this, EventArgs.Empty);
        }

        public double Major { get { return Get(0); } set { Set(0, value); } }
        public double Minor { get { return Get(1); } set { Set(1, value); } }
        public double Build { get { return Get(2); } set { Set(2, value); } }
        public double Revision { get { return Get(3); } set { Set(3, value); } }

        public int Std_Major { get { return (int)Major; } set { Major = value; } }
        public int Std_Minor { get { return (int)Minor; } set { Minor = value; } }
        public int Std_Build { get { return (int)Build; } set { Build = value; } }
        public int Std_Revision { get { return (int)Revision; } set { Revision = value; } }

        public Version StandardVersion
        {
            get { return new Version(Std_Major, Std_Minor, Std_Build, Std_Revision); }
        }

        /// <summary>
        /// Builds a version from the legacy Version and MinorVersion numbers.
        /// </summary>
        public static DoubleVersion BuildFromLegacy(double version, double minorVersion)
        {
            var v = new DoubleVersion(0, 0, 0, 0);
            v.parts[0] = version;
            v.parts[1] = minorVersion;
            return v;
        }

        public int CompareTo(DoubleVersion other)
        {
            if (other == null) return 1;
            for (int i = 0; i < 4; i++)
                if (parts[i] != other.parts[i]) return parts[i].CompareTo(other.parts[i]);
            return 0;
        }

        public override bool Equals(object obj)
        {
            return CompareTo(obj as DoubleVersion) == 0;
        }

        public override int GetHashCode()
        {
            return ToText().GetHashCode();
        }

        public override string ToString()
        {
            return string.Join(".", parts.Select(p => p.ToString(CultureInfo.InvariantCulture)));
        }

        internal string ToText()
        {
            return string.Join(";", parts.Select(p => p.ToString("R", CultureInfo.InvariantCulture)));
        }

        internal static DoubleVersion FromText(string s)
        {
            var v = new DoubleVersion(0, 0, 0, 0);
            v.parts = s.Split(';').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return v;
        }
    }

    /// <summary>
    /// Saves a DataTable's columns, their types and its rows under an entry, and loads them back.
    /// </summary>
    public class EntryDataTableProvider
    {
        public void SaveDataTable(IDataEntry key, DataTable table)
        {
            key.ClearAll();
            IDataEntry columns = key.Child("Columns"), rows = key.Child("Rows");
            for (int i = 0; i < table.Columns.Count; i++)
            {
                IDataEntry c = columns.Child(i.ToString());
                c["Name"].Value = table.Columns[i].ColumnName;
                c["Type"].Value = table.Columns[i].DataType.FullName + ", " + table.Columns[i].DataType.Assembly.GetName().Name;
            }
            for (int r = 0; r < table.Rows.Count; r++)
            {
                IDataEntry row = rows.Child(r.ToString());
                foreach (DataColumn c in table.Columns)
                    if (table.Rows[r][c] != DBNull.Value) row[c.ColumnName].Value = ValueText.ToText(table.Rows[r][c]);
            }
        }

        public void LoadDataTable(IDataEntry key, DataTable table)
        {
            IDataEntry columns = key.Child("Columns"), rows = key.Child("Rows");
            foreach (string n in columns.ChildNames)
            {
                IDataEntry c = columns.Child(n);
                if (!table.Columns.Contains(c["Name"].Value))
                    table.Columns.Add(c["Name"].Value, Type.GetType(c["Type"].Value, true));
            }
            foreach (string n in rows.ChildNames)
            {
                IDataEntry row = rows.Child(n);
                DataRow r = table.NewRow();
                foreach (DataColumn c in table.Columns)
                    if (row.FieldExists(c.ColumnName)) r[c] = ValueText.FromText(row[c.ColumnName].Value, c.DataType);
                table.Rows.Add(r);
            }
        }
    }
}

namespace DreamShield.Data.Collections
{
    /// <summary>
    /// A string compared without case, for dictionary keys.
    /// </summary>
    public class NotCaseSensitiveString
    {
        private readonly string value;

        public NotCaseSensitiveString(string value) { this.value = value; }

        public static implicit operator NotCaseSensitiveString(string value) { return value == null ? null : new NotCaseSensitiveString(value); }

        public static implicit operator string(NotCaseSensitiveString value) { return value == null ? null : value.value; }

        public override bool Equals(object obj)
        {
            var o = obj as NotCaseSensitiveString;
            return o != null && string.Equals(value, o.value, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode() { return StringComparer.OrdinalIgnoreCase.GetHashCode(value); }

        public override string ToString() { return value; }
    }

    /// <summary>
    /// A list of entries under one entry, named by their index.
    /// </summary>
    public class DataEntryList
    {
        private readonly IDataEntry key;

        public DataEntryList(IDataEntry key) { this.key = key; }

        public IDataEntry Add()
        {
            int i = key.ChildNames.Length;
            while (key.ChildExists(i.ToString())) i++;
            return key.Child(i.ToString());
        }
    }
}

namespace DreamShield.Data.Implementations.Luna
{
    /// <summary>
    /// Creates and opens databases.
    /// </summary>
    public class LunaDatabaseFactory
    {
        public static LunaDatabaseFactory Factory { get; } = new LunaDatabaseFactory();

        /// <summary>
        /// A database in memory, with no file of its own.
        /// </summary>
        public IDatabase Create() { return new LunaDatabase(null); }

        /// <summary>
        /// A new empty database that Commit() writes to fileName.
        /// </summary>
        public IDatabase Create(string fileName, bool overwrite)
        {
            if (!overwrite && File.Exists(fileName)) throw new IOException("The file " + fileName + " already exists.");
            return new LunaDatabase(fileName);
        }

        public IDatabase LoadFile(string fileName, DatabaseOpenFileMode mode)
        {
            var db = new LunaDatabase(fileName);
            if (mode == DatabaseOpenFileMode.ReadWriteForce || File.Exists(fileName))
                db.Load(XDocument.Load(fileName));
            return db;
        }
    }

    /// <summary>
    /// A database held in memory and written whole, as XML, on Commit.
    /// </summary>
    public class LunaDatabase : IDatabase
    {
        private string fileName;
        private DataEntry root;

        internal LunaDatabase(string fileName)
        {
            this.fileName = fileName;
            root = new DataEntry(this, null, "", false);
        }

        internal void Load(XDocument doc) { root.FromXml(doc.Root); }

        public IDataEntry RootKey { get { return root; } }

        public void Commit() { Commit(fileName, true); }

        public void Commit(string fileName, bool canOverwrite)
        {
            if (!canOverwrite && File.Exists(fileName)) throw new IOException("The file " + fileName + " already exists.");
            using (var fs = new FileStream(fileName, FileMode.Create)) Save(fs);
        }

        public void Commit(IStreamObject stream)
        {
            Save(new StreamObjectContainer(stream));
            stream.Flush();
        }

        private void Save(Stream stream)
        {
            new XDocument(root.ToXml("db")).Save(stream);
        }

        /// <summary>
        /// The whole file is read when it is opened, so nothing is left to read.
        /// </summary>
        public void ReadSourceComplete() { }

        public void Close() { fileName = null; }

        public void Dispose() { Close(); }
    }
}
