using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ellalin.MetroproRemoteControl.Client.Interop;
using Ellalin.MetroproRemoteControl.Stubs;
using Xunit;

// One class, so these tests run one at a time: they share the client table and the log file.
public class ClientObjTests
{
    static RemoteControlServer Serve(String script)
    {
        // Port 0 asks the system for a free port, and server.Port reads the bound one back once
        // Start has run.
        RemoteControlServer server = new RemoteControlServer(0, script);
        server.Start();
        return server;
    }

    static ClientObj Open(RemoteControlServer server)
    {
        // The constructor only records host and port; the connection is made by OpenInterface.
        ClientObj client = new ClientObj("127.0.0.1", server.Port);
        client.OpenInterface();
        return client;
    }

    static String TempPath()
    {
        // A GUID name keeps files from different tests or runs apart.
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    }

    [Fact]
    public void OpenPingClose()
    {
        using RemoteControlServer server = Serve("true");
        using ClientObj client = Open(server);
        client.PingServer();
        client.CloseInterface();
    }

    [Fact]
    public void PingBeforeOpenThrowsClientInterfaceException()
    {
        using ClientObj client = new ClientObj("127.0.0.1", 1);
        // With no connection, Request answers 0x20000004, which MakeException maps to
        // ClientInterfaceException.
        Assert.Throws<ClientInterfaceException>(() => client.PingServer());
    }

    [Fact]
    public void NoServerAndDroppedLinkThrowNotAvailable()
    {
        RemoteControlServer server = Serve("true");
        using ClientObj connected = Open(server);
        // Closing the server's sockets ends the client's reader thread, which completes the answer
        // queue. TryTake then fails and Send returns 0x10000001.
        server.Dispose();
        Assert.Throws<MetroproNotAvailableException>(() => connected.PingServer());
        using ClientObj late = new ClientObj("127.0.0.1", server.Port);
        // The listener has stopped, so Connect throws SocketException, which Open turns into
        // 0x10000001.
        Assert.Throws<MetroproNotAvailableException>(() => late.OpenInterface());
    }

    [Fact]
    public void SecondDisposeReturnsQuietly()
    {
        ClientObj client = new ClientObj("127.0.0.1", 1);
        client.Dispose();
        // The test expects the second Dispose to throw nothing.
        client.Dispose();
    }

    [Fact]
    public void ControlIsHeldByOneClientAtATime()
    {
        using RemoteControlServer server = Serve("true");
        using ClientObj first = Open(server), second = Open(server);
        first.RequestControl();
        Assert.Throws<MetroproControlException>(() => second.RequestControl());
        Assert.Throws<MetroproControlException>(() => second.StartScript());
        first.ReleaseControl();
        // ReleaseControl by the holder cleared the holder, so the second client can now take
        // control.
        second.RequestControl();
    }

    [Fact]
    public void ScriptRunsInTheContextSet()
    {
        String file = TempPath();
        using RemoteControlServer server = Serve("echo $SCRIPT_CONTEXT > " + file);
        using ClientObj client = Open(server);
        client.SetScriptContext(ScriptContexts.FrontmostApp);
        client.RunScript();
        Assert.Equal("1", File.ReadAllText(file).Trim());
        Assert.Throws<MetroproScriptContextException>(() => client.SetScriptContext((ScriptContexts)7));
        File.Delete(file);
    }

    [Fact]
    public void RunScriptWaitsForTheEndAndReportsAFailure()
    {
        String file = TempPath();
        using RemoteControlServer server = Serve("sleep 0.3; touch " + file);
        using ClientObj client = Open(server);
        // The file exists afterwards only because RunScript returns after the script's 0.3 second
        // sleep and touch.
        client.RunScript();
        Assert.True(File.Exists(file));
        File.Delete(file);

        using RemoteControlServer failing = Serve("exit 3");
        using ClientObj failed = Open(failing);
        Assert.Throws<MetroproScriptFailedException>(() => failed.RunScript());
    }

    [Fact]
    public void StartScriptIsFollowedByIsScriptRunningAndWaitIdle()
    {
        using RemoteControlServer server = Serve("sleep 1");
        using ClientObj client = Open(server);
        client.StartScript();
        Assert.True(client.IsScriptRunning());
        // A second start while the first still runs is answered with 0x10000004.
        Assert.Throws<MetroproBusyException>(() => client.StartScript());
        // 100 ms is far shorter than the script's one-second sleep.
        Assert.Throws<ClientTimeoutWaitingForIdleException>(() => client.WaitIdle(100));
        client.WaitIdle(10000);
        Assert.False(client.IsScriptRunning());
    }

    [Fact]
    public void StatusEventsReachOnlyTheClientsThatAskForThem()
    {
        using RemoteControlServer server = Serve("true");
        // This client is never opened, but it still takes a slot in the client table before the
        // other two.
        ClientObj gone = new ClientObj("127.0.0.1", server.Port);
        using ClientObj watcher = Open(server), other = Open(server);
        // disposing an earlier client leaves the later ones' events where they belong
        gone.Dispose();
        List<int> seen = new List<int>(), otherSeen = new List<int>();
        ManualResetEventSlim got = new ManualResetEventSlim();
        watcher.OnStatusCallback += status => { seen.Add(status); got.Set(); };
        other.OnStatusCallback += status => otherSeen.Add(status);
        watcher.SetStatusCallbackMask(CallbackOptions.Script);
        other.SetStatusCallbackMask(CallbackOptions.BeginAcquire);
        watcher.RunScript();
        Assert.True(got.Wait(5000));
        // The pause gives any event sent to the wrong client time to arrive before the checks.
        Thread.Sleep(200);
        Assert.Equal(new[] { (int)CallbackStatusCodes.EndScript }, seen);
        Assert.Empty(otherSeen);
    }

    [Fact]
    public void CloseLogFileClosesTheLogAndTheNextRequestReopensIt()
    {
        using RemoteControlServer server = Serve("true");
        using ClientObj client = Open(server);
        ClientObj.CloseLogFile();
        // Delete is only possible once the log is closed, and the ping below must recreate the
        // file.
        File.Delete("RemoteControlClient.log");
        client.PingServer();
        // Closing again releases the file before it is read.
        ClientObj.CloseLogFile();
        Assert.Contains("PingServer -> 0x00000000", File.ReadAllText("RemoteControlClient.log"));
    }
}
