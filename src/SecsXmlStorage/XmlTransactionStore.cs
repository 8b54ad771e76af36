/*
 * Keeps SECS message definitions in a list, loaded from XML by Validate and written back by
 * SaveTransaction with the same element and attribute names. Lookups by name, by stream and
 * function, or by direction return deep copies from DeepCopyMessage, so callers may change them
 * freely. TryMergeItems matches a received item tree against a definition's tree and copies names
 * and descriptions onto the received items. Of the transaction methods only ParseTransaction
 * works; the rest throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Ralvelix.RenraTec;



namespace SecsXmlStorage
{
    internal class XmlTransactionStore : SECSLibrary
    {

        //=========泛型
        private readonly List<Ralvelix.RenraTec.SECSMessage> messages;
        /// <summary>
        /// Nulled by each Validate and rebuilt by SaveTransaction, so after a failed load it may be
        /// null.
        /// </summary>
        private XDocument document;
        public XmlTransactionStore()
            : this("", "")
        {
        }

        public XmlTransactionStore(string name, string description)
            : base(name, description)
        {
            messages = new List<Ralvelix.RenraTec.SECSMessage>();
            document = new XDocument();
        }

        public override void ApplyTransaction(Ralvelix.RenraTec.SECSTransaction transaction)
        {
            throw new NotSupportedException(ResourceCrypto.ResourceDecryptor.GetResourceString(17364));
        }

        public override Ralvelix.RenraTec.SECSTransaction ParseTransaction(string text)
        {
            // Skips the first character, then parses the text before the first resource separator
            // as the stream and the text after it as the function. With the separator at index 2
            // of a five-character text, the stream is character 1 and the function is the last two
            // characters. A missing separator or a non-digit part throws.
            string iChar = text.Substring(1, text.IndexOf(ResourceCrypto.ResourceDecryptor.GetResourceString(17494)) - 1);
            string fChar = text.Substring(text.IndexOf(ResourceCrypto.ResourceDecryptor.GetResourceString(17494)) + 1);
            int sNum = int.Parse(iChar);
            int fNum = int.Parse(fChar);

            // Primary is the first definition with this stream and function, and Secondary is the
            // first with the function plus one, so function 13 pairs with 14. A side with no match
            // is not assigned here.
            Ralvelix.RenraTec.SECSTransaction transaction = new Ralvelix.RenraTec.SECSTransaction();
            foreach (Ralvelix.RenraTec.SECSMessage msg in messages)
            {
                if (msg.Stream == sNum && msg.Function == fNum)
                {
                    transaction.Primary = msg.Clone() as Ralvelix.RenraTec.SECSMessage;
                    break;
                }
            }

            foreach (Ralvelix.RenraTec.SECSMessage msg in messages)
            {
                if (msg.Stream == sNum && msg.Function == fNum + 1)
                {
                    transaction.Secondary = msg.Clone() as Ralvelix.RenraTec.SECSMessage;
                    break;
                }
            }
            return transaction;
        }

        public override void RemoveTransaction(string name)
        {
            throw new NotSupportedException(ResourceCrypto.ResourceDecryptor.GetResourceString(17500));
        }

        public override Ralvelix.RenraTec.SECSTransaction XmlToTransaction(XElement element)
        {
            throw new NotSupportedException(ResourceCrypto.ResourceDecryptor.GetResourceString(17636));
        }

        public override Ralvelix.RenraTec.SECSTransaction LoadTransaction(string path)
        {
            throw new NotSupportedException(ResourceCrypto.ResourceDecryptor.GetResourceString(17768));
        }

        public override XElement TransactionToXml(Ralvelix.RenraTec.SECSTransaction transaction)
        {
            throw new NotSupportedException(ResourceCrypto.ResourceDecryptor.GetResourceString(17890));
        }

        public override string TransactionToText(Ralvelix.RenraTec.SECSTransaction transaction)
        {
            throw new NotSupportedException(ResourceCrypto.ResourceDecryptor.GetResourceString(18022));
        }

        public void AddMessage(Ralvelix.RenraTec.SECSMessage message)
        {
            // There is no duplicate check, so a later duplicate is shadowed wherever only the
            // first match is returned.
            messages.Add(message);
        }

        public void InsertMessage(int index, Ralvelix.RenraTec.SECSMessage message)
        {
            messages.Insert(index, message);
        }

        public void RemoveMessage(Ralvelix.RenraTec.SECSMessage message)
        {
            messages.Remove(message);
        }

        public override Ralvelix.RenraTec.SECSMessage ParseMessage(string name)
        {
            // FirstOrDefault stops the lazy query at the first name match, so only that message is
            // copied. The result is null if no name matches.
            return messages.Where(t => t.Name == name).Select(t => DeepCopyMessage(t)).FirstOrDefault();
        }

        public Ralvelix.RenraTec.SECSMessage FindMessageByDirection(int stream, int function, string direction)
        {
            // Returns a copy of the first definition in list order whose host flag agrees with
            // direction: host messages match one resource string and the others match the second.
            // Any other direction yields null.
            foreach (var t in messages.Where(m => m.Stream == stream && m.Function == function))
            {
                if (t.IsHost && direction == ResourceCrypto.ResourceDecryptor.GetResourceString(18144))
                {
                    return DeepCopyMessage(t);
                }
                else if (!t.IsHost && direction == ResourceCrypto.ResourceDecryptor.GetResourceString(18156))
                {
                    return DeepCopyMessage(t);
                }
            }
            return null;
        }
        /// <summary>
        /// 根据SF查找MSG
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="function"></param>
        /// <returns></returns>
        internal override List<SECSMessage> ParseMessageRange(int stream, int function)
        {
            // Each match is copied separately, in list order, or the result is an empty list.
            // CheckMsgFormat stops at the first of these that matches.
            return messages.Where(m => m.Stream == stream && m.Function == function).Select(m => DeepCopyMessage(m)).ToList();
        }

        /// <summary>
        /// 判断是否存在这个STREAM的消息
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        internal override bool HasTransaction(int stream)
        {
            return messages.Any(m => m.Stream == stream);
        }

        internal override bool HasTransactionRange(int stream, int function)
        {
            return messages.Any(m => m.Stream == stream && m.Function == function);
        }

        public override bool Validate(string path)
        {
            document = null;
            try
            {
                // A missing file, malformed XML or a message element that cannot be converted
                // lands in the catch and returns false.
                document = XDocument.Load(path);

                XElement sLibrary = document.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(16376));
                // Returning here leaves the earlier definitions loaded, because the list is not
                // yet cleared.
                if (sLibrary == null) 
                    return false;

                // A failure after this point leaves only the messages parsed before it, and Name
                // may already have changed.
                messages.Clear();

                //一个消息库

                if (sLibrary.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18168)) != null)
                    Name = sLibrary.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18168)).Value.Trim();


                // Name and Description keep their old values when the attribute is absent.
                if (sLibrary.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18180)) != null)
                    Description = sLibrary.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18180)).Value.Trim();


                foreach (XElement msgE in sLibrary.Elements(ResourceCrypto.ResourceDecryptor.GetResourceString(18206)))
                {
                    SECSMessage msg = XmlToMessage(msgE);
                    AddMessage(msg);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public override void SaveTransaction(string path)
        {
            document = null;
            document = new XDocument();
            // Uses the same root and attribute names that Validate reads, so Validate can read a
            // saved file back.
            XElement fNameXE = new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(16376));
            fNameXE.SetAttributeValue(ResourceCrypto.ResourceDecryptor.GetResourceString(18168), Name);
            fNameXE.SetAttributeValue(ResourceCrypto.ResourceDecryptor.GetResourceString(18180), Description);

            document.AddFirst(fNameXE);


            foreach (Ralvelix.RenraTec.SECSMessage msg in messages)
            {
                // Null entries, which AddMessage accepts, are left out of the file.
                if (msg == null) continue;

                fNameXE.Add(MessageToXml(msg));
            }
            // Overwrites the file. Unlike in Validate, I/O errors reach the caller.
            document.Save(path);

        }

        public override XElement ItemToXml(Ralvelix.RenraTec.SECSItem item)
        {
            return Ralvelix.RenraTec.SECSSerializeXml.SECSItemToXElement(item);
        }

        public override XElement MessageToXml(Ralvelix.RenraTec.SECSMessage message)
        {
            return Ralvelix.RenraTec.SECSSerializeXml.SECSMessageToXElement(message);
        }

        public override Ralvelix.RenraTec.SECSItem XmlToItem(XElement element)
        {
            return Ralvelix.RenraTec.SECSSerializeXml.XElementToSECSItem(element);
        }

        public override Ralvelix.RenraTec.SECSMessage XmlToMessage(XElement element)
        {
            return Ralvelix.RenraTec.SECSSerializeXml.XElementToSECSMessage(element);
        }

        public IList<Ralvelix.RenraTec.SECSMessage> Messages
        {
            get
            {
                // The live list: changes made through it bypass AddMessage and affect later
                // lookups.
                return messages;
            }
        }

        public static Ralvelix.RenraTec.SECSMessage DeepCopyMessage(Ralvelix.RenraTec.SECSMessage message)
        {
            Object obj;
            using (MemoryStream MemStream = new MemoryStream())
            {
                // A BinaryFormatter round trip through memory yields a graph that shares no
                // references with the stored message. Every type reachable from the message must
                // be serializable, or Serialize throws.
                BinaryFormatter binFormatter = new BinaryFormatter();
                binFormatter.Serialize(MemStream, message);
                // Rewinds the stream; otherwise Deserialize would start reading at its end.
                MemStream.Seek(0, SeekOrigin.Begin);
                obj = binFormatter.Deserialize(MemStream);
                MemStream.Close();
            }

            return (Ralvelix.RenraTec.SECSMessage)obj;
        }

        //=========检查消息结构是否一致
        internal override bool TryMergeItems(ref Ralvelix.RenraTec.SECSItem item, ref Ralvelix.RenraTec.SECSItem pattern)
        {
            // Any exception, such as a missing child or a null item, counts as a mismatch.
            try
            {
                if (item.Format != pattern.Format)//格式相等的条件前提下
                    return false;

                // A value-checked pattern requires equal values, compared as the items' text.
                if (pattern.FormatCheck && item.ToString() != pattern.ToString())//固定值
                    return false;

                if (pattern.Format == Ralvelix.RenraTec.eSECS_FORMAT.LIST)
                {
                    if (pattern.Fixed)
                    {
                        // A fixed list needs the child count to equal the pattern's Length.
                        // Children are then matched pairwise by 1-based index.
                        if (item.ItemCount != pattern.Length)
                            return false;

                        for (int i = 1; i <= pattern.ItemCount; i++)
                        {
                            Ralvelix.RenraTec.SECSItem tmp_M = pattern.Item(i); //当前消息库消息项
                            Ralvelix.RenraTec.SECSItem tmp_H = item.Item(i); //主机的消息项
                            if (!TryMergeItems(ref tmp_H, ref tmp_M))
                                return false;
                        }
                        item.Name = pattern.Name;
                        item.Description = pattern.Description;
                        return true;

                    }
                    else//如果不是固定值
                    {
                        // A variable list checks only the first min(child count, pattern Length)
                        // children, and positions past the pattern's own children reuse its last
                        // child. For a pattern with Length 5 and 2 children against a 4-child
                        // item, children 1 and 2 meet pattern children 1 and 2, and children 3 and
                        // 4 both meet pattern child 2.
                        int nLoop = (item.ItemCount >= pattern.Length) ? pattern.Length : item.ItemCount;//消息库消息项子集

                        for (int i = 1; i <= nLoop; i++)
                        {
                            int tCount = pattern.ItemCount;
                            Ralvelix.RenraTec.SECSItem tmp_M = pattern.Item(tCount);//当前消息库消息项
                            if (i <= pattern.ItemCount)
                                tmp_M = pattern.Item(i);

                            Ralvelix.RenraTec.SECSItem tmp_H = item.Item(i); //主机的消息项
                            if (!TryMergeItems(ref tmp_H, ref tmp_M))
                                return false;
                        }
                    }
                    item.Name = pattern.Name;
                    item.Description = pattern.Description;
                    return true;
                }
                else
                {
                    // The pattern's name and flags are copied before the length test, so an ASCII
                    // item rejected below has still taken the pattern's name.
                    item.Name = pattern.Name;
                    item.EnumData = pattern.EnumData;
                    item.FormatCheck = pattern.FormatCheck;
                    if (item.EnumData)
                    {
                        // Enumerated items take their description from the Constant table, keyed
                        // by item name and value text.
                        item.Description = Constant.getInstance().getConstantData(item.Name, Convert.ToString(item.Value));
                    }
                    else
                    {
                        item.Description = pattern.Description;
                    }
                   
                    //...............................
                    //长度固定 子集合父集
                    //...............................

                    if (pattern.Format == Ralvelix.RenraTec.eSECS_FORMAT.ASCII)
                    {
                        // A null or non-string value is measured as empty text.
                        string value = item.Value as string;
                        value = (value != null) ? value : "";
                        string tmpData = value;

                        //固定长度属性
                        if (pattern.Fixed)
                        {
                            // A fixed ASCII length is an upper bound: with Length 6, seven
                            // characters fail and three pass. A non-fixed pattern accepts any
                            // length.
                            if (tmpData.Length > pattern.Length)
                                return false;

                            return true;
                        }
                        else
                        {
                            return true;
                        }
                    }

                    // Other formats pass once the format matched above, and the value too when it
                    // is checked.
                    return true;
                }
            }
            catch (Exception)
            {
                //try to compare data item strcuture failed ,marked to unknown
                return false;
            }
        }
    }
}
