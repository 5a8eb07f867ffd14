/*
 * Presents a removable drive as a single smart-card reader by exchanging commands through a data
 * file on that drive: each command is written as one block at the start of the file, and the
 * answer is read back by polling that same position. Context and card handles are fixed values, so
 * most PC/SC-style calls only compare handles or return constants. locateCard finds the drive,
 * probing each candidate with getEcho; updateCard reuses or re-finds it; Connect, the state
 * queries and Transmit make sure a drive is chosen before exchanging. On macOS, getEcho, fsi_reset
 * and Transmit call libIfdMacV3 instead of using the file. The chosen drive and stream are guarded
 * by thisLock, and the static bCancelling flag ends watchReaders loops.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace libPCSC.pcscWrapper
{
    public class pcscWrapperuSDv3 : IpcscWrapper
    {
        public enum Platform
        {
            Windows,
            Linux,
            MacOS,
            Unknown
        }

        /// <summary>
        /// FileOptions has no member for the Windows no-buffering flag, so its raw value is cast;
        /// together with WriteThrough it makes each poll in fsi_receive read the device again
        /// instead of a cached copy.
        /// </summary>
        private const FileOptions FileFlagNoBuffering = (FileOptions)0x20000000;

        private object thisLock = new object();
        /// <summary>
        /// Static, so probes from all instances are serialized, not just those on one object.
        /// </summary>
        private static readonly object echoLock = new object();
        /// <summary>
        /// Fixed handles shared by every instance; EstablishContext and Connect hand them out, and
        /// the other calls only compare against them.
        /// </summary>
        private static UIntPtr myContextHandle = (UIntPtr)1;
        private static UIntPtr myCardHandle = (UIntPtr)2;
        private microSdConfiguration myConfig;
        private pcscLogging myLogger;
        /// <summary>
        /// Name of the exchange file, always placed at the root of the drive.
        /// </summary>
        private static string fdata = "737363667369.dat";

        /// <summary>
        /// Size of every read in fsi_receive and of the zero-filled file; a file shorter than this
        /// makes fsi_receive fail.
        /// </summary>
        private const int iSDCardComLength = 4096;
        /// <summary>
        /// Size of each block fsi_send writes. After the 36-byte header, 476 bytes remain for the
        /// payload.
        /// </summary>
        private static int BLOCK_SIZE = 512;

        private DriveInfo myDrive = null;
        private FileStream myStream = null;
        /// <summary>
        /// Set only by Init and not refreshed by later calls.
        /// </summary>
        public bool bCardV3Present = false;
        /// <summary>
        /// Static, so ReleaseContext on any instance ends the watchReaders loops of all instances.
        /// Only the EstablishContext overload that takes a scope clears it again.
        /// </summary>
        private static bool bCancelling = false;
        public pcscWrapperuSDv3()
        {
            myLogger = new pcscLogging();
            myConfig = new microSdConfiguration("V3");
        }
        public pcscWrapperuSDv3(microSdConfiguration c)
        {
            myLogger = new pcscLogging();
            myConfig = c;
        }
        public bool IsRemotingClass
        {
            get
            {
                return false;
            }
        }
        public UIntPtr GetProtocol()
        {
            return (UIntPtr)SCARD_PROTOCOL.T1;
        }
        /// <summary>
        /// Empty when no drive is chosen, and File.Exists on the empty path is false, which
        /// watchReaders takes as the card having been removed.
        /// </summary>
        private string DataFile
        {
            get
            {
                if (myDrive != null)
                {
                    if (!myDrive.Name.EndsWith("/"))
                    {
                        return myDrive.Name + "/" + fdata;
                    }
                    else
                    {
                        return myDrive.Name + fdata;
                    }
                }
                return "";
            }
        }
        public void ReaderPoll(UIntPtr hCard)
        { 
            // Does nothing so far...
        }
        public UIntPtr IsValidContext(UIntPtr hContext, UIntPtr hCard)
        {
            // Accepts any context and returns it unchanged, with no check against myContextHandle.
            return hContext;
        }
        /// <summary>
        /// True only when the drive is ready, its root listing holds the exchange file, and that
        /// file opens read-write with the unbuffered options. A failed open throws rather than
        /// returning false, and that exception reaches updateCard's caller.
        /// </summary>
        private bool containsFile(DriveInfo d)
        {

            if (d.IsReady)
            {
                string path = d.Name;
                if (!path.EndsWith("/"))
                    path += "/";
                string[] files = Directory.GetFiles(path);
                foreach (String f in files)
                {
                    // Case-sensitive substring match on the full path built above.
                    if (f.Contains(path + fdata))
                    {
                        myLogger.Log("Data file found !", LogLevel.Debug);
                        FileStream fs = null;
                        fs = new FileStream(@path + fdata,
                                                FileMode.Open,
                                                FileAccess.ReadWrite,
                                                FileShare.ReadWrite,
                                                iSDCardComLength,
                                                FileOptions.WriteThrough | FileFlagNoBuffering);
                        if (fs != null)
                        {
                            myLogger.Log("Data file open write succesful!", LogLevel.Debug);
                            fs.Close();
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// On macOS the library's presence check decides, and DriveName is not used. Elsewhere the
        /// exchange file is recreated as 4096 zero bytes, reopened unbuffered, sent the request
        /// from fsi_request, and then sent the fixed echo command up to 50 times until an answer
        /// with content arrives. Exceptions from the delete or the first write are not caught here.
        /// </summary>
        public static bool getEcho(string DriveName)
        {
            #region MacOS C++ Ifd.so interface
            if (RunningPlatform() == Platform.MacOS)
            {
                libIfdMacV3.init();
                SWIGTYPE_p_RESPONSECODE result = libIfdMacV3.CardPresentV3();

                if (result.GetValue() == 0)
                {
                    GC.Collect();
                    return true;
                }
                GC.Collect();
                return false;
            }
            #endregion

            byte[] bData = { 0x20, 0x11, 0x01, 0x00, 0x00 };

            FileStream f = null;
            int nOpenTries = 250;
            // Drive names on Linux come without the trailing slash.
            if (RunningPlatform() != Platform.Windows && !DriveName.EndsWith("/"))
            {
                DriveName = DriveName + "/";
            }
            // One probe at a time, across all instances, as each rewrites the drive's data file.
            lock (echoLock)
            {
                if (System.IO.File.Exists(DriveName + fdata))
                {
                    System.IO.File.Delete(DriveName + fdata);
                }
                // The file is rebuilt at the full exchange length because fsi_receive fails on any
                // read shorter than 4096 bytes.
                Byte[] bZeros = new Byte[iSDCardComLength];
                for (int i = 0; i < iSDCardComLength; i++)
                {
                    bZeros[i] = 0;
                }
                FileStream fWrite = new FileStream(@DriveName + fdata,
                                        FileMode.OpenOrCreate,
                                        FileAccess.ReadWrite);
                fWrite.Write(bZeros, 0, bZeros.Length);
                fWrite.Close();
                Thread.Sleep(1000);
                // Up to 250 attempts in a row with no pause between them; if every open throws, f
                // stays null and the method returns false.
                for (int i = 0; i < nOpenTries; i++)
                {
                    try
                    {
                        FileOptions noBuffering = FileOptions.WriteThrough | FileFlagNoBuffering;
                        f = new FileStream(@DriveName + fdata,
                                    FileMode.OpenOrCreate,
                                    FileAccess.ReadWrite,
                                    FileShare.ReadWrite,
                                    iSDCardComLength,
                                    noBuffering);
                    }
                    catch (Exception)
                    {
                    }
                    if (f != null)
                        break;
                }
                if (f != null)
                {
                    byte[] bResult = null;
                    // This answer is replaced on the first pass of the loop, so only the echo
                    // exchange decides the result.
                    bResult = fsi_request(f);
                    for (int i = 0; i < 50; i++)
                    {
                        fsi_send(f, 0x00, bData);
                        bResult = fsi_receive(f, 0x02);
                        if ((bResult != null) && (bResult.Length != 0))
                            break;
                    }
                    f.Close();
                    // A non-null answer counts as success even if it is still empty after all 50
                    // tries.
                    if (bResult != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// On macOS, drives whose name holds the label and is not the root are tried in order.
        /// Because getEcho ignores the drive there, the first such drive is chosen whenever the
        /// library reports a card, and myDrive is not cleared beforehand. Elsewhere, ready
        /// removable FAT or FAT32 drives are probed in order and the first one that echoes is kept.
        /// </summary>
        private bool locateCard()
        {
            if (RunningPlatform() == Platform.MacOS)
            {
                try
                {
                    lock (thisLock)
                    {
                        // Look for SD_TCOS on Linux or MacOS systems!
                        DriveInfo[] drives = DriveInfo.GetDrives();
                        foreach (DriveInfo d in drives) // d is a drive on the host platform
                        {
                            if (d.Name.ToUpper().Contains("SD_TCOS") && !d.Name.ToLower().Equals("/"))
                            {
                                string myDriveName = "";
                                if (!d.Name.EndsWith("/"))
                                {
                                    myDriveName = d.Name + "/";
                                }
                                else
                                {
                                    myDriveName = d.Name;
                                }
                                try
                                {
                                    if (getEcho(myDriveName))
                                    {
                                        myLogger.Log("Containing files success!", LogLevel.Debug);
                                        myDrive = d;
                                        return true;
                                    }
                                    else
                                    {
                                        myLogger.Log("Echo not ok", LogLevel.Debug);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failure on one drive is logged and the scan moves on to
                                    // the next drive.
                                    HelperClass.DebugMac(e.Message + Environment.NewLine + e.StackTrace);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    HelperClass.DebugMac(e.Message + Environment.NewLine + e.StackTrace);
                    // Errors outside the per-drive probe are rethrown to the caller after logging.
                    throw;
                }
            }
            else
            {
                try
                {
                    lock (thisLock)
                    {
                        // A drive together with a kept (still open) stream is reused without probing
                        // again.
                        if ((myDrive != null) && (myStream != null) && myStream.CanRead)
                        {
                            return true;
                        }
                        // Cleared before the scan, so a scan that finds nothing leaves no drive,
                        // which updateCard and Transmit then treat as absent.
                        myDrive = null;
                        DriveInfo[] drives = DriveInfo.GetDrives();
                        foreach (DriveInfo d in drives)
                        {
                            if (d.IsReady && d.DriveType == DriveType.Removable)
                            {
                                if ((d.DriveFormat.ToUpper() == "FAT32") || (d.DriveFormat.ToUpper() == "FAT"))
                                {
                                    myLogger.Log("Removable SD_TCOS found!", LogLevel.Debug);
                                    if (getEcho(d.Name))
                                    {
                                        myLogger.Log("Containing files success!", LogLevel.Debug);
                                        myDrive = d;
                                        return true;
                                    }
                                    else
                                    {
                                        myLogger.Log("Echo not ok", LogLevel.Debug);
                                    }
                                }
                            }
                        }
                        myLogger.Log("No compatible drive found!", LogLevel.Debug);
                        return false;
                    }
                }
                catch (Exception)
                {
                    // Any exception, including one from a single drive's probe, ends the whole
                    // scan with false.
                    return false;
                }
            }
            return false;
        }

        private bool stillThere()
        {
            if (myDrive == null)
            {
                return false;
            }
            return myDrive.IsReady;
        }

        /// <summary>
        /// Writes one 512-byte block at offset 0: 32 fixed bytes, then dest at byte 32, zero at
        /// byte 33, the payload length split by HelperClass.HiByte and LoByte into bytes 34 and 35,
        /// and the payload from byte 36 on. A 5-byte payload fills bytes 36 to 40, followed by 471
        /// zero bytes. The method always returns 0 and reports errors as exceptions.
        /// </summary>
        public static short fsi_send(FileStream f, byte dest, byte[] bData)
        {
            byte[] bFile = new byte[BLOCK_SIZE];

            if (bData.Length > (BLOCK_SIZE - 36))
            {
                throw new Exception("Data too long");
            }
            byte[] bHeader =
                {
                        0x10, 0x6a, 0xf8, 0x1a,
                        0xd6, 0xf8, 0xc8, 0x70,
                        0xac, 0x7e, 0x85, 0xf0,
                        0xe9, 0x9e, 0xf3, 0x9d,
                        0x1e, 0x11, 0xa1, 0xba,
                        0x87, 0x4a, 0xc6, 0xdb,
                        0x42, 0x81, 0x15, 0x8e,
                        0xfe, 0x6d, 0x3c, 0x81,
                        0x00,    // ctrl 
                        0x00,    // dest
                        0x00,    // count
                        0x00
                };
            bHeader[32] = dest;
            bHeader[33] = 0x00;
            bHeader[34] = HelperClass.HiByte(bData.Length);
            bHeader[35] = HelperClass.LoByte(bData.Length);
            Array.Copy(bHeader, bFile, bHeader.Length);
            Array.Copy(bData, 0, bFile, bHeader.Length, bData.Length);
            f.Seek(0, SeekOrigin.Begin);
            f.Write(bFile, 0, bFile.Length);
            // Flushed so the block reaches the file before the caller starts polling for an
            // answer.
            f.Flush();
            return 0;
        }

        // Only two supported by SLE66: 0x02 and 0x03
        public static byte[] fsi_receive(FileStream f, byte source)
        {
            // Returns null on a short read or an exception. Otherwise it returns the payload
            // gathered so far, which is null if nothing has been gathered. That happens when a
            // frame comes from another source, when an unbuffered frame shorter than 508 bytes
            // ends the answer, or after 500 waiting rounds.
            int nReceiveRetry = 0;
            byte[] bFile;
            byte[] bData;
            try
            {
                Thread.Sleep(100);
                bData = null;
                int nData = 0;
                while (nReceiveRetry++ < 500)
                {
                    bFile = new byte[iSDCardComLength];
                    do
                    {
                        long iRead;
                        f.Seek(0, SeekOrigin.Begin);
                        iRead = f.Read(bFile, 0, iSDCardComLength);

                        if (iRead != iSDCardComLength)
                            return null;

                        // 0x04 in the first byte means no answer yet. The method waits 25 ms and
                        // starts a new round, keeping what it has gathered, so waiting alone lasts
                        // about 12.5 seconds plus read time.
                        if (bFile[0] == 0x04)
                        {
                            Thread.Sleep(25);
                            break;
                        }
                        if (bFile[0] != source)
                            return bData;
                        // Payload length from bytes 2 and 3, high byte first, with the payload
                        // starting at byte 4. A length beyond the 4092 bytes that follow makes the
                        // copy throw, and the method returns null.
                        int len = bFile[2] * 256 + bFile[3];
                        // Each frame's payload is appended after the nData bytes gathered so far.
                        byte[] bPrev = bData;
                        bData = new byte[len + nData];
                        if (bPrev != null) Array.Copy(bPrev, bData, nData);
                        Array.Copy(bFile, 4, bData, nData, len);
                        // A buffered frame means more follows, and the file is read again at once.
                        // For example, a buffered 300-byte frame followed by an unbuffered 20-byte
                        // frame returns 320 bytes.
                        if (bFile[1] == 0x01) // Buffered
                            nData += len;
                        else
                        {
                            if (len < BLOCK_SIZE - 4) // Unbuffered < must be 512 Bytes  !!!!!
                            return bData;
                            nData += len;
                        }
                    } while (true);
                }
                return bData;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Sends the fixed request to destination 0 and returns what fsi_receive collects from
        /// source 0x02; exceptions from the send are not caught here.
        /// </summary>
        public static byte[] fsi_request(FileStream f)
        {
            int result;

            byte[] bData = { 0x20, 0x12, 0x01, 0x01, 0x00 };
            result = fsi_send(f, 0x00, bData);
            if (result != 0)
                return null;
            else
                return fsi_receive(f, 0x02);
        }

        private bool updateCard()
        {
            // locateCard takes thisLock again, which works because a C# lock can be re-entered by
            // the thread that holds it.
            lock (thisLock)
            {
                if (myDrive == null)
                {
                    return locateCard();
                }
                // A drive whose exchange file is gone or cannot be opened is looked up again, and
                // that lookup may settle on a different drive.
                if (!containsFile(myDrive))
                {
                    return locateCard();
                }
                else
                {
                    return true;
                }
            }
        }
        public void Init(microSdConfiguration c)
        {
            myConfig = c;
            // Runs a full probe, so it blocks for at least a second when a candidate drive is
            // found.
            bCardV3Present = locateCard();
        }
        public void DeInit()
        {
            // The drive is only dropped when a stream has been opened at some point; otherwise
            // myDrive is kept.
            if (myStream != null)
            {
                myStream.Close();
                myDrive = null;
            }
        }

        public UIntPtr EstablishContext()
        {
            return myContextHandle;
        }
        public UIntPtr EstablishContext(UIntPtr Scope)
        {
            bCancelling = false;
            return myContextHandle;
        }
        public UIntPtr ReleaseContext(UIntPtr hContext)
        {
            bCancelling = true;
            // Any context is released, and the static flag makes every running watchReaders loop
            // return null within about a second.
            return (UIntPtr)RESPONSECODE.IFD_SUCCESS; // 0x00
        }
        public string[] ListReaders(UIntPtr hContext)
        {
            if (hContext == myContextHandle)
            {
                // Exactly one reader, named by the configuration, for the fixed context; any other
                // handle gets null.
                string[] aReader = { myConfig.MyName };
                return aReader;
            }
            return null;
        }
        public bool ReaderExists(System.UIntPtr hContext, string ReaderName)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("Context : ", hContext, LogLevel.Debug);
            myLogger.Log("Reader: " + ReaderName, LogLevel.Debug);
            string[] sReader = ListReaders(hContext);
            bool bFound = false;
            if (sReader != null)
            {
                foreach (string myStr in sReader)
                {
                    // Case-sensitive exact match against the single configured name.
                    if (myStr.Equals(ReaderName))
                    {
                        bFound = true;
                        break;
                    }
                }
            }
            myLogger.Log("Reader Found: ", bFound.ToString(), LogLevel.Debug);
            return bFound;
        }
        public bool ReaderEmpty(System.UIntPtr hContext, string sReader)
        {
            // Both checks ignore their arguments and may rescan the drives and rewrite the
            // exchange file, so a call can take seconds.
            return !updateCard();
        }

        public bool ReaderValidCard(System.UIntPtr hContext, string sReader)
        {
            return updateCard();
        }

        private string getDriveList()
        {
            string s = "";
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo d in drives)
            {
                if (d.DriveType == DriveType.Removable)
                {

                    // Names are joined with no separator; the list is only compared as a whole to
                    // notice that removable drives changed.
                    s += d.Name;
                }
            }
            return s;
        }
        /// <summary>
        /// Blocks until a change is seen. With a card present, it polls every second for the
        /// exchange file to vanish and then reports removal. Without one, it rescans only when the
        /// removable-drive list changes and reports insertion once locateCard succeeds, so a card
        /// that becomes usable without any change to that list is not noticed. Cancelling returns
        /// null.
        /// </summary>
        public readerChange[] watchReaders(UIntPtr hContext)
        {
            readerChange[] RC = new readerChange[1];
            RC[0] = new readerChange();
            RC[0].Reader = myConfig.MyName;
            RC[0].OldState = (uint)(CardState.INUSE | CardState.PRESENT | CardState.CHANGED);
            RC[0].NewState = (uint)CardState.EMPTY;

            string s = getDriveList();
            if (updateCard())
            {
                while (!bCancelling)
                {
                    // Lock until someone ejects the SD-TCOS card
                    if (!File.Exists(DataFile))
                    {
                        RC[0].OldState = (uint)(CardState.INUSE | CardState.PRESENT | CardState.CHANGED);
                        RC[0].NewState = (uint)CardState.EMPTY;
                        return RC;
                    }
                    else
                        Thread.Sleep(1000);
                }
            }
            else
            {
                while (!bCancelling)
                {
                    string sNewList = getDriveList();
                    if (!sNewList.Equals(s))
                    {
                        // Something changed or we restart polling
                        if (locateCard())
                        {
                            RC[0].OldState = (uint)CardState.EMPTY;
                            RC[0].NewState = (uint)(CardState.INUSE | CardState.PRESENT | CardState.CHANGED);
                            // We found SD-TCOS, return
                            return RC;
                        }
                        // The new list is kept even when locating failed, so the same drive set is
                        // not probed again until the list changes once more.
                        s = sNewList;
                    }
                    // Sleep a sec, just in case
                    Thread.Sleep(1000);
                }
            }
            return null;
        }
        public object getReaderState(UIntPtr hContext, string sReader)
        {
            // The state layout depends on the two HelperClass checks; both branches fill it the
            // same way.
            if (HelperClass.Is64BitRuntime() && HelperClass.IsRunningOnMono())
            {
                READERSTATE64 myState = new READERSTATE64();
                if ((hContext == myContextHandle) && (sReader == myConfig.MyName))
                {
                    // A context or name mismatch returns a default state.
                    myState.dwCurrentState = myState.dwEventState = updateCard() ? (uint)(CardState.INUSE | CardState.PRESENT | CardState.CHANGED) : (uint)CardState.EMPTY;
                    myState.szReader = myConfig.MyName;
                    myState.rgbAtr = myConfig.MyATR;
                    myState.cbAtr = (uint)myState.rgbAtr.Length;
                    return myState;
                }
                else
                {
                    return myState;
                }
            }
            else
            {
                // Same filling as above, in the other layout.
                READERSTATE32 myState = new READERSTATE32();
                if ((hContext == myContextHandle) && (sReader == myConfig.MyName))
                {
                    myState.dwCurrentState = myState.dwEventState = updateCard() ? (uint)(CardState.INUSE | CardState.PRESENT | CardState.CHANGED) : (uint)CardState.EMPTY;
                    myState.szReader = myConfig.MyName;
                    myState.rgbAtr = myConfig.MyATR;
                    myState.cbAtr = (uint)myState.rgbAtr.Length;
                    return myState;
                }
                else
                {
                    return myState;
                }
            }
        }
        /// <summary>
        /// Errors come back through the same return value as the handle, so callers have to compare
        /// the result with the card handle to detect success.
        /// </summary>
        public UIntPtr Connect(UIntPtr hContext, string sReader)
        {
            if ((hContext == myContextHandle) && (sReader == myConfig.MyName))
            {
                if (updateCard())
                {
                    // The reset answer is discarded; only the fact that a card was found decides
                    // the result.
                    fsi_reset(hContext);
                    return myCardHandle;
                }
                else
                {
                    return (UIntPtr)PCSC_RETURN.SCARD_E_NO_SMARTCARD;
                }
            }
            else
            {
                return (UIntPtr)PCSC_RETURN.SCARD_E_UNKNOWN_READER;
            }
        }
        public UIntPtr Connect(UIntPtr hContext, string sReader, UIntPtr dwShareMode, ref UIntPtr dwProtocol)
        {
            // The share mode is ignored and dwProtocol is left unchanged; GetProtocol always
            // reports T1.
            return Connect(hContext, sReader);
        }
        public UIntPtr Disconnect(UIntPtr hCard, UIntPtr dwDisposition)
        {
            // Only the handle is checked, and nothing is released or reset.
            if (hCard == myCardHandle)
            {
                return (UIntPtr)0;
            }
            else
            {
                return (UIntPtr)PCSC_RETURN.SCARD_E_UNKNOWN_CARD;
            }
        }

        public UIntPtr BeginTransAction(UIntPtr hCard)
        {
            // No locking happens here; each exchange is already serialized by thisLock.
            return (UIntPtr)0;
        }
        public UIntPtr EndTransAction(UIntPtr hCard, UIntPtr dwDisposition)
        {
            return (UIntPtr)0;
        }

        /// <summary>
        /// On macOS the library resets the card and reads the ATR into a 50-byte buffer, returning
        /// only the length it reports, or null on any failure. Elsewhere the fixed command goes
        /// through Transmit_FC, and its answer is returned.
        /// </summary>
        public byte[] fsi_reset(UIntPtr hCard)
        {
            byte[] bData = { 0x20, 0x11, 0x01, 0x01, 0x00 };

            //SEND CARD TO RESET
            if (RunningPlatform() == Platform.MacOS)
            {

                SWIGTYPE_p_RESPONSECODE result = libIfdMacV3.CardResetV3();
                if (result.GetValue() == 0)
                {
                    byte[] aPayload = new byte[50];
                    // Pinned so native code gets a fixed address; the finally block frees both
                    // handles even when the try block returns.
                    GCHandle pPayload = GCHandle.Alloc(aPayload, GCHandleType.Pinned); // pByteBuffer

                    int dLength = 0;
                    // Pinning boxes the int, and the library's length is then read back through
                    // bufferLength rather than from dLength.
                    GCHandle phLength = GCHandle.Alloc(dLength, GCHandleType.Pinned); // hLength

                    try
                    {
                        IntPtr pointerPayload = pPayload.AddrOfPinnedObject(); // pointerByteBuffer
                        IntPtr pointerLength = phLength.AddrOfPinnedObject();

                        // marshall from C++ calls to C#
                        SWIGTYPE_p_unsigned_char bufferPayload = new SWIGTYPE_p_unsigned_char(pointerPayload, true);
                        SWIGTYPE_p_unsigned_int bufferLength = new SWIGTYPE_p_unsigned_int(pointerLength, true);

                        SWIGTYPE_p_RESPONSECODE result1 = libIfdMacV3.CardGetATR(bufferPayload, bufferLength);
                        if ((result1.GetValue() == 0) && (bufferLength.GetValue() > 0))
                        {
                            return bufferPayload.GetValue(bufferLength.GetValue());
                        }
                    }
                    finally
                    {
                        pPayload.Free();
                        phLength.Free();
                    }
                }
                return null;
            }
            return Transmit_FC(hCard, bData, (UIntPtr)0);
        }

        public byte[] Transmit(UIntPtr hCard, byte[] Command, UIntPtr dwProtocol)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("CardHandle : ", hCard, LogLevel.Debug);
            myLogger.Log("Data : ", Command, LogLevel.Debug);
            myLogger.LogAPDU(Command, true);

            // On macOS, the return code of CardTransmitV3 is not checked; a reported length of
            // zero gives null.
            if (RunningPlatform() == Platform.MacOS)
            {

                byte[] aPayload = new byte[iSDCardComLength];
                GCHandle pPayload = GCHandle.Alloc(aPayload, GCHandleType.Pinned); // pByteBuffer

                // Preset to the buffer size so the library knows how much room the answer has.
                int dLength = iSDCardComLength;
                GCHandle phLength = GCHandle.Alloc(dLength, GCHandleType.Pinned); // hLength

                // Create safe ptr for C++ call
                GCHandle pCommand = System.Runtime.InteropServices.GCHandle.Alloc(Command, System.Runtime.InteropServices.GCHandleType.Pinned);// send command

                try
                {
                    IntPtr pointerPayload = pPayload.AddrOfPinnedObject(); // pointerByteBuffer
                    IntPtr pointerLength = phLength.AddrOfPinnedObject();

                    IntPtr pointerCommand = pCommand.AddrOfPinnedObject();

                    // marshall from C++ calls to C#
                    SWIGTYPE_p_unsigned_char bufferPayload = new SWIGTYPE_p_unsigned_char(pointerPayload, true);

                    SWIGTYPE_p_unsigned_char bufferCommand = new SWIGTYPE_p_unsigned_char(pointerCommand, true); // apdu buffer

                    SWIGTYPE_p_int bufferLength = new SWIGTYPE_p_int(pointerLength, true);

                    libIfdMacV3.CardTransmitV3(bufferCommand, Command.Length, bufferPayload, bufferLength);

                    if (bufferLength.GetValue() > 0)
                    {
                        byte[] lBuffer = bufferPayload.GetValue(bufferLength.GetValue());
                        myLogger.LogAPDU(lBuffer, false);
                        return lBuffer;
                    }
                    return null;
                }
                finally
                {
                    pPayload.Free();
                    phLength.Free();
                    pCommand.Free();
                }
            }
            else
            {
                byte[] bAnswer = null;
                lock (thisLock)
                {
                    // Check for existence of Drive letter; without a card there is no answer
                    if (myDrive == null && !locateCard())
                    {
                        return null;
                    }

                    string myDriveName = myDrive.Name;
                    if (RunningPlatform() != Platform.Windows)
                    {
                        if (!myDriveName.EndsWith("/"))
                        {
                            myDriveName = myDriveName + "/";
                        }
                    }

                    // The file is not rebuilt here, so it must already be at least 4096 bytes
                    // long, as left by getEcho or Transmit_FC.
                    myStream = new FileStream(@myDriveName + fdata,
                                FileMode.OpenOrCreate,
                                FileAccess.ReadWrite,
                                FileShare.ReadWrite,
                                iSDCardComLength,
                                FileOptions.WriteThrough | FileFlagNoBuffering);
                    if (myStream != null)
                    {
                        try
                        {
                            // Commands go to destination 0x01 and answers come from source 0x03,
                            // unlike the 0x00 and 0x02 pair used by Transmit_FC and getEcho.
                            fsi_send(myStream, 0x01, Command);
                            bAnswer = fsi_receive(myStream, 0x03);
                        }
                        finally
                        {
                            // The stream is closed even when an exchange throws; the exception
                            // then still leaves the method.
                            myStream.Close();
                        }
                        if (bAnswer == null)
                        {
                            myLogger.LogResult(PCSC_RETURN.SCARD_F_INTERNAL_ERROR);
                        }
                        else
                        {
                            myLogger.LogResult(PCSC_RETURN.SCARD_S_SUCCESS);
                        }
                    }
                }
                myLogger.LogAPDU(bAnswer, false);
                return bAnswer;
            }
        }

        /// <summary>
        /// Works like the file path of Transmit, but first recreates the exchange file as 4096 zero
        /// bytes and uses destination 0x00 and source 0x02. It runs on every platform, while on
        /// macOS only getEcho and fsi_reset call the library.
        /// </summary>
        public byte[] Transmit_FC(UIntPtr hCard, byte[] Command, UIntPtr dwProtocol)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("CardHandle : ", hCard, LogLevel.Debug);
            myLogger.Log("Data : ", Command, LogLevel.Debug);

            byte[] bAnswer = null;
            lock (thisLock)
            {
                // Check for existence of Drive letter; without a card there is no answer
                if (myDrive == null && !locateCard())
                {
                    return null;
                }

                string myDriveName = myDrive.Name;
                if (RunningPlatform() != Platform.Windows)
                {
                    if (!myDriveName.EndsWith("/"))
                    {
                        myDriveName = myDriveName + "/";
                    }
                }

                if (System.IO.File.Exists(myDriveName + fdata))
                {
                    System.IO.File.Delete(myDriveName + fdata);
                }
                Byte[] bZeros = new Byte[iSDCardComLength];
                for (int i = 0; i < iSDCardComLength; i++)
                {
                    bZeros[i] = 0;
                }
                System.IO.File.WriteAllBytes(@myDriveName + fdata, bZeros);
                myStream = new FileStream(@myDriveName + fdata,
                                FileMode.OpenOrCreate,
                                FileAccess.ReadWrite,
                                FileShare.ReadWrite,
                                iSDCardComLength,
                                FileOptions.WriteThrough | FileFlagNoBuffering);
                if (myStream != null)
                {
                    fsi_send(myStream, 0x00, Command);
                    bAnswer = fsi_receive(myStream, 0x02);
                    if (bAnswer == null)
                    {
                        myLogger.LogResult(PCSC_RETURN.SCARD_F_INTERNAL_ERROR);
                    }
                    else
                    {
                        myLogger.LogResult(PCSC_RETURN.SCARD_S_SUCCESS);
                    }
                    myStream.Close();
                }
            }
            return bAnswer;
        }



        /// <summary>
        /// Terminal features and control calls are not offered, and callers get null.
        /// </summary>
        public TerminalFeatures getTerminalFeatures(UIntPtr hCard)
        {
            return null;
        }

        public byte[] SCardControl(UIntPtr hCard, UIntPtr CTLCODE, byte[] Command, UIntPtr CommandLength)
        {
            return null;
        }

        public static Platform RunningPlatform()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                    // Some runtimes also report PlatformID.Unix on macOS, so the presence of all
                    // four directories tells macOS apart from Linux; the non-short-circuit &
                    // evaluates every check.
                    if ((Directory.Exists("/Applications")
                    & Directory.Exists("/System")
                    & Directory.Exists("/Users")
                    & Directory.Exists("/Volumes")))
                        return Platform.MacOS;
                    else
                        return Platform.Linux;
                case PlatformID.MacOSX:
                    return Platform.MacOS;
                case PlatformID.Win32NT:
                    return Platform.Windows;
                default:
                    return Platform.Unknown;
            }
        }

    }
}
