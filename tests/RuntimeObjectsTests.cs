using System.Collections.Generic;
using System.Linq;
using rhyme;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The runtime's particle objects (rymFXParticle2Base and friends), each rule through a real layer.
	/// </summary>
	[Collection("Host")]
	public class RuntimeObjectsTests
	{
		const float Frame = 1.0f / 60.0f;

		// Camera and effect as the host sets them up; the effect starts on the first step.
		static rymFXScript Start(string name, Vector3 pos, float scale, Vector3 cam_pos)
		{
			Host.Reset();
			var cam = new GameObject("Main Camera");
			cam.AddComponent<Camera>();
			cam.transform.position = cam_pos;
			cam.transform.rotation = Quaternion.LookRotation(pos - cam_pos, Vector3.up);
			var go = new GameObject(name);
			go.transform.position = pos;
			go.transform.localScale = new Vector3(scale, scale, scale);
			return (rymFXScript)go.AddComponent(Player.Effects.Find(name));
		}

		static rymFXParticle2Base Layer(rymFXScript fx, string class_name)
		{
			return Player.EffectPlayer.Plugs(fx).SelectMany(p => p.objects).OfType<rymFXParticle2Base>().First(o => o.GetType().Name == class_name);
		}

		// The live (not collapsed) quads of a vertex array, as their 4 vertices.
		static List<Vector3[]> Quads(Vector3[] v)
		{
			var quads = new List<Vector3[]>();
			for (int ii = 0; ii + 3 < v.Length; ii += 4) {
				if (v[ii] != v[ii + 1] || v[ii] != v[ii + 2]) {
					quads.Add(new[] { v[ii], v[ii + 1], v[ii + 2], v[ii + 3] });
				}
			}
			return quads;
		}

		static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f)
		{
			Assert.True((expected - actual).magnitude <= tolerance, "expected " + expected + " got " + actual);
		}

		// Default layer (a layer class with no code of its own): one quad on its node while the plug is enabled,
		// laid out LB, RB, LT, RT along the node's right and up axes, centred on the node; collapsed once disabled.
		[Fact]
		public void DefaultLayerDrawsOneQuadOnItsNodeLaidOutLbRbLtRt()
		{
			var fx = Start("EeL_btl_damage_hana_01", new Vector3(1, 2, 0), 1, new Vector3(0, 0, -10));
			bool seen = false;
			for (int ii = 0; ii < 40 && !fx.IsEnd(); ii++) {
				Host.Step(Frame);
				var layer = Layer(fx, "EeL_btl_damage_hana_01p4");
				var plug = layer.m_plug;
				var quads = Quads(layer.m_verts);
				if (!plug.IsEnable(fx.GetCurFrame())) {
					Assert.Empty(quads);
					Assert.Equal(0u, layer.m_active_num);
					continue;
				}
				seen = true;
				Assert.Single(quads);
				var q = quads[0];
				Vector3 right = (q[1] - q[0]) * 0.5f, up = (q[2] - q[0]) * 0.5f;
				Near(q[3] - q[2], q[1] - q[0]);
				Near(q[3] - q[1], q[2] - q[0]);
				Near(Vector3.zero, (q[0] + q[3]) * 0.5f);	// relative to the node, which Draw adds
				Assert.True(Vector3.Dot(right.normalized, plug.transform.right) > 0.9999f);
				Assert.True(Vector3.Dot(up.normalized, plug.transform.up) > 0.9999f);
				var call = Graphics.drawn.Single(c => c.mesh == layer.m_mesh);
				Near(plug.transform.position, call.matrix.MultiplyPoint3x4(Vector3.zero), 0.01f);
				Assert.Equal(plug.real_color, call.colors[0]);
			}
			Assert.True(seen);
		}

		// A long frame emits, in one update, what the same time in single frames emits (aura p0: 4 every 2 frames).
		[Fact]
		public void LongFrameCatchesUpEmission()
		{
			var fx = Start("EeL_btl_aura_01", Vector3.zero, 1, new Vector3(0, 0, -10));
			Host.Step(Frame);
			var layer = Layer(fx, "EeL_btl_aura_01p0");
			uint first = layer.m_active_num;
			Host.Step(Frame * 8);
			uint jumped = layer.m_active_num;

			fx = Start("EeL_btl_aura_01", Vector3.zero, 1, new Vector3(0, 0, -10));
			for (int ii = 0; ii < 9; ii++) {
				Host.Step(Frame);
			}
			layer = Layer(fx, "EeL_btl_aura_01p0");
			Assert.Equal(4u, first);
			Assert.Equal(20u, jumped);
			Assert.Equal(layer.m_active_num, jumped);
		}

		// A scaled emitter (local mode) scales particle offsets as well as quad sizes, so the whole layer scales;
		// at unit scale (world mode) offsets are taken as they are.
		[Fact]
		public void ScaledEmitterScalesParticleOffsetsAndSizes()
		{
			var positions = new List<Vector3[]>();
			foreach (float scale in new[] { 1.0f, 2.0f }) {
				var fx = Start("EeL_btl_damage_hana_01", Vector3.zero, scale, new Vector3(0, 0, -20));
				for (int ii = 0; ii < 5; ii++) {
					Host.Step(Frame);
				}
				var layer = Layer(fx, "EeL_btl_damage_hana_01p0");
				positions.Add((Vector3[])layer.m_verts.Clone());
			}
			Assert.NotEmpty(Quads(positions[0]));
			for (int ii = 0; ii < positions[0].Length; ii++) {
				Near(positions[0][ii] * 2.0f, positions[1][ii]);
			}
		}

		// Billboards (hana p0 uses Rot2VecBB) face the camera wherever it stands.
		[Fact]
		public void BillboardQuadsFaceTheCamera()
		{
			var cam_pos = new Vector3(6, 4, -7);
			var fx = Start("EeL_btl_damage_hana_01", Vector3.zero, 1, cam_pos);
			for (int ii = 0; ii < 3; ii++) {
				Host.Step(Frame);
			}
			var layer = Layer(fx, "EeL_btl_damage_hana_01p0");
			var cam_forward = Camera.main.transform.forward;
			var quads = Quads(layer.m_verts);
			Assert.NotEmpty(quads);
			foreach (var q in quads) {
				var normal = Vector3.Cross(q[1] - q[0], q[2] - q[0]).normalized;
				Assert.True(Vector3.Dot(normal, cam_forward) > 0.9999f, "normal " + normal + " camera " + cam_forward);
			}
		}

		// hana p0's particle carries petals (child sample p1, texture ef_petal_a): they are drawn, in their own
		// mesh, around the parent particle, away from the emitter.
		[Fact]
		public void ChildSamplesAreDrawnAtTheirParentParticle()
		{
			var emitter = new Vector3(3, 1, 0);
			var fx = Start("EeL_btl_damage_hana_01", emitter, 1, new Vector3(0, 0, -10));
			for (int ii = 0; ii < 4; ii++) {
				Host.Step(Frame);
			}
			var layer = Layer(fx, "EeL_btl_damage_hana_01p0");
			var parent = Quads(layer.m_verts).Single();
			var parent_call = Graphics.drawn.Single(c => c.mesh == layer.m_mesh);
			var parent_pos = parent_call.matrix.MultiplyPoint3x4((parent[0] + parent[3]) * 0.5f);
			Assert.True((parent_pos - emitter).magnitude > 1.0f);
			var petals = Graphics.drawn.Single(c => c.material.mainTexture != null && c.material.mainTexture.name == "ef_petal_a");
			Assert.NotSame(layer.m_mesh, petals.mesh);
			var quads = Quads(petals.vertices);
			Assert.NotEmpty(quads);
			foreach (var q in quads) {
				var pos = petals.matrix.MultiplyPoint3x4((q[0] + q[3]) * 0.5f);
				Assert.True((pos - parent_pos).magnitude < 1.0f, "petal at " + pos + ", parent at " + parent_pos);
			}
		}

		// A layer's material takes the texture of its object index: loaded by name, or the one a
		// ResourceLoadDelegate handed in (aura p0 is object 0, texture ef_fire_a).
		[Fact]
		public void LayerMaterialUsesItsObjectsTextureOrTheOneHandedIn()
		{
			var handed = new Texture2D(1, 1);
			foreach (bool delegated in new[] { false, true }) {
				if (delegated) {
					zenderiaFXManager.ResourceLoadDelegate = work => {
						work.textures[0] = handed;
						work.fx.ResourceLoadComplete();
					};
				}
				try {
					var fx = Start("EeL_btl_aura_01", Vector3.zero, 1, new Vector3(0, 0, -10));
					Host.Step(Frame);
					var layer = Layer(fx, "EeL_btl_aura_01p0");
					var call = Graphics.drawn.First(c => c.mesh == layer.m_mesh);
					if (delegated) {
						Assert.Same(handed, call.material.mainTexture);
					} else {
						Assert.Equal("ef_fire_a", call.material.mainTexture.name);
					}
				} finally {
					zenderiaFXManager.ResourceLoadDelegate = null;
				}
			}
		}

		// Layers pass the same variable as out and ref: GetRotate(out p, ref p).
		[Fact]
		public void MatrixRotatesInPlaceAsTheQuaternionDoes()
		{
			var q = Quaternion.Euler(40, -70, 125);
			var m = default(rymMatrix3x3);
			m.FromQuaternion(ref q);
			var v = new Vector3(0.3f, -2.0f, 1.5f);
			var expected = q * v;
			m.GetRotate(out v, ref v);
			Near(expected, v);
			Vector3 w;
			m.GetRotate(out w, 0.3f, -2.0f, 1.5f);
			Near(expected, w);
		}

		// Ranges layers rely on: [0,1), [0,max) also for max < 0, [-r,r), GetUInt(n) hitting every case 0..n-1.
		[Fact]
		public void RandomValuesStayInTheirRanges()
		{
			var rand = new zenderiaXorShift();
			var hits = new int[6];
			float low = 1, high = -1;
			for (int ii = 0; ii < 20000; ii++) {
				float f = rand.GetFloat();
				Assert.InRange(f, 0.0f, 0.99999994f);
				float neg = rand.GetFloat(-0.5f);
				Assert.True(neg <= 0.0f && neg > -0.5f);
				float s = rand.GetFloatSymmetry();
				Assert.True(s >= -1.0f && s < 1.0f);
				low = Mathf.Min(low, s);
				high = Mathf.Max(high, s);
				float r = rand.GetFloatSymmetry(8.0f);
				Assert.True(r >= -8.0f && r < 8.0f);
				uint u = rand.GetUInt(6);
				Assert.InRange(u, 0u, 5u);
				hits[u]++;
			}
			Assert.All(hits, h => Assert.True(h > 0));
			Assert.True(low < -0.99f && high > 0.99f);
		}
	}
}
