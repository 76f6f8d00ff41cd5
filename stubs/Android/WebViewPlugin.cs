// A plain stand-in for the unity-webview Java plugin net.gree.unitywebview.WebViewPlugin (not
// the real thing, no web engine): it keeps what it is told and answers each load through the
// GameObject it was given: cbDidFinishLoad with the address, or cbDidLoadError for an address it
// cannot read. It reads a local file, or an http server on this machine, for real; no other host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using com.unity3d.player;

namespace net.gree.unitywebview
{
	public class WebViewPlugin
	{
		// Each view by the GameObject name it was given at Init.
		public static Dictionary<string, WebViewPlugin> views = new Dictionary<string, WebViewPlugin>();
		public static int cacheCleared;
		static HttpClient s_http = new HttpClient();

		public string gameObject;
		public string url;
		public string body;
		public string page;			// what the last load read
		public List<string> scripts = new List<string>();	// "javascript:" loads
		public int width, height, x, y;
		public int[] margins;
		public bool visible;
		public List<int> keys = new List<int>();
		public string text = "";
		public bool keyboardClosed;
		public bool destroyed;

		public void Init(string gameObject)
		{
			this.gameObject = gameObject;
			views[gameObject] = this;
		}

		public void LoadURL(string url)
		{
			LoadURL(url, null);
		}

		public void LoadURL(string url, string body)
		{
			if (url.StartsWith("javascript:")) {
				scripts.Add(url.Substring("javascript:".Length));
				return;
			}
			this.url = url;
			this.body = body;
			string error = Read(url, body, out page);
			if (error == null) {
				UnityPlayer.UnitySendMessage(gameObject, "cbDidFinishLoad", url);
			} else {
				UnityPlayer.UnitySendMessage(gameObject, "cbDidLoadError", url + ": " + error);
			}
		}

		public void SetSize(int w, int h)
		{
			width = w;
			height = h;
		}

		public void SetPosition(int x, int y)
		{
			this.x = x;
			this.y = y;
		}

		public void SetMargins(int left, int top, int right, int bottom)
		{
			margins = new int[] { left, top, right, bottom };
		}

		public void SetVisibility(bool v)
		{
			visible = v;
		}

		public void PushKeyEvent(int keyCode)
		{
			keys.Add(keyCode);
		}

		public void PushStrKeyEvent(string s)
		{
			text += s;
		}

		public void CloseKeyboard()
		{
			keyboardClosed = true;
		}

		public void Destroy()
		{
			destroyed = true;
		}

		public static void clearCache()
		{
			cacheCleared++;
		}

		// Returns null and the page, or why the address cannot be read.
		static string Read(string url, string body, out string page)
		{
			page = null;
			if (url == "about:blank") {
				page = "";
				return null;
			}
			Uri uri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) {
				return "not an address";
			}
			try {
				if (uri.IsFile) {
					page = File.ReadAllText(uri.LocalPath);
					return null;
				}
				if ((uri.Scheme != "http" && uri.Scheme != "https") || !IsThisMachine(uri.Host)) {
					return "not a file or a server on this machine";
				}
				HttpResponseMessage res = body == null
					? s_http.GetAsync(uri).GetAwaiter().GetResult()
					: s_http.PostAsync(uri, new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded")).GetAwaiter().GetResult();
				if (!res.IsSuccessStatusCode) {
					return "HTTP " + (int)res.StatusCode;
				}
				page = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				return null;
			} catch (Exception e) {
				return e.Message;
			}
		}

		static bool IsThisMachine(string host)
		{
			IPAddress ip;
			if (IPAddress.TryParse(host.Trim('[', ']'), out ip)) {
				return IPAddress.IsLoopback(ip);
			}
			return host == "localhost" || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
		}
	}
}
