// Remote reader server stand-in: relays what remoteReader and remoteWriter send, over plain HTTP
// on 127.0.0.1. It is no copy of any real server; it keeps sessions by id and hands each
// writer's command to the reader's next fetch and the reader's answer back to the writer.
//   ?action=new                       -> "ID=<n>"          a reader opens a session
//   ?action=new&id=N                  -> "OK"              a writer attaches (404 if unknown)
//   ?action=command&id=N&dad=D&capdu=H -> answer hex       waits for the reader's RAPDU
//   ?action=fetch&id=N[&rapdu=H]      -> "ID=N&DAD=D&CAPDU=H" or "" after a second without one
//   ?action=close&id=N                -> "OK"              ends the session
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace RemoteRelay
{
    public class Relay
    {
        private class Session
        {
            public readonly Queue<string> Commands = new Queue<string>();
            public readonly Queue<Answer> Waiting = new Queue<Answer>();
        }

        private class Answer
        {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public string Value = "";
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();
        private readonly object gate = new object();
        private int nextId;

        public int Port { get; }
        /// <summary>How long a fetch waits for a command and a command for its answer.</summary>
        public TimeSpan FetchWait = TimeSpan.FromSeconds(1), CommandWait = TimeSpan.FromSeconds(10);

        /// <summary>Listens on http://127.0.0.1:port/ (all paths).</summary>
        public Relay(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "relay" }.Start();
        }

        public void Stop() => listener.Close();

        private void Accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(c));
            }
        }

        private void Handle(HttpListenerContext c)
        {
            var q = c.Request.QueryString;
            int status = 200;
            string body = "";
            bool hasId = int.TryParse(q["id"], out int id);
            Session s = null;
            lock (gate)
                if (hasId) sessions.TryGetValue(id, out s);
            switch (q["action"])
            {
                case "new":
                    if (!hasId)
                        lock (gate) { id = nextId++; sessions[id] = new Session(); body = "ID=" + id; }
                    else if (s == null) status = 404;
                    else body = "OK";
                    break;
                case "command":
                    if (s == null) { status = 404; break; }
                    Answer a = new Answer();
                    lock (gate)
                    {
                        s.Commands.Enqueue("ID=" + id + "&DAD=" + q["dad"] + "&CAPDU=" + q["capdu"]);
                        s.Waiting.Enqueue(a);
                        Monitor.PulseAll(gate);
                    }
                    if (a.Done.WaitOne(CommandWait)) body = a.Value;
                    else status = 504;
                    break;
                case "fetch":
                    if (s == null) { status = 404; break; }
                    body = Fetch(s, q["rapdu"]);
                    break;
                case "close":
                    lock (gate)
                    {
                        if (s != null)
                            foreach (Answer w in s.Waiting) w.Done.Set();
                        sessions.Remove(id);
                    }
                    body = "OK";
                    break;
                default:
                    status = 400;
                    break;
            }
            try
            {
                byte[] b = Encoding.ASCII.GetBytes(body);
                c.Response.StatusCode = status;
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
            catch (Exception) { }
        }

        /// <summary>Hands a RAPDU to the oldest waiting writer, then waits for the next command.</summary>
        private string Fetch(Session s, string rapdu)
        {
            DateTime end = DateTime.UtcNow + FetchWait;
            lock (gate)
            {
                if (!string.IsNullOrEmpty(rapdu) && s.Waiting.Count > 0)
                {
                    Answer a = s.Waiting.Dequeue();
                    a.Value = rapdu;
                    a.Done.Set();
                }
                while (s.Commands.Count == 0)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return "";
                    Monitor.Wait(gate, left);
                }
                return s.Commands.Dequeue();
            }
        }

        /// <summary>Setting: RELAY_PORT (default 8080).</summary>
        public static void Main(string[] args)
        {
            Relay r = new Relay(int.Parse(Environment.GetEnvironmentVariable("RELAY_PORT") ?? "8080"));
            Console.WriteLine("relay listening on http://127.0.0.1:" + r.Port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
