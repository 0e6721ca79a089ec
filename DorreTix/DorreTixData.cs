/*
 * Models installer project data stored through the DreamShield data layer: a GUID-keyed collection
 * of merge module references, a collection of installation media, and a utility that writes an
 * icon file into an executable's resources. Most property setters update their field and then call
 * Save with the property's name. A merge module reference takes its GUID from its data entry's
 * name. IsValidMediaReference checks the referenced package file against that GUID.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using DreamShield.Luna;
using DreamShield.Deployment;
using DreamShield.Deployment.Helpers;
using DreamShield.Data.Models;
using DreamShield.Data.Collections;
using DreamShield.Data;
using DreamShield.IO.Utils;

using StdSetupUtils;

namespace DorreTix
{
    /// <summary>
    /// Child entries are keyed by GUID, and the key is converted to and from its string form. An
    /// entry whose name is not a GUID string makes StringToKey throw, because the Guid string
    /// constructor rejects it.
    /// </summary>
    public class CInstallerMergeModuleContainer : CustomDbObjectCollection<Guid, CInstallerMergeModuleRef>
    {
        public CInstallerMergeModuleContainer(IDataEntry key) : base(key) { }
        protected override CInstallerMergeModuleRef protectedGetChild(IDataEntry child)
        {
            return new CInstallerMergeModuleRef(child);
        }
        protected override NotCaseSensitiveString KeyToString(Guid key)
        {
            return (NotCaseSensitiveString)key.ToString();
        }
        protected override Guid StringToKey(NotCaseSensitiveString value)
        {
            return new Guid((string)value);
        }
    }

    /// <summary>
    /// A reference to a merge module file. The GUID is the data entry's name, while the file path
    /// and embedding mode are kept as saved properties.
    /// </summary>
    public class CInstallerMergeModuleRef : DreamShield.Data.Models.Generated.SerializableDbObjectAttributed_CopyEnabled<CInstallerMergeModuleRef>
    {
        protected override bool SerializePropertiesByDefault {get{ return true; }}
        private string moduleFilePath = "";
        private CMergeModuleEmbeddingMode embeddingMode = CMergeModuleEmbeddingMode.Internal;

        public string ModuleFilePath
        {
            set
            {
                moduleFilePath = value;
                // The string passed to Save matches the property name, as in every setter below.
                // The field is assigned before Save, so the value saved is the new one.
                Save("ModuleFilePath");
            }
            get{ return moduleFilePath; }
        }

        [Description("localized:DreamShield.Installer.Compiler,Module_EmbeddingMode")]
        public CMergeModuleEmbeddingMode EmbeddingMode
        {
            set
            {
                embeddingMode = value;
                Save("EmbeddingMode");
            }
            get{ return embeddingMode; }
        }

        /// <summary>
        /// Reads the GUID from the entry name. An unparsable name yields Guid.Empty, which
        /// IsValidMediaReference treats as no expected GUID, so it skips the comparison.
        /// </summary>
        public System.Guid ModuleGuid
        {
            get
            {
                try
                {
                    return new System.Guid(Key.Name); // Exception if String not a valid Guid !!!
                }
                catch
                {
                    return System.Guid.Empty;
                }
            }
            internal set
            {
                // Renaming the entry is how the GUID changes; internal limits this to the same
                // assembly.
                Key.Name = value.ToString();
            }
        }

        /// <summary>
        /// Returns false only for hard errors: a missing file, an unreadable package, or a package
        /// that is not a merge module. A GUID mismatch still returns true but sets ErrorId to a
        /// warning, so callers must check ErrorId as well as the result. ex is set only when
        /// opening or reading the package threw.
        /// </summary>
        public bool IsValidMediaReference(out CCompilerMessageId ErrorId, out System.Guid FoundGuid, out System.Exception ex)
        {
            FoundGuid = Guid.Empty;
            ex = null;
            if(!File.Exists(ModuleFilePath))
            {
                ErrorId = CCompilerMessageId.ErrorMergeModule_FileNotFound;
                return false;
            }
            else
            {
                try
                {
                    // Any exception from opening or querying the package, including from this
                    // constructor, reaches the outer catch and is reported as an invalid package.
                    ApplicationPackageInfo AppInfo = new ApplicationPackageInfo(this.ModuleFilePath);
                    try
                    {
                        if(!(AppInfo.IsMergeModule))
                        {
                            ErrorId = CCompilerMessageId.ErrorMergeModule_NotAMergeModule;
                            return false;
                        }
                        else
                        {
                            FoundGuid = AppInfo.ProductGuid;
                            // Warns only when an expected GUID exists and the package's is empty
                            // or different. For example, with ModuleGuid empty, any FoundGuid
                            // gives Success; with ModuleGuid A and FoundGuid B, the result is the
                            // warning.
                            if((ModuleGuid != System.Guid.Empty)&&((FoundGuid == System.Guid.Empty)||(FoundGuid != ModuleGuid)))
                            {
                                ErrorId = CCompilerMessageId.WarningMergeModule_InvalidPackageGuid;
                                return true;
                            }
                            else
                            {
                                ErrorId = CCompilerMessageId.Success;
                                return true;
                            }
                        }
                    }
                    finally
                    {
                        // Runs on every return path of the inner try, so the package is closed
                        // even after the early returns above.
                        AppInfo.Close();
                    }
                }
                catch (Exception Ex)
                {
                    ex = Ex;
                    ErrorId = CCompilerMessageId.ErrorMergeModule_InvalidPackage;
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses the GUID's string as the entry name, which ModuleGuid parses back.
        /// </summary>
        public CInstallerMergeModuleRef(Guid mediaGuid) : base(new FlatDataEntry(mediaGuid.ToString())) {}
        public CInstallerMergeModuleRef(IDataEntry key) : base(key) {}
    }

    /// <summary>
    /// Replaces an executable's icon through the Win32 resource update API: BeginUpdateResource,
    /// then one UpdateResource per resource, then EndUpdateResource to commit.
    /// </summary>
    public class IconInjector
    {
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern IntPtr BeginUpdateResource(string pFileName, [MarshalAs(UnmanagedType.Bool)]bool bDeleteExistingResources);

        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern int UpdateResource(IntPtr hUpdate, uint lpType, uint lpName, UInt16 wLanguage, byte[] lpData, uint cbData);

        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool EndUpdateResource(IntPtr hUpdate, bool fDiscard);

        public static void InjectIcon(string execFileName, string iconFileName)
        {
            // Writes the icon group as resource ID 1 and numbers the individual images from 1.
            InjectIcon(execFileName, iconFileName, 1, 1);
        }

        private static void InjectIcon(string execFileName, string iconFileName, uint iconGroupID, uint iconBaseID)
        {
            IconFile iconFile = new IconFile();
            iconFile.Load(iconFileName);

            // false keeps the executable's other existing resources; only the icon resources
            // written below are added or replaced.
            IntPtr pUpdateRes = BeginUpdateResource(execFileName, false);
            if (pUpdateRes == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // The group resource refers to each image by ID, starting at iconBaseID. These IDs
            // must match the IDs the loop below uses for the image resources.
            byte[] iconGroupData = iconFile.CreateIconGroupData(iconBaseID);

            // Type 14 is RT_GROUP_ICON, the icon directory; language 0 is neutral.
            UpdateResource(pUpdateRes, 14, iconGroupID, 0, iconGroupData, (uint)iconGroupData.Length);

            for(int i = 0; i < iconFile.GetImageCount(); i++)
            {
                byte[] imageBits = iconFile.GetImageData(i);
                // Type 3 is RT_ICON, and image i gets ID iconBaseID+i. For example, with base 1, a
                // three-image icon is stored as IDs 1, 2 and 3.
                UpdateResource(pUpdateRes, 3, (uint)(iconBaseID+i), 0, imageBits, (uint)imageBits.Length);
            }
            
            // Passing false commits the accumulated changes to the file instead of discarding
            // them.
            EndUpdateResource(pUpdateRes, false);
        }
    }

    /// <summary>
    /// Implements the CInstallerMedia container class
    /// </summary>
    public class CInstallerMediaContainer : GenericDbObjectCollection<CInstallerMedia>
    {
        public CInstallerMediaContainer(IDataEntry key) : base(key) {}
        protected override CInstallerMedia protectedGetChild(IDataEntry child)
        {
            return new CInstallerMedia(child);
        }
    }

    /// <summary>
    /// Implements the CInstallerMedia class
    /// </summary>
    public class CInstallerMedia : DreamShield.Data.Models.Generated.SerializableDbObjectAttributed
    {
        /// <summary>
        /// The initial values are the defaults a new medium starts with: embedded in setup, files
        /// embedded in the medium, default compression, and web download off.
        /// </summary>
        private string mediaDescription = "";
        private bool embedMediaInSetup = true;
        private bool embedFilesInMedia = true;
        private CompressionMethod compressionMethod = default(CompressionMethod);
        private string cDName = "";
        private bool enableDreamFromTheWeb = false;
        private string webUrl = "";

        protected override bool SerializePropertiesByDefault {get{ return true; }}

        public virtual IDataEntry MediaKey{get{ return Key; }}

        /// <summary>
        /// Dependents Name from Key Path
        /// </summary>
        [Description("localized:DreamShield.Installer.Compiler,Media_Name")]
        [DreamShield.Data.Models.Generated.DSSerializableIgnore]
        public virtual string MediaName{set{ Key.Name = value; } get{ return Key.Name; }}

        /// <summary>
        /// Implements the MediaDescription Property
        /// </summary>
        [Description("localized:DreamShield.Installer.Compiler,Media_Description")]
        public virtual string MediaDescription
        {
            set
            {
                mediaDescription = value;
                Save("MediaDescription");
            }
            get{ return mediaDescription; }
        }
        [Description("localized:DreamShield.Installer.Compiler,Media_EmbedMediaInSetup")]
        public virtual bool EmbedMediaInSetup
        {
            set
            {
                embedMediaInSetup = value;
                Save("EmbedMediaInSetup");
            }
            get{ return embedMediaInSetup; }
        }
        [Description("localized:DreamShield.Installer.Compiler,Media_EmbedFilesInMedia")]
        public virtual bool EmbedFilesInMedia
        {
            set
            {
                embedFilesInMedia = value;
                Save("EmbedFilesInMedia");
            }
            get{ return embedFilesInMedia; }
        }

        [Description("localized:DreamShield.Installer.Compiler,Media_CompressionMethod")]
        public virtual CompressionMethod CompressionMethod
        {
            set
            {
                compressionMethod = value;
                Save("CompressionMethod");
            }
            get{ return compressionMethod; }
        }

        /// <summary>
        /// Implements the CD Name Property
        /// </summary>
        [Description("localized:DreamShield.Installer.Compiler,Media_CDName")]
        public virtual string CDName
        {
            set
            {
                cDName = value;
                Save("CDName");
            }
            get{ return cDName; }
        }

        [Description("localized:DreamShield.Installer.Compiler,Media_EnableDreamFromTheWeb")]
        public virtual bool EnableDreamFromTheWeb
        {
            set
            {
                enableDreamFromTheWeb = value;
                Save("EnableDreamFromTheWeb");
            }
            get{ return enableDreamFromTheWeb; }
        }

        [Description("localized:DreamShield.Installer.Compiler,Media_WebUrl")]
        public virtual string WebUrl
        {
            set
            {
                webUrl = value;
                Save("WebUrl");
            }
            get{ return webUrl; }
        }

        /// <summary>
        /// Constructor of the <see cref="CInstallerMedia"/> class.
        /// </summary>
        /// <param name="key">The Key of the object.</param>
        public CInstallerMedia(IDataEntry key) : base(key) {}
    }
}
