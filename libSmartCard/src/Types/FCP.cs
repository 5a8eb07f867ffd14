using System;
using System.Collections.Generic;

namespace libSmartCard.Types
{
    /// <summary>Life cycle status byte (tag 8A of the FCP).</summary>
    public enum LifeCycleStatus : byte
    {
        CREATION = 0x01,
        /// <summary>
        /// Created but not yet in use: the file is filled first and becomes operational with
        /// ACTIVATE FILE (initialisation state of ISO 7816-4).
        /// </summary>
        ACTIVATED = 0x03,
        OPERATION_DEACTIVATED = 0x04,
        OPERATION_ACTIVATED = 0x05,
        TERMINATION = 0x0C
    }

    /// <summary>How the card uses an elementary file (proprietary tag 85 of the FCP).</summary>
    public enum InternalFileType : byte
    {
        TRANSPARENT = 0x00,
        EF_SE_FILE = 0x01,
        EF_KEY_FILE = 0x02
    }

    /// <summary>File descriptor byte (tag 82 of the FCP).</summary>
    public enum FileDescriptor : byte
    {
        TRANSPARENT = 0x01,
        LINEAR_FIXED = 0x02,
        LINEAR_VARIABLE = 0x04,
        DF = 0x38
    }

    /// <summary>
    /// Access rules in expanded format (tag AB of the FCP): pairs of an access mode (84 01 INS)
    /// and a condition (90 00 always, A4 .. authentication with a key or PIN reference).
    /// </summary>
    public class ACL
    {
        public byte[] Bytes { get; }

        public ACL(byte[] rules)
        {
            Bytes = rules ?? new byte[0];
        }

        /// <summary>Certificate file: read always, update and delete after the user PIN (TCOS 3).</summary>
        public static ACL Certificate_TCOS3 => new ACL(new byte[] {
            0x84, 0x01, 0xB0, 0x90, 0x00,
            0x84, 0x01, 0xD6, 0xA4, 0x06, 0x95, 0x01, 0x08, 0x83, 0x01, 0x81,
            0x84, 0x01, 0xE4, 0xA4, 0x06, 0x95, 0x01, 0x08, 0x83, 0x01, 0x81 });

        /// <summary>Certificate file on TCOS 2: read always, update and delete after PIN 1.</summary>
        public static ACL Certificate_TCOS2 => new ACL(new byte[] {
            0x84, 0x01, 0xB0, 0x90, 0x00,
            0x84, 0x01, 0xD6, 0xA4, 0x06, 0x95, 0x01, 0x08, 0x83, 0x01, 0x01,
            0x84, 0x01, 0xE4, 0xA4, 0x06, 0x95, 0x01, 0x08, 0x83, 0x01, 0x01 });
    }

    /// <summary>
    /// File control parameters (template 62) as the card reports them to SELECT, with the file
    /// size from tag 80 (or 81).
    /// </summary>
    public class FCP
    {
        protected byte[] raw;

        public int FileSize { get; protected set; }

        protected FCP() { }

        /// <summary>Parses an FCP template; throws when the data is none.</summary>
        public FCP(byte[] data)
        {
            TLVObject fcp = new TLVObject(data);
            if (fcp.Tag != 0x62)
                throw new ArgumentException("no FCP template");
            raw = data;
            TLVObject size = fcp.getSubObject(0x80) ?? fcp.getSubObject(0x81);
            if (size != null)
                FileSize = SBConvert.HexStringToInt(SBConvert.ByteToHexString(size.Value));
        }

        /// <summary>The template as CREATE FILE takes it.</summary>
        public virtual byte[] Bytes => raw;

        /// <summary>The same template with another file size, for re-creating a file larger.</summary>
        public FCP WithFileSize(int size)
        {
            List<byte> body = new List<byte> { 0x80, 0x02, (byte)(size >> 8), (byte)size };
            foreach (TLVObject t in new TLVObject(Bytes).SubObjects)
                if (t.Tag != 0x80 && t.Tag != 0x81)
                    body.AddRange(TLVObject.generateTLVObject((byte)t.Tag, t.Value));
            return new FCP(TLVObject.generateTLVObject((byte)0x62, body.ToArray()));
        }
    }

    /// <summary>FCP templates for files and applications that CREATE FILE makes on TCOS 3.</summary>
    public class FCP_TCOS3 : FCP
    {
        /// <summary>A transparent file.</summary>
        public FCP_TCOS3(short FileSize, ushort FileID, byte SFI, LifeCycleStatus lcs, InternalFileType type,
            bool shareable, bool secureMessaging, ACL acl)
            : this(FileSize, FileID, 0, 0, SFI, FileDescriptor.TRANSPARENT, lcs, type, shareable, secureMessaging, acl)
        {
        }

        /// <summary>An application (DF) with its AID.</summary>
        public FCP_TCOS3(byte[] AID, ushort FileID, LifeCycleStatus lcs, ACL acl)
        {
            List<byte> b = new List<byte>();
            b.AddRange(new byte[] { 0x82, 0x01, (byte)FileDescriptor.DF });
            b.AddRange(new byte[] { 0x83, 0x02, (byte)(FileID >> 8), (byte)FileID });
            b.AddRange(TLVObject.generateTLVObject((byte)0x84, AID));
            Finish(b, lcs, acl);
        }

        /// <summary>An elementary file; record files give record length and number of records.</summary>
        public FCP_TCOS3(int FileSize, ushort FileID, int RecordLength, int NumberOfRecords, byte SFI,
            FileDescriptor descriptor, LifeCycleStatus lcs, InternalFileType type, bool shareable, bool secureMessaging, ACL acl)
        {
            List<byte> b = new List<byte>();
            b.AddRange(new byte[] { 0x80, 0x02, (byte)(FileSize >> 8), (byte)FileSize });
            byte fd = (byte)((byte)descriptor | (shareable ? 0x40 : 0x00));
            if (descriptor == FileDescriptor.TRANSPARENT)
                b.AddRange(new byte[] { 0x82, 0x01, fd });
            else
                b.AddRange(new byte[] { 0x82, 0x05, fd, 0x21, (byte)(RecordLength >> 8), (byte)RecordLength, (byte)NumberOfRecords });
            b.AddRange(new byte[] { 0x83, 0x02, (byte)(FileID >> 8), (byte)FileID });
            if (SFI != 0)
                b.AddRange(new byte[] { 0x88, 0x01, (byte)(SFI << 3) });
            b.AddRange(new byte[] { 0x85, 0x02, (byte)type, (byte)(secureMessaging ? 0x01 : 0x00) });
            Finish(b, lcs, acl);
        }

        private void Finish(List<byte> b, LifeCycleStatus lcs, ACL acl)
        {
            b.AddRange(new byte[] { 0x8A, 0x01, (byte)lcs });
            if (acl != null && acl.Bytes.Length > 0)
                b.AddRange(TLVObject.generateTLVObject((byte)0xAB, acl.Bytes));
            raw = TLVObject.generateTLVObject((byte)0x62, b.ToArray());
            FileSize = new FCP(raw).FileSize;
        }
    }
}
