/*
 * Runs an external OpenSSL executable and writes the config files it reads. Every command goes
 * through startSSL, which starts the program at a given path with TempPath as working directory.
 * It collects stdout and stderr lines into the shared static SSLOutput buffer, or puts stdout into
 * sbSTDOut instead, and passes each line to LogEvent. checkSSL and GetVersion run "version" and
 * then read SSLOutput, so they need startSSL to have reset and refilled it first. SelectOpenSSLEXE
 * and validateSSL set openSSLPath, which the one- and two-argument startSSL overloads and the
 * PKCS#11 config builders rely on. The genConfig methods write TempPath + "cardman.config", so
 * each call replaces the file written by the previous one.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace libInterface
{
    /// <summary>
    /// Carries one log line to LogEvent subscribers; the constructor stores the same text in the
    /// private field behind Text and in the public sLogMessage field.
    /// </summary>
    public class OpenSSLManagerLogEventArgs : EventArgs
    {
        private string t;
        public String sLogMessage;

        public OpenSSLManagerLogEventArgs(string text)
        {
            // Both fields start with the same value, but sLogMessage is a public writable field,
            // so changing it later does not change what Text returns.
            t = sLogMessage = text;
        }

        public string Text { get { return t; } }
    }

    /// <summary>
    /// Every member is static, so all callers share one OpenSSL path, one output buffer and one log
    /// event.
    /// </summary>
    public class OpenSSLManager
    {
        //-------------------------------------------------------------------------------

        public static string openSSLPath = "";

        /// <summary>
        /// The directory for temporary files and generated configs: the per-user application data
        /// path followed by the separator that VersionInformation supplies, evaluated once when the
        /// class is first used.
        /// </summary>
        public static string TempPath = Application.UserAppDataPath + VersionInformation.Separator;

        
        /// <summary>
        /// Raised by Log with a null sender; the output handlers call Log from the process stream
        /// readers, which may run off the UI thread.
        /// </summary>
        public static event EventHandler<OpenSSLManagerLogEventArgs> LogEvent;

        /// <summary>
        /// Same value as the public openSSLPath field; writing either one changes the program that
        /// later startSSL calls and config builders use.
        /// </summary>
        public static string OpenSSLPath
        {
            get
            {
                return openSSLPath;
            }
            set
            {
                openSSLPath = value;
            }
        }

        /// <summary>
        /// Collects stderr, and stdout when it is not being grabbed, for the most recent startSSL
        /// call; startSSL replaces it on each run, so it only ever holds the output of the latest
        /// command.
        /// </summary>
        private static StringBuilder SSLOutput;

        /// <summary>
        /// Holds stdout of the latest startSSL call made with grabSTDOut true, with lines joined
        /// without separators; callers read it after startSSL returns.
        /// </summary>
        public static StringBuilder sbSTDOut;

        //-------------------------------------------------------------------------------

        public static int startSSL(String Argument)
        {
            // Uses the path in openSSLPath with logging and stdout grabbing off, and returns the
            // process exit code, where 0 means success.
            return startSSL(Argument, openSSLPath, false, false);
        }//startSSL

        public static int startSSL(String Argument, bool grabSTDOut)
        {
            // Same as above, but when grabSTDOut is true stdout goes to sbSTDOut instead of
            // SSLOutput.
            return startSSL(Argument, openSSLPath, false, grabSTDOut);
        }//startSSL

        /// <summary>
        /// Re-encrypts a PKCS#12 bundle under a new password with two OpenSSL runs: it unpacks the
        /// bundle to an intermediate PEM file, then exports that file again as PKCS#12. It returns
        /// false as soon as either run gives a nonzero exit code, leaving the bundle unchanged and
        /// the temp files in place. On success it replaces the bundle's P12File and P12Password and
        /// deletes all three temp files.
        /// </summary>
        public static bool ChangeP12Password(ECCBundle bundle, string NewPassword)
        {
            // Writes the current bundle bytes to a fixed file name in TempPath, so two concurrent
            // calls would use the same files.
            File.WriteAllBytes(TempPath + "p12change_org.tmp", bundle.P12File);

            // The unpack step reads with the old password and, through -passout, encrypts the
            // private key in the intermediate PEM with the new password, so the export step below
            // has to read it with NewPassword.
            string unpackCommand = "pkcs12 -in \"" + TempPath + "p12change_org.tmp\" -out \"" + TempPath + "p12change_intermed.tmp\" -passin " + QuoteArgument("pass:" + bundle.P12Password) + " -passout " + QuoteArgument("pass:" + NewPassword);
            // Each "pass:" argument is wrapped by QuoteArgument, so a password containing spaces
            // or quotes still reaches OpenSSL as one argument.
            string packCommand = "pkcs12 -export -in \"" + TempPath + "p12change_intermed.tmp\" -out \"" + TempPath + "p12change_new.p12\" -passin " + QuoteArgument("pass:" + NewPassword) + " -passout " + QuoteArgument("pass:" + NewPassword);

            if (startSSL(unpackCommand) != 0) return false;
            if (startSSL(packCommand) != 0) return false;

            // Only reached when both runs exited with 0; the new file's bytes and the new password
            // are swapped in together, so the bundle stays consistent.
            bundle.P12File = File.ReadAllBytes(TempPath + "p12change_new.p12");
            bundle.P12Password = NewPassword;

            File.Delete(TempPath + "p12change_org.tmp");
            File.Delete(TempPath + "p12change_intermed.tmp");
            File.Delete(TempPath + "p12change_new.p12");

            return true;
        }

        // quotes a single command line argument so that spaces and quotes stay inside it
        private static string QuoteArgument(string value)
        {
            // A null value becomes an empty argument, which comes out as two quote characters.
            if (value == null) value = "";

            StringBuilder sb = new StringBuilder("\"");
            // Counts a run of backslashes without writing them, because how many get written
            // depends on the character that follows the run.
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    // Backslashes that come right before a quote are doubled, and one more escapes
                    // the quote itself. For example, a\"b gives "a\\\"b": one pending backslash
                    // becomes 1*2+1 = 3 backslashes, then the quote.
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Backslashes not followed by a quote are copied as they are, so a path like
                    // C:\dir\file keeps single backslashes.
                    sb.Append('\\', backslashes);
                    sb.Append(ch);
                }
                // The pending run has been written, so the next run starts counting from zero.
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\dir\ gives "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Starts the program at Path with Argument as its whole command line, waits for it to exit
        /// and returns its exit code. No window is shown and stdin is not redirected. With logging
        /// true, the argument and all collected SSLOutput text go to LogEvent as one message after
        /// the process exits. The handlers also pass every single line to Log, whether or not
        /// logging is set.
        /// </summary>
        public static int startSSL(String Argument, String Path, bool logging, bool grabSTDOut)
        {
            // Resets the shared buffer, so checkSSL and GetVersion see only the output of this
            // run.
            SSLOutput = new StringBuilder("");

            using Process SSLProcess = new Process();

            // Relative file names in Argument resolve against TempPath, where the generated config
            // and the temp files are written.
            SSLProcess.StartInfo.WorkingDirectory = TempPath;

            SSLProcess.StartInfo.CreateNoWindow = true; // don't show a CMD box

            // UseShellExecute must be false for stream redirection; with both streams redirected,
            // the async readers below drain them so the child process does not block on a full
            // pipe.
            SSLProcess.StartInfo.UseShellExecute = false;
            SSLProcess.StartInfo.RedirectStandardInput = false;
            SSLProcess.EnableRaisingEvents = false;

            SSLProcess.StartInfo.RedirectStandardOutput = true; // needed
            SSLProcess.StartInfo.RedirectStandardError = true;  // needed

            SSLProcess.StartInfo.FileName = Path;
            SSLProcess.StartInfo.Arguments = Argument;

            if (grabSTDOut)
            {
                // A fresh builder on each grab call, so sbSTDOut never carries text over from an
                // earlier run.
                sbSTDOut = new StringBuilder();
                SSLProcess.OutputDataReceived += new DataReceivedEventHandler(STDOut);
            }
            else
            {
                SSLProcess.OutputDataReceived += new DataReceivedEventHandler(SSLOutputHandler);
            }
            
            // stderr always goes to SSLOutput, even when stdout is grabbed, so OpenSSL diagnostics
            // stay in SSLOutput.
            SSLProcess.ErrorDataReceived += new DataReceivedEventHandler(SSLErrorHandler);

            if (logging)
                SSLOutput.Append(Environment.NewLine + "    " + Argument);

            // Starte den Prozess
            SSLProcess.Start();

            // Asynchrones Lesen aus den Datenstroemen StandardOutput und StandardError
            SSLProcess.BeginOutputReadLine();
            // The read loops must start after Start and before waiting; the parameterless
            // WaitForExit then also waits for these async readers to reach end of stream, so
            // SSLOutput is complete when it is read below.
            SSLProcess.BeginErrorReadLine();

            // Warten
            SSLProcess.WaitForExit();

            // Logs the whole collected buffer once, prefixed by the argument appended before
            // start; each line is indented by four spaces after a newline.
            if (logging)
                Log(SSLOutput.ToString());

            // Returncode liefern
            return SSLProcess.ExitCode;

        }//startSSL

        /// <summary>
        /// Accepts Path only if running "version" exits with 0 and the collected output contains
        /// "OPENSSL" in any letter case; any other program, or a failing one, gives false.
        /// </summary>
        public static bool checkSSL(String Path)
        {

            if (startSSL("version", Path, false, false) == 0)
            {
                // Reads SSLOutput, which the startSSL call just above refilled.
                String consoleOutput = SSLOutput.ToString();
                return consoleOutput.ToUpper().Contains("OPENSSL");

            }
            else
            {
                return false;
            }
        }//checkSSL

        /// <summary>
        /// Maps the "version" output to "1.1.x" or "1.0.x" by searching for the substrings "1.1."
        /// and "1.0.". For example, output "OpenSSL 1.0.2u" gives "1.0.x". Any other version text,
        /// or a nonzero exit code, gives an empty string.
        /// </summary>
        public static string GetVersion(String Path)
        {

            if (startSSL("version", Path, false, false) == 0)
            {
                String consoleOutput = SSLOutput.ToString();
                string ver = "";
                // "1.1." is tested first, so output containing both substrings counts as 1.1.x.
                if (consoleOutput.ToLower().Contains("1.1."))
                {
                    ver = "1.1.x";
                }
                else if ((consoleOutput.ToLower().Contains("1.0.")))
                {
                    ver = "1.0.x";
                }
                return ver;
            }
            else
            {
                return "";
            }
        }//GetVersion

        /// <summary>
        /// Lets the user pick an executable and keeps the choice only if the file exists and passes
        /// checkSSL. The choice is then saved under Global/PathToOpenSSL and set as the current
        /// path; on cancel or failure nothing changes and no message is shown.
        /// </summary>
        public static void SelectOpenSSLEXE()
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();

            openFileDialog1.FileName = "openssl.exe";
            openFileDialog1.Title = "Bitte wählen sie das zu verwendende OpenSSL Programm";
            // Show the dialog.
            DialogResult result = openFileDialog1.ShowDialog();

            if (result == DialogResult.OK)
            {
                if (File.Exists(openFileDialog1.FileName))
                {
                    if (checkSSL(openFileDialog1.FileName))
                    {
                        // The saved setting is what validateSSL reads back, so the choice lasts
                        // beyond this run of the program.
                        AppParams.setString("Global", "PathToOpenSSL", openFileDialog1.FileName);
                        openSSLPath = openFileDialog1.FileName;
                    }
                }
            }
        }

        /// <summary>
        /// Restores openSSLPath from the saved Global/PathToOpenSSL setting, but only if that file
        /// exists and passes checkSSL. It returns false otherwise and then leaves openSSLPath
        /// unchanged.
        /// </summary>
        public static bool validateSSL()
        {
            string path = AppParams.getParam("Global", "PathToOpenSSL");
            if (File.Exists(path))
            {
                if (checkSSL(path))
                {
                    openSSLPath = path;
                    return true;
                }
            }
            return false;
        }

        // define the event handlers
        private static void SSLOutputHandler(object sendingProcess,
                            DataReceivedEventArgs outLine)
        {

            // Log receives every line, including the null Data of the end-of-stream event; only
            // non-empty lines are kept in the buffer.
            Log(outLine.Data);

            // collect the command output. 
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                // Each kept line is stored as a newline followed by four spaces and the text, the
                // same layout the logging path in startSSL uses.
                SSLOutput.Append(Environment.NewLine + "    " + outLine.Data);
            }
        }

        // define the event handlers
        private static void SSLErrorHandler(object sendingProcess,
                            DataReceivedEventArgs outLine)
        {
            // stderr lines go into the same SSLOutput as stdout, in the order they arrive, so
            // checkSSL's search also sees stderr text.
            Log(outLine.Data);

            // collect the command output. 
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                SSLOutput.Append(Environment.NewLine + "    " + outLine.Data);
            }
        }       

       // define the event handlers
        private static void STDOut(object sendingProcess,
                            DataReceivedEventArgs outLine)
        {
            // Used only when startSSL is asked to grab stdout; lines are still logged one by one.
            Log(outLine.Data);

            // collect the command output. 
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                // Appended with no separator, so a multi-line output arrives as one joined string.
                sbSTDOut.Append(outLine.Data);
            }
        }

        public static void Log(string LogString)
        {
            // Does nothing when no handler is attached, so commands run silently without
            // subscribers.
            if (LogEvent != null)
            {
                LogEvent(null, new OpenSSLManagerLogEventArgs(LogString));
            }
        }

        /// <summary>
        /// Runs "version" again to choose the config format: exactly "1.0.x" selects the
        /// prompt-style 1.0 layout, and any other result selects the 1.1 layout, including an empty
        /// string from a failed or unknown version. Both write TempPath + "cardman.config".
        /// </summary>
        public static void genConfig(string co,string sn,string ln, string on, string ou, string cn, string ea, bool Signature, bool KeyEnc, bool DataEnc)
        {

            if (OpenSSLManager.GetVersion(OpenSSLManager.openSSLPath) == "1.0.x")
            {
                genConfigV10(co, sn, ln, on, ou, cn, ea, Signature, KeyEnc, DataEnc);
            }
            else
            {
                genConfigV11(co, sn, ln, on, ou, cn, ea, Signature, KeyEnc, DataEnc);
            }
        }

        /// <summary>
        /// Builds a non-interactive req config: "prompt = no" makes OpenSSL take the req_DN values
        /// as they are, and "encrypt_key = no" leaves a key generated by req unencrypted. Each DN
        /// attribute is emitted only when its argument is non-null and non-empty, so empty fields
        /// are left out of the subject.
        /// </summary>
        private static void genConfigV11(string co, string sn, string ln, string on, string ou, string cn, string ea, bool Signature, bool KeyEnc, bool DataEnc)
        {

            String config = "";
            String dn_country = "";
            String dn_state = "";
            String dn_locality = "";
            String dn_organisation = "";
            String dn_organisation_unit = "";
            String dn_common = "";
            String dn_email = "";

            //countryname
            if (co != null && co != "")
            {
                // Values are wrapped in double quotes so that spaces stay part of the value.
                dn_country = "countryName = \"" + co + "\"\n";
            }

            //statename
            if (sn != null && sn != "")
            {
                dn_state = "stateOrProvinceName = \"" + sn + "\"\n";
            }

            //localityname
            if (ln != null && ln != "")
            {
                dn_locality = "localityName = \"" + ln + "\"\n";
            }

            //organisationName
            if (on != null && on != "")
            {
                // The "0." prefix is OpenSSL's way of numbering repeated fields; here it names the
                // first organizationName.
                dn_organisation = "0.organizationName = \"" + on + "\"\n";
            }

            //organisationUnitName
            if (ou != null && ou != "")
            {
                dn_organisation_unit = "organizationalUnitName = \"" + ou + "\"\n";
            }

            //Common name
            if (cn != null && cn != "")
            {
                dn_common = "commonName = \"" + cn + "\"\n";
            }

            //Email
            if (ea != null && ea != "")
            {
                dn_email = "emailAddress = \"" + ea + "\"\n";
            }

            // Starts with a newline because the last DN line already ends with one; the lines
            // getExtension adds after this have no section header of their own, so they belong to
            // v3_ca as well.
            String extensions = 
                "\n[ v3_ca ]\n" +
                "basicConstraints = CA:true\n" +
                "authorityKeyIdentifier=keyid,issuer\n";

            // x509_extensions = v3_ca makes OpenSSL use that section when req creates a
            // self-signed certificate; utf8only asks for UTF-8 strings in the subject.
            config = "[ req ]\n" +
                     "distinguished_name = req_DN\n" +
                     "prompt             = no\n" +
                     "encrypt_key        = no\n" +
                     "string_mask        = utf8only\n" +
                     "x509_extensions    = v3_ca\n" +
                     "\n" +
                     "[ req_DN ]\n" +
                     dn_country +
                     dn_state +
                     dn_locality +
                     dn_organisation +
                     dn_organisation_unit +
                     dn_common +
                     dn_email +
                     extensions +
                     OpenSSLManager.getExtension(Signature, KeyEnc, DataEnc);

            // Overwrites any earlier cardman.config in TempPath.
            File.WriteAllText(OpenSSLManager.TempPath + "cardman.config", config);
        }

        /// <summary>
        /// Builds a prompt-style req config: there is no "prompt = no", so each field has a prompt
        /// label and the arguments are only _default values. All seven fields are always written,
        /// even when an argument is empty.
        /// </summary>
        private static void genConfigV10(string co, string sn, string ln, string on, string ou, string cn, string ea, bool Signature, bool KeyEnc, bool DataEnc)
        {

            String config = "";
            String dn_country = "";
            String dn_state = "";
            String dn_locality = "";
            String dn_organisation = "";
            String dn_organisation_unit = "";
            String dn_common = "";
            String dn_email = "";

            // countryName_min and _max both 2, so OpenSSL accepts only a two-character country
            // value at the prompt.
            dn_country = "countryName                     = \"1. Country Name             (2 letter code)\"\n" +
                        "countryName_default             = " + co + "\n" +
                        "countryName_min                 = 2\n" +
                        "countryName_max                 = 2\n";

            dn_state = "stateOrProvinceName             = \"2. State or Province Name   (full name)\"\n" +
                        "stateOrProvinceName_default     = " + sn + "\n";

            dn_locality = "localityName                    = \"3. Locality Name            (eg, city)     \"\n" +
                        "localityName_default            = " + ln + "\n";

            dn_organisation = "0.organizationName              = \"4. Organization Name        (eg, company)  \"\n" +
                        "0.organizationName_default      = " + on + "\n";

            dn_organisation_unit = "organizationalUnitName          = \"5. Organizational Unit Name (eg, section)  \"\n" +
                        "organizationalUnitName_default  = " + ou + "\n";

            dn_common = "commonName                      = \"6. Common Name              (eg, CA name)  \"\n" +
                        "commonName_max                  = 64\n" + //CommonNamen_max is depending on the type of the certificate
                        "commonName_default              = " + cn + "\n";

            dn_email = "emailAddress                    = \"7. Email Address            (eg, name@FQDN)\"\n" +
                        "emailAddress_max                = 40\n" +
                        "emailAddress_default            = " + ea + "\n";


            // Has no trailing newline; the "\n\n" added around it below separates it from the DN
            // block and from the getExtension lines.
            String extensions = "[ v3_ca ]\n" +
                "basicConstraints = CA:true\n" +
                "authorityKeyIdentifier=keyid,issuer";

            // nombstr limits the subject to non-multibyte string types, unlike the utf8only used
            // by the 1.1 layout.
            config = "[ req ]\n" +
                  "distinguished_name = req_DN\n" +
                  "string_mask        = nombstr\n" +
                  "x509_extensions = v3_ca\n" +
                  "\n" +
                  "[ req_DN ]\n" +
                  dn_country +
                  dn_state +
                  dn_locality +
                  dn_organisation +
                  dn_organisation_unit +
                  dn_common +
                  dn_email +
                  "\n\n" +
                  extensions +
                  "\n\n" +
                  OpenSSLManager.getExtension(Signature, KeyEnc, DataEnc);

            // Same file name as the 1.1 builder, so whichever one runs last decides the contents.
            File.WriteAllText(TempPath + "cardman.config", config);
        }

        /// <summary>
        /// Builds a full config with a PKCS#11 engine section, a CA section, policies, req
        /// attributes and usr_cert, plus the same prompt-style req_DN as the 1.0 layout. It needs
        /// OpenSSLPath to hold a full file path, because HOME is derived from its directory. The
        /// text is the same as the one genConfigCSRPKCS11 builds.
        /// </summary>
        public static void genConfigTCKeyPKCS11(string co, string sn, string ln, string on, string ou, string cn, string ea, bool Signature, bool KeyEnc, bool DataEnc)
        {

            String dn_country = "";
            String dn_state = "";
            String dn_locality = "";
            String dn_organisation = "";
            String dn_organisation_unit = "";
            String dn_common = "";
            String dn_email = "";

            dn_country = "countryName                     = \"1. Country Name             (2 letter code)\"\n" +
                        "countryName_default             = " + co + "\n" +
                        "countryName_min                 = 2\n" +
                        "countryName_max                 = 2\n";

            dn_state = "stateOrProvinceName             = \"2. State or Province Name   (full name)\"\n" +
                        "stateOrProvinceName_default     = " + sn + "\n";

            dn_locality = "localityName                    = \"3. Locality Name            (eg, city)     \"\n" +
                        "localityName_default            = " + ln + "\n";

            dn_organisation = "0.organizationName              = \"4. Organization Name        (eg, company)  \"\n" +
                        "0.organizationName_default      = " + on + "\n";

            dn_organisation_unit = "organizationalUnitName          = \"5. Organizational Unit Name (eg, section)  \"\n" +
                        "organizationalUnitName_default  = " + ou + "\n";

            dn_common = "commonName                      = \"6. Common Name              (eg, CA name)  \"\n" +
                        "commonName_max                  = 64\n" + //CommonNamen_max is depending on the type of the certificate
                        "commonName_default              = " + cn + "\n";

            dn_email = "emailAddress                    = \"7. Email Address            (eg, name@FQDN)\"\n" +
                        "emailAddress_max                = 40\n" +
                        "emailAddress_default            = " + ea + "\n";



            String extensions = "[ v3_ca ]\n" +
                "basicConstraints = CA:true\n" +
                "authorityKeyIdentifier=keyid,issuer";

            // Every CA path is built from $dir, which is $HOME plus TestCA, so the CA files sit
            // below the folder that holds the OpenSSL executable. The doubled backslash in the C#
            // literal gives \\ in the file, which OpenSSL's config parser reads as one backslash.
            String cac = "[ ca ]\n" +
            "default_ca\t= CA_default\t\t# The default ca section\n" +
            "[ CA_default ]\n" +
            "dir\t\t= $HOME\\\\" + "TestCA\t\t# Where everything is kept\n" +
            "certs\t\t= $dir\\\\" + "certs\t\t# Where the issued certs are kept\n" +
            "crl_dir\t\t= $dir\\\\" + "crl\t\t# Where the issued crl are kept\n" +
            "database\t= $dir\\\\" + "index.txt\t# database index file.\n" +
            "unique_subject\t= no\t\t\t# Set to 'no' to allow creation of\n" +
            "\t\t\t\t\t# several ctificates with same subject.\n" +
            "new_certs_dir\t= $dir\\\\" + "newcerts\t\t# default place for new certs.\n" +
            "certificate\t= $dir\\\\" + "cacert.pem \t# The CA certificate\n" +
            "serial\t\t= $dir\\\\" + "serial \t\t# The current serial number\n" +
            "crlnumber\t= $dir\\\\" + "crlnumber\t# the current crl number\n" +
            "\t\t\t\t\t# must be commented out to leave a V1 CRL\n" +
            "crl\t\t= $dir\\\\" + "crl.pem \t\t# The current CRL\n" +
            "private_key\t= $dir\\\\" + "private\\\\" + "cakey.pem# The private key\n" +
            "RANDFILE\t= $dir\\\\" + "private\\\\" + ".rand\t# private random number file\n" +
            "x509_extensions\t= usr_cert\t\t# The extentions to add to the cert\n" +
            "# Comment out the following two lines for the \"traditional\"\n" +
            "# (and highly broken) format.\n" +
            "name_opt \t= ca_default\t\t# Subject Name options\n" +
            "cert_opt \t= ca_default\t\t# Certificate field options\n" +
            "# Extension copying option: use with caution.\n" +
            "# copy_extensions = copy\n" +
            "# Extensions to add to a CRL. Note: Netscape communicator chokes on V2 CRLs\n" +
            "# so this is commented out by default to leave a V1 CRL.\n" +
            "# crlnumber must also be commented out to leave a V1 CRL.\n" +
            "# crl_extensions\t= crl_ext\n" +
            "default_days\t= 365\t\t\t# how long to certify for\n" +
            "default_crl_days= 30\t\t\t# how long before next CRL\n" +
            "default_md\t= sha256\t\t# use public key default MD\n" +
            "preserve\t= no\t\t\t# keep passed DN ordering\n" +
            "x509_extensions = usr_cert\n" +
            "# A few difference way of specifying how similar the request should look\n" +
            "# For type CA, the listed attributes must be the same, and the optional\n" +
            "# and supplied fields are just that :-)\n" +
            "policy\t\t= policy_match\n";

            // Declares the OIDs section that oid_section points to at the top of the config.
            String cao = "[ new_oids ]\n" +
                        "tsa_policy1 = 1.2.3.4.1\n" +
                        "tsa_policy2 = 1.2.3.4.5.6\n" +
                        "tsa_policy3 = 1.2.3.4.5.7\n";

            // policy_match, selected by CA_default, requires country, state and organization to
            // match the CA; the other policy sections make most fields optional, and all of them
            // require commonName.
            String cap = "[ policy_match ]\n" +
                        "countryName\t\t= match\n" +
                        "stateOrProvinceName\t= match\n" +
                        "organizationName\t= match\n" +
                        "organizationalUnitName\t= optional\n" +
                        "commonName\t\t= supplied\n" +
                        "emailAddress\t\t= optional\n" +
                        "[ policy_anything ]\n" +
                        "countryName\t\t= optional\n" +
                        "stateOrProvinceName\t= optional\n" +
                        "localityName\t\t= optional\n" +
                        "organizationName\t= optional\n" +
                        "organizationalUnitName\t= optional\n" +
                        "commonName\t\t= supplied\n" +
                        "emailAddress\t\t= optional\n" +
                        "[ signing_policy ]\n" +
                        "countryName     = optional\n" +
                        "stateOrProvinceName = optional\n" +
                        "localityName        = optional\n" +
                        "organizationName    = optional\n" +
                        "organizationalUnitName  = optional\n" +
                        "commonName      = supplied\n" +
                        "emailAddress        = optional\n" +
                        "[ signing_req ]\n" +
                        "subjectKeyIdentifier=hash\n" +
                        "authorityKeyIdentifier=keyid,issuer\n" +
                        "basicConstraints = CA:FALSE\n" +
                        "keyUsage = digitalSignature, keyEncipherment\n";

            // Begins with spaces before the section header; the getExtension text just before it
            // ends in a newline, so the header starts on its own line.
            String attributes =
                "                [ req_attributes ]\n" +
                "challengePassword\t\t= A challenge password\n" +
                "challengePassword_min\t\t= 4\n" +
                "challengePassword_max\t\t= 20\n" +
                "unstructuredName\t\t= An optional company name\n";

            // The section CA_default names as x509_extensions for certificates the ca command
            // issues, marking them as non-CA.
            String usrCert =
            "                [ usr_cert ]\n" +
            "basicConstraints=CA:FALSE\n" +
            "nsComment\t\t\t= \"OpenSSL Generated Certificate\"\n" +

            "subjectKeyIdentifier=hash\n" +
            "authorityKeyIdentifier=keyid,issuer\n";
                

            // Backslashes in the directory are doubled because the OpenSSL config parser treats a
            // backslash as an escape. For example, a program folder of C:\ssl\bin gives HOME =
            // C:\\ssl\\bin.
            String config = "HOME\t\t\t= " + System.IO.Path.GetDirectoryName(OpenSSLManager.OpenSSLPath).Replace("\\", "\\\\")  + "\n" +
                            "RANDFILE\t\t= $ENV::HOME/.rnd\n" +
                            "oid_section\t\t= new_oids\n" +
                            "openssl_conf = openssl_def\n" +
                            "[openssl_def]\n" +
                            "engines = engine_section\n" +
                            "[engine_section]\n" +
                            "pkcs11 = pkcs11_section\n" +
                            "[pkcs11_section]\n" +
                            "engine_id = pkcs11\n" +
                            ("dynamic_path = \"" + Application.StartupPath + "\\engine_pkcs11.dll\"\n").Replace("\\", "\\\\") +
                            ("MODULE_PATH = \"" + Application.StartupPath + "\\P11TCOS3NetKey.dll\"\n").Replace("\\", "\\\\") +
                            "#PIN = 123456\n" +
                            "init = 1\n" +
                            cac +
                            cao +
                            cap +
                            "[ req ]\n" +
                              "distinguished_name = req_DN\n" +
                              "string_mask        = nombstr\n" +
                              "x509_extensions = v3_ca\n" +
                              "\n" +
                              "default_bits\t\t= 2048\n" +
                              "default_keyfile \t= privkey.pem\n" +
                              "attributes\t\t= req_attributes\n" +
                              "[ req_DN ]\n" +
                              dn_country +
                              dn_state +
                              dn_locality +
                              dn_organisation +
                              dn_organisation_unit +
                              dn_common +
                              dn_email +
                              "\n" +
                              extensions +
                              "\n" +
                              OpenSSLManager.getExtension(Signature, KeyEnc, DataEnc) +
                              attributes +
                              usrCert;

            // Replaces any cardman.config written by the other builders.
            File.WriteAllText(TempPath + "cardman.config", config);
        }

        /// <summary>
        /// Writes the same PKCS#11 engine, CA and req config text as genConfigTCKeyPKCS11 to the
        /// same cardman.config, with the same need for OpenSSLPath to hold a file path.
        /// </summary>
        public static void genConfigCSRPKCS11(string co, string sn, string ln, string on, string ou, string cn, string ea, bool Signature, bool KeyEnc, bool DataEnc)
        {

            String dn_country = "";
            String dn_state = "";
            String dn_locality = "";
            String dn_organisation = "";
            String dn_organisation_unit = "";
            String dn_common = "";
            String dn_email = "";

            dn_country = "countryName                     = \"1. Country Name             (2 letter code)\"\n" +
                        "countryName_default             = " + co + "\n" +
                        "countryName_min                 = 2\n" +
                        "countryName_max                 = 2\n";

            dn_state = "stateOrProvinceName             = \"2. State or Province Name   (full name)\"\n" +
                        "stateOrProvinceName_default     = " + sn + "\n";

            dn_locality = "localityName                    = \"3. Locality Name            (eg, city)     \"\n" +
                        "localityName_default            = " + ln + "\n";

            dn_organisation = "0.organizationName              = \"4. Organization Name        (eg, company)  \"\n" +
                        "0.organizationName_default      = " + on + "\n";

            dn_organisation_unit = "organizationalUnitName          = \"5. Organizational Unit Name (eg, section)  \"\n" +
                        "organizationalUnitName_default  = " + ou + "\n";

            dn_common = "commonName                      = \"6. Common Name              (eg, CA name)  \"\n" +
                        "commonName_max                  = 64\n" + //CommonNamen_max is depending on the type of the certificate
                        "commonName_default              = " + cn + "\n";

            dn_email = "emailAddress                    = \"7. Email Address            (eg, name@FQDN)\"\n" +
                        "emailAddress_max                = 40\n" +
                        "emailAddress_default            = " + ea + "\n";



            String extensions = "[ v3_ca ]\n" +
                "basicConstraints = CA:true\n" +
                "authorityKeyIdentifier=keyid,issuer";

            String cac = "[ ca ]\n" +
            "default_ca\t= CA_default\t\t# The default ca section\n" +
            "[ CA_default ]\n" +
            "dir\t\t= $HOME\\\\" + "TestCA\t\t# Where everything is kept\n" +
            "certs\t\t= $dir\\\\" + "certs\t\t# Where the issued certs are kept\n" +
            "crl_dir\t\t= $dir\\\\" + "crl\t\t# Where the issued crl are kept\n" +
            "database\t= $dir\\\\" + "index.txt\t# database index file.\n" +
            "unique_subject\t= no\t\t\t# Set to 'no' to allow creation of\n" +
            "\t\t\t\t\t# several ctificates with same subject.\n" +
            "new_certs_dir\t= $dir\\\\" + "newcerts\t\t# default place for new certs.\n" +
            "certificate\t= $dir\\\\" + "cacert.pem \t# The CA certificate\n" +
            "serial\t\t= $dir\\\\" + "serial \t\t# The current serial number\n" +
            "crlnumber\t= $dir\\\\" + "crlnumber\t# the current crl number\n" +
            "\t\t\t\t\t# must be commented out to leave a V1 CRL\n" +
            "crl\t\t= $dir\\\\" + "crl.pem \t\t# The current CRL\n" +
            "private_key\t= $dir\\\\" + "private\\\\" + "cakey.pem# The private key\n" +
            "RANDFILE\t= $dir\\\\" + "private\\\\" + ".rand\t# private random number file\n" +
            "x509_extensions\t= usr_cert\t\t# The extentions to add to the cert\n" +
            "# Comment out the following two lines for the \"traditional\"\n" +
            "# (and highly broken) format.\n" +
            "name_opt \t= ca_default\t\t# Subject Name options\n" +
            "cert_opt \t= ca_default\t\t# Certificate field options\n" +
            "# Extension copying option: use with caution.\n" +
            "# copy_extensions = copy\n" +
            "# Extensions to add to a CRL. Note: Netscape communicator chokes on V2 CRLs\n" +
            "# so this is commented out by default to leave a V1 CRL.\n" +
            "# crlnumber must also be commented out to leave a V1 CRL.\n" +
            "# crl_extensions\t= crl_ext\n" +
            "default_days\t= 365\t\t\t# how long to certify for\n" +
            "default_crl_days= 30\t\t\t# how long before next CRL\n" +
            "default_md\t= sha256\t\t# use public key default MD\n" +
            "preserve\t= no\t\t\t# keep passed DN ordering\n" +
            "x509_extensions = usr_cert\n" +
            "# A few difference way of specifying how similar the request should look\n" +
            "# For type CA, the listed attributes must be the same, and the optional\n" +
            "# and supplied fields are just that :-)\n" +
            "policy\t\t= policy_match\n";

            String cao = "[ new_oids ]\n" +
                        "tsa_policy1 = 1.2.3.4.1\n" +
                        "tsa_policy2 = 1.2.3.4.5.6\n" +
                        "tsa_policy3 = 1.2.3.4.5.7\n";

            String cap = "[ policy_match ]\n" +
                        "countryName\t\t= match\n" +
                        "stateOrProvinceName\t= match\n" +
                        "organizationName\t= match\n" +
                        "organizationalUnitName\t= optional\n" +
                        "commonName\t\t= supplied\n" +
                        "emailAddress\t\t= optional\n" +
                        "[ policy_anything ]\n" +
                        "countryName\t\t= optional\n" +
                        "stateOrProvinceName\t= optional\n" +
                        "localityName\t\t= optional\n" +
                        "organizationName\t= optional\n" +
                        "organizationalUnitName\t= optional\n" +
                        "commonName\t\t= supplied\n" +
                        "emailAddress\t\t= optional\n" +
                        "[ signing_policy ]\n" +
                        "countryName     = optional\n" +
                        "stateOrProvinceName = optional\n" +
                        "localityName        = optional\n" +
                        "organizationName    = optional\n" +
                        "organizationalUnitName  = optional\n" +
                        "commonName      = supplied\n" +
                        "emailAddress        = optional\n" +
                        "[ signing_req ]\n" +
                        "subjectKeyIdentifier=hash\n" +
                        "authorityKeyIdentifier=keyid,issuer\n" +
                        "basicConstraints = CA:FALSE\n" +
                        "keyUsage = digitalSignature, keyEncipherment\n";

            String attributes =
                "                [ req_attributes ]\n" +
                "challengePassword\t\t= A challenge password\n" +
                "challengePassword_min\t\t= 4\n" +
                "challengePassword_max\t\t= 20\n" +
                "unstructuredName\t\t= An optional company name\n";

            String usrCert =
            "                [ usr_cert ]\n" +
            "basicConstraints=CA:FALSE\n" +
            "nsComment\t\t\t= \"OpenSSL Generated Certificate\"\n" +

            "subjectKeyIdentifier=hash\n" +
            "authorityKeyIdentifier=keyid,issuer\n";

            // HOME is the folder of the OpenSSL executable, with backslashes doubled for the
            // config parser; every $dir path in the CA section builds on it.
            String config = "HOME\t\t\t= " + System.IO.Path.GetDirectoryName(OpenSSLManager.OpenSSLPath).Replace("\\", "\\\\") + "\n" +
                            "RANDFILE\t\t= $ENV::HOME/.rnd\n" +
                            "oid_section\t\t= new_oids\n" +
                            "openssl_conf = openssl_def\n"+
                            "[openssl_def]\n"+
                            "engines = engine_section\n"+
                            "[engine_section]\n"+
                            "pkcs11 = pkcs11_section\n"+
                            "[pkcs11_section]\n"+
                            "engine_id = pkcs11\n"+
                            ("dynamic_path = \"" + Application.StartupPath + "\\engine_pkcs11.dll\"\n").Replace("\\", "\\\\") +
                            ("MODULE_PATH = \"" + Application.StartupPath + "\\P11TCOS3NetKey.dll\"\n").Replace("\\", "\\\\") +
                            "#PIN = 123456\n" +
                            "init = 1\n"+
                            cac +
                            cao +
                            cap +
                            "[ req ]\n" +
                              "distinguished_name = req_DN\n" +
                              "string_mask        = nombstr\n" +
                              "x509_extensions = v3_ca\n" +
                              "\n" +
                              "default_bits\t\t= 2048\n" +
                              "default_keyfile \t= privkey.pem\n" +
                              "attributes\t\t= req_attributes\n" +
                              "[ req_DN ]\n" +
                              dn_country +
                              dn_state +
                              dn_locality +
                              dn_organisation +
                              dn_organisation_unit +
                              dn_common +
                              dn_email +
                              "\n" +
                              extensions +
                              "\n" +
                              getExtension(Signature, KeyEnc, DataEnc) +
                              attributes + 
                              usrCert;
            

            // Same target file as every other builder in this class.
            File.WriteAllText(TempPath + "cardman.config", config);
        }

        /// <summary>
        /// Builds the keyUsage line, marked critical, plus a subjectKeyIdentifier line, and each
        /// builder appends both at the end of its v3_ca section. For example, Signature and DataEnc
        /// true with KeyEnc false gives "keyUsage = critical,digitalSignature,dataEncipherment".
        /// </summary>
        private static String getExtension(bool Signature, bool KeyEnc, bool DataEnc)
        {

            //------ KEYUSAGE EXTENSIONS --------
            String keyUsage = "";

            //KeyUsage
            if (Signature) keyUsage += "digitalSignature";
            if (KeyEnc)
            {
                // A comma is added only after an earlier usage; any usage name is longer than one
                // character, so Length > 1 means something was already written.
                if (keyUsage.Length > 1) keyUsage += ",";
                keyUsage += "keyEncipherment";
            }
            if (DataEnc)
            {
                if (keyUsage.Length > 1) keyUsage += ",";
                keyUsage += "dataEncipherment";
            }

            // Each line ends with a newline so the next appended section header starts on its own
            // line.
            return "keyUsage = critical," + keyUsage + "\n" +
                   "subjectKeyIdentifier=hash\n";
        }//getExtension

    }//OpenSSLManager

    /// <summary>
    /// A marker attribute with no members that may be placed on any kind of target.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.All)]
    public class Plugin : Attribute
    {

    }
}//libInterface
