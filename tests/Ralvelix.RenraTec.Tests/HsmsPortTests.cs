/*
 * Each test opens a port pair on its own TCP port through HsmsPortPair.Open, or for one test a
 * bare equipment port. It drives the pair with Send or a raw TcpClient and checks the events
 * PortEvents records on each side, using WaitFor's null result to prove that an event did not
 * come. The checks cover reply matching by system bytes, the reply event, T3, S9F1 on a device id
 * mismatch, and disconnect reports.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Ralvelix.RenraTec;
using Xunit;

namespace Ralvelix.RenraTec.Tests
{
    public class HsmsPortTests : HsmsPortPair
    {
        [Fact]
        public void PrimaryWithWBitIsRepliedAndTheReplyItemsArrive()
        {
            Open(15101);
            m_equipmentEvents.ReplyWithS1F2(m_equipment);
            m_host.Send(PortEvents.S1F1());

            var primary = m_equipmentEvents.WaitFor(SECSEventType.PrimaryRcvd);
            Assert.True(primary.Transaction.Primary.WBit);
            Assert.Equal(1, primary.Transaction.Primary.Function);
            Assert.NotNull(m_hostEvents.WaitFor(SECSEventType.PrimarySent));
            Assert.NotNull(m_equipmentEvents.WaitFor(SECSEventType.SecondarySent));
            var reply = m_hostEvents.WaitFor(SECSEventType.SecondaryRcvd);
            Assert.NotNull(reply);
            SECSMessage secondary = reply.Transaction.Secondary;
            Assert.Equal(2, secondary.Function);
            // SECSPort.Reply copies the primary's system bytes into the secondary, so both sides
            // see the same value.
            Assert.Equal(primary.Transaction.Primary.SystemBytes, secondary.SystemBytes);
            Assert.Equal(2, secondary.Root.ItemCount);
            Assert.Equal("TOOL-7", secondary.Root.Item(1).Value);
            Assert.Equal("2.1", secondary.Root.Item(2).Value);
        }

        [Fact]
        public void ReplyEventWakesTheSenderInsteadOfAnEvent()
        {
            Open(15102);
            m_equipmentEvents.ReplyWithS1F2(m_equipment);
            SECSTransaction transaction = PortEvents.S1F1();
            ManualResetEvent replied = new ManualResetEvent(false);
            // With a reply event set, the host's connection signals it and fills Secondary instead
            // of raising SecondaryRcvd; the last assert checks for half a second that no such
            // event came.
            transaction.SetReplyEvent(replied);
            m_host.Send(transaction);

            Assert.True(replied.WaitOne(15000));
            Assert.Equal("TOOL-7", transaction.Secondary.Root.Item(1).Value);
            Assert.Null(m_hostEvents.WaitFor(SECSEventType.SecondaryRcvd, 500));
        }

        [Fact]
        public void UnansweredPrimaryReportsT3TimeOut()
        {
            // T3 drops from 45 to 2 seconds on the host only. The equipment gets no answering
            // handler here, so the S1F1 goes unanswered and the error comes after about two
            // seconds.
            Open(15103, null, host => host.HsmsParameters.T3 = 2);
            SECSTransaction transaction = PortEvents.S1F1();
            m_host.Send(transaction);

            var timeout = m_hostEvents.WaitFor(e => e.Type == SECSEventType.Error && e.Error == SECSErrors.T3TimeOut);
            Assert.NotNull(timeout);
            Assert.Same(transaction, timeout.Transaction);
            // After a T3 the transaction keeps a null Secondary.
            Assert.Null(transaction.Secondary);
        }

        [Fact]
        public void EquipmentAnswersAnotherDeviceIdWithS9F1()
        {
            // The equipment is device 1 and has the S9 check on, while the host sends as device 2.
            // The equipment therefore refuses the S1F1 with UnrecognizedDeviceID and answers it
            // with S9F1.
            Open(15104, eqp =>
            {
                eqp.HsmsParameters.DeviceID = 1;
                eqp.IsS9FxCheck = true;
            }, host => host.HsmsParameters.DeviceID = 2);
            m_host.Send(PortEvents.S1F1());

            var error = m_equipmentEvents.WaitFor(SECSEventType.Error);
            Assert.Equal(SECSErrors.UnrecognizedDeviceID, error.Error);
            // A refused event never reaches SECSEvent, so no PrimaryRcvd shows up within 200 ms.
            Assert.Null(m_equipmentEvents.WaitFor(SECSEventType.PrimaryRcvd, 200));
            var s9 = m_hostEvents.WaitFor(e => e.Type == SECSEventType.PrimaryRcvd && e.Transaction.Primary.Stream == 9);
            Assert.NotNull(s9);
            Assert.Equal(1, s9.Transaction.Primary.Function);
            byte[] header = (byte[])s9.Transaction.Primary.Root.Value;
            // The S9F1 body is the offending header: bytes 0 and 1 hold device id 2, byte 2 is
            // stream 1 with the W-bit 0x80 set (0x81), and byte 3 is function 1.
            Assert.Equal(new byte[] { 0, 2, 0x81, 1 }, header[0..4]);
        }

        [Fact]
        public void PeerThatDropsTheLinkMidHeaderOrMidBodyIsReportedDisconnected()
        {
            // No ConnectionMode is set, so the port stays passive by default and a bare TcpClient
            // takes the host's part; m_host stays null and Dispose skips it.
            m_equipment = new SECSPort("HSMS_EQP_15107");
            m_equipment.HsmsParameters.LocalPort = 15107;
            m_equipment.HsmsParameters.T5 = 1;
            m_equipmentEvents = new PortEvents(m_equipment);
            m_equipment.OpenPort();
            byte[] selectRequest = { 0, 0, 0, 10, 255, 255, 0, 0, 0, 1, 0, 0, 0, 1 };
            // The port listens again T5 after a link ends.
            static TcpClient Connect()
            {
                // Attempts 0 to 49 swallow the refusal and sleep 100 ms each. The next failure is
                // not caught and fails the test, so the port gets about five seconds to listen
                // again.
                for (int attempt = 0; ; attempt++)
                {
                    try { return new TcpClient("127.0.0.1", 15107); }
                    catch (SocketException) when (attempt < 50) { Thread.Sleep(100); }
                }
            }
            PortEvents.Event connected = null;
            PortEvents.Event dropped = null;
            // Two passes run on one listening port: the first closes the link with nothing more
            // written, and the second writes six more bytes before closing.
            foreach (byte[] last in new[] { new byte[0], new byte[] { 0, 0, 0, 20, 0, 0 } })
            {
                // Keeping the events of the previous pass lets the predicates skip them, so each
                // pass waits for its own connect and its own drop.
                PortEvents.Event connectedBefore = connected;
                PortEvents.Event droppedBefore = dropped;
                using (TcpClient peer = Connect())
                {
                    // The select request written first is what the equipment reports as
                    // HSMSConnected before the peer goes away.
                    peer.GetStream().Write(selectRequest);
                    connected = m_equipmentEvents.WaitFor(e => e.Type == SECSEventType.HSMSConnected && e != connectedBefore);
                    Assert.NotNull(connected);
                    peer.GetStream().Write(last);
                }
                dropped = m_equipmentEvents.WaitFor(e => e.Type == SECSEventType.HSMSDisconnected && e != droppedBefore, 8000);
                Assert.NotNull(dropped);
            }
        }

        [Fact]
        public void ClosePortSeparatesAndThePeerReportsDisconnected()
        {
            Open(15105);
            m_host.ClosePort();
            // Setting m_host to null keeps Dispose from closing the host port a second time.
            m_host = null;
            Assert.NotNull(m_equipmentEvents.WaitFor(SECSEventType.HSMSDisconnected));
        }
    }
}
