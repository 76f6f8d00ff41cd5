using System.Collections.Generic;
using System.Linq;
using rhyme;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The battle effects EeL_btl_a* to EeL_btl_m* (crumble aside).
	/// </summary>
	[Collection("Host")]
	public class BattleAToMTests
	{
		[Theory]
		[InlineData("EeL_btl_attack_able_01")]
		[InlineData("EeL_btl_aura_01")]
		[InlineData("EeL_btl_bakuso_end_01")]
		[InlineData("EeL_btl_bakuso_start_01")]
		[InlineData("EeL_btl_bike_smoke_01")]
		[InlineData("EeL_btl_bike_spark_01")]
		[InlineData("EeL_btl_blueturn_01")]
		[InlineData("EeL_btl_bokosuka_01")]
		[InlineData("EeL_btl_boss_10101054")]
		[InlineData("EeL_btl_boss_10102054")]
		[InlineData("EeL_btl_boss_10103032")]
		[InlineData("EeL_btl_boss_10103054")]
		[InlineData("EeL_btl_boss_10104042")]
		[InlineData("EeL_btl_boss_10105042")]
		[InlineData("EeL_btl_boss_10106042")]
		[InlineData("EeL_btl_boss_10107062")]
		[InlineData("EeL_btl_boss_10108052")]
		[InlineData("EeL_btl_bp_blue_01")]
		[InlineData("EeL_btl_bp_red_01")]
		[InlineData("EeL_btl_clear_01")]
		[InlineData("EeL_btl_damage_gokon_01")]
		[InlineData("EeL_btl_damage_hana_01")]
		[InlineData("EeL_btl_hit_atkdown_01")]
		[InlineData("EeL_btl_hit_atkup_01")]
		[InlineData("EeL_btl_hit_defdown_03")]
		[InlineData("EeL_btl_hit_defup_01")]
		[InlineData("EeL_btl_hit_heal_01")]
		[InlineData("EeL_btl_hit_kiai_01")]
		[InlineData("EeL_btl_hpbox_03")]
		[InlineData("EeL_btl_hpbox_04")]
		[InlineData("EeL_btl_item_get_01")]
		[InlineData("EeL_btl_item_get_02")]
		[InlineData("EeL_btl_meteor_gokon_01")]
		public void PlaysToItsEnd(string name)
		{
			Plays.ToItsEnd(name);
		}

		// Layers that take their object index from a holder (ID, m_plug_type) draw with the texture of
		// the record that created them (description object list: O(3)->6, O(4)->7, O(8)->12, O(9)->13).
		[Theory]
		[InlineData("EeL_btl_bakuso_start_01p3", "ef_flare_a")]
		[InlineData("EeL_btl_bakuso_start_01p4", "ef_fire_a")]
		[InlineData("EeL_btl_bakuso_start_01p8", "ef_flare_a")]
		[InlineData("EeL_btl_bakuso_start_01p9", "ef_fire_a")]
		public void LayerDrawsWithItsOwnRecordsTexture(string layer, string texture)
		{
			int calls = 0;
			Run("EeL_btl_bakuso_start_01", fx => {
				foreach (var (plug, o) in Layers(fx, layer)) {
					foreach (var call in Calls(o)) {
						Assert.Equal(texture, call.material.mainTexture.name);
						calls++;
					}
				}
			});
			Assert.True(calls > 0, layer + " drew nothing");
		}

		// The flares of bakuso_start_01 (p3, p8, p13, p18) store their emit position and rotation, as
		// the fires beside them (p4, p9, p14, p19) do: once the effect is moved, flares already out
		// stay where they were emitted.
		[Theory]
		[InlineData("EeL_btl_bakuso_start_01p3")]
		[InlineData("EeL_btl_bakuso_start_01p8")]
		[InlineData("EeL_btl_bakuso_start_01p13")]
		[InlineData("EeL_btl_bakuso_start_01p18")]
		public void FlaresStayWhereTheyWereEmitted(string layer)
		{
			int quads = 0;
			Vector3 at = Vector3.zero;
			bool moved = false;
			Run("EeL_btl_bakuso_start_01", fx => {
				foreach (var (plug, o) in Layers(fx, layer)) {
					if (((rymFXParticle2Base)o).m_active_num == 0) {
						continue;
					}
					if (plug.IsEnable(fx.GetCurFrame())) {
						at = plug.transform.position;
					} else if (!moved) {
						fx.transform.position += new Vector3(1.0f, 0.0f, 0.0f);
						moved = true;
					} else {
						foreach (var call in Calls(o)) {
							for (int q = 0; q < call.vertices.Length; q += 4) {
								var v = call.vertices;
								if (v[q] == v[q + 3]) {
									continue;
								}
								var c = call.matrix.MultiplyPoint3x4((v[q] + v[q + 1] + v[q + 2] + v[q + 3]) * 0.25f);
								Assert.True((c - at).magnitude < 0.01f, "flare at " + c + ", emitted at " + at);
								quads++;
							}
						}
					}
				}
			});
			Assert.True(quads > 0, layer + " drew nothing after the move");
		}

		// Speed of p15's sparks eases from w0 (2 to 6 units a frame) to 0 over a life of at most 50
		// frames, so a spark ends within 40 + 6*50*2/3 = 240 plug-scaled units of the emitter.
		[Fact]
		public void SparksTravelByElapsedTime()
		{
			int quads = 0;
			Run("EeL_btl_bakuso_start_01", fx => {
				foreach (var (plug, o) in Layers(fx, "EeL_btl_bakuso_start_01p15")) {
					foreach (var call in Calls(o)) {
						for (int q = 0; q < call.vertices.Length; q += 4) {
							var v = call.vertices;
							var c = (v[q] + v[q + 1] + v[q + 2] + v[q + 3]) * 0.25f;
							Assert.True(c.magnitude <= 240.0f * plug.transform.lossyScale.x, "spark at " + c);
							quads++;
						}
					}
				}
			});
			Assert.True(quads > 0);
		}

		// blueturn_01p3 marks a plug scale of one with float.MaxValue and must then leave its drift
		// unscaled: every vertex it draws stays finite.
		[Fact]
		public void UnitScaleMarkIsNotAppliedAsAScale()
		{
			int vertices = 0;
			Run("EeL_btl_blueturn_01", fx => {
				foreach (var call in Graphics.drawn) {
					foreach (var v in call.vertices) {
						Assert.True(float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z), "vertex " + v);
						vertices++;
					}
				}
			});
			Assert.True(vertices > 0);
		}

		// The objects of the effect that are of the layer class, each with its plug.
		static IEnumerable<(zenderiaFXPlug plug, rymFXObject o)> Layers(rymFXScript fx, string layer)
		{
			return Player.EffectPlayer.Plugs(fx).SelectMany(p => p.objects.Where(o => o.GetType().Name == layer).Select(o => (p, o)));
		}

		// This step's draw calls of the object's mesh.
		static IEnumerable<Graphics.DrawCall> Calls(rymFXObject o)
		{
			return Graphics.drawn.Where(c => c.mesh == o.m_mesh);
		}

		// Plays the effect as the Player does, calling check after each step.
		static void Run(string name, System.Action<rymFXScript> check)
		{
			var fx = (rymFXScript)Player.EffectPlayer.Create(Player.Effects.Find(name));
			for (int ii = 0; ii < 3600 && !fx.IsEnd(); ii++) {
				Host.Step(Player.EffectPlayer.FrameTime);
				check(fx);
			}
			Host.Reset();
		}
	}
}
