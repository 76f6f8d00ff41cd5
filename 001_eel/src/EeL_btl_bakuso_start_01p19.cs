/*
 * Spawns up to 32 textured particles from two 16-slot blocks. They burst outward on an ellipse
 * around the emitter, slow down, drift along an accelerating direction, and play a 16-cell texture
 * animation over a random life. Evolution emits while the plugin is enabled and CanEmit allows,
 * picking the interval and launch speed from the plugin's progress. It stores the emitter pose in
 * each particle. step ages, moves, recolours and re-UVs each live particle and writes its quad.
 * Update then pushes vertices and UVs to the mesh.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_bakuso_start_01p19 : rymFXParticle2Base
	{
		public EeL_btl_bakuso_start_01p19() : base(28) {}
		private class Ptcl
		{
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			/// <summary>
			/// Lifetime in frames: 32 plus a random term from GetFloatSymmetry(8), fixed per
			/// particle.
			/// </summary>
			public float life;
			public Vector3 speed;
			/// <summary>
			/// The quad's own rotation, used instead of the camera's to build its axes.
			/// </summary>
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			/// <summary>
			/// Per-frame acceleration: (0.3, 0.2, 0) passed through init_rot.GetRotate, then scaled
			/// by the emitter's lossy scale unless that is 1.
			/// </summary>
			public Vector3 fv0;
			/// <summary>
			/// Speed weight that eases from w0 toward w1 (0) as norm squared grows.
			/// </summary>
			public float w0;
			public float w1;
		}

		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for (var i=0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}

		private Block[] m_blocks = new Block[2];

		/// <summary>
		/// Lower-left corners of a 4×4 atlas of quarter-size cells, row by row from the top.
		/// </summary>
		private static Vector2[] ms_uvs = new Vector2[]{
			new Vector2(0.00f, 0.75f), new Vector2(0.25f, 0.75f), 	new Vector2(0.50f, 0.75f),  new Vector2(0.75f, 0.75f),
			new Vector2(0.00f, 0.50f), new Vector2(0.25f, 0.50f), 	new Vector2(0.50f, 0.50f),  new Vector2(0.75f, 0.50f),
			new Vector2(0.00f, 0.25f), new Vector2(0.25f, 0.25f), 	new Vector2(0.50f, 0.25f),  new Vector2(0.75f, 0.25f),
			new Vector2(0.00f, 0.00f), new Vector2(0.25f, 0.00f), 	new Vector2(0.50f, 0.00f),  new Vector2(0.75f, 0.00f)
		};

		public override void Init()
		{
			m_max_ptcl_num = 24;

			var uvs = new Vector2[] {new Vector2(), new Vector2(), new Vector2(), new Vector2()};
			InitMesh(32, new Color(1, 1, 1, 1)*m_plug.real_color, uvs);

			for (var i=0; i < 2; i++)
			{
				m_blocks[i] = new Block(i*64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			Evolution(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void Evolution(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float plugin_frame = cur_frame-m_plug.start;

			var enable = m_plug.IsEnable(cur_frame);
			if (enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					var tpos = m_plug.transform.position;

					var trot = m_plug.transform.rotation;
					rymMatrix3x3 rot = new rymMatrix3x3(); rot.FromQuaternion(ref trot);

					var scale_factor = m_plug.transform.lossyScale;
					// A scale within 1e-6 of (1,1,1) is flagged by setting x to float.MaxValue,
					// which later skips scaling fv0.
					if (Mathf.Abs(1.0f - scale_factor.x) < 1e-6f && Mathf.Abs(1.0f - scale_factor.y) < 1e-6f && Mathf.Abs(1.0f - scale_factor.z) < 1e-6f) { scale_factor.x = float.MaxValue; }

					while (m_emit_frame <= 0)
					{
						float norm = plugin_frame/m_plug.frame_num;
						float emit_frame = -m_emit_frame;
						// Life is drawn before the overdue check, so the cutoff uses this
						// particle's own life.
						var life = 32 + m_rand.GetFloatSymmetry(8);
						if (emit_frame <= life)
						{
							Ptcl ptcl = null;
							int x = m_find_x;
							// Scans up to 32 slots across both blocks from the saved cursor,
							// wrapping from block 1 to block 0.
							int y = m_find_y;
							int count = 32;
							while (count > 0)
							{
								var block = m_blocks[y];
								for (; x < 16; ++x, --count)
								{
									if (block.ptcls[x].frame == float.MaxValue)
									{
										ptcl = block.ptcls[x];
										block.use_count++;
										m_active_num++;
										m_find_x = x + 1;
										m_find_y = y;
										count = 0;
										break;
									}
								}

								x = 0;
								if (++y >= 2)
								{ y = 0; }
							}
							m_find_x = x;
							m_find_y = y;
							if (ptcl != null)
							{
								ptcl.life = life;
								// Negated so step applies the overdue amount as the first age and
								// movement step.
								ptcl.frame = -emit_frame;
								ptcl.init_pos = tpos;
								ptcl.init_rot = rot;

								ptcl.init_rot.GetRotate(out ptcl.fv0, 0.3f, 0.2f, 0);
								if (scale_factor.x != float.MaxValue) { ptcl.fv0.x *= scale_factor.x; ptcl.fv0.y *= scale_factor.y;ptcl.fv0.z *= scale_factor.z; }
								

								// Start on an ellipse of radii 75 in x and 25 in y; the same
								// direction, normalised, becomes the launch direction.
								var ang = m_rand.GetFloat(6.283185f);
								ptcl.pos.x = rymSinCos.Sin(ang)*75;
								ptcl.pos.y = rymSinCos.Cos(ang)*25;
								ptcl.pos.z = 0;
								
								var ang2 = m_rand.GetFloatSymmetry(6.283185f);
								rymUtil.QuaternionZXY(out ptcl.rot, ang2, 0, 0);

								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();

								float v;
								float scale = norm;
								// Launch speed falls from 2 to 0.2 over the first half of the
								// plugin's run, then stays 0.2; at norm 0.25 it is 2 - 1.8*0.5 =
								// 1.1.
								if (scale < 0.5f)
								{
									scale *= 2;
									v = 2.0f + -1.8f*scale;
								}
								else
								{
									scale = (scale-0.5f)*2;
									v = 0.2f;
								}
								ptcl.speed.x *= v;
								ptcl.speed.y *= v;
								ptcl.speed.z *= v;

								float scale_x, scale_y;
								// One shared random term keeps the height 10 units above the
								// width.
								var scale_random = m_rand.GetFloatSymmetry(10);
								scale_x = 40 + scale_random;
								scale_y = 50 + scale_random;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								ptcl.unique = m_rand.GetUIntMax();

								ptcl.w0 = 5 + m_rand.GetFloatSymmetry(2);
								ptcl.w1 = 0;
							}
						}

						float interval;
						float s = norm;
						// The interval grows from 1 to 2 frames as 1 + (2·norm)² over the first
						// half, then stays 2; at norm 0.25 it is 1.25. Each pass adds at least one
						// frame, so the while loop ends.
						if (s < 0.5f)
						{
							s *= 2;
							s *= s;
							interval = 1 + s;
						}
						else
						{
							s = (s-0.5f)*2;
							interval = 2;
						}
						m_emit_frame += interval < 1 ? 1 : interval;
					}
				}
			}

			step(elapsed_frame);
		}

		private void step(float elapsed_frame)
		{
			Vector3 curr_pos = default(Vector3);
			Quaternion curr_rot = default(Quaternion);
			Vector3 curr_scale = default(Vector3);
			rymMatrix3x3 curr_rotm;
			Vector3 mesh_scale, mesh_pos, obj_scale, pos;
			var enable_curr_trs = GetTRS(out curr_pos, out curr_rot, out curr_scale, out curr_rotm, out mesh_scale, out mesh_pos,
				out obj_scale);
			var enable_latency = elapsed_frame > 0;

			var v0 = new Vector2(0, 0);
			var v1 = new Vector2(1, 1);
			var uv0 = new Vector2();
			var uv1 = new Vector2();
			var plugin_color = m_plug.real_color;
			Color color = new Color();
			m_update_color = true;
			color.r = plugin_color.r;
			color.a = plugin_color.a;

			Quaternion curr_ptcl_rot = new Quaternion();

			var real_scale = new Vector3(1, 1, 1);
			var uvs = m_uvs;
			var colors = m_colors;

			foreach (var block in m_blocks)
			{
				if (block == null) break;
				if (block.use_count <= 0) { continue; }

				var rest = block.use_count;
				for (var i=15; i >= 0; i--)
				{
					var ptcl = block.ptcls[i];
					if (ptcl.frame == float.MaxValue) { continue; }

					var ptcl_index = block.idx_top + (i<<2);

					float norm;
					if (enable_latency)
					{
						float d;
						if (ptcl.frame >= 0)
						{
							d = elapsed_frame;
							ptcl.frame += d;
						}
						else
						{
							d = -ptcl.frame;
							ptcl.frame = d;
						}

						// Removed once older than its own random life.
						if (ptcl.frame > ptcl.life)
						{
							ClearVtx(ptcl_index);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if (--rest == 0) { break; }
							continue;
						}
						
						float f = ptcl.frame;
						norm = f/ptcl.life;
						
						// At norm 0.5 the weight is 0.75*w0; d1 turns it into this update's travel
						// along speed, using the same d that advanced the age.
						float scale;
						float s = norm;
						s *= s;
						scale = ptcl.w0 + (ptcl.w1- ptcl.w0)*s;
							
						
						float d1 = d*scale;
							
						ptcl.pos.x += ptcl.speed.x*d1;
						ptcl.pos.y += ptcl.speed.y*d1;
						ptcl.pos.z += ptcl.speed.z*d1;
					}
					else
					{
						Single f = ptcl.frame;
						norm = f/ptcl.life;
					}
					
					curr_ptcl_rot = ptcl.rot;
							
					float scale2 = norm;
					// Ease-out n(2-n) shrinks the quad from 1.2 to 1.0 times its base size.
					scale2 = -scale2*(scale2-2);
					
					Single v1_1 = 1.2f + -0.2f * scale2;
					
					Single v1_2 = 1.2f + -0.2f * scale2;
							
					real_scale.x = ptcl.scale_x * v1_1;
					real_scale.y = ptcl.scale_y * v1_2;
							
					float g, b;
					var color_norm = norm;

					{
						// 下1
						color_norm = -color_norm*(color_norm-2);
						// Along the same ease-out, green falls to about 0.252 and blue to 0; red
						// and alpha keep the plugin colour.
						g = 1 + -0.747554f*color_norm;
						b = 1 - color_norm;
					}

						
					color.g = plugin_color.g*g;
					color.b = plugin_color.b*b;

					//* flip
					if ((ptcl.unique&(1<<16)) == 0)
					{
						uv0.x = v1.x; uv1.x = v0.x;
					}
					else
					{
						uv0.x = v0.x; uv1.x = v1.x;
					}
					if ((ptcl.unique&(1<<17)) == 0)
					{
						uv0.y = v1.y; uv1.y = v0.y;
					}
					else
					{
						uv0.y = v0.y; uv1.y = v1.y;
					}
							
					//* tex_anim
					// 15.999は誤差から割り切れないために使用
					uint tex_anim = (uint)(15.999f*norm);

					// Narrows the flipped 0..1 range to one cell. With bit 16 clear, uv0.x is 1,
					// so it becomes cell.x + 0.25 and uv1.x cell.x, a reversed cell. With the bit
					// set, the range is cell.x..cell.x + 0.25. At norm 0.5, tex_anim is 7, cell
					// (0.75, 0.5).
					if ((ptcl.unique&(1<<16)) == 0)
					{
						uv0.x = uv0.x - (1.0f - ms_uvs[tex_anim].x) + 0.25f;
						uv1.x = uv0.x - 0.25f;
					}
					else
					{
						uv0.x = uv0.x + ms_uvs[tex_anim].x;
						uv1.x = uv0.x + 0.25f;
					}

					if ((ptcl.unique&(1<<17)) == 0)
					{
						uv0.y = uv0.y - (1.0f - ms_uvs[tex_anim].y) + 0.25f;
						uv1.y = uv0.y - 0.25f;
					}
					else
					{
						uv0.y = uv0.y + ms_uvs[tex_anim].y;
						uv1.y = uv0.y + 0.25f;
					}

					if (enable_curr_trs)
					{
						pos.x = ptcl.pos.x*curr_scale.x;
						pos.y = ptcl.pos.y*curr_scale.y;
						pos.z = ptcl.pos.z*curr_scale.z;
					}
					else
					{
						pos = ptcl.pos;
					}
					ptcl.init_rot.GetRotate(out pos, ref pos);
					pos.x += ptcl.init_pos.x;
					pos.y += ptcl.init_pos.y;
					pos.z += ptcl.init_pos.z;
					var frame = ptcl.frame;
					// Constant-acceleration drift: at age f the offset is (f-1)f/2 times fv0, the
					// sum 1+…+(f-1); at age 5 that is 10·fv0.
					if (1 <= frame)
					{
						frame--;
						var d1 = frame*0.5f*(frame+1);
						pos.x += d1*ptcl.fv0.x;
						pos.y += d1*ptcl.fv0.y;
						pos.z += d1*ptcl.fv0.z;
					}
					Vector3 result_vecx, result_vecy;
					Rot2Vec(out result_vecx, out result_vecy, ref curr_ptcl_rot);

					//* get shifting 現時点での影響を受けないようにするためのオフセット
					pos.x -= curr_pos.x;
					pos.y -= curr_pos.y;
					pos.z -= curr_pos.z;
					//

					var scale_x = real_scale.x * curr_scale.x;
					var scale_y = real_scale.y * curr_scale.y;

					result_vecx.x *= scale_x;
					result_vecx.y *= scale_x;
					result_vecx.z *= scale_x;

					result_vecy.x *= scale_y;
					result_vecy.y *= scale_y;
					result_vecy.z *= scale_y;

					SetVtxPos(ptcl_index, ref pos, ref result_vecx, ref result_vecy);
					SetVtxUV(uvs, ptcl_index, ref uv0, ref uv1);
					SetVtxColor(colors, ptcl_index, ref color);

					if (--rest == 0) { break; }
				}
			}
		}
	}
}
