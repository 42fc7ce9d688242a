using System;
using System.Runtime.InteropServices;

namespace Ellalin.MetroproRemoteControl.Client.Interop
{
    /// <summary>
    /// RemoteControlException is the base class for all exceptions thrown by the
    /// MetroPro RemoteControl Software Development Kit (SDK).
    /// </summary>
    public partial class RemoteControlException : System.ApplicationException
    {
        // field
        int errorCode;

        /// <summary>
        /// Contructor for the RemoteControlException class.  Stores the error
        /// code for later return.  The message string is passed up to the base
        /// Exception class via the standard invocation of the constructor.
        /// </summary>
        /// <param name="err">The specified error code.</param>
        /// <param name="msg">The specified message string for the exception.</param>
        public RemoteControlException(int err, String msg) : base(msg)
        {
            errorCode = err;
        }

        // empty constructor
        public RemoteControlException()
        { }

        /// <summary>
        /// The integer value representing the specific error code for this error type.
        /// </summary>
        public int ErrorCode
        {
            get {return errorCode;}
            // The setter is protected so derived exception types can set or change the code after
            // construction.
            protected set {errorCode = value;}
        }

    }    // end Exception RemoteControlException

    /// <summary>
    /// The MetroproNotAvailableException class defines the kind of Exception thrown by
    /// the MetroPro RemoteControl SDK when the control application cannot successfully
    /// make contact with a RemoteControl server.
    /// </summary>
    public class MetroproNotAvailableException : RemoteControlException
    {
        // constructor to set specific error code
        public MetroproNotAvailableException(int err, String msg) : base(err, msg) {}
    }    // end Exception MetroproNotAvailable

    /// <summary>
    /// The MetroproScriptFailedException class defines the kind of Exception thrown by
    /// the MetroPro RemoteControl SDK when the MetroPro server returns status of a 
    /// script that did not complete normally.
    /// </summary>
    public class MetroproScriptFailedException : RemoteControlException
    {
        // constructor to set specific error code
        public MetroproScriptFailedException(int err, String msg) : base(err, msg) {}
    }    // end Exception MetroproScriptFailed

    /// <summary>
    /// The MetroproScriptContextException class defines the kind of Exception thrown by
    /// the MetroPro RemoteControl SDK when the context for running a script is either missing,
    /// not available, or corrupted.
    /// </summary>
    public class MetroproScriptContextException : RemoteControlException
    {
        // constructor to set specific error code
        public MetroproScriptContextException(int err, String msg) : base(err, msg) {}
    }    // end Exception MetroproScriptContext

    /// <summary>
    /// The MetroproBusyException class defines the kind of Exception thrown by
    /// the MetroPro RemoteControl SDK when the server cannot handle some request
    /// because a script is currently being exectuted.
    /// </summary>
    public class MetroproBusyException : RemoteControlException
    {
        // constructor to set specific error code
        public MetroproBusyException(int err, String msg) : base(err, msg) {}
    }    // end Exception MetroproBusy

    /// <summary>
    /// The MetroproCantWriteFileException class defines the kind of Exception thrown by
    /// the MetroPro RemoteControl SDK when a request to create a file on the server machine
    /// is unsuccessful.  This can occur if directory to contain the file does not
    /// exist, or if the access permissions for the path are not set to allow writing.
    /// </summary>
    public class MetroproCantWriteFileException : RemoteControlException
    {
        // constructor to set specific error code
        public MetroproCantWriteFileException(int err, string msg) : base(err, msg) {}
    }    // end Exception MetroproCantWriteFile

    /// <summary>
    /// The MetroproTimeoutException class defines the kind of Exception thrown by
    /// the MetroPro RemoteControl SDK when a timeout period specified by the control
    /// application is used up in attempting to complete a request.
    /// </summary>
    public class MetroproTimeoutException : RemoteControlException
    {
        // constructor to set specific error code
        public MetroproTimeoutException(int err, String msg) : base(err, msg) {}
    }    // end Exception MetroproTimeout

    /// <summary>
    /// The MetroproControlException class defines the kind of Exception thrown by
    /// the MetroPro RemoteControl SDK when the server cannot handle a client request because some
    /// other client is currently exercising control of the instrument and has not ended its control.
    /// </summary>
    public class MetroproControlException : RemoteControlException
    {
        // constructor to set specific error code
        public MetroproControlException(int err, String msg) : base(err, msg) {}
    }    // end Exception MetroproControl

    /// <summary>
    /// The Client exception types below report failures on the client side rather than from the
    /// server.
    /// </summary>
    public class ClientRpcBindingException : RemoteControlException
    {
        // constructor to set specific error code
        public ClientRpcBindingException(int err, String msg) : base(err, msg) {}
    }    // end ClientRpcBindingException

    public class ClientOutOfMemoryException : RemoteControlException
    {
        // constructor to set specific error code
        public ClientOutOfMemoryException(int err, String msg) : base(err, msg) {}
    }    // end ClientOutOfMemoryException

    public class ClientProgramException : RemoteControlException
    {
        // constructor to set specific error code
        public ClientProgramException(int err, String msg) : base(err, msg) {}
    }    // end ClientProgramException

    public class ClientInterfaceException : RemoteControlException
    {
        // constructor to set specific error code
        public ClientInterfaceException(int err, String msg) : base(err, msg) {}
    }    // end ClientInterfaceException

    public class ClientCantWriteFileException : RemoteControlException
    {
        // constructor to set specific error code
        public ClientCantWriteFileException(int err, String msg) : base(err, msg) {}
    }    // end ClientCantWriteFileException

    public class ClientTimeoutWaitingForIdleException : RemoteControlException
    {
        // constructor to set specific error code
        public ClientTimeoutWaitingForIdleException(int err, String msg) : base(err, msg) {}
    }    // end ClientTimeoutWaitingForIdleException

    public class ClientTimeoutWaitingForScriptException : RemoteControlException
    {
        // constructor to set specific error code
        public ClientTimeoutWaitingForScriptException(int err, String msg) : base(err, msg) {}
    }    // end ClientTimeoutWaitingForScriptException

    /// <summary>
    /// The ClientObj class defines the basic object used by control application programs to
    /// communicate via the MetroPro RemoteControl SDK with the MetroPro application and instrument.
    /// </summary>
    public partial class ClientObj : IDisposable
    {
        // Delegates and Events -------------------------------------------------------
        /// <summary>
        /// Client application handler event for the StatusCallback event.
        /// </summary>
        public delegate void StatusCallbackEventHandler(int status);
        /// <summary>
        /// The property that represents the StatusCallback event for ClientObj clients.
        /// </summary>
        public event StatusCallbackEventHandler OnStatusCallback;

        protected void raise_OnStatusCallback(int status)
        {
            // The delegate is copied to a local first so that a handler removed on another thread
            // between the null test and the call cannot cause a NullReferenceException.
            StatusCallbackEventHandler handler = OnStatusCallback;
            if (handler != null)
                handler(status);
        }

        /// <summary>
        /// This table is static and shared by all instances.  A disposed entry is set to null
        /// rather than removed, so the index each unmanaged object holds stays valid.
        /// </summary>
        static readonly System.Collections.ArrayList clientObjTable =
            new System.Collections.ArrayList();

        // pointer to the unmanaged object
        unsafe Unmanaged2.ClientObj* clientObj = null;

        /// <summary>
        /// Method to set the script context of a ClientObj to the frontmost application,  or
        /// to the MetroPro Desktop application.  The context defines where to send a 
        /// script to run on the MetroPro server:  in a running MetroPro application, or
        /// to a new instance of a declared MetroProApplication.
        /// </summary>
        /// <param name="context">The specified context to run a script on the server.</param>
        unsafe public void SetScriptContext(ScriptContexts context)
        {
            int err;

            // The enum is passed as its integer value, so Desktop sends 0 and FrontmostApp
            // sends 1; any nonzero return becomes a typed exception.
            err = clientObj->SetScriptContext((int)context);
            if (err != 0)
                throw RemoteControlException.MakeException(err, "");
        }

        /// <summary>
        /// Method to open a network connection with the MetroPro Remote Control Server.
        /// </summary>
        unsafe public void OpenInterface()
        {
            int err;
            // Every wrapper follows one rule: zero means success, and any other value is mapped by
            // MakeException to the matching exception type with an empty message.
            err = clientObj->OpenInterface();
            if (err != 0)
                throw RemoteControlException.MakeException(err, "");
        }

        /// <summary>
        /// Method to close the open network connection with the MetroPro Remote Control Server.
        /// </summary>
        unsafe public void CloseInterface()
        {
            int err;
            err = clientObj->CloseInterface();
            if (err != 0)
                throw RemoteControlException.MakeException(err, "");
        }

        /// <summary>
        /// Method that sends a ping request to the server, and waits for a reply.
        /// </summary>
        unsafe public void PingServer()
        {
            int err;
            err = clientObj->PingServer();
            if (err != 0)
                throw RemoteControlException.MakeException(err, "");
        }

        /// <summary>
        /// Method to request control of the MetroPro server instrument.  Requests will
        /// fail as long as some other client program has control.
        /// </summary>
        unsafe public void RequestControl()
        {
            int err;
            err = clientObj->RequestControl();
            if (err != 0)
                throw RemoteControlException.MakeException(err, "");
        }

        /// <summary>
        /// Method to release control of the MetroPro server instrument.  All subsequent
        /// requests will fail until some other client program requests control.
        /// </summary>
        unsafe public void ReleaseControl()
        {
            int err;
            err = clientObj->ReleaseControl();
            if (err != 0)
                throw RemoteControlException.MakeException(err, "");
        }

        /// <summary>
        /// Method to set the callback mask to enable observing of status events.
        /// </summary>
        unsafe public void SetStatusCallbackMask(CallbackOptions callbackOptions)
        {
            int err;
            err = clientObj->SetStatusCallbackMask((int)callbackOptions);
            if (err != 0)
                throw RemoteControlException.MakeException(err, "");
        }

        /// <summary>
        /// Method to raise the StatusCallbackEvent for this ClientObj object.
        /// </summary>
        public void RaiseStatusCallbackEvent(int status)
        {
            // Same local copy as in raise_OnStatusCallback; this public method lets outside code
            // raise the event with any status value.
            StatusCallbackEventHandler handler = OnStatusCallback;
            if (handler != null)
                handler(status);
        }

        /// <summary>
        /// Method to cause a MetroPro script to run.
        /// </summary>
        unsafe public void RunScript()
        {
            int err;
            // The true argument is passed on every call; this method blocks until the unmanaged
            // call returns, unlike StartScript, which returns at once.
            err = clientObj->RunScript(true);
            if (err != 0)
                throw RemoteControlException.MakeException(err, "");
            // The call itself can succeed while the script fails, so the script result is checked
            // only after the transport error has been ruled out.
            CheckScriptError();
        }

        /// <summary>
        /// Method to start executing a script on the MetroPro server without waiting for
        /// the script to complete.
        /// </summary>
        unsafe public void StartScript()
        {
            int err;
            // No script result is checked here because the script may still be running; poll
            // IsScriptRunning or call WaitIdle to learn the outcome.
            err = clientObj->StartScript();
            if (err != 0)
                throw RemoteControlException.MakeException(err, "");
        }

        /// <summary>
        /// Method returning whether the MetroPro script is still running or not.
        /// </summary>
        /// <returns>Boolean flag stating whether the script is still running or not.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool IsScriptRunning()
        {
            // The return is marshalled as a single byte (U1) for callers that use this method
            // through interop.
            return clientObj->IsScriptRunning();
        }

        /// <summary>
        /// Method that waits for specified amount of time for the MetroPro server
        /// to be idle.
        /// </summary>
        unsafe public void WaitIdle(int timeoutMillisecs)
        {
            // A false return is turned into an exception carrying the fixed code 0x20000011
            // rather than an error from the unmanaged call, so a timed-out wait is reported
            // through the same factory as other failures.
            bool res = clientObj->WaitIdle(timeoutMillisecs);
            if (res == false)
                throw RemoteControlException.MakeException(0x20000011, "");
            // Even when the server became idle in time, a script that ended abnormally while
            // waiting is still reported here, so callers see script failures from WaitIdle as
            // well as from RunScript.
            CheckScriptError();
        }

        /// <summary>
        /// Method that closes the log file.
        /// </summary>
        public static void CloseLogFile()
        {
            Unmanaged2.ClientObj.CloseLogFile();
        }

        /// <summary>
        /// Method that returns a ClientObj given an index.  This method is used by our
        /// internal DLL code, and should probably not be used elsewhere.
        /// </summary>
        /// <param name="index">Integer reference to the ClientObj wanted.</param>
        /// <returns>ClientObj specified by the index</returns>
        public static ClientObj LookupClientObj(int index)
        {
            // Out-of-range indexes, including negative ones, give null rather than an exception;
            // callers must check for null.
            if ((index >= 0) && (index < clientObjTable.Count))
                return (ClientObj)clientObjTable[index];
            return null;
        }

        unsafe void _Dispose()
        {
            // The pointer is copied to a local before the null test and the two calls, so the
            // shutdown and delete act on one object. The field is cleared afterwards, so a second
            // call finds null and does not free the memory again.
            Unmanaged2.ClientObj* pClientObj = clientObj;
            if (pClientObj != null)
            {
                // Shutdown runs before delete so the unmanaged object can end its work while its
                // memory is still valid.
                pClientObj->Shutdown();
                Unmanaged2.ClientObj.delete(pClientObj);
                clientObj = null;
            }
            // Only the disposing path removes the object from the static table; the finalizer path
            // leaves the table alone. An object still held in the table is reachable from a static
            // root and cannot be collected, so it is never finalized while it stays listed. Its
            // entry is set to null rather than taken out, so the later entries keep their indexes.
            int index = clientObjTable.IndexOf(this);
            if (index >= 0)
                clientObjTable[index] = null;
        }

        unsafe void _Finalize()
        {
            // The finalizer path releases the unmanaged object but does not touch clientObjTable,
            // because another managed object should not be used from a finalizer.
            Unmanaged2.ClientObj* pClientObj = clientObj;
            if (pClientObj != null)
            {
                pClientObj->Shutdown();
                Unmanaged2.ClientObj.delete(pClientObj);
                clientObj = null;
            }
        }

        /// <summary>
        /// disposing is true when called from Dispose() and false from a finalizer; only the true
        /// path may touch other managed objects such as the static table.
        /// </summary>
        protected virtual void
        Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                _Dispose();
            else
            {
                _Finalize();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit dispose the unmanaged object is already released, so the finalizer
            // is suppressed to keep it from running the release a second time.
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// The status events a client can choose to observe.
    /// </summary>
    [Flags]
    public enum CallbackOptions : int
    {
        None = 0,
        BeginAcquire = 1,
        EndAcquire = 2,
        BeginFDA = 4,
        EndFDA = 8,
        Script = 16,
        /// <summary>
        /// All is 65535, which sets the low 16 bits and so covers every flag above. For example,
        /// BeginAcquire | EndAcquire | Script is 1 + 2 + 16 = 19.
        /// </summary>
        All = 65535
    }

    /// <summary>
    /// The status codes passed to the StatusCallback event.
    /// </summary>
    public enum CallbackStatusCodes : int
    {
        BeginAcquire = 1,
        EndAcquire = 2,
        /// <summary>
        /// These are status codes, not mask bits. For example, BeginFDA is 3 here but 4 in
        /// CallbackOptions, so the two enums must not be cast into each other.
        /// </summary>
        BeginFDA = 3,
        EndFDA = 4,
        EndScript = 5
    }

    /// <summary>
    /// The contexts in which a script can be run on the server.
    /// </summary>
    public enum ScriptContexts : int
    {
        Desktop = 0,
        FrontmostApp = 1
    }

    /// <summary>
    /// The states the server can be in.
    /// </summary>
    public enum ServerStates : int
    {
        Unknown = -1,
        Stopped = 0,
        Idle = 1,
        Active = 2
    }
}  // end namespace Ellalin.MetroproRemoteControl.Client.Interop
