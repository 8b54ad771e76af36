namespace Ralvelix.RenraTec
{
    /// <summary>
    /// Settings of a SECS-I port. Timers are in seconds and start at the SEMI E4 defaults.
    /// </summary>
    public class SECS1Parameters
    {
        /// <summary>
        /// Name of the serial device, as SerialPort takes it.
        /// </summary>
        public string SerialPort { get; set; } = "";

        public int Baudrate { get; set; } = 9600;

        public short DeviceID { get; set; }

        public eSECS1_MS MasterSlave { get; set; } = eSECS1_MS.HOST;

        public bool IsHost
        {
            get { return MasterSlave == eSECS1_MS.HOST; }
        }

        public double T1 { get; set; } = 0.5;

        public double T2 { get; set; } = 10;

        public int T3 { get; set; } = 45;

        public int T4 { get; set; } = 45;

        public int RetryCount { get; set; } = 3;
    }
}
