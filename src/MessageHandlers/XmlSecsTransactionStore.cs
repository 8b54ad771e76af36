/*
 * Keeps named SECS transactions in memory, keyed by name, and converts them to and from an XML
 * layout whose element names come from ResourceDecryptor lookups. Validate loads a file, clears
 * the store and passes each transaction element through XmlToTransaction into ApplyTransaction.
 * SaveTransaction builds a fresh document from the dictionary through TransactionToXml and writes
 * it to disk. Message bodies are converted by XmlToItem and ItemToXml, which recurse into list
 * children. Lookups by name hand out deep copies, while GetTransactions exposes the live
 * dictionary, and each load, parse or save replaces the shared document field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Globalization;
using System.Linq;
using Ralvelix.RenraTec;
using System.Runtime.Serialization.Formatters.Binary;

namespace MessageHandlers
{

    /// <summary>
    /// Stores transactions in a dictionary and serializes them, their messages and nested items as
    /// XML, overriding the SECSLibrary members for loading, saving, lookup and template merging.
    /// </summary>
    internal class XmlSecsTransactionStore : SECSLibrary
    {
        #region Field

        /// <summary>
        /// Transactions keyed by their Name. ApplyTransaction keeps the keys unique by renaming,
        /// and ParseTransaction hands out deep copies of the values.
        /// </summary>
        private readonly Dictionary<string, SECSTransaction> transactions;

        /// <summary>
        /// Holds the XDocument from the last Validate, LoadTransaction or SaveTransaction call.
        /// Validate sets it to null before loading, so after a failed load it may still be null.
        /// </summary>
        private XDocument document;

        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// Passes two empty strings to the two-argument constructor, which forwards them unchanged
        /// to the base class.
        /// </summary>
        public XmlSecsTransactionStore()
            : this("", "")
        {
        }

        /// <summary>
        /// The Constructor of XmlSecsTransactionStore
        /// </summary>
        public XmlSecsTransactionStore(string s, string t)
            : base(
                  s, t
                )
        {
            // Both fields start out empty, so lookups and saves work before any file has been
            // loaded.
            transactions = new Dictionary<string, SECSTransaction>();
            document = new XDocument();
        }

        #endregion

        #region Function
        /// <summary>
        /// Add a SECSTransaction instance with the identify into this Container
        /// </summary>
        /// <param name="transaction">Transaction to add.</param>
        /// <remarks>If the identify already exists in this Container, a suffix is appended to the name.</remarks>
        public override void ApplyTransaction(SECSTransaction transaction)
        {
            // A null transaction is ignored, which lets Validate pass along the null that
            // XmlToTransaction returns for an element it cannot parse.
            if (transaction == null)
            {
                return;
            }

            // Keys must stay unique, so a clashing name is changed on the transaction object
            // itself before it is stored. The caller's object therefore ends up with the new Name.
            if (transactions.ContainsKey(transaction.Name))
            {
                // First attempt: append one fixed suffix from the resource lookup to the name.
                transaction.Name = transaction.Name + ResourceCrypto.ResourceDecryptor.GetResourceString(22298);
                if (transactions.ContainsKey(transaction.Name))
                {
                    // If the suffixed name is also taken, counting numbers are tried from 1
                    // upward. Example: with A, A plus suffix, and A plus suffix plus 1 all stored,
                    // the loop stops at 2 and the new key is A plus suffix plus 2.
                    int i = 1;
                    while (transactions.ContainsKey(transaction.Name + i.ToString()))
                    {
                        i++;
                    }
                    transaction.Name = transaction.Name + i.ToString();
                    transactions.Add(transaction.Name, transaction);
                }
                else
                {
                    transactions.Add(transaction.Name, transaction);
                }
            }
            else
            {
                // The name is free, so the transaction is stored under it unchanged.
                transactions.Add(transaction.Name, transaction);
            }
        }

        /// <summary>
        /// Acquire a SECSTransaction from this Container.
        /// </summary>
        /// <param name="name">The index identify of transaction.</param>
        /// <returns>Transaction acquired.</returns>
        public override SECSTransaction ParseTransaction(string name)
        {
            // A missing name gives null instead of throwing.
            if (transactions.ContainsKey(name))
            {
                // A deep copy is returned, so a caller can change the transaction or its messages
                // without altering the stored template.
                return DeepClone(transactions[name]);
            }

            return null;
        }

        /// <summary>
        /// Remove a SECSTransaction from this Container
        /// </summary>
        /// <param name="name">The identify of transaction to be removed.</param>
        public override void RemoveTransaction(string name)
        {
            // Removing a name that is not stored does nothing.
            if (transactions.ContainsKey(name))
            {
                transactions.Remove(name);
            }
        }

        internal override bool HasTransaction(int stream)
        {
            // Only primary messages are checked here. A transaction holding just a secondary with
            // this stream does not count, unlike HasTransactionRange, which checks both sides.
            return transactions.Any(
                   o => o.Value.Primary != null && o.Value.Primary.Stream == stream);
        }

        /// <summary>
        /// is transaction Container contain transaction related to this type of message?
        /// </summary>
        /// <param name="stream">stream of the message</param>
        /// <param name="function">function of the message</param>
        /// <returns>
        /// true means contain, otherwise does not contain
        /// </returns>
        internal override bool HasTransactionRange(int stream, int function)
        {
            // Stops at the first transaction whose primary or secondary matches both stream and
            // function. An empty store gives false.
            foreach (var item in transactions)
            {
                if (item.Value.Primary != null)
                {
                    if ((item.Value.Primary.Stream == stream) && (item.Value.Primary.Function == function))
                        return true;
                }
                if (item.Value.Secondary != null)
                {
                    if ((item.Value.Secondary.Stream == stream) && (item.Value.Secondary.Function == function))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Acquiring a SECSMessage by its identify is not supported by this Container.
        /// </summary>
        /// <param name="name">The index identify of message.</param>
        /// <returns>Never returns.</returns>
        public override SECSMessage ParseMessage(string name)
        {
            // Lookup here works only by transaction, so asking for a single message by name always
            // throws.
            throw new NotSupportedException(ResourceCrypto.ResourceDecryptor.GetResourceString(22308));
        }

        /// <summary>
        /// Collects clones of every message that matches stream and function, at most one per
        /// transaction: when the primary matches, the secondary is not checked. Example: a
        /// transaction with primary S1F1 and secondary S1F2 contributes its primary for function 1
        /// and its secondary for function 2.
        /// </summary>
        internal override List<SECSMessage> ParseMessageRange(int stream, int function)
        {
            List<SECSMessage> list = new List<SECSMessage>();
            foreach (var item in transactions)
            {
                if (item.Value.Primary != null && (item.Value.Primary.Stream == stream) && (item.Value.Primary.Function == function))
                {
                    // Cloning keeps the stored messages from being changed through the returned
                    // list. The as cast puts null in the list if Clone returns some other type.
                    SECSMessage m = item.Value.Primary.Clone() as SECSMessage;
                    list.Add(m);
                }
                else if (item.Value.Secondary != null && (item.Value.Secondary.Stream == stream) && (item.Value.Secondary.Function == function))
                {
                    SECSMessage m = item.Value.Secondary.Clone() as SECSMessage;
                    list.Add(m);
                }
            }
            // An empty list, never null, is returned when nothing matches.
            return list;
        }

        /// <summary>
        /// Read config xml file. 
        /// </summary>
        /// <param name="path">The path of the file to be readed.</param>
        /// <returns>Value indicate whether successful.</returns>
        public override bool Validate(string path)
        {
            // The old document is dropped first, so if loading throws, document stays null.
            document = null;
            try
            {
                // XDocument.Load throws for a missing file or malformed XML, and the catch below
                // turns that into false.
                document = XDocument.Load(path);
                // The root element must have the expected name. Otherwise false is returned before
                // the store is cleared, so the current transactions stay.
                XElement tns = document.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(16402));
                if (tns == null)
                {
                    return false;
                }

                // Clearing happens only after the root is found, and transactions from the file
                // replace the old ones rather than joining them.
                transactions.Clear();

                // The explicit string cast yields null when the child element is missing, so Name
                // and Description may become null.
                Name = (string)tns.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(18168));
                Description = (string)tns.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(18180));

                // Each transaction element goes through XmlToTransaction. Ones it cannot parse
                // come back null and ApplyTransaction skips them; duplicate names are renamed, not
                // rejected.
                foreach (XElement elem in tns.Elements(ResourceCrypto.ResourceDecryptor.GetResourceString(22454)))
                {
                    SECSTransaction transaction = XmlToTransaction(elem);
                    ApplyTransaction(transaction);
                }
            }
            catch (Exception)
            {
                // Any exception gives false, and transactions added before the failure stay in the
                // store.
                return false;
            }

            // True means the root was found and every element was visited without an exception,
            // not that every transaction parsed. Elements that gave null were simply left out.
            return true;
        }

        /// <summary>
        /// Parse xml from input transaction.
        /// </summary>
        /// <param name="element">XML to be parsed.</param>
        /// <returns></returns>
        public override SECSTransaction XmlToTransaction(XElement element)
        {
            // Parse failures are caught below and turned into a null result, so one bad element
            // does not stop a whole file load.
            try
            {
                // Null input gives null, which ApplyTransaction then ignores.
                if (element == null)
                {
                    return null;
                }
                SECSTransaction r = new SECSTransaction();

                // A missing Name or Description element leaves the value null through the explicit
                // string cast.
                r.Name = (string)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(18168));
                r.Description = (string)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(18180));

                // The reply flag is true only when the trimmed, upper-cased text equals the
                // resource string. A missing element or any other text means false.
                string strReplyExpected = (string)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(22424));
                if (strReplyExpected != null && strReplyExpected.Trim().ToUpper(CultureInfo.InvariantCulture) == ResourceCrypto.ResourceDecryptor.GetResourceString(21928))
                {
                    r.ExpectReply = true;
                }
                else
                {
                    r.ExpectReply = false;
                }

                XElement primary = element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(22130));
                if (primary != null)
                {
                    // The primary message takes the transaction's name and description, and its
                    // WBit comes from the reply flag.
                    r.Primary = new SECSMessage();
                    r.Primary.Name = r.Name;
                    r.Primary.Description = r.Description;
                    r.Primary.WBit = r.ExpectReply;

                    // Stream and function are read from the transaction element, not from inside
                    // the primary element. A missing or non-numeric value throws from the int
                    // cast, and the whole transaction becomes null.
                    r.Primary.Stream = (int)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(21880));
                    r.Primary.Function = (int)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(21896));

                    // The body is the item child of the primary element. XmlToItem returns null
                    // when that child is absent, which leaves a message with no root.
                    XElement item = primary.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(22480));
                    r.Primary.Root = XmlToItem(item);
                }

                XElement secondary = element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(22148));
                if (secondary != null)
                {
                    // When a primary exists, the secondary's stream and function are derived
                    // rather than read: same stream, function plus one. Example: primary S6F11
                    // gives secondary S6F12.
                    if (r.Primary != null)
                    {
                        // When the primary function is 0, no secondary is built even if the
                        // element exists. TransactionToXml writes an empty secondary element in
                        // that case.
                        if (r.Primary.Function != 0)
                        {
                            // Unlike the primary, the secondary gets no name, description or WBit
                            // here.
                            r.Secondary = new SECSMessage();
                            r.Secondary.Stream = r.Primary.Stream;
                            r.Secondary.Function = (int)(r.Primary.Function + 1);

                            XElement item = secondary.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(22480));
                            // The secondary body is read from the item child of the secondary
                            // element, parsed the same way as the primary's.
                            r.Secondary.Root = XmlToItem(item);
                        }
                    }
                    else
                    {
                        // With no primary, the shared stream and function elements belong to the
                        // secondary itself.
                        r.Secondary = new SECSMessage();
                        r.Secondary.Stream = (int)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(21880));
                        r.Secondary.Function = (int)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(21896));

                        XElement item = secondary.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(22480));
                        r.Secondary.Root = XmlToItem(item);
                    }
                }

                // The result can hold a primary, a secondary, both or neither, depending on which
                // elements exist.
                return r;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parse xml from input string.
        /// </summary>
        /// <param name="xml">String to be parsed.</param>
        /// <returns></returns>
        public override SECSTransaction LoadTransaction(string xml)
        {
            try
            {
                // The string must hold a single transaction element as its root, and the parsed
                // document replaces the document field.
                document = XDocument.Parse(xml);
                // Element returns null when the root has another name, and XmlToTransaction then
                // returns null.
                return XmlToTransaction(document.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(22454)));
            }
            catch (Exception)
            {
                // Malformed XML gives null rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// Write all message in this container into file.
        /// </summary>
        /// <param name="path">The path of the file to write.</param>
        public override void SaveTransaction(string path)
        {
            // The document is rebuilt from scratch on each save, so nothing from a previously
            // loaded file is kept.
            document = null;

            document = new XDocument();
            // The root uses the same element name that Validate requires, so a saved file can be
            // loaded again.
            XElement tns = new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(16402));

            document.AddFirst(tns);

            // XText rejects null, so a missing Name or Description is written as an empty element.
            tns.Add(new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(18168), new XText(Name ?? "")));
            tns.Add(new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(18180), new XText(Description ?? "")));

            // Transactions are written in dictionary enumeration order, each under its own Name.
            foreach (var item in transactions)
            {
                SECSTransaction transaction = item.Value;
                // TransactionToXml creates elements with the same name that Validate iterates
                // over.
                XElement ele = TransactionToXml(transaction);
                if (ele != null)
                {
                    tns.Add(ele);
                }
            }

            // Save sits outside any try block, so I/O errors reach the caller, unlike Validate,
            // which turns them into false.
            document.Save(path);
        }

        #region Transaction XML Operation
        /// <summary>
        /// Transform input transaction into xml
        /// </summary>
        /// <param name="transaction">Transaction</param>
        /// <returns>XElement of transaction</returns>
        public override XElement TransactionToXml(SECSTransaction transaction)
        {
            // A null transaction gives null, and SaveTransaction skips such results.
            if (transaction == null)
            {
                return null;
            }

            XElement tran = new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(22454));
            tran.Add(new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(18168), new XText(transaction.Name ?? "")));
            tran.Add(new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(18180), new XText(transaction.Description ?? "")));
            // The reply flag is written with bool.ToString, and XmlToTransaction upper-cases this
            // text before comparing it.
            tran.Add(new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(22424), new XText(transaction.ExpectReply.ToString())));

            // Only one stream and function pair is written: the primary's if there is one,
            // otherwise the secondary's. This matches XmlToTransaction, which derives the
            // secondary's numbers from the primary when both exist.
            if (transaction.Primary != null)
            {
                // The int casts in XmlToTransaction read these invariant-culture numbers back
                // regardless of machine settings.
                tran.Add(new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(21880), new XText(transaction.Primary.Stream.ToString(CultureInfo.InvariantCulture))));
                tran.Add(new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(21896), new XText(transaction.Primary.Function.ToString(CultureInfo.InvariantCulture))));
            }
            else if (transaction.Secondary != null)
            {
                tran.Add(new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(21880), new XText(transaction.Secondary.Stream.ToString(CultureInfo.InvariantCulture))));
                tran.Add(new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(21896), new XText(transaction.Secondary.Function.ToString(CultureInfo.InvariantCulture))));
            }

            if (transaction.Primary != null)
            {
                // The primary element is written even without a root item, so the primary message
                // is recreated on load.
                XElement primary = new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(22130));
                tran.Add(primary);

                // A null root leaves the primary element empty. XmlToItem then gets null and
                // returns null.
                if (transaction.Primary.Root != null)
                {
                    XElement item = ItemToXml(transaction.Primary.Root);
                    primary.Add(item);
                }
            }

            if (transaction.Secondary != null)
            {
                XElement secondary = new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(22148));
                tran.Add(secondary);

                // The secondary body is left out when the primary function is 0, because
                // XmlToTransaction builds no secondary in that case.
                if ((transaction.Primary == null) || ((transaction.Primary != null) && (transaction.Primary.Function != 0)))
                {
                    if (transaction.Secondary.Root != null)
                    {
                        XElement item = ItemToXml(transaction.Secondary.Root);
                        secondary.Add(item);
                    }
                }
            }

            return tran;
        }

        /// <summary>
        /// translate SECSTransaction instance into XML string
        /// </summary>
        /// <param name="transaction">transaction</param>
        /// <returns>XML string</returns>
        public override string TransactionToText(SECSTransaction transaction)
        {
            // Gives the XML text of the element built by TransactionToXml.
            return TransactionToXml(transaction).ToString();
        }
        #endregion

        #region SECSItem XML OPeration
        /// <summary>
        /// Transform input SECSItem into xml
        /// </summary>
        /// <param name="secsItem">SECSItem</param>
        /// <returns>XElement of SECSItem</returns>
        public override XElement ItemToXml(SECSItem secsItem)
        {
            // Null gives null. For a list child, XElement.Add then ignores the null.
            if (secsItem == null)
            {
                return null;
            }
            // Each item element carries name, description, type and, for non-list formats, a value
            // child; these are the same children that XmlToItem reads.
            XElement item = new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(22480));
            item.Add(new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(18168), new XText(secsItem.Name)));
            item.Add(new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(18180), new XText(secsItem.Description)));

            // Lists write only a type marker plus one nested item element per child, with no value
            // element.
            if (secsItem.Format == eSECS_FORMAT.LIST)
            {
                XElement x = new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(22492), new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(22508)));
                item.Add(x);

                // Children are indexed from 1, so Item(i + 1) covers 1 through ItemCount.
                for (int i = 0; i < secsItem.ItemCount; i++)
                {
                    // Recursion handles nested lists to any depth.
                    XElement items = ItemToXml(secsItem.Item(i + 1));
                    item.Add(items);
                }
            }
            else
            {
                XElement type = new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(22492));
                XText t = null;
                // A format not named below leaves t null. Add ignores null, so the type element is
                // then written empty.
                switch (secsItem.Format)
                {
                    case eSECS_FORMAT.ASCII:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(22520));
                        break;
                    case eSECS_FORMAT.BINARY:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(22534));
                        break;
                    case eSECS_FORMAT.BOOLEAN:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(22550));
                        break;
                    case eSECS_FORMAT.F4:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(4652));
                        break;
                    case eSECS_FORMAT.F8:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(4684));
                        break;
                    case eSECS_FORMAT.U1:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(5056));
                        break;
                    case eSECS_FORMAT.U2:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(5064));
                        break;
                    case eSECS_FORMAT.U4:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(5072));
                        break;
                    case eSECS_FORMAT.U8:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(5080));
                        break;
                    case eSECS_FORMAT.I1:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(5024));
                        break;
                    case eSECS_FORMAT.I2:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(5032));
                        break;
                    case eSECS_FORMAT.I4:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(5040));
                        break;
                    case eSECS_FORMAT.I8:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(5048));
                        break;
                    case eSECS_FORMAT.JIS8:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(5088));
                        break;
                    case eSECS_FORMAT.CHAR2:
                        t = new XText(ResourceCrypto.ResourceDecryptor.GetResourceString(5010));
                        break;
                }
                type.Add(t);
                item.Add(type);


                // The value element uses the same name that XmlToItem reads the value from.
                XElement val = new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(22568));
                XText content = null;

                // An empty item writes an empty value element, and XmlToItem reads empty text back
                // as a null Value.
                if (secsItem.IsEmpty)
                {
                    content = new XText("");
                }
                else
                {
                    // Each numeric and boolean case wraps a single value in a one-element array,
                    // so scalars and arrays go through the same formatter. Example: a single U2
                    // value 7 is formatted exactly like the array {7}.
                    switch (secsItem.Format)
                    {
                        case eSECS_FORMAT.ASCII:
                            // Text formats are written as the raw string, with no formatter.
                            content = new XText((string)secsItem.Value);
                            break;
                        case eSECS_FORMAT.BINARY:
                            if (secsItem.IsArray)
                            {
                                // A binary array goes through the binary formatter and is trimmed.
                                // A single binary value is written as a one-element array, so it
                                // reads back through the same hex parser.
                                content = new XText(SecsFormatting.SecsFormatter.FormatBinary((byte[])secsItem.Value).Trim());
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatBinary(new byte[] { (byte)secsItem.Value }).Trim());
                            }
                            break;
                        case eSECS_FORMAT.BOOLEAN:
                            if (secsItem.IsArray)
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatBooleans((bool[])secsItem.Value));
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatBooleans(new bool[] { (bool)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.F4:
                            if (secsItem.IsArray)
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatSingles((float[])secsItem.Value));
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatSingles(new float[] { (float)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.F8:
                            if (secsItem.IsArray)
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatDoubles((double[])secsItem.Value));
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatDoubles(new double[] { (double)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.U1:
                            if (secsItem.IsArray)
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatBytes((byte[])secsItem.Value));
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatBytes(new byte[] { (byte)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.U2:
                            if (secsItem.IsArray)
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatUInt16s((ushort[])secsItem.Value));
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatUInt16s(new ushort[] { (ushort)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.U4:
                            if (secsItem.IsArray)
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatUInt32s((uint[])secsItem.Value));
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatUInt32s(new uint[] { (uint)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.U8:
                            if (secsItem.IsArray)
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatUInt64s((ulong[])secsItem.Value));
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatUInt64s(new ulong[] { (ulong)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.I1:
                            if (secsItem.IsArray)
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatInt8s((sbyte[])secsItem.Value));
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatInt8s(new sbyte[] { (sbyte)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.I2:
                            if (secsItem.IsArray)
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatInt16s((short[])secsItem.Value));
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatInt16s(new short[] { (short)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.I4:
                            if (secsItem.IsArray)
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatInt32s((int[])secsItem.Value));
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatInt32s(new int[] { (int)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.I8:
                            if (secsItem.IsArray)
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatInt64s((long[])secsItem.Value));
                            }
                            else
                            {
                                content = new XText(SecsFormatting.SecsFormatter.FormatInt64s(new long[] { (long)secsItem.Value }));
                            }
                            break;
                        case eSECS_FORMAT.JIS8:
                            content = new XText((string)secsItem.Value);
                            break;
                        case eSECS_FORMAT.CHAR2:
                            content = new XText((string)secsItem.Value);
                            break;
                    }
                }

                // Content is null only for a format the switch does not cover; Add then leaves the
                // value element empty.
                val.Add(content);
                item.Add(val);
            }

            return item;
        }

        /// <summary>
        /// Parse xml from input string.
        /// </summary>
        /// <param name="element">XML to be parsed.</param>
        /// <returns></returns>
        public override SECSItem XmlToItem(XElement element)
        {
            // Null input, such as a missing item child, gives null.
            if (element == null)
            {
                return null;
            }

            // Name, description and type are trimmed, and the type is also upper-cased, so the
            // matches below ignore case.
            string name = ((string)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(18168))).Trim();
            string desc = ((string)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(18180))).Trim();
            string itemType = ((string)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(22492))).Trim().ToUpper(CultureInfo.InvariantCulture);

            // A list collects every nested item element recursively, in document order, and
            // ignores any value element of its own.
            if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(22582))
            {
                SECSItem r = new SECSItem(eSECS_FORMAT.LIST, name, desc);
                foreach (XElement elem in element.Elements(ResourceCrypto.ResourceDecryptor.GetResourceString(22480)))
                {
                    SECSItem item = XmlToItem(elem);
                    r.Add(item);
                }

                return r;
            }
            else
            {
                SECSItem item = null;
                // The value is trimmed for parsing; ASCII, JIS8 and CHAR2 text is read again below
                // untrimmed, so its leading and trailing spaces are kept across a save and load.
                string itemValue = ((string)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(22568))).Trim();

                if (itemType != null)
                {
                    // Each type string maps to one format, and JIS8 accepts two different type
                    // strings. An unknown type leaves item null, and null is returned with no
                    // value set.
                    if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(22520))
                        item = new SECSItem(eSECS_FORMAT.ASCII, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(5010))
                        item = new SECSItem(eSECS_FORMAT.CHAR2, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(22594))
                        item = new SECSItem(eSECS_FORMAT.BINARY, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(4992))
                        item = new SECSItem(eSECS_FORMAT.BOOLEAN, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(5024))
                        item = new SECSItem(eSECS_FORMAT.I1, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(5032))
                        item = new SECSItem(eSECS_FORMAT.I2, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(5040))
                        item = new SECSItem(eSECS_FORMAT.I4, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(5048))
                        item = new SECSItem(eSECS_FORMAT.I8, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(5056))
                        item = new SECSItem(eSECS_FORMAT.U1, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(5064))
                        item = new SECSItem(eSECS_FORMAT.U2, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(5072))
                        item = new SECSItem(eSECS_FORMAT.U4, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(5080))
                        item = new SECSItem(eSECS_FORMAT.U8, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(4652))
                        item = new SECSItem(eSECS_FORMAT.F4, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(4684))
                        item = new SECSItem(eSECS_FORMAT.F8, name, desc);
                    else if (itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(5088)
                        || itemType == ResourceCrypto.ResourceDecryptor.GetResourceString(22610))
                        item = new SECSItem(eSECS_FORMAT.JIS8, name, desc);
                }

                // Because itemValue is trimmed, empty or whitespace-only text gives a null Value
                // even for text formats. Example: a value of three spaces becomes null.
                if (string.IsNullOrEmpty(itemValue))
                {
                    if (item != null)
                        item.Value = null;
                }
                else
                {
                    // Text formats keep the untrimmed string as it is, with no parsing.
                    if (item != null && (item.Format == eSECS_FORMAT.ASCII || item.Format == eSECS_FORMAT.JIS8 || item.Format == eSECS_FORMAT.CHAR2))
                    {
                        item.Value = (string)element.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(22568));
                    }
                    else if (item != null)
                    {
                        // Each parser returns an array. A single element is stored as a scalar,
                        // more than one as an array, so a one-element array saved by ItemToXml
                        // comes back as a scalar. Example: U4 text for {5} becomes uint 5, not
                        // uint[].
                        switch (item.Format)
                        {
                            case eSECS_FORMAT.BINARY:
                                // Binary text is parsed as hex bytes. The test here is more than
                                // one element, which for one byte gives the same result as the
                                // other cases.
                                var ms = Parsing.ArrayParser.ParseHexBytes(itemValue);
                                if (ms.Length > 1)
                                    item.Value = ms;
                                else
                                    item.Value = ms[0];
                                break;
                            case eSECS_FORMAT.BOOLEAN:
                                var bls = Parsing.ArrayParser.ParseBoolArray(itemValue);

                                if (bls.Length == 1)
                                    item.Value = bls[0];
                                else
                                    item.Value = bls;
                                break;
                            case eSECS_FORMAT.U1:
                                var u1 = Parsing.ArrayParser.ParseByteArray(itemValue);
                                if (u1.Length == 1)
                                    item.Value = u1[0];
                                else
                                    item.Value = u1;
                                break;
                            case eSECS_FORMAT.U2:
                                var u2 = Parsing.ArrayParser.ParseUShortArray(itemValue);
                                if (u2.Length == 1)
                                    item.Value = u2[0];
                                else
                                    item.Value = u2;
                                break;
                            case eSECS_FORMAT.U4:
                                var u4 = Parsing.ArrayParser.ParseUIntArray(itemValue);
                                if (u4.Length == 1)
                                    item.Value = u4[0];
                                else
                                    item.Value = u4;
                                break;
                            case eSECS_FORMAT.U8:
                                var u8 = Parsing.ArrayParser.ParseULongArray(itemValue);
                                if (u8.Length == 1)
                                    item.Value = u8[0];
                                else
                                    item.Value = u8;
                                break;
                            case eSECS_FORMAT.I1:
                                var ii1 = Parsing.ArrayParser.ParseSByteArray(itemValue);
                                if (ii1.Length == 1)
                                    item.Value = ii1[0];
                                else
                                    item.Value = ii1;
                                break;
                            case eSECS_FORMAT.I2:
                                var i2 = Parsing.ArrayParser.ParseShortArray(itemValue);
                                if (i2.Length == 1)
                                    item.Value = i2[0];
                                else
                                    item.Value = i2;
                                break;
                            case eSECS_FORMAT.I4:
                                var i4 = Parsing.ArrayParser.ParseIntArray(itemValue);
                                if (i4.Length == 1)
                                    item.Value = i4[0];
                                else
                                    item.Value = i4;
                                break;
                            case eSECS_FORMAT.I8:
                                var i8 = Parsing.ArrayParser.ParseLongArray(itemValue);
                                if (i8.Length == 1)
                                    item.Value = i8[0];
                                else
                                    item.Value = i8;
                                break;
                            case eSECS_FORMAT.F4:
                                var f4 = Parsing.ArrayParser.ParseFloatArray(itemValue);
                                if (f4.Length == 1)
                                    item.Value = f4[0];
                                else
                                    item.Value = f4;
                                break;
                            case eSECS_FORMAT.F8:
                                var f8 = Parsing.ArrayParser.ParseDoubleArray(itemValue);
                                if (f8.Length == 1)
                                    item.Value = f8[0];
                                else
                                    item.Value = f8;
                                break;
                        }
                    }
                }

                // Unknown types give null, and XmlToTransaction then leaves that message without a
                // root.
                return item;
            }
        }
        #endregion

        public override XElement MessageToXml(SECSMessage message)
        {
            // Single messages use the SECSSerializeXml layout rather than the transaction layout
            // built above.
            return SECSSerializeXml.SECSMessageToXElement(message);
        }

        public override SECSMessage XmlToMessage(XElement element)
        {
            // Delegates to SECSSerializeXml, the counterpart of the call in MessageToXml.
            return SECSSerializeXml.XElementToSECSMessage(element);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Get the internal data structure of transaction.
        /// </summary>
        public IDictionary<string, SECSTransaction> GetTransactions()
        {
            // This is the live dictionary, not a copy. Changes made through it skip the renaming
            // in ApplyTransaction and show up in later saves.
            return transactions;
        }
        #endregion

        #region Private method

        /// <summary>
        /// Copies the whole object graph by binary serialization into memory and reading it back,
        /// so the copy shares no references with the stored transaction. BinaryFormatter throws if
        /// any type in the graph is not marked serializable.
        /// </summary>
        private static SECSTransaction DeepClone(SECSTransaction transaction)
        {
            object result;

            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, transaction);
                // The stream must be rewound to the start before Deserialize can read what
                // Serialize wrote.
                stream.Seek(0, SeekOrigin.Begin);
                result = formatter.Deserialize(stream);
            }

            return (SECSTransaction)result;
        }

        /// <summary>
        /// Copies template metadata onto item in place when their shapes agree, returning false at
        /// the first mismatch. The ref parameters are never reassigned, so all changes happen
        /// through the objects, and children merged before a failing child stay changed.
        /// </summary>
        internal override bool TryMergeItems(ref SECSItem item, ref SECSItem template)
        {
            try
            {
                // Formats must match exactly, so a list never merges with a scalar.
                if (item.Format != template.Format)
                {
                    return false;
                }
                // With FormatCheck set on the template, the values must match as well.
                if (template.FormatCheck)
                {
                    // Values are compared only as the items' text from ToString, which lists
                    // every value of an array.
                    if (item.ToString() != template.ToString())
                        return false;
                }

                // For lists, pairs of children are walked up to the smaller count, recursing into
                // each pair; the two branches differ only in which count bounds the loop. Example:
                // an item with 3 children and a template with 5 compares children 1 to 3, and
                // extra children on either side are left alone.
                if (template.Format == eSECS_FORMAT.LIST)
                {
                    if (item.ItemCount < template.ItemCount)
                    {
                        for (int i = 0; i < item.ItemCount; i++)
                        {
                            SECSItem rt = (SECSItem)template.Item(i + 1);
                            SECSItem rs = (SECSItem)item.Item(i + 1);
                            // A failed child stops the merge at once, before this list's name and
                            // description are copied.
                            if (!TryMergeItems(ref rs, ref rt))
                                return false;
                        }
                        // The list's own name and description come from the template only after
                        // every compared child has merged.
                        item.Name = template.Name;
                        item.Description = template.Description;
                    }
                    else
                    {
                        for (int i = 0; i < template.ItemCount; i++)
                        {
                            SECSItem rt = (SECSItem)template.Item(i + 1);
                            SECSItem rs = (SECSItem)item.Item(i + 1);
                            if (!TryMergeItems(ref rs, ref rt))
                                return false;
                        }
                        item.Name = template.Name;
                        item.Description = template.Description;
                    }
                    // Reached only when all compared children merged.
                    return true;
                }
                else
                {
                    // Scalars take the template's name and flags, so the EnumData check below sees
                    // the template's value.
                    item.Name = template.Name;
                    item.EnumData = template.EnumData;
                    item.FormatCheck = template.FormatCheck;

                    if (item.EnumData)
                    {
                        // For enumerated data, the description comes from the Constant lookup
                        // instead of the template, keyed by the new name and the item's value as
                        // text.
                        item.Description = Constant.getInstance().getConstantData(item.Name, Convert.ToString(item.Value));
                    }
                    else
                    {
                        item.Description = template.Description;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                // Any exception, such as a null argument or a failed lookup, gives false.
                return false;
            }
        }
        #endregion
    }

}
