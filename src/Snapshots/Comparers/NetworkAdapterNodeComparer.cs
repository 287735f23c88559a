using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
	/// <summary>
	/// Adapters are equal when MAC, PnP device id, product name and service name all match exactly.
	/// </summary>
	class NetworkAdapterNodeComparer : IEqualityComparer<XElement>
	{
		public bool Equals(XElement x, XElement y)
		{
			//Check whether the compared objects reference the same data. 
			if (ReferenceEquals(x, y)) return true;

			//Check whether any of the compared objects is null.
			if (x == null || y == null) return false;

			//Check whether the nodes' properties are equal.
			string macX = x.Attribute("mac").Value;

			// All four attributes are required on both elements; a missing one throws
			// NullReferenceException.
			string deviceIdX = x.Attribute("pnpDeviceId").Value;

			string productNameX = x.Attribute("productName").Value;

			string serviceNameX = x.Attribute("serviceName").Value;

			// Values from second snapshot XML
			string macY = y.Attribute("mac").Value;

			string deviceIdY = y.Attribute("pnpDeviceId").Value;

			string productNameY = y.Attribute("productName").Value;

			string serviceNameY = y.Attribute("serviceName").Value;

			return (macX == macY && deviceIdX == deviceIdY && productNameX == productNameY && serviceNameX == serviceNameY);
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
