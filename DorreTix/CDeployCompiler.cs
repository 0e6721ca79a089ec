/*
 * Compiles an installer project into an installation package, its media archives and one folder
 * per CD. It can then add an application package, a native launcher with a config.ini, and a
 * self-extracting exe built from the default CD folder. CompilerStage_OutputDirectory calls
 * CompilerStage_CreateTargetComponent, which maps the CD folders, creates the package and reads
 * any update descriptor into UpdateModes. It then walks the project components and embedded
 * folders and copies the files into media. CompilerStage_BindRuntime later reads the OutputDirs
 * entries filled there. The stages share fields such as OutputDirs, CDDescriptors, the media
 * dictionaries and packageComponents, so they must run in this order. Messages sent through the
 * overridden handlers reach statically loaded compiler plugins first, and plugins can veto hints,
 * information and warnings.
 */
#region Using directives

using DreamShield.Data;
using DreamShield.Data.Collections;
using DreamShield.Data.Implementations.Luna;
using DreamShield.Data.IO;
using DreamShield.Deployment;
using DreamShield.Deployment.Driver;
using DreamShield.Deployment.Executable;
using DreamShield.Deployment.Helpers;
using DreamShield.Deployment.Installers.DreamPlugins;
using DreamShield.Deployment.Listers;
using DreamShield.Deployment.Media;
using DreamShield.Deployment.Package;
using DreamShield.Extentions;
using DreamShield.IO.Utils.Runtime;
using DreamShield.IO.Utils.VFS;
using DreamShield.Luna.BaseTypes;
using DorreTix.MultiFx;
using DorreTix.Plugins;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

#endregion

namespace DorreTix
{
	/// <summary>
	/// Classe du compilateur du SDK DreamShield.
	/// </summary>
	public class CDeployCompiler : CBaseInstallerCompiler
	{
		#region Private Components

		/// <summary>
		/// One serializer shared by all instances, used only by BindNativeRuntimes to read the
		/// DotNetDependencies.xml list of framework runtimes.
		/// </summary>
		private static XmlSerializer serializerDotNet = new XmlSerializer(typeof(DotNetFxesRuntimes));

		#endregion

		#region Private Attributes

		/// <summary>
		/// Appended to a CD output folder to hold the archives of web media, e.g. DEFAULT_CD
		/// becomes DEFAULT_CD_web. Target_ParseMedias and CompileForTheWeb both build this name
		/// from the constant, so they must keep using the same one.
		/// </summary>
		private const string DFTW_SUFFIX = "_web";

		/// <summary>
		/// Package being built. It is created, committed and closed inside
		/// CompilerStage_CreateTargetComponent, so members that write to it, such as
		/// RegisterInstallerPlugin, need a build in progress.
		/// </summary>
		private InstallationPackage output_mainPackage;

		/// <summary>
		/// Dictionnaire contenant les repertoires de ressources pour chaque CD.
		/// </summary>
		/// <remarks>
		/// Initialisé par <see cref="Target_CreateCDS"/>, pour les CDs présents dans le CDContainer du projet.
		/// </remarks>
		private Dictionary<CInstallerCD, string> outputDirs = new Dictionary<CInstallerCD, string>();

		/// <summary>
		/// Dictionnaire :
		/// <code>
		/// Component (GUID) <--> InfoHolder 
		/// </code>
		/// </summary>
		private Dictionary<Guid, PackageComponentContainer> packageComponents = null;

		/// <summary>
		/// Dictionnaire :
		/// <code>
		/// Media (GUID) <--> Info Holder
		/// </code>
		/// </summary>
		private Dictionary<Guid, InstallationMedia> packageMediasDic = null;

		/// <summary>
		/// Dictionnaire :
		/// <code>
		/// Media (Nom) <--> Media (GUID)
		/// </code>
		/// </summary>
		private Dictionary<NotCaseSensitiveString, Guid> packageMediasIdx = null;

		/// <summary>
		/// Gestionnaire de médias.
		/// </summary>
		private InstallationMediasManager packageMedias = null;

		/// <summary>
		/// Média principal.
		/// </summary>
		private InstallationMedia mainMedia = null;

		/// <summary>
		/// Composant racine,
		/// à partir duquel seront lancées les processings.
		/// </summary>
		private PackageComponent mainComponent = null;

		/// <summary>
		/// Assemblage runtime du package.
		/// </summary>
		private AssembliesRuntimePackage kernelRuntime = null;

		/// <summary>
		/// Filled by InitCDAttributes. Target_ParseMedias reads each CD's GUID from here, so CD
		/// properties must be assigned before any media is created.
		/// </summary>
		private Dictionary<CInstallerCD, InstallationCDDescriptor> cDDescriptors = new Dictionary<CInstallerCD, InstallationCDDescriptor>();
		/// <summary>
		/// Helper that stores target paths, defined-folder flags and media references on package
		/// VFS elements.
		/// </summary>
		private ListersComponentFilesUtils FilesUtilsApi = new ListersComponentFilesUtils();
		/// <summary>
		/// Update mode for each project component, computed from an update descriptor.
		/// Target_ParseProjectComponents reads it to set each package component's update mode.
		/// </summary>
		private Dictionary<CInstallerComponentDefinition, CompilerComponentUpdateMode> updateModes = new Dictionary<CInstallerComponentDefinition, CompilerComponentUpdateMode>();
		/// <summary>
		/// GUIDs of components marked Delete or Exclude for an update. Their files, merge modules
		/// and registry are not added, but their subcomponents and subfolders are still visited.
		/// </summary>
		private List<Guid> ignoredComponents = new List<Guid>();

		/// <summary>
		/// Ties a package component to the project definition it came from. The root component is
		/// stored with a null definition, which makes FilesGetMedia fall back to the main media.
		/// </summary>
		private class PackageComponentContainer
		{
			public PackageComponent component;
			public ListersComponentFilesDescriptors filesDescriptor;
			public CInstallerComponentDefinition p_component;

			public PackageComponentContainer(PackageComponent component, CInstallerComponentDefinition p_component)
			{ 
				this.component = component;
				this.p_component = p_component;
				ArgumentsHelper.CheckNullArg(component, "component");
				filesDescriptor = new ListersComponentFilesDescriptors(component);
			}
		}

		#endregion

		#region Installer Program Skeleton Utils and Functions

		/// <summary>
		/// Win32 call that writes one key into a section of an INI file, creating the file or
		/// section when missing; BindNativeRuntimes uses it to fill the launcher's config.ini.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString")]
		public static extern bool WritePrivateProfileString(
			string lpAppName,
			string lpKeyName,
			string lpString,
			string lpFileName);

        /// <summary>
        /// Created once by the static constructor and shared by all instances.
        /// </summary>
        public static DorreTix.SetupRuntimesManagement.SetupRuntimesManager RuntimesManager { get; protected set; }

		/// <summary>
		/// Assigne les informations du constructeur de package.
		/// </summary>
		protected override void PrintInfos()
		{
			// Reports the compiler description, the version of the executing assembly and the
			// author line as three separate information messages.
			HandleInformation(CCompilerMessageId.PrintDescription, "DreamShield Deploy Managed Installation Compiler", "");
			HandleInformation(CCompilerMessageId.PrintVersion, String.Format("Version {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()), "");
			HandleInformation(CCompilerMessageId.PrintAuthor, "Copyright (c) 2007-2009 Jean Exemple", "");
		}

		/// <summary>
		/// Path of the .dapp file written by CompilerStage_BindRuntime. Compile resets it to null,
		/// so a run that creates no application package leaves it null.
		/// </summary>
		public virtual string LastDreamShieldApplicationFile { get; protected set; }

		/// <summary>
		/// Merge modules get none of the runtime outputs. Otherwise the managed runtime is bound
		/// into the default CD folder with Setup.ico, then the optional .dapp package, native
		/// launcher or self-extracting exe are produced.
		/// </summary>
		protected override void CompilerStage_BindRuntime()
		{
			if (!CurrentProject.BuildAsMergeModule)
			{
				HandleInformation(CCompilerMessageId.PrintBindingRuntime, langFmt(CCompilerMessageId.PrintBindingRuntime));
				CBinder.BindDeployManagedRuntime(OutputDirs[CurrentProject.CDsContainer.DefaultCD], this, Path.Combine(OutputDir, "Setup.ico"));
				if (CurrentProject.CreateDreamShieldApplicationPackage)
				{
					ApplicationPackage dapp = new ApplicationPackage();
					try
					{
						HandleInformation(CCompilerMessageId.PrintCreatingDreamShieldApplication, langFmt(CCompilerMessageId.PrintCreatingDreamShieldApplication));

						dapp.ApplicationAuthor = CurrentProject.ProductAuthor;
						dapp.ApplicationComment = CurrentProject.ProductDescription;
						dapp.ApplicationCompany = CurrentProject.ProductCompany;
						dapp.ApplicationName = String.Format("Installer for {0}", CurrentProject.ProductName);
						dapp.ApplicationVersion = CurrentProject.ProductFullVersion.StandardVersion;
						// Adds the contents of the default CD folder, including the package and
						// media written in the earlier stage, under the application's root
						// directory.
						dapp.AppendDirectory("", new DirectoryInfo(OutputDirs[CurrentProject.CDsContainer.DefaultCD]), true);
						// Marks every file for GZip except .ddf media archives; see
						// CompressRuntimeFiles.
						CompressRuntimeFiles(dapp);
						dapp.ApplicationStartupFile = dapp.ApplicationDirectory.GetFile("StdSetup.exe", FileOpenMode.Create);

						// e.g. ProductName App gives <OutputDir>\App.dapp. The path is stored
						// before Commit and stays set even if Commit throws.
						LastDreamShieldApplicationFile = Path.Combine(OutputDir, CurrentProject.ProductName + ".dapp");
						dapp.Commit(LastDreamShieldApplicationFile, true);
					}
					finally
					{
                        // Closed in finally, so the package is released even when Commit or a
                        // message handler throws.
                        dapp.Close();
					}
				}
				// The native step also runs when only an SFX archive is requested, because
				// BindNativeRuntimes checks each flag on its own.
				if (CurrentProject.IncludeNativeLauncher || (CurrentProject.CreateSFXArchive))
				{
					BindNativeRuntimes();
				}
			}
		}

		/// <summary>
		/// Applies the compression settings to every file in the application's directory tree.
		/// </summary>
		protected virtual void CompressRuntimeFiles(ApplicationPackage appPackage)
		{
			CompressRuntimeFiles(appPackage.ApplicationDirectory);
		}

		/// <summary>
		/// Walks the tree depth first. Extensions are compared in lower case, so .DDF matches too.
		/// Files ending in .ddf, which Target_ParseMedias uses for media archives, keep their
		/// current method. Every other file is set to GZip.
		/// </summary>
		protected virtual void CompressRuntimeFiles(IVFSDirectory directory)
		{
			foreach (IVFSFile file in directory.Files)
			{
				string ext = Path.GetExtension(file.Name).ToLower();
				switch (ext)
				{
					case ".ddf":
						continue;
					default:
						file.CompressionMethod = CompressionMethod.GZip;
						break;
				}
			}

			foreach (IVFSDirectory dir in directory.Directories)
			{
				CompressRuntimeFiles(dir);
			}
		}

		/// <summary>
		/// Writes native launcher files into the default CD folder and, when requested, builds a
		/// one-file self-extracting setup from that folder.
		/// </summary>
		private void BindNativeRuntimes()
		{
			// natives_dir ends with a separator, so plain concatenations below such as natives_dir
			// + "Setup.exe" form valid paths.
			string natives_dir = GetNativesDir();
			string outputDir = this.OutputDirs[CurrentProject.CDsContainer.DefaultCD];

			if (CurrentProject.IncludeNativeLauncher)
			{
				//Copy du launcher
				File.Copy(natives_dir + "Setup.exe", Path.Combine(outputDir, "Setup.exe"), true);
				if (File.Exists(Path.Combine(OutputDir, "Setup.ico")))
					IconInjector.InjectIcon(Path.Combine(outputDir, "Setup.exe"), Path.Combine(OutputDir, "Setup.ico"));

				DotNetFxesRuntimes dotNetFxes = null;
				try
				{
					// Reads Natives\DotNet\DotNetDependencies.xml. A read or parse failure is
					// reported as an error and leaves dotNetFxes null.
					using (FileStream fs = new FileStream(Path.Combine(natives_dir, Path.Combine("DotNet", "DotNetDependencies.xml")), FileMode.Open, FileAccess.Read))
					{
						dotNetFxes = (DotNetFxesRuntimes)serializerDotNet.Deserialize(fs);
					}
				}
				catch (Exception ex)
				{
					HandleError(CCompilerMessageId.CannotLoadDotNetDependenciesXml, langFmt(CCompilerMessageId.CannotLoadDotNetDependenciesXml), "IncludeNativeLauncher", ex);
					ErrorMethodCheck();
				}
				if (dotNetFxes == null)
				{
					HandleError(CCompilerMessageId.CannotLoadDotNetDependenciesXml, langFmt(CCompilerMessageId.CannotLoadDotNetDependenciesXml), "IncludeNativeLauncher", "Erreur inconue");
					ErrorMethodCheck();
				}
				else
				{
					// The project's framework version is compared to each entry with exact double
					// equality, e.g. 3.5 matches only an entry whose Version is 3.5. The loop
					// stops at the first match.
					double fxVersion = CurrentProject.NativeRuntimesDotnetfxVersion;

					bool isFound = false;
					foreach (DotNetFxEntry fxEntry in dotNetFxes.Runtimes)
					{
						if (fxEntry.Version == fxVersion)
						{
							// LocalPath is relative to the Natives\DotNet folder.
							string path = natives_dir + Path.Combine("DotNet", fxEntry.LocalPath);
							string outputVersion = fxEntry.OutputVersion;
							string destPath = Path.Combine(outputDir, "config.ini");

							// Extra INI text, when present, is written first with FileMode.Create,
							// replacing any old config.ini. The keys written below are added or
							// overwritten in that file, so the project text cannot override them.
							if (!String.IsNullOrEmpty(CurrentProject.AdditionnalConfigIniText))
							{
								using (FileStream fs = new FileStream(destPath, FileMode.Create))
								{
									using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
									{
										sw.Write(CurrentProject.AdditionnalConfigIniText);
										sw.Flush();
										fs.Flush();
									}
								}
							}

							// The installer name written here, dotnetfx.exe, is the name the copy
							// below uses; Version and downloadUrl come from the matched entry.
							WritePrivateProfileString("Framework", "fileName", "dotnetfx.exe", Path.Combine(outputDir, "config.ini"));
							WritePrivateProfileString("Framework", "Version", outputVersion, Path.Combine(outputDir, "config.ini"));
							WritePrivateProfileString("Framework", "downloadUrl", fxEntry.DownloadUrl, Path.Combine(outputDir, "config.ini"));
							
							// The framework installer is copied only when runtimes are included. A
							// missing file gives a warning rather than an error, and the INI keys
							// stay written.
							if (CurrentProject.IncludeNativeLauncherRuntimes)
							{
								if (File.Exists(path))
								{
									File.Copy(path, Path.Combine(outputDir, "dotnetfx.exe"), true);
								}
								else
								{
									HandleWarning(CCompilerMessageId.DotNetFxIgnoredAsWasNotFound, langFmt(CCompilerMessageId.DotNetFxIgnoredAsWasNotFound), "IncludeNativeLauncherRuntimes", path);
									ErrorMethodCheck();
								}
							}
							isFound = true;
							break;
						}
					}

					// A version with no entry in the list is an error, reported with the version
					// number.
					if (!isFound)
					{
						HandleError(CCompilerMessageId.UnknownDotNotFxVersion, langFmt(CCompilerMessageId.UnknownDotNotFxVersion), "IncludeNativeLauncher", fxVersion.ToString());
						ErrorMethodCheck();
					}
				}

				// The MSI section is written whenever the launcher is included, but the MSI
				// installer file is copied only when runtimes are included.
				if (CurrentProject.IncludeNativeLauncherRuntimes)
				{
					//Demande de la Config du MSI
					File.Copy(natives_dir + "WindowsInstaller-KB893803-v2-x86.exe", Path.Combine(outputDir, "WindowsInstaller-KB893803-v2-x86.exe"), true);
				}
				WritePrivateProfileString("MSI", "fileName", "WindowsInstaller-KB893803-v2-x86.exe", Path.Combine(outputDir, "config.ini"));
				WritePrivateProfileString("MSI", "version", "3.1", Path.Combine(outputDir, "config.ini"));
				WritePrivateProfileString("MSI", "downloadUrl", "http://download.microsoft.com/download/1/4/7/147ded26-931c-4daf-9095-ec7baf996f46/WindowsInstaller-KB893803-v2-x86.exe", Path.Combine(outputDir, "config.ini"));
			}

			// Builds <outputDir>SFX\<name>.exe from the 7zS.sfx stub followed by a 7z archive of
			// the default CD folder.
			if (CurrentProject.CreateSFXArchive)
			{
				//Création
				HandleInformation(CCompilerMessageId.PrintCreatingSFX, langFmt(CCompilerMessageId.PrintCreatingSFX));

				string outputSFXdir = GetSFXOutputDir();
				CompilerCreateDirectory(outputSFXdir);

				//Compression 7z
				string sfxArchiveData = outputSFXdir + Path.DirectorySeparatorChar.ToString() + "Data.7z";
				CInstallerCD target_cd = CurrentProject.CDsContainer.DefaultCD;
				// A single self-extracting exe holds one folder, so a project with several CDs is
				// an error.
				if (CurrentProject.CDsContainer.ChildCount > 1)
				{
					HandleError(CCompilerMessageId.ErrorCannotCreateSFX_MultipleCD, langFmt(CCompilerMessageId.ErrorCannotCreateSFX_MultipleCD), "", "");
					ErrorMethodCheck();
				}
				// Compresses the whole default CD folder, recursively, into Data.7z inside the SFX
				// folder.
				SevenZipCompressFolder(natives_dir, OutputDirs[target_cd], sfxArchiveData);

				//Copie SFX stub
				string sfxStub = natives_dir + "7zS.sfx";
				// File.Copy without the overwrite flag throws IOException if the SFX exe already
				// exists.
				File.Copy(sfxStub, outputSFXdir + Path.DirectorySeparatorChar.ToString() + GetSFXFileName() + ".exe");
				if (File.Exists(Path.Combine(OutputDir, "Setup.ico")))
					IconInjector.InjectIcon(outputSFXdir + Path.DirectorySeparatorChar.ToString() + GetSFXFileName() + ".exe", Path.Combine(OutputDir, "Setup.ico"));

				//Fusion
				string sfx_exe_path = GetSFXExePath(outputSFXdir);
				using (FileStream fsSFXStub = new FileStream(sfx_exe_path, FileMode.Open, FileAccess.ReadWrite))
				{
					// Positions at the end so the archive bytes are appended after the stub's last
					// byte, leaving the stub itself unchanged.
					fsSFXStub.Position = fsSFXStub.Length;
					using (FileStream fsDATA = new FileStream(sfxArchiveData, FileMode.Open, FileAccess.Read))
					{
						fsDATA.Position = 0;
						MTBufferUtils.CopyStreams(fsDATA, fsSFXStub, fsDATA.Length);
						fsSFXStub.Flush();
					}
				}
				// The intermediate archive is removed once its bytes are inside the exe.
				File.Delete(sfxArchiveData);

				// Exposed through LastSFXExePath; Compile resets that property before each run.
				LastSFXExePath = sfx_exe_path;
			}
		}

		/// <summary>
		/// Packs any folder into a self-extracting exe at targetFileName. It uses a .dat.tmp
		/// archive next to the target, which the finally block deletes even when copying fails.
		/// </summary>
		public void CreateSetupSFXArchive(string contentDirectory, string targetFileName)
		{
			// Empty strings are rejected like null, and an existing target file is refused rather
			// than overwritten.
			if (String.IsNullOrEmpty(contentDirectory))
				throw new ArgumentNullException("contentDirectory");
			if (String.IsNullOrEmpty(targetFileName))
				throw new ArgumentNullException("targetFileName");
			if (!Directory.Exists(contentDirectory))
				throw new DirectoryNotFoundException(contentDirectory);
			if (File.Exists(targetFileName))
				throw new IOException(DreamShield.IDE.Globalization.GlobalizationEngine.LocalGlobalizationEngine.LoadString("DreamShield.Installer.Compiler", "DuplicateFileNameFmt", targetFileName));

			string natives_dir = GetNativesDir();
			// e.g. target C:\out\Setup.exe uses C:\out\Setup.exe.dat.tmp as the intermediate
			// archive. Compression failures are reported through HandleError rather than thrown
			// here.
			SevenZipCompressFolder(natives_dir, contentDirectory, targetFileName + ".dat.tmp");
			try
			{
				File.Copy(natives_dir + "7zS.sfx", targetFileName);
				using (FileStream fsSFXStub = new FileStream(targetFileName, FileMode.Open, FileAccess.ReadWrite))
				{
					fsSFXStub.Position = fsSFXStub.Length;
					using (FileStream fsDATA = new FileStream(targetFileName + ".dat.tmp", FileMode.Open, FileAccess.Read))
					{
						fsDATA.Position = 0;
						MTBufferUtils.CopyStreams(fsDATA, fsSFXStub, fsDATA.Length);
						fsSFXStub.Flush();
					}
				}
			}
			finally
			{
				File.Delete(targetFileName + ".dat.tmp");
			}
		}

		/// <summary>
		/// Builds the DSInstaller\Natives folder next to the executing assembly and returns it with
		/// a trailing separator.
		/// </summary>
		public string GetNativesDir()
		{
			return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
								 + Path.DirectorySeparatorChar + "DSInstaller" + Path.DirectorySeparatorChar + "Natives" + Path.DirectorySeparatorChar;
		}

        /// <summary>
        /// Path of the last self-extracting exe built by BindNativeRuntimes; null from the start of
        /// each Compile until one is built.
        /// </summary>
        public virtual string LastSFXExePath { get; protected set; }

		/// <summary>
		/// Runs 7zr.exe hidden to add every file of directory, recursively, to the archive. A
		/// nonzero exit code is reported as an error that carries the tool's output.
		/// </summary>
		private void SevenZipCompressFolder(string natives_dir, string directory, string sfxarchive)
		{
			ProcessStartInfo process = new ProcessStartInfo();
			process.FileName = natives_dir + "7zr.exe";
			process.UseShellExecute = false;
			process.RedirectStandardError = process.RedirectStandardOutput = true;
			process.StandardErrorEncoding = process.StandardOutputEncoding = Encoding.Default;
			process.WindowStyle = ProcessWindowStyle.Hidden;
			process.CreateNoWindow = true;

			// e.g. directory C:\out\DEFAULT_CD and archive C:\out\SFX\Data.7z give the arguments:
			// a "C:\out\SFX\Data.7z" -r "C:\out\DEFAULT_CD\*.*".
			process.Arguments = "a \"" + sfxarchive + "\" -r \"" + directory + "\\*.*\"";
			Process task = Process.Start(process);

			StringBuilder errorOutput = new StringBuilder();
			// Standard error is read asynchronously while standard output is read to its end, so
			// neither redirected pipe can fill up and block the tool. The handler runs on another
			// thread, hence the lock.
			task.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
			{
				if (e.Data != null)
				{
					lock (errorOutput)
						errorOutput.AppendLine(e.Data);
				}
			};
			task.BeginErrorReadLine();
			string standardOutput = task.StandardOutput.ReadToEnd();
			// Waiting after ReadToEnd makes the exit code available before it is checked.
			task.WaitForExit();

			if (task.ExitCode != 0)
			{
				// The error text puts standard error first, then standard output.
				string error;
				lock (errorOutput)
					error = errorOutput.ToString() + "\n" + standardOutput;
				HandleError(CCompilerMessageId.ErrorCreatingSFX, error, "SevenZipCompressFolder", null);
				ErrorMethodCheck();
			}
		}

		/// <summary>
		/// Appends SFX straight to the base outputDir string with no separator added, so the result
		/// depends on how outputDir ends.
		/// </summary>
		private string GetSFXOutputDir()
		{
			return this.outputDir + "SFX";
		}

		/// <summary>
		/// Same naming as the stub copy in BindNativeRuntimes:
		/// &lt;dir&gt;\&lt;GetSFXFileName()&gt;.exe.
		/// </summary>
		private string GetSFXExePath(string outputSFXdir)
		{
			return outputSFXdir + Path.DirectorySeparatorChar.ToString() + GetSFXFileName() + ".exe";
		}

		/// <summary>
		/// Falls back to Setup when SFXSetupName is null or empty, so an empty name gives
		/// Setup.exe.
		/// </summary>
		public virtual string GetSFXFileName()
		{
			return (CurrentProject.SFXSetupName != null && CurrentProject.SFXSetupName != "") ? CurrentProject.SFXSetupName : "Setup";
		}

		#endregion

		#region Compiler Stages

		/// <summary>
		/// The package is built right after the base stage prepares the output directory.
		/// CompilerStage_BindRuntime and BindNativeRuntimes then read the OutputDirs entries filled
		/// here.
		/// </summary>
		protected override void CompilerStage_OutputDirectory()
		{
			base.CompilerStage_OutputDirectory();
			CompilerStage_CreateTargetComponent();
		}

		/// <summary>
		/// Stays set after the stage, but by then the package has been committed and closed.
		/// </summary>
		public virtual InstallationPackage Output_mainPackage
		{
			get { return output_mainPackage; }
		}

		/// <summary>
		/// Enumère les répertoires pour chaque CD.
		/// </summary>
		/// <remarks>
		/// Utiliser <see cref="Target_CreateCDS"/> pour les créer.
		/// </remarks>
		public virtual Dictionary<CInstallerCD, string> OutputDirs
		{
			get { return outputDirs; }
		}

		/// <summary>
		/// Builds the whole installation package in a fixed order. CD folders come before the
		/// package path, properties and CD descriptors before media, the update descriptor before
		/// components, and files before the info file and the commit.
		/// </summary>
		private void CompilerStage_CreateTargetComponent()
		{
			InfoGenerator.Clear();
			HandleInformation(CCompilerMessageId.CStage_TargetMainComponent, langFmt(CCompilerMessageId.CStage_TargetMainComponent));
			// A project with no top-level component is rejected before any folder is created.
			if (currentProject.MainComponentsDefinition.Childs.Length < 1)
				HandleError(CCompilerMessageId.ErrorEmptyComponentList, langFmt(CCompilerMessageId.ErrorEmptyComponentList));
			ErrorMethodCheck();

			Target_CreateCDS();
			ErrorMethodCheck();

			string defaultCDOutputDir = OutputDirs[CurrentProject.CDsContainer.DefaultCD];
			// e.g. ProductName App gives DEFAULT_CD\App.ddins, or DEFAULT_CD\App.ddmerge for a
			// merge module.
			output_mainPackagePath = Path.Combine(defaultCDOutputDir, currentProject.ProductName + (CurrentProject.BuildAsMergeModule ? ".ddmerge" : ".ddins"));

			//On crée le package principal et on l'initialise.
			if (CurrentProject.BuildAsMergeModule && CurrentProject.CDsContainer.ChildCount > 1)
			{
				HandleError(CCompilerMessageId.ErrorCannotCreateMergeModule_MultipleCD, langFmt(CCompilerMessageId.ErrorCannotCreateMergeModule_MultipleCD), "", "");
				ErrorMethodCheck();
			}

			output_mainPackage = new InstallationPackage(output_mainPackagePath, true, true);
			// Each compilation gives the package a new registration ID.
			output_mainPackage.GenerateNewRegistrationID();
			try
			{
				//On efface l'icône du programme d'installation puis on la rajoute
				if (CurrentProject.SetupIcon != null)
				{
					using (FileStream fsSetupIco = new FileStream(Path.Combine(OutputDir, "Setup.ico"), FileMode.Create))
					{
						CurrentProject.SetupIcon.Save(fsSetupIco);
					}
				}

				//On assigne les propriétés du projet au composant.
				Target_AssignProperties();
				// Target_AssignProperties also builds the CD descriptors, which Target_ParseMedias
				// needs later in this stage.
				ErrorMethodCheck();

				//Builder pour les MAJ (s'il y a)
				UpdateBuilder_Stage();

				//Création des composants
				Target_CreateComponents();
				ErrorMethodCheck();

				// Runs after the files are added, because ParseFiles_AddFile fills
				// InfoGenerator.FileInfos.
				UpdateBuilder_GenerateInfo();

				HandleInformation(CCompilerMessageId.PrintFlushingInstallerPackage, langFmt(CCompilerMessageId.PrintFlushingInstallerPackage), "", "");
				output_mainPackage.Commit(output_mainPackagePath);
			}
			finally
			{
				// Always closed, so a failed stage does not leave the package file open.
				output_mainPackage.Close();
			}
		}

        /// <summary>
        /// Filled by UpdateBuilder_Stage through ParseUpdateComponents, keyed by project component
        /// definition.
        /// </summary>
        public virtual Dictionary<CInstallerComponentDefinition, CompilerComponentUpdateMode> UpdateModes
        {
            get { return updateModes; }
        }

        /// <summary>
        /// Keeps a path that names an existing file and otherwise replaces it with the result of
        /// ParsePath.
        /// </summary>
        public virtual void ParseFilePath(ref string path)
        {
            if (!File.Exists(path)) path = ParsePath(path);
        }

		/// <summary>
		/// Spécifie la version produit
		/// du paquetage de mise à jour visé par le paquetage d'installation
		/// courament en cours de compilation.
		/// </summary>
		/// <remarks>
		/// Dans le cas ou la compilation utilise un descripteur de mise
		/// à jour, cette propriété prend la valeur de Deploy Setup Product Version
		/// indiqué dans le descripteur de mise à jour.
		/// Pour tous les autres cas, cette propriété prend comme valeur <c>null</c>.
		/// </remarks>
		public virtual DoubleVersion LastUsed_UpdateDescriptorProductVersion
		{
			get;
			protected set;
		}

        /// <summary>
        /// Loads the update descriptor, either the in-memory item or the file named by
        /// CompileWithUpdateDescriptors_Path. It checks the descriptor against the project and
        /// computes UpdateModes from its component tree.
        /// </summary>
        private void UpdateBuilder_Stage()
        {
            if (CurrentProject.CompileWithUpdateDescriptors || (CurrentProject.InstanceCompilerWithUpdateDescriptors_Item != null))
            {
                HandleInformation(CCompilerMessageId.CStage_UpdateBuilder, langFmt(CCompilerMessageId.CStage_UpdateBuilder), "", "");
                ErrorMethodCheck();

                IDataEntry updateTargetRootSection = CurrentProject.InstanceCompilerWithUpdateDescriptors_Item;
                IDatabase updateTargetDatabase = null;
                try
                {
                    // The in-memory item takes precedence. The file is read only when no item is
                    // set, and only a database loaded from a file is disposed afterwards.
                    if (updateTargetRootSection == null)
                    {
                        string path = CurrentProject.CompileWithUpdateDescriptors_Path;
                        if (path == null || path == "")
                        {
                            HandleError(CCompilerMessageId.UpdateBuilder_EmptyDescriptorsFile, langFmt(CCompilerMessageId.UpdateBuilder_EmptyDescriptorsFile), "UpdateBuilder");
                            Stop();
                        }
                        else
                        {
                            ParseFilePath(ref path);
                            if (!File.Exists(path))
                            {
                                HandleError(CCompilerMessageId.UpdateBuilder_InvalidDescriptorsFile, langFmt(CCompilerMessageId.UpdateBuilder_InvalidDescriptorsFile), "UpdateBuilder", path);
                                Stop();
                            }
                            else
                            {
                                updateTargetDatabase = LunaDatabaseFactory.Factory.LoadFile(path, DatabaseOpenFileMode.OpenOrCreate);
                                updateTargetRootSection = updateTargetDatabase.RootKey;
                            }
                        }
                    }

                    output_mainPackage.CompiledForUpdate = true;
                    // Reads Guid and Version from PackageInfo/MainDescriptor and the component
                    // tree from PackageInfo/Components.
                    IDataEntry packageInfo = updateTargetRootSection.Child("PackageInfo/MainDescriptor");
                    IDataEntry componentsRoot = updateTargetRootSection.Child("PackageInfo/Components");

                    Guid targetGuid = packageInfo["Guid"].getValue<Guid>();
                    // A descriptor for another product GUID is rejected.
                    if (targetGuid != currentProject.ProductGuid)
                    {
                        HandleError(CCompilerMessageId.UpdateBuilder_InvalidDescriptorsFile_NotSameProductGuid, langFmt(CCompilerMessageId.UpdateBuilder_InvalidDescriptorsFile_NotSameProductGuid), "UpdateBuilder", targetGuid);
                        Stop();
                    }
                    else
                    {
                        DoubleVersion currentVersion = currentProject.ProductFullVersion;
                        DoubleVersion targetVersion = packageInfo["Version"].getValue<DoubleVersion>();
                        if (targetVersion.CompareTo(currentVersion) > 0)
                        {
                            if (!currentVersion.Equals(new DoubleVersion(0, 0, 0, 0)))
                            {
                                HandleError(CCompilerMessageId.UpdateBuilder_InvalidDescriptorsFile_SuperiorVersionFound, langFmt(CCompilerMessageId.UpdateBuilder_InvalidDescriptorsFile_SuperiorVersionFound), "UpdateBuilder", packageInfo["Version"].getValue<DoubleVersion>());
                                Stop();
                            }
                        }

                        output_mainPackage.UpdateTargetProductVersion = CurrentProject.UpdateTargetProductVersion;

                        LastUsed_UpdateDescriptorProductVersion = targetVersion;
                        // Only the Main branch is compared with the project's main component
                        // definitions, and no version table is requested.
                        ParseUpdateComponents(componentsRoot.Child("Main"), currentProject.MainComponentsDefinition, UpdateModes, null);
                    }
                }
                finally
                {
                    if (updateTargetDatabase != null)
                        updateTargetDatabase.Dispose();
                }
            }
        }

		/// <summary>
		/// Génère les informations liées aux packages produits par la compilation.
		/// </summary>
		/// <remarks>
		/// Réinitialize <see cref="InfoGenerator"/> au debut de la méthode <see cref="CompilerStage_CreateTargetComponent"/>.
		/// </remarks>
		public virtual PackageInfoGenerator InfoGenerator
		{
			get;
			protected set;
		}

        /// <summary>
        /// Writes &lt;ProductName&gt; &lt;ProductVersion&gt;.dspinfo into outputDir, built from the
        /// package and the file records gathered during the build.
        /// </summary>
        private void UpdateBuilder_GenerateInfo()
        {
            if (CurrentProject.GenerateUpdateDescriptors)
            {
                InfoGenerator.GeneratePackageInfoFile(Path.Combine(outputDir, String.Format("{0} {1}.dspinfo", output_mainPackage.ProductName, output_mainPackage.ProductVersion.ToString())), output_mainPackage);
            }
        }

        /// <summary>
        /// Runs in two passes. The first compares versions of components found in the descriptor.
        /// The second applies delete flags over the whole project tree, so a flagged component gets
        /// DeleteComponent even when the descriptor lacks it.
        /// </summary>
        public virtual void ParseUpdateComponents(IDataEntry updateComponentInfo, CInstallerComponentDefinition projectComponent, Dictionary<CInstallerComponentDefinition, CompilerComponentUpdateMode> UpdateModesTarget, Dictionary<Guid, double[]> ComponentsVersion)
        {
            ParseUpdateComponents_Recursive(updateComponentInfo, projectComponent, UpdateModesTarget, ComponentsVersion);
            ParseUpdateComponents_CheckDeleted(projectComponent, UpdateModesTarget);
        }

        /// <summary>
        /// Marks a flagged component and its whole subtree DeleteComponent and does not descend
        /// further. Unflagged components are searched on.
        /// </summary>
        private void ParseUpdateComponents_CheckDeleted(CInstallerComponentDefinition projectComponent, Dictionary<CInstallerComponentDefinition, CompilerComponentUpdateMode> UpdateModesTarget)
        {
            if (projectComponent.ComponentDeleteFromUpdate)
            {
                UpdateModesTarget[projectComponent] = CompilerComponentUpdateMode.DeleteComponent;
                UpdateBuilder_SetSubComponentsDelete(projectComponent, UpdateModesTarget);
            }
            else
            {
                foreach (Guid componentGuid in projectComponent.Childs)
                {
                    ParseUpdateComponents_CheckDeleted(projectComponent.Child(componentGuid), UpdateModesTarget);
                }
            }
        }

        /// <summary>
        /// Child names of a descriptor entry are GUID strings, and new Guid throws FormatException
        /// for any other name.
        /// </summary>
        private void ParseUpdateComponents_Recursive(IDataEntry updateComponentInfo, CInstallerComponentDefinition projectComponent, Dictionary<CInstallerComponentDefinition, CompilerComponentUpdateMode> UpdateModesTarget, Dictionary<Guid, double[]> ComponentsVersion)
        {
            foreach (string componentGuidStr in updateComponentInfo.ChildNames)
            {
                Guid componentGuid = new Guid(componentGuidStr);
                IDataEntry componentInfo = updateComponentInfo.Child(componentGuidStr);

                // A component found in the descriptor but missing from the project only gets a
                // version pair with -1 as the project version, and only when a version table was
                // passed.
                if (!projectComponent.ChildExists(componentGuid))
                {
                    if (ComponentsVersion != null)
                        ComponentsVersion[componentGuid] = new double[] { componentInfo["Version"].getValue<double>(), -1d };
                }
                else
                {
                    CInstallerComponentDefinition componentDef = projectComponent.Child(componentGuid);
                    
                    if (ComponentsVersion != null)
                        ComponentsVersion[componentGuid] = new double[] { componentInfo["Version"].getValue<double>(), componentDef.ComponentVersion };
                    
                    // Only a descriptor version lower than the project's (CompareTo -1) gives
                    // UpdateComponent. Equal, higher or any other result gives ExcludeComponent.
                    // e.g. descriptor 1.0 against project 1.2 gives UpdateComponent.
                    switch (componentInfo["Version"].getValue<double>().CompareTo(componentDef.ComponentVersion))
                    {
                        case 1: UpdateModesTarget[componentDef] = CompilerComponentUpdateMode.ExcludeComponent; break;
                        case 0:
                        default: UpdateModesTarget[componentDef] = CompilerComponentUpdateMode.ExcludeComponent; break;
                        case -1: UpdateModesTarget[componentDef] = CompilerComponentUpdateMode.UpdateComponent; break;
                    }

                    // A delete flag overrides the version result and covers all subcomponents,
                    // which are then not compared.
                    if (componentDef.ComponentDeleteFromUpdate)
                    {
                        UpdateModesTarget[componentDef] = CompilerComponentUpdateMode.DeleteComponent;
                        UpdateBuilder_SetSubComponentsDelete(componentDef, UpdateModesTarget);
                    }
                    else
                    {
                        ParseUpdateComponents_Recursive(componentInfo, componentDef, UpdateModesTarget, ComponentsVersion);
                    }
                }
            }
        }

        /// <summary>
        /// Recursively sets DeleteComponent on every descendant but not on sub_component itself,
        /// which the callers mark.
        /// </summary>
        private void UpdateBuilder_SetSubComponentsDelete(CInstallerComponentDefinition sub_component, Dictionary<CInstallerComponentDefinition, CompilerComponentUpdateMode> UpdateModesTarget)
        {
            foreach (Guid g in sub_component.Childs)
            {
                CInstallerComponentDefinition target = sub_component.Child(g);
                UpdateModesTarget[target] = CompilerComponentUpdateMode.DeleteComponent;
                UpdateBuilder_SetSubComponentsDelete(target, UpdateModesTarget);
            }
        }

		/// <summary>
		/// Descriptions de chaque CD.
		/// </summary>
		public virtual Dictionary<CInstallerCD, InstallationCDDescriptor> CDDescriptors
		{
			get { return cDDescriptors; }
		}

		/// <summary>
		/// Maps each CD to an output folder, DEFAULT_CD for the default CD and CD_&lt;name&gt; for
		/// the others, then creates every mapped folder.
		/// </summary>
		private void Target_CreateCDS()
		{
			HandleInformation(CCompilerMessageId.PrintCreatingCDS, langFmt(CCompilerMessageId.PrintCreatingCDS), "", "");
			ErrorMethodCheck();

			CInstallerCD defaultCD = CurrentProject.CDsContainer.DefaultCD;
			// A missing default CD is reported and checked before any folder is mapped.
			if (defaultCD == null)
			{
				HandleError(CCompilerMessageId.ErrorNoDefaultCD, langFmt(CCompilerMessageId.ErrorNoDefaultCD), "", "");
			}
			ErrorMethodCheck();

			if (CurrentProject.CDsContainer.ChildCount < 1)
			{
				HandleError(CCompilerMessageId.ErrorNoCD, langFmt(CCompilerMessageId.ErrorNoCD), "", "");
			}
			else
			{
				OutputDirs[defaultCD] = Path.Combine(OutputDir, "DEFAULT_CD");
				foreach (CInstallerCD cd in CurrentProject.CDsContainer.Childs)
				{
					if (cd == defaultCD)
						continue;
					else
					{
						// e.g. a CD named Extra goes to <OutputDir>\CD_Extra.
						OutputDirs[cd] = Path.Combine(OutputDir, "CD_" + cd.CDName);
					}
				}
				// CreateDirectory does nothing for a folder that already exists.
				foreach(CInstallerCD cd in OutputDirs.Keys)
				{
					Directory.CreateDirectory(OutputDirs[cd]);
				}
			}
		}

		/// <summary>
		/// Fills the package's descriptor for this CD with a new GUID and the current time. It
		/// mirrors the values, plus the product name, into Data.cd inside the CD folder and caches
		/// the descriptor in CDDescriptors.
		/// </summary>
		private void InitCDAttributes(CInstallerCD CD, string CDOutputDir)
		{
			string CDFile = Path.Combine(CDOutputDir, "Data.cd");

			InstallationCDDescriptor descriptor = Output_mainPackage.InstallationCDs[CD.CDName];
			descriptor.CDDescription = CD.CDDescription;
			// A new CD GUID on each compile; media created in Target_ParseMedias copy it through
			// CDDescriptors.
			descriptor.CDGuid = Guid.NewGuid();
			descriptor.CDName = CD.CDName;
			descriptor.CDTitle = CD.CDTitle;
			descriptor.CDCreationDate = DateTime.Now;

			InstallationCDDescriptorFile descriptorCDFile = new InstallationCDDescriptorFile(CDFile, false);
			descriptorCDFile.Descriptor.CDDescription = descriptor.CDDescription;
			descriptorCDFile.Descriptor.CDGuid = descriptor.CDGuid;
			descriptorCDFile.Descriptor.CDName = descriptor.CDName;
			descriptorCDFile.Descriptor.CDTitle = descriptor.CDTitle;
			descriptorCDFile.Descriptor.CDCreationDate = descriptor.CDCreationDate;
			// Reads ProductName from the package, which Target_AssignProperties sets before
			// calling this.
			descriptorCDFile.Descriptor.CDApplicationName = Output_mainPackage.ProductName;
			descriptorCDFile.Commit();
			descriptorCDFile.Close();

			CDDescriptors[CD] = descriptor;
		}

		#endregion

		#region Evenements
		/// <summary>
		/// Splits a source pattern at the last separator into folder and file mask. e.g.
		/// C:\src\bin\*.dll gives C:\src\bin and *.dll. A ParsePath failure keeps the raw string,
		/// and a value with no separator makes Substring throw.
		/// </summary>
		public void ExtractDynamicFileFmt(string src_fmt, out string src_dir_, out string src_fmt_)
		{
			try
			{
				src_fmt = ParsePath(src_fmt);
			}
			catch { }

			src_dir_ = src_fmt.Substring(0, src_fmt.LastIndexOf(Path.DirectorySeparatorChar));
			src_fmt_ = src_fmt.Substring(src_dir_.Length + 1);
		}

		// Evenements pour la progression de l'ajout des fichiers
		public event MTBufferUtils.CopyStreamsCallBackFunction CompilerAddingFileProgress;
		/// <summary>
		/// Raises CompilerAddingFileProgress when a handler is attached; a handler can set cancel
		/// to stop the copy.
		/// </summary>
		protected virtual void OnCompilerAddingFileProgress(long total, long done, ref bool cancel)
		{
			if (CompilerAddingFileProgress != null)
				CompilerAddingFileProgress(total, done, ref cancel);
		}

		/// <summary>
		/// Copies one source file into the media and records it in the component's tree: target
		/// name, attributes, size, info record, disk space and media reference.
		/// </summary>
		private void ParseFiles_AddFile(PackageComponentContainer component, IVFSDirectory target_dir, InstallationMedia media, IVFSDirectory media_dir, IVFSFile src_file, string t_name, string src)
		{
			HandleInformation(CCompilerMessageId.PrintAddingFile, langFmt(CCompilerMessageId.PrintAddingFile), src, src_file);
			ErrorMethodCheck();

			IVFSFile target_file = target_dir.GetFile(t_name, FileOpenMode.OpenOrCreate);
			// The component tree and the media tree hold separate entries under the same name. The
			// data goes to the media entry, and the tree entry only gets a reference to it.
			IVFSFile target_file_media = media_dir.GetFile(t_name, FileOpenMode.Open);
			AssignTargetName(component, src_file, target_file);
			target_file.Attributes = src_file.Attributes;
			FileInfo src_fileinfo = new FileInfo(src);

			if (!src_fileinfo.Exists)
			{
				HandleError(CCompilerMessageId.ErrorFileNotFound, langFmt(CCompilerMessageId.ErrorFileNotFound), "", src);
				Stop();
			}

			target_file.CreationDate = src_file.CreationDate;

			// Keyed by component GUID, then target path. The inner dictionary is created in
			// Target_ParseProjectComponents, so files must be parsed after components.
			this.InfoGenerator.FileInfos[component.p_component.ComponentGuid][target_file.FullName] = new PackageInfoGenerator.FileDescriptorInfo(src_fileinfo);

			ErrorMethodCheck();

			FileStream src_fs = null;
			string tempCopy = null;
			try
			{
				// If opening fails with an IOException, such as a sharing conflict, a temporary
				// copy is read instead and deleted in the finally below. If that copy also fails,
				// the temp file is removed and the exception rethrown.
				src_fs = new FileStream(src, FileMode.Open, FileAccess.Read);
			}
			catch (IOException)
			{
				tempCopy = TemporaryStream.GenerateTempFileName();
				try
				{
					File.Copy(src, tempCopy, true);
					src_fs = new FileStream(tempCopy, FileMode.Open, FileAccess.Read);
				}
				catch
				{
					try { src_fs.Close(); }
					catch { }
					try { File.Delete(tempCopy); }
					catch { }
					throw;
				}
			}

			try
			{
				using (src_fs)
				{
					// The media's compression method is applied only where the media file supports
					// compression.
					if (target_file_media.SupportCompression)
						target_file_media.CompressionMethod = media.CrParams.CompressMethod;
					using (IStreamObject target_fs = target_file_media.OpenData(false))
					{
						// The source length goes into the $s meta field and is added to the
						// component's required disk space, e.g. files of 1000 and 250 bytes give
						// 1250.
						target_file.Meta["$s"].setValue<long>(src_fs.Length);
						component.component.ComponentRequiredDiskSpace += src_fs.Length;

						StreamCounterOverrider streamCounter = new StreamCounterOverrider(src_fs);

						// Progress goes through CopyStreamsProgress, which can turn an error or
						// cancel state into a cancelled copy.
						MTBufferUtils.CopyStreams(streamCounter, target_fs, src_fs.Length, new MTBufferUtils.CopyStreamsCallBackFunction(CopyStreamsProgress));

						target_fs.Flush();

						ErrorMethodCheck();
					}

					// Links the tree entry to the media entry's reference once the data has been
					// flushed.
					FilesUtilsApi.AssignElementData(target_file, media.RetrieveReference(target_file_media));
				}
			}
			finally
			{
				if (tempCopy != null && tempCopy != "" && File.Exists(tempCopy))
				{
					try
					{
						File.Delete(tempCopy);
					}
					catch { }
				}
			}

			ErrorMethodCheck();
			HandleInformation(CCompilerMessageId.PrintAddedFile, langFmt(CCompilerMessageId.PrintAddedFile), src, target_file);
			ErrorMethodCheck();
		}

		/// <summary>
		/// Chooses the media for a component: the main media when the container has no definition
		/// or no media name, otherwise the named media. It returns the folder
		/// &lt;componentGuid&gt;/&lt;target_dir_name&gt; inside that media, creating it if needed.
		/// </summary>
		private IVFSDirectory FilesGetMedia(PackageComponentContainer component, string target_dir_name, out InstallationMedia media)
		{
			media = null;
			if (component.p_component == null || component.p_component.ComponentMedia == null
																					 || component.p_component.ComponentMedia == "")
				media = this.mainMedia;
			else
				media = this.packageMediasDic[this.packageMediasIdx[component.p_component.ComponentMedia]];

			IVFSDirectory media_dir = media.MainDirectory.GetDirectory(
				component.component.ComponentGuid.ToString() + "/" + target_dir_name,
				true);

			return media_dir;
		}

		/// <summary>
		/// Copies an extended-attribute item's settings into its target entry. Only shortcuts
		/// ($lnk) are handled, and any other $ext value throws NotSupportedException.
		/// </summary>
		private void HandleExtendedKey(IVFSFile src_file, IVFSFile target_file, IVFSDirectory target_dir, IVFSFile target_file_media, IVFSDirectory media_dir, string target_dir_name
			, PackageComponentContainer component, IVFSDirectory project_dir)
		{
			string linkIcon = null, linkTarget = null;

			switch (src_file.Meta["$ext"].Value)
			{
				case "$lnk":
					linkIcon = src_file.Meta["SCIcon"].Value;
					linkTarget = src_file.Meta["SCTarget"].Value;
					// Icon and target are checked against the embedded files only when set. An
					// empty target gives a warning, but the shortcut is still written.
					if (linkIcon != null && linkIcon != "")
						CheckLinkFileExists(src_file, linkIcon);
					if (linkTarget != null && linkTarget != "")
						CheckLinkFileExists(src_file, linkTarget);
					else
					{
						HandleWarning(CCompilerMessageId.WarningShellLinkEmptyTarget,
							langFmt(CCompilerMessageId.WarningShellLinkEmptyTarget), "",
							src_file.FullNameFrom(CurrentProject.EmbeddedFilesRoot));
					}

					target_file.Meta["SCIcon"].Value = linkIcon;
					target_file.Meta["SCTarget"].Value = linkTarget;
					target_file.Meta["SCDescription"].Value = src_file.Meta["SCDescription"].Value;
					target_file.Meta["SCArgs"].Value = src_file.Meta["SCArgs"].Value;
					target_file.Meta["SCDir"].Value = src_file.Meta["SCDir"].Value;

					target_file.Meta["$ext"].Value = "$lnk";
					break;
				default:
					throw new NotSupportedException(String.Format("Custom File of ExtendedType : {0}", src_file.Meta["$ext"].Value));
			}

			ErrorMethodCheck();
		}

		/// <summary>
		/// Warns, without failing, when a shortcut path is found neither as a file nor as a folder
		/// among the embedded files.
		/// </summary>
		private void CheckLinkFileExists(IVFSFile src_file, string path)
		{
			try
			{
				// Paths containing Utils.ExtPathSeparator are not checked at all.
				if (path != null && path.IndexOf(Utils.ExtPathSeparator) > -1) return;

				if (!CurrentProject.EmbeddedFilesRoot.FileExists(path) && !CurrentProject.EmbeddedFilesRoot.DirectoryExists(path))
				{
					if (path.Equals("{UNINSTALLER}", StringComparison.OrdinalIgnoreCase))
					{
						// clé réservée désignant la cible de la désinstallation
					}
					else
					{
						HandleWarning(CCompilerMessageId.ErrorInternalFileNotFound, langFmt(CCompilerMessageId.ErrorInternalFileNotFound), "", path);
					}
				}
			}
			catch
			{
				HandleWarning(CCompilerMessageId.ErrorInternalFileNotFound, langFmt(CCompilerMessageId.ErrorInternalFileNotFound), "", path);
			}
		}

		/// <summary>
		/// True only when $ext holds a non-null, non-empty value.
		/// </summary>
		private bool IsExtendedAttributeFile(IVFSFile elem)
		{
			if (elem.Meta["$ext"].IsNullValue) return false;
			else
			{
				string value = elem.Meta["$ext"].Value;
				if (value != "" && value != null)
					return true;
				else return false;
			}
		}

		/// <summary>
		/// Flags the target folder as defined through the files helper.
		/// </summary>
		private void DirectoryDefined(PackageComponentContainer component, IVFSDirectory target_dir)
		{
			FilesUtilsApi.SetDefinedDirectory(target_dir, true);
		}

		private void AssignTargetName(PackageComponentContainer component, IVFSElement src_elem, IVFSElement target_file)
		{
			AssignTargetName(component, src_elem, target_file, true);
		}

		/// <summary>
		/// Copies the $target meta into the target element, or an empty path when it is absent. An
		/// empty result on a folder starts a walk over its ancestors when canCorrectDir is set.
		/// </summary>
		private void AssignTargetName(PackageComponentContainer component, IVFSElement src_elem, IVFSElement target_file, bool canCorrectDir)
		{
			if (src_elem.Meta.FieldExists("$target"))
				FilesUtilsApi.AssignTargetPath(target_file, src_elem.Meta["$target"].Value);
			else
			{
				FilesUtilsApi.AssignTargetPath(target_file, "");
			}

			if (FilesUtilsApi.RetrieveTargetPath(target_file) == "")
			{
				if (canCorrectDir && target_file is IVFSDirectory)
				{
					// The cast of src_elem relies on the source being a folder whenever the target
					// is one.
					AssignTargetName_DirectoryCorrection(component, (IVFSDirectory)src_elem, (IVFSDirectory)target_file);
				}
			}
		}

		/// <summary>
		/// Walks source and target ancestors in step and assigns each pair's target name.
		/// canCorrectDir false keeps each ancestor from starting its own walk, so every ancestor is
		/// visited once.
		/// </summary>
		private void AssignTargetName_DirectoryCorrection(PackageComponentContainer component, IVFSDirectory src_dir, IVFSDirectory dst_dir)
		{
			while (src_dir.ParentElement != null && dst_dir.ParentElement != null
				&& src_dir.ParentElement is IVFSDirectory && dst_dir.ParentElement != null)
			{
				src_dir = (IVFSDirectory)src_dir.ParentElement;
				dst_dir = (IVFSDirectory)dst_dir.ParentElement;
				AssignTargetName(component, src_dir, dst_dir, false);
			}
		}
		
		/// <summary>
		/// Filled during component creation; ParseDirectory reads it to skip the files of these
		/// components.
		/// </summary>
		public virtual List<Guid> IgnoredComponents
		{
			get { return ignoredComponents; }
		}

		#region Méthodes de Compilation/Ciblage

		/// <summary>
		/// Assigne les informations du projet dans le composant principal.
		/// </summary>
		private void Target_AssignProperties()
		{
			HandleInformation(CCompilerMessageId.CStage_TargetMainComponent_AssignProperties, langFmt(CCompilerMessageId.CStage_TargetMainComponent_AssignProperties));

			// Erreur bloquante
			if (currentProject.ProductGuid == Guid.Empty)
				HandleError(CCompilerMessageId.ErrorEmptyProjectGuid, langFmt(CCompilerMessageId.ErrorEmptyProjectGuid));

			// An empty product GUID is fatal and is checked before any field is copied.
			ErrorMethodCheck();

			// Assigne les champs
			DatabaseUtils.UpdateInternalDatabaseFields(currentProject.Database, output_mainPackage.Database);

			// Project database fields are copied first, then the named properties below overwrite
			// the package fields they set.
			output_mainPackage.CompiledForMergeModule = currentProject.BuildAsMergeModule;
			output_mainPackage.PackageName = currentProject.ProductName;
			output_mainPackage.ProductAuthor = currentProject.ProductAuthor;
			output_mainPackage.ProductCompany = currentProject.ProductCompany;
			output_mainPackage.ProductDescription = currentProject.ProductDescription;
			output_mainPackage.ProductGuid = currentProject.ProductGuid;
			output_mainPackage.ProductKeywords = currentProject.ProductKeywords;
			output_mainPackage.ProductName = currentProject.ProductName;
			output_mainPackage.ProductUrl = currentProject.ProductUrl;
			output_mainPackage.ProductVersion = currentProject.ProductFullVersion;
			// An empty install folder defaults to {ProgramFiles}\{ProductCompany}\{ProductName},
			// except for merge modules, which keep it empty.
			output_mainPackage.PackageDefaultTargetDir = (currentProject.ProductDefaultInstallDir != "" || currentProject.BuildAsMergeModule) ?
														   currentProject.ProductDefaultInstallDir : "{ProgramFiles}\\{ProductCompany}\\{ProductName}";

            output_mainPackage.CanOverwritePreviousInstallation = CurrentProject.CanOverwritePreviousInstallation;
            output_mainPackage.EnableCDCheck = CurrentProject.EnableCDCheck;
            output_mainPackage.EnablePrimaryFind_SearchDrives = CurrentProject.EnablePrimaryFind_SearchDrives;
            output_mainPackage.PrimaryFind_OnlyCDs = CurrentProject.PrimaryFind_OnlyCDs;
            output_mainPackage.PromptUserForMissingFile = CurrentProject.PromptUserForMissingFile;

            // An update build needs its own non-empty update GUID.
            if (currentProject.CompileWithUpdateDescriptors)
            {
                if (currentProject.UpdateGuid == Guid.Empty)
                {
                    HandleError(CCompilerMessageId.EmptyUpdateGuid, langFmt(CCompilerMessageId.EmptyUpdateGuid), "CompileWithUpdateDescriptors");
                }
                else
                {
                    output_mainPackage.UpdateGuid = currentProject.UpdateGuid;
                }
                ErrorMethodCheck();
            }

			// Assigne les CDs du package d'installation
			Target_AssignCDSProperties();
		}

		/// <summary>
		/// Assigne les propriétés de chaque CD dans le package. Plus spécialement, les noms, descriptions, guids, titre, etc.
		/// </summary>
		private void Target_AssignCDSProperties()
		{
			// Descriptors are rebuilt on each compile. OutputDirs must already hold every CD,
			// which Target_CreateCDS ensures.
			CDDescriptors.Clear();
			HandleInformation(CCompilerMessageId.CStage_TargetCDS_AssignProperties, langFmt(CCompilerMessageId.CStage_TargetCDS_AssignProperties));

			foreach (CInstallerCD container in CurrentProject.CDsContainer.Childs)
			{
				InitCDAttributes(container, OutputDirs[container]);
			}
		}


		/// <summary>
		/// Creates media, the root component, the project component tree and all files. Media are
		/// flushed only when everything succeeded, but they are always unloaded, and so is the
		/// media manager.
		/// </summary>
		private void Target_CreateComponents()
		{
			HandleInformation(CCompilerMessageId.CStage_TargetMainComponent_CreateComponents, langFmt(CCompilerMessageId.CStage_TargetMainComponent_CreateComponents));

			// All lookup tables are recreated per compile, so properties such as PackageMediasDic
			// show only the current build.
			packageComponents = new Dictionary<Guid, PackageComponentContainer>();
			packageMedias = new InstallationMediasManager(output_mainPackage, (DreamPluginsEngine)null);
			packageMediasDic = new Dictionary<Guid, InstallationMedia>();
			packageMediasIdx = new Dictionary<NotCaseSensitiveString, Guid>();
			bool commit = false;
			try
			{
				// Cached for RegisterInstallerPlugin, which resolves plugin paths inside this
				// runtime's archive.
				kernelRuntime = output_mainPackage.RuntimePackage;

				// Analyse les médias et crée les CDs nécessaires.
				Target_ParseMedias();

				// A main media is required, because components without a media name store their
				// files there.
				if (mainMedia == null)
					HandleError(CCompilerMessageId.ErrorNoDefaultMedia, langFmt(CCompilerMessageId.ErrorNoDefaultMedia));
				ErrorMethodCheck();

				//On crée le composant principal (GUID généré),
				//et on relie avec le dictionnaire des composants.
				mainComponent = output_mainPackage.PackageComponents.Component(Guid.NewGuid(), true, false);

				packageComponents[mainComponent.ComponentGuid] = new PackageComponentContainer(mainComponent, null);

				//on lui assigne les propriétés par défaut
				mainComponent.ComponentSelectable = false;
				mainComponent.ComponentSelectedByDefault = true;

				output_mainPackage.PackageComponents.RootComponentGuid = mainComponent.ComponentGuid;

				//On crée les sous-composants du projet dans le composant principal.
				foreach (Guid g in this.currentProject.MainComponentsDefinition.Childs)
				{
					Target_ParseProjectComponents(mainComponent, g, currentProject.MainComponentsDefinition.Child(g));
					ErrorMethodCheck();
				}

				// Analyse les fichiers à ajouter.
				Target_ParseFiles();
				ErrorMethodCheck();

				// Set only after the files are parsed, so a failure skips the flush but still
				// unloads the media.
				commit = true;
			}
			finally
			{
				foreach(InstallationMedia media in packageMediasDic.Values)
				{
					if (commit)
					{
						HandleInformation(CCompilerMessageId.PrintFlushingInstallerMedia, langFmt(CCompilerMessageId.PrintFlushingInstallerMedia), "", media.MediaName);
						media.Flush();
					}
					media.Unload();
				}
				packageMedias.Unload();
			}
		}

		/// <summary>
		/// Creates one package media per project media, choosing its CD folder, archive path and
		/// embedding, and indexes it by GUID and by name.
		/// </summary>
		private void Target_ParseMedias()
		{
			// The media cache goes to <OutputDir>\Temp\.
			this.packageMedias.MediasCacheDirectory = Path.Combine(OutputDir, "Temp") + Path.DirectorySeparatorChar;

			CInstallerCD cd = null;
			foreach (CInstallerMedia media in CurrentProject.MediasContainer.Childs)
			{
				// A media with no CD goes to the default CD with a warning; an unknown CD name is
				// an error.
				if (media.CDName == null || media.CDName == "")
				{
					HandleWarning(CCompilerMessageId.WarningMediaNoCDAssigned, langFmt(CCompilerMessageId.WarningMediaNoCDAssigned), media.MediaName, "");
					ErrorMethodCheck();
					cd = CurrentProject.CDsContainer.DefaultCD;
				}
				else
				{
					if (!CurrentProject.CDsContainer.ChildExists(media.CDName))
					{
						HandleError(CCompilerMessageId.ErrorMediaCDNotFound, langFmt(CCompilerMessageId.ErrorMediaCDNotFound), media.MediaName, media.CDName);
						ErrorMethodCheck();
					}
					else
					{
						cd = CurrentProject.CDsContainer[media.CDName];
					}
				}

				// LZMA is allowed but gives a warning.
				if (media.CompressionMethod == CompressionMethod.LZMA)
				{
					HandleWarning(CCompilerMessageId.WarningMediaLZMAUse, langFmt(CCompilerMessageId.WarningMediaLZMAUse), media.MediaName, null);
				}

				MediaCreationParams crParams = new MediaCreationParams();
				string target_arch_out_dir = OutputDirs[cd];
				// Web media must not be embedded and must sit on the default CD. Their archives go
				// to the CD folder plus _web, e.g. DEFAULT_CD_web.
				if (media.EnableDreamFromTheWeb && !String.IsNullOrEmpty(media.WebUrl))
				{
					if (media.EmbedMediaInSetup)
					{
						HandleError(CCompilerMessageId.ErrorDreamFromTheWeb_InvalidMediaEmbedding, langFmt(CCompilerMessageId.ErrorDreamFromTheWeb_InvalidMediaEmbedding), media.MediaName, media.WebUrl);
						ErrorMethodCheck();
					}
					if (cd != CurrentProject.CDsContainer.DefaultCD)
					{
						HandleError(CCompilerMessageId.ErrorDreamFromTheWeb_InvalidMediaCD_MustBeDefaultCD, langFmt(CCompilerMessageId.ErrorDreamFromTheWeb_InvalidMediaCD_MustBeDefaultCD), media.MediaName, media.WebUrl);
						ErrorMethodCheck();
					}
					target_arch_out_dir += DFTW_SUFFIX;
					if (!Directory.Exists(target_arch_out_dir))
					{
						CompilerCreateDirectory(target_arch_out_dir);
					}
				}
				// e.g. media Data on the default CD gives archive DEFAULT_CD\Data.ddf and folder
				// DEFAULT_CD\Data. Merge modules always embed both the archive and the files.
				crParams.ArchiveFile = Path.Combine(target_arch_out_dir, media.MediaName + ".ddf");
				crParams.EmbedArchive = CurrentProject.BuildAsMergeModule || media.EmbedMediaInSetup;
				crParams.EmbedFilesInArchive = CurrentProject.BuildAsMergeModule || media.EmbedFilesInMedia;
				crParams.MediaDirectory = Path.Combine(target_arch_out_dir, media.MediaName);
				crParams.MediaName = media.MediaName;
				crParams.CompressMethod = media.CompressionMethod;
				crParams.EnableDreamFromTheWeb = media.EnableDreamFromTheWeb;
				crParams.WebUrl = media.WebUrl;

				InstallationMedia target_media = packageMedias.CreateMedia(crParams);

				// The main media is the one whose name equals DefaultMediaName, ignoring case. If
				// several match, the last one wins.
				if (media.MediaName.Equals(CurrentProject.DefaultMediaName, StringComparison.OrdinalIgnoreCase))
					this.mainMedia = target_media;

				// Needs CDDescriptors, filled by Target_AssignProperties earlier in the same
				// stage.
				target_media.MediaCDGuid = CDDescriptors[cd].CDGuid;
				packageMediasDic[target_media.MediaId] = target_media;
				packageMediasIdx[target_media.MediaName] = target_media.MediaId;
			}
		}

		/// <summary>
		/// Crée dans le package le composant correspondant au composant du projet, puis ses sous-composants.
		/// </summary>
		private void Target_ParseProjectComponents(PackageComponent parentComponent, Guid componentGuid, CInstallerComponentDefinition p_component)
		{
			// Empty and duplicate GUIDs are reported before the component is created. Duplicates
			// are checked against containers already registered in this build.
			if (p_component.ComponentGuid == Guid.Empty)
				HandleError(CCompilerMessageId.ErrorEmptyComponentGuid, langFmt(CCompilerMessageId.ErrorEmptyComponentGuid), "", p_component);

			if (packageComponents.ContainsKey(p_component.ComponentGuid))
				HandleError(CCompilerMessageId.ErrorDuplicatedComponentGuid, langFmt(CCompilerMessageId.ErrorDuplicatedComponentGuid, p_component.ComponentGuid), "", p_component.ComponentGuid);
			ErrorMethodCheck();

			HandleInformation(CCompilerMessageId.CProcess_CreateComponent, langFmt(CCompilerMessageId.CProcess_CreateComponent), "", p_component.ComponentGuid);
			// Per-component table of file records, filled later by ParseFiles_AddFile.
			InfoGenerator.FileInfos[p_component.ComponentGuid] = new Dictionary<string, PackageInfoGenerator.FileDescriptorInfo>();

			PackageComponent component = parentComponent.Component(p_component.ComponentGuid, true);
			component.ComponentName = p_component.ComponentName;
			component.ComponentVersion = p_component.ComponentVersion;
			component.ComponentDescription = p_component.ComponentDescription;
			component.ComponentSelectable = p_component.Selectable;
			component.ComponentSelectedByDefault = p_component.SelectedByDefault;

			// Mode de mise à jour du composant
			if (CurrentProject.CompileWithUpdateDescriptors)
			{
				// The delete flag or DeleteComponent gives Delete, and ExcludeComponent gives
				// Exclude; both put the GUID in IgnoredComponents. UpdateComponent gives Update.
				// With no entry, the component's mode is left unset.
				bool hasUpdateMode = UpdateModes.ContainsKey(p_component);
				if (p_component.ComponentDeleteFromUpdate
					|| (hasUpdateMode && (UpdateModes[p_component] == CompilerComponentUpdateMode.DeleteComponent || UpdateModes[p_component] == CompilerComponentUpdateMode.ExcludeComponent)))
				{
					IgnoredComponents.Add(p_component.ComponentGuid);
					component.ComponentUpdateMode = p_component.ComponentDeleteFromUpdate || UpdateModes[p_component] == CompilerComponentUpdateMode.DeleteComponent ? ComponentUpdateMode.Delete : ComponentUpdateMode.Exclude;
				}
				else if (hasUpdateMode && UpdateModes[p_component] == CompilerComponentUpdateMode.UpdateComponent)
				{
					component.ComponentUpdateMode = ComponentUpdateMode.Update;
				}
			}

			// Registered before the children are processed, so ParseDirectory can find it and the
			// children's duplicate checks see it.
			packageComponents[component.ComponentGuid] = new PackageComponentContainer(component, p_component);

			// Ignored components keep their definition but get no merge modules or registry.
			if (!IgnoredComponents.Contains(p_component.ComponentGuid))
			{
				if (p_component.ComponentMedia != null && p_component.ComponentMedia != ""
					&& !packageMediasIdx.ContainsKey(p_component.ComponentMedia))
				{
					HandleError(CCompilerMessageId.ErrorComponentMediaNotFound, langFmt(CCompilerMessageId.ErrorComponentMediaNotFound, p_component.ComponentGuid, p_component.ComponentMedia),
						p_component.ComponentGuid.ToString(), p_component.ComponentMedia);
				}
				ErrorMethodCheck();

				Target_AssignComponentElements(component, p_component);
			}

			// Children are processed even under an ignored component, each with its own update
			// mode.
			foreach (Guid g in p_component.Childs)
			{
				Target_ParseProjectComponents(component, g, p_component.Child(g));
				ErrorMethodCheck();
			}
			ErrorMethodCheck();
		}

		/// <summary>
		/// Assigne les modules de fusion et la base de registre du composant.
		/// </summary>
		private void Target_AssignComponentElements(PackageComponent component, CInstallerComponentDefinition p_component)
		{
			// Merge modules first, then registry, with the error state checked after each.
			HandleInformation(CCompilerMessageId.CProcess_AssignComponentProperties, langFmt(CCompilerMessageId.CProcess_AssignComponentProperties), component.ComponentGuid.ToString());
			ErrorMethodCheck();

			Target_AssignComponentMergeModules(component, p_component);
			ErrorMethodCheck();

			Target_AssignComponentRegistry(component, p_component);
			ErrorMethodCheck();
		}

		/// <summary>
		/// Validates the component's merge-module references and corrects their GUIDs from the
		/// module files. It writes the corrected references back to the project, then stores each
		/// module's database in the package component.
		/// </summary>
		private void Target_AssignComponentMergeModules(PackageComponent component, CInstallerComponentDefinition p_component)
		{
			component.LoadMergeModules();
			HandleInformation(CCompilerMessageId.PrintCheckingModuleGuids, langFmt(CCompilerMessageId.PrintCheckingModuleGuids), p_component.ComponentGuidString, p_component);

			// Copie des références, afin de pouvoir corriger les GUIDs
			List<CInstallerMergeModuleRef> moduleRefs = new List<CInstallerMergeModuleRef>();
			// Works on copies, so the project is changed only after every module has been
			// validated.
			foreach (CInstallerMergeModuleRef moduleRef in p_component.MergeModules.Childs)
			{
				CInstallerMergeModuleRef copy = new CInstallerMergeModuleRef(moduleRef.ModuleGuid);
				moduleRef.CopyTo(copy);
				moduleRefs.Add(copy);
			}

			bool guidsAreValid = true;
			Dictionary<CInstallerMergeModuleRef, ApplicationPackageInfo> modulePackages = new Dictionary<CInstallerMergeModuleRef, ApplicationPackageInfo>();
			try
			{
				// Vérification des modules
				List<Guid> moduleGuids = new List<Guid>();
				// Each module must exist, be a merge module and have a unique GUID; the first
				// failure stops the loop.
				foreach (CInstallerMergeModuleRef moduleRef in moduleRefs)
				{
					if (!File.Exists(moduleRef.ModuleFilePath))
					{
						HandleError(CCompilerMessageId.ErrorMergeModule_FileNotFound, langFmt(CCompilerMessageId.ErrorMergeModule_FileNotFound), moduleRef.ModuleGuid.ToString(), moduleRef.ModuleFilePath);
						break;
					}

					ApplicationPackageInfo packageInfo = new ApplicationPackageInfo(moduleRef.ModuleFilePath);
					if (!packageInfo.IsMergeModule)
					{
						HandleError(CCompilerMessageId.ErrorMergeModule_NotAMergeModule, langFmt(CCompilerMessageId.ErrorMergeModule_NotAMergeModule), moduleRef.ModuleGuid.ToString(), moduleRef.ModuleFilePath);
						break;
					}

					// A stored GUID that differs from the file's product GUID is replaced in the
					// copy and later saved to the project.
					if (moduleRef.ModuleGuid != packageInfo.ProductGuid)
					{
						guidsAreValid = false;
						moduleRef.ModuleGuid = packageInfo.ProductGuid;
					}

					if (moduleGuids.Contains(moduleRef.ModuleGuid))
					{
						HandleError(CCompilerMessageId.ErrorMergeModule_DuplicatedGuid, langFmt(CCompilerMessageId.ErrorMergeModule_DuplicatedGuid), moduleRef.ModuleGuid.ToString(), moduleRef.ModuleGuid);
						break;
					}

					moduleGuids.Add(moduleRef.ModuleGuid);
					modulePackages[moduleRef] = packageInfo;
				}
				ErrorMethodCheck();

				// Mise à jour des GUIDs dans le projet
				if (!guidsAreValid)
				{
					HandleInformation(CCompilerMessageId.PrintUpdatingModuleGuids, langFmt(CCompilerMessageId.PrintUpdatingModuleGuids), p_component.ComponentGuidString, p_component);
					// Rewrites the project's list from the validated modules only.
					p_component.MergeModules.Clear();
					foreach (CInstallerMergeModuleRef moduleRef in modulePackages.Keys)
					{
						moduleRef.CopyTo(p_component.MergeModules[moduleRef.ModuleGuid]);
					}
				}

				// Intégration des modules dans le composant
				foreach (CInstallerMergeModuleRef moduleRef in modulePackages.Keys)
				{
					// Ignored modules are validated but not embedded.
					if (moduleRef.EmbeddingMode == CMergeModuleEmbeddingMode.Ignored)
						continue;

					HandleInformation(CCompilerMessageId.PrintEmbeddingMergeModules, langFmt(CCompilerMessageId.PrintEmbeddingMergeModules),
						modulePackages[moduleRef].Package.ProductName + "@" + p_component.ComponentGuid.ToString(), moduleRef.ModuleGuid.ToString());
					ErrorMethodCheck();

					if (!File.Exists(moduleRef.ModuleFilePath))
					{
						HandleError(CCompilerMessageId.ErrorMergeModule_FileNotFound, langFmt(CCompilerMessageId.ErrorMergeModule_FileNotFound), moduleRef.ModuleGuid.ToString(), moduleRef.ModuleFilePath);
						break;
					}

					try
					{
						ApplicationPackageInfo packageInfo = modulePackages[moduleRef];
						try
						{
							if (!packageInfo.IsMergeModule)
							{
								HandleError(CCompilerMessageId.ErrorMergeModule_NotAMergeModule, langFmt(CCompilerMessageId.ErrorMergeModule_NotAMergeModule), moduleRef.ModuleGuid.ToString(), moduleRef.ModuleFilePath);
								break;
							}

							Guid packageGuid = packageInfo.ProductGuid;
							if (packageGuid == Guid.Empty || packageGuid != moduleRef.ModuleGuid)
							{
								HandleWarning(CCompilerMessageId.WarningMergeModule_InvalidPackageGuid, langFmt(CCompilerMessageId.WarningMergeModule_InvalidPackageGuid), moduleRef.ModuleGuid.ToString(), packageGuid.ToString());
							}

							if (component.MergeModulesKey.ChildExists(moduleRef.ModuleGuid.ToString()))
							{
								HandleError(CCompilerMessageId.ErrorMergeModule_DuplicatedGuid, langFmt(CCompilerMessageId.ErrorMergeModule_DuplicatedGuid), "", packageGuid);
								break;
							}

							// Each embedded module gets a new entry key, while ModuleGuid keeps
							// the module's own GUID.
							PackageMergeModule mergeModule = component.MergeModules[Guid.NewGuid()];
							mergeModule.ModuleGuid = moduleRef.ModuleGuid;
							switch (moduleRef.EmbeddingMode)
							{
								case CMergeModuleEmbeddingMode.External:
									mergeModule.EmbeddingMode = MergeModuleEmbeddingMode.External;
									break;
								case CMergeModuleEmbeddingMode.Ignored:
									mergeModule.EmbeddingMode = MergeModuleEmbeddingMode.Ignored;
									break;
								case CMergeModuleEmbeddingMode.Internal:
									mergeModule.EmbeddingMode = MergeModuleEmbeddingMode.Internal;
									break;
								case CMergeModuleEmbeddingMode.ExternalLinked:
									mergeModule.EmbeddingMode = MergeModuleEmbeddingMode.ExternalLinked;
									break;
								default:
									HandleError(CCompilerMessageId.ErrorMergeModule_EmbeddingModeNotSupported, langFmt(CCompilerMessageId.ErrorMergeModule_EmbeddingModeNotSupported), moduleRef.ModuleGuid.ToString(), moduleRef.EmbeddingMode);
									break;
							}

							// The raw data stream is emptied and rewound before the module
							// database is written into it.
							IStreamObject rawData = mergeModule.ModuleRawData;
							rawData.SetLength(0);
							rawData.Position = 0;
							packageInfo.Package.Database.Commit(rawData);
						}
						finally
						{
							packageInfo.Close();
						}
					}
					catch (Exception ex)
					{
						HandleError(CCompilerMessageId.ErrorMergeModule_Exception, ex.ToString(), moduleRef.ModuleGuid.ToString(), ex);
						break;
					}
				}
			}
			finally
			{
				// Closes every opened module, including those the embedding loop never reached.
				foreach (ApplicationPackageInfo packageInfo in modulePackages.Values)
				{
					packageInfo.Close();
				}
			}
		}

		/// <summary>
		/// Clears the component's Registry key and merges the project's embedded registry into it
		/// with overwrite, through a VFS image over that key.
		/// </summary>
		private void Target_AssignComponentRegistry(PackageComponent component, CInstallerComponentDefinition p_component)
		{
			IDataEntry registryKey = component.ElementsKey.Child("Registry");
			registryKey.ClearAll();

			IVFSIOImage registryImage = new StdVFSIOImage(registryKey);
			p_component.EmbeddedRegistryRoot.Merge(registryImage.RootDrive, OverwriteMode.Overwrite, null);
		}

		/// <summary>
		/// Each top-level embedded folder starts a recursive walk that assigns folders to
		/// components.
		/// </summary>
		private void Target_ParseFiles()
		{
			HandleInformation(CCompilerMessageId.CStage_TargetMainComponent_ParseFiles, langFmt(CCompilerMessageId.CStage_TargetMainComponent_ParseFiles));

			foreach (IVFSDirectory dir in currentProject.EmbeddedFilesRoot.Directories)
			{
				ParseDirectory(dir);
			}
		}

		/// <summary>
		/// Resolves the folder's component. Files of ignored components are skipped, but subfolders
		/// are still walked because they may belong to other components.
		/// </summary>
		private void ParseDirectory(IVFSDirectory dir)
		{
			Guid? componentGuid = currentProject.GetDefaultComponentForDir(dir);

			if (!componentGuid.HasValue)
				HandleError(CCompilerMessageId.ErrorUndefinedComponentForDirectory, langFmt(CCompilerMessageId.ErrorUndefinedComponentForDirectory), "", dir);

			if (!packageComponents.ContainsKey(componentGuid.Value))
				HandleError(CCompilerMessageId.ErrorComponentForDirectoryWasNotFound, langFmt(CCompilerMessageId.ErrorComponentForDirectoryWasNotFound), "", dir);

			PackageComponentContainer component = packageComponents[componentGuid.Value];


			// Passer outre les composants ignorés lors d'une mise à jour
			if (!IgnoredComponents.Contains(componentGuid.Value))
				ParseFiles(component, dir);

			foreach (IVFSDirectory subdir in dir.Directories)
			{
				ParseDirectory(subdir);
			}
		}

		/// <summary>
		/// Creates the target folder inside the component at the same relative path as in the
		/// project and picks the media folder. It sets attributes and target names, then adds each
		/// file.
		/// </summary>
		private void ParseFiles(PackageComponentContainer component, IVFSDirectory project_dir)
		{
			HandleInformation(CCompilerMessageId.PrintParsingDir, langFmt(CCompilerMessageId.PrintParsingDir), project_dir.FullName, project_dir);

			// The relative path is used both in the component tree and under the media's component
			// folder.
			string target_dir_name = DSPathParser.BuildRelativePath(currentProject.EmbeddedFilesRoot.FullName, project_dir.FullName, false, true);
			IVFSDirectory target_dir = component.component.InternalDirectory.GetDirectory(target_dir_name, true);

			DirectoryDefined(component, target_dir);

			InstallationMedia target_media;
			IVFSDirectory media_dir = FilesGetMedia(component, target_dir_name, out target_media);


			target_dir.Attributes = project_dir.Attributes;
			AssignTargetName(component, project_dir, target_dir);


			// Ajout des dossiers sur-jacents pour avoir les attributs souhaités
			if (project_dir != currentProject.EmbeddedFilesRoot)
			{
				IVFSDirectory p_project_dir = project_dir;
				IVFSDirectory p_target_dir = target_dir;
				do
				{
					p_project_dir = p_project_dir.ParentElement as IVFSDirectory;
					p_target_dir = p_target_dir.ParentElement as IVFSDirectory;
					if (p_project_dir != null && p_target_dir != null && p_project_dir != currentProject.EmbeddedFilesRoot)
					{
						AssignTargetName(component, p_project_dir, p_target_dir);
					}
					else
					{
						break;
					}
				}
				while (true);
			}

            ErrorMethodCheck();
			HandleInformation(CCompilerMessageId.PrintDirectoryCreation, langFmt(CCompilerMessageId.PrintDirectoryCreation), project_dir.FullName, new IVFSDirectory[] { project_dir, target_dir });
            ErrorMethodCheck();
			foreach (IVFSFile src_file in project_dir.Files)
			{
				ParseFiles_Item(component, project_dir, target_dir_name, target_dir, target_media, media_dir, src_file);
			}
		}

		/// <summary>
		/// Handles one project file. Extended entries become shortcuts; others are resolved from
		/// $src and may expand to several files.
		/// </summary>
		private void ParseFiles_Item(PackageComponentContainer component, IVFSDirectory project_dir, string target_dir_name, IVFSDirectory target_dir, InstallationMedia media, IVFSDirectory media_dir, IVFSFile src_file)
		{
			ErrorMethodCheck();

			if (IsExtendedAttributeFile(src_file))
			{
				IVFSFile target_file = target_dir.GetFile(src_file.Name, FileOpenMode.OpenOrCreate);
				IVFSFile target_file_media = media_dir.GetFile(src_file.Name, FileOpenMode.Open);

				AssignTargetName(component, src_file, target_file);
				target_file.Attributes = src_file.Attributes;

				HandleExtendedKey(src_file, target_file, target_dir, target_file_media, media_dir, target_dir_name
				, component, project_dir);
			}
			else
			{
				// A file whose $dynamic flag is true is not supported.
				if (src_file.Meta.FieldExists("$dynamic") && !src_file.Meta["$dynamic"].IsNullValue)
				{
					if (src_file.Meta["$dynamic"].getValue<bool>())
						throw new NotSupportedException();
				}

				// $src is required. It is split into folder and mask, so a plain path with no
				// wildcard matches just that file.
				string src_raw = src_file.Meta["$src"].Value;
				if (src_raw == null || src_raw == "")
				{
					HandleError(CCompilerMessageId.ErrorDynamic_InvalidTargetFileName, langFmt(CCompilerMessageId.ErrorDynamic_InvalidTargetFileName),
						src_file.FullName, src_raw);
					Stop();
				}

				string src_dir_;
				string src_fmt_;
				ExtractDynamicFileFmt(src_raw, out src_dir_, out src_fmt_);
				if (src_dir_ == null || src_fmt_ == null || src_dir_ == "" || src_fmt_ == "")
				{
					HandleError(CCompilerMessageId.ErrorDynamic_InvalidTargetFileName, langFmt(CCompilerMessageId.ErrorDynamic_InvalidTargetFileName),
						src_file.FullName, src_raw);
					Stop();
				}

				// Directory.GetFiles throws for a missing folder, and a pattern with no match is
				// an error.
				string[] src_files = Directory.GetFiles(src_dir_, src_fmt_);

				if (src_files.Length < 1)
				{
					HandleError(CCompilerMessageId.ErrorFileNotFound, langFmt(CCompilerMessageId.ErrorFileNotFound), src_file.FullName, src_raw);
					Stop();
				}

				string name = null;
				foreach (string src_file_path in src_files)
				{
					// One match takes the project item's name, while several matches keep their
					// own names. e.g. *.dll matching a.dll and b.dll adds a.dll and b.dll, but a
					// single match is added under the item's name.
					name = (src_files.Length > 1) ? Path.GetFileName(src_file_path) : src_file.Name;
					// A name already present in the target folder is an error.
					if (target_dir.FileOrDirectoryExists(name))
					{
						HandleError(CCompilerMessageId.ErrorDynamic_TargetFileAlreadyExists, langFmt(CCompilerMessageId.ErrorDynamic_TargetFileAlreadyExists),
							src_file.FullName, src_file_path);
						Stop();
					}

					ParseFiles_AddFile(component, target_dir, media, media_dir, src_file, name, src_file_path);
				}
			}
			ErrorMethodCheck();
		}


        #endregion

        #endregion

        #region Impémentations ICompiler
        /// <summary>
        /// Joins the caller's cancel flag with the compiler's error and cancel states. Progress is
        /// raised only while not cancelled, and any cancel, including one set by a handler, enters
        /// the cancel state.
        /// </summary>
        private void CopyStreamsProgress(long total, long done, ref bool cancel)
        {
            cancel = cancel || IsInErrorState || IsInCancelState;
            if (!cancel)
            {
                OnCompilerAddingFileProgress(total, done, ref cancel);
            }
            if (cancel)
            {
                EnterCancelState();
            }
        }
        #endregion

        /// <summary>
		/// Construit une nouvelle instance de compilateur.
		/// </summary>
		public CDeployCompiler()
		{
			// InfoGenerator must exist before any stage, since CompilerStage_CreateTargetComponent
			// clears it.
			InfoGenerator = new PackageInfoGenerator();
		}

		~CDeployCompiler()
		{
		}

		#region Propriétés

		/// <summary>
		/// Dictionnaire des Médias. Associe un identificateur d'objet à un objet - Media.
		/// </summary>
		public virtual Dictionary<Guid, InstallationMedia> PackageMediasDic
		{
			get { return packageMediasDic; }
		}

		/// <summary>
		/// Dictionnaire des médias. Associe un nom NotCaseSensitive à un identificateur d'objet - Media.
		/// </summary>
		public virtual Dictionary<NotCaseSensitiveString, Guid> PackageMediasIdx
		{
			get { return packageMediasIdx; }
		}

		/// <summary>
		/// Gestionnaire de médias.
		/// </summary>
		public virtual InstallationMediasManager PackageMedias
		{
			get { return packageMedias; }
		}

		/// <summary>
		/// Média principal.
		/// </summary>
		public virtual InstallationMedia MainMedia
		{
			get { return mainMedia; }
		}

		/// <summary>
		/// Composant Racine.
		/// </summary>
		/// <remarks>
		/// Composant à partir duquel partent les autres composants.<br/>
		/// Racine.
		/// </remarks>
		public virtual PackageComponent MainComponent
		{
			get { return mainComponent; }
		}

		/// <summary>
		/// Runtime du package de sortie.
		/// </summary>
		public virtual AssembliesRuntimePackage KernelRuntime
		{
			get { return kernelRuntime; }
		}

		#endregion

		/// <summary>
		/// Enregistre un fichier plugin à partir d'un fichier <see cref="IVFSFile"/>.
		/// </summary>
		public virtual void RegisterInstallerPlugin(IVFSFile KernelDllFile)
		{
			// Stores a runtime file as a plugin under a new GUID key in the package's plugin list,
			// as its path relative to the runtime archive root. It needs the package and
			// KernelRuntime of a build in progress.
			ArgumentsHelper.CheckNullArg(KernelDllFile, "KernelDllFile");

			string relative_name = KernelDllFile.FullNameFrom(KernelRuntime.Archive.RootDrive, false);
			if (relative_name == null || relative_name == "") throw new ArgumentException("L'appel à RegisterInstallerPlugin a conduit à un relative_name nul");

			string pluginKey = null;
			// Draws GUIDs until one is not yet used as a key.
			do
			{
				pluginKey = Guid.NewGuid().ToString();
			}
			while (output_mainPackage.PluginsKey.ChildExists(pluginKey));

			output_mainPackage.PluginsKey.Child(pluginKey).ValueField.Value = relative_name;
		}

        #region Custom Services

		/// <summary>
		/// Compiles a web variant and a static variant of the project, each as an SFX exe. It
		/// assembles them under &lt;output&gt;\Deploy in web, static and static-with-dotnet
		/// folders, with .url pointers and all.version. The project settings changed along the way
		/// are restored in finally.
		/// </summary>
		public virtual bool CompileForTheWeb(CInstallerProject project)
		{
			ResetLog();
			// Blocks ResetLog so that messages from both nested Compile calls stay in one log,
			// which is saved once at the end.
			disableReset = true;
			try
			{
				string outputdir0 = project.CompilerOutputDir;
				bool c_sfx = project.CreateSFXArchive;
				bool c_rt0 = project.IncludeNativeLauncherRuntimes;
				// Set to true, so the static-with-dotnet step below runs on every run that gets
				// that far.
				bool c_rt = true;
				bool c_l = project.IncludeNativeLauncher;

				string sfx_exe_web = "";
				string sfx_exe_s = "";

				try
				{
					// Outputs go to TemporaryCompile\Web and TemporaryCompile\Static under the
					// original folder. Both builds include the launcher and an SFX, without
					// runtimes.
					project.CompilerOutputDir = project.CompilerOutputDir + Path.DirectorySeparatorChar + "TemporaryCompile";
					string outputdir1 = ParsePath(project.CompilerOutputDir);
					project.IncludeNativeLauncherRuntimes = false;
					project.IncludeNativeLauncher = true;
					project.CreateSFXArchive = true;
					project.CompilerOutputDir = outputdir1 + Path.DirectorySeparatorChar + "Web";

					//web exe
					HandleInformation(CCompilerMessageId.Custom, DreamShield.IDE.Globalization.GlobalizationEngine.LocalGlobalizationEngine.LoadString("DreamShield.Installer.Compiler", "StageCompilationPourLeWEB"), "DeployCompiler");
					if (!Compile(project))
						return false;

					// Web-media archives were written to DEFAULT_CD_web by Target_ParseMedias; the
					// folder is created in case no media used it.
					string temp_dir = OutputDirs[CurrentProject.CDsContainer.DefaultCD] + DFTW_SUFFIX;
					Directory.CreateDirectory(temp_dir);
					sfx_exe_web = GetSFXExePath(GetSFXOutputDir());

					//informations des archives détachées
					List<CInstallerMedia> lmedia_dftw = new List<CInstallerMedia>();
					// Url_Infos.txt lists the name, description and URL of every web media, and
					// those media are collected so they can be switched off for the static build.
					using (FileStream fs = new FileStream(Path.Combine(temp_dir, "Url_Infos.txt"), FileMode.Create))
					{
						using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
						{
							sw.WriteLine(DreamShield.IDE.Globalization.GlobalizationEngine.LocalGlobalizationEngine.LoadString("DreamShield.Installer.Compiler", "InformationsSurLesArchives"));
							sw.WriteLine();

							foreach (CInstallerMedia media in project.MediasContainer.Childs)
							{
								if (media.EnableDreamFromTheWeb && !String.IsNullOrEmpty(media.WebUrl))
								{
									lmedia_dftw.Add(media);
									sw.WriteLine(String.Format("Archive : {0}", media.MediaName));
									sw.WriteLine("----");
									sw.WriteLine(media.MediaDescription);
									sw.WriteLine("----");
									sw.WriteLine(String.Format("Url : {0}", media.WebUrl));
									sw.WriteLine();
								}
							}

							sw.Flush();
						}
					}
					try
					{
						project.CompilerOutputDir = outputdir1 + Path.DirectorySeparatorChar + "Static";
						HandleInformation(CCompilerMessageId.Custom, DreamShield.IDE.Globalization.GlobalizationEngine.LocalGlobalizationEngine.LoadString("DreamShield.Installer.Compiler", "StageCompilationStatique"), "DeployCompiler");
						// Static build: web media are switched off so their archives are built
						// like the others; they are switched back on in finally.
						foreach (CInstallerMedia media in lmedia_dftw)
						{
							media.EnableDreamFromTheWeb = false;
						}
						if (!Compile(project))
							return false;

						sfx_exe_s = GetSFXExePath(GetSFXOutputDir());
						HandleInformation(CCompilerMessageId.Custom, DreamShield.IDE.Globalization.GlobalizationEngine.LocalGlobalizationEngine.LoadString("DreamShield.Installer.Compiler", "StageCopieDesFichiersDInstallation"), "DeployCompiler");

						//copie des fichiers
						string deploy_root = ParsePath(outputdir0 + System.IO.Path.DirectorySeparatorChar.ToString() + "Deploy");
						CompilerCreateDirectory(deploy_root);
						ErrorMethodCheck();
						string web_output_dir = deploy_root + Path.DirectorySeparatorChar + "web";
						string static_output_dir = deploy_root + Path.DirectorySeparatorChar + "static";
						string static_dotnet_output_dir = deploy_root + Path.DirectorySeparatorChar + "static-with-dotnet";
						Directory.CreateDirectory(web_output_dir);
						Directory.CreateDirectory(static_output_dir);
						string web_out_file = web_output_dir + Path.DirectorySeparatorChar + Path.GetFileName(sfx_exe_web);
						string static_out_file = static_output_dir + Path.DirectorySeparatorChar + Path.GetFileName(sfx_exe_s);
						string static_dotnet_out = static_dotnet_output_dir + Path.DirectorySeparatorChar + Path.GetFileName(sfx_exe_s);
						
						// Each .url file holds the exe path relative to Deploy, with separators
						// turned into forward slashes.
						File.WriteAllText(Path.Combine(deploy_root, "static.url"), DSPathParser.BuildRelativePath(deploy_root, static_out_file, true, true).Replace(System.IO.Path.DirectorySeparatorChar.ToString(), "/"), Encoding.Default);
						File.WriteAllText(Path.Combine(deploy_root, "web.url"), DSPathParser.BuildRelativePath(deploy_root, web_out_file, true, true).Replace(System.IO.Path.DirectorySeparatorChar.ToString(), "/"), Encoding.Default);

						// File.Copy without the overwrite flag throws if Deploy already holds
						// these files.
						File.Copy(sfx_exe_s, static_out_file);
						File.Copy(sfx_exe_web, web_out_file);

						if (c_rt)
						{
							Directory.CreateDirectory(static_dotnet_output_dir);
							
							project.IncludeNativeLauncherRuntimes = true;
							// Reruns native binding with runtimes included, using the OutputDirs
							// entries now in place, then copies the static SFX exe into
							// static-with-dotnet.
							BindNativeRuntimes();

							File.WriteAllText(Path.Combine(deploy_root, "static-dotnet.url"), DSPathParser.BuildRelativePath(deploy_root, static_dotnet_out, true, true).Replace(System.IO.Path.DirectorySeparatorChar.ToString(), "/"), Encoding.Default);
							File.Copy(sfx_exe_s, static_dotnet_out);
						}

						File.WriteAllText(Path.Combine(deploy_root, "all.version"), CurrentProject.ProductFullVersion.ToString(), Encoding.Default);

						if (Directory.Exists(temp_dir))
						{
							// The web archives end up in Deploy\web\web-packages; Directory.Move
							// throws if that folder already exists.
							Directory.Move(temp_dir, Path.Combine(web_output_dir, "web-packages"));
						}
					}
					finally
					{
						foreach (CInstallerMedia media in lmedia_dftw)
						{
							media.EnableDreamFromTheWeb = true;
						}
					}
					return true;
				}
				finally
				{
					// Restores the output folder and the launcher and SFX flags even on failure or
					// early return.
					project.CompilerOutputDir = outputdir0;
					project.CreateSFXArchive = c_sfx;
					project.IncludeNativeLauncherRuntimes = c_rt0;
					project.IncludeNativeLauncher = c_l;
				}
			}
			catch (CompilerStopException)
			{
				// Stop and abort give false with their own message, and any other exception is
				// reported as an internal error.
				HandleError(CCompilerMessageId.ErrorStop, langFmt(CCompilerMessageId.ErrorStop));
				return false;
			}
			catch (CompilationAbortedException)
			{
				HandleError(CCompilerMessageId.ErrorAborted, langFmt(CCompilerMessageId.ErrorAborted));
				return false;
			}
			catch (Exception ex)
			{
				HandleInternalError(CCompilerMessageId.Custom, ex);
				return false;
			}
			finally
			{
				// ResetLog works again from here, and the combined log is saved.
				disableReset = false;
				SaveLog();
			}
		}

		private bool disableReset = false;
		/// <summary>
		/// Ignored while disableReset is set by CompileForTheWeb.
		/// </summary>
		public override void ResetLog()
		{
			if (disableReset == false)
				base.ResetLog();
		}

		/// <summary>
		/// Clears the Last* results first, so a caller never sees values left over from an earlier
		/// build.
		/// </summary>
		public override bool Compile(CInstallerProject project)
		{
			LastUsed_UpdateDescriptorProductVersion = null;
			LastSFXExePath = null;
			LastDreamShieldApplicationFile = null;
			return base.Compile(project);
		}

        /// <summary>
        /// Plugin list shared by all compiler instances, filled once by LoadPlugins.
        /// </summary>
        private static List<ICompilerPlugin> compilerPluginObjects = new List<ICompilerPlugin>();
        private static bool compilerPluginsLoaded = false;
        public static CompilerPluginsManager CompilerPlugins { get; private set; }
        public static List<ICompilerPlugin> CompilerPluginObjects
        {
            get { return compilerPluginObjects; }
        }

        public static bool CompilerPluginsLoaded
        {
            get { return compilerPluginsLoaded; }
        }

        /// <summary>
        /// Runs once, before the type is first used: it creates RuntimesManager and loads the
        /// compiler plugins.
        /// </summary>
        static CDeployCompiler()
        {
			RuntimesManager = new DorreTix.SetupRuntimesManagement.SetupRuntimesManager();
			BeginRequiestCompilerPlugins();
        }

        public static void BeginRequiestCompilerPlugins()
        {
            // The flag is set before loading, so a nested or later call does not load the plugins
            // twice.
            if (!CompilerPluginsLoaded)
            {
                compilerPluginsLoaded = true;
                CompilerPlugins = new CompilerPluginsManager();
                // Plugin files are looked for in a CompilerPlugins folder next to the executing
                // assembly.
                CompilerPlugins.Collection.AddDynamicPluginDir(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "CompilerPlugins");
                CompilerPlugins.LoadCollectionPlugins();
                LoadPlugins();
            }
        }

        private static void LoadPlugins()
        {
            // Only registered extensions of the compiler plugin type that implement
            // ICompilerPlugin are kept.
            foreach (ExtentionModel extention in ExtentionsMem.DefaultExtentionsMem.getExtentions(BaseCompilerPlugin.CompilerPluginType).Values)
            {
                ICompilerPlugin plugin = extention as ICompilerPlugin;
                if (plugin != null)
                    CompilerPluginObjects.Add(plugin);
            }
        }

		/// <summary>
		/// Every plugin sees each error and none can veto it; the base handler runs afterwards.
		/// </summary>
		public override void HandleError(CCompilerMessageId id, string Message, string Source, object data)
		{
			for (int i = 0; i < CompilerPluginObjects.Count; i++)
			{
				CompilerPluginObjects[i].HandleError(this, id, Message, Source, data);
			}

			base.HandleError(id, Message, Source, data);
		}

		/// <summary>
		/// A plugin returning false aborts the compilation with CompilationAbortedException, before
		/// later plugins and the base handler run.
		/// </summary>
		public override void HandleHint(CCompilerMessageId id, string Message, string Source, object data)
		{
			for (int i = 0; i < CompilerPluginObjects.Count; i++)
			{
				if (!CompilerPluginObjects[i].HandleHint(this, id, Message, Source, data))
					throw new CompilationAbortedException();
			}

			base.HandleHint(id, Message, Source, data);
		}

		/// <summary>
		/// Same veto rule as HandleHint, so a plugin can stop a build at any point where
		/// information is reported.
		/// </summary>
		public override void HandleInformation(CCompilerMessageId id, string Message, string Source, object data)
		{
			for (int i = 0; i < CompilerPluginObjects.Count; i++)
			{
				if (!CompilerPluginObjects[i].HandleInformation(this, id, Message, Source, data))
					throw new CompilationAbortedException();
			}

			base.HandleInformation(id, Message, Source, data);
		}

		/// <summary>
		/// As with HandleError, all plugins are told and none can veto.
		/// </summary>
		public override void HandleInternalError(CCompilerMessageId id, Exception ex, object data)
		{
			for (int i = 0; i < CompilerPluginObjects.Count; i++)
			{
				CompilerPluginObjects[i].HandleInternalError(this, id, ex, data);
			}

			base.HandleInternalError(id, ex, data);
		}

		/// <summary>
		/// Same veto rule as HandleHint.
		/// </summary>
		public override void HandleWarning(CCompilerMessageId id, string Message, string Source, object data)
		{
			for (int i = 0; i < CompilerPluginObjects.Count; i++)
			{
				if (!CompilerPluginObjects[i].HandleWarning(this, id, Message, Source, data))
					throw new CompilationAbortedException();
			}

			base.HandleWarning(id, Message, Source, data);
		}
        #endregion
    }
}
