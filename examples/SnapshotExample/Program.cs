/*
 * Runs the snapshot library from the command line. With "snapshot" it captures snapshot 1 or 2
 * into the result folder and then checks that snapshot<id>.mgsn appeared there. With "compare" it
 * compares the captures in that folder into the diff file, optionally filtered by an exclusion
 * list. The compare reports back through ConsoleWatcher callbacks, so Main waits on the watcher's
 * Done event before it checks the diff path the watcher recorded. Exit code 0 means the expected
 * file exists, 1 means it does not, and 2 means the arguments fit neither form.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.Snapshots.Helpers;
using BusinessLayer.Utils;

namespace SnapshotExample
{
    /// <summary>
    /// Takes snapshot 1 or 2 of this machine, or compares the two into a diff file.
    /// </summary>
    internal static class Program
    {
        private const string Usage = @"usage:
  SnapshotExample.exe snapshot <result folder> <1|2>
  SnapshotExample.exe compare <result folder> <diff file> [exclusion list file]";

        private static int Main(string[] args)
        {
            int snapshotId;
            // The id is parsed and limited to 1 or 2 here, so "snapshot out 3" or "snapshot out x"
            // falls through to the usage text and exit code 2.
            if (args.Length == 3 && args[0] == "snapshot" && int.TryParse(args[2], out snapshotId) && (snapshotId == 1 || snapshotId == 2))
            {
                // Ensures the result folder exists before the snapshot is written into it; an
                // existing folder is left as it is.
                Directory.CreateDirectory(args[1]);
                var input = new CreateSnapShotInput(args[1], snapshotId, true)
                {
                    BackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true }
                };
                SnapshotHelper.CreateSnapShot(input.TempSnapshotPath, input.SnapShotId, input.SnapShotPath, input.BackgroundWorker, input.CopyFiles);
                // Success is judged only by whether this archive exists after the call, not by
                // anything the call returns.
                var archive = Path.Combine(args[1], "snapshot" + snapshotId + ".mgsn");
                Console.WriteLine(File.Exists(archive) ? archive : "no snapshot was written");
                return File.Exists(archive) ? 0 : 1;
            }

            if ((args.Length == 3 || args.Length == 4) && args[0] == "compare")
            {
                var watcher = new ConsoleWatcher();
                var input = new CompareSnapShotsInput(args[1], watcher) { DiffFilePath = Path.GetFullPath(args[2]) };
                if (args.Length == 4)
                {
                    input.ExclusionList = new ExclusionList();
                    input.ExclusionList.AddFile(args[3]);
                }

                SnapshotComparer.CompareShapshots(input);
                // Blocks until the watcher hears that the diff was created, the compare was
                // cancelled, or the compare failed; each of those callbacks sets Done.
                watcher.Done.WaitOne();
                // DiffPath stays null unless DiffFileCreated ran, so the empty-string fallback
                // makes a cancelled or failed compare report that no diff file was written.
                Console.WriteLine(File.Exists(watcher.DiffPath ?? string.Empty) ? watcher.DiffPath : "no diff file was written");
                return File.Exists(watcher.DiffPath ?? string.Empty) ? 0 : 1;
            }

            Console.Error.WriteLine(Usage);
            return 2;
        }

        /// <summary>
        /// Prints what it hears of the compare.
        /// </summary>
        private class ConsoleWatcher : INotifySnapshotProcess
        {
            /// <summary>
            /// Starts unset and is set once by whichever terminal callback arrives first; nothing
            /// resets it.
            /// </summary>
            public ManualResetEvent Done { get; } = new ManualResetEvent(false);

            public string DiffPath { get; private set; }

            public void CompareStarted()
            {
                Console.WriteLine("compare started");
            }

            public void CompareStarted(BackgroundWorker worker)
            {
                Console.WriteLine("compare started");
            }

            /// <summary>
            /// Records the path before setting Done, so Main reads the path only after it has been
            /// stored.
            /// </summary>
            public void DiffFileCreated(string path)
            {
                Console.WriteLine("compare ended");
                DiffPath = path;
                Done.Set();
            }

            public void ProcessCanceled()
            {
                Console.WriteLine("compare cancelled");
                Done.Set();
            }

            public void ProcessError(Exception exception)
            {
                Console.WriteLine("compare failed: " + exception.Message);
                Done.Set();
            }
        }
    }
}
