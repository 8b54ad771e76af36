namespace SecsTimers
{
    /// <summary>
    /// The protocol timers. Primary, Secondary, ReplyTimeout and Expiry are the SECS-I names of
    /// T1 to T4, and Lifetime is the HSMS link test interval.
    /// </summary>
    internal enum TimerKind
    {
        T1 = 1,
        T2 = 2,
        T3 = 3,
        T4 = 4,
        T5 = 5,
        T6 = 6,
        T7 = 7,
        T8 = 8,
        LINKTEST = 9,
        Primary = T1,
        Secondary = T2,
        ReplyTimeout = T3,
        Expiry = T4,
        Lifetime = LINKTEST
    }
}
