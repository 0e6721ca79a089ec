/*
 * Models one node of an installer's component tree stored in a project database, together with the
 * exception raised when a child GUID is already used elsewhere in the project. Definitions are
 * obtained only through GetComponentDefinition, which keeps one instance per project and data
 * entry in a static cache and evicts it when the entry is about to be deleted. Each node keeps its
 * settings under a Meta property, a virtual file image under Datas seeded with registry hive
 * folders, and merge modules under Modules. Children are sub-entries named by GUID strings; Child
 * enforces project-wide GUID uniqueness and registers each child it returns, while the root entry
 * named ComponentsDef reports Guid.Empty and cannot be renamed or deleted.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;
using DreamShield.IO.Utils.VFS;
using DreamShield.Data;
using DreamShield.Data.Models;
using DreamShield.Data.Collections;
using DreamShield.Data.Implementations.Luna;

namespace DorreTix
{
    /// <summary>
    /// Exception thrown trying to access a component definition informations
    /// wich is not defined in current project
    /// </summary>
    [Serializable]
    public class ComponentGuidAlreadyExistsException : Exception
    {
        /// <summary>
        /// Create new exception with no message
        /// </summary>
        public ComponentGuidAlreadyExistsException() : base() { }

        /// <summary>
        /// Create new exception with associated message
        /// </summary>
        /// <param name="message">Message</param>
        public ComponentGuidAlreadyExistsException(string message) : base(message) { }
        
        /// <summary>
        /// Create new exception wich an inner exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="inner">Inner Exception</param>
        public ComponentGuidAlreadyExistsException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Create new exception from serialization info
        /// </summary>
        /// <param name="info">Serialization Info</param>
        /// <param name="context">Streaming Context</param>
        protected ComponentGuidAlreadyExistsException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// WinSetupBuilder Installer Component Definition
    /// </summary>
    public class CInstallerComponentDefinition : DeletableCustomDbObject
    {
        /// <summary>
        /// Friendly Parametrable Object
        /// </summary>
        public class FriendlyDescriptor
        {
            /// <summary>
            /// DefaultParent
            /// </summary>
            public static FriendlyDescriptor DefaultParent
            {
                get { return defaultParent; }
            }

            /// <summary>
            /// Shared instance with no definition, which prints as Default Parent.
            /// </summary>
            private static FriendlyDescriptor defaultParent = 
                new FriendlyDescriptor(null);

            private CInstallerComponentDefinition def;

            /// <summary>
            /// Create new Friendly
            /// </summary>
            /// <param name="def"></param>
            public FriendlyDescriptor(CInstallerComponentDefinition def)
            {
                // A null definition makes this descriptor stand for the default parent in
                // ToString.
                this.def = def;
            }

            /// <summary>
            /// Component Definition
            /// </summary>
            public CInstallerComponentDefinition PacketRef
            {
                get { return def; }
            }

            /// <summary>
            /// To string
            /// </summary>
            /// <returns>ToString result</returns>
            public override string ToString()
            {
                if (def == null)
                {
                    return "Default Parent";
                }
                else
                {
                    // Falls back from description to name to GUID: a component with no description
                    // and the name Core shows Core, and one with neither shows its GUID string,
                    // which is the empty GUID for the root entry.
                    if ((def.ComponentDescription != "") && (def.ComponentDescription != null))
                        return def.ComponentDescription;
                    else if ((def.ComponentName != null) && (def.ComponentName != ""))
                        return def.ComponentName;
                    else    
                        return def.ComponentGuid.ToString();
                }
            }
        }

        /// <summary>
        /// Owning project, used by Child for the GUID uniqueness check and for registration.
        /// </summary>
        private CInstallerProject proj;
        private FriendlyDescriptor friendlyDescriptor;
        /// <summary>
        /// Virtual file image stored in the key's Datas property; it holds the embedded registry
        /// tree.
        /// </summary>
        private IVFSIOImage datas;
        private CInstallerMergeModuleContainer mergeModules;

        /// <summary>
        /// Virtual directory wich contain embedded registry tree
        /// </summary>
        public IVFSDirectory EmbeddedRegistryRoot
        {
            get
            {
                // Looked up in the image's root drive on each read rather than kept in a field.
                return datas.RootDrive.GetDirectory("RegistryData", true);
            }
        }

        /// <summary>
        /// Merge module container
        /// </summary>
        public CInstallerMergeModuleContainer MergeModules
        {
            get
            {
                return mergeModules;
            }
        }

        /// <summary>
        /// Component Definition Cache
        /// </summary>
        protected static Dictionary<CInstallerProject, Dictionary<IDataEntry,CInstallerComponentDefinition>> Cache
        {
            get { return cache; }
        }

        /// <summary>
        /// Static and shared by all projects; an entry stays until its data entry raises
        /// OnBeforeDelete, so instances for keys that are never deleted stay referenced for the
        /// life of the process.
        /// </summary>
        private static Dictionary<CInstallerProject, Dictionary<IDataEntry,CInstallerComponentDefinition>> cache =
          new Dictionary<CInstallerProject,Dictionary<IDataEntry,CInstallerComponentDefinition>>();

        /// <summary>
        /// Get a new component definition
        /// </summary>
        /// <param name="proj">Project</param>
        /// <param name="key">Key</param>
        /// <returns>Component Definition Object</returns>
        public static CInstallerComponentDefinition GetComponentDefinition(CInstallerProject proj, IDataEntry key)
        {
          // A hit returns the same object, so every caller asking for the same project and key
          // shares one descriptor and one merge module container.
          if (Cache.ContainsKey(proj) && Cache[proj].ContainsKey(key))
            return Cache[proj][key];
          else
          {
            if (!Cache.ContainsKey(proj))
              Cache[proj] = new Dictionary<IDataEntry,CInstallerComponentDefinition>();
            CInstallerComponentDefinition result =
              new CInstallerComponentDefinition(proj, key);
            // The handler captures proj and key, removes the cached instance when the key is about
            // to be deleted, and drops the project's map once it is empty.
            result.Key.OnBeforeDelete += delegate(object sender, EventArgs e)
            {
              if (Cache.ContainsKey(proj) && Cache[proj].ContainsKey(key))
              {
                Cache[proj].Remove(key);
                if (Cache[proj].Count < 1)
                  Cache.Remove(proj);
              }
            };
            // Stored only after the delete handler is attached.
            Cache[proj][key] = result;
            return result;
          }
        }

        /// <summary>
        /// Private, so every instance is created through the cache in GetComponentDefinition.
        /// </summary>
        private CInstallerComponentDefinition(CInstallerProject proj, IDataEntry key)
          :
          base(key, new Dictionary<string,object>())
        {
            this.proj = proj;
            // Datas and Modules are properties of the same key, so the file image and the merge
            // modules are stored with the component's database entry.
            datas = new StdVFSIOImage(key.Property("Datas"));
            mergeModules = new CInstallerMergeModuleContainer(key.Property("Modules"));
            // When the root drive lists no file names, as on a new key, the registry hive folders
            // are created.
            if (datas.RootDrive.FileNames.Length < 1)
                InitDatasRegistry();
            friendlyDescriptor = new FriendlyDescriptor(this);
        }

        /// <summary>
        /// Creates five hive folders: current user, current config, classes root, local machine and
        /// users.
        /// </summary>
        private void InitDatasRegistry()
        {
            // Each hive directory is created under RegistryData.
            EmbeddedRegistryRoot.GetDirectory("HKEY_CURRENT_USER", true);
            EmbeddedRegistryRoot.GetDirectory("HKEY_CURRENT_CONFIG", true);
            EmbeddedRegistryRoot.GetDirectory("HKEY_CLASSES_ROOT", true);
            EmbeddedRegistryRoot.GetDirectory("HKEY_LOCAL_MACHINE", true);
            EmbeddedRegistryRoot.GetDirectory("HKEY_USERS", true);
        }

        /// <summary>
        /// Friendly Descriptor
        /// </summary>
        public FriendlyDescriptor ComponentFriendlyDescriptor
        {
            get { return friendlyDescriptor; }
        }

        /// <summary>
        /// Component Childs
        /// </summary>
        [Browsable(false)]
        public Guid[] Childs
        {
            get
            {
                List<Guid> result = new List<Guid>();
                string[] names = Key.ChildNames;
                // Every child entry name is parsed as a GUID, so a child with any other name makes
                // this getter throw FormatException; the order follows Key.ChildNames.
                foreach (string s in names)
                    result.Add(new Guid(s));
                return result.ToArray();
            }
        }

        /// <summary>
        /// Exists
        /// </summary>
        /// <param name="value">Component Child Guid</param>
        /// <returns>Result</returns>
        public bool ChildExists(Guid value)
        {
            // The empty GUID stands for the root entry and is never a child, so it answers false
            // without a lookup.
            if (value == Guid.Empty)
                return false;
            return Key.ChildExists(value.ToString());
        }

        /// <summary>
        /// Get child key
        /// </summary>
        /// <param name="value">Component Child Guid</param>
        /// <param name="canCreate">Can Create</param>
        /// <returns>Component Definition</returns>
        public CInstallerComponentDefinition Child(Guid value, bool canCreate)
        {
            // Rejected because the empty GUID is reserved for the root entry.
            if (value == Guid.Empty)
                throw new ArgumentNullException("value");
            // The project-wide check runs only when this entry has no such child yet: a GUID
            // already defined under another parent throws ComponentGuidAlreadyExistsException
            // instead of creating a duplicate, while an existing child of this entry is returned
            // as it is.
            if (!Key.ChildExists(value.ToString()))
            {
                if (proj.ComponentDefinitionExists(value))
                    throw new ComponentGuidAlreadyExistsException(
                      CBaseCompiler.langFmt("Errors.ComponentGuidAlreadyExistsException", "ComponentGuidAlreadyExistsException", value));
            }
            // canCreate is passed on to Key.Child, and the result comes from the cache, so
            // repeated calls for one GUID return the same object.
            CInstallerComponentDefinition result =
              GetComponentDefinition(proj, Key.Child(value.ToString(), canCreate));
            // Registration runs on every call, cache hits included, and maps the child's GUID to
            // its key in the project.
            result.RegComponent();
            return result;
        }

        /// <summary>
        /// Get existing child key
        /// </summary>
        /// <param name="value">Component Child Guid</param>
        /// <returns>Component Definition</returns>
        public CInstallerComponentDefinition Child(Guid value)
        {
            return Child(value, false);
        }

        private void RegComponent()
        {
            // The GUID registered here is read from the key name through ComponentGuid.
            proj.ComponentRegister(this.ComponentGuid, Key);
        }

        /// <summary>
        /// Safe string
        /// </summary>
        /// <param name="val">Value</param>
        /// <returns>Value or "" if val==null</returns>
        protected virtual string SafeString(string val)
        {
            // Used by the string properties so unset settings read as an empty string.
            return (val != null) ? val : "";
        }

        #region Constructeurs de Composant
        /// <summary>
        /// Component Metas
        /// </summary>
        [Browsable(false)]
        public IDataEntry Meta
        {
            // Every component setting below is a named value under this Meta property of the key.
            get { return Key.Property("Meta"); }
        }


        /// <summary>
        /// Component Name
        /// </summary>
        [System.ComponentModel.Description("localized:DaldeVia.Installer.Compiler,Component_Name")]
        public string ComponentName
        {
            get { return SafeString(Meta["Name"].Value); }
            // Writes go straight to the Name value under Meta; the class keeps no separate copy.
            set { Meta["Name"].Value = value; }
        }


        /// <summary>
        /// Component Description
        /// </summary>
        [System.ComponentModel.Description("localized:DaldeVia.Installer.Compiler,Component_Description")]
        public string ComponentDescription
        {
            get { return SafeString(Meta["Description"].Value); }
            set { Meta["Description"].Value = value; }
        }


        /// <summary>
        /// Update Media (URL)
        /// </summary>
        [System.ComponentModel.Description("localized:DaldeVia.Installer.Compiler,Component_Media")]
        public string ComponentMedia
        {
            get { return SafeString(Meta["PacketMedia"].Value); }
            set { Meta["PacketMedia"].Value = value; }
        }


        /// <summary>
        /// Delete if not selected
        /// </summary>
        [System.ComponentModel.Description("localized:DaldeVia.Installer.Compiler,Component_DeleteFromUpdate")]
        public bool ComponentDeleteFromUpdate
        {
            // Reads as false when nothing is stored.
            get { return DatabaseUtils.SafeGetBool(Meta["PacketDeleteFromUpdate"], false); }
            set { Meta["PacketDeleteFromUpdate"].setValue<bool>(value); }
        }


        /// <summary>
        /// Packet version
        /// </summary>
        [System.ComponentModel.Description("localized:DaldeVia.Installer.Compiler,Component_Version")]
        public double ComponentVersion
        {
            // Falls back to 0 when no version is stored.
            get { return DatabaseUtils.SafeGetValue<double>(Meta["Version"], 0, true); }
            set { Meta["Version"].setValue<double>(value); }
        }


        /// <summary>
        /// User selectable ?
        /// </summary>
        [System.ComponentModel.Description("localized:DaldeVia.Installer.Compiler,Component_Selectable")]
        public bool Selectable
        {
            // The defaults differ: an unset component is not selectable, but SelectedByDefault
            // below reads as true.
            get { return DatabaseUtils.SafeGetValue<bool>(Meta["Selectable"], false, true); }
            set { Meta["Selectable"].setValue<bool>(value); }
        }


        /// <summary>
        /// Component Selected By Default
        /// </summary>
        [System.ComponentModel.Description("localized:DaldeVia.Installer.Compiler,Component_SelectedByDefault")]
        public bool SelectedByDefault
        {
            get { return DatabaseUtils.SafeGetValue<bool>(Meta["SelectedByDefault"], true, true); }
            set { Meta["SelectedByDefault"].setValue<bool>(value); }
        }


        /// <summary>
        /// Component Guid
        /// </summary>
        [System.ComponentModel.Description("localized:DaldeVia.Installer.Compiler,Component_Guid")]
        [Browsable(false)]
        public Guid ComponentGuid
        {
            get
            {
                // The root entry, matched to ComponentsDef without regard to case, has no GUID of
                // its own and reports Guid.Empty; any other key name must parse as a GUID.
                if (Key.Name.Equals(CInstallerProject.ComponentsDef, StringComparison.OrdinalIgnoreCase))
                    return Guid.Empty;
                else
                    return new Guid(Key.Name);
            }
            set
            {
                if (Key.Name.Equals(CInstallerProject.ComponentsDef, StringComparison.OrdinalIgnoreCase))
                    throw new ReadOnlyException("Cannot assign RootKey guid");
                // Renaming the key is what changes the GUID; the root entry is refused above with
                // ReadOnlyException.
                Key.Name = value.ToString();
            }
        }


        /// <summary>
        /// Guid as string
        /// </summary>
        [System.ComponentModel.Description("localized:DaldeVia.Installer.Compiler,Component_GuidString")]
        public string ComponentGuidString
        {
            get { return ComponentGuid.ToString(); }
        }

        #endregion

        /// <summary>
        /// Is Deleted
        /// </summary>
        [Browsable(false)]
        public override bool Deleted { get { return base.Deleted; } }

        /// <summary>
        /// Delete
        /// </summary>
        public override void Delete()
        {
            // The root entry cannot be deleted; any other component goes on to the base deletion.
            if (Key.Name.Equals(CInstallerProject.ComponentsDef, StringComparison.OrdinalIgnoreCase))
                throw new ReadOnlyException("Cannot delete RootKey");
            base.Delete();
        }
    }
}
