/*
 * Wraps an installer project stored in a database. The public constructor binds to the
 * "DSInstaller/InstallerProject" key, opens the file-system descriptors and the media and CD
 * containers from fixed root paths, and makes sure a default media is linked. Most settings are
 * thin accessors over the "Properties" child key, reading with a fallback through DatabaseUtils
 * and writing straight back. The product version is cached as one object whose Modified event
 * writes it back to storage. Components are registered as GUID-named hard links under a
 * "PacketsReg" child.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DreamShield;
using DreamShield.Data;
using DreamShield.Data.IO;
using DreamShield.Data.Implementations.Luna;
using DreamShield.Data.Models;
using DreamShield.Data.Models.Generated;
using DreamShield.IO.Utils.VFS;
using StdSetupUtils;
using System.ComponentModel;
using DreamShield.IDE.Commons.Gui.CommonControls;
using DreamShield.IDE.Globalization;
using System.Drawing;
using DreamShield.Deployment.Driver;

namespace DorreTix
{
    public class CInstallerProject : CustomDbObject
    {
        /// <summary>
        /// Builds a new empty database, merges this project's database into it and commits it to
        /// fileName; the temporary database is closed even if the merge or commit throws.
        /// </summary>
        public void SaveCopyAs(string fileName, bool canOverwrite) {

            IDatabase database = LunaDatabaseFactory.Factory.Create();

            try {
                SaveCopyAs(database);
                database.Commit(fileName, canOverwrite);
            } finally {
                database.Close();
            }

        }
        /// <summary>
        /// Same as the file overload, but commits the merged copy to the given stream through
        /// StreamCounterOverrider.
        /// </summary>
        public void SaveCopyAs(Stream stream) {

            IDatabase database = LunaDatabaseFactory.Factory.Create();

            try {
                SaveCopyAs(database);
                database.Commit(new StreamCounterOverrider(stream));
            } finally {
                database.Close();
            }

        }


        void SaveCopyAs(IDatabase target) {

            // Merges from the database that owns this project's key into target; the boolean flags
            // are passed as fixed values.
            DatabaseUtils.Merge(
                Key.ParentDatabase,target,
                true, true, true,
                true, true,false
            );

        }

        /// <summary>
        /// Unlike SaveCopyAs, commits the project's own database, not a merged copy, after calling
        /// ReadSourceComplete on it.
        /// </summary>
        public virtual void CommitAsCopy(Stream stream) {
            Database.ReadSourceComplete();
            Database.Commit(new StreamCounterOverrider(stream));
        }


        /// <summary>
        /// Set only by the public constructor and cleared by Close; Closed and Database both read
        /// it.
        /// </summary>
        IDatabase db = null;

        IVFSIOImage filesDef;
        CInstallerMediaContainer mediasContainer = null;
        CInstallerCDContainer cDsContainer = null;
        IDataEntry properties;


        /// <summary>
        /// Placeholders in braces stay literal in the stored value; ProductDefaultInstallDir
        /// returns this text when nothing is stored.
        /// </summary>
        public const string DefaultInstallDir = @"{ProgramFiles}\{ProductCompany}\{ProductName}";

        /// <summary>
        /// Child key names under the project key: ComponentsDef holds the main component
        /// definition, ComponentsReg holds GUID-named hard links to registered components.
        /// </summary>
        internal const string ComponentsDef = "PacketsDef";
        internal const string ComponentsReg = "PacketsReg";




        DoubleVersion productVersionRef = null;
        /// <summary>
        /// Built on first access: a stored "ProductVersion" is preferred, otherwise the object is
        /// built from the legacy "Version" and "MinorVersion" doubles. The same object is returned
        /// afterwards.
        /// </summary>
        protected virtual DoubleVersion ProductVersionRef {
            get {
                if (productVersionRef == null) {

                    DoubleVersion dv = DatabaseUtils.SafeGetValue<DoubleVersion>(properties["ProductVersion"]);
                    if (dv == null) {
                        dv = DoubleVersion.BuildFromLegacy(
                            DatabaseUtils.SafeGetValue<double>(properties["Version"]),
                            DatabaseUtils.SafeGetValue<double>(properties["MinorVersion"])
                        );
                    }

                    // Attached once, before caching; whenever the cached object raises Modified,
                    // the whole object is written back.
                    dv.Modified += delegate { SaveProductVersionRef(); };

                    this.productVersionRef = dv;

                }
                return productVersionRef;
            }
        }

        void SaveProductVersionRef() {
           
            // Always writes under "ProductVersion", so a project read from the legacy fields is
            // moved to the new key on its first change.
            properties["ProductVersion"].setValue<DoubleVersion>(productVersionRef);
            
        }




        /************* DATABASE AND VFS ELEMENTS ********************/


        public bool Closed { get { return db == null; } }

        public void Close() {
            // A second call does nothing because db is already null.
            if (db != null) {
                db.Close();
                this.db = null;
                this.properties = null;
                this.filesDef = null;
            }
        }

        public IDatabase Database { get { return db; } }
        public IVFSIOImage FilesDef { get { return filesDef; } }

        public IVFSDirectory EmbeddedFilesRoot {
            get {
                // Depends on filesDef, which Close sets to null.
                return filesDef.RootDrive.GetDirectory("InstallerData", true);
            }
        }

        public CInstallerMediaContainer MediasContainer { get { return mediasContainer; } }
        public CInstallerCDContainer CDsContainer { get { return cDsContainer; } }

        public Guid? GetDefaultComponentForDir(IVFSDirectory dir) {
            // Walks up from dir toward the root and returns the first non-null "$packet" meta
            // value as a Guid, or null if no ancestor has one. Example: for A\B with no value on B
            // and one on A, A's GUID is returned.
            if (dir.Meta.FieldExists(FilesDefMetaAttributeNames.ARG_ParentComponent) && !dir.Meta[FilesDefMetaAttributeNames.ARG_ParentComponent].IsNullValue)
                return dir.Meta[FilesDefMetaAttributeNames.ARG_ParentComponent].getValue<Guid>();
            else if (dir.ParentElement != null)
                return GetDefaultComponentForDir((IVFSDirectory)dir.ParentElement);
            else
                return null;
        }


        /// <summary>
        /// Only stores the key and its "Properties" child; db and the containers are set by the
        /// public constructor.
        /// </summary>
        CInstallerProject(IDataEntry key) : base(key, new Dictionary<string, object>()) {
            properties = key.Child("Properties");
        }

        public CInstallerProject(IDatabase database): this(database.RootKey.Child("DSInstaller/InstallerProject")) {

            // db must be assigned before DefaultMediaName is read, since its getter goes through
            // Database.RootKey.
            db = database;
            filesDef = new StdVFSIOImage(db.RootKey.Child("FileSystem/Descriptors"));
            mediasContainer = new CInstallerMediaContainer(db.RootKey.Child("Medias/Object"));
            cDsContainer = new CInstallerCDContainer(db.RootKey.Child("CDs/Object"));

            // With no default media link, tries each existing media name in order and keeps the
            // first one the setter accepts; an exception from the setter moves on to the next
            // name.
            if (DefaultMediaName == null) {
                foreach (string n in MediasContainer.ChildNames) {
                    try {
                        DefaultMediaName = n;
                    } catch { continue; }
                    break;
                }
                // With no media, or none accepted, picks the first free name "DefaultMedia1",
                // "DefaultMedia2", …; e.g. if DefaultMedia1 exists, DefaultMedia2 is created,
                // given a localized description and linked as default.
                if (DefaultMediaName == null) {

                    const string DEFARCHIVE_Name = "DefaultMedia{0}";
                    int i = 1;
                    string name = "";
                    do { name = string.Format(DEFARCHIVE_Name, i++); } while (MediasContainer.ChildExists(name));

                    CInstallerMedia def = MediasContainer.GetChild(name);
                    def.MediaDescription = GlobalizationEngine.LocalGlobalizationEngine.LoadString("DreamShield.Installer.Compiler", "DefaultArchive");
                    DefaultMediaName = def.MediaKey.Name;

                }
            }
        }

        public IDataEntry Properties {
            get { return properties; }
        }

        /// <summary>
        /// Not used in this class; internal so other types in the assembly can reach it.
        /// </summary>
        internal Dictionary<Guid, CInstallerComponentDefinition> components_cache=new Dictionary<Guid,CInstallerComponentDefinition>();






        /********* PROJECT PROPERTIES ********/


        public string LastOutputPath {
            get { return properties["LastOutputPath"].Value; }
            set { properties["LastOutputPath"].Value = value; }
        }

        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.BuildAsMergeModule")]
        public bool BuildAsMergeModule {
            get { return DatabaseUtils.SafeGetValue<bool>(properties["BuildAsMergeModule"],false,true); }
            set { properties["BuildAsMergeModule"].setValue<bool>(value); }
        }

        public Icon SetupIcon {
            get {
                // Returns null when the "SetupIcon" blob is empty or cannot be read as an icon.
                return LoadIconData(properties["SetupIcon"].BlobStream);
            }
            set {
                SaveIconData(properties["SetupIcon"].BlobStream, value);
            }
        }

        private void SaveIconData(IStreamObject strm, Icon data) {

            // The blob is truncated first, so setting null clears the stored icon instead of
            // leaving old bytes.
            strm.SetLength(0);
            strm.Position = 0;

            if (data == null) return;
            data.Save(
                new StreamObjectContainer(strm)
            );


        }
        private Icon LoadIconData(IStreamObject strm) {

            // Any exception while decoding is swallowed and yields null, so unreadable icon data
            // reads as no icon.
            if (strm.Length < 1) return null;

            try {
                strm.Position = 0;
                return new Icon(new StreamObjectContainer(strm));
            } catch {return null;}

        }

        public string AdditionnalConfigIniText {
            get { return properties["AdditionnalConfigIniText"].Value; }
            set { properties["AdditionnalConfigIniText"].Value = value; }
        }

        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.ProjectName")]
        public string ProjectName {
            get { return properties["ProjectName"].Value; }
            set { properties["ProjectName"].Value = value; }
        }
        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.ProjectVersion")]
        public double ProjectVersion {
            get { return DatabaseUtils.SafeGetValue<double>(properties["ProjectVersion"]); }
            set { properties["ProjectVersion"].setValue<double>(value); }
        }

        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.ProductName")]
        public string ProductName {
            get { return properties["Name"].Value; }
            set { properties["Name"].Value = value; }
        }
        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.ProductGuid")]
        [AutomatedPropertyCommandAttribute("ADD", "GenerateGuid", "Générer", true, 80)]
        public Guid ProductGuid {
            get { return DatabaseUtils.SafeGetValue<Guid>(properties["Guid"]); }
            set { properties["Guid"].setValue<Guid>(value); }
        }
        /// <summary>
        /// Named by the AutomatedPropertyCommand attribute on ProductGuid; replaces the GUID with a
        /// new random one.
        /// </summary>
        public virtual void GenerateGuid() {
            ProductGuid = Guid.NewGuid();
        }

        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.ProductCompany")]
        public string ProductCompany {
            get { return properties["Company"].Value; }
            set { properties["Company"].Value = value; }
        }

        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.ProductAuthor")]
        public string ProductAuthor {
            get { return properties["Author"].Value; }
            set { properties["Author"].Value = value; }
        }

        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.ProductDescription")]
        public string ProductDescription {
            get { return properties["Description"].Value; }
            set { properties["Description"].Value = value; }
        }
        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.ProductKeywords")]
        public string ProductKeywords {
            get { return properties["Keywords"].Value; }
            set { properties["Keywords"].Value = value; }
        }
        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.ProductUrl")]
        public string ProductUrl {
            get { return properties["ProductUrl"].Value; }
            set { properties["ProductUrl"].Value = value; }
        }
        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.ProductFullVersion")]
        public DoubleVersion ProductFullVersion {
            get {
                // Returns the cached object itself, so a caller changing its fields changes the
                // stored version through the Modified handler.
                return ProductVersionRef;
            }
            set {

                // The setter never replaces the cached object; it copies fields into it so the
                // Modified handler stays attached. A null value sets all four parts to 0.
                if (value == null) {

                    ProductVersionRef.Major =
                    ProductVersionRef.Minor =
                    ProductVersionRef.Build =
                    ProductVersionRef.Revision = 0;

                } else {
                    ProductVersionRef.Major = value.Major;
                    ProductVersionRef.Minor = value.Minor;
                    ProductVersionRef.Revision = value.Revision;
                    ProductVersionRef.Build = value.Build;
                }
            }
        }
        public virtual int ProductVersion_Major {
            get { return ProductFullVersion.Std_Major; }
            // Each part setter builds a DoubleVersion from the current four parts, overrides one
            // through its Std_ property, and assigns it to ProductFullVersion, which copies Major,
            // Minor, Build and Revision into the cached object.
            set { ProductFullVersion=new DoubleVersion(ProductVersion_Major,ProductVersion_Minor,ProductVersion_Build,ProductVersion_Revision){ Std_Major=value }; }
        }
        public virtual int ProductVersion_Minor {
            get { return ProductFullVersion.Std_Minor; }
            set { ProductFullVersion=new DoubleVersion(ProductVersion_Major,ProductVersion_Minor,ProductVersion_Build,ProductVersion_Revision){ Std_Minor=value }; }
        }
        public virtual int ProductVersion_Build {
            get { return ProductFullVersion.Std_Build; }
            set { ProductFullVersion=new DoubleVersion(ProductVersion_Major,ProductVersion_Minor,ProductVersion_Build,ProductVersion_Revision){ Std_Build=value }; }
        }
        public virtual int ProductVersion_Revision {
            get { return ProductFullVersion.Std_Revision; }
            set { ProductFullVersion=new DoubleVersion(ProductVersion_Major,ProductVersion_Minor,ProductVersion_Build,ProductVersion_Revision){ Std_Revision=value }; }
        }


        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.ProductDefaultInstallDir")]
        public string ProductDefaultInstallDir {
            // Falls back to DefaultInstallDir when no value is stored.
            get { return DatabaseUtils.SafeGetValue<string>(properties["ProductDefaultInstallDir"],DefaultInstallDir); }
            set { properties["ProductDefaultInstallDir"].Value = value; }
        }
        public bool CanOverwritePreviousInstallation {
            // These flags read as true when unset; PrimaryFind_OnlyCDs below reads as false.
            get { return DatabaseUtils.SafeGetBool(properties["CanOverwritePreviousInstallation"],true); }
            set { properties["CanOverwritePreviousInstallation"].setValue<bool>(value); }
        }
        public bool PromptUserForMissingFile {
            get { return DatabaseUtils.SafeGetBool(properties["PromptUserForMissingFile"],true); }
            set { properties["PromptUserForMissingFile"].setValue<bool>(value); }
        }
        public bool EnableCDCheck {
            get { return DatabaseUtils.SafeGetBool(properties["EnableCDCheck"],true); }
            set { properties["EnableCDCheck"].setValue<bool>(value); }
        }
        public bool EnablePrimaryFind_SearchDrives {
            get { return DatabaseUtils.SafeGetBool(properties["EnablePrimaryFind_SearchDrives"],true); }
            set { properties["EnablePrimaryFind_SearchDrives"].setValue<bool>(value); }
        }
        public bool PrimaryFind_OnlyCDs {
            get { return DatabaseUtils.SafeGetBool(properties["PrimaryFind_OnlyCDs"],false); }
            set { properties["PrimaryFind_OnlyCDs"].setValue<bool>(value); }
        }

        public int DreamShieldRuntimeId {
            get { return DatabaseUtils.SafeGetValue<int>(properties["DreamShieldRuntimeId"]); }
            set { properties["DreamShieldRuntimeId"].setValue<int>(value); }
        }




        /***********COMPILATION OPTIONS***********/


        DreamShield.Data.IDataEntry instanceCompilerWithUpdateDescriptors_Item;
        /// <summary>
        /// Held only in memory, unlike the surrounding options, which are stored in properties.
        /// </summary>
        public DreamShield.Data.IDataEntry InstanceCompilerWithUpdateDescriptors_Item { get => instanceCompilerWithUpdateDescriptors_Item; set => instanceCompilerWithUpdateDescriptors_Item=value; }


        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.CompilerOutputDir")]
        public string CompilerOutputDir {
            get { return properties["COutputDir"].Value; }
            set {  properties["COutputDir"].Value = value; }
        }
        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.CreateSFXArchive")]
        public bool CreateSFXArchive {
            get { return DatabaseUtils.SafeGetValue<bool>(properties["CreateSFXArchive"],false); }
            set { properties["CreateSFXArchive"].setValue<bool>(value); }
        }
        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.IncludeNativeLauncher")]
        public bool IncludeNativeLauncher {
            get { return DatabaseUtils.SafeGetValue<bool>(properties["IncludeNativeLauncher"],true); }
            set { properties["IncludeNativeLauncher"].setValue<bool>(value); }
        }

        public double NativeRuntimesDotnetfxVersion {
            // Reads as 2 when unset.
            get { return DatabaseUtils.SafeGetValue<double>(properties["NativeRuntimesDotnetfxVersion"],2); }
            set { properties["NativeRuntimesDotnetfxVersion"].setValue<double>(value); }
        }
        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.IncludeNativeLauncherRuntimes")]
        public bool IncludeNativeLauncherRuntimes {
            get { return DatabaseUtils.SafeGetValue<bool>(properties["IncludeNativeLauncherRuntimes"],false); }
            set { properties["IncludeNativeLauncherRuntimes"].setValue<bool>(value); }
        }



        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.SFXSetupName")]
        public string SFXSetupName {
            // Reads as "Setup" when unset.
            get { return DatabaseUtils.SafeGetValue<string>(properties["SFXSetupName"],"Setup"); }
            set { properties["SFXSetupName"].Value = value; }
        }

        [Description("localized:DaldeVia.Installer.Compiler,GUI.Pages.UpdateTargetProductVersion")]
        public DoubleVersion UpdateTargetProductVersion {
            get { 
                
                if (obj_UpdateTargetProductVersion == null) {
                     obj_UpdateTargetProductVersion = DatabaseUtils.SafeGetValue<DoubleVersion>(properties["UpdateTargetProductVersion"],new DoubleVersion(0,0,0,0));
                
                }

                return obj_UpdateTargetProductVersion;

            }
            set {
                DoubleVersion newval = UpdateTargetProductVersion;

                if (value == null) {
                    newval.Major = newval.Minor = 0;
                } else {
                    newval.Major = value.Major;
                    newval.Minor = value.Minor;
                }
                properties["UpdateTargetProductVersion"].setValue<DoubleVersion>(newval);
            }
        }
        protected DoubleVersion obj_UpdateTargetProductVersion = null;
        public Guid UpdateGuid {
            get { return DatabaseUtils.SafeGetValue<Guid>(properties["UpdateGuid"]); }
            set { properties["UpdateGuid"].setValue<Guid>(value); }
        }
        public bool GenerateUpdateDescriptors{
            get{ return DatabaseUtils.SafeGetBool(properties["GenerateUpdateDescriptors"],true); }
            set{ properties["GenerateUpdateDescriptors"].setValue<bool>(value); }
        }
        public bool CompileWithUpdateDescriptors {
            get { return DatabaseUtils.SafeGetBool(properties["CompileWithUpdateDescriptors"],false); }
            set { properties["CompileWithUpdateDescriptors"].setValue<bool>(value); }
        }
        public string CompileWithUpdateDescriptors_Path {
            get { return properties["CompileWithUpdateDescriptors_Path"].Value; }
            set { properties["CompileWithUpdateDescriptors_Path"].Value=value; }
        }
        public bool CreateDreamShieldApplicationPackage {
            get { return DatabaseUtils.SafeGetBool(properties["CreateDreamShieldApplicationPackage"],false); }
            set { properties["CreateDreamShieldApplicationPackage"].setValue<bool>(value); }
        }

        /// <summary>
        /// Resolved again from the project key on each access.
        /// </summary>
        public IDataEntry ComponentsRegKey { get { return Key.Child(ComponentsReg); } }

        public bool ComponentDefinitionExists(Guid component_guid) {
            return ComponentsRegKey.ChildExists(component_guid.ToString());
        }

        public Guid[] ComponentsDefined {
            get {
                List<Guid> l = new List<Guid>();
                string[] names = ComponentsRegKey.ChildNames;
                string cur;
                // The body assigns cur and the increment clause adds it, so each child name is
                // parsed as a Guid in order; a name that is not a GUID makes the Guid constructor
                // throw.
                for (int i = 0; i < names.Length; l.Add(new Guid(cur)), i++) cur = names[i];
                return l.ToArray();
                
            }
        }

        internal void ComponentRegister(Guid guid,IDataEntry key) {
            // Re-registering a GUID removes its old link first, then points a link named by the
            // GUID at key's full name.
            if (ComponentsRegKey.ChildExists(guid.ToString()))
                ComponentsRegKey.Child(guid.ToString()).DeleteHardLink();
   
            ComponentsRegKey.Child(guid.ToString()).HardLinkTarget = key.FullName;
        }
        internal void ComponentUnRegister(Guid guid) {
            ComponentsRegKey.Child(guid.ToString()).DeleteHardLink();
        }

        public string DefaultMediaName {
            get {
                // The default media is kept as a hard link at "Medias/DefaultMedia"; the getter
                // returns its target's name, or null when the entry is missing or not a hard link.
                if (
                    Database.RootKey.Child("Medias").ChildExists("DefaultMedia")
                ) {
                    IDataEntry de = Database.RootKey.Child("Medias").Child("DefaultMedia");
                    if (de.IsAccessingHardLink) {
                        return de.HardLinkTargetEntry.Name;
                    }
                }
                return null;
            }
            set {
                // An empty string is rejected the same way as null.
                if (value == null || value == "") throw new ArgumentNullException("value");

                CInstallerMedia media = MediasContainer.GetChild(value);

                IDataEntry defmedia_link = Database.RootKey.Child("Medias/DefaultMedia");

                // The link points at the media key's full name, so the getter reads back that
                // key's name.
                defmedia_link.HardLinkTarget = media.MediaKey.FullName;

                defmedia_link.DeleteKeyOnDeleteLink = true;
                defmedia_link.DisableHardLinkRedirect = false;
            }
        }

        public CInstallerComponentDefinition ComponentByGuid(Guid guid) {
            // Returns null for an unregistered GUID; otherwise the definition is built from the
            // registry link entry.
            if (!ComponentDefinitionExists(guid)) return null;

            return CInstallerComponentDefinition.GetComponentDefinition(this, ComponentsRegKey.Child(guid.ToString()));
            
        }


        CInstallerComponentDefinition def = null;
        public CInstallerComponentDefinition MainComponentsDefinition {
            get {
                // Built once from the "PacketsDef" child and kept in def.
                if (def == null) def = CInstallerComponentDefinition.GetComponentDefinition(this, Key.Child(ComponentsDef));
                return def;
            }
        }




        /// <summary>
        /// Meta field names used on VFS entries; GetDefaultComponentForDir reads
        /// ARG_ParentComponent.
        /// </summary>
        public static class FilesDefMetaAttributeNames
        {
            public const string ARG_TargetName = "$target";
            public const string ARG_ParentComponent = "$packet";
            public const string ARG_FILE_IsDynamic = "$dynamic";
            public const string ARG_FILE_SrcFile = "$src";
            public const string ARG_Ext_Type = "$ext";
        }

        public static class MetaStdExtTypes{
            public const string TYPE_ShellLink = "$lnk";
        }

    }

}
