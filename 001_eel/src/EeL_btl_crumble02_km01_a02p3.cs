/*
 * Drives a pooled billboard particle effect: Update calls Emit, which emits one small particle per
 * two-frame tick while the plug is enabled and then calls UpdatePtcl, and the resulting vertices
 * and UVs go to the mesh. The pool is two blocks of 16 slots, and each slot maps to four mesh
 * vertices. Particles start on a flat rectangle and move along a shared, jittered direction with a
 * speed that eases from w0 to w1. They also spin by a per-particle total angle, shrink with age
 * and drop along y by an amount that grows with age. No per-particle alpha is computed here.
 */
using UnityEngine;
using rhyme;
namespace eel
{
	internal class EeL_btl_crumble02_km01_a02p3 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km01_a02p3()
			: base(3)
		{
		}
		public override void Init()
		{
			this.m_max_ptcl_num = 30u;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			// Must precede Update, because it creates the mesh and the blocks. The 32 covers the 2
			// × 16 slots, and the tint is scaled by the plug's color.
			base.InitMesh(32, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 2; i++)
			{
				// Parsed as (i * 16) << 2, which gives block offsets 0 and 64 with four vertices
				// per slot.
				this.m_blocks[i] = new EeL_btl_crumble02_km01_a02p3.Block(i * 16 << 2);
			}
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			this.Emit(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}
		private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_frame = cur_frame - this.m_plug.start;
			bool enable = this.m_plug.IsEnable(cur_frame);
			if (enable)
			{
				if (base.CanEmit())
				{
					// Countdown to the next tick, refilled by 2 per tick. Only one particle is
					// spawned per tick here, and a long frame can run several ticks.
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 position = this.m_plug.transform.position;
						while (this.m_emit_frame <= 0f)
						{
							float rate = local_frame / this.m_plug.frame_num;
							// Frames this tick is late. If the particle's life is shorter than
							// that, it is never spawned.
							float over = -this.m_emit_frame;
							float life = 90f + this.m_rand.GetFloatSymmetry(30f);
							if (over <= life)
							{
								EeL_btl_crumble02_km01_a02p3.Ptcl ptcl = null;
								// Looks for a slot holding float.MaxValue, from the cursor onward
								// across both blocks. A full pool stops the scan once at least 32
								// occupied slots are counted, and no particle is made.
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								for (int i = 32; i > 0; )
								{
									EeL_btl_crumble02_km01_a02p3.Block block = this.m_blocks[find_y];
									while (find_x < 16)
									{
										if (block.ptcls[find_x].frame == float.MaxValue)
										{
											ptcl = block.ptcls[find_x];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = find_x + 1;
											this.m_find_y = find_y;
											i = 0;
											break;
										}
										else
										{
											find_x++;
											i--;
										}
									}
									find_x = 0;
									if (++find_y >= 2)
									{
										find_y = 0;
									}
								}
								// The cursor is left at slot 0 of the block after the last
								// scanned, replacing what the hit set.
								this.m_find_x = find_x;
								this.m_find_y = find_y;
								if (ptcl != null)
								{
									ptcl.life = life;
									// A negative frame makes the first advancing update jump the
									// particle forward by over frames.
									ptcl.frame = -over;
									ptcl.init_pos = position;
									ptcl.pos.x = this.m_rand.GetFloatSymmetry(2f);
									ptcl.pos.y = this.m_rand.GetFloatSymmetry(0.5f);
									ptcl.pos.z = 0f;
									// Random starting roll about z, scaled by rymConst.M_2PI.
									float z = this.m_rand.GetFloatSymmetry(rymConst.M_2PI);
									rymUtil.QuaternionZXY(out ptcl.rot, z, 0f, 0f);
									// Unit direction (0.173648179² + 0.9848078² = 1), mostly
									// toward negative z and slightly down, then turned a little at
									// random about each axis.
									ptcl.speed.x = 0f;
									ptcl.speed.y = -0.173648179f;
									ptcl.speed.z = -0.9848078f;
									rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.174532935f), this.m_rand.GetFloatSymmetry(0.174532935f), this.m_rand.GetFloatSymmetry(0.174532935f));
									// Width and height are drawn separately, so quads can be
									// non-square.
									float scale_x = 0.25f + this.m_rand.GetFloatSymmetry(0.1f);
									float scale_y = 0.25f + this.m_rand.GetFloatSymmetry(0.1f);
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
									ptcl.unique = this.m_rand.GetUIntMax();
									// w0 and w1 are the start and end speeds. w2 and w3 are the
									// start and end of an extra spin angle, with w2 fixed at 0.
									ptcl.w0 = 0.12f + this.m_rand.GetFloatSymmetry(0.03f);
									ptcl.w1 = 0.04f + this.m_rand.GetFloatSymmetry(0.01f);
									ptcl.w2 = 0f;
									ptcl.w3 = this.m_rand.GetFloatSymmetry(Mathf.PI);
								}
							}
							this.m_emit_frame += 2f;
						}
					}
				}
			}
			this.UpdatePtcl(elapsed_frame);
		}
		private void UpdatePtcl(float elapsed_frame)
		{
			Vector3 emit_pos;
			Vector3 emit_scale;
			Vector3 pos;
			Vector3 right;
			Vector3 up;
			Quaternion emit_rot;
			rymMatrix3x3 rot_mtx;
			bool trs = base.GetTRS(out emit_pos, out emit_rot, out emit_scale, out rot_mtx, out pos, out right, out up);
			bool advance = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv0 = default(Vector2);
			Vector2 uv1 = default(Vector2);
			// Built once per call from the plug color; alpha is the plug's own.
			Color color = new Color(this.m_plug.real_color.r * 0.502935f, this.m_plug.real_color.g * 0.502935f, this.m_plug.real_color.b * 0.502935f, this.m_plug.real_color.a);
			bool update_color = this.m_plug.update_color || this.m_update_color;
			Quaternion rot = default(Quaternion);
			Vector3 scale = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble02_km01_a02p3.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_crumble02_km01_a02p3.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					// Slots are visited from 15 down until the block's live count is used up.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble02_km01_a02p3.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int idx = block.idx_top + (j << 2);
							float rate;
							float step;
							float frame;
							if (advance)
							{
								if (ptcl.frame >= 0f)
								{
									step = elapsed_frame;
									ptcl.frame += step;
								}
								else
								{
									step = -ptcl.frame;
									ptcl.frame = step;
								}
								// Expired particles get their quad cleared and their slot marked
								// free again.
								if (ptcl.frame > ptcl.life)
								{
									base.ClearVtx(idx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									if (--use_count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									frame = ptcl.frame;
									rate = frame / ptcl.life;
									float t = rate;
									// t = rate² eases in, so speed stays near w0 early and then
									// heads to w1. With w0 = 0.12, w1 = 0.04 and rate 0.5, t =
									// 0.25 and velocity = 0.12 − 0.08 × 0.25 = 0.10.
									t *= t;
									float velocity = ptcl.w0 + (ptcl.w1 - ptcl.w0) * t;
									step = velocity * step;
									ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
									ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
									ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
								}
							}
							else
							{
								frame = ptcl.frame;
								rate = frame / ptcl.life;
							}
							// Spin grows linearly from w2 to w3 over life and is combined with the
							// roll chosen at emission.
							float spin = ptcl.w2 + (ptcl.w3 - ptcl.w2) * rate;
							rymUtil.QuaternionZXY(out rot, spin, 0f, 0f);
							rymUtil.QuaternionMul(ref rot, ref ptcl.rot);
							float scale_t = rate;
							// Size shrinks quadratically from 1 to 0.4 of the base; at rate 0.5 it
							// is 1 − 0.6 × 0.25 = 0.85.
							scale_t *= scale_t;
							float size_x = 1f + -0.6f * scale_t;
							float size_y = 1f + -0.6f * scale_t;
							scale.x = ptcl.scale_x * size_x;
							scale.y = ptcl.scale_y * size_y;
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
							if ((ptcl.unique & 131072u) == 0u)
							{
								uv0.y = uv_max.y;
								uv1.y = uv_min.y;
							}
							else
							{
								uv0.y = uv_min.y;
								uv1.y = uv_max.y;
							}
							if (trs)
							{
								pos.x = ptcl.pos.x * emit_scale.x;
								pos.y = ptcl.pos.y * emit_scale.y;
								pos.z = ptcl.pos.z * emit_scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							// The local offset is scaled and rotated by the emitter transform
							// before emit_pos is added.
							rot_mtx.GetRotate(out pos, ref pos);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							// The drop is age(age + 1)/2 × 0.002, recomputed from frame on each
							// call rather than stored in pos. At age 10 it is 55 × 0.002 = 0.11.
							// Because it is added after the emitter rotation, tilting the emitter
							// does not tilt the fall, and it remains in pos after emit_pos is
							// subtracted.
							float age = ptcl.frame;
							float fall_sum = age * 0.5f * (age + 1f);
							pos.y += fall_sum * -0.002f;
							base.Rot2VecBB(out right, out up, ref rot);
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							// Quad axes are scaled by particle size times emitter scale.
							float width = scale.x * emit_scale.x;
							float height = scale.y * emit_scale.y;
							right.x *= width;
							right.y *= width;
							right.z *= width;
							up.x *= height;
							up.y *= height;
							up.z *= height;
							base.SetVtxPos(idx, ref pos, ref right, ref up);
							rymFXParticle2Base.SetVtxUV(uvs, idx, ref uv0, ref uv1);
							// Colors are written only when update_color is set; otherwise the
							// quad's colors are left as they were.
							if (update_color)
							{
								rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
							}
							if (--use_count == 0)
							{
								break;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Pool of two 16-slot blocks, filled in Init.
		/// </summary>
		private EeL_btl_crumble02_km01_a02p3.Block[] m_blocks = new EeL_btl_crumble02_km01_a02p3.Block[2];
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public float w0;
			public float w1;
			public float w2;
			public float w3;
			/// <summary>
			/// float.MaxValue marks a free slot; it is set non-positive on spawn and restored on
			/// expiry.
			/// </summary>
			public float frame = float.MaxValue;
		}
		private class Block
		{
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble02_km01_a02p3.Ptcl();
				}
			}
			/// <summary>
			/// Live-slot count used to skip empty blocks and end scans early; idx_top is the
			/// block's first vertex.
			/// </summary>
			public int use_count;
			public int idx_top;
			public EeL_btl_crumble02_km01_a02p3.Ptcl[] ptcls = new EeL_btl_crumble02_km01_a02p3.Ptcl[16];
		}
	}
}
