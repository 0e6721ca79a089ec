using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DorreTix;
using DreamShield.Data;
using DreamShield.Data.Implementations.Luna;
using DreamShield.IO.Utils.VFS;
using DreamShieldBindingCompiler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorreTix.Tests
{
    /// <summary>
    /// The installation the tests attach to: a copy of the laid-out folder with the test plug-in
    /// in CompilerPlugins/. Test classes derive from it, so the endpoint, which teaches the
    /// resolver the folder, exists before a test method that uses DorreTix is compiled.
    /// </summary>
    public class Installation
    {
        public static readonly string Folder = Prepare();
        public static readonly SetupCompilerEndPoint EndPoint = new SetupCompilerEndPoint(Folder);

        private static string Prepare()
        {
            string folder = Build.TempDir("DreamShield");
            Process.Start("cp", "-a \"" + Build.Repo("stubs/bin/DreamShield") + "/.\" \"" + folder + "\"").WaitForExit();
            Directory.CreateDirectory(Path.Combine(folder, "CompilerPlugins"));
            File.Copy(Build.Repo("tests/Plugin/bin/Debug/DorreTix.TestPlugin.dll"), Path.Combine(folder, "CompilerPlugins/DorreTix.TestPlugin.dll"));
            return folder;
        }

        public Installation() { Assert.NotNull(EndPoint); }
    }

    /// <summary>
    /// The shared project builder and readers. Not public, nor is any type of this assembly that
    /// names DorreTix in a signature: the runner reads every public method before the resolver
    /// could find DorreTix, and Mono keeps a failed load.
    /// </summary>
    internal static class Build
    {
        /// <summary>
        /// A path of the repository (the runner's folder is tests/bin/Debug).
        /// </summary>
        public static string Repo(string path)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Build).Assembly.Location), "../../..", path));
        }

        public static string TempDir(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "dorretix-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A project of two components, App and Docs, each with one file in its own directory;
        /// the sources and the output lie in a new folder.
        /// </summary>
        public static CInstallerProject NewProject(string name)
        {
            string dir = TempDir(name);
            var project = new CInstallerProject(LunaDatabaseFactory.Factory.Create());
            project.ProductName = name;
            project.ProductGuid = Guid.NewGuid();
            project.ProductCompany = "Company";
            project.ProductVersion_Major = 1;
            project.CompilerOutputDir = Path.Combine(dir, "build");
            AddFile(project, "App", AddComponent(project, "App"), Path.Combine(dir, "app.txt"), "application");
            AddFile(project, "App/docs", AddComponent(project, "Docs"), Path.Combine(dir, "readme.txt"), "documentation");
            return project;
        }

        public static CInstallerComponentDefinition Component(CInstallerProject project, string name)
        {
            foreach (Guid g in project.MainComponentsDefinition.Childs)
                if (project.MainComponentsDefinition.Child(g).ComponentName == name) return project.MainComponentsDefinition.Child(g);
            return null;
        }

        public static CInstallerComponentDefinition AddComponent(CInstallerProject project, string name)
        {
            CInstallerComponentDefinition c = project.MainComponentsDefinition.Child(Guid.NewGuid(), true);
            c.ComponentName = name;
            c.ComponentVersion = 1;
            return c;
        }

        public static IVFSFile AddFile(CInstallerProject project, string dirName, CInstallerComponentDefinition component, string source, string content)
        {
            File.WriteAllText(source, content);
            IVFSDirectory dir = project.EmbeddedFilesRoot.GetDirectory(dirName, true);
            dir.Meta[CInstallerProject.FilesDefMetaAttributeNames.ARG_ParentComponent].setValue<Guid>(component.ComponentGuid);
            IVFSFile file = dir.GetFile(Path.GetFileName(source), FileOpenMode.Create);
            file.Meta[CInstallerProject.FilesDefMetaAttributeNames.ARG_FILE_SrcFile].Value = source;
            return file;
        }

        public static string Output(CInstallerProject project) { return Path.Combine(project.CompilerOutputDir, "Output"); }

        public static string PackagePath(CInstallerProject project, string extension = ".ddins")
        {
            return Path.Combine(Output(project), "DEFAULT_CD", project.ProductName + extension);
        }

        /// <summary>
        /// Saves the project beside its output folder and compiles that file as a host does.
        /// </summary>
        public static TestCompiler Compile(CInstallerProject project, bool expected, Action<TestCompiler> setup = null)
        {
            string file = project.CompilerOutputDir + ".dsproj";
            project.SaveCopyAs(file, true);
            var compiler = new TestCompiler();
            if (setup != null) setup(compiler);
            Assert.True(expected == compiler.CompileProject(file), string.Join("\n", compiler.Messages));
            return compiler;
        }

        public static IDataEntry Open(string file)
        {
            return LunaDatabaseFactory.Factory.LoadFile(file, DatabaseOpenFileMode.ReadWriteForce).RootKey;
        }

        /// <summary>
        /// The text of a file of a package component, read through its media reference from the
        /// media archive embedded in the package, from the .ddf archive beside it, or from the
        /// loose files.
        /// </summary>
        public static string ReadPackageFile(string packagePath, Guid component, string path)
        {
            IDataEntry package = Open(packagePath);
            IVFSFile file = new StdVFSIOImage(package.Child("Components/" + component, false).Property("Files")).RootDrive.GetFile(path, FileOpenMode.Open);
            string[] reference = file.Meta["$data"].Value.Split(new[] { ':' }, 2);
            IDataEntry media = package.Child("Medias/" + reference[0], false);
            string folder = Path.GetDirectoryName(packagePath);
            if (!media["EmbedFilesInArchive"].getValue<bool>())
                return File.ReadAllText(Path.Combine(folder, media["MediaDirectory"].Value, reference[1]));
            IDataEntry archive = media["EmbedArchive"].getValue<bool>() ? media.Child("Archive") : Open(Path.Combine(folder, media["ArchiveFile"].Value)).Child("Archive");
            using (var s = new DreamShield.Data.IO.StreamObjectContainer(new StdVFSIOImage(archive).RootDrive.GetFile(reference[1], FileOpenMode.Open).OpenData(true)))
                return new StreamReader(s).ReadToEnd();
        }
    }

    /// <summary>
    /// The binding's compiler, keeping every message it raises; Abort names a message id whose
    /// information message the host answers with false.
    /// </summary>
    internal class TestCompiler : SetupCompiler
    {
        public readonly List<string> Messages = new List<string>();
        public readonly List<string> Ids = new List<string>();
        public string Abort;

        public TestCompiler()
        {
            OnInformation += (id, idString, message, source, data) => Add("info", idString, message, source);
            OnHint += (id, idString, message, source, data) => Add("hint", idString, message, source);
            OnWarning += (id, idString, message, source, data) => Add("warning", idString, message, source);
            OnError += (id, idString, message, source, data) => Add("error", idString, message, source);
        }

        public CDeployCompiler Deploy { get { return StandardCompiler; } }

        private void Add(string level, string id, string message, string source)
        {
            Ids.Add(id);
            Messages.Add(level + " " + id + " [" + source + "] " + message);
        }

        protected override bool HandleInformation(CCompilerMessageId id, string Message, string Source, object data)
        {
            return base.HandleInformation(id, Message, Source, data) && id.ToString() != Abort;
        }
    }
}
