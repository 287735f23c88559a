/*
 * Builds a "product" XML element from the values of one registry key, either read through
 * ProductInfoDataAccess or supplied as a ProductInfoObject. The key's value names are captured at
 * construction, and most attributes are written only when the key has the matching value name. The
 * steps run in a fixed order because ProcessDisplayVersion sets HasDisplayVersion, which the major
 * and minor version steps then use as a fallback. Numeric values go through Convert.ToUInt32, and
 * conversion failures are logged at Debug level with a path built from StrPath and Id.
 */
namespace BusinessLayer.Snapshots.Snapshots.Helpers
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    using global::BusinessLayer.Snapshots.Constants;
    using global::BusinessLayer.Snapshots.Snapshots.ManagmentObjects;

    using Microsoft.Win32;

    using PACE.Common.Logging;

    internal class ProductBuilder
    {
        /// <summary>
        /// Maps each part to its registry value name; the lowercased name, such as "versionmajor",
        /// is used as the attribute name.
        /// </summary>
        private static readonly Dictionary<VersionType, string> version = new Dictionary<VersionType, string>
        {
            { VersionType.VersionMajor, "VersionMajor" },
            { VersionType.VersionMinor, "VersionMinor" }
        };

        private IProductInfoDataAccess productInfoDataAccess;

        public ProductBuilder(string id, RegistryKey fndKey, string strPath)
        {
            this.Id = id;
            // Value names are read once here, and every Process method checks for presence against
            // this array.
            this.ValueNames = fndKey.GetValueNames();
            this.FndKey = fndKey;
            this.StrPath = strPath;
            this.HasDisplayVersion = false;
            this.DispName = string.Empty;
            this.DispVersion = string.Empty;
        }

        public string Id { get; private set; }

        public string[] ValueNames { get; set; }

        public RegistryKey FndKey { get; private set; }

        public string StrPath { get; private set; }

        public bool HasDisplayVersion { get; private set; }

        public string DispName { get; private set; }

        public string DispVersion { get; private set; }

        public XElement CreateProduct(bool appIconFound, string appIconPath)
        {
            // This overload reads the product values from FndKey; the other overload takes them
            // ready-made.
            this.productInfoDataAccess = new ProductInfoDataAccess();
            var productInfoObj = this.productInfoDataAccess.GetProductInfo(this.FndKey);
            return this.CreateProduct(appIconFound, appIconPath, productInfoObj);
        }

        public XElement CreateProduct(bool appIconFound, string appIconPath, ProductInfoObject productInfoObj)
        {
            var productNode = new XElement("product");
            this.ProcessDisplayName(productNode, productInfoObj.DisplayName);
            this.ProcessPublisher(productNode, productInfoObj.Publisher);
            this.ProcessDisplayVersion(productNode, productInfoObj.DisplayVersion);
            this.ProcessVersion(productNode, productInfoObj.Version);
            this.ProcessVersionPart(
                productNode,
                VersionType.VersionMajor,
                productInfoObj.VersionMajor,
                productInfoObj.DisplayVersion);
            this.ProcessVersionPart(
                productNode,
                VersionType.VersionMinor,
                productInfoObj.VersionMinor,
                productInfoObj.DisplayVersion);
            this.ProcessLanguage(productNode, productInfoObj.Language);
            if (appIconFound)
            {
                productNode.Add(new XAttribute("ProductIcon", appIconPath));
            }

            return productNode;
        }

        private void ProcessDisplayName(XElement productNode, string displayName)
        {
            if (this.ValueNames.Contains("DisplayName"))
            {
                this.DispName = displayName;
                productNode.Add(new XAttribute("name", this.DispName));
            }
        }

        private void ProcessPublisher(XElement productNode, string publisher)
        {
            if (this.ValueNames.Contains("Publisher"))
            {
                if (string.IsNullOrEmpty(publisher))
                {
                    // A Publisher value that is present but empty is written as "<no
                    // manufacturer>".
                    publisher = "<no manufacturer>";
                }

                productNode.Add(new XAttribute("publisher", publisher));
            }
        }

        private void ProcessDisplayVersion(XElement productNode, string dispVersion)
        {
            // Only a non-empty DisplayVersion counts, and it sets HasDisplayVersion for the
            // version-part steps that run after this one.
            if (this.ValueNames.Contains("DisplayVersion") && !string.IsNullOrEmpty(dispVersion))
            {
                this.DispVersion = dispVersion;
                this.HasDisplayVersion = true;
                productNode.Add(new XAttribute("displayversion", dispVersion));
            }
        }

        private void ProcessLanguage(XElement productNode, string language)
        {
            if (this.ValueNames.Contains("Language"))
            {
                if (!string.IsNullOrEmpty(language))
                {
                    try
                    {
                        // A value that is not an unsigned 32-bit number, such as "-1" or "en", is
                        // logged and no language attribute is added.
                        productNode.Add(new XAttribute("language", System.Convert.ToUInt32(language)));
                    }
                    catch (System.Exception ex)
                    {
                        // The logged path drops the text up to the first backslash of StrPath:
                        // "HKLM\Software\X" with Id "abc" logs "Software\X\abc\". A StrPath with
                        // no backslash is kept whole, since IndexOf returns -1.
                        Logger.Log(
                            LogLevel.Debug,
                            "{0}. Language={1}. {2}",
                            this.StrPath.Substring(this.StrPath.IndexOf("\\") + 1) + "\\" + this.Id + "\\",
                            language,
                            ex.Message);
                    }
                }
                else
                {
                    // A Language value name with an empty value defaults to 1033.
                    productNode.Add(new XAttribute("language", "1033"));
                }
            }
        }

        /// <summary>
        /// Always tries to write the part, and a numeric registry value wins. A missing or empty
        /// value falls back to the number parsed from DisplayVersion, or else to "0" for major and
        /// "1" for minor. A non-numeric value is logged and falls back only to DisplayVersion, so
        /// without one no attribute is written.
        /// </summary>
        private void ProcessVersionPart(
            XElement productNode,
            VersionType versionKey,
            string versionValue,
            string dispVersion)
        {
            var attrName = version[versionKey].ToLower();
            var defVersion = (versionKey == VersionType.VersionMajor) ? "0" : "1";
            if (this.ValueNames.Contains(version[versionKey]))
            {
                if (!string.IsNullOrEmpty(versionValue))
                {
                    try
                    {
                        productNode.Add(new XAttribute(attrName, System.Convert.ToUInt32(versionValue)));
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Log(
                            LogLevel.Debug,
                            "{0}. " + version[versionKey] + "={1}. {2}",
                            this.StrPath.Substring(this.StrPath.IndexOf("\\") + 1) + "\\" + this.Id + "\\",
                            versionValue,
                            ex.Message);
                        if (this.HasDisplayVersion)
                        {
                            productNode.Add(new XAttribute(attrName, GetVersion(dispVersion, versionKey)));
                        }
                    }
                }
                else
                {
                    if (this.HasDisplayVersion)
                    {
                        productNode.Add(new XAttribute(attrName, GetVersion(dispVersion, versionKey)));
                    }
                    else
                    {
                        productNode.Add(new XAttribute(attrName, defVersion));
                    }
                }
            }
            else
            {
                if (this.HasDisplayVersion)
                {
                    productNode.Add(new XAttribute(attrName, GetVersion(dispVersion, versionKey)));
                }
                else
                {
                    productNode.Add(new XAttribute(attrName, defVersion));
                }
            }
        }

        /// <summary>
        /// A non-numeric or empty Version is written as 0; without the value name no version
        /// attribute is added.
        /// </summary>
        private void ProcessVersion(XElement productNode, string versionValue)
        {
            if (this.ValueNames.Contains("Version"))
            {
                if (!string.IsNullOrEmpty(versionValue))
                {
                    try
                    {
                        productNode.Add(new XAttribute("version", System.Convert.ToUInt32(versionValue)));
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Log(
                            LogLevel.Debug,
                            "{0}. Version={1}. {2}",
                            this.StrPath.Substring(this.StrPath.IndexOf("\\") + 1) + "\\" + this.Id + "\\",
                            versionValue,
                            ex.Message);
                        productNode.Add(new XAttribute("version", "0"));
                    }
                }
                else
                {
                    productNode.Add(new XAttribute("version", "0"));
                }
            }
        }

        /// <summary>
        /// Returns 0 for any part other than major or minor, for empty text, for text without a
        /// dot, and for text that RegexTemplate.RxVersion rejects. It also returns 0 when the Major
        /// or Minor group is not an unsigned 32-bit number, so "7" gives 0.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Globalization",
            "CA1305:SpecifyIFormatProvider",
            MessageId = "System.Convert.ToUInt32(System.String)",
            Justification = "Reviewed. Suppression is OK here.")]
        public static uint GetVersion(string displayVersion, VersionType type)
        {
            uint ver = 0;

            // for major and minor now. Can be extended fro other parts
            if ((type != VersionType.VersionMajor) && (type != VersionType.VersionMinor))
            {
                Logger.Log(LogLevel.Debug, "Wrong version type: {0}", type);
                return ver;
            }

            // In the check below, && binds tighter than ||. Once the empty test fails, the
            // non-empty test is already true, so the middle part reduces to "has no dot".
            string groupKey = (type == VersionType.VersionMajor) ? "Major" : "Minor";

            // test if version matches acceptable pattern
            if (string.IsNullOrEmpty(displayVersion) || !string.IsNullOrEmpty(displayVersion)
                && !displayVersion.Contains(".")
                || !RegexTemplate.RxVersion.IsMatch(displayVersion))
            {
                Logger.Log(LogLevel.Debug, "Version in wrong format: {0}", displayVersion);
                return ver;
            }

            var s = RegexTemplate.RxVersion.Match(displayVersion).Groups[groupKey].Value;
            try
            {
                ver = System.Convert.ToUInt32(s);
            }
            catch (System.Exception ex)
            {
                Logger.Log(LogLevel.Debug, "{0}. Version{1}={2}. {3}", displayVersion, type, s, ex.Message);
            }

            return ver;
        }
    }
}
