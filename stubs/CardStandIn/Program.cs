// Card stand-in: connects the in-memory card (VirtualCard) to the vpcd reader driver of pcscd.
// vpcd sends 2-byte big-endian length-prefixed messages: one byte is a control message (0 power
// off, 1 power on, 2 reset, 4 get ATR), anything longer is a command APDU. Answers carry the
// same length prefix.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace CardStandIn
{
    public class VpcdCard
    {
        public VirtualCard Card { get; private set; }
        private readonly TcpClient client;
        private readonly Thread worker;
        private readonly object cardLock = new object();

        /// <summary>Connects to vpcd at host:port and answers it on a background thread.</summary>
        public VpcdCard(string host, int port, string dataFile)
        {
            Card = new VirtualCard(dataFile);
            client = new TcpClient(host, port);
            worker = new Thread(Serve) { IsBackground = true, Name = "card stand-in" };
            worker.Start();
        }

        private void Serve()
        {
            try
            {
                NetworkStream s = client.GetStream();
                while (true)
                {
                    byte[] msg = ReadMessage(s);
                    if (msg == null) return;
                    if (msg.Length == 1)
                    {
                        if (msg[0] == 4) WriteMessage(s, Card.Atr);
                        else if (msg[0] != 0) Card.Reset();
                        continue;
                    }
                    lock (cardLock)
                        WriteMessage(s, Card.Process(msg));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        private static byte[] ReadMessage(NetworkStream s)
        {
            byte[] len = ReadExactly(s, 2);
            return len == null ? null : ReadExactly(s, (len[0] << 8) | len[1]);
        }

        private static byte[] ReadExactly(NetworkStream s, int n)
        {
            byte[] buf = new byte[n];
            for (int got = 0; got < n;)
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return buf;
        }

        private static void WriteMessage(NetworkStream s, byte[] data)
        {
            byte[] msg = new byte[data.Length + 2];
            msg[0] = (byte)(data.Length >> 8);
            msg[1] = (byte)data.Length;
            Array.Copy(data, 0, msg, 2, data.Length);
            s.Write(msg, 0, msg.Length);
        }

        /// <summary>Swaps in another card without a reset, e.g. a fresh one from the data file.</summary>
        public void Insert(VirtualCard card)
        {
            lock (cardLock)
                Card = card;
        }

        /// <summary>Takes the card out of the reader.</summary>
        public void Remove() => client.Close();

        /// <summary>
        /// Settings: CARD_HOST and CARD_PORT (default localhost:35963, the reader "Virtual PCD
        /// 00 00"), CARD_DATA (default card.txt beside the program).
        /// </summary>
        public static void Main(string[] args)
        {
            string host = Environment.GetEnvironmentVariable("CARD_HOST") ?? "localhost";
            int port = int.Parse(Environment.GetEnvironmentVariable("CARD_PORT") ?? "35963");
            string data = Environment.GetEnvironmentVariable("CARD_DATA") ??
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "card.txt");
            VpcdCard card = new VpcdCard(host, port, data);
            Console.WriteLine("card stand-in connected to vpcd at " + host + ":" + port);
            card.worker.Join();
        }
    }
}
