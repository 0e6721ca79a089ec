// Stand-in for the installation's console compiler DSCC.exe (see README): `DSCC <project file>`
// compiles the project with CDeployCompiler, prints each message and exits 0 on success, 1 otherwise.
using System;
using DorreTix;
using DreamShield.Data;
using DreamShield.Data.Implementations.Luna;

namespace DSCC
{
    public class Program : CCompilerCallBack
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: DSCC <project file>");
                return 1;
            }
            var project = new CInstallerProject(LunaDatabaseFactory.Factory.LoadFile(args[0], DatabaseOpenFileMode.ReadWriteForce));
            try
            {
                return new CDeployCompiler { CompilerCallBack = new Program() }.Compile(project) ? 0 : 1;
            }
            finally
            {
                project.Close();
            }
        }

        private static bool Print(string level, CCompilerMessageId id, string message, string source)
        {
            Console.WriteLine("{0} {1} [{2}] {3}", level, id, source, message);
            return true;
        }

        public bool HandleInformation(CCompilerMessageId id, string Message, string Source, object data) { return Print("info", id, Message, Source); }
        public bool HandleHint(CCompilerMessageId id, string Message, string Source, object data) { return Print("hint", id, Message, Source); }
        public bool HandleWarning(CCompilerMessageId id, string Message, string Source, object data) { return Print("warning", id, Message, Source); }
        public void HandleError(CCompilerMessageId id, string Message, string Source, object data) { Print("error", id, Message, Source); }
        public void HandleInternalError(CCompilerMessageId id, Exception ex, object data) { Print("internal error", id, ex.ToString(), ex.Source); }
    }
}
