using System.Collections.Generic;
using System.Reflection;
using DorreTix;
using DorreTix.Plugins;
using DreamShield.IO.Utils.VFS;

[assembly: AssemblyMetadata("PlugInType", BaseCompilerPlugin.CompilerPluginType)]

namespace DorreTix.Tests
{
    /// <summary>
    /// Keeps every information message it sees, aborts a compile of the product "PluginAbort" at
    /// its first stage, and in a compile of "PluginRegister" registers an installer plug-in file
    /// of the runtime archive.
    /// </summary>
    public class TestCompilerPlugin : BaseCompilerPlugin
    {
        public static readonly List<string> Seen = new List<string>();

        public override bool HandleInformation(CDeployCompiler compiler, CCompilerMessageId id, string Message, string Source, object data)
        {
            string product = compiler.CurrentProject == null ? null : compiler.CurrentProject.ProductName;
            Seen.Add(product + " " + id);
            if (product == "PluginRegister" && id == CCompilerMessageId.CStage_TargetMainComponent_ParseFiles)
                compiler.RegisterInstallerPlugin(compiler.KernelRuntime.Archive.RootDrive.GetFile("Plugins/Installer.dll", FileOpenMode.Create));
            return !(product == "PluginAbort" && id == CCompilerMessageId.CStage_TargetMainComponent);
        }
    }
}
