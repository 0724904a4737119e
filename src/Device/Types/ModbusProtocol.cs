/*
 * Modbus framing variants Rtu, Asc and Tcp, numbered 0 to 2.
 */
namespace WellaRio.Device.Types
{
	public enum ModbusProtocol // 0 ~ 2
	{
		Rtu = 0,
		Asc,
	   Tcp,
	}
}
