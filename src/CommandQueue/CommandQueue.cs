using System;
using System.Collections.Generic;
using System.Threading;
using Torrimex.Toolkit.ExceptionManagement;

namespace Torrimex.Navsuite.CommandQueue
{
    /// <summary>
    /// Runs the commands it accepts one at a time, in order, on a worker thread of its own.
    /// </summary>
    public class CommandQueue : IDisposable
    {
        #region Private variables

        /// <summary>
        /// A queued command, with what its waiting caller needs once it has run.
        /// </summary>
        private class QueueEntry
        {
            public ICommand Command;
            public ManualResetEvent Completed;
            public object Result;
            public Exception Exception;
        }

        private Queue<QueueEntry> _Queue = new Queue<QueueEntry>();
        private Thread _Thread;
        private bool _Enabled;
        private bool _Disposed;

        #endregion

        #region Construction and disposal

        /// <summary>
        /// Creates the queue and starts its worker thread under <paramref name="name"/>.
        /// </summary>
        public CommandQueue(string name)
        {
            _Thread = new Thread(Run);
            _Thread.Name = name;
            _Thread.IsBackground = true;
            _Thread.Start();
        }

        /// <summary>
        /// Ends the worker thread once the command it is running, if any, has finished. Commands
        /// still waiting are not run.
        /// </summary>
        public void Dispose()
        {
            lock (_Queue)
            {
                _Enabled = false;
                _Disposed = true;
                foreach (QueueEntry entry in _Queue)
                {
                    if (entry.Completed != null)
                    {
                        entry.Exception = new ObjectDisposedException(_Thread.Name);
                        entry.Completed.Set();
                    }
                }
                _Queue.Clear();
                Monitor.PulseAll(_Queue);
            }

            if (!OnDequeueThread)
            {
                _Thread.Join();
            }
        }

        #endregion

        #region Public properties

        /// <summary>
        /// A disabled queue refuses new commands.
        /// </summary>
        public bool Enabled
        {
            get { lock (_Queue) { return _Enabled; } }
            set { lock (_Queue) { _Enabled = value && !_Disposed; } }
        }

        /// <summary>
        /// True when called on this queue's worker thread.
        /// </summary>
        public bool OnDequeueThread
        {
            get { return Thread.CurrentThread == _Thread; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Queues the command and returns at once.
        /// </summary>
        public void Accept(ICommand command)
        {
            Enqueue(new QueueEntry { Command = command });
        }

        /// <summary>
        /// Queues the command, waits until it has run and returns its result, or throws the
        /// exception it threw.
        /// </summary>
        public object AcceptAndWaitForResult(ICommand command)
        {
            QueueEntry entry = new QueueEntry { Command = command, Completed = new ManualResetEvent(false) };
            Enqueue(entry);

            entry.Completed.WaitOne();
            entry.Completed.Close();

            if (entry.Exception != null)
            {
                throw entry.Exception;
            }
            return entry.Result;
        }

        #endregion

        #region Private methods

        private void Enqueue(QueueEntry entry)
        {
            lock (_Queue)
            {
                if (!_Enabled)
                {
                    throw new InvalidOperationException(string.Format("Command queue {0} is not enabled", _Thread.Name));
                }
                _Queue.Enqueue(entry);
                Monitor.Pulse(_Queue);
            }
        }

        private void Run()
        {
            while (true)
            {
                QueueEntry entry;
                lock (_Queue)
                {
                    while (_Queue.Count == 0 && !_Disposed)
                    {
                        Monitor.Wait(_Queue);
                    }
                    if (_Disposed)
                    {
                        return;
                    }
                    entry = _Queue.Dequeue();
                }

                try
                {
                    entry.Result = entry.Command.Execute();
                }
                catch (Exception ex)
                {
                    entry.Exception = ex;
                    if (entry.Completed == null)
                    {
                        // Nobody waits for this command, so its failure is only reported.
                        ExceptionManager.Publish(ex);
                    }
                }

                if (entry.Completed != null)
                {
                    entry.Completed.Set();
                }
            }
        }

        #endregion
    }
}
