using System;
using Devices;
using Logging;
using SecsConversationMonitoring;
using SecsHsmsClient;
using SecsSerialDriver;
using Serilog.Core;

namespace Ralvelix.RenraTec
{
    public delegate void SECSEventHandler(SECSEventType eventType, SECSTransaction transaction, SECSErrors error, string text);

    /// <summary>
    /// The port a caller creates and opens: an HSMS connection or a SECS-I line, chosen by
    /// PortType, with its S9 checks and its own log. Every event of the connection passes
    /// SecsConversationMonitor.HandleEvent before it reaches SECSEvent.
    /// </summary>
    public class SECSPort
    {
        private readonly string m_Name;
        private HsmsConnection m_Hsms;
        private SecsSerialConnection m_Secs1;
        private SecsConversationMonitor m_Monitor;

        /// <summary>
        /// When true, ASCII values are padded with spaces up to the item's Length.
        /// </summary>
        public static bool SetAsciiValueAutoFillSpace { get; set; }

        /// <summary>
        /// Raised on worker threads for every event the port reports.
        /// </summary>
        public event SECSEventHandler SECSEvent;

        public SECSPort(string name)
        {
            m_Name = name;
            PortType = eSECS_PORT_TYPE.HSMS;
            HsmsParameters = new HSMSParameters();
            Secs1Parameters = new SECS1Parameters();
            LogLevel = eLOG_LEVEL.SECSII;
            LogDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        public string Name
        {
            get { return m_Name; }
        }

        public eSECS_PORT_TYPE PortType { get; set; }

        public HSMSParameters HsmsParameters { get; set; }

        public SECS1Parameters Secs1Parameters { get; set; }

        /// <summary>
        /// Message definitions for the format check and the S9 checks; set it before OpenPort.
        /// </summary>
        public SECSLibrary Library { get; set; }

        /// <summary>
        /// When true, an equipment port answers bad messages with S9 notices.
        /// </summary>
        public bool IsS9FxCheck { get; set; }

        /// <summary>
        /// Lowest level written to the port's log, read by OpenPort.
        /// </summary>
        public eLOG_LEVEL LogLevel { get; set; }

        /// <summary>
        /// The port logs into a folder named after it under this directory, read by OpenPort.
        /// </summary>
        public string LogDirectory { get; set; }

        /// <summary>
        /// The device id of the parameters in use.
        /// </summary>
        public short DeviceID
        {
            get { return PortType == eSECS_PORT_TYPE.HSMS ? HsmsParameters.DeviceID : Secs1Parameters.DeviceID; }
        }

        public void OpenPort()
        {
            LogSettings settings = new LogSettings();
            settings.Name = m_Name;
            settings.SetLogLevel(LogLevel);
            settings.SetLogDirectory(LogDirectory);
            Logger logger = LoggerManager.GetInstance().GetLogger(settings);

            m_Monitor = new SecsConversationMonitor(this);
            m_Monitor.SetLogger(logger);
            if (PortType == eSECS_PORT_TYPE.HSMS)
            {
                m_Hsms = new HsmsConnection(HsmsParameters, m_Name);
                m_Hsms.Library = Library;
                m_Hsms.SetLogger(logger);
                m_Hsms.AddEventHandler(OnConnectionEvent);
                m_Monitor.Start();
                m_Hsms.Start();
            }
            else
            {
                m_Secs1 = new SecsSerialConnection();
                m_Secs1.Name = m_Name;
                m_Secs1.SetParameters(Secs1Parameters);
                m_Secs1.Library = Library;
                m_Secs1.SetLogger(logger);
                m_Secs1.AddEventHandler(OnConnectionEvent);
                m_Monitor.Start();
                m_Secs1.Start();
            }
        }

        public void ClosePort()
        {
            if (PortType == eSECS_PORT_TYPE.HSMS)
            {
                m_Hsms.Terminate();
            }
            else
            {
                m_Secs1.Terminate();
            }
            m_Monitor.Stop();
        }

        /// <summary>
        /// Sends the transaction's primary; a reply to it comes back as SecondaryRcvd.
        /// </summary>
        public void Send(SECSTransaction transaction)
        {
            SECSMessage primary = transaction.Primary;
            primary.Transaction = transaction;
            if (PortType == eSECS_PORT_TYPE.HSMS)
            {
                m_Hsms.SendMessage(primary);
            }
            else
            {
                m_Secs1.SendMessage(primary);
            }
        }

        /// <summary>
        /// Sends the transaction's Secondary as the reply to its received Primary.
        /// </summary>
        public void Reply(SECSTransaction transaction)
        {
            SECSMessage reply = transaction.Secondary;
            reply.Transaction = transaction;
            reply.SystemBytes = transaction.Primary.SystemBytes;
            reply.SetDeviceId(transaction.Primary.GetDeviceId());
            if (PortType == eSECS_PORT_TYPE.HSMS)
            {
                m_Hsms.SendMessageDirect(reply);
            }
            else
            {
                m_Secs1.SendMessage(reply);
            }
        }

        internal void RaiseEvent(SECSEventType eventType, SECSTransaction transaction, SECSErrors error, string text)
        {
            SECSEvent?.Invoke(eventType, transaction, error, text);
        }

        private void OnConnectionEvent(SECSEventType eventType, SECSTransaction transaction, SECSErrors error, string text)
        {
            // When the monitor refuses an event, it has raised its own error already.
            if (m_Monitor.HandleEvent(eventType, transaction, error))
            {
                RaiseEvent(eventType, transaction, error, text);
            }
        }
    }
}
