using System;

namespace Ellalin.MetroproRemoteControl.Client.Interop
{
    public partial class ClientObj
    {
        /// <summary>
        /// Constructor for a client of the RemoteControl server on the given machine and port.
        /// The object is listed in the static table, and its index is handed to the unmanaged
        /// object so that status events can find this object again.
        /// </summary>
        /// <param name="serverName">The host name or address of the server machine.</param>
        /// <param name="port">The TCP port the server listens on.</param>
        unsafe public ClientObj(String serverName, int port)
        {
            int index = clientObjTable.Add(this);
            clientObj = Unmanaged2.ClientObj.New(index, serverName, port);
        }

        ~ClientObj()
        {
            Dispose(false);
        }

        /// <summary>
        /// Method that asks the server for the result of the last script, and throws the matching
        /// exception when that script did not end normally.
        /// </summary>
        unsafe public void CheckScriptError()
        {
            int err;
            err = clientObj->GetScriptError();
            if (err != 0)
                throw RemoteControlException.MakeException(err, "");
        }
    }
}
