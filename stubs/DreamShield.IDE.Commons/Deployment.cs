// Stand-in for the installation's DreamShield deployment library (see README): installation
// packages, their components, CDs and medias, application packages and path helpers, all kept in
// databases of the data layer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using DreamShield.Data;
using DreamShield.Data.Collections;
using DreamShield.Data.Implementations.Luna;
using DreamShield.Data.IO;
using DreamShield.Data.Models;
using DreamShield.Deployment.Driver;
using DreamShield.Deployment.Installers.DreamPlugins;
using DreamShield.Deployment.Package;
using DreamShield.IO.Utils.Runtime;
using DreamShield.IO.Utils.VFS;

namespace DreamShield.Deployment
{
    /// <summary>
    /// How a file's data is stored.
    /// </summary>
    public enum CompressionMethod { None, GZip, LZMA }

    /// <summary>
    /// An object whose properties are fields of one entry, named after the property.
    /// </summary>
    public abstract class PackageEntryObject
    {
        protected readonly IDataEntry key;

        protected PackageEntryObject(IDataEntry key) { this.key = key; }

        protected T Get<T>([CallerMemberName] string name = null) { return DatabaseUtils.SafeGetValue<T>(key[name]); }

        protected void Set<T>(T value, [CallerMemberName] string name = null) { key[name].setValue<T>(value); }
    }

    /// <summary>
    /// Path helpers.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Separates the parts of a path that points outside the installed files.
        /// </summary>
        public const string ExtPathSeparator = "::";

        /// <summary>
        /// Replaces each {name} of the given pairs by its value, without regard to case.
        /// </summary>
        public static string ParsePath(string path, KeyValuePair<NotCaseSensitiveString, string>[] parts)
        {
            foreach (var p in parts)
                path = Regex.Replace(path, Regex.Escape("{" + (string)p.Key + "}"), p.Value.Replace("$", "$$"), RegexOptions.IgnoreCase);
            return path;
        }

        public static string CombinePaths(params string[] parts)
        {
            return parts.Aggregate(Path.Combine);
        }
    }

    /// <summary>
    /// Relative paths.
    /// </summary>
    public static class DSPathParser
    {
        /// <summary>
        /// The part of path below basePath, joined with the system separator or with '/'; path
        /// itself when it is not below basePath.
        /// </summary>
        public static string BuildRelativePath(string basePath, string path, bool useSystemSeparator, bool ignoreCase)
        {
            char[] seps = { '/', '\\' };
            string[] b = basePath.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            string[] p = path.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            StringComparison cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (p.Length < b.Length || b.Where((s, i) => !string.Equals(s, p[i], cmp)).Any()) return path;
            return string.Join(useSystemSeparator ? Path.DirectorySeparatorChar.ToString() : "/", p.Skip(b.Length));
        }
    }

    /// <summary>
    /// A committed package opened again to read what it is.
    /// </summary>
    public class ApplicationPackageInfo
    {
        public ApplicationPackageInfo(string path) { Package = new InstallationPackage(path, false, false); }

        public InstallationPackage Package { get; private set; }

        public bool IsMergeModule { get { return Package.CompiledForMergeModule; } }

        public Guid ProductGuid { get { return Package.ProductGuid; } }

        public void Close() { Package.Close(); }
    }
}

namespace DreamShield.Deployment.Helpers
{
    public static class ArgumentsHelper
    {
        public static void CheckNullArg(object arg, string name)
        {
            if (arg == null) throw new ArgumentNullException(name);
        }
    }
}

namespace DreamShield.Deployment.Installers.DreamPlugins
{
    /// <summary>
    /// The installer plug-ins engine that a media manager may be given.
    /// </summary>
    public class DreamPluginsEngine { }
}

namespace DreamShield.IO.Utils.Runtime
{
    /// <summary>
    /// The runtime assemblies of a package, in their own image.
    /// </summary>
    public class AssembliesRuntimePackage
    {
        public AssembliesRuntimePackage(IDataEntry key) { Archive = new StdVFSIOImage(key.Child("Archive")); }

        public IVFSIOImage Archive { get; private set; }
    }
}

namespace DreamShield.Deployment.Listers
{
    /// <summary>
    /// The meta data that the compiler puts on package files and directories.
    /// </summary>
    public class ListersComponentFilesUtils
    {
        /// <summary>
        /// Records where the file's bytes are: a media reference.
        /// </summary>
        public void AssignElementData(IVFSFile file, string mediaReference) { file.Meta["$data"].Value = mediaReference; }

        public void SetDefinedDirectory(IVFSDirectory dir, bool defined) { dir.Meta["$defined"].setValue<bool>(defined); }

        public void AssignTargetPath(IVFSElement element, string target) { element.Meta["$target"].Value = target; }

        public string RetrieveTargetPath(IVFSElement element) { return element.Meta["$target"].Value ?? ""; }
    }

    /// <summary>
    /// The files of one package component.
    /// </summary>
    public class ListersComponentFilesDescriptors
    {
        public ListersComponentFilesDescriptors(PackageComponent component) { }
    }
}

namespace DreamShield.Deployment.Package
{
    public enum ComponentUpdateMode { Normal, Update, Exclude, Delete }

    public enum MergeModuleEmbeddingMode { Ignored, External, Internal, ExternalLinked }

    /// <summary>
    /// An installation package: a database with the product's properties, CDs, runtime,
    /// components, medias and plug-ins.
    /// </summary>
    public class InstallationPackage : PackageEntryObject
    {
        /// <summary>
        /// A new package written to path on Commit, or, without createNew, the package at path.
        /// </summary>
        public InstallationPackage(string path, bool createNew, bool overwrite)
            : this(createNew ? LunaDatabaseFactory.Factory.Create(path, overwrite) : LunaDatabaseFactory.Factory.LoadFile(path, DatabaseOpenFileMode.ReadWriteForce)) { }

        private InstallationPackage(IDatabase database) : base(database.RootKey.Child("Package"))
        {
            Database = database;
            InstallationCDs = new InstallationCDDescriptorCollection(database.RootKey.Child("CDs"));
            RuntimePackage = new AssembliesRuntimePackage(database.RootKey.Child("Runtime"));
            PackageComponents = new PackageComponentsContainer(database.RootKey.Child("Components"));
        }

        public IDatabase Database { get; private set; }
        public InstallationCDDescriptorCollection InstallationCDs { get; private set; }
        public AssembliesRuntimePackage RuntimePackage { get; private set; }
        public PackageComponentsContainer PackageComponents { get; private set; }
        public IDataEntry PluginsKey { get { return Database.RootKey.Child("Plugins"); } }

        public void GenerateNewRegistrationID() { Set<Guid>(Guid.NewGuid(), "RegistrationID"); }

        public void Commit(string path) { Database.Commit(path, true); }

        public void Close() { Database.Close(); }

        public bool CompiledForMergeModule { get { return Get<bool>(); } set { Set(value); } }
        public bool CompiledForUpdate { get { return Get<bool>(); } set { Set(value); } }
        public string PackageName { get { return Get<string>(); } set { Set(value); } }
        public string PackageDefaultTargetDir { get { return Get<string>(); } set { Set(value); } }
        public string ProductAuthor { get { return Get<string>(); } set { Set(value); } }
        public string ProductCompany { get { return Get<string>(); } set { Set(value); } }
        public string ProductDescription { get { return Get<string>(); } set { Set(value); } }
        public Guid ProductGuid { get { return Get<Guid>(); } set { Set(value); } }
        public string ProductKeywords { get { return Get<string>(); } set { Set(value); } }
        public string ProductName { get { return Get<string>(); } set { Set(value); } }
        public string ProductUrl { get { return Get<string>(); } set { Set(value); } }
        public DoubleVersion ProductVersion { get { return Get<DoubleVersion>(); } set { Set(value); } }
        public bool CanOverwritePreviousInstallation { get { return Get<bool>(); } set { Set(value); } }
        public bool EnableCDCheck { get { return Get<bool>(); } set { Set(value); } }
        public bool EnablePrimaryFind_SearchDrives { get { return Get<bool>(); } set { Set(value); } }
        public bool PrimaryFind_OnlyCDs { get { return Get<bool>(); } set { Set(value); } }
        public bool PromptUserForMissingFile { get { return Get<bool>(); } set { Set(value); } }
        public Guid UpdateGuid { get { return Get<Guid>(); } set { Set(value); } }
        public DoubleVersion UpdateTargetProductVersion { get { return Get<DoubleVersion>(); } set { Set(value); } }
    }

    /// <summary>
    /// The components of a package, kept side by side and found by GUID.
    /// </summary>
    public class PackageComponentsContainer
    {
        private readonly IDataEntry key;
        private readonly Dictionary<IDataEntry, PackageComponent> components = new Dictionary<IDataEntry, PackageComponent>();

        public PackageComponentsContainer(IDataEntry key) { this.key = key; }

        /// <summary>
        /// The component, made when create is set; a missing one gives null, or throws with
        /// throwIfMissing.
        /// </summary>
        public PackageComponent Component(Guid guid, bool create, bool throwIfMissing)
        {
            if (!create && !key.ChildExists(guid.ToString()))
            {
                if (throwIfMissing) throw new KeyNotFoundException(guid.ToString());
                return null;
            }
            IDataEntry e = key.Child(guid.ToString());
            PackageComponent c;
            if (!components.TryGetValue(e, out c)) components[e] = c = new PackageComponent(this, e);
            return c;
        }

        public PackageComponent FindComponent(Guid guid) { return Component(guid, false, false); }

        public Guid RootComponentGuid
        {
            get { return DatabaseUtils.SafeGetValue<Guid>(key["RootComponentGuid"]); }
            set { key["RootComponentGuid"].setValue<Guid>(value); }
        }
    }

    /// <summary>
    /// A component of a package, with its files, elements, merge modules and child components.
    /// </summary>
    public class PackageComponent : PackageEntryObject
    {
        private readonly PackageComponentsContainer container;
        private IVFSIOImage files;

        internal PackageComponent(PackageComponentsContainer container, IDataEntry key) : base(key) { this.container = container; }

        public Guid ComponentGuid { get { return new Guid(key.Name); } }

        /// <summary>
        /// The child component, made and listed as a child when create is set.
        /// </summary>
        public PackageComponent Component(Guid guid, bool create)
        {
            PackageComponent c = container.Component(guid, create, false);
            if (c != null) key.Property("Childs").Child(guid.ToString());
            return c;
        }

        public Guid[] ChildComponents { get { return key.Property("Childs").ChildNames.Select(n => new Guid(n)).ToArray(); } }

        public IVFSDirectory InternalDirectory
        {
            get
            {
                if (files == null) files = new StdVFSIOImage(key.Property("Files"));
                return files.RootDrive;
            }
        }

        public IDataEntry ElementsKey { get { return key.Property("Elements"); } }

        public IDataEntry MergeModulesKey { get { return key.Property("MergeModules"); } }

        public PackageMergeModulesCollection MergeModules { get; private set; }

        public void LoadMergeModules() { MergeModules = new PackageMergeModulesCollection(MergeModulesKey); }

        public string ComponentName { get { return Get<string>(); } set { Set(value); } }
        public string ComponentDescription { get { return Get<string>(); } set { Set(value); } }
        public double ComponentVersion { get { return Get<double>(); } set { Set(value); } }
        public bool ComponentSelectable { get { return Get<bool>(); } set { Set(value); } }
        public bool ComponentSelectedByDefault { get { return Get<bool>(); } set { Set(value); } }
        public ComponentUpdateMode ComponentUpdateMode { get { return Get<ComponentUpdateMode>(); } set { Set(value); } }
        public long ComponentRequiredDiskSpace { get { return Get<long>(); } set { Set(value); } }
    }

    /// <summary>
    /// The merge modules embedded in a component, keyed by GUID.
    /// </summary>
    public class PackageMergeModulesCollection : CustomDbObjectCollection<Guid, PackageMergeModule>
    {
        public PackageMergeModulesCollection(IDataEntry key) : base(key) { }

        protected override PackageMergeModule protectedGetChild(IDataEntry child) { return new PackageMergeModule(child); }
        protected override NotCaseSensitiveString KeyToString(Guid key) { return key.ToString(); }
        protected override Guid StringToKey(NotCaseSensitiveString value) { return new Guid((string)value); }
    }

    /// <summary>
    /// A merge module embedded in a component: its GUID, mode and the module database's bytes.
    /// </summary>
    public class PackageMergeModule : PackageEntryObject
    {
        public PackageMergeModule(IDataEntry key) : base(key) { }

        public Guid ModuleGuid { get { return Get<Guid>(); } set { Set(value); } }
        public MergeModuleEmbeddingMode EmbeddingMode { get { return Get<MergeModuleEmbeddingMode>(); } set { Set(value); } }
        public IStreamObject ModuleRawData { get { return key["ModuleRawData"].BlobStream; } }
    }
}

namespace DreamShield.Deployment.Driver
{
    /// <summary>
    /// The description of one CD.
    /// </summary>
    public class InstallationCDDescriptor : PackageEntryObject
    {
        public InstallationCDDescriptor(IDataEntry key) : base(key) { }

        public string CDName { get { return Get<string>(); } set { Set(value); } }
        public string CDTitle { get { return Get<string>(); } set { Set(value); } }
        public string CDDescription { get { return Get<string>(); } set { Set(value); } }
        public Guid CDGuid { get { return Get<Guid>(); } set { Set(value); } }
        public DateTime CDCreationDate { get { return Get<DateTime>(); } set { Set(value); } }
        public string CDApplicationName { get { return Get<string>(); } set { Set(value); } }
    }

    /// <summary>
    /// The CD descriptions of a package, by CD name.
    /// </summary>
    public class InstallationCDDescriptorCollection : GenericDbObjectCollection<InstallationCDDescriptor>
    {
        public InstallationCDDescriptorCollection(IDataEntry key) : base(key) { }

        protected override InstallationCDDescriptor protectedGetChild(IDataEntry child) { return new InstallationCDDescriptor(child); }
    }

    /// <summary>
    /// The descriptor file a CD carries (Data.cd).
    /// </summary>
    public class InstallationCDDescriptorFile
    {
        private readonly IDatabase database;

        public InstallationCDDescriptorFile(string path, bool mustExist)
        {
            database = LunaDatabaseFactory.Factory.LoadFile(path, mustExist ? DatabaseOpenFileMode.ReadWriteForce : DatabaseOpenFileMode.OpenOrCreate);
            Descriptor = new InstallationCDDescriptor(database.RootKey.Child("CD"));
        }

        public InstallationCDDescriptor Descriptor { get; private set; }

        public void Commit() { database.Commit(); }

        public void Close() { database.Close(); }
    }
}

namespace DreamShield.Deployment.Media
{
    /// <summary>
    /// How a media is written.
    /// </summary>
    public class MediaCreationParams
    {
        public string MediaName { get; set; }
        public string ArchiveFile { get; set; }
        public string MediaDirectory { get; set; }
        public bool EmbedArchive { get; set; }
        public bool EmbedFilesInArchive { get; set; }
        public CompressionMethod CompressMethod { get; set; }
        public bool EnableDreamFromTheWeb { get; set; }
        public string WebUrl { get; set; }
    }

    /// <summary>
    /// Makes the medias of a package.
    /// </summary>
    public class InstallationMediasManager
    {
        private readonly InstallationPackage package;
        private readonly List<InstallationMedia> medias = new List<InstallationMedia>();

        public InstallationMediasManager(InstallationPackage package, DreamPluginsEngine engine) { this.package = package; }

        public string MediasCacheDirectory { get; set; }

        public InstallationMedia CreateMedia(MediaCreationParams crParams)
        {
            var media = new InstallationMedia(package, crParams);
            medias.Add(media);
            return media;
        }

        public void Unload()
        {
            foreach (InstallationMedia media in medias) media.Unload();
            medias.Clear();
        }
    }

    /// <summary>
    /// A media: an archive of files built in memory, written by Flush.
    /// </summary>
    public class InstallationMedia
    {
        private readonly InstallationPackage package;
        private readonly IDatabase work = LunaDatabaseFactory.Factory.Create();

        internal InstallationMedia(InstallationPackage package, MediaCreationParams crParams)
        {
            this.package = package;
            CrParams = crParams;
            MediaId = Guid.NewGuid();
            MainDirectory = new StdVFSIOImage(work.RootKey.Child("Archive")).RootDrive;
        }

        public MediaCreationParams CrParams { get; private set; }
        public string MediaName { get { return CrParams.MediaName; } }
        public Guid MediaId { get; private set; }
        public Guid MediaCDGuid { get; set; }
        public IVFSDirectory MainDirectory { get; private set; }

        /// <summary>
        /// "mediaId:path": the media and the file's path in its archive.
        /// </summary>
        public string RetrieveReference(IVFSFile file) { return MediaId + ":" + file.FullNameFrom(MainDirectory, false); }

        /// <summary>
        /// Records the media in the package and writes its files: loose under MediaDirectory
        /// unless EmbedFilesInArchive, the archive inside the package when EmbedArchive, else as
        /// its own file at ArchiveFile.
        /// </summary>
        public void Flush()
        {
            IDataEntry d = package.Database.RootKey.Child("Medias/" + MediaId);
            d["MediaName"].Value = MediaName;
            d["MediaCDGuid"].setValue<Guid>(MediaCDGuid);
            d["ArchiveFile"].Value = Path.GetFileName(CrParams.ArchiveFile);
            d["MediaDirectory"].Value = Path.GetFileName(CrParams.MediaDirectory);
            d["EmbedArchive"].setValue<bool>(CrParams.EmbedArchive);
            d["EmbedFilesInArchive"].setValue<bool>(CrParams.EmbedFilesInArchive);
            d["EnableDreamFromTheWeb"].setValue<bool>(CrParams.EnableDreamFromTheWeb);
            d["WebUrl"].Value = CrParams.WebUrl;
            if (!CrParams.EmbedFilesInArchive) WriteLoose(MainDirectory, CrParams.MediaDirectory);
            DataEntry archive = (DataEntry)work.RootKey.Child("Archive");
            if (CrParams.EmbedArchive)
                DataEntry.Copy(archive, (DataEntry)d.Child("Archive"), true, true, true, true, true);
            else
            {
                IDatabase ddf = LunaDatabaseFactory.Factory.Create(CrParams.ArchiveFile, true);
                DataEntry.Copy(archive, (DataEntry)ddf.RootKey.Child("Archive"), true, true, true, true, true);
                ddf.Commit();
                ddf.Close();
            }
        }

        private static void WriteLoose(IVFSDirectory dir, string path)
        {
            Directory.CreateDirectory(path);
            foreach (IVFSFile f in dir.Files)
            {
                File.WriteAllBytes(Path.Combine(path, f.Name), ((VFSFile)f).Read());
                ((VFSFile)f).entry["Data"].BlobStream.SetLength(0);
            }
            foreach (IVFSDirectory sub in dir.Directories) WriteLoose(sub, Path.Combine(path, sub.Name));
        }

        public void Unload() { work.Close(); }
    }
}

namespace DreamShield.Deployment.Executable
{
    /// <summary>
    /// An application package (.dapp): an application's files and the file it starts with.
    /// </summary>
    public class ApplicationPackage : PackageEntryObject
    {
        private readonly IDatabase database;

        public ApplicationPackage() : this(LunaDatabaseFactory.Factory.Create()) { }

        private ApplicationPackage(IDatabase database) : base(database.RootKey.Child("Application"))
        {
            this.database = database;
            ApplicationDirectory = new StdVFSIOImage(database.RootKey.Child("Files")).RootDrive;
        }

        public string ApplicationAuthor { get { return Get<string>(); } set { Set(value); } }
        public string ApplicationComment { get { return Get<string>(); } set { Set(value); } }
        public string ApplicationCompany { get { return Get<string>(); } set { Set(value); } }
        public string ApplicationName { get { return Get<string>(); } set { Set(value); } }
        public Version ApplicationVersion { get { return Get<Version>(); } set { Set(value); } }

        public IVFSDirectory ApplicationDirectory { get; private set; }

        /// <summary>
        /// Kept as the file's path in ApplicationDirectory.
        /// </summary>
        public IVFSFile ApplicationStartupFile
        {
            get { return ApplicationDirectory.GetFile(Get<string>(), FileOpenMode.Open); }
            set { Set(value.FullNameFrom(ApplicationDirectory, false)); }
        }

        /// <summary>
        /// Copies the files of dir, and with recursive its folders, into path.
        /// </summary>
        public void AppendDirectory(string path, DirectoryInfo dir, bool recursive)
        {
            IVFSDirectory target = ApplicationDirectory.GetDirectory(path, true);
            foreach (FileInfo fi in dir.GetFiles())
            {
                IVFSFile f = target.GetFile(fi.Name, FileOpenMode.Create);
                byte[] data = File.ReadAllBytes(fi.FullName);
                using (IStreamObject s = f.OpenData(false)) s.Write(data, 0, data.Length);
                f.Attributes = fi.Attributes;
                f.CreationDate = fi.CreationTime;
            }
            if (recursive)
                foreach (DirectoryInfo sub in dir.GetDirectories()) AppendDirectory(path + "/" + sub.Name, sub, true);
        }

        public void Commit(string path, bool overwrite) { database.Commit(path, overwrite); }

        public void Close() { database.Close(); }
    }
}
