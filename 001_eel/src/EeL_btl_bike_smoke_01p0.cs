/*
 * Emits smoke puffs into one 16-slot block, one per frame owed, while the plugin is enabled and
 * CanEmit allows. Each puff starts 0.1 units from the emitter's position with a random rotation,
 * size and life. In step each puff drifts along z by 0.25 units per frame of age, grows, and fades
 * out. Its offset is turned by the transform rotation of the current update rather than one stored
 * at emission. Update runs Evolution, then copies vertices and UVs into the mesh.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_bike_smoke_01p0 : rymFXParticle2Base
	{
		public EeL_btl_bike_smoke_01p0() : base(0) {}

		private class Ptcl
		{
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// Life: 30 plus a random term from GetFloatSymmetry(15).
			/// </summary>
			public float life;
			/// <summary>
			/// Random rotation handed to Rot2VecBB to build the quad axes.
			/// </summary>
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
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

		private Block[] m_blocks = new Block[1];

		public override void Init()

		{
			m_max_ptcl_num = 15;

			var uvs = new Vector2[] {new Vector2(), new Vector2(), new Vector2(), new Vector2()};
			InitMesh(16, new Color(1, 1, 1, 1)*m_plug.real_color, uvs);

			for (var i=0; i < 1; i++)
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
				// Gains one frame per emission, so 3 elapsed frames give about 3 puffs, each aged
				// by how late it is.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					var tpos = m_plug.transform.position;
					for (; m_emit_frame <= 0; m_emit_frame += 1)
					{
						float norm = plugin_frame/m_plug.frame_num;
						float emit_frame = -m_emit_frame;
						var life = 30 + m_rand.GetFloatSymmetry(15);
						// A puff overdue by more than its life is skipped, though the counter
						// still advances.
						if (emit_frame <= life)
						{
							Ptcl ptcl = null;
							int x = m_find_x;
							int y = m_find_y;
							int count = 16;
							// If the saved-cursor scan finds no free slot, continue drops this
							// puff.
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
								if (++y >= 1)
								{ y = 0; }
							}
							m_find_x = x;
							m_find_y = y;
							if (ptcl == null) { continue; }
							
							ptcl.life = life;
							// Negated so step sets the first age to the overdue amount.
							ptcl.frame = -emit_frame;
							ptcl.init_pos = tpos;
							

							var ang = m_rand.GetFloat(6.283185f);
							ptcl.pos.x = rymSinCos.Sin(ang)*0.1f;
							ptcl.pos.y = rymSinCos.Cos(ang)*0.1f;
							ptcl.pos.z = 0;
							
							var ang2 = m_rand.GetFloatSymmetry(6.283185f);
							rymUtil.QuaternionZXY(out ptcl.rot, ang2, 0, 0);

							float scale_x, scale_y;
							// One random term for both axes keeps the puff square: 0.5 plus
							// GetFloatSymmetry(0.125).
							var scale_random = m_rand.GetFloatSymmetry(2.0f/16);
							scale_x = 0.5f + scale_random;
							scale_y = 0.5f + scale_random;
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
							ptcl.unique = m_rand.GetUIntMax();
						}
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
			// Without elapsed time, ages stay fixed and no puff is removed.
			var enable_latency = elapsed_frame > 0;

			var v0 = new Vector2(0, 0);
			var v1 = new Vector2(1, 1);
			var uv0 = new Vector2();
			var uv1 = new Vector2();
			var plugin_color = m_plug.real_color;
			Color color = new Color();
			m_update_color = true;
			color.r = plugin_color.r;
			color.g = plugin_color.g;
			color.b = plugin_color.b;

			var enable_update_color = m_plug.update_color || m_update_color;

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

						if (ptcl.frame > ptcl.life)
						{
							ClearVtx(ptcl_index);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if (--rest == 0) { break; }
							continue;
						}
						
						Single f = ptcl.frame;
						norm = f/ptcl.life;
						
					}
					else
					{
						Single f = ptcl.frame;
						norm = f/ptcl.life;
					}
					
					curr_ptcl_rot = ptcl.rot;
							
					float v;
					float scale = norm;
					// Size eases from 0.8 to 1.0 times the base over the first 20% of life, then
					// grows linearly to 1.5; at norm 0.6, scale is 0.5 and v 1.25.
					if (scale < 0.2f)
					{
						scale *= 5;
						scale = -scale*(scale-2);
						
								
						v = 0.8f + 0.2f * scale;
						
								
						real_scale.x = ptcl.scale_x * v;
						real_scale.y = ptcl.scale_y * v;
					}
					else
					{
						scale = (scale-0.2f)*1.25f;
						
						v = 1 + 0.5f * scale;
						
								
						real_scale.x = ptcl.scale_x * v;
						real_scale.y = ptcl.scale_y * v;
					}
							
					float a;
					var color_norm = norm;
					// Alpha stays full for the first half of life, then falls linearly to 0; at
					// norm 0.75, a is 0.5.
					if (color_norm < 0.5f)
					{
						color_norm *= 2;
						a = 1;
					}
					else
					{
						color_norm = (color_norm-0.5f)*2;
						a = 1-color_norm;
					}
						
					color.a = plugin_color.a*a;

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
					// Uses the current rotation from GetTRS, so the ring offset follows the
					// transform's rotation now.
					curr_rotm.GetRotate(out pos, ref pos);
					pos.x += ptcl.init_pos.x;
					pos.y += ptcl.init_pos.y;
					pos.z += ptcl.init_pos.z;
					var frame = ptcl.frame;
					// The z drift is added after rotation, so it is not turned with the offset.
					pos.z += frame*(0.25f/1);
					Vector3 result_vecx, result_vecy;
					Rot2VecBB(out result_vecx, out result_vecy, ref curr_ptcl_rot);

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
					if (enable_update_color)
					{
						SetVtxColor(colors, ptcl_index, ref color);
					}
					else
					{
						SetVtxAlpha(colors, ptcl_index, ref color);
					}

					if (--rest == 0) { break; }
				}
			}
		}
	}
}
