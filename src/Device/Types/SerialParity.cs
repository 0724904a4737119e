/*
 * Serial parity options indexed 0 to 2: none, even and odd.
 */
namespace WellaRio.Device.Types
{
	public enum SerialParity
	{
		Parity_None = 0,
		Parity_Even,
		Parity_Odd,
	}
}
