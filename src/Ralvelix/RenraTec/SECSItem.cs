/*
 * Models one SECS-II data item: either a LIST that owns ordered child items, or a scalar or array
 * value of one wire format. Setting Value routes through a per-format converter that stores both
 * the typed value and its encoded payload bytes, and restores the previous state if conversion
 * throws. The Parent property is the one place that links a child into a parent's list or unlinks
 * it, so Add, Remove and Delete all work through it. EncodeToBytes walks the tree depth-first to
 * produce the header-plus-payload byte stream, while Clone, Clone2 and Duplicate build independent
 * copies of a subtree.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using ArrayEncoding;
using SecsFormatting;

namespace Ralvelix.RenraTec
{
    /// <summary>
    /// SECSII data item con control class
    /// </summary>
    [Serializable]
    public class SECSItem : ICloneable
    {
        #region Properties
        public int SetedItemCount;
        #endregion Properties

        #region Constructor
        /// <summary>
        /// Every other constructor chains here, so a new item always has an empty child list, no
        /// parent, no value and Fixed false, whatever its format.
        /// </summary>
        public SECSItem(eSECS_FORMAT type, string name, string desc)
        {
            m_Name = "";
            m_Description = "";
            m_ChildItems = new List<SECSItem>();
            m_Name = name;
            m_Format = type;
            m_Description = desc;

            m_fixed = false;
        }

        /// <summary>
        /// The parameterless form builds an empty LIST, which is ready to take children through
        /// Add.
        /// </summary>
        public SECSItem()
            : this(eSECS_FORMAT.LIST, "", "") { }

        public SECSItem(eSECS_FORMAT type)
            : this(type, "", "") { }

        public SECSItem(eSECS_FORMAT type, string name)
            : this(type, name, "") { }
        #endregion Constructor

        #region Methods of list data operations
        /// <summary>
        /// It returns the format of SECS data item.
        /// </summary>
        public eSECS_FORMAT Format
        {
            get { return m_Format; }
        }

        /// <summary>
        /// Check the child data item is included or not.
        /// </summary>
        /// <param name="child"> The child item to search for</param>
        public bool ContainsChild(SECSItem child)
        {
            // Only a LIST can hold children, so any other format answers false without looking at
            // the (always empty) child list.
            if (Format == eSECS_FORMAT.LIST)
            {
                foreach (SECSItem item in m_ChildItems)
                {
                    // Matching is by reference, not by Name or Value. Two distinct items with
                    // identical contents both count as different children. Only direct children
                    // are checked, not grandchildren.
                    if (object.ReferenceEquals(item, child))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Additionally, in the list data of this, add a child item.
        /// </summary>
        /// <param name="child"> The child item to add</param>
        public void Add(SECSItem child)
        {
            // A null child is ignored silently rather than rejected, so callers can pass an
            // optional item without checking it first.
            if( child == null ) return;

            if( Format != eSECS_FORMAT.LIST ) {
                throw new System.Exception("Error [09022] : Not a list. Add method error.");
            }

            // Adding the same instance twice is a no-op, which keeps each child at a single
            // position in the list.
            if( ContainsChild(child) ) return;

            // The Parent setter does the real work: it detaches the child from any previous parent
            // and appends it to the end of this list, so Add also moves an item between lists.
            child.Parent = this;
        }

        /// <summary>
        /// Itself is deleted from a parent's list.
        /// </summary>
        public void Delete()
        {
            // A root item, or one already detached, has nothing to leave, so the call returns
            // without error.
            if( Parent == null ) return;
            Parent.Remove(this);
        }

        /// <summary>
        /// A child data item is specified and it deletes from the list of its own.
        /// </summary>
        /// <param name="item"> The child item to remove</param>
        public void Remove(SECSItem item)
        {
            if( Format != eSECS_FORMAT.LIST ) {
                throw new System.Exception("Error [09102] : Not a list. Remove method error.");
            }
            // Membership is checked by reference before anything changes, so asking to remove a
            // foreign item throws instead of quietly doing nothing.
            if (m_ChildItems.Any(m=>object.ReferenceEquals(m,item)) )
            {
                // Clearing Parent is what takes the item out of m_ChildItems, through the setter's
                // null branch.
                item.Parent = null;
            }
             else {
                throw new System.Exception("Error [09180] : Item doesn't exist in list.");
            }
        }

        /// <summary>
        /// They are a list and an index referring to the item of the top, and were specified by the number. n-th data item [1-]
        /// </summary>
        /// <param name="nth"> The position of the item in the list</param>
        public SECSItem Item(int nth)
        {
            if( Format != eSECS_FORMAT.LIST ) {
                throw new System.Exception("Error [09246] : Not a list.");
            } 
            else
            {
                // Indexing is 1-based: Item(1) returns m_ChildItems[0] and Item(Count) the last
                // child. An nth of 0, a negative nth or one past the count throws.
                if(nth < 1 || nth > m_ChildItems.Count) {
                    throw new System.ArgumentOutOfRangeException("nth", "Error [09292] : Error when indexing item. The range of nth is out of index.");
                }
                else {
                    return m_ChildItems[nth - 1];
                }
            }
        }

        /// <summary>
        /// They take data item by an index and return it. n-th data item [1-]
        /// </summary>
        /// <param name="nth">The position of the item in the list</param>
        [System.Runtime.CompilerServices.IndexerName("SecsItem")]
        public SECSItem this[int nth]
        {
            // Same 1-based rules as Item(int): item[1] is the first child.
            get { return Item(nth); }
        }

        /// <summary>
        /// It returns child item specified by name
        /// </summary>
        /// <param name="itemName">It specifies item by name.</param>
        public SECSItem Item(string itemName)
        {
            if (Format != eSECS_FORMAT.LIST)
            {
                throw new System.Exception("Error [09246] : Not a list.");
            }
            // Direct children are scanned first, and the first child whose Name matches wins when
            // several share a name.
            foreach (SECSItem s in m_ChildItems)
            {
                if (s.Name == itemName)
                {
                    return s;
                }
            }
            // Only when no direct child matches does it search inside each child LIST, depth-first
            // and in list order. It returns the first non-null hit, or null if the name appears
            // nowhere in the subtree.
            return m_ChildItems.Where(m => m.Format== eSECS_FORMAT.LIST).Select(m=> m.Item(itemName)).FirstOrDefault(m => m != null);
        }
        #endregion Methods of list data operations

        #region Methods of setting and reading the properties
        /// <summary>
        /// Gets comment information of data item such as the expression of message segment and data format. Logging supplement information etc. record
        /// </summary>
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        /// <summary>
        /// Gets name of data item. When there is data of several same data items in list, it distinguishes by specifying this.
        /// </summary>
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
       }

        /// <summary>
        /// Gets an item when item's parent hierarchy was set.
        /// </summary>
        public SECSItem Parent
        {
            get
            {
                return m_Parent;
            }
            set
            {
                // Assigning null detaches the item: it is removed from the old parent's list and
                // the back-reference is cleared, and both steps are harmless when there was no
                // parent.
                if (value == null) //Delete item.
                {
                    if (m_Parent != null)
                    {
                        m_Parent.m_ChildItems.Remove(this);
                    }
                    m_Parent = null;
                    return;
                }
                // This refuses to make one of this item's own direct children its parent, which
                // would create a two-item cycle. Only direct children are checked.
                if (ContainsChild(value)) {
                        throw new System.Exception("Error [09382] : The specified item is included already.");
                }
                // The item leaves its old list before joining the new one, so it never sits in two
                // lists at once. Reassigning the same parent moves the item to the end of that
                // list.
                if (m_Parent != null) //Had a parent item
                {
                    m_Parent.m_ChildItems.Remove(this);
                    m_Parent = null;
                }
                //Active of parent item
                value.m_ChildItems.Add(this);
                m_Parent = value;
            }
        }

        /// <summary>
        /// Obtain SECSItem value or set value
        /// </summary>
        public object Value
        {
            get { return m_Value; }
            set
            {
                // Null clears both the typed value and the payload bytes. It leaves the array flag
                // as it was, and afterwards IsEmpty reports true for a non-list item.
                if( value == null ) {
                    m_Value = null;
                    m_objectValue = null;
                    return;
                }

                //変更前の値
                bool tmp_isArray = IsArray;
                // The old typed value, payload and array flag are saved so that a failed
                // conversion leaves the item exactly as it was before the assignment.
                object tmp_ValueObj = m_Value;
                byte[] tmp_objectValue = m_objectValue;
                try
                {
                    // The current Format picks the converter, so the same input becomes a
                    // different stored type per format. For example, 5 becomes a ushort under U2
                    // and a double under F8.
                    switch( Format ) {
                        case eSECS_FORMAT.ASCII:
                            ssValStr(value); break;
                        case eSECS_FORMAT.U2:
                            ssValU2(value); break;
                        case eSECS_FORMAT.U4:
                            ssValU4(value); break;
                        case eSECS_FORMAT.I2:
                            ssValI2(value); break;
                        case eSECS_FORMAT.I4:
                            ssValI4(value); break;
                        case eSECS_FORMAT.F4:
                            ssValF4(value); break;
                        case eSECS_FORMAT.U1:
                            ssValU1(value); break;
                        case eSECS_FORMAT.I1:
                            ssValI1(value); break;
                        case eSECS_FORMAT.BINARY:
                            ssValBi(value); break;
                        case eSECS_FORMAT.BOOLEAN:
                            ssValBo(value); break;
                        case eSECS_FORMAT.LIST:
                            ssValLi(value); break;
                        case eSECS_FORMAT.U8:
                            ssValU8(value); break;
                        case eSECS_FORMAT.I8:
                            ssValI8(value); break;
                        case eSECS_FORMAT.F8:
                            ssValF8(value); break;
                        case eSECS_FORMAT.JIS8:
                            ssValJis8(value); break;
                        case eSECS_FORMAT.CHAR2:
                            ssValChar2(value); break;
                        // A format with no converter leaves the value and payload untouched
                        // without raising an error.
                        default:
                            break;
                    }
                }
                catch( Exception ) {
                    // All three fields are put back before the exception is rethrown, so a bad
                    // assignment such as 300 into I1 leaves the prior value in place.
                    m_bIsArray = tmp_isArray;
                     m_Value = tmp_ValueObj;
                     m_objectValue = tmp_objectValue;
                     throw;
                }
            }
        }

        /// <summary>
        /// It sets after specifying formmat type and value.
        /// </summary>
        /// <param name="fmt">It specifies SEEC formmat for data item.</param>
        /// <param name="obj">It specifies value for data item.</param>
        public void SetValue(eSECS_FORMAT fmt, object obj)
        {
            // The format is switched first because the Value setter chooses its converter from
            // Format. If conversion fails, the old format is restored, and the Value setter has
            // already rolled back the value.
            eSECS_FORMAT tmp_Format = m_Format;

            try {
                m_Format = fmt;
                Value = obj;
            }
            catch( Exception ) {
                m_Format = tmp_Format;
                throw;
            }
        }

        /// <summary>
        /// Daep copy
        /// </summary>
        /// <returns></returns>
        public object Clone2()
        {
            // CopyDeep gives a copy that still points at this item's parent. Clearing m_Parent
            // makes the copy a detached root, which is also why the parent's list does not contain
            // it.
            SECSItem item = CopyDeep();
            item.m_Parent = null;
            return item;
        }

        private SECSItem CopyDeep()
        {
            // MemberwiseClone copies every field, including name, flags and length. The reference
            // fields handled below would otherwise still be shared with the source.
            SECSItem item = (SECSItem)MemberwiseClone();
            if (m_Value is Array)
                item.m_Value = ((Array)m_Value).Clone();
            if (m_objectValue != null)
                item.m_objectValue = object.ReferenceEquals(m_objectValue, m_Value) ? (byte[])item.m_Value : (byte[])m_objectValue.Clone();
            item.m_ChildItems = new List<SECSItem>();
            foreach (SECSItem child in m_ChildItems)
            {
                // Each child is copied recursively and pointed at the new parent directly, so the
                // source tree's lists are never touched.
                SECSItem copy = child.CopyDeep();
                copy.m_Parent = item;
                item.m_ChildItems.Add(copy);
            }
            return item;
        }

        #endregion Methods of setting and reading the properties

        /// <summary>
        /// Implement _ICloneable_.
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // The copy is built through public properties, not MemberwiseClone. Length is in place
            // before Value is assigned below, so ASCII padding in ssValStr uses the copied length.
            SECSItem item = new SECSItem(Format)
            {
                Name = Name,
                Description = Description,
                EncodingCode = EncodingCode,
                Parent = null,
                Fixed = Fixed,
                Length = Length,
                EnumData = m_enumCheck,
                FormatCheck = m_formatCheck
            };

            // If this Item is a List, then loop through and clone those items and add them to the new item.
            if (Format == eSECS_FORMAT.LIST)
            {
                for (int i = 1; i <= ItemCount; i++)
                {
                    SECSItem tmpItem = Item(i);
                    // Each child clone is attached through Add, which sets its Parent to the new
                    // item. Child order matches the source because Item(i) runs from 1 to
                    // ItemCount.
                    item.Add(tmpItem.Clone() as SECSItem);
                }
            }
            // Otherwise, copy over the Value property.
            else {
                // The value goes back through the Value setter, which re-runs the conversion. This
                // rebuilds the payload and array flag for the copy instead of sharing the source's
                // arrays.
                item.Value = Value;
            }

            return item;
        }

        public SECSItem Duplicate()
        {
            // A duplicate is appended to the same parent, so the item must already sit inside a
            // LIST. A root item throws.
            if( m_Parent == null || m_Parent.Format != eSECS_FORMAT.LIST ) {
                throw new System.Exception("Error [09474]");
            }
            // Clone leaves the copy without a parent, so Add can attach it. Add appends it to the
            // end of the parent's list, not next to the original.
            SECSItem item = (SECSItem)Clone();
            m_Parent.Add(item);
            return item;
        }

        #region Methods of data restoration
        void ssValI1(object value)
        {
            // Any array is accepted, whatever its element type. Each element is converted on its
            // own, so an object[] of mixed numbers works, but one out-of-range element makes
            // System.Convert throw and aborts the whole assignment.
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                sbyte[] _bufI1 = new sbyte[size];
                for( int i=0; i<size; ++i ) {
                    _bufI1[i] = System.Convert.ToSByte(array.GetValue(i));
                }
                m_Value = _bufI1;
                m_objectValue = ArrayToBytesEncoder.SBytesToBytes(_bufI1);
            }
            else {
                m_bIsArray = false;
                // A single value is stored unboxed as sbyte, and its payload is built through the
                // same one-element-array path as an array, so both cases encode alike.
                m_Value = System.Convert.ToSByte(value);

                sbyte[] _bufI1 = new sbyte[1];
                _bufI1[0] = (sbyte)m_Value;
                m_objectValue = ArrayToBytesEncoder.SBytesToBytes(_bufI1);
            }
        }

        void ssValI2(object value)
        {
            // Same pattern as ssValI1 with 16-bit signed values: each element goes through
            // Convert.ToInt16, which throws OverflowException outside -32768..32767.
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                short[] _bufI2 = new short[size];
                for( int i=0; i<size; ++i ) {
                    _bufI2[i] = System.Convert.ToInt16(array.GetValue(i));
                }
                m_Value = _bufI2;
                m_objectValue = ArrayToBytesEncoder.Int16sToBytes(_bufI2);
            }
            else {
                m_bIsArray = false;
                m_Value = System.Convert.ToInt16(value);

                short[] _bufI2 = new short[1];
                _bufI2[0] = (short)m_Value;
                m_objectValue = ArrayToBytesEncoder.Int16sToBytes(_bufI2);
            }
        }

        void ssValI4(object value)
        {
            // Same pattern with 32-bit signed values. The single-value branch stores an int, which
            // ToString later unboxes with a cast to int.
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                int[] _bufI4 = new int[size];
                for( int i=0; i<size; ++i ) {
                    _bufI4[i] = System.Convert.ToInt32(array.GetValue(i));
                }
                m_Value = _bufI4;
                m_objectValue = ArrayToBytesEncoder.Int32sToBytes(_bufI4);
            }
            else {
                m_bIsArray = false;
                m_Value = System.Convert.ToInt32(value);

                int[] _bufI4 = new int[1];
                _bufI4[0] = (int)m_Value;
                m_objectValue = ArrayToBytesEncoder.Int32sToBytes(_bufI4);
            }
        }

        void ssValI8(object value)
        {
            // Same pattern with 64-bit signed values, encoded through the shared encoder's Int64
            // routine.
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                long[] _bufI8 = new long[size];
                for( int i=0; i<size; ++i ) {
                    _bufI8[i] = System.Convert.ToInt64(array.GetValue(i));
                }
                m_Value = _bufI8;
                m_objectValue = ArrayToBytesEncoder.Int64sToBytes(_bufI8);
            }
            else {
                m_bIsArray = false;
                m_Value = System.Convert.ToInt64(value);

                long[] _bufI8 = new long[1];
                _bufI8[0] = (long)m_Value;
                m_objectValue = ArrayToBytesEncoder.Int64sToBytes(_bufI8);
            }
        }

        void ssValU1(object value)
        {
            // For U1 the converted byte array is used directly as the payload, with no encoder
            // call, so m_Value and m_objectValue are the same array instance.
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                byte[] _buf = new byte[size];
                for( int i=0; i<size; ++i ) {
                    _buf[i] = System.Convert.ToByte(array.GetValue(i));
                }
                m_Value = _buf;
                m_objectValue = _buf;
            }
            else {
                m_bIsArray = false;
                // Convert.ToByte accepts 0..255 only, so a value such as 256 or -1 throws and the
                // Value setter restores the old state.
                m_Value = System.Convert.ToByte(value);

                byte[] _bufU1 = new byte[1];
                _bufU1[0] = (byte)m_Value;
                m_objectValue = _bufU1;
            }
        }

        void ssValU2(object value)
        {
            // Same pattern with 16-bit unsigned values: a negative element makes Convert.ToUInt16
            // throw.
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                ushort[] _bufU2 = new ushort[size];
                for( int i=0; i<size; ++i ) {
                    _bufU2[i] = System.Convert.ToUInt16(array.GetValue(i));
                }
                m_Value = _bufU2;
                m_objectValue = ArrayToBytesEncoder.UInt16sToBytes(_bufU2);
            }
            else {
                m_bIsArray = false;
                m_Value = System.Convert.ToUInt16(value);

                ushort[] _bufU2 = new ushort[1];
                _bufU2[0] = (ushort)m_Value;
                m_objectValue = ArrayToBytesEncoder.UInt16sToBytes(_bufU2);
            }
        }

        void ssValU4(object value)
        {
            // Same pattern with 32-bit unsigned values, stored as uint and encoded through the
            // shared encoder.
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                uint[] _bufU4 = new uint[size];
                for( int i=0; i<size; ++i ) {
                    _bufU4[i] = System.Convert.ToUInt32(array.GetValue(i));
                }
                m_Value = _bufU4;
                m_objectValue = ArrayToBytesEncoder.UInt32sToBytes(_bufU4);
            }
            else {
                m_bIsArray = false;
                m_Value = System.Convert.ToUInt32(value);

                uint[] _bufU4 = new uint[1];
                _bufU4[0] = (uint)m_Value;
                m_objectValue = ArrayToBytesEncoder.UInt32sToBytes(_bufU4);
            }
        }

        void ssValU8(object value)
        {
            // Same pattern with 64-bit unsigned values, stored as ulong.
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                ulong[] _bufU8 = new ulong[size];
                for( int i=0; i<size; ++i ) {
                    _bufU8[i] = System.Convert.ToUInt64(array.GetValue(i));
                }
                m_Value = _bufU8;
                m_objectValue = ArrayToBytesEncoder.UInt64sToBytes(_bufU8);
            }
            else {
                m_bIsArray = false;
                m_Value = System.Convert.ToUInt64(value);

                ulong[] _bufU8 = new ulong[1];
                _bufU8[0] = (ulong)m_Value;
                m_objectValue = ArrayToBytesEncoder.UInt64sToBytes(_bufU8);
            }
        }

        void ssValF4(object value)
        {
            // Same pattern with single-precision floats. Double input is narrowed by
            // Convert.ToSingle, so precision can be lost without any error.
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                float[] _bufF4 = new float[size];
                for( int i=0; i<size; ++i ) {
                    _bufF4[i] = System.Convert.ToSingle(array.GetValue(i));
                }
                m_Value = _bufF4;
                m_objectValue = ArrayToBytesEncoder.SinglesToBytes(_bufF4);
            }
            else {
                m_bIsArray = false;
                m_Value = System.Convert.ToSingle(value);

                float[] _bufF4 = new float[1];
                _bufF4[0] = (float)m_Value;
                m_objectValue = ArrayToBytesEncoder.SinglesToBytes(_bufF4);
            }
        }

        void ssValF8(object value)
        {
            // Same pattern with double-precision floats.
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                double[] _bufF8 = new double[size];
                for( int i=0; i<size; ++i ) {
                    _bufF8[i] = System.Convert.ToDouble(array.GetValue(i));
                }
                m_Value = _bufF8;
                m_objectValue = ArrayToBytesEncoder.DoublesToBytes(_bufF8);
            }
            else {
                m_bIsArray = false;
                m_Value = System.Convert.ToDouble(value);

                double[] _bufF8 = new double[1];
                _bufF8[0] = (double)m_Value;
                m_objectValue = ArrayToBytesEncoder.DoublesToBytes(_bufF8);
            }
        }

        void ssValBo(object value)
        {
            // Each element goes through Convert.ToBoolean, so numbers map to true when non-zero,
            // and a string must read "True" or "False".
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                bool[] _bufBo = new bool[size];
                for( int i=0; i<size; ++i ) {
                    _bufBo[i] = System.Convert.ToBoolean(array.GetValue(i));
                }
                m_Value = _bufBo;
                m_objectValue = ArrayToBytesEncoder.BoolsToBytes(_bufBo);
            }
            else {
                m_bIsArray = false;
                m_Value = System.Convert.ToBoolean(value);

                bool[] _bufBo = new bool[1];
                _bufBo[0] = (bool)m_Value;
                m_objectValue = ArrayToBytesEncoder.BoolsToBytes(_bufBo);
            }
        }

        void ssValStr(object value)
        {
            // Strings are never treated as arrays: the whole text is one value, and ItemCount
            // reports its character count.
            m_bIsArray = false;
            string str = System.Convert.ToString(value);
            // When the port-wide switch is on, the text is padded with spaces up to Length, and
            // longer text is kept whole. With Length 5, "AB" gets five spaces appended and is cut
            // to "AB   ". With Length 2, "ABCD" stays "ABCD".
            if (SECSPort.SetAsciiValueAutoFillSpace)
            {
                var maxLen = (Length > str.Length ? Length : str.Length);
                str += new String(' ', maxLen);
                str = str.Substring(0, maxLen);
            }
            m_Value = str;
            ASCIIEncoding encode = new ASCIIEncoding();
            // ASCIIEncoding gives one byte per character, so the payload length equals the string
            // length.
            m_objectValue = encode.GetBytes(str);
        }

        void ssValBi(object value)
        {
            // BINARY follows the U1 path: the byte array is both the value and the payload, so the
            // two fields share one instance.
            if( value.GetType().IsArray ) {
                m_bIsArray = true;
                System.Array array = (System.Array)value;
                int size = array.Length;
                byte[] _buf = new byte[size];
                for( int i=0; i<size; ++i ) {
                    _buf[i] = System.Convert.ToByte(array.GetValue(i));
                }
                m_Value = _buf;
                m_objectValue = _buf;
            }
            else {
                m_bIsArray = false;
                m_Value = System.Convert.ToByte(value);
                m_objectValue = new byte[1];
                m_objectValue[0] = (byte)m_Value;
            }
        }

        void ssValJis8(object value)
        {
            // Only a real string is accepted. Unlike the ASCII path, there is no conversion of
            // other types and no padding.
            if (!(value is string)) throw new InvalidOperationException("Error [09556]：");
            m_bIsArray = false;
            string word = (string)value;
            m_Value = word;
            // Encoded as JIS 8-bit through Shift_JIS, whose single-byte range it is: ASCII and
            // half-width katakana take one byte each, so "AB" gives two payload bytes.
            m_objectValue = CodePagesEncodingProvider.Instance.GetEncoding(932).GetBytes(word);
        }

        void ssValChar2(object value)
        {
            if (!(value is string))
            {
                // Anything but a string is rejected before any field changes, so the Value setter
                // has nothing to restore.
                throw new ArgumentException("指定された値はstring型ではありません");
            }
            else
            {
                //文字列UTF-8でエンコードしてメッセージにセットする。
                m_bIsArray = false;
                m_Value = value;
                List<byte> binary = new List<byte>();
                // The payload is UTF-8, so its byte count can exceed the character count. For
                // example, "é" gives two payload bytes while ItemCount reports 1.
                var v = Encoding.UTF8.GetBytes((string)value);
                binary.AddRange(v);

                m_objectValue = binary.ToArray();
            }
        }

        void ssValLi(object value)
        {
            // A LIST holds no value of its own. Any assignment to Value just clears it, and its
            // contents live only in the child list.
            m_bIsArray = false;
            m_Value = null;
            m_objectValue = null;
        }
        #endregion Methods of data restoration


        #region Methods of data output
        /// <summary>
        /// Gets or sets the encoding code.
        /// </summary>
        /// <value>
        /// The encoding code.
        /// </value>
        public LCEncodingCode EncodingCode
        { 
            get{ return m_EncodingCode;}
            set{ m_EncodingCode = value;}
        }

        /// <summary>
        /// Whether the data item is to determine the length data whether they can take variety of values.
        /// </summary>
        public bool Fixed
        {
            get{ return m_fixed;}
            set{ m_fixed = value;}
        }

        /// <summary>
        /// If List, it will return a child number.
        /// Otherwise, it equals to the Length property.
        /// </summary>
        public int ItemCount
        {
            get
            {
                // For a LIST this is the number of direct children. Grandchildren are not counted.
                if( Format == eSECS_FORMAT.LIST ) {
                    return m_ChildItems.Count;
                }
                if( Value == null ) return 0;
                switch( Format )
                {
                    case eSECS_FORMAT.ASCII:
                    case eSECS_FORMAT.JIS8:
                    case eSECS_FORMAT.CHAR2:
                        {
                            // String formats count characters, not encoded bytes, so for CHAR2 or
                            // JIS8 this can differ from the payload length.
                            return ((string)Value).Length;
                        }
                }
                if( IsArray ) {
                    return ((System.Array)Value).Length;
                }
                // A non-null, non-array, non-string value counts as one element.
                return 1;
            }
        }


        int m_length;
        /// <summary>
        /// Length is only read by the ASCII padding path and copied by Clone. It does not limit
        /// other formats or the encoded length.
        /// </summary>
        public int Length
        {
            get{ return m_length;}
            set{ m_length = value;}
        }

        /// <summary>
        /// Binary data of SECS data item is returned from actual message data item. It sends to opponent machine as it is. 
        /// </summary>
        internal byte[] EncodeToBytes()
        {
            byte head;
            int len;
            Queue<byte> queue = new Queue<byte>();

            // A LIST's length field is its child count, not a byte count. Each child's own bytes
            // follow after the header.
            if( Format == eSECS_FORMAT.LIST ) {
                len = m_ChildItems.Count;

                // generate header
                if( len < (1 << 8) ) {
                    // Whether the item is a LIST or has a value, the header byte's low two bits
                    // give how many length bytes follow: 1, 2 or 3, chosen by size. A count of 200
                    // fits one byte, and a count of 300 needs two.
                    head  = (byte)eSECS_FORMAT.LIST;
                    head |= 1;
                    queue.Enqueue(head);

                    byte _b = (byte)(len & byte.MaxValue);
                    queue.Enqueue((byte)_b);

                }
                else if( len < (1 << 16) ) {
                    head  = (byte)eSECS_FORMAT.LIST;
                    head |= 2;
                    queue.Enqueue(head);

                    ushort _u = (ushort)(len & ushort.MaxValue);
                    // The length is written big-endian, high byte first: 300 is sent as 0x01 then
                    // 0x2C.
                    queue.Enqueue((byte)(_u >> 8));
                    queue.Enqueue((byte)(_u & byte.MaxValue));

                }
                else {
                    head  = (byte)eSECS_FORMAT.LIST;
                    head |= 3;
                    queue.Enqueue(head);

                    // Three length bytes carry counts up to 2^24 − 1, most significant byte first.
                    queue.Enqueue((byte)(len >> 16));
                    queue.Enqueue((byte)((len & ushort.MaxValue) >> 8));
                    queue.Enqueue((byte)(len & byte.MaxValue));
                }

                // convert child item to byte
                for( int i=0; i<len; ++i ) {
                    // Children are encoded recursively in list order, so the result is the whole
                    // subtree flattened depth-first.
                    var tmpArray = m_ChildItems[i].EncodeToBytes();
                    foreach( var q in tmpArray )
                        queue.Enqueue(q);
                }
            }
            else {
                if( Value != null ) {
                    // The payload is the byte array cached when Value was set, so its length, not
                    // ItemCount, drives the header. A CHAR2 "é" therefore carries a length of 2.
                    byte[] buf = m_objectValue;
                    len = buf.Length;

                    if (len < (1 << 8))
                    {
                        // The format code is shifted left two bits and OR'd with the length-byte
                        // count. For example, a U1 item holding {1,2,3} encodes as this header,
                        // then 0x03, then 1, 2, 3.
                        head = (byte)((int)m_Format << 2 | 1);
                        queue.Enqueue(head);

                        byte _b = (byte)(len & byte.MaxValue);
                        queue.Enqueue((byte)_b);
                    }
                    else if (len < (1 << 16))
                    {
                        head = (byte)((int)m_Format << 2 | 2);
                        queue.Enqueue(head);

                        ushort _u = (ushort)(len & ushort.MaxValue);
                        queue.Enqueue((byte)(_u >> 8));
                        queue.Enqueue((byte)(_u & byte.MaxValue));

                    }
                    else
                    {
                        head = (byte)((int)m_Format << 2 | 3);
                        queue.Enqueue(head);

                        queue.Enqueue((byte)(len >> 16));
                        queue.Enqueue((byte)((len & ushort.MaxValue) >> 8));
                        queue.Enqueue((byte)(len & byte.MaxValue));
                    }

                    foreach (var q in buf)
                        queue.Enqueue(q);
                }
                else
                {
                    // An item with no value still goes on the wire as a header with a single
                    // length byte of zero and no payload.
                    head = (byte)((int)m_Format << 2 | 1);
                    queue.Enqueue(head);

                    queue.Enqueue(0);
                }
            }

            return queue.ToArray();
        }

        /// <summary>
        /// Gets a value of Or not you are an item of the array.
        /// </summary>
        public bool IsArray
        {
            // The array flag is set by the converters: true only after an array was assigned to a
            // non-string format.
            get{ return m_bIsArray;}
        }

        /// <summary>
        /// It returns it is true if there is no data.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // A LIST is empty when it has no children, and any other item when no value is
                // set. An empty string or a zero-length array is therefore not empty.
                if (Format == eSECS_FORMAT.LIST)
                {
                    return m_ChildItems.Count == 0;
                }
                else
                {
                    return Value == null;
                }
            }
        }

        /// <summary>
        /// It acquires it in the character string with a display.
        /// </summary>
        public override string ToString()
        {
            StringBuilder strbdr = new StringBuilder();

            if (Format == eSECS_FORMAT.LIST)
            {
                // Lists have no text form of their own, so a caller must walk the children to
                // display them.
                return "";
            }
            switch( Format )
            {
                case eSECS_FORMAT.ASCII:
                case eSECS_FORMAT.JIS8 :
                case eSECS_FORMAT.CHAR2 :
                    string _s = "";
                    // String formats append the stored text as-is. An empty item adds nothing, so
                    // the result is "".
                    if (!IsEmpty)
                    {
                        _s = (string)Value;
                    }
                    strbdr.Append(_s);
                    break;
                case eSECS_FORMAT.U4 :
                    if (!IsEmpty)
                    {
                        uint[] _ZU4;
                        // The stored type matches what the U4 converter wrote, uint[] or uint, so
                        // these casts rely on Value only ever being set through the converters.
                        if (IsArray)
                            _ZU4 = (uint[])Value;
                        else
                        {
                            // A single value is wrapped in a one-element array so the same
                            // SecsFormatter routine handles both the single and the array case.
                            _ZU4 = new uint[1];
                            _ZU4[0] = (uint)Value;
                        }

                        var str = SecsFormatter.FormatUInt32s(_ZU4);
                        strbdr.Append(str);
                    }
                    break;
                case eSECS_FORMAT.U2 :
                    if (!IsEmpty)
                    {
                        ushort[] _ZU2;
                        if (IsArray)
                            _ZU2 = (ushort[])Value;
                        else
                        {
                            _ZU2 = new ushort[1];
                            _ZU2[0] = (ushort)Value;
                        }

                        var str = SecsFormatter.FormatUInt16s(_ZU2);
                        strbdr.Append(str);
                    }
                    break;
                case eSECS_FORMAT.BINARY :
                    if (!IsEmpty)
                    {
                        Byte[] _Zbi;
                        if (IsArray)
                            _Zbi = (Byte[])Value;
                        else
                        {
                            _Zbi = new Byte[1];
                            _Zbi[0] = (Byte)Value;
                        }

                        // Binary values go through their own formatter rather than the U1 one,
                        // though both store byte data.
                        var str = SecsFormatter.FormatBinary(_Zbi);
                        strbdr.Append(str);
                    }
                    else
                    {
                        strbdr.Append("");
                    }
                    break;
                case eSECS_FORMAT.BOOLEAN :
                    if (!IsEmpty)
                    {
                        bool[] _Zbl;
                        if (IsArray) 
                            _Zbl = (bool[])Value;
                        else 
                        {
                            _Zbl = new bool[1];
                            _Zbl[0] = (bool)Value;
                        }

                        var str = SecsFormatter.FormatBooleans(_Zbl);
                        strbdr.Append(str);
                    }
                    break;
                case eSECS_FORMAT.F4 :
                    if (!IsEmpty)
                    {
                        float[] _ZF4;
                        if (IsArray) 
                            _ZF4 = (float[])Value;
                        else 
                        {
                            _ZF4 = new float[1];
                            _ZF4[0] = (float)Value;
                        }
                        var str = SecsFormatter.FormatSingles(_ZF4);
                        strbdr.Append(str);
                    }
                    break;
                case eSECS_FORMAT.F8:
                    if (!IsEmpty)
                    {
                        double[] _ZF8;
                        if (IsArray)
                            _ZF8 = (double[])Value;
                        else
                        {
                            _ZF8 = new double[1];
                            _ZF8[0] = (double)Value;
                        }

                        var str = SecsFormatter.FormatDoubles(_ZF8);
                        strbdr.Append(str);
                    }
                    break;
                case eSECS_FORMAT.I1 :
                    if (!IsEmpty)
                    {
                        sbyte[] _ZI1;
                        if (IsArray) 
                            _ZI1 = (sbyte[])Value;
                        else 
                        {
                            _ZI1 = new sbyte[1];
                            _ZI1[0] = (sbyte)Value;
                        }

                        // I1 values are formatted through the 8-bit signed formatter.
                        var str = SecsFormatter.FormatInt8s(_ZI1);
                        strbdr.Append(str);
                    }
                    break;
                case eSECS_FORMAT.I2 :
                    if (!IsEmpty)
                    {
                        short[] _ZI2;
                        if (IsArray) 
                            _ZI2 = (short[])Value;
                        else 
                        {
                            _ZI2 = new short[1];
                            _ZI2[0] = (short)Value;
                        }

                        var str = SecsFormatter.FormatInt16s(_ZI2);
                        strbdr.Append(str);
                    }
                    break;
                case eSECS_FORMAT.I4 :
                    if (!IsEmpty)
                    {
                        int[] _ZI4;
                        if (IsArray) 
                            _ZI4 = (int[])Value;
                        else 
                        {
                            _ZI4 = new int[1];
                            _ZI4[0] = (int)Value;
                        }

                        var str = SecsFormatter.FormatInt32s(_ZI4);
                        strbdr.Append(str);
                    }
                    break;
                case eSECS_FORMAT.I8:
                    if (!IsEmpty)
                    {
                        long[] _ZI8;
                        if (IsArray)
                            _ZI8 = (long[])Value;
                        else
                        {
                            _ZI8 = new long[1];
                            _ZI8[0] = (long)Value;
                        }

                        var str = SecsFormatter.FormatInt64s(_ZI8);
                        strbdr.Append(str);
                    }
                    break;
                case eSECS_FORMAT.U1 :
                    if (!IsEmpty)
                    {
                        byte[] _ZU1;
                        if (IsArray) 
                            _ZU1 = (byte[])Value;
                        else 
                        {
                            _ZU1 = new byte[1];
                            _ZU1[0] = (byte)Value;
                        }

                        var str = SecsFormatter.FormatBytes(_ZU1);
                        strbdr.Append(str);
                    }
                    break;
                case eSECS_FORMAT.U8:
                    if (!IsEmpty)
                    {
                        ulong[] _ZU8;
                        if (IsArray)
                            _ZU8 = (ulong[])Value;
                        else
                        {
                            _ZU8 = new ulong[1];
                            _ZU8[0] = (ulong)Value;
                        }

                        var str = SecsFormatter.FormatUInt64s(_ZU8);
                        strbdr.Append(str);
                    }
                    break;
                // Formats with no case here, and any format added later, produce an empty string.
                default :
                    break;
            }
            return strbdr.ToString();
        }

        /// <summary>
        /// Only a stored flag: nothing in this class reads it except Clone, which copies it.
        /// </summary>
        public bool EnumData
        {
            get{ return m_enumCheck;}
            set{ m_enumCheck = value;}
        }

        /// <summary>
        /// Only a stored flag, copied by Clone and read nowhere else in this class.
        /// </summary>
        public bool FormatCheck
        {
            get{ return m_formatCheck;}
            set{ m_formatCheck = value;}
        }
        #endregion Methods of data output

        #region Private Member
        //親要素
        private SECSItem m_Parent = null;
        //要素名
        private string m_Name;
        //値
        private object m_Value = null;
        /// <summary>
        /// The encoded payload bytes, kept in step with m_Value by every converter. EncodeToBytes
        /// sends exactly these bytes. For U1 and BINARY arrays it is the same instance as m_Value.
        /// </summary>
        private byte[] m_objectValue = null;
        //項目説明
        private string m_Description;
        //イテム形式
        private eSECS_FORMAT m_Format;
        //固定長
        private bool m_fixed;
        //値配列
        private bool m_bIsArray;
        //数値文字列表記
        private bool m_enumCheck;
        //フォーマットチェック
        private bool m_formatCheck;
        //子要素
        private List<SECSItem> m_ChildItems;
        //エンコードコード
        private LCEncodingCode m_EncodingCode;
        #endregion
    }
}
