using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace DreamShieldBindingCompiler
{
    /// <summary>
    /// Represents a DreamShield Integration class
    /// </summary>
    public class DSIntegration
    {
        #region Properties & fields

        /// <summary>
        /// The fields of the class
        /// </summary>
        private static bool _Initialized = false;

        /// <summary>
        /// Gets a value indicating if the compiler has been initialized
        /// </summary>
        public static bool Initialized
        {
            get { return _Initialized; }
            private set { _Initialized = value; }
        } // prop: Initialized

        #endregion

        /// <summary>
        /// Initialize the compilation module
        /// </summary>        
        public static void Initialize(string dreamshieldPath)
        {
            if (!Initialized)
            {
                // Assembly.LoadFile needs an absolute path and throws FileNotFoundException when
                // the file is missing, so a relative dreamshieldPath fails here.
                Assembly asm = Assembly.LoadFile(Path.Combine(dreamshieldPath, "DreamShield.IDE.Commons.dll"));
                
                if (asm == null)
                    throw new InvalidOperationException(string.Format("Cannot find DreamShield in the directory {0}", dreamshieldPath));

                Type extRes = asm.GetType("DreamShield.IDE.Commons.ExternalAssemblyResolver", true);
                // The resolver is installed in the current AppDomain before the folder is added,
                // so later loads of suite assemblies are looked up through it.
                extRes.GetMethod("InstallResolver", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { AppDomain.CurrentDomain});
                // The cast assumes the static property returns a List<string>; any other type
                // throws InvalidCastException.
                List<string> dirs = (List<string>)extRes.GetProperty("AdditionnalDirectories", BindingFlags.Static | BindingFlags.Public).GetValue(null, null);
                dirs.Add(dreamshieldPath);

                // This must run after the resolver knows the suite's folder, since it reaches
                // types that live in the suite's assemblies.
                InitializeSecond();

                // The flag is set only once every step succeeded, so a call that throws may be
                // retried, for example with a corrected path.
                Initialized = true;
            } // if (!Initialized)
        }

        /// <summary>
        /// Initialize the second part of the compiler
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void InitializeSecond()
        {
            DorreTix.CDeployCompiler.BeginRequiestCompilerPlugins();
        } // method: InitializeSecond
    }
}
