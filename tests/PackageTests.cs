/*
 * Checks what the compiler packs into a .ddins package: embedded merge modules and how their
 * references are keyed, component update modes driven by an earlier compile's descriptor file, the
 * test compiler plug-in's view of the compile and its abort, and the installer plug-in entry.
 * Projects come from Build.NewProject and compile through Build.Compile or the CDeployCompiler
 * behind TestCompiler. Packages are read back with ApplicationPackageInfo or Build.Open. The
 * update test depends on call order: the first compile writes the descriptor that the second
 * compile reads.
 */
using System;
using System.IO;
using System.Linq;
using DorreTix;
using DreamShield.Data;
using DreamShield.Deployment;
using DreamShield.Deployment.Package;
using Xunit;
using static DorreTix.Tests.Build;

namespace DorreTix.Tests
{
    /// <summary>
    /// What goes inside a package: merge modules, update modes, compiler plug-ins and installer
    /// plug-ins.
    /// </summary>
    public class PackageTests : Installation
    {
        [Fact]
        public void MergeModule_IsEmbeddedAndItsReferenceCorrected()
        {
            CInstallerProject module = NewProject("Module");
            // Compiled as a merge module, the package gets the .ddmerge extension instead of
            // .ddins.
            module.BuildAsMergeModule = true;
            Compile(module, true);
            string moduleFile = PackagePath(module, ".ddmerge");

            CInstallerProject host = NewProject("Host");
            CInstallerComponentDefinition app = Component(host, "App");
            // The reference is keyed by a random GUID, not by the module's product GUID.
            CInstallerMergeModuleRef reference = app.MergeModules[Guid.NewGuid()];
            reference.ModuleFilePath = moduleFile;
            CCompilerMessageId id;
            Guid found;
            Exception ex;
            Assert.True(reference.IsValidMediaReference(out id, out found, out ex));
            // The file is valid, but the key mismatch is reported as a warning id, and the
            // module's real GUID comes back in found.
            Assert.Equal(CCompilerMessageId.WarningMergeModule_InvalidPackageGuid, id);
            Assert.Equal(module.ProductGuid, found);

            var compiler = new TestCompiler();
            // Compiling the host rekeys the reference under the module's product GUID and keeps
            // the file path.
            Assert.True(compiler.Deploy.Compile(host), string.Join("\n", compiler.Messages));
            Assert.Equal(new[] { module.ProductGuid }, app.MergeModules.ChildNames);
            Assert.Equal(moduleFile, app.MergeModules[module.ProductGuid].ModuleFilePath);

            var package = new ApplicationPackageInfo(PackagePath(host));
            PackageComponent component = package.Package.PackageComponents.FindComponent(app.ComponentGuid);
            component.LoadMergeModules();
            PackageMergeModule embedded = component.MergeModules.Childs.Single();
            Assert.Equal(module.ProductGuid, embedded.ModuleGuid);
            // The module is embedded inside the package rather than referenced.
            Assert.Equal(MergeModuleEmbeddingMode.Internal, embedded.EmbeddingMode);
            string raw = Path.Combine(TempDir("Raw"), "module.ddmerge");
            // The embedded raw data is copied from position 0 into a file so it can be reopened as
            // a package.
            using (var s = File.Create(raw)) new DreamShield.Data.IO.StreamObjectContainer(embedded.ModuleRawData) { Position = 0 }.CopyTo(s);
            Assert.True(new ApplicationPackageInfo(raw).IsMergeModule);
            package.Close();

            // A reference to a missing file, or to a package that is no merge module, is refused.
            reference = app.MergeModules[Guid.NewGuid()];
            reference.ModuleFilePath = moduleFile + ".missing";
            Assert.False(reference.IsValidMediaReference(out id, out found, out ex));
            Assert.Equal(CCompilerMessageId.ErrorMergeModule_FileNotFound, id);
            // The host's own package is a valid file but an ordinary package, not a merge module.
            reference.ModuleFilePath = PackagePath(host);
            Assert.False(reference.IsValidMediaReference(out id, out found, out ex));
            Assert.Equal(CCompilerMessageId.ErrorMergeModule_NotAMergeModule, id);
        }

        [Fact]
        public void UpdateDescriptors_DriveTheModesOfTheNextCompile()
        {
            CInstallerProject project = NewProject("Update");
            CInstallerComponentDefinition old = AddComponent(project, "Old");
            // Old gets a child component, which is never flagged for deletion itself.
            CInstallerComponentDefinition oldPart = old.Child(Guid.NewGuid(), true);
            Compile(project, true);
            string descriptor = Path.Combine(TempDir("Descriptor"), "Update.dspinfo");
            // The first compile names its descriptor with the product name, a space, the version
            // and .dspinfo; it is copied to a separate folder before the second compile.
            File.Copy(Path.Combine(Output(project), "Update 1.0.0.0.dspinfo"), descriptor);

            // Against that descriptor, App's version rises to 2, Docs is unchanged and Old is
            // flagged for deletion, which the asserts below map to Update, Exclude and Delete.
            Component(project, "App").ComponentVersion = 2;
            old.ComponentDeleteFromUpdate = true;
            project.ProductVersion_Minor = 1;
            project.CompileWithUpdateDescriptors = true;
            project.CompileWithUpdateDescriptors_Path = descriptor;
            project.UpdateGuid = Guid.NewGuid();
            Compile(project, true);

            var package = new ApplicationPackageInfo(PackagePath(project)).Package;
            Assert.True(package.CompiledForUpdate);
            Assert.Equal(ComponentUpdateMode.Update, package.PackageComponents.FindComponent(Component(project, "App").ComponentGuid).ComponentUpdateMode);
            Assert.Equal(ComponentUpdateMode.Exclude, package.PackageComponents.FindComponent(Component(project, "Docs").ComponentGuid).ComponentUpdateMode);
            Assert.Equal(ComponentUpdateMode.Delete, package.PackageComponents.FindComponent(old.ComponentGuid).ComponentUpdateMode);
            // A child is deleted with its parent, though it is not flagged itself.
            Assert.Equal(ComponentUpdateMode.Delete, package.PackageComponents.FindComponent(oldPart.ComponentGuid).ComponentUpdateMode);
            package.Close();

            string info = Path.Combine(TempDir("Info"), "Update.dsinfo");
            // GenerateProjectInfoFile writes a .dsinfo description of the project, which is read
            // back as a Luna file.
            new PackageInfoGenerator().GenerateProjectInfoFile(info, project);
            Assert.Equal("Update", Open(info).Child("PackageInfo/MainDescriptor")["ProductName"].Value);
            // Components/Main holds three entries, matching the three top-level components App,
            // Docs and Old.
            Assert.Equal(3, Open(info).Child("PackageInfo/Components/Main").ChildNames.Length);

            // A descriptor of another product, or no update GUID, stops the compile.
            project.ProductGuid = Guid.NewGuid();
            // With a new product GUID the old descriptor no longer matches, so the compile fails.
            Assert.Contains("UpdateBuilder_InvalidDescriptorsFile_NotSameProductGuid", Compile(project, false).Ids);
            project.CompileWithUpdateDescriptors_Path = "";
            // An empty descriptor path fails with its own id.
            Assert.Contains("UpdateBuilder_EmptyDescriptorsFile", Compile(project, false).Ids);
        }

        [Fact]
        public void CompilerPlugin_SeesTheMessagesAndAbortsWithFalse()
        {
            TestCompiler compiler = Compile(NewProject("PluginAbort"), false);
            // The plug-in records the product name with each stage it sees, and it saw the
            // output-directory stage.
            Assert.Contains("PluginAbort CStage_OutputDirectory", TestCompilerPlugin.Seen);
            Assert.Contains("ErrorAborted", compiler.Ids);
            // The abort comes before the CD-creation message, which is never raised.
            Assert.DoesNotContain("PrintCreatingCDS", compiler.Ids);
        }

        [Fact]
        public void RegisterInstallerPlugin_RecordsTheFileInThePackage()
        {
            CInstallerProject project = NewProject("PluginRegister");
            Compile(project, true);
            IDataEntry plugins = Open(PackagePath(project)).Child("Plugins");
            // The package holds a single plug-in entry whose value is the path
            // Plugins/Installer.dll.
            Assert.Equal("Plugins/Installer.dll", plugins.Child(plugins.ChildNames.Single()).ValueField.Value);
        }
    }
}
