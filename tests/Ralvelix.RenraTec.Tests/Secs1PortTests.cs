/*
 * Exercises SECS-I ports over a real pair of linked serial devices named by environment variables.
 * Most tests open a host and an equipment port and watch both through PortEvents recorders. Others
 * put the test itself on end B as a raw SerialPort, writing and reading single control bytes so
 * that timeouts, NAKs and retries can be driven exactly. xUnit creates a new instance for each
 * test, so the fields hold only that test's ports, and Dispose closes them. The last test checks
 * block splitting by calling the sender's private SplitIntoBlocks through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using BackgroundWorkers;
using Buffering;
using SecsSession;
using Messaging;
using Ralvelix.RenraTec;
using SecsSerialDriver;
using Xunit;

namespace Ralvelix.RenraTec.Tests
{
    /// <summary>
    /// Two SECS-I ports on the two ends of the serial line pair that stubs/serial/with-serial-pair.sh
    /// makes: a host port on SECS_SERIAL_A and an equipment port on SECS_SERIAL_B.
    /// </summary>
    public class Secs1PortTests : IDisposable
    {
        private SECSPort m_equipment;
        private SECSPort m_host;
        private PortEvents m_equipmentEvents;
        private PortEvents m_hostEvents;

        /// <summary>
        /// Fails the test with a hint when the device variable is empty, rather than opening a port
        /// with no device.
        /// </summary>
        private static SECSPort CreatePort(string name, string variable, eSECS1_MS side)
        {
            string device = Environment.GetEnvironmentVariable(variable);
            Assert.False(string.IsNullOrEmpty(device), variable + " is not set: run the tests through stubs/serial/with-serial-pair.sh");
            SECSPort port = new SECSPort(name);
            port.PortType = eSECS_PORT_TYPE.SECS1;
            port.Secs1Parameters.SerialPort = device;
            port.Secs1Parameters.MasterSlave = side;
            return port;
        }

        /// <summary>
        /// setHost runs before the recorder is attached and before OpenPort, so timer or retry
        /// settings are in place when the port starts; the host is opened first.
        /// </summary>
        private void Open(string name, Action<SECSPort> setHost = null)
        {
            m_host = CreatePort("SECS1_HOST_" + name, "SECS_SERIAL_A", eSECS1_MS.HOST);
            setHost?.Invoke(m_host);
            m_hostEvents = new PortEvents(m_host);
            m_equipment = CreatePort("SECS1_EQP_" + name, "SECS_SERIAL_B", eSECS1_MS.EQP);
            m_equipmentEvents = new PortEvents(m_equipment);
            m_host.OpenPort();
            m_equipment.OpenPort();
        }

        /// <summary>
        /// Opens a host port on SECS_SERIAL_A whose peer is the test itself, on the returned end B.
        /// </summary>
        private SerialPort OpenHostOnBareLine(string name, Action<SECSPort> setHost)
        {
            m_host = CreatePort("SECS1_HOST_" + name, "SECS_SERIAL_A", eSECS1_MS.HOST);
            setHost(m_host);
            m_hostEvents = new PortEvents(m_host);
            // The 5 second read timeout makes ReadByte throw rather than block forever if the host
            // never sends the expected byte.
            SerialPort line = new SerialPort(Environment.GetEnvironmentVariable("SECS_SERIAL_B"));
            line.ReadTimeout = 5000;
            line.Open();
            m_host.OpenPort();
            return line;
        }

        public void Dispose()
        {
            // Either port may be null, because some tests open only the host and one test clears
            // it after closing.
            m_host?.ClosePort();
            m_equipment?.ClosePort();
        }

        [Fact]
        public void PrimaryWithWBitIsRepliedAndMatchedBySystemBytes()
        {
            Open("S1F1");
            m_equipmentEvents.ReplyWithS1F2(m_equipment);
            SECSTransaction sent = PortEvents.S1F1();
            m_host.Send(sent);

            var primary = m_equipmentEvents.WaitFor(SECSEventType.PrimaryRcvd);
            Assert.NotNull(primary);
            Assert.True(primary.Transaction.Primary.WBit);
            Assert.NotNull(m_hostEvents.WaitFor(SECSEventType.PrimarySent));
            Assert.NotNull(m_equipmentEvents.WaitFor(SECSEventType.SecondarySent));
            var reply = m_hostEvents.WaitFor(SECSEventType.SecondaryRcvd);
            Assert.NotNull(reply);
            // The reply is delivered on the very transaction object that was sent, and its
            // secondary carries the primary's system bytes.
            Assert.Same(sent, reply.Transaction);
            Assert.Equal(sent.Primary.SystemBytes, reply.Transaction.Secondary.SystemBytes);
            Assert.Equal("TOOL-7", reply.Transaction.Secondary.Root.Item(1).Value);
            Assert.Equal("2.1", reply.Transaction.Secondary.Root.Item(2).Value);
        }

        [Fact]
        public void MessageLongerThanOneBlockArrivesWhole()
        {
            Open("MULTI");
            // 500 characters plus 40 four-byte numbers exceed the 244 data bytes of one block, so
            // the message must be split and reassembled.
            string text = new string('x', 500);
            uint[] numbers = new uint[40];
            for (int i = 0; i < numbers.Length; i++)
            {
                numbers[i] = (uint)(i * 1000003);
            }
            SECSItem list = new SECSItem(eSECS_FORMAT.LIST);
            list.Add(new SECSItem(eSECS_FORMAT.ASCII) { Value = text });
            list.Add(new SECSItem(eSECS_FORMAT.U4) { Value = numbers });
            SECSTransaction transaction = new SECSTransaction("S6F11", "Event Report");
            transaction.Primary = new SECSMessage { Stream = 6, Function = 11, Root = list };
            m_host.Send(transaction);

            var received = m_equipmentEvents.WaitFor(SECSEventType.PrimaryRcvd);
            Assert.NotNull(received);
            SECSItem root = received.Transaction.Primary.Root;
            Assert.Equal(text, root.Item(1).Value);
            Assert.Equal(numbers, root.Item(2).Value);
            Assert.NotNull(m_hostEvents.WaitFor(SECSEventType.PrimarySent));
        }

        [Fact]
        public void UnansweredPrimaryReportsT3TimeOut()
        {
            // The equipment is given no reply handler, so the primary goes unanswered and the
            // host's 2 second T3 runs out.
            Open("T3", host => host.Secs1Parameters.T3 = 2);
            SECSTransaction transaction = PortEvents.S1F1();
            m_host.Send(transaction);

            Assert.NotNull(m_equipmentEvents.WaitFor(SECSEventType.PrimaryRcvd));
            var timeout = m_hostEvents.WaitFor(e => e.Type == SECSEventType.Error && e.Error == SECSErrors.T3TimeOut);
            Assert.NotNull(timeout);
            Assert.Same(transaction, timeout.Transaction);
        }

        [Fact]
        public void SilentLineBidsAgainOnT2UntilTheRetriesRunOut()
        {
            using SerialPort line = OpenHostOnBareLine("T2", host => host.Secs1Parameters.T2 = 0.5);
            SECSTransaction transaction = PortEvents.S1F1();
            m_host.Send(transaction);

            var timeout = m_hostEvents.WaitFor(e => e.Type == SECSEventType.Error && e.Error == SECSErrors.T2TimeOut);
            Assert.NotNull(timeout);
            Assert.Same(transaction, timeout.Transaction);
            byte[] received = new byte[line.BytesToRead];
            line.Read(received, 0, received.Length);
            // The silent end never answers an ENQ, so the host bids four times in all and never
            // sends a block.
            Assert.Equal(new byte[] { 0x05, 0x05, 0x05, 0x05 }, received);
        }

        [Fact]
        public void LineIsFreeAgainAfterAT1TimeoutOrTheLastNak()
        {
            using SerialPort line = OpenHostOnBareLine("FREE", host => host.Secs1Parameters.RetryCount = 1);
            const byte enq = 0x05, eot = 0x04, nak = 0x15;
            // Reads the length byte and then that many bytes plus the two checksum bytes; the
            // returned array leaves out the length byte, so two sends can be compared as a whole.
            byte[] Block()
            {
                byte[] block = new byte[line.ReadByte() + 2];
                for (int i = 0; i < block.Length; i++) block[i] = (byte)line.ReadByte();
                return block;
            }

            // A block that stops after its first bytes is refused once T1 runs out.
            line.Write(new[] { enq }, 0, 1);
            Assert.Equal(eot, line.ReadByte());
            // The length byte says 10, but only two bytes follow, so the host waits out T1 and
            // answers with NAK.
            line.Write(new byte[] { 10, 0, 0 }, 0, 3);
            Assert.Equal(nak, line.ReadByte());
            Assert.NotNull(m_hostEvents.WaitFor(e => e.Error == SECSErrors.T1TimeOut));
            // A fresh ENQ being answered with EOT shows that the line is free again after the T1
            // failure; the complete block is then acknowledged with 0x06.
            line.Write(new[] { enq }, 0, 1);
            Assert.Equal(eot, line.ReadByte());
            line.Write(new byte[] { 10, 0, 0, 1, 1, 0x80, 1, 0, 0, 0, 0, 0, 0x83 }, 0, 13);
            Assert.Equal(0x06, line.ReadByte());

            // A refused block is bid for and sent again while retries remain.
            SECSTransaction transaction = PortEvents.S1F1();
            m_host.Send(transaction);
            Assert.Equal(enq, line.ReadByte());
            line.Write(new[] { eot }, 0, 1);
            byte[] first = Block();
            line.Write(new[] { nak }, 0, 1);
            Assert.Equal(enq, line.ReadByte());
            line.Write(new[] { eot }, 0, 1);
            Assert.Equal(first, Block());
            line.Write(new[] { nak }, 0, 1);
            Assert.Same(transaction, m_hostEvents.WaitFor(e => e.Error == SECSErrors.RcvdNAK).Transaction);
            // After the last NAK the host again accepts a bid from the other end.
            line.Write(new[] { enq }, 0, 1);
            Assert.Equal(eot, line.ReadByte());
        }

        [Fact]
        public void ListenerMayWaitForTheReplyToItsSend()
        {
            Open("WAIT");
            m_equipmentEvents.ReplyWithS1F2(m_equipment);
            bool replied = false;
            m_hostEvents.OnEvent = (type, transaction) =>
            {
                if (type == SECSEventType.PrimarySent)
                {
                    // This blocks the PrimarySent callback for up to 5 seconds; replied becomes
                    // true only if the reply is taken in while the callback is still waiting.
                    replied = SpinWait.SpinUntil(() => transaction.Secondary != null, 5000);
                }
            };
            m_host.Send(PortEvents.S1F1());

            Assert.NotNull(m_hostEvents.WaitFor(SECSEventType.SecondaryRcvd));
            Assert.True(replied);
        }

        [Fact]
        public void PortThatCannotOpenStopsItsWorkers()
        {
            m_host = CreatePort("SECS1_MISSING", "SECS_SERIAL_A", eSECS1_MS.HOST);
            // A device path that cannot exist makes OpenPort throw; the port must still report
            // PortNotOpen.
            m_host.Secs1Parameters.SerialPort = "/dev/secs-missing";
            m_hostEvents = new PortEvents(m_host);
            Assert.ThrowsAny<Exception>(() => m_host.OpenPort());

            Assert.NotNull(m_hostEvents.WaitFor(e => e.Error == SECSErrors.PortNotOpen));
            BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            // Reads private fields by name to reach the serial connection and its three background
            // workers, none of which may still be running after the failed open.
            SecsSerialConnection connection = (SecsSerialConnection)typeof(SECSPort).GetField("m_Secs1", field).GetValue(m_host);
            foreach (string worker in new[] { "m_sender", "m_monitor", "m_dispatcher" })
            {
                Assert.False(((BackgroundTaskBase)typeof(SecsSerialConnection).GetField(worker, field).GetValue(connection)).IsRunning);
            }
            m_host.ClosePort();
            // Cleared so that Dispose does not close this port a second time.
            m_host = null;
        }

        [Fact]
        public void SplitIntoBlocksFollowsTheBlockRules()
        {
            SECSItem body = new SECSItem(eSECS_FORMAT.BINARY) { Value = new byte[600] };
            SECSMessage message = new SECSMessage { Stream = 6, Function = 11, Root = body };
            // The 600-byte binary item encodes as a format byte, two length bytes and the data,
            // 603 bytes, after a 10-byte header and a 4-byte length, giving 617.
            byte[] encoded = new SecsEncoder(message).Encode(0, false, 0x01020304);
            Assert.Equal(4 + 10 + 603, encoded.Length);

            MessageSender sender = new MessageSender("split", null);
            MethodInfo split = typeof(MessageSender).GetMethod("SplitIntoBlocks", BindingFlags.NonPublic | BindingFlags.Instance);
            var blocks = new List<DataBuffer>((Queue<DataBuffer>)split.Invoke(sender, new object[] { encoded }));

            // The 10-byte header goes into every block, so the 603 body bytes split as 244, 244
            // and 115, and each block's length is its data plus 10.
            Assert.Equal(3, blocks.Count);
            int[] dataLengths = { 244, 244, 115 };
            for (int i = 0; i < blocks.Count; i++)
            {
                byte[] header = blocks[i].GetHeader().ToArray();
                byte[] data = blocks[i].DataItem.ToArray();
                Assert.Equal(dataLengths[i], data.Length);
                Assert.Equal(dataLengths[i] + 10, blocks[i].GetLength());
                // Header byte 5 carries the block number from 1, the top bit of byte 4 is set only
                // on the last block, and bytes 6 to 9 repeat the system bytes given to Encode.
                Assert.Equal(i + 1, header[5]);
                Assert.Equal(i == blocks.Count - 1 ? 0x80 : 0, header[4] & 0x80);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, header[6..10]);

                // The checksum is the plain sum of all header and data bytes, written as two
                // bytes, high byte first.
                int sum = 0;
                foreach (byte b in header) sum += b;
                foreach (byte b in data) sum += b;
                Assert.Equal(new byte[] { (byte)(sum >> 8), (byte)sum }, blocks[i].GetChecksum().ToArray());
            }
        }
    }
}
