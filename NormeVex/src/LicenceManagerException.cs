/*
 * Serializable exception type for the licence manager, offering the standard constructors plus the
 * protected serialization constructor that rebuilds an instance from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace NormeVex
{
    [Serializable]
    public class LicenceManagerException : Exception
    {
        public LicenceManagerException()
        {
        }

        public LicenceManagerException(string message) : base(message)
        {
        }

        public LicenceManagerException(string message, Exception inner) : base(message, inner)
        {
        }
       
        protected LicenceManagerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
