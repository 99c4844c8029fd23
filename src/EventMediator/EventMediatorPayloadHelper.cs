using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Reflection;
using System.Net.Sockets;
using Torrimex.Toolkit.NetworkTools;
using System.Runtime.Serialization.Formatters.Binary;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.Common;

namespace Torrimex.Navsuite.EventMediator
{
    public class PayloadSerializer
    {
        #region private fields
        private string _MachineName;
        private BinaryFormatter _BinaryFormatter;
        #endregion
        #region construction and destruction
        public PayloadSerializer()
		{
			_BinaryFormatter = new BinaryFormatter();
            _MachineName = Environment.MachineName;
		}
        #endregion
        #region public methods
        public byte[] Serialize(PublishableEventArgs args, EventPriority eventPriority, out MessageHeader messageHeader)
		{
			MemoryStream memoryStream = new MemoryStream();
			BinaryWriter binaryWriter = new BinaryWriter(memoryStream);

			// durint this constructor call, the message number is incremented
			messageHeader = new MessageHeader(_MachineName, SoftwareVersionHelper.SoftwareVersion, eventPriority, args.IgnoreIfSoftwareVersionMismatches);
			_BinaryFormatter.Serialize(memoryStream, messageHeader);
			_BinaryFormatter.Serialize(memoryStream, args);

			return memoryStream.ToArray();
		}
        public MessageHeader DeserializeHeader(MemoryStream messageStream)
        {
            return _BinaryFormatter.Deserialize(messageStream) as MessageHeader;
        }
        public PublishableEventArgs DeserializeEventArgs(MemoryStream messageStream)
        {
            return _BinaryFormatter.Deserialize(messageStream) as PublishableEventArgs;
        }
        #endregion
    }

	public class EventMediatorHelper
	{
		public static bool CheckConstructorSignature(Type eventType, MethodInfo mInfo)
		{
			ConstructorInfo constructorInfo = eventType.GetConstructors()[0];
			ParameterInfo[] eventArgsParameters = constructorInfo.GetParameters();
			ParameterInfo[] methodParameters = mInfo.GetParameters();

			// Allow handler methods that just process the superclass and not the actual event
			if (methodParameters.Length == 1 && methodParameters[0].ParameterType == eventType)
			{
				return true;
			}

			if (eventArgsParameters.Length != methodParameters.Length)
			{
				StringBuilder values = new StringBuilder();
				string[] nameStrArray = new string[eventArgsParameters.Length];

				for (int i = 0; i < eventArgsParameters.Length; i++)
				{
					nameStrArray[i] = eventArgsParameters[i].ParameterType.Name;
				}
				string msg = string.Format("Expected parameters: ({0}) or ({1})", eventType.Name, string.Join(", ", nameStrArray));
				throw new EventMediatorException(msg);
			}

			for (int i = 0; i < eventArgsParameters.Length; i++)
			{
				if (eventArgsParameters[i].ParameterType != methodParameters[i].ParameterType)
				{
					string msg2 = string.Format("Par #{4}, {0}:{1} not matching {2}:{3}", mInfo.Name, methodParameters[i].ParameterType, eventType, eventArgsParameters[i].ParameterType, i + 1);
					throw new EventMediatorException(msg2);
				}
			}

			return false;
		}
	}
}
