// Console start of the BRAVANIX gateway stand-in: BravanixDevice.exe <bind address> <udp port> <gate count>
using System;
using System.Net;
using System.Threading;

namespace BravanixDevice
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.WriteLine("usage: BravanixDevice.exe <bind address> <udp port> <gate count>");
				return;
			}
			
			Gateway gateway = new Gateway(IPAddress.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]));
			gateway.Start();
			
			Console.WriteLine("BRAVANIX stand-in listening on {0}:{1}", args[0], gateway.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
