/*
 * Runs a billboard particle effect with 64 slots in four blocks of 16. Update calls
 * Update_Emitter, which spawns four particles every 2 frames while the plug is enabled and then
 * calls Update_PtclFromPlug. That method ages, moves and writes each live particle into the shared
 * vertex, UV and colour arrays, and Update then copies the vertices and UVs into the mesh.
 * Particles spawn on a flat rectangle, move outward at a constant speed and shrink with age. They
 * also drift along a velocity and an acceleration fixed at spawn from the emitter's rotation and
 * scale. A slot is free when its frame holds float.MaxValue.
 */
using System;
using UnityEngine;
using rhyme;
namespace eel
{
	internal class EeL_btl_crumble01_km05_a04p0 : rymFXParticle2Base
	{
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
			/// <summary>
			/// Drift per frame: the emitter rotation, and scale when it is not one, applied to (0,
			/// 0.04, -0.04) at spawn.
			/// </summary>
			public Vector3 fv0;
			/// <summary>
			/// Acceleration per frame: the emitter rotation, and scale when it is not one, applied
			/// to (0, -0.002, 0); the update adds it as an arithmetic series.
			/// </summary>
			public Vector3 fv1;
			public float frame = 3.402823E+38f;
		}
		class Block
		{
			public int use_count;
			/// <summary>
			/// First vertex index of this block: 16 particles times 4 vertices gives the 64 stride,
			/// and slot k uses idx_top + 4k.
			/// </summary>
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
					ptcls[i] = new Ptcl();
			}
		}
		private Block[] m_blocks = new Block[4];
		public EeL_btl_crumble01_km05_a04p0()
			: base(0)
		{
		}
		public override void Init()
		{
			m_max_ptcl_num = 60u;
			var uvs = new Vector2[4];
			// One quad per slot, 64 in all across the four blocks of 16.
			InitMesh(64, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * m_plug.real_color, uvs);
			for (int i = 0; i < 4; i++)
				m_blocks[i] = new Block(i * 64);
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			Update_Emitter(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void Update_Emitter(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;
			var flag = m_plug.IsEnable(cur_frame);
			if (flag && CanEmit())
			{
				// Each pass of the while loop emits one burst of four and adds 2 to the timer.
				// Example: timer 0 and elapsed 3 gives -3, then bursts fire at -3 and -1 and the
				// loop stops at 1.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					var emit_pos = m_plug.transform.position;
					var emit_rot = m_plug.transform.rotation;
					var emit_rot_mat = new rymMatrix3x3();
					emit_rot_mat.FromQuaternion(ref emit_rot);
					var emit_scale = m_plug.transform.lossyScale;
					// A scale within 1e-6 of one on every axis is flagged by setting x to
					// float.MaxValue, which lets each spawn skip the scale multiply.
					if (Mathf.Abs(1f - emit_scale.x) < 1.000000E-06f && Mathf.Abs(1f - emit_scale.y) < 1.000000E-06f && Mathf.Abs(1f - emit_scale.z) < 1.000000E-06f)
						emit_scale.x = 3.402823E+38f;
					while (m_emit_frame <= 0f)
					{
						float frame2 = frame;
						float x = frame2 / m_plug.frame_num;
						for (int rotate_z_m90 = 4; rotate_z_m90 > 0; rotate_z_m90--)
						{
							var life = 45f + m_rand.GetFloatSymmetry(15f);
							// t is the lag of this burst behind now; a particle whose life would
							// already be over is not spawned.
							var t = -m_emit_frame;
							if (t <= life)
							{
								Ptcl ptcl = null;
								int j = m_find_x;
								int k = m_find_y;
								// Round-robin search for a free slot that starts at the saved
								// cursor and wraps over all four blocks; a full pool leaves ptcl
								// null and the particle is dropped.
								for (int i = 64; i > 0; )
								{
									var block = m_blocks[k];
									for (; j < 16; j++, i--)
									{
										if (block.ptcls[j].frame == 3.402823E+38f)
										{
											ptcl = block.ptcls[j];
											block.use_count++;
											m_active_num++;
											m_find_x = j + 1;
											m_find_y = k;
											i = 0;
											break;

										}
									}
									j = 0;
									if (++k >= 4) k = 0;
								}
								// These assignments replace the cursor set on a hit, so the next
								// search starts at slot 0 of the following block.
								m_find_x = j;
								m_find_y = k;
								if (ptcl == null) continue;


								ptcl.life = life;
								// A negative frame stores the lag, and the first update converts
								// it to an age of t frames.
								ptcl.frame = -t;
								ptcl.init_pos = emit_pos;
								// The drift vectors take the emitter's orientation at spawn, so
								// later emitter rotation does not change a particle's drift.
								emit_rot_mat.GetRotate(out ptcl.fv0, 0f, 0.04f, -0.04f);
								if (emit_scale.x != 3.402823E+38f)
								{
									ptcl.fv0.x *= emit_scale.x;
									ptcl.fv0.y *= emit_scale.y;
									ptcl.fv0.z *= emit_scale.z;
								}
								emit_rot_mat.GetRotate(out ptcl.fv1, 0f, -2.000000E-03f, 0f);
								if (emit_scale.x != 3.402823E+38f)
								{
									ptcl.fv1.x *= emit_scale.x;
									ptcl.fv1.y *= emit_scale.y;
									ptcl.fv1.z *= emit_scale.z;
								}
								// 出現位置
								ptcl.pos.x = m_rand.GetFloatSymmetry(2f);
								ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
								ptcl.pos.z = 0f;
								var rotate_y_dash = m_rand.GetFloatSymmetry(6.283185f);
								rymUtil.QuaternionZXY(out ptcl.rot, rotate_y_dash, 0f, 0f);
								// Speed points outward along the spawn offset, with a random tilt
								// of up to 0.523599 radians on each axis.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f));
								// スケール等
								float scale_x, scale_y;
								{
								// Width and height are drawn separately, each 0.2 ± 0.125, so the
								// quads are generally not square.
								var init_scale = 2.000000E-01f+m_rand.GetFloatSymmetry(1.250000E-01f);
								scale_x = init_scale;
								var init_scale_2 = 2.000000E-01f+m_rand.GetFloatSymmetry(1.250000E-01f);
								scale_y = init_scale_2;
								}
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								// 汎用数値
								ptcl.unique = m_rand.GetUIntMax();
							}
						}
						m_emit_frame += 2f;
					}
				}
			}
			Update_PtclFromPlug(elapsed_frame);
		}
		void Update_PtclFromPlug(float elapsed_frame)
		{
			Vector3 plug_pos;
			Vector3 plug_scale;
			Vector3 ptcl_pos;
			Vector3 bb_axis_x;
			Vector3 bb_axis_y;
			Quaternion ptcl_rot;
			rymMatrix3x3 rot_matrix;
			bool use_plug_scale = GetTRS(out plug_pos, out ptcl_rot, out plug_scale, out rot_matrix, out ptcl_pos, out bb_axis_x, out bb_axis_y);
			var calcFrame = elapsed_frame > 0f;
			var changeable_uvs = new Vector2(0f, 0f);
			var minus_changeable_uvs = new Vector2(1f, 1f);
			var add_uv = new Vector2();
			var default_uvs = new Vector2();
			// RGB is scaled by the base tint while alpha comes unchanged from the plug, because
			// this effect has no fade curve.
			var change_color = new Color(m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a);
			var defined_update_color = m_plug.update_color || m_update_color;
			var billboard_rot = new Quaternion();
			var billboard_scale = new Vector3(1f, 1f, 1f);
			var uvs = m_uvs;
			var colors = m_colors;
			foreach (var block in m_blocks)
			{
				if (block == null) break;
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					for (int k = 15; k >= 0; k--)
					{
						Ptcl ptcl = block.ptcls[k];
						if (ptcl.frame != 3.402823E+38f)
						{
							int idx_top = block.idx_top + (k << 2);
							float elapsed;
							float life_rate;
							float frame;
							if (calcFrame)
							{
								// A newly spawned particle jumps straight to its lag age instead
								// of adding elapsed_frame.
								if (ptcl.frame >= 0f)
								{
									elapsed = elapsed_frame;
									ptcl.frame += elapsed;
								}
								else
								{
									elapsed = -ptcl.frame;
									ptcl.frame = elapsed;
								}
								// Expired: the quad is cleared, the slot goes back to the pool and
								// both counters drop.
								if (ptcl.frame > ptcl.life)
								{
									ClearVtx(idx_top);
									ptcl.frame = 3.402823E+38f;
									block.use_count--;
									m_active_num--;
									if (--use_count == 0) break;
									continue;
								}
								frame = ptcl.frame;
								life_rate = frame / ptcl.life;
								// Speed is a constant 0.04 units per frame along the spawn
								// direction.
								elapsed *= 0.04f;
								ptcl.pos.x += ptcl.speed.x * elapsed;
								ptcl.pos.y += ptcl.speed.y * elapsed;
								ptcl.pos.z += ptcl.speed.z * elapsed;
							}
							else
							{
								frame = ptcl.frame;
								life_rate = frame / ptcl.life;
							}
							billboard_rot = ptcl.rot;
							float scale_x;
							float scale_y;
							{
							    var ratio = life_rate;
							    // Size falls as 1 - 0.8r², slowly at first and then faster:
							    // life_rate 0.5 gives 0.8, and the end of life gives 0.2.
							    ratio *= ratio;
							    scale_x = 1f+-0.8f*ratio;
							    scale_y = 1f+-0.8f*ratio;
							}
							billboard_scale.x = ptcl.scale_x * scale_x;
							billboard_scale.y = ptcl.scale_y * scale_y;
							uint unique = ptcl.unique;
							// Bits 16 and 17 each swap the 0 and 1 passed as add_uv and
							// default_uvs, which gives four UV pairings.
							if ((unique & 65536u) == 0u)
							{
								add_uv.x = minus_changeable_uvs.x;
								default_uvs.x = changeable_uvs.x;
							}
							else
							{
								add_uv.x = changeable_uvs.x;
								default_uvs.x = minus_changeable_uvs.x;
							}
							if ((unique & 131072u) == 0u)
							{
								add_uv.y = minus_changeable_uvs.y;
								default_uvs.y = changeable_uvs.y;
							}
							else
							{
								add_uv.y = changeable_uvs.y;
								default_uvs.y = minus_changeable_uvs.y;
							}
							if (use_plug_scale)
							{
								ptcl_pos.x = ptcl.pos.x * plug_scale.x;
								ptcl_pos.y = ptcl.pos.y * plug_scale.y;
								ptcl_pos.z = ptcl.pos.z * plug_scale.z;
							}
							else
							{
								ptcl_pos = ptcl.pos;
							}
							// The offset is scaled by the plug scale only when GetTRS returns
							// true, and it is then rotated by the plug rotation.
							rot_matrix.GetRotate(out ptcl_pos, ref ptcl_pos);
							ptcl_pos.x += plug_pos.x;
							ptcl_pos.y += plug_pos.y;
							ptcl_pos.z += plug_pos.z;
							var t = ptcl.frame;
							// Constant drift is age times fv0, so age 4 adds 4 × fv0.
							ptcl_pos.x += t * ptcl.fv0.x;
							ptcl_pos.y += t * ptcl.fv0.y;
							ptcl_pos.z += t * ptcl.fv0.z;
							var t_3 = ptcl.frame;
							// t(t+1)/2 sums fv1 over frames 1 to t, a stepped constant
							// acceleration. Example: age 4 gives 10, so with an unrotated emitter
							// of unit scale the particle has fallen 0.02.
							var fv = t_3 * 5.000000E-01f * (t_3 + 1);
							ptcl_pos.x += fv * ptcl.fv1.x;
							ptcl_pos.y += fv * ptcl.fv1.y;
							ptcl_pos.z += fv * ptcl.fv1.z;
							Rot2VecBB(out bb_axis_x, out bb_axis_y, ref billboard_rot);
							// Removing plug_pos leaves SetVtxPos with the rotated offset plus
							// drift, relative to the plug.
							ptcl_pos.x -= plug_pos.x;
							ptcl_pos.y -= plug_pos.y;
							ptcl_pos.z -= plug_pos.z;
							float t2 = billboard_scale.x * plug_scale.x;
							float t3 = billboard_scale.y * plug_scale.y;
							bb_axis_x.x = bb_axis_x.x * t2;
							bb_axis_x.y = bb_axis_x.y * t2;
							bb_axis_x.z = bb_axis_x.z * t2;
							bb_axis_y.x = bb_axis_y.x * t3;
							bb_axis_y.y = bb_axis_y.y * t3;
							bb_axis_y.z = bb_axis_y.z * t3;
							SetVtxPos(idx_top, ref ptcl_pos, ref bb_axis_x, ref bb_axis_y);
							SetVtxUV(uvs, idx_top, ref add_uv, ref default_uvs);
							// Colour is written only when the plug or m_update_color asks for it;
							// otherwise this loop leaves the vertex colours untouched.
							if (defined_update_color)
							{
								SetVtxColor(colors, idx_top, ref change_color);
							}
							// Stop once every live slot in this block has been visited.
							if (--use_count == 0) break;
						}
					}
				}
			}
		}
	}
}
