/*
 * Runs a short particle burst from one pool of 16 quad slots. Each Update calls E, which spawns
 * one particle per frame and then calls P to age, retire and rebuild every live quad; Update then
 * copies the vertex and UV arrays into the mesh. E and P share the block's slots, its use_count
 * and the m_active_num total, and a slot is free when its frame equals float.MaxValue. Each
 * particle gets a random spin and stretch, grows over its 10-frame life while its tint passes
 * through three color segments, and one random bit mirrors it horizontally.
 */
using UnityEngine;

namespace eel
{
internal class EeL_gacha_omen_02p3 : rhyme.rymFXParticle2Base
{
	 private EeL_gacha_omen_02p3.Block[] m_blocks = new EeL_gacha_omen_02p3.Block[1];

	 public EeL_gacha_omen_02p3() : base(3)
	 {
	 }

	 public override void Init()
	 {
			m_max_ptcl_num = 10;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			// The four UV entries can stay zero because P writes each live quad's UVs on every
			// pass.
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				// Each quad takes four vertices, so a block of 16 slots spans 64 vertices and
				// block i starts at vertex i * 64.
				m_blocks[i] = new EeL_gacha_omen_02p3.Block(i * 64);
			}
	 }

	 public override void Update(Camera camera, float elapsed_frame)
	 {
			// E ends by calling P, so every live quad has been rebuilt when the arrays below are
			// copied; the UVs are copied as well because each particle's flip is written into
			// them.
			this.E(elapsed_frame, m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
			return;
	 }

	 private void E(float elapsed_frame, float cur_frame, bool enable_skip)
	 {
			float time = cur_frame - this.m_plug.start;
			bool is_enable = this.m_plug.IsEnable(cur_frame);
			if (is_enable)
			{
				if (this.CanEmit())
				{
					// m_emit_frame counts down to the next birth and each loop pass adds the
					// one-frame interval: from 0.5 with elapsed_frame 3 it drops to -2.5, spawning
					// particles aged 2.5, 1.5 and 0.5 before it ends at 0.5.
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 position = this.m_plug.transform.position;
						while (this.m_emit_frame <= 0f)
						{
							float abs_frame = time;
							float t = abs_frame / this.m_plug.frame_num;
							// frame is how long ago this birth was due; births older than the
							// 10-frame life are skipped but still use up their interval.
							float frame = -this.m_emit_frame;
							if (frame <= 10f)
							{
								EeL_gacha_omen_02p3.Ptcl ptcl = null;
								// The search checks at most 16 slots, starting from the stored
								// cursor; if none is free, ptcl stays null and this birth is
								// dropped.
								int find_max = 16;
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								while (find_max > 0)
								{
									EeL_gacha_omen_02p3.Block block = this.m_blocks[find_y];
									while (find_x < 16)
									{
										if (block.ptcls[find_x].frame == float.MaxValue)
										{
											ptcl = block.ptcls[find_x];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = find_x + 1;
											this.m_find_y = find_y;
											find_max = 0;
											break;
										}
										find_x++;
										find_max--;
									}
									find_x = 0;
									if (++find_y >= 1)
									{
										find_y = 0;
									}
								}
								this.m_find_x = find_x;
								this.m_find_y = find_y;
								if (ptcl != null)
								{
									// A negative frame marks a newborn. On its first update P
									// flips the sign instead of adding elapsed_frame, so the
									// particle starts at its catch-up age.
									ptcl.frame = -frame;
									ptcl.init_pos = position;
									ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
									// Only the first angle passed to QuaternionZXY is non-zero, so
									// particles differ from one another by a single random
									// rotation.
									float angle = this.m_rand.GetFloatSymmetry(rhyme.rymUtil.PI2);
									rhyme.rymUtil.QuaternionZXY(out ptcl.rot, angle, 0f, 0f);
									float scale_x = 0.75f + this.m_rand.GetFloatSymmetry(0.25f);
									float scale_y = 2.5f + this.m_rand.GetFloatSymmetry(0.5f);
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
									// P reads bit 16 (65536) of these random bits to choose the
									// horizontal UV direction.
									ptcl.unique = this.m_rand.GetUIntMax();
								}
							}
							this.m_emit_frame += 1f;
						}
					}
				}
			}
			this.P(elapsed_frame);
			return;
	 }

	 private void P(float elapsed_frame)
	 {
			Vector3 emit_pos, emit_scale, pos, vx, vy;
			Quaternion emit_rot;
			rhyme.rymMatrix3x3 emit_mtx;
			bool is_scaled = base.GetTRS(out emit_pos, out emit_rot, out emit_scale, out emit_mtx, out pos, out vx, out vy);
			// With zero or negative elapsed_frame the pass only redraws: ages do not advance and
			// nothing expires.
			bool is_update = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color real_color = this.m_plug.real_color;
			Color color = new Color();
			color.a = real_color.a;
			Quaternion rot;
			Vector3 size = new Vector3(1f, 1f, 1f);
			this.m_update_color = true;
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_gacha_omen_02p3.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_gacha_omen_02p3.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int count = block.use_count;
					for (int k = 15; k >= 0; k--)
					{
						EeL_gacha_omen_02p3.Ptcl ptcl = block.ptcls[k];
						if (ptcl.frame != float.MaxValue)
						{
							// k << 2 is k * 4, so slot 3 of block 0 writes vertices 12 to 15.
							int vtx = block.idx_top + (k << 2);
							float frame;
							float t;
							float time;
							if (is_update)
							{
								if (ptcl.frame >= 0f)
								{
									frame = ptcl.frame + elapsed_frame;
									ptcl.frame = frame;
								}
								else
								{
									frame = -ptcl.frame;
									ptcl.frame = frame;
								}
								// Past the 10-frame life the quad is cleared and the slot freed. count
								// holds the live particles left to visit, so the loop stops early
								// once none remain.
								if (ptcl.frame > 10f)
								{
									base.ClearVtx(vtx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									count--;
									if (count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									time = ptcl.frame;
									// t runs from 0 to 1 over the 10-frame life; an age of 5 gives
									// t = 0.5.
									t = time * 0.1f;
								}
							}
							else
							{
								time = ptcl.frame;
								t = time * 0.1f;
							}
							rot = ptcl.rot;
							float t_sq = t * t;
							// Width starts at 0.2 of scale_x and height at scale_y, and both grow
							// with t squared. At t = 0.5, width_rate is 0.4 and height_rate is
							// 1.25, so a particle with scale_y 2.5 is drawn 3.125 tall.
							float width_rate = 0.2f + 0.8f * t_sq;
							float height_rate = 1f + t_sq;
							size.x = ptcl.scale_x * width_rate;
							size.y = ptcl.scale_y * height_rate;
							float u = t;
							float r;
							float g;
							float b;
							// The gradient has three linear pieces, over t 0–0.25, 0.25–0.75 and
							// 0.75–1, each remapped to u from 0 to 1. Each piece starts where the
							// previous one ended: at t = 0.25 the first gives g 0.753425 and b
							// 0.878669, the second piece's starting values.
							if (u < 0.25f)
							{
								u *= 4f;
								r = 1f;
								g = 0.753425f * u;
								b = 1f + -0.121331f * u;
							}
							else if (u < 0.75f)
							{
								u = (u - 0.25f) * 2f;
								r = 1f - u;
								g = 0.753425f + -0.500979f * u;
								b = 0.878669f + 0.121331f * u;
							}
							else
							{
								u = (u - 0.75f) * 4f;
								r = 0f;
								g = 0.252446f + -0.252446f * u;
								b = 1f - u;
							}
							color.r = real_color.r * r;
							color.g = real_color.g * g;
							color.b = real_color.b * b;
							// Bit 16 of unique swaps the U ends, so roughly half the particles are
							// mirrored; V always runs from min to max.
							if ((ptcl.unique & 65536u) == 0u)
							{
								uv0.x = uv_max.x;
								uv1.x = uv_min.x;
							}
							else
							{
								uv0.x = uv_min.x;
								uv1.x = uv_max.x;
							}
							uv0.y = uv_min.y;
							uv1.y = uv_max.y;
							if (is_scaled)
							{
								pos.x = ptcl.pos.x * emit_scale.x;
								pos.y = ptcl.pos.y * emit_scale.y;
								pos.z = ptcl.pos.z * emit_scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							emit_mtx.GetRotate(out pos, ref pos);
							// The emitter rotation is folded into the particle's own spin before
							// Rot2Vec turns it into the quad's side vectors.
							rhyme.rymUtil.QuaternionMul(ref rot, ref emit_rot);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							base.Rot2Vec(out vx, out vy, ref rot);
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							float width = size.x * emit_scale.x;
							float height = size.y * emit_scale.y;
							// pos moves along vy by height before vy itself is scaled, so the
							// offset equals the scaled vy passed to SetVtxPos.
							pos.x += vy.x * height;
							pos.y += vy.y * height;
							pos.z += vy.z * height;
							vx.x *= width;
							vx.y *= width;
							vx.z *= width;
							vy.x *= height;
							vy.y *= height;
							vy.z *= height;
							base.SetVtxPos(vtx, ref pos, ref vx, ref vy);
							rhyme.rymFXParticle2Base.SetVtxUV(uvs, vtx, ref uv0, ref uv1);
							rhyme.rymFXParticle2Base.SetVtxColor(colors, vtx, ref color);
							count--;
							if (count == 0)
							{
								break;
							}
						}
					}
				}
			}
			return;
	 }

	 private class Ptcl
	 {
			public float frame = float.MaxValue;

			public Vector3 pos;

			public Vector3 init_pos;

			public Quaternion rot;

			public float scale_x;

			public float scale_y;

			public uint unique;
	 }

	 private class Block
	 {
			public int use_count;

			public int idx_top;

			public EeL_gacha_omen_02p3.Ptcl[] ptcls = new EeL_gacha_omen_02p3.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_gacha_omen_02p3.Ptcl();
				}
			}
	 }
}
}
