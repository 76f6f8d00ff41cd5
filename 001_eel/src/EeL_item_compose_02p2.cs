/*
 * Emits one streak per frame from a ring of radius 0.75 around the plug. Each streak flies
 * straight outward at one unit per frame for 10 frames. As it flies it grows wider and longer,
 * while its green and blue drain and it fades out. Sixteen slots in a single block are pooled:
 * UpdateMain claims free slots (frame == float.MaxValue) and seeds them. SyncMain ages, frees and
 * redraws the live ones as camera-facing quads stretched along their measured travel. Update then
 * pushes the vertices and UVs.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	internal class EeL_item_compose_02p2 : rymFXParticle2Base
	{
		/// <summary>
		/// speed is the unit outward direction and scale_x/scale_y the base width and height; bit
		/// 0x10000 of unique picks U mirroring; float.MaxValue in prev_pos.x or move_dir.x means
		/// nothing is recorded yet.
		/// </summary>
		private class Ptcl
		{
			public Vector3 pos;

			public Vector3 init_pos;

			public Vector3 speed;

			public float scale_x;

			public float scale_y;

			public uint unique;

			public Vector3 prev_pos;

			public Vector3 move_dir;

			public float frame = float.MaxValue;
		}

		/// <summary>
		/// With a single block, idx_top is 0 and slot j owns vertices 4*j to 4*j+3.
		/// </summary>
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

		private Block[] m_blocks = new Block[1];

		public EeL_item_compose_02p2()
			: base(2)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 10u;
			Vector2[] uvs = new Vector2[4]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			UpdateMain(elapsed_frame, m_fx.GetCurFrame(), enable_skip: true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void UpdateMain(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			if (m_plug.IsEnable(cur_frame) && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					Vector3 position = m_plug.transform.position;
					// One spawn per frame; a catch-up spawn more than 10 frames late is skipped as
					// already expired.
					for (; m_emit_frame <= 0f; m_emit_frame += 1f)
					{
						float emit_delay = 0f - m_emit_frame;
						if (emit_delay <= 10f)
						{
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// Up to 16 slot checks from the saved cursor; when every slot is live,
							// the spawn is dropped.
							for (int search = 16; search > 0;)
							{
								Block block = m_blocks[find_y];
								while (find_x < 16)
								{
									if (block.ptcls[find_x].frame == float.MaxValue)
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										search = 0;
										break;
									}
									find_x++;
									search--;
								}
								find_x = 0;
								if (++find_y >= 1)
								{
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							if (ptcl != null)
							{
								// The negative frame carries the lateness into the first SyncMain
								// step, which moves the particle by that amount.
								ptcl.frame = 0f - emit_delay;
								ptcl.init_pos = position;
								float rad = m_rand.GetFloat(6.283185f);
								// Starts on a circle of radius 0.75 in the local XY plane; speed
								// is that offset normalised, one unit per frame outward.
								ptcl.pos.x = rymSinCos.Sin(rad) * 0.75f;
								ptcl.pos.y = rymSinCos.Cos(rad) * 0.75f;
								ptcl.pos.z = 0f;
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								float width = 25f + m_rand.GetFloatSymmetry(12.5f);
								float height = 200f + m_rand.GetFloatSymmetry(100f);
								ptcl.scale_x = width;
								ptcl.scale_y = height;
								ptcl.unique = m_rand.GetUIntMax();
								ptcl.prev_pos.x = float.MaxValue;
								ptcl.move_dir.x = float.MaxValue;
							}
						}
					}
				}
			}
			SyncMain(elapsed_frame);
		}

		private void SyncMain(float elapsed_frame)
		{
			bool scaled = GetTRS(out var center, out var _, out var scale, out var rot, out var pos, out var right, out var movDir);
			bool advance = elapsed_frame > 0f;
			Vector2 u = new Vector2(0f, 0f);
			Vector2 v = new Vector2(1f, 1f);
			Vector2 uv0 = default(Vector2);
			Vector2 uv1 = default(Vector2);
			Color color = m_plug.real_color;
			Color clr = new Color
			{
				r = color.r
			};
			m_update_color = true;
			Vector3 size = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = m_uvs;
			Color[] cols = m_colors;
			Block[] blocks = m_blocks;
			foreach (Block block in blocks)
			{
				if (block == null)
				{
					break;
				}
				if (block.use_count <= 0)
				{
					continue;
				}
				int remain = block.use_count;
				for (int j = 15; j >= 0; j--)
				{
					Ptcl ptcl = block.ptcls[j];
					if (ptcl.frame == float.MaxValue)
					{
						continue;
					}
					int vtx_idx = block.idx_top + (j << 2);
					float frame;
					float step;
					float t;
					if (advance)
					{
						if (ptcl.frame >= 0f)
						{
							step = elapsed_frame;
							ptcl.frame += step;
						}
						else
						{
							step = 0f - ptcl.frame;
							ptcl.frame = step;
						}
						// After frame 10 the slot is freed: its vertices are cleared and both
						// counters drop.
						if (ptcl.frame > 10f)
						{
							ClearVtx(vtx_idx);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							remain--;
							if (remain == 0)
							{
								break;
							}
							continue;
						}
						frame = ptcl.frame;
						// t = frame/10 maps the fixed 10-frame life onto 0 to 1.
						t = frame * 0.1f;
						ptcl.pos.x += ptcl.speed.x * step;
						ptcl.pos.y += ptcl.speed.y * step;
						ptcl.pos.z += ptcl.speed.z * step;
					}
					else
					{
						frame = ptcl.frame;
						t = frame * 0.1f;
					}
					float width_rate;
					float height_rate;
					float t2 = t;
					t2 *= t2;
					// On t², width grows from 0.2 to 1 times base and height from 1 to 2 times
					// base; at t = 0.5 the rates are 0.4 and 1.25, so a 200 base height gives 250.
					width_rate = 0.2f + 0.8f * t2;
					height_rate = 1f + t2;
					size.x = ptcl.scale_x * width_rate;
					size.y = ptcl.scale_y * height_rate;
					float green;
					float blue;
					float t_col = t;
					// Green falls linearly to 0 and blue from 0.502935 to 0; alpha = 1 - t², e.g.
					// 0.75 at t = 0.5.
					green = 1f - t_col;
					blue = 0.502935f + -0.502935f * t_col;
					clr.g = color.g * green;
					clr.b = color.b * blue;
					float alpha;
					float t_alpha = t;
					t_alpha *= t_alpha;
					alpha = 1f - t_alpha;
					clr.a = color.a * alpha;
					if ((ptcl.unique & 0x10000) == 0)
					{
						uv0.x = v.x;
						uv1.x = u.x;
					}
					else
					{
						uv0.x = u.x;
						uv1.x = v.x;
					}
					// Only U may be mirrored; V always runs from 0 to 1.
					uv0.y = u.y;
					uv1.y = v.y;
					if (scaled)
					{
						pos.x = ptcl.pos.x * scale.x;
						pos.y = ptcl.pos.y * scale.y;
						pos.z = ptcl.pos.z * scale.z;
					}
					else
					{
						pos = ptcl.pos;
					}
					rot.GetRotate(out pos, ref pos);
					pos.x += center.x;
					pos.y += center.y;
					pos.z += center.z;
					// The first drawn frame only records the position; no vertices are written
					// until a travel direction exists.
					if (ptcl.prev_pos.x == float.MaxValue)
					{
						ptcl.prev_pos = pos - center;
						remain--;
						if (remain == 0)
						{
							break;
						}
						continue;
					}
					movDir.x = pos.x - center.x - ptcl.prev_pos.x;
					movDir.y = pos.y - center.y - ptcl.prev_pos.y;
					movDir.z = pos.z - center.z - ptcl.prev_pos.z;
					float len_sq = movDir.x * movDir.x + movDir.y * movDir.y + movDir.z * movDir.z;
					// Moves under 0.01 units reuse the stored direction; with none stored, the
					// quad is skipped this frame.
					if (len_sq > 0.0001f)
					{
						len_sq = 1f / Mathf.Sqrt(len_sq);
						movDir.x *= len_sq;
						movDir.y *= len_sq;
						movDir.z *= len_sq;
						ptcl.move_dir = movDir;
						ptcl.prev_pos = pos - center;
					}
					else
					{
						if (!(ptcl.move_dir.x != float.MaxValue))
						{
							remain--;
							if (remain == 0)
							{
								break;
							}
							continue;
						}
						movDir = ptcl.move_dir;
					}
					if (movDir.x == 0f && movDir.y == 0f && movDir.z == 0f)
					{
						right = rymFXObject._cam_right;
					}
					else
					{
						float to_cam_x = rymFXObject._cam_pos.x - pos.x;
						float to_cam_y = rymFXObject._cam_pos.y - pos.y;
						float to_cam_z = rymFXObject._cam_pos.z - pos.z;
						// right = movDir × (camera - pos), so the width lies perpendicular to both
						// travel and view.
						right.x = movDir.y * to_cam_z - to_cam_y * movDir.z;
						right.y = movDir.z * to_cam_x - to_cam_z * movDir.x;
						right.z = movDir.x * to_cam_y - to_cam_x * movDir.y;
						right.Normalize();
					}
					pos.x -= center.x;
					pos.y -= center.y;
					pos.z -= center.z;
					float right_len = size.x * scale.x;
					float up_len = size.y * scale.y;
					// Shifts the position passed to SetVtxPos forward along travel by up_len, e.g.
					// 250 units at t = 0.5 with base height 200 and unit scale.
					float d = up_len;
					pos.x += movDir.x * d;
					pos.y += movDir.y * d;
					pos.z += movDir.z * d;
					right.x *= right_len;
					right.y *= right_len;
					right.z *= right_len;
					movDir.x *= up_len;
					movDir.y *= up_len;
					movDir.z *= up_len;
					SetVtxPos(vtx_idx, ref pos, ref right, ref movDir);
					SetVtxUV(uvs, vtx_idx, ref uv0, ref uv1);
					SetVtxColor(cols, vtx_idx, ref clr);
					remain--;
					if (remain == 0)
					{
						break;
					}
				}
			}
		}
	}
}
