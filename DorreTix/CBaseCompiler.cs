using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using DreamShield.Data;
using DreamShield.Data.Implementations.Luna;
using DreamShield.Data.Models;
using DreamShield.Data.Collections;
using DreamShield.Deployment;
using DreamShield.IO.Utils.VFS;
using DreamShield.IDE.Globalization;

namespace DorreTix
{
    /// <summary>
    /// Base class for project compiler
    /// </summary>
    public abstract class CBaseCompiler
    {
        private DataTable lastLog = new DataTable();
        private int lastIndex = 0;
        private bool enableLogging = false;
        /// <summary>
        /// Last Log
        /// </summary>
        public virtual DataTable LastLog
        {
            get
            {
                return lastLog;
            }
        }

        private static EntryDataTableProvider DataTableProvider = new EntryDataTableProvider();

        /// <summary>
        /// Save Log in Key & SubKeys
        /// </summary>
        /// <param name="Target">Database</param>
        /// <param name="table">Log Table</param>
        public static void SaveLog(IDatabase Target, DataTable table)
        {
            SaveLog(Target.RootKey.Child("Log"), table);
        }

        /// <summary>
        /// Save Log in Key & SubKeys
        /// </summary>
        /// <param name="Key">Database</param>
        /// <param name="table">Log Table</param>
        public static void SaveLog(IDataEntry Key, DataTable table)
        {
            DataTableProvider.SaveDataTable(Key, table);
        }

        /// <summary>
        /// Load Log from Key & SubKeys if exists
        /// </summary>
        /// <param name="Source">Database</param>
        /// <param name="table">Log Table</param>
        public static void LoadLog(IDatabase Source, DataTable table)
        {
            if (Source.RootKey.ChildExists("Log"))
                LoadLog(Source.RootKey.Child("Log"), table);
        }

        /// <summary>
        /// Load Log from Key & SubKeys
        /// </summary>
        /// <param name="Source">Database</param>
        /// <param name="table">Log Table</param>
        public static void LoadLog(IDataEntry Source, DataTable table)
        {
            DataTableProvider.LoadDataTable(Source, table);
        }


        /// <summary>
        /// Enable Logging
        /// </summary>
        public virtual bool EnableLogging
        {
            get
            {
                return enableLogging;
            }
            set
            {
                enableLogging = value;
            }
        }

        /// <summary>
        /// Reset the log
        /// </summary>
        public virtual void ResetLog()
        {
            // Reset drops both rows and columns, so the schema is rebuilt here and the index
            // restarts at zero. AddLogLine relies on exactly these seven columns in this order.
            LastLog.Reset();
            lastIndex = 0;
            LastLog.Columns.Add("Index", typeof(int));
            LastLog.Columns.Add("Level", typeof(MessageLevel));
            LastLog.Columns.Add("Id", typeof(int));
            LastLog.Columns.Add("StringId", typeof(string));
            LastLog.Columns.Add("Message", typeof(string));
            LastLog.Columns.Add("Source", typeof(string));
            LastLog.Columns.Add("Data", typeof(string));
        }

        #region environement Localization
        /// <summary>
        /// Add log line
        /// </summary>
        /// <param name="level">Level of the message</param>
        /// <param name="id">Id of the message</param>
        /// <param name="message">Message</param>
        /// <param name="source">Source</param>
        /// <param name="data">Additional Data</param>
        public virtual void AddLogLine(MessageLevel level, CCompilerMessageId id, string message, string source, object data)
        {
            // When logging is off, messages still reach the callback, but nothing is kept for
            // SaveLog.
            if (!EnableLogging)
                return;
            string dataText = "";
            if (data != null)
                dataText = data.ToString();
            // Each non-empty line becomes its own row with its own index. For example, "a\n\nb"
            // adds rows 0 and 1. A null message throws here, before the callback is reached.
            string[] lines = message.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                // The id is stored both as a number and as its enum name, so a saved log can still
                // be read if the enum values are renumbered.
                LastLog.Rows.Add(lastIndex, level, ((int)id), id.ToString(), line, source, dataText);
                lastIndex++;
            }
        }

        /// <summary>
        /// Locale Formater
        /// </summary>
        /// <param name="template">Template</param>
        /// <param name="args">Arguments</param>
        /// <returns>Localized Formated String</returns>
        public static string langFmt(string template, params object[] args)
        {
            return GlobalizationEngine.LocalGlobalizationEngine.LoadStringParam("DreamShield.Installer.Compiler", template, args, false);
        }

        /// <summary>
        /// Local Formater
        /// </summary>
        /// <param name="template">Template</param>
        /// <param name="args">Arguments</param>
        /// <returns>Formated string</returns>
        public static string langFmt(CCompilerMessageId template, params object[] args)
        {
            return GlobalizationEngine.LocalGlobalizationEngine.LoadStringParam("DreamShield.Installer.Compiler", template.ToString(), args, false);
        }

        /// <summary>
        /// Safe Format string
        /// </summary>
        /// <param name="template">Message template</param>
        /// <param name="source">Source</param>
        /// <param name="data">Error datas</param>
        /// <returns>Message string</returns>
        public static string GetFullyFormattedMessage(CCompilerMessageId template, string source, object data)
        {
            // The inner message is formatted from the template with data alone. It is then wrapped
            // by MessageFormatSource together with source and the template id.
            return langFmt(CCompilerMessageId.MessageFormatSource, source, langFmt(template, data), template);
        }
        #endregion


        /// <summary>
        /// Additionnal directory definitions
        /// </summary>
        public virtual Dictionary<NotCaseSensitiveString, string> AdditionnalDirs
        {
            get
            {
                return additionnalDirs;
            }
        }

        /// <summary>
        /// Parse Path
        /// </summary>
        /// <param name="p">Path with replaceable parts</param>
        /// <returns>Parsed Path</returns>
        public virtual string ParsePath(string p)
        {
            // The dictionary is copied into an array of pairs because the parsing utility takes an
            // array. An empty dictionary leaves p with no substitutions.
            List<KeyValuePair<NotCaseSensitiveString, string>> Dirs =
              new List<KeyValuePair<NotCaseSensitiveString, string>>();
            foreach (var v in additionnalDirs)
                Dirs.Add(v);
            return DreamShield.Deployment.Utils.ParsePath(p, Dirs.ToArray());
        }


        /// <summary>
        /// Compiler callback (Message Manager)
        /// </summary>
        public virtual CCompilerCallBack CompilerCallBack
        {
            get
            {
                return compilerCallBack;
            }
            set
            {
                compilerCallBack = value;
            }
        }

        /// <summary>
        /// Error State
        /// </summary>
        public virtual bool IsInErrorState
        {
            get
            {
                return isInErrorState;
            }
            set
            {
                isInErrorState = value;
            }
        }

        /// <summary>
        /// Cancel State
        /// </summary>
        public virtual bool IsInCancelState
        {
            get
            {
                return isInCancelState;
            }
            set
            {
                isInCancelState = value;
            }
        }

        /// <summary>
        /// Enter in a cancelation state
        /// </summary>
        public virtual void EnterCancelState()
        {
            IsInCancelState = true;
        }

        /// <summary>
        /// Report if should stop or not
        /// </summary>
        /// <returns>Should stop</returns>
        public virtual bool ShouldStop
        {
            get
            {
                // Error and cancel both stop the compile; ErrorMethodCheck decides which exception
                // is thrown.
                return (IsInErrorState || IsInCancelState);
            }
        }

        /// <summary>
        /// Should Warnings be treated as errors
        /// </summary>
        public virtual bool ThreatWarningAsError
        {
            get
            {
                return threatWarningAsError;
            }
            set
            {
                threatWarningAsError = value;
            }
        }


        /// <summary>
        /// Check callbackHandler
        /// </summary>
        /// <exception cref="ArgumentNullException">compilerCallBack object is null</exception>
        protected virtual void checkHandler()
        {
            if (compilerCallBack == null)
                throw new ArgumentNullException("compilerCallBack");
        }


        /// <summary>
        /// Handle Information
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="Message">Message</param>
        /// <param name="Source">Source</param>
        /// <param name="data">Associated Datas</param>
        public virtual void HandleInformation(CCompilerMessageId id, string Message, string Source, object data)
        {
            checkHandler();
            AddLogLine(MessageLevel.Information, id, Message, Source, data);
            if (!compilerCallBack.HandleInformation(id, Message, Source, data))
                throw new CompilationAbortedException();
        }

        /// <summary>
        /// Handle Information with no source and no data
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="Message">Message</param>
        public void HandleInformation(CCompilerMessageId id, string Message)
        {
            HandleInformation(id, Message, "", null);
        }

        /// <summary>
        /// Handle Information with no data
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="Message">Message</param>
        /// <param name="Source">Source</param>
        public void HandleInformation(CCompilerMessageId id, string Message, string Source)
        {
            HandleInformation(id, Message, Source, null);
        }

        /// <summary>
        /// Handle Hint
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="Message">Message</param>
        /// <param name="Source">Source</param>
        /// <param name="data">Associated Datas</param>
        public virtual void HandleHint(CCompilerMessageId id, string Message, string Source, object data)
        {
            checkHandler();
            AddLogLine(MessageLevel.Hint, id, Message, Source, data);
            if (!compilerCallBack.HandleHint(id, Message, Source, data))
                throw new CompilationAbortedException();
        }

        /// <summary>
        /// Handle Warning
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="Message">Message</param>
        /// <param name="Source">Source</param>
        /// <param name="data">Associated Datas</param>
        public virtual void HandleWarning(CCompilerMessageId id, string Message, string Source, object data)
        {
            // The error state is set before the callback, so a treated-as-error warning still
            // stops the next ErrorMethodCheck even if the handler returns true.
            if (ThreatWarningAsError)
                IsInErrorState = true;
            checkHandler();
            AddLogLine(MessageLevel.Warning, id, Message, Source, data);
            if (!compilerCallBack.HandleWarning(id, Message, Source, data))
                throw new CompilationAbortedException();
        }

        /// <summary>
        /// Handle Error
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="Message">Message</param>
        /// <param name="Source">Source</param>
        /// <param name="data">Associated Datas</param>
        public virtual void HandleError(CCompilerMessageId id, string Message, string Source, object data)
        {
            // Errors set the error state and never throw here, so the caller keeps going until its
            // next ErrorMethodCheck or Stop.
            IsInErrorState = true;
            checkHandler();
            AddLogLine(MessageLevel.Error, id, Message, Source, data);
            compilerCallBack.HandleError(id, Message, Source, data);
        }

        /// <summary>
        /// Handle Error with no source and no data
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="Message">Message</param>
        public void HandleError(CCompilerMessageId id, string Message)
        {
            HandleError(id, Message, "", null);
        }

        /// <summary>
        /// Handle Error with no data
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="Message">Message</param>
        /// <param name="Source">Source</param>
        public void HandleError(CCompilerMessageId id, string Message, string Source)
        {
            HandleError(id, Message, Source, null);
        }

        /// <summary>
        /// Internal Compiler Error
        /// </summary>
        /// <param name="id">Id of message</param>
        /// <param name="ex">Associated Exception</param>
        /// <param name="data">Associated Datas</param>
        public virtual void HandleInternalError(CCompilerMessageId id, Exception ex, object data)
        {
            IsInErrorState = true;
            checkHandler();
            // The full exception text goes into the log, split into one row per line, and
            // ex.Source is used as the source. A null ex throws here.
            AddLogLine(MessageLevel.InternalError, id, ex.ToString(), ex.Source, null);
            compilerCallBack.HandleInternalError(id, ex, data);
        }

        /// <summary>
        /// Internal Compiler Error with no data
        /// </summary>
        /// <param name="id">Id of message</param>
        /// <param name="ex">Associated Exception</param>
        public void HandleInternalError(CCompilerMessageId id, Exception ex)
        {
            HandleInternalError(id, ex, null);
        }

        /// <summary>
        /// Stop the compiler, throw CompilerStopException
        /// </summary>
        public virtual void Stop()
        {
            throw new CompilerStopException();
        }


        /// <summary>
        /// Save Log File
        /// </summary>
        /// <param name="file_name">Absolute file name to save the log into</param>
        protected virtual void SaveLog(string file_name)
        {
            try
            {
                // The log is written to a new database at file_name, and the Commit is needed
                // before disposal for the rows to persist.
                using (var db = LunaDatabaseFactory.Factory.Create(file_name, true))
                {
                    SaveLog(db, LastLog);
                    db.Commit();
                }
            }
            catch (Exception ex)
            {
                // A failure to save the log is reported but not rethrown, because this runs from a
                // finally block during Compile.
                HandleInternalError(CCompilerMessageId.Undefined, ex, null);
            }
        }

        /// <summary>
        /// Is Compiling
        /// </summary>
        public virtual bool Compiling
        {
            get { return in_compile; }
        }

        /// <summary>
        /// Verify if should stop and throw exception
        /// </summary>
        /// <exception cref="CompilerStopException">Thrown if ShouldStop is true and IsInErrorState is true</exception>
        /// <exception cref="CompilationAbortedException">Thrown if ShouldStop is true and IsInErrorState is false</exception>
        public void ErrorMethodCheck()
        {
            if (ShouldStop)
            {
                // An error state leads to CompilerStopException, and a cancel alone leads to
                // CompilationAbortedException. Compile maps each to a different final message.
                if (IsInErrorState)
                    Stop();
                else
                    throw new CompilationAbortedException();
            }
        }

        /// <summary>
        /// Indicate if a compilation is running
        /// </summary>
        protected bool in_compile = false;
        /// <summary>
        /// Additionnal directory definitions
        /// </summary>
        protected Dictionary<NotCaseSensitiveString, string> additionnalDirs =
          new Dictionary<NotCaseSensitiveString, string>();
        /// <summary>
        /// Compiler CallBack
        /// </summary>
        protected CCompilerCallBack compilerCallBack = null;
        private bool isInErrorState = false;
        private bool isInCancelState = false;
        private bool threatWarningAsError = false;
        /// <summary>
        /// Cleanup some objects
        /// </summary>
        ~CBaseCompiler()
        {
            try
            {
                // A finalizer must not throw, so any failure while clearing the table is
                // swallowed.
                LastLog.Clear();

            }
            catch
            {
            }
        }
    }
}
