/*
 * Holds a set of named SECS transactions keyed by name and moves them to and from an XML file or
 * string. Validate loads a file by turning each transaction element into a transaction through
 * XmlToTransaction and passing it to ApplyTransaction. SaveTransaction goes the other way through
 * TransactionToXml, and message and item conversion is handed to the library's XML serializer.
 * Lookups by stream and function scan every stored transaction, and ParseTransaction returns a
 * serialized copy. TryMergeItems checks a received item against its definition and copies the
 * definition's name and description onto it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Linq;

internal class TransactionStore : Ralvelix.RenraTec.SECSLibrary
{
    /// <summary>
    /// Keyed by transaction name; ApplyTransaction renames an incoming transaction instead of
    /// overwriting, so a name already present is never replaced through that method.
    /// </summary>
    private readonly Dictionary<string, Ralvelix.RenraTec.SECSTransaction> transactions;
    /// <summary>
    /// Reassigned by Validate, SaveTransaction and LoadTransaction to the last document loaded,
    /// parsed or built; nothing else in this class reads it.
    /// </summary>
    private XDocument document;

    /// <summary>
    /// Passes two empty strings to the other constructor, which hands them to the base class.
    /// </summary>
    public TransactionStore() : this("", "")
    {
    }

    public TransactionStore(string s, string t) : base(s, t)
    {
        transactions = new Dictionary<string, Ralvelix.RenraTec.SECSTransaction>();
        document = new XDocument();
    }

    /// <summary>
    /// 加入交易至CEDF集
    /// </summary>
    /// <param name="s">交易</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ApplyTransaction(Ralvelix.RenraTec.SECSTransaction s)
    {
        // A null transaction is ignored rather than stored.
        if (s == null)
        {
            return;
        }
        // On a name clash a fixed resource suffix is appended first; if that name is taken too,
        // the smallest counter from 1 up that gives a free key is added. With A, A+suffix and
        // A+suffix+1 stored, a new A becomes A+suffix+2. The rename changes the caller's object as
        // well.
        if (transactions.ContainsKey(s.Name))
        {
            s.Name += ResourceCrypto.ResourceDecryptor.GetResourceString(22298);
            if (transactions.ContainsKey(s.Name))
            {
                int i = 1;
                while (transactions.ContainsKey(s.Name + i.ToString()))
                {
                    i++;
                }
                s.Name += i.ToString();
                transactions.Add(s.Name, s);
            }
            else
            {
                transactions.Add(s.Name, s);
            }
        }
        else
        {
            transactions.Add(s.Name, s);
        }
    }

    /// <summary>
    /// 返回某个CEDF交易
    /// </summary>
    /// <param name="s">CEDF交易名称</param>
    /// <returns>NULL：不存在</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override Ralvelix.RenraTec.SECSTransaction ParseTransaction(string s)
    {
        // Unknown names give null, and a null name makes the dictionary lookup throw
        // ArgumentNullException. A found entry is returned through CloneTransaction, so edits to
        // the result leave the stored transaction unchanged.
        if (transactions.ContainsKey(s))
        {
            return CloneTransaction(transactions[s]);
        }
        return null;
    }

    /// <summary>
    /// 删除CEDF交易
    /// </summary>
    /// <param name="s">交易名称</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RemoveTransaction(string s)
    {
        // Names not present are ignored.
        if (transactions.ContainsKey(s))
        {
            transactions.Remove(s);
        }
    }

    /// <summary>
    /// 是否存在S号F信息
    /// </summary>
    /// <param name="s">S号</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal override bool HasTransaction(int s)
    {
        // Only the primary message's stream is compared; a transaction without a primary never
        // matches, whatever its secondary holds.
        return transactions.Any(pair => (pair.Value.Primary != null && pair.Value.Primary.Stream == s));
    }

    /// <summary>
    /// 是否存在消息
    /// </summary>
    /// <param name="s">Stream</param>
    /// <param name="t">Function</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal override bool HasTransactionRange(int s, int t)
    {
        // Stops at the first transaction whose primary or secondary has both the stream and the
        // function. Stream 1 with function 2 therefore matches a transaction whose secondary is
        // S1F2 even when its primary is S1F1.
        foreach (KeyValuePair<string, Ralvelix.RenraTec.SECSTransaction> v in transactions)
        {
            if (v.Value.Primary != null && v.Value.Primary.Stream == s && v.Value.Primary.Function == t)
            {
                return true;
            }
            if (v.Value.Secondary != null && v.Value.Secondary.Stream == s && v.Value.Secondary.Function == t)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 返回消息
    /// </summary>
    /// <remarks>该方法无返回数据</remarks>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override Ralvelix.RenraTec.SECSMessage ParseMessage(string s)
    {
        // Always throws NotSupportedException, whatever the argument.
        throw new NotSupportedException(ResourceCrypto.ResourceDecryptor.GetResourceString(22308));
    }

    /// <summary>
    /// 返回消息
    /// </summary>
    /// <param name="s">Stream</param>
    /// <param name="t">Function</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal override List<Ralvelix.RenraTec.SECSMessage> ParseMessageRange(int s, int t)
    {
        // Adds at most one message per transaction: the secondary is checked only when the primary
        // doesn't match. Each entry is a Clone of the stored message, cast with as, so a clone of
        // another type would be added as null.
        List<Ralvelix.RenraTec.SECSMessage> list_m = new List<Ralvelix.RenraTec.SECSMessage>();
        foreach (KeyValuePair<string, Ralvelix.RenraTec.SECSTransaction> p in transactions)
        {
            if (p.Value.Primary != null && p.Value.Primary.Stream == s && p.Value.Primary.Function == t)
            {
                Ralvelix.RenraTec.SECSMessage m = p.Value.Primary.Clone() as Ralvelix.RenraTec.SECSMessage;
                list_m.Add(m);
            }
            else if (p.Value.Secondary != null && p.Value.Secondary.Stream == s && p.Value.Secondary.Function == t)
            {
                Ralvelix.RenraTec.SECSMessage m = p.Value.Secondary.Clone() as Ralvelix.RenraTec.SECSMessage;
                list_m.Add(m);
            }
        }
        // An empty list, not null, comes back when nothing matches.
        return list_m;
    }

    /// <summary>
    /// 读取CEDF文件
    /// </summary>
    /// <param name="s">文件名</param>
    /// <returns>成功与否</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Validate(string s)
    {
        // Clearing first means a failed load leaves the field null rather than holding an earlier
        // document.
        document = null;
        try
        {
            document = XDocument.Load(s);
            // Without the expected root element, false is returned before the stored transactions
            // are touched.
            XElement xedf = document.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(16420));
            if (xedf == null)
            {
                return false;
            }
            // Entries are dropped only once the root is found; an exception after this point
            // returns false and keeps whatever was added so far.
            transactions.Clear();
            // Name and Description change only when the attribute is present, so a file without
            // them keeps the previous values.
            if (xedf.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18168)) != null)
            {
				Name = (String)xedf.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18168));
            }
            if (xedf.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18180)) != null)
            {
				Description = (String)xedf.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18180));
            }
            // Unreadable transaction elements come back null and ApplyTransaction drops them;
            // duplicate names are renamed rather than lost.
            foreach (XElement xtran in xedf.Elements(ResourceCrypto.ResourceDecryptor.GetResourceString(22170)))
            {
                Ralvelix.RenraTec.SECSTransaction t = XmlToTransaction(xtran);
                ApplyTransaction(t);
            }
        }
        catch (System.Exception)
        {
            // Any exception, including a missing or malformed file, is reported as false.
            return false;
        }
        return true;
    }

    /// <summary>
    /// 保存成CEDF文件  
    /// </summary>
    /// <param name="s">文件名</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SaveTransaction(string s)
    {
        // A new document is built on every save: a root carrying Name and Description, then one
        // child per stored transaction in dictionary enumeration order.
        document = null;
        document = new XDocument();
        XElement xedf = new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(16420));
        document.AddFirst(xedf);
        // SetAttributeValue removes an attribute whose value is null, so a null Name or
        // Description is left out of the file.
        xedf.SetAttributeValue(ResourceCrypto.ResourceDecryptor.GetResourceString(18168), Name);
        xedf.SetAttributeValue(ResourceCrypto.ResourceDecryptor.GetResourceString(18180), Description);
        foreach (KeyValuePair<string, Ralvelix.RenraTec.SECSTransaction> v in transactions)
        {
            Ralvelix.RenraTec.SECSTransaction t = v.Value;
            XElement xtran = TransactionToXml(t);
            if (xtran != null)
            {
                xedf.Add(xtran);
            }
        }
        // Errors while writing the file are not caught here and reach the caller.
        document.Save(s);
    }

    /// <summary>
    /// 将属性值转换成一个SECSTransaction
    /// </summary>
    /// <param name="s">XML字符串</param>
    /// <returns>SECSTransaction实例</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override Ralvelix.RenraTec.SECSTransaction LoadTransaction(string s)
    {
        try
        {
            // The string's root must be a single transaction element. A different root makes
            // Element return null, which XmlToTransaction turns into null, and bad XML is caught
            // and also gives null. The result is not added to the store.
            document = XDocument.Parse(s);
            return XmlToTransaction(document.Element(ResourceCrypto.ResourceDecryptor.GetResourceString(22170)));
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 将一个SECSTransaction转换成属性值表达方式
    /// </summary>
    /// <param name="s">SECSTransaction实例</param>
    /// <returns>XML字符串</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override String TransactionToText(Ralvelix.RenraTec.SECSTransaction s)
    {
        // A null transaction makes TransactionToXml return null, so this call then throws
        // NullReferenceException.
        return TransactionToXml(s).ToString();
    }

    /// <summary>
    /// 将一个SECSTransaction转换成属性值表达方式    
    /// </summary>
    /// <param name="s">SECSTransaction实例</param>
    /// <returns>XML属性值</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override XElement TransactionToXml(Ralvelix.RenraTec.SECSTransaction s)
    {
        if (s == null)
        {
            return null;
        }
        XElement xtran = new XElement(ResourceCrypto.ResourceDecryptor.GetResourceString(22170));
        xtran.SetAttributeValue(ResourceCrypto.ResourceDecryptor.GetResourceString(18168), s.Name);
        xtran.SetAttributeValue(ResourceCrypto.ResourceDecryptor.GetResourceString(18180), s.Description);
        // bool.ToString writes True or False; XmlToTransaction trims and upper-cases the text
        // before comparing it.
        xtran.SetAttributeValue(ResourceCrypto.ResourceDecryptor.GetResourceString(22424), s.ExpectReply.ToString());
        if (s.Primary != null)
        {
            // Both messages become sibling elements told apart only by the name attribute set
            // next, which replaces any name the serializer wrote; XmlToTransaction routes them
            // back by these two label values.
            XElement xmsg = MessageToXml(s.Primary);
            xmsg.SetAttributeValue(ResourceCrypto.ResourceDecryptor.GetResourceString(18168), ResourceCrypto.ResourceDecryptor.GetResourceString(22130));
            xtran.Add(xmsg);
        }
        if (s.Secondary != null)
        {
            XElement xmsg = MessageToXml(s.Secondary);
            xmsg.SetAttributeValue(ResourceCrypto.ResourceDecryptor.GetResourceString(18168), ResourceCrypto.ResourceDecryptor.GetResourceString(22148));
            xtran.Add(xmsg);
        }
        return xtran;
    }

    /// <summary>
    /// 将一个XML属性值转换成一个SECSTransaction表达方式 
    /// </summary>
    /// <param name="s">XML属性值</param>
    /// <returns>SECSTransaction实例</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override Ralvelix.RenraTec.SECSTransaction XmlToTransaction(XElement s)
    {
        try
        {
            if (s == null)
            {
                return null;
            }
            Ralvelix.RenraTec.SECSTransaction t = new Ralvelix.RenraTec.SECSTransaction();
            // Missing name or description attributes leave the new transaction's defaults in
            // place.
            if (s.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18168)) != null)
            {
				t.Name = (String)s.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18168));
            }
            if (s.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18180)) != null)
            {
				t.Description = (String)s.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18180));
            }
            String v = null;
            if (s.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(22424)) != null)
            {
				v = (String)s.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(22424));
            }
            // A missing attribute or any value other than the expected marker leaves ExpectReply
            // false; the value is trimmed and upper-cased with the invariant culture before the
            // comparison.
            if (v != null && v.Trim().ToUpper(CultureInfo.InvariantCulture) == ResourceCrypto.ResourceDecryptor.GetResourceString(21928))
            {
                t.ExpectReply = true;
            }
            else
            {
                t.ExpectReply = false;
            }
            // Each message element is routed by its name label; a later element with the same
            // label replaces an earlier one, and other labels are skipped. A message element
            // without a name attribute throws NullReferenceException, which the catch turns into a
            // null transaction.
            foreach (XElement xmsg in (IEnumerable<XElement>)s.Elements(ResourceCrypto.ResourceDecryptor.GetResourceString(18206)))
            {
                XAttribute strLabPS = xmsg.Attribute(ResourceCrypto.ResourceDecryptor.GetResourceString(18168));
                if (strLabPS.Value.Trim() == ResourceCrypto.ResourceDecryptor.GetResourceString(22130))
                {
                    t.Primary = XmlToMessage(xmsg);
                }
                else if (strLabPS.Value.Trim() == ResourceCrypto.ResourceDecryptor.GetResourceString(22148))
                {
                    t.Secondary = XmlToMessage(xmsg);
                }
            }
            return t;
        }
        catch (System.Exception)
        {
            // Any failure while reading discards the whole transaction.
            return null;
        }
    }

    /// <summary>
    /// 将XML属性值转换成一个SECSMessage
    /// </summary>
    /// <param name="s">XML属性值</param>
    /// <returns>SECSMessage实例</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override Ralvelix.RenraTec.SECSMessage XmlToMessage(XElement s)
    {
        // Delegates to the library's XML serializer with no checks of its own, like the three
        // conversion methods that follow.
        return Ralvelix.RenraTec.SECSSerializeXml.XElementToSECSMessage(s);
    }

    /// <summary>
    /// 将SECSMessage转换成XML表达方式  
    /// </summary>
    /// <param name="s">SECSMessage实例</param>
    /// <returns>XML属性值</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override XElement MessageToXml(Ralvelix.RenraTec.SECSMessage s)
    {
        return Ralvelix.RenraTec.SECSSerializeXml.SECSMessageToXElement(s);
    }

    /// <summary>
    /// 将SECSItem转换成XML表达方式    
    /// </summary>
    /// <param name="s">SECSItem实例</param>
    /// <returns>XML属性值</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override XElement ItemToXml(Ralvelix.RenraTec.SECSItem s)
    {
        return Ralvelix.RenraTec.SECSSerializeXml.SECSItemToXElement(s);
    }

    /// <summary>
    /// 将XML属性值转换成一个SECSItem   
    /// </summary>
    /// <param name="s">XML属性值</param>
    /// <returns>SECSItem实例</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override Ralvelix.RenraTec.SECSItem XmlToItem(XElement s)
    {
        return Ralvelix.RenraTec.SECSSerializeXml.XElementToSECSItem(s);
    }

    /// <summary>
    /// 返回CEDF索引
    /// </summary>
    /// <returns>CEDF交易集合</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IDictionary<string, Ralvelix.RenraTec.SECSTransaction> GetTransactions()
    {
        // Returns the live dictionary, not a copy, so callers' additions and removals change the
        // store directly and skip the renaming in ApplyTransaction.
        return transactions;
    }

    #region "私有"

    /// <summary>
    /// 拷贝CEDF交易
    /// </summary>
    /// <param name="s">源CEDF交易</param>
    /// <returns>拷贝的CEDF交易</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Ralvelix.RenraTec.SECSTransaction CloneTransaction(Ralvelix.RenraTec.SECSTransaction s)
    {
        // Deep-copies by a binary serialization round trip through a memory stream; every object
        // the transaction references must be serializable, or Serialize throws and the exception
        // reaches ParseTransaction's caller.
        Object t;
        using (MemoryStream m = new MemoryStream())
        {
            BinaryFormatter b = new BinaryFormatter();
            b.Serialize(m, s);
            // Rewinding lets Deserialize read from the start of what was just written.
            m.Seek(0, SeekOrigin.Begin);
            t = b.Deserialize(m);
        }
        return (Ralvelix.RenraTec.SECSTransaction)t;
    }

    /// <summary>
    /// 比较两个SECSItem，若相同返回true，否则返回false
    /// </summary>
    /// <param name="s">收到的SECSItem</param>
    /// <param name="t">CEDF的定义</param>
    /// <returns>成功或失败</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal override bool TryMergeItems(ref Ralvelix.RenraTec.SECSItem s, ref Ralvelix.RenraTec.SECSItem t)
    {
        try
        {
            // s is the received item and t its definition; a format mismatch fails at every
            // nesting level.
            if (s.Format != t.Format)
            {
                return false;
            }
            // With FormatCheck set, the received value must equal the defined value once both items
            // are converted to text, every value of an array included.
            if (t.FormatCheck)
            {
                if (s.ToString() != t.ToString())
                {
                    return false;
                }
            }
            if (t.Format == Ralvelix.RenraTec.eSECS_FORMAT.LIST)
            {
                // A fixed list needs exactly Length received children and checks them pairwise,
                // child i against definition child i, with 1-based indexes.
                if (t.Fixed)
                {
                    if (s.ItemCount != t.Length)
                    {
                        return false;
                    }
                    for (Int32 i = 1; i <= t.ItemCount; i++)
                    {
                        Ralvelix.RenraTec.SECSItem t_item = t.Item(i);
                        Ralvelix.RenraTec.SECSItem s_item = s.Item(i);
                        if (!TryMergeItems(ref s_item, ref t_item))
                        {
                            return false;
                        }
                    }
                    // Name and Description go onto the received list only after every child
                    // matched; children already updated in nested calls keep their new values even
                    // if a later sibling fails.
                    s.Name = t.Name;
                    s.Description = t.Description;
                    return true;
                }
                else
                {
                    // A variable list accepts up to Length children and checks each against the
                    // definition's first child. A definition with Length 5 accepts 0 to 5 received
                    // children of that shape, and an empty received list passes without reading
                    // t.Item(1).
                    if (s.ItemCount > t.Length)
                    {
                        return false;
                    }
                    for (Int32 i = 1; i <= s.ItemCount; i++)
                    {
                        Ralvelix.RenraTec.SECSItem t_item = t.Item(1);
                        Ralvelix.RenraTec.SECSItem s_item = s.Item(i);
                        if (!TryMergeItems(ref s_item, ref t_item))
                        {
                            return false;
                        }
                    }
                    s.Name = t.Name;
                    s.Description = t.Description;
                    return true;
                }
            }
            else
            {
                // Name, EnumData and FormatCheck are copied before the length check below, so they
                // stay changed even when false is returned.
                s.Name = t.Name;
                s.EnumData = t.EnumData;
                s.FormatCheck = t.FormatCheck;
                // The description comes from the constant table, looked up by the item name just
                // copied and the value converted to a string.
                if (s.EnumData)
                {
                    s.Description = Ralvelix.RenraTec.Constant.getInstance().getConstantData(s.Name, Convert.ToString(s.Value));

                }
                else
                {
                    s.Description = t.Description;
                }
                // Only ASCII items get a length check. A null or non-string value counts as empty,
                // and the text may be at most Length characters, so up to 8 when Length is 8. The
                // fixed and non-fixed branches apply the same limit.
                if (t.Format == Ralvelix.RenraTec.eSECS_FORMAT.ASCII)
                {
                    String strTemp = s.Value as String ?? "";
                    if (t.Fixed)
                    {
                        if (strTemp.Length > t.Length)
                        {
                            return false;
                        }
                        return true;
                    }
                    if (strTemp.Length > t.Length)
                    {
                        return false;
                    }
                    return true;
                }
            }
            // Other non-list formats pass once the format and any value check succeed.
            return true;
        }
        catch (System.Exception)
        {
            // Any exception raised during the comparison, such as one from a null item, is
            // reported as a mismatch.
            return false;
        }
    }
    #endregion
}
