using System.Linq;
using rhyme;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Part E: gacha, garage, item, raid and slot effects.
	/// </summary>
	[Collection("Host")]
	public class PartETests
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
	}
}
