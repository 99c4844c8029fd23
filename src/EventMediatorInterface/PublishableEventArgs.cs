using System;

namespace Torrimex.Navsuite.EventMediatorInterface
{
	/// <summary>
	/// The base of every event published through the event mediator.
	/// </summary>
	/// <remarks>
	/// The values given to the derived event's constructor are kept, in order, as the
	/// <see cref="Parameters"/> array. A handler that does not take the event object is called with
	/// those values as its arguments, so their order is the order of the constructor's parameters.
	/// </remarks>
	[Serializable]
	public abstract class PublishableEventArgs
	{
		private object[] _Parameters;

		protected PublishableEventArgs(params object[] parameters)
		{
			_Parameters = parameters;
		}

		/// <summary>
		/// The constructor's values, an <c>object[]</c>.
		/// </summary>
		public object Parameters
		{
			get { return _Parameters; }
		}

		/// <summary>
		/// When true, a node whose software version differs from the sender's drops the event.
		/// Every node hears events of any version unless an event type overrides this.
		/// </summary>
		public virtual bool IgnoreIfSoftwareVersionMismatches
		{
			get { return false; }
		}
	}
}
