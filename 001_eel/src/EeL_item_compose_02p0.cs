/*
 * Emits bursts of eight streak particles on a ring of radius 50 around the plug. Each flies
 * outward while slowing and falls under a rotated downward pull. Each is drawn as a camera-facing
 * quad stretched along its direction of travel. Particles sit in four pooled blocks of sixteen
 * slots: UpdateMain claims free slots (frame == float.MaxValue) and seeds them, then SyncMain ages
 * every live slot, frees expired ones and rewrites its vertices and colour before Update pushes
 * the vertex array.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	internal class EeL_item_compose_02p0 : rymFXParticle2Base
	{
		/// <summary>
		/// A negative frame marks a late spawn that catches up on its next sync; prev_pos.x or
		/// move_dir.x equal to float.MaxValue means nothing is recorded yet. Width eases from w0 to
		/// w1 and height from w2 to w3.
		/// </summary>
		private class Ptcl
		{
			public Vector3 pos;

			public Vector3 init_pos;

			public float frame = float.MaxValue;

			public float life;

			public Vector3 speed;

			public Vector3 prev_pos;

			public Vector3 move_dir;

			public Vector3 fv0;

			public float w0;

			public float w1;

			public float w2;

			public float w3;
		}

		/// <summary>
		/// Slot j owns vertices idx_top + 4*j, so block i (idx_top = 64*i) covers vertices 64*i to
		/// 64*i+63; use_count lets SyncMain stop early.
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

		private Block[] m_blocks = new Block[4];

		public EeL_item_compose_02p0()
			: base(0)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 60u;
			Vector2[] uvs = new Vector2[4]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 0f),
				new Vector2(0f, 1f),
				new Vector2(1f, 1f)
			};
			InitMesh(64, new Color(1f, 1f, 1f, 0.080235f) * m_plug.real_color, uvs);
			for (int i = 0; i < 4; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			UpdateMain(elapsed_frame, m_fx.GetCurFrame(), enable_skip: true);
			m_mesh.vertices = m_verts;
		}

		private void UpdateMain(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			if (m_plug.IsEnable(cur_frame) && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					Vector3 position = m_plug.transform.position;
					Quaternion rotation = m_plug.transform.rotation;
					rymMatrix3x3 rot_mtx = default(rymMatrix3x3);
					rot_mtx.FromQuaternion(ref rotation);
					Vector3 lossyScale = m_plug.transform.lossyScale;
					// A lossy scale within 1e-6 of one on every axis is flagged by setting x to
					// float.MaxValue, so fv0 is left unscaled.
					if (Mathf.Abs(1f - lossyScale.x) < 1E-06f && Mathf.Abs(1f - lossyScale.y) < 1E-06f && Mathf.Abs(1f - lossyScale.z) < 1E-06f)
					{
						lossyScale.x = float.MaxValue;
					}
					// One burst per pass, every 2 frames; emit_delay is how late each burst is,
					// e.g. m_emit_frame -3 runs bursts with delays 3 and 1.
					while (m_emit_frame <= 0f)
					{
						int emit_count = 8;
						float emit_delay = 0f - m_emit_frame;
						while (emit_count > 0)
						{
							float life = 20f + m_rand.GetFloatSymmetry(5f);
							// A particle later than its randomised life would already be dead, so
							// it is not spawned.
							if (emit_delay <= life)
							{
								Ptcl ptcl = null;
								int find_x = m_find_x;
								int find_y = m_find_y;
								// Scans from the saved cursor, wrapping from block 3 to block 0,
								// until a free slot turns up or the 64-check budget runs out; a
								// full pool drops the particle.
								for (int search = 64; search > 0;)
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
									if (++find_y >= 4)
									{
										find_y = 0;
									}
								}
								m_find_x = find_x;
								m_find_y = find_y;
								if (ptcl != null)
								{
									ptcl.life = life;
									// SyncMain turns this negative frame into a first step of the
									// same size, so a late particle appears where it would have
									// been.
									ptcl.frame = 0f - emit_delay;
									ptcl.init_pos = position;
									// fv0 is (0, -0.5, 0) rotated by the plug rotation, the
									// per-frame pull behind the fall in SyncMain.
									rot_mtx.GetRotate(out ptcl.fv0, 0f, -0.5f, 0f);
									if (lossyScale.x != float.MaxValue)
									{
										ptcl.fv0.x *= lossyScale.x;
										ptcl.fv0.y *= lossyScale.y;
										ptcl.fv0.z *= lossyScale.z;
									}
									// The angle runs from 0.349066 to 5.934119 radians, leaving a
									// gap of about 40 degrees centred on +Y (x = sin, y = cos).
									float rad = m_rand.GetFloat(5.585053f) + 0.349066f;
									ptcl.pos.x = rymSinCos.Sin(rad) * 50f;
									ptcl.pos.y = rymSinCos.Cos(rad) * 50f;
									ptcl.pos.z = 0f;
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									float speed_scale = 1.5f + m_rand.GetFloatSymmetry(0.5f);
									ptcl.speed.x *= speed_scale;
									ptcl.speed.y *= speed_scale;
									ptcl.speed.z *= speed_scale;
									ptcl.w0 = 1f;
									ptcl.w1 = 0.1f;
									ptcl.w2 = 1f + m_rand.GetFloatSymmetry(0.5f);
									ptcl.w3 = 0.1f;
									ptcl.prev_pos.x = float.MaxValue;
									ptcl.move_dir.x = float.MaxValue;
								}
							}
							emit_count--;
						}
						m_emit_frame += 2f;
					}
				}
			}
			SyncMain(elapsed_frame);
		}

		private void SyncMain(float elapsed_frame)
		{
			bool scaled = GetTRS(out var center, out var _, out var scale, out var rot, out var pos, out var right, out var movDir);
			bool advance = elapsed_frame > 0f;
			Color color = m_plug.real_color;
			Color clr = new Color
			{
				r = color.r
			};
			m_update_color = true;
			clr.a = color.a * 0.080235f;
			Vector3 size = new Vector3(1f, 1f, 1f);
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
				// Walks slots from high to low and counts remain down, so the loop ends once every
				// live slot in the block is handled.
				for (int j = 15; j >= 0; j--)
				{
					Ptcl ptcl = block.ptcls[j];
					if (ptcl.frame == float.MaxValue)
					{
						continue;
					}
					int vtx_idx = block.idx_top + (j << 2);
					float t;
					float frame;
					float step;
					if (advance)
					{
						// Late spawn: frame -1.5 becomes 1.5 with a step of 1.5.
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
						if (ptcl.frame > ptcl.life)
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
						t = frame / ptcl.life;
						float speed_rate;
						float ease = t;
						// ease = 2t - t² rises from 0 to 1, so speed_rate falls from 20 to 10; at
						// t = 0.5, ease is 0.75 and the rate is 12.5.
						ease = (0f - ease) * (ease - 2f);
						speed_rate = 20f + -10f * ease;
						step = speed_rate * step;
						ptcl.pos.x += ptcl.speed.x * step;
						ptcl.pos.y += ptcl.speed.y * step;
						ptcl.pos.z += ptcl.speed.z * step;
					}
					else
					{
						frame = ptcl.frame;
						t = frame / ptcl.life;
					}
					float t2 = t;
					t2 *= t2;
					// Both sizes shrink on t²; at t = 0.5, width = 1 + (0.1 - 1)*0.25 = 0.775,
					// drawn 2.5*width wide.
					float width = ptcl.w0 + (ptcl.w1 - ptcl.w0) * t2;
					float height = ptcl.w2 + (ptcl.w3 - ptcl.w2) * t2;
					size.x = 2.5f * width;
					size.y = 50f * height;
					float ease2 = t;
					ease2 = (0f - ease2) * (ease2 - 2f);
					float green = 0.753425f + -0.626223f * ease2;
					float blue = 0.502935f + -0.502935f * ease2;
					clr.g = color.g * green;
					clr.b = color.b * blue;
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
					float fall_frame = ptcl.frame;
					// fall = frame*(frame+1)/2; frame 4 gives 10, so the offset is 10*fv0, 5 units
					// along the rotated down axis when unscaled.
					float fall = fall_frame * 0.5f * (fall_frame + 1f);
					pos.x += fall * ptcl.fv0.x;
					pos.y += fall * ptcl.fv0.y;
					pos.z += fall * ptcl.fv0.z;
					// On its first drawn frame the particle only records a position; no vertices
					// are written because there is no direction yet.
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
					// Moves under 0.01 units reuse the stored direction; if none is stored yet,
					// the quad is left unwritten this frame.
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
						// right = movDir × (camera - pos), so the quad's width is perpendicular to
						// both travel and view.
						right.x = movDir.y * to_cam_z - to_cam_y * movDir.z;
						right.y = movDir.z * to_cam_x - to_cam_z * movDir.x;
						right.z = movDir.x * to_cam_y - to_cam_x * movDir.y;
						right.Normalize();
					}
					// Vertices are written relative to center; the world position was needed only
					// for the camera vector.
					pos.x -= center.x;
					pos.y -= center.y;
					pos.z -= center.z;
					float right_len = size.x * scale.x;
					float up_len = size.y * scale.y;
					right.x *= right_len;
					right.y *= right_len;
					right.z *= right_len;
					movDir.x *= up_len;
					movDir.y *= up_len;
					movDir.z *= up_len;
					SetVtxPos(vtx_idx, ref pos, ref right, ref movDir);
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
