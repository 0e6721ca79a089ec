/*
 * Copies the files of the setup runtime selected by the project's DreamShieldRuntimeId from the
 * runtimes directory into OutputDir. The file marked as entry point is turned into the setup
 * program by adding an icon and a startup header. Both public methods delegate to BindRuntime.
 * Problems are reported through caller.HandleError, and ErrorMethodCheck runs at the end either
 * way.
 */
using System;
using System.IO;
using StdSetupUtils;
using DorreTix.SetupRuntimesManagement;

namespace DorreTix
{
    public static class CBinder
    {
        static public void BindManagedRuntime(String OutputDir, CBaseInstallerCompiler caller, String setupIcon)
        {
            BindRuntime(OutputDir, caller, "ManagedPackage", setupIcon);
        }

        static public void BindDeployManagedRuntime(String OutputDir, CBaseInstallerCompiler caller, String setupIcon)
        {
            BindRuntime(OutputDir, caller, "DeployManagedPackage", setupIcon);
        }

        static private void BindRuntime(String OutputDir, CBaseInstallerCompiler caller, String key_id, String setupIcon)
        {
            Boolean entryPointSet = false;
            String fullSource;
            String fullOutput;
            SetupRuntimes_Runtime runtime = null;
            // An unknown id is reported and no file is copied.
            if (!CDeployCompiler.RuntimesManager.Runtimes.TryGetValue(caller.CurrentProject.DreamShieldRuntimeId, out runtime))
                caller.HandleError(CCompilerMessageId.ErrorDreamShieldRuntimeIdInvalid, CBaseCompiler.langFmt(CCompilerMessageId.ErrorDreamShieldRuntimeIdInvalid, caller.CurrentProject.DreamShieldRuntimeId), "RuntimeBinder", caller.CurrentProject.DreamShieldRuntimeId);
            else
            {
                String setupRuntimeDir = CDeployCompiler.RuntimesManager.RuntimesFileDirectory;
                // Target is relative to OutputDir and Path is relative to the runtimes directory,
                // so a file with Target "bin\setup.exe" lands in OutputDir\bin.
                foreach(SetupRuntimes_Runtime_File file in runtime.Files)
                {
                        fullOutput = Path.Combine(OutputDir, file.Target);
                        fullSource = Path.Combine(setupRuntimeDir, file.Path);
                        
                        // A missing source ends the loop, and files copied before it stay in
                        // place.
                        if (!File.Exists(fullSource))
                        {
                            caller.HandleError(CCompilerMessageId.ErrorDreamShieldRuntimeFileNotFound, CBaseCompiler.langFmt(CCompilerMessageId.ErrorDreamShieldRuntimeFileNotFound, fullSource), "RuntimeBinder", fullSource);
                            break;  
                        }
                        
                        if (!Directory.Exists(Path.GetDirectoryName(fullOutput)))
                            Directory.CreateDirectory(Path.GetDirectoryName(fullOutput));

                        // This File.Copy overload does not overwrite, so an existing target file
                        // raises an IOException.
                        File.Copy(fullSource, fullOutput);
                        if(file.IsEntryPoint)
                        {
                            // A second entry point is reported after its file has already been
                            // copied, and the loop stops there.
                            if(entryPointSet)
                            {
                                caller.HandleError(CCompilerMessageId.ErrorDreamShieldRuntimeSetupApplicationAlreadyDefined, CBaseCompiler.langFmt(CCompilerMessageId.ErrorDreamShieldRuntimeSetupApplicationAlreadyDefined, file.Path), "RuntimeBinder", file.Path);
                                break;  
                            } 
                            
                            entryPointSet = true;
                            // The icon is injected only if setupIcon names an existing file. The
                            // header is added afterwards, with the main package path and the
                            // product name.
                            if (File.Exists(setupIcon))
                                IconInjector.InjectIcon(fullOutput, setupIcon);
                            StdSetupUtils.StdSetupHeader.AddPEStartupHeader(fullOutput, caller.output_mainPackagePath, caller.CurrentProject.ProductName);
                        }                  
                }
            }
            caller.ErrorMethodCheck();
        }
    }
}
