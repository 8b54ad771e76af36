namespace SecsHsmsClient
{
    /// <summary>
    /// HSMS control message types, the SType byte of the header (SEMI E37).
    /// </summary>
    internal enum ControlMessageType : byte
    {
        SELECT_REQ = 1,
        SELECT_RSP = 2,
        DESELECT_REQ = 3,
        DESELECT_RSP = 4,
        LINKTEST_REQ = 5,
        LINKTEST_RSP = 6,
        REJECT_REQ = 7,
        SEPARATE_REQ = 9
    }
}
