/*
 * Compares service XML elements by four attributes: type, pathName, startMode and startName. A
 * missing attribute counts as an empty string. The hash comes from the id attribute, which the
 * equality test never reads, so hash-based sets and Distinct treat two elements as equal only when
 * their ids hash alike and those four attributes match.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
	internal class ServiceNodeComparer : IEqualityComparer<XElement>
	{
		public bool Equals(XElement x, XElement y)
		{
			// The same reference, including two nulls, is equal at once; after this, a single null
			// means the elements are not equal.
			if (x == y) return true;
			if (x == null || y == null) return false;

			// An element without pathName and one with pathName="" give the same value here and
			// therefore compare as equal.
			var xPathName = x.Attribute("pathName") != null ? x.Attribute("pathName").Value : "";
			var xStartMode = x.Attribute("startMode") != null ? x.Attribute("startMode").Value : "";
			var xStartName = x.Attribute("startName") != null ? x.Attribute("startName").Value : "";
			var xType = x.Attribute("type") != null ? x.Attribute("type").Value : "";

			var yPathName = y.Attribute("pathName") != null ? y.Attribute("pathName").Value : "";
			var yStartMode = y.Attribute("startMode") != null ? y.Attribute("startMode").Value : "";
			var yStartName = y.Attribute("startName") != null ? y.Attribute("startName").Value : "";
			var yType = y.Attribute("type") != null ? y.Attribute("type").Value : "";

			return xType == yType && xPathName == yPathName && xStartMode == yStartMode && xStartName == yStartName;
		}

		public int GetHashCode(XElement obj)
		{
			// Check whether the object is null 
			if (obj == null) return 0;

			// Elements with equal ids land in the same bucket, and the four-attribute Equals then
			// decides between them.
			return obj.Attribute("id").Value.GetHashCode();
		}
	}
}
