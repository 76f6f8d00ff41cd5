/*
 * Runs a pooled billboard particle effect on rhyme.rymFXParticle2Base. Update calls Simulate.
 * While the plug is enabled and CanEmit allows, Simulate spawns two particles every two frames
 * into free Ptcl slots. The private Update then ages each live slot, frees expired ones, and
 * writes each quad into the vertex, UV and colour arrays before they are copied to m_mesh. Init
 * must run first, because it builds the blocks and the mesh. A slot is free while its frame holds
 * the large sentinel value.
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
	class EeL_btl_crumble02_km06_a03p0 : rhyme.rymFXParticle2Base
	{
		private Block[] m_blocks = new Block[2];

		public EeL_btl_crumble02_km06_a03p0() : base(0)
		{
		}

		override public void Init()
		{
			m_max_ptcl_num = 30;

			int num = m_blocks.Length;
			Color color0 = new Color(0.502935f, 0.502935f, 0.502935f) * m_plug.real_color;
			Vector2[] uv_info = new Vector2[]{ new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh(32, color0, uv_info);

			for (int i = 0; i < num; ++i)
			{
				// Each block holds 16 quads of four vertices, so block i starts at vertex i * 64
				// and a slot's quad starts at idx_top + yy * 4.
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
				// m_emit_frame is a countdown. Once it is at or below zero, each loop round emits
				// and adds 2 until it is positive again, so a long frame catches up. Example: 0.5
				// minus an elapsed_frame of 5 gives -4.5, so rounds run at -4.5, -2.5 and -0.5 and
				// stop at 1.5.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					Vector3 pos_init = m_plug.transform.position;
					Quaternion rot_init = m_plug.transform.rotation;
					rhyme.rymMatrix3x3 rot_mtx_init; rot_mtx_init = new rhyme.rymMatrix3x3();
					rot_mtx_init.FromQuaternion(ref rot_init);
					Vector3 scale_init = m_plug.transform.lossyScale;
					// A lossy scale of (1, 1, 1) is flagged by storing the sentinel in
					// scale_init.x, which makes the spawn code below skip its per-axis scaling.
					if (Mathf.Abs(1 - scale_init.x) < 0.000001f && Mathf.Abs(1 - scale_init.y) < 0.000001f && Mathf.Abs(1 - scale_init.z) < 0.000001f)
					{
						scale_init.x = 340282300000000000000000000000000000000.0f;
					}

					while (m_emit_frame <= 0)
					{
						float normalized_time = frame / m_plug.frame_num;

						int num = 2;
						// elapsed is how many frames late this round fires. The particle stores it
						// as a negative frame and so starts already aged, and a spawn later than
						// its own life is dropped without taking a slot.
						float elapsed = -m_emit_frame;
						for (; 0 < num; --num)
						{
							float life = 45 + m_rand.GetFloatSymmetry(15);
							if (elapsed <= life)
							{
								Ptcl ptcl = null;
								{
									int xx = m_find_x, yy = m_find_y;
									// Up to 32 slots are scanned from the cursor, wrapping from
									// the last block back to the first. count falls only on busy
									// slots and is zeroed on a hit.
									int count = 32;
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
								// With no free slot this particle is skipped, yet the countdown
								// still gains 2 after the round, so the loop ends.
								if (ptcl == null)
								{
									continue;
								}

								{
									ptcl.life = life;
									ptcl.frame = -elapsed;
									ptcl.init_pos = pos_init;
									// fv0 is a fixed per-frame drift and fv1 a per-frame
									// acceleration, both set from the spawn rotation and, unless
									// flagged, the spawn scale. Update adds both according to the
									// particle's age.
									rot_mtx_init.GetRotate(out ptcl.fv0, 0, 0.04f, -0.04f);
									if (scale_init.x != 340282300000000000000000000000000000000.0f) // mean enable
									{
										ptcl.fv0.x *= scale_init.x;
										ptcl.fv0.y *= scale_init.y;
										ptcl.fv0.z *= scale_init.z;
									}
									rot_mtx_init.GetRotate(out ptcl.fv1, 0, -0.002f, 0);
									if (scale_init.x != 340282300000000000000000000000000000000.0f) // mean enable
									{
										ptcl.fv1.x *= scale_init.x;
										ptcl.fv1.y *= scale_init.y;
										ptcl.fv1.z *= scale_init.z;
									}
									ptcl.pos.x = m_rand.GetFloatSymmetry(0.5f);
									ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
									ptcl.pos.z = 0;
									float rz = m_rand.GetFloatSymmetry(Mathf.PI * 2);
									Util.QuaternionZXY(out ptcl.rot, rz, 0, 0);
									// speed points the same way as the random start offset, so
									// particles move outward; it is then tilted by random angles
									// on each axis.
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									Util.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.5235987f), m_rand.GetFloatSymmetry(0.5235987f), m_rand.GetFloatSymmetry(0.5235987f));
									float scale_x = 0.2f + m_rand.GetFloatSymmetry(0.125f);
									float scale_y = 0.2f + m_rand.GetFloatSymmetry(0.125f);
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
									// Bits of unique later pick the sprite's u and v mirroring, so
									// that choice stays fixed for the particle's life.
									ptcl.unique = m_rand.GetUIntMax();
								}
							}
						}
						m_emit_frame += 2;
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
			Color color_in = new Color(m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a);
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
					// Counts the live slots still to visit, so the scan stops once every live one
					// in the block is drawn.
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
								// An expired slot clears its quad and returns to the sentinel, so
								// the slot search can reuse it.
								if (ptcl.frame > ptcl.life)
								{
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
								elapsed *= 0.04f;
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
								// Size falls with the square of life_rate: 1 at spawn, 0.8 halfway
								// (1 - 0.8 * 0.25) and 0.2 at the end, all times the particle's
								// base size.
								t *= t;
								scale_x = 1 + -0.8f * t;
								scale_y = 1 + -0.8f * t;
								scale.x = ptcl.scale_x * scale_x;
								scale.y = ptcl.scale_y * scale_y;
							}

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
								// and position, so particles keep moving with the emitter after
								// spawn.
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

							float frame = ptcl.frame;
							pos.x += frame * ptcl.fv0.x;
							pos.y += frame * ptcl.fv0.y;
							pos.z += frame * ptcl.fv0.z;

							float age = ptcl.frame;
							// accel_sum is 1 + 2 + ... + age, the total of an acceleration applied
							// once per frame. Age 10 gives 55 times fv1, while the fv0 drift grows
							// only linearly.
							float accel_sum = age * 0.5f * (age + 1.0f);
							pos.x += accel_sum * ptcl.fv1.x;
							pos.y += accel_sum * ptcl.fv1.y;
							pos.z += accel_sum * ptcl.fv1.z;

							// calc rot
							Rot2VecBB(out right, out up, ref rot);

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
							if (update_color) { rhyme.rymFXParticle2Base.SetVtxColor(colors, idx, ref color_in); }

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
			public Vector3 fv0;
			public Vector3 fv1;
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
