/*
 * Status values for a media server; NotSet is the zero default.
 */
using System.Reflection;

namespace Torrimex.Navsuite.ServerStatusTracking
{
	[Obfuscation( Feature="renaming" )]
	public enum MediaServerStatus
	{
		NotSet,
		Available,
		Unavailable,
		AvailableLocally
	}
}
