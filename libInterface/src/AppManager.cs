/*
 * Builds file structures on a smart card by issuing create, select, write, append and activate
 * calls through SmartCard in a fixed order. Each public method runs its steps one after another
 * and returns false at the first CardResponse whose Success is false, without undoing steps
 * already done on the card. The card's current selection is the state shared between calls:
 * writeBinaryFile, appendRecord and activateFile act on whatever was last selected, so each select
 * comes before the steps that rely on it. The static ACL tables are passed to FCP_TCOS3 to set the
 * access rules of the files created.
 */
using System;
using libSmartCard;
using libSmartCard.Types;

namespace libInterface
{
    public class AppManager
    {
        #region Private Fileds
        /// <summary>
        /// Access rules for the application directories created by both generateExternalKey and
        /// generateP11Data.
        /// </summary>
        private static ACL ExtKeyACL = new ACL(new byte[] {
            0x84, 0x01, 0xA4, 0x84, 0x01, 0xE0, 0x84, 0x01, 0xA2, 0x90, 0x00, 0x84, 0x01, 0xE4, 0xA4, 0x06,
            0x95, 0x01, 0x08, 0x83, 0x01, 0x00 }
                                             );

        /// <summary>
        /// Access rules for the 0x5345 record file that both generate methods create inside their
        /// new application.
        /// </summary>
        private static ACL ExtKeyEFSEACL = new ACL(new byte[] {
            0x84, 0x01, 0xB2, 0x84, 0x01, 0xB3, 0x90, 0x00, 0x84, 0x01, 0xE4, 0xA4, 0x06, 0x95, 0x01, 0x08,
            0x83, 0x01, 0x00 }
                                                 );

        /// <summary>
        /// Access rules used only for the 0x5183 key file created by generateExternalKey.
        /// </summary>
        private static ACL ExtKeyEFKEYDACL = new ACL(new byte[] {
            0x84, 0x01, 0xB2, 0x84, 0x01, 0xB3, 0x84, 0x01, 0xA2, 0x90, 0x00, 0x84, 0x01, 0xE2, 0x84, 0x01,
            0xDC, 0x84, 0x01, 0xE4, 0xA4, 0x06, 0x95, 0x01, 0x08, 0x83, 0x01, 0x00 }
                                                   );

        /// <summary>
        /// Access rules used only by createDataFile for its transparent data files.
        /// </summary>
        private static ACL P11DataACL = new ACL(new byte[] {
            0x84, 0x01, 0xB0, 0x84, 0x01, 0xB1, 0x84, 0x01, 0xD6, 0x84, 0x01, 0xD7, 0x84, 0x01, 0xE4, 0xA4,
            0x06, 0x95, 0x01, 0x08, 0x83, 0x01, 0x00 }
                                              );
        #endregion

        #region Public Methods
        /// <summary>
        /// Creates a transparent file whose size equals Data.Length, then selects it, writes Data
        /// and activates it, returning true only if all four card calls succeed. For example, a
        /// 20-byte Data gives a 20-byte file. No directory is selected here, so the caller's
        /// earlier selection decides where the file is placed. The (Int16) cast wraps a length
        /// above 32767 to a negative size, and a null Data throws before any card call.
        /// </summary>
        public static bool createDataFile(SmartCard myCard, ushort FileID, byte[] Data)
        {
            FCP_TCOS3 f = new FCP_TCOS3((Int16)Data.Length,
                                        FileID,
                                        0x00,
                                        LifeCycleStatus.ACTIVATED,
                                        InternalFileType.TRANSPARENT,
                                        false,
                                        false,
                                        P11DataACL);

            CardResponse c = myCard.createFile(f);

            if (!c.Success)
            {
                return false;
            }

            // Selecting by FileID makes the new file the target of the following write and
            // activate calls.
            c = myCard.SelectFilebyID((short)FileID);

            if (!c.Success)
            {
                return false;
            }

            c = myCard.writeBinaryFile(Data);

            if (!c.Success)
            {
                return false;
            }

            // Activation comes last, after the contents are written.
            c = myCard.activateFile();

            if (!c.Success)
            {
                return false;
            }


            return true;
        }


        /// <summary>
        /// Adds an application with AID D2760001050002 and file ID 0x4101 holding a 0x5345 record
        /// file with one 16-byte record and an empty 0x5183 key file. Needs a TCOS card of major
        /// version 3 or higher on which application D2760000030102 can be selected. Returns false
        /// if the new application already exists, so a second call on the same card fails instead
        /// of repeating the setup.
        /// </summary>
        public static bool generateExternalKey(SmartCard myCard)
        {
            if (myCard == null)
            {
                return false;
            }

            if (!myCard.TCOS)
            {
                return false;
            }

            if (myCard.getMajorVersion() < 3)
            {
                return false;
            }
            

            // This application must be present, otherwise nothing is created.
            CardResponse c = myCard.SelectApplicationbyAppID("D2760000030102");

            if (!c.Success)
            {
                return false;
            }

            // A successful select here means the application was made earlier, so the method stops
            // with false.
            c = myCard.SelectApplicationbyAppID("D2760001050002");

            if (c.Success)
            {
                return false;
            }

            // Returns to the master file so the new application is created there rather than under
            // the application selected just above.
            c = myCard.SelectMF();

            if (!c.Success)
            {
                return false;
            }

            
            FCP_TCOS3 x = new FCP_TCOS3(SBConvert.HexStringToByte("D2760001050002"),
                                                                     0x4101,
                                                                     LifeCycleStatus.OPERATION_ACTIVATED,
                                                                     ExtKeyACL);
            c = myCard.createFile(x);

            if (!c.Success)
            {
                return false;
            }

            // Entering the new application so the record and key files below are created inside
            // it.
            c = myCard.SelectApplicationbyAppID("D2760001050002");

            if (!c.Success)
            {
                return false;
            }

            x = new FCP_TCOS3(128,
                              0x5345,
                              64,
                              2,
                              0,
                              FileDescriptor.LINEAR_FIXED,
                              LifeCycleStatus.ACTIVATED,
                              InternalFileType.EF_SE_FILE,
                              false,
                              false,
                              ExtKeyEFSEACL);

            c = myCard.createFile(x);

            if (!c.Success)
            {
                return false;
            }

            // The record file must be selected before appendRecord and activateFile, which act on
            // the current file.
            c = myCard.SelectFilebyID(0x5345);

            if (!c.Success)
            {
                return false;
            }

            // The single record appended to the 0x5345 file; generateP11Data appends the same
            // bytes.
            byte[] data = new byte[16] { 0x7B, 0x0E, 0x80, 0x01, 0x01, 0x8A, 0x01, 0x05, 0xA4, 0x06, 0x95, 0x01, 0x08, 0x83, 0x01, 0x00 };

            c = myCard.appendRecord(data);

            if (!c.Success)
            {
                return false;
            }

            c = myCard.activateFile();

            if (!c.Success)
            {
                return false;
            }

            // The key file is created with OPERATION_ACTIVATED and is neither selected nor filled
            // here.
            x = new FCP_TCOS3(592,
                              0x5183,
                              128,
                              3,
                              0,
                              FileDescriptor.LINEAR_FIXED,
                              LifeCycleStatus.OPERATION_ACTIVATED,
                              InternalFileType.EF_KEY_FILE,
                              false,
                              false,
                              ExtKeyEFKEYDACL);

            c = myCard.createFile(x);

            if (!c.Success)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds application D2760000030E01 with file ID 0xDF44 containing the same 0x5345 record
        /// file and record as generateExternalKey, but no key file. Needs a TCOS card of major
        /// version 2 or higher. Unlike generateExternalKey, it returns true when the application
        /// already exists, so calling it again on a prepared card succeeds without changing
        /// anything.
        /// </summary>
        public static bool generateP11Data(SmartCard myCard)
        {
            if (myCard == null)
            {
                return false;
            }

            if (!myCard.TCOS)
            {
                return false;
            }

            if (myCard.getMajorVersion() < 2)
            {
                return false;
            }

            // An existing application counts as success and nothing is created.
            CardResponse c = myCard.SelectApplicationbyAppID("D2760000030E01");

            if (c.Success)
            {
                return true;
            }

            // Creation starts from the master file so the new application is placed directly below
            // it.
            c = myCard.SelectMF();

            if (!c.Success)
            {
                return false;
            }


            FCP_TCOS3 x = new FCP_TCOS3(SBConvert.HexStringToByte("D2760000030E01"),
                                                                     0xDF44,
                                                                     LifeCycleStatus.OPERATION_ACTIVATED,
                                                                     ExtKeyACL);
            c = myCard.createFile(x);

            if (!c.Success)
            {
                return false;
            }

            c = myCard.SelectApplicationbyAppID("D2760000030E01");

            if (!c.Success)
            {
                return false;
            }

            // Same record-file layout and ACL as in generateExternalKey.
            x = new FCP_TCOS3(128,
                              0x5345,
                              64,
                              2,
                              0,
                              FileDescriptor.LINEAR_FIXED,
                              LifeCycleStatus.ACTIVATED,
                              InternalFileType.EF_SE_FILE,
                              false,
                              false,
                              ExtKeyEFSEACL);

            c = myCard.createFile(x);

            if (!c.Success)
            {
                return false;
            }

            c = myCard.SelectFilebyID(0x5345);

            if (!c.Success)
            {
                return false;
            }

            byte[] data = new byte[16] { 0x7B, 0x0E, 0x80, 0x01, 0x01, 0x8A, 0x01, 0x05, 0xA4, 0x06, 0x95, 0x01, 0x08, 0x83, 0x01, 0x00 };

            c = myCard.appendRecord(data);

            if (!c.Success)
            {
                return false;
            }

            // Activates the record file after its record is appended; its success decides the
            // result.
            c = myCard.activateFile();

            if (!c.Success)
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
