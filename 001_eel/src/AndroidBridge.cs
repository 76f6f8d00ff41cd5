/*
 * Implements INativeBridge on Android by calling static Java methods and reading package data
 * through the current activity's application context. The battery level is never queried here:
 * getBattery returns the last value pushed in through receiveBattery, and 0 until the first push.
 */
using UnityEngine;
using System.Net.NetworkInformation;

public class AndroidBridge : INativeBridge {
	private float m_battery_level = 0.0f;

	public bool initialize()
	{
		AndroidJavaClass deviceInfo = new AndroidJavaClass("com.Company.ProductName.DeviceInfo");
		return deviceInfo.CallStatic<bool>("initialize");
	}
	
	public float getBattery()
	{
		return m_battery_level;
	}
	
	public int getNetwork()
	{
		AndroidJavaClass plugin = new AndroidJavaClass("com.Company.ProductName.DeviceInfo");
		// Network state comes back as an integer code whose meaning is defined on the Java side.
		return plugin.CallStatic<int>("getNetwork");
	}
	
	public void receiveBattery(float battery_level)
	{
		m_battery_level = battery_level;
	}
	
	public void receiveNetwork(string message)
	{
	}

	public string getMobileCarrier()
	{
		AndroidJavaClass plugin = new AndroidJavaClass("com.dratalia.mobilecarrier.MobileCarrier");
		return plugin.CallStatic<string>("getMobileCarrier");
	}

	public string getBundleVersion()
	{
		string version = string.Empty;
		AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
		// Reads the versionName of this app's own package, found by its package name, with the
		// GET_ACTIVITIES flag read from PackageManager at run time.
		AndroidJavaObject activityAppObject = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity").Call<AndroidJavaObject>("getApplicationContext");
		AndroidJavaObject packageManager = activityAppObject.Call<AndroidJavaObject>("getPackageManager");
		AndroidJavaObject packageInfo = packageManager.Call<AndroidJavaObject>("getPackageInfo", activityAppObject.Call<string>("getPackageName"), packageManager.GetStatic<int>("GET_ACTIVITIES"));
		version = packageInfo.Get<string>("versionName");
		return version;
	}

	public string getApplicationName()
	{
		string id = string.Empty;
		AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
		AndroidJavaObject activityAppObject = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity").Call<AndroidJavaObject>("getApplicationContext");
		// Returns the package identifier, not the display label.
		id = activityAppObject.Call<string>("getPackageName");
		return id;
	}
}
