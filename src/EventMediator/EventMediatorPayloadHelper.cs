using System;
using System.IO;
using System.Reflection;
using System.Data;
using System.Runtime.Serialization;
using Torrimex.Toolkit.NetworkTools;
using System.Runtime.Serialization.Formatters.Binary;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.DataCaching;

namespace Torrimex.Navsuite.EventMediator
{
    /// <summary>
    /// A message is one stream holding the header and then the event arguments, so
    /// DeserializeHeader must be called before DeserializeEventArgs on the same stream.
    /// </summary>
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
			// Received messages come from the network: only the types that events carry are rebuilt.
			_BinaryFormatter.Binder = new PayloadBinder();
			// Every DataSet in the graph, written or read, goes through the XML-only surrogate
			// below.
			_BinaryFormatter.SurrogateSelector = new XmlDataSetSurrogateSelector();
            _MachineName = Environment.MachineName;
		}
        #endregion
        #region public methods
        public byte[] Serialize(PublishableEventArgs args, EventPriority eventPriority, out MessageHeader messageHeader)
		{
			MemoryStream memoryStream = new MemoryStream();

			// durint this constructor call, the message number is incremented
			messageHeader = new MessageHeader(_MachineName, SoftwareVersionHelper.SoftwareVersion, eventPriority, args.IgnoreIfSoftwareVersionMismatches);
			// This write order is the read order the two Deserialize methods depend on.
			_BinaryFormatter.Serialize(memoryStream, messageHeader);
			_BinaryFormatter.Serialize(memoryStream, args);

			return memoryStream.ToArray();
		}
        public MessageHeader DeserializeHeader(MemoryStream messageStream)
        {
            // With "as", an allowed type in the wrong position gives null rather than an
            // exception.
            return _BinaryFormatter.Deserialize(messageStream) as MessageHeader;
        }
        public PublishableEventArgs DeserializeEventArgs(MemoryStream messageStream)
        {
            return _BinaryFormatter.Deserialize(messageStream) as PublishableEventArgs;
        }
        #endregion
    }

    /// <summary>
    /// Binds the types that event messages carry and refuses every other type.
    /// </summary>
    internal class PayloadBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Type.GetType returns null for a name it cannot resolve, and that null is refused
            // below.
            Type type = Type.GetType(typeName + ", " + assemblyName);
            Type elementType = type;
            // Arrays, pointers and by-ref types are judged by their element type, so int[][] is
            // checked as int.
            while (elementType != null && elementType.HasElementType)
            {
                elementType = elementType.GetElementType();
            }
            if (elementType == null || !IsCarried(elementType))
            {
                throw new SerializationException(string.Format("{0}, {1} is not carried by event messages", typeName, assemblyName));
            }
            return type;
        }

        /// <summary>
        /// The events, their headers, the data sets and version infos of data cache updates, and
        /// the values that data set columns hold.
        /// </summary>
        private static bool IsCarried(Type type)
        {
            // Only PublishableEventArgs and DataSet admit subclasses; every other entry must match
            // exactly, so a subclass of MessageHeader or any generic collection is refused.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(Version) ||
                type == typeof(Array) || type == typeof(MessageHeader) || type == typeof(DataCacheEntryVersionInfo) ||
                typeof(PublishableEventArgs).IsAssignableFrom(type) || typeof(DataSet).IsAssignableFrom(type);
        }
    }

    /// <summary>
    /// Rebuilds a received data set only from the XML form that nodes send: a data set in binary
    /// form reads its tables with a formatter of its own, which no binder limits.
    /// </summary>
    internal class XmlDataSetSurrogateSelector : SurrogateSelector, ISerializationSurrogate
    {
        public override ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
        {
            // Only DataSet and its subclasses get this surrogate; every other type is handled as
            // usual.
            selector = typeof(DataSet).IsAssignableFrom(type) ? this : null;
            return selector as ISerializationSurrogate;
        }

        /// <summary>
        /// Writing is unchanged: the data set fills info itself, in whatever RemotingFormat it has.
        /// </summary>
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            ((ISerializable)obj).GetObjectData(info, context);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // The check runs before the serialization constructor, so a binary data set is refused
            // before any of its tables are read.
            foreach (SerializationEntry entry in info)
            {
                // Only a data set whose RemotingFormat is not Xml writes its format.
                if (entry.Name == "DataSet.RemotingFormat")
                {
                    throw new SerializationException("A data set in event messages must be in XML form");
                }
            }
            // Runs the type's serialization constructor on the uninitialized object the formatter
            // passed in, as the formatter would without a surrogate.
            ConstructorInfo constructor = obj.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new Type[] { typeof(SerializationInfo), typeof(StreamingContext) }, null);
            constructor.Invoke(obj, new object[] { info, context });
            return obj;
        }
    }

	public class EventMediatorHelper
	{
		/// <summary>
		/// Returns true when the handler takes the event type itself, false when its parameters
		/// match the first constructor of the event one by one, and throws for any other shape.
		/// </summary>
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

			// Example: constructor (DateTime, String) and handler (DateTime) gives "Expected
			// parameters: (XEvent) or (DateTime, String)".
			if (eventArgsParameters.Length != methodParameters.Length)
			{
				string[] parameterTypeNames = new string[eventArgsParameters.Length];

				for (int i = 0; i < eventArgsParameters.Length; i++)
				{
					parameterTypeNames[i] = eventArgsParameters[i].ParameterType.Name;
				}
				string msg = string.Format("Expected parameters: ({0}) or ({1})", eventType.Name, string.Join(", ", parameterTypeNames));
				throw new EventMediatorException(msg);
			}

			for (int i = 0; i < eventArgsParameters.Length; i++)
			{
				if (eventArgsParameters[i].ParameterType != methodParameters[i].ParameterType)
				{
					// {4} counts parameters from 1.
					string msg = string.Format("Par #{4}, {0}:{1} not matching {2}:{3}", mInfo.Name, methodParameters[i].ParameterType, eventType, eventArgsParameters[i].ParameterType, i + 1);
					throw new EventMediatorException(msg);
				}
			}

			// False here means a positional match on the constructor parameters, not a failure.
			return false;
		}
	}
}
