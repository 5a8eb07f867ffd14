using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using libPCSC;
using libPCSC.pcscRemote;
using libPCSC.pcscWrapper;
using RemoteRelay;
using Xunit;

namespace Tests
{
    [Collection("card")]
    public class RemoteTests : IDisposable
    {
        private readonly Relay relay;
        private readonly remoteConfiguration config;

        public RemoteTests(CardFixture fixture)
        {
            // xUnit builds a new instance for each test, so every test starts from a fresh card
            // and its own relay.
            fixture.FreshCard();
            int port = FreePort();
            relay = new Relay(port);
            config = new remoteConfiguration("test", "127.0.0.1", port.ToString(), "/", LogState.CRAPDU, false);
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a port; it is read back and released, so it was only
        /// known to be free at that moment.
        /// </summary>
        private static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>
        /// Stopping the relay here releases its port even when a test fails.
        /// </summary>
        public void Dispose() => relay.Stop();

        [Fact]
        public void WriterCommandReachesTheCardThroughTheReader()
        {
            pcscWrapperLocal pcsc = new pcscWrapperLocal();
            nuint ctx = pcsc.EstablishContext();
            nuint card = pcsc.Connect(ctx, CardFixture.ReaderName);
            CommandArgs received = null;
            // Declared before construction so the callback can refer to the reader it belongs to.
            remoteReader reader = null;
            reader = new remoteReader(config, (s, c) =>
            {
                // Invalid commands are ignored, leaving received as it was; the card's hex answer
                // placed in ProviderQeue is what the writer's Command returns.
                if (!c.Valid) return;
                received = c;
                reader.ProviderQeue = HelperClass.HexValuesToHexString(pcsc.Transmit(card, c.APDU, pcsc.GetProtocol()));
            });
            try
            {
                Assert.Equal("http://127.0.0.1:" + relay.Port + "/", config.uri);
                // Connect yields the session ID the writer must use; a negative value would mean
                // no session.
                int id = reader.Connect();
                Assert.True(id >= 0 && reader.Connected);
                remoteWriter writer = new remoteWriter(config, id);
                Assert.True(writer.Connect());

                // SELECT EF.GDO, then READ BINARY: the card's answers come back to the writer.
                Assert.Equal("9000", writer.Command(0, "00A4020C022F02"));
                string read = writer.Command(0, "00B0000000");
                Assert.StartsWith("5A0A80276883110000012345", read);
                Assert.EndsWith("9000", read);
                // The callback saw the last command with the reader's session ID and the card as
                // destination.
                Assert.Equal(id, received.ID);
                Assert.Equal(Target.ICC, received.DAD);
                Assert.Equal("00B0000000", received.APDUasString);

                // An ID with no session behind it gives an empty answer and a refused connect.
                Assert.Equal("", new remoteWriter(config, id + 100).Command(0, "00A4000C"));
                Assert.False(new remoteWriter(config, id + 100).Connect());
                Assert.True(writer.Disconnect());
                Assert.False(writer.Connected);
                Assert.True(reader.Disconnect());
                Assert.False(reader.Connected);

                // Connected again, the reader polls again.
                remoteWriter next = new remoteWriter(config, reader.Connect());
                Assert.True(next.Connect());
                Assert.Equal("9000", next.Command(0, "00A4020C022F02"));
                Assert.True(reader.Disconnect());
            }
            finally
            {
                // Runs even when an assertion fails, so the card connection and context are
                // released.
                pcsc.Disconnect(card, 0);
                pcsc.ReleaseContext(ctx);
            }
        }

        [Fact]
        public void FailingFetchesArePaced()
        {
            // A server that opens the session, then fails every fetch.
            int port = FreePort(), fetches = 0;
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = server.GetContext();
                        // Only action=new opens a session and gets "ID=1" with status 200; every
                        // other request counts as a fetch and gets 500 with an empty body, since
                        // the write count is 0.
                        bool open = c.Request.QueryString["action"] == "new";
                        if (!open) Interlocked.Increment(ref fetches);
                        c.Response.StatusCode = open ? 200 : 500;
                        c.Response.OutputStream.Write(Encoding.ASCII.GetBytes("ID=1"), 0, open ? 4 : 0);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            remoteReader reader = new remoteReader(new remoteConfiguration("test", "127.0.0.1", port.ToString(), "/", LogState.CRAPDU, false), null);
            Assert.Equal(1, reader.Connect());
            Thread.Sleep(1500);
            reader.Disconnect();
            server.Close();
            // Over 1.5 seconds the reader may fetch one to three times, so failed fetches are
            // retried with a delay rather than in a tight loop.
            Assert.InRange(fetches, 1, 3);
        }
    }
}
