// The bridge commands of the Player: each does the host's part (GameObject, component, frames,
// typed text) and the game's, and prints what came back from the plain Android stand-ins.
using System.IO;
using UnityEngine;
using android.content;
using com.unity3d.player;
using com.Company.ProductName;
using net.gree.unitywebview;

namespace Player
{
	public static class Bridges
	{
		/// <summary>
		/// One frame at 60 a second; every bridge command advances the host by this step.
		/// </summary>
		const float FRAME = 1 / 60f;

		/// <summary>
		/// Returns true when args[0] names a bridge command, even when only its usage line is
		/// printed; false (empty args or any other word) leaves the command to the caller.
		/// </summary>
		public static bool Run(string[] args, TextWriter output)
		{
			if (args.Length == 0) {
				return false;
			}
			switch (args[0]) {
			case "webview":
				if (args.Length < 2) {
					output.WriteLine("usage: webview <url> [text]");
					return true;
				}
				// The optional third argument is text typed into the view, one character per
				// frame.
				WebView(args[1], args.Length > 2 ? args[2] : null, output);
				return true;
			case "push":
				if (args.Length < 2) {
					output.WriteLine("usage: push <project-id>");
					return true;
				}
				Push(args[1], output);
				return true;
			case "device":
				Device(output);
				return true;
			case "open-url":
				// With no URL given, the argument-free sendUrl overload is called.
				OpenUrl(args.Length > 1 ? args[1] : null, output);
				return true;
			}
			return false;
		}

		static void WebView(string url, string text, TextWriter output)
		{
			Host.Reset();
			GameObject go = new GameObject("WebViewObject");
			go.transform.localScale = new Vector3(640, 960, 1);
			WebViewObject view = go.AddComponent<WebViewObject>();
			view.m_url = url;
			view.setDidFinishLoadEvent(msg => output.WriteLine("cbDidFinishLoad: " + msg));
			view.setDidLoadErrorEvent(msg => output.WriteLine("cbDidLoadError: " + msg));
			Host.Step(FRAME);		// Start: initialize, which loads m_url
			// The plugin is looked up by the GameObject's name, so this must follow the first
			// step.
			WebViewPlugin plugin = WebViewPlugin.views[go.name];
			output.WriteLine("view: " + plugin.width + "x" + plugin.height + " at (" + plugin.x + ", " + plugin.y + "), visible " + plugin.visible
				+ ", page " + (plugin.page == null ? "none" : plugin.page.Length + " characters"));
			if (text != null) {
				Input.Feed(text);
				// One step per character, printing plugin.text after each; a three-character text
				// gives three lines.
				for (int i = 0; i < text.Length; i++) {
					Host.Step(FRAME);
					output.WriteLine("frame " + Time.frameCount + ": typed \"" + plugin.text + "\"");
				}
			}
			// Unity's Destroy is deferred to the end of the frame, so one more step runs before
			// plugin.destroyed is read.
			Object.Destroy(go);
			Host.Step(FRAME);
			output.WriteLine("view destroyed: " + plugin.destroyed);
		}

		static void Push(string projectId, TextWriter output)
		{
			Host.Reset();
			GameObject go = new GameObject("AmberBridge");
			AmberBridge amber = go.AddComponent<AmberBridge>();
			// The component is stepped once before the request and once after, so a reply sent
			// back as a message can reach it.
			Host.Step(FRAME);
			amber.getGCMRegister(projectId, id => output.WriteLine("registration id: " + id));
			Host.Step(FRAME);
		}

		static void Device(TextWriter output)
		{
			INativeBridge bridge = new AndroidBridge();
			output.WriteLine("initialize: " + bridge.initialize());
			bridge.receiveBattery(DeviceInfo.battery);	// the plugin's battery message, handed on as the host does
			output.WriteLine("battery: " + bridge.getBattery());
			output.WriteLine("network: " + bridge.getNetwork());
			output.WriteLine("carrier: " + bridge.getMobileCarrier());
			output.WriteLine("bundle version: " + bridge.getBundleVersion());
			output.WriteLine("application name: " + bridge.getApplicationName());
		}

		static void OpenUrl(string url, TextWriter output)
		{
			if (url == null) {
				AndroidIntent.sendUrl();
			} else {
				AndroidIntent.sendUrl(url);
			}
			// Reads the last intent the current activity recorded, the one sendUrl just asked to
			// start; with none recorded the index is -1 and this throws.
			Intent intent = UnityPlayer.currentActivity.started[UnityPlayer.currentActivity.started.Count - 1];
			output.WriteLine("startActivity: " + intent.action + " " + intent.data);
		}
	}
}
