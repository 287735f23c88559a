/*
 * Picks the snapshot tool that matches a packaging mode and prepares it. The static constructor
 * runs Configure once with the zero-initialised mode, Undefined, and every assignment to
 * PackagingMethod runs it again. Configure sets the capture folder name, creates a new tool,
 * builds the snapshot folder path from that name and gives the tool its configuration node.
 * Callers set the mode first and then read Current.
 */
using BusinessLayer.Common.Configurations;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
    /// <summary>
    /// https://en.wikipedia.org/wiki/Factory_method_pattern
    /// </summary>
    public static class ExternalSnapshotTool
    {

        public enum PackagingMethodEnum
        {
            Undefined = 0,
            Snapshotting = 1,
            Monitoring = 2
        }

        private static PackagingMethodEnum packagingMethod;

        static ExternalSnapshotTool()
        {
            Configure();
        }

        public static PackagingMethodEnum PackagingMethod
        {
            get { return packagingMethod; }
            set
            {
                packagingMethod = value;
                Configure();
            }
        }

        public static ISnapshotTool Current { get; private set; }

        public static void Configure()
        {
            switch (packagingMethod)
            {
                case PackagingMethodEnum.Monitoring:
                    SnapshotConfiguration.SetupCaptureFolderName = "Monitoring";
                    Current = new MonitoringSnapshotTool();
                    break;
                // Undefined shares the Snapshotting branch, so the default mode gets the same
                // folder and tool as Snapshotting.
                case PackagingMethodEnum.Undefined:
                case PackagingMethodEnum.Snapshotting:
                    // Do not change the "Setup Capture" value here, otherwise the IE and Outlook snapshots will fail
                    SnapshotConfiguration.SetupCaptureFolderName = "SetupCapture";
                    Current = new SsMakeExternalSnapshotTool();
                    break;
            }

            // This must run after the switch because it uses the folder name the switch just
            // chose, giving SnapShotFolderSysTracer + "\Monitoring" or + "\SetupCapture".
            SnapshotConfiguration.SnapShotFolder = SnapshotConfiguration.SnapShotFolderSysTracer + "\\" + SnapshotConfiguration.SetupCaptureFolderName;
            // The cast throws InvalidCastException when the chosen tool does not implement
            // IConfigurationNode.
            var node = SnapshotConfiguration.GetConfigurationNode((IConfigurationNode)Current);
            Current.Configure(node);
        }

    }
}
