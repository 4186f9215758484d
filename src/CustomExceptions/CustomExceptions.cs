/*
 * Defines two exception types for failed REST requests: one for authorization failures and one for
 * any other failure. Each has the usual four constructors. The parameterless constructor supplies
 * a fixed default message, so a caller can throw either type without writing its own text.
 */
using System;
using System.Runtime.Serialization;

namespace De.MidaNor.CustomExceptions
{
    [Serializable]
    public class MidaNorUnauthorizedException : Exception
    {
        public MidaNorUnauthorizedException()
            : base("Authorization exception encountered while executing specified request.")
        {
        }

        public MidaNorUnauthorizedException(string message)
            : base(message)
        {
        }

        public MidaNorUnauthorizedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor, kept alongside the Serializable attribute so the exception
        /// can be rebuilt from serialized data.
        /// </summary>
        protected MidaNorUnauthorizedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class MidaNorGenericException : Exception
    {
        public MidaNorGenericException()
            : base("REST Api request could not be executed.")
        {
        }

        public MidaNorGenericException(string message)
            : base(message)
        {
        }

        public MidaNorGenericException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected MidaNorGenericException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
