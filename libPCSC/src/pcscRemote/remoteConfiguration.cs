/*
 * Holds the fixed settings of one remote endpoint, all set once by the constructor and exposed
 * read-only, and builds the endpoint address from them. The uri property joins the scheme picked
 * by useSSL with server, port and page path; the remote reader and writer append their query
 * strings to that address.
 */
using libPCSC;

namespace libPCSC.pcscRemote
{
    public class remoteConfiguration
    {
        private bool useSSL = true; // Only remote Client API might want to switch it off. On servers we HAVE to set ssl on !!

        string name;
        string server;
        string port;
        string pageURL;
        LogState defaultLevel;

        public LogState DefaultLevel
        {
            get { return defaultLevel; }
        }


        public remoteConfiguration(string sName, string rServer, string rPort, string rURL, LogState defaultLog, bool rUseSSL)
        {
            name = sName;
            server = rServer;
            port = rPort;
            pageURL = rURL;
            useSSL = rUseSSL;
            defaultLevel = defaultLog;
        }

        public string uri
        {
            get
            {
                // The parts are joined as they stand, with no separator between port and pageURL,
                // so pageURL has to carry its own leading slash. An empty port still leaves the
                // colon in place.
                return ( Prefix + server + ":" + port + pageURL );
            }
        }
        public string Prefix
        {
            get
            {
                // Only the flag picks the scheme; port is never derived from it, so the port has
                // to be given either way.
                if ( useSSL ) {
                    return "https://";
                } else {
                    return "http://";
                }
            }
        }
        #region Public Getters

        public string Name
        {
            get
            {
                return name;
            }
        }

        public string Server
        {
            get
            {
                return server;
            }
        }

        public string Port
        {
            get
            {
                return port;
            }
        }

        public string PageURL
        {
            get
            {
                return pageURL;
            }
        }

        public bool UseSSL
        {
            get
            {
                return useSSL;
            }
        }


        #endregion
    }
}
