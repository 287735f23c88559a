using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
	/// <summary>
	/// Mapped drives are equal when their "location" attributes match ignoring case; a missing
	/// "location" throws.
	/// </summary>
	public class MappedNetworkDriveNodeComparer : IEqualityComparer<XElement>
	{
		public bool Equals(XElement x, XElement y)
		{
			if (ReferenceEquals(x, y)) return true;
			if (x == null || y == null) return false;
			var xLocation = x.Attribute("location").Value.ToLowerInvariant();
			var yLocation = y.Attribute("location").Value.ToLowerInvariant();
			return xLocation.Equals(yLocation);
		}

		public int GetHashCode(XElement obj)
		{
			//Check whether the object is null 
			if (ReferenceEquals(obj, null)) return 0;
			//Calculate the hash code for the node id. 
			return obj.Attribute("id").Value.GetHashCode();
		}
	}
}
