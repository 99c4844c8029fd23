namespace Torrimex.Navsuite.EventMediatorInterface
{
	/// <summary>
	/// The priority of a published event.
	/// </summary>
	public enum EventPriority
	{
		/// <summary>
		/// Handled in the order of arrival.
		/// </summary>
		Normal,

		/// <summary>
		/// Handled before received events of Normal priority that are still waiting.
		/// </summary>
		High
	}
}
