/*
 * Checks how effect descriptions are read and how zenderiaFX advances frames, by reading or
 * playing the generated classes in the eel namespace on the Host. The zenderiaFXManager flags,
 * rates, cameras and delegates are static, so every test starts and ends through Clean to keep one
 * test's settings from reaching the next. Read runs a component's IS through reflection, which
 * parses its description without playing it. Play adds a camera and the effect, and each Host.Step
 * of DT then moves the effect one frame. The nested subclasses override IS to change loop frames
 * or scale following after the description is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using rhyme;
using UnityEngine;
using Xunit;

namespace Tests {
	/// <summary>
	/// The effect description reader (rymFXScript, zenderiaFXPlug) and zenderiaFX's frame rules,
	/// through the effects' own descriptions played on the Unity stand-in's Host.
	/// </summary>
	[Collection("Host")]
	public class RuntimeReaderTests : IDisposable {
		/// <summary>
		/// At play rate 1, one step of this length moves the current frame by exactly 1, which the
		/// frame counts in the tests below depend on.
		/// </summary>
		const float DT = 1.0f / 60.0f;
		const string BOSS = "EeL_btl_boss_10103032";	// 300 frames, no loop; one sprite under tracks
		const string REEL = "EeL_slot_reel_stop_01";	// 120 frames, loop 0..120; five sprites

		// Reads a test-made description.
		class Reader : rymFXScript {
			/// <summary>
			/// Gives a test direct access to the protected _init, so a hand-altered description
			/// string can go straight to the parser.
			/// </summary>
			public void Read(string data) {
				_init(data);
			}
		}
		// The reel effect with the loop of zenderiaFX's comment: top 20, last 100.
		class LoopFx : eel.EeL_slot_reel_stop_01 {
			/// <summary>
			/// base.IS() runs first, so these loop frames are assigned after the description has
			/// been read.
			/// </summary>
			protected override void IS() {
				base.IS();
				m_loop_top_frame = 20.0f;
				m_loop_last_frame = 100.0f;
			}
		}
		// The boss effect with its scale not following the parent.
		class OwnScaleFx : eel.EeL_btl_boss_10103032 {
			/// <summary>
			/// Assigned after base.IS(), so it comes after the description's own value.
			/// </summary>
			protected override void IS() {
				base.IS();
				m_extend_scale = false;
			}
		}

		/// <summary>
		/// xUnit builds a new instance for each test and disposes it afterwards, so Clean runs both
		/// before and after every test.
		/// </summary>
		public RuntimeReaderTests() {
			Clean();
		}
		public void Dispose() {
			Clean();
		}
		static void Clean() {
			Host.Reset();
			zenderiaFXManager.MasterStopFlags = 0;
			zenderiaFXManager.MasterPlayRate = 1.0f;
			zenderiaFXManager.MasterCameras = null;
			zenderiaFXManager.TargetCamera = null;
			zenderiaFXManager.QueryDestroyFxDelegate = null;
			zenderiaFXManager.ResourceLoadDelegate = null;
			zenderiaFXManager.InitFxDelegate = null;
			zenderiaFXManager.DestroyFxDelegate = null;
		}

		/// <summary>
		/// Asserts that the class exists, so a missing effect fails with its name instead of a null
		/// reference later on.
		/// </summary>
		static Type Effect(string name) {
			var type = typeof(rymFXScript).Assembly.GetType("eel." + name);
			Assert.True(type != null, name + " is not in the build");
			return type;
		}
		// Runs the component's IS() (its description through _init) without playing it.
		static rymFXScript Read(Type type) {
			var fx = (rymFXScript)new GameObject(type.Name).AddComponent(type);
			// IS is non-public. DoNotWrapExceptions lets a parser exception come through as itself
			// rather than wrapped, so callers see its own type and message.
			typeof(zenderiaFX).GetMethod("IS", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(fx, BindingFlags.DoNotWrapExceptions, null, null, null);
			return fx;
		}
		static rymFXScript Read(string name) {
			return Read(Effect(name));
		}
		// A camera looking at the origin, and the effect there; it starts on the first step.
		static T Play<T>(Type type) where T : Component {
			// A new camera has the identity rotation, so from z = -10 it looks along +z at the
			// origin.
			var camera = new GameObject("camera").AddComponent<Camera>();
			camera.transform.position = new Vector3(0, 0, -10);
			return (T)new GameObject(type.Name).AddComponent(type);
		}
		static rymFXScript Play(string name) {
			return Play<rymFXScript>(Effect(name));
		}
		static void Step(int frames) {
			for (int ii = 0; ii < frames; ii++) {
				Host.Step(DT);
			}
		}
		static string Description(string name) {
			// The generated class keeps its description in the static field B as Base64 text,
			// which ABrokenDescriptionThrows decodes.
			return (string)Effect(name).GetField("B", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
		}

		#region reader

		[Fact]
		public void EveryDescriptionReadsToItsLastByte() {
			var types = typeof(rymFXScript).Assembly.GetTypes()
				.Where(t => t.Namespace == "eel" && t.IsSubclassOf(typeof(rymFXScript)) && !t.IsAbstract).ToList();
			// Failures are collected rather than thrown, so one run names every effect that cannot
			// be read.
			var failed = new List<string>();
			foreach (var type in types) {
				try {
					Assert.NotEmpty(Read(type).GetPlugs());
				} catch (Exception e) {
					failed.Add(type.Name + ": " + e.Message);
				}
			}
			Assert.Empty(failed);
			// A fixed count makes sure the type filter really found the effects, so a shrunken or
			// empty list cannot pass unnoticed.
			Assert.Equal(135, types.Count);
		}

		[Theory]
		[InlineData("cut")]
		[InlineData("extra")]
		[InlineData("lost character")]
		public void ABrokenDescriptionThrows(string fault) {
			string data = Description(BOSS);
			byte[] bytes = Convert.FromBase64String(data);
			if (fault == "cut") {
				// Cut and extra re-encode as valid Base64, so the FormatException has to come from
				// the reader finding bytes missing or left over.
				data = Convert.ToBase64String(bytes, 0, bytes.Length - 1);
			} else if (fault == "extra") {
				data = Convert.ToBase64String(bytes.Concat(new byte[] { 0 }).ToArray());
			} else {
				data = data.Remove(40, 1);
			}
			var reader = new GameObject("reader").AddComponent<Reader>();
			Assert.Throws<FormatException>(() => reader.Read(data));
		}

		[Fact]
		public void WindowsNestInTheParentWindow() {
			// Node 0.2 is (0.15, 1) of 0..100; its child (0.0941, 0.2118) of that is 23..33, not 9..21.
			var node = Read("EeL_item_seikou_02").GetPlugs()[0].children[2];
			// The parent window spans 15..100, which is 85 frames. 15 + 0.0941 * 85 ≈ 23 and 15 +
			// 0.2118 * 85 ≈ 33, so frame_num is 10.
			Assert.Equal(15.0f, node.start, 3);
			Assert.Equal(23.0f, node.children[0].start, 3);
			Assert.Equal(10.0f, node.children[0].frame_num, 3);
		}

		[Fact]
		public void BackReferencesRepeatEarlierEntries() {
			Assert.Equal(new[] { "ef_tire", "ef_tire", "ef_tire", "ef_tire", "ef_tire" }, Read(REEL).GetTextureNames());
			Assert.Equal(new[] { "3", "5c2", "5c2", "5" }, Read("EeL_btl_aura_01").GetShaderNames());
		}

		[Fact]
		public void ReplaceNamesChangeTheNamesRead() {
			var fx = (rymFXScript)new GameObject(REEL).AddComponent(Effect(REEL));
			// The replacement names have to be in place before IS reads the description, so this
			// test builds the component and calls IS itself instead of using Read.
			fx.ReplaceTextureNames = new[] { "", "ef_other" };
			typeof(zenderiaFX).GetMethod("IS", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(fx, null);
			Assert.All(fx.GetTextureNames(), name => Assert.Equal("ef_other", name));
		}

		[Fact]
		public void SoundsTriggerAtTheStartOfTheirNode() {
			var sounds = Read("EeL_btl_team_end_01").GetSoundInfos();
			Assert.Equal(new[] { "se_803", "se_803", "se_803", "se_803", "se_803", "se_800" }, sounds.Select(s => s.name));
			// Each sound's frame is the start frame of its node, rounded because window starts are
			// computed in float.
			Assert.Equal(new[] { 40.0, 50.0, 60.0, 70.0, 80.0, 90.0 }, sounds.Select(s => Math.Round(s.frame, 3)));
			Assert.All(sounds, s => Assert.Equal(1.0f, s.volume));
		}

		[Fact]
		public void TracksAreEvaluatedOverTheWindow() {
			// Root scale keys (0, .04, .08, 1) of 300 frames: (2,2,1) (1,15,1) (1,1,1) (1,1,1).
			// Child: rotation z 0 -> 0.2094 rad over frames 0..24; colour (.25,.25,.25,1) at 24 -> white at 30.
			var fx = Play(BOSS);
			fx.BaseColor = new Color(1.0f, 0.4f, 1.0f, 1.0f);
			Step(6);
			var root = fx.GetPlugs()[0];
			var child = root.children[0];
			// Frame 6 is halfway between key 0 at frame 0 and key .04 at frame 12, so x = 1.5 and
			// y = (2 + 15) / 2 = 8.5.
			Assert.Equal(1.5f, root.transform.localScale.x, 3);
			Assert.Equal(8.5f, root.transform.localScale.y, 3);
			// After 6 of 24 frames the angle is 0.2094 * 6 / 24, and a quaternion's z holds the
			// sine of half that angle.
			Assert.Equal(Mathf.Sin(0.2094f * 6 / 24 / 2), child.transform.localRotation.z, 3);
			Step(21);
			// At frame 27 the colour is halfway from .25 to 1, which is 0.625. BaseColor then
			// scales each channel: r stays 0.625 and g is 0.625 * 0.4 = 0.25.
			Assert.Equal(0.625f, child.real_color.r, 3);
			Assert.Equal(0.25f, child.real_color.g, 3);
			Assert.Equal(1.0f, child.real_color.a, 3);
		}

		[Fact]
		public void UpdateColorIsSetOnTheFirstUpdateAndWhileTheColourChanges() {
			// The child's colour holds from frame 90 to 270, then fades out.
			var fx = Play(BOSS);
			Step(1);
			var child = fx.GetPlugs()[0].children[0];
			Assert.True(child.update_color);
			// At frame 100 the colour is in its hold, so the flag is off. At frame 280 it is
			// fading, so the flag is back on.
			Step(99);
			Assert.False(child.update_color);
			Step(180);
			Assert.True(child.update_color);
		}

		#endregion

		#region playing

		[Theory]
		[InlineData("EeL_btl_boss_10101054")]
		[InlineData("EeL_btl_boss_10102054")]
		[InlineData("EeL_btl_boss_10103032")]
		[InlineData("EeL_btl_boss_10103054")]
		[InlineData("EeL_btl_boss_10104042")]
		[InlineData("EeL_btl_boss_10105042")]
		[InlineData("EeL_btl_boss_10106042")]
		[InlineData("EeL_btl_boss_10107062")]
		[InlineData("EeL_btl_boss_10108052")]
		[InlineData(REEL)]
		public void SpriteEffectsPlayToTheirEndDrawingOverTheirWindows(string name) {
			var fx = Play(name);
			int steps = 0;
			// The 1000-step cap stops an effect that never ends from hanging the test run.
			while (!fx.IsEnd() && steps < 1000) {
				Host.Step(DT);
				steps++;
				// A loop effect is let end after one loop.
				if (steps > fx.GetEndFrame()) {
					fx.LoopEnd = true;
				}
				float cur = fx.GetCurFrame();
				int enabled = Sprites(fx.GetPlugs()).Count(p => p.IsEnable(cur));
				// Every enabled sprite has to be drawn as exactly one quad with area in this step.
				Assert.Equal(enabled, Quads());
			}
			Assert.True(fx.IsEnd());
			Assert.Equal(fx.GetEndFrame(), fx.GetCurFrame());
		}
		// Quads with an area in this step's draw calls.
		static int Quads() {
			int quads = 0;
			foreach (var call in Graphics.drawn) {
				for (int ii = 0; ii + 3 < call.vertices.Length; ii += 4) {
					// A collapsed quad has a zero cross product and is not counted.
					if (Vector3.Cross(call.vertices[ii + 1] - call.vertices[ii], call.vertices[ii + 2] - call.vertices[ii]).sqrMagnitude > 0.0f) {
						quads++;
					}
				}
			}
			return quads;
		}
		/// <summary>
		/// Yields a plug once for each of its objects and then walks its children depth first, so a
		/// plug with two objects counts as two sprites.
		/// </summary>
		static IEnumerable<zenderiaFXPlug> Sprites(IEnumerable<zenderiaFXPlug> plugs) {
			foreach (var plug in plugs) {
				foreach (var obj in plug.objects) {
					yield return plug;
				}
				foreach (var child in Sprites(plug.children)) {
					yield return child;
				}
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void StopFlagsFreezeTheFrame(bool master) {
			var fx = Play(BOSS);
			if (master) {
				zenderiaFXManager.MasterStopFlags = 1;
			} else {
				fx.StopFlags = 1;
			}
			Step(10);
			// Either stop flag on its own keeps the effect on frame 0.
			Assert.Equal(0.0f, fx.GetCurFrame());
			zenderiaFXManager.MasterStopFlags = 0;
			fx.StopFlags = 0;
			// With both flags cleared, one step moves the frame by 1 again.
			Step(1);
			Assert.Equal(1.0f, fx.GetCurFrame(), 3);
		}

		[Theory]
		[InlineData(0.5f, 1.0f, 5.0f)]
		[InlineData(1.0f, 0.5f, 5.0f)]
		[InlineData(2.0f, 1.5f, 30.0f)]
		public void PlayRatesScaleTheFrame(float rate, float master, float frame) {
			var fx = Play(BOSS);
			fx.PlayRate = rate;
			zenderiaFXManager.MasterPlayRate = master;
			Step(10);
			// The two rates multiply: 0.5 * 1 * 10 = 5 and 2 * 1.5 * 10 = 30.
			Assert.Equal(frame, fx.GetCurFrame(), 3);
		}

		[Fact]
		public void WaitHoldsTheFrameUntilItRunsOut() {
			// 0.09 s: steps 1..6 wait (the sixth runs it out), step 7 plays.
			var fx = Play(BOSS);
			fx.Wait = 0.09f;
			Step(6);
			Assert.Equal(0.0f, fx.GetCurFrame());
			// After five steps 5/60 ≈ 0.083 s has passed, which is under 0.09. The sixth step uses
			// up what is left and sets Wait to 0.
			Assert.Equal(0.0f, fx.Wait);
			Step(1);
			Assert.Equal(1.0f, fx.GetCurFrame(), 3);
		}

		[Fact]
		public void ALoopWrapsIntoItsLoopSection() {
			// last 100, top 20, cur 130 -> 50.
			var fx = Play<LoopFx>(typeof(LoopFx));
			// One long step reaches frame 130, which is past last 100, so it wraps to 130 - 100 +
			// 20 = 50.
			Host.Step(130.0f / 60.0f);
			Assert.Equal(50.0f, fx.GetCurFrame(), 3);
			Assert.False(fx.IsEnd());
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void LoopEndLetsALoopEnd(bool loop_end) {
			var fx = Play(REEL);
			fx.LoopEnd = loop_end;
			Step(130);
			Assert.Equal(loop_end, fx.IsEnd());
			// With the loop 0..120, 130 frames wrap to 10. With LoopEnd set, the effect stops at
			// 120 and ends.
			Assert.Equal(loop_end ? 120.0f : 10.0f, fx.GetCurFrame(), 2);
		}

		[Theory]
		[InlineData(false, false)]
		[InlineData(true, false)]
		[InlineData(true, true)]
		public void AnEffectEndsOnItsEndFrameAndAutoDeleteDestroysItUnlessVetoed(bool auto_delete, bool veto) {
			var fx = Play(BOSS);
			fx.AutoDelete = auto_delete;
			if (veto) {
				zenderiaFXManager.QueryDestroyFxDelegate = f => false;
			}
			Step(299);
			Assert.False(fx.IsEnd());
			Step(1);
			bool destroyed = auto_delete && !veto;
			// fx == null is how the test sees whether the effect was destroyed.
			Assert.Equal(destroyed, fx == null);
			if (!destroyed) {
				Assert.True(fx.IsEnd());
				Assert.Equal(300.0f, fx.GetCurFrame());
			}
		}

		[Fact]
		public void AnEffectThatWaitsForItsPlugsEndsWhenTheirParticlesHaveDied() {
			// 30 frames, play mode 2: held on frame 30 while particles live; the plugs' windows end
			// there, so nothing emits any more.
			var fx = Play("EeL_btl_aura_01");
			// After 31 steps the frame is held at 30 instead of ending, because particles are
			// still alive.
			Step(31);
			Assert.Equal(30.0f, fx.GetCurFrame());
			Assert.False(fx.IsEnd());
			Step(100);
			Assert.True(fx.IsEnd());
		}

		[Fact]
		public void AResourceLoadDelegateDefersPlugInitUntilResourceLoadComplete() {
			zenderiaFX.ResourceLoadWork work = null;
			zenderiaFXManager.ResourceLoadDelegate = w => work = w;
			var fx = Play(BOSS);
			Step(3);
			// While loading, the plugs have no transform, the frame stays at 0 and nothing is
			// drawn.
			Assert.True(fx.IsLoading());
			Assert.Single(work.textures);
			Assert.Null(fx.GetPlugs()[0].transform);
			Assert.Equal(0.0f, fx.GetCurFrame());
			Assert.Empty(Graphics.drawn);
			// Completing the load sets up the plugs right away, before the next step.
			work.fx.ResourceLoadComplete();
			Assert.False(fx.IsLoading());
			Assert.NotNull(fx.GetPlugs()[0].transform);
			Step(1);
			Assert.Equal(1.0f, fx.GetCurFrame(), 3);
			// BOSS has a single sprite, so one quad is drawn.
			Assert.Equal(1, Quads());
		}

		[Fact]
		public void AnEffectWhoseScaleDoesNotFollowItsParentKeepsItsOwnScale() {
			var parent = new GameObject("parent");
			var fx = Play<OwnScaleFx>(typeof(OwnScaleFx));
			fx.transform.parent = parent.transform;
			parent.transform.localScale = new Vector3(2, 2, 2);
			Step(2);
			// The parent's scale of 2 is cancelled by a local scale of 0.5, so the effect's world
			// scale stays 1.
			Assert.Equal(new Vector3(0.5f, 0.5f, 0.5f), fx.transform.localScale);
			// Back to scale 1, the compensation is undone.
			parent.transform.localScale = Vector3.one;
			Step(1);
			Assert.Equal(Vector3.one, fx.transform.localScale);
		}

		#endregion
	}
}
