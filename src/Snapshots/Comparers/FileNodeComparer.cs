using System;
using System.Collections.Generic;
using System.Xml.Linq;
using BusinessLayer.Snapshots.Constants;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
	/// <summary>
	/// Files are equal when size matches and, if both record one, the modification time matches.
	/// </summary>
	class FileNodeComparer : IEqualityComparer<XElement>
	{
		public bool Equals(XElement x, XElement y)
		{
			//Check whether the compared objects reference the same data. 
			if (ReferenceEquals(x, y)) return true;

			//Check whether any of the compared objects is null.
			if (x == null || y == null) return false;

			//Check whether the nodes' properties are equal.
			string sizeX = x.Attribute("size") != null ? x.Attribute("size").Value: "";

			// A missing size compares as an empty string, so two files both lacking size are equal
			// in size.
			string sizeY = y.Attribute("size") != null ? y.Attribute("size").Value : "";

			bool mdEquals = true;
			// When either side lacks "md", the time is ignored rather than treated as a
			// difference.
			if (x.Attribute("md") != null && y.Attribute("md") != null)
			{
				// This throws FormatException when "md" does not fit the seconds-first
				// "ssmmHHddMMyyyy" format.
				var mdX = System.DateTime.ParseExact(x.Attribute("md").Value, "ssmmHHddMMyyyy", StringConfig.FormattingCulture);
				var mdY = System.DateTime.ParseExact(y.Attribute("md").Value, "ssmmHHddMMyyyy", StringConfig.FormattingCulture);
				mdEquals = mdX == mdY;
			}
			return sizeX == sizeY && mdEquals;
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
