using System.Diagnostics;
using PACE.Common.Logging;
using ZetaLongPaths;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
    /// <summary>
    /// Watches a run of ssCompare.exe: it failed when it exits non-zero or leaves no diff file.
    /// </summary>
    internal class SsMakeToolMonitor : ToolMonitor
    {
        private ToolOperationData operation;

        /// <summary>
        /// Watches the compare runs of the given tool.
        /// </summary>
        public SsMakeToolMonitor(SsMakeExternalSnapshotTool tool)
        {
        }

        public string LogFileName { get; set; }

        public void Prepare(Process process, ToolOperationData operationData)
        {
            operation = operationData;
            Watch(process);
        }

        /// <summary>
        /// Call once the prepared process has started.
        /// </summary>
        public void StartMonitoring()
        {
            Started();
        }

        protected override bool IsFailed(Process endedProcess)
        {
            if (endedProcess.ExitCode == 0 && ZlpIOHelper.FileExists(operation.ResultFile))
            {
                return false;
            }

            Logger.Log(LogLevel.Error, "The external tool failed with exit code {0}; see {1}", endedProcess.ExitCode, LogFileName);
            return true;
        }
    }
}
