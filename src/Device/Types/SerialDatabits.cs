/*
 * Serial data-bit width, where index 0 means 7 bits and index 1 means 8.
 */
namespace WellaRio.Device.Types
{
	public enum SerialDatabits
	{
		Databits_7 = 0,
		Databits_8,
	}
}
