/*
 * Declares PackageInfoComparer, whose only shown member is the nested serializable exception
 * NotSameVersionException.
 */
using System;
using DreamShield;
using DreamShield.Data;
using DreamShield.Data.Implementations.Luna;
using DreamShield.Data.Models;


namespace DorreTix
{
    public class PackageInfoComparer
    {
        [Serializable]
        public class NotSameVersionException : Exception
        {
            public NotSameVersionException() { }
            public NotSameVersionException(string message) : base(message) { }
            public NotSameVersionException(string message, Exception inner) : base(message, inner) { }
            /// <summary>
            /// Used when the exception is deserialized; passes the serialization data to the base
            /// Exception.
            /// </summary>
            protected NotSameVersionException(
              System.Runtime.Serialization.SerializationInfo info,
              System.Runtime.Serialization.StreamingContext context)
                : base(info, context) { }
        }
    }
}
