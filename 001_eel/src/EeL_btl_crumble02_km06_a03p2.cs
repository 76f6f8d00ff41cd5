/*
 * Runs a single-block pool of 16 billboard particles on rhyme.rymFXParticle2Base. Update calls
 * Simulate. While the plug is enabled and CanEmit allows, Simulate spawns one particle every two
 * frames into a free Ptcl slot. The private Update then ages each live slot, frees expired ones,
 * and writes each quad into the vertex, UV and colour arrays before they are copied to m_mesh.
 * Init must run first, because it builds the block and the mesh. A slot is free while its frame
 * holds the large sentinel value.
 */
using UnityEngine;
using System;
using Random = rhyme.rymRandom;
using Math = rhyme.rymMath;
using Util = rhyme.rymUtil;
using SinCos = rhyme.rymSinCos;

namespace eel
{
	/*----------------------------------------*/
	//  キラキラ
	/*----------------------------------------*/
	class EeL_btl_crumble02_km06_a03p2 : rhyme.rymFXParticle2Base
	{
		private Block[] m_blocks = new Block[1];

		public EeL_btl_crumble02_km06_a03p2() : base(2)
		{
		}

		override public void Init()
		{
			m_max_ptcl_num = 15;

			int num = m_blocks.Length;
			Color color0 = new Color(0.502935f, 0.502935f, 0.491194f) * m_plug.real_color;
			Vector2[] uv_info = new Vector2[]{ new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh(16, color0, uv_info);

			for (int i = 0; i < num; ++i)
			{
				// The only block starts at vertex 0, and a slot's four vertices start at idx_top +
				// yy * 4.
				m_blocks[i] = new Block(i * 64);
			}
		}

		override public void Update(Camera camera, float elapsed_frame)
		{
			Simulate(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv       = m_uvs;
		}

		//----------------------------------------//

		void Simulate(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;

			// Emit
			bool enable = m_plug.IsEnable(cur_frame);
			if (enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					Vector3 pos_init = m_plug.transform.position;
					// m_emit_frame is a countdown; each round emits one particle and adds 2, so a
					// long frame catches up. Example: 0.5 minus an elapsed_frame of 5 gives -4.5,
					// so rounds run at -4.5, -2.5 and -0.5 and stop at 1.5. The first round's
					// particle starts 4.5 frames old, and a spawn later than its own life is
					// dropped.
					for (; m_emit_frame <= 0; m_emit_frame += 2)
					{
						float normalized_time = frame / m_plug.frame_num;

						float elapsed = -m_emit_frame;
						float life = 45 + m_rand.GetFloatSymmetry(15);
						if (elapsed <= life)
						{
							Ptcl ptcl = null;
							{
								int xx = m_find_x, yy = m_find_y;
								// Up to 16 slots are scanned from the cursor; count falls only on
								// busy slots and is zeroed on a hit.
								int count = 16;
								while (0 < count)
								{
									for (; xx < 16; ++xx)
									{
										if (m_blocks[yy].ptcls[xx].frame == 340282300000000000000000000000000000000.0f)
										{
											ptcl = m_blocks[yy].ptcls[xx];
											++m_blocks[yy].use_count;
											++m_active_num;
											m_find_x = xx + 1;
											m_find_y = yy;
											count = 0;
											break;
										}
										--count;
									}
									xx = 0;
									if (++yy >= m_blocks.Length) { yy = 0; }
								}
								m_find_x = xx;
								m_find_y = yy;
							}
							if (ptcl == null)
							{
								// With no free slot, the for loop's increment still adds 2, so the
								// countdown keeps moving and the loop ends.
								continue;
							}

							{
								ptcl.life = life;
								ptcl.frame = -elapsed;
								ptcl.init_pos = pos_init;
								{
									float cos_y, sin_y;
									SinCos.Get(m_rand.GetFloat(Mathf.PI), out sin_y, out cos_y);
									// Taking the square root of a uniform number spreads start
									// points evenly by area, here within half-axes 0.1 and 0.5,
									// instead of bunching them near the centre.
									float r = Util.FastSqrt(m_rand.GetFloat());
									float dis_x = 0.1f * r;
									float dis_y = 0.5f * r;
									ptcl.pos.x = dis_x * sin_y;
									ptcl.pos.y = dis_y * cos_y;
									r *= rhyme.rymConst.M_PI_2;
									{
										float dummy0, cos_x;
										SinCos.Get(r, out dummy0, out cos_x);
										// The depth's sign is random, and 1 - r * r pushes its
										// size toward 1. Example: r = 0.5 gives 0.75, and r = -0.5
										// gives -0.75.
										r = m_rand.GetFloatSymmetry();
										if (r >= 0)
										{
											r = 1.0f - r * r;
										}
										else
										{
											r = -1.0f + r * r;
										}
										// Depth is largest at the centre and zero at the rim,
										// since the cosine of r times pi/2 falls to zero as
										// r reaches 1.
										ptcl.pos.z = 0.5f * r * Util.FastSqrt(cos_x);
									}
								}
								float rz = rhyme.rymConst.M_PI_2 + m_rand.GetFloatSymmetry(Mathf.PI * 1.5f);
								Util.QuaternionZXY(out ptcl.rot, rz, 0, 0);
								// speed points the same way as the start offset, so particles move
								// outward; it is then tilted by random angles on each axis.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								Util.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.5235987f), m_rand.GetFloatSymmetry(0.5235987f), m_rand.GetFloatSymmetry(0.5235987f));
								float scale_x, scale_y;
								// One random offset serves both axes, so the sprite keeps its
								// aspect ratio.
								float scale_rand = m_rand.GetFloatSymmetry(0.25f);
								scale_x = 1 + scale_rand;
								scale_y = 1 + scale_rand;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								// Bits of unique later pick the sprite's u and v mirroring for its
								// whole life.
								ptcl.unique = m_rand.GetUIntMax();
							}
						}
					}
				}
			}

			// Update
			Update(elapsed_frame);
		}

		private void Update(float elapsed_frame)
		{
			// nan
			Vector3 pos0; Quaternion rot0;
			Vector3 scale0;
			rhyme.rymMatrix3x3 rot_mtx0;
			Vector3 pos;
			Vector3 right;
			Vector3 up;
			bool use_trs = GetTRS(out pos0, out rot0, out scale0, out rot_mtx0, out pos, out right, out up);
			bool advance = elapsed_frame > 0;

			Vector2 ll_uv = new Vector2(0, 0);
			Vector2 lr_uv = new Vector2(1, 1);
			Vector2 ll_uv_inv; ll_uv_inv = new Vector2();
			Vector2 lr_uv_inv; lr_uv_inv = new Vector2();
			Color color_in = m_plug.real_color;
			Color base_color; base_color = new Color();
			{
				m_update_color = true;
				base_color.r = color_in.r * 0.502935f;
				base_color.g = color_in.g * 0.502935f;
				base_color.b = color_in.b * 0.491194f;
			}
			bool update_color = m_plug.update_color || m_update_color;
			Quaternion rot; rot = new Quaternion();
			Vector3 scale; scale = new Vector3(1.0f, 1.0f, 1.0f);
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			for (int i = 0, num = m_blocks.Length; i < num; ++i)
			{
				Block block = m_blocks[i];
				if (block == null)
				{
					break;
				}
				if (0 < block.use_count)
				{
					int use_count = block.use_count;
					for (int yy = 15; yy >= 0; --yy)
					{
						Ptcl ptcl = block.ptcls[yy];
						if (ptcl.frame != 340282300000000000000000000000000000000.0f)
						{
							int idx = block.idx_top + (yy << 2);

							// Calculate normalized life time
							float elapsed, life_rate;
							if (advance)
							{
								// A negative frame marks a backdated spawn. Its first advance sets
								// frame to that age instead of adding elapsed_frame, so it is not
								// aged twice. With elapsed_frame at zero or below, nothing ages or
								// moves.
								if (ptcl.frame >= 0)
								{
									elapsed = elapsed_frame;
									ptcl.frame += elapsed;
								}
								else
								{
									elapsed = -ptcl.frame;
									ptcl.frame = elapsed;
								}
								if (ptcl.frame > ptcl.life)
								{
									// An expired slot clears its quad and returns to the sentinel,
									// so the slot search can reuse it.
									ClearVtx(idx);
									ptcl.frame = 340282300000000000000000000000000000000.0f;
									--block.use_count;
									--m_active_num;
									if (--use_count == 0)
									{
										break;
									}
									continue;
								}
								float current = ptcl.frame;
								life_rate = current / ptcl.life;
								{
									float velocity;
									float t = life_rate;
									// 2t - t * t eases from 0 to 1, so speed falls from 0.04 per
									// frame to zero at the end of life. Example: life_rate 0.5
									// gives t 0.75 and a speed of 0.01.
									t = -t * (t - 2.0f);
									velocity = 0.04f + -0.04f * t;
									elapsed = velocity * elapsed;
								}
								ptcl.pos.x += ptcl.speed.x * elapsed;
								ptcl.pos.y += ptcl.speed.y * elapsed;
								ptcl.pos.z += ptcl.speed.z * elapsed;
							}
							else
							{
								float current = ptcl.frame;
								life_rate = current / ptcl.life;
							}

							rot = ptcl.rot;
							{
								float scale_x, scale_y;
								float t = life_rate;
								// Size drops from 1 to 0.5 over the first tenth of life, then
								// grows back to 1 by the end. Example: life_rate 0.55 gives t 0.5
								// and a factor of 0.75, times the base size.
								if (t < 0.1f)
								{
									t *= 10.0f;
									scale_x = 1 + -0.5f * t;
									scale_y = 1 + -0.5f * t;
								}
								else
								{
									t = (t - 0.1f) * (1.0f / 0.9f);
									scale_x = 0.5f + 0.5f * t;
									scale_y = 0.5f + 0.5f * t;
								}
								scale.x = ptcl.scale_x * scale_x;
								scale.y = ptcl.scale_y * scale_y;
							}

							Color color; color = new Color();
							{
								float alpha;
								float t = life_rate;
								// Alpha rises from 0 to 1 over the first fifth of life, then falls
								// linearly to 0. Example: life_rate 0.6 gives t 0.5 and alpha 0.5.
								if (t < 0.2f)
								{
									t *= 5.0f;
									alpha = t;
								}
								else
								{
									t = (t - 0.2f) * (1.0f / (1.0f - 0.2f));
									alpha = 1.0f - t;
								}
								color.a = color_in.a * alpha;
							}
							color.r = base_color.r;
							color.g = base_color.g;
							color.b = base_color.b;

							// calc uv
							if ((ptcl.unique & 65536) == 0)
							{
								// When bit 16 of unique is clear, the u ends are swapped and the
								// sprite is mirrored; bit 17 does the same for v.
								ll_uv_inv.x = lr_uv.x;
								lr_uv_inv.x = ll_uv.x;
							}
							else
							{
								ll_uv_inv.x = ll_uv.x;
								lr_uv_inv.x = lr_uv.x;
							}
							if ((ptcl.unique & 131072) == 0)
							{
								ll_uv_inv.y = lr_uv.y;
								lr_uv_inv.y = ll_uv.y;
							}
							else
							{
								ll_uv_inv.y = ll_uv.y;
								lr_uv_inv.y = lr_uv.y;
							}

							// calc pos
							if (use_trs)
							{
								// The local offset follows the emitter's current scale, rotation
								// and position, so particles move with the emitter after spawn.
								pos.x = ptcl.pos.x * scale0.x;
								pos.y = ptcl.pos.y * scale0.y;
								pos.z = ptcl.pos.z * scale0.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							rot_mtx0.GetRotate(out pos, ref pos);
							pos.x += pos0.x;
							pos.y += pos0.y;
							pos.z += pos0.z;

							// calc rot
							Rot2VecBB(out right, out up, ref rot);

							// Subtracting pos0 leaves the quad centre relative to the emitter
							// position.
							pos.x -= pos0.x;
							pos.y -= pos0.y;
							pos.z -= pos0.z;

							float width = scale.x * scale0.x;
							float height = scale.y * scale0.y;
							right.x *= width;
							right.y *= width;
							right.z *= width;
							up.x *= height;
							up.y *= height;
							up.z *= height;

							// converting
							SetVtxPos(idx, ref pos, ref right, ref up);
							rhyme.rymFXParticle2Base.SetVtxUV(uvs, idx, ref ll_uv_inv, ref lr_uv_inv);
							if (update_color)
							{
								rhyme.rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
							}
							else
							{
								rhyme.rymFXParticle2Base.SetVtxAlpha(colors, idx, ref color);
							}

							if (--use_count == 0) { break; }
						}
					}
				}
			}
		}


		/// <summary>
		/// Ptcl holds one slot's spawn data and running state; frame starts at the sentinel, so new
		/// slots count as free.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public float frame = 340282300000000000000000000000000000000.0f;
		};

		class Block
		{
			public int use_count;
			public int idx_top;

			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; ++i)
				{
					ptcls[i] = new Ptcl();
				}
			}
		};
	};
}
