// A plain stand-in for Unity's Input and KeyCode (not the real thing, no keyboard): the host
// feeds the keys pressed and the text typed for the next frame with Feed; they read back during
// that frame only.
using System;

namespace UnityEngine
{
	public enum KeyCode
	{
		Backspace = 8,
		Escape = 27,
		RightArrow = 275,
		LeftArrow = 276,
	}

	public static class Input
	{
		static int s_frame = -1;
		static string s_text = "";
		static KeyCode[] s_keys = new KeyCode[0];

		// Host side: what the next Host.Step sees.
		public static void Feed(string text, params KeyCode[] keys)
		{
			s_frame = Time.frameCount + 1;
			s_text = text;
			s_keys = keys;
		}

		public static string inputString
		{
			get { return Time.frameCount == s_frame ? s_text : ""; }
		}

		public static bool GetKeyDown(KeyCode key)
		{
			return Time.frameCount == s_frame && Array.IndexOf(s_keys, key) >= 0;
		}
	}
}
