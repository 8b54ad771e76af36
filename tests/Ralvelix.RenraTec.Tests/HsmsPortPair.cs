/*
 * Gives each test class a connected pair of HSMS ports on loopback. Open builds a passive
 * equipment port that listens on the given TCP port and an active host port that dials it, lets
 * the caller adjust each one before it is opened, and returns only after both ports report
 * HSMSConnected. Dispose closes whichever ports are still set, so a test that closes a port
 * itself, or never creates one, leaves that field null.
 */
using System;
using Ralvelix.RenraTec;
using Xunit;

namespace Ralvelix.RenraTec.Tests
{
    /// <summary>
    /// Two SECSPorts on loopback: a passive equipment port and an active host port.
    /// </summary>
    public abstract class HsmsPortPair : IDisposable
    {
        protected SECSPort m_equipment;
        protected SECSPort m_host;
        protected PortEvents m_equipmentEvents;
        protected PortEvents m_hostEvents;

        protected void Open(int tcpPort, Action<SECSPort> setEquipment = null, Action<SECSPort> setHost = null)
        {
            m_equipment = new SECSPort("HSMS_EQP_" + tcpPort);
            m_equipment.HsmsParameters.ConnectionMode = eHSMS_CONNECT_MODE.PASSIVE;
            m_equipment.HsmsParameters.LocalPort = tcpPort;
            m_equipment.HsmsParameters.T5 = 1;
            // The hooks run after the defaults, so they can override T5 or the ports. They also
            // run before OpenPort, which reads Library, LogLevel and LogDirectory.
            setEquipment?.Invoke(m_equipment);
            m_equipmentEvents = new PortEvents(m_equipment);

            m_host = new SECSPort("HSMS_HOST_" + tcpPort);
            m_host.HsmsParameters.ConnectionMode = eHSMS_CONNECT_MODE.ACTIVE;
            m_host.HsmsParameters.IsHost = true;
            m_host.HsmsParameters.RemotePort = tcpPort;
            m_host.HsmsParameters.T5 = 1;
            setHost?.Invoke(m_host);
            m_hostEvents = new PortEvents(m_host);

            m_equipment.OpenPort();
            m_host.OpenPort();
            // WaitFor yields null when the event does not come in time, so a pair that fails to
            // connect fails the test here.
            Assert.NotNull(m_hostEvents.WaitFor(SECSEventType.HSMSConnected));
            Assert.NotNull(m_equipmentEvents.WaitFor(SECSEventType.HSMSConnected));
        }

        public void Dispose()
        {
            m_host?.ClosePort();
            m_equipment?.ClosePort();
        }
    }
}
