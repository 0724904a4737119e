/*
 * Talks to devices over UDP using a framed request and reply protocol. The public operations open
 * a socket, build a command frame through SendPacket, send it either as a broadcast or to
 * TargetAddress, and wait in WaitPacket for a reply frame that carries the same command byte. On
 * most paths they then close the socket. Send and Read use the UdpClient that Open creates, so
 * Open must run first, and Close disposes it. Read records every sender in RecentPeerAddress,
 * which Search stores in each device it finds. SearchType chooses the destination address and also
 * sets the first length-counted byte of every frame.
 */
using System;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using WellaRio.Util;
using WellaRio.Comm.Types;
using WellaRio.Device;

namespace WellaRio.Comm
{
	public class DeviceInterface
	{
		/// <summary>
		/// Created by Open and released by Close. It is null while closed, which makes Send return
		/// false and Read return 0.
		/// </summary>
		private UdpClient udp;
		/// <summary>
		/// This is the remote port for every send; the local socket binds an OS-chosen port
		/// instead.
		/// </summary>
		private int udp_port;
		
		/// <summary>
		/// Size of every outgoing frame buffer and of the reply reassembly buffer; WaitPacket
		/// rejects declared lengths above it.
		/// </summary>
		private const int BUFFER_SIZE = 2048;
		private const int MAC_ADDRESS_SIZE = 6;
		
		/// <summary>
		/// Frame markers: two start bytes open a frame, and one end byte follows the checksum.
		/// </summary>
		private const byte STX1 = 0x37;
		private const byte STX2 = 0x85;
		private const byte ETX = 0xCA;
		
		/// <summary>
		/// Command codes are written at frame offset 5, and a reply is accepted only if it echoes
		/// the same code at body byte 1.
		/// </summary>
		private const byte CMD_DEVICE_RESET = 0x05;
		private const byte CMD_SAVE_AND_RESET = 0x08;
		private const byte CMD_GET_SYSTEM = 0x10;
		private const byte CMD_GET_GATE = 0x11;
		private const byte CMD_GET_ROUTE = 0x12;
		private const byte CMD_GET_STATUS = 0x1A;
		private const byte CMD_SET_SYSTEM = 0x20;
		private const byte CMD_SET_GATE = 0x21;
		private const byte CMD_SET_ROUTE = 0x22;
		private const byte CMD_READY_FIRM = 0x30;
		private const byte CMD_SEND_FIRM = 0x31;
		private const byte CMD_FIN_FIRM = 0x32;
		
		private const int BROADCAST_SEARCH_TIME = 3000;
		
		public SearchType SearchType { get; set; }
		
		public string BindingAddress { get; set; }
		public string TargetAddress { get; set; }
		/// <summary>
		/// Sender address of the last datagram Read received, even if that datagram was not a valid
		/// frame.
		/// </summary>
		public string RecentPeerAddress { get; set; }
		
		public DeviceInterface(int udp_port)
		{
			this.udp_port = udp_port;
			SearchType = SearchType.Broadcast;
		}
		
		/// <summary>
		/// Recreates the socket bound to BindingAddress on port 0, so the OS picks a free local
		/// port. The 1000 ms timeouts make a blocking Receive throw instead of hanging. Returns
		/// false when the address is missing or unparsable or when binding fails.
		/// </summary>
		public bool Open()
		{
			try
			{
				// Drops any socket left from an earlier call, so a repeated Open starts from a
				// fresh socket.
				Close();
				
				udp = new UdpClient(new IPEndPoint(IPAddress.Parse(BindingAddress), 0));
				udp.Client.ReceiveTimeout = 1000;
				udp.Client.SendTimeout = 1000;
				
				return true;
			}
			catch { };
			
			udp?.Dispose();
			udp = null;
			
			return false;
		}
		
		public void Close()
		{
			if (udp != null)
			{
				udp.Close();
				udp.Dispose();
				udp = null;
			}
		}
		
		public async Task<bool> Send(byte[] buffer, int count)
		{
			try
			{
				string ip = (SearchType == SearchType.Broadcast) ? IPAddress.Broadcast.ToString() : TargetAddress;
				
				await udp.SendAsync(buffer, count, ip, udp_port);
				
				return true;
			}
			catch { };
			
			return false;
		}
		
		/// <summary>
		/// Runs the blocking Receive on a worker thread and copies at most count bytes; the rest of
		/// a longer datagram is dropped. A timeout or a closed socket is caught and reported as 0
		/// bytes, which WaitPacket treats as the end of input.
		/// </summary>
		public async Task<int> Read(byte[] buffer, int count)
		{
			int read_cnt = 0;
			// Placeholder only, because Receive overwrites ep with the actual sender.
			IPEndPoint ep = new IPEndPoint(IPAddress.Parse(BindingAddress), udp_port);
			
			await Task.Run(() => { try
			{
				if (udp != null)
				{
					byte[] receive = udp.Receive(ref ep);
					RecentPeerAddress = ep.Address.ToString();
					int length = Math.Min(count, receive.Length);
					
					Array.Copy(receive, buffer, length);
					
					read_cnt = length;
				}
			}
			catch
			{
				read_cnt = 0;
			} });
			
			return read_cnt;
		}
		
		private async Task<bool> SendPacket(byte cmd)
		{
			return await SendPacket(cmd, null, null, 0);
		}
		
		private async Task<bool> SendPacket(byte cmd, byte[] mac)
		{
			return await SendPacket(cmd, mac, null, 0);
		}
		
		private async Task<bool> SendPacket(byte cmd, byte[] mac, byte data)
		{
			return await SendPacket(cmd, mac, new byte[1] { data }, 1);
		}
		
		/// <summary>
		/// Frame layout is STX1, STX2, a little-endian length, srcType, cmd, a 6-byte MAC, data,
		/// checksum and ETX. The length counts srcType through data, so a command with no data
		/// gives length 8 and a 14-byte frame.
		/// </summary>
		private async Task<bool> SendPacket(byte cmd, byte[] mac, byte[] data, int data_length)
		{
			byte[] packet = new byte[BUFFER_SIZE];
			int   length  = 0;

			packet[length++] = STX1;
			packet[length++] = STX2;

			int packet_length = 1 + 1 + MAC_ADDRESS_SIZE + data_length; // srcType(1) + cmd(1) + macAddr(6) + data

			packet[length++] = (byte)(packet_length & 0xFF);
			packet[length++] = (byte)((packet_length >> 8) & 0xFF);
			packet[length++] = (byte)(SearchType == SearchType.Broadcast ? 0x01 : 0x00);
			packet[length++] = cmd;

			// A null MAC is sent as six zero bytes; a MAC that is passed in must hold at least six
			// bytes, or Array.Copy throws.
			if (mac != null)
			{
				Array.Copy(mac, 0, packet, length, MAC_ADDRESS_SIZE);
				length += MAC_ADDRESS_SIZE;
			}
			else
			{
				for (int i = 0; i < MAC_ADDRESS_SIZE; i++)
				{
					packet[length++] = 0x00;
				}
			}

			if (data != null)
			{
				Array.Copy(data, 0, packet, length, data_length);
				length += data_length;
			}

		   // Byte-wrapping sum from srcType (index 4) through the last data byte, the same span
		   // that WaitPacket sums; for example, the bytes 0x01 and 0xFF give 0x00.
		   byte cksum = 0;

		   for (int i = 4; i < length; ++i)
				cksum += packet[i];

			packet[length++] = cksum;
			packet[length++] = ETX;

			return await Send(packet, length);
		}

		/// <summary>
		/// Feeds received datagrams byte by byte through a state machine, and step carries over
		/// between datagrams, so one frame may span several. It stops when Read returns 0 or once
		/// 1000 ms have passed; a datagram read after that point is discarded unparsed. Frames with
		/// a bad checksum, a missing ETX, fewer than 8 body bytes or another command are skipped,
		/// and scanning continues.
		/// </summary>
		private async Task<(bool, byte[], byte[])> WaitPacket(byte cmd)
		{
			byte[] buffer = new byte[BUFFER_SIZE];
			byte[] data   = new byte[BUFFER_SIZE];

			int step = 0;

			ushort required_data_length = 0;

			int cnt = 0;              // 정보 수신 개수 / Number of received messages
			byte cksum = 0x00;           // 체크섬 / Checksum

			Stopwatch sw = new Stopwatch();

			sw.Restart();

			while (true)
			{
				int read_cnt = await Read(buffer, buffer.Length);

				if (read_cnt == 0 || sw.ElapsedMilliseconds >= 1000)
				{
					break;
				}

				Console.WriteLine("rx : " + read_cnt);

				for (int i = 0; i < read_cnt; i++)
				{
					byte rxd = buffer[i];

					if (step == 0)
					{
						if (rxd == STX1)
						{
							cnt = 0;
							cksum = 0x00;
							step++;
						}
					}
					else if (step == 1)
					{
						if (rxd == STX2)
						{
							step++;
						}
						else
						{
							step = 0;
						}
					}
					else if (step == 2)
					{
						// Steps 2 and 3 assemble the little-endian body length. A value of zero or
						// one larger than the buffer restarts the search for STX1.
						required_data_length = rxd;
						step++;
					}
					else if (step == 3)
					{
						required_data_length |= (ushort)((rxd << 8) & 0xFF00);

						if (required_data_length == 0 || required_data_length > data.Length)
						{
							step = 0;
						}
						else
						{
							step++;
						}
					}
					else if (step == 4)
					{
						// Collects the body (srcType, cmd, MAC, payload) and sums it for
						// comparison with the checksum byte that follows.
						data[cnt++] = rxd;
						cksum += rxd;

						if (cnt == required_data_length)
						{
							step++;
						}
					}
					else if (step == 5)
					{
						if (rxd == cksum)
						{
							step++;
						}
						else
						{
							step = 0;
						}
					}
					else if (step == 6)
					{
						if (rxd == ETX)
						{
							// Body byte 0 is the source type, byte 1 the command and bytes 2 to 7
							// the MAC. The rest is payload, returned as null when empty.
							if (cnt >= 8 && (data[1] == cmd))
							{
								byte[] mac = new byte[MAC_ADDRESS_SIZE];

								Array.Copy(data, 2, mac, 0, MAC_ADDRESS_SIZE);

								int data_length = cnt - 8;

								byte[] payload = null;

								if (data_length > 0)
								{
									payload = new byte[data_length];

									Array.Copy(data, 8, payload, 0, data_length);
								}

								return (true, mac, payload);
							}
						}

						step = 0;
					}
				}
			}

			sw.Stop();

			return (false, null, null);
		}

		/// <summary>
		/// Sends a reset with an all-zero MAC field and reports Success once any reply with the
		/// same command arrives.
		/// </summary>
		public async Task<CommResult> DeviceReset()
		{
			if (!Open())
			{
				return CommResult.FailedOpen;
			}
			
			if (!await SendPacket(CMD_DEVICE_RESET))
			{
				Close();
				
				return CommResult.FailedSend;
			}
			
			(bool recv, _, _) = await WaitPacket(CMD_DEVICE_RESET);
			
			Close();
			
			if (!recv)
			{
				return CommResult.NotResponse;
			}
			
			return CommResult.Success;
		}
		
		/// <summary>
		/// Follows the same open, send, wait and close sequence, but addresses the given MAC.
		/// </summary>
		public async Task<CommResult> SaveAndReset(byte[] mac)
		{
			if (!Open())
			{
				return CommResult.FailedOpen;
			}
			
			if (!await SendPacket(CMD_SAVE_AND_RESET, mac))
			{
				Close();
				
				return CommResult.FailedSend;
			}
			
			(bool recv, _, _) = await WaitPacket(CMD_SAVE_AND_RESET);
			
			Close();
			
			if (!recv)
			{
				return CommResult.NotResponse;
			}
			
			return CommResult.Success;
		}
		
		/// <summary>
		/// Keeps collecting system replies until timeout ms have passed, adding one DeviceConfig
		/// for each reply that parses, with its MAC and sender address. Unicast mode stops after
		/// the first device. It returns Success even when no device answered, so callers must check
		/// the list. The last WaitPacket call can run past timeout by up to its own wait.
		/// </summary>
		public async Task<CommResult> Search(ObservableCollection<DeviceConfig> device_list, int timeout)
		{
			if (!Open())
			{
				return CommResult.FailedOpen;
			}
	
			if (!await SendPacket(CMD_GET_SYSTEM))
			{
				Close();
				
				return CommResult.FailedSend;
			}
			
			Stopwatch sw = new Stopwatch();
			
			sw.Restart();
			
			do
			{
				(bool recv, byte[] mac, byte[] payload) = await WaitPacket(CMD_GET_SYSTEM);
				
				if (recv)
				{
					DeviceConfig config = new DeviceConfig();
					
					if (config.SystemInfo.Parse(payload, 0))
					{
						Array.Copy(mac, config.ActualMacAddress, MAC_ADDRESS_SIZE);
						// RecentPeerAddress still holds the sender of the datagram that completed
						// this reply.
						config.ActualIpAddress = RecentPeerAddress;
						
						device_list.Add(config);
						
						if (SearchType == SearchType.Unicast)
						{
							break;
						}
					}
				}
			} while (sw.ElapsedMilliseconds <= timeout);
			
			sw.Stop();
			
			Close();
			
			return CommResult.Success;
		}

		/// <summary>
		/// Data is a zero version value written by Functions.Insert, followed by the system bytes.
		/// Invalid system data returns before any socket is opened. A nonzero first reply byte maps
		/// to FailedExecute.
		/// </summary>
		public async Task<CommResult> SetSystemInfo(SystemInfo system, byte[] mac, int timeout)
		{
			byte[] buffer = new byte[BUFFER_SIZE];
			int   length  = 0;
			
			uint version = 0;
				
			Functions.Insert(buffer, ref length, version, true);
			
			byte[] systemBytes = system.ToBytes();
			
			if (systemBytes == null)
			{
				return CommResult.InvalidConfigureData;
			}
			
			for (int i = 0; i < systemBytes.Length; i++)
			{
				buffer[length++] = systemBytes[i];
			}

			if (!Open())
			{
				return CommResult.FailedOpen;
			}
			
			if (!await SendPacket(CMD_SET_SYSTEM, mac, buffer, length))
			{
				Close();
				
				return CommResult.FailedSend;
			}
			
			(bool recv, _, byte[] payload) = await WaitPacket(CMD_SET_SYSTEM);
			
			Close();
			
			if (!recv)
			{
				return CommResult.NotResponse;
			}
			
			if (payload[0] != 0x00)
			{
				return CommResult.FailedExecute;
			}
			
			return CommResult.Success;
		}

		public async Task<(CommResult, GateConfig)> GetGateConfig(byte[] mac, int channel, int timeout)
		{
			if (!Open())
			{
				return (CommResult.FailedOpen, null);
			}
			
			// Only the low byte of channel is sent.
			if (!await SendPacket(CMD_GET_GATE, mac, (byte)channel))
			{
				Close();
				
				return (CommResult.FailedSend, null);
			}
			
			(bool recv, _, byte[] payload) = await WaitPacket(CMD_GET_GATE);
			
			Close();
			
			if (!recv)
			{
				return (CommResult.NotResponse, null);
			}
			
			GateConfig gate = new GateConfig();
			
			if (!gate.Parse(payload, 0))
			{
				return (CommResult.InvalidResponse, null);
			}
			
			return (CommResult.Success, gate);
		}
		
		/// <summary>
		/// Data is the channel byte followed by the gate bytes. As in SetSystemInfo, a nonzero
		/// first reply byte maps to FailedExecute.
		/// </summary>
		public async Task<CommResult> SetGateConfig(GateConfig gate, byte[] mac, int channel, int timeout)
		{
			byte[] buffer = new byte[BUFFER_SIZE];
			int   length  = 0;
			
			byte[] gateBytes = gate.ToBytes();
			
			if (gateBytes == null)
			{
				return CommResult.InvalidConfigureData;
			}
			
			buffer[length++] = (byte)channel;
			
			for (int i = 0; i < gateBytes.Length; i++)
			{
				buffer[length++] = gateBytes[i];
			}
			
			if (!Open())
			{
				return CommResult.FailedOpen;
			}
			
			if (!await SendPacket(CMD_SET_GATE, mac, buffer, length))
			{
				Close();
				
				return CommResult.FailedSend;
			}
			
			(bool recv, _, byte[] payload) = await WaitPacket(CMD_SET_GATE);
			
			Close();
			
			if (!recv)
			{
				return CommResult.NotResponse;
			}
			
			if (payload[0] != 0x00)
			{
				return CommResult.FailedExecute;
			}
			
			return CommResult.Success;
		}
		
		/// <summary>
		/// The reply payload starts with a route count, followed by that many entries parsed back
		/// to back through a shared index. One bad entry fails the whole table.
		/// </summary>
		public async Task<(CommResult, List<RouteTable>)> GetRouteTable(byte[] mac, int timeout)
		{
			if (!Open())
			{
				return (CommResult.FailedOpen, null);
			}
			
			if (!await SendPacket(CMD_GET_ROUTE, mac))
			{
				Close();
				
				return (CommResult.FailedSend, null);
			}
			
			(bool recv, _, byte[] payload) = await WaitPacket(CMD_GET_ROUTE);
			
			Close();
			
			if (!recv)
			{
				return (CommResult.NotResponse, null);
			}
			
			List<RouteTable> routeList = new List<RouteTable>();
			
			int index = 0;
			
			int route_count = payload[index++];
			
			for (int i = 0; i < route_count; i++)
			{
				RouteTable route = new RouteTable();
				
				if (!route.Parse(payload, ref index))
				{
					return (CommResult.InvalidResponse, null);
				}
				
				routeList.Add(route);
			}
			
			return (CommResult.Success, routeList);
		}
		
		/// <summary>
		/// Mirrors GetRouteTable: one count byte, then each route's bytes in list order. Any reply
		/// carrying this command counts as success, and its payload is not inspected.
		/// </summary>
		public async Task<CommResult> SetRouteTable(List<RouteTable> route, byte[] mac, int timeout)
		{
			byte[] buffer = new byte[BUFFER_SIZE];
			int   length  = 0;
			
			buffer[length++] = (byte)route.Count;
			
			for (int i = 0; i < route.Count; i++)
			{
				byte[] routeBytes = route[i].ToBytes();
				
				Array.Copy(routeBytes, 0, buffer, length, routeBytes.Length);
				length += routeBytes.Length;
			}
			
			if (!Open())
			{
				return CommResult.FailedOpen;
			}
			
			if (!await SendPacket(CMD_SET_ROUTE, mac, buffer, length))
			{
				Close();
				
				return CommResult.FailedSend;
			}
			
			(bool recv, _, _) = await WaitPacket(CMD_SET_ROUTE);
			
			Close();
			
			if (!recv)
			{
				return CommResult.NotResponse;
			}
			
			return CommResult.Success;
		}
		
		/// <summary>
		/// Parses the reply payload from offset 0 into a DeviceStatus.
		/// </summary>
		public async Task<(CommResult, DeviceStatus)> GetDeviceStatus(byte[] mac, int timeout)
		{
			if (!Open())
			{
				return (CommResult.FailedOpen, null);
			}
			
			if (!await SendPacket(CMD_GET_STATUS, mac))
			{
				Close();
				
				return (CommResult.FailedSend, null);
			}
			
			(bool recv, _, byte[] payload) = await WaitPacket(CMD_GET_STATUS);
			
			Close();
			
			if (!recv)
			{
				return (CommResult.NotResponse, null);
			}
			
			DeviceStatus status = new DeviceStatus();
			
			if (!status.Parse(payload, 0))
			{
				return (CommResult.InvalidResponse, null);
			}
			
			return (CommResult.Success, status);
		}
		
		/// <summary>
		/// Announces the total firmware size as a 32-bit value, ahead of the chunks that
		/// SendFirmwareData streams.
		/// </summary>
		public async Task<CommResult> ReadyFirmwareUpdate(byte[] mac, int firm_size, int timeout)
		{
			byte[] buffer = new byte[BUFFER_SIZE];
			int   length  = 0;
			
			if (!Open())
			{
				return CommResult.FailedOpen;
			}

			Functions.Insert(buffer, ref length, (uint)firm_size, true);

			if (!await SendPacket(CMD_READY_FIRM, mac, buffer, length))
			{
				return CommResult.FailedSend;
			}
			
			(bool recv, _, _) = await WaitPacket(CMD_READY_FIRM);

			if (!recv)
			{
				return CommResult.NotResponse;
			}

			Close();
			
			return CommResult.Success;
		}

		/// <summary>
		/// Streams the image in chunks of at most 1024 bytes, each prefixed by its start address
		/// and size and acknowledged before the next is sent. For 2500 bytes that gives 1024 bytes
		/// at 0, 1024 at 1024 and 452 at 2048. An empty image still sends one zero-size chunk,
		/// because the loop tests its condition after sending.
		/// </summary>
		public async Task<CommResult> SendFirmwareData(byte[] mac, byte[] firm_data, int timeout)
		{
			byte[] tx = new byte[BUFFER_SIZE];
			int   length = 0;
			int   addr = 0;
			
			// FailedSendFirm means no error yet; it becomes Success only if the loop ends without
			// a break.
			CommResult result = CommResult.FailedSendFirm;

			if (!Open())
			{
				return CommResult.FailedOpen;
			}

			do
			{
				ushort size = (ushort)Math.Min(firm_data.Length - addr, 1024);

				length = 0;

				Functions.Insert(tx, ref length, (uint)addr, true);
				Functions.Insert(tx, ref length, size, true);

				Array.Copy(firm_data, addr, tx, length, size);

				length += size;
				addr   += size;

				if (!await SendPacket(CMD_SEND_FIRM, mac, tx, length))
				{
					result = CommResult.FailedSend;
					
					break;
				}
				
				(bool recv, _, _) = await WaitPacket(CMD_SEND_FIRM);
				
				if (!recv)
				{
					result = CommResult.NotResponse;
					
					break;
				}
			} while (addr < firm_data.Length);

			if (result == CommResult.FailedSendFirm)
			{
				result = CommResult.Success;
			}

			Close();

			return result;
		}

		/// <summary>
		/// Sends the image length and a 16-bit wrapping sum of all its bytes; for example, the
		/// bytes FF FF 02 sum to 0x0200. A nonzero first reply byte maps to FailedUpdateFirm.
		/// </summary>
		public async Task<CommResult> FinishFirmwareUpdate(byte[] mac, byte[] firm_data, int timeout)
		{
			byte[] buffer = new byte[BUFFER_SIZE];
			int   length = 0;
			ushort checksum = 0;

			for (int i = 0; i < firm_data.Length; i++)
			{
				checksum += firm_data[i];
			}

			Functions.Insert(buffer, ref length, (uint)firm_data.Length, true);
			Functions.Insert(buffer, ref length, checksum, true);

			if (!Open())
			{
				return CommResult.FailedOpen;
			}
			
			if (!await SendPacket(CMD_FIN_FIRM, mac, buffer, length))
			{
				Close();
				
				return CommResult.FailedSend;
			}
			
			(bool recv, _, byte[] payload) = await WaitPacket(CMD_FIN_FIRM);
			
			Close();
			
			if (!recv)
			{
				return CommResult.NotResponse;
			}
			
			if (payload[0] != 0x00)
			{
				return CommResult.FailedUpdateFirm;
			}

			return CommResult.Success;
		}
	}
}
