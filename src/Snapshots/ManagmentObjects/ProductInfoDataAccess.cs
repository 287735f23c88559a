/*
 * Fills a ProductInfoObject from the values of one registry key. For each name in propList that
 * the key holds, the value is read as a string and assigned by reflection to the property of the
 * same name, converted to that property's type. Names the key lacks leave their property null.
 */
using System;
using Microsoft.Win32;
using System.Linq;
using BusinessLayer.Snapshots.Snapshots.Helpers;

namespace BusinessLayer.Snapshots.Snapshots.ManagmentObjects
{
    /// <summary>
    /// Part for methods related to Data Layer of ProductInfoDataAccess class.
    /// </summary>
    public class ProductInfoDataAccess : IProductInfoDataAccess
    {

        /// <summary>
        /// Each entry must match both a registry value name and a ProductInfoObject property name.
        /// An entry with no matching property is read and then skipped.
        /// </summary>
        readonly string[] propList = new string[]{
                                        "DisplayName",
                                        "Publisher",
                                        "DisplayVersion",
                                        "Language",
                                        "Version",
                                        "VersionMajor" ,
                                        "VersionMinor"
                                         };

        /// <summary>
        /// Load product info.
        /// </summary>
        /// <returns>Product info field with set values,or empty.</returns>
        public ProductInfoObject GetProductInfo(RegistryKey fndKey)
        {
            ProductInfoObject pInfo = new ProductInfoObject();
            string[] regValNames = fndKey.GetValueNames();
            foreach (var regValName in propList)
            {
                if (regValNames.Contains(regValName))
                {
                    string regValue = ShortcutHelper.GetStringRegistryValue(fndKey, regValName);

                    var propertyInfo = pInfo.GetType().GetProperty(regValName);

                    if (propertyInfo != null)
                    {
                        // For a Nullable<T> property the conversion targets T, because
                        // Convert.ChangeType does not convert to nullable types directly. With the
                        // current string properties the value is assigned unchanged.
                        Type convertType = IsNullableType(propertyInfo.PropertyType) ? Nullable.GetUnderlyingType(propertyInfo.PropertyType) : propertyInfo.PropertyType;
                        propertyInfo.SetValue(pInfo, Convert.ChangeType(regValue, convertType), null);
                    }
                }
            }
            return pInfo;
        }

        private static bool IsNullableType(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>));
        }
    }
}
