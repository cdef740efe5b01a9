/*
 * An exception whose Message is always a fixed text saying the value or method must be reached
 * through the desktop app.
 */
using System;

namespace Quavilor.ValnoRia.Exceptions
{
    public class UWPDirectAccessNotSupportException : Exception
    {
        private readonly string message = "It is impossible to access the value or method directly under UWP. Please access it through the Desktop app.";
        public override string Message => message;
    }
}
