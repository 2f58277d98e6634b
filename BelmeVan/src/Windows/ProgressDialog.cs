/*
 * Shows a modal WPF window while a ThreadWorker runs on a separate thread, mapping its BeginWork,
 * Progress and Finished events onto a text block and a progress bar. The events arrive on the
 * worker thread, so every setter checks Dispatcher.CheckAccess and, when called off the UI thread,
 * re-invokes itself synchronously through the dispatcher, blocking the worker until the UI has
 * updated. Finished sets DialogResult to true and closes the window; closing the window any other
 * way asks the worker to abort.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using BelmeVan.Threading;

namespace BelmeVan.Windows
{
    /// <summary>
    /// Interaction logic for ProgressDialog.xaml
    /// </summary>
    public partial class ProgressDialog : Window
    {
        public object DialogValue;

        public delegate void DialogResultDelegate(bool value);

        public delegate void ProgressMaxDelegate(double max);

        public delegate void ProgressStepDelegate();

        public delegate void ProgressTextDelegate(string text);

        public delegate void WindowCloseDelegate();

        protected ThreadWorker _worker;

        public ThreadWorker Worker
        {
            get { return _worker; }
            set
            {
                _worker = value;

                // Only workers implementing IThreadWorkerProgressNotifier drive the UI; others
                // still run, but the dialog then closes only when the user closes it.
                if (_worker is IThreadWorkerProgressNotifier)
                {
                    IThreadWorkerProgressNotifier notifier = (IThreadWorkerProgressNotifier) _worker;
                    notifier.BeginWork += new EventHandler<ProgressEventArgs>(notifier_BeginWork);
                    notifier.Progress += new EventHandler<ProgressEventArgs>(notifier_Progress);
                    notifier.Finished += new EventHandler<ProgressEventArgs>(notifier_Finished);
                }
            }
        }

        public ProgressDialog()
        {
            InitializeComponent();

            this.Closing += new System.ComponentModel.CancelEventHandler(ProgressDialog_Closing);
        }

        public ProgressDialog(ThreadWorker worker)
            : this()
        {
            Worker = worker;
        }

        public ProgressDialog(Window owner)
            : this()
        {
            Owner = owner;
        }

        public ProgressDialog(ThreadWorker worker, Window owner)
            : this(worker)
        {
            Owner = owner;
        }

        void notifier_Finished(object sender, ProgressEventArgs e)
        {
            SetDialogResult(true);
            CloseDialog();
        }

        void notifier_Progress(object sender, ProgressEventArgs e)
        {
            SetProgressStep();
        }

        /// <summary>
        /// BeginWork sets the bar's maximum to the worker's step count, so each later Progress
        /// event moves it one step.
        /// </summary>
        void notifier_BeginWork(object sender, ProgressEventArgs e)
        {
            SetProgressMax(e.Max);
            SetText(e.Text);
        }

        /// <summary>
        /// gets fired when the user closes the dialog with the windows close element
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ProgressDialog_Closing(object sender, CancelEventArgs e)
        {
            // Runs on every close, including the one triggered by Finished; StreamCopyWorker
            // ignores Abort by then because it marks itself complete first.
            if (Worker != null)
            {
                Worker.Abort();
            }
        }

        /// <summary>
        /// Hides Window.ShowDialog: the worker thread starts before the modal loop begins, and
        /// without a Worker nothing is shown and false is returned. The thread is a default
        /// foreground thread.
        /// </summary>
        public bool? ShowDialog()
        {
            if (Worker != null)
            {
                Thread workerThread = new Thread(new ThreadStart(Worker.DoWork));
                workerThread.Start();

                return base.ShowDialog();
            }

            return false;
        }

        public bool? ShowDialog(ThreadWorker worker)
        {
            Worker = worker;
            return ShowDialog();
        }

        public bool? ShowDialog(ThreadWorker worker, Window owner)
        {
            Owner = owner;
            return ShowDialog(worker);
        }

        public void CloseDialog()
        {
            if (this.Dispatcher.CheckAccess())
            {
                Close();
                return;
            }

            // Invoke is synchronous, so the calling thread waits until the UI thread has run
            // CloseDialog again, this time through the direct branch.
            progressBar1.Dispatcher.Invoke(DispatcherPriority.Normal, new WindowCloseDelegate(CloseDialog));
        }

        public void SetText(string text)
        {
            if (text1.Dispatcher.CheckAccess())
            {
                text1.Text = text;
                return;
            }

            text1.Dispatcher.Invoke(DispatcherPriority.Normal, new ProgressTextDelegate(SetText), text);
        }

        public void SetProgressMax(double max)
        {
            if (progressBar1.Dispatcher.CheckAccess())
            {
                progressBar1.Maximum = max;
                return;
            }

            progressBar1.Dispatcher.Invoke(DispatcherPriority.Normal, new ProgressMaxDelegate(SetProgressMax), max);
        }

        public void SetProgressStep()
        {
            if (progressBar1.Dispatcher.CheckAccess())
            {
                // Each call adds one; WPF's ProgressBar coerces Value so it does not exceed
                // Maximum.
                progressBar1.Value += 1;
                return;
            }

            progressBar1.Dispatcher.Invoke(DispatcherPriority.Normal, new ProgressStepDelegate(SetProgressStep));
        }

        public void SetDialogResult(bool value)
        {
            if (this.Dispatcher.CheckAccess())
            {
                // In WPF, setting DialogResult on a window shown with ShowDialog also closes it.
                DialogResult = value;
                return;
            }

            this.Dispatcher.Invoke(DispatcherPriority.Normal, new DialogResultDelegate(SetDialogResult), value);
        }
    }
}
