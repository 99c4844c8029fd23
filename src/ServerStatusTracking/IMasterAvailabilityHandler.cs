/*
 * Callbacks for the three master availability cases a node reacts to.
 */
namespace Torrimex.Navsuite.ServerStatusTracking
{
	public interface IMasterAvailabilityHandler
	{
		void HandleMasterStartingLocally();
		void HandleMasterAvailable();
		void HandleMasterUnavailable();
	}
}
