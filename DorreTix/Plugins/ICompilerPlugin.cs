/*
 * Plugin counterpart of CCompilerCallBack: it has the same five handlers, each also given the
 * CDeployCompiler raising the message, on a type that also satisfies ExtentionModel. The
 * information, hint and warning handlers return a bool, while the error handlers return nothing.
 */
using System;
using DreamShield.Extentions;

namespace DorreTix.Plugins
{
    /// <summary>
    /// Every CompilerPlugin should implement the ICompilerPlugin
    /// </summary>
    public interface ICompilerPlugin : ExtentionModel
    {
        bool HandleInformation(CDeployCompiler compiler, CCompilerMessageId id, String Message, String Source, Object data);

        bool HandleHint(CDeployCompiler compiler, CCompilerMessageId id, String Message, String Source, Object data);

        bool HandleWarning(CDeployCompiler compiler, CCompilerMessageId id, String Message, String Source, Object data);

        void HandleError(CDeployCompiler compiler, CCompilerMessageId id, String Message, String Source, Object data);

        void HandleInternalError(CDeployCompiler compiler, CCompilerMessageId id, Exception ex, Object data);
    }
}
