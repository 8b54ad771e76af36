namespace Ralvelix.RenraTec
{
    /// <summary>
    /// Settings of an HSMS port. Timers are in seconds and start at the SEMI E37 defaults.
    /// </summary>
    public class HSMSParameters
    {
        public eHSMS_CONNECT_MODE ConnectionMode { get; set; } = eHSMS_CONNECT_MODE.PASSIVE;

        /// <summary>
        /// Address and port the passive side listens on.
        /// </summary>
        public string LocalIP { get; set; } = "127.0.0.1";

        public int LocalPort { get; set; } = 5000;

        /// <summary>
        /// Address and port the active side connects to.
        /// </summary>
        public string RemoteIP { get; set; } = "127.0.0.1";

        public int RemotePort { get; set; } = 5000;

        public short DeviceID { get; set; }

        public bool IsHost { get; set; }

        public int T3 { get; set; } = 45;

        public int T5 { get; set; } = 10;

        public int T6 { get; set; } = 5;

        public int T7 { get; set; } = 10;

        public int T8 { get; set; } = 5;

        /// <summary>
        /// Seconds between link tests; 0 sends none.
        /// </summary>
        public int LinkTest { get; set; } = 60;
    }
}
