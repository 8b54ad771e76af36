/*
 * Round-trips SECS items, messages and transactions through SECSSerializeXml and back, and reads
 * hand-built XML elements into items. Sample builds one nested tree that every round trip reuses,
 * and AssertSample checks each rebuilt tree against that same shape. The second test feeds
 * tag-name and attribute variants straight to XElementToSECSItem.
 */
using System.Xml.Linq;
using Ralvelix.RenraTec;
using Xunit;

namespace Ralvelix.RenraTec.Tests
{
    public class SerializeXmlTests
    {
        /// <summary>
        /// Builds a fixed outer list holding an ASCII item and a non-fixed inner list whose second
        /// child has no value, so the round trips cover nesting, the Fixed flag and an empty item.
        /// </summary>
        private static SECSItem Sample()
        {
            SECSItem list = new SECSItem(eSECS_FORMAT.LIST, "DATA") { Fixed = true };
            list.Add(new SECSItem(eSECS_FORMAT.ASCII, "MDLN") { Value = "TOOL" });
            SECSItem inner = new SECSItem(eSECS_FORMAT.LIST, "INNER");
            inner.Add(new SECSItem(eSECS_FORMAT.CHAR2, "NOTE") { Value = "wafer" });
            inner.Add(new SECSItem(eSECS_FORMAT.JIS8, "EMPTY"));
            list.Add(inner);
            return list;
        }

        private static void AssertSample(SECSItem item)
        {
            Assert.Equal(eSECS_FORMAT.LIST, item.Format);
            Assert.Equal("DATA", item.Name);
            Assert.True(item.Fixed);
            // Length counts the outer list's two children here, while for MDLN below it is the
            // four characters of TOOL.
            Assert.Equal(2, item.Length);
            Assert.Equal("TOOL", item.Item("MDLN").Value);
            Assert.Equal(4, item.Item("MDLN").Length);
            // Item takes a 1-based position as well as a name: position 2 is the inner list, which
            // must come back not fixed even though its parent is.
            Assert.False(item.Item(2).Fixed);
            Assert.Equal(eSECS_FORMAT.CHAR2, item.Item(2).Item(1).Format);
            Assert.Equal("wafer", item.Item(2).Item(1).Value);
            // The JIS8 item was built without a value and must read back as an empty string.
            Assert.Equal("", item.Item(2).Item(2).Value);
        }

        [Fact]
        public void ItemsMessagesAndTransactionsGoToXmlAndBack()
        {
            AssertSample(SECSSerializeXml.XElementToSECSItem(SECSSerializeXml.SECSItemToXElement(Sample())));
            // Leading, inner and trailing spaces must survive the trip, so neither the writer nor
            // the reader may trim ASCII text.
            SECSItem spaced = new SECSItem(eSECS_FORMAT.ASCII) { Value = " A B " };
            Assert.Equal(" A B ", SECSSerializeXml.XElementToSECSItem(SECSSerializeXml.SECSItemToXElement(spaced)).Value);

            SECSMessage message = new SECSMessage("OnLineData", "reply") { Stream = 1, Function = 2, IsHost = true, IsAutoReply = true, AutoReplyMessageName = "next", Root = Sample() };
            SECSMessage read = SECSSerializeXml.XElementToSECSMessage(SECSSerializeXml.SECSMessageToXElement(message));
            Assert.Equal("OnLineData", read.Name);
            Assert.Equal("reply", read.Description);
            Assert.Equal(2, read.Function);
            // WBit was never set on this message, so it must read back false.
            Assert.False(read.WBit);
            Assert.True(read.IsHost);
            Assert.True(read.IsAutoReply);
            Assert.Equal("next", read.AutoReplyMessageName);
            AssertSample(read.Root);

            SECSTransaction transaction = new SECSTransaction("S1F1", "are you there") { DeviceID = 3, ExpectReply = true, SystemBytes = 77, Tag = "lot-1" };
            transaction.Primary = new SECSMessage("AreYouThere", "") { Stream = 1, Function = 1, WBit = true };
            transaction.Secondary = message;
            // Both messages are nested inside the transaction element and read back with it.
            SECSTransaction back = SECSSerializeXml.XElementToSECSTransaction(SECSSerializeXml.SECSTransactionToElement(transaction));
            Assert.Equal("S1F1", back.Name);
            Assert.Equal("are you there", back.Description);
            Assert.Equal(3, back.DeviceID);
            Assert.True(back.ExpectReply);
            Assert.Equal(77, back.SystemBytes);
            Assert.Equal("lot-1", back.Tag);
            Assert.True(back.Primary.WBit);
            // Primary was given no Root, and none must appear after reading.
            Assert.Null(back.Primary.Root);
            Assert.Equal("OnLineData", back.Secondary.Name);
            AssertSample(back.Secondary.Root);
        }

        [Fact]
        public void ItemsReadAttributesAndPlainNumbersFromXml()
        {
            // The text holds three numbers with a double space between two of them; the reader
            // must split on runs of whitespace, give a ushort array and accept both true and TRUE
            // for the flags.
            XElement numbers = new XElement(Constant.sITEM_TAG_U2, "1 2  300",
                new XAttribute(Constant.sITEM_TAG_ElementName, "IDS"),
                new XAttribute(Constant.sITEM_TAG_EnumData, "true"),
                new XAttribute(Constant.sITEM_TAG_FormatCheck, "TRUE"));
            SECSItem item = SECSSerializeXml.XElementToSECSItem(numbers);
            Assert.Equal(eSECS_FORMAT.U2, item.Format);
            Assert.Equal(new ushort[] { 1, 2, 300 }, item.Value);
            Assert.Equal("IDS", item.Name);
            Assert.True(item.EnumData);
            Assert.True(item.FormatCheck);

            // One number is a scalar; a Name attribute wins over ElementName.
            XElement single = new XElement(Constant.sITEM_TAG_I4.ToLower(), " -5 ",
                new XAttribute(Constant.sITEM_TAG_ElementName, "old"),
                new XAttribute(Constant.sMESSAGE_TAG_Name, "CEID"),
                new XAttribute(Constant.sMESSAGE_TAG_Description, "event"));
            // The lowercase I4 tag and the padded text still give the int -5.
            item = SECSSerializeXml.XElementToSECSItem(single);
            Assert.Equal(-5, item.Value);
            Assert.Equal("CEID", item.Name);
            Assert.Equal("event", item.Description);
            // EnumData stays false when its attribute is absent.
            Assert.False(item.EnumData);

            // An unknown tag inside a list is dropped.
            XElement list = new XElement(Constant.sITEM_TAG_List, new XElement("UNKNOWN"), new XElement(Constant.sITEM_TAG_U1, "7"));
            item = SECSSerializeXml.XElementToSECSItem(list);
            Assert.Equal(1, item.ItemCount);
            // The surviving U1 child becomes position 1, and its value is a byte.
            Assert.Equal((byte)7, item.Item(1).Value);
        }
    }
}
