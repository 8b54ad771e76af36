/*
 * Runs each of the three SECS library stores through the same kinds of checks: saving to a
 * temporary XML file and loading it back, looking up transactions and messages as copies,
 * answering stream and function queries, and matching a received item against a stored pattern.
 * The stores keep different rules, and the tests pin each one down: how strictly list children are
 * counted, whether ASCII length is limited, and which pattern child a surplus child is checked
 * against. Tests that read constant descriptions call TestConstants.Install first, so that
 * Constant.getInstance() resolves the ACKC5 group. The last test sends a received message through
 * FormatCheckMrg against a library that holds two definitions of one stream and function.
 */
using System;
using System.IO;
using System.Linq;
using MessageHandlers;
using Ralvelix.RenraTec;
using SecsXmlStorage;
using Xunit;

namespace Ralvelix.RenraTec.Tests
{
    public class LibraryStoreTests
    {
        /// <summary>
        /// Builds an ASCII item whose Length defaults to 0 and which is not fixed unless asked; a
        /// null value gives a pattern item that carries only a format and a length.
        /// </summary>
        private static SECSItem Ascii(string name, string value, int length = 0, bool isFixed = false)
        {
            return new SECSItem(eSECS_FORMAT.ASCII, name) { Value = value, Length = length, Fixed = isFixed };
        }

        /// <summary>
        /// Children are added in argument order, and the tests read them back with 1-based Item(n),
        /// so Item(1) is the first child.
        /// </summary>
        private static SECSItem List(string name, int length, bool isFixed, params SECSItem[] children)
        {
            SECSItem list = new SECSItem(eSECS_FORMAT.LIST, name) { Length = length, Fixed = isFixed };
            foreach (SECSItem child in children)
            {
                list.Add(child);
            }
            return list;
        }

        private static SECSItem U1(string name, byte value)
        {
            return new SECSItem(eSECS_FORMAT.U1, name) { Value = value };
        }

        /// <summary>
        /// Holds a byte array rather than a single byte, so a FormatCheck comparison has to match
        /// every element.
        /// </summary>
        private static SECSItem U1s(string name, params byte[] values)
        {
            return new SECSItem(eSECS_FORMAT.U1, name) { Value = values };
        }

        /// <summary>
        /// Whatever name the transaction gets, its primary is always an S1F1 named AreYouThere with
        /// the WBit set and its secondary an S1F2 named OnLineData; the description is the name
        /// plus " description", which the round-trip test checks.
        /// </summary>
        private static SECSTransaction Transaction(string name, SECSItem primaryRoot, SECSItem secondaryRoot)
        {
            SECSTransaction transaction = new SECSTransaction(name, name + " description");
            transaction.Primary = new SECSMessage("AreYouThere", "primary") { Stream = 1, Function = 1, WBit = true, Root = primaryRoot };
            transaction.Secondary = new SECSMessage("OnLineData", "secondary") { Stream = 1, Function = 2, Root = secondaryRoot };
            return transaction;
        }

        /// <summary>
        /// A new GUID in "N" form makes each call's path unique, so the three saves in one test
        /// never overwrite each other; the files are not deleted afterwards.
        /// </summary>
        private static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), "secs-library-" + Guid.NewGuid().ToString("N") + ".xml");
        }

        [Fact]
        public void ConstantGivesValueDefaultAndEmptyForUnknownGroup()
        {
            TestConstants.Install();
            // Codes are looked up as strings within a named group; under the installed constants
            // "0" maps to "Accepted" and "9" to "Error", and an unknown group gives an empty
            // string rather than an exception.
            Assert.Equal("Accepted", Constant.getInstance().getConstantData("ACKC5", "0"));
            Assert.Equal("Error", Constant.getInstance().getConstantData("ACKC5", "9"));
            Assert.Equal("", Constant.getInstance().getConstantData("NO_SUCH_GROUP", "0"));
        }

        [Fact]
        public void EachStoreSavesAndLoadsItsLibrary()
        {
            // XmlTransactionStore keeps messages.
            XmlTransactionStore messages = new XmlTransactionStore("LIB", "message library");
            messages.AddMessage(new SECSMessage("AreYouThere", "primary") { Stream = 1, Function = 1, WBit = true });
            messages.AddMessage(new SECSMessage("OnLineData", "secondary")
            {
                Stream = 1,
                Function = 2,
                Root = List("DATA", 2, true, Ascii("MDLN", "TOOL"), List("INNER", 1, false, Ascii("SOFTREV", "2.1")))
            });
            string path = TempFile();
            messages.SaveTransaction(path);
            XmlTransactionStore loadedMessages = new XmlTransactionStore();
            // Validate both reads the file and reports success, and it fills the empty store that
            // was created without a name.
            Assert.True(loadedMessages.Validate(path));
            Assert.Equal("LIB", loadedMessages.Name);
            Assert.Equal(2, loadedMessages.Messages.Count);
            Assert.True(loadedMessages.Messages[0].WBit);
            // A message saved without a root comes back with a null Root, not an empty list.
            Assert.Null(loadedMessages.Messages[0].Root);
            SECSMessage reply = loadedMessages.Messages[1];
            Assert.Equal("OnLineData", reply.Name);
            Assert.Equal(2, reply.Function);
            Assert.Equal("DATA", reply.Root.Name);
            Assert.True(reply.Root.Fixed);
            Assert.Equal(2, reply.Root.Length);
            Assert.Equal("TOOL", reply.Root.Item("MDLN").Value);
            // Item(2) is the nested INNER list and its Item(1) is SOFTREV, so nesting survives the
            // round trip.
            Assert.Equal("2.1", reply.Root.Item(2).Item(1).Value);

            // TransactionStore keeps transactions whose messages are written as above.
            TransactionStore transactions = new TransactionStore("CEDF", "transactions");
            transactions.ApplyTransaction(Transaction("S1F1", null, List("DATA", 2, true, Ascii("MDLN", "TOOL"), Ascii("SOFTREV", "2.1"))));
            path = TempFile();
            transactions.SaveTransaction(path);
            TransactionStore loadedTransactions = new TransactionStore();
            Assert.True(loadedTransactions.Validate(path));
            Assert.Equal("CEDF", loadedTransactions.Name);
            SECSTransaction loaded = loadedTransactions.GetTransactions()["S1F1"];
            Assert.Equal("S1F1 description", loaded.Description);
            Assert.Equal(1, loaded.Primary.Function);
            Assert.Equal("SOFTREV", loaded.Secondary.Root.Item(2).Name);
            Assert.Equal("2.1", loaded.Secondary.Root.Item(2).Value);

            // XmlSecsTransactionStore writes its own item layout.
            XmlSecsTransactionStore secsTransactions = new XmlSecsTransactionStore("SECS", null);
            secsTransactions.ApplyTransaction(Transaction("S1F1", Ascii("ASK", " hello "), Ascii("MDLN", "TOOL")));
            path = TempFile();
            secsTransactions.SaveTransaction(path);
            XmlSecsTransactionStore loadedSecs = new XmlSecsTransactionStore();
            Assert.True(loadedSecs.Validate(path));
            Assert.Equal("SECS", loadedSecs.Name);
            loaded = loadedSecs.GetTransactions()["S1F1"];
            Assert.Equal(1, loaded.Primary.Stream);
            Assert.Equal(2, loaded.Secondary.Function);
            Assert.Equal("", loadedSecs.Description);
            // The leading and trailing spaces survive the save and load.
            Assert.Equal(" hello ", loaded.Primary.Root.Value);
            Assert.Equal("MDLN", loaded.Secondary.Root.Name);
            Assert.Equal("TOOL", loaded.Secondary.Root.Value);
        }

        [Fact]
        public void TransactionStoresRenameATakenNameAndHandOutCopies()
        {
            // Both transaction stores share the SECSLibrary interface, so the same assertions run
            // once for each.
            foreach (SECSLibrary store in new SECSLibrary[] { new TransactionStore(), new XmlSecsTransactionStore() })
            {
                for (int i = 0; i < 3; i++)
                {
                    store.ApplyTransaction(Transaction("S1F1", null, List("DATA", 1, false, Ascii("MDLN", "TOOL"))));
                }
                // Applying a name that is already taken stores the transaction under a new key:
                // the second copy sits under S1F1 followed by a resource string, and the third
                // under the same key with "1" added.
                SECSTransaction second = store.ParseTransaction("S1F1" + ResourceCrypto.ResourceDecryptor.GetResourceString(22298));
                SECSTransaction third = store.ParseTransaction("S1F1" + ResourceCrypto.ResourceDecryptor.GetResourceString(22298) + "1");
                Assert.NotNull(second);
                Assert.NotNull(third);
                Assert.Null(store.ParseTransaction("S9F9"));

                SECSTransaction copy = store.ParseTransaction("S1F1");
                // ParseTransaction hands out a copy, so changing its item must leave the stored
                // S1F1 reading "TOOL" on the next lookup.
                copy.Secondary.Root.Item(1).Value = "CHANGED";
                Assert.Equal("TOOL", store.ParseTransaction("S1F1").Secondary.Root.Item(1).Value);

                // Streams count only primaries; stream and function count both messages.
                Assert.True(store.HasTransaction(1));
                Assert.False(store.HasTransaction(2));
                // Stream 1 with function 2 exists only through the secondaries, which shows that
                // the stream-and-function check counts both messages while HasTransaction(2) finds
                // no stream 2 primary.
                Assert.True(store.HasTransactionRange(1, 2));
                Assert.False(store.HasTransactionRange(1, 3));
                // Three S1F2 secondaries were applied, one per transaction, so the range yields
                // three messages, and the first one keeps its OnLineData name.
                Assert.Equal(3, store.ParseMessageRange(1, 2).Count);
                Assert.Equal("OnLineData", store.ParseMessageRange(1, 2)[0].Name);
            }
        }

        [Fact]
        public void XmlTransactionStoreFindsCopiesByNameAndByStreamFunction()
        {
            XmlTransactionStore store = new XmlTransactionStore();
            SECSMessage stored = new SECSMessage("OnLineData", "") { Stream = 1, Function = 2, Root = Ascii("MDLN", "TOOL") };
            store.AddMessage(stored);
            store.AddMessage(new SECSMessage("OnLineData2", "") { Stream = 1, Function = 2 });

            // Lookup by name returns a new object, and changing its root leaves the stored
            // message's root at "TOOL".
            SECSMessage byName = store.ParseMessage("OnLineData");
            Assert.NotSame(stored, byName);
            byName.Root.Value = "CHANGED";
            Assert.Equal("TOOL", stored.Root.Value);
            Assert.Null(store.ParseMessage("missing"));
            // Messages come back in the order they were added.
            Assert.Equal(new[] { "OnLineData", "OnLineData2" }, store.ParseMessageRange(1, 2).Select(m => m.Name));
            Assert.Empty(store.ParseMessageRange(1, 3));
            Assert.True(store.HasTransaction(1));
            Assert.False(store.HasTransaction(2));
            Assert.True(store.HasTransactionRange(1, 2));
            // Only function 2 messages were added, so stream 1 function 1 finds nothing even
            // though stream 1 itself is present.
            Assert.False(store.HasTransactionRange(1, 1));
        }

        /// <summary>
        /// The ref only rebinds this method's own parameters, so the caller's assertions afterwards
        /// see only changes made inside the item objects: names, descriptions and the like copied
        /// from the pattern.
        /// </summary>
        private static bool Check(SECSLibrary store, SECSItem item, SECSItem pattern)
        {
            return store.TryMergeItems(ref item, ref pattern);
        }

        [Fact]
        public void TransactionStoreItemCheck()
        {
            TestConstants.Install();
            TransactionStore store = new TransactionStore();
            // Pattern: a fixed list of exactly two children, an ASCII of at most 5 characters and
            // an enumerated U1 whose description is looked up in the constant group named after
            // it, ACKC5.
            SECSItem fixedPattern = List("PAIR", 2, true, Ascii("A1", null, 5), U1("ACKC5", 0));
            fixedPattern.Item(2).EnumData = true;
            SECSItem received = List("", 0, false, Ascii("", "abc"), U1("", 0));
            // The unnamed received list takes the pattern's names, and its U1 value 0 gets the
            // description "Accepted".
            Assert.True(Check(store, received, fixedPattern));
            Assert.Equal("PAIR", received.Name);
            Assert.Equal("A1", received.Item(1).Name);
            Assert.Equal("Accepted", received.Item(2).Description);
            // A fixed list with one child against a two-child pattern fails, and so does a single
            // U1 against a list pattern.
            Assert.False(Check(store, List("", 0, false, Ascii("", "abc")), fixedPattern));
            Assert.False(Check(store, U1("", 0), fixedPattern));

            // A variable list allows up to Length children, each checked against the first.
            SECSItem variable = List("VARS", 2, false, U1("V", 0));
            // With Length 2, two U1 children pass and three fail, and an ASCII child fails against
            // the U1 first child.
            Assert.True(Check(store, List("", 0, false, U1("", 1), U1("", 2)), variable));
            Assert.False(Check(store, List("", 0, false, U1("", 1), U1("", 2), U1("", 3)), variable));
            Assert.False(Check(store, List("", 0, false, U1("", 1), Ascii("", "x")), variable));

            SECSItem fixedValue = U1("CODE", 7);
            fixedValue.FormatCheck = true;
            // With FormatCheck set, the value itself must be equal: 7 passes and 8 fails; for an
            // array, 1,2 passes and 1,3 fails.
            Assert.True(Check(store, U1("", 7), fixedValue));
            Assert.False(Check(store, U1("", 8), fixedValue));
            SECSItem fixedValues = new SECSItem(eSECS_FORMAT.U1, "CODES") { Value = new byte[] { 1, 2 }, FormatCheck = true };
            Assert.True(Check(store, U1s("", 1, 2), fixedValues));
            Assert.False(Check(store, U1s("", 1, 3), fixedValues));

            // ASCII longer than Length fails, fixed or not.
            Assert.False(Check(store, Ascii("", "abcdef"), Ascii("TEXT", null, 5)));
            Assert.True(Check(store, Ascii("", "abcde"), Ascii("TEXT", null, 5)));
        }

        [Fact]
        public void XmlTransactionStoreItemCheck()
        {
            TestConstants.Install();
            XmlTransactionStore store = new XmlTransactionStore();
            SECSItem fixedPattern = List("PAIR", 2, true, Ascii("A1", null, 5), U1("ACKC5", 0));
            fixedPattern.Item(2).EnumData = true;
            SECSItem received = List("", 0, false, Ascii("", "abc"), U1("", 3));
            // The U1 value 3 is described as "Error" under ACKC5.
            Assert.True(Check(store, received, fixedPattern));
            Assert.Equal("A1", received.Item(1).Name);
            Assert.Equal("Error", received.Item(2).Description);
            Assert.False(Check(store, List("", 0, false, Ascii("", "abc")), fixedPattern));

            // A variable list checks only its first Length children; past the pattern's own
            // children the last pattern child is reused.
            SECSItem variable = List("VARS", 3, false, Ascii("FIRST", null), U1("REST", 0));
            SECSItem many = List("", 0, false, Ascii("", "a"), U1("", 1), U1("", 2), Ascii("", "not checked"));
            // Length 3 means only children 1 to 3 are checked: child 1 against FIRST, children 2
            // and 3 against REST, the last pattern child. So the fourth, an ASCII, is neither
            // checked nor named.
            Assert.True(Check(store, many, variable));
            Assert.Equal("REST", many.Item(3).Name);
            Assert.Equal("", many.Item(4).Name);
            // Here the third child is ASCII, but it is checked against the U1 REST pattern and
            // fails.
            Assert.False(Check(store, List("", 0, false, Ascii("", "a"), U1("", 1), Ascii("", "b")), variable));

            SECSItem fixedValue = U1("CODE", 7);
            fixedValue.FormatCheck = true;
            Assert.False(Check(store, U1("", 8), fixedValue));
            SECSItem fixedValues = new SECSItem(eSECS_FORMAT.U1, "CODES") { Value = new byte[] { 1, 2 }, FormatCheck = true };
            Assert.False(Check(store, U1s("", 1, 3), fixedValues));

            // Only a fixed ASCII item limits its length.
            Assert.True(Check(store, Ascii("", "abcdef"), Ascii("TEXT", null, 5)));
            Assert.False(Check(store, Ascii("", "abcdef"), Ascii("TEXT", null, 5, true)));
        }

        [Fact]
        public void XmlSecsTransactionStoreItemCheck()
        {
            TestConstants.Install();
            XmlSecsTransactionStore store = new XmlSecsTransactionStore();
            // The pattern list is neither fixed nor given a length; in this store that does not
            // limit how many children the received list may have.
            SECSItem pattern = List("PAIR", 0, false, Ascii("A1", null, 2), U1("ACKC5", 0));
            pattern.Item(2).EnumData = true;

            // Only the shorter of the two child lists is compared, and ASCII length is not checked.
            SECSItem longer = List("", 0, false, Ascii("", "abcdef"), U1("", 0), U1("", 9));
            // The received list has 3 children and the pattern 2, so only 2 pairs are compared;
            // "abcdef" passes against the Length 2 ASCII, and the third child stays unnamed.
            Assert.True(Check(store, longer, pattern));
            Assert.Equal("A1", longer.Item(1).Name);
            Assert.Equal("Accepted", longer.Item(2).Description);
            Assert.Equal("", longer.Item(3).Name);
            Assert.True(Check(store, List("", 0, false, Ascii("", "x")), pattern));
            // One received child is compared with A1 alone: an ASCII passes and a U1 fails.
            Assert.False(Check(store, List("", 0, false, U1("", 1)), pattern));

            SECSItem fixedValue = U1("CODE", 7);
            fixedValue.FormatCheck = true;
            Assert.True(Check(store, U1("", 7), fixedValue));
            Assert.False(Check(store, U1("", 8), fixedValue));
            SECSItem fixedValues = new SECSItem(eSECS_FORMAT.U1, "CODES") { Value = new byte[] { 1, 2 }, FormatCheck = true };
            Assert.False(Check(store, U1s("", 1, 3), fixedValues));
        }

        [Fact]
        public void FormatCheckTriesEachDefinitionOfTheStreamAndFunction()
        {
            TransactionStore library = new TransactionStore();
            // Two S1F1 definitions are stored: the first with no primary root, the second (renamed
            // by the store) with an ASCII root ASK of length 5.
            library.ApplyTransaction(Transaction("S1F1", null, null));
            library.ApplyTransaction(Transaction("S1F1", Ascii("ASK", null, 5), null));
            SECSMessage received = new SECSMessage { Stream = 1, Function = 1, Root = Ascii("", "x") };
            Assert.True(FormatCheckMrg.CheckMsgFormat(library, received));
            // The received root taking the name ASK shows that it was matched against the second
            // definition.
            Assert.Equal("ASK", received.Root.Name);
        }
    }
}
