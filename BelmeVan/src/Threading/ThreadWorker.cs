namespace BelmeVan.Threading
{
    /// <summary>
    /// Base for a job run on its own thread. Abort is called from another thread while DoWork runs.
    /// </summary>
    public abstract class ThreadWorker
    {
        /// <summary>
        /// gets or sets a value whether the job is stopped
        /// </summary>
        protected abstract bool IsAborted { get; set; }

        /// <summary>
        /// this method gets called with the thread t_thread = new Thread(worker.DoWork);
        /// </summary>
        public abstract void DoWork();

        public abstract void Abort();

        protected ThreadWorker() { }
    }
}
