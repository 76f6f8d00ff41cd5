/*
 * Tests for the web view component, the Amber and Android bridges, and the Android intent helper.
 * Each web view test resets Host, adds a WebViewObject to a new GameObject and steps one frame so
 * its start-up runs. It then reads what the plugin recorded from WebViewPlugin.views, keyed by the
 * GameObject's name, which is why each test uses its own name. The Collection("Host") attribute
 * keeps these tests from running in parallel with the other classes in that collection, which
 * share Host's static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using android.content;
using com.unity3d.player;
using com.Company.ProductName;
using jp.dratalia.amber;
using net.gree.unitywebview;

namespace Tests
{
	[Collection("Host")]
	public class BridgeTests
	{
		/// <summary>
		/// One frame's elapsed time, passed to each Host.Step.
		/// </summary>
		const float FRAME = 1 / 60f;

		// A file the web view stand-in reads for real, as a file: address.
		static string Page(string text)
		{
			// A new GUID per call gives every page its own file, so tests never read each other's
			// pages.
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html");
			File.WriteAllText(path, text);
			return new Uri(path).AbsoluteUri;
		}

		static GameObject Node(string name, Transform parent, Vector3 pos)
		{
			GameObject go = new GameObject(name);
			go.transform.parent = parent;
			go.transform.localPosition = pos;
			return go;
		}

		/// <summary>
		/// Both cases expect the same numbers, so the offsets of Root and of the node named after
		/// the stop value are left out. x is 10 + 5.9 = 15.9, cut to 15. y is -(20 + 100) = -120.
		/// The width 640.7 is cut to 640.
		/// </summary>
		[Theory]
		[InlineData("Anchor")]
		[InlineData("Camera")]
		public void WebView_initialize_sizes_places_and_loads(string stop)
		{
			Host.Reset();
			GameObject root = Node("Root", null, new Vector3(1000, 1000, 0));
			GameObject anchor = Node(stop, root.transform, new Vector3(500, 500, 0));
			GameObject panel = Node("Panel", anchor.transform, new Vector3(10, 20, 7));
			GameObject go = Node("View" + stop, panel.transform, new Vector3(5.9f, 100, 3));
			go.transform.localScale = new Vector3(640.7f, 480, 1);
			// AddComponent sends Awake before m_url is set, so the URL is only read during the
			// Step below.
			WebViewObject view = go.AddComponent<WebViewObject>();
			view.m_url = Page("<p>hi</p>");
			List<string> finished = new List<string>();
			view.setDidFinishLoadEvent(finished.Add);

			Host.Step(FRAME);

			WebViewPlugin plugin = WebViewPlugin.views[go.name];
			Assert.Equal(new[] { 640, 480, 15, -120 }, new[] { plugin.width, plugin.height, plugin.x, plugin.y });
			Assert.True(plugin.visible);
			Assert.Equal("<p>hi</p>", plugin.page);
			Assert.Equal(new[] { view.m_url }, finished);
		}

		[Fact]
		public async Task WebView_posts_a_body_evaluates_js_and_reports_load_errors()
		{
			Host.Reset();
			WebViewObject view = new GameObject("ViewPost").AddComponent<WebViewObject>();
			List<string> finished = new List<string>(), errors = new List<string>();
			view.setDidFinishLoadEvent(finished.Add);
			view.setDidLoadErrorEvent(errors.Add);
			Host.Step(FRAME);
			WebViewPlugin plugin = WebViewPlugin.views["ViewPost"];

			// Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
			// that HttpListener can take that port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/form";
			probe.Stop();
			using (HttpListener server = new HttpListener()) {
				server.Prefixes.Add(url + "/");
				server.Start();
				// GetContext blocks until a request arrives, so the server runs on a worker task
				// while this thread calls LoadURL.
				Task<string> received = Task.Run(() => {
					HttpListenerContext ctx = server.GetContext();
					string got = ctx.Request.HttpMethod + " " + new StreamReader(ctx.Request.InputStream).ReadToEnd();
					byte[] answer = System.Text.Encoding.UTF8.GetBytes("thanks");
					ctx.Response.OutputStream.Write(answer, 0, answer.Length);
					ctx.Response.Close();
					return got;
				});
				// Passing a body to LoadURL is expected to send a POST carrying that body.
				view.LoadURL(url, "a=1&b=2");
				Assert.Equal("POST a=1&b=2", await received);
			}
			Assert.Equal("thanks", plugin.page);

			view.EvaluateJS("go()");
			Assert.Equal(new[] { "go()" }, plugin.scripts);

			// Neither of these two loads is expected to reach finished, and both are counted in
			// errors. The about:blank entry comes from the load during the first Step, when no
			// m_url was set.
			view.LoadURL("file:///nonexistent/page.html");
			view.LoadURL("https://example.com/");
			Assert.Equal(new[] { "about:blank", url }, finished);
			Assert.Equal(2, errors.Count);
		}

		[Fact]
		public void WebView_sends_typed_text_one_character_a_frame_and_one_key_a_frame()
		{
			Host.Reset();
			new GameObject("ViewKeys").AddComponent<WebViewObject>();
			Host.Step(FRAME);
			WebViewPlugin plugin = WebViewPlugin.views["ViewKeys"];

			// Fed text arrives one character per Step, and a third Step adds nothing once the
			// queue is empty.
			Input.Feed("ab");
			Host.Step(FRAME);
			Assert.Equal("a", plugin.text);
			Host.Step(FRAME);
			Assert.Equal("ab", plugin.text);
			Host.Step(FRAME);
			Assert.Equal("ab", plugin.text);

			// The Escape queued behind LeftArrow is expected to leave the keyboard open. Only the
			// Escape fed alone, further down, closes it.
			Input.Feed("", KeyCode.LeftArrow, KeyCode.Escape);	// one special key a frame, in order
			Host.Step(FRAME);
			Input.Feed("", KeyCode.Backspace);
			Host.Step(FRAME);
			Input.Feed("", KeyCode.RightArrow);
			Host.Step(FRAME);
			Assert.Equal(new[] { 21, 67, 22 }, plugin.keys);
			Assert.False(plugin.keyboardClosed);
			Input.Feed("", KeyCode.Escape);
			Host.Step(FRAME);
			Assert.True(plugin.keyboardClosed);
		}

		[Fact]
		public void WebView_set_replaces_and_add_appends_handlers()
		{
			Host.Reset();
			WebViewObject view = new GameObject("ViewHandlers").AddComponent<WebViewObject>();
			List<string> calls = new List<string>();
			// a and b both fire on the load during the first Step. The later set call drops them
			// both, so LoadURL fires only c.
			view.setDidFinishLoadEvent(u => calls.Add("a"));
			view.addDidFinishLoadEvent(u => calls.Add("b"));
			Host.Step(FRAME);
			view.setDidFinishLoadEvent(u => calls.Add("c"));
			view.LoadURL("about:blank");
			Assert.Equal(new[] { "a", "b", "c" }, calls);
		}

		[Fact]
		public void AmberBridge_listener_receives_the_registration_id()
		{
			Host.Reset();
			AmberBridge amber = new GameObject("Amber").AddComponent<AmberBridge>();
			Host.Step(FRAME);
			string got = null;
			amber.getGCMRegister("1234", id => got = id);
			Assert.False(string.IsNullOrEmpty(got));
			Assert.Equal(AmbPushNoticePlugin.registrationId, got);
		}

		[Fact]
		public void AndroidBridge_reports_the_device_and_the_battery_it_received()
		{
			// These settings are static, so the finally block restores them for the other tests.
			string version = AndroidSettings.versionName, carrier = AndroidSettings.carrier;
			AndroidSettings.versionName = "2.3.4";
			AndroidSettings.carrier = "Test Carrier";
			try {
				INativeBridge bridge = new AndroidBridge();
				Assert.True(bridge.initialize());
				// The battery reads 0 until receiveBattery is called.
				Assert.Equal(0f, bridge.getBattery());
				bridge.receiveBattery(0.42f);
				Assert.Equal(0.42f, bridge.getBattery());
				Assert.Equal(DeviceInfo.getNetwork(), bridge.getNetwork());
				Assert.Equal("Test Carrier", bridge.getMobileCarrier());
				Assert.Equal("2.3.4", bridge.getBundleVersion());
				Assert.Equal(AndroidSettings.packageName, bridge.getApplicationName());
			} finally {
				AndroidSettings.versionName = version;
				AndroidSettings.carrier = carrier;
			}
		}

		[Theory]
		[InlineData(null, "https://play.google.com/store/apps/details?id=jp.dratalia.iemitsu&ah=ew9Bu5teRR0H2wZYLGO5sKLFe1w")]
		[InlineData("https://localhost/news", "https://localhost/news")]
		public void AndroidIntent_sendUrl_starts_a_VIEW_intent(string url, string expected)
		{
			// A null case calls the overload without arguments, which is expected to open its
			// fixed address.
			if (url == null) {
				AndroidIntent.sendUrl();
			} else {
				AndroidIntent.sendUrl(url);
			}
			List<Intent> started = UnityPlayer.currentActivity.started;
			// Only the last started intent is checked, so intents left by earlier tests do not
			// matter.
			Intent intent = started[started.Count - 1];
			Assert.Equal("android.intent.action.VIEW", intent.action);
			Assert.Equal(expected, intent.data.ToString());
		}
	}
}
