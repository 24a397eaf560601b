/*
 * Signals that the XPath check of the transformed output gave false, 0, a blank string or no
 * nodes; App.Run throws it, and Program.Main prints it and exits with an error code.
 */
namespace Siemens.Applications.Xslt
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    internal sealed class EvaluationException : Exception
    {
        public EvaluationException()
        {
        }

        public EvaluationException(string message)
            : base(message)
        {
        }

        public EvaluationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        private EvaluationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
