using BusinessLayer.Snapshots.Constants;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
	/// <summary>
	/// Treats two variables as equal when the text of their first "case" child matches; the name
	/// and other "case" children are ignored.
	/// </summary>
	class EnvVarNodeComparer : IEqualityComparer<XElement>
	{
		public bool Equals(XElement x, XElement y)
		{
			//Check whether the compared objects reference the same data. 
			if (ReferenceEquals(x, y)) return true;

			//Check whether any of the compared objects is null.
			if (x == null || y == null) return false;

			//Check whether the nodes' properties are equal.
			string valueX = "";
			// A variable without a "case" child compares as an empty string, so it equals one
			// whose first "case" is blank.
			string valueY = "";

			if (x.HasElements)
			{
				// Only the first "case" counts, so a difference in any later one goes unnoticed.
				var caseElemX = x.Elements("case").FirstOrDefault();
				if (caseElemX != null)
					valueX = caseElemX.Value.Trim().Replace("<![CDATA[", "").Replace("]]>", "");
			}

			if (y.HasElements)
			{
				var caseElemY = y.Elements("case").FirstOrDefault();
				if (caseElemY != null)
					valueY = caseElemY.Value.Trim().Replace("<![CDATA[", "").Replace("]]>", "");
			}

			return valueX == valueY;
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
