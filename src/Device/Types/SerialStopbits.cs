/*
 * Serial stop-bit count, where index 0 means one bit and index 1 means two.
 */
namespace WellaRio.Device.Types
{
	public enum SerialStopbits
	{
		Stopbits_1 = 0,
		Stopbits_2,
	}
}
