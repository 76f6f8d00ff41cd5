/*
 * Spawns one quad every 3 frames at the effect centre, each living 8 frames, with a random roll,
 * random size and random UV mirroring. Sixteen slots in one block are pooled: UpdateMain claims a
 * free slot (frame == float.MaxValue) and seeds it, and SyncMain ages the live ones. SyncMain then
 * frees those past frame 8 and rewrites their vertices, UVs and colour. Update then pushes both
 * the vertex and UV arrays to the mesh.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	internal class EeL_item_compose_02p1 : rymFXParticle2Base
	{
		/// <summary>
		/// rot is the quad's own orientation and scale_x/scale_y its base size; bits 0x10000 and
		/// 0x20000 of unique pick U and V mirroring; a negative frame is a late spawn.
		/// </summary>
		private class Ptcl
		{
			public Vector3 pos;

			public Vector3 init_pos;

			public Quaternion rot;

			public float scale_x;

			public float scale_y;

			public uint unique;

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

		public EeL_item_compose_02p1()
			: base(1)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 2u;
			Vector2[] uvs = new Vector2[4]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			// The UVs start zeroed because SyncMain writes every live quad's UVs each frame.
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
					// One particle per 3 frames; a large step emits several, each tagged with its
					// lateness, and any more than 8 frames late is skipped.
					for (; m_emit_frame <= 0f; m_emit_frame += 3f)
					{
						float emit_delay = 0f - m_emit_frame;
						if (emit_delay <= 8f)
						{
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// Up to 16 slot checks from the saved cursor; the single block wraps
							// onto itself, and a full pool drops the spawn.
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
								ptcl.frame = 0f - emit_delay;
								ptcl.init_pos = position;
								// Position stays at the local origin, so the quad sits on the
								// effect centre and never moves.
								ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
								float add_z = m_rand.GetFloatSymmetry(6.283185f);
								// The random roll goes in as the first angle; Rot2VecBB later
								// turns the quaternion into the quad axes.
								rymUtil.QuaternionZXY(out ptcl.rot, add_z, 0f, 0f);
								float size = 250f + m_rand.GetFloatSymmetry(75f);
								ptcl.scale_x = size;
								ptcl.scale_y = size;
								// The random bits are drawn once, so the UV mirroring stays fixed
								// for the particle's life.
								ptcl.unique = m_rand.GetUIntMax();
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
				r = color.r,
				a = color.a
			};
			m_update_color = true;
			Quaternion quat = default(Quaternion);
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
					float t;
					float frame;
					float step;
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
						if (ptcl.frame > 8f)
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
						// t = frame/8 maps the fixed 8-frame life onto 0 to 1.
						t = frame * 0.125f;
					}
					else
					{
						frame = ptcl.frame;
						t = frame * 0.125f;
					}
					quat = ptcl.rot;
					float scale_rate_x;
					float scale_rate_y;
					float phase = t;
					// The size pulses from 0.8 to 1 over the first half and back to 0.8; at t =
					// 0.25, phase is 0.5 and the rate 0.9, so a 250 base is drawn 225 wide.
					if (phase < 0.5f)
					{
						phase *= 2f;
						scale_rate_x = 0.8f + 0.2f * phase;
						scale_rate_y = 0.8f + 0.2f * phase;
					}
					else
					{
						phase = (phase - 0.5f) * 2f;
						scale_rate_x = 1f + -0.2f * phase;
						scale_rate_y = 1f + -0.2f * phase;
					}
					size.x = ptcl.scale_x * scale_rate_x;
					size.y = ptcl.scale_y * scale_rate_y;
					float ease = t;
					// Ease-out 2t - t²: green goes from 0.878669 to 0.753425 and blue from 1 to
					// 0.502935 of the plug colour, while alpha stays the plug alpha.
					ease = 0f - ease * (ease - 2f);
					float green = 0.878669f + -0.125244f * ease;
					float blue = 1f + -0.497065f * ease;
					clr.g = color.g * green;
					clr.b = color.b * blue;
					// A clear bit sets uv0.x to 1 and uv1.x to 0, reversing U against the set
					// case; bit 0x20000 does the same for V.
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
					if ((ptcl.unique & 0x20000) == 0)
					{
						uv0.y = v.y;
						uv1.y = u.y;
					}
					else
					{
						uv0.y = u.y;
						uv1.y = v.y;
					}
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
					// The axes come from the particle's stored quaternion, since the particle has
					// no motion to align with.
					Rot2VecBB(out right, out movDir, ref quat);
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
