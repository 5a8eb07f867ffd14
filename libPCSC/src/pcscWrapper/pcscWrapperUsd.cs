using System;

namespace libPCSC.pcscWrapper
{
    /// <summary>
    /// pcscWrapperuSD
    /// 
    /// This wrapper supports communication with the microSD cards through the up_tcos 
    /// driver ... 
    ///
    /// </summary>
    public class pcscWrapperuSD : IpcscWrapper
    {
        /// <summary>
        /// These are fixed handles and not real PC/SC handles. A context or card handle counts as
        /// valid only when it equals these values.
        /// </summary>
        static nuint myContextHandle = (nuint)1;
        static nuint myCardHandle = (nuint)2;

        private microSdConfiguration myConfig;
        private pcscLogging myLogger;

        static string fdata = "_tcos01.dat";
        static string fstatus = "_tcos00.dat";

        private System.IO.DriveInfo myDrive;
        private bool bCancelling;

        // block size to communicate with branded smart cards
        static int BLOCK_SIZE = 512;

        // FILE_FLAG_NO_BUFFERING, not defined by System.IO.FileOptions
        private const System.IO.FileOptions FILE_FLAG_NO_BUFFERING = (System.IO.FileOptions)0x20000000;

        private object thisLock = new object();

        public bool bCardV1Present;

        public pcscWrapperuSD()
        {
            this.myLogger = new pcscLogging();
            // This is the default configuration, used when the caller supplies none.
            this.myConfig = new microSdConfiguration("V1");
        }

        public nuint GetProtocol()
        {
            return (nuint)2;
        }

        public pcscWrapperuSD(microSdConfiguration c)
        {
            myLogger = new pcscLogging();
            this.myConfig = c;

        }
        /// <summary>
        /// IsRemotingClass
        /// we do not do remoting anymore, we stay locale.
        /// </summary>
        public bool IsRemotingClass
        {
            get
            {
                return false;
            }
        }

        #region "Private Utilities"

        /// <summary>
        /// DataFile
        /// </summary>
        private string DataFile
        {
            // This is empty when no drive has been found. Callers must run updateCard or
            // locateCard first.
            get
            {
                if (this.myDrive != null)
                {
                    return myDrive.Name + fdata;
                }
                else
                {
                    return "";
                }
            }
        }


        /// <summary>
        /// StatusFile
        /// </summary>
        private string StatusFile
        {
            get
            {
                if (this.myDrive != null)
                {
                    return myDrive.Name + fstatus;
                }
                else
                {
                    return "";
                }
            }
        }

        public void ReaderPoll(nuint hCard)
        {

        }

        /// <summary>
        /// The card counts only when both special files are listed on the drive and each can be
        /// opened for writing. The streams are closed again before the method returns.
        /// </summary>
        private bool containsFiles(System.IO.DriveInfo d)
        {
            string[] files = System.IO.Directory.GetFiles(d.Name);


            foreach (string f in files)
            {
                if (f.Contains(d.Name + fdata))
                {
                    myLogger.Log("Data file found !", LogLevel.Debug);
                    // A drive that is read-only or locked makes OpenWrite throw. locateCard
                    // catches that, so such a drive is skipped.
                    using System.IO.FileStream fData = System.IO.File.OpenWrite(d.Name + fdata);
                    if (fData != null) myLogger.Log("Data file open write succesful!", LogLevel.Debug);
                    if (fData != null)
                    {
                        foreach (string t in files)
                        {
                            if (t.Contains(d.Name + fstatus))
                            {

                                myLogger.Log("Status file found !", LogLevel.Debug);
                                System.IO.FileStream fStatus = System.IO.File.OpenWrite(d.Name + fstatus);
                                if (fStatus != null) myLogger.Log("Status file open write succesful!", LogLevel.Debug);
                                if (fStatus != null)
                                {
                                    fStatus.Close();
                                    fData.Close();
                                    return true;
                                }
                            }
                        }
                        fData.Close();
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// 
        /// looks for a removeable sd card containing the tcos files
        ///
        /// </summary>
        /// <returns>
        /// 
        /// true if a card was found 
        /// false otherwise
        /// 
        /// </returns>
        private bool locateCard()
        {

            // The lock keeps myDrive from being seen half-updated. It is cleared first, so if no
            // matching drive is found it stays null.
            lock (thisLock)
            {
                myDrive = null;

                System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
                foreach (System.IO.DriveInfo d in drives)
                {
                    // Drives that are not ready throw when DriveFormat or VolumeLabel is read. The
                    // drive is skipped and the search goes on.
                    try
                    {
                        // A drive counts only if it is removable, formatted FAT or FAT32, and
                        // labelled SD_TCOS, in any letter case.
                        if (d.DriveType == System.IO.DriveType.Removable)
                        {
                            if ((d.DriveFormat.ToUpper() == "FAT32") ||
                                (d.DriveFormat.ToUpper() == "FAT"))
                            {
                                if (d.VolumeLabel.ToUpper() == "SD_TCOS")
                                {
                                    myLogger.Log("Removable SD_TCOS found!", LogLevel.Debug);

                                    if (this.containsFiles(d))
                                    {
                                        myLogger.Log("Containing files success!", LogLevel.Debug);
                                        myDrive = d;
                                        return true;
                                    }
                                }

                            }

                        }
                    }
                    catch (Exception)
                    {
                        // we missed that one
                    }
                }
                myLogger.Log("No compatible drive found!", LogLevel.Debug);
                return false;
            }
        }

        private nuint writeBlock(string sFile, byte[] bData)
        {
            byte[] bTemp = new byte[BLOCK_SIZE];
            nuint dwRC = (nuint)0;


            if (bData == null)
            {
                myLogger.Log("Write block failed: No data", LogLevel.Debug);
                dwRC = (nuint)PCSC_RETURN.SCARD_E_INVALID_HANDLE;
                return dwRC;
            }

            // Data must be 1 to BLOCK_SIZE bytes long. Any other length is refused before the file
            // is touched.
            if ((bData.Length < 1) || (bData.Length > BLOCK_SIZE))
            {
                myLogger.Log("Write block failed: data öen invalid", LogLevel.Debug);
                dwRC = (nuint)PCSC_RETURN.SCARD_E_INVALID_HANDLE;
                return dwRC;
            }

            myLogger.Log("Now i'm writing", LogLevel.Debug);
            // Short data is padded with zeros to the full block size, because writes that skip the
            // cache must cover whole sectors.
            Array.Copy(bData, bTemp, bData.Length);
            // The whole block is written in one piece, without the OS cache and straight through
            // to the card. This way the card sees one 512-byte sector write and not a buffered or
            // partial one.
            using System.IO.FileStream fi = new System.IO.FileStream(sFile, System.IO.FileMode.Open, System.IO.FileAccess.Write, System.IO.FileShare.Write, BLOCK_SIZE, FILE_FLAG_NO_BUFFERING | System.IO.FileOptions.WriteThrough);

            fi.Write(bTemp, 0, bTemp.Length);
            fi.Flush();
            fi.Close();

            return dwRC;
        }

        private byte[] readBlock(string sFile)
        {
            try
            {

                // Reading also skips the cache, so each read gets the card's current sector and
                // not a cached copy of an earlier reply.
                using System.IO.FileStream fi = new System.IO.FileStream(sFile,
                          System.IO.FileMode.Open,
                          System.IO.FileAccess.Read,
                          System.IO.FileShare.Read,
                          BLOCK_SIZE,
                          FILE_FLAG_NO_BUFFERING | System.IO.FileOptions.WriteThrough);

                myLogger.Log("Now i'm reading", LogLevel.Debug);
                if (fi != null) myLogger.Log("Can read: " + fi.CanRead.ToString(), LogLevel.Debug);
                // The buffer is twice the block size, but only the first 512 bytes are ever
                // filled. Callers read just the header and the framed payload inside that range.
                byte[] bData = new byte[1024];
                fi.Read(bData, 0, BLOCK_SIZE);
                myLogger.Log("Position: " + fi.Position.ToString(), LogLevel.Debug);

                fi.Close();
                return bData;
            }
            catch (Exception e1)
            {
                myLogger.Log("Read block failed: " + e1.Message, LogLevel.Error);
            }
            return null;
        }
        /// <summary>
        /// IsValidContext
        /// 
        /// returns the given context handle
        /// 
        /// </summary>
        /// <param name="hContext">context</param>
        /// <returns>nuint : the context handle</returns>
        public nuint IsValidContext(nuint hContext, nuint hCard)
        {
            return hContext;

        }


        private nuint cardResponse()
        {
            int iCounter = 0;
            // The longest wait is about StatusRetries times StatusSleepingTime. The sleep comes
            // before each read, so the chip gets time to act before the first check.
            while (iCounter < myConfig.StatusRetries)
            {
                myLogger.Log("Step " + iCounter.ToString(), LogLevel.Debug);
                System.Threading.Thread.Sleep(myConfig.StatusSleepingTime);

                // A read that fails ends the wait at once and is not retried.
                byte[] bTemp = readBlock(StatusFile);

                if (bTemp != null)
                {
                    myLogger.Log("bTemp.len:" + bTemp.Length.ToString() + ", bTemp[0]: " + bTemp[0].ToString() + ", bTemp[1]: " + bTemp[1].ToString(), LogLevel.Debug);

                    // Status byte 2 means the chip has answered, and 1 means it is still busy, so
                    // polling goes on. Any other value ends the wait with an internal error.
                    if (bTemp[0] == 2)
                    {
                        return 0;
                    }
                    else if (bTemp[0] != 1)
                    {
                        return (nuint)PCSC_RETURN.SCARD_F_INTERNAL_ERROR;
                    }
                }
                else
                {
                    // cardresponse failed ...

                    myLogger.Log("cardresponse failed: read block no result", LogLevel.Debug);
                    return (nuint)PCSC_RETURN.SCARD_F_INTERNAL_ERROR;
                }
                iCounter++;
            }
            myLogger.Log("cardresponse failed", LogLevel.Debug);
            return (nuint)PCSC_RETURN.SCARD_F_INTERNAL_ERROR;
        }

        /// <summary>
        /// The drive found last time is checked again first, and the full scan of all drives runs
        /// only when that check fails.
        /// </summary>
        private bool updateCard()
        {
            if (this.myDrive != null)
            {
                // A drive that is gone makes the listing throw; the full scan then decides.
                try
                {
                    if (this.containsFiles(this.myDrive))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return this.locateCard();

        }
        #endregion

        #region "Public interface"

        /// <summary>
        /// Init
        /// </summary>
        /// <param name="c">microSdConfiguration</param>
        public void Init(microSdConfiguration c)
        {
            this.myConfig = c;

            // The configuration must be set before locateCard runs, because later status polling
            // uses its retry count and sleep time.
            this.bCardV1Present = this.locateCard();

        }

        /// <summary>
        /// 
        /// SCardEstablishContext
        /// 
        /// </summary>
        /// <returns>
        /// dummy
        /// </returns>
        public nuint EstablishContext()
        {
            return myContextHandle;
        }

        public nuint EstablishContext(nuint Scope)
        {
            // bCancelling is cleared here so that a watchReaders loop stopped by an earlier
            // ReleaseContext can wait again.
            this.bCancelling = false;
            return myContextHandle;
        }
        /// <summary>
        /// 
        /// SCardReleaseContext
        /// 
        /// </summary>
        /// <param name="hContext">4byte context handle</param>
        /// <returns>
        /// always ok
        /// </returns>
        public nuint ReleaseContext(nuint hContext)
        {
            // This ends any watchReaders loop at its next 100 ms check. No other state is
            // released.
            this.bCancelling = true;

            return 0;

        }
        /// <summary>
        /// 
        /// SCardListReaders
        /// 
        /// returns all readers this wrapper can serve
        /// 
        /// </summary>
        /// <param name="hContext">SCARD-Context</param>
        /// <returns>
        /// 
        /// String-Array with all supported readers
        /// or null 
        /// 
        /// </returns>
        public string[] ListReaders(nuint hContext)
        {
            if (hContext == myContextHandle)
            {
                // Okay that is our context
                string[] s = { myConfig.MyName };
                return s;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 
        /// checks if a specific reader exists
        /// 
        /// </summary>
        /// <param name="hContext"></param>
        /// <param name="ReaderName"></param>
        /// <returns></returns>
        public bool ReaderExists(nuint hContext, string ReaderName)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("Context : ", hContext, LogLevel.Debug);
            myLogger.Log("Reader: " + ReaderName, LogLevel.Debug);
            string[] sReaders = this.ListReaders(hContext);
            bool bReaderFound = false;

            if (sReaders != null)
            {
                foreach ( string s in sReaders)
                {
                    if (s.Equals(ReaderName))
                    {
                        bReaderFound = true;
                        break;
                    }
                }
            }
            myLogger.Log("Reader Found: ", bReaderFound.ToString(), LogLevel.Debug);
            return bReaderFound;
        }

        /// <summary>
        /// 
        /// 
        /// Returns true if a reader is empty, false if a reader has a card
        /// attached to it
        /// 
        /// </summary>
        /// <param name="hContext"></param>
        /// <param name="sReader"></param>
        /// <returns></returns>
        public bool ReaderEmpty(nuint hContext, string sReader)
        {
            return !this.updateCard();

        }
        /// <summary>
        /// 
        /// TRUE if there is a card !
        /// 
        /// </summary>
        /// <param name="hContext"></param>
        /// <param name="sReader"></param>
        /// <returns></returns>
        public bool ReaderValidCard(nuint hContext, string sReader)
        {
            return this.updateCard();
        }

        /// <summary>
        /// This blocks, polling every 100 ms, until the card's state changes or ReleaseContext sets
        /// bCancelling. On cancel it returns null.
        /// </summary>
        public readerChange[] watchReaders(nuint hContext)
        {
            readerChange[] r = new readerChange[1];
            r[0] = new readerChange();
            r[0].Reader = myConfig.MyName;

            // These defaults are overwritten on every path that returns r, so they never reach the
            // caller.
            r[0].OldState = (uint)(CardState.INUSE | CardState.PRESENT | CardState.CHANGED);
            r[0].NewState = (uint)CardState.EMPTY;

            // Simple poll .....

            if (this.updateCard())
            {
                // card present, wait until it is removed
                while (!this.bCancelling)
                {
                    // Removal shows up as either special file disappearing from the drive
                    // remembered last.
                    if ((!System.IO.File.Exists(this.DataFile)) || (!System.IO.File.Exists(this.StatusFile)))
                    {
                        r[0].OldState = (uint)(CardState.INUSE | CardState.PRESENT | CardState.CHANGED);
                        r[0].NewState = (uint)CardState.EMPTY;
                        return r;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
            else
            {
                // no card, wait until one is inserted
                while (!this.bCancelling)
                {
                    if (this.locateCard())
                    {
                        r[0].OldState = (uint)CardState.EMPTY;
                        r[0].NewState = (uint)(CardState.INUSE | CardState.PRESENT | CardState.CHANGED);
                        return r;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
            return null;

        }

        /// <summary>
        /// 
        /// 
        /// SCardGetStatusChange
        /// 
        /// 
        /// retrieves information about connected card
        /// Atr etc. please note that this is declared separately for x64 and x86 runtime,
        /// it will return the correct structure at runtime.
        /// 
        /// 
        /// </summary>
        /// <param name="hContext"></param>
        /// <param name="sReader"></param>
        /// <returns></returns>
        public Object getReaderState(nuint hContext, string sReader)
        {

            // we need to return different structures depending on whether we running on 32
            // or 64 bit. Since we compile for AnyCPU, we need to decide here ...

            if ((HelperClass.IsRunningOnMono()) && (HelperClass.Is64BitRuntime()))
            {
                READERSTATE64 rs = new READERSTATE64();

                // An unknown context or reader name returns a default structure with no reader
                // name and no ATR.
                if ((hContext == myContextHandle) && (sReader == this.myConfig.MyName))
                {
                    uint dwState;
                    if (this.updateCard())
                    {
                        dwState = (uint)(CardState.INUSE | CardState.PRESENT | CardState.CHANGED);
                    }
                    else
                    {
                        dwState = (uint)CardState.EMPTY;
                    }
                    rs.dwCurrentState = rs.dwEventState = dwState;

                    rs.szReader = this.myConfig.MyName;
                    // The ATR comes from the configuration and is not read from the chip.
                    rs.rgbAtr = myConfig.MyATR;
                    rs.cbAtr = (uint)rs.rgbAtr.Length;
                    return rs;
                }
                else
                {
                    return rs;
                }

            }
            else
            {
                READERSTATE32 rs = new READERSTATE32();
                if ((hContext == myContextHandle) && (sReader == this.myConfig.MyName))
                {
                    uint dwState;
                    if (this.updateCard())
                    {
                        dwState = (uint)(CardState.INUSE | CardState.PRESENT | CardState.CHANGED);
                    }
                    else
                    {
                        dwState = (uint)CardState.EMPTY;
                    }
                    rs.dwCurrentState = rs.dwEventState = dwState;

                    rs.szReader = myConfig.MyName;
                    rs.rgbAtr = myConfig.MyATR;
                    rs.cbAtr = (uint)rs.rgbAtr.Length;
                    return rs;
                }
                else
                {
                    return rs;
                }
            }
        }
        /// <summary>
        /// 
        /// SCardConnect
        /// 
        /// Opens a connection to the card provided by the specified reader
        /// and retrieves a connection handle.
        /// 
        /// </summary>
        /// <param name="hContext">SCARD context (result of SCardEstablishContext)</param>
        /// <param name="sReader">reader name</param>
        /// <returns></returns>
        public nuint Connect(nuint hContext, string sReader)
        {

            // Only the fixed context and the configured reader name are accepted. Anything else
            // gives SCARD_E_UNKNOWN_READER.
            if ((hContext == myContextHandle) && (sReader == this.myConfig.MyName))
            {
                if (updateCard())
                {
                    // This 4-byte start request, with only its last byte set to 1, is sent to the
                    // status file when connecting. Its return code is ignored, and the card handle
                    // is returned whatever it is.
                    byte[] T1StartRequest = new byte[4];
                    T1StartRequest[3] = 0x01;

                    this.writeBlock(this.StatusFile, T1StartRequest);

                    return myCardHandle;
                }
                else
                {
                    return (nuint)PCSC_RETURN.SCARD_E_NO_SMARTCARD;
                }
            }
            else
            {
                return (nuint)NativeConstants.SCARD_E_UNKNOWN_READER;

            }

        }
        /// <summary>
        /// 
        /// SCardConnect
        /// 
        /// similiar to the method above, intended for more detailed distribution
        /// 
        /// </summary>
        /// <param name="hContext">SCARD context (result of SCardEstablishContext)</param>
        /// <param name="sReader">reader name</param>
        /// <param name="dwShareMode">card sharing mode</param>
        /// <param name="dwProtocol">returns the active protocol</param>
        /// <returns></returns>
        public nuint Connect(nuint hContext, string sReader, nuint dwShareMode, ref nuint dwProtocol)
        {
            // we do not care for the details, the sd card is exclusive by design drive locking) 

            return Connect(hContext, sReader);
        }

        /// <summary>
        /// 
        /// 
        /// SCardDisconnect
        /// 
        /// 
        /// </summary>
        /// <param name="hCard"></param>
        /// <param name="dwDisposition"></param>
        /// <returns></returns>
        public nuint Disconnect(nuint hCard, nuint dwDisposition)
        {

            // Only the single fixed card handle is recognised, and nothing is sent to the card
            // when disconnecting.
            if (hCard == myCardHandle)
            {
                return (nuint)NativeConstants.SCARD_S_SUCCESS;
            }
            else
            {
                return (nuint)PCSC_RETURN.SCARD_E_UNKNOWN_CARD;
                // pcscWrapperuSD only supports 1 connection at the time
            }
        }


        public nuint BeginTransAction(nuint hCard)
        {
            return 0;
        }

        public nuint EndTransAction(nuint hCard, nuint dwDisposition)
        {

            return 0;
        }

        /// <summary>
        /// Transmit
        /// 
        /// Core of the pcscWrapper concept, sends a command Block to a card an returns
        /// a result block 
        /// </summary>
        /// <param name="hCard">Handle from Connect</param>
        /// <param name="Command">Command Bytes as individual bytes in a byte[]</param>
        /// <param name="dwProtocol">not used</param>
        /// <returns></returns>
        public byte[] Transmit(nuint hCard, byte[] Command, nuint dwProtocol)
        {


            myLogger.LogSep("Entering ...", LogLevel.Debug);

            myLogger.LogAsHex("CardHandle : ", hCard, LogLevel.Debug);

            myLogger.Log("Data : ", Command, LogLevel.Debug);
            myLogger.LogAPDU(Command, true);

            byte[] commandResult = null;



            // The drive is looked up again before every command, so a card that has been removed
            // gives null instead of an exception.
            if (!this.updateCard())
            {
                return null;
            }

            // At most 510 command bytes fit, since a 512-byte block also holds the two-byte length
            // header; an empty command is refused as well.
            if ((Command.Length > BLOCK_SIZE - 2) || (Command.Length < 1))
            {
                return null;
                // command too long or zero

            }



            byte[] bTemp = new byte[BLOCK_SIZE];

            // The first two bytes carry the big-endian length of the whole frame, command plus
            // this two-byte header; a 5-byte command gives 0x00 0x07.
            bTemp[0] = HelperClass.HiByte(Command.Length + 2);
            bTemp[1] = HelperClass.LoByte(Command.Length + 2);

            Array.Copy(Command, 0, bTemp, 2, Command.Length);

            nuint dwRC = (nuint)PCSC_RETURN.SCARD_F_COMM_ERROR;

            myLogger.Log("Transmit[0] -> write", LogLevel.Debug);

            // first put our command to the data block 

            if (this.writeBlock(this.DataFile, bTemp) == 0)
            {
                // next repeat reading from the status block until address card has responded
                myLogger.Log("Transmit[1] -> response", LogLevel.Debug);
                dwRC = this.cardResponse();
            }

            if (dwRC == 0)
            {
                // read the datablock again to retrieve the actual card response

                myLogger.Log("Transmit[2] -> read", LogLevel.Debug);
                // The reply overwrites the command in the same data file, so that file is read
                // again once the status reports completion.
                bTemp = readBlock(this.DataFile);

                if (bTemp == null)
                {
                    return null;
                }

                // cut down the overhead

                int iResultLength = ((int)bTemp[0] << 8) + (int)bTemp[1] - 2;

                // Fewer than two bytes cannot hold a status word, and more than 510 would read
                // past the 512-byte block, so either one yields null.
                if ((iResultLength < 2) || (iResultLength > BLOCK_SIZE - 2))
                {
                    return null;
                }

                commandResult = new byte[iResultLength];

                // simple copy 

                Array.Copy(bTemp, 2, commandResult, 0, commandResult.Length);

                // that should do ...

            }
            myLogger.LogAPDU(commandResult, false);
            myLogger.LogResult(ReturnValues.UIntRet(dwRC));

            return commandResult;

        }
        public TerminalFeatures getTerminalFeatures(nuint hCard)
        {

            return null;
        }
        public byte[] SCardControl(nuint hCard, nuint CTLCODE, byte[] Command, nuint CommandLength)
        {
            return null;
        }



        #endregion
    }
}
