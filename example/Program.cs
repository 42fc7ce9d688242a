/*
 * Runs one full session against the RemoteControl server named by the two arguments, host and
 * port. It connects, takes control and runs the server's script twice: once with a blocking run,
 * then with a start followed by a wait. It then releases control and closes. Status events are
 * printed as they arrive. Any RemoteControlException prints its type and error code and ends with
 * exit code 1.
 */
using System;
using Ellalin.MetroproRemoteControl.Client.Interop;

/// <summary>
/// The README's example: dotnet run --project example -- SERVER PORT
/// </summary>
class Program
{
    static int Main(String[] args)
    {
        ClientObj client = new ClientObj(args[0], int.Parse(args[1]));
        client.OnStatusCallback += status => Console.WriteLine("status event: {0}", (CallbackStatusCodes)status);
        try
        {
            client.OpenInterface();
            client.PingServer();
            client.RequestControl();
            client.SetScriptContext(ScriptContexts.Desktop);
            client.SetStatusCallbackMask(CallbackOptions.All);
            client.RunScript();
            Console.WriteLine("RunScript: the script has ended normally");
            client.StartScript();
            // The wait is in milliseconds, so this allows the script one minute to end.
            client.WaitIdle(60000);
            Console.WriteLine("StartScript and WaitIdle: the script has ended normally");
            client.ReleaseControl();
            client.CloseInterface();
            ClientObj.CloseLogFile();
        }
        catch (RemoteControlException e)
        {
            Console.WriteLine("{0}: error code 0x{1:X8}", e.GetType().Name, e.ErrorCode);
            return 1;
        }
        finally
        {
            client.Dispose();
        }
        return 0;
    }
}
