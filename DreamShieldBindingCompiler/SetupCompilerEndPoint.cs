using System.Diagnostics;
using System.IO;

namespace DreamShieldBindingCompiler
{
    /// <summary>
    /// Represents the DreamShield setup compiler EndPoint
    /// </summary>
    public class SetupCompilerEndPoint
    {
        /// <summary>
        /// Creates a new instance of the class SetupCompilerEndPoint
        /// </summary>
        /// <param name="dreamshieldPath">The location of the dreamshield directory</param>
        public SetupCompilerEndPoint(string dreamshieldPath)
        {
            DreamShieldPath = dreamshieldPath;
            // Initialize runs only once per process, so a second endpoint with a different path
            // keeps resolving from the first path while CompilerPath uses its own.
            DSIntegration.Initialize(dreamshieldPath);
            // The compiler is created only after initialization, because its constructor needs the
            // suite's types to resolve.
            Compiler = CreateCompiler();
        } // constructor: SetupCompilerEndPoint

        /// <summary>
        /// Creates the compiler; kept out of the constructor, since Mono resolves the types of a
        /// method's objects when it compiles the method, before DSIntegration could resolve them
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static SetupCompiler CreateCompiler()
        {
            return new SetupCompiler();
        } // method: CreateCompiler

        /// <summary>
        /// Gets or sets the location of the DreamShield installation
        /// </summary>
        public virtual string DreamShieldPath
        {
            get;
            protected set;
        } // prop: DreamShieldPath
        
        /// <summary>
        /// Gets or sets the used Setup compiler
        /// </summary>
        public virtual SetupCompiler Compiler
        {
            get;
            protected set;
        } // prop: Compiler

        /// <summary>
        /// Gets the setup compiler path
        /// </summary>
        public virtual string CompilerPath
        {
            get
            {
                // Built from DreamShieldPath on every read, so it follows any change a subclass
                // makes to that property.
                return Path.Combine(DreamShieldPath, @"DSCC.exe");
            } // get

        } // prop: CompilerPath

        /// <summary>
        /// Creates a new compiler process start info
        /// </summary>
        /// <param name="arguments">Arguments to use within the start of the process</param>
        public virtual ProcessStartInfo CreateCompiler_StartInfo(string arguments)
        {            
            // Only the file name and arguments are set; the working directory, window and output
            // redirection keep the ProcessStartInfo defaults.
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.Arguments = arguments;
            startInfo.FileName = CompilerPath;
            return startInfo;
        } // method: CreateCompiler_StartInfo

        /// <summary>
        /// Creates a new compiler process
        /// </summary>
        /// <param name="arguments">Arguments to use within the start of the process</param>
        public virtual Process CreateCompilerProcess(string arguments)
        {
            // The process is started at once; the caller owns it and must wait on it and dispose
            // it.
            return Process.Start(CreateCompiler_StartInfo(arguments));
        } // method:: CreateCompilerProcess
    }
}
