using System;
using System.Reflection;
using System.Threading;
using Torrimex.Toolkit.ExceptionManagement;

namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// Runs an action at most once per period. A request made within the period of the last run
    /// is held back until the period ends and then runs with the arguments of the latest request;
    /// the last request is never dropped.
    /// </summary>
    public class ActionSampler
    {
        #region Private variables

        private Delegate _Action;
        private TimeSpan _Period;
        private Timer _Timer;
        private object[] _PendingArgs;
        private bool _ExecutionScheduled;
        private DateTime _LastExecutionTime = DateTime.MinValue;
        private object _ExecutionLock = new object();

        #endregion

        #region Construction

        public ActionSampler(Delegate action, TimeSpan period)
        {
            _Action = action;
            _Period = period;
            _Timer = new Timer(Timer_Elapsed);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Runs the action with <paramref name="args"/> now if it has not run within the period,
        /// otherwise once the period has passed, with the arguments of the latest request by then.
        /// </summary>
        public void RequestExecute(params object[] args)
        {
            lock (this)
            {
                _PendingArgs = args;
                if (_ExecutionScheduled)
                {
                    return;
                }

                TimeSpan wait = _LastExecutionTime + _Period - DateTime.Now;
                if (wait > TimeSpan.Zero)
                {
                    _ExecutionScheduled = true;
                    _Timer.Change(wait, Timeout.InfiniteTimeSpan);
                    return;
                }
            }

            Execute();
        }

        #endregion

        #region Private methods

        private void Timer_Elapsed(object state)
        {
            try
            {
                Execute();
            }
            catch (Exception ex)
            {
                ExceptionManager.Publish(ex);
            }
        }

        private void Execute()
        {
            lock (_ExecutionLock)
            {
                object[] args;
                lock (this)
                {
                    args = _PendingArgs;
                    _PendingArgs = null;
                    _ExecutionScheduled = false;
                    _LastExecutionTime = DateTime.Now;
                }

                if (args == null)
                {
                    return;
                }

                try
                {
                    _Action.DynamicInvoke(args);
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
            }
        }

        #endregion
    }
}
