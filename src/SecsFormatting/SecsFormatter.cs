using System;
using System.Globalization;
using System.Text;
using System.Runtime.CompilerServices;
using static ResourceCrypto.ResourceDecryptor;
using static HexEncoding.HexConverter;
using Ralvelix.RenraTec;

namespace SecsFormatting
{
    /// <summary>
    /// Formats SECS messages and items as SML text
    /// </summary>
    internal class SecsFormatter
    {
        /// <summary>
        /// Converts the octetstring to a Hexadecimal string 
        /// </summary>
        /// <param name="data">Pass the octetstring returned from the equipemnt</param>
        /// <returns>Returns Hexadeciaml string</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatBinary(byte[] data)
        {
            return ArrayToWrappedHex(data); /* Converts to a hexa decimal string*/
        }

        /// <summary>
        /// Converts binary encoded byte object array to string of elements
        /// </summary>
        /// <param name="values">Takes Byte Array</param>
        /// <returns>Returns string of Elements</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatBytes(byte[] values)
        {
            var x = new StringBuilder();

            // A null array throws at the foreach. An empty array yields an empty string.
            foreach (Byte i in values)
            {
                x.Append(i); /* Append the element */
                x.Append(GetResourceString(16678)); /* Append the separator */
            }

            // Trim removes only leading and trailing white space, so the trailing separator is
            // dropped only when it is white space. For {5, 7} the builder holds 5, separator, 7,
            // separator before trimming.
            return x.ToString().Trim();
        }

        /// <summary>
        /// Converts uint16 encoded object array to string of element
        /// </summary>
        /// <param name="values">Takes uint16 Array</param>
        /// <returns>Returns string of Element</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatUInt16s(UInt16[] values)
        {
            var x = new StringBuilder();
            // Same pattern as FormatBytes: a null array throws, an empty array gives "", and each
            // value is followed by the separator before the final Trim.
            foreach (UInt16 i in values)
            {
                x.Append(i); /* Append the item */
                x.Append(GetResourceString(16678)); /* Append the separator */
            }
            return x.ToString().Trim();
        }

        /// <summary>
        /// Converts uint32 encoded object array to string of element
        /// </summary>
        /// <param name="values">Takes uint32 Array</param> 
        /// <returns>Returns string of Element</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatUInt32s(UInt32[] values)
        {
            var x = new StringBuilder();
            foreach (UInt32 i in values)
            {
                x.Append(i); /* Append the item */
                x.Append(GetResourceString(16678)); /* Append the separator */
            }
            return x.ToString().Trim();
        }

        /// <summary>
        /// Converts uint64 encoded object array to string of element
        /// </summary>
        /// <param name="values">Takes uint64 Array</param>
        /// <returns>Returns string of Element</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatUInt64s(UInt64[] values)
        {
            var x = new StringBuilder();
            foreach (UInt64 i in values)
            {
                x.Append(i); /* Append the item */
                x.Append(GetResourceString(16678)); /* Append the separator */
            }
            return x.ToString().Trim();
        }

        /// <summary>
        /// Converts int8 encoded object array to string of element
        /// </summary>
        /// <param name="values">Takes int8 Array</param>
        /// <returns>Returns string of Element</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatInt8s(SByte[] values)
        {
            var x = new StringBuilder();
            // Negative values are written with their sign, so -3 appears as -3, not as an unsigned
            // byte.
            foreach (SByte i in values)
            {
                x.Append(i); /* Append the item */
                x.Append(GetResourceString(16678)); /* Append the separator */
            }
            return x.ToString().Trim();
        }

        /// <summary>
        /// Converts int16 encoded object array to string of element
        /// </summary>
        /// <param name="values">Takes int16 Array</param>
        /// <returns>Returns string of Element</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatInt16s(Int16[] values)
        {
            var x = new StringBuilder();
            foreach (Int16 i in values)
            {
                x.Append(i); /* Append the item */
                x.Append(GetResourceString(16678)); /* Append the separator */
            }
            return x.ToString().Trim();
        }

        /// <summary>
        /// Converts int32 encoded object array to string of element
        /// </summary>
        /// <param name="values">Takes int32 Array</param>
        /// <returns>Returns string of Element</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatInt32s(Int32[] values)
        {
            var x = new StringBuilder();
            foreach (Int32 i in values)
            {
                x.Append(i); /* Append the item */
                x.Append(GetResourceString(16678)); /* Append the separator */
            }
            return x.ToString().Trim();
        }

        /// <summary>
        /// Converts int64 encoded object array to string of element
        /// </summary>
        /// <param name="values">Takes int64 Array</param>
        /// <returns>Returns string of Element</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatInt64s(Int64[] values)
        {
            var x = new StringBuilder();
            foreach (Int64 i in values)
            {
                x.Append(i); /* Append the item */
                x.Append(GetResourceString(16678)); /* Append the separator */
            }
            return x.ToString().Trim();
        }

        /// <summary>
        /// Converts boolean encoded object array to string of element
        /// </summary>
        /// <param name="values">Takes boolean Array</param>
        /// <returns>Returns string of Element</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatBooleans(Boolean[] values)
        {
            var x = new StringBuilder();
            foreach (Boolean i in values)
            {
                // Exactly one of two resource strings is added per value. A two-element array
                // therefore contributes two strings in input order.
                if (i == true)
                    x.Append(GetResourceString(18232)); /* Appends the true */
                else
                    x.Append(GetResourceString(18240)); /* Appends the false */
            }
            // Trim affects only the ends of the result, never the text between values.
            return x.ToString().Trim();
        }

        /// <summary>
        /// Converts float encoded object array to string of element
        /// </summary>
        /// <param name="values">Takes float Array</param>
        /// <returns>Returns string of Element</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatSingles(Single[] values)
        {
            var x = new StringBuilder();
            foreach (Single i in values)
            {
                // Formatted with the invariant culture, as ArrayParser reads it, so the decimal
                // separator is a dot on every machine.
                x.Append(i.ToString(CultureInfo.InvariantCulture)); /* Append the item */
                x.Append(GetResourceString(16678)); /* Append the separator */
            }
            return x.ToString().Trim();
        }

        /// <summary>
        /// Converts double encoded object array to string of element
        /// </summary>
        /// <param name="values">Takes double Array</param>
        /// <returns>Returns string of Element</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatDoubles(Double[] values)
        {
            var x = new StringBuilder();
            foreach (Double i in values)
            {
                // Double is also formatted with the invariant culture, so 1.5 never appears with
                // a comma.
                x.Append(i.ToString(CultureInfo.InvariantCulture)); /* Append the item */
                x.Append(GetResourceString(16678)); /* Append the separator */
            }
            return x.ToString().Trim();
        }

        /// <summary>
        /// Appends the formatted name of the item
        /// </summary>
        /// <param name="item">takes SECSItem</param>
        /// <param name="builder">string builder to append</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AppendItemName(SECSItem item, StringBuilder builder)
        {
            // A null item or an empty name leaves the builder unchanged.
            if (item != null && !string.IsNullOrEmpty(item.Name))
            {
                builder.Append(string.Format(GetResourceString(18248), item.Name)); /* Appends the formatted name */
            }
        }

        /// <summary>
        /// Returns the formatted description of the item
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetItemDescription(SECSItem item)
        {
            // Returns "" instead of null, so callers can concatenate or format the result without
            // a check.
            if (item != null && !string.IsNullOrEmpty(item.Description))
            {
                var str = string.Format(GetResourceString(18264), item.Description); /* Format the description */
                return str;
            }
            return "";
        }

        /// <summary>
        /// Return the SECSItem in SML format
        /// </summary>
        /// <param name="level">initial level zero</param>
        /// <param name="item">takes SECSItem to print</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatItem(Int32 level, SECSItem item)
        {
            var sb = new StringBuilder();
            // One indentation unit is written per nesting level. Level 0 gets none, and a child of
            // a level-2 list gets three.
            for (Int32 indent = 0; indent < level; indent++)
                sb.Append(GetResourceString(18280)); /* Append the indentation */

            // The item must not be null, since reading Format on a null item throws
            // NullReferenceException. A format with no matching case adds nothing, so the result
            // is just the indentation.
            switch (item.Format)
            {
                case eSECS_FORMAT.LIST:
                    sb.Append(GetResourceString(18292)); /* Appends the list header */
                    sb.Append(item.ItemCount); /* Append the item count */
                    sb.Append(GetResourceString(18304));
                    var j = item.ItemCount; /* Takes the item count */
                    // A list with zero items still gets its header, count and end marker. Only the
                    // child loop is skipped.
                    if (j > 0)
                    {
                        // Children are fetched one-based: i runs from 0 to count-1 while Item is
                        // called with i + 1, so a list of 3 reads items 1, 2 and 3. Each child is
                        // formatted one level deeper, so recursion depth follows list nesting.
                        for (Int32 i = 0; i < j; i++)/* Iterate through all items */
                            sb.Append(FormatItem(level + 1, item.Item(i + 1)));
                    }
                    // The end marker is indented by the same level as the header, so the two line
                    // up around the children.
                    for (Int32 i = 0; i < level; i++)
                        sb.Append(GetResourceString(18280)); /* Append the indentation */

                    sb.Append(GetResourceString(18312)); /* Appends the list end */
                    break;

                case eSECS_FORMAT.BINARY:

                    if (!item.IsEmpty)
                    {
                        byte[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((byte[])item.Value);
                        }
                        else
                        {
                            tempData = new byte[1];
                            // The scalar value is unboxed with an exact-type cast, so a Value
                            // boxed as any type other than byte throws InvalidCastException.
                            // Wrapping it in a one-element array lets the scalar and array paths
                            // share one formatter and report a length of 1.
                            tempData[0] = (byte)item.Value; /* Store in Temp Value */
                        }
                        var x = FormatBinary(tempData); /* Create hexadecimal string */
                        sb.Append(GetResourceString(18420)); /* Append the SECS Item */
                        // The length is the element count, which for BINARY is the byte count, not
                        // the length of the hex text.
                        sb.Append(tempData.Length); /* Appends the length */
                        sb.Append(GetResourceString(18332));
                        // For BINARY the name and description are written only when the name is
                        // non-empty. The other value cases always pass Name to the shared format
                        // string.
                        if (!string.IsNullOrEmpty(item.Name))
                            sb.Append(GetResourceString(18432) + item.Name + GetResourceString(18332) + GetItemDescription(item) + GetResourceString(16678));

                        sb.Append(GetResourceString(18364));
                        sb.Append(x); /* Append hex string */
                        sb.Append(GetResourceString(18370));
                    }
                    else
                    {
                        // An empty BINARY item still produces output. The boolean and numeric
                        // cases write nothing but the indentation when empty.
                        sb.Append(GetResourceString(18438)); /* Appends the empty */
                    }
                    break;

                case eSECS_FORMAT.BOOLEAN:

                    if (!item.IsEmpty)
                    {
                        Boolean[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((Boolean[])item.Value);
                        }
                        else
                        {
                            tempData = new Boolean[1];
                            tempData[0] = (Boolean)item.Value; /* Store in Temp Value */
                        }
                        var x = FormatBooleans(tempData); /* Creates boolean string */
                        sb.Append(GetResourceString(18464)); /*Append the SECS Item */
                        sb.Append(tempData.Length); /* Append the Length */
                        sb.Append(GetResourceString(18332));
                        // string.Format renders a null Name or an empty description as nothing, so
                        // an unnamed item does not throw here.
                        sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                        sb.Append(x); /* Append boolean string */
                        sb.Append(GetResourceString(18396));
                    }
                    break;

                case eSECS_FORMAT.U8:

                    if (!item.IsEmpty)
                    {
                        UInt64[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((UInt64[])item.Value);
                        }
                        else
                        {
                            tempData = new System.UInt64[1];
                            // The unboxing cast needs Value to be a boxed UInt64 exactly; a boxed
                            // UInt32 or Int64 throws InvalidCastException.
                            tempData[0] = (UInt64)item.Value;  /* Store in Temp Value */
                        }

                        var x = FormatUInt64s(tempData); /* Createa UInt64 string */
                        sb.Append(GetResourceString(18586)); /* Append the SECS Item */
                        sb.Append(tempData.Length); /* Append the length */
                        sb.Append(GetResourceString(18332));
                        sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                        sb.Append(x); /* Append uint64 string */
                        sb.Append(GetResourceString(18396));
                    }

                    break;

                case eSECS_FORMAT.ASCII:

                    var str = "";
                    // An empty ASCII item is still written, with length 0 and no text, because str
                    // stays "".
                    if (!item.IsEmpty)
                        str = ((string)item.Value);
                    sb.Append(GetResourceString(18320)); /* Append the SECS Item */
                    // The length counts the UTF-16 chars of the .NET string.
                    sb.Append(str.Length); /* Append the Length */
                    sb.Append(GetResourceString(18332));
                    sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                    sb.Append(GetResourceString(18364));
                    sb.Append(str); /* Append the string*/
                    sb.Append(GetResourceString(18370));

                    break;

                case eSECS_FORMAT.U4:
                    if (!item.IsEmpty)
                    {
                        UInt32[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((UInt32[])item.Value);
                        }
                        else
                        {
                            tempData = new UInt32[1];
                            tempData[0] = (UInt32)item.Value; /* Store in Temp Value */
                        }

                        var x = FormatUInt32s(tempData); /* Creates UInt32 string */
                        sb.Append(GetResourceString(18382)); /* Append the SECS Item */
                        sb.Append(tempData.Length); /* Append the Length */
                        sb.Append(GetResourceString(18332));
                        sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                        sb.Append(x); /* Append uint32 string */
                        sb.Append(GetResourceString(18396));
                    }
                    break;

                case eSECS_FORMAT.U2:
                    if (!item.IsEmpty)
                    {
                        UInt16[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((UInt16[])item.Value);
                        }
                        else
                        {
                            tempData = new UInt16[1];
                            tempData[0] = (UInt16)item.Value; /* Store in Temp Value */
                        }

                        var x = FormatUInt16s(tempData); /* Creates UInt16 string */
                        sb.Append(GetResourceString(18406)); /* Append the SECS Item */
                        sb.Append(tempData.Length); /* Append the Length */
                        sb.Append(GetResourceString(18332));
                        sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                        sb.Append(x); /* Append uint16 string */
                        sb.Append(GetResourceString(18396));
                    }
                    break;

                case eSECS_FORMAT.F4:

                    if (!item.IsEmpty)
                    {
                        Single[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((Single[])item.Value);
                        }
                        else
                        {
                            tempData = new float[1];
                            // The unboxing cast needs a boxed Single exactly; a boxed Double
                            // throws InvalidCastException.
                            tempData[0] = (Single)item.Value;  /* Store in Temp Value */
                        }
                        var x = FormatSingles(tempData); /* Creates float string */
                        sb.Append(GetResourceString(18488)); /* Append the SECS Item */
                        sb.Append(tempData.Length); /* Append the Length */
                        sb.Append(GetResourceString(18332));
                        sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                        sb.Append(x); /* Append float string */
                        sb.Append(GetResourceString(18396));
                    }

                    break;

                case eSECS_FORMAT.F8:

                    if (!item.IsEmpty)
                    {
                        Double[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((Double[])item.Value);
                        }
                        else
                        {
                            tempData = new double[1];
                            tempData[0] = (Double)item.Value; /* Store in Temp Value */
                        }
                        var x = FormatDoubles(tempData); /* Creates Double string */
                        sb.Append(GetResourceString(18502)); /* Append the SECS Item*/
                        sb.Append(tempData.Length); /* Append the Length */
                        sb.Append(GetResourceString(18332));
                        sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                        sb.Append(x);   /* Append double string */
                        sb.Append(GetResourceString(18396));
                    }

                    break;

                case eSECS_FORMAT.I1:

                    if (!item.IsEmpty)
                    {
                        SByte[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((SByte[])item.Value);
                        }
                        else
                        {
                            tempData = new SByte[1];
                            tempData[0] = (SByte)item.Value;   /* Store in Temp Value */
                        }
                        var x = FormatInt8s(tempData); /* Creates Int8 string */
                        sb.Append(GetResourceString(18516)); /* Append the SECS Item */
                        sb.Append(tempData.Length); /* Append the Length */
                        sb.Append(GetResourceString(18332));
                        sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                        sb.Append(x); /* Append Int8 string */
                        sb.Append(GetResourceString(18396));
                    }

                    break;

                case eSECS_FORMAT.I2:

                    if (!item.IsEmpty)
                    {
                        Int16[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((Int16[])item.Value);
                        }
                        else
                        {
                            tempData = new Int16[1];
                            tempData[0] = (Int16)item.Value; /* Store in Temp Value */
                        }

                        var x = FormatInt16s(tempData); /* Creating Int16 string */
                        sb.Append(GetResourceString(18530)); /* Append the SECS Item */
                        sb.Append(tempData.Length); /* Append the Length */
                        sb.Append(GetResourceString(18332));
                        sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                        sb.Append(x); /* Append Int16 string */
                        sb.Append(GetResourceString(18396));
                    }

                    break;

                case eSECS_FORMAT.I4:
                    if (!item.IsEmpty)
                    {
                        Int32[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((Int32[])item.Value);
                        }
                        else
                        {
                            tempData = new Int32[1];
                            tempData[0] = (Int32)item.Value; /* Store in Temp Value */
                        }

                        var x = FormatInt32s(tempData); /* Creating Int32 string */
                        sb.Append(GetResourceString(18544)); /* Append the SECS Item*/
                        sb.Append(tempData.Length); /* Append the Length */ 
                        sb.Append(GetResourceString(18332));
                        sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                        sb.Append(x); /* Append Int32 string */
                        sb.Append(GetResourceString(18396));
                    }

                    break;

                case eSECS_FORMAT.I8:

                    if (!item.IsEmpty)
                    {
                        Int64[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((Int64[])item.Value);
                        }
                        else
                        {
                            tempData = new Int64[1];
                            tempData[0] = (Int64)item.Value;  /* Store in Temp Value */
                        }

                        var x = FormatInt64s(tempData); /* Creating Int64 string */
                        sb.Append(GetResourceString(18558)); /* Append the SECS Item */
                        sb.Append(tempData.Length); /* Append the Length */
                        sb.Append(GetResourceString(18332));
                        sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                        sb.Append(x); /* Append Int64 string */
                        sb.Append(GetResourceString(18396));
                    }

                    break;

                case eSECS_FORMAT.U1:

                    if (!item.IsEmpty)
                    {
                        byte[] tempData;
                        if (item.IsArray)
                        {
                            tempData = ((byte[])item.Value);
                        }
                        else
                        {
                            tempData = new byte[1];
                            tempData[0] = (byte)item.Value; /* Store in Temp Value */
                        }

                        var x = FormatBytes(tempData); /* Creating UInt8 string */
                        sb.Append(GetResourceString(18572)); /* Append the SECS Item */
                        sb.Append(tempData.Length); /* Append the Length */
                        sb.Append(GetResourceString(18332));
                        sb.Append(string.Format(GetResourceString(18340), item.Name, GetItemDescription(item))); /* Append name and description */
                        sb.Append(x); /* Append UInt8 string */
                        sb.Append(GetResourceString(18396));
                    }
                    break;
            }
            return sb.ToString(); /* return the string*/
        }

        /// <summary>
        /// Converts string return for Secs formatted message
        /// </summary>
        /// <param name="message">takes Secs message</param>
        /// <returns>string converted</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FormatMessage(SECSMessage message)
        {
            var str = new StringBuilder();
            // The message must not be null. Stream and Function are placed by the resource format
            // string in that argument order.
            str.AppendFormat(GetResourceString(18600), message.Stream, message.Function); /* Append stream and function */

            // The W-bit marker is written only when WBit is set, and nothing takes its place
            // otherwise.
            if (message.WBit)
                str.Append(GetResourceString(18620)); /* Append the W-bit marker */
            str.Append(GetResourceString(18628));
            str.Append(message.SystemBytes); /* append system bytes */
            str.Append(GetResourceString(134));
            var secsItem = message.Root; /* Store in secsItem variable */
            // A message without a root item yields only the header and skips the closing text.
            if (secsItem != null)
            {
                // The body starts at level 0, so the root item has no indentation and its children
                // start at one unit.
                str.Append(FormatItem(0, secsItem)); /* Append secs item as string */
                str.Append(GetResourceString(18660));
            }

            return str.ToString(); /* Return the string value*/
        }
    }
}
