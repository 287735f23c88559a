/*
 * Runs configured WQL queries for snapshot sections and wraps each result row in a
 * CustomManagmentObject. A section type maps through wmiSelectParamDict to a select name. The
 * first SnapshotConfiguration.WmiSelects entry with that name supplies the query text, and
 * GetObjects enumerates the searcher's results into a list. When no configured select matches, the
 * caller gets an empty list rather than null.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Snapshots.Constants;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace BusinessLayer.Snapshots.Snapshots.ManagmentObjects
{
    /// <summary>
    /// Part for methods related to Data Layer of ManagmentObjectDataAccess class.
    /// </summary>
    internal class ManagmentObjectDataAccess : IManagmentObjectDataAccess
    {
        #region FieldData

        /// <summary>
        /// Maps each section to the Name of a WmiSelects entry, and several sections may share one
        /// name. A section absent from this table is looked up with an empty name.
        /// </summary>
        private static Dictionary<SnapSectionType, string> wmiSelectParamDict = new Dictionary<SnapSectionType, string>
        {
            {SnapSectionType.SNAP_LOC_DRIVES,"WQLLocalDrives"},
            {SnapSectionType.SNAP_NET_DRIVES,"WQLNetworkDrives"},
            {SnapSectionType.SNAP_ENVS,"WQLUserEnvironments"},
            {SnapSectionType.SNAP_SYS_ENVS,"WQLSystemEnvironments"},
            {SnapSectionType.SNAP_PRINTERS,"WQLPrinters"},
            {SnapSectionType.SNAP_NET_CONNS,"WQLNetworkConnections"},
            {SnapSectionType.SNAP_NET_ADAPTERS,"WQLNetworkAdapters"},
            {SnapSectionType.SNAP_REGISTRY, string.Empty },
            {SnapSectionType.SNAP_NETWORK_DRIVES,"WQLNetworkAdapters"},
            {SnapSectionType.SNAP_SERVICES,"WQLServices"}
        };

        #endregion FieldData

        #region Methods

        #region Public Methods

        /// <summary>
        /// Returns an empty managment object list.
        /// </summary>
        /// <returns>CustomManagmentObject list.</returns>
        public List<CustomManagmentObject> GetObjects()
        {
            return new List<CustomManagmentObject>();
        }

        public List<CustomManagmentObject> GetObjects(SnapSectionType sectionType, string queryStringParams = null)
        {
            List<CustomManagmentObject> objects = new List<CustomManagmentObject>();
            // A null collection skips the loop and leaves the list empty; otherwise the using
            // block disposes the collection once enumeration ends.
            using (var result = GetManagementObjectCollection(sectionType, queryStringParams))
            if (result != null)
            {
                foreach (ManagementObject wmiObj in result)
                {
                    objects.Add(new CustomManagmentObject(wmiObj));
                }
            }

            return objects;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// The query template goes through string.Format with queryStringParams as its only
        /// argument, and a null parameter becomes an empty string. For example, a template "SELECT
        /// * FROM X WHERE Name='{0}'" with "abc" yields "...Name='abc'".
        /// </summary>
        private ManagementObjectCollection GetManagementObjectCollection(SnapSectionType sectionType, string queryStringParams = null)
        {
            string wmiSelectParam = string.Empty;
            if (wmiSelectParamDict.ContainsKey(sectionType))
                wmiSelectParam = wmiSelectParamDict[sectionType];
            var wmiSelect = SnapshotConfiguration.WmiSelects.Where(wql => wql.Name.CompareTo(wmiSelectParam) == 0);
            // Returns null when no configured select has the mapped name, and GetObjects treats
            // that as no results.
            if (!wmiSelect.Any())
                return null;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                string.Format(wmiSelect.FirstOrDefault().Select, (queryStringParams == null ? string.Empty : queryStringParams))))
            {
                return searcher.Get();
            }
        }
        #endregion Private Methods

        #endregion Methods
    }
}
