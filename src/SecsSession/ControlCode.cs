namespace SecsSession
{
    /// <summary>
    /// SECS-I line control characters (SEMI E4).
    /// </summary>
    internal enum ControlCode : byte
    {
        EOT = 0x04,
        ENQ = 0x05,
        ACK = 0x06,
        NAK = 0x15
    }
}
