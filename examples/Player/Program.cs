/*
 * Runs the bridge commands first, then list or play; exits 0 on success, 1 when play fails, 2 on
 * bad usage.
 */
using System;
using System.Linq;

namespace Player
{
	/// <summary>
	/// The start: `list`, `play name [frames-between-lines]`, and the bridge commands (Bridges).
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			string cmd = args.Length > 0 ? args[0] : "list";
			// A command the bridges claim never reaches the switch below.
			if (Bridges.Run(args, Console.Out)) {
				return 0;
			}
			switch (cmd) {
			case "list":
				foreach (var e in Effects.All()) {
					Console.WriteLine(e.menu);
				}
				return 0;
			case "play":
				if (args.Length < 2) {
					break;
				}
				int every = args.Length > 2 ? int.Parse(args[2]) : 10;
				var r = EffectPlayer.Play(args[1], log: Console.Out, every: every);
				// Also exits 1 when the effect did not end within the frame limit.
				return r.error == null && r.ended ? 0 : 1;
			}
			Console.Error.WriteLine("usage: list | play <name> [frames-between-lines] | webview <url> [text] | push <project-id> | device | open-url [url]");
			return 2;
		}
	}
}
