/*
 * Spawns short-lived streak particles that burst from the plug position in random directions and
 * drift under a small rotated pull, then writes one camera-facing quad per particle into a shared
 * vertex buffer. Update calls Emit, which fires a burst each time 4 frames of elapsed time have
 * built up, fills free slots from 22 blocks of 16, and stores the elapsed time in m_elapsed_frame.
 * CA then uses and clears that stored time, ages each live particle, frees it after 45 frames, and
 * appends quads to the sample object's arrays from its m_child_pi cursor onward. CI builds a new
 * instance through the base helper.
 */
using System;
using UnityEngine;
using rhyme;
namespace eel
{
	internal class EeL_btl_damage_gokon_01p3 : rhyme.rymFXParticle2Base
	{
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public Vector3 speed;
			public float scale_x;
			public float scale_y;
			public Vector3 prev_pos;
			public Vector3 move_dir;
			public Vector3 fv0;
			/// <summary>
			/// A value of float.MaxValue marks a free slot, and a negative value marks a particle
			/// emitted late that has not yet been aged.
			/// </summary>
			public float frame = float.MaxValue;
			public Ptcl()
			{
			}
		}
		private class Block
		{
			/// <summary>
			/// Number of live particles in this block, so CA can skip empty blocks and stop
			/// scanning once each live one has been visited.
			/// </summary>
			public int use_count;
			public EeL_btl_damage_gokon_01p3.Ptcl[] ptcls = new EeL_btl_damage_gokon_01p3.Ptcl[16];
			public Block()
			{
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_damage_gokon_01p3.Ptcl();
				}
			}
		}
		private EeL_btl_damage_gokon_01p3.Block[] m_blocks;
		/// <summary>
		/// Elapsed time passed from Emit to CA; CA resets it to zero, so a second CA call with no
		/// Update in between does not age particles again.
		/// </summary>
		private float m_elapsed_frame;
		public EeL_btl_damage_gokon_01p3() : base(3)
		{
		}
		public override void CSI(int num)
		{
			this.m_max_ptcl_num = 337u;
			Vector2[] uvs = new Vector2[]
			{
				new Vector2(1f, -0f),
				new Vector2(1f, 1f),
				new Vector2(-0f, 0f),
				new Vector2(0f, 1f)
			};
			base.SetTwoColors(new Color(0.753425f, 0.565558f, 0.502935f, 1f), 0f, 2f);
			// The vertex count is sized at 337 particles per instance, matching m_max_ptcl_num
			// above.
			base.InitMesh(num * 337, new Color(1f, 1f, 1f, 1f) * ((rymFXObject)this.m_p2child_work.root).m_plug.real_color, uvs);
		}
		public override void Init()
		{
			this.m_blocks = new EeL_btl_damage_gokon_01p3.Block[22];
			for (int i = 0; i < 22; i++)
			{
				this.m_blocks[i] = new EeL_btl_damage_gokon_01p3.Block();
			}
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			this.Emit(elapsed_frame, this.m_fx_cur_frame, true);
		}
		private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float end = cur_frame;
			if (end <= this.m_p2child_plug.end && base.CanEmit())
			{
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 pos = this.m_p2child_plug.pos;
					Quaternion rot = this.m_p2child_plug.rot;
					rymMatrix3x3 rot_mtx = new rymMatrix3x3();
					rot_mtx.FromQuaternion(ref rot);
					Vector3 scale = this.m_p2child_plug.scale;
					// If the plug scale is 1 on every axis, scale.x is set to MaxValue as a flag
					// so the fv0 scaling below is skipped.
					if (Mathf.Abs(1f - scale.x) < 1E-06f && Mathf.Abs(1f - scale.y) < 1E-06f && Mathf.Abs(1f - scale.z) < 1E-06f)
					{
						scale.x = float.MaxValue;
					}
					while (this.m_emit_frame <= 0f)
					{
						float frame = end;
						float rate = frame / this.m_p2child_plug.end;
						float emit_num;
						float t = rate;
						// The burst size falls linearly with progress through the plug: rate 0
						// gives 30, rate 0.5 gives 15.5 and then (int)15.6 = 15, and rate 1 gives
						// 1; the +0.1 stops float error from rounding an exact count down.
						emit_num = 30f + -29f * t;
						int count = (int)(emit_num + 0.1f);
						if (count > 0)
						{
							float over_frame = -this.m_emit_frame;
							// over_frame is how late this burst is; a burst more than 45 frames
							// late would already have outlived the 45-frame life, so it is
							// skipped.
							if (over_frame <= 45f)
							{
								for (; count > 0; count--)
								{
									EeL_btl_damage_gokon_01p3.Ptcl ptcl = null;
									int find_x = this.m_find_x;
									int find_y = this.m_find_y;
									// 352 = 22 × 16, so one search visits every slot at most once,
									// starting at the saved cursor and wrapping past the last
									// block.
									int search_num = 352;
									while (search_num > 0)
									{
										EeL_btl_damage_gokon_01p3.Block block = this.m_blocks[find_y];
										while (find_x < 16)
										{
											if (block.ptcls[find_x].frame == float.MaxValue)
											{
												ptcl = block.ptcls[find_x];
												block.use_count++;
												this.m_active_num++;
												this.m_find_x = find_x + 1;
												this.m_find_y = find_y;
												search_num = 0;
												break;
											}
											find_x++;
											search_num--;
										}
										find_x = 0;
										if (++find_y >= 22)
										{
											find_y = 0;
										}
									}
									this.m_find_x = find_x;
									this.m_find_y = find_y;
									if (ptcl != null)
									{
										// The negative frame holds the lateness, and CA turns it
										// into the particle's starting age on the first update.
										ptcl.frame = -over_frame;
										ptcl.init_pos = pos;
										// fv0 is a tiny downward vector in the plug's rotated
										// frame; CA scales it by a growing fall term to bend the
										// path.
										rot_mtx.GetRotate(out ptcl.fv0, 0f, -0.0001f, 0f);
										if (scale.x != float.MaxValue)
										{
											ptcl.fv0.x *= scale.x;
											ptcl.fv0.y *= scale.y;
											ptcl.fv0.z *= scale.z;
										}
										float sin_a;
										float cos_a;
										rymSinCos.Get(this.m_rand.GetFloat(6.28318548f), out sin_a, out cos_a);
										float theta = this.m_rand.GetFloatSymmetry();
										if (theta >= 0f)
										{
											// Taking the square root of a symmetric random value
											// sends positive values to polar angles in [0, π/2]
											// and negative values to [π/2, π], covering the whole
											// sphere.
											theta = rymUtil.FastSqrt(theta) * 1.57079637f;
										}
										else
										{
											theta = 3.14159274f - rymUtil.FastSqrt(-theta) * 1.57079637f;
										}
										float sin_t;
										float cos_t;
										rymSinCos.Get(theta, out sin_t, out cos_t);
										ptcl.pos.x = sin_a * sin_t;
										ptcl.pos.y = cos_a * sin_t;
										ptcl.pos.z = cos_t;
										// pos is a unit direction, so speed starts along that same
										// outward direction.
										ptcl.speed = ptcl.pos;
										ptcl.speed.Normalize();
										float speed_scale;
										float speed_t = rate;
										// Early bursts are faster: at rate 0.25, speed_t is 0.5,
										// which gives a base of 0.6 plus a random spread scaled by
										// 0.05; from rate 0.5 on, the base stays at 0.2.
										if (speed_t < 0.5f)
										{
											speed_t *= 2f;
											speed_scale = 1f + -0.8f * speed_t + this.m_rand.GetFloatSymmetry(0.1f * speed_t);
										}
										else
										{
											speed_t = (speed_t - 0.5f) * 2f;
											speed_scale = 0.2f + this.m_rand.GetFloatSymmetry(0.1f);
										}
										ptcl.speed.x = ptcl.speed.x * speed_scale;
										ptcl.speed.y = ptcl.speed.y * speed_scale;
										ptcl.speed.z = ptcl.speed.z * speed_scale;
										float scale_x;
										float scale_y;
										float scale_t = rate;
										// Size shrinks over the first half of the plug: at rate
										// 0.25 the width is 0.0375 and the height is 0.15, and
										// after that the size stays at 0.025 by 0.1.
										if (scale_t < 0.5f)
										{
											scale_t *= 2f;
											scale_x = 0.05f + -0.025f * scale_t;
											scale_y = 0.2f + -0.1f * scale_t;
										}
										else
										{
											scale_t = (scale_t - 0.5f) * 2f;
											scale_x = 0.025f;
											scale_y = 0.1f;
										}
										ptcl.scale_x = scale_x;
										ptcl.scale_y = scale_y;
										// MaxValue sentinels mean there is no previous position
										// and no known direction yet, so CA draws nothing until
										// the particle has moved.
										ptcl.prev_pos.x = float.MaxValue;
										ptcl.move_dir.x = float.MaxValue;
									}
								}
							}
						}
						// Each pass adds one 4-frame interval, so a long frame can fire several
						// bursts in one call.
						this.m_emit_frame += 4f;
					}
				}
			}
			this.m_elapsed_frame = elapsed_frame;
		}
		public override void CA()
		{
			float elapsed_frame = this.m_elapsed_frame;
			this.m_elapsed_frame = 0f;
			Vector3 trans;
			Vector3 base_pos;
			Quaternion rot;
			Vector3 scale;
			rymMatrix3x3 rot_mtx;
			Vector3 vtx_pos;
			Vector3 right;
			Vector3 dir;
			// The returned flag decides whether particle positions are scaled by the plug scale
			// before they are rotated.
			bool treated_as_RoundScaleType = base.GetTRS_C(out trans, out base_pos, out rot, out scale, out rot_mtx, out vtx_pos, out right, out dir);
			bool is_updating = elapsed_frame > 0f;
			Color color = this.m_p2child_plug.color;
			Color vtx_color = default(Color);
			this.m_update_color = true;
            vtx_color.r = color.r;
            vtx_color.g = color.g;
            vtx_color.b = color.b;
			Vector3 ptcl_scale = new Vector3(1f, 1f, 1f);
			// Quads are appended to the sample object's arrays starting at its cursor, four
			// vertices per quad, and the cursor is written back at the end so the next writer
			// continues after them.
			rymFXObject sample = this.m_p2child_work.sample;
			int m_child_pi = sample.m_child_pi;
			Vector2[] m_uvs = sample.m_uvs;
			Color[] m_colors = sample.m_colors;
			EeL_btl_damage_gokon_01p3.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_damage_gokon_01p3.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int remaining = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_damage_gokon_01p3.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							float t;
							float step;
							if (is_updating)
							{
								if (ptcl.frame >= 0f)
								{
									step = elapsed_frame;
									ptcl.frame += step;
								}
								else
								{
									// A freshly emitted particle starts at its lateness instead of
									// adding this frame's elapsed time.
									step = -ptcl.frame;
									ptcl.frame = step;
								}
								if (ptcl.frame > 45f)
								{
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									if (--remaining == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									float frame = ptcl.frame;
									// 0.022222 ≈ 1/45, so t runs from 0 to 1 over the lifetime,
									// and each frame moves the particle by speed × 0.05.
									t = frame * 0.022222f;
									step = 0.05f * step;
									ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
									ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
									ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
								}
							}
							else
							{
								float frame = ptcl.frame;
								t = frame * 0.022222f;
							}
							ptcl_scale.x = ptcl.scale_x;
							ptcl_scale.y = ptcl.scale_y;
							float scale_x;
							float t_sq = t;
							t_sq *= t_sq;
							// Alpha fades as 1 − t²; for example, at frame 22.5, t is 0.5 and
							// alpha is 0.75 of the plug alpha.
							scale_x = 1f - t_sq;
							vtx_color.a = color.a * scale_x;
							if (treated_as_RoundScaleType)
							{
								vtx_pos.x = ptcl.pos.x * scale.x;
								vtx_pos.y = ptcl.pos.y * scale.y;
								vtx_pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								vtx_pos = ptcl.pos;
							}
							rot_mtx.GetRotate(out vtx_pos, ref vtx_pos);
							vtx_pos.x = vtx_pos.x + trans.x;
							vtx_pos.y = vtx_pos.y + trans.y;
							vtx_pos.z = vtx_pos.z + trans.z;
							float life_frame = ptcl.frame;
							// fall = f(f+1)/2 adds up a pull that grows by one step each frame; at
							// frame 10 it is 55, which is an offset of 0.0055 along fv0 before
							// scaling.
							float fall = 0.5f * life_frame * (life_frame + 1f);
							vtx_pos.x = vtx_pos.x + fall * ptcl.fv0.x * scale.x;
							vtx_pos.y = vtx_pos.y + fall * ptcl.fv0.y * scale.y;
							vtx_pos.z = vtx_pos.z + fall * ptcl.fv0.z * scale.z;
							// On the first drawn frame only the position, taken relative to trans,
							// is recorded, because a streak needs a direction of motion.
							if (ptcl.prev_pos.x == float.MaxValue)
							{
								ptcl.prev_pos = vtx_pos - trans;
								if (--remaining == 0)
								{
									break;
								}
							}
							else
							{
								// Motion is measured relative to trans so that moving the plug
								// does not turn the streak.
								dir.x = vtx_pos.x - trans.x - ptcl.prev_pos.x;
								dir.y = vtx_pos.y - trans.y - ptcl.prev_pos.y;
								dir.z = vtx_pos.z - trans.z - ptcl.prev_pos.z;
								float len_sq = dir.x * dir.x + dir.y * dir.y + dir.z * dir.z;
								// Motion shorter than 0.01 units reuses the last known direction
								// and keeps prev_pos unchanged, so small steps add up; with no
								// known direction yet the particle is not drawn.
								if (len_sq > 0.0001f)
								{
									len_sq = 1f / Mathf.Sqrt(len_sq);
									dir.x = dir.x * len_sq;
									dir.y = dir.y * len_sq;
									dir.z = dir.z * len_sq;
									ptcl.move_dir = dir;
									ptcl.prev_pos = vtx_pos - trans;
								}
								else
								{
									if (ptcl.move_dir.x != float.MaxValue)
									{
										dir = ptcl.move_dir;
									}
									else
									{
										if (--remaining == 0)
										{
											break;
										}
										continue;
									}
								}
								if (dir.x == 0f && dir.y == 0f && dir.z == 0f)
								{
									right = rymFXObject._cam_right;
								}
								else
								{
									float to_cam_x = rymFXObject._cam_pos.x - vtx_pos.x;
									float to_cam_y = rymFXObject._cam_pos.y - vtx_pos.y;
									float to_cam_z = rymFXObject._cam_pos.z - vtx_pos.z;
									// right is the cross product of the motion direction and the
									// vector to the camera, so the quad stays lengthwise along the
									// motion while facing the camera.
									right.x = dir.y * to_cam_z - to_cam_y * dir.z;
									right.y = dir.z * to_cam_x - to_cam_z * dir.x;
									right.z = dir.x * to_cam_y - to_cam_x * dir.y;
									right.Normalize();
								}
								vtx_pos.x = vtx_pos.x - base_pos.x;
								vtx_pos.y = vtx_pos.y - base_pos.y;
								vtx_pos.z = vtx_pos.z - base_pos.z;
								float width = ptcl_scale.x * scale.x;
								float height = ptcl_scale.y * scale.y;
								// The quad is moved back along the motion by 0.6 of its height.
								float offset = -0.6f * height;
								vtx_pos.x = vtx_pos.x + dir.x * offset;
								vtx_pos.y = vtx_pos.y + dir.y * offset;
								vtx_pos.z = vtx_pos.z + dir.z * offset;
								right.x = right.x * width;
								right.y = right.y * width;
								right.z = right.z * width;
								dir.x = dir.x * height;
								dir.y = dir.y * height;
								dir.z = dir.z * height;
								// Writes the quad at the cursor and then its colour, whose alpha
								// holds the fade.
								base.SetVtxPos_C(m_child_pi, ref vtx_pos, ref right, ref dir, ref m_uvs, ref m_colors);
								rymFXParticle2Base.SetVtxColor(m_colors, m_child_pi, ref vtx_color);
								m_child_pi += 4;
								if (--remaining == 0)
								{
									break;
								}
							}
						}
					}
				}
			}
			sample.m_child_pi = m_child_pi;
		}
		public override rymFXObject CI(float ptcl_life)
		{
			// Creates a new instance of this class, which the base helper sets up with the given
			// particle life.
			return base.P2ChildObject_Script_Instantiate_Init(new EeL_btl_damage_gokon_01p3(), ptcl_life);
		}
	}
}
