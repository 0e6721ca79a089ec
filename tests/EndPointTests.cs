/*
 * Exercises the binding end to end through the shared Installation fixture: attaching to the
 * installation folder and its console compiler, compiling saved project files and an XML project
 * through TestCompiler, and the failure paths. Each test builds projects with Build.NewProject,
 * saves them beside their output folder and compiles them. It then opens the written package with
 * the Luna database reader to check components, media and files. The failure test also shows that
 * errors raised inside the compile surface from CompileProject as an Exception whose
 * InnerException carries the original exception type.
 */
using System;
using System.IO;
using System.Linq;
using DorreTix;
using DreamShield.Data;
using DreamShield.Data.Implementations.Luna;
using DreamShieldBindingCompiler;
using Xunit;
using static DorreTix.Tests.Build;

namespace DorreTix.Tests
{
    /// <summary>
    /// The binding: attaching to the installation, its console compiler, compiling project files
    /// and XML projects, and how it reports failures.
    /// </summary>
    public class EndPointTests : Installation
    {
        [Fact]
        public void Attach_InitializesTheFolderAndStartsItsConsoleCompiler()
        {
            Assert.True(DSIntegration.Initialized);
            Assert.True(CDeployCompiler.CompilerPluginsLoaded);
            // The compiler path is DSCC.exe directly inside the copied installation folder.
            Assert.Equal(Path.Combine(Folder, "DSCC.exe"), EndPoint.CompilerPath);
            // The argument string is kept verbatim, so a value with a space is neither split nor
            // quoted.
            Assert.Equal("a b", EndPoint.CreateCompiler_StartInfo("a b").Arguments);

            CInstallerProject project = NewProject("Console");
            // Saving to CompilerOutputDir plus .dsproj puts the project file beside its build
            // folder, for example .../Console-1a2b3c4d/build.dsproj.
            string file = project.CompilerOutputDir + ".dsproj";
            project.SaveCopyAs(file, true);
            // The path is quoted here because the start info passes the argument string through
            // unchanged.
            using (var process = EndPoint.CreateCompilerProcess("\"" + file + "\""))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            // Exit code 0 is not enough on its own; the package under build/Output/DEFAULT_CD must
            // exist too.
            Assert.True(File.Exists(PackagePath(project)));
        }

        [Fact]
        public void CompileProject_PacksBothComponentsWithTheirFiles()
        {
            CInstallerProject project = NewProject("TwoComponents");
            project.MediasContainer[project.DefaultMediaName].CompressionMethod = DreamShield.Deployment.CompressionMethod.GZip;
            // The default media packs with GZip, while Separate stays outside the setup, uses LZMA
            // and receives Docs, so the two components' files are read back through two different
            // media.
            CInstallerMedia separate = project.MediasContainer["Separate"];
            separate.EmbedMediaInSetup = false;
            separate.CompressionMethod = DreamShield.Deployment.CompressionMethod.LZMA;
            Component(project, "Docs").ComponentMedia = "Separate";
            TestCompiler compiler = Compile(project, true);

            Assert.Contains("info Success [] Compilation succeeded.", compiler.Messages);
            // The default media has no CD assigned, so even a successful compile warns, with
            // DefaultMedia1 as the source.
            Assert.Contains(compiler.Messages, m => m.StartsWith("warning WarningMediaNoCDAssigned [DefaultMedia1]"));
            Assert.Equal("application", ReadPackageFile(PackagePath(project), Component(project, "App").ComponentGuid, "App/app.txt"));
            // Docs lies in App/docs, yet its file is found under the Docs component's GUID through
            // Separate's media reference.
            Assert.Equal("documentation", ReadPackageFile(PackagePath(project), Component(project, "Docs").ComponentGuid, "App/docs/readme.txt"));
            IDataEntry root = Open(PackagePath(project)).Child("Components");
            string[] names = root.ChildNames.Select(n => root.Child(n)["ComponentName"].Value).ToArray();
            Assert.Contains("App", names);
            Assert.Contains("Docs", names);
            // Separate is not embedded, so its archive is written as Separate.ddf in the default
            // CD folder beside the package.
            Assert.True(File.Exists(Path.Combine(Output(project), "DEFAULT_CD", "Separate.ddf")));
            Assert.Equal("CD par défaut", Open(PackagePath(project)).Child("CDs/-Default-")["CDTitle"].Value);
            // Data.cd carries the product name, which NewProject set to TwoComponents.
            Assert.Equal("TwoComponents", Open(Path.Combine(Output(project), "DEFAULT_CD", "Data.cd")).Child("CD")["CDApplicationName"].Value);
        }

        [Fact]
        public void CompileXmlProject_WritesAProjectFileThatCompiles()
        {
            string demo = TempDir("Demo");
            foreach (string f in Directory.GetFiles(Repo("example/demo"), "*", SearchOption.AllDirectories))
            {
                // Repo keeps the trailing separator of example/demo/, so the substring is the
                // file's path relative to the demo folder.
                string target = Path.Combine(demo, f.Substring(Repo("example/demo/").Length));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target);
            }
            var compiler = new TestCompiler();
            // CompileXmlProject only writes Demo.dsproj here; compiling that file is a separate
            // call below.
            Assert.True(compiler.CompileXmlProject(Path.Combine(demo, "Demo.xml"), Path.Combine(demo, "Demo.dsproj")));

            var project = new CInstallerProject(LunaDatabaseFactory.Factory.LoadFile(Path.Combine(demo, "Demo.dsproj"), DatabaseOpenFileMode.ReadWriteForce));
            Assert.Equal("Demo", project.ProductName);
            Assert.Equal(2, project.ComponentsDefined.Length);
            // The loaded project is closed before the same file is compiled.
            project.Close();
            Assert.True(compiler.CompileProject(Path.Combine(demo, "Demo.dsproj")), string.Join("\n", compiler.Messages));
            // The package path follows from the demo's build folder and product name, and the GUID
            // is a fixed component GUID the test expects from the XML.
            Assert.Equal("Guide.\n", ReadPackageFile(Path.Combine(demo, "build/Output/DEFAULT_CD/Demo.ddins"), new Guid("1b7c8d9e-2f3a-4b4c-9d5e-6f7a8b9c0d1e"), "App/docs/guide.txt"));
        }

        [Fact]
        public void CompileProject_Failures()
        {
            // A project without components fails with an error.
            CInstallerProject empty = NewProject("Empty");
            // Every component definition is deleted so the component list is empty.
            foreach (Guid g in empty.MainComponentsDefinition.Childs) empty.MainComponentsDefinition.Child(g).Delete();
            TestCompiler compiler = Compile(empty, false);
            Assert.Contains("ErrorEmptyComponentList", compiler.Ids);
            // Fail is the last message id raised.
            Assert.Equal("Fail", compiler.Ids.Last());

            // An internal error comes back out of CompileProject, wrapping the original.
            CInstallerProject dynamicFile = NewProject("Internal");
            // Setting $dynamic on the first App file makes the compile throw; the outer type is
            // plain Exception with a NotSupportedException inside.
            dynamicFile.EmbeddedFilesRoot.GetDirectory("App", false).Files[0].Meta["$dynamic"].setValue<bool>(true);
            Exception ex = Assert.Throws<Exception>(() => Compile(dynamicFile, false));
            Assert.IsType<NotSupportedException>(ex.InnerException);

            // Compile is refused while the same compiler compiles.
            CInstallerProject reentrant = NewProject("Reentrant");
            var again = new TestCompiler();
            // While the first compile is at the output-directory stage, the handler starts a
            // second Compile on the same compiler; that must fail with InvalidOperationException,
            // wrapped by CompileProject.
            again.OnInformation += (id, s, m, src, d) => { if (s == "CStage_OutputDirectory") again.Deploy.Compile(reentrant); };
            string file = reentrant.CompilerOutputDir + ".dsproj";
            reentrant.SaveCopyAs(file, true);
            Assert.IsType<InvalidOperationException>(Assert.Throws<Exception>(() => again.CompileProject(file)).InnerException);

            // A host answering false aborts the compile.
            compiler = Compile(NewProject("HostAbort"), false, c => c.Abort = "PrintCreatingCDS");
            Assert.Contains("ErrorAborted", compiler.Ids);
        }
    }
}
