/*
 * Checks the files a compile writes around the package: web and static deployments,
 * self-extracting 7z setups, the native launcher with config.ini and its runtimes, the setup icon
 * and its resource group data, the .dapp application package and the compile log. Each test builds
 * a project with Build.NewProject and changes the settings under test. It then compiles through
 * Build.Compile or the CDeployCompiler behind TestCompiler, and reads the results from disk.
 * Archives are listed with the external 7zr tool through SevenZipList, and Luna files are opened
 * with Build.Open.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using DorreTix;
using DreamShield.Data;
using DreamShield.Data.Implementations.Luna;
using DreamShield.Deployment;
using DreamShield.IO.Utils.VFS;
using Xunit;
using static DorreTix.Tests.Build;

namespace DorreTix.Tests
{
    /// <summary>
    /// What a compile writes beside the package: web deployments, SFX setups, the native
    /// launcher, the setup icon, the application package and the compile log.
    /// </summary>
    public class OutputTests : Installation
    {
        /// <summary>
        /// Lists an archive with 7zr l and returns the listing text; a nonzero exit fails the test.
        /// </summary>
        private static string SevenZipList(string archive)
        {
            var start = new ProcessStartInfo("7zr", "l \"" + archive + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, since a full pipe buffer
                // would otherwise block the child process.
                string listing = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return listing;
            }
        }

        [Fact]
        public void CompileForTheWeb_WritesWebAndStaticDeployments()
        {
            CInstallerProject project = NewProject("Web");
            CInstallerMedia online = project.MediasContainer["Online"];
            online.EmbedMediaInSetup = false;
            online.EnableDreamFromTheWeb = true;
            online.WebUrl = "http://downloads.invalid/web";
            // Docs goes to Online, which is outside the setup and web-enabled, so its archive must
            // land under web/web-packages with the URL recorded.
            Component(project, "Docs").ComponentMedia = "Online";

            var compiler = new TestCompiler();
            Assert.True(compiler.Deploy.CompileForTheWeb(project), string.Join("\n", compiler.Messages));

            string deploy = Path.Combine(project.CompilerOutputDir, "Deploy");
            // Each .url file holds the relative path of one deployment's Setup.exe: web, static
            // and static-with-dotnet.
            Assert.Equal("web/Setup.exe", File.ReadAllText(Path.Combine(deploy, "web.url")));
            Assert.Equal("static/Setup.exe", File.ReadAllText(Path.Combine(deploy, "static.url")));
            Assert.Equal("static-with-dotnet/Setup.exe", File.ReadAllText(Path.Combine(deploy, "static-dotnet.url")));
            // Only ProductVersion_Major is set, so the version reads 1.0.0.0.
            Assert.Equal("1.0.0.0", File.ReadAllText(Path.Combine(deploy, "all.version")));
            Assert.Contains("Web.ddins", SevenZipList(Path.Combine(deploy, "static/Setup.exe")));
            Assert.Contains("dotnetfx.exe", SevenZipList(Path.Combine(deploy, "static-with-dotnet/Setup.exe")));
            Assert.True(File.Exists(Path.Combine(deploy, "web/web-packages/Online.ddf")));
            Assert.Contains("Url : http://downloads.invalid/web", File.ReadAllText(Path.Combine(deploy, "web/web-packages/Url_Infos.txt")));
            // After CompileForTheWeb the project keeps its own settings: Online stays web-enabled,
            // and the SFX and native-runtime flags stay false.
            Assert.True(online.EnableDreamFromTheWeb);
            Assert.False(project.CreateSFXArchive);
            Assert.False(project.IncludeNativeLauncherRuntimes);
        }

        [Fact]
        public void SelfExtractingSetups_AppendA7zArchiveToTheStub()
        {
            CInstallerProject project = NewProject("Sfx");
            project.CreateSFXArchive = true;
            project.SFXSetupName = "Install";
            Compile(project, true);
            // With SFXSetupName set to Install, the stub is named Install.exe, and the archive
            // appended to it must list the package.
            Assert.Contains("Sfx.ddins", SevenZipList(Output(project) + "SFX/Install.exe"));

            string content = TempDir("Content");
            File.WriteAllText(Path.Combine(content, "notes.txt"), "notes");
            string target = Path.Combine(TempDir("Setup"), "Setup.exe");
            var compiler = new TestCompiler();
            // Called directly, CreateSetupSFXArchive packs any folder into a new setup at the
            // target path.
            compiler.Deploy.CreateSetupSFXArchive(content, target);
            Assert.Contains("notes.txt", SevenZipList(target));
            // A second call on an existing target throws an IOException whose message names the
            // target.
            Assert.Contains(target, Assert.Throws<IOException>(() => compiler.Deploy.CreateSetupSFXArchive(content, target)).Message);
        }

        [Fact]
        public void NativeLauncher_WritesSetupExeAndConfigIni()
        {
            CInstallerProject project = NewProject("Launcher");
            project.AdditionnalConfigIniText = "; written by the test\r\n";
            // With native runtimes and framework version 4, the default CD folder receives
            // Setup.exe, dotnetfx.exe and the Windows Installer redistributable.
            project.IncludeNativeLauncherRuntimes = true;
            project.NativeRuntimesDotnetfxVersion = 4;
            Compile(project, true);

            string cd = Path.Combine(Output(project), "DEFAULT_CD");
            Assert.True(File.Exists(Path.Combine(cd, "Setup.exe")));
            Assert.True(File.Exists(Path.Combine(cd, "dotnetfx.exe")));
            Assert.True(File.Exists(Path.Combine(cd, "WindowsInstaller-KB893803-v2-x86.exe")));
            string ini = File.ReadAllText(Path.Combine(cd, "config.ini"));
            // The additional text comes first, followed by the Framework and MSI sections with
            // CRLF line ends.
            Assert.StartsWith("; written by the test", ini);
            Assert.Contains("[Framework]\r\nfileName=dotnetfx.exe\r\nVersion=4.0.30319\r\n", ini);
            Assert.Contains("[MSI]\r\nfileName=WindowsInstaller-KB893803-v2-x86.exe\r\nversion=3.1\r\n", ini);

            // A framework version that DotNetDependencies.xml lacks stops the compile.
            CInstallerProject unknown = NewProject("UnknownFx");
            unknown.NativeRuntimesDotnetfxVersion = 9;
            // Compile is told to expect false, so the test passes only if the compile fails and
            // raises that id.
            Assert.Contains("UnknownDotNotFxVersion", Compile(unknown, false).Ids);
        }

        [Fact]
        public void SetupIcon_IsSavedAndGroupedForTheResources()
        {
            CInstallerProject project = NewProject("Icon");
            project.SetupIcon = new Icon(Repo("tests/data/two-images.ico"));
            Compile(project, true);
            // The project's SetupIcon is written as Setup.ico in the Output folder.
            Assert.True(File.Exists(Path.Combine(Output(project), "Setup.ico")));

            var icon = new IconFile();
            icon.Load(Repo("tests/data/two-images.ico"));
            Assert.Equal(2, icon.GetImageCount());
            byte[] group = icon.CreateIconGroupData(5);
            // The group data is a 6-byte header plus one 14-byte entry per image: 6 + 2 * 14 = 34
            // bytes.
            Assert.Equal(6 + 2 * 14, group.Length);
            // The image count sits at byte 4 of the header.
            Assert.Equal(2, BitConverter.ToUInt16(group, 4));
            // The second entry starts at 6 + 14 = 20; its byte count at offset 8 matches the
            // second image's data length.
            Assert.Equal(icon.GetImageData(1).Length, (int)BitConverter.ToUInt32(group, 20 + 8));
            // Resource ids count up from the argument 5, so the second image gets 6.
            Assert.Equal(6, BitConverter.ToUInt16(group, 20 + 12));
            // The second image's entry leaves planes and bit count 0; its bitmap header gives them.
            Assert.Equal(1, BitConverter.ToUInt16(group, 20 + 4));
            Assert.Equal(32, BitConverter.ToUInt16(group, 20 + 6));
            // An XML file is not an icon, so Load throws.
            Assert.ThrowsAny<Exception>(() => new IconFile().Load(Repo("example/demo/Demo.xml")));
        }

        [Fact]
        public void ApplicationPackage_StartsWithStdSetup()
        {
            CInstallerProject project = NewProject("Packaged");
            project.CreateDreamShieldApplicationPackage = true;
            Compile(project, true);

            IDataEntry dapp = Open(Path.Combine(Output(project), "Packaged.dapp"));
            // The .dapp starts StdSetup.exe, and its name is "Installer for" followed by the
            // product name.
            Assert.Equal("StdSetup.exe", dapp.Child("Application")["ApplicationStartupFile"].Value);
            Assert.Equal("Installer for Packaged", dapp.Child("Application")["ApplicationName"].Value);
            IVFSDirectory files = new StdVFSIOImage(dapp.Child("Files")).RootDrive;
            // Inside the .dapp the package is stored with GZip, and Data.cd is packed beside it.
            Assert.Equal(CompressionMethod.GZip, files.GetFile("Packaged.ddins", FileOpenMode.Open).CompressionMethod);
            Assert.True(files.FileExists("Data.cd"));
        }

        [Fact]
        public void EnableLogging_SavesTheLogThatLoadLogReads()
        {
            CInstallerProject project = NewProject("Logged");
            // EnableLogging is set on the deploy compiler before CompileProject runs.
            Compile(project, true, c => c.Deploy.EnableLogging = true);

            var table = new DataTable();
            // LoadLog fills the table from the Compile.dslog that the compile saved in the Output
            // folder.
            CBaseCompiler.LoadLog(LunaDatabaseFactory.Factory.LoadFile(Path.Combine(Output(project), "Compile.dslog"), DatabaseOpenFileMode.ReadWriteForce), table);
            // The Level column is typed MessageLevel, so row values cast straight to the enum.
            Assert.Equal(typeof(MessageLevel), table.Columns["Level"].DataType);
            Assert.Contains(table.Rows.Cast<DataRow>(), r => (string)r["StringId"] == "Success" && (MessageLevel)r["Level"] == MessageLevel.Information);
            // The media warning seen among the messages is logged too, with DefaultMedia1 as its
            // source.
            Assert.Contains(table.Rows.Cast<DataRow>(), r => (string)r["StringId"] == "WarningMediaNoCDAssigned" && (string)r["Source"] == "DefaultMedia1");
        }
    }
}
