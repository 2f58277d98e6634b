using System;

namespace BelmeVan.Threading
{
    /// <summary>
    /// A worker that reports its progress; ProgressDialog listens to these events.
    /// </summary>
    public interface IThreadWorkerProgressNotifier
    {
        event EventHandler<ProgressEventArgs> BeginWork;
        event EventHandler<ProgressEventArgs> Progress;
        event EventHandler<ProgressEventArgs> Finished;
    }
}
