/*
 * Builds XML snapshot fragments of machine state. It walks a directory tree into nested dir and
 * file elements, turns prepared management-object lists into service, network connection, network
 * adapter, printer and printer-driver elements, and walks the registry into nested key and value
 * elements. Nearly every element gets an id attribute (usually a lowercased name) and an si
 * attribute holding the snapshot number passed in. The recursive walkers build each child element
 * completely before attaching it to the caller's container, so an exception caught partway through
 * drops that whole subtree. Registry values go through GetRegistryValue, which keeps short text as
 * it is, or as Base64 when FormatByStringPattern flags it, and records a CreateCheckSum hash
 * instead for binary, oversized or unknown-kind data.
 */
namespace BusinessLayer.Snapshots.Snapshots.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Drawing.Printing;
    using System.Linq;
    using System.Management;
    using System.Security;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using BusinessLayer.Common.Configurations;
    using BusinessLayer.Common.Messaging;
    using BusinessLayer.Common.Utils;
    using BusinessLayer.Snapshots.Constants;
    using BusinessLayer.Snapshots.Snapshots.Comparers;
    using BusinessLayer.Snapshots.Snapshots.ManagmentObjects;
    using Microsoft.Win32;
    using PACE.Common.Logging;
    using ZetaLongPaths;

    /// <summary>
    /// Every member is static and no fields are held, so calls share state only through the
    /// caller's XML and the static configuration, exclusion lists and temp path they read.
    /// </summary>
    class EnumerationHelper
    {
        /// <summary>
        /// Appends one dir element for parentDir to parentElement, holding a file element per file
        /// and then a nested dir element per subdirectory. The nested elements come from recursive
        /// calls. Most errors are logged at debug level and never rethrown, so callers only see a
        /// missing subtree.
        /// </summary>
        public static void EnumFiles(string parentDir, XContainer parentElement, int snapshotId, string driveLetter)
        {
            try
            {
                // An excluded directory is skipped together with everything beneath it. The
                // relative list is matched with the drive letter given to the comparer, and the
                // absolute list with an empty one.
                if (Exclusions.RelativeExclList.Contains(parentDir, new ExclusionListComparer(driveLetter))
                    || SnapshotHelper.AbsExclList.Contains(parentDir, new ExclusionListComparer(string.Empty)))
                {
                    return;
                }

                // The id is the lowercased last path segment. When no name part comes back, the
                // whole lowercased path is used; the path attribute below follows the same
                // fallback but keeps the original casing.
                string idName = ZlpPathHelper.GetFileNameFromFilePath(parentDir).ToLower();
                if (string.IsNullOrEmpty(idName))
                {
                    idName = parentDir.ToLower();
                }

                string nodeName = ZlpPathHelper.GetFileNameFromFilePath(parentDir);
                if (string.IsNullOrEmpty(nodeName))
                {
                    nodeName = parentDir;
                }
                var curDir = new ZlpDirectoryInfo(parentDir);
                // The attributes must equal one of these two combinations exactly for the
                // directory to be skipped as a reparse point. A reparse point carrying any other
                // attribute mix, such as an extra Archive flag, is still walked.
                if ((int)curDir.Attributes == (int)(System.IO.FileAttributes.NotContentIndexed | System.IO.FileAttributes.ReparsePoint | System.IO.FileAttributes.Directory | System.IO.FileAttributes.System | System.IO.FileAttributes.Hidden) ||
                   (int)curDir.Attributes == (int)(System.IO.FileAttributes.NotContentIndexed | System.IO.FileAttributes.ReparsePoint | System.IO.FileAttributes.Directory))
                {
                    Logger.Log(LogLevel.Debug, "{0} - ReparsePoint", parentDir);
                    return;
                }
                var element = new XElement("dir",
                                new XAttribute("path", nodeName),
                                new XAttribute("id", idName),
                                new XAttribute("si", snapshotId));

                // Files are enumerated before subdirectories, so each dir element lists its file
                // children ahead of its child dir elements.
                var files = ZlpIOHelper.GetFiles(parentDir, "*.*");

                foreach (var file in files)
                {
                    try
                    {
                        var x = new XElement("file", new XAttribute("name", file.Name)
                                                   , new XAttribute("id", file.Name.ToLower())
                                                   , new XAttribute("si", snapshotId));

                        // If reading the write time fails, dt stays DateTime.MinValue and that is
                        // what gets formatted into md.
                        var dt = DateTime.MinValue;
                        long length;
                        try
                        {
                            // A failed length read records 0. That also keeps the copy branches
                            // below from running, because they require at least 16 bytes.
                            length = file.Length;
                        }
                        catch (Exception exLen)
                        {
                            length = 0;
                            string strErrorInfo = exLen.Message + "\\n" + exLen.StackTrace;
                            Logger.Log(LogLevel.Debug, strErrorInfo);
                        }

                        try
                        {
                            dt = file.LastWriteTime;
                        }
                        catch (Exception exLW)
                        {
                            string strErrorInfo = exLW.Message + "\\n" + exLW.StackTrace;
                            Logger.Log(LogLevel.Debug, strErrorInfo);
                        }
                        // The configured "appended" pattern is checked before "ini", so a file
                        // matching both is typed "app".
                        if (SnapshotConfiguration.CheckFileRegExp("appended", file.Name, file.Extension))
                        {
                            if (length >= 16L)
                            {
                                // Only snapshot 1 copies the file. The copy goes into
                                // SnapshotHelper.TempPath under a fresh GUID name, overwriting any
                                // existing file, and cp then holds just that GUID. Later snapshots
                                // record the live full path instead.
                                if (snapshotId == 1)
                                {
                                    try
                                    {
                                        Guid guid = Guid.NewGuid();
                                        ZlpIOHelper.CopyFile(file.FullName, ZlpPathHelper.Combine(SnapshotHelper.TempPath, guid.ToString()), true);
                                        x.Add(new XAttribute("cp", guid));
                                    }
                                    catch (Exception exCopy)
                                    {
                                        // When the copy fails, cp falls back to the original full
                                        // path, so a reader of cp can get either a GUID or a path.
                                        x.Add(new XAttribute("cp", file.FullName));
                                        Logger.Log(LogLevel.Debug, exCopy.ToString());
                                    }
                                }
                                else
                                {
                                    x.Add(new XAttribute("cp", file.FullName));
                                }
                            }
                            // md is a 14-character stamp: two digits each for seconds, minutes,
                            // hours, day and month, then a four-digit year, formatted with the
                            // configured culture. Files under 16 bytes get size, type and md but
                            // no cp attribute.
                            x.Add(new XAttribute("size", length),
                                  new XAttribute("type", "app"),
                                  new XAttribute("md", dt.ToString("ssmmHHddMMyyyy", StringConfig.FormattingCulture))
                                  );
                        }
                        else if (SnapshotConfiguration.CheckFileRegExp("ini", file.Name, file.Extension))
                        {
                            // Follows the same size rule and copy-or-path handling as the appended
                            // branch. Only the exception message is logged on a failed copy, not
                            // the full exception.
                            if (length >= 16L)
                            {
                                if (snapshotId == 1)
                                {
                                    try
                                    {
                                        Guid guid = Guid.NewGuid();
                                        ZlpIOHelper.CopyFile(file.FullName, ZlpPathHelper.Combine(SnapshotHelper.TempPath, guid.ToString()), true);
                                        x.Add(new XAttribute("cp", guid));
                                    }
                                    catch (Exception exCopy)
                                    {
                                        x.Add(new XAttribute("cp", file.FullName));
                                        Logger.Log(LogLevel.Debug, exCopy.Message);
                                    }
                                }
                                else
                                {
                                    x.Add(new XAttribute("cp", file.FullName));
                                }
                            }
                            x.Add(new XAttribute("size", length),
                                  new XAttribute("type", "ini"),
                                  new XAttribute("md", dt.ToString("ssmmHHddMMyyyy", StringConfig.FormattingCulture))
                                  );
                        }
                        else
                        {
                            // The match is case-sensitive and applied to the extension only, so a
                            // ".LNK" extension falls through to the plain "file" type.
                            var regex = new Regex(@"\.lnk$");
                            if (regex.Match(file.Extension).Success)
                            {
                                x.Add(new XAttribute("cp", file.FullName),
                                      new XAttribute("type", "lnk"),
                                      new XAttribute("size", length),
                                      new XAttribute("md", dt.ToString("ssmmHHddMMyyyy", StringConfig.FormattingCulture))
                                       );
                            }
                            else
                            {
                                // Plain files always carry cp with their full path, whatever their
                                // size, and are never copied.
                                x.Add(new XAttribute("type", "file"),
                                      new XAttribute("size", length),
                                      new XAttribute("cp", file.FullName),
                                      new XAttribute("md", dt.ToString("ssmmHHddMMyyyy", StringConfig.FormattingCulture))
                                      );
                            }
                        }
                        // The file element is added only when everything above succeeded.
                        // Access-denied and missing-file errors skip just this file, while any
                        // other exception leaves the loop for the outer handler and loses the
                        // whole directory element.
                        element.Add(x);
                    }
                    catch (UnauthorizedAccessException uex)
                    {
                        Logger.Log(LogLevel.Debug, uex.Message);
                    }
                    catch (System.IO.FileNotFoundException ex)
                    {
                        Logger.Log(LogLevel.Debug, ex.Message);
                    }
                }

                var dirs = ZlpIOHelper.GetDirectories(parentDir, "*");

                foreach (var dirInfo in dirs)
                {
                    // Each recursive call has its own handler, so a failing subdirectory loses
                    // only its own subtree. The parent element is not yet attached at this point,
                    // so recursion depth is bounded only by the directory depth.
                    EnumFiles(dirInfo.FullName, element, snapshotId, driveLetter);
                }

                // Attaching last means partial output never appears: a directory is either present
                // with all its collected children or absent.
                parentElement.Add(element);
            }
            catch (Exception err)
            {
                Logger.Log(LogLevel.Debug, err.Message);
            }
        }

        /// <summary>
        /// Adds a service element for each object not already present anywhere under parentElement.
        /// Returns true when at least one was added, and false for a null or empty list or when all
        /// were duplicates.
        /// </summary>
        public static bool EnumServices(int snapshotId, XContainer parentElement, List<CustomManagmentObject> objects)
        {
            bool result = false;
            try
            {
                Logger.Log(LogLevel.Debug, "------> Start listing services");

                // The start message is logged even on this early return, but the "listed" message
                // is not.
                if (objects == null || (!objects.Any()))
                {
                    return false;
                }

                foreach (var myObject in objects)
                {
                    var siName = myObject.Name;
                    string type = myObject.ServiceType ?? string.Empty;
                    // A service counts as a duplicate when any service descendant at any depth has
                    // the same name, the same lowercased id and the same type. Each object rescans
                    // the whole tree, so the cost grows with services times existing elements.
                    if (parentElement.Descendants("service").Where(row => row.Attribute("name").Value.CompareTo(siName) == 0
                        && row.Attribute("id").Value.CompareTo(siName.ToLower()) == 0 && row.Attribute("type").Value.CompareTo(type) == 0).Count() <= 0)
                    {
                        // result is set before the element is built, so it can read true even if
                        // building this element then throws.
                        result = true;

                        var x = new XElement("service",
                            new XAttribute("name", myObject.Name),
                            new XAttribute("id", myObject.Name.ToLower()),
                            new XAttribute("type", type),
                            new XAttribute("si", snapshotId));
                        // A null StartMode or ErrorControl becomes the text "Unknown". XAttribute
                        // rejects null values, so a null in any other property throws; the outer
                        // catch then ends the loop, and services added before it stay in place.
                        x.Add(new XAttribute("displayName", myObject.DisplayName),
                            new XAttribute("pathName", myObject.PathName),
                            new XAttribute("startMode", myObject.StartMode ?? StartModeType.Unknown.ToString()),
                            new XAttribute("startName", myObject.StartName),
                            new XAttribute("errorControl", myObject.ErrorControl ?? StartModeType.Unknown.ToString()),
                            new XAttribute("description", myObject.Description),

                            new XAttribute("acceptPause", myObject.AcceptPause),
                            new XAttribute("acceptStop", myObject.AcceptStop),
                            new XAttribute("caption", myObject.Caption),
                            new XAttribute("creationClassName", myObject.CreationClassName),
                            new XAttribute("desktopInteract", myObject.DesktopInteract),
                            new XAttribute("installDate", myObject.InstallDate),
                            new XAttribute("started", myObject.Started),
                            new XAttribute("state", myObject.State),
                            new XAttribute("tagId", myObject.TagId));
                        parentElement.Add(x);
                    }
                }
                Logger.Log(LogLevel.Debug, "------> Services are listed.");
            }
            catch (Exception err)
            {
                string strErrorInfo = err.Message + "\\n" + err.StackTrace;
                Logger.Log(LogLevel.Debug, strErrorInfo);
            }

            return result;
        }

        /// <summary>
        /// Adds a netConnection element for every object, with no duplicate check. Returns true
        /// once the loop has started, or false for a null or empty list.
        /// </summary>
        public static bool EnumNetworkConnections(int snapshotId, XContainer parentElement, List<CustomManagmentObject> objects)
        {
            var result = false;
            try
            {

                if (objects == null || (!objects.Any()))
                {
                    return false;
                }

                foreach (var myObject in objects)
                {
                    // This is set before the element is built, so a first object that throws still
                    // yields true even though nothing was added.
                    result = true;

                    var x = new XElement("netConnection",
                                new XAttribute("name", myObject.Name),
                                new XAttribute("id", myObject.Name.ToLower()),
                                new XAttribute("si", snapshotId));
                    x.Add(new XAttribute("persistent", myObject.Persistent),
                            new XAttribute("remotePath", myObject.RemotePath),
                            new XAttribute("resourceType", myObject.ResourceType));

                    parentElement.Add(x);
                }
            }
            catch (Exception err)
            {
                string strErrorInfo = err.Message + "\\n" + err.StackTrace;
                Logger.Log(LogLevel.Debug, strErrorInfo);
            }
            return result;
        }

        /// <summary>
        /// Adds a netAdapter element per object, keyed by DeviceID, with the full Name kept
        /// separately in nameFull. Returns true once the loop has started.
        /// </summary>
        public static bool EnumNetworkAdapters(int snapshotId, XContainer parentElement, List<CustomManagmentObject> objects)
        {
            var result = false;
            try
            {

                if (objects == null || (!objects.Any()))
                {
                    return false;
                }

                foreach (var myObject in objects)
                {
                    result = true;
                    // A null DeviceID throws at ToLower. The outer catch then stops the loop for
                    // all remaining adapters.
                    var x = new XElement("netAdapter",
                                    new XAttribute("name", myObject.DeviceID),
                                    new XAttribute("id", myObject.DeviceID.ToLower()),
                                    new XAttribute("si", snapshotId));

                    var guid = string.Empty;
                    // GUID, InterfaceIndex and NetConnectionID are each read in their own try
                    // block and stay empty if the getter throws. Only InterfaceIndex is also
                    // guarded against a null result before it reaches an XAttribute.
                    try
                    {
                        guid = myObject.GUID;
                    }
                    catch (Exception)
                    {
                    }

                    var interfaceIndex = string.Empty;
                    try
                    {
                        interfaceIndex = myObject.InterfaceIndex != null ? myObject.InterfaceIndex : string.Empty;
                    }
                    catch (Exception)
                    {
                    }

                    var netConnectionID = string.Empty;
                    try
                    {
                        netConnectionID = myObject.NetConnectionID;
                    }
                    catch (Exception)
                    {
                    }

                    // Any of these properties being null makes XAttribute throw, which ends the
                    // loop through the outer catch.
                    x.Add(new XAttribute("mac", myObject.MACAddress),
                                    new XAttribute("pnpDeviceId", myObject.PNPDeviceID),
                                    new XAttribute("productName", myObject.ProductName),
                                    new XAttribute("serviceName", myObject.ServiceName),
                                    new XAttribute("GUID", guid),
                                    new XAttribute("creationClassName", myObject.CreationClassName),
                                    new XAttribute("index", myObject.Index),
                                    new XAttribute("description", myObject.Description),
                                    new XAttribute("interfaceIndex", interfaceIndex),
                                    new XAttribute("nameFull", myObject.Name),
                                    new XAttribute("netConnectionID", netConnectionID));

                    parentElement.Add(x);
                }
            }
            catch (Exception err)
            {
                string strErrorInfo = err.Message + "\\n" + err.StackTrace;
                Logger.Log(LogLevel.Debug, strErrorInfo);
            }
            return result;
        }

        /// <summary>
        /// Adds a printer element per object. Returns true once the loop has started, or false for
        /// a null or empty list.
        /// </summary>
        public static bool EnumPrinters(int snapshotId, XContainer parentElement, List<CustomManagmentObject> objects)
        {
            bool result = false;
            try
            {

                if (objects == null || (!objects.Any()))
                {
                    return false;
                }
        
                foreach (var myObject in objects)
                {

                    result = true;

                    var name = myObject.Name;
                    var x = new XElement("printer",
                                    new XAttribute("name", name),
                                    new XAttribute("id", name.ToLower()),
                                    new XAttribute("si", snapshotId));

                    // isDefault is not taken from the object list. PrinterSettings looks the
                    // printer up by name in the local print system, so a name unknown there gives
                    // a different answer than the object data would.
                    var info = new PrinterSettings { PrinterName = name };
                    x.Add(new XAttribute("isDefault", info.IsDefaultPrinter));

                    x.Add(new XAttribute("deviceId", myObject.DeviceID),
                            new XAttribute("driverName", myObject.DriverName),
                            new XAttribute("pnpDeviceId", myObject.PNPDeviceID),
                            new XAttribute("portName", myObject.PortName),
                            new XAttribute("printProcessor", myObject.PrintProcessor),
                            new XAttribute("serverName", myObject.ServerName),
                            new XAttribute("shareName", myObject.ShareName));

                    parentElement.Add(x);
                }
            }
            catch (Exception err)
            {
                string strErrorInfo = err.Message + "\\n" + err.StackTrace;
                Logger.Log(LogLevel.Debug, strErrorInfo);
            }
            return result;
        }

        /// <summary>
        /// Adds a printer_driver element per object. Returns true once the loop has started, or
        /// false for a null or empty list.
        /// </summary>
        public static bool EnumPrinterDrivers(int snapshotId, XContainer parentElement, List<CustomManagmentObject> objects)
        {
            bool result = false;
            try
            {

                if (objects == null || (!objects.Any()))
                {
                    return false;
                }
        
                foreach (var myObject in objects)
                {

                    result = true;

                    var x = new XElement("printer_driver",
                                    new XAttribute("name", myObject.Name),
                                    new XAttribute("id", myObject.Name.ToLower()),
                                    new XAttribute("si", snapshotId));

                    string dependentFiles = string.Empty;
                    // The dependent files are flattened into one attribute, so {"a.dll","b.dll"}
                    // becomes "a.dll; b.dll", and a null or empty array becomes an empty string.
                    if(myObject.DependentFiles != null && myObject.DependentFiles.Length > 0) {
                       dependentFiles = string.Join("; ", myObject.DependentFiles);
                    }

                    x.Add(new XAttribute("configFile", myObject.ConfigFile),
                            new XAttribute("dataFile", myObject.DataFile),
                            new XAttribute("defaultDataType", myObject.DefaultDataType),
                            new XAttribute("driverPath", myObject.DriverPath),
                            new XAttribute("dependentFiles", dependentFiles),
                            new XAttribute("filePath", myObject.FilePath),
                            new XAttribute("infName", myObject.InfName),
                            new XAttribute("monitorName", myObject.MonitorName),
                            new XAttribute("startMode", myObject.StartMode));

                    parentElement.Add(x);
                }
            }
            catch (Exception err)
            {
                string strErrorInfo = err.Message + "\\n" + err.StackTrace;
                Logger.Log(LogLevel.Debug, strErrorInfo);
            }
            return result;
        }

        /// <summary>
        /// Appends a key element for key to parentElement, with value children and then nested key
        /// elements from recursion. The method always closes key in its finally block, so the
        /// caller must not use key after the call. A null key returns without adding anything.
        /// </summary>
        public static void EnumRegistry(int snapshotId, RegistryKey key, XContainer parentElement, string subKeyName)
        {
            try
            {
                if (key == null)
                {
                    return;
                }

                // The root call passes an empty subKeyName, which makes the id the full lowercased
                // key name. Nested calls use the lowercased subkey name as read from the parent.
                var curKeyIdAttr = new XAttribute("id", string.IsNullOrEmpty(subKeyName.ToLower()) ? key.Name.ToLower() : subKeyName.ToLower());
                // path keeps only the last segment, so "HKEY_LOCAL_MACHINE\SOFTWARE\Foo" gives
                // "Foo". A name with no backslash, or one ending in a backslash, keeps the whole
                // name.
                int lastIndexOfBS = key.Name.LastIndexOf('\\');
                var newParentElement = new XElement("key",
                                new XAttribute("path", key.Name.Substring((lastIndexOfBS != -1 && lastIndexOfBS + 1 < key.Name.Length) ? lastIndexOfBS + 1 : 0)),
                                curKeyIdAttr,
                                new XAttribute("si", snapshotId));

                foreach (string name in key.GetValueNames())
                {
                    // Values sitting directly on the HKEY_USERS root are not recorded. The check
                    // compares against the static Registry.Users instance.
                    if ((name != null) && (key != Registry.Users))
                    {
                        XElement prop = GetRegistryValue(snapshotId, key, name);

                        newParentElement.Add(prop);
                    }
                }

                // Distinct removes repeated subkey names, so no subtree is walked twice.
                foreach (string subKeyNameTmp in key.GetSubKeyNames().Distinct())
                {
                    try
                    {
                        // Subkeys are opened read-only. The recursive call closes the subkey in
                        // its own finally block, and the using block disposes it afterwards. For
                        // parents other than HKEY_USERS, a subkey that vanished opens as null and
                        // the recursive call returns at its null check.
                        using (var subKey = key.OpenSubKey(subKeyNameTmp))
                        {
                            // Under HKEY_USERS only .DEFAULT and the three listed well-known SIDs
                            // are walked. Every other parent key has all of its subkeys walked.
                            if ((key != Registry.Users || (key == Registry.Users &&
                                (subKey.Name.ToUpper().CompareTo("HKEY_USERS\\.DEFAULT") == 0 ||
                                  subKey.Name.ToUpper().CompareTo("HKEY_USERS\\S-1-5-18") == 0 ||
                                  subKey.Name.ToUpper().CompareTo("HKEY_USERS\\S-1-5-19") == 0 ||
                                  subKey.Name.ToUpper().CompareTo("HKEY_USERS\\S-1-5-20") == 0))
                                )
                            )
                            {
                                EnumRegistry(snapshotId, subKey, newParentElement, subKeyNameTmp);
                            }
                        }
                    }
                    catch (SecurityException ex)
                    {
                        // A subkey that cannot be opened is logged with its path and skipped, and
                        // its siblings are still walked.
                        string strErrorInfo = key.Name + "\\" + subKeyNameTmp + "\\ - " + ex.Message;
                        Logger.Log(LogLevel.Debug, strErrorInfo);
                    }
                }

                // The key element is attached only after every child is built. An IOException or
                // access error caught below therefore drops this key and everything under it.
                parentElement.Add(newParentElement);
            }
            catch (System.IO.IOException iox)
            {
                // Only an IOException whose trimmed message starts with "More data" is absorbed
                // and logged as an error with the ENUM_FAIL text. The key is still closed by the
                // finally block before any other IOException propagates.
                if (iox.Message.Trim('\n', '\t').StartsWith("More data"))
                {
                    Logger.Log(LogLevel.Error, "{0}: {1}", Messages.GetText("ENUM_FAIL"), key);
                }
                else
                {
                    // Rethrows the original exception, keeping its stack, to the caller, which for
                    // nested keys is the parent's loop. The parent's per-subkey catch only handles
                    // SecurityException, so the parent call is unwound as well.
                    throw;
                }
            }
            catch (UnauthorizedAccessException uax)
            {
                string strErrorInfo = uax.Message + "\\n" + uax.StackTrace;
                Logger.Log(LogLevel.Debug, strErrorInfo);
            }
            finally
            {
                // The finally block runs on every path, including the early null return and the
                // rethrow, which is why ownership of key passes to this method.
                if (key != null)
                {
                    key.Close();
                }
            }
        }

        /// <summary>
        /// A null array throws. An empty array returns the untouched offset basis,
        /// CBF29CE484222325, so every empty input shares one checksum.
        /// </summary>
        public static string CreateCheckSum(byte[] bytes)
        {
            // A 64-bit FNV-1a hash as 16 hex digits, so reordered or changed bytes change it.
            ulong sum = 14695981039346656037;
            for (int i = 0; i < bytes.Length; i++)
            {
                // Relies on default unchecked arithmetic, so the multiply wraps modulo 2^64
                // instead of throwing.
                sum = (sum ^ bytes[i]) * 1099511628211;
            }
            return sum.ToString("X16");
        }

        /// <summary>
        /// Builds one value element for a named value of regKey. It sets a type code and then
        /// either keeps the data as element text or stores a cs checksum instead. Read errors are
        /// logged, and the partly filled element is still returned.
        /// </summary>
        private static XElement GetRegistryValue(int snapshotId, RegistryKey regKey, string valueName)
        {
            if (regKey == null)
            {
                throw new ArgumentNullException("regKey");
            }
            if (valueName == null)
            {
                throw new ArgumentNullException("valueName");
            }
            bool isEnc = false;
            // The unnamed default value is shown as "@" in name, but its id is the empty
            // lowercased name.
            var prop = new XElement("value",
                     new XAttribute("name", (string.IsNullOrEmpty(valueName) ? "@" : valueName)),
                     new XAttribute("id", valueName.ToLower()),
                     new XAttribute("si", snapshotId));

            var data = string.Empty;

            try
            {
                // The kind is read before the data, and each case casts GetValue to the type that
                // kind returns. The default branch covers String and any kind not listed.
                var valueKind = regKey.GetValueKind(valueName);
                switch (valueKind)
                {
                    case RegistryValueKind.Binary:
                        prop.SetAttributeValue("type", (int)RegistryValueType.REG_BINARY);
                        // Binary data is never stored as text. Only its checksum is kept, so a
                        // comparison can tell that the data changed but not how.
                        prop.Add(new XAttribute("cs", CreateCheckSum((byte[])regKey.GetValue(valueName))));
                        break;
                    case RegistryValueKind.DWord:
                        prop.SetAttributeValue("type", (int)RegistryValueType.REG_DWORD);
                        // GetValue returns an Int32 for DWORD data, so 0xFFFFFFFF is written as
                        // "-1". QWORD data goes through Int64 in the same way.
                        data = regKey.GetValue(valueName) + "";
                        break;
                    case RegistryValueKind.QWord:
                        prop.SetAttributeValue("type", (int)RegistryValueType.REG_QWORD);
                        data = regKey.GetValue(valueName) + "";
                        break;
                    case RegistryValueKind.ExpandString:
                        prop.SetAttributeValue("type", (int)RegistryValueType.REG_EXPAND_SZ);
                        // Environment references such as %SystemRoot% are read unexpanded, so the
                        // snapshot records what is stored in the registry rather than what it
                        // resolves to on this machine.
                        data = (string)regKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        // A string longer than MaxRegStringVal is replaced by a checksum of its
                        // UTF-16 bytes and the text is cleared. Shorter strings go through
                        // FormatByStringPattern.
                        if (data.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            prop.Add(new XAttribute("cs", CreateCheckSum(Encoding.Unicode.GetBytes(data))));
                            data = string.Empty;
                        }
                        else
                        {
                            data = FormatByStringPattern(data, out isEnc);
                        }
                        break;
                    case RegistryValueKind.MultiString:
                        prop.SetAttributeValue("type", (int)RegistryValueType.REG_MULTI_SZ);
                        // (escaped string)\[~]\(escaped string 2)[~]\(escaped string 3)
                        string[] strings = (string[])regKey.GetValue(valueName);
                        // Square brackets in each element are rewritten first, then elements are
                        // joined with "[~]", so {"a","b"} becomes "a[~]b". The same length limit
                        // then applies to the joined string.
                        for (int i = 0; i < strings.Length; i++)
                        {
                            var str = (strings[i] ?? string.Empty).Replace("[", @"[\[]").Replace("]", @"[\]]");
                            if (i != 0)
                            {
                                data += "[~]";
                            }
                            data += str;
                        }
                        if (data.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            prop.Add(new XAttribute("cs", CreateCheckSum(Encoding.Unicode.GetBytes(data))));
                            data = string.Empty;
                        }
                        else
                        {
                            data = FormatByStringPattern(data, out isEnc);
                        }
                        break;
                    case RegistryValueKind.Unknown:
                        // Unknown kinds are read through the native API instead. The name is split
                        // at its first backslash into a root name and a subkey path.
                        string subKeyName = regKey.Name.Substring(regKey.Name.IndexOf('\\') + 1);
                        string baseKeyName = regKey.Name.Substring(0, regKey.Name.IndexOf('\\'));
                        // A root name not matched by the switch keeps this starting handle, which
                        // is the same value used for HKEY_LOCAL_MACHINE.
                        nuint hKey = new UIntPtr(0x80000002u);
                        switch (baseKeyName.ToUpper())
                        {
                            case "HKEY_LOCAL_MACHINE":
                                hKey = new UIntPtr(0x80000002u);
                                break;
                            case "HKEY_CURRENT_USER":
                                hKey = new UIntPtr(0x80000001u);
                                break;
                            case "HKEY_USERS":
                                hKey =  new UIntPtr(0x80000003u);
                                break;
                        }
                
                        nuint regKeyResultPtr;
                        // When the key cannot be opened natively, no type or checksum is added and
                        // the element keeps only name, id and si.
                        if (Win32Api.RegOpenKeyEx(hKey, subKeyName, 0, 1, out regKeyResultPtr) == 0)
                        {
                            uint regType;
                            // regSize goes in as the buffer capacity and comes back as the data
                            // size. Data larger than 4096 bytes makes the query return nonzero,
                            // and nothing is recorded.
                            uint regSize = 4096;
                            Byte[] tmpValue = new Byte[regSize];
                            if (Win32Api.RegQueryValueEx(regKeyResultPtr, valueName, 0, out regType, tmpValue, ref regSize) == 0)
                            {
                                // Trimming to the reported size keeps unused buffer bytes out of
                                // the checksum.
                                Array.Resize(ref tmpValue, (int)regSize);
                                prop.Add(new XAttribute("cs", CreateCheckSum(tmpValue)));
                                // The type here is the raw native type number, not a
                                // RegistryValueType mapping.
                                prop.SetAttributeValue("type", regType);
                            }
                            Win32Api.RegCloseKey(regKeyResultPtr);
                        }
                        break;
                    default:
                        prop.SetAttributeValue("type", (int)RegistryValueType.REG_SZ);
                        data = (string)regKey.GetValue(valueName);
                        if (data.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            prop.Add(new XAttribute("cs", CreateCheckSum(Encoding.Unicode.GetBytes(data))));
                            data = string.Empty;
                        }
                        else
                        {
                            data = FormatByStringPattern(data, out isEnc);
                        }
                        break;
                }

                // Empty data, whether cleared for a checksum or simply empty, leaves the element
                // with no text.
                if (!string.IsNullOrEmpty(data))
                {
                    prop.Value = data;
                }
                // enc="1" tells a reader that the text is Base64 of UTF-16 bytes, not the literal
                // value.
                if(isEnc) {
                    prop.Add(new XAttribute("enc", 1));
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access errors log a warning and any other error logs an error. In both cases the
                // element is returned with whatever attributes were set before the failure.
                Logger.Log(LogLevel.Warn, ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex.Message + "\\n" + ex.StackTrace);
            }
            return prop;
        }

        /// <summary>
        /// Returns strFrom unchanged unless it contains at least one character outside the allowed
        /// set. In that case the whole string is Base64-encoded and isEnc is set.
        /// </summary>
        private static string FormatByStringPattern(string strFrom, out bool isEnc)
        {
            string newStr = strFrom;
            isEnc = false;
            // \w and \s follow .NET Unicode rules, so letters in any script and line breaks pass.
            // "C:\Windows" stays plain, while "a&b" or "it's" contains a character outside the set
            // and is encoded. An empty string never matches.
            Regex strRegExp = new Regex(@"[^\w\s\t\[\]~\.\,\;\:\\\^{}_\-+=`!@#$%*\(\)?/""|]+");
            if (strRegExp.Match(strFrom).Success)
            {
                // The whole string is encoded, not just the offending part, with UTF-16 bytes to
                // match the checksum encoding used elsewhere.
                newStr = System.Convert.ToBase64String(Encoding.Unicode.GetBytes(strFrom));
                isEnc = true;
            }
            return newStr;
        }
    }
}
