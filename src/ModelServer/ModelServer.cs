using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.SingletonManagement;

namespace Torrimex.Navsuite.ModelServer
{
    /// <summary>
    /// Marshallable server access object. 
    /// </summary>
    /// <remarks>
    /// See NetRemotingHelpers
    /// </remarks>
    public class ModelServer : MarshalByRefObject
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static ModelServer Instance
        {
            [DebuggerStepThrough()]
            get { return _Instance; }
        }

        /// <summary>
        /// Indicates the URI of this ModelServer. See NetRemotingHelpers
        /// </summary>
        public const string ObjectUri = "ModelServer.rem";

        /// <summary>
        /// The same registry marking as DataCache: partial while constructing, full afterwards.
        /// </summary>
        static ModelServer()
        {
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.PartiallyInstantiated);
            _Instance = new ModelServer();
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.FullyInstantiated);
        }

        /// <summary>
        /// Starts the network paths for the ModelServer. See NetRemotingHelpers
        /// </summary>
        public static void Start()
        {
            // Registers the singleton under ObjectUri, then sends DoNothingCommand to it through
            // the local URL to exercise the remoting path. Any failure of that probe is swallowed,
            // though Marshal itself can still throw.
            _RemotingServerObjRef = RemotingServices.Marshal(Instance, ModelServer.ObjectUri);

            try
            {
                ModelServer test =
                    Activator.GetObject(typeof(ModelServer), ModelServerFacade.GetModelServerUrl("localhost")) as ModelServer;

                Exception exceptionCaught;
                test.TryExecuteCommand(new DoNothingCommand(), out exceptionCaught);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops the network paths for the ModelServer.  See NetRemotingHelpers
        /// </summary>
        public static void Stop()
        {
        }

        /// <summary>
        /// Configures this instance to not expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // A null lease means remoting never expires this object.
            return
                null;
        }

        /// <summary>
        /// Singleton instance.
        /// </summary>
        static private ModelServer _Instance;

        private static ObjRef _RemotingServerObjRef;

        private ModelServerSingleton _ModelServerSingleton;

        /// <summary>
        /// Only the static constructor creates an instance. ModelServerSingleton is resolved at
        /// that point.
        /// </summary>
        private ModelServer()
        {
            _ModelServerSingleton = ModelServerSingleton.Instance;
        }

        /// <summary>
        /// Delegates to ModelServerSingleton. The out parameter carries whatever exception it
        /// reports.
        /// </summary>
        public object TryExecuteCommand(ICommand command, out Exception exceptionThrown)
        {
            return
                _ModelServerSingleton.TryExecuteCommand(command, out exceptionThrown);
        }
    }
}
