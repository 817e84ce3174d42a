namespace Mibera.Client
{
    /// <summary>Informations sur la dernière version du client.</summary>
    public sealed class ClientInfo
    {
        public string status;
        public string latest;
        public string url;
        public string installer;
        /// <summary>
        /// This holds the installer's SHA-256 digest as text; its encoding is not fixed here.
        /// </summary>
        public string sha256;
    }
}
