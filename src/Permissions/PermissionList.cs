/*
 * Records the access rules of each selected local drive and then each selected registry root as
 * one item per path, with the permissions snapshot state marked in progress during the scan and
 * completed after it. A path whose rules cannot be read still gets an item, with null AccessRules
 * and a logged warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using BusinessLayer.Common.Configurations;
using Microsoft.Win32;
using PACE.Common.Logging;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// The access rules of the selected drives and registry roots, written beside a snapshot.
    /// </summary>
    public class PermissionList : List<PermissionList.PermissionItem>
    {
        public class PermissionItem
        {
            public string Path { get; set; }

            /// <summary>
            /// The access rules in SDDL form; null where the platform gives none.
            /// </summary>
            public string AccessRules { get; set; }
        }

        public void Scan()
        {
            SnapshotConfiguration.PermissionsSnapshot.State = SnapshotConfiguration.ScanState.InProgress;
            foreach (var drive in SnapshotConfiguration.LocalDrives.Where(item => item.IsSelected))
            {
                // The lookup is passed as a delegate so that Read runs it inside its try block and
                // an error from reading the drive's security is caught there.
                Add(Read(drive.Name, () => Directory.GetAccessControl(drive.Name)));
            }

            foreach (var root in SnapshotConfiguration.RegistryRoots.Where(item => item.IsSelected))
            {
                Add(Read(root.Name, () => OpenRoot(root.Name).GetAccessControl()));
            }

            SnapshotConfiguration.PermissionsSnapshot.State = SnapshotConfiguration.ScanState.Completed;
        }

        private static PermissionItem Read(string path, Func<ObjectSecurity> getSecurity)
        {
            var item = new PermissionItem { Path = path };
            try
            {
                // AccessControlSections.Access keeps only the access control list in the SDDL
                // string, without owner, group or audit rules.
                item.AccessRules = getSecurity().GetSecurityDescriptorSddlForm(AccessControlSections.Access);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, ex, "No access rules for " + path);
            }

            return item;
        }

        private static RegistryKey OpenRoot(string name)
        {
            // Matching ignores case, so "hklm" opens HKEY_LOCAL_MACHINE. Any name other than HKLM
            // or HKCU, such as "HKU", opens HKEY_USERS.
            switch (name.ToUpperInvariant())
            {
                case "HKLM":
                    return Registry.LocalMachine;
                case "HKCU":
                    return Registry.CurrentUser;
                default:
                    return Registry.Users;
            }
        }
    }
}
