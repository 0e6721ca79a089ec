/*
 * Runs the installer build pipeline on top of the base compiler's message and state handling.
 * Compile refuses to start while a run is active, clears the error and cancel flags and resets the
 * log, then calls PrintInfos, the output-directory stage and the subclass's runtime-binding stage
 * in that order. Stages report failure by logging an error and throwing through Stop or
 * ErrorMethodCheck. Compile turns each such exception into a logged error followed by a final Fail
 * message. The output stage derives the output paths and moves any previous output into a backup
 * folder, and when logging is on the log is written into the output folder once the run ends.
 */
using System;
using System.IO;
using DreamShield.Data;
using DreamShield.Data.Implementations.Luna;
using DreamShield.Data.Models;
using System.Xml.Serialization;
using DreamShield.Data.Collections;
using DreamShield.Deployment;
using DreamShield.IO.Utils.VFS;
using DreamShield.Luna;
using DreamShield.Extentions;
using DreamShield.IDE.Globalization;

namespace DorreTix
{
    /// <summary>
    /// Base class for project compiler
    /// </summary>
    public abstract class CBaseInstallerCompiler : CBaseCompiler
    {
        /// <summary>
        /// Print informations about project
        /// </summary>
        protected abstract void PrintInfos();

        /// <summary>
        /// Bind Runtime to the project
        /// </summary>
        protected abstract void CompilerStage_BindRuntime();

        /// <summary>
        /// Project being compiled
        /// </summary>
        protected CInstallerProject currentProject = null;

        /// <summary>
        /// Current Project
        /// </summary>
        public virtual CInstallerProject CurrentProject
        {
            get { return currentProject; }
        }

        /// <summary>
        /// Compile project
        /// </summary>
        /// <param name="project">Project</param>
        /// <returns>True on success</returns>
        public virtual bool Compile(CInstallerProject project)
        {
            // The states are cleared after the reentrancy check, so a second Compile call made
            // during a run leaves the running compile's error and cancel flags as they are.
            if (in_compile)
                throw new InvalidOperationException("Already in compile");
            IsInErrorState = false;
            IsInCancelState = false;
            in_compile = true;
            bool Success = false;
            // ResetLog rebuilds the log table's columns and restarts row numbering, so each run's
            // log holds only that run's lines.
            ResetLog();
            try
            {
                try
                {
                    // Both checks sit outside the inner catches, so a missing callback or a null
                    // project is not turned into a false result but escapes Compile as
                    // ArgumentNullException.
                    checkHandler();
                    if (project == null)
                        throw new ArgumentNullException("project");
                    try
                    {
                        PrintInfos();
                        currentProject = project;

                        CompilerStage_OutputDirectory();
                        CompilerStage_BindRuntime();

                        // If the callback rejects this success message, HandleInformation throws
                        // CompilationAbortedException, which is caught below, so Success stays
                        // false and the run still reports failure.
                        HandleInformation(CCompilerMessageId.Success, langFmt(CCompilerMessageId.Success), "", null);
                        Success = true;
                        // Returning here still runs both finally blocks: with Success true no Fail
                        // message is logged, in_compile is cleared and the log is saved.
                        return true;
                    }
                    catch (CompilerStopException)
                    {
                        // A stage that called Stop, for example on an empty output directory, ends
                        // here, and the log then holds the stage's own error, then ErrorStop, then
                        // Fail from the finally block.
                        HandleError(CCompilerMessageId.ErrorStop, langFmt(CCompilerMessageId.ErrorStop), "", null);
                    }
                    catch (CompilationAbortedException)
                    {
                        HandleError(CCompilerMessageId.ErrorAborted, langFmt(CCompilerMessageId.ErrorAborted), "", null);
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged with its full text as an internal error
                        // instead of leaving Compile.
                        HandleInternalError(CCompilerMessageId.Undefined, ex, null);
                    }
                }
                finally
                {
                    if (!Success)
                        HandleError(CCompilerMessageId.Fail, langFmt(CCompilerMessageId.Fail), "", null);
                    // Cleared in finally so a run that ended in a caught exception does not block
                    // the next Compile call.
                    in_compile = false;
                }
            }
            finally
            {
                // SaveLog runs outermost, so it comes after the Fail message and sees the finished
                // log.
                SaveLog();
            }
            return false;
        }

        /// <summary>
        /// Save Log
        /// </summary>
        protected virtual void SaveLog()
        {
            // Skipped when logging is off or no output directory is set; the saving message is
            // logged before the write, so it appears in the saved file.
            if (EnableLogging && !string.IsNullOrEmpty(OutputDir))
            {
                HandleInformation(CCompilerMessageId.CStage_SavingLog, langFmt(CCompilerMessageId.CStage_SavingLog), "Compiler", LastLog);
                // For an output directory C:\Build\Output the file is
                // C:\Build\Output\Compile.dslog; the base SaveLog reports write failures as
                // internal errors instead of throwing.
                string lpath = Path.Combine(OutputDir, "Compile.dslog");
                SaveLog(lpath);
            }
        }

        /// <summary>
        /// Output Directory
        /// </summary>
        public virtual string OutputDir
        {
            get { return outputDir; }
        }

        /// <summary>
        /// Create Dir with Error Trapping
        /// </summary>
        /// <param name="dir"></param>
        protected virtual void CCreateDirectory(string dir, string dir_id)
        {
            try
            {
                System.IO.Directory.CreateDirectory(dir);
            }
            catch
            {
                // Any failure is logged with dir_id as the source and the path as data, then Stop
                // throws CompilerStopException to end the stage.
                HandleError(CCompilerMessageId.ErrorInvalidDirectory, langFmt(CCompilerMessageId.ErrorInvalidDirectory), dir_id, dir);
                Stop();
            }
        }
        /// <summary>
        /// Stage Runtime loading
        /// </summary>
        protected virtual void CompilerStage_OutputDirectory()
        {
            // Entry check, so the stage does nothing if an earlier step already set the error or
            // cancel state.
            ErrorMethodCheck();
            HandleInformation(CCompilerMessageId.CStage_OutputDirectory, langFmt(CCompilerMessageId.CStage_OutputDirectory), "", null);
            if ((currentProject.CompilerOutputDir == null) || (currentProject.CompilerOutputDir == ""))
            {
                HandleError(CCompilerMessageId.ErrorEmptyOutputDir, langFmt(CCompilerMessageId.ErrorEmptyOutputDir), "", null);
                // Stop throws, so the path parsing below never receives a null or empty value.
                Stop();
            }
            // ParsePath expands the configured path using the AdditionnalDirs entries; the
            // compiler then writes into an Output subfolder of the result, so C:\Build becomes
            // C:\Build\Output on Windows.
            proj_outputDir = ParsePath(currentProject.CompilerOutputDir);
            outputDir = proj_outputDir + Path.DirectorySeparatorChar + "Output";
            // The project records the parent folder, not the Output subfolder.
            currentProject.LastOutputPath = proj_outputDir;
            CompilerCreateDirectory(outputDir);
            // Re-checks after directory creation, so an error or cancel state set during this
            // stage stops the run here.
            ErrorMethodCheck();
        }

        /// <summary>
        /// Create previous output dir & create new data dir
        /// </summary>
        /// <exception cref="ErrorMethodCheck">Error</exception>
        protected virtual void CompilerCreateDirectory(string dirName)
        {
            try
            {
                // An existing folder is kept as one backup generation: C:\Build\Output is moved to
                // C:\Build\Output_Backup, and any older backup is deleted first.
                if (System.IO.Directory.Exists(dirName))
                {
                    string Bak_Dir = dirName + "_Backup";
                    if (System.IO.Directory.Exists(Bak_Dir))
                    {
                        try
                        {
                            System.IO.Directory.Delete(Bak_Dir, true);
                        }
                        catch
                        {
                            // Fallback that resets attributes on each file and folder before
                            // deleting it, used when the plain recursive delete fails.
                            ManualDeleteRecursive(Bak_Dir);
                        }
                    }
                    System.IO.Directory.Move(dirName, Bak_Dir);
                }
                // A creation failure inside CCreateDirectory throws CompilerStopException, which
                // the catch below also receives, so the failure is logged twice before
                // ErrorMethodCheck stops the run again.
                CCreateDirectory(dirName, "CompilerOutputDir");
            }
            catch (Exception ex)
            {
                HandleError(CCompilerMessageId.CannotCreateTargetDirectory, ex.Message, "CompilerCreateDirectory", dirName);
                // HandleError has just set the error state, so this call ends in Stop and throws
                // CompilerStopException.
                ErrorMethodCheck();
            }
        }

        /// <summary>
        /// Deletes depth first: the files, then each subfolder, then the folder itself once it is
        /// empty; setting Normal attributes removes read-only flags before each delete.
        /// </summary>
        private void ManualDeleteRecursive(string bak_dir)
        {
            System.IO.DirectoryInfo bakdir = new DirectoryInfo(bak_dir);
            if (bakdir.Exists)
            {
                FileInfo[] files = bakdir.GetFiles();
                foreach (FileInfo file in files)
                {
                    if (file.Exists)
                    {
                        file.Attributes = FileAttributes.Normal;
                        file.Delete();
                    }
                }
                DirectoryInfo[] subdirs = bakdir.GetDirectories();
                foreach (DirectoryInfo subdir in subdirs)
                {
                    ManualDeleteRecursive(subdir.FullName);
                }
                bakdir.Attributes = FileAttributes.Normal;
                bakdir.Delete();
            }
        }

        /// <summary>
        /// Project Destination Directory
        /// </summary>
        protected string proj_outputDir = null;
        /// <summary>
        /// Output Directory
        /// </summary>
        protected string outputDir = null;
        /// <summary>
        /// Output Main Package Path
        /// </summary>
        public string output_mainPackagePath = null;
    }
}
