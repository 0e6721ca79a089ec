/*
 * Main checks for exactly two arguments and passes Compile a compiler endpoint built on the full
 * path of the installation folder. Compile routes the four message events to Print, then runs the
 * two compile steps in order. The exit code is 1 for wrong usage or a failed compile, and 0
 * otherwise.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using DreamShieldBindingCompiler;

namespace Example
{
    /// <summary>
    /// Example &lt;installation folder&gt; &lt;project.xml&gt;: converts the XML project into a project
    /// file beside it and compiles that, printing every compiler message.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: Example <installation folder> <project.xml>");
                return 1;
            }
            return Compile(new SetupCompilerEndPoint(Path.GetFullPath(args[0])), args[1]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Compile(SetupCompilerEndPoint endPoint, string xmlProject)
        {
            SetupCompiler compiler = endPoint.Compiler;
            // The handlers are attached before either step runs, so messages from the XML
            // conversion are printed as well as those from the project compile.
            compiler.OnInformation += (id, idString, message, source, data) => Print("info", idString, message, source);
            compiler.OnHint += (id, idString, message, source, data) => Print("hint", idString, message, source);
            compiler.OnWarning += (id, idString, message, source, data) => Print("warning", idString, message, source);
            compiler.OnError += (id, idString, message, source, data) => Print("error", idString, message, source);

            // For example, setup.xml in the current folder becomes setup.dsproj at the same full
            // path. That path is the second argument to CompileXmlProject and is then handed to
            // CompileProject.
            string projectFile = Path.ChangeExtension(Path.GetFullPath(xmlProject), ".dsproj");
            compiler.CompileXmlProject(xmlProject, projectFile);
            return compiler.CompileProject(projectFile) ? 0 : 1;
        }

        private static void Print(string level, string id, string message, string source)
        {
            Console.WriteLine("{0} {1} [{2}] {3}", level, id, source, message);
        }
    }
}
