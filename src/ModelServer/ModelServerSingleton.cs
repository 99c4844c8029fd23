/*
 * Runs commands on one command queue named ModelServer, created and enabled when the class is
 * first used and torn down by Shutdown. Each execute method runs the command directly when called
 * on the queue's own dequeue thread. Otherwise it hands the command to the queue, either waiting
 * for the result or not. Non-serializable exceptions are wrapped in SerializableException, and the
 * Try variants return exceptions through an out parameter instead of throwing. SingletonRegistry
 * is told of each change in instantiation state.
 */
using System;

using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.SingletonManagement;
using System.Reflection;
using System.Diagnostics;
using System.Security.Permissions;
using Torrimex.Navsuite.ServerCommon;
using Torrimex.Navsuite.DataCaching;
using Torrimex.Navsuite.EventMediatorPublishableEvents;


namespace Torrimex.Navsuite.ModelServer
{
	/// <summary>
	/// Provides synchronous or asynchronous execution of commands
	/// on the model server command queue.
	/// </summary>
	public class ModelServerSingleton
	{
        #region Singleton stuff

        private static readonly ModelServerSingleton _Instance;
        public static ModelServerSingleton Instance
        {
            [DebuggerStepThrough]
            get { return _Instance; }
        }

        static ModelServerSingleton()
        {
            // The registry is marked in progress before the instance exists and initialised only
            // after the constructor returns, so a constructor that throws leaves it marked in
            // progress.
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.InstantiationInProgress);
            _Instance = new ModelServerSingleton();
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.InstanceInitialised);
        }

        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]
        private ModelServerSingleton()
        {
            _CommandQueue = new CommandQueue.CommandQueue("ModelServer");

            _CommandQueue.Enabled = true;
        }

        #endregion

		#region Disposal Handling

        public void Shutdown()
        {
            // After Shutdown the queue reference is null. Enabled then reports false and
            // TryExecuteCommand returns null, while OnDequeueThread and the other execute methods
            // fail on the null reference.
            lock (this)
            {
                SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Uninstantiated);

                _CommandQueue.Enabled = false;
                _CommandQueue.Dispose();
                _CommandQueue = null;
            }
        }
        #endregion

        #region Methods to support direct calls via singleton

        CommandQueue.CommandQueue _CommandQueue;

        public bool Enabled
        {
            get
            {
                bool retVal;
                lock (this)
                {
                    // The lock keeps this null check and Enabled read consistent with Shutdown,
                    // which clears the queue under the same lock.
                    retVal = (_CommandQueue != null && _CommandQueue.Enabled);
                }
                return retVal;
            }
        }

        public bool OnDequeueThread
        {
            get { return _CommandQueue.OnDequeueThread; }
        }

        // Methods to support direct calls via singleton


        public void BeginExecuteCommand(ICommand command)
        {
            try
            {
                // On the dequeue thread the command runs at once and synchronously. Elsewhere it
                // is queued and the call returns without waiting for it.
                if (_CommandQueue.OnDequeueThread)
                {
                    command.Execute();
                }
                else
                {
                    _CommandQueue.Accept(command);
                }
            }
            catch (System.Exception e)
            {
                // Serializable exceptions are rethrown as they are; others are wrapped so the
                // exception can still be serialized back to a caller.
                if( e.GetType().IsSerializable )
                    throw e;
                else
                    throw new SerializableException(e);
            }
        }

        public object ExecuteCommand(ICommand command)
        {
            Debug.Assert(_CommandQueue != null);
            try
            {
                // Running inline on the dequeue thread avoids queuing a command and then waiting
                // for it when only this same thread could dequeue it.
                if (_CommandQueue.OnDequeueThread)
                    return command.Execute();
                else
                    return _CommandQueue.AcceptAndWaitForResult(command);
            }
            catch (System.Exception e)
            {
                if (e.GetType().IsSerializable)
                    throw e;
                else
                    throw new SerializableException(e);
            }
        }

        public object TryExecuteCommand(ICommand command, out System.Exception exceptionThrown)
        {
            // A null return with a null exceptionThrown can mean either that the command returned
            // null or that the queue was already shut down.
            exceptionThrown = null;

            try
            {
                // if contention with shutdown, just bombout
                if (_CommandQueue == null)
                    return null;
                
                if (_CommandQueue.OnDequeueThread)
                    return command.Execute();
                else
                    return _CommandQueue.AcceptAndWaitForResult(command);
            }
            catch (System.Exception e)
            {
                if (e.GetType().IsSerializable)
                    exceptionThrown = e;
                else
                    exceptionThrown = new SerializableException(e);
            }
            return null;
        }

        public void TryBeginExecuteCommand(ICommand command, out System.Exception exceptionThrown)
        {
            // Dispatches as BeginExecuteCommand does, but failures come back through
            // exceptionThrown, including the null-reference failure after Shutdown.
            exceptionThrown = null;

            try
            {
                if (_CommandQueue.OnDequeueThread)
                {
                    command.Execute();
                }
                else
                {
                    _CommandQueue.Accept(command);
                }
            }
            catch (System.Exception e)
            {
                if (e.GetType().IsSerializable)
                    exceptionThrown = e;
                else
                    exceptionThrown = new SerializableException(e);
            }
        }
    
        # endregion        

    }
}
