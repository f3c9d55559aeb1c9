namespace GarmeTor
{
    /// <summary>
    /// Creates clients connected to the server interface.
    /// </summary>
    public interface INxServerClientFactory
    {
        INxServerClient CreateNxServerClient(string subkey);
    }
}
