// Stand-in for the installation's DreamShield.IDE.Commons assembly resolver (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DreamShield.IDE.Commons
{
    /// <summary>
    /// Resolves assemblies the runtime cannot find: first among those already loaded, then in extra folders.
    /// </summary>
    public static class ExternalAssemblyResolver
    {
        private static readonly List<string> additionnalDirectories = new List<string>();

        /// <summary>
        /// Gets a value indicating whether InstallResolver has run in this domain.
        /// </summary>
        public static bool ResolverInstalled { get; private set; }

        /// <summary>
        /// Gets the folders searched, in order, for &lt;name&gt;.dll or &lt;name&gt;.exe.
        /// </summary>
        public static List<string> AdditionnalDirectories
        {
            get { return additionnalDirectories; }
        }

        /// <summary>
        /// Hooks the resolver on the domain's AssemblyResolve event (once).
        /// </summary>
        public static void InstallResolver(AppDomain domain)
        {
            if (ResolverInstalled)
                return;
            ResolverInstalled = true;
            domain.AssemblyResolve += (sender, args) => Resolve(domain, args.Name);
        }

        private static Assembly Resolve(AppDomain domain, string fullName)
        {
            string name = new AssemblyName(fullName).Name;

            // One copy of each assembly per domain, whatever context loaded it first.
            foreach (Assembly loaded in domain.GetAssemblies())
            {
                if (string.Equals(loaded.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                    return loaded;
            }

            foreach (string dir in additionnalDirectories.ToArray())
            {
                foreach (string ext in new[] { ".dll", ".exe" })
                {
                    string path = Path.Combine(dir, name + ext);
                    if (File.Exists(path))
                        return Assembly.LoadFrom(path);
                }
            }
            return null;
        }
    }
}
