/*
 * Draws one camera-aligned billboard that eases up to full size, fades in, holds and fades out
 * over a 45-frame life. Update calls Emit, which spawns from the m_emit_frame countdown every 75
 * frames, and Emit then calls UpdateParticles, which ages the particle and writes its vertices and
 * colour. Update copies only the vertices into the mesh, because the UVs are set once in Init.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_aura_01p3 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// A frame equal to float.MaxValue marks a free slot; pos stays zero after spawn.
		/// </summary>
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = 3.4028235E+38f;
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

		private Block[] m_blocks = new Block[1];

		public EeL_btl_aura_01p3()
			: base(3)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 1u;
			// Corner UVs passed to InitMesh once; UpdateParticles never rewrites them.
			Vector2[] uVs = new Vector2[4]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 0f),
				new Vector2(0f, 1f),
				new Vector2(1f, 1f)
			};
			InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uVs);
			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			Emit(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
		}

		private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			bool enabled = m_plug.IsEnable(cur_frame);
			if (enabled && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					Vector3 position = m_plug.transform.position;
					// One spawn per 75 frames; with a 45-frame lifetime, the slot is free again
					// well before the next spawn.
					for (; m_emit_frame <= 0f; m_emit_frame += 75f)
					{
						float delay = 0f - m_emit_frame;
						// A spawn more than 45 frames late would already have expired.
						if (delay > 45f)
						{
							continue;
						}
						Ptcl ptcl = null;
						int x = m_find_x;
						int y = m_find_y;
						int remain = 16;
						while (remain > 0)
						{
							Block block = m_blocks[y];
							for (; x < 16; x++, remain--)
							{
								if (block.ptcls[x].frame == 3.4028235E+38f)
								{
									ptcl = block.ptcls[x];
									block.use_count++;
									m_active_num++;
									m_find_x = x + 1;
									m_find_y = y;
									remain = 0;
									break;
								}
							}
							x = 0;
							if (++y >= 1)
							{
								y = 0;
							}
						}
						m_find_x = x;
						m_find_y = y;
						if (ptcl == null)
						{
							continue;
						}
						// A negative frame stores the delay; the first UpdateParticles pass turns
						// it into the starting age.
						ptcl.frame = 0f - delay;
						ptcl.init_pos = position;
						ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
					}
				}
			}
			UpdateParticles(elapsed_frame);
		}

		private void UpdateParticles(float elapsed_frame)
		{
			bool scaled = GetTRS(out var trans, out var _, out var scale, out var matrix, out var pos, out var side, out var up);
			bool advance = elapsed_frame > 0f;
			Color baseColor = m_plug.real_color;
			Color color = default(Color);
			m_update_color = true;
			// Red is fixed to the base colour and set once here; green and blue vary with age
			// below.
			color.r = baseColor.r;
			// An identity rotation, so side and up are the camera's own axes.
			Quaternion rot = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
			Rot2Vec(out var camSide, out var camUp, ref rot);
			Vector3 size = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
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
				for (int index = 15; index >= 0; index--)
				{
					Ptcl ptcl = block.ptcls[index];
					if (ptcl.frame == 3.4028235E+38f)
					{
						continue;
					}
					int vtx = block.idx_top + (index << 2);
					float rate;
					if (advance)
					{
						float step;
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
						if (ptcl.frame > 45f)
						{
							ClearVtx(vtx);
							ptcl.frame = 3.4028235E+38f;
							block.use_count--;
							m_active_num--;
							if (--remain == 0)
							{
								break;
							}
							continue;
						}
						float frame = ptcl.frame;
						// 0.022222 is about 1/45, so rate spans 0 to 1 over the lifetime.
						rate = frame * 0.022222f;
					}
					else
					{
						float frame = ptcl.frame;
						rate = frame * 0.022222f;
					}
					side = camSide;
					up = camUp;
					float ease = rate;
					// A quadratic ease-out, 2r - r², rises fast and then flattens; at rate 0.5,
					// ease is 0.75 and each side is 2.5 × (0.5 + 0.375) = 2.1875.
					ease = (0f - ease) * (ease - 2f);
					float sizeX = 0.5f + 0.5f * ease;
					float sizeY = 0.5f + 0.5f * ease;
					size.x = 2.5f * sizeX;
					size.y = 2.5f * sizeY;
					float colorRate = rate;
					// Green falls to about 0.25 and blue to about 0.50 of the base values over the
					// life.
					float green = 1f + -0.747554f * colorRate;
					float blue = 1f + -0.497065f * colorRate;
					color.g = baseColor.g * green;
					color.b = baseColor.b * blue;
					float fade = rate;
					float alpha;
					// Alpha ramps from 0 to 1 over the first 20% of life, holds until 60%, then
					// falls to 0; at rate 0.8 it is 1 - 0.2 × 2.5 = 0.5.
					if (fade < 0.2f)
					{
						fade *= 5f;
						alpha = fade;
					}
					else if (fade < 0.6f)
					{
						alpha = 1f;
					}
					else
					{
						fade = (fade - 0.6f) * 2.5f;
						alpha = 1f - fade;
					}
					color.a = baseColor.a * alpha;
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
					matrix.GetRotate(out pos, ref pos);
					pos.x += trans.x;
					pos.y += trans.y;
					pos.z += trans.z;
					// Cancels the translation just added, leaving the rotated offset relative to
					// trans.
					pos.x -= trans.x;
					pos.y -= trans.y;
					pos.z -= trans.z;
					float width = size.x * scale.x;
					float height = size.y * scale.y;
					side.x *= width;
					side.y *= width;
					side.z *= width;
					up.x *= height;
					up.y *= height;
					up.z *= height;
					SetVtxPos(vtx, ref pos, ref side, ref up);
					rymFXParticle2Base.SetVtxColor(colors, vtx, ref color);
					if (--remain == 0)
					{
						break;
					}
				}
			}
		}
	}
}
