/*
 * Serial gate role, slave or master, numbered from zero.
 */
namespace WellaRio.Device.Types
{
	public enum GateMode // 0 ~ 1
	{
		SerialSlave = 0,
		SerialMaster,
	}
}
