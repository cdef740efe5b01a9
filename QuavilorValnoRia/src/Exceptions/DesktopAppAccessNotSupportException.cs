/*
 * An exception whose Message is always a fixed text saying the value or method works only under
 * UWP.
 */
using System;

namespace Quavilor.ValnoRia.Exceptions
{
    public class DesktopAppAccessNotSupportException : Exception
    {
        private readonly string message = "It is impossible to access the value or method under Desktop App. It is only available under UWP.";
        public override string Message => message;
    }
}
