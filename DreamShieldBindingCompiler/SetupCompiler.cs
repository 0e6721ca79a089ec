using System;
using System.IO;

namespace DreamShieldBindingCompiler
{
    /// <summary>
    /// Represent the main class of the setup compiler
    /// </summary>
    public class SetupCompiler
    {
        /// <summary>
        /// Represents a method to handle compiler messages
        /// </summary>
        /// <param name="MessageId">Message Id</param>
        /// <param name="MessageIdString">String representation of Message Id</param>
        /// <param name="Message">The message</param>
        /// <param name="Source">The compilation source</param>
        /// <param name="data">Additionnal data of the event</param>
        public delegate void CompilerMessageHandler(int MessageId, string MessageIdString, string Message, string Source, object data);

        /// <summary>
        /// Represents a compilation event
        /// </summary>
        protected class SetupCompiler_MessageHanler : DorreTix.CCompilerCallBack
        {
            /// <summary>
            /// The owner 
            /// </summary>
            public virtual SetupCompiler Owner
            {
                get;
                protected set;
            } // prop: Owner

            /// <summary>
            /// Creates a new instance of the class SetupCompiler_MessageHanler
            /// </summary>
            /// <param name="owner"></param>
            public SetupCompiler_MessageHanler(SetupCompiler owner)
            {
                // The callback holds no state of its own; every message goes to this owner, so a
                // null owner makes the first message throw NullReferenceException.
                Owner = owner;
            } // constructor:  SetupCompiler_MessageHanler

            #region DorreTix.CCompilerCallBack Members

            /// <summary>
            /// Handle compiler error
            /// </summary>
            /// <param name="id">Message Id</param>
            /// <param name="Message">The message</param>
            /// <param name="Source">The compilation source</param>
            /// <param name="data">Additionnal data of the event</param>
            public virtual void HandleError(DorreTix.CCompilerMessageId id, string Message, string Source, object data)
            {
                // Errors are forwarded with no result; the compiler interface gives HandleError no
                // return value, unlike hints, information and warnings.
                Owner.HandleError(id, Message, Source, data);
            } // method: HandleError

            /// <summary>
            /// Handle compiler hint
            /// </summary>
            /// <param name="id">Message Id</param>
            /// <param name="Message">The message</param>
            /// <param name="Source">The compilation source</param>
            /// <param name="data">Additionnal data of the event</param>
            public virtual bool HandleHint(DorreTix.CCompilerMessageId id, string Message, string Source, object data)
            {
                // Whatever the owner returns goes back to the compiler unchanged, so an override
                // of the owner's HandleHint decides what the compiler receives.
                return Owner.HandleHint(id, Message, Source, data);
            } // method: HandleHint

            /// <summary>
            /// Handle compiler information
            /// </summary>
            /// <param name="id">Message Id</param>
            /// <param name="Message">The message</param>
            /// <param name="Source">The compilation source</param>
            /// <param name="data">Additionnal data of the event</param>
            public virtual bool HandleInformation(DorreTix.CCompilerMessageId id, string Message, string Source, object data)
            {
                return Owner.HandleInformation(id, Message, Source, data);
            } // method: HandleInformation

            /// <summary>
            /// Handle internal error
            /// </summary>
            /// <param name="id">Message Id</param>
            /// <param name="ex">Exception</param>
            /// <param name="data">Additionnal data of the event</param>
            public virtual void HandleInternalError(DorreTix.CCompilerMessageId id, Exception ex, object data)
            {
                // The owner's default rethrows, so an internal error ends the compilation call
                // unless a subclass overrides HandleInternalError.
                Owner.HandleInternalError(id, ex, data);
            } // method : HandleInternalError

            /// <summary>
            /// Handle compiler warning
            /// </summary>
            /// <param name="id">Message Id</param>
            /// <param name="Message">The message</param>
            /// <param name="Source">The compilation source</param>
            /// <param name="data">Additionnal data of the event</param>
            public virtual bool HandleWarning(DorreTix.CCompilerMessageId id, string Message, string Source, object data)
            {
                return Owner.HandleWarning(id, Message, Source, data);
            } // method: HandleWarning

            #endregion
        } // class: SetupCompiler_MessageHanler

        /// <summary>
        /// Gets the standard setup compiler
        /// </summary>
        protected virtual DorreTix.CDeployCompiler StandardCompiler
        {
            get;
            private set;
        } // prop: StandardCompiler

        /// <summary>
        /// Gets the Xml project formatter
        /// </summary>
        protected virtual DreamShield.Deployment.ProjectFormatter.Xml.DSXmlFormatter XmlCompiler
        {
            get;
            private set;
        } // prop: XmlCompiler

        /// <summary>
        /// Creates a new instance of the class SetupCompiler
        /// </summary>
        public SetupCompiler()
        {
            #region Create compilers objects

            // Both compilers are created per instance, so DSIntegration.Initialize must already
            // have run for their types to resolve from the suite's folder.
            StandardCompiler = new DorreTix.CDeployCompiler();
            XmlCompiler = new DreamShield.Deployment.ProjectFormatter.Xml.DSXmlFormatter();
            StandardCompiler.CompilerCallBack = new SetupCompiler_MessageHanler(this);

            #endregion

            // The handler is attached once for the instance's lifetime and never detached; the
            // default body is empty and never sets cancel, so adding files is only cancelled by an
            // override.
            StandardCompiler.CompilerAddingFileProgress += new DreamShield.Luna.BaseTypes.MTBufferUtils.CopyStreamsCallBackFunction(StandardCompiler_CompilerAddingFileProgress);
        } // constructor: SetupCompiler

        /// <summary>
        /// Handle Compiler addition of file
        /// </summary>
        /// <param name="totalSize"></param>
        /// <param name="copiedSize"></param>
        /// <param name="cancel"></param>
        protected virtual void StandardCompiler_CompilerAddingFileProgress(long totalSize, long copiedSize, ref bool cancel)
        {
        } // method: StandardCompiler_CompilerAddingFileProgress

        /// <summary>
        /// Compile a project
        /// </summary>
        /// <param name="fileName">The project file name</param>
        /// <returns>True if the method handled the file</returns>
        public virtual bool CompileProject(string fileName)
        {
            // The file is opened in ReadWriteForce mode, so the project is opened for writing even
            // though this method only compiles it.
            DorreTix.CInstallerProject prj = new DorreTix.CInstallerProject(DreamShield.Data.Implementations.Luna.LunaDatabaseFactory.Factory.LoadFile(fileName, DreamShield.Data.DatabaseOpenFileMode.ReadWriteForce));
            // The try starts only after the project is loaded, so a failed load leaves nothing to
            // close.
            try
            {
                return StandardCompiler.Compile(prj);
            }
            finally
            {
                // Close runs even when Compile throws, including the exception raised by
                // HandleInternalError, so the project file is not left open.
                prj.Close();
            } // try .. finally
        } // method: CompileProject

        /// <summary>
        /// Compile an Xml project
        /// </summary>
        /// <param name="fileName">The project file name</param>
        /// <param name="generatedDscproj"></param>
        /// <returns>True if the method handled the file</returns>
        public virtual bool CompileXmlProject(string fileName, string generatedDscproj)
        {
            // Unlike CompileProject, this converts without compiling; no messages are raised and
            // the return is always true, so failures surface only as exceptions.
            DorreTix.CInstallerProject prj = XmlCompiler.DeSerialize(fileName);
            try
            {
                // FileMode.Create overwrites an existing file at generatedDscproj, and a conversion
                // that throws while writing leaves a partial file there.
                using (FileStream st = new FileStream(generatedDscproj, FileMode.Create))
                {
                    prj.CommitAsCopy(st);
                } // using
            }
            finally
            {
                // As in CompileProject, the deserialized project is closed even when writing throws.
                prj.Close();
            } // try .. finally
            return true;
        }

        /// <summary>
        /// Occurs when an error occured
        /// </summary>
        public event CompilerMessageHandler OnError;

        /// <summary>
        /// Handle compiler error
        /// </summary>
        /// <param name="id">Message Id</param>
        /// <param name="Message">The message</param>
        /// <param name="Source">The compilation source</param>
        /// <param name="data">Additionnal data of the event</param>
        protected virtual void HandleError(DorreTix.CCompilerMessageId id, string Message, string Source, object data)
        {
            // The enum value is passed both as its number and its name, so subscribers need no
            // reference to the compiler's enum type.
            if (OnError != null) OnError((int)id, id.ToString(), Message, Source, data);
        } // method: HandleError

        /// <summary>
        /// Occurs when hints are sent
        /// </summary>
        public event CompilerMessageHandler OnHint;

        /// <summary>
        /// Handles a compiler hint message
        /// </summary>
        /// <param name="id">Message Id</param>
        /// <param name="Message">The message</param>
        /// <param name="Source">The compilation source</param>
        /// <param name="data">Additionnal data of the event</param>
        protected virtual bool HandleHint(DorreTix.CCompilerMessageId id, string Message, string Source, object data)
        {
            if (OnHint != null) OnHint((int)id, id.ToString(), Message, Source, data);
            // True is returned whether or not anyone subscribed, so the compiler never sees a hint
            // as rejected.
            return true;
        } // method: HandleHint

        /// <summary>
        /// Occurs when information messages are sent
        /// </summary>
        public event CompilerMessageHandler OnInformation;

        /// <summary>
        /// Handles compiler information message
        /// </summary>
        /// <param name="id">Message Id</param>
        /// <param name="Message">The message</param>
        /// <param name="Source">The compilation source</param>
        /// <param name="data">Additionnal data of the event</param>
        protected virtual bool HandleInformation(DorreTix.CCompilerMessageId id, string Message, string Source, object data)
        {
            if (OnInformation != null) OnInformation((int)id, id.ToString(), Message, Source, data);
            // As with hints, true is returned even with no subscribers.
            return true;
        } // method: HandleInformation

        /// <summary>
        /// Handles internal error for further handling
        /// </summary>
        /// <param name="id">Message Id</param>
        /// <param name="ex">The exception</param>
        /// <param name="data">Additionnal data of the event</param>
        protected virtual void HandleInternalError(DorreTix.CCompilerMessageId id, Exception ex, object data)
        {
            // The original exception is kept as InnerException, but its type is lost: callers can
            // only catch System.Exception, and the message id and data are dropped.
            throw new Exception(ex.Message, ex);
        } // method: HandleInternalError

        /// <summary>
        /// Handles compiler warning
        /// </summary>
        /// <param name="id">Message Id</param>
        /// <param name="Message">The message</param>
        /// <param name="Source">The compilation source</param>
        /// <param name="data">Additionnal data of the event</param>
        protected virtual bool HandleWarning(DorreTix.CCompilerMessageId id, string Message, string Source, object data)
        {
            if (OnWarning != null) OnWarning((int)id, id.ToString(), Message, Source, data);
            // True is returned even with no subscribers, so warnings never stop the compilation
            // through this handler.
            return true;
        } // method: HandleWarning

        /// <summary>
        /// Occurs when warnings are sent
        /// </summary>
        public event CompilerMessageHandler OnWarning;

    } // class: SetupCompiler
} // namespace: DreamShieldBindingCompiler
