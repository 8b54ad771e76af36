using System.Threading;
using Serilog;

namespace BackgroundWorkers
{
    /// <summary>
    /// Base of the worker tasks. Start runs DoWork on a background thread, and DoWork loops while
    /// IsRunning. Stop only clears the flag and does not wait for the thread, because workers call
    /// it from their own thread too.
    /// </summary>
    internal abstract class BackgroundTaskBase
    {
        private volatile bool m_running;

        /// <summary>
        /// Until SetLogger is called, events go to a logger that writes nothing.
        /// </summary>
        protected ILogger Logger { get; private set; } = Serilog.Core.Logger.None;

        public abstract string Name { get; }

        protected abstract void DoWork();

        public bool IsRunning
        {
            get { return m_running; }
        }

        public void SetLogger(ILogger logger)
        {
            Logger = logger;
        }

        public void Start()
        {
            m_running = true;
            Thread thread = new Thread(DoWork);
            thread.IsBackground = true;
            thread.Name = Name;
            thread.Start();
        }

        public void Stop()
        {
            m_running = false;
        }
    }
}
