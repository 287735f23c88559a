using BusinessLayer.DiffModel;
using Microsoft.Win32;
using PACE.Common.Logging;
using PACE.Common.RegistryFileParser.Abstraction;
using System;
using System.IO;
using System.Linq;
using System.Security;

namespace BusinessLayer.Snapshots.Snapshots.Helpers
{
    internal class RegistryHelper
    {
        /// <summary>
        /// Binary data are captured in WMI query as char representation. They are converted to byte arrays, then are 
        /// base64 encoded. During the process of generating BIN file, they are checked using BOOLEAN logic and 
        /// downloaded if they are different. At that point, base64 encoded XML is pasted into REG files. During the 
        /// FIX process, data base64 encoded are read from xml files and decoded and written as a binary.
        ///  </summary>
        public static void FillRegistryBinaryKeys(DiffFile model)
        {
            // Reads from the live registry each binary value that has no text and that exists only
            // in the first snapshot or was skipped.
            foreach (var key in model.Registry.GetAllKeys(key => key.Values.Count > 0))
            {
                foreach (var binValue in key.Values.Where(v =>
                                                            v.RegType == EnumDataType.RegistryDataType.Binary && string.IsNullOrEmpty(v.Text) &&
                                                            (v.State == State.SkippedInBoth || v.State == State.InFirst || v.State == State.SkippedInFirstOnly)
                                                         ))
                {
                    try
                    {
                        // Registry.GetValue returns null if the key or value is missing;
                        // Convert.ToBase64String then throws ArgumentNullException, which is
                        // logged and skipped below. A non-binary value fails the byte[] cast with
                        // InvalidCastException, which is rethrown.
                        var regValue = (byte[])Registry.GetValue(binValue.ParentKey.FullPath, binValue.Name, null);
                        // IsEncoded is set before the conversion, so it stays true even when the
                        // conversion throws and XmlValue is never set.
                        binValue.IsEncoded = true;
                        binValue.XmlValue = Convert.ToBase64String(regValue);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(LogLevel.Info, e, "Unable to update binary value from registry. Registry key: " + binValue.FullPath);

                        // Exact type checks are used, so subclasses such as
                        // ArgumentOutOfRangeException or FileNotFoundException are rethrown rather
                        // than skipped.
                        if ((e.GetType() != typeof(SecurityException)) && (e.GetType() != typeof(IOException)) && (e.GetType() != typeof(ArgumentException))
                            && (e.GetType() != typeof(ArgumentNullException)))
                        {
                            throw;
                        }
                    }
                }
            }
        }
    }
}
