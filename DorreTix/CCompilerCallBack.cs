using System;

namespace DorreTix
{
    /// <summary>
    /// CCompilerCallBack interface: allow us connect the CompilerProgress object with the Compiler|InstallerCompiler;
    /// </summary>
    public interface CCompilerCallBack
    {
        /// <summary>
        /// Handle the message text.
        /// </summary>
        /// <param name="id">The message id.</param>
        /// <param name="Message">The message.</param>
        /// <param name="Source">The source.</param>
        /// <param name="data">The data.</param>
        bool HandleInformation(CCompilerMessageId id, String Message, String Source, Object data);

        /// <summary>
        /// Handles the text of the hint message.
        /// </summary>
        /// <param name="id">The message id.</param>
        /// <param name="Message">The message.</param>
        /// <param name="Source">The source.</param>
        /// <param name="data">The data.</param>
        bool HandleHint(CCompilerMessageId id, String Message, String Source, Object data);

        /// <summary>
        /// Handles the text of the warning message.
        /// </summary>
        /// <param name="id">The message id.</param>
        /// <param name="Message">The message.</param>
        /// <param name="Source">The source.</param>
        /// <param name="data">The data.</param>
        bool HandleWarning(CCompilerMessageId id, String Message, String Source, Object data);

        /// <summary>
        /// Handles the text of the error message.
        /// </summary>
        /// <param name="id">The message id.</param>
        /// <param name="Message">The message.</param>
        /// <param name="Source">The source.</param>
        /// <param name="data">The data.</param>
        void HandleError(CCompilerMessageId id, String Message, String Source, Object data);

        /// <summary>
        /// Handle the internal error of the compilation.
        /// </summary>
        /// <param name="id">The message id.</param>
        /// <param name="ex">The exception.</param>
        /// <param name="data">The data.</param>
        void HandleInternalError(CCompilerMessageId id, Exception ex, Object data);
    }
}
