using System;

namespace Ralvelix.RenraTec
{
    /// <summary>
    /// 消息数据结构 - 用于封装SECS消息信息的类。
    /// </summary>
    /// <remarks>
    /// 可选属性说明：<br />
    /// SystemBytes - 消息ID属性。<br />
    /// IsAutoReply - 自动回复标志属性。<br />
    /// AutoReplyMessageName - 自动回复消息名称属性。
    /// </remarks>
    [Serializable]
    public class SECSMessage : ICloneable
    {
        #region Private Fields

        /// <summary>
        /// 消息描述文本
        /// </summary>
        private string m_Description;
        /// <summary>
        /// 消息名称字符串
        /// </summary>
        private string m_Name;
        /// <summary>
        /// 流号数值
        /// </summary>
        private int m_Stream;
        /// <summary>
        /// 功能号数值
        /// </summary>
        private int m_Function;
        /// <summary>
        /// SECS消息项
        /// </summary>
        private SECSItem m_Root;
        /// <summary>
        /// 消息ID属性
        /// </summary>
        private long m_SystemBytes;
        /// <summary>
        /// 设备ID
        /// </summary>
        private short m_DeviceID;
        /// <summary>
        /// W位的值：设为TRUE表示希望接收回文
        /// </summary>
        private Boolean m_WBit;
        /// <summary>
        /// 消息来源标志属性
        /// </summary>
        private Boolean m_IsHost;
        /// <summary>
        /// 消息原始字节
        /// </summary>
        private byte[] m_OrgHeadBytes;
        /// <summary>
        /// 解析成功与否的标志属性
        /// </summary>
        private Boolean m_FormatOK;
        /// <summary>
        /// 自动回复消息标志
        /// </summary>
        private Boolean m_IsAutoReply;
        /// <summary>
        /// 判断是否需要生成消息ID号
        /// </summary>
        private Boolean m_bGenSysBytes;
        /// <summary>
        /// 自动回复消息的名称
        /// </summary>
        private string m_AutoReplyMessageName;
        /// <summary>
        /// 消息事务
        /// </summary>
        private SECSTransaction m_Transaction;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// 获取或设置解析成功与否的标志属性。
        /// </summary>
        public Boolean FormatOK
        {
            get { return m_FormatOK; }
            set { m_FormatOK = value; }
        }

        /// <summary>
        /// 获取或设置判断是否需要生成消息ID号的标志属性。
        /// </summary>
        public Boolean IsGenSysBytes
        {
            get { return m_bGenSysBytes; }
            // Defaults to true from the constructor. Set it false to keep an assigned SystemBytes
            // value.
            set { m_bGenSysBytes = value; }
        }

        /// <summary>
        /// 获取或设置消息事务。
        /// </summary>
        public SECSTransaction Transaction
        {
            get { return m_Transaction; }
            set { m_Transaction = value; }
        }

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// SECS消息构造函数。
        /// </summary>
        public SECSMessage()
            : this("", "")
        { }

        /// <summary>
        /// SECS消息的构造函数。为消息名称和消息描述文本提供初始值。
        /// </summary>
        /// <param name="name">消息名称字符串。</param>
        /// <param name="desc">消息描述文本。</param>
        public SECSMessage(string name, string desc)
        {
            // New messages start with message ID generation on and FormatOK true. WBit, IsHost and
            // IsAutoReply start false, and SystemBytes and the device ID start at zero. The
            // parameterless constructor passes empty strings, so Name and Description are never
            // null unless set later.
            m_bGenSysBytes = true;
            m_FormatOK = true;
            m_Name = name;
            m_Description = desc;
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// 克隆方法，根据当前实例建立并返回一个新对象。
        /// </summary>
        /// <returns>克隆后的新对象。</returns>
        public object Clone()
        {
            // MemberwiseClone copies every field shallowly, so the clone shares the stored byte
            // array and the Transaction object with this message. Only Root is replaced below.
            SECSMessage theClone = (SECSMessage)this.MemberwiseClone();
            if (this.Root != null)
            {
                // Gives the clone its own item from Root.Clone, so the two messages do not point
                // at the same Root item. A null Root stays null in the clone.
                theClone.Root = (SECSItem)this.Root.Clone();
            }
            return theClone;
        }

        #endregion Public Methods

        #region Internal/Private Methods

        /// <summary>
        /// 获取或设置解析后的消息体根节点。
        /// </summary>
        public SECSItem Root
        {
            get { return m_Root; }
            set { m_Root = value; }
        }

        /// <summary>
        /// 获取或设置消息功能号。
        /// </summary>
        public int Function
        {
            get { return m_Function; }
            set { m_Function = value; }
        }

        /// <summary>
        /// 获取或设置W位的值：设为TRUE表示希望接收回文，设为FALSE表示不希望收到回复消息。
        /// </summary>
        public Boolean WBit
        {
            get { return m_WBit; }
            set { m_WBit = value; }
        }

        /// <summary>
        /// 获取或设置消息名称。
        /// </summary>
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        /// <summary>
        /// 获取或设置消息流号。
        /// </summary>
        public int Stream
        {
            get { return m_Stream; }
            set { m_Stream = value; }
        }

        /// <summary>
        /// 获取或设置消息ID属性。
        /// </summary>
        public long SystemBytes
        {
            get { return m_SystemBytes; }
            // The setter is internal, so code outside this assembly can read the message ID but
            // not assign it.
            internal set { m_SystemBytes = value; }
        }

        /// <summary>
        /// 获取设备ID。
        /// </summary>
        internal short GetDeviceId()
        {
            return m_DeviceID;
        }

        /// <summary>
        /// 设置设备ID。
        /// </summary>
        internal void SetDeviceId(short value)
        {
            // The device ID is held as a short, so callers must narrow wider values before passing
            // them in.
            m_DeviceID = value;
        }

        /// <summary>
        /// 获取或设置消息来源标志属性。
        /// </summary>
        public Boolean IsHost
        {
            get { return m_IsHost; }
            set { m_IsHost = value; }
        }

        /// <summary>
        /// 获取或设置消息描述文本。
        /// </summary>
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }

        }

        /// <summary>
        /// 获取消息原始字节。
        /// </summary>
        internal Byte[] GetHeaderBytes()
        {
            // Returns the stored array itself, not a copy. Changes made by the caller are seen by
            // this message and by any clone made from it.
            return m_OrgHeadBytes;
        }

        /// <summary>
        /// 设置消息原始字节。
        /// </summary>
        internal void SetHeaderBytes(Byte[] value)
        {
            // Keeps the caller's array reference as given, and null is accepted.
            m_OrgHeadBytes = value;
        }

        /// <summary>
        /// 返回一个代表当前实例的字符串。
        /// </summary>
        /// <returns>代表当前实例的字符串。</returns>
        public override string ToString()
        {
            // The text depends entirely on SecsFormatter.FormatMessage. Changing that formatter
            // changes what every message prints.
            return SecsFormatting.SecsFormatter.FormatMessage(this);
        }

        /// <summary>
        /// 获取或设置自动回复消息标志。
        /// </summary>
        public Boolean IsAutoReply
        {
            get { return m_IsAutoReply; }
            set { m_IsAutoReply = value; }
        }

        /// <summary>
        /// 获取或设置自动回复消息的名称。
        /// </summary>
        public string AutoReplyMessageName
        {
            get { return m_AutoReplyMessageName; }
            set { m_AutoReplyMessageName = value; }
        }

        #endregion Internal/Private Methods
    }
}
