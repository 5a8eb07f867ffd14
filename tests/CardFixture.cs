using System;
using System.IO;
using CardStandIn;
using libPCSC;
using libPCSC.pcscWrapper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One fresh stand-in card per test run, in the reader "Virtual PCD 00 00" of pcscd.
    /// </summary>
    public sealed class CardFixture : IDisposable
    {
        public const string ReaderName = "Virtual PCD 00 00";
        public readonly VpcdCard Card;

        public CardFixture()
        {
            pcscWrapperLocal pcsc = new pcscWrapperLocal();
            nuint ctx = pcsc.EstablishContext();
            if (ctx == Globals.SCARD_INVALID_HANDLE)
                throw new InvalidOperationException("pcscd is not running: start it (with vsmartcard-vpcd) before the tests.");
            try
            {
                string host = Environment.GetEnvironmentVariable("CARD_HOST") ?? "localhost";
                int port = int.Parse(Environment.GetEnvironmentVariable("CARD_PORT") ?? "35963");
                Card = new VpcdCard(host, port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "card.txt"));
                // The loop checks up to 100 times, 100 ms apart, so pcscd has about ten seconds to
                // notice the card.
                for (int i = 0; i < 100 && !pcsc.ReaderValidCard(ctx, ReaderName); i++)
                    System.Threading.Thread.Sleep(100);
                if (!pcsc.ReaderValidCard(ctx, ReaderName))
                    throw new InvalidOperationException("pcscd does not see the card stand-in in " + ReaderName);
            }
            finally
            {
                pcsc.ReleaseContext(ctx);
            }
        }

        /// <summary>Puts a card with the initial content of card.txt into the reader.</summary>
        public void FreshCard() =>
            Card.Insert(new VirtualCard(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "card.txt")));

        public void Dispose() => Card.Remove();
    }

    /// <summary>
    /// Test classes marked with the "card" collection share this one fixture instance, and xUnit
    /// does not run them in parallel with each other.
    /// </summary>
    [CollectionDefinition("card")]
    public class CardCollection : ICollectionFixture<CardFixture> { }
}
