using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using Buffering;
using MacQ8EgitMAtcHJ40yM;
using Messaging;
using Ralvelix.RenraTec;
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

        public void Dispose()
        {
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
            Assert.Same(sent, reply.Transaction);
            Assert.Equal(sent.Primary.SystemBytes, reply.Transaction.Secondary.SystemBytes);
            Assert.Equal("TOOL-7", reply.Transaction.Secondary.Root.Item(1).Value);
            Assert.Equal("2.1", reply.Transaction.Secondary.Root.Item(2).Value);
        }

        [Fact]
        public void MessageLongerThanOneBlockArrivesWhole()
        {
            Open("MULTI");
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
            m_host = CreatePort("SECS1_HOST_T2", "SECS_SERIAL_A", eSECS1_MS.HOST);
            m_host.Secs1Parameters.T2 = 0.5;
            m_hostEvents = new PortEvents(m_host);
            using SerialPort line = new SerialPort(Environment.GetEnvironmentVariable("SECS_SERIAL_B"));
            line.Open();
            m_host.OpenPort();
            SECSTransaction transaction = PortEvents.S1F1();
            m_host.Send(transaction);

            var timeout = m_hostEvents.WaitFor(e => e.Type == SECSEventType.Error && e.Error == SECSErrors.T2TimeOut);
            Assert.NotNull(timeout);
            Assert.Same(transaction, timeout.Transaction);
            byte[] received = new byte[line.BytesToRead];
            line.Read(received, 0, received.Length);
            Assert.Equal(new byte[] { 0x05, 0x05, 0x05, 0x05 }, received);
        }

        [Fact]
        public void SplitIntoBlocksFollowsTheBlockRules()
        {
            SECSItem body = new SECSItem(eSECS_FORMAT.BINARY) { Value = new byte[600] };
            SECSMessage message = new SECSMessage { Stream = 6, Function = 11, Root = body };
            byte[] encoded = new SecsEncoder(message).Encode(0, false, 0x01020304);
            Assert.Equal(4 + 10 + 603, encoded.Length);

            MessageSender sender = new MessageSender("split", null);
            MethodInfo split = typeof(MessageSender).GetMethod("SplitIntoBlocks", BindingFlags.NonPublic | BindingFlags.Instance);
            var blocks = new List<DataBuffer>((Queue<DataBuffer>)split.Invoke(sender, new object[] { encoded }));

            Assert.Equal(3, blocks.Count);
            int[] dataLengths = { 244, 244, 115 };
            for (int i = 0; i < blocks.Count; i++)
            {
                byte[] header = blocks[i].GetTrailer().ToArray();
                byte[] data = blocks[i].DataItem.ToArray();
                Assert.Equal(dataLengths[i], data.Length);
                Assert.Equal(dataLengths[i] + 10, blocks[i].GetSequenceNumber());
                Assert.Equal(i + 1, header[5]);
                Assert.Equal(i == blocks.Count - 1 ? 0x80 : 0, header[4] & 0x80);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, header[6..10]);

                int sum = 0;
                foreach (byte b in header) sum += b;
                foreach (byte b in data) sum += b;
                Assert.Equal(new byte[] { (byte)(sum >> 8), (byte)sum }, blocks[i].GetHeader().ToArray());
            }
        }
    }
}
