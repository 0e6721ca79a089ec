using System;
using System.Linq;

namespace DorreTix
{
    /// <summary>
    /// Enum CCompilerMessageId : Allow us define all CompilerMessageId
    /// </summary>
    public enum CCompilerMessageId
    {
        /// <summary>
        /// Values are implicit and ordered, so inserting a member shifts every later number; append
        /// new ids at the end.
        /// </summary>
        Undefined = 0,
        Custom,
        Success,
        Fail,
        PrintVersion,
        PrintAuthor,
        PrintDescription,
        PrintCreatingCDS,
        PrintEmbeddingMergeModules,
        PrintFullyFormattedMessage,
        PrintFlushingInstallerPackage,
        PrintFlushingInstallerMedia,
        PrintBindingRuntime,
        PrintParsingDir,
        PrintCreatingSFX,
        CStage_OutputDirectory,
        CStage_TargetMainComponent,
        CStage_TargetMainComponent_AssignProperties,
        CStage_TargetMainComponent_CreateComponents,
        CStage_TargetMainComponent_ParseFiles,
        CProcess_CreateComponent,
        CProcess_AssignComponentProperties,
        ErrorStop,
        ErrorAborted,
        ErrorEmptyOutputDir,
        ErrorNoDefaultMedia,
        ErrorNoCD,
        ErrorNoDefaultCD,
        ErrorInvalidDirectory,
        ErrorFileNotFound,
        ErrorShellLinkCreate,
        ErrorInternalFileNotFound,
        ErrorEmptyProjectGuid,
        ErrorEmptyComponentList,
        ErrorDuplicatedComponentGuid,
        ErrorEmptyComponentGuid,
        ErrorUndefinedComponentForDirectory,
        ErrorComponentForDirectoryWasNotFound,
        ErrorCannotSaveComponentException,
        ErrorCannotSaveComponent,
        ErrorComponentMediaNotFound,
        ErrorMediaCDNotFound,
        ErrorCannotCreateMergeModule_MultipleCD,
        ErrorCannotCreateSFX_MultipleCD,
        ErrorMergeModule_FileNotFound,
        ErrorMergeModule_InvalidPackage,
        ErrorMergeModule_Exception,
        ErrorMergeModule_DuplicatedGuid,
        ErrorMergeModule_NotAMergeModule,
        WarningShellLinkEmptyTarget,
        WarningMediaNoCDAssigned,
        WarningMergeModule_InvalidPackageGuid,
        PrintAddingFile,
        ErrorDynamic_InvalidTargetFileName,
        ErrorDynamic_TargetFileAlreadyExists,
        CStage_TargetCDS_AssignProperties,
        ErrorDreamFromTheWeb_InvalidMediaEmbedding,
        ErrorDreamFromTheWeb_InvalidMediaCD_MustBeDefaultCD,
        PrintAddedFile,
        CStage_UpdateBuilder,
        UpdateBuilder_InvalidDescriptorsFile,
        UpdateBuilder_InvalidDescriptorsFile_NotSameProductGuid,
        UpdateBuilder_InvalidDescriptorsFile_SuperiorVersionFound,
        UpdateBuilder_EmptyDescriptorsFile,
        UpdateBuilder_NoComponentToUpdate,
        PrintDirectoryCreation,
        EmptyUpdateGuid,
        PrintCreatingDreamShieldApplication,
        //use DSInstaller and deploy dependencies
        CannotLoadDotNetDependenciesXml,
        UnknownDotNotFxVersion,
        DotNetFxIgnoredAsWasNotFound,
        CStage_SavingLog,
        ErrorCreatingSFX,
        WarningMediaLZMAUse,
        CannotCreateTargetDirectory,
        ErrorMergeModule_EmbeddingModeNotSupported,
        PrintCheckingModuleGuids,
        PrintUpdatingModuleGuids,
        ErrorDreamShieldRuntimeIdInvalid,
        ErrorDreamShieldRuntimeFileNotFound,
        ErrorDreamShieldRuntimeSetupApplicationAlreadyDefined,
        MessageFormatSource,
    }

    /// <summary>
    /// Message level Enumeration
    /// </summary>
    public enum MessageLevel
    {
        /// <summary>
        /// Ordered by severity, from Information up to InternalError.
        /// </summary>
        Information = 0,
        Hint,
        Warning,
        Error,
        InternalError
    }

    /// <summary>
    /// Defines options for the CD embedding process of a Merge Module
    /// Ignored = the CD embedding process will be ignored on embedding process.
    ///           If the MergeModule has a embebbed CD, the embedding process will continue
    /// External = The CD will be compiled as an external file and embedded as another merge module
    /// Internal = The CD will be embebbed as an internal resource.
    /// ExternalLinked = the CD will be generated as an external file but linked within the install-module package,
    /// allowing the installer to get the CD files from disk instead of internal resource
    /// </summary>
    public enum CMergeModuleEmbeddingMode : byte
    {
        /// <summary>
        /// Underlying type is byte, so the mode stores in one byte.
        /// </summary>
        Ignored,
        External,
        Internal,
        ExternalLinked
    }

    /// <summary>
    /// Defines how a component is handled when building an update.
    /// </summary>
    public enum CompilerComponentUpdateMode
    {
        /// <summary>
        /// NormalComponent is zero, so a default value means the component is built as usual.
        /// </summary>
        NormalComponent = 0,
        ExcludeComponent,
        UpdateComponent,
        DeleteComponent
    }
}
