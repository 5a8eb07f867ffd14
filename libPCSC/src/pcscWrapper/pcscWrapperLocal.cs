/*
 * Exposes the native PC/SC functions of winscard.dll through P/Invoke and wraps them in managed
 * methods that log each call and turn return codes into handles, arrays, flags or pcscException.
 * The usual order is EstablishContext, then reader queries such as ListReaders, ReaderEmpty or
 * watchReaders, then Connect, then Transmit or SCardControl inside optional
 * BeginTransAction/EndTransAction pairs, then Disconnect and ReleaseContext. The static Protocol
 * field is shared by every instance: SetProtocol sets it, a successful Connect overwrites it, and
 * GetProtocol returns it for Transmit. Some methods report errors by returning
 * SCARD_INVALID_HANDLE or null, others by throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace libPCSC.pcscWrapper
{
    /// <summary>
    /// This class wrap the native API of WinSCard.
    /// </summary>
    public class pcscWrapperLocal : MarshalByRefObject, IpcscWrapper
    {
        private const string pcscLib = "winscard.dll";

        /// <summary>
        /// Shared by all instances and threads; starts as SCARD_PROTOCOL_Tx, is replaced by
        /// SetProtocol and by each successful Connect, and is what GetProtocol reports.
        /// </summary>
        private static nuint Protocol = (nuint)Protocols.SCARD_PROTOCOL_Tx;

        /// <summary>
        /// Created in the constructor and used for debug tracing by most methods; if creation fails
        /// the field stays null.
        /// </summary>
        private pcscLogging myLogger;

        [DllImport(pcscLib, EntryPoint = "SCardEstablishContext")]
        internal static extern nuint SCardEstablishContext([In] nuint dwScope,
                             [In] nuint pvReserved1,
                             [In] nuint pvReserved2,
                             [In, Out] ref nuint phContext);

        [DllImport(pcscLib, EntryPoint = "SCardReleaseContext")]
        internal static extern nuint SCardReleaseContext(
                               [In] nuint hContext);

        [DllImport(pcscLib, EntryPoint = "SCardIsValidContext")]
        internal static extern nuint SCardIsValidContext([In] nuint hContext);

        /// <summary>
        /// Called twice by ListReaders: first with a null buffer to learn the needed length in
        /// pcchReaders, then with a buffer of that size.
        /// </summary>
        [DllImport(pcscLib, EntryPoint = "SCardListReaders")]
        internal static extern nuint SCardListReaders([In] nuint hContext,
                                    [In] byte[] mszGroups,
                                    [Out] byte[] mszReaders,
                                    [In, Out] ref nuint pcchReaders);

        [DllImport(pcscLib, EntryPoint = "SCardListReaderGroups")]
        internal static extern nuint SCardListReaderGroups([In] nuint hContext,
                             [Out] byte[] mszGroups,
                             [In, Out] ref nuint pcchGroups);

        [DllImport(pcscLib, EntryPoint = "SCardConnect")]
        internal static extern nuint SCardConnect([In] nuint hContext,
                                       [In] string szReader,
                                       [In] nuint dwShareMode,
                                       [In] nuint dwPreferredProtocols,
                                       [In, Out] ref nuint phCard,
                                       [In, Out] ref nuint pdwActiveProtocol);

        [DllImport(pcscLib, EntryPoint = "SCardReconnect")]
        internal static extern nuint SCardReconnect([In] nuint hCard,
                                     [In] nuint dwShareMode,
                                     [In] nuint dwPreferredProtocols,
                                     [In] nuint dwInitialization,
                                     [In, Out] ref nuint pdwActiveProtocol);

        [DllImport(pcscLib, EntryPoint = "SCardDisconnect")]
        internal static extern nuint SCardDisconnect([In] nuint hCard,
                                    [In] nuint dwDisposition);

        [DllImport(pcscLib, EntryPoint = "SCardBeginTransaction")]
        internal static extern nuint SCardBeginTransaction([In] nuint hCard);

        [DllImport(pcscLib, EntryPoint = "SCardEndTransaction")]
        internal static extern nuint SCardEndTransaction([In] nuint hCard,
                                                   [In] nuint dwDisposition);

        /// <summary>
        /// Send and receive PCI structures are passed by reference; pcbRecvLength goes in as the
        /// receive buffer size and comes back as the response length.
        /// </summary>
        [DllImport(pcscLib, EntryPoint = "SCardTransmit")]
        internal static extern nuint SCardTransmit([In] nuint hCard,
                                   [In, MarshalAs(UnmanagedType.Struct)]
                                   ref SCARD_IO_REQUEST sendPci,
                                   [In] byte[] pbSendBuffer,
                                   [In] nuint cbSendLength,
                                   [In, MarshalAs(UnmanagedType.Struct)]
                                   ref SCARD_IO_REQUEST recvPci,
                                   [Out] byte[] pbRecvBuffer,
                                   [In, Out] ref nuint pcbRecvLength);

        /// <summary>
        /// The receive size goes in by value and only lpBytesReturned carries the count of bytes
        /// actually written back to the caller.
        /// </summary>
        [DllImport(pcscLib, EntryPoint = "SCardControl")]
        internal static extern nuint SCardControl([In] nuint hCard,
                                   [In] nuint dwControlCode,
                                   [In] byte[] pbSendBuffer,
                                   [In] nuint cbSendLength,
                                   [Out] byte[] pbRecvBuffer,
                                   [In] nuint pcbRecvLength,
                                   [In, Out] ref nuint lpBytesReturned);

        [DllImport(pcscLib, EntryPoint = "SCardStatus")]
        internal static extern nuint SCardStatus([In] nuint hCard,
                                 [In, Out] StringBuilder szReaderName,
                                 [In, Out] ref nuint pcchReaderLen,
                                 [In, Out] ref nuint pdwState,
                                 [In, Out] ref nuint pdwProtocol,
                                 [Out] byte[] pbAtr,
                                 [In, Out] ref nuint pcbAtrLen);

        /// <summary>
        /// Two overloads share one entry point and differ only in the element type of
        /// rgReaderStates; the compiler picks the one matching the array, which is how
        /// getReaderState chooses the 32- or 64-bit layout.
        /// </summary>
        [DllImport(pcscLib, EntryPoint = "SCardGetStatusChange")]
        internal static extern nuint SCardGetStatusChange([In] nuint hContext,
                                    [In] nuint dwTimeout,
                                    [In, Out] READERSTATE32[] rgReaderStates,
                                    [In] nuint cReaders);

        [DllImport(pcscLib, EntryPoint = "SCardGetStatusChange")]
        internal static extern nuint SCardGetStatusChange([In] nuint hContext,
                                    [In] nuint dwTimeout,
                                    [In, Out] READERSTATE64[] rgReaderStates,
                                    [In] nuint cReaders);

        /// <summary>
        /// Used by ReleaseContext to end blocking calls on a context before the context is
        /// released.
        /// </summary>
        [DllImport(pcscLib, EntryPoint = "SCardCancel")]
        internal static extern nuint SCardCancel([In] nuint hContext);

        [DllImport(pcscLib, EntryPoint = "SCardGetAttrib")]
        internal static extern nuint SCardGetAttrib([In] nuint hCard,
        [In] nuint dwAttrId,
        [Out] byte[] pbAttr,
        [In, Out] ref nuint pcbAttrLen);

        [DllImport(pcscLib, EntryPoint = "SCardSetAttrib")]
        internal static extern nuint SCardSetAttrib(
                                    [In] nuint hCard,
                                    [In] nuint dwAttrId,
                                    [In] byte[] pbAttr,
                                    [In] nuint cbAttrLen);

        public bool IsRemotingClass => false;

        /// <summary>
        /// Casts the enum through int to nuint; the change affects every instance and lasts until
        /// the next SetProtocol or successful Connect.
        /// </summary>
        public static void SetProtocol(Protocols protocol) =>
            Protocol = (nuint)(int)protocol;

        /// <summary>
        /// A failure to build the logger is swallowed here, so the object is still created but
        /// myLogger stays null.
        /// </summary>
        public pcscWrapperLocal()
        {
            try
            {
                myLogger = new pcscLogging();
            }
            catch (Exception)
            {
                //ignored
            }
        }

        /// <summary>
        /// Uses scope 0, which WinSCard defines as SCARD_SCOPE_USER.
        /// </summary>
        public nuint EstablishContext() =>
            EstablishContext(0);

        /// <summary>
        /// Returns hContext unchanged when SCardIsValidContext succeeds and
        /// Globals.SCARD_INVALID_HANDLE otherwise, so callers compare the result with that handle
        /// rather than with a return code; the native result is not logged.
        /// </summary>
        public nuint IsValidContext(nuint hContext, nuint hCard)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            nuint retVal = SCardIsValidContext(hContext);

            if (!ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS))
                hContext = Globals.SCARD_INVALID_HANDLE;

            return hContext;
        }

        /// <summary>
        /// This method establish the context to the PC/SC System
        /// </summary>
        /// <param name="Scope">The Scope of actien</param>
        /// <returns>the context reference</returns>
        public nuint EstablishContext(nuint Scope)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            nuint hContext = 0;
            nuint retVal = SCardEstablishContext(Scope, 0, 0,
                ref hContext);

            // The handle is logged before the result is checked, so a failed call logs whatever
            // SCardEstablishContext left in hContext.
            myLogger.LogAsHex("Returned Handle:", hContext, LogLevel.Debug);
            myLogger.LogResult(ReturnValues.UIntRet(retVal));

            // Failure is signalled only by the invalid-handle value, not by an exception.
            if (!ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS))
                hContext = Globals.SCARD_INVALID_HANDLE;

            return hContext;
        }

        /// <summary>
        /// This method release the context to the PC/SC System.
        /// </summary>
        /// <param name="hContext">the context to release</param>
        /// <returns>a valid Return value</returns>
        public nuint ReleaseContext(nuint hContext)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("Context : ", hContext, LogLevel.Debug);
            nuint retVal;

            // Cancels any call still blocked on this context, such as the infinite wait in
            // watchReaders, which then returns with a non-success code; the cancel result is
            // ignored and only the release result is returned.
            SCardCancel(hContext);
            retVal = SCardReleaseContext(hContext);

            myLogger.LogResult(ReturnValues.UIntRet(retVal));

            return retVal;
        }


        /// <summary>
        /// This method lists alle connected readers
        /// </summary>
        /// <param name="hContext">The context to this PC/SC System</param>
        /// <returns>a List of readers</returns>
        public string[] ListReaders(nuint hContext)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("Context : ", hContext, LogLevel.Debug);
            nuint retVal;
            nuint pcchReaders = 0;
            byte[] bReaders;

            string[] rets;

            // The first call passes no buffer, so WinSCard only writes the required length,
            // terminators included, into pcchReaders.
            retVal = SCardListReaders(hContext, null, null, ref pcchReaders);
            // No readers yields null rather than an empty array; ReaderExists and watchReaders
            // check for that. Any other error throws pcscException.
            if (ReturnValues.IsRet(retVal,
                                   PCSC_RETURN.SCARD_E_NO_READERS_AVAILABLE))
            {
                myLogger.Log(" No Readers connected !", LogLevel.Debug);
                myLogger.LogResult(ReturnValues.UIntRet(retVal));
                return null;
            }

            if (!ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS))
            {
                myLogger.LogResult(ReturnValues.UIntRet(retVal));
                throw new pcscException(retVal);
            }

            bReaders = new byte[(int)pcchReaders];
            // The reader list can change between the two calls; a longer list would make this call
            // fail with SCARD_E_INSUFFICIENT_BUFFER and throw.
            retVal = SCardListReaders(hContext, null, bReaders, ref pcchReaders);

            if (!ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS))
            {
                myLogger.LogResult(ReturnValues.UIntRet(retVal));
                throw new pcscException(retVal);
            }

            // The buffer is a multi-string of NUL-terminated names ended by an extra NUL;
            // splitting on '\0' (new char[1]) and dropping empty entries turns, for example,
            // "A\0B\0\0" into {"A", "B"}. ASCIIEncoding decodes bytes above 0x7F as '?'.
            ASCIIEncoding enc = new ASCIIEncoding();
            rets = enc.GetString(
                 bReaders).Split(
                 new char[1],
                 StringSplitOptions.RemoveEmptyEntries);

            myLogger.Log(" Reader Found", rets, LogLevel.Debug);
            myLogger.LogResult(ReturnValues.UIntRet(retVal));
            return rets;
        }


        /// <summary>
        /// Sees if a specific reader exists
        /// </summary>
        /// <param name="hContext">The Context to </param>
        /// <param name="ReaderName">the name of the reader that will be checked</param>
        /// <returns>true if a reader exists, otherwise fasle</returns>
        public bool ReaderExists(nuint hContext, string ReaderName)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("Context : ", hContext, LogLevel.Debug);
            myLogger.Log("Reader: " + ReaderName, LogLevel.Debug);

            // Matching is exact and case-sensitive through string.Equals; a pcscException from
            // ListReaders is not caught here.
            string[] readers = ListReaders(hContext);
            bool ret = false;

            if (readers != null)
            {
                foreach (string cReader in readers)
                {
                    if (cReader.Equals(ReaderName))
                    {
                        ret = true;
                        break;
                    }
                }
            }
            myLogger.Log("Reader Found: ", ret.ToString(), LogLevel.Debug);
            return ret;
        }

        public readerChange[] watchReaders(nuint hContext)
        {
            // On Mono the method does nothing and returns null.
            if (!HelperClass.IsRunningOnMono())
            {
                myLogger.LogSep("Entering ...", LogLevel.Debug);
                myLogger.LogAsHex("Context : ", hContext, LogLevel.Debug);
                int nLoop = 0;
                // The reader list is taken once; readers that appear later are reported through
                // the notification entry, not by name.
                string[] readersAvail = ListReaders(hContext);

                if (readersAvail != null)
                    nLoop = readersAvail.Length;

                // One slot more than the reader count: two readers give three entries, index 0 for
                // the notification pseudo-reader and 1..2 for the named readers.
                READERSTATE32[] readers = new READERSTATE32[nLoop + 1];
                readers[0].cbAtr = 0;
                readers[0].dwCurrentState = 0;
                readers[0].dwEventState = 0;
                readers[0].pvUserData = IntPtr.Zero;
                // This special reader name asks PC/SC to report readers being added or removed.
                readers[0].szReader = "\\\\?PnP?\\NOTIFICATION";

                if (readersAvail != null)
                {
                    for (int i = 0; i < readersAvail.Length; i++)
                    {
                        readers[i + 1].szReader = readersAvail[i];
                        readers[i + 1].dwCurrentState = 0;
                    }
                }

                nuint readerNums;
                readerNums = (nuint)readers.Length;

                // Timeout 0 with every current state at 0 makes this an immediate snapshot in
                // which PC/SC fills each dwEventState; a timeout result is accepted as well as
                // success.
                nuint retVal = SCardGetStatusChange(hContext, 0,
                                                    readers, readerNums);
                if (!ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS) &&
                    !ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_E_TIMEOUT))
                {
                    myLogger.LogResult(ReturnValues.UIntRet(retVal));
                    return null;
                }

                // Copying each reported state back as the current state makes the next call wait
                // until something differs from this snapshot.
                for (int i = 0; i < readers.Length; i++)
                    readers[i].dwCurrentState = readers[i].dwEventState;

                // Blocks with no time limit until a reader or card changes or the context is
                // cancelled; cancellation or any other error returns null.
                retVal = SCardGetStatusChange(hContext, Globals.SCARD_INFINITE,
                    readers, readerNums);

                if (!ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS))
                    return null;

                // One readerChange per entry, the notification entry included, in the same order
                // as the input array.
                readerChange[] ret = new readerChange[readers.Length];

                for (int i = 0; i < readers.Length; i++)
                {
                    ret[i] = new readerChange();
                    // Only the first cbAtr bytes of rgbAtr are copied; a cbAtr of 0 gives an empty
                    // array.
                    ret[i].ATR = new byte[readers[i].cbAtr];
                    for (int k = 0; k < readers[i].cbAtr; k++)
                        ret[i].bATR[k] = readers[i].rgbAtr[k];

                    ret[i].Reader = readers[i].szReader;
                    // After the wait, dwCurrentState still holds the snapshot from the first call
                    // and dwEventState the new state, so OldState and NewState give the state
                    // before and after the change.
                    ret[i].OldState = readers[i].dwCurrentState;
                    ret[i].NewState = readers[i].dwEventState;
                }
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Returns the state struct boxed as object: READERSTATE64 only on Mono with a 64-bit
        /// runtime, READERSTATE32 otherwise, so callers must unbox with the same condition.
        /// </summary>
        public object getReaderState(nuint hContext, string sReader)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("Context : ", hContext, LogLevel.Debug);
            myLogger.Log("Reader : ", sReader, LogLevel.Debug);
            nuint retVal;

            if (HelperClass.IsRunningOnMono() &&
                HelperClass.Is64BitRuntime())
            {
                READERSTATE64[] readers = new READERSTATE64[1];
                // A current state of 0 means the caller knows nothing of the reader, so the
                // zero-timeout call returns at once with the current state in dwEventState.
                readers[0] = new READERSTATE64
                {
                    szReader = sReader,
                    dwCurrentState = 0
                };

                retVal = SCardGetStatusChange(hContext, 0, readers, 1);

                // On failure the event state is forced to UNKNOWN, so the present bit is not set
                // and ReaderEmpty reports the reader as empty.
                if (!ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS))
                {
                    readers[0].dwEventState = (uint)CardState.UNKNOWN;
                }

                return readers[0];
            }
            else
            {
                READERSTATE32[] readers = new READERSTATE32[1];
                readers[0] = new READERSTATE32
                {
                    szReader = sReader,
                    dwCurrentState = 0
                };

                retVal = SCardGetStatusChange(hContext, 0, readers, 1);

                if (!ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS))
                {
                    readers[0].dwEventState = (uint)CardState.UNKNOWN;
                }

                return readers[0];
            }
        }

        public bool ReaderEmpty(nuint hContext, string sReader)
        {
          myLogger.LogSep("Entering ...", LogLevel.Debug);
          myLogger.LogAsHex("Context : ", hContext, LogLevel.Debug);
          myLogger.Log("Reader : ", sReader, LogLevel.Debug);

          // Repeats getReaderState's condition so the unboxing cast matches the boxed struct type;
          // a mismatched cast would throw InvalidCastException.
          if (HelperClass.IsRunningOnMono() &&
                HelperClass.Is64BitRuntime())
          {
              READERSTATE64 readerstate =
                  (READERSTATE64)getReaderState(hContext, sReader);

              // Success is logged whatever the status query returned.
              myLogger.LogResult(PCSC_RETURN.SCARD_S_SUCCESS);

              if (HelperClass.Is64BitRuntime())
              {
                  ulong eventState = readerstate.dwEventState;
                  // The event state is the state just reported; only the present bit decides the
                  // result.
                  if ((eventState & readerChange.SCARD_STATE_PRESENT) == 0)
                      return true;
                  else
                      return false;
              }
              else
              {
                  uint eventState = (uint)readerstate.dwEventState;
                  if ((eventState &
                       readerChange.SCARD_STATE_PRESENT) == 0)
                      return true;
                  else
                      return false;
              }
          }
          else
          {
              READERSTATE32 readerstate =
                  (READERSTATE32)getReaderState(hContext, sReader);

              myLogger.LogResult(PCSC_RETURN.SCARD_S_SUCCESS);

              // Example: an event state with the present bit set returns false; with that bit
              // clear, true.
              uint eventState = readerstate.dwEventState;
              if ((eventState & readerChange.SCARD_STATE_PRESENT) == 0)
                  return true;
              else
                  return false;
          }
        }

        public nuint GetProtocol() => Protocol;

        /// <summary>
        /// True only when a card is present and not mute, a mute card being one PC/SC reports as
        /// present but not answering reset. Example: present alone gives true, present plus mute
        /// gives false, no present bit gives false.
        /// </summary>
        public bool ReaderValidCard(nuint hContext, string sReader)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("Context : ", hContext, LogLevel.Debug);
            myLogger.Log("Reader : ", sReader, LogLevel.Debug);

            if (HelperClass.IsRunningOnMono() &&
                HelperClass.Is64BitRuntime())
            {
                READERSTATE64 readerstate = (READERSTATE64)
                    getReaderState(hContext, sReader);

                myLogger.LogResult(PCSC_RETURN.SCARD_S_SUCCESS);

                if (HelperClass.Is64BitRuntime())
                {
                    ulong eventState = readerstate.dwEventState;

                    var isMute = eventState & readerChange.SCARD_STATE_MUTE;
                    var isPresent = eventState & readerChange.SCARD_STATE_PRESENT;

                    return (isMute == 0 && isPresent > 0);
                }
                else
                {
                    uint eventState = (uint)readerstate.dwEventState;

                    var isMute = eventState &
                        readerChange.SCARD_STATE_MUTE;

                    var isPresent = eventState &
                        readerChange.SCARD_STATE_PRESENT;

                    return (isMute == 0 && isPresent > 0);
                }
            }
            else
            {
                READERSTATE32 readerstate = (READERSTATE32)
                    getReaderState(hContext, sReader);

                myLogger.LogResult(PCSC_RETURN.SCARD_S_SUCCESS);

                uint eventState = readerstate.dwEventState;

                var isMute = eventState &
                    readerChange.SCARD_STATE_MUTE;

                var isPresent = eventState &
                    readerChange.SCARD_STATE_PRESENT;

                return (isMute == 0 && isPresent > 0);
            }
        }

        public nuint Connect(nuint hContext, string sReader)
        {
            // The overload stores the negotiated protocol in the static Protocol itself on success
            // and throws pcscException on failure, so this method returns the card handle from a
            // successful connect.
            nuint protocol = Protocol;

            // Shared mode is passed; the shared Protocol is offered as the preferred protocol mask.
            nuint card = Connect(hContext, sReader, (nuint)SCARD_ShareMode.SCARD_SHARE_SHARED, ref protocol);
            if(ReturnValues.IsRet(card, PCSC_RETURN.SCARD_S_SUCCESS)){
                Protocol = protocol;
            }

            return card;
        }

        /// <summary>
        /// dwProtocol is sent as the preferred-protocols mask; the negotiated protocol is written
        /// to the static Protocol, not back into dwProtocol. Throws pcscException on any failure.
        /// </summary>
        public nuint Connect(
            nuint hContext,
            string sReader,
            nuint dwShareMode,
            ref nuint dwProtocol)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("Context : ", hContext, LogLevel.Debug);
            myLogger.Log("Reader : ", sReader, LogLevel.Debug);

            nuint card = 0;
            nuint protocol = Protocol;

            nuint retVal = SCardConnect(
                hContext,
                sReader,
                dwShareMode,
                dwProtocol,
                ref card,
                ref protocol);

            myLogger.LogResult(ReturnValues.UIntRet(retVal));

            if (ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS))
            {
                Protocol = protocol;
                return card;
            }

            throw new pcscException(retVal);
        }

        /// <summary>
        /// This method transmits a command to the card
        /// the class will check for T1 / T0 mode
        /// </summary>
        /// <param name="hCard"></param>
        /// <param name="Command"></param>
        /// <param name="dwProtocol"></param>
        /// <returns></returns>
        public byte[] Transmit(nuint hCard, byte[] Command, nuint dwProtocol)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("CardHandle : ", hCard, LogLevel.Debug);
            myLogger.Log("Data : ", Command, LogLevel.Debug);
            myLogger.LogAPDU(Command, true);
            SCARD_IO_REQUEST pioSendPci = new SCARD_IO_REQUEST();
            // Receive buffer of 8192 bytes; dwdataLen tells SCardTransmit that size and returns
            // the response length. A longer response fails with SCARD_E_INSUFFICIENT_BUFFER and
            // throws.
            byte[] Buffer = new byte[1024 * 8];
            nuint dwdataLen = 1024 * 8;
            pioSendPci.cbPciLength = 1024 * 8;

            nuint retVal;
            SCARD_IO_REQUEST IO_Protocol;
            SCARD_IO_REQUEST IO_ProtocolRecv;

            // Protocol values T1 and Tx both select the T1 PCI, T0 selects the T0 PCI, and
            // anything else throws SCARD_E_UNSUPPORTED_FEATURE before any native call.
            if ((dwProtocol == (nuint)Protocols.SCARD_PROTOCOL_T1) ||
                (dwProtocol == (nuint)Protocols.SCARD_PROTOCOL_Tx))
            {
                IO_Protocol = SCARD_IO_REQUEST.T1;
                IO_ProtocolRecv = SCARD_IO_REQUEST.T1;
            }
            else if (dwProtocol == (nuint)Protocols.SCARD_PROTOCOL_T0)
            {
                IO_Protocol = SCARD_IO_REQUEST.T0;
                IO_ProtocolRecv = SCARD_IO_REQUEST.T0;
            }
            else
            {
                myLogger.Log(" Unknown IO Protocol!!", LogLevel.Error);
                throw new pcscException((nuint)PCSC_RETURN.SCARD_E_UNSUPPORTED_FEATURE);
            }

            nuint cBytes = (nuint)Command.Length;

            retVal = SCardTransmit(
                hCard,
                ref IO_Protocol,
                Command,
                cBytes,
                ref IO_ProtocolRecv,
                Buffer,
                ref dwdataLen);

            myLogger.LogResult(ReturnValues.UIntRet(retVal));

            if (ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS))
            {
                // Copies exactly the returned length; for an ISO 7816 response the last two bytes
                // are the status word, for example 90 00.
                byte[] res = new byte[(int)dwdataLen];
                for (int i = 0; i < (int)dwdataLen; i++)
                    res[i] = Buffer[i];

                myLogger.Log("Ret. : ", res, LogLevel.Debug);
                myLogger.LogAPDU(res, false);
                return res;
            }

            throw new pcscException(retVal);
        }

        /// <summary>
        /// Asks SCardStatus about hCard with zero name and ATR lengths and discards every output
        /// and the return code, so it reports no error to the caller.
        /// </summary>
        public void ReaderPoll(nuint hCard)
        {
            StringBuilder readerName = new StringBuilder();
            nuint spchReaderLen = 0;
            nuint spdwState = 0;
            nuint spdwProtocol = 0;
            nuint spcbAtrLen = 0;
            byte[] pbAtr = new byte[256];

            SCardStatus(
                hCard,
                readerName,
                ref spchReaderLen,
                ref spdwState,
                ref spdwProtocol,
                pbAtr,
                ref spcbAtrLen);
        }

        /// <summary>
        /// Throws pcscException on failure and returns the success code otherwise, without logging;
        /// a successful call is meant to be matched by EndTransAction on the same handle.
        /// </summary>
        public nuint BeginTransAction(nuint hCard)
        {
            nuint retVal = SCardBeginTransaction(hCard);

            if (!ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS))
                throw new pcscException(retVal);

            return retVal;
        }

        /// <summary>
        /// Unlike BeginTransAction this returns the native code without throwing; dwDisposition
        /// selects what happens to the card, for example SCARD_LEAVE_CARD.
        /// </summary>
        public nuint EndTransAction(nuint hCard, nuint dwDisposition)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("CardHandle : ", hCard, LogLevel.Debug);
            myLogger.LogAsHex("Disposition : ", dwDisposition, LogLevel.Debug);
            nuint retVal = SCardEndTransaction(hCard,
                dwDisposition);
            myLogger.LogResult(ReturnValues.UIntRet(retVal));

            return retVal;
        }

        /// <summary>
        /// Returns the native result without throwing; after a successful disconnect hCard is no
        /// longer a valid card handle.
        /// </summary>
        public nuint Disconnect(nuint hCard, nuint dwDisposition)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("CardHandle : ", hCard, LogLevel.Debug);
            myLogger.LogAsHex("Disposition : ", dwDisposition, LogLevel.Debug);
            nuint retVal = SCardDisconnect(hCard, dwDisposition);
            myLogger.LogResult(ReturnValues.UIntRet(retVal));

            return retVal;
        }

        /// <summary>
        /// Sends the control code built by HelperClass.CTL_CODE with no input data and parses the
        /// reply into TerminalFeatures; the native result is logged but not checked, so a failing
        /// call still builds TerminalFeatures from the buffer and the returned length.
        /// </summary>
        public TerminalFeatures getTerminalFeatures(nuint hCard)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("CardHandle : ", hCard, LogLevel.Debug);
            TerminalFeatures ret;
            try
            {
                byte[] pbRecvBuffer = new byte[2048];
                nuint recvLength = 2048;
                nuint bytesReturned = 0;

                // recvLength is passed both by value as the 2048-byte capacity and by reference as
                // the returned count, so after the call it holds the number of bytes written.
                nuint retVal = SCardControl(
                    hCard,
                    HelperClass.CTL_CODE(0x31, 0xD48, 0, 0),
                    null,
                    bytesReturned,
                    pbRecvBuffer,
                    recvLength,
                    ref recvLength);

                myLogger.LogResult(ReturnValues.UIntRet(retVal));

                ret = new TerminalFeatures(pbRecvBuffer, recvLength);
            }
            catch (Exception)
            {
                // Any exception, for example from the native call or from parsing the reply,
                // yields a default TerminalFeatures instead of propagating.
                ret = new TerminalFeatures();
            }
            return ret;
        }

        /// <summary>
        /// Managed counterpart of the native SCardControl with a 2048-byte receive buffer;
        /// CommandLength is passed as given, not taken from Command.Length.
        /// </summary>
        public byte[] SCardControl(nuint hCard, nuint CTLCODE, byte[] Command, nuint CommandLength)
        {
            myLogger.LogSep("Entering ...", LogLevel.Debug);
            myLogger.LogAsHex("CardHandle : ", hCard, LogLevel.Debug);

            byte[] pbRecvBuffer = new byte[2048];
            nuint recvLength = 2048;
            nuint bytesReturned = 0;

            nuint retVal = SCardControl(
                 hCard,
                 CTLCODE,
                 Command,
                 CommandLength,
                 pbRecvBuffer,
                 recvLength,
                 ref recvLength);

            myLogger.LogResult(ReturnValues.UIntRet(retVal));

            if (!ReturnValues.IsRet(retVal, PCSC_RETURN.SCARD_S_SUCCESS) || recvLength == 0)
            {
                //this prevents some Prevent some Weird behaviour
                //some readers return an SCARD_E_NOT_TRANSACTED on getting
                //Features although everything went as expected !! :-(
                return null;
            }
            else
            {
                // Trims to the reported length: a recvLength of 5 yields a 5-byte array taken from
                // the start of the buffer.
                byte[] ret = new byte[(uint)recvLength];
                for (int i = 0; i < (uint)recvLength; i++)
                    ret[i] = pbRecvBuffer[i];
                return ret;
            }
        }
    }
}
