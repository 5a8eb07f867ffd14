/*
 * Opens a session on a remote HTTP endpoint and then long-polls that endpoint on a separate
 * thread, raising onCommand with each reply body. Connect requests a new session, parses the
 * session id from the reply and starts the polling thread. watchCommand fetches with that id over
 * and over, attaching any text waiting in ProviderQeue. Disconnect stops the loop, aborts the
 * pending request and the thread, and then closes the session. The id field doubles as the
 * connection state, with -1 meaning not connected.
 */
using System.Threading;
using System.Net;
using System.IO;
using System;

using libPCSC;

namespace libPCSC.pcscRemote
{
    public class remoteReader
    {
        private Thread CommandWatch;
        private bool stopThread = false;
        /// <summary>
        /// The fetch in flight, kept so Disconnect can abort it and release the polling thread from
        /// its blocking GetResponse.
        /// </summary>
        System.Net.HttpWebRequest ThreadRequest = null;
        public remoteConfiguration myConfig = null;
        public event EventHandler<CommandArgs> onCommand;
        /// <summary>
        /// Text for the next fetch; watchCommand sends it once as the rapdu parameter and then
        /// resets it, so a value set twice before one fetch only sends the later one.
        /// </summary>
        public string ProviderQeue = "";

        public remoteReader(remoteConfiguration r, EventHandler<CommandArgs> onCom)
        {
            myConfig = r;
            // A null handler means fetched replies are still read but not delivered.
            onCommand = onCom;
        }

        private int id = -1;
        public Int32 ID
        {
            get { return id; }
        }

        public bool Connected
        {
            get { return (id >= 0); }
        }

        public int Connect()
        {
            // Stays -1 when the request throws, the status is not OK or the id cannot be parsed,
            // and no thread is started in those cases.
            int ret = -1;
            try
            {
                HttpWebRequest reqNew = (HttpWebRequest)WebRequest.Create(myConfig.uri + "?action=new");
                HttpWebResponse response = (HttpWebResponse)reqNew.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (System.IO.Stream responseStream = response.GetResponseStream())
                    {
                        // Read the entire stream content
                        StreamReader readStream = new StreamReader(responseStream);
                        string sRet = readStream.ReadToEnd();
                        // The first three characters of the body are skipped and the rest is
                        // parsed as an integer; a body "abc17" gives id 17. A shorter body or a
                        // non-numeric rest throws, and the catch returns -1.
                        id = Convert.ToInt32(sRet.Substring(3));
                        // A reader connected again after Disconnect polls again.
                        stopThread = false;
                        CommandWatch = new Thread(new ThreadStart(watchCommand));
                        CommandWatch.Start();
                        ret = id;
                    }
                }
                response.Close();
            }
            catch (Exception)
            {

            }
            return ret;
        }

        public bool Disconnect()
        {
            bool bRet = false;
            try
            {
                // Set before the aborts, so a loop that survives them exits at its next check
                // instead of fetching again.
                stopThread = true;
                if (ThreadRequest != null)
                {
                    ThreadRequest.Abort();
                }
                if (CommandWatch != null)
                {
                    try
                    {
                        // On runtimes where Thread.Abort throws PlatformNotSupportedException, the
                        // thread is left running and ends only through stopThread once its aborted
                        // request returns.
                        CommandWatch.Abort();
                    }
                    catch (PlatformNotSupportedException)
                    {
                    }
                }

                // Sent with the current id even if Connect never succeeded, in which case id=-1
                // goes to the endpoint.
                HttpWebRequest reqNew = (HttpWebRequest)WebRequest.Create(myConfig.uri + "?action=close&id=" + id.ToString());
                HttpWebResponse response = (HttpWebResponse)reqNew.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The id is only cleared on an OK reply, so after a failed close Connected
                    // stays true although polling has already been stopped.
                    id = -1;
                    bRet = true;
                }
                response.Close();

            }
            catch (Exception)
            {

            }

            return bRet;
        }


        public void watchCommand()
        {
            // Each pass issues one blocking fetch; the next fetch starts only after the handler
            // has returned, because the handler runs on this thread.
            while (!stopThread)
            {
                string sReply = "";
                string sURL = myConfig.uri + "?action=fetch&id=" + id.ToString();
                if (ProviderQeue != "")
                {
                    // The queued text goes into the query string as it stands, without encoding.
                    sURL = sURL + "&rapdu=" + ProviderQeue;
                    ProviderQeue = "";
                }
                ThreadRequest = (HttpWebRequest)WebRequest.Create(sURL);
                try
                {
                    HttpWebResponse response = (HttpWebResponse)ThreadRequest.GetResponse();
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            // Read the entire stream content
                            StreamReader readStream = new StreamReader(responseStream);
                            sReply = readStream.ReadToEnd();
                        }
                        if (onCommand != null)
                        {
                            // Raised for every OK reply, including an empty body.
                            onCommand(this, new CommandArgs(sReply));
                        }

                    }
                    response.Close();
                }
                catch (Exception)
                {
                    // A failed fetch is followed by the next one after a pause, not at once.
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
