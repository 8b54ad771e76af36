/*
 * Loads a table of named constants from an XML file and answers string lookups by constant name
 * and item key. It also holds the tag names used for SECS message XML. getInstance lazily builds
 * one shared Constant whose init reads the file at the static configFile path. init deserializes
 * that file through XmlSerializer into ConstantList, then calls Init on each ConstantData so its
 * items are indexed by key, and adds each one to a dictionary by name. getConstantData finds the
 * ConstantData by name and asks its get for the item, which falls back to the DEFAULT_KEY item
 * when the key is absent. The tag fields play no part in the lookup.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;
using Serilog;
using FormatNameLookup;

namespace Ralvelix.RenraTec
{
    /*
        主要是透過這個物件取得摘要物件ConstantData的設定檔,這邊的測試Demo是放在當下指令所在位置的目錄底下,使用端可以依需求自訂設定檔存放位置。在使用getConstantData()方法時在只要知道要使用的設定檔名稱即可,key部分透過該函式亦可直接取得該設定檔ConstantData的預設key值ConstantData.DEFAULT_KEY,沒有透過Config來建構:
        如果沒有從Config建構的Constant物件,方法如下可以透過getConstantData()方法來直接取得只有包含預設<item>的值
     
        ex: 
        Constant.getInstance().getConstantData("address", "receive");
        Constant.getInstance().getConstantData("MACHINE_ADDRESS", ConstantData.DEFAULT_KEY);	//輸出的結果會依照自定義的XML設定檔的MACHINE_ADDRESS摘要物件的ConstantData.DEFAULT_KEY的值輸出
        
    */
    public class Constant
    {
        // Item tags are the format names that ItemFormatCodes.GetFormatName writes, upper-cased,
        // because SECSSerializeXml upper-cases a tag before comparing it.
        public static readonly string sITEM_TAG_List = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.LIST).ToUpper();
        public static readonly string sITEM_TAG_ASCII = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.ASCII).ToUpper();
        public static readonly string sITEM_TAG_BINARY = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.BINARY).ToUpper();
        public static readonly string sITEM_TAG_Boolean = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.BOOLEAN).ToUpper();
        public static readonly string sITEM_TAG_CHAR = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.CHAR2).ToUpper();
        public static readonly string sITEM_TAG_JIS8 = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.JIS8).ToUpper();
        public static readonly string sITEM_TAG_I1 = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.I1).ToUpper();
        public static readonly string sITEM_TAG_I2 = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.I2).ToUpper();
        public static readonly string sITEM_TAG_I4 = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.I4).ToUpper();
        public static readonly string sITEM_TAG_I8 = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.I8).ToUpper();
        public static readonly string sITEM_TAG_U1 = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.U1).ToUpper();
        public static readonly string sITEM_TAG_U2 = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.U2).ToUpper();
        public static readonly string sITEM_TAG_U4 = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.U4).ToUpper();
        public static readonly string sITEM_TAG_U8 = ItemFormatCodes.GetFormatName((int)eSECS_FORMAT.U8).ToUpper();
        /// <summary>
        /// Unlike the format tags above, these are compile-time constants, so their values are
        /// copied into every assembly that uses them and keep the mixed case written here.
        /// </summary>
        public const string sITEM_TAG_Length = "Length";
        public const string sITEM_TAG_Fixed = "Fixed";
        public const string sITEM_TAG_ElementName = "ElementName";
        public const string sITEM_TAG_EnumData = "EnumData";
        public const string sITEM_TAG_FormatCheck = "FormatCheck";

        // The stores read the message elements that SECSSerializeXml writes under this name.
        public static readonly string sMESSAGE_TAG_SECSMESSAGE = ResourceCrypto.ResourceDecryptor.GetResourceString(18206);
        public const string sMESSAGE_TAG_Name = "Name";
        public const string sMESSAGE_TAG_MessageName = "MessageName";
        public const string sMESSAGE_TAG_Description = "Description";
        public const string sMESSAGE_TAG_Stream = "Stream";
        public const string sMESSAGE_TAG_Function = "Function";
        public const string sMESSAGE_TAG_WBit = "WBit";
        public const string sMESSAGE_TAG_isHost = "IsHost";
        public const string sMESSAGE_TAG_IsAutoReply = "IsAutoReply";
        public const string sMESSAGE_TAG_AutoReplyMsgName = "AutoReplyMessageName";
        public const string sMESSAGE_TAG_SECSItem = "SECSItem";
        public const string sMESSAGE_TAG_SECSTransaction = "SECSTransaction";
        public const string sMESSAGE_TAG_TransactionTag = "Tag";

        /// <summary>
        /// Names of the parts of a transaction element: its device id, reply flag, system bytes and
        /// the primary and secondary messages.
        /// </summary>
        public const string sSECSTRANSACTION_TAG_DeviceID = "DeviceID";
        public const string sSECSTRANSACTION_TAG_ExpectReply = "ExpectReply";
        public const string sSECSTRANSACTION_TAG_SystemBytes = "SystemBytes";
        public const string sSECSTRANSACTION_TAG_Primary = "Primary";
        public const string sSECSTRANSACTION_TAG_Secondary = "Secondary";

        /// <summary>
        /// These match the text that bool.ToString() produces, so flag values written from a bool
        /// compare equal to them.
        /// </summary>
        public const string sTrue = "True";
        public const string sFalse = "False";
        public const string sHost = "HOST";
        public const string sEquipment = "EQUIPMENT";

        /// <summary>
        /// All three statics are set by the static constructor at the end of the class, which runs
        /// before getInstance is first used, so syncRoot is never null when it is locked.
        /// </summary>
        static string configFile;
        static Constant singleton;
        static object syncRoot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Constant getInstance()
        {
            // Once an instance exists, callers take this unlocked fast path and never touch the
            // lock again.
            if (singleton == null)
            {
                lock (syncRoot)
                {
                    // The second check stops a thread that waited on the lock from building and
                    // loading a second instance after the first thread has finished.
                    if (singleton == null)
                    {
                        // The instance is published only after init has run, so a thread that
                        // passes the outer null check never sees it half filled. It is published
                        // even when init throws, so only the first call fails.
                        Constant instance = new Constant(configFile);
                        try
                        {
                            instance.init();
                        }
                        finally
                        {
                            singleton = instance;
                        }
                    }
                }
            }
            return singleton;
        }


        /// <summary>
        /// Maps each ConstantData.Name to its entry. It is filled only by init, so it stays empty
        /// if the file is empty or has no constants element.
        /// </summary>
        Dictionary<string, ConstantData> constants;

        // 用來測試產生此XML物件的方法
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void test1()
        {
            XmlWriter writerTest = null;
            XmlWriterSettings settingsXml = new XmlWriterSettings();
            settingsXml.Indent = true;
            settingsXml.Encoding = Encoding.UTF8;

            try
            {
                writerTest = XmlWriter.Create("Config/TestConfig.xml", settingsXml);
            }
            catch (Exception e)
            {
            }

            // Builds the smallest ConstantList, one constant named "test" with no item list, so
            // the serializer shows the element layout that init expects to read back.
            ConstantList cll = new ConstantList();
            cll.consts = new List<ConstantData>(); // 建立List來裝入所有設定的物件
            cll.consts.Add(new ConstantData() { Name = "test" }); // 新增一個物件


            XmlSerializer serializer = new XmlSerializer(typeof(ConstantList)); // 設定XML的根節點(或是該XML的外層最大包覆元素名稱)
            serializer.Serialize(writerTest, cll);    // 寫入XML並輸出測試
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void init()
        {
            // A relative path resolves against the process's current directory. A missing file
            // makes ReadAllText throw, and the exception reaches the first getInstance caller.
            string xml = File.ReadAllText(configFile);
            if (string.IsNullOrEmpty(xml))
            {
                return;
            }

            // The text is turned back into UTF-8 bytes so that XmlSerializer can read it from a
            // stream.
            using (MemoryStream configXmlMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))// 從MemoryStream讀取設定檔的XML文字訊息
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ConstantList));// 設定XML的根節點(或是該XML的外層最大包覆元素名稱)
                // The expected layout is configuration, then constants, then constant elements
                // with a name attribute, each holding items, then item elements with key, value
                // and description attributes.
                List<ConstantData> cd = ((ConstantList)serializer.Deserialize(configXmlMemoryStream)).consts; // 將資料塞入List中,等待初始化資料
                if (cd == null)
                {
                    return;
                }

                // Each item must be indexed before it is stored. A repeated constant name makes
                // Dictionary.Add throw ArgumentException, and the constants read before it stay
                // loaded.
                foreach (ConstantData item in cd)
                {
                    item.Init();	// 忙資料初始化, 這部分是主要是將ConstantData設定檔的內容裝進Dictionary中
                    constants.Add(item.Name, item);	// 這部分是主要是將ConstantData物件裝進Dictionary中
                }
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private Constant(string file)
        {
            constants = new Dictionary<string, ConstantData>();
            // getInstance passes the same static path here, so this assignment leaves configFile
            // unchanged on that path.
            configFile = file;
        }


        //	名稱為ConstantData物件的名稱,
        //	itemKey為ConstantData物件下的名稱
        //	ex:透過下面方法可以從名稱為"RouteSetting"的ConstantData物件底下取得
        //	名稱為"SendAddress"的Item資料
        //這邊需要注意的是可以透過 ConstantData.DEFAULT_KEY 來預設讀取的key值
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getConstantData(string name, string itemKey)
        {
            // A null name makes ContainsKey throw ArgumentNullException. An unknown name returns
            // Constants.EMPTY_STRING instead of throwing.
            if (constants.ContainsKey(name))
            {
                ConstantData item = constants[name];
                if (item == null)
                {
                    return "";
                }

                // For example, take a constant "address" with items default=A and receive=B.
                // Asking for "receive" gives B, and asking for "send" falls back to A. A null
                // itemKey throws inside get.
                return item.get(itemKey).Value;
            }

            return Constants.EMPTY_STRING;	// 如果在所有的ConstantData中沒有找到相對應的名稱則回傳此值
        }
        static Constant()
        {
            configFile = "./Configs/LocalConfig.xml";
            singleton = null;
            syncRoot = new object();
        }
    }


    [Serializable]
    [XmlRoot("configuration")]
    public class ConstantList
    {
        // <summary>
        //根節點設定
        // </summary>
        List<ConstantData> configs;

        /// <summary>
        /// Maps the list to a constants wrapper element holding one constant element per entry.
        /// </summary>
        [XmlArray("constants")]
        [XmlArrayItem("constant")]
        public List<ConstantData> consts
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return configs;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                configs = value;
            }
        }
    }

    [Serializable]
    [XmlRoot("constant")]
    public class ConstantData
    {
        /// <summary>
        /// This is a mutable static field, so assigning it changes the fallback key used by get on
        /// every ConstantData at once.
        /// </summary>
        [XmlIgnore]
        public static string DEFAULT_KEY = "default";

        // Dictionary<string, ConstantItem> 可以比單用需List<>的效率還要佳
        Dictionary<string, ConstantItem> itemsDict;


        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()	// 忙資料初始化, 這部分是主要是將ConstantData設定檔的內容裝進Dictionary中
        {
            // A constant without an items element leaves cItems null, so its dictionary stays
            // empty and any later get on it throws.
            if (cItems == null)
            {
                return;
            }

            foreach (ConstantItem cd in cItems)
            {
                // A repeated or missing key attribute makes Add throw. Calling Init a second time
                // on the same object throws too, because every key is already present.
                itemsDict.Add(cd.Key, cd);
            }
        }


        List<ConstantItem> items;

        /// <summary>
        /// Maps the list to an items wrapper element holding item elements, each read into a
        /// ConstantItem through its attributes.
        /// </summary>
        [XmlArray("items")]
        [XmlArrayItem("item")]
        public List<ConstantItem> cItems
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return items;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                items = value;
            }
        }


        // 名稱
        string name;

        [XmlAttribute("name")]
        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return name;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                name = value;
            }
        }


        /// <summary>
        /// XmlSerializer calls this constructor and then sets the properties. Setting cItems does
        /// not fill itemsDict, which is why Init has to run afterwards. A constant with no name
        /// attribute is keyed under the empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConstantData()
        {
            itemsDict = new Dictionary<string, ConstantItem>();
            name = "";
        }


        // 確認是否有該Key
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool containsKey(string key)
        {
            return itemsDict.ContainsKey(key);
        }

        // 確認是否有該值
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool containsValue(ConstantItem value)
        {
            // ConstantItem does not override Equals, so this check finds only the same instance,
            // not an item with equal fields.
            return itemsDict.ContainsValue(value);
        }
        // 取得ConstantItem物件
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConstantItem get(string key)
        {
            // The lookup tries the exact key first. If the constant has no item keyed DEFAULT_KEY,
            // the indexer below throws KeyNotFoundException.
            if (itemsDict.ContainsKey(key))
            {
                return itemsDict[key];
            }

            return itemsDict[DEFAULT_KEY];
        }
    }

    [Serializable]
    public class ConstantItem
    {
        // key
        string key;
        [XmlAttribute("key")]
        public string Key
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return key;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                key = value;
            }
        }


        // 值
        string value;

        [XmlAttribute("value")]
        public string Value
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.value = value;
            }
        }


        // 備註
        string description;
        [XmlAttribute("description")]
        public string Description
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return description;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                description = value;
            }
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create items while reading the
        /// file.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConstantItem()
        { }

        /// <summary>
        /// Builds an item in code, as test1 would need for writing a sample file with items.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConstantItem(string key, string value, string description)
        {
            Key = key;
            Value = value;
            Description = description;
        }
    }
}
