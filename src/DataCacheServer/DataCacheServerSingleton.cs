/*
 * Runs cache commands on one queue thread, named DataCacheServerThread, which the static
 * constructor creates and enables when it builds the single instance. ExecuteCommand and
 * TryExecuteCommand run an ICommand directly when called on that queue thread. From any other
 * thread they hand it to the queue and block until the result comes back. Exceptions always leave
 * as serializable types, with any other kind wrapped in SerializableException. Shutdown disables,
 * disposes and nulls the queue, after which Enabled reports false.
 */
using System;
using System.Security.Permissions;
using System.Diagnostics;
using System.Reflection;
using Torrimex.Navsuite.SingletonManagement;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.ServerCommon;

namespace Torrimex.Navsuite.DataCacheServer
{
    /// <summary>
    /// Summary description for DataCacheServerSingleton.
    /// </summary>
    public class DataCacheServerSingleton
    {
        private static DataCacheServerSingleton _Instance;
        private CommandQueue.CommandQueue _CommandQueue;

        public static DataCacheServerSingleton Instance { [DebuggerStepThrough] get { return _Instance; } }

        static DataCacheServerSingleton()
        {
            // The registry is set to Instantiating before the private constructor runs and to
            // Instantiated after it, so that state covers the queue's creation.
            SingletonRegistry.SetInstantiationState( MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.Instantiating );
            _Instance = new DataCacheServerSingleton();
            SingletonRegistry.SetInstantiationState( MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.Instantiated );
        }

		[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey="00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]
		private DataCacheServerSingleton()
        {
            _CommandQueue = new CommandQueue.CommandQueue( "DataCacheServerThread" );
            _CommandQueue.Enabled = true;
        }

        public void Shutdown()
        {
            // Shutdown and the Enabled getter lock the same object, so Enabled sees the queue
            // either before the teardown starts or after it is nulled.
            lock ( this )
            {
                SingletonRegistry.SetInstantiationState( MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.ShuttingDown );
                _CommandQueue.Enabled = false;
                _CommandQueue.Dispose();
                _CommandQueue = null;
            }
        }

        public bool Enabled
        {
            get
            {
                lock ( this )
                {
                    // False once Shutdown has nulled the queue, and also while the queue itself is
                    // disabled.
                    return ( _CommandQueue != null && _CommandQueue.Enabled );
                }
            }
        }

        public bool OnDequeueThread
        {
            get { return _CommandQueue.OnDequeueThread; }
        }

        public object ExecuteCommand( ICommand command )
        {
            try
            {
                // A command issued on the queue's own thread runs inline instead of being queued
                // behind the call that waits for it.
                if ( _CommandQueue.OnDequeueThread )
                {
                    return command.Execute();
                }
                else
                {
                    return _CommandQueue.AcceptAndWaitForResult( command );
                }
            }
            catch ( Exception ex )
            {
                if ( ex.GetType().IsSerializable )
                    throw ex;

                throw new SerializableException( ex );
            }
        }

        public object TryExecuteCommand( ICommand command, out Exception exceptionThrown )
        {
            // Set first so that a successful call leaves it null. A command may itself return
            // null, so callers must check this value rather than the return value to detect
            // failure.
            exceptionThrown = null;

            try
            {
                if ( _CommandQueue.OnDequeueThread )
                {
                    return command.Execute();
                }
                else
                {
                    return _CommandQueue.AcceptAndWaitForResult( command );
                }
            }
            catch ( Exception ex )
            {
                if ( ex.GetType().IsSerializable )
                    exceptionThrown = ex;
                else
                    exceptionThrown = new SerializableException( ex );

                return null;
            }
        }
    }
}
