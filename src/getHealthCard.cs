/*
 * Reads an identifier from a smart card through the Windows PC/SC API (winscard.dll) and also
 * holds helpers for APDU exchange, hex and 7-bit text conversion, and ADN record encoding.
 * getCardPid opens a resource manager context, lists the readers, polls them once for the first
 * one that reports a card present, then connects to it exclusively. It sends two commands through
 * TransmitAPDU, decodes ten bytes of the reply, disconnects and always releases the context. Every
 * step passes its handles, last error, status words and receive buffer through static fields, so
 * the calls must run in that order and each call overwrites what the previous one left.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace HealthControl
{
    /// <summary>
    /// Exposed to COM under a fixed GUID; COM clients reach the public instance methods, while the
    /// static helpers and static state sit behind them and are shared by every instance.
    /// </summary>
    [Guid("0E7F8371-C6CF-4B63-9CEC-9321150A3BA4"), ComVisible(true)]
    public class getHealthCard
    { 
        #region PCSC Helper
        public const string PNP_READER_NAME = "\\\\?PnP?\\Notification";

        /// <summary>
        /// Sets the fixed size of SCARD_READERSTATE.rgbAtr below, so the marshalled struct has the
        /// size the native call expects.
        /// </summary>
        public const int MAX_ATR_LEN = 36;
        public const int MAXIMUM_SMARTCARD_READERS = 16;
        public const uint INFINITE = 0xFFFFFFFF;

        public const uint SCARD_AUTOALLOCATE = 0xFFFFFFFF;
        public const uint SCARD_ATTR_ATR_STRING = 0x00090303;

        public const uint SCARD_S_SUCCESS = 0;
        public const uint SCARD_E_CANCELLED = 0x80100002;
        public const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;
        public const uint ERROR_INVALID_PARAMETER = 0x80070057;

        public const uint SCARD_PROTOCOL_UNDEFINED = 0x00000000;
        public const uint SCARD_PROTOCOL_T0 = 0x00000001;
        public const uint SCARD_PROTOCOL_T1 = 0x00000002;
        public const uint SCARD_PROTOCOL_Tx = 0x00000003;
        public const uint SCARD_PROTOCOL_RAW = 0x00010000;
        public const uint SCARD_PROTOCOL_DEFAULT = 0x80000000;

        public const uint SCARD_SCOPE_USER = 0;
        public const uint SCARD_SCOPE_TERMINAL = 1;
        public const uint SCARD_SCOPE_SYSTEM = 2;

        public const int SCARD_SHARE_EXCLUSIVE = 0x0001;
        public const int SCARD_SHARE_SHARED = 0x0002;
        public const int SCARD_SHARE_DIRECT = 0x0003;

        public const int SCARD_LEAVE_CARD = 0;
        public const int SCARD_RESET_CARD = 1;
        public const int SCARD_UNPOWER_CARD = 2;
        public const int SCARD_EJECT_CARD = 3;

        public const uint SCARD_STATE_UNAWARE = 0x00000000;
        public const uint SCARD_STATE_IGNORE = 0x00000001;
        public const uint SCARD_STATE_CHANGED = 0x00000002;
        public const uint SCARD_STATE_UNKNOWN = 0x00000004;
        public const uint SCARD_STATE_UNAVAILABLE = 0x00000008;
        public const uint SCARD_STATE_EMPTY = 0x00000010;
        public const uint SCARD_STATE_PRESENT = 0x00000020;
        public const uint SCARD_STATE_ATRMATCH = 0x00000040;
        public const uint SCARD_STATE_EXCLUSIVE = 0x00000080;
        public const uint SCARD_STATE_INUSE = 0x00000100;
        public const uint SCARD_STATE_MUTE = 0x00000200;
        public const uint SCARD_STATE_UNPOWERED = 0x00000400;

        public const int READER_STATE_UNWARE = 0;
        public const int READER_STATE_CHANGE = 1;
        public const int READER_STATE_CARDREMOVE = 2;
        public const int READER_STATE_CARDINSERT = 4;

        /// <summary>
        /// One entry per listed reader, filled in by getCardPid and passed in and out of
        /// SCardGetStatusChange.
        /// </summary>
        public static SCARD_READERSTATE[] readerState = null;

        public static string[] ReaderList = null;

        /// <summary>
        /// Holds only the response data of the last TransmitAPDU call; the two status bytes are cut
        /// off, and each call replaces the array.
        /// </summary>
        public static byte[] RecvBuffer = null;
        public static uint RecvLength = 0;

        /// <summary>
        /// Set by SCardEstablishContext in getCardPid; ConnectCard refuses to run while it is 0.
        /// </summary>
        public static uint ContextHandle = 0;
        public static uint CardHandle = 0;

        public static int ErrorCode = 0;

        /// <summary>
        /// SW1 in the high byte and SW2 in the low byte, e.g. 0x90 and 0x00 give 0x9000; used in
        /// exception messages.
        /// </summary>
        public static int SW12 = 0;
        public static byte SW1 = 0;
        public static byte SW2 = 0;

        public static bool IsFISC2 = false;
        public static bool IsDebugMode = false;

        public static int nReaders = 1;
        /// <summary>
        /// Index into ReaderList of the reader that getCardPid chose; ConnectCard reads it when no
        /// reader name is passed.
        /// </summary>
        public static int iReader = -1;

        public static uint[] SubjectDirectoryAttribute_OID = new uint[] { 2, 5, 29, 9 };
        public static uint[] SubjectAltName_OID = new uint[] { 2, 5, 29, 17 };
        public static uint[] SubjectKeyIdentifier_OID = new uint[] { 2, 5, 29, 14 };
        public static uint[] SubjectType_OID = new uint[] { 2, 16, 886, 1, 100, 2, 1 };
        public static uint[] CardHolderRank_OID = new uint[] { 2, 16, 886, 1, 100, 2, 2 };
        public static uint[] TailOfCitizenID_OID = new uint[] { 2, 16, 886, 1, 100, 2, 51 };
        public static uint[] UniformOrganization_OID = new uint[] { 2, 16, 886, 1, 100, 2, 101 };
        public static uint[] GovernmentOrganization_OID = new uint[] { 2, 16, 886, 1, 100, 2, 102 };

        public static string sReaderName = null;
        public static int iCertID = 1;
        public static int iReturn = 0;
        public static int CertLength = 0;
        public static byte[] Certificate = null;

        /// <summary>
        /// Matches the native GUID layout (4 + 2 + 2 + 8 bytes) so that arrays of it can be passed
        /// to SCardListCards.
        /// </summary>
        public struct GUID
        {
            public uint Data1;
            public ushort Data2;
            public ushort Data3;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
            public byte[] Data4;
        }

        /// <summary>
        /// Protocol control header for SCardTransmit; two 4-byte fields, which is why getCardPid
        /// sets cbPciLength to 8.
        /// </summary>
        public struct SCARD_IO_REQUEST
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        /// <summary>
        /// Sequential Unicode layout so the array marshals as the wide-character reader state that
        /// SCardGetStatusChangeW reads and writes back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SCARD_READERSTATE
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_ATR_LEN, ArraySubType = UnmanagedType.U1)]
            public byte[] rgbAtr;
        }

        /// <summary>
        /// ConnectCard writes the negotiated protocol into both of these, and TransmitAPDU passes
        /// them by reference on every exchange.
        /// </summary>
        public static SCARD_IO_REQUEST SendPci;
        public static SCARD_IO_REQUEST RecvPci;

        #region Entry Point
        [DllImport("winscard.dll", EntryPoint = "SCardEstablishContext")]
        public static extern int SCardEstablishContext(uint dwScope,
            IntPtr pvReserved1,
            IntPtr pvReserved2,
            ref uint phContext);

        [DllImport("winscard.dll", EntryPoint = "SCardReleaseContext")]
        public static extern int SCardReleaseContext(
            uint hContext);

        [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
        public static extern int SCardConnect(
            uint hContext,
            [MarshalAs(UnmanagedType.LPWStr)]string szReader,
            uint dwShareMode,
            uint dwPreferredProtocols,
            ref uint phCard,
            ref uint pdwActiveProtocol);

        [DllImport("winscard.dll", EntryPoint = "SCardDisconnect")]
        public static extern int SCardDisconnect(
            uint hCard,
            uint dwDisposition);

        [DllImport("winscard.dll", EntryPoint = "SCardReconnect")]
        public static extern int SCardReconnect(
            uint hCard,
            uint dwShareMode,
            uint dwPreferredProtocols,
            uint dwInitialization,
            ref uint pdwActiveProtocol);

        [DllImport("winscard.dll", EntryPoint = "SCardListCardsW", CharSet = CharSet.Unicode)]
        public static extern int SCardListCards(uint hContext,
            byte[] pbAtr,
            GUID[] rgquidInterfaces,
            uint cguidInterfaceCount,
            [Out] byte[] mszCards,
            ref uint pcchCards);

        /// <summary>
        /// With a null buffer the call only reports the needed length in characters through
        /// pcchReaders; ListReaders relies on that two-call pattern.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
        public static extern int SCardListReaders(
            uint hContext,
            byte[] mszGroups,
            byte[] mszReaders,
            ref uint pcchReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardListReaderGroupsW", CharSet = CharSet.Unicode)]
        public static extern int SCardListReaderGroups(
            uint hContext,
            [Out] byte[] mszGroups,
            ref uint pcchGroups);

        /// <summary>
        /// Retrieves the current status of a smart card in a reader.
        /// You can call it any time after a successful call to SCardConnect and before a successful call to SCardDisconnect.
        /// </summary>
        /// <param name="hCard">Reference value returned from SCardConnect.</param>
        /// <param name="szReaderName">
        /// [In, Out] On input, supplies the address of a buffer that receives the display name of the reader. 
        /// This parameter can be NULL. If the value of pcchReaderLen is SCARD_AUTOALLOCATE, then szReaderName is converted to a pointer to a byte
        /// pointer, and it receives the address of a block of memory that contains the multistring structure.
        /// </param>
        /// <param name="pcchReaderLen">
        /// [In, Out] On input, supplies the length of the szReaderName buffer, in characters. 
        /// This parameter receives the actual length of the multistring structure, including all trailing null characters.
        /// If this buffer length is specified as SCARD_AUTOALLOCATE, then the function converts szReaderName to a pointer to a byte pointer, 
        /// and it receives the address of a block of memory that contains the multistring structure.
        /// </param>
        /// <param name="pdwState">
        /// [Out, Optional] Receives the current state of the reader, as follows:
        /// SCARD_ABSENT, SCARD_PRESENT, SCARD_SWALLOWED, SCARD_POWERED, SCARD_NEGOTIABLE or SCARD_SPECIFIC.
        /// </param>
        /// <param name="pdwProtocol">
        /// [Out, Optional] A flag that indicates the current protocol, if any.
        /// The returned value is meaningful only if the returned value of pdwState is SCARD_SPECIFIC or SCARD_NEGOTIABLE.
        /// Possible values are:
        /// SCARD_PROTOCOL_T0, SCARD_PROTOCOL_T1, SCARD_PROTOCOL_RAW.
        /// </param>
        /// <param name="pbAtr">
        /// [Out] Pointer to a 32-byte buffer that receives the ATR string from the currently inserted card, if available.
        /// </param>
        /// <param name="pcbAtrLen">[In, Out] On input, supplies the length of the pbAtr buffer, in bytes. On output, the variable receives the length of the card's ATR string, in bytes.</param>
        /// <returns>
        /// If the function succeeds, the function returns SCARD_S_SUCCESS. If the function fails, it returns an error code.
        /// </returns>
        [DllImport("winscard.dll", EntryPoint = "SCardStatusW", CharSet = CharSet.Unicode)]
        public static extern int SCardStatus(
            uint hCard,
            [MarshalAs(UnmanagedType.LPWStr)] string szReaderName,
            ref uint pcchReaderLen,
            ref uint pdwState,
            ref uint pdwProtocol,
            byte[] pbAtr,
            ref uint pcbAtrLen);

        /// <summary>
        /// Gets the status change information for the named readers
        /// </summary>
        /// <param name="hContext">Supplies a handle that identifies the resource manager context. The resource manager context
        /// is set by a previous call to SCardEstablishContext.</param>
        /// <param name="dwTimeout">
        /// Supplies the maximum amount of time, in milliseconds, 
        /// to wait for an action to occur on one of the listed readers. Note that SCARD_E_TIMEOUT is returned if the time-out period is exceeded.
        /// If dwTimeout is zero, the function will return immediately with current readers states.
        /// Use INFINITE to block indefinitely.
        /// </param>
        /// <param name="rgReaderStates">
        /// [Optional] An array of SCARD_READERSTATE structures that specify the readers whose status
        /// is of interest to the application and that returns the current status of those readers.
        /// The size of the array is specified by the cReaders field.
        /// </param>
        /// <param name="cReaders">The number of SCARD_READERSTATE structures in the rgReaderStates array.</param>
        /// <returns>
        /// If the function succeeds, the function returns SCARD_S_SUCCESS. If the function fails, it returns an error code.
        /// </returns>
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
        public static extern int SCardGetStatusChange(uint hContext, uint dwTimeout,
            [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        /// <summary>
        /// The receive length is in-out: the caller passes the buffer capacity and gets back the
        /// number of bytes the card returned, status bytes included.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardTransmit")]
        public static extern int SCardTransmit(uint hCard,
            ref SCARD_IO_REQUEST pioSendPci,
            byte[] pbSendBuffer,
            uint cbSendLength,
            ref SCARD_IO_REQUEST pioRecvPci,
            [Out] byte[] pbRecvBuffer,
            ref uint pcbRecvLength);
        #endregion

        #endregion PCSC Helper
        #region Common
        public string GetTodayDateString()
        {
            // DateTime.Today carries no time of day, so the time part always formats as 00:00:00,
            // and "/" is replaced by the current culture's date separator.
            return DateTime.Today.ToString("yyyy/MM/dd HH:mm:ss");
        }

        public string getCardPid()
        {
            // Both headers are the 8-byte SCARD_IO_REQUEST; the protocol field is filled in later
            // by ConnectCard.
            SendPci.cbPciLength = 8;
            RecvPci.cbPciLength = 8;

            // Check Reader State
            try
            {
                // User scope; a failure code makes CheckCode throw, and the finally block still
                // releases whatever is in ContextHandle.
                ErrorCode = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, ref ContextHandle);
                CheckCode(ErrorCode);
                // ListReaders throws when the service reports an error, e.g. no readers attached,
                // so the code below can assume at least one name.
                ReaderList = ListReaders();
                nReaders = ReaderList.Length;
                readerState = new SCARD_READERSTATE[nReaders];
                while (true)
                {
                    uint nState = 0;
                    iReader = -1;
                    // Stops at the first reader with a card; readers after it are never queried.
                    for (int i = 0; i < nReaders && iReader < 0; ++i)
                    {
                        readerState[i].szReader = ReaderList[i];
                        // UNAWARE makes the service report the real current state instead of
                        // waiting for a change from a known state.
                        readerState[i].dwCurrentState = SCARD_STATE_UNAWARE;

                        // Timeout 0 returns at once with the current states; passing i + 1 entries
                        // queries every reader up to index i, and the earlier entries go back in
                        // with their updated current state.
                        if ((ErrorCode = SCardGetStatusChange(ContextHandle, 0, readerState, (uint)(i + 1))) == 0)
                        {
                            nState = readerState[i].dwEventState;
                            readerState[i].dwCurrentState = nState;
                            // PRESENT is one bit of the event state, so it is tested with a mask;
                            // other bits such as INUSE or CHANGED may be set beside it.
                            if (iReader < 0 && 0 != (SCARD_STATE_PRESENT & nState))
                                iReader = i;
                        }
                    }
                    // No reader had a card; the exception ends the call and the finally block
                    // still releases the context.
                    if (iReader < 0)
                        throw new Exception("");

                    // Passes no name, so ConnectCard picks ReaderList[iReader] as chosen above.
                    ConnectCard();

                    string pid = NHI();
                    // Runs only when NHI returns normally; if it throws, the card stays connected
                    // until the context release in finally.
                    DisconnectCard();
                    return pid;
                }
            }
            finally
            {
                // Releases the context on every path, success or exception; the static
                // ContextHandle keeps its old value afterwards.
                SCardReleaseContext(ContextHandle);
            }
        }
        #endregion Common
        #region Reader Functions
        /// <summary>
        /// Returns -1 without a context or a usable reader name, otherwise 0, since any failure
        /// code from SCardConnect is thrown by CheckCode first.
        /// </summary>
        public static int ConnectCard(params string[] readerName)
        {
            if (0 == ContextHandle)
                return -1;

            // An explicit name wins; otherwise it uses the reader chosen by getCardPid, so iReader
            // must already be a valid index.
            string name = (0 < readerName.Length) ? readerName[0] : (string.IsNullOrEmpty(ReaderList[iReader]) ? "" : ReaderList[iReader]);
            if (string.IsNullOrEmpty(name))
                return -1;

            // Offers both T=0 and T=1; SCardConnect overwrites the same field with the one
            // protocol the card actually took.
            SendPci.dwProtocol = SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1;
            // Exclusive share mode keeps other applications off the card until DisconnectCard
            // runs.
            CheckCode(ErrorCode = SCardConnect(ContextHandle, name, SCARD_SHARE_EXCLUSIVE, SendPci.dwProtocol, ref CardHandle, ref SendPci.dwProtocol));
            // The receive header must name the same active protocol as the send header for
            // SCardTransmit.
            RecvPci.dwProtocol = SendPci.dwProtocol;
            return ErrorCode;
        }

        public static int DisconnectCard()
        {
            if (0 == CardHandle)
                return -1;

            // Unpowers the card on disconnect; CardHandle keeps its value afterwards.
            ErrorCode = SCardDisconnect(CardHandle, SCARD_UNPOWER_CARD);
            return ErrorCode;
        }

        public static string[] ListCards()
        {
            uint bufsize = 0;

            // Context 0 and a null buffer: the first call only returns the length of the
            // multi-string in characters.
            ErrorCode = SCardListCards(0, null, null, 0, null, ref bufsize);
            CheckCode(ErrorCode);

            // Doubles the character count into a byte count because each UTF-16 character takes
            // two bytes, e.g. 20 characters need 40 bytes.
            bufsize <<= 1;
            var buf = new byte[bufsize];

            ErrorCode = SCardListCards(0, null, null, 0, buf, ref bufsize);
            CheckCode(ErrorCode);

            // The buffer is a list of names each ended by a NUL, with an extra NUL at the end;
            // splitting on NUL and dropping empty entries leaves just the names.
            string CardNames = Encoding.Unicode.GetString(buf);
            return CardNames.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Same two-call pattern as ListCards but scoped to ContextHandle, so it must run after
        /// SCardEstablishContext.
        /// </summary>
        public static string[] ListReaders()
        {
            uint bufsize = 0;

            ErrorCode = SCardListReaders(ContextHandle, null, null, ref bufsize);
            CheckCode(ErrorCode);

            // Characters to bytes: 2 bytes per UTF-16 character, so 30 reported characters become
            // a 60-byte buffer.
            bufsize <<= 1;
            var buf = new byte[bufsize];

            ErrorCode = SCardListReaders(ContextHandle, null, buf, ref bufsize);
            CheckCode(ErrorCode);

            string ReaderNames = Encoding.Unicode.GetString(buf);
            // Empty entries from the terminating NULs and any unused buffer tail are removed,
            // leaving one entry per reader.
            return ReaderNames.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }
        #endregion Reader Functions
        #region APDU
        /// <summary>
        /// The comparison promotes both sides to long, so any nonzero code throws; e.g. 0x8010002E
        /// arrives as a negative int and X8 still prints it as "Error #8010002E".
        /// </summary>
        public static void CheckCode(int ecode)
        {
            if (ecode != SCARD_S_SUCCESS)
            {
                throw new Exception("Error #" + ecode.ToString("X8"));
            }
        }

        public static void CheckCode()
        {
            CheckCode(ErrorCode);
        }

        /// <summary>
        /// Reads the SW1 and SW2 left by the last TransmitAPDU and throws on anything but SW1 =
        /// 0x90.
        /// </summary>
        public static void CheckSW12()
        {
            string sw12Msg = null;
            switch (SW1)
            {
                // Any SW2 is accepted with 0x90.
                case 0x90:
                    break;
                // 0x66 is split by SW2; e.g. SW2 = 0x08 gives the message "(6608) PIN error.", and
                // an unlisted SW2 gives a plain "Error.".
                case 0x66:
                    sw12Msg = (0x02 == SW2) || (0x04 == SW2) ? "No such record." :
                        0x08 == SW2 ? "PIN error." :
                        0x10 == SW2 ? "PIN locked." : "Error.";
                    break;
                default:
                    sw12Msg = "Error.";
                    break;
            }

            if (null != sw12Msg)
                throw new Exception(string.Format("({0:X4}) {1}", SW12, sw12Msg));
        }

        /// <summary>
        /// Sends one hex-string command and returns only the response data; SW1, SW2 and SW12 are
        /// left in the static fields for the caller to inspect.
        /// </summary>
        public static byte[] TransmitAPDU(string apdu, bool check)
        {
            byte[] sendbuf = HexToBytes(apdu);
            // 256 data bytes plus room for the status bytes and a few extra; SCardTransmit gets
            // this as capacity and replaces it with the actual response length.
            uint recvbuflen = 256 + 8;

            RecvBuffer = new byte[recvbuflen];
            RecvLength = 0;
            ErrorCode = SCardTransmit(CardHandle, ref SendPci, sendbuf, (uint)sendbuf.Length, ref RecvPci, RecvBuffer, ref recvbuflen);
            CheckCode(ErrorCode);

            // The last two response bytes are always the status word; a shorter reply has no
            // status to read.
            if (2 <= recvbuflen)
            {
                // RecvLength was just set to 0, so this is the data length, e.g. a 12-byte reply
                // gives 10 data bytes with SW1 at index 10 and SW2 at index 11.
                RecvLength += recvbuflen - 2;

                SW1 = RecvBuffer[RecvLength];
                SW2 = RecvBuffer[RecvLength + 1];
                SW12 = (SW1 << 8) | SW2;

                // Callers that decode the status themselves, such as TransmitSIM and TransmitNFC,
                // pass false so CheckSW12 does not throw first.
                if (check)
                    CheckSW12();
            }
            else
            {
                // With no status word the fields are zeroed, and RecvLength stays 0 so an empty
                // array is returned.
                SW2 = SW1 = 0;
                SW12 = 0;
            }

            // Shrinks the buffer to the data bytes only, dropping the status word and unused
            // capacity; the returned array is the static RecvBuffer itself.
            Array.Resize(ref RecvBuffer, (int)RecvLength);
            return RecvBuffer;
        }

        public static byte[] TransmitAPDU(string apdu)
        {
            return TransmitAPDU(apdu, true);
        }

        /// <summary>
        /// Returns true for success statuses, throws with a described message for known error
        /// statuses, and returns false when no message applies.
        /// </summary>
        public static bool TransmitSIM(string apdu, bool autogetresponse)
        {
            TransmitAPDU(apdu, false);
            string Error = null;
            switch (SW1)
            {
                case 0x67:
                    Error = "incorrect parameter P3";
                    break;
                case 0x6B:
                    Error = "incorrect parameter P1 or P2";
                    break;
                case 0x6D:
                    Error = "unknown instruction code given in the command";
                    break;
                case 0x6E:
                    Error = "wrong instruction class given in the command";
                    break;
                case 0x6F:
                    Error = "technical problem with no diagnostic given";
                    break;
                case 0x90:
                    // SW1 = 0x90 succeeds without looking at SW2.
                    return true;
                case 0x91:
                case 0x9E:
                case 0x9F:
                    {
                        // Sends a follow-up command whose last byte is SW2 as hex, e.g. SW1 SW2 =
                        // 9F 1A appends "1A"; its status is not checked, and it replaces
                        // RecvBuffer and the status fields.
                        if (autogetresponse)
                            TransmitAPDU("A0C00000" + SW2.ToString("X2"), false);
                        return true;
                    }
                case 0x94:
                    // An SW2 not listed here leaves an empty message, so nothing is thrown and the
                    // method returns false.
                    Error = (SW2 == 0x00) ? "no EF selected" :
                         (SW2 == 0x02) ? "out of range (invalid address)" :
                          (SW2 == 0x04) ? "file ID/pattern not found" :
                           (SW2 == 0x08) ? "file is inconsistent with the command" : "";
                    break;
                case 0x98:
                    Error = (SW2 == 0x02) ? "no CHV initialized" :
                        (SW2 == 0x04) ? "authentication failed(at least one attempt left)" :
                         (SW2 == 0x08) ? "in contradiction with CHV status" :
                          (SW2 == 0x10) ? "in contradiction with invalidation status" :
                          (SW2 == 0x40) ? "CHV blocked" :
                           (SW2 == 0x50) ? "increase cannot be performed, Max value reached" : "";
                    break;
                default:
                    Error = "unkown error";
                    break;
            }
            // Message format is code then text with no space, e.g. "(9804)authentication failed(at
            // least one attempt left)".
            if (!string.IsNullOrEmpty(Error))
                throw new Exception(string.Format("({0:X4}){1}", SW12, Error));
            return false;
        }

        /// <summary>
        /// Throws for every SW1 other than 0x90 or 0x61; for 0x61 it can send a follow-up command
        /// carrying SW2.
        /// </summary>
        public static void TransmitNFC(string apdu, bool autogetresponse)
        {
            TransmitAPDU(apdu, false);
            string Error = null;
            switch (SW1)
            {
                case 0x90:
                    break;
                case 0x61:
                    // The follow-up's own status is not checked, and its response replaces
                    // RecvBuffer and the status fields.
                    if (autogetresponse)
                        TransmitAPDU("FFC00000" + SW2.ToString("X2"), false);
                    break;
                default:
                    Error = "error";
                    break;
            }
            // Unlike the other helpers, the text comes first and the code second, e.g.
            // "error(6A82)".
            if (Error != null)
                throw new Exception(string.Format("{1}({0:X4})", SW12, Error));
        }

        #region string/byte[] Converter

        /// <summary>
        /// Bytes To Hex
        /// </summary>
        /// <param name="ba">byte[]</param>
        /// <returns>String with length always multiple by 2 ["A"->"0A"]</returns>
        public static string BytesToHex(byte[] ba, int start, int length)
        {
            // Copies the requested slice, clamping the length to the bytes left after start, e.g.
            // start 2 and length 10 on a 5-byte array keep 3 bytes.
            ba = new ArraySegment<byte>(ba, start, Math.Min(length, ba.Length - start)).ToArray();

            int tmp_length = 0;
            string tmp_separator = "";
            // Counts bytes from 1: a space follows bytes 4, 8 and 12 and CRLF follows byte 16,
            // after which the count restarts, giving lines of 16 bytes in groups of 4.
            string[] str = Array.ConvertAll(ba, delegate (byte b)
            {
                switch (++tmp_length)
                {
                    case 0x10:
                        tmp_separator = "\r\n";
                        tmp_length = 0;
                        break;
                    case 0x4:
                    case 0x8:
                    case 0xc:
                        tmp_separator = " ";
                        break;
                    default:
                        tmp_separator = "";
                        break;
                }
                return b.ToString("X2") + tmp_separator;
            });
            // tmp_separator holds the last byte's separator; when it is empty, TrimEnd with no
            // characters strips whitespace instead, so either way no trailing space or line break
            // remains, e.g. 5 bytes give "01020304 05".
            return String.Join("", str).TrimEnd(tmp_separator.ToCharArray());
        }

        public static string BytesToHex(byte[] ba, int length)
        {
            return BytesToHex(ba, 0, length);
        }

        public static string BytesToHex(byte[] ba)
        {
            return BytesToHex(ba, 0, ba.Length);
        }

        /// <summary>
        /// String to bytes representation, case insensitive.
        /// All non-alphanumeric characters are simply removed.
        /// </summary>
        /// <param name="hex">String to convert.</param>
        /// <returns>A byte array.</returns>
        public static byte[] HexToBytes(string hex)
        {
            // Strips everything but letters and digits, then takes consecutive pairs, e.g. "00
            // A4-04" gives 00 A4 04; an odd last character is dropped, and a pair with letters
            // beyond F passes the regex but makes Convert.ToByte throw.
            var mc = Regex.Matches(Regex.Replace(hex, @"[^a-zA-Z0-9]+", ""), @"([a-zA-Z0-9]{2})");

            byte[] ret = new byte[mc.Count];

            for (int i = 0; i < mc.Count; ++i)
                ret[i] = Convert.ToByte(mc[i].Value, 16);

            return ret;
        }

        #endregion string/byte[]

        #region 7bit Encode/Decode

        public static string Decode7bit(byte[] bytes, int pos, int len)
        {
            // Returns empty when no characters are wanted or pos is past the end of the array.
            if (0 >= len || pos >= bytes.Length) return string.Empty;

            var sb = new StringBuilder(len);

            int remainder = 0, t = 0, remainderIndex = 0;
            for (int i = pos; i < bytes.Length && sb.Length < len; ++i)
            {
                // Each byte's bits are shifted above the bits left over from the previous byte;
                // the low 7 bits form one character and the rest carry forward, e.g. C8 32 gives
                // 'H' (0x48) with carry 1, then 1 | 0x64 = 0x65 'e'.
                t = remainder | (bytes[i] << remainderIndex++);
                remainder = t >> 7;
                sb.Append((char)(t & 0x7f));

                // After 7 bytes the carry holds a whole 7-bit character, so 7 bytes yield 8
                // characters.
                if (7 == remainderIndex)
                {
                    // The eighth character is kept when nonzero or while fewer than len characters
                    // have been produced; then the cycle starts over with no carry.
                    if (0 != remainder || sb.Length < len)
                        sb.Append((char)(remainder));
                    remainderIndex = remainder = 0;
                }
            }

            return sb.ToString();
        }

        /// <summary>7bit encode</summary>
        /// <param name="val">string to encode</param>
        /// <returns></returns>
        public static byte[] Encode7bit(string val)
        {
            // Returns null, not an empty array, for null or empty input.
            if (string.IsNullOrEmpty(val)) return null;

            var ret = new List<byte>(val.Length);

            int n1, i2;
            for (int i = 0, i1 = 0; i < val.Length; ++i)
            {
                n1 = val[i];

                // For the i-th character in each group of 8, its lowest i2 bits fill the top of
                // the previous byte, e.g. "He": 'e' & 1 shifted left by 7 turns 0x48 into 0xC8,
                // matching Decode7bit.
                if (0 != (i2 = i & 7))
                    ret[i1++] |= (byte)(((n1 & ~(-1 << i2)) << (8 - i2)));

                // The remaining bits start a new byte, e.g. 'e' >> 1 = 0x32; the eighth character
                // of a group fits entirely into the previous byte, so no byte is added.
                if (7 != i2) ret.Add((byte)(n1 >> i2));
            }

            return ret.ToArray();
        }
        #endregion 7bit Encode/decode

        #region ADN
        /// <summary>
        /// Compose ADN
        /// </summary>
        /// <param name="name">Contact's FormattedName</param>
        /// <param name="number">Contact's PhoneNumber</param>
        /// <returns>HexString</returns>
        public static string ComposeADN(string name, string number)
        {
            return ComposeADNName(name) + ComposeADNNumber(number);
        }

        /// <summary>
        /// Returns 32 hex digits (16 bytes): plain ASCII, or a UCS2 form tagged 0x80, 0x81 or 0x82,
        /// padded with F; an empty name gives all F.
        /// </summary>
        public static string ComposeADNName(string name)
        {
            // At most 16 characters, since the record is 16 bytes and ASCII uses one byte per
            // character.
            if (name.Length > 16) name = name.Remove(16);

            char[] chars = name.ToCharArray();
            byte[] buffer = new byte[16];

            string hexName = string.Empty;

            const int NONE = -1;
            const char ASCII = '\x007f';

            int base_address = NONE;
            int i, j;
            bool ascii = false;

            // Each pass drops the last character, so the final hexName comes from the longest
            // prefix whose characters all fit: the loop ends when the ASCII branch breaks or when
            // the previous pass consumed every character (j equals the old length).
            for (j = 0; j <= chars.Length && 0 < name.Length; Array.Resize(ref chars, chars.Length - 1))
            {
                // ASCII text is stored one byte per character with no tag; BytesToHex clamps 16 to
                // the actual length.
                ascii = Array.TrueForAll(chars, delegate (char ch) { return ch < 0x80; });
                if (ascii)
                {
                    buffer = Encoding.ASCII.GetBytes(chars);
                    hexName = BytesToHex(buffer, 16);
                    break;
                }

                buffer.Initialize();
                // The 0x81/0x82 forms are only tried for more than 7 characters, since the 0x80
                // form already holds 7.
                bool stillUCS2i = chars.Length > 7;
                if (stillUCS2i)
                {
                    base_address = NONE;
                    foreach (var ch in chars)
                    {
                        if (ch > ASCII)
                        {
                            if (base_address == NONE)
                            {
                                // Every non-ASCII character must share these high bits with the
                                // first one, because one base value stands for all of them.
                                base_address = ch & 0xff80;
                            }
                            else
                                stillUCS2i &= (base_address == (ch & 0xff80));
                        }
                    }
                }

                if (stillUCS2i)
                {
                    // A base below 0x8000 fits one byte after shifting right by 7, giving the 0x81
                    // form; otherwise 0x82 stores the full base in two bytes.
                    if ((base_address & 0x8000) == 0)
                    {
                        // Example: Cyrillic 0x0410 gives base 0x0400, so byte 2 is 0x08, and the
                        // character is later stored as 0x10 | 0x80 = 0x90.
                        buffer[0] = 0x81;
                        buffer[2] = (byte)(base_address >> 7);
                        i = 3;
                    }
                    else
                    {
                        buffer[0] = 0x82;
                        buffer[2] = (byte)(base_address >> 8);
                        buffer[3] = (byte)(base_address & 0xff);
                        i = 4;
                    }
                    // Header bytes come first (3 for 0x81, 4 for 0x82), leaving room for 13 or 12
                    // characters; ASCII characters are stored as they are and others as their low
                    // 7 bits plus 0x80.
                    for (j = 0; i < 16 && j < chars.Length; ++i, ++j)
                    {
                        var ch = chars[j];
                        if (ch > ASCII)
                            buffer[i] = (byte)(ch & ASCII | 0x80);
                        else
                            buffer[i] = (byte)ch;
                    }
                    // Byte 1 holds how many characters were written; if fewer than chars.Length
                    // fit, the outer loop retries with one character less.
                    buffer[1] = (byte)j;
                }
                else
                {
                    // Plain UCS2: tag 0x80, then two bytes per character, high byte first.
                    buffer[0] = 0x80;
                    // i < 15 allows at most 7 characters (bytes 1 to 14), e.g. 8 characters stop
                    // with j = 7, so the next pass tries 7.
                    for (i = 1, j = 0; i < 15 && j < chars.Length; j++)
                    {
                        var ch = chars[j];
                        buffer[i++] = (byte)((ch & 0xff00) >> 8); // UCS2 high
                        buffer[i++] = (byte)(ch & 0xff);          // UCS2 low
                    }
                }
                // At most 16 bytes go in, so the only CRLF, after the 16th byte, is trimmed and
                // only the group spaces removed below remain.
                hexName = BytesToHex(buffer, i);
            }

            // Spaces from BytesToHex are removed, then F pads to 32 hex digits, i.e. 16 bytes.
            return hexName.Replace(" ", "").PadRight(32, 'F');
        }

        public static string ComposeADNNumber(string phone)
        {
            // 28 characters match the 14 number bytes (two digits each) that fit after the length
            // and type bytes.
            if (phone.Length > 28) phone = phone.Remove(28);

            string hexPhone = string.Empty;

            byte[] buffer = new byte[16];

            // Accepts an optional leading + followed by digits, and p or * groups each followed by
            // more digits; anything else gives a record of 32 F.
            if (Regex.IsMatch(phone, @"^\+?[0-9]+([p\*][0-9]*)*$", RegexOptions.IgnoreCase))
            {
                char[] chars = phone.ToLower().ToCharArray();
                buffer.Initialize();
                char first_char = chars[0];
                int offset = 0;
                // Each byte that receives a low nibble increases this count, so it ends as 1 +
                // (digits + 1) / 2.
                buffer[0] = 1; // the length counts the TON/NPI byte too
                buffer[1] = 0x81;

                if (first_char == '+')
                {
                    // A leading + turns type byte 0x81 into 0x91 and is skipped as a digit.
                    buffer[1] |= 0x10;
                    offset++;
                }

                int i = 2, n = 0;
                // n alternates 0 and 1: a character first goes into the low nibble, then the next
                // one into the high nibble, and i moves to the next byte only after a high nibble.
                for (; i < 16; i += n, n ^= 1)
                {
                    if (offset < chars.Length)
                    {
                        char ch = chars[offset++];
                        // p maps to 0xC, * to 0xA, and digits to their low 4 bits, e.g. '5' (0x35)
                        // gives 5.
                        byte ch2 = (byte)(ch == 'p' ? 12 : (ch == '*' ? 10 : (15 & ch)));
                        buffer[i] |= (byte)(ch2 << (n << 2));
                        if (0 == n)
                            buffer[0]++;
                    }
                    else
                    {
                        // An odd count leaves a high nibble empty, so it is filled with F and
                        // counted; e.g. "123" gives bytes 03 81 21 F3, and "12" gives 02 81 21
                        // with no filler.
                        if (0 != n) buffer[i++] |= 0xf0;
                        break;
                    }
                }

                // i is the number of bytes used, so only the length byte, the type byte and the
                // digit bytes are converted.
                hexPhone = BytesToHex(buffer, i);
            }

            return hexPhone.Replace(" ", "").PadRight(32, 'F');
        }
        #endregion ADN

        #region NHI
        /// <summary>
        /// Needs a connected card in CardHandle; the status of both commands is left unchecked.
        /// </summary>
        private static string NHI()
        {
            TransmitAPDU("00A4040010D1580000010000000000000000001100", false);
            TransmitAPDU("00CA1100020000", false);
            // Reads 10 bytes starting at offset 32 of the second response, so that response must
            // hold at least 42 data bytes; they are decoded with the platform's default encoding.
            return Encoding.Default.GetString(RecvBuffer, 32, 10);
        }
        #endregion NHI
        #endregion APDU
    }
}
