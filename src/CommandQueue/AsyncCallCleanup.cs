using System;
using System.Threading;

namespace Torrimex.Navsuite.CommandQueue
{
    /// <summary>
    /// Ends an asynchronous call that its caller stopped waiting for, once the call completes,
    /// so the call's resources are not leaked.
    /// </summary>
    public class AsyncCallCleanup
    {
        private ExecuteCommandDelegateWithOutException _Delegate;
        private RegisteredWaitHandle _RegisteredWaitHandle;

        public AsyncCallCleanup(ExecuteCommandDelegateWithOutException executeCommandDelegate, IAsyncResult asyncResult)
        {
            _Delegate = executeCommandDelegate;
            lock (this)
            {
                _RegisteredWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                    asyncResult.AsyncWaitHandle, CallCompleted, asyncResult, Timeout.Infinite, true);
            }
        }

        private void CallCompleted(object state, bool timedOut)
        {
            lock (this)
            {
                _RegisteredWaitHandle.Unregister(null);
            }

            Exception exceptionThrown;
            try
            {
                _Delegate.EndInvoke(out exceptionThrown, (IAsyncResult)state);
            }
            catch
            {
                // The caller has gone; the outcome of the abandoned call is of no interest.
            }
        }
    }
}
