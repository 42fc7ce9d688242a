// Stand-in for the RemoteControl server. The real server runs on the instrument's computer and
// commands the instrument; this plain one has no instrument. It speaks the same line protocol on
// 127.0.0.1, keeps who holds control and each client's context and mask, and runs its one SCRIPT
// with /bin/sh -c, so that the client library can run against it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ellalin.MetroproRemoteControl.Stubs
{
    /// <summary>
    /// Stand-in for the RemoteControl server: one thread per client, one script at a time.
    /// </summary>
    public class RemoteControlServer : IDisposable
    {
        sealed class Client
        {
            public TcpClient tcp;
            public StreamWriter writer;
            public int context = 0;    // Desktop until set
            public int mask = 0;       // None until set

            // Sends one line; a client that has gone away just misses it.
            public void Send(String line)
            {
                lock (this)
                {
                    try
                    {
                        writer.WriteLine(line);
                    }
                    catch (IOException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }

        const int EndScript = 5;

        readonly TcpListener listener;
        readonly String script;
        readonly List<Client> clients = new List<Client>();
        Client controlHolder;
        bool scriptRunning;
        int lastResult;

        public RemoteControlServer(int port, String script)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.script = script;
        }

        public int Port
        {
            get {return ((IPEndPoint)listener.LocalEndpoint).Port;}
        }

        static void Main(String[] args)
        {
            RemoteControlServer server = new RemoteControlServer(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("RemoteControl stand-in server listening on 127.0.0.1:{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and drops every client's connection.
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
            lock (clients)
                foreach (Client c in clients)
                    c.tcp.Close();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = listener.AcceptTcpClient();
                    new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (InvalidOperationException)
            {
                // stopped before or while it waited
            }
        }

        void Serve(TcpClient tcp)
        {
            Client c = new Client { tcp = tcp };
            c.writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            lock (clients)
                clients.Add(c);
            try
            {
                StreamReader reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
                String line;
                while ((line = reader.ReadLine()) != null)
                    c.Send(Answer(c, line).ToString());
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                lock (clients)
                {
                    clients.Remove(c);
                    if (controlHolder == c)
                        controlHolder = null;
                }
                tcp.Close();
            }
        }

        // Answers one request line; the lock on clients guards all the server's state.
        int Answer(Client c, String line)
        {
            String[] words = line.Split(' ');
            int n = 0;
            lock (clients)
            {
                bool otherHolds = (controlHolder != null) && (controlHolder != c);
                switch (words[0])
                {
                    case "PingServer":
                        return 0;
                    case "RequestControl":
                    case "ReleaseControl":
                        if (otherHolds)
                            return 0x10000007;
                        controlHolder = (words[0] == "RequestControl") ? c : null;
                        return 0;
                    case "SetScriptContext":
                        if ((words.Length != 2) || !int.TryParse(words[1], out n) || (n != 0 && n != 1))    // Desktop 0, FrontmostApp 1
                            return 0x10000003;
                        if (scriptRunning)
                            return 0x10000004;
                        if (otherHolds)
                            return 0x10000007;
                        c.context = n;
                        return 0;
                    case "SetStatusCallbackMask":
                        if (words.Length == 2)
                            int.TryParse(words[1], out c.mask);
                        return 0;
                    case "StartScript":
                        if (scriptRunning)
                            return 0x10000004;
                        if (otherHolds)
                            return 0x10000007;
                        RunScript(c.context);
                        return 0;
                    case "IsScriptRunning":
                        return scriptRunning ? 1 : 0;
                    case "GetScriptError":
                        return lastResult;
                    default:
                        // not a request of the protocol
                        return -1;
                }
            }
        }

        // Starts SCRIPT in the given context; when it ends, its result is stored first, then
        // EndScript goes to each client whose mask holds the Script bit.
        void RunScript(int context)
        {
            ProcessStartInfo info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add(script);
            info.Environment["SCRIPT_CONTEXT"] = context.ToString();
            Process process = Process.Start(info);
            scriptRunning = true;
            lastResult = 0;
            new Thread(() =>
            {
                process.WaitForExit();
                List<Client> observers;
                lock (clients)
                {
                    lastResult = (process.ExitCode == 0) ? 0 : 0x10000002;
                    scriptRunning = false;
                    observers = clients.FindAll(o => (o.mask & (1 << (EndScript - 1))) != 0);
                }
                foreach (Client o in observers)
                    o.Send("StatusCallback " + EndScript);
            }) { IsBackground = true }.Start();
        }
    }
}
