using System.Collections.Generic;
using rhyme;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The battle effects EeL_btl_n* to EeL_btl_z*.
	/// </summary>
	[Collection("Host")]
	public class BattleNToZTests
	{
		[Theory]
		[InlineData("EeL_btl_range_atkup_01")]
		[InlineData("EeL_btl_range_defdown_01")]
		[InlineData("EeL_btl_range_defup_01")]
		[InlineData("EeL_btl_range_fire_01")]
		[InlineData("EeL_btl_range_heal_01")]
		[InlineData("EeL_btl_range_tornado_01")]
		[InlineData("EeL_btl_restart_01")]
		[InlineData("EeL_btl_restart_02")]
		[InlineData("EeL_btl_restart_03")]
		[InlineData("EeL_btl_shot_fire_01")]
		[InlineData("EeL_btl_shot_hana_01")]
		[InlineData("EeL_btl_shot_normal_01")]
		[InlineData("EeL_btl_shot_tornado_01")]
		[InlineData("EeL_btl_skill_atkup_01")]
		[InlineData("EeL_btl_skill_defup_01")]
		[InlineData("EeL_btl_skill_defup_02")]
		[InlineData("EeL_btl_skill_heal_01")]
		[InlineData("EeL_btl_slot_double_01")]
		[InlineData("EeL_btl_slot_rool_01")]
		[InlineData("EeL_btl_start_01")]
		[InlineData("EeL_btl_start_02")]
		[InlineData("EeL_btl_taiman_start_01")]
		[InlineData("EeL_btl_tap_01")]
		[InlineData("EeL_btl_team_end_01")]
		[InlineData("EeL_btl_team_levelup_01")]
		public void PlaysToItsEnd(string name)
		{
			Plays.ToItsEnd(name);
		}

		/// <summary>
		/// A layer's object index, not its O() case, picks its texture: in these effects built-in sprites come
		/// first in the object list, so O(0) of tap_01 is object 1, O(2) of team_end_01 object 14, O(4) of
		/// team_levelup_01 object 5.
		/// </summary>
		[Theory]
		[InlineData("EeL_btl_tap_01", "EeL_btl_tap_01p0", "ef_text_m")]
		[InlineData("EeL_btl_team_end_01", "EeL_btl_team_end_01p2", "ef_smoke_a")]
		[InlineData("EeL_btl_team_levelup_01", "EeL_btl_team_levelup_01p4", "ef_text_l")]
		public void LayerDrawsWithItsObjectsTexture(string name, string layer, string texture)
		{
			var fx = Player.EffectPlayer.Create(Player.Effects.Find(name));
			var drawn = new HashSet<string>();
			for (int ii = 0; ii < 600 && !fx.IsEnd(); ii++) {
				Host.Step(Player.EffectPlayer.FrameTime);
				foreach (var plug in Player.EffectPlayer.Plugs((rymFXScript)fx)) {
					foreach (var o in plug.objects) {
						if (o.GetType().Name != layer) {
							continue;
						}
						foreach (var call in Graphics.drawn) {
							if (call.mesh == o.m_mesh) {
								drawn.Add(call.material.mainTexture.name);
							}
						}
					}
				}
			}
			Host.Reset();
			Assert.Equal(new[] { texture }, drawn);
		}

		/// <summary>
		/// A layer that emits once every 200 frames starts its particle at the lag behind the current frame, not
		/// an interval older: the particle lives and draws.
		/// </summary>
		[Theory]
		[InlineData("EeL_btl_team_end_01", "EeL_btl_team_end_01p6")]
		[InlineData("EeL_btl_taiman_start_01", "EeL_btl_taiman_start_01p7")]
		public void ALateEmissionStartsAtItsLag(string name, string layer)
		{
			var fx = (rymFXScript)Player.EffectPlayer.Create(Player.Effects.Find(name));
			int quads = 0;
			for (int ii = 0; ii < 600 && !fx.IsEnd(); ii++) {
				Host.Step(Player.EffectPlayer.FrameTime);
				foreach (var plug in Player.EffectPlayer.Plugs(fx)) {
					if (System.Array.Exists(plug.objects, o => o.GetType().Name == layer)) {
						quads += Player.EffectPlayer.Drawn(plug).quads;
					}
				}
			}
			Host.Reset();
			Assert.True(quads > 0, layer + " drew nothing");
		}
	}
}
