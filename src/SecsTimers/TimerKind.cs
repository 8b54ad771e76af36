namespace SecsTimers
{
    /// <summary>
    /// The protocol timers: T1 to T4 of SECS-I, T3 and T5 to T8 of HSMS, and LINKTEST, the HSMS
    /// link test interval.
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
        LINKTEST = 9
    }
}
