/*
 * Builds a TransactionStore that defines S1F1, with its S1F2 reply, and an S2F41 whose root is an
 * ASCII item named RCMD, then hands it to the ports through Library. Over a live port pair the
 * tests check three things. A received message takes its definition's names only when its items
 * match. An equipment port with IsS9FxCheck answers bad messages and its own T3 with S9 notices,
 * while a host port sends none. Each port logs into its own folder, filtered by its level.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ralvelix.RenraTec;
using Xunit;

namespace Ralvelix.RenraTec.Tests
{
    /// <summary>
    /// The message library, the S9 notices and the logs through two HSMS ports on loopback.
    /// </summary>
    public class LibraryPortTests : HsmsPortPair
    {
        /// <summary>
        /// Each call builds a new store, so every port gets its own.
        /// </summary>
        private static TransactionStore Library()
        {
            TransactionStore library = new TransactionStore("LIB", "");
            SECSTransaction areYouThere = new SECSTransaction("S1F1", "");
            areYouThere.Primary = new SECSMessage("AreYouThere", "") { Stream = 1, Function = 1, WBit = true };
            areYouThere.Secondary = PortEvents.S1F2();
            library.ApplyTransaction(areYouThere);
            SECSTransaction command = new SECSTransaction("S2F41", "");
            command.Primary = new SECSMessage("HostCommand", "remote command")
            {
                Stream = 2,
                Function = 41,
                WBit = true,
                Root = new SECSItem(eSECS_FORMAT.ASCII, "RCMD", "command name") { Length = 10 }
            };
            library.ApplyTransaction(command);
            return library;
        }

        /// <summary>
        /// Every primary built here has the W-bit set; root may be null.
        /// </summary>
        private static SECSTransaction Primary(int stream, int function, SECSItem root = null)
        {
            SECSTransaction transaction = new SECSTransaction();
            transaction.Primary = new SECSMessage { Stream = stream, Function = function, WBit = true, Root = root };
            return transaction;
        }

        /// <summary>
        /// The S9 body is the offending message's 10-byte header. Byte 2 is its stream with the
        /// W-bit, for example 0x87 for S7F1, byte 3 is its function, and bytes 6 to 9 hold its
        /// system bytes, rebuilt big-endian by the shifts below.
        /// </summary>
        private static void AssertS9(PortEvents.Event s9, SECSTransaction offending)
        {
            Assert.NotNull(s9);
            byte[] header = (byte[])s9.Transaction.Primary.Root.Value;
            Assert.Equal(10, header.Length);
            Assert.Equal(offending.Primary.Stream | 0x80, header[2]);
            Assert.Equal(offending.Primary.Function, header[3]);
            Assert.Equal(offending.Primary.SystemBytes, (header[6] << 24) | (header[7] << 16) | (header[8] << 8) | header[9]);
        }

        /// <summary>
        /// Matches an S9 primary of the given function arriving at the port these events belong to.
        /// </summary>
        private PortEvents.Event WaitForS9(PortEvents events, int function, int milliseconds = 15000)
        {
            return events.WaitFor(e => e.Type == SECSEventType.PrimaryRcvd && e.Transaction.Primary.Stream == 9 && e.Transaction.Primary.Function == function, milliseconds);
        }

        [Fact]
        public void ReceivedMessageTakesItsDefinitionOrFailsTheFormatCheck()
        {
            Open(15201, eqp => eqp.Library = Library());
            // ASCII "START" fits the RCMD definition, so the equipment gives the message and its
            // root the names and descriptions from the library.
            m_host.Send(Primary(2, 41, new SECSItem(eSECS_FORMAT.ASCII) { Value = "START" }));
            var matched = m_equipmentEvents.WaitFor(SECSEventType.PrimaryRcvd);
            Assert.True(matched.Transaction.Primary.FormatOK);
            Assert.Equal("HostCommand", matched.Transaction.Primary.Name);
            Assert.Equal("remote command", matched.Transaction.Primary.Description);
            Assert.Equal("RCMD", matched.Transaction.Primary.Root.Name);
            Assert.Equal("command name", matched.Transaction.Primary.Root.Description);

            // A U1 root does not fit the ASCII definition. This equipment has no S9 check, so the
            // message is still delivered, with FormatOK false and no name.
            m_host.Send(Primary(2, 41, new SECSItem(eSECS_FORMAT.U1) { Value = 1 }));
            var unmatched = m_equipmentEvents.WaitFor(e => e.Type == SECSEventType.PrimaryRcvd && e != matched);
            Assert.False(unmatched.Transaction.Primary.FormatOK);
            Assert.Equal("", unmatched.Transaction.Primary.Name);
        }

        [Fact]
        public void EquipmentAnswersBadMessagesWithS9AndTheHostDoesNot()
        {
            // Both ports carry the library and the S9 check, but only the equipment, the non-host
            // side, answers with S9 notices. Its T3 of 2 seconds keeps the timeout step short.
            Open(15202, eqp =>
            {
                eqp.Library = Library();
                eqp.IsS9FxCheck = true;
                eqp.HsmsParameters.T3 = 2;
            }, host =>
            {
                host.Library = Library();
                host.IsS9FxCheck = true;
            });

            SECSTransaction unknownStream = Primary(7, 1);
            // Stream 7 has no definition, so S9F3 goes back and the equipment raises
            // UnrecognizedStreamType.
            m_host.Send(unknownStream);
            AssertS9(WaitForS9(m_hostEvents, 3), unknownStream);
            Assert.NotNull(m_equipmentEvents.WaitFor(e => e.Error == SECSErrors.UnrecognizedStreamType));

            // Stream 1 is known but function 5 is not, so S9F5 goes back with
            // UnrecognizedFunctionType.
            SECSTransaction unknownFunction = Primary(1, 5);
            m_host.Send(unknownFunction);
            AssertS9(WaitForS9(m_hostEvents, 5), unknownFunction);
            Assert.NotNull(m_equipmentEvents.WaitFor(e => e.Error == SECSErrors.UnrecognizedFunctionType));

            // S2F41 with a U1 root fails the format check, giving S9F7 and IllegalData; none of
            // the three bad messages reaches PrimaryRcvd.
            SECSTransaction badFormat = Primary(2, 41, new SECSItem(eSECS_FORMAT.U1) { Value = 1 });
            m_host.Send(badFormat);
            AssertS9(WaitForS9(m_hostEvents, 7), badFormat);
            Assert.NotNull(m_equipmentEvents.WaitFor(e => e.Error == SECSErrors.IllegalData));
            Assert.Null(m_equipmentEvents.WaitFor(SECSEventType.PrimaryRcvd, 100));

            // The host never answers, so the equipment's T3 expires.
            SECSTransaction unanswered = PortEvents.S1F1();
            // The host has no answering handler, so after T3 the equipment reports T3TimeOut and
            // sends S9F9 carrying the header of the unanswered S1F1.
            m_equipment.Send(unanswered);
            AssertS9(WaitForS9(m_hostEvents, 9), unanswered);
            Assert.NotNull(m_equipmentEvents.WaitFor(e => e.Error == SECSErrors.T3TimeOut));

            // The host receives the unknown S7F1 but, as the host side, sends no S9, so nothing
            // arrives at the equipment as a primary within a second.
            m_equipment.Send(Primary(7, 1));
            Assert.NotNull(m_hostEvents.WaitFor(e => e.Type == SECSEventType.PrimaryRcvd && e.Transaction.Primary.Stream == 7));
            Assert.Null(m_equipmentEvents.WaitFor(e => e.Type == SECSEventType.PrimaryRcvd, 1000));
        }

        [Fact]
        public void EachPortLogsIntoItsOwnFolderAtItsLevel()
        {
            // A GUID gives a fresh directory, so files from earlier runs cannot count.
            string directory = Path.Combine(Path.GetTempPath(), "secs-logs-" + Guid.NewGuid().ToString("N"));
            Open(15203, eqp =>
            {
                eqp.LogDirectory = directory;
                // The equipment logs from DEBUG up; the host logs only from SECSII, the warning
                // level, up.
                eqp.LogLevel = eLOG_LEVEL.DEBUG;
            }, host =>
            {
                host.LogDirectory = directory;
                host.LogLevel = eLOG_LEVEL.SECSII;
            });
            m_host.Send(PortEvents.S1F1());
            Assert.NotNull(m_equipmentEvents.WaitFor(SECSEventType.PrimaryRcvd));
            // Gives the loggers time to write before the file sizes are summed.
            Thread.Sleep(200);

            // A level folder lies at directory, then the port's name, then a name from
            // GetResourceString; Written sums the sizes of the files inside one.
            string Level(SECSPort port, int folder) => Path.Combine(directory, port.Name, ResourceCrypto.ResourceDecryptor.GetResourceString(folder));
            long Written(string folder) => Directory.GetFiles(folder).Sum(f => new FileInfo(f).Length);
            const int information = 20096;
            const int warning = 20110;

            // Four level folders exist under the host's folder even at SECSII.
            Assert.Equal(4, Directory.GetDirectories(Path.Combine(directory, m_host.Name)).Length);
            Assert.True(Written(Level(m_host, warning)) > 0);
            // At SECSII the host writes warnings but nothing at the information level, while the
            // DEBUG equipment writes both.
            Assert.Equal(0, Written(Level(m_host, information)));
            Assert.True(Written(Level(m_equipment, information)) > 0);
            Assert.True(Written(Level(m_equipment, warning)) > 0);
        }
    }
}
