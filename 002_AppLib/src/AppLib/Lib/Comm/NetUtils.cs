/*
 * Holds the configuration key names that communication providers read from ConfigParams, resolves
 * server names to IP addresses, and keeps a registry that maps provider names to types. The
 * registry is filled with four built-in provider types on the first lookup that finds it empty,
 * and every access to it is serialized by locking the list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO.Ports;
using UtilsLib;

namespace AppLib.Lib.Comm
{
	public static class NetUtils
	{
		public static readonly String cfgProvider = "provider";
		public static readonly String cfgHost = "host";
		public static readonly String cfgPort = "port";
		public static String cfgReceiveBuffer = "receive buffer";

		public static String cfgSerialNumber = "serial number";
		public static String cfgDescription = "description";
		public static String cfgUsbLocation = "usb location";
		public static String cfgUsbLatency = "usb latency";

		public static String cfgComPort = "comport";
		public static String cfgBaudrate = "baudrate";
		public static String cfgStopBits = "stopbits";
		public static String cfgDataBits = "databits";
		public static String cfgParity = "parity";
		public static String cfgHandshake = "handshake";
		public static String cfgRts = "rts";
		public static String cfgDtr = "dtr";

		public static IPAddress[] GetServerIP(string server)
		{
			IPAddress[] ip = null;
			IPAddress addr;

			// A literal address is returned as-is without a DNS query; for a name, the result is
			// null when the lookup yields no addresses.
			if (IPAddress.TryParse(server, out addr))
			{
				ip = new IPAddress[] { addr };
			}
			else
			{
				ip = null;
				IPHostEntry host = Dns.GetHostEntry(server);

				if (host?.AddressList != null && host.AddressList.Length > 0)
					ip = host.AddressList;
			}

			return ip;
		}

		/// <summary>
		/// Keyed by provider name, and also used as the lock object for all access to the registry.
		/// </summary>
		private static SortedList<String, Type> CommInterfaceList = new SortedList<String, Type>();

		public static void RegisterCommInterface(String name, Type type)
		{
			lock (CommInterfaceList)
			{
				// SortedList.Add throws if the name is already registered.
				CommInterfaceList.Add(name, type);
			}
		}

		private static void register_interfaces()
		{
			RegisterCommInterface(CommTcpClient.PROVIDER_NAME, typeof(CommTcpClient));
			RegisterCommInterface(CommSerial.PROVIDER_NAME, typeof(CommSerial));
			RegisterCommInterface(CommFtdi.PROVIDER_NAME, typeof(CommFtdi));
			RegisterCommInterface(CommHid.PROVIDER_NAME, typeof(CommHid));
		}

		public static Type GetCommInterface(StringUtils.ConfigParams cfg)
		{
			// Stays null when the configuration has no provider key or the provider name is not
			// registered.
			Type ret = null;

			if (cfg.ContainsKey(cfgProvider))
			{
				lock (CommInterfaceList)
				{
					// The built-in providers are added only while the list is empty, so any
					// earlier registration keeps them out. The nested lock taken inside
					// RegisterCommInterface is re-entrant, so it does not deadlock.
					if (CommInterfaceList.Count == 0)
						register_interfaces();

					if (CommInterfaceList.ContainsKey(cfg[cfgProvider]))
						ret = CommInterfaceList[cfg[cfgProvider]];
				}
			}

			return ret;
		}
	}
}
