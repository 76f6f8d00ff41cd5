// Settings of the plain Android stand-ins in stubs/Android (not a device): what this "device"
// reports for the installed package and the mobile carrier. Hosts and tests may change them.
public static class AndroidSettings
{
	public static string packageName = "com.example.eel";
	public static string versionName = "1.0.0";
	// What an Android emulator reports as its carrier.
	public static string carrier = "Android";
}
