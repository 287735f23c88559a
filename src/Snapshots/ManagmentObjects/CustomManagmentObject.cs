/*
 * Flattens one WMI management object into a single object whose properties are all strings,
 * covering environment variables, drive mappings, services, network adapters and connections,
 * printers and print monitors. The ManagementObject constructor runs PropertyMappings, which asks
 * the base class's GetWmiString for each known property name. A property the source class lacks
 * therefore ends up as an empty string rather than failing. Boolean service flags go through
 * TryParseBooleanToString, and the printer's DependentFiles array is joined into one string. The
 * parameterless constructor maps nothing and leaves every property null.
 */
using BusinessLayer.Common.Utils;
using System;
using System.Management;
using System.Linq;

namespace BusinessLayer.Snapshots.Snapshots.ManagmentObjects
{
    public class CustomManagmentObject : CustomMgnObjectBase
    {
        #region Constructor

        public CustomManagmentObject()
        {
        }

        /// <summary>
        /// Everything is read during construction and only strings are stored, so the object keeps
        /// no link to mObj and later changes to the WMI object are not reflected.
        /// </summary>
        public CustomManagmentObject(ManagementObject mObj)
        {
            PropertyMappings(mObj);
        }

        #endregion Constructor

        #region Properties

        public string ResourceType { get; set; }

        public string RemotePath { get; set; }

        public string DisplayName { get; set; }

        public string PathName { get; set; }

        public string StartMode { get; set; }

        public string StartName { get; set; }

        public string ErrorControl { get; set; }

        public string Description { get; set; }

        public string AcceptPause { get; set; }

        public string AcceptStop { get; set; }

        public string Caption { get; set; }

        public string CreationClassName { get; set; }

        public string DesktopInteract { get; set; }

        public string InstallDate { get; set; }

        public string Started { get; set; }

        public string State { get; set; }

        public string ServiceType { get; set; }

        public string TagId { get; set; }

        public string DeviceID { get; set; }

        public string GUID { get; set; }

        public string InterfaceIndex { get; set; }

        public string NetConnectionID { get; set; }

        public string MACAddress { get; set; }

        public string PNPDeviceID { get; set; }

        public string ProductName { get; set; }

        public string ServiceName { get; set; }

        public string Index { get; set; }

        public string DriverName { get; set; }

        public string PortName { get; set; }

        public string ServerName { get; set; }

        public string ShareName { get; set; }

        public string PrintProcessor { get; set; }

        public string DependentFiles { get; set; }

        public string ConfigFile { get; set; }

        public string DataFile { get; set; }

        public string DefaultDataType { get; set; }

        public string DriverPath { get; set; }

        public string FilePath { get; set; }

        public string InfName { get; set; }

        public string MonitorName { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Every property is set from the same object, so for any one WMI class most fields stay
        /// empty, namely those whose names that class does not define. Adding a property means
        /// adding its lookup here with the exact WMI property name, because names are matched
        /// ordinally and case-sensitively.
        /// </summary>
        private void PropertyMappings(ManagementObject mObj)
        {
            //Environment
            Name = GetWmiString(mObj, "Name");
            VariableValue = GetWmiString(mObj, "VariableValue");
            //Mapping
            ProviderName = GetWmiString(mObj, "ProviderName");
            //LocalDrives
            LocalName = GetWmiString(mObj, "LocalName");
            //NetworkDrives
            Persistent = GetWmiString(mObj, "Persistent");
            ResourceType = GetWmiString(mObj, "ResourceType");
            RemotePath = GetWmiString(mObj, "RemotePath");
            //Service
            DisplayName = GetWmiString(mObj, "DisplayName");
            PathName = GetWmiString(mObj, "PathName");
            StartMode = GetWmiString(mObj, "StartMode");
            StartName = GetWmiString(mObj, "StartName");
            ErrorControl = GetWmiString(mObj, "ErrorControl");
            Description = GetWmiString(mObj, "Description");
            // These four flags go through TryParseBooleanToString after the lookup, while the
            // other fields keep the text returned by GetWmiString.
            AcceptPause = GetWmiString(mObj, "AcceptPause").TryParseBooleanToString();
            AcceptStop = GetWmiString(mObj, "AcceptStop").TryParseBooleanToString();
            Caption = GetWmiString(mObj, "Caption");
            CreationClassName = GetWmiString(mObj, "CreationClassName");
            DesktopInteract = GetWmiString(mObj, "DesktopInteract").TryParseBooleanToString();
            InstallDate = GetWmiString(mObj, "InstallDate");
            Started = GetWmiString(mObj, "Started").TryParseBooleanToString();
            State = GetWmiString(mObj, "State");
            ServiceType = GetWmiString(mObj, "ServiceType");
            TagId = GetWmiString(mObj, "TagId");
            //Network Adapters + Connections
            DeviceID = GetWmiString(mObj, "DeviceID");
            GUID = GetWmiString(mObj, "GUID");
            InterfaceIndex = GetWmiString(mObj, "InterfaceIndex");
            NetConnectionID = GetWmiString(mObj, "NetConnectionID");
            MACAddress = GetWmiString(mObj, "MACAddress");
            PNPDeviceID = GetWmiString(mObj, "PNPDeviceID");
            ProductName = GetWmiString(mObj, "ProductName");
            ServiceName = GetWmiString(mObj, "ServiceName");

            //Network Connections
            Index = GetWmiString(mObj, "Index");
            //Printers
            DriverName = GetWmiString(mObj, "DriverName");
            PortName = GetWmiString(mObj, "PortName");
            ServerName = GetWmiString(mObj, "ServerName");
            ShareName = GetWmiString(mObj, "ShareName");
            PrintProcessor = GetWmiString(mObj, "PrintProcessor");
            // DependentFiles holds an array, so it goes through GetDependentFiles, which joins the
            // entries instead of converting the array as one value.
            DependentFiles = GetDependentFiles(mObj, "DependentFiles");
            ConfigFile = GetWmiString(mObj, "ConfigFile");
            DataFile = GetWmiString(mObj, "DataFile");
            DefaultDataType = GetWmiString(mObj, "DefaultDataType");
            DriverPath = GetWmiString(mObj, "DriverPath");
            //PrintMonitors
            FilePath = GetWmiString(mObj, "FilePath");
            InfName = GetWmiString(mObj, "InfName");
            MonitorName = GetWmiString(mObj, "MonitorName");
        }

        #endregion Methods
    }

    /// <summary>
    /// Holds the properties filled for environment variables and drive mappings, plus the two
    /// lookup helpers the derived mapping relies on.
    /// </summary>
    public class CustomMgnObjectBase
    {
        #region Properties

        public string Name { get; set; }

        public string VariableValue { get; set; }

        public string ProviderName { get; set; }

        public string LocalName { get; set; }

        public string Persistent { get; set; }

        #endregion Properties

        #region Methods
        /// <summary>
        /// Scans the object's property collection first, so a name the WMI class does not define
        /// returns an empty string instead of going through the indexer. A defined property is
        /// converted with TryParseToString. The == match is ordinal and case-sensitive.
        /// </summary>
        protected string GetWmiString(ManagementObject wmiObject, string propertyName)
        {
            foreach (PropertyData prop in wmiObject.Properties)
            {
                if (prop.Name == propertyName)
                {
                    return wmiObject[propertyName].TryParseToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Joins the array value with "; ", so {"a.dll", "b.dll"} becomes "a.dll; b.dll". A missing
        /// property, a null value or an empty array all give an empty string. The value is cast to
        /// string[], so it must hold a string array.
        /// </summary>
        protected string GetDependentFiles(ManagementObject wmiObject, string propertyName)
        {
            foreach (PropertyData prop in wmiObject.Properties)
            {
                if (prop.Name == propertyName)
                {
                    if (wmiObject["DependentFiles"] != null && ((string[])wmiObject["DependentFiles"]).Length > 0)
                    {
                        return string.Join("; ", (string[])wmiObject["DependentFiles"]);
                    }
                }
            }
            return string.Empty;
        }

        #endregion Methods
    }
}
