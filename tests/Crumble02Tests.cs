/*
 * Runs each crumble02 effect through Plays.ToItsEnd. A second theory checks that the km04 effects
 * draw the quads of their child objects. Those draws are found as calls whose mesh belongs to no
 * object held by any plug.
 */
using System.Linq;
using rhyme;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The crumble02 effects (EeL_btl_crumble02_*).
	/// </summary>
	[Collection("Host")]
	public class Crumble02Tests
	{
		[Theory]
		[InlineData("EeL_btl_crumble02_km01_a02")]
		[InlineData("EeL_btl_crumble02_km01_a03")]
		[InlineData("EeL_btl_crumble02_km01_a04")]
		[InlineData("EeL_btl_crumble02_km01_a05")]
		[InlineData("EeL_btl_crumble02_km02_a02")]
		[InlineData("EeL_btl_crumble02_km02_a03")]
		[InlineData("EeL_btl_crumble02_km02_a04")]
		[InlineData("EeL_btl_crumble02_km02_a05")]
		[InlineData("EeL_btl_crumble02_km02_a06")]
		[InlineData("EeL_btl_crumble02_km03_a02")]
		[InlineData("EeL_btl_crumble02_km03_a03")]
		[InlineData("EeL_btl_crumble02_km03_a04")]
		[InlineData("EeL_btl_crumble02_km03_a05")]
		[InlineData("EeL_btl_crumble02_km03_a06")]
		[InlineData("EeL_btl_crumble02_km04_a02")]
		[InlineData("EeL_btl_crumble02_km04_a03")]
		[InlineData("EeL_btl_crumble02_km04_a04")]
		[InlineData("EeL_btl_crumble02_km04_a05")]
		[InlineData("EeL_btl_crumble02_km05_a02")]
		[InlineData("EeL_btl_crumble02_km05_a03")]
		[InlineData("EeL_btl_crumble02_km05_a04")]
		[InlineData("EeL_btl_crumble02_km05_a05")]
		[InlineData("EeL_btl_crumble02_km06_a02")]
		[InlineData("EeL_btl_crumble02_km06_a03")]
		[InlineData("EeL_btl_crumble02_km06_a04")]
		[InlineData("EeL_btl_crumble02_km06_a05")]
		[InlineData("EeL_btl_crumble02_km06_a06")]
		[InlineData("EeL_btl_crumble02_km07_a02")]
		[InlineData("EeL_btl_crumble02_km07_a03")]
		public void PlaysToItsEnd(string name)
		{
			Plays.ToItsEnd(name);
		}

		/// <summary>
		/// Layer 1 of the km04 effects takes layer 2 as its child object: the child's quads are
		/// drawn from the child sample's own mesh, which no plug holds.
		/// </summary>
		[Theory]
		[InlineData("EeL_btl_crumble02_km04_a02")]
		[InlineData("EeL_btl_crumble02_km04_a03")]
		[InlineData("EeL_btl_crumble02_km04_a04")]
		[InlineData("EeL_btl_crumble02_km04_a05")]
		public void ParentDrawsItsChildObjects(string name)
		{
			var fx = (rymFXScript)Player.EffectPlayer.Create(Player.Effects.Find(name));
			int child_quads = 0;
			// Runs a fixed 120 steps and, unlike the other runs, does not stop when the effect
			// ends.
			for (int ii = 0; ii < 120; ii++) {
				Host.Step(Player.EffectPlayer.FrameTime);
				// The set of plug meshes is rebuilt after every step, so any draw outside it is
				// counted as a child draw.
				var meshes = Player.EffectPlayer.Plugs(fx).SelectMany(p => p.objects).Select(o => o.m_mesh).ToList();
				foreach (var call in Graphics.drawn.Where(c => !meshes.Contains(c.mesh))) {
					var v = call.vertices;
					// The jj + 3 bound skips a trailing group of fewer than four vertices.
					for (int jj = 0; jj + 3 < v.Length; jj += 4) {
						// A quad counts only if its first three corners span an area. For corners
						// (0,0,0), (1,0,0), (0,1,0), the cross product is (0,0,1), whose squared
						// length is 1. A quad collapsed to one point gives 0.
						if (Vector3.Cross(v[jj + 1] - v[jj], v[jj + 2] - v[jj]).sqrMagnitude > 0.0f) {
							child_quads++;
						}
					}
				}
			}
			// Resetting before the assert keeps a failure from leaving objects behind for the next
			// test.
			Host.Reset();
			Assert.True(child_quads > 0, name + " drew no quad of its child objects");
		}
	}
}
