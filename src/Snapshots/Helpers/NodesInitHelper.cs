using BusinessLayer.Common.Messaging;
using BusinessLayer.DiffModel;
using BusinessLayer.Snapshots.Snapshots.ManagmentObjects;
using PACE.Common.Logging;
using PACE.Common.RegistryFileParser.Abstraction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Helpers
{
    /// <summary>
    /// Builds the snapshot XML sections; each method appends to or returns a section for one
    /// snapshot, tagged with snapshotId in "si" attributes.
    /// </summary>
    internal class NodesInitHelper
    {
        /// <summary>
        /// Creates a registry element. This element is used to record 
        /// keys with their values from Windows Registry.
        /// NOTE: Current user, local machine and users keys are scanned.
        /// </summary>
        public static void CreateRegistry(int snapshotId, XContainer root)
        {
            // The three hives are enumerated in this fixed order into one "registry" element.
            Logger.Log(LogLevel.Warn, Messages.GetText("SNAP_REGISTRY"));

            var regNode = new XElement("registry");

            EnumerationHelper.EnumRegistry(snapshotId, Microsoft.Win32.Registry.CurrentUser, regNode, string.Empty);
            EnumerationHelper.EnumRegistry(snapshotId, Microsoft.Win32.Registry.LocalMachine, regNode, string.Empty);
            EnumerationHelper.EnumRegistry(snapshotId, Microsoft.Win32.Registry.Users, regNode, string.Empty);

            root.Add(regNode);
        }

        public static void CreateNetworkConnections(int snapshotId, XContainer root, List<CustomManagmentObject> objects)
        {
            EnumerationHelper.EnumNetworkConnections(snapshotId, root, objects);
        }

        /// <summary>
        /// Creates a network adapter element in the snapshot file. It stores the
        /// network adapter configuration and is read from a WMI query over the
        /// network.
        /// </summary>
        /// <param name="root">Root of snapshot file.</param>
        /// <param name="objects"><see cref="ManagmentObjects.CustomManagmentObject"  /></param>
        public static void CreateNetworkAdapters(int snapshotId, XContainer root, List<CustomManagmentObject> objects)
        {
            Logger.Log(LogLevel.Warn, Messages.GetText("SNAP_NET_CONNS"));

            EnumerationHelper.EnumNetworkAdapters(snapshotId, root, objects);
        }

        /// <summary>
        /// Creates a list of printers. This list has two parts: printers and
        /// printer drivers.
        /// </summary>
        /// <param name="root">Root of snapshot file.</param>
        /// <param name="objects"><see cref="ManagmentObjects.CustomManagmentObject"  /></param>
        public static void CreatePrinters(int snapshotId, XContainer root, List<CustomManagmentObject> objects)
        {
            Logger.Log(LogLevel.Warn, Messages.GetText("SNAP_PRINTERS"));

            var printersNode = new XElement("printers");

            EnumerationHelper.EnumPrinters(snapshotId, printersNode, objects);
            EnumerationHelper.EnumPrinterDrivers(snapshotId, printersNode, objects);
            root.Add(printersNode);
        }

        /// <summary>
        /// Creates a list of services.
        /// </summary>
        /// <param name="root">Root of snapshot file.</param>
        /// <param name="objects"><see cref="ManagmentObjects.CustomManagmentObject"  /></param>
        public static void CreateServices(int snapshotId, XContainer root, List<CustomManagmentObject> objects)
        {
            Logger.Log(LogLevel.Warn, Messages.GetText("SNAP_SERVICES"));

            // The section is added only when EnumServices returns true, so the snapshot may have
            // no "services" element at all.
            CreateSection(snapshotId, root, "services", objects);
        }

        /// <summary>
        /// Creates an element with all the defined system environment variables from WMI
        /// query result.
        /// NOTE: These variables are defined in the local machine's profile.
        /// </summary>
        /// <param name="envNode">Environment tag node.</param>
        /// <param name="objects"><see cref="ManagmentObjects.CustomManagmentObject"  /></param>
        public static void CreateSysEnvVars(int snapshotId, XElement envNode, List<CustomManagmentObject> objects)
        {
            var sysEnvVarsNode = GetSystemEnvironmentsXElement(snapshotId, objects);

            AddXElementToNode(envNode, sysEnvVarsNode);
        }

        /// <summary>
        /// Creates an element with all the defined user environment variables from WMI
        /// query result. These variables are defined in the user profile.
        /// See endpoint-config for more details.
        /// NOTE: This element is required by MSI in order to create this part of the MSI
        /// installation.
        /// </summary>
        /// <param name="envNode">Environment tag node.</param>
        /// <param name="objects"><see cref="ManagmentObjects.CustomManagmentObject"  /></param>
        public static void CreateUserEnvVars(int snapshotId, XElement envNode, List<CustomManagmentObject> objects)
        {
            var userEnvVarsNode = GetUserEnvironmentsXElement(snapshotId, objects);

            AddXElementToNode(envNode, userEnvVarsNode);
        }

        /// <summary>
        /// Creates an element with all the defined mapped network drives from WMI
        /// query result. This element is only used for information, not required
        /// by MSI.
        /// </summary>
        public static XElement CreateMappedNetworkDrives(int snapshotId, List<CustomManagmentObject> objects)
        {
            var mappedNetworkDrivesNode = new XElement("mappedNetworkDrives");

            foreach (var drive in objects)
            {
                var driveName = drive.LocalName;
                var persistent = drive.Persistent;
                var resourceType = drive.ResourceType;
                var location = drive.RemotePath;

                // Only persistent disk mappings with a local name are kept. The comparisons are
                // case-insensitive, and a null Persistent or ResourceType throws.
                if (!string.IsNullOrEmpty(driveName) &&
                    persistent.ToLowerInvariant() == "true" &&
                    resourceType.ToLowerInvariant() == "disk")
                {
                    // The lower-cased name is used as the id, so "Z:" and "z:" give the same id.
                    var mappedNetworkDrive = new XElement("drive",
                        new XAttribute("name", driveName),
                        new XAttribute("id", driveName.ToLowerInvariant()),
                        new XAttribute("location", location),
                        new XAttribute("si", snapshotId));

                    mappedNetworkDrivesNode.Add(mappedNetworkDrive);
                }
            }

            return mappedNetworkDrivesNode;
        }

        /// <summary>
        /// Creates an element with all the defined local drive files from WMI
        /// query result.
        /// </summary>
        public static XElement CreateLocalDriveFiles(int snapshotId, List<CustomManagmentObject> objects)
        {
            return GetLocalDrivesXElement(snapshotId, objects);
        }

        /// <summary>
        /// Creates an element with all the defined network drive files from WMI
        /// query result.
        /// </summary>
        public static XElement CreateNetDriveFiles(int snapshotId, List<CustomManagmentObject> objects)
        {
            // Network drive files are built the same way as local drive files, under the same
            // "localdrives" element name.
            return GetLocalDrivesXElement(snapshotId, objects);
        }

        /// <summary>
        /// Returns an xml element with all the defined user variables from WMI
        /// query result.
        /// </summary>
        /// <param name="objects"><see cref="ManagmentObjects.CustomManagmentObject"  /></param>
        /// <returns>User environment variables xml element.</returns>
        public static XElement GetUserEnvironmentsXElement(int snapshotId, List<CustomManagmentObject> objects)
        {
            var element = new XElement("user");

            foreach (var o in objects)
            {
                var envVarEl = new XElement("var",
                    new XAttribute("name", o.Name),
                    new XAttribute("id", "user" + "." + o.Name.ToLower()),
                    new XAttribute("si", snapshotId));
                var caseEl = new XElement("case", new XAttribute("si", snapshotId));

                caseEl.Add(new XCData(ShortcutHelper.CleanInvalidXmlChars(o.VariableValue)));
                envVarEl.Add(caseEl);
                element.Add(envVarEl);
            }
            return element;
        }

        /// <summary>
        /// Returns an xml element with all the defined system variables from WMI
        /// query result.
        /// </summary>
        /// <param name="objects"><see cref="ManagmentObjects.CustomManagmentObject"  /></param>
        /// <returns>System environment variables xml element.</returns>
        public static XElement GetSystemEnvironmentsXElement(int snapshotId, List<CustomManagmentObject> objects)
        {
            var element = new XElement("machine");

            foreach (var o in objects)
            {
                var envVarEl = new XElement("var",
                    new XAttribute("name", o.Name),
                    new XAttribute("id", "machine" + "." + o.Name.ToLower()),
                    new XAttribute("si", snapshotId));
                var caseEl = new XElement("case", new XAttribute("si", snapshotId));

                caseEl.Add(new XCData(ShortcutHelper.CleanInvalidXmlChars(o.VariableValue)));
                envVarEl.Add(caseEl);
                element.Add(envVarEl);
            }
            return element;
        }

        /// <summary>
        /// Builds xml tree structure which contains information about the local and remote
        /// drives of the specified machine.
        /// </summary>
        /// <param name="locDrives">Local or remote drives objects</param>
        /// <returns>Local or remote drives xml element.</returns>
        public static XElement GetLocalDrivesXElement(int snapshotId, List<CustomManagmentObject> locDrives)
        {
            var element = new XElement("localdrives");

            foreach (var cmo in locDrives)
            {
                //Skip all the drives without a driveName
                if (cmo.Name == null)
                {
                    continue;
                }

                var driveName = cmo.Name;

                // A backslash is appended so enumeration starts at the drive root, e.g. "C:"
                // becomes "C:\".
                EnumerationHelper.EnumFiles(driveName + @"\", element, snapshotId, driveName);
            }

            return element;
        }

        /// <summary>
        /// Same filter and output as CreateMappedNetworkDrives.
        /// </summary>
        public static XElement GetNetDrivesXElement(int snapshotId, List<CustomManagmentObject> objects)
        {
            var mappedNetworkDrivesNode = new XElement("mappedNetworkDrives");

            foreach (var drive in objects)
            {
                var driveName = drive.LocalName;
                var persistent = drive.Persistent;
                var resourceType = drive.ResourceType;
                var location = drive.RemotePath;

                if (!string.IsNullOrEmpty(driveName) &&
                    persistent.ToLowerInvariant() == "true" &&
                    resourceType.ToLowerInvariant() == "disk")
                {
                    var mappedNetworkDrive = new XElement("drive",
                        new XAttribute("name", driveName),
                        new XAttribute("id", driveName.ToLowerInvariant()),
                        new XAttribute("location", location),
                        new XAttribute("si", snapshotId));

                    mappedNetworkDrivesNode.Add(mappedNetworkDrive);
                }
            }
            return mappedNetworkDrivesNode;
        }

        private static void CreateSection(int snapshotId, XContainer root, string elementName, List<CustomManagmentObject> objects)
        {
            var servicesNode = new XElement(elementName);

            if (EnumerationHelper.EnumServices(snapshotId, servicesNode, objects))
            {
                root.Add(servicesNode);
            }
        }

        private static void AddXElementToNode(XElement node, XElement element)
        {
            // Empty sections are dropped so no empty "user" or "machine" element is written.
            if (element.HasElements)
            {
                node.Add(element);
            }
        }
    }
}
