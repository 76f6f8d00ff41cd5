/*
 * Drives a pooled billboard particle effect. Update runs Emit, which adds particles every two
 * frames while the plug is enabled and then calls UpdatePtcl; the rebuilt vertices and UVs are
 * then assigned to the mesh. Two blocks of 16 slots hold the particles, and each slot maps to four
 * consecutive mesh vertices. Each tick places two large quads on a flat rectangle and sends them
 * along one shared, slightly jittered direction. Their speed eases from a per-particle start value
 * down to zero, while their size dips and recovers and their alpha fades in and out.
 */
using UnityEngine;
using rhyme;
namespace eel
{
	internal class EeL_btl_crumble02_km01_a02p2 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km01_a02p2()
			: base(2)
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
			// Init has to run before Update, since it creates the mesh and the blocks. The 32
			// equals the 2 × 16 pool slots, and the tint is multiplied by the plug's color.
			base.InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 2; i++)
			{
				// Evaluated as (i * 16) << 2, so block 0 owns vertices 0–63 and block 1 starts at
				// 64, four per slot.
				this.m_blocks[i] = new EeL_btl_crumble02_km01_a02p2.Block(i * 16 << 2);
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
					// Frames remaining until the next tick. Each tick adds 2, so one long frame
					// can run several ticks; for instance, 0.5 − 3 = −2.5 yields two ticks before
					// the counter turns positive.
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 position = this.m_plug.transform.position;
						while (this.m_emit_frame <= 0f)
						{
							float rate = local_frame / this.m_plug.frame_num;
							for (int i = 2; i > 0; i--)
							{
								// Lateness of this tick in frames, shared by both particles of the
								// tick. A particle whose life would already have ended by then is
								// skipped.
								float over = -this.m_emit_frame;
								float life = 45f + this.m_rand.GetFloatSymmetry(15f);
								if (over <= life)
								{
									EeL_btl_crumble02_km01_a02p2.Ptcl ptcl = null;
									// Scans for a slot whose frame is float.MaxValue, from the
									// stored cursor, wrapping between the two blocks. Only
									// occupied slots decrement j, so a full pool gives up after
									// counting at least 32 and spawns nothing.
									int find_x = this.m_find_x;
									int find_y = this.m_find_y;
									for (int j = 32; j > 0; )
									{
										EeL_btl_crumble02_km01_a02p2.Block block = this.m_blocks[find_y];
										while (find_x < 16)
										{
											if (block.ptcls[find_x].frame == float.MaxValue)
											{
												ptcl = block.ptcls[find_x];
												block.use_count++;
												this.m_active_num++;
												this.m_find_x = find_x + 1;
												this.m_find_y = find_y;
												j = 0;
												break;
											}
											else
											{
												find_x++;
												j--;
											}
										}
										find_x = 0;
										if (++find_y >= 2)
										{
											find_y = 0;
										}
									}
									// The stored cursor becomes slot 0 of the block after the last
									// one scanned, overriding the position set on a hit.
									this.m_find_x = find_x;
									this.m_find_y = find_y;
									if (ptcl != null)
									{
										ptcl.life = life;
										// The negative frame flags a fresh particle. UpdatePtcl's
										// first advancing pass converts it to over and moves the
										// particle by that much, aligning late spawns with on-time
										// ones.
										ptcl.frame = -over;
										ptcl.init_pos = position;
										// Start offsets lie on a flat rectangle at zero depth,
										// scaled 2.5 in x and 1 in y.
										ptcl.pos.x = this.m_rand.GetFloatSymmetry(2.5f);
										ptcl.pos.y = this.m_rand.GetFloatSymmetry(1f);
										ptcl.pos.z = 0f;
										float z = rymConst.M_PI_2 + this.m_rand.GetFloatSymmetry(4.712389f);
										rymUtil.QuaternionZXY(out ptcl.rot, z, 0f, 0f);
										// Every particle starts from the same unit direction (0.5²
										// + 0.8660254² = 1), pointing down and toward negative z,
										// and then gets a small random turn about each axis.
										ptcl.speed.x = 0f;
										ptcl.speed.y = -0.5f;
										ptcl.speed.z = -0.8660254f;
										rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.2617994f), this.m_rand.GetFloatSymmetry(0.2617994f), this.m_rand.GetFloatSymmetry(0.2617994f));
										// One shared random value keeps each quad square around a
										// base size of 2.
										float scale_rand = this.m_rand.GetFloatSymmetry(0.25f);
										float scale_x = 2f + scale_rand;
										float scale_y = 2f + scale_rand;
										ptcl.scale_x = scale_x;
										ptcl.scale_y = scale_y;
										ptcl.unique = this.m_rand.GetUIntMax();
										// w0 is the start speed and w1 the end speed; UpdatePtcl
										// blends between them over the particle's life.
										ptcl.w0 = 0.1f + this.m_rand.GetFloatSymmetry(0.05f);
										ptcl.w1 = 0f;
									}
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
			// When no time has passed, particles keep their state and only their quads are
			// rewritten.
			bool advance = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv0 = default(Vector2);
			Vector2 uv1 = default(Vector2);
			Color real_color = this.m_plug.real_color;
			Color color = default(Color);
			this.m_update_color = true;
			color.r = real_color.r * 0.502935f;
			color.g = real_color.g * 0.502935f;
			color.b = real_color.b * 0.491194f;
			bool update_color = this.m_plug.update_color || this.m_update_color;
			Quaternion rot = default(Quaternion);
			Vector3 scale = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble02_km01_a02p2.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_crumble02_km01_a02p2.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					// Runs from slot 15 down and exits once every live particle of the block has
					// been visited.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble02_km01_a02p2.Ptcl ptcl = block.ptcls[j];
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
								// An expired particle has its quad cleared and frame reset to the
								// free marker, and both counters shrink.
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
									// An ease-out blend of w0 toward w1 (0): with w0 = 0.1 at rate
									// 0.5, t = 0.75 and velocity = 0.1 + (0 − 0.1) × 0.75 = 0.025
									// per frame.
									t = -t * (t - 2f);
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
							rot = ptcl.rot;
							float scale_t = rate;
							float size_y;
							float size_x;
							// Size falls from 1 to 0.5 in the first 10% of life, then climbs back
							// to 1. At rate 0.55 that gives 0.5 + 0.5 × 0.5 = 0.75.
							if (scale_t < 0.1f)
							{
								scale_t *= 10f;
								size_x = 1f + -0.5f * scale_t;
								size_y = 1f + -0.5f * scale_t;
							}
							else
							{
								scale_t = (scale_t - 0.1f) * 1.11111116f;
								size_x = 0.5f + 0.5f * scale_t;
								size_y = 0.5f + 0.5f * scale_t;
							}
							scale.x = ptcl.scale_x * size_x;
							scale.y = ptcl.scale_y * size_y;
							float alpha;
							float alpha_t = rate;
							// Alpha fades in over the first 20% of life and out linearly after.
							// Rate 0.6 gives 1 − 0.4 × 1.25 = 0.5.
							if (alpha_t < 0.2f)
							{
								alpha_t *= 5f;
								alpha = alpha_t;
							}
							else
							{
								alpha_t = (alpha_t - 0.2f) * 1.25f;
								alpha = 1f - alpha_t;
							}
							color.a = real_color.a * alpha;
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
								// The offset is scaled by the emitter scale and rotated by the
								// emitter matrix. Adding then removing emit_pos leaves that
								// rotated offset for SetVtxPos.
								pos.x = ptcl.pos.x * emit_scale.x;
								pos.y = ptcl.pos.y * emit_scale.y;
								pos.z = ptcl.pos.z * emit_scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							rot_mtx.GetRotate(out pos, ref pos);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							base.Rot2VecBB(out right, out up, ref rot);
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							// The roll-derived billboard axes are scaled to the quad's width and
							// height: particle size times emitter scale.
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
							if (update_color)
							{
								rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
							}
							else
							{
								rymFXParticle2Base.SetVtxAlpha(colors, idx, ref color);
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
		/// Fixed pool of two 16-slot blocks, built in Init.
		/// </summary>
		private EeL_btl_crumble02_km01_a02p2.Block[] m_blocks = new EeL_btl_crumble02_km01_a02p2.Block[2];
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
			/// <summary>
			/// Free-slot sentinel, replaced by a non-positive value on spawn and restored on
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
					this.ptcls[i] = new EeL_btl_crumble02_km01_a02p2.Ptcl();
				}
			}
			/// <summary>
			/// Live-slot count, which lets UpdatePtcl skip empty blocks and stop early. idx_top is
			/// the block's first vertex index.
			/// </summary>
			public int use_count;
			public int idx_top;
			public EeL_btl_crumble02_km01_a02p2.Ptcl[] ptcls = new EeL_btl_crumble02_km01_a02p2.Ptcl[16];
		}
	}
}
