using System;

namespace libSmartCard
{
    /// <summary>
    /// The outcome of one card command: instruction byte, status word, response data, an info
    /// text and the name of the function that sent it.
    /// </summary>
    public class CardResponse
    {
        public byte Instruction { get; }
        public int StatusWord { get; }
        public byte[] Response { get; }
        public string Info { get; }
        public string Function { get; }

        public CardResponse(byte Instruction, int StatusWord, byte[] Response, string Info, string Function)
        {
            this.Instruction = Instruction;
            this.StatusWord = StatusWord & 0xFFFF;
            this.Response = Response;
            this.Info = Info;
            this.Function = Function;
        }

        public bool Success => StatusWord == 0x9000;
    }

    /// <summary>
    /// State of a PIN as the card reports it to a VERIFY without data.
    /// </summary>
    public class PinStatus
    {
        public bool Found { get; }
        public bool NullPin { get; }
        public bool Locked { get; }
        /// <summary>Tries left; -1 when the card did not report a counter.</summary>
        public int RetryCount { get; }

        public PinStatus(int statusWord)
        {
            statusWord &= 0xFFFF;
            RetryCount = -1;
            if ((statusWord & 0xFFF0) == 0x63C0)
            {
                Found = true;
                RetryCount = statusWord & 0x0F;
                Locked = RetryCount == 0;
            }
            else if (statusWord == 0x6983)
            {
                Found = Locked = true;
                RetryCount = 0;
            }
            else if (statusWord == 0x62C1 || statusWord == 0x62C7)
            {
                Found = NullPin = true;
            }
            else if (statusWord == 0x9000)
            {
                Found = true;
            }
        }
    }
}
