// Stand-in for a BRAVANIX Modbus gateway, for trying and testing WellaRio without the device.
// It answers WellaRio's configuration protocol over UDP and keeps its settings in memory only.
// It has no serial gates of its own, so the traffic counters of its status stay at zero.
// Start: BravanixDevice.exe <bind address> <udp port> <gate count>
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;

namespace BravanixDevice
{
	public class Gateway
	{
		private const int SYSTEM_SIZE = 158;
		private const int GATE_SIZE = 51;
		private const int ROUTE_SIZE = 12;
		
		private const int OFFSET_DESCRIPTION = 3;
		private const int OFFSET_SERIAL = 67;
		private const int OFFSET_MAC = 99;
		private const int OFFSET_DHCP = 105;
		
		private readonly UdpClient udp;
		private readonly Stopwatch lifetime = Stopwatch.StartNew();
		private readonly int gate_count;
		private readonly byte[] mac = { 0x00, 0x1B, 0x7A, 0x32, 0x00, 0x01 };
		
		private readonly byte[] system = new byte[SYSTEM_SIZE];
		private readonly byte[][] gates;
		private byte[] routes = { 0 };
		private byte[] firmware = new byte[0];
		private int firmware_received;
		
		public int Port { get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; } }
		
		public Gateway(IPAddress address, int port, int gate_count)
		{
			this.gate_count = gate_count;
			udp = new UdpClient(new IPEndPoint(address, port));
			
			system[0] = (byte)gate_count;
			BitConverter.GetBytes((ushort)0x0103).CopyTo(system, 1);
			Text("BRAVANIX stand-in").CopyTo(system, OFFSET_DESCRIPTION);
			Text("BX-STANDIN-0001").CopyTo(system, OFFSET_SERIAL);
			mac.CopyTo(system, OFFSET_MAC);
			address.GetAddressBytes().Reverse().ToArray().CopyTo(system, OFFSET_DHCP + 1);
			new byte[] { 0, 255, 255, 255 }.CopyTo(system, OFFSET_DHCP + 5);
			
			gates = new byte[gate_count][];
			for (int i = 0; i < gate_count; i++)
			{
				// serial slave, TCP port 502 + i, Modbus TCP / RTU, 9600 8N1, timeout 1000 ms
				gates[i] = new byte[GATE_SIZE];
				gates[i][1] = 2;
				BitConverter.GetBytes((ushort)(502 + i)).CopyTo(gates[i], 2);
				gates[i][5] = 3;
				gates[i][6] = 1;
				BitConverter.GetBytes((ushort)1000).CopyTo(gates[i], 9);
			}
		}
		
		private static byte[] Text(string text)
		{
			return System.Text.Encoding.ASCII.GetBytes(text);
		}
		
		public void Start()
		{
			new Thread(Run) { IsBackground = true }.Start();
		}
		
		public void Stop()
		{
			udp.Close();
		}
		
		private void Run()
		{
			while (true)
			{
				IPEndPoint peer = new IPEndPoint(IPAddress.Any, 0);
				byte[] frame;
				
				try { frame = udp.Receive(ref peer); }
				catch { return; }
				
				try
				{
					byte[] answer = Answer(frame);
					
					if (answer != null)
					{
						udp.Send(answer, answer.Length, peer);
					}
				}
				catch { } // a malformed request gets no answer
			}
		}
		
		// STX1 STX2 lenLo lenHi | srcType cmd mac[6] data | cksum ETX
		private byte[] Answer(byte[] frame)
		{
			int length = frame[2] | (frame[3] << 8);
			
			if (frame[0] != 0x37 || frame[1] != 0x85 || length < 8 || frame.Length != length + 6 || frame[length + 5] != 0xCA)
				return null;
			
			byte[] body = frame.Skip(4).Take(length).ToArray();
			
			if (frame[length + 4] != (byte)body.Sum(x => x))
				return null;
			
			byte[] target = body.Skip(2).Take(6).ToArray();
			
			if (!target.SequenceEqual(mac) && target.Any(x => x != 0))
				return null;
			
			byte[] data = Execute(body[1], body.Skip(8).ToArray());
			
			if (data == null)
				return null;
			
			byte[] reply = new byte[data.Length + 14];
			reply[0] = 0x37;
			reply[1] = 0x85;
			reply[2] = (byte)((data.Length + 8) & 0xFF);
			reply[3] = (byte)((data.Length + 8) >> 8);
			reply[4] = body[0];
			reply[5] = body[1];
			mac.CopyTo(reply, 6);
			data.CopyTo(reply, 12);
			reply[reply.Length - 2] = (byte)reply.Skip(4).Take(data.Length + 8).Sum(x => x);
			reply[reply.Length - 1] = 0xCA;
			
			return reply;
		}
		
		private byte[] Execute(byte cmd, byte[] data)
		{
			switch (cmd)
			{
				case 0x05: // reset
				case 0x08: // save and reset
					return new byte[0];
				
				case 0x10: // get system
					return system;
				
				case 0x11: // get gate
					return gates[data[0]];
				
				case 0x12: // get route
					return routes;
				
				case 0x1A: // get status
				{
					byte[] status = new byte[4 + 1 + 19 + 20 + 24 * gate_count];
					BitConverter.GetBytes((uint)lifetime.Elapsed.TotalSeconds).CopyTo(status, 0);
					status[4] = (byte)gate_count;
					Array.Copy(system, OFFSET_MAC, status, 5, 19); // MAC, DHCP, IP, mask, gateway
					return status;
				}
				
				case 0x20: // set system: uint version + system record, of which description and network apply
					Array.Copy(data, 4 + OFFSET_DESCRIPTION, system, OFFSET_DESCRIPTION, 64);
					Array.Copy(data, 4 + OFFSET_DHCP, system, OFFSET_DHCP, 13);
					return new byte[] { 0x00 };
				
				case 0x21: // set gate
					if (data[0] >= gate_count)
						return new byte[] { 0x01 };
					Array.Copy(data, 1, gates[data[0]], 0, GATE_SIZE);
					return new byte[] { 0x00 };
				
				case 0x22: // set route
					routes = data.Take(1 + data[0] * ROUTE_SIZE).ToArray();
					return new byte[0];
				
				case 0x30: // ready firmware
					firmware = new byte[BitConverter.ToUInt32(data, 0)];
					firmware_received = 0;
					return new byte[0];
				
				case 0x31: // firmware block
				{
					int size = BitConverter.ToUInt16(data, 4);
					Array.Copy(data, 6, firmware, BitConverter.ToUInt32(data, 0), size);
					firmware_received += size;
					return new byte[0];
				}
				
				case 0x32: // finish firmware
				{
					bool valid = BitConverter.ToUInt32(data, 0) == firmware.Length && firmware_received == firmware.Length &&
						BitConverter.ToUInt16(data, 4) == (ushort)firmware.Sum(x => x);
					return new byte[] { (byte)(valid ? 0x00 : 0x01) };
				}
			}
		
			return null;
		}
	}
}
