// Plain stand-ins for the game's device-info and mobile-carrier Java plugins (not the real
// thing): the network state is this machine's (System.Net.NetworkInformation), the carrier comes
// from AndroidSettings.
using System.Net.NetworkInformation;

namespace com.Company.ProductName
{
	public class DeviceInfo
	{
		public static bool initialized;
		// The level the plugin's battery message carries; the host hands it to receiveBattery.
		public static float battery = 1.0f;

		public static bool initialize()
		{
			initialized = true;
			return true;
		}

		// The active network as Android's ConnectivityManager types it: -1 none, 0 mobile, 1 wifi,
		// 9 ethernet (the first interface that is up, loopback left out).
		public static int getNetwork()
		{
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
				if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) {
					continue;
				}
				switch (ni.NetworkInterfaceType) {
				case NetworkInterfaceType.Wireless80211:
					return 1;
				case NetworkInterfaceType.Ppp:
				case NetworkInterfaceType.Wwanpp:
				case NetworkInterfaceType.Wwanpp2:
					return 0;
				default:
					return 9;
				}
			}
			return -1;
		}
	}
}

namespace com.dratalia.mobilecarrier
{
	public class MobileCarrier
	{
		public static string getMobileCarrier()
		{
			return AndroidSettings.carrier;
		}
	}
}
