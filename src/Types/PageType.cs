/*
 * Identifies eleven pages: system, gates one to eight, route table and status.
 */
namespace WellaRio.Types
{
	public enum PageType
	{
		System = 0,
		Gate1,
		Gate2,
		Gate3,
		Gate4,
		Gate5,
		Gate6,
		Gate7,
		Gate8,
		RouteTable,
		Status
	};
}
