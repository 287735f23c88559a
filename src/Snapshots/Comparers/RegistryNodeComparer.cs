using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
	/// <summary>
	/// Registry values are equal when their data matches and either their types match or the "cs"
	/// check passes.
	/// </summary>
	class RegistryNodeComparer : IEqualityComparer<XElement>
	{
		public bool Equals(XElement x, XElement y)
		{
			//Check whether the compared objects reference the same data. 
			if (ReferenceEquals(x, y)) return true;

			//Check whether any of the compared objects is null.
			if (x == null || y == null) return false;

			//Check whether the nodes' types are equal.
			var typeX = x.Attribute("type") != null ? x.Attribute("type").Value : "";
			var csX = x.Attribute("cs");

			var typeY = y.Attribute("type") != null ? y.Attribute("type").Value : "";
			var csY = y.Attribute("cs");

			// Two values that both carry the same checksum may differ in type.
			bool typeOrCsEqual = (typeX == typeY) || (csX != null && csY != null && csX.Value == csY.Value);

			//Check whether the object's values are equal; a value kept as a checksum has no text.
			bool valEqual = x.Value == y.Value && (string)csX == (string)csY;

			return typeOrCsEqual && valEqual;
		}

		// If Equals() returns true for a pair of objects  
		// then GetHashCode() must return the same value for these objects. 
		public int GetHashCode(XElement obj)
		{
			//Check whether the object is null 
			if (Object.ReferenceEquals(obj, null)) return 0;

			//Calculate the hash code for the node id. 
			return obj.Attribute("id").Value.GetHashCode();
		}
	}
}
