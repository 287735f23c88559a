/*
 * Holds the product fields read from a registry key by ProductInfoDataAccess. Property names must
 * equal the registry value names, because values are assigned by name through reflection.
 */
using System;

namespace BusinessLayer.Snapshots.Snapshots.ManagmentObjects
{
    public class ProductInfoObject
    {
        #region Properties

        public string DisplayName { get; set; }


        public string Publisher { get; set; }


        public string DisplayVersion { get; set; }


        public string Language { get; set; }


        public string Version { get; set; }


        public string VersionMajor { get; set; }


        public string VersionMinor { get; set; }

        #endregion Properties
    }
}
