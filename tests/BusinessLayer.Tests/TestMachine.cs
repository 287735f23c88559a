/*
 * Prepares a temporary machine for snapshot tests and points the static snapshot settings at Root.
 * It holds a drive folder of sample files, an XML file of management objects whose path goes into
 * WMI_DATA, and a value under HKCU. TakeSnapshot, Install and Compare let a test take snapshot 1,
 * change the machine, take snapshot 2 and compare the two. Any change to Wmi reaches the file only
 * through SaveWmi. Dispose removes the registry keys, the variable and Root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Snapshots.Snapshots.Helpers;
using BusinessLayer.Utils;
using Microsoft.Win32;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// A machine for a try: a folder that WMI_DATA names as the local drive, the management
    /// objects of WMI_DATA, a registry key under HKCU and the capture folder under Root.
    /// </summary>
    internal sealed class TestMachine : IDisposable
    {
        public const string RegistryKey = @"Software\SnapshotTest";
        /// <summary>
        /// Only Install creates this key; Dispose deletes it whether or not it exists.
        /// </summary>
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SnapshotTestApp";

        /// <summary>
        /// Under Mono, xunit gives the test domain an application base without the closing
        /// separator that .NET Framework always has and the library expects.
        /// </summary>
        static TestMachine()
        {
            // Reads the setup object the domain itself uses through a non-public property, so
            // appending the separator changes the live application base. Being a static
            // constructor, it runs once, before the first TestMachine is made.
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)
                                                         .GetValue(AppDomain.CurrentDomain);
            if (!setup.ApplicationBase.EndsWith("/"))
            {
                setup.ApplicationBase += "/";
            }
        }

        public TestMachine()
        {
            // A GUID in N format gives each machine its own folder under the temp path.
            Root = Path.Combine(Path.GetTempPath(), "snaptest_" + Guid.NewGuid().ToString("N"));
            Drive = Path.Combine(Root, "drive");
            // CreateDirectory makes Nested and Deep in one call.
            Directory.CreateDirectory(Path.Combine(Drive, "Nested", "Deep"));
            File.WriteAllText(Path.Combine(Drive, "settings.ini"), "[main]\nkey=value\nold=gone\n");
            File.WriteAllText(Path.Combine(Drive, "Nested", "notes.txt"), "line one of the notes\n");
            File.WriteAllText(Path.Combine(Drive, "Nested", "Deep", "data.bin"), "data");
            File.WriteAllText(Path.Combine(Drive, "Nested", "old.dat"), "old");
            // This is plain text under a .lnk name, not a real shortcut.
            File.WriteAllText(Path.Combine(Drive, "Nested", "App.lnk"), "not really a link");
            // Each child is named after a WMI class and its attributes after that class's
            // properties. They describe one disk whose Name is the drive folder, a <SYSTEM>
            // variable, a variable owned by the current user as domain\name, a service and a
            // network adapter.
            Wmi = new XElement("wmi",
                new XElement("Win32_LogicalDisk", new XAttribute("Name", Drive), new XAttribute("DriveType", "3")),
                new XElement("Win32_Environment", new XAttribute("Name", "SNAPTEST_SYS"), new XAttribute("UserName", "<SYSTEM>"), new XAttribute("VariableValue", @"C:\Tools")),
                new XElement("Win32_Environment", new XAttribute("Name", "SNAPTEST_USER"), new XAttribute("UserName", Environment.UserDomainName + "\\" + Environment.UserName), new XAttribute("VariableValue", "user value")),
                new XElement("Win32_Service", new XAttribute("Name", "SnapSvc"), new XAttribute("DisplayName", "Snap service"), new XAttribute("PathName", @"C:\svc.exe"),
                    new XAttribute("StartMode", "Auto"), new XAttribute("StartName", "LocalSystem"), new XAttribute("ServiceType", "Own Process"), new XAttribute("AcceptStop", "true")),
                new XElement("Win32_NetworkAdapter", new XAttribute("Name", "Ethernet adapter"), new XAttribute("DeviceID", "7"), new XAttribute("MACAddress", "00:11:22:33:44:55"),
                    new XAttribute("PNPDeviceID", "PCI\\VEN_8086"), new XAttribute("ProductName", "Ethernet"), new XAttribute("ServiceName", "e1000")));
            SaveWmi();
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKey))
            {
                key.SetValue("Setting", "on");
            }

            // Set before SnapShotFolder is read. Both settings are static, and Dispose does not
            // undo them.
            SnapshotConfiguration.SnapShotFolderSysTracer = Root;
            ExternalSnapshotTool.PackagingMethod = ExternalSnapshotTool.PackagingMethodEnum.Snapshotting;
            Directory.CreateDirectory(SnapshotConfiguration.SnapShotFolder);
        }

        public string Root { get; }

        public string Drive { get; }

        public XElement Wmi { get; }

        /// <summary>
        /// Writes the current Wmi tree to wmi.xml under Root and points WMI_DATA at it, for this
        /// process only.
        /// </summary>
        public void SaveWmi()
        {
            var path = Path.Combine(Root, "wmi.xml");
            Wmi.Save(path);
            Environment.SetEnvironmentVariable("WMI_DATA", path);
        }

        public static BackgroundWorker Worker()
        {
            // Cancellation support lets a test call CancelAsync, which otherwise throws
            // InvalidOperationException.
            return new BackgroundWorker { WorkerSupportsCancellation = true };
        }

        /// <summary>
        /// Takes snapshot 1 or 2 into the capture folder, as a caller of the library does.
        /// </summary>
        public void TakeSnapshot(int snapshotId)
        {
            // CopyFiles is true, so text files are copied into the archive.
            var input = new CreateSnapShotInput(SnapshotConfiguration.SnapShotFolder, snapshotId, true) { BackgroundWorker = Worker() };
            SnapshotHelper.CreateSnapShot(input.TempSnapshotPath, input.SnapShotId, input.SnapShotPath, input.BackgroundWorker, input.CopyFiles);
        }

        /// <summary>
        /// Changes the machine between the snapshots: files, an ini file, registry values, a
        /// variable, a service and a product.
        /// </summary>
        public void Install()
        {
            // Adds, changes and deletes one file each, and rewrites settings.ini with a changed
            // key, a new key and a new section in place of old.
            File.WriteAllText(Path.Combine(Drive, "added.dat"), "new file");
            File.WriteAllText(Path.Combine(Drive, "Nested", "Deep", "data.bin"), "changed data");
            File.Delete(Path.Combine(Drive, "Nested", "old.dat"));
            File.WriteAllText(Path.Combine(Drive, "settings.ini"), "[main]\nkey=changed\nnew=1\n[extra]\nmore=yes\n");
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKey))
            {
                key.SetValue("Setting", "off");
                key.SetValue("Added", "yes");
            }

            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Snapshot Test App");
                key.SetValue("Publisher", "Test Publisher");
                key.SetValue("DisplayVersion", "2.1");
            }

            // The first Win32_Environment is SNAPTEST_SYS, and SaveWmi below is needed for this
            // change and the service change to reach the file.
            Wmi.Elements("Win32_Environment").First().SetAttributeValue("VariableValue", @"C:\Tools;C:\More");
            Wmi.Element("Win32_Service").SetAttributeValue("PathName", @"C:\svc2.exe");
            SaveWmi();
        }

        /// <summary>
        /// Runs a compare as a caller does and waits for the watcher to hear its end.
        /// </summary>
        public Watcher Compare(CompareSnapShotsInput input)
        {
            // input.Watcher must be a Watcher, or the cast throws. The test waits up to two
            // minutes for Done, which DiffFileCreated, ProcessCanceled or ProcessError sets, and
            // fails if none arrives.
            var watcher = (Watcher)input.Watcher;
            SnapshotComparer.CompareShapshots(input);
            Assert.True(watcher.Done.Wait(TimeSpan.FromMinutes(2)));
            return watcher;
        }

        public void Dispose()
        {
            // The false argument keeps a missing key, such as the uninstall entry when Install
            // never ran, from throwing.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            // A null value removes the variable from the process.
            Environment.SetEnvironmentVariable("WMI_DATA", null);
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }

        /// <summary>
        /// Writes down what it hears of a compare.
        /// </summary>
        public class Watcher : INotifySnapshotProcess
        {
            /// <summary>
            /// Holds callback names in the order they arrived; both CompareStarted overloads record
            /// the same name.
            /// </summary>
            public List<string> Heard { get; } = new List<string>();

            public string DiffPath { get; private set; }

            /// <summary>
            /// Set by the three callbacks that end a compare and never reset here, so one Watcher
            /// serves one compare.
            /// </summary>
            public ManualResetEventSlim Done { get; } = new ManualResetEventSlim();

            public void CompareStarted()
            {
                Heard.Add("CompareStarted");
            }

            public void CompareStarted(BackgroundWorker worker)
            {
                Heard.Add("CompareStarted");
            }

            public void DiffFileCreated(string path)
            {
                Heard.Add("DiffFileCreated");
                DiffPath = path;
                Done.Set();
            }

            public void ProcessCanceled()
            {
                Heard.Add("ProcessCanceled");
                Done.Set();
            }

            public void ProcessError(Exception exception)
            {
                // The exception itself is not kept; only the name is recorded.
                Heard.Add("ProcessError");
                Done.Set();
            }
        }
    }
}
