/*
 * Decides whether two printer-driver elements from snapshot XML describe the same driver by
 * comparing nine attributes as exact strings. GetHashCode hashes the id attribute instead, so two
 * elements that Equals treats as equal get the same hash only when their ids also agree.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
	public class PrinterDriverNodeComparer : IEqualityComparer<XElement>
	{
		public bool Equals(XElement x, XElement y)
		{
			if (ReferenceEquals(x, y)) return true;
			if (x == null || y == null) return false;
			// All nine attributes must exist on both elements: Attribute returns null for a
			// missing one, and reading Value then throws NullReferenceException instead of
			// returning false.
			var xConfigFile = x.Attribute("configFile").Value;
			var xDataFile = x.Attribute("dataFile").Value;
			var xDefaultDataType = x.Attribute("defaultDataType").Value;
			var xDependentFiles = x.Attribute("dependentFiles").Value;
			var xDriverPath = x.Attribute("driverPath").Value;
			var xFilePath = x.Attribute("filePath").Value;
			var xInfName = x.Attribute("infName").Value;
			var xMonitorName = x.Attribute("monitorName").Value;
			var xStartMode = x.Attribute("startMode").Value;

			var yConfigFile = y.Attribute("configFile").Value;
			var yDataFile = y.Attribute("dataFile").Value;
			var yDefaultDataType = y.Attribute("defaultDataType").Value;
			var yDependentFiles = y.Attribute("dependentFiles").Value;
			var yDriverPath = y.Attribute("driverPath").Value;
			var yFilePath = y.Attribute("filePath").Value;
			var yInfName = y.Attribute("infName").Value;
			var yMonitorName = y.Attribute("monitorName").Value;
			var yStartMode = y.Attribute("startMode").Value;

			// The comparison is ordinal and case-sensitive, so a driver path of C:\Drivers and one
			// of c:\drivers differ; && stops at the first mismatch.
			return (xConfigFile == yConfigFile && xDataFile == yDataFile && xDefaultDataType == yDefaultDataType &&
			        xDependentFiles == yDependentFiles && xDriverPath == yDriverPath && xFilePath == yFilePath &&
			        xInfName == yInfName && xMonitorName == yMonitorName && xStartMode == yStartMode);
		}

		/// <summary>
		/// A null element hashes to 0; any other element must carry an id attribute, or this
		/// throws.
		/// </summary>
		public int GetHashCode(XElement obj)
		{
			//Check whether the object is null 
			if (ReferenceEquals(obj, null)) return 0;
			//Calculate the hash code for the node id. 
			return obj.Attribute("id").Value.GetHashCode();
		}
	}
}
