/*
 * Command-queue entry holding one publishable event. When executed, it passes the event to the
 * local publish of the EventMediator singleton and returns null as its result. ToString embeds the
 * event's own text.
 */
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.EventMediatorInterface;


namespace Torrimex.Navsuite.EventMediator
{
	/// <summary>
	/// A command  that will publish a publishable event locally.
	/// </summary>
	public class PublishLocallyCommand:Torrimex.Navsuite.CommandQueue.ICommand
	{
		PublishableEventArgs _EventArgs;

		public PublishLocallyCommand(PublishableEventArgs eventArgs)
		{
			_EventArgs = eventArgs;
		}

		#region ICommand Members

		public object Execute()
		{
            EventMediator.Instance.PublishLocally(_EventArgs);

			return null;
		}
		#endregion		

		public override string ToString()
		{
			return "PublishLocallyCommand(" + _EventArgs.ToString() + ")";
		}
	}
}
