namespace Ralvelix.RenraTec
{
    /// <summary>
    /// SECS-II item format codes, the upper six bits of an item's format byte.
    /// </summary>
    public enum eSECS_FORMAT
    {
        LIST = 0,
        BINARY = 8,
        BOOLEAN = 9,
        ASCII = 16,
        JIS8 = 17,
        CHAR2 = 18,
        I8 = 24,
        I1 = 25,
        I2 = 26,
        I4 = 28,
        F8 = 32,
        F4 = 36,
        U8 = 40,
        U1 = 41,
        U2 = 42,
        U4 = 44
    }

    /// <summary>
    /// What a port reports to its caller.
    /// </summary>
    public enum SECSEventType
    {
        PrimaryRcvd,
        SecondaryRcvd,
        PrimarySent,
        SecondarySent,
        Error,
        HSMSConnected,
        HSMSDisconnected
    }

    /// <summary>
    /// Error codes carried by events; SecsErrorMessages gives each its text.
    /// </summary>
    public enum SECSErrors
    {
        None,
        T1TimeOut,
        T2TimeOut,
        T3TimeOut,
        T4TimeOut,
        T5TimeOut,
        T6TimeOut,
        T7TimeOut,
        T8TimeOut,
        RcvdNAK,
        RcvdAbortMessage,
        RcvdUnknownMessage,
        PortNotConnected,
        PortNotOpen,
        WriteError,
        ReadError,
        ParseError,
        UnrecognizedDeviceID,
        UnrecognizedStreamType,
        UnrecognizedFunctionType,
        IllegalData,
        ConversationTimeout
    }

    public enum eHSMS_CONNECT_MODE
    {
        ACTIVE,
        PASSIVE
    }

    public enum eSECS_PORT_TYPE
    {
        HSMS,
        SECS1
    }

    /// <summary>
    /// Host or equipment side of a SECS-I line.
    /// </summary>
    public enum eSECS1_MS
    {
        HOST,
        EQP
    }

    /// <summary>
    /// Lowest level a port's log writes: DEBUG, SECSI (information), SECSII (warning) or ERROR.
    /// </summary>
    public enum eLOG_LEVEL
    {
        DEBUG = 1,
        SECSI = 2,
        SECSII = 3,
        ERROR = 4
    }

    /// <summary>
    /// State of the TCP link under an HSMS connection.
    /// </summary>
    public enum eConnectionStatus
    {
        DISCONNECTED,
        CONNECTING,
        CONNECTED
    }

    public enum LCEncodingCode
    {
    }
}
