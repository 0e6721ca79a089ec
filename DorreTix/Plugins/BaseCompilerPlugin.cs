using System;

namespace DorreTix.Plugins
{
    /// <summary>
    /// Basic implementation of ICompilerPlugin, provide basic support/implementation for the specification
    /// </summary>
    public abstract class BaseCompilerPlugin :

        DreamShield.Extentions.DefaultExtention,
        ICompilerPlugin
    {
        /// <summary>
        /// Const indicating the Compiler Plugin Type * used for IFileVersionInfo.PlugInType
        /// </summary>
        public const string CompilerPluginType = "{4A91E378-3BAB-4084-8F19-A3C797A8FA4B}";

        #region ICompilerPlugin Members

        /// <summary>
        /// Handle Information message
        /// </summary>
        /// <param name="compiler"></param>
        /// <param name="id"></param>
        /// <param name="Message"></param>
        /// <param name="Source"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual bool HandleInformation(CDeployCompiler compiler, CCompilerMessageId id, string Message, string Source, object data)
        {
            // Returning true lets compilation continue; a false return from a plug-in handler is
            // the signal to abort the run.
            return true; /// Don't abort
        }

        /// <summary>
        /// Handle Hints message
        /// </summary>
        /// <param name="compiler"></param>
        /// <param name="id"></param>
        /// <param name="Message"></param>
        /// <param name="Source"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual bool HandleHint(CDeployCompiler compiler, CCompilerMessageId id, string Message, string Source, object data)
        {
            // The base hint handler never aborts, so an override has to return false on purpose to
            // stop the compile.
            return true; /// Don't abort
        }

        /// <summary>
        /// Handle warning message
        /// </summary>
        /// <param name="compiler"></param>
        /// <param name="id"></param>
        /// <param name="Message"></param>
        /// <param name="Source"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual bool HandleWarning(CDeployCompiler compiler, CCompilerMessageId id, string Message, string Source, object data)
        {
            // The base warning handler never aborts. Whether a warning counts as an error is
            // decided by the compiler's ThreatWarningAsError flag, not here.
            return true; /// Don't abort
        }

        /// <summary>
        /// Handle Error message
        /// </summary>
        /// <param name="compiler"></param>
        /// <param name="id"></param>
        /// <param name="Message"></param>
        /// <param name="Source"></param>
        /// <param name="data"></param>
        public virtual void HandleError(CDeployCompiler compiler, CCompilerMessageId id, string Message, string Source, object data)
        {
        }

        /// <summary>
        /// Handle internal error
        /// </summary>
        /// <param name="compiler"></param>
        /// <param name="id"></param>
        /// <param name="ex"></param>
        /// <param name="data"></param>
        public virtual void HandleInternalError(CDeployCompiler compiler, CCompilerMessageId id, Exception ex, object data)
        {
        }

        #endregion
    }
}
