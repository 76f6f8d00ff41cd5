/*
 * Emits one streak particle per frame from points on a sphere of radius 0.75 around the emitter.
 * Each moves outward at a speed that eases down to zero and is drawn as a billboard line along its
 * recent motion. EmitParticles counts m_emit_frame down and fills a single 16-slot Block, where a
 * slot is free while its frame is float.MaxValue. Each particle gets its own life, a rotated drift
 * in fv0 and random bits in unique that flip its texture. UpdateParticles ages particles and picks
 * one of 16 cells in a 4 by 4 atlas from normalized age. A particle needs at least two updates
 * before it is drawn, because the line direction comes from how its position changes between
 * calls.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_hit_atkup_01p2 : rymFXParticle2Base {

		private Block[] m_blocks = new Block[1];

		public EeL_btl_hit_atkup_01p2()
			: base(2)
		{
		}

		/// <summary>
		/// Lower-left corners of the 16 cells of a 4 by 4 texture atlas, listed from the top row
		/// down; index 0 is (0, 0.75) and index 15 is (0.75, 0).
		/// </summary>
		private static Vector2[] ms_uvs = new Vector2[16] {
			new Vector2(0 / 4.0f,	3 / 4.0f),
			new Vector2(1 / 4.0f,	3 / 4.0f),
			new Vector2(2 / 4.0f,	3 / 4.0f),
			new Vector2(3 / 4.0f,	3 / 4.0f),

			new Vector2(0 / 4.0f,	2 / 4.0f),
			new Vector2(1 / 4.0f,	2 / 4.0f),
			new Vector2(2 / 4.0f,	2 / 4.0f),
			new Vector2(3 / 4.0f,	2 / 4.0f),

			new Vector2(0 / 4.0f,	1 / 4.0f),
			new Vector2(1 / 4.0f,	1 / 4.0f),
			new Vector2(2 / 4.0f,	1 / 4.0f),
			new Vector2(3 / 4.0f,	1 / 4.0f),

			new Vector2(0 / 4.0f,	0 / 4.0f),
			new Vector2(1 / 4.0f,	0 / 4.0f),
			new Vector2(2 / 4.0f,	0 / 4.0f),
			new Vector2(3 / 4.0f,	0 / 4.0f)
		};

		public override void Init()
		{
			m_max_ptcl_num = 16;

			Vector2[] uvs = new Vector2[4] {
				new Vector2(),
				new Vector2(),
				new Vector2(),
				new Vector2()
			};

			// UVs start empty because UpdateParticles writes each particle's atlas cell on every
			// update.
			InitMesh(16 * 1, Color.white * m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new Block(i * (16 * 4));
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			EmitParticles(
				elapsed_frame,
				m_fx.GetCurFrame(),
				true);
			m_mesh.vertices = m_verts;
			// UVs change on every update as the atlas cell advances, so they are copied to the
			// mesh along with the vertices.
			m_mesh.uv = m_uvs;
		}

		private void EmitParticles(
			float elapsed_frame,
			float cur_frame,
			bool enable_skip
		)
		{
			// ptcl
			{
				float diff_frame = cur_frame - m_plug.start;
				bool emit = m_plug.IsEnable(cur_frame);
				if (emit && CanEmit())
				{
					m_emit_frame -= elapsed_frame;
					if (m_emit_frame <= 0)
					{
						Vector3 pos = m_plug.transform.position;
						Quaternion rot = m_plug.transform.rotation;
						rymMatrix3x3 rot_mat;
						rot_mat = new rymMatrix3x3();
						rot_mat.FromQuaternion(ref rot);
						Vector3 parent_lossy_scale = m_plug.transform.lossyScale;
						// A lossy scale within 0.000001 of 1 on every axis is flagged by setting x
						// to float.MaxValue, so the drift below is left unscaled.
						if (Mathf.Abs(1 - parent_lossy_scale.x) < 0.000001f &&
							Mathf.Abs(1 - parent_lossy_scale.y) < 0.000001f &&
							Mathf.Abs(1 - parent_lossy_scale.z) < 0.000001f)
						{
							parent_lossy_scale.x = float.MaxValue;
						}

						// The countdown advances by 1, so one particle is due per frame; an
						// elapsed time of 3 queues up to three emissions, each with its own
						// lateness ef.
						for (; m_emit_frame <= 0.0f; m_emit_frame++)
						{
							var diff = diff_frame;
							{
								float v = diff / m_plug.frame_num;
							}
							var ef = -m_emit_frame;
							// Each emission draws its own life, 24 plus a random offset from
							// GetFloatSymmetry(8.0f), and a late emission is skipped when its
							// lateness exceeds that life.
							var life = 24 + m_rand.GetFloatSymmetry(8.0f);

							if (ef <= life)
							{
								// １フレームに複数追加されている事がある；フレームレートの為など
								{
									Ptcl out_p = null;
									int i = m_find_x;
									int b = m_find_y;
									for (int c = 16; c > 0; )
									{
										Block out_b = m_blocks[b];
										for (; i < 16; i++, c--)
										{
											if (out_b.ptcls[i].frame == float.MaxValue)
											{
												out_p = out_b.ptcls[i];
												out_b.use_count++;
												m_active_num++;
												m_find_x = i + 1;
												m_find_y = b;
												c = 0;
												break;
											}
										}
										i = 0;
										if (++b >= 1)
										{
											b = 0;
										}
									}
									m_find_x = i;
									m_find_y = b;
									if (out_p == null)
									{
										continue;
									}

									out_p.life = life;
									out_p.frame = -ef;
									out_p.init_pos = pos;

									// fv0 is the small vector (0, -0.01, 0.001) passed through the
									// emitter's rotation; in update it is scaled by a triangular
									// number of the age to give a growing drift.
									rot_mat.GetRotate(out out_p.fv0, 0, -0.01f, 0.001f);

									if (parent_lossy_scale.x != float.MaxValue)
									{
										out_p.fv0.x *= parent_lossy_scale.x;
										out_p.fv0.y *= parent_lossy_scale.y;
										out_p.fv0.z *= parent_lossy_scale.z;
									}
									{
										// Random point on a sphere of radius 0.75: theta is
										// shifted down by half of pi, and phi takes the square
										// root of a signed random value and folds negative ones
										// around pi. For phi_rand 0.25 the root is 0.5 and phi is
										// pi/4; for -0.25, phi is 3pi/4.
										var theta = m_rand.GetFloat(3.141592f) - Mathf.PI * 0.5f;
										float sin_theta, cos_theta;
										rymSinCos.Get(theta, out sin_theta, out cos_theta);
										var phi_rand = m_rand.GetFloatSymmetry();
										float phi;
										if (phi_rand >= 0)	{	phi = rymUtil.FastSqrt(phi_rand) * (Mathf.PI * 0.5f);			}
										else				{	phi = Mathf.PI - (rymUtil.FastSqrt(-phi_rand) * (Mathf.PI * 0.5f));}
										float sin_phi, cos_phi;
										rymSinCos.Get(phi, out sin_phi, out cos_phi);
										out_p.pos.x = 0.75f * sin_theta * sin_phi;
										out_p.pos.y = 0.75f * cos_theta * sin_phi;
										out_p.pos.z = 0.75f * cos_phi;
									}
									// The direction of travel is the unit vector from the emitter
									// out to the start point, so particles fly outward.
									out_p.speed = out_p.pos;
									out_p.speed.Normalize();
									{
										float var_scale_x, var_scale_y;
										float scale_symmetry = m_rand.GetFloatSymmetry(0.1f);
										var_scale_x = 0.4f + scale_symmetry;
										var_scale_y = 0.8f + scale_symmetry;

										out_p.scale_x = var_scale_x;
										out_p.scale_y = var_scale_y;
									}
									// Bits 16 and 17 of this random value later choose the
									// horizontal and vertical texture flips.
									out_p.unique = m_rand.GetUIntMax();

									// w0 is the starting speed factor and w1 the final one; with
									// w1 at 0 the particle comes to rest at the end of its life.
									out_p.w0 = 0.05f + m_rand.GetFloatSymmetry(0.025f);
									out_p.w1 = 0;
									// float.MaxValue in prev_pos.x and move_dir.x means that no
									// previous position or direction has been recorded yet.
									out_p.prev_pos.x = float.MaxValue;
									out_p.move_dir.x = float.MaxValue;
								}
							}
						}
					}
				}
			}
			UpdateParticles(elapsed_frame);
		}

		private void UpdateParticles(
			float elapsed_frame
		)
		{
			Vector3 parent_pos, parent_lossy_scale, mpos, up, right;
			Quaternion parent_rot;
			rymMatrix3x3 ast;
			bool is_scaled = GetTRS(
				out parent_pos,
				out parent_rot,
				out parent_lossy_scale,
				out ast,
				out mpos,
				out up,
				out right);

			bool update_frame = (elapsed_frame > 0);

			Color real_color = m_plug.real_color;
			Color col = new Color();
			m_update_color = true;
			col.r = real_color.r;
			col.a = real_color.a;

			var scale2 = new Vector3(1, 1, 1);
			Vector2 vv_left = new Vector2(0, 0);
			Vector2 vv_right = new Vector2(1, 1);
			Vector2 uv_left = new Vector2();
			Vector2 uv_right = new Vector2();

			// uv
			Vector2[] verts_uv = m_uvs;
			// col
			Color[] verts_col = m_colors;
			foreach (var block in m_blocks)
			{
				if (block == null)
				{
					break;
				}
				var use_count = block.use_count;
				if (use_count <= 0)
				{
					continue;
				}
				for (int j = 15; j >= 0; j--)
				{
					var p = block.ptcls[j];
					if (p.frame == float.MaxValue)
					{
						continue;
					}
					var vi = block.idx_top + (j * 4);
					float t;
					if (update_frame)
					{
						float elapsed_frame2;
						if (p.frame >= 0)
						{
							elapsed_frame2 = elapsed_frame;
							p.frame += elapsed_frame;
						}
						else
						{
							elapsed_frame2 = -p.frame;
							p.frame = elapsed_frame2;
						}
						// Expire once the age passes this particle's own life.
						if (p.frame > p.life)
						{
							ClearVtx(vi);
							p.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if (--use_count == 0)
							{
								break;
							}
							continue;
						}

						var frame = p.frame;
						t = frame / p.life;
						{
							// Ease-out 2t - t squared: at t = 0.5 it is 0.75, so w is w0 + (0 -
							// w0) * 0.75 = 0.25 * w0, and this step moves a quarter of the
							// starting rate times the elapsed frames.
							var ease_t = -t * (t - 2);
							var w = p.w0 + (p.w1 - p.w0) * ease_t;
							elapsed_frame2 *= w;
						}
						p.pos.x += p.speed.x * elapsed_frame2;
						p.pos.y += p.speed.y * elapsed_frame2;
						p.pos.z += p.speed.z * elapsed_frame2;
					}
					else
					{
						var frame = p.frame;
						t = frame / p.life;
					}
					scale2.x = p.scale_x;
					scale2.y = p.scale_y;

					// start => red
					{
						float g, b;
						var lt = t;
						// Red stays at real_color.r while green and blue fall linearly to zero; at
						// t = 0.5 green is 0.377 and blue 0.064 before the real_color scale.
						g = 0.753425f - 0.753425f * lt;
						b = 0.127202f - 0.127202f * lt;
						col.g = real_color.g * g;
						col.b = real_color.b * b;
					}

					// uv
					{
						// A clear bit starts the coordinates reversed (left 1, right 0), so the
						// quad is drawn mirrored on that axis.
						if ((p.unique & (1 << 16)) == 0)
						{
							uv_left.x = vv_right.x;
							uv_right.x = vv_left.x;
						}
						else
						{
							uv_left.x = vv_left.x;
							uv_right.x = vv_right.x;
						}
						if ((p.unique & (1 << 17)) == 0)
						{
							uv_left.y = vv_right.y;
							uv_right.y = vv_left.y;
						}
						else
						{
							uv_left.y = vv_left.y;
							uv_right.y = vv_right.y;
						}

						// 15.999 keeps t = 1 at index 15 instead of running past the last of the
						// 16 cells; t = 0.5 gives index 7.
						const float FAR = 15.999f;
						uint index = (uint)(FAR * t);

						// Map the 0 to 1 range onto one cell a quarter wide. With index 7, cell
						// (0.75, 0.5): a set bit gives x from 0.75 to 1.0, and a clear bit gives
						// 1.0 to 0.75, mirrored.
						if ((p.unique & (1 << 16)) == 0)
						{
							uv_left.x -= (1.0f - ms_uvs[index].x) - 0.25f;
							uv_right.x = uv_left.x - 0.25f;
						}
						else
						{
							uv_left.x += ms_uvs[index].x;
							uv_right.x = uv_left.x + 0.25f;
						}
						if ((p.unique & (1 << 17)) == 0)
						{
							uv_left.y -= (1.0f - ms_uvs[index].y) - 0.25f;
							uv_right.y = uv_left.y - 0.25f;
						}
						else
						{
							uv_left.y += ms_uvs[index].y;
							uv_right.y = uv_left.y + 0.25f;
						}
					}

					if (is_scaled)
					{
						mpos.x = p.pos.x * parent_lossy_scale.x;
						mpos.y = p.pos.y * parent_lossy_scale.y;
						mpos.z = p.pos.z * parent_lossy_scale.z;
					}
					else
					{
						mpos = p.pos;
					}

					ast.GetRotate(out mpos, ref mpos);

					mpos.x += parent_pos.x;
					mpos.y += parent_pos.y;
					mpos.z += parent_pos.z;
					{
						var frame = p.frame;
						// frame * (frame + 1) / 2 grows like an accelerating fall; at age 10 it is
						// 55, so the drift adds 55 * fv0 on top of the outward motion.
						frame = (frame * 0.5f * (frame + 1));
						mpos.x += frame * p.fv0.x;
						mpos.y += frame * p.fv0.y;
						mpos.z += frame * p.fv0.z;
					}

					// The first time a particle is seen, only its position relative to the parent
					// is recorded, and it is not drawn until a direction can be measured.
					if (p.prev_pos.x == float.MaxValue)
					{
						p.prev_pos = mpos - parent_pos;
						if (--use_count == 0)
						{
							break;
						}
						continue;
					}

					// 現在フレームと前回フレームの間のベロクシティにビルボードラインを張る

					{
						// Direction of motion since prev_pos, with both positions taken relative
						// to the parent.
						right.x = (mpos.x - parent_pos.x) - p.prev_pos.x;
						right.y = (mpos.y - parent_pos.y) - p.prev_pos.y;
						right.z = (mpos.z - parent_pos.z) - p.prev_pos.z;
						float n = right.x * right.x +
							right.y * right.y +
							right.z * right.z;
						// Only a move longer than 0.01 (0.0001 squared) updates the direction and
						// prev_pos. Shorter steps leave prev_pos in place so they add up, and the
						// last move_dir is reused, or the particle is skipped if it has none yet.
						if (n > 0.0001f)
						{
							n = 1.0f / Mathf.Sqrt(n);
							right.x = right.x * n;
							right.y = right.y * n;
							right.z = right.z * n;
							p.move_dir = right;
							p.prev_pos = mpos - parent_pos;
						}
						else
						{
							if (p.move_dir.x == float.MaxValue)
							{
								if (--use_count == 0)
								{
									break;
								}
								continue;
							}
							right = p.move_dir;
						}

						// A zero direction falls back to the camera's right axis.
						if (right.x == 0 && right.y == 0 && right.z == 0)
						{
							up = rymFXObject._cam_right;
						}
						else
						{
							float v0x, v0y, v0z;
							v0x = rymFXObject._cam_pos.x - mpos.x;
							v0y = rymFXObject._cam_pos.y - mpos.y;
							v0z = rymFXObject._cam_pos.z - mpos.z;

							// The cross product of the motion direction with the vector to the
							// camera gives a width axis perpendicular to both, so the line faces
							// the viewer.
							up.x = right.y * v0z - v0y * right.z;
							up.y = right.z * v0x - v0z * right.x;
							up.z = right.x * v0y - v0x * right.y;
							up.Normalize();
						}
					}

					mpos.x -= parent_pos.x;
					mpos.y -= parent_pos.y;
					mpos.z -= parent_pos.z;

					var var_scale = scale2.x * parent_lossy_scale.x;
					var var_scale_y = scale2.y * parent_lossy_scale.y;

					// up carries the width from scale_x and right carries the length from scale_y,
					// so the texture stretches along the motion.
					up.x *= var_scale;
					up.y *= var_scale;
					up.z *= var_scale;

					right.x *= var_scale_y;
					right.y *= var_scale_y;
					right.z *= var_scale_y;

					SetVtxPos(vi, ref mpos, ref up, ref right);

					SetVtxUV(verts_uv, vi, ref uv_left, ref uv_right);

					SetVtxColor(verts_col, vi, ref col);
					if (--use_count == 0)
					{
						break;
					}
				}
			}
		}

		private class Ptcl
		{
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// Frames this particle lives, drawn at emission.
			/// </summary>
			public float life;
			public Vector3 speed;
			public float scale_x, scale_y;
			public uint unique;
			public Vector3 prev_pos;
			public Vector3 move_dir;
			public Vector3 fv0;
			public float w0, w1;
		}

		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}

	}
}
