using System.ComponentModel;
using System.Diagnostics;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
    /// <summary>
    /// Watches a run of an external tool until it ends.
    /// </summary>
    public abstract class ToolMonitor
    {
        private Process process;
        private bool started;

        /// <summary>
        /// True when the run failed or was cancelled, so that its result must not be used.
        /// </summary>
        public bool Error { get; private set; }

        /// <summary>
        /// Blocks until the started run ends, and kills it when the worker is cancelled; returns
        /// at once when nothing was started.
        /// </summary>
        public void Wait(BackgroundWorker worker)
        {
            if (!started)
            {
                return;
            }

            while (!process.WaitForExit(200))
            {
                if (worker.CancellationPending)
                {
                    Cancel();
                    return;
                }
            }

            started = false;
            Error = IsFailed(process);
        }

        public void Cancel()
        {
            if (started && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }

            started = false;
            Error = true;
        }

        protected void Watch(Process toolProcess)
        {
            process = toolProcess;
            started = false;
            Error = false;
        }

        protected void Started()
        {
            started = true;
        }

        protected abstract bool IsFailed(Process endedProcess);
    }
}
