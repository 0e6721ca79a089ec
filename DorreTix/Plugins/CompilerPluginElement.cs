using System;
using DreamShield.IDE.Commons;
using DreamShield.Extentions.Collection;

namespace DorreTix.Plugins
{
    /// <summary>
    /// Plugin entity store
    /// </summary>
    public class CompilerPluginElement : BasePluginElement<ICompilerPlugin>
    {
        /// <summary>
        /// Create new plugin loader
        /// </summary>
        /// <param name="file">File name</param>
        public CompilerPluginElement(string file)
            : base(file)
        {
        }

        static CompilerPluginElement()
        {
            // The resolver is installed once per AppDomain, before any plug-in element is built,
            // so plug-in dependencies can be found in the extra search directories.
            if (!ExternalAssemblyResolver.ResolverInstalled)
                ExternalAssemblyResolver.InstallResolver(AppDomain.CurrentDomain);
        }

        /// <summary>
        /// Add search directory
        /// </summary>
        /// <param name="dir">Dir</param>
        public override void AddAdditionnalSearchDir(string dir)
        {
            // The directory is added to a shared list used by the resolver for every plug-in, not
            // just this one.
            ExternalAssemblyResolver.AdditionnalDirectories.Add(dir);
        }
    }
}
