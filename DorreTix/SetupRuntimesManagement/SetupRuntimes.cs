using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DorreTix.SetupRuntimesManagement
{
    /// <summary>
    /// Container of setup runtimes
    /// </summary>
    [Serializable]
    public class SetupRuntimes
    {
        /// <summary>
        /// List of setup runtimes information
        /// </summary>
        [XmlArray("runtimes")]
        [XmlArrayItem("runtime", typeof(SetupRuntimes_Runtime))]
        public List<SetupRuntimes_Runtime> Runtimes
        {
            get { return runtimes; }
            set { runtimes = value; }
        }

        /// <summary>
        /// Create new SetupRuntimes container
        /// </summary>
        public SetupRuntimes()
        {
            // The list is created here so a runtime with no "runtimes" element still gives an
            // empty list rather than null.
            Runtimes = new List<SetupRuntimes_Runtime>();
        }

        private List<SetupRuntimes_Runtime> runtimes;
    }

    /// <summary>
    /// Setup runtime informations store
    /// </summary>
    [Serializable]
    public class SetupRuntimes_Runtime
    {
        /// <summary>
        /// Integer id of the setup runtime
        /// </summary>
        [XmlAttribute("id")]
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Title of the setup runtime
        /// </summary>
        [XmlAttribute("title")]
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// Indicate if support is enabled or not for the runtime
        /// </summary>
        [XmlAttribute("supported")]
        public bool Supported
        {
            get { return supported; }
            set { supported = value; }
        }

        /// <summary>
        /// Files needed by the runtime
        /// </summary>
        [XmlArray("files")]
        [XmlArrayItem("file", typeof(SetupRuntimes_Runtime_File))]
        public List<SetupRuntimes_Runtime_File> Files
        {
            get { return files; }
            set { files = value; }
        }

        /// <summary>
        /// Create new setup runtime
        /// </summary>
        public SetupRuntimes_Runtime()
        {
            // With no "files" element, Files is an empty list, so callers can loop over it without
            // a null check.
            Files = new List<SetupRuntimes_Runtime_File>();
        }

        /// <summary>
        /// Return a friendly string description
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // This can return null when the "title" attribute is absent, because Title is never
            // given a default.
            return Title;
        }

        private int id;
        private string title;
        private bool supported;
        private List<SetupRuntimes_Runtime_File> files;
    }

    /// <summary>
    /// Setup runtime file store
    /// </summary>
    [Serializable]
    public class SetupRuntimes_Runtime_File
    {
        /// <summary>
        /// Path of the file
        /// </summary>
        [XmlAttribute("path")]
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        /// <summary>
        /// Target path of the file (INSTALL DIR RELATIVE)
        /// </summary>
        [XmlAttribute("target")]
        public string Target
        {
            get { return target; }
            set { target = value; }
        }

        /// <summary>
        /// Indicate if the file is an entry point
        /// </summary>
        [XmlAttribute("entrypoint")]
        [System.ComponentModel.DefaultValue(false)]
        public bool IsEntryPoint
        {
            get { return isEntryPoint; }
            set { isEntryPoint = value; }
        }

        /// <summary>
        /// Create new setup runtime file
        /// </summary>
        public SetupRuntimes_Runtime_File()
        {
            // This matches DefaultValue(false), so the serializer leaves out "entrypoint" for
            // ordinary files, and a missing attribute reads back as false.
            IsEntryPoint = false;
        }

        private string path;
        private string target;
        private bool isEntryPoint;
    }
}
