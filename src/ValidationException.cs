/*
 * Carries every schema validation message for the output, one per line, as its message; App.Run
 * throws it when any warning or error was collected, and Program.Main reports it.
 */
namespace Siemens.Applications.Xslt
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    internal sealed class ValidationException : Exception
    {
        public ValidationException()
        {
        }

        public ValidationException(string message)
            : base(message)
        {
        }

        public ValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        private ValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
