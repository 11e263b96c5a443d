using System;

namespace GALLANIX.Common.Types.Exceptions
{
    /// <summary>
    /// Has a full form and a parameterless form with the default message.
    /// </summary>
    public class SSINotConfiguredCorrectlyException : Exception
    {
        public SSINotConfiguredCorrectlyException(string p, Exception inner)
            : base(p, inner)
        {
        }

        public SSINotConfiguredCorrectlyException()
        {
        }

    }
}
