/*
 * An exception type that carries only a message to its base.
 */
using System;

namespace cryptows.classes
{
    public class AppException : Exception
    {
        public AppException(string message) : base(message)
        {
        }
    }
}
