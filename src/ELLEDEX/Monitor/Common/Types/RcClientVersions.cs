namespace ELLEDEX.Monitor.Common.Types
{
    public class RcClientVersions
    {
        /// <summary>
        /// Latest version MacClient.
        /// </summary>
        public int LatestMacClientAppVersion;
        /// <summary>
        /// Latest version WinClient.
        /// </summary>
        public int LatestWinClientAppVersion;
        /// <summary>
        /// Like the fields above, these default to 0 when never assigned.
        /// </summary>
        public int LatestClientLibsVersion;
        public int LatestClientLibs2Version;
    }
}
