/*
 * Marks elements of a snapshot XML tree with an "incl" flag and turns uninstall registry entries
 * recorded in the snapshot into product elements. For a shortcut, SetShortcutIncl builds its full
 * path ("cp") from the "dir" ancestors, tests it against the exclusion options for each shortcut
 * location, and writes incl 0 or 1. SetProductAttributes finds matching uninstall keys under the
 * "registry" element and reads any product icon from installer\products. It then opens the live
 * registry key for each product id under each program property path. A ProductBuilder creates the
 * node, which is added to the root unless an equal product exists, and diffFile is rewritten from
 * the display name and version.
 */
using Microsoft.Win32;
using PACE.Common.Logging;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Snapshots.Constants;
using BusinessLayer.Snapshots.Snapshots.Attributes;

namespace BusinessLayer.Snapshots.Snapshots.Helpers
{
    internal class ShortcutHelper
    {
        /// <summary>
        /// Gives every descendant that has an id but no incl a default InclAttribute; elements that
        /// already carry incl, for example from SetShortcutIncl, keep their value.
        /// </summary>
        public static void SetInsInclAttr(XContainer root)
        {
            foreach (var element in root.Descendants().Where(element => element.Attribute("id") != null && element.Attribute("incl") == null))
            {
                element.Add(new InclAttribute());
            }
        }

        /// <summary>
        /// Returns true after setting incl to 1 when the shortcut is kept, or false after setting
        /// incl to 0 when it is excluded; with null exclusionOptions it is always included.
        /// </summary>
        public static bool SetShortcutIncl(XElement element, string target, ShortcutExclusionOptions exclusionOptions)
        {
            XAttribute cp = element.Attribute("cp");

            string cpValue;
            if (cp != null)
            {
                cpValue = cp.Value;
            }
            else
            {
                // Paths run from the innermost dir outward, so Reverse puts the outermost first,
                // and TrimEnd stops doubled separators: dirs "C:\" and "Desktop" with name
                // "app.lnk" give "C:\Desktop\app.lnk". Every dir ancestor needs a path attribute.
                string[] dirPaths = element.AncestorsAndSelf("dir")
                                           .Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray();
                cpValue = ZetaLongPaths.ZlpPathHelper.Combine(string.Join("\\", dirPaths), element.Attribute("name").Value);
                // Stores the composed path so later calls read it from cp instead of rebuilding
                // it.
                element.SetAttributeValue("cp", cpValue);
            }

            if (exclusionOptions != null)
            {
                // Checks stop at the first location whose exclusion pattern matches cp, and that
                // check has already set incl to 0.
                if (!CheckExclusionOptions(element, exclusionOptions, ShortcutLocation.Desktop, cpValue)
                    || !CheckExclusionOptions(element, exclusionOptions, ShortcutLocation.QuickLaunch, cpValue)
                    || !CheckExclusionOptions(element, exclusionOptions, ShortcutLocation.Uninstall, cpValue))
                {
                    return false;
                }

                // With uninstall shortcuts excluded, a target whose file name matches ExeName is
                // excluded even when no pattern matched cp; a null or empty target skips this
                // test.
                if (exclusionOptions.IsShortcutsExcluded(ShortcutLocation.Uninstall))
                {
                    string fileName = !string.IsNullOrEmpty(target) ? new ZetaLongPaths.ZlpFileInfo(target).Name : string.Empty;

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        if (RegexTemplate.ExeName.Match(fileName).Success)
                        {
                            element.SetAttributeValue("incl", 0);
                            return false;
                        }
                    }
                }
            }

            element.SetAttributeValue("incl", 1);

            return true;
        }

        public static string CleanInvalidXmlChars(string text)
        {
            return RegexTemplate.XmlInvalidChars.Replace(text, string.Empty);
        }

        /// <summary>
        /// Returns the value as text with invalid XML characters removed; a missing value falls
        /// back to defaultValue, and on any exception the failure is logged and defaultValue is
        /// returned unfiltered.
        /// </summary>
        public static string GetStringRegistryValue(RegistryKey regKey, string valueName, string defaultValue = "")
        {
            try
            {
                string keyValue = regKey.GetValue(valueName, defaultValue).ToString();

                return CleanInvalidXmlChars(keyValue);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Exception, $"Failed to get string registry value {valueName}", e);
            }

            return defaultValue;
        }

        /// <summary>
        /// Does nothing without a "registry" element; diffFile is only changed when a product is
        /// accepted further down.
        /// </summary>
        public static void SetProductAttributes(XContainer root, ref string diffFile)
        {
            var registryElement = root.Element("registry");

            if (registryElement == null)
            {
                return;
            }

            var uninstallKeys = registryElement.Descendants("key")
                                               .Where(element =>
                                                {
                                                    var idAttribute = element.Attribute("id");
                                                    return idAttribute != null && idAttribute.Value.CompareTo("uninstall") == 0;
                                                });
            foreach (var uninstall in uninstallKeys)
            {
                // Joins the ids of the key and its "key" ancestors, outermost first, and
                // lowercases the result so it can be matched as a whole entry in
                // ProgramPropertyPath.
                string path = string.Join("\\", uninstall.AncestorsAndSelf("key")
                                                            .Select(e => e.Attribute("id").Value.TrimEnd('\\')).Reverse().ToArray()).ToLower();

                if (SystemData.ProgramPropertyPath.Contains(path) && uninstall.HasElements)
                {
                    // Several product subkeys only raise a warning; all of them are still
                    // processed.
                    if (uninstall.Elements("key").Count() > 1)
                    {
                        Logger.Log(LogLevel.Exception, Messages.GetText("PRODUCT_WARN"));
                    }

                    ProcessUninstallKeys(root, ref diffFile, uninstall);
                }
            }
        }

        private static void ProcessUninstallKeys(XContainer root, ref string diffFile, XElement uninstall)
        {
            foreach (var itemKey in uninstall.Elements("key"))
            {
                // The product id comes from the path attribute, then the id attribute; a key with
                // neither is skipped.
                string id = (itemKey.Attribute("path") != null) ? itemKey.Attribute("path").Value : (itemKey.Attribute("id") != null) ? itemKey.Attribute("id").Value : string.Empty;
                if (string.IsNullOrEmpty(id)) continue;

                var appIconFound = false;
                var appIconPath = string.Empty;
                // Looks for keys with child elements that sit directly under installer\products;
                // the icon found is not tied to this product's id.
                var smallIconSearch = root.Element("registry").Descendants("key")
                     .Where(element =>
                        element.Parent.Attribute("id") != null && element.Parent.Parent.Attribute("id") != null &&
                        element.Parent.Attribute("id").Value.CompareTo("products") == 0 &&
                        element.Parent.Parent.Attribute("id").Value.CompareTo("installer") == 0 &&
                        element.HasElements);

                foreach (var item in smallIconSearch)
                {
                    foreach (var appicon in item.Elements("value").Where(val => val.Attribute("id").Value.CompareTo("producticon") == 0))
                    {
                        appIconFound = true;
                        //If the appicon is encoded, decode it
                        appIconPath = appicon.Attribute("enc") != null && appicon.Attribute("enc").Value.CompareTo("1") == 0 ? Encoding.Unicode.GetString(Convert.FromBase64String(appicon.Value)) : appicon.Value;
                        // Only the first producticon value is used; the outer loop stops as soon
                        // as one is found.
                        break;
                    }
                    if (appIconFound) break;
                }

                ProcessProgramPropertyPaths(root, ref diffFile, id, appIconFound, appIconPath);
            }
        }

        private static void ProcessProgramPropertyPaths(XContainer root, ref string diffFile, string id, bool appIconFound, string appIconPath)
        {
            var hklmReg = Registry.LocalMachine;
            var hkcuReg = Registry.CurrentUser;

            if (hklmReg == null && hkcuReg == null)
            {
                return;
            }

            foreach (string strPath in SystemData.ProgramPropertyPath)
            {
                RegistryKey productKey = null;

                // The hive is chosen by the path's prefix, such as the local machine hive name; a
                // path that matches neither hive leaves productKey null and is skipped.
                if (hklmReg != null && strPath.StartsWith(hklmReg.Name, StringComparison.OrdinalIgnoreCase))
                {
                    productKey = BuildFndKey(id, hklmReg, strPath);
                }
                else if (hkcuReg != null && strPath.StartsWith(hkcuReg.Name, StringComparison.OrdinalIgnoreCase))
                {
                    productKey = BuildFndKey(id, hkcuReg, strPath);
                }

                // A key with no values is treated as absent; every key that was opened is closed.
                using (productKey)
                if (productKey != null && productKey.GetValueNames().Any())
                {
                    ProductBuilder productBuilder = new ProductBuilder(id, productKey, strPath);

                    var productNode = productBuilder.CreateProduct(appIconFound, appIconPath);

                    // A product counts only if the builder produced attributes and a display name
                    // that is not blank.
                    if (productNode.HasAttributes && !string.IsNullOrEmpty(productBuilder.DispName.Trim()))
                    {
                        AddProduct(root, productBuilder, productNode);
                        // Runs even when AddProduct skipped a duplicate, so the last accepted
                        // product over all paths and ids decides diffFile.
                        diffFile = UpdateDiffFilePath(productBuilder);                        
                    }
                }
            }
        }

        private static void AddProduct(XContainer root, ProductBuilder productBuilder, XElement productNode)
        {
            // Two products count as the same when their names match and, if the builder has a
            // display version, their displayversion attributes match too.
            var productExists = root.Elements("product")
                                    .Any(key => key.Attribute("name") != null && key.Attribute("name").Value == productBuilder.DispName && 
                                         (!productBuilder.HasDisplayVersion || 
                                         (key.Attribute("displayversion") != null && key.Attribute("displayversion").Value == productBuilder.DispVersion)));

            if (!productExists)
            {
                root.Add(productNode);
            }
        }

        private static string UpdateDiffFilePath(ProductBuilder productBuilder)
        {
            // Example: name "My App" and version "2.0" give "my_app-2.0.xml"; name "My App 2.0"
            // already contains the version, so it gives "my_app_2.0.xml".
            string diffFileName = productBuilder.DispName.Trim().Replace(" ", "_").ToLower();

            string productVersion = productBuilder.DispVersion.Trim();
            if (!string.IsNullOrEmpty(productVersion.Trim()))
            {
                if (!diffFileName.Contains(productVersion.Trim().ToLower()))
                {
                    diffFileName = diffFileName + "-" + productVersion.Trim().Replace(" ", string.Empty).ToLower();
                }
            }

            string filteredFileName = $"{diffFileName}.xml";
            // Each character that is not allowed in a file name, such as '/' or '?', becomes '_',
            // so the result can be used as a file name.
            char[] invalidChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalidChars.Length; i++)
            {
                filteredFileName = filteredFileName.Replace(invalidChars[i], '_');
            }

            return filteredFileName;
        }

        private static RegistryKey BuildFndKey(string id, RegistryKey regKey, string strPath)
        {
            // Drops the hive prefix up to the first backslash and appends the id:
            // "HKEY_LOCAL_MACHINE\Software\Uninstall" with id "App1" opens
            // "Software\Uninstall\App1\"; OpenSubKey gives null if the key does not exist.
            string strProperty = strPath.Substring(strPath.IndexOf("\\") + 1) + "\\" + id + "\\";
            return regKey.OpenSubKey(strProperty);
        }

        /// <summary>
        /// Returns false and sets incl to 0 only when shortcuts at this location are excluded and
        /// the location's pattern matches cp; otherwise the element is left unchanged.
        /// </summary>
        private static bool CheckExclusionOptions(XElement element, ShortcutExclusionOptions exclusionOptions, ShortcutLocation shortcutLocation, string cp)
        {
            if (exclusionOptions.IsShortcutsExcluded(shortcutLocation))
            {
                if (exclusionOptions.ExcludeShortcutByRegExp(shortcutLocation, cp))
                {
                    element.SetAttributeValue("incl", 0);
                    return false;
                }
            }

            return true;
        }
    }
}
