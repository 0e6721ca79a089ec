/*
 * Keeps a collection of CD entries, each child key wrapped as a CInstallerCD, and makes sure an
 * entry named "-Default-" is present when the container is built. The constructor reads
 * "-Default-" through the indexer; only if ChildExists reported it absent beforehand does it set
 * that entry's title and description to a default label. CInstallerCD maps its name onto the key
 * name, and writes title and description to the store each time they are set.
 */
using DreamShield;
using DreamShield.Data;
using DreamShield.Data.Implementations.Luna;
using DreamShield.Data.Models;
using DreamShield.Data.Models.Generated;
using DreamShield.IO.Utils.VFS;
using StdSetupUtils;
using System.ComponentModel;
using DreamShield.Data.IO;
using DreamShield.IDE.Globalization;
namespace DorreTix
{
    public class CInstallerCDContainer : GenericDbObjectCollection<CInstallerCD>
    {
        public CInstallerCDContainer(IDataEntry key) : base(key) { InitDefault(); }
        /// <summary>
        /// Runs once from the constructor, so the default label is written only the first time a
        /// store without "-Default-" is opened.
        /// </summary>
        void InitDefault()
        {
            bool created = false;
            CInstallerCD cd = internalGetDefaultCD(out created);
            if (created)
            {
                cd.CDDescription = "CD par défaut";
                cd.CDTitle = "CD par défaut";
            }
        }
        CInstallerCD internalGetDefaultCD(out bool created)
        {
            // The flag is computed before the indexer is used, so it reflects whether "-Default-"
            // existed before this call: true on first use in a new store, false afterwards.
            created = !ChildExists("-Default-");
            return this["-Default-"];
        }
        /// <summary>
        /// Discards the created flag, so reading DefaultCD never writes the default title or
        /// description.
        /// </summary>
        public virtual CInstallerCD DefaultCD
        {
            get
            {
                bool created = false;
                return internalGetDefaultCD(out created);
            }
        }
        protected override CInstallerCD protectedGetChild(IDataEntry child)
        {
            // Each child entry gets a fresh CInstallerCD wrapper.
            return new CInstallerCD(child);
        }
    }

    public class CInstallerCD : SerializableDbObjectAttributed
    {
        public CInstallerCD(IDataEntry key) : base(key) { }
        protected override bool SerializePropertiesByDefault { get { return true; } }
        [Description("localized:DaldeVia.Installer.Compiler,CD_CDName")]
        public virtual string CDName
        {
            get
            {
                // The name is the key name itself, so setting CDName renames the key rather than
                // storing a separate property.
                return Key.Name;
            }
            set
            {
                Key.Name = value;
            }
        }

        private string cDTitle = "";
        [Description("localized:DaldeVia.Installer.Compiler,CD_CDTitle")]
        public virtual string CDTitle
        {
            get
            {
                return cDTitle;
            }
            set
            {
                cDTitle = value;
                // The field is updated before Save is called with the property name; unset titles
                // read as an empty string.
                Save("CDTitle");
            }

        }

        private string cDDescription = "";
        [Description("localized:DaldeVia.Installer.Compiler,CD_CDDescription")]
        public virtual string CDDescription
        {
            get
            {
                return cDDescription;
            }
            set
            {
                cDDescription = value;
                Save("CDDescription");
            }
        }

    }
}
