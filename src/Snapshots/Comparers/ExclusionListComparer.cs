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
			// Equals may put the drive in front of x only, so the hash takes the last part of the
			// path, which the drive does not change, in lower case and without trailing backslashes.
			var str = obj.ToLowerInvariant().TrimEnd('\\');
			return str.Substring(str.LastIndexOf('\\') + 1).GetHashCode();
		}
	}
}
