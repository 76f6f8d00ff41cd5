/*
 * Drives a pooled billboard particle effect. Update calls Emit, which spawns particles on a fixed
 * two-frame cadence while the plug is enabled and then calls UpdatePtcl; after that, the rebuilt
 * vertex and UV arrays are pushed to the mesh. Particles live in two blocks of 16 reusable slots,
 * and each slot owns four consecutive vertices of the shared mesh. Each tick spawns two particles
 * spread over an ellipse, flying outward from its center. UpdatePtcl ages them, slows them to a
 * stop, shrinks and regrows them, fades them in and out, and frees a slot when its particle's life
 * runs out.
 */
using System;
using UnityEngine;
using rhyme;
namespace eel
{
	internal class EeL_btl_crumble02_km01_a02p1 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km01_a02p1()
			: base(1)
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
			// Init must run before Update, because it builds the mesh and the block table that
			// Emit and UpdatePtcl index. The 32 matches the 2 × 16 slots of m_blocks, and the tint
			// is multiplied by the plug's color.
			base.InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 2; i++)
			{
				// Multiplication binds tighter than the shift, so this is (i * 16) << 2. Block 0
				// starts at vertex 0 and block 1 at vertex 64, with four vertices for each of a
				// block's 16 slots.
				this.m_blocks[i] = new EeL_btl_crumble02_km01_a02p1.Block(i * 16 << 2);
			}
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			// Emission and the particle update run before the arrays are assigned, so the mesh
			// receives this frame's vertices.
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
					// m_emit_frame counts down the frames until the next tick, and each tick adds
					// 2 back. A large elapsed_frame therefore fires several ticks in one call.
					// Example: a counter of 0.5 with elapsed 3 goes to −2.5, ticks to −0.5, then
					// ticks to 1.5, giving two ticks and four particles.
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 position = this.m_plug.transform.position;
						while (this.m_emit_frame <= 0f)
						{
							float rate = local_frame / this.m_plug.frame_num;
							for (int i = 2; i > 0; i--)
							{
								// over is how many frames late this tick is, and it is the same
								// for both particles of the tick. A particle whose life is shorter
								// than over would be dead on arrival, so it is not spawned.
								float over = -this.m_emit_frame;
								float life = 45f + this.m_rand.GetFloatSymmetry(15f);
								if (over <= life)
								{
									EeL_btl_crumble02_km01_a02p1.Ptcl ptcl = null;
									// Searches the 2 × 16 slot grid for a free slot, marked by
									// frame == float.MaxValue. It starts at the stored cursor and
									// wraps from block 1 back to block 0. j counts only occupied
									// slots, so with a full pool the search stops after counting
									// at least 32 of them and ptcl stays null, dropping this
									// particle.
									int find_x = this.m_find_x;
									int find_y = this.m_find_y;
									for (int j = 32; j > 0; )
									{
										EeL_btl_crumble02_km01_a02p1.Block block = this.m_blocks[find_y];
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
									// When the outer loop ends, find_x is 0 and find_y is the
									// block after the last one scanned. These values are what the
									// cursor keeps, replacing the ones set at the hit.
									this.m_find_x = find_x;
									this.m_find_y = find_y;
									if (ptcl != null)
									{
										ptcl.life = life;
										// A negative frame marks a new particle. Its first
										// advancing update sets frame to over and moves it by that
										// many frames, so a late particle catches up to where an
										// on-time one would be.
										ptcl.frame = -over;
										ptcl.init_pos = position;
										float angle = this.m_rand.GetFloat(Mathf.PI);
										float sin;
										float cos;
										rymSinCos.Get(angle, out sin, out cos);
										// Taking the square root of a uniform value spreads start
										// points evenly over the area of the ellipse (half-axes
										// 0.1 and 0.75) rather than clustering them at its center.
										float r = rymUtil.FastSqrt(this.m_rand.GetFloat());
										ptcl.pos.x = 0.1f * r * sin;
										ptcl.pos.y = 0.75f * r * cos;
										// As r runs from 0 to 1 the angle climbs toward
										// rymConst.M_PI_2, so cos2 falls toward 0 and the depth
										// offset narrows at the rim. The squared term below pushes
										// the random factor toward ±1, favouring depths near the
										// front and back.
										r *= rymConst.M_PI_2;
										float sin2;
										float cos2;
										rymSinCos.Get(r, out sin2, out cos2);
										r = this.m_rand.GetFloatSymmetry();
										if (r >= 0f)
										{
											r = 1f - r * r;
										}
										else
										{
											r = -1f + r * r;
										}
										ptcl.pos.z = 2f * r * rymUtil.FastSqrt(cos2);
										float z = rymConst.M_PI_2 + this.m_rand.GetFloatSymmetry(4.712389f);
										rymUtil.QuaternionZXY(out ptcl.rot, z, 0f, 0f);
										// The particle travels outward along its own start offset,
										// turned by a small random angle about each axis.
										ptcl.speed = ptcl.pos;
										ptcl.speed.Normalize();
										rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f));
										// One random value feeds both axes, so each quad keeps
										// equal width and height.
										float scale_rand = this.m_rand.GetFloatSymmetry(0.25f);
										float scale_x = 1f + scale_rand;
										float scale_y = 1f + scale_rand;
										ptcl.scale_x = scale_x;
										ptcl.scale_y = scale_y;
										// Bits 16 and 17 of this value later decide whether the
										// texture is mirrored horizontally and vertically.
										ptcl.unique = this.m_rand.GetUIntMax();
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
			// With zero or negative elapsed time, particles are neither aged nor moved; their
			// quads are only rebuilt from the current state.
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
			EeL_btl_crumble02_km01_a02p1.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_crumble02_km01_a02p1.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					// Walks the slots from 15 down and stops once use_count live particles have
					// been handled, so a sparse block is not scanned in full.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble02_km01_a02p1.Ptcl ptcl = block.ptcls[j];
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
								// Past its life, the particle's quad is cleared and its slot freed
								// by restoring the float.MaxValue sentinel that Emit looks for.
								// Both the block count and the total count drop.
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
									// t = rate × (2 − rate) eases out, so velocity falls from 0.04
									// at birth to 0 at death. At rate 0.5, t is 0.75 and velocity
									// is 0.01 per frame along the unit speed vector.
									t = -t * (t - 2f);
									float velocity = 0.04f + -0.04f * t;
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
							// Size drops from 1 to 0.5 over the first tenth of life, then grows
							// back to 1 by the end. At rate 0.55, scale_t is 0.45 × 1.111 = 0.5,
							// giving a size of 0.75.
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
							// Alpha ramps from 0 to 1 over the first fifth of life, then fades
							// linearly to 0. At rate 0.6, alpha_t is 0.4 × 1.25 = 0.5, so alpha is
							// 0.5.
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
								// The local offset is scaled by the emitter scale and rotated by
								// the emitter rotation matrix. The add and later subtract of
								// emit_pos leave that rotated offset as the position handed to
								// SetVtxPos.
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
							// The billboard axes derived from the particle's roll are stretched to
							// the quad's width and height, which are the particle size times the
							// emitter scale.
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
		/// Pool of particle slots in two blocks of 16, filled by Init.
		/// </summary>
		private EeL_btl_crumble02_km01_a02p1.Block[] m_blocks = new EeL_btl_crumble02_km01_a02p1.Block[2];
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
			/// <summary>
			/// float.MaxValue marks a free slot. Emit claims a slot by storing a negative or zero
			/// frame, and UpdatePtcl frees it by restoring this value.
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
					this.ptcls[i] = new EeL_btl_crumble02_km01_a02p1.Ptcl();
				}
			}
			/// <summary>
			/// use_count is the number of live slots in the block; UpdatePtcl uses it to skip empty
			/// blocks and stop early. idx_top is the first vertex of the block's quads.
			/// </summary>
			public int use_count;
			public int idx_top;
			public EeL_btl_crumble02_km01_a02p1.Ptcl[] ptcls = new EeL_btl_crumble02_km01_a02p1.Ptcl[16];
		}
	}
}
