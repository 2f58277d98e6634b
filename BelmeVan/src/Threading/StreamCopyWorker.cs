/*
 * Copies one file to another path in 4096-byte blocks on whatever thread calls DoWork, raising
 * BeginWork, Progress and then Finished or Aborted. Abort only sets a flag, which the copy loop
 * checks after each read. CleanUp then closes both streams, deletes the partial target when the
 * copy was aborted and deleting is enabled, and marks the worker complete. Events are raised on
 * the copying thread, so UI listeners such as ProgressDialog must marshal to their own thread.
 */
using System;
using System.IO;

namespace BelmeVan.Threading
{
    public class StreamCopyWorker : ThreadWorker, IThreadWorkerProgressNotifier
    {
        private bool _isAborted = false;
        private bool _isComplete = false;

        private string _source;
        private string _target;
        /// <summary>
        /// When true, an aborted copy removes the partially written target file in CleanUp.
        /// </summary>
        private bool _delete = true;

        /// <summary>
        /// gets the source the files will get copied from
        /// </summary>
        public string Source
        {
            get { return _source; }
        }

        /// <summary>
        /// gets the target the files will be copied to
        /// </summary>
        public string Target
        {
            get { return _target; }
        }

        private Stream _src = null;
        private Stream _tar = null;

        private const int bufSize = 4096;

        protected override bool IsAborted
        {
            get { return _isAborted; }
            set { _isAborted = value; }
        }

        public StreamCopyWorker(string source, string target, bool deleteIncomplete)
        {
            _source = source;
            _target = target;
            _delete = deleteIncomplete;
        }

        public StreamCopyWorker(string source, string target)
            : this(source, target, true)
        { }

        #region Events

        public event EventHandler<ProgressEventArgs> BeginWork;
        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<ProgressEventArgs> Finished;
        public event EventHandler<ProgressEventArgs> Aborted;

        public virtual void OnBeginWork(ProgressEventArgs e)
        {
            EventHandler<ProgressEventArgs> handler = BeginWork;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public virtual void OnProgress(ProgressEventArgs e)
        {
            EventHandler<ProgressEventArgs> handler = Progress;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public virtual void OnFinished(ProgressEventArgs e)
        {
            EventHandler<ProgressEventArgs> handler = Finished;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public virtual void OnAborted(ProgressEventArgs e)
        {
            EventHandler<ProgressEventArgs> handler = Aborted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        /// <summary>
        /// Once CleanUp has set _isComplete, Abort does nothing; DoWork runs CleanUp before raising
        /// Finished, so a dialog that closes in response to Finished cannot turn a finished copy
        /// into an aborted one.
        /// </summary>
        public override void Abort()
        {
            if (!_isComplete)
            {
                IsAborted = true;
            }
        }

        private double _max;

        public override void DoWork()
        {
            FileInfo fi = new FileInfo(_source);
            if (!fi.Exists)
            {
                // A missing source ends the job silently: no event is raised and no target file is
                // created.
                return;
            }

            _isComplete = false;

            // Integer division gives the number of 32-block groups; e.g. a 10,485,760-byte file
            // gives 10485760 / 4096 / 32 = 80, and any file under 131,072 bytes gives 0.
            _max = fi.Length / 4096 / 32;
            OnBeginWork(new ProgressEventArgs(_max, String.Format("Kopiere {0} ...", fi.Name)));

            _src = File.OpenRead(_source);
            _tar = File.Create(_target);

            byte[] buffer = new byte[bufSize];

            int read = 0;
            int step = 0;

            try
            {
                while ((read = _src.Read(buffer, 0, bufSize)) > 0)
                {
                    // The flag is checked after a block has been read but before it is written, so
                    // that block is dropped.
                    if (IsAborted)
                    {
                        OnAborted(new ProgressEventArgs(_max));
                        break;
                    }

                    _tar.Write(buffer, 0, read);

                    // step is compared before it is incremented, so Progress fires on the 33rd
                    // block and then every 33 blocks after each reset.
                    if (step++ == 32)
                    {
                        OnProgress(new ProgressEventArgs(_max));
                        step = 0;
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                CleanUp();
            }

            // CleanUp has already run here, so Finished listeners see closed streams and
            // _isComplete set.
            if (!IsAborted)
            {
                OnFinished(new ProgressEventArgs(_max));
            }
        }

        private void CleanUp()
        {
            _src.Close();
            _tar.Close();

            _src = null;
            _tar = null;

            if (IsAborted && _delete && File.Exists(_target))
            {
                File.Delete(_target);
            }

            _isComplete = true;
        }
    }
}
