/*
 * Tests the installer project model and the checks a compile runs on it, building each project
 * with NewProject and Component and compiling it through Compile. One test fills a project with
 * version, disc, media, component and log data, saves a copy, reopens it from disk and checks each
 * value came back. Another checks the defaults and refusals of a fresh project. A third breaks one
 * rule per fresh project and expects the matching message id from the compile, then loads a
 * runtimes file with a duplicate id through reflection.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using DorreTix;
using DorreTix.SetupRuntimesManagement;
using DreamShield.Data;
using DreamShield.Data.Implementations.Luna;
using DreamShield.Deployment;
using Xunit;
using static DorreTix.Tests.Build;

namespace DorreTix.Tests
{
    /// <summary>
    /// The project model and the rules a compile checks it against.
    /// </summary>
    public class ProjectTests : Installation
    {
        [Fact]
        public void SaveCopyAs_KeepsTheWholeProject()
        {
            CInstallerProject project = NewProject("Model");
            project.ProductVersion_Build = 3;
            project.CDsContainer["Second"].CDTitle = "Disc 2";
            CInstallerMedia media = project.MediasContainer["Extra"];
            media.CDName = "Second";
            media.CompressionMethod = CompressionMethod.LZMA;
            CInstallerComponentDefinition plugins = Component(project, "App").Child(Guid.NewGuid(), true);
            plugins.ComponentName = "Plugins";
            var log = new DataTable();
            log.Columns.Add("Level", typeof(MessageLevel));
            log.Rows.Add(MessageLevel.Warning);
            // The log table is stored in the project database, so the reopened copy can read it
            // back at the end.
            CBaseCompiler.SaveLog(project.Database, log);
            string file = Path.Combine(TempDir("Copy"), "Model.dsproj");
            project.SaveCopyAs(file, false);

            // Reopens the copy straight from disk, so every assertion below checks what SaveCopyAs
            // wrote rather than the object still in memory.
            var copy = new CInstallerProject(LunaDatabaseFactory.Factory.LoadFile(file, DatabaseOpenFileMode.ReadWriteForce));
            Assert.Equal(project.ProductGuid, copy.ProductGuid);
            Assert.Equal("1.0.3.0", copy.ProductFullVersion.ToString());
            Assert.Equal("Disc 2", copy.CDsContainer["Second"].CDTitle);
            Assert.Equal("Second", copy.MediasContainer["Extra"].CDName);
            Assert.Equal(CompressionMethod.LZMA, copy.MediasContainer["Extra"].CompressionMethod);
            Assert.Equal("Plugins", copy.ComponentByGuid(plugins.ComponentGuid).ComponentName);
            Assert.Equal(project.DefaultMediaName, copy.DefaultMediaName);
            var loaded = new DataTable();
            CBaseCompiler.LoadLog(copy.Database, loaded);
            Assert.Equal(MessageLevel.Warning, (MessageLevel)loaded.Rows[0]["Level"]);
            // With the second argument false, saving again to a path that already exists throws
            // instead of overwriting.
            Assert.Throws<IOException>(() => project.SaveCopyAs(file, false));
            Assert.False(copy.Closed);
            copy.Close();
            Assert.True(copy.Closed);
        }

        [Fact]
        public void Project_KeepsItsDefaultsAndRefusesBrokenTrees()
        {
            CInstallerProject project = NewProject("Rules");
            Assert.Equal("-Default-", project.CDsContainer.DefaultCD.CDName);
            Assert.Equal("DefaultMedia1", project.DefaultMediaName);
            Guid app = Component(project, "App").ComponentGuid;
            // Docs and App are different components, so the GUID clash is caught across the whole
            // tree, not only among siblings.
            Assert.Throws<ComponentGuidAlreadyExistsException>(() => Component(project, "Docs").Child(app, true));
            // The root of the component tree can't be deleted.
            Assert.Throws<ReadOnlyException>(() => project.MainComponentsDefinition.Delete());
        }

        [Fact]
        public void Compile_StopsOnProjectErrors()
        {
            var cases = new (string id, Action<CInstallerProject> breakIt)[]
            {
                ("ErrorEmptyOutputDir", p => p.CompilerOutputDir = ""),
                ("ErrorEmptyProjectGuid", p => p.ProductGuid = Guid.Empty),
                ("ErrorFileNotFound", p => p.EmbeddedFilesRoot.GetDirectory("App", false).Files[0].Meta["$src"].Value += ".missing"),
                ("ErrorMediaCDNotFound", p => p.MediasContainer["Orphan"].CDName = "NoSuchCD"),
                ("ErrorDreamShieldRuntimeIdInvalid", p => p.DreamShieldRuntimeId = 42),
            };
            // Every case gets its own project named after its id, so one break never hides
            // another.
            foreach (var c in cases)
            {
                CInstallerProject project = NewProject(c.id);
                c.breakIt(project);
                Assert.Contains(c.id, Compile(project, false).Ids);
            }

            // A warning treated as an error stops the compile too.
            Assert.Contains("ErrorStop", Compile(NewProject("Strict"), false, c => c.Deploy.ThreatWarningAsError = true).Ids);

            // Two supported runtimes with one id make Runtimes.xml invalid.
            string runtimes = Path.Combine(TempDir("Runtimes"), "Runtimes.xml");
            File.WriteAllText(runtimes, "<SetupRuntimes><runtimes><runtime id='0' supported='true'/><runtime id='0' supported='true'/></runtimes></SetupRuntimes>");
            var manager = new SetupRuntimesManager();
            typeof(SetupRuntimesManager).GetProperty("RuntimesFile").SetValue(manager, runtimes, null);
            manager.Runtimes.Clear();
            // LoadRuntimes is non-public and called through Invoke, which wraps what it throws in
            // TargetInvocationException, so the real error is the inner exception.
            var ex = Assert.Throws<TargetInvocationException>(() => typeof(SetupRuntimesManager).GetMethod("LoadRuntimes", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, null));
            Assert.IsType<InvalidDataException>(ex.InnerException);
        }
    }
}
