// Replacement for the Network Service Core class Core_SafeThread, written from its callers in src/.
using System.Threading;

namespace Network_Service_Core
{
    /// <summary>
    /// Calls a function on its own background thread once every interval.
    /// </summary>
    public class Core_SafeThread
    {
        public delegate void InvokingFunction();

        InvokingFunction Function;
        ushort sInterval;
        Thread thread;
        ManualResetEvent evStop = new ManualResetEvent(false);

        /// <summary>
        /// True from Create until Terminate
        /// </summary>
        public bool IsVaild
        {
            get { return Function != null; }
        }

        /// <summary>
        /// Sets the function and the interval, in tenths of a second.
        /// </summary>
        public void Create(InvokingFunction function, ushort sTenths)
        {
            Function = function;
            sInterval = sTenths;
        }

        /// <summary>
        /// Starts the calls; true calls the function once right away as well.
        /// </summary>
        public void Start(bool bImmediate)
        {
            InvokingFunction function = Function;
            evStop.Reset();
            thread = new Thread(() =>
            {
                if (bImmediate) function();
                while (!evStop.WaitOne(sInterval * 100)) function();
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Ends the calls.
        /// </summary>
        public void Stop()
        {
            evStop.Set();
        }

        /// <summary>
        /// Waits up to the given tenths of a second for the thread to end, then aborts it.
        /// </summary>
        public void Terminate(ushort sTenths)
        {
            if ((thread != null) && !thread.Join(sTenths * 100)) thread.Abort();
            thread = null;
            Function = null;
        }
    }
}
