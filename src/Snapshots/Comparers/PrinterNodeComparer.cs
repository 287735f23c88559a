using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
	/// <summary>
	/// Printers are equal when default flag, driver, device ids, port, processor, share and server
	/// all match.
	/// </summary>
	class PrinterNodeComparer : IEqualityComparer<XElement>
	{
		public bool Equals(XElement x, XElement y)
		{
			//Check whether the compared objects reference the same data. 
			if (ReferenceEquals(x, y)) return true;

			//Check whether any of the compared objects is null.
			if (x == null || y == null) return false;

			//Check whether the nodes' properties are equal.
			string isDefaultX = x.Attribute("isDefault") != null ? x.Attribute("isDefault").Value : "";
			// Missing attributes compare as empty strings, so a printer lacking an attribute
			// equals one where it is blank.
			string driverNameX = x.Attribute("driverName") != null ? x.Attribute("driverName").Value : "";
			string deviceIdX = x.Attribute("deviceId") != null ? x.Attribute("deviceId").Value : "";
			string pnpDeviceIdX = x.Attribute("pnpDeviceId") != null ? x.Attribute("pnpDeviceId").Value : "";
			string portNameX = x.Attribute("portName") != null ? x.Attribute("portName").Value : "";
			string printProcessorX = x.Attribute("printProcessor") != null ? x.Attribute("printProcessor").Value : "";
			string shareNameX = x.Attribute("shareName") != null ? x.Attribute("shareName").Value : "";
			string serverNameX = x.Attribute("serverName") != null ? x.Attribute("serverName").Value : "";

			// Values from second snapshot XML
			string isDefaultY = y.Attribute("isDefault") != null ? y.Attribute("isDefault").Value : "";
			string driverNameY = y.Attribute("driverName") != null ? y.Attribute("driverName").Value : "";
			string deviceIdY = y.Attribute("deviceId") != null ? y.Attribute("deviceId").Value : "";
			string pnpDeviceIdY = y.Attribute("pnpDeviceId") != null ? y.Attribute("pnpDeviceId").Value : "";
			string portNameY = y.Attribute("portName") != null ? y.Attribute("portName").Value : "";
			string printProcessorY = y.Attribute("printProcessor") != null ? y.Attribute("printProcessor").Value : "";
			string shareNameY = y.Attribute("shareName") != null ? y.Attribute("shareName").Value : "";
			string serverNameY = y.Attribute("serverName") != null ? y.Attribute("serverName").Value : "";

			return (isDefaultX == isDefaultY && driverNameX == driverNameY && deviceIdX == deviceIdY && pnpDeviceIdX == pnpDeviceIdY && 
			        portNameX == portNameY && printProcessorX == printProcessorY && shareNameX == shareNameY && serverNameX == serverNameY);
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
