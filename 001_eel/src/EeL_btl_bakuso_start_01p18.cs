/*
 * Draws up to 16 camera-facing quads that appear at the emitter, shrink, and shift in colour from
 * black through white and orange back to black over a 30-frame life. Update runs Evolution, then
 * copies the vertex and UV buffers into the mesh. Evolution spends the elapsed frames from
 * m_emit_frame and claims a free slot once every 4 frames, stamping it with the emitter's current
 * pose. It emits only while the plugin is enabled and CanEmit allows. It then calls step, which
 * ages every live slot and rewrites its four vertices, UVs and colour.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_bakuso_start_01p18 : rymFXParticle2Base
	{
		public EeL_btl_bakuso_start_01p18() : base(27) {}

		private class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot; a negative value marks a particle just emitted,
			/// whose catch-up age step applies on its next pass.
			/// </summary>
			public float frame = float.MaxValue;
			public Vector3 pos;
			/// <summary>
			/// Emitter position and rotation captured at emission, so the particle stays where it
			/// spawned even if the emitter later moves.
			/// </summary>
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			/// <summary>
			/// Random bits; only bits 16 and 17 are read, to pick horizontal and vertical texture
			/// flips.
			/// </summary>
			public uint unique;
		}

		private class Block
		{
			public int use_count;
			/// <summary>
			/// First vertex index of this block; a particle owns four vertices from idx_top +
			/// slot*4, so 16 slots span 64 vertices.
			/// </summary>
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
			m_max_ptcl_num = 7;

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
				// Reaching zero or below means one or more emissions are due in this update.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					var tpos = m_plug.transform.position;

					var trot = m_plug.transform.rotation;
					rymMatrix3x3 rot = new rymMatrix3x3(); rot.FromQuaternion(ref trot);
					// One emission per 4 frames owed. Example: m_emit_frame 2 with elapsed 3.5
					// gives -1.5, so one particle is emitted 1.5 frames late, then the counter
					// becomes 2.5 and the loop stops.
					for (; m_emit_frame <= 0; m_emit_frame += 4)
					{
						float norm = plugin_frame/m_plug.frame_num;
						float emit_frame = -m_emit_frame;
						// An emission overdue by more than the 30-frame life would already be
						// dead, so it is not spawned, though the counter still advances.
						if (emit_frame <= 30)
						{
							Ptcl ptcl = null;
							int x = m_find_x;
							int y = m_find_y;
							int count = 16;
							// Scans up to 16 slots from the saved cursor, wrapping over the
							// blocks; if none is free, ptcl stays null and this emission is
							// dropped.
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
							
							// Stored negated so step sets the first age to the overdue amount
							// instead of adding elapsed_frame.
							ptcl.frame = -emit_frame;
							ptcl.init_pos = tpos;
							ptcl.init_rot = rot;
							
							// The local offset stays zero and step never changes it, so each quad
							// sits exactly at its spawn point.
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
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
			// With no elapsed time, particles are neither aged nor removed; their quads are
			// rebuilt at their current age.
			var enable_latency = elapsed_frame > 0;

			var v0 = new Vector2(0, 0);
			var v1 = new Vector2(1, 1);
			var uv0 = new Vector2();
			var uv1 = new Vector2();
			var plugin_color = m_plug.real_color;
			Color color = new Color();
			m_update_color = true;
			color.a = plugin_color.a;

			Vector3 vecx, vecy;
			// Billboard axes come from the camera rotation; multiplying by the identity quaternion
			// leaves it unchanged.
			var rot = rymFXObject._cam_rot;
			rot *= new Quaternion(0, 0, 0, 1);
			Rot2Vec(out vecx, out vecy, ref rot);

			var real_scale = new Vector3(1, 1, 1);
			var uvs = m_uvs;
			var colors = m_colors;

			foreach (var block in m_blocks)
			{
				if (block == null) break;
				if (block.use_count <= 0) { continue; }

				var rest = block.use_count;
				// Stops once as many live slots as use_count held have been handled.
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

						if (ptcl.frame > 30)
						{
							ClearVtx(ptcl_index);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if (--rest == 0) { break; }
							continue;
						}
						
						Single f = ptcl.frame;
						// 0.033333 is about 1/30, mapping age 0–30 to norm 0–1.
						norm = f*0.033333f;
					}
					else
					{
						Single f = ptcl.frame;
						norm = f*0.033333f;
					}
					
					Vector3 result_vecx = vecx;
					Vector3 result_vecy = vecy;

					var scale = norm;
					// Ease-out n(2-n) runs from 0 to 1, so the quad shrinks from 250 to 25 units;
					// at norm 0.5, scale is 0.75 and the size 81.25.
					scale = -scale*(scale-2);
					
					Single v = 1 + -0.9f * scale;
					
					Single v1_1 = 1 + -0.9f * scale;
					
					real_scale.x = 250 * v;
					real_scale.y = 250 * v1_1;
							
					float r, g, b;
					var color_norm = norm;
					// Grey from black to white over the first 20%; then green falls to about 0.503
					// and blue to 0 by 50%, then red and green fade to 0. At norm 0.35, color_norm
					// is 0.5, giving g ≈ 0.751 and b 0.5.
					if (color_norm < 0.2f)
					{
						color_norm *= 5;
						r = g = b = color_norm;
					}
					else if (color_norm < 0.5f)
					{
						color_norm = (color_norm-0.2f)*(1/0.3f);
						r = 1;
						g = 1 + -0.497065f*color_norm;
						b = 1 - color_norm;
					}
					else
					{
						color_norm = (color_norm-0.5f)*2;
						r = 1-color_norm;
						g = +0.502935f + -0.502935f*color_norm;
						b = 0;
					}

					color.r = plugin_color.r * r;
					color.g = plugin_color.g * g;
					color.b = plugin_color.b * b;

					//* flip
					if ((ptcl.unique&(1<<16)) == 0)
					{
						// A clear bit reverses the U range to 1..0, a set bit keeps 0..1; bit 17
						// does the same for V.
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
					ptcl.init_rot.GetRotate(out pos, ref pos);
					pos.x += ptcl.init_pos.x;
					pos.y += ptcl.init_pos.y;
					pos.z += ptcl.init_pos.z;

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
