using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DorreTix.MultiFx
{
    /// <summary>
    /// DotNetFxEntry store
    /// </summary>
    [Serializable]
    public class DotNetFxEntry
    {
        /// <summary>
        /// Required FX Entry Version
        /// </summary>
        public double Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// URL to download the runtime
        /// </summary>
        public string DownloadUrl
        {
            get { return downloadUrl; }
            set { downloadUrl = value; }
        }

        /// <summary>
        /// FX Path
        /// </summary>
        public string LocalPath
        {
            get { return localPath; }
            set { localPath = value; }
        }

        /// <summary>
        /// Real Output Version
        /// </summary>
        public string OutputVersion
        {
            get { return outputVersion; }
            set { outputVersion = value; }
        }

        /// <summary>
        /// The defaults give a missing version 0 and missing paths or URLs the empty string, never
        /// null.
        /// </summary>
        private double version = 0;
        private string downloadUrl = "";
        private string localPath = "";
        private string outputVersion = "";
    }

    /// <summary>
    /// DotNet Framework Runtimes Definition
    /// </summary>
    [Serializable]
    public class DotNetFxesRuntimes
    {
        /// <summary>
        /// Runtimes Definition
        /// </summary>
        [XmlArray("Runtimes")]
        [XmlArrayItem("DotNet", typeof(DotNetFxEntry))]
        public List<DotNetFxEntry> Runtimes
        {
            // There is no setter, so the serializer fills this existing list in place, which is
            // why it is created at the field.
            get { return runtimes; }
        }

        private List<DotNetFxEntry> runtimes = new List<DotNetFxEntry>();
    }
}
