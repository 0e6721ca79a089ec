// Stand-in for the installation's DreamShield.IDE.Commons extension (plug-in) registry and loaders (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DreamShield.IDE.Commons;

namespace DreamShield.Extentions
{
    /// <summary>
    /// Base interface of every extension (plug-in object).
    /// </summary>
    public interface ExtentionModel
    {
    }

    /// <summary>
    /// Base class for extensions.
    /// </summary>
    public abstract class DefaultExtention : ExtentionModel
    {
    }

    /// <summary>
    /// Registry of the extension objects created from plug-ins, by plug-in type.
    /// </summary>
    public class ExtentionsMem
    {
        private readonly Dictionary<string, Dictionary<string, ExtentionModel>> byPluginType =
            new Dictionary<string, Dictionary<string, ExtentionModel>>();

        /// <summary>
        /// Gets the registry the plug-in loaders fill.
        /// </summary>
        public static ExtentionsMem DefaultExtentionsMem { get; } = new ExtentionsMem();

        /// <summary>
        /// Returns the extensions registered under the plug-in type, keyed by class full name (empty for an unknown type).
        /// </summary>
        public Dictionary<string, ExtentionModel> getExtentions(string pluginType)
        {
            Dictionary<string, ExtentionModel> extentions;
            if (byPluginType.TryGetValue(pluginType, out extentions))
                return extentions;
            return new Dictionary<string, ExtentionModel>();
        }

        /// <summary>
        /// Creates and registers one instance of the class under the plug-in type, unless one is already there.
        /// </summary>
        internal void Register(string pluginType, Type type)
        {
            Dictionary<string, ExtentionModel> extentions;
            if (!byPluginType.TryGetValue(pluginType, out extentions))
            {
                extentions = new Dictionary<string, ExtentionModel>();
                byPluginType.Add(pluginType, extentions);
            }
            if (!extentions.ContainsKey(type.FullName))
                extentions.Add(type.FullName, (ExtentionModel)Activator.CreateInstance(type));
        }
    }
}

namespace DreamShield.Extentions.Collection
{
    /// <summary>
    /// The plug-in files: those named in a list file and the *.dll files of the dynamic plug-in folders.
    /// </summary>
    public class BasePluginsCollection
    {
        private readonly string listFile;
        private readonly bool allowDynamicPlugins;
        private readonly List<string> dynamicDirs = new List<string>();

        /// <summary>
        /// Creates the collection over a list file (one path a line, relative to the list's folder).
        /// </summary>
        public BasePluginsCollection(string listFile, bool allowDynamicPlugins)
        {
            this.listFile = listFile;
            this.allowDynamicPlugins = allowDynamicPlugins;
        }

        /// <summary>
        /// Adds a folder whose *.dll files are plug-ins.
        /// </summary>
        public void AddDynamicPluginDir(string dir)
        {
            if (!allowDynamicPlugins)
                throw new InvalidOperationException("This plug-in collection takes no dynamic plug-in folders.");
            dynamicDirs.Add(dir);
        }

        /// <summary>
        /// Lists the plug-in files: the list file's entries, then the dynamic folders' *.dll files.
        /// </summary>
        internal List<string> GetPluginFiles()
        {
            List<string> files = new List<string>();
            if (File.Exists(listFile))
            {
                string listDir = Path.GetDirectoryName(Path.GetFullPath(listFile));
                foreach (string line in File.ReadAllLines(listFile))
                {
                    if (line.Trim().Length > 0)
                        AddFile(files, Path.Combine(listDir, line.Trim()));
                }
            }
            foreach (string dir in dynamicDirs)
            {
                if (!Directory.Exists(dir))
                    continue;
                string[] dlls = Directory.GetFiles(dir, "*.dll");
                Array.Sort(dlls, StringComparer.Ordinal);
                foreach (string dll in dlls)
                    AddFile(files, dll);
            }
            return files;
        }

        private static void AddFile(List<string> files, string file)
        {
            string full = Path.GetFullPath(file);
            if (!files.Contains(full))
                files.Add(full);
        }
    }

    /// <summary>
    /// Loads the plug-ins of a collection whose classes implement T.
    /// </summary>
    public abstract class BasePluginsManager<T> where T : ExtentionModel
    {
        /// <summary>
        /// Creates the manager over the collection.
        /// </summary>
        protected BasePluginsManager(BasePluginsCollection collection)
        {
            Collection = collection;
        }

        /// <summary>
        /// Gets the plug-in files collection.
        /// </summary>
        public BasePluginsCollection Collection { get; }

        /// <summary>
        /// Loads every plug-in of the collection through an element made by CreatePluginElement.
        /// </summary>
        public void LoadCollectionPlugins()
        {
            foreach (string file in Collection.GetPluginFiles())
                CreatePluginElement(file).Load();
        }

        /// <summary>
        /// Creates the element that loads one plug-in file.
        /// </summary>
        protected abstract BasePluginElement<T> CreatePluginElement(string file);
    }

    /// <summary>
    /// Loads one plug-in assembly and registers its classes implementing T under the assembly's plug-in type.
    /// </summary>
    public class BasePluginElement<T> where T : ExtentionModel
    {
        private readonly string file;

        /// <summary>
        /// Creates the element for a plug-in file.
        /// </summary>
        public BasePluginElement(string file)
        {
            this.file = file;
        }

        /// <summary>
        /// Adds a folder where the plug-in's dependencies are looked for.
        /// </summary>
        public virtual void AddAdditionnalSearchDir(string dir)
        {
            ExternalAssemblyResolver.AdditionnalDirectories.Add(dir);
        }

        internal void Load()
        {
            string path = Path.GetFullPath(file);
            AddAdditionnalSearchDir(Path.GetDirectoryName(path));
            Assembly asm = Assembly.LoadFrom(path);

            string pluginType = null;
            foreach (AssemblyMetadataAttribute meta in asm.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (meta.Key == "PlugInType")
                    pluginType = meta.Value;
            }
            if (pluginType == null)
                return;

            foreach (Type type in asm.GetExportedTypes())
            {
                if (type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters
                    && typeof(T).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                    ExtentionsMem.DefaultExtentionsMem.Register(pluginType, type);
            }
        }
    }
}
