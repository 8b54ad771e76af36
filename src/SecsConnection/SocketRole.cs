namespace SecsConnection
{
    /// <summary>
    /// Which side opens the TCP connection: the active side connects, the passive side listens.
    /// </summary>
    internal enum SocketRole
    {
        ACTIVE,
        PASSIVE
    }
}
