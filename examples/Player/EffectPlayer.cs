using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using rhyme;
using UnityEngine;

namespace Player
{
	/// <summary>
	/// The effect components of the game, found by their AddComponentMenu name.
	/// </summary>
	public static class Effects
	{
		public static IEnumerable<(string menu, Type type)> All()
		{
			return typeof(rymFXScript).Assembly.GetTypes()
				.Where(t => !t.IsAbstract && typeof(zenderiaFX).IsAssignableFrom(t))
				.Select(t => (menu: t.GetCustomAttribute<AddComponentMenu>()?.menuName, type: t))
				.Where(e => e.menu != null)
				.OrderBy(e => e.menu, StringComparer.Ordinal);
		}

		/// <summary>
		/// Takes "EeL/name" or "name"; null when no component has that name.
		/// </summary>
		public static Type Find(string name)
		{
			foreach (var e in All()) {
				if (e.menu == name || e.menu == "EeL/" + name || e.type.Name == name) {
					return e.type;
				}
			}
			return null;
		}
	}

	public class PlayResult
	{
		public string name;
		public float endFrame;
		public float lastFrame;
		public bool ended;
		public bool looped;
		public int frames;
		public int quadsWhileEnabled;
		public List<string> sounds = new List<string>();
		public Exception error;
	}

	/// <summary>
	/// Does the host's part for one effect: a camera, a GameObject with the component, frames at 60 a second.
	/// A looping effect plays through one loop, then LoopEnd lets it end.
	/// </summary>
	public static class EffectPlayer
	{
		public const float FrameTime = 1.0f / 60.0f;

		public static PlayResult Play(string name, int maxFrames = 3600, TextWriter log = null, int every = 10, Action<zenderiaFX> setup = null)
		{
			var result = new PlayResult { name = name };
			var type = Effects.Find(name);
			if (type == null) {
				result.error = new ArgumentException("no effect component named " + name);
				if (log != null) {
					log.WriteLine(result.error.Message);
				}
				return result;
			}
			try {
				var fx = Create(type);
				if (setup != null) {
					setup(fx);
				}
				float prev = -1;
				for (int ii = 0; ii < maxFrames && !fx.IsEnd(); ii++) {
					Host.Step(FrameTime);
					result.frames++;
					float cur = fx.GetCurFrame();
					if (fx.IsLoop() && cur < prev) {
						// Wrapped: one loop has run; let it end.
						result.looped = true;
						fx.LoopEnd = true;
					}
					Sounds(fx, prev, cur, result);
					var plugs = Plugs(fx as rymFXScript).ToList();
					foreach (var plug in plugs) {
						if (plug.IsEnable(cur)) {
							result.quadsWhileEnabled += Drawn(plug).quads;
						}
					}
					if (log != null && (result.frames % every == 1 || fx.IsEnd())) {
						log.WriteLine("frame {0:0.##} ended={1}", cur, fx.IsEnd());
						foreach (var plug in plugs) {
							var d = Drawn(plug);
							log.WriteLine("  plug {0} object={1} enabled={2} live={3} quads={4}{5}", plug.name,
								string.Join(",", (plug.objects ?? new rymFXObject[0]).Select(o => o.GetType().Name)),
								plug.IsEnable(cur), Live(plug), d.quads, d.quads > 0 ? " bounds=" + d.bounds : "");
						}
					}
					prev = cur;
				}
				result.ended = fx.IsEnd();
				result.lastFrame = fx.GetCurFrame();
				result.endFrame = fx.GetEndFrame();
			} catch (Exception e) {
				result.error = e;
			}
			if (log != null) {
				log.WriteLine("{0}: {1} at frame {2:0.##} (end frame {3:0.##}) after {4} steps{5}", name,
					result.error != null ? "error " + result.error : result.ended ? "ended" : "did not end",
					result.lastFrame, result.endFrame, result.frames, result.looped ? ", looped once" : "");
				foreach (var s in result.sounds) {
					log.WriteLine("  sound " + s);
				}
			}
			Host.Reset();
			return result;
		}

		/// <summary>
		/// The host's scene: nothing else alive, a camera at (0, 0, -10) looking along +z, and the component on its own
		/// GameObject at the origin; it starts on the first step.
		/// </summary>
		public static zenderiaFX Create(Type type)
		{
			Host.Reset();
			var cam = new GameObject("Main Camera");
			cam.AddComponent<Camera>();
			cam.transform.position = new Vector3(0, 0, -10);
			return (zenderiaFX)new GameObject(type.Name).AddComponent(type);
		}

		/// <summary>
		/// The host plays a cue when the frame passes its trigger frame (across a loop wrap too).
		/// </summary>
		static void Sounds(zenderiaFX fx, float prev, float cur, PlayResult result)
		{
			var infos = fx.GetSoundInfos();
			if (infos == null) {
				return;
			}
			foreach (var info in infos) {
				bool hit = cur >= prev ? (info.frame > prev && info.frame <= cur) : (info.frame > prev || info.frame <= cur);
				if (hit) {
					result.sounds.Add(string.Format("{0} at frame {1:0.##} (volume {2:0.##})", info.name, info.frame, info.volume));
				}
			}
		}

		public static IEnumerable<zenderiaFXPlug> Plugs(rymFXScript fx)
		{
			var stack = new Stack<zenderiaFXPlug>((fx == null ? null : fx.GetPlugs() ?? new zenderiaFXPlug[0]).Reverse());
			while (stack.Count > 0) {
				var plug = stack.Pop();
				yield return plug;
				if (plug.children != null) {
					foreach (var c in plug.children.Reverse()) {
						stack.Push(c);
					}
				}
			}
		}

		static uint Live(zenderiaFXPlug plug)
		{
			uint n = 0;
			foreach (var o in plug.objects ?? new rymFXObject[0]) {
				var p = o as rymFXParticle2Base;
				if (p != null) {
					n += p.m_active_num;
				}
			}
			return n;
		}

		/// <summary>
		/// Quads of this step's draw calls of the plug's objects that have an area, and their bounds in world space.
		/// </summary>
		public static (int quads, Bounds bounds) Drawn(zenderiaFXPlug plug)
		{
			int quads = 0;
			var bounds = new Bounds();
			foreach (var o in plug.objects ?? new rymFXObject[0]) {
				foreach (var call in Graphics.drawn) {
					if (o.m_mesh == null || call.mesh != o.m_mesh || call.vertices == null) {
						continue;
					}
					var v = call.vertices;
					for (int ii = 0; ii + 3 < v.Length; ii += 4) {
						if (Vector3.Cross(v[ii + 1] - v[ii], v[ii + 2] - v[ii]).sqrMagnitude <= 0.0f) {
							continue;
						}
						for (int jj = 0; jj < 4; jj++) {
							var p = call.matrix.MultiplyPoint3x4(v[ii + jj]);
							if (quads == 0 && jj == 0) {
								bounds = new Bounds(p, Vector3.zero);
							} else {
								bounds.Encapsulate(p);
							}
						}
						quads++;
					}
				}
			}
			return (quads, bounds);
		}
	}
}
