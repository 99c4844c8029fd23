/*
 * An application exception with the standard constructor set. The Serializable attribute and the
 * protected serialization constructor let it be rebuilt after it has been serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Torrimex.Navsuite.ServerStatusTracking
{
	[Serializable]
	public class MasterSelectionRequiredException : ApplicationException
	{
		public MasterSelectionRequiredException()
		{
		}

		public MasterSelectionRequiredException( string message ): base( message )
		{
		}

		public MasterSelectionRequiredException( string message, Exception innerException ): base( message, innerException )
		{
		}		

		protected MasterSelectionRequiredException( SerializationInfo info, StreamingContext context ): base( info, context )
		{
		}
	}
}
