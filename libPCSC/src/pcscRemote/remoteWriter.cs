/*
 * Talks to an existing remote session whose id is given at construction, with one synchronous HTTP
 * GET per operation. Connect attaches to that session, Command sends a command and returns the
 * reply body, and Disconnect closes the session. connected reflects only the last Connect or a
 * successful Disconnect; Command does not check it. Every failure is caught and turned into false
 * or an empty string.
 */
using System.Net;
using System.IO;
using System;

using libPCSC;

namespace libPCSC.pcscRemote
{
    public class remoteWriter
    {
        public remoteConfiguration myConfig = null;
        public string ProviderQeue = "";
        private int id = -1;
        private bool connected = false;

        public remoteWriter(remoteConfiguration r, int ID)
        {
            myConfig = r;
            id = ID;
        }

        public Int32 ID
        {
            get { return id; }
        }

        public bool Connected
        {
            get
            {
                return connected;
            }
        }

        public bool Connect()
        {
            try
            {
                // Uses the same action as a new session but adds the given id. A non-OK status
                // that does not throw leaves connected as it was.
                HttpWebRequest reqAttach = (HttpWebRequest)WebRequest.Create(myConfig.uri + "?action=new&id=" + id.ToString());
                HttpWebResponse response = (HttpWebResponse)reqAttach.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    connected = true;
                }
                response.Close();
            }
            catch (Exception)
            {
                connected = false;
            }
            return connected;
        }

        public bool Disconnect()
        {
            bool bRet = false;
            try
            {
                HttpWebRequest reqClose = (HttpWebRequest)WebRequest.Create(myConfig.uri + "?action=close&id=" + id.ToString());
                HttpWebResponse response = (HttpWebResponse)reqClose.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // Cleared only on an OK reply; a failed close leaves the writer reporting
                    // connected.
                    connected = false;
                    bRet = true;
                }
                response.Close();
            }
            catch (Exception)
            {

            }

            return bRet;
        }
        public string Command(int dad, string Data)
        {
            // An empty string comes back for a thrown request, a non-OK status and an empty body
            // alike, so callers cannot tell these cases apart.
            string sReply = "";
            try
            {
                // dad and Data are appended to the query string without encoding, so Data must
                // already be in a form a URL can carry.
                HttpWebRequest reqCommand = (HttpWebRequest)WebRequest.Create(myConfig.uri + "?action=command&id=" + id.ToString() + "&dad=" + dad.ToString() + "&capdu=" + Data);
                HttpWebResponse response = (HttpWebResponse)reqCommand.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        // Read the entire stream content
                        StreamReader readStream = new StreamReader(responseStream);
                        sReply = readStream.ReadToEnd();
                    }
                }
                response.Close();
            }
            catch (Exception)
            {
                sReply = "";
            }
            return sReply;
        }
    }
}
