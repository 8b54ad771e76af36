/*
 * Converts SECS items, messages and transactions to and from LINQ to XML elements. Writing goes
 * top-down: SECSTransactionToElement wraps two SECSMessageToXElement results, each wrapping
 * SECSItemToXElement, which recurses through lists and turns leaf values into text with
 * SecsFormatter. Reading mirrors this. XElementToSECSTransaction and XElementToSECSMessage walk
 * child elements by tag name, and XElementToSECSItem sends list and non-list tags to separate
 * builders that parse leaf text with ArrayParser and copy attributes back through
 * AddElementAttribute. The shared static UseLegacyNaming flag changes only which name tags and
 * attributes are written, and the readers accept both spellings.
 */
using Ralvelix.RenraTec;
using Parsing;
using SecsFormatting;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Ralvelix.RenraTec
{
    /// <summary>
    /// SECS資料物件序列化(XML)支援類別
    /// </summary>
    public static class SECSSerializeXml
    {
        /// <summary>
        /// Shared by every write in the process. True writes a Name element for messages and Name
        /// plus Description attributes on items. False writes a Name attribute and a MessageName
        /// element on messages and an ElementName attribute on items. No reader consults it.
        /// </summary>
        static internal bool UseLegacyNaming = false;

        #region 讀取XML檔案,建立並傳回SECS資料物件

        /// <summary>
        /// 將SECSItem物件轉換為XElement物件
        /// </summary>
        /// <param name="root">SECSItem物件</param>
        public static XElement SECSItemToXElement(SECSItem root)
        {
            // A null item gives null, so SECSMessageToXElement then writes an item wrapper element
            // with no child.
            if(root==null)
                return null;
            // Lists recurse into their children. Every other format becomes a single element whose
            // text holds the value.
            if (root.Format == eSECS_FORMAT.LIST)
                return SECSItemToXElement_List(root);
            else
                return SECSItemToXElement_NOTList(root);
        }

        /// <summary>
        /// 將XElement物件轉換為SECSItem物件
        /// </summary>
        /// <param name="element">XElement物件</param>
        public static SECSItem XElementToSECSItem(XElement element)
        {
            if (element == null)
                return null;

            // The tag is trimmed and upper-cased before it is compared with the list tag. Any
            // other tag goes to XElementToSECSItem_NotList, which returns null for a name it does
            // not recognise.
            var name = element.Name.ToString().Trim().ToUpper();

            if (name == Constant.sITEM_TAG_List)
                return XElementToSECSItem_List(element);
            else
                return XElementToSECSItem_NotList(element);
        }

        /// <summary>
        /// 將XElement轉換為SECSMessage
        /// </summary>
        /// <param name="element">XElement物件</param>
        public static SECSMessage XElementToSECSMessage(XElement element)
        {
            // Starts from an empty-named message, so any child that is absent leaves the
            // constructor's default in place.
            SECSMessage msg = new SECSMessage("", "");
            // Children may come in any order and unknown tags are ignored. If a tag repeats, the
            // later one overwrites the earlier value.
            foreach (XElement el in element.Elements())
            {
                var name = el.Name.ToString().Trim();

                // Accepts both the MessageName tag written by the current layout and the Name tag
                // written by the legacy layout.
                if (name == Constant.sMESSAGE_TAG_MessageName || name == Constant.sMESSAGE_TAG_Name)
                {
                    msg.Name = el.Value.Trim();
                    continue;
                }
                else if (name == Constant.sMESSAGE_TAG_Description)
                {
                    msg.Description = el.Value.Trim();
                    continue;
                }
                else if (name == Constant.sMESSAGE_TAG_Stream)
                {
                    // int.Parse throws on empty or non-numeric text, and that exception aborts the
                    // whole message read.
                    msg.Stream = int.Parse(el.Value.Trim());
                    continue;
                }
                else if (name == Constant.sMESSAGE_TAG_Function)
                {
                    msg.Function = int.Parse(el.Value.Trim());
                }
                else if (name == Constant.sMESSAGE_TAG_WBit)
                {
                    // Case-insensitive match against "TRUE". Any other text, including an empty
                    // value, reads as false.
                    msg.WBit = (el.Value.Trim().ToUpper() == "TRUE");
                    continue;
                }
                else if (name == Constant.sMESSAGE_TAG_isHost)
                {
                    // Only the host value sets IsHost. The equipment value that the writer emits
                    // for false, or any other text, leaves it false.
                    msg.IsHost = (el.Value.Trim().ToUpper() == Constant.sHost);
                    continue;
                }
                else if (name == Constant.sMESSAGE_TAG_IsAutoReply)
                {
                    msg.IsAutoReply = (el.Value.Trim().ToUpper() == "TRUE");
                    continue;
                }
                else if (name == Constant.sMESSAGE_TAG_AutoReplyMsgName)
                {
                    msg.AutoReplyMessageName = el.Value.Trim();
                    continue;
                }
                else if (name == Constant.sMESSAGE_TAG_SECSItem && el.HasElements)
                {
                    // Only the first child element of the item wrapper is read. A wrapper with no
                    // children skips this branch and leaves Root as constructed.
                    SECSItem root = SECSSerializeXml.XElementToSECSItem(el.Elements().First());

                    // The result is null when the first child's tag is not a known item format. In
                    // that case the existing Root is kept.
                    if (root != null)
                        msg.Root = root;
                }
            }

            return msg;
        }


        /// <summary>
        /// 將SECSMessage轉換為XElement
        /// </summary>
        /// <param name="msg">SECSMessage</param>
        public static XElement SECSMessageToXElement(SECSMessage msg)
        {
            XElement messageWrapperXe = new XElement(Constant.sMESSAGE_TAG_SECSMESSAGE);
            // The current layout stores the name twice, as a wrapper attribute and as a
            // MessageName child. The legacy layout uses only a Name child.
            if (!UseLegacyNaming)
            {
                messageWrapperXe.SetAttributeValue(Constant.sMESSAGE_TAG_Name, msg.Name);
                messageWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_MessageName, msg.Name));
            }
            else
            {
                messageWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_Name, msg.Name));
            }
            messageWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_Description, msg.Description));
            // Invariant culture keeps the digits independent of the machine's regional settings.
            messageWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_Stream, msg.Stream.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            messageWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_Function, msg.Function.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // IsHost is written as the host or equipment text. The reader only checks for the host
            // value.
            messageWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_isHost, msg.IsHost ? Constant.sHost : Constant.sEquipment));
            messageWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_WBit, msg.WBit ? Constant.sTrue : Constant.sFalse));
            messageWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_IsAutoReply, msg.IsAutoReply ? Constant.sTrue : Constant.sFalse));
            messageWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_AutoReplyMsgName, msg.AutoReplyMessageName));
            // The item wrapper holds one item element, or nothing when Root is null. The reader
            // takes its first child.
            messageWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_SECSItem, SECSItemToXElement(msg.Root)));

            return messageWrapperXe;
        }

        /// <summary>
        /// 將XElement轉換為SECSTransaction
        /// </summary>
        /// <param name="element">XElement物件</param>
        public static SECSTransaction XElementToSECSTransaction(XElement element)
        {
            // Follows the same pattern as XElementToSECSMessage: defaults stay in place for absent
            // tags, and later duplicates win.
            SECSTransaction trans = new SECSTransaction("", "");

            foreach (XElement el in element.Elements())
            {
                var name = el.Name.ToString().Trim();

                if (name == Constant.sMESSAGE_TAG_Name)
                {
                    trans.Name = el.Value.Trim();
                    continue;
                }
                else if (name == Constant.sMESSAGE_TAG_Description)
                {
                    trans.Description = el.Value.Trim();
                    continue;
                }
                else if (name == Constant.sSECSTRANSACTION_TAG_DeviceID)
                {
                    // DeviceID must fit a short. Text outside -32768..32767, or text that is not
                    // numeric, throws.
                    trans.DeviceID = short.Parse(el.Value.Trim());
                }
                else if (name == Constant.sSECSTRANSACTION_TAG_ExpectReply)
                {
                    trans.ExpectReply = (el.Value.Trim().ToUpper() == "TRUE");
                    continue;
                }
                else if (name == Constant.sSECSTRANSACTION_TAG_SystemBytes)
                {
                    // SystemBytes is parsed as a long, and non-numeric text throws.
                    trans.SystemBytes = long.Parse(el.Value.Trim());
                    continue;
                }
                else if (name == Constant.sMESSAGE_TAG_TransactionTag)
                {
                    trans.Tag = el.Value.Trim();
                    continue;
                }
                else if (name == Constant.sSECSTRANSACTION_TAG_Primary)
                {
                    // Looks for the message wrapper element inside Primary, which is the shape
                    // SECSTransactionToElement writes.
                    trans.Primary = XElementToSECSMessage(el.Element(Constant.sMESSAGE_TAG_SECSMESSAGE));
                }
                else if (name == Constant.sSECSTRANSACTION_TAG_Secondary)
                {
                    trans.Secondary = XElementToSECSMessage(el.Element(Constant.sMESSAGE_TAG_SECSMESSAGE));
                }
            }

            return trans;
        }


        /// <summary>
        /// Writes the transaction name both as an attribute and as a child element, whatever the
        /// legacy flag says. The nested messages do follow UseLegacyNaming.
        /// </summary>
        public static XElement SECSTransactionToElement(SECSTransaction trans)
        {
            XElement transWrapperXe = new XElement(Constant.sMESSAGE_TAG_SECSTransaction);
            transWrapperXe.SetAttributeValue(Constant.sMESSAGE_TAG_Name, trans.Name);
            transWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_Name, trans.Name));
            transWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_Description, trans.Description));
            // XElement converts the short DeviceID and the long SystemBytes to text itself.
            transWrapperXe.Add(new XElement(Constant.sSECSTRANSACTION_TAG_DeviceID, trans.DeviceID));
            transWrapperXe.Add(new XElement(Constant.sSECSTRANSACTION_TAG_ExpectReply, trans.ExpectReply ? Constant.sTrue : Constant.sFalse));
            transWrapperXe.Add(new XElement(Constant.sSECSTRANSACTION_TAG_SystemBytes, trans.SystemBytes));
            transWrapperXe.Add(new XElement(Constant.sMESSAGE_TAG_TransactionTag, trans.Tag.ToString()));
            // Each side is nested as a full message wrapper inside its Primary or Secondary
            // element.
            transWrapperXe.Add(new XElement(Constant.sSECSTRANSACTION_TAG_Primary, SECSMessageToXElement(trans.Primary)));
            transWrapperXe.Add(new XElement(Constant.sSECSTRANSACTION_TAG_Secondary, SECSMessageToXElement(trans.Secondary)));
            return transWrapperXe;
        }

        /// <summary>
        /// 將SECSItem轉換為XElement(Not List)
        /// </summary>
        /// <param name="root">SECSItem</param>
        static XElement SECSItemToXElement_NOTList(SECSItem root)
        {
            // The tag comes from the format code. Reading it back depends on this name matching
            // one of the item tag constants tested in XElementToSECSItem_NotList. If it does not
            // match, that method returns null and a parent list drops the item.
            XElement s = new XElement(FormatNameLookup.ItemFormatCodes.GetFormatName((int)root.Format));

            SetXElementAttribute(s, root);

            // Empty items are written with empty text whatever their format.
            if (root.IsEmpty)
                s.Value = "";
            else
            {
                switch (root.Format)
                {
                    case eSECS_FORMAT.ASCII:  //ASCII                    
                        s.Value = (string)root.Value;
                        break;
                    case eSECS_FORMAT.BINARY:
                        // BINARY has no IsArray branch. The value is always taken as a byte[] and
                        // is read back through ParseHexBytes.
                        s.Value = SecsFormatter.FormatBinary(root.Value as byte[]);
                        break;
                    case eSECS_FORMAT.BOOLEAN:
                        // IsArray selects the path. A scalar is wrapped in a one-element array so
                        // the formatter always receives an array. For example, scalar true becomes
                        // bool[]{true}, and reading that text back gives one element, which the
                        // reader stores as a scalar again.
                        s.Value = root.IsArray ? SecsFormatter.FormatBooleans(root.Value as bool[]) : SecsFormatter.FormatBooleans(new bool[] { (bool)root.Value });
                        break;
                    case eSECS_FORMAT.F4:
                        s.Value = root.IsArray ? SecsFormatter.FormatSingles(root.Value as float[]) : SecsFormatter.FormatSingles(new float[] { (float)root.Value });
                        break;
                    case eSECS_FORMAT.F8:
                        s.Value = root.IsArray ? SecsFormatter.FormatDoubles(root.Value as double[]) : SecsFormatter.FormatDoubles(new double[] { (double)root.Value });
                        break;
                    case eSECS_FORMAT.U1:
                        // U1 also holds bytes, but it uses the numeric byte formatter rather than
                        // the BINARY formatter.
                        s.Value = root.IsArray ? SecsFormatter.FormatBytes(root.Value as byte[]) : SecsFormatter.FormatBytes(new byte[] { (byte)root.Value });
                        break;
                    case eSECS_FORMAT.U2:
                        s.Value = root.IsArray ? SecsFormatter.FormatUInt16s(root.Value as ushort[]) : SecsFormatter.FormatUInt16s(new ushort[] { (ushort)root.Value });
                        break;
                    case eSECS_FORMAT.U4:
                        s.Value = root.IsArray ? SecsFormatter.FormatUInt32s(root.Value as uint[]) : SecsFormatter.FormatUInt32s(new uint[] { (uint)root.Value });
                        break;
                    case eSECS_FORMAT.U8:
                        s.Value = root.IsArray ? SecsFormatter.FormatUInt64s(root.Value as ulong[]) : SecsFormatter.FormatUInt64s(new ulong[] { (ulong)root.Value });
                        break;
                    case eSECS_FORMAT.I1:  //Signed char
                        s.Value = root.IsArray ? SecsFormatter.FormatInt8s(root.Value as sbyte[]) : SecsFormatter.FormatInt8s(new sbyte[] { (sbyte)root.Value });
                        break;
                    case eSECS_FORMAT.I2:  //Signed short
                        s.Value = root.IsArray ? SecsFormatter.FormatInt16s(root.Value as short[]) : SecsFormatter.FormatInt16s(new short[] { (short)root.Value });
                        break;
                    case eSECS_FORMAT.I4:  //Signed int
                        s.Value = root.IsArray ? SecsFormatter.FormatInt32s(root.Value as int[]) : SecsFormatter.FormatInt32s(new int[] { (int)root.Value });
                        break;
                    case eSECS_FORMAT.I8:  //Signed long
                        s.Value = root.IsArray ? SecsFormatter.FormatInt64s(root.Value as long[]) : SecsFormatter.FormatInt64s(new long[] { (long)root.Value });
                        break;
                    // JIS8 and CHAR2 are written as plain text like ASCII. A format not listed in
                    // this switch leaves the element text unset.
                    case eSECS_FORMAT.JIS8:
                    case eSECS_FORMAT.CHAR2:
                        s.Value = (string)root.Value;
                        break;
                }
            }

            return s;
        }

        /// <summary>
        /// 將SECSItem(List)轉換為XElement
        /// </summary>
        /// <param name="root">SECSItem</param>
        static XElement SECSItemToXElement_List(SECSItem root)
        {
            // Lists always use the fixed list tag. Their content is child elements, never text.
            XElement s = new XElement(Constant.sITEM_TAG_List);

            SetXElementAttribute(s, root);

            // Items are indexed from 1. With ItemCount 3, the loop reads Item(1), Item(2) and
            // Item(3).
            for (int i = 1; i <= root.ItemCount; i++)
            {
                eSECS_FORMAT format = root.Item(i).Format;

                // Nested lists recurse, so the XML nesting depth equals the item nesting depth.
                if (format == eSECS_FORMAT.LIST)
                    s.Add(SECSItemToXElement_List(root.Item(i)));
                else
                    s.Add(SECSItemToXElement_NOTList(root.Item(i)));
            }

            return s;
        }

        /// <summary>
        /// 設定XElement屬性
        /// </summary>
        /// <param name="s">XElement物件</param>
        /// <param name="t">SECSItem物件</param>
        static void SetXElementAttribute(XElement s, SECSItem t)
        {
            if (UseLegacyNaming)
            {
                // The Length attribute records ItemCount, and Fixed is written as the true or
                // false text.
                s.SetAttributeValue(Constant.sITEM_TAG_Length, t.ItemCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                s.SetAttributeValue(Constant.sITEM_TAG_Fixed, t.Fixed ? Constant.sTrue : Constant.sFalse);
                s.SetAttributeValue(Constant.sMESSAGE_TAG_Name, t.Name);
                s.SetAttributeValue(Constant.sMESSAGE_TAG_Description, t.Description);
            }
            else
            {
                // Length and Fixed are the same as in the legacy branch. Only the name moves to
                // the ElementName attribute, and no description is written.
                s.SetAttributeValue(Constant.sITEM_TAG_Length, t.ItemCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                s.SetAttributeValue(Constant.sITEM_TAG_Fixed, t.Fixed ? Constant.sTrue : Constant.sFalse);
                s.SetAttributeValue(Constant.sITEM_TAG_ElementName, t.Name);
            }
        }

        /// <summary>
        /// 將XElement轉成SECSItem
        /// </summary>
        /// <param name="s">XElement物件</param>
        static SECSItem XElementToSECSItem_NotList(XElement s)
        {
            SECSItem root = null;
            string name = s.Name.ToString().Trim().ToUpper();
            // The text is trimmed before any parsing. ASCII, CHAR2 and JIS8 values take the
            // untrimmed text, so " AB " reads back as " AB ".
            string val = s.Value.Trim();

            if (name == Constant.sITEM_TAG_ASCII)
            {
                // Text types keep the raw, untrimmed element value.
                root = new SECSItem(eSECS_FORMAT.ASCII) { Value = s.Value };
            }
            else if (name == Constant.sITEM_TAG_BINARY)
            {
                // BINARY always stays an array, even for a single byte, unlike the numeric formats
                // below.
                root = new SECSItem(eSECS_FORMAT.BINARY) { Value = ArrayParser.ParseHexBytes(val) };
            }
            else if (name == Constant.sITEM_TAG_Boolean)
            {
                root = new SECSItem(eSECS_FORMAT.BOOLEAN);
                bool[] bb = ArrayParser.ParseBoolArray(val);
                // A single parsed value is stored as a scalar and anything else as an array. For
                // example, "1 0" gives an array of length 2, while "1" gives the scalar. This
                // matches the writer's IsArray branches. The same rule applies to each numeric
                // format below.
                if (bb.Length == 1) root.Value = bb[0]; else root.Value = bb;
            }
            else if (name == Constant.sITEM_TAG_U1)
            {
                root = new SECSItem(eSECS_FORMAT.U1);
                byte[] bb = ArrayParser.ParseByteArray(val);
                if (bb.Length == 1) root.Value = bb[0]; else root.Value = bb;
            }
            else if (name == Constant.sITEM_TAG_U2)
            {
                root = new SECSItem(eSECS_FORMAT.U2);
                ushort[] bb = ArrayParser.ParseUShortArray(val);
                if (bb.Length == 1) root.Value = bb[0]; else root.Value = bb;
            }
            else if (name == Constant.sITEM_TAG_U4)
            {
                root = new SECSItem(eSECS_FORMAT.U4);
                uint[] bb = ArrayParser.ParseUIntArray(val);
                if (bb.Length == 1) root.Value = bb[0]; else root.Value = bb;
            }
            else if (name == Constant.sITEM_TAG_U8)
            {
                root = new SECSItem(eSECS_FORMAT.U8);
                ulong[] bb = ArrayParser.ParseULongArray(val);
                if (bb.Length == 1) root.Value = bb[0]; else root.Value = bb;
            }
            else if (name == Constant.sITEM_TAG_I1)
            {
                root = new SECSItem(eSECS_FORMAT.I1);
                sbyte[] bb = ArrayParser.ParseSByteArray(val);
                if (bb.Length == 1) root.Value = bb[0]; else root.Value = bb;
            }
            else if (name == Constant.sITEM_TAG_I2)
            {
                root = new SECSItem(eSECS_FORMAT.I2);
                short[] bb = ArrayParser.ParseShortArray(val);
                if (bb.Length == 1) root.Value = bb[0]; else root.Value = bb;
            }
            else if (name == Constant.sITEM_TAG_I4)
            {
                root = new SECSItem(eSECS_FORMAT.I4);
                int[] bb = ArrayParser.ParseIntArray(val);
                if (bb.Length == 1) root.Value = bb[0]; else root.Value = bb;
            }
            else if (name == Constant.sITEM_TAG_I8)
            {
                root = new SECSItem(eSECS_FORMAT.I8);
                long[] bb = ArrayParser.ParseLongArray(val);
                if (bb.Length == 1) root.Value = bb[0]; else root.Value = bb;
            }
            else if (name == Constant.sITEM_TAG_CHAR)
            {
                root = new SECSItem(eSECS_FORMAT.CHAR2) { Value = s.Value };
            }
            else if (name == Constant.sITEM_TAG_JIS8)
            {
                root = new SECSItem(eSECS_FORMAT.JIS8) { Value = s.Value };
            }

            // An unknown tag leaves root null. No attributes are copied and null is returned to
            // the caller.
            if (root != null)
                AddElementAttribute(root, s);

            return root;
        }

        /// <summary>
        /// 將XElement轉成SECSItem(List)
        /// </summary>
        /// <param name="s">XElement</param>
        static SECSItem XElementToSECSItem_List(XElement s)
        {
            // A list is built from its children first. Its own attributes are applied afterwards.
            SECSItem root = new SECSItem(eSECS_FORMAT.LIST);


            // Elements() yields child elements in document order and skips text and comment nodes.
            foreach (XElement _s in s.Elements())
            {
                SECSItem t = _s.Name.ToString().Trim().ToUpper() == Constant.sITEM_TAG_List ? XElementToSECSItem_List(_s) : XElementToSECSItem_NotList(_s);
                // Children with unrecognised tags come back null and are dropped, so the list can
                // end up shorter than the file's Length attribute.
                if (t != null) root.Add(t);
            }

            // Runs after the children are added, so a Length attribute, when present, is the last
            // value written to Length. AddElementAttribute also reads EnumData and FormatCheck,
            // which no writer here emits. Boolean attributes are true only for case-insensitive
            // "TRUE", and a non-numeric Length throws.
            AddElementAttribute(root, s);

            return root;
        }

        /// <summary>
        /// 設定SECSItem屬性
        /// </summary>
        /// <param name="s">SECSItem</param>
        /// <param name="t">XElement</param>
        static void AddElementAttribute(SECSItem s, XElement t)
        {
            // Name
            if (t.Attribute(Constant.sITEM_TAG_ElementName) != null)
                s.Name = t.Attribute(Constant.sITEM_TAG_ElementName).Value;

            // Checked after ElementName, so the legacy Name attribute wins when a file carries
            // both.
            if (t.Attribute(Constant.sMESSAGE_TAG_Name) != null)
                s.Name = t.Attribute(Constant.sMESSAGE_TAG_Name).Value;

            // Description
            if (t.Attribute(Constant.sMESSAGE_TAG_Description) != null)
                s.Description = t.Attribute(Constant.sMESSAGE_TAG_Description).Value;

            // Length                
            if (t.Attribute(Constant.sITEM_TAG_Length) != null)
                s.Length = int.Parse(t.Attribute(Constant.sITEM_TAG_Length).Value);

            // Fixed
            if (t.Attribute(Constant.sITEM_TAG_Fixed) != null)
                s.Fixed = (t.Attribute(Constant.sITEM_TAG_Fixed).Value.Trim().ToUpper() == "TRUE");

            // EnumData
            if (t.Attribute(Constant.sITEM_TAG_EnumData) != null)
                s.EnumData = (t.Attribute(Constant.sITEM_TAG_EnumData).Value.Trim().ToUpper() == "TRUE");

            // Format Check
            if (t.Attribute(Constant.sITEM_TAG_FormatCheck) != null)
                s.FormatCheck = (t.Attribute(Constant.sITEM_TAG_FormatCheck).Value.Trim().ToUpper() == "TRUE");
        }

        #endregion
    }
}
