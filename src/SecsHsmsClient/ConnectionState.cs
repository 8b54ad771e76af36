namespace SecsHsmsClient
{
    /// <summary>
    /// HSMS connection states of HsmsConnection.
    /// </summary>
    internal enum ConnectionState
    {
        CLOSED,
        NOT_CONNECTED,
        NOT_SELECTED,
        SELECTED,
        DISCONNECTED,
        TERMINATED
    }
}
