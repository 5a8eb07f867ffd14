// Card stand-in: a plain in-memory ISO 7816-4 card for tests and the example host. It is no
// copy of any real card operating system: it keeps files, records and PINs with retry counters
// and computes every answer from that state. Its initial content comes from card.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CardStandIn
{
    public class CardFile
    {
        public ushort Fid;
        public byte[] Aid;
        public bool IsDF;
        public bool IsRecordFile;
        public int RecordSize;
        public byte[] Data = new byte[0];
        public List<byte[]> Records = new List<byte[]>();
        public byte LifeCycle = 0x05;
        public CardFile Parent;
        public List<CardFile> Children = new List<CardFile>();
        public List<Pin> Pins = new List<Pin>();
    }

    public class Pin
    {
        public byte Ref;
        public byte[] Value;
        public int MaxRetries;
        public int Retries;
        public bool NullPin;
        public byte ResetBy;
        public bool CountsUses;
        public bool Verified;
    }

    public class VirtualCard
    {
        public byte[] Atr;
        public CardFile MF = new CardFile { Fid = 0x3F00, IsDF = true };
        private CardFile currentDF;
        private CardFile currentEF;

        public VirtualCard(string dataFile)
        {
            foreach (string raw in File.ReadAllLines(dataFile))
            {
                string[] p = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0 || p[0].StartsWith("#"))
                    continue;
                switch (p[0])
                {
                    case "atr":
                        Atr = Hex(p[1]);
                        break;
                    case "df":
                        AddFile(p[1]).IsDF = true;
                        if (p.Length > 2) Find(p[1]).Aid = Hex(p[2]);
                        break;
                    case "ef":
                        AddFile(p[1]).Data = Hex(p[2]);
                        break;
                    case "rf":
                        CardFile rf = AddFile(p[1]);
                        rf.IsRecordFile = true;
                        rf.RecordSize = int.Parse(p[2]);
                        rf.Records.AddRange(p.Skip(3).Select(Hex));
                        break;
                    case "pin":
                        Pin pin = new Pin { Ref = Hex(p[2])[0], Value = System.Text.Encoding.ASCII.GetBytes(p[3]), MaxRetries = int.Parse(p[4]) };
                        pin.Retries = pin.MaxRetries;
                        for (int i = 5; i < p.Length; i++)
                        {
                            if (p[i] == "null") pin.NullPin = true;
                            if (p[i] == "resetby") pin.ResetBy = Hex(p[++i])[0];
                            if (p[i] == "uses") pin.CountsUses = true;
                        }
                        Find(p[1]).Pins.Add(pin);
                        break;
                }
            }
            Reset();
        }

        /// <summary>Power-up: the MF is selected and no PIN is verified.</summary>
        public void Reset()
        {
            currentDF = MF;
            currentEF = null;
            foreach (Pin pin in AllFiles(MF).SelectMany(f => f.Pins))
                pin.Verified = false;
        }

        private static IEnumerable<CardFile> AllFiles(CardFile f) =>
            new[] { f }.Concat(f.Children.SelectMany(AllFiles));

        private CardFile Find(string path)
        {
            CardFile f = MF;
            foreach (string fid in path.Split('/').Skip(1))
                f = f.Children.First(c => c.Fid == Convert.ToUInt16(fid, 16));
            return f;
        }

        private CardFile AddFile(string path)
        {
            int cut = path.LastIndexOf('/');
            CardFile parent = Find(path.Substring(0, cut));
            CardFile f = new CardFile { Fid = Convert.ToUInt16(path.Substring(cut + 1), 16), Parent = parent };
            parent.Children.Add(f);
            return f;
        }

        private static byte[] Hex(string s) =>
            Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();

        private static byte[] SW(int sw, byte[] data = null) =>
            (data ?? new byte[0]).Concat(new[] { (byte)(sw >> 8), (byte)sw }).ToArray();

        /// <summary>Answers one command APDU with data and status word.</summary>
        public byte[] Process(byte[] apdu)
        {
            if (apdu.Length < 4)
                return SW(0x6700);
            byte ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            byte[] data = new byte[0];
            int le = -1;
            ParseBody(apdu, ref data, ref le);
            try
            {
                // No command here checks access conditions or a verified PIN before reading,
                // writing, creating or deleting files, whereas an ISO 7816-4 card answers 6982
                // when the security status is not satisfied.
                switch (ins)
                {
                    case 0xA4: return Select(p1, p2, data);
                    case 0xB0: return ReadBinary(p1, p2, le);
                    case 0xD6: return UpdateBinary(p1, p2, data);
                    // ERASE BINARY here ignores P1-P2 and clears the whole current file; in ISO
                    // 7816-4, P1-P2 give the offset from which erasing starts.
                    case 0x0E: return EraseBinary();
                    // READ RECORD here ignores P2 and always takes P1 as an absolute record
                    // number, so P1 00 gives 6A83; ISO 7816-4 uses P2 for a short EF identifier
                    // and the reference method, and P1 00 there means the current record.
                    case 0xB2: return ReadRecord(p1);
                    case 0xDC: return UpdateRecord(p1, data);
                    case 0xE2: return AppendRecord(data);
                    case 0x0C: return EraseRecord(p1);
                    case 0xE0: return CreateFile(data);
                    // ACTIVATE here ignores P1, P2 and the data field and always acts on the
                    // current EF, else the current DF; ISO 7816-9 lets the command name the file
                    // the way SELECT does.
                    case 0x44: return Activate();
                    case 0xE4: return DeleteFile(data);
                    case 0x20: return Verify(p2, data);
                    case 0x24: return ChangeReferenceData(p1, p2, data);
                    case 0x2C: return ResetRetryCounter(p1, p2, data);
                    default: return SW(0x6D00);
                }
            }
            catch (Exception)
            {
                return SW(0x6F00);
            }
        }

        /// <summary>Short and extended Lc/Le as in ISO 7816-3 case 1 to 4.</summary>
        private static void ParseBody(byte[] a, ref byte[] data, ref int le)
        {
            int n = a.Length - 4;
            if (n == 0) return;
            if (n == 1) { le = a[4] == 0 ? 256 : a[4]; return; }
            if (a[4] != 0 || n == 2)
            {
                int lc = a[4];
                data = a.Skip(5).Take(lc).ToArray();
                if (n == lc + 2) le = a[5 + lc] == 0 ? 256 : a[5 + lc];
                return;
            }
            if (n == 3) { le = (a[5] << 8) | a[6]; if (le == 0) le = 65536; return; }
            int elc = (a[5] << 8) | a[6];
            data = a.Skip(7).Take(elc).ToArray();
            if (n == elc + 5) { le = (a[7 + elc] << 8) | a[8 + elc]; if (le == 0) le = 65536; }
        }

        private byte[] Select(byte p1, byte p2, byte[] data)
        {
            CardFile f = null;
            switch (p1)
            {
                case 0x00:
                    if (data.Length == 0 || (data[0] == 0x3F && data[1] == 0x00)) f = MF;
                    else f = Child(currentDF, data);
                    break;
                case 0x01: f = Child(currentDF, data); if (f != null && !f.IsDF) f = null; break;
                case 0x02: f = Child(currentDF, data); if (f != null && f.IsDF) f = null; break;
                case 0x03: f = currentDF.Parent ?? MF; break;
                // Only an exact, full DF name matches here, and the first/next occurrence bits of
                // P2 are ignored; ISO 7816-4 also allows selection by a right-truncated DF name.
                case 0x04: f = AllFiles(MF).FirstOrDefault(c => c.Aid != null && c.Aid.SequenceEqual(data)); break;
                case 0x08:
                case 0x09:
                    f = p1 == 0x08 ? MF : currentDF;
                    for (int i = 0; f != null && i + 1 < data.Length; i += 2)
                        f = Child(f, data.Skip(i).Take(2).ToArray());
                    break;
                default: return SW(0x6A86);
            }
            if (f == null)
                return SW(0x6A82);
            if (f.IsDF) { currentDF = f; currentEF = null; }
            else { currentDF = f.Parent; currentEF = f; }
            // Any P2 without both bits of 0x0C set gets the FCP template, so a request for FCI (P2
            // 00) or FMD (P2 08) also gets FCP, unlike ISO 7816-4.
            return (p2 & 0x0C) == 0x0C ? SW(0x9000) : SW(0x9000, FcpOf(f));
        }

        private static CardFile Child(CardFile df, byte[] fid) =>
            fid.Length != 2 ? null : df.Children.FirstOrDefault(c => c.Fid == ((fid[0] << 8) | fid[1]));

        /// <summary>The FCP template: size, descriptor, FID, DF name and life cycle status.</summary>
        private static byte[] FcpOf(CardFile f)
        {
            List<byte> b = new List<byte>();
            if (!f.IsDF)
            {
                int size = f.IsRecordFile ? f.Records.Count * f.RecordSize : f.Data.Length;
                b.AddRange(new byte[] { 0x80, 0x02, (byte)(size >> 8), (byte)size });
            }
            b.AddRange(f.IsDF ? new byte[] { 0x82, 0x01, 0x38 } : f.IsRecordFile
                ? new byte[] { 0x82, 0x03, 0x02, 0x00, (byte)f.RecordSize } : new byte[] { 0x82, 0x01, 0x01 });
            b.AddRange(new byte[] { 0x83, 0x02, (byte)(f.Fid >> 8), (byte)f.Fid });
            if (f.Aid != null) { b.Add(0x84); b.Add((byte)f.Aid.Length); b.AddRange(f.Aid); }
            b.AddRange(new byte[] { 0x8A, 0x01, f.LifeCycle });
            return new byte[] { 0x62, (byte)b.Count }.Concat(b).ToArray();
        }

        private CardFile CurrentEF(bool records)
        {
            if (currentEF == null || currentEF.IsRecordFile != records)
                throw new InvalidOperationException();
            return currentEF;
        }

        private byte[] ReadBinary(byte p1, byte p2, int le)
        {
            if (currentEF == null) return SW(0x6986);
            if (currentEF.IsRecordFile) return SW(0x6981);
            // All 16 bits of P1-P2 are read as the offset, here and in UpdateBinary; ISO 7816-4
            // instead reads a P1 with bit 8 set as a short EF identifier plus a one-byte offset in
            // P2.
            int offset = (p1 << 8) | p2;
            if (offset > currentEF.Data.Length) return SW(0x6B00);
            int n = Math.Min(le < 0 ? 256 : le, currentEF.Data.Length - offset);
            return SW(0x9000, currentEF.Data.Skip(offset).Take(n).ToArray());
        }

        private byte[] UpdateBinary(byte p1, byte p2, byte[] data)
        {
            if (currentEF == null) return SW(0x6986);
            if (currentEF.IsRecordFile) return SW(0x6981);
            int offset = (p1 << 8) | p2;
            if (offset + data.Length > currentEF.Data.Length) return SW(0x6B00);
            Array.Copy(data, 0, currentEF.Data, offset, data.Length);
            return SW(0x9000);
        }

        private byte[] EraseBinary()
        {
            if (currentEF == null) return SW(0x6986);
            CardFile f = CurrentEF(false);
            Array.Clear(f.Data, 0, f.Data.Length);
            return SW(0x9000);
        }

        private byte[] ReadRecord(byte nr)
        {
            if (currentEF == null) return SW(0x6986);
            CardFile f = CurrentEF(true);
            if (nr == 0 || nr > f.Records.Count) return SW(0x6A83);
            return SW(0x9000, f.Records[nr - 1]);
        }

        private byte[] UpdateRecord(byte nr, byte[] data)
        {
            if (currentEF == null) return SW(0x6986);
            CardFile f = CurrentEF(true);
            if (nr == 0 || nr > f.Records.Count) return SW(0x6A83);
            if (data.Length > f.RecordSize) return SW(0x6700);
            f.Records[nr - 1] = data;
            return SW(0x9000);
        }

        private byte[] AppendRecord(byte[] data)
        {
            if (currentEF == null) return SW(0x6986);
            CardFile f = CurrentEF(true);
            if (data.Length > f.RecordSize) return SW(0x6700);
            f.Records.Add(data);
            return SW(0x9000);
        }

        private byte[] EraseRecord(byte nr)
        {
            if (currentEF == null) return SW(0x6986);
            CardFile f = CurrentEF(true);
            if (nr == 0 || nr > f.Records.Count) return SW(0x6A83);
            f.Records[nr - 1] = new byte[0];
            return SW(0x9000);
        }

        /// <summary>
        /// Reads tags 80/81 (size), 82 (descriptor), 83 (FID), 84 (DF name) and 8A (life cycle)
        /// from the FCP; the new file is created in the current DF and selected.
        /// </summary>
        private byte[] CreateFile(byte[] fcp)
        {
            if (fcp.Length < 2 || fcp[0] != 0x62) return SW(0x6A80);
            CardFile f = new CardFile { Parent = currentDF, LifeCycle = 0x01 };
            int size = 0;
            for (int i = 2; i + 1 < fcp.Length && i < 2 + fcp[1];)
            {
                byte tag = fcp[i];
                int len = fcp[i + 1];
                byte[] v = fcp.Skip(i + 2).Take(len).ToArray();
                switch (tag)
                {
                    case 0x80:
                    case 0x81: size = v.Aggregate(0, (a, x) => (a << 8) | x); break;
                    case 0x82:
                        f.IsDF = (v[0] & 0x38) == 0x38;
                        f.IsRecordFile = !f.IsDF && (v[0] & 0x07) > 1;
                        if (f.IsRecordFile && v.Length >= 3) f.RecordSize = v.Length >= 4 ? (v[2] << 8) | v[3] : v[2];
                        break;
                    case 0x83: f.Fid = (ushort)((v[0] << 8) | v[1]); break;
                    case 0x84: f.Aid = v; break;
                    case 0x8A: f.LifeCycle = v[0]; break;
                }
                i += 2 + len;
            }
            if (currentDF.Children.Any(c => c.Fid == f.Fid && f.Fid != 0))
                return SW(0x6A89);
            if (f.Aid != null && AllFiles(MF).Any(c => c.Aid != null && c.Aid.SequenceEqual(f.Aid)))
                return SW(0x6A89);
            if (!f.IsDF && !f.IsRecordFile)
                f.Data = new byte[size];
            currentDF.Children.Add(f);
            if (f.IsDF) { currentDF = f; currentEF = null; }
            else currentEF = f;
            return SW(0x9000);
        }

        private byte[] Activate()
        {
            (currentEF ?? currentDF).LifeCycle = 0x05;
            return SW(0x9000);
        }

        private byte[] DeleteFile(byte[] fid)
        {
            CardFile f = fid.Length == 0 ? (currentEF ?? currentDF) : Child(currentDF, fid);
            if (f == null) return SW(0x6A82);
            if (f == MF) return SW(0x6985);
            f.Parent.Children.Remove(f);
            if (f == currentEF) currentEF = null;
            if (f == currentDF) currentDF = f.Parent;
            return SW(0x9000);
        }

        /// <summary>A PIN of the current DF or of a DF above it.</summary>
        private Pin FindPin(byte reference)
        {
            for (CardFile f = currentDF; f != null; f = f.Parent)
            {
                Pin p = f.Pins.FirstOrDefault(x => x.Ref == reference);
                if (p != null) return p;
            }
            return null;
        }

        private static byte[] Counter(Pin p) => SW(p.Retries == 0 ? 0x6983 : 0x63C0 | p.Retries);

        private static bool Check(Pin p, byte[] value)
        {
            if (p.Value.SequenceEqual(value))
            {
                p.Retries = p.MaxRetries;
                return true;
            }
            p.Retries--;
            p.Verified = false;
            return false;
        }

        /// <summary>
        /// Without data: 62C1 for a PIN at its null (transport) value, 63Cx with x tries left,
        /// 6983 when blocked. With data the PIN is checked.
        /// </summary>
        private byte[] Verify(byte reference, byte[] value)
        {
            Pin p = FindPin(reference);
            if (p == null) return SW(0x6A88);
            if (p.Retries == 0) return SW(0x6983);
            if (value.Length == 0)
                return p.NullPin ? SW(0x62C1) : Counter(p);
            if (p.NullPin) return SW(0x6985);
            if (!Check(p, value)) return Counter(p);
            p.Verified = true;
            return SW(0x9000);
        }

        /// <summary>P1 00: old value followed by the new one; P1 01: the new value after a verify.</summary>
        private byte[] ChangeReferenceData(byte p1, byte reference, byte[] data)
        {
            Pin p = FindPin(reference);
            if (p == null) return SW(0x6A88);
            if (p.Retries == 0) return SW(0x6983);
            byte[] newValue;
            if (p1 == 0x00)
            {
                if (data.Length <= p.Value.Length) return SW(0x6700);
                if (!Check(p, data.Take(p.Value.Length).ToArray())) return Counter(p);
                newValue = data.Skip(p.Value.Length).ToArray();
            }
            else
            {
                if (!p.Verified || p.NullPin) return SW(0x6982);
                newValue = data;
            }
            p.Value = newValue;
            p.NullPin = false;
            p.Verified = true;
            return SW(0x9000);
        }

        /// <summary>
        /// P1 00: reset code and new PIN; P1 01: reset code only; P1 02: new PIN and P1 03 no
        /// data, both after the reset code was verified. The reset code is the PIN named by
        /// ResetBy; a PUK (CountsUses) uses up one of its tries per use.
        /// </summary>
        private byte[] ResetRetryCounter(byte p1, byte reference, byte[] data)
        {
            Pin p = FindPin(reference);
            if (p == null) return SW(0x6A88);
            Pin puk = p.ResetBy == 0 ? null : FindPin(p.ResetBy);
            if (puk == null) return SW(0x6A88);
            if (puk.Retries == 0) return SW(0x6983);
            int usesLeft = puk.Retries - 1;
            byte[] newValue = null;
            if (p1 == 0x00 || p1 == 0x01)
            {
                if (data.Length < puk.Value.Length) return SW(0x6700);
                if (!Check(puk, data.Take(puk.Value.Length).ToArray())) return Counter(puk);
                if (p1 == 0x00) newValue = data.Skip(puk.Value.Length).ToArray();
            }
            else
            {
                if (!puk.Verified) return SW(0x6982);
                if (p1 == 0x02) newValue = data;
            }
            if (puk.CountsUses) puk.Retries = usesLeft;
            if (newValue != null && newValue.Length > 0) { p.Value = newValue; p.NullPin = false; }
            p.Retries = p.MaxRetries;
            return SW(0x9000);
        }
    }
}
