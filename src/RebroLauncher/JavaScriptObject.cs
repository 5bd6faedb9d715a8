/*
 * Relays success or error strings from COM callers to the matching event; empty default handlers
 * let either event fire without subscribers.
 */
using System;
using System.Runtime.InteropServices;

namespace RebroLauncher
{
    [ComVisible(true)]
    public class JavaScriptObject
    {
        public event Action<string> Success = delegate { };
        public event Action<string> Error = delegate { };

        public void OnSuccess(string value)
        {
            Success(value);
        }

        public void OnError(string value)
        {
            Error(value);
        }
    }
}
