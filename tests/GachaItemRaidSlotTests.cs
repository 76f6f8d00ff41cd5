using System.Linq;
using rhyme;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The gacha, garage, item, raid and slot effects.
	/// </summary>
	[Collection("Host")]
	public class GachaItemRaidSlotTests
	{
		[Theory]
		[InlineData("EeL_gacha_omen_02")]
		[InlineData("EeL_gacha_rare_01")]
		[InlineData("EeL_gacha_start_01")]
		[InlineData("EeL_gacha_superrare_01")]
		[InlineData("EeL_item_compose_02")]
		[InlineData("EeL_item_evolve_02")]
		[InlineData("EeL_item_seikou_01")]
		[InlineData("EeL_item_seikou_02")]
		[InlineData("EeL_raid_bustling_01")]
		[InlineData("EeL_raid_slayeraura_00")]
		[InlineData("EeL_slot_bakuso_01")]
		[InlineData("EeL_slot_light1_01")]
		[InlineData("EeL_slot_light1_02")]
		[InlineData("EeL_slot_mufrer_fire_01")]
		[InlineData("EeL_slot_reel_rool_01")]
		[InlineData("EeL_slot_reel_stop_01")]
		[InlineData("EeL_slot_spark_01")]
		[InlineData("EeL_slot_spark_02")]
		[InlineData("EeL_slot_tamashi_fire_01")]
		public void PlaysToItsEnd(string name)
		{
			Plays.ToItsEnd(name);
		}

		/// <summary>
		/// A layer's base(N) is its object's index in the description (document order), which picks its
		/// shader and texture: each plug object draws with the names of its own record.
		/// (gacha_start_01 and slot_light1_02 hand child objects in between, so their order has gaps.)
		/// </summary>
		[Theory]
		[InlineData("EeL_gacha_omen_02")]
		[InlineData("EeL_gacha_rare_01")]
		[InlineData("EeL_gacha_superrare_01")]
		[InlineData("EeL_item_compose_02")]
		[InlineData("EeL_item_evolve_02")]
		[InlineData("EeL_item_seikou_01")]
		[InlineData("EeL_item_seikou_02")]
		[InlineData("EeL_raid_bustling_01")]
		[InlineData("EeL_raid_slayeraura_00")]
		[InlineData("EeL_slot_bakuso_01")]
		[InlineData("EeL_slot_light1_01")]
		[InlineData("EeL_slot_mufrer_fire_01")]
		[InlineData("EeL_slot_reel_rool_01")]
		[InlineData("EeL_slot_reel_stop_01")]
		[InlineData("EeL_slot_spark_01")]
		[InlineData("EeL_slot_spark_02")]
		[InlineData("EeL_slot_tamashi_fire_01")]
		public void LayersDrawWithTheirOwnRecord(string name)
		{
			var fx = (rymFXScript)Player.EffectPlayer.Create(Player.Effects.Find(name));
			Host.Step(Player.EffectPlayer.FrameTime);
			var objects = Player.EffectPlayer.Plugs(fx).SelectMany(p => p.objects).ToArray();
			var checkedAt = new bool[objects.Length];
			for (int frame = 0; frame < 600 && !fx.IsEnd(); frame++) {
				for (int ii = 0; ii < objects.Length; ii++) {
					foreach (var call in Graphics.drawn.Where(c => c.mesh == objects[ii].m_mesh)) {
						Assert.Equal(fx.GetShaderNames()[ii], call.material.shader.name);
						Assert.Equal(fx.GetTextureNames()[ii], call.material.mainTexture?.name);
						checkedAt[ii] = true;
					}
				}
				Host.Step(Player.EffectPlayer.FrameTime);
			}
			Host.Reset();
			Assert.All(checkedAt, Assert.True);
		}

		// raid_bustling_01p4 picks one of the 2x2 texture's half-size cells per particle: every drawn
		// quad samples whole cells, with its UV corners on the 0.5 grid.
		[Fact]
		public void BustlingQuadsSampleWholeTextureCells()
		{
			int quads = 0;
			var fx = (rymFXScript)Player.EffectPlayer.Create(Player.Effects.Find("EeL_raid_bustling_01"));
			Host.Step(Player.EffectPlayer.FrameTime);
			var layer = Player.EffectPlayer.Plugs(fx).SelectMany(p => p.objects).First(o => o.GetType().Name == "EeL_raid_bustling_01p4");
			for (int frame = 0; frame < 3600 && !fx.IsEnd(); frame++) {
				foreach (var call in Graphics.drawn.Where(c => c.mesh == layer.m_mesh)) {
					var v = call.vertices;
					var uv = call.mesh.uv;
					for (int ii = 0; ii + 3 < v.Length; ii += 4) {
						if (Vector3.Cross(v[ii + 1] - v[ii], v[ii + 2] - v[ii]).sqrMagnitude <= 0) {
							continue;
						}
						for (int jj = ii; jj < ii + 4; jj++) {
							Assert.Equal(0, uv[jj].x * 2 % 1, 3);
							Assert.Equal(0, uv[jj].y * 2 % 1, 3);
						}
						quads++;
					}
				}
				Host.Step(Player.EffectPlayer.FrameTime);
			}
			Host.Reset();
			Assert.True(quads > 0);
		}
	}
}
