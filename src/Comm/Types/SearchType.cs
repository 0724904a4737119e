/*
 * Selects broadcast or unicast addressing and sets the frame's source-type byte.
 */
namespace WellaRio.Comm.Types
{
	public enum SearchType
	{
		Broadcast = 0,
		Unicast = 1,
	}
}
