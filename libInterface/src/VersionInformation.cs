/*
 * Holds the version and environment settings shared by the application and its plug-ins. The name
 * and the running major and minor versions come from the constructor and stay read-only, while the
 * TCOS and library versions, paths and feature flags are set later through properties.
 * Applications starts empty and is filled from outside; ContainsAID and ContainsApplicationName
 * search it. Static members derive the platform, the Unix test and the path separator from
 * Environment.OSVersion.Platform on each call.
 */
using System;
using System.Collections.Generic;
using libSmartCard;
using libSmartCard.UI;

namespace libInterface
{
    public class VersionInformation
    {
        private String versionName;
        private int majorVersion;
        private int minorVersion;
        private int tcosmajorVersion;
        private int tcosminorVersion;
        private int libmajorVersion;
        private int libminorVersion;
        /// <summary>
        /// Public and mutable; the constructor creates it empty, so both lookups below return false
        /// until entries are added.
        /// </summary>
        public List<Applications> Applications;

        //General Version Type
        public VersionType Versiontype { get; set; }

        // Name der Versionsumgebung (aus *.Config-Dateien)
        public String VersionName
        {
            get { return versionName; }
        }

        /// <summary>
        /// Set independently; it is not built from MajorVersion and MinorVersion.
        /// </summary>
        public String VersionString { get; set; }
        // Major-Wert der laufenden Version
        public int MajorVersion
        {
            get { return majorVersion; }
        }

        // Minor-Wert der laufenden Version
        public int MinorVersion
        {
            get { return minorVersion; }
        }
        // Major-Wert der TCOS Version
        public int TcosMajorVersion
        {
            get { return tcosmajorVersion; }
            set { tcosmajorVersion = value; }
        }

        // Minor-Wert der TCOS Version
        public int TcosMinorVersion
        {
            get { return tcosminorVersion; }
            set { tcosminorVersion = value; }
        }
        // Major-Wert der lib Version
        public int LibMajorVersion
        {
            get { return libmajorVersion; }
            set { libmajorVersion = value; }
        }

        // Minor-Wert der lib Version
        public int LibMinorVersion
        {
            get { return libminorVersion; }
            set { libminorVersion = value; }
        }
        // Smartcard der ECC Version
        public bool isECC
        {
            get
            {
                // True only for TCOS version exactly 3.4; for example 3.5 or 4.4 give false.
                return tcosmajorVersion == 3 &&
                       tcosminorVersion == 4;
            }
        }


        // Pfad zu den Parameter-Verzeichnis
        public String PathToConfig { get; set; }
        // Pfad zu den Dokumentenverzeichnis
        public String PathToDocumentation { get; set; }

        /// <summary>
        /// The numeric value of the running PlatformID, read again on every access.
        /// </summary>
        public static int PlatformID
        {
            get { return (int)Environment.OSVersion.Platform; }
        }
        public static string Separator
        {
            get
            {
                if (Unix)
                {
                    // On Unix this is two slashes, not one.
                    return "//";
                }
                return "\\";
            }
        }

        public static string Platform
        { 
            get
            {
                // Gives the enum member name, such as "Win32NT"; for 128, which has no member,
                // ToString yields "128".
                return ((PlatformID)PlatformID).ToString();
            }
        }
        public static bool Unix
        {
            get
            {
                int p = PlatformID;
                // 128, which PlatformID does not name, also counts as Unix.
                return p switch
                {
                    (int)System.PlatformID.Unix => true,
                    (int)System.PlatformID.MacOSX => true,
                    128 => true,
                    _ => false
                };
            }
        }
        public static bool Win32
        {
            get
            {
                // Every value not counted as Unix counts here, so WinCE, Xbox and Other also give
                // true.
                return !Unix;
            }
        }

        public Languages Language { get; set; }

        public bool UseAccessControl { get; set; }
        public bool UsePinPad { get; set; }
        public bool OnlineCertCheck { get; set; }
        public bool ExtendedView { get; set; }
        public bool IsElevated { get; set; }
        public bool UseElevated { get; set; }
        public bool ExtendedLength { get; set; }

        /// <summary>
        /// The name, major and minor values are fixed from here on, since their properties have no
        /// setters.
        /// </summary>
        public VersionInformation(String Name,
                                  int Major, int Minor)
        {
            versionName = Name;
            majorVersion = Major;
            minorVersion = Minor;
            Applications = new List<Applications>();
        }
        /// <summary>
        /// Linear scan with exact, case-sensitive string equality; returns on the first match.
        /// </summary>
        public bool ContainsAID(string AID)
        {
            foreach (Applications A in Applications)
            {
                if(A.AID == AID)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Same scan as ContainsAID, but on the Name of each entry.
        /// </summary>
        public bool ContainsApplicationName(string Name)
        {
            foreach (Applications A in Applications)
            {
                if (A.Name == Name)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
