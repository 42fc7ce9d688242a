using System;

namespace Ellalin.MetroproRemoteControl.Client.Interop
{
    public partial class RemoteControlException
    {
        /// <summary>
        /// Returns, without throwing it, the exception type that matches an error code, carrying
        /// that code and the message as given.  An unknown code gives a plain RemoteControlException.
        /// </summary>
        /// <param name="err">The error code returned by the server or the client side.</param>
        /// <param name="msg">The message string for the exception.</param>
        public static RemoteControlException MakeException(int err, String msg)
        {
            switch (err)
            {
                case 0x10000001: return new MetroproNotAvailableException(err, msg);
                case 0x10000002: return new MetroproScriptFailedException(err, msg);
                case 0x10000003: return new MetroproScriptContextException(err, msg);
                case 0x10000004: return new MetroproBusyException(err, msg);
                case 0x10000005: return new MetroproCantWriteFileException(err, msg);
                case 0x10000006: return new MetroproTimeoutException(err, msg);
                case 0x10000007: return new MetroproControlException(err, msg);
                case 0x20000001: return new ClientRpcBindingException(err, msg);
                case 0x20000002: return new ClientOutOfMemoryException(err, msg);
                case 0x20000003: return new ClientProgramException(err, msg);
                case 0x20000004: return new ClientInterfaceException(err, msg);
                case 0x20000005: return new ClientCantWriteFileException(err, msg);
                case 0x20000011: return new ClientTimeoutWaitingForIdleException(err, msg);
                case 0x20000012: return new ClientTimeoutWaitingForScriptException(err, msg);
                default: return new RemoteControlException(err, msg);
            }
        }
    }
}
