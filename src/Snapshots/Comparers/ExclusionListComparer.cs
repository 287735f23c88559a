using System;
using System.Collections.Generic;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
	/// <summary>
	/// Compares paths case-insensitively, ignoring trailing backslashes, optionally prefixing x
	/// with a drive.
	/// </summary>
	internal class ExclusionListComparer: IEqualityComparer<string>
	{
		private readonly string _driveLetter;

		public ExclusionListComparer(string driveLetter)
		{
			_driveLetter = driveLetter;
		}

		public bool Equals(string x, string y)
		{
			//Check whether the compared objects reference the same data. 
			if (ReferenceEquals(x, y)) return true;

			//Check whether any of the compared objects is null.
			if (x == null || y == null) return false;

			//Check whether the strings are equal.
			var xStr = x.ToLowerInvariant().TrimEnd('\\');
			// With drive "C:", x "Temp\" becomes "c:\temp", which equals y "C:\Temp".
			var str = string.IsNullOrEmpty(_driveLetter) ? xStr : _driveLetter.ToLowerInvariant() + "\\" + xStr;
			return str.Equals(y.ToLowerInvariant().TrimEnd('\\'));
		}

		// If Equals() returns true for a pair of objects  
		// then GetHashCode() must return the same value for these objects. 
		public int GetHashCode(string obj)
		{
			// This hash is case-sensitive and does not apply the drive prefix, so strings that
			// Equals accepts can hash differently.
			return obj.GetHashCode();
		}
	}
}
