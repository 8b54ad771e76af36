namespace SecsSerialDriver
{
    /// <summary>
    /// SECS-I line states. Sending, Connecting and LineBid are one state: MessageSender claims it
    /// before its ENQ, Secs1Receiver answers the peer's EOT in it by sending the block, and a T2
    /// expiry in it bids again. Busy is WaitAck, where a block waits for its ACK.
    /// </summary>
    internal enum ConnectionState
    {
        Idle = 0,
        Sending = 1,
        Connecting = Sending,
        LineBid = Sending,
        WaitAck = 2,
        Busy = WaitAck,
        Receiving = 3
    }
}
