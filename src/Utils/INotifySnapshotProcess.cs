using System;
using System.ComponentModel;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// What the caller hears of a compare; the caller implements it.
    /// </summary>
    public interface INotifySnapshotProcess
    {
        void CompareStarted();

        void CompareStarted(BackgroundWorker worker);

        void DiffFileCreated(string path);

        void ProcessCanceled();

        void ProcessError(Exception exception);
    }
}
