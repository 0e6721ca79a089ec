using System;

namespace DorreTix
{
    /// <summary>
    /// Exception wich indicate a compilation abortion
    /// </summary>
    [Serializable]
    public class CompilationAbortedException : Exception
    {
        /// <summary>
        /// Create new exception with no message
        /// </summary>
        public CompilationAbortedException() : base() { }

        /// <summary>
        /// Create new exception with associated message
        /// </summary>
        /// <param name="message">Message</param>
        public CompilationAbortedException(string message) : base(message) { }
        
        /// <summary>
        /// Create new exception wich an inner exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="inner">Inner Exception</param>
        public CompilationAbortedException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Create new exception from serialization info
        /// </summary>
        /// <param name="info">Serialization Info</param>
        /// <param name="context">Streaming Context</param>
        protected CompilationAbortedException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Thrown to stop compiler execution
    /// </summary>
    [Serializable]
    public class CompilerStopException : Exception
    {
        /// <summary>
        /// Create new exception with no message
        /// </summary>
        public CompilerStopException() : base() { }

        /// <summary>
        /// Create new exception with associated message
        /// </summary>
        /// <param name="message">Message</param>
        public CompilerStopException(string message) : base(message) { }
        
        /// <summary>
        /// Create new exception wich an inner exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="inner">Inner Exception</param>
        public CompilerStopException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Create new exception from serialization info
        /// </summary>
        /// <param name="info">Serialization Info</param>
        /// <param name="context">Streaming Context</param>
        protected CompilerStopException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
