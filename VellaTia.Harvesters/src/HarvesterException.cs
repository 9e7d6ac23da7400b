/*
 * Exception for harvester failures, with the usual constructors, including the serialization
 * constructor that a Serializable exception needs for deserialization.
 */
namespace VellaTia.Harvesters
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class HarvesterException : Exception
    {
        public HarvesterException() 
            : base()
        {
        }

        public HarvesterException(string message) 
            : base(message)
        {
        }

        public HarvesterException(string message, Exception innerException): base(message, innerException)
        {
        }

        public HarvesterException(SerializationInfo info, StreamingContext context)
                                : base(info, context)
        {
        }
    }
}
