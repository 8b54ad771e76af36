/*
 * Holds one SECS value (its format, length, raw and text forms, parent item and child item list)
 * and can make a shallow copy of itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Ralvelix.RenraTec
{
	[Serializable]
	public class SECSValue : ICloneable
	{
		public eSECS_FORMAT Format ;

		public int ItemLength ;

		public object Value ;
		public SECSItem Parent ;

		public bool Fixed ;

		public bool IsArray ;

		public List<SECSItem> SECSList ;
		public string Desc ;
		public byte[] BinaryValue ;
		public string StringValue ;
		public string Name ;

		public int CodePage;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public object Clone()
		{
			// MemberwiseClone is shallow, so the copy shares SECSList, BinaryValue and Value with
			// the original.
			return (SECSValue) MemberwiseClone();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SECSValue ()
		{
			Name = "";
			Desc = "";
			// Child item list starts empty rather than null.
			SECSList = new List<SECSItem>();
		}
	}
}
