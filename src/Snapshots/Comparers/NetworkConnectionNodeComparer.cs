using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
	/// <summary>
	/// Connections are equal when remote path, resource type and persistence flag all match
	/// exactly.
	/// </summary>
	class NetworkConnectionNodeComparer : IEqualityComparer<XElement>
	{
		public bool Equals(XElement x, XElement y)
		{
			//Check whether the compared objects reference the same data. 
			if (ReferenceEquals(x, y)) return true;

			//Check whether any of the compared objects is null.
			if (x == null || y == null) return false;

			//Check whether the nodes' properties are equal.
			string remotePath_X = x.Attribute("remotePath") != null ? x.Attribute("remotePath").Value : "";

			// A missing attribute compares as an empty string, so absent equals explicitly empty.
			string resourceType_X = x.Attribute("resourceType") != null ? x.Attribute("resourceType").Value : "";

			string persistent_X = x.Attribute("persistent") != null ? x.Attribute("persistent").Value : "";

			// Values from second snapshot XML
			string remotePath_Y = y.Attribute("remotePath") != null ? y.Attribute("remotePath").Value : "";

			string resourceType_Y = y.Attribute("resourceType") != null ? y.Attribute("resourceType").Value : "";

			string persistent_Y = y.Attribute("persistent") != null ? y.Attribute("persistent").Value : "";

			return (remotePath_X == remotePath_Y && resourceType_X == resourceType_Y && persistent_X == persistent_Y);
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
