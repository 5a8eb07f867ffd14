using System;
using System.Collections.Generic;

namespace libSmartCard
{
    /// <summary>
    /// A BER-TLV object: one- or two-byte tag, length in short (up to 127) or long form (81 xx,
    /// 82 xx xx), and its value; constructed objects give their children by tag. A length that
    /// runs past the data takes what is there, so plain data (a key value) parses without a throw.
    /// </summary>
    public class TLVObject
    {
        public int Tag { get; }
        public byte[] Value { get; }
        /// <summary>Bytes the whole object takes, header included.</summary>
        public int Length { get; }

        public TLVObject(byte[] data) : this(data, 0) { }

        private TLVObject(byte[] data, int offset)
        {
            int i = offset;
            if (data == null || data.Length - offset < 2)
                throw new ArgumentException("no TLV");
            int tag = data[i++];
            if ((tag & 0x1F) == 0x1F)
            {
                tag = (tag << 8) | data[i++];
                while ((data[i - 1] & 0x80) != 0)
                    tag = (tag << 8) | data[i++];
            }
            int len = data[i++];
            if (len > 0x80)
            {
                int n = len & 0x7F;
                len = 0;
                for (int k = 0; k < n && i < data.Length; k++)
                    len = (len << 8) | data[i++];
            }
            if (i > data.Length || len < 0)
                throw new ArgumentException("TLV header exceeds data");
            len = Math.Min(len, data.Length - i);
            Tag = tag;
            Value = new byte[len];
            Array.Copy(data, i, Value, 0, len);
            Length = i + len - offset;
        }

        /// <summary>The children of a constructed object; empty when the value is no TLV list.</summary>
        public List<TLVObject> SubObjects
        {
            get
            {
                List<TLVObject> ret = new List<TLVObject>();
                try
                {
                    for (int i = 0; i < Value.Length;)
                    {
                        TLVObject t = new TLVObject(Value, i);
                        ret.Add(t);
                        i += t.Length;
                    }
                }
                catch (Exception)
                {
                    ret.Clear();
                }
                return ret;
            }
        }

        /// <summary>The first child with the tag, or null.</summary>
        public TLVObject getSubObject(int tag)
        {
            foreach (TLVObject t in SubObjects)
                if (t.Tag == tag)
                    return t;
            return null;
        }

        public static byte[] generateTLVObject(byte tag, byte[] value) =>
            generate(new[] { tag }, value);

        public static byte[] generateTLVObject(short tag, byte[] value) =>
            generate(new[] { (byte)(tag >> 8), (byte)tag }, value);

        private static byte[] generate(byte[] tag, byte[] value)
        {
            value = value ?? new byte[0];
            byte[] len = value.Length < 0x80 ? new[] { (byte)value.Length }
                : value.Length < 0x100 ? new byte[] { 0x81, (byte)value.Length }
                : new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length };
            return SBConvert.Combine(SBConvert.Combine(tag, len), value);
        }
    }
}
