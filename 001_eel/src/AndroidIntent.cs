/*
 * Opens a URL with an Android VIEW intent started from the current Unity activity, so the system
 * picks the handling app; with no argument a fixed store link is used.
 */
using UnityEngine;
using System;
using System.Net.NetworkInformation;

public class AndroidIntent
{
	public static void sendUrl(String url = "https://play.google.com/store/apps/details?id=jp.dratalia.iemitsu&ah=ew9Bu5teRR0H2wZYLGO5sKLFe1w")
	{
		// Each using block releases its Java reference once done.
		using (AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
		using (AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity"))
		using (AndroidJavaClass uriClass = new AndroidJavaClass("android.net.Uri"))
		using (AndroidJavaObject uriObject = uriClass.CallStatic<AndroidJavaObject>("parse", url))
		using (AndroidJavaObject intentObject = new AndroidJavaObject("android.content.Intent", "android.intent.action.VIEW", uriObject)) {
			currentActivity.Call("startActivity", intentObject);
		}
	}
}
