/*
 * Event that carries a DataType as the only element of the base Parameters array; the DataType
 * property casts it back.
 */
using System;

using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.DataCommon;

namespace Torrimex.Navsuite.EventMediatorPublishableEvents
{
	[Serializable]
	public class FactoryDefaultsRestoredEventArgs : PublishableEventArgs
	{		
		public FactoryDefaultsRestoredEventArgs(DataType dataType) : base(new object[] { dataType })
		{
		}

		public DataType DataType
		{
			get
			{
				return (DataType)((object[])this.Parameters)[0];
			}
		}
	}
}
