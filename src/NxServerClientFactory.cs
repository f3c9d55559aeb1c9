namespace GarmeTor
{
    /// <summary>
    /// The factory class for the NxServerClient
    /// </summary>
    public class NxServerClientFactory : INxServerClientFactory
    {
        /// <summary>
        /// Creates a new NxServerClient class
        /// </summary>
        /// <param name="subkey">The registry subkey holding the server address, database and timeout settings</param>
        /// <returns>A newly instantiated NxServerClient class</returns>
        /// <exception cref="System.Net.Sockets.SocketException">There was an error in connecting to the server</exception>
        public INxServerClient CreateNxServerClient(string subkey)
        {
            // The constructor connects and sends the database name straight away, so any socket
            // failure surfaces here.
            return new NxServerClient(subkey);
        }
    }
}
