namespace cZb9TBICAFNKfRRQk6
{
    /// <summary>
    /// Which side opens the TCP connection. 리스너 names the listening role, the passive one.
    /// </summary>
    internal enum SocketRole
    {
        ACTIVE,
        PASSIVE,
        리스너 = PASSIVE
    }
}
