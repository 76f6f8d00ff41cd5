/*
 * Spawns a stretched quad at the emitter each time an 8-frame countdown runs out, then on every
 * Update ages the live particles and rewrites their vertices and colors in the shared mesh. Update
 * calls EmitParticles, which takes slots from a single 16-slot Block and then calls
 * UpdateParticles, so new particles are placed in the same call. A slot is free while its frame is
 * float.MaxValue, and a negative frame marks a particle emitted late within the step. Over its
 * 16-frame life each quad narrows, lengthens and shifts from red through orange and purple toward
 * black, tinted by the plug's real_color.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_hit_atkup_01p1 : rymFXParticle2Base
	{
		/// <summary>
		/// A single block of 16 slots, whose first particle starts at vertex 0 with four vertices
		/// per particle.
		/// </summary>
		private Block[] m_blocks = new Block[1];

		public EeL_btl_hit_atkup_01p1()
			: base(1)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 2;

			Vector2[] uvs = new Vector2[4] {
				new Vector2(0, 0),
				new Vector2(1, 0),
				new Vector2(0, 1),
				new Vector2(1, 1)
			};

			// 16 * 1 is slots per block times the number of blocks, so there is one quad per slot,
			// each using the whole texture through uvs.
			InitMesh(16 * 1, Color.white * m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				// idx_top is the block's first vertex index; 16 particles of 4 vertices each means
				// block i starts at i * 64.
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
					// m_emit_frame is a countdown kept between calls; once it reaches zero or
					// below, the loop emits one particle per 8 frames of overshoot. Example: at 3
					// with elapsed 20 it becomes -17; ef 17 is past the 16-frame life and is
					// skipped, ef 9 and ef 1 are emitted, and the countdown ends at 7.
					m_emit_frame -= elapsed_frame;
					if (m_emit_frame <= 0.0f)
					{
						Vector3 pos = m_plug.transform.position;

						for (; m_emit_frame <= 0.0f; m_emit_frame += 8)
						{
							var diff = diff_frame;
							{
								float v = diff / m_plug.frame_num;
							}
							// ef is how many frames ago this emission was due within the current
							// step.
							var ef = -m_emit_frame;

							// An emission due more than 16 frames ago would already be past its
							// life, so it gets no slot.
							if (ef <= 16.0f)
							{
								// １フレームに複数追加されている事がある；フレームレートの為など
								{
									// Scan up to 16 slots from the saved m_find_x/m_find_y cursor,
									// wrapping across blocks, and take the first slot whose frame
									// is float.MaxValue; when every slot is busy out_p stays null
									// and this emission is dropped.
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

									// Storing -ef marks the particle as emitted late; the first
									// UpdateParticles pass turns it into an age of ef instead of
									// adding elapsed_frame.
									out_p.frame = -ef;
									out_p.init_pos = pos;

									// The local offset stays zero, so the quad sits at the parent
									// origin until it is shifted along its up axis during update.
									out_p.pos.x =
										out_p.pos.y =
										out_p.pos.z = 0;

									{
										float var_scale_x, var_scale_y;
										// One random offset is added to both axes, so width and
										// height shift together around 2 by 6.
										float scale_symmetry = m_rand.GetFloatSymmetry(0.1f);
										var_scale_x = 2.0f + scale_symmetry;
										var_scale_y = 6.0f + scale_symmetry;

										out_p.scale_x = var_scale_x;
										out_p.scale_y = var_scale_y;
									}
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
			Vector3 parent_pos, parent_lossy_scale, mpos, right, up;
			Quaternion parent_rot;
			rymMatrix3x3 ast;
			bool is_scaled = GetTRS(
				out parent_pos,
				out parent_rot,
				out parent_lossy_scale,
				out ast,
				out mpos,
				out right,
				out up);

			// Without positive elapsed time, ages are not advanced and nothing expires, but the
			// vertices are still rewritten.
			bool update_frame = (elapsed_frame > 0);

			Color real_color = m_plug.real_color;
			Color col = new Color();
			m_update_color = true;
			col.a = real_color.a;

			Vector3 rt_bb2_right, rt_bb2_up;
			{
				// A fixed quaternion for a 90 degree turn about X, turned into right and up axes
				// once for all particles.
				Quaternion rt_bb2 = new Quaternion(0.707107f, 0, 0, 0.707107f);
				Rot2VecBBY(out rt_bb2_right, out rt_bb2_up, ref rt_bb2, ref parent_pos);
			}

			Vector3 scale = new Vector3(1, 1, 1);

			Vector2[] verts_uv = m_uvs;
			Color[] verts_col = m_colors;
			foreach (var block in m_blocks)
			{
				if (block == null)
				{
					break;
				}
				// use_count is a local copy that is counted down per live particle, so the reverse
				// scan can stop once all of them are handled.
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
						// A negative frame means the particle was just emitted late, so its age
						// jumps to that lateness rather than growing by elapsed_frame.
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
						// Past 16 frames the slot is freed: its quad is cleared, frame goes back
						// to float.MaxValue and both counters drop.
						if (p.frame > 16)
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
						// 0.0625 is 1/16, so t runs from 0 to 1 over the life.
						t = frame * 0.0625f;
					}
					else
					{
						var frame = p.frame;
						t = frame * 0.0625f;
					}
					var sfr = rt_bb2_right;
					var up2 = rt_bb2_up;
					var rot_scale = new Vector2();

					float sc_tmp = t;
					sc_tmp *= sc_tmp;
					{
						{
							float a, b;
							// With t squared, the width factor falls from 1 to 0.1 and the height
							// factor rises from 0.5 to 2; at t = 0.5 they are 0.775 and 0.875.
							a = 1 + -0.9f * sc_tmp;
							b = 0.5f + 1.5f * sc_tmp;
							rot_scale.x = a;
							rot_scale.y = b;
						}
					}

					scale.x = p.scale_x * rot_scale.x;
					scale.y = p.scale_y * rot_scale.y;

					{
						float r, g, b;
						// Three linear segments split at t 0.4 and 0.8: red (1, 0, 0) to (1,
						// 0.503, 0.252), then to (0.503, 0.127, 0.753), then to black. At t = 0.6
						// the middle segment gives about (0.751, 0.315, 0.503) before each channel
						// is scaled by real_color.
						if (t < 0.4f)
						{
							t *= 2.5f;
							r = 1;
							g = 0.502935f * t;
							b = 0.252446f * t;
						}
						else if (t < 0.8f)
						{
							t = (t - 0.4f) * 2.5f;
							r = 1 - (1 - 0.502935f) * t;
							g = 0.502935f - (0.502935f - 0.127202f) * t;
							b = 0.252446f + (0.753425f - 0.252446f) * t;
						}
						else
						{
							t = (t - 0.8f) * 5.0f;
							r = 0.502935f - 0.502935f * t;
							g = 0.127202f - 0.127202f * t;
							b = 0.753425f - 0.753425f * t;
						}
						col.r = real_color.r * r;
						col.g = real_color.g * g;
						col.b = real_color.b * b;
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

					// Rotate the scaled local offset with ast, and turn the billboard axes with
					// the same matrix.
					ast.GetRotate(out mpos, ref mpos);

					Rot2Vec(ref sfr, ref up2, ref ast);

					mpos.x += parent_pos.x;
					mpos.y += parent_pos.y;
					mpos.z += parent_pos.z;
					mpos.x -= parent_pos.x;
					mpos.y -= parent_pos.y;
					mpos.z -= parent_pos.z;

					float var_scale;
					{
						var_scale = scale.x * parent_lossy_scale.x;
					}

					{
						var var_scale_y = scale.y * parent_lossy_scale.y;
						// Shift the quad back along its up axis by 0.8 of its scaled height; with
						// scale_y 6, t = 1 and unit parent scale, the height is 12 and the shift
						// is 9.6.
						var diff = -0.8f * var_scale_y;
						mpos.x += up2.x * diff;
						mpos.y += up2.y * diff;
						mpos.z += up2.z * diff;
					}

					{
						sfr.x *= var_scale;
						sfr.y *= var_scale;
						sfr.z *= var_scale;
					}

					{
						var var_scale_y = scale.y * parent_lossy_scale.y;
						up2.x *= var_scale_y;
						up2.y *= var_scale_y;
						up2.z *= var_scale_y;
					}

					SetVtxPos(vi, ref mpos, ref sfr, ref up2);
					SetVtxColor(verts_col, vi, ref col);
					// Stop scanning once every live particle in the block has been drawn.
					if (--use_count == 0)
					{
						break;
					}
				}
			}
		}

		private class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot, and a negative value marks a late emission that
			/// has not been aged yet.
			/// </summary>
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public float scale_x, scale_y;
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
