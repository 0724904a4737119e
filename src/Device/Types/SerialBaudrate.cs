/*
 * Serial line speeds from 1200 to 115200 bps, indexed 0 to 7.
 */
namespace WellaRio.Device.Types
{
	public enum SerialBaudrate
	{
		BPS_1200 = 0,
		BPS_2400,
		BPS_4800,
		BPS_9600,
		BPS_19200,
		BPS_38400,
		BPS_57600,
		BPS_115200,
	}
}
