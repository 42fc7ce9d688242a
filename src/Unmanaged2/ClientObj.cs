using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Ellalin.MetroproRemoteControl.Client.Interop.Unmanaged2
{
    /// <summary>
    /// The client side of the link to the RemoteControl server.  It lives in unmanaged memory, made
    /// by New and freed by delete, and keeps its managed state behind a GCHandle.  Every request is
    /// one text line, answered by one line holding a decimal error code.
    /// </summary>
    public unsafe struct ClientObj
    {
        // index of the managed ClientObj in its table
        int index;
        // GCHandle of the Link that holds the connection
        IntPtr link;

        // how often a wait asks the server whether a script still runs
        const int PollMillisecs = 50;

        // the log file shared by all clients, opened at first use
        static StreamWriter logFile;
        static readonly object logLock = new object();

        /// <summary>
        /// The managed state of one client: where the server is, the connection, and the answers
        /// that the reader thread has received.
        /// </summary>
        sealed class Link
        {
            public String serverName;
            public int port;
            public TcpClient tcp;
            public StreamReader reader;
            public StreamWriter writer;
            public BlockingCollection<int> answers;
        }

        /// <summary>
        /// Factory that allocates an unmanaged ClientObj for the managed ClientObj at index.
        /// </summary>
        public static ClientObj* New(int index, String serverName, int port)
        {
            ClientObj* pClientObj = (ClientObj*)Marshal.AllocHGlobal(sizeof(ClientObj));
            pClientObj->index = index;
            pClientObj->link = GCHandle.ToIntPtr(GCHandle.Alloc(new Link { serverName = serverName, port = port }));
            return pClientObj;
        }

        /// <summary>
        /// Frees an unmanaged ClientObj made by New.
        /// </summary>
        public static void delete(ClientObj* pClientObj)
        {
            GCHandle.FromIntPtr(pClientObj->link).Free();
            Marshal.FreeHGlobal((IntPtr)pClientObj);
        }

        Link Target
        {
            get {return (Link)GCHandle.FromIntPtr(link).Target;}
        }

        public int OpenInterface()
        {
            int clientIndex = index;
            return Call("OpenInterface", l => Open(l, clientIndex));
        }

        public int CloseInterface()
        {
            return Call("CloseInterface", l => l.tcp == null ? 0x20000004 : Close(l));
        }

        public int PingServer()
        {
            return Request("PingServer");
        }

        public int RequestControl()
        {
            return Request("RequestControl");
        }

        public int ReleaseControl()
        {
            return Request("ReleaseControl");
        }

        public int SetScriptContext(int context)
        {
            return Request("SetScriptContext " + context);
        }

        public int SetStatusCallbackMask(int mask)
        {
            return Request("SetStatusCallbackMask " + mask);
        }

        public int StartScript()
        {
            return Request("StartScript");
        }

        public bool IsScriptRunning()
        {
            return Request("IsScriptRunning") == 1;
        }

        /// <summary>
        /// Returns the result of the last script: 0 when it ended normally or none has run.
        /// </summary>
        public int GetScriptError()
        {
            return Request("GetScriptError");
        }

        /// <summary>
        /// Starts the script and, when wait is true, returns only once it has ended.
        /// </summary>
        public int RunScript(bool wait)
        {
            int err;
            err = StartScript();
            if ((err == 0) && wait)
                while (IsScriptRunning())
                    Thread.Sleep(PollMillisecs);
            return err;
        }

        /// <summary>
        /// Returns true once no script runs, or false when timeoutMillisecs have passed first.
        /// </summary>
        public bool WaitIdle(int timeoutMillisecs)
        {
            long end = Environment.TickCount64 + timeoutMillisecs;
            while (IsScriptRunning())
            {
                if (Environment.TickCount64 >= end)
                    return false;
                Thread.Sleep(PollMillisecs);
            }
            return true;
        }

        /// <summary>
        /// Ends the work of this object before it is deleted: closes the connection if it is open.
        /// </summary>
        public void Shutdown()
        {
            if (Target.tcp != null)
                CloseInterface();
        }

        public static void CloseLogFile()
        {
            lock (logLock)
            {
                if (logFile != null)
                    logFile.Close();
                logFile = null;
            }
        }

        // Sends one request line and waits for its answer.
        int Request(String line)
        {
            return Call(line, l => l.tcp == null ? 0x20000004 : Send(l, line));
        }

        // Runs one request at a time for this client, and logs it with its answer.
        int Call(String request, Func<Link, int> body)
        {
            Link l = Target;
            int answer;
            lock (l)
                answer = body(l);
            lock (logLock)
            {
                if (logFile == null)
                    logFile = new StreamWriter("RemoteControlClient.log", true) { AutoFlush = true };
                logFile.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} client {1}: {2} -> 0x{3:X8}", DateTime.Now, index, request, answer);
            }
            return answer;
        }

        static int Send(Link l, String line)
        {
            int answer;
            try
            {
                l.writer.WriteLine(line);
            }
            catch (IOException)
            {
                return 0x10000001;
            }
            // the reader thread completes the queue when the link drops
            if (!l.answers.TryTake(out answer, Timeout.Infinite))
                return 0x10000001;
            return answer;
        }

        static int Open(Link l, int index)
        {
            if (l.tcp != null)
                return 0;
            TcpClient tcp = new TcpClient();
            try
            {
                tcp.Connect(l.serverName, l.port);
            }
            catch (SocketException)
            {
                tcp.Dispose();
                return 0x10000001;
            }
            l.tcp = tcp;
            l.reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
            l.writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            l.answers = new BlockingCollection<int>();
            StreamReader reader = l.reader;
            BlockingCollection<int> answers = l.answers;
            new Thread(() => ReadLines(reader, answers, index)) { IsBackground = true }.Start();
            return 0;
        }

        static int Close(Link l)
        {
            l.tcp.Close();
            l.tcp = null;
            return 0;
        }

        // The reader thread: answers go to the queue, and each status event is raised on the
        // managed ClientObj from a pool thread, so that its handler may call the client.
        static void ReadLines(StreamReader reader, BlockingCollection<int> answers, int index)
        {
            try
            {
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("StatusCallback "))
                    {
                        int status = int.Parse(line.Substring("StatusCallback ".Length));
                        ThreadPool.QueueUserWorkItem(_ => Interop.ClientObj.LookupClientObj(index)?.RaiseStatusCallbackEvent(status));
                    }
                    else
                        answers.Add(int.Parse(line));
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                answers.CompleteAdding();
            }
        }
    }
}
