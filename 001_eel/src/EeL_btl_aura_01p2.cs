/*
 * Draws a single camera-facing billboard at the plug's transform that grows, shifts colour and
 * fades over 15 frames. Update calls Emit, which spawns a particle only while m_emit_count is
 * below 1, and Emit then calls UpdateParticles, which ages that particle and writes its quad,
 * colour and UVs. Update then copies the vertices and UVs into the mesh. The quad's axes come from
 * the camera rotation combined with a fixed extra rotation, so the quad turns with the camera.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_aura_01p2 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// A frame equal to float.MaxValue marks a free slot; pos is not changed after spawn, so
		/// the quad stays at the transform's origin.
		/// </summary>
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public uint unique;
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

		public EeL_btl_aura_01p2()
			: base(2)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 1u;
			Vector2[] uvs = new Vector2[4];
			SetTwoColors(new Color(1f, 0.565558f, 0.127202f, 1f), 1f, 2f);
			InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			Emit(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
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
					// Emission is checked every 30 frames, but the m_emit_count test blocks any
					// spawn after the first, so later passes only advance the countdown.
					for (; m_emit_frame <= 0f; m_emit_frame += 30f)
					{
						float delay = 0f - m_emit_frame;
						// A spawn more than 15 frames late would already have expired.
						if (!(delay > 15f) && m_emit_count < 1)
						{
							m_emit_count++;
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
							// The negative delay is held here until UpdateParticles converts it
							// into the particle's starting age.
							ptcl.frame = 0f - delay;
							ptcl.init_pos = position;
							ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				}
			}
			UpdateParticles(elapsed_frame);
		}

		private void UpdateParticles(float elapsed_frame)
		{
			bool scaled = GetTRS(out var trans, out var _, out var scale, out var matrix, out var pos, out var side, out var up);
			bool advance = elapsed_frame > 0f;
			Vector2 uvMin = new Vector2(0f, 0f);
			Vector2 uvMax = new Vector2(1f, 1f);
			Vector2 uv0 = default(Vector2);
			Vector2 uv1 = default(Vector2);
			Color baseColor = m_plug.real_color;
			Color color = default(Color);
			m_update_color = true;
			// Built once per update; Rot2Vec turns it into side and up axes shared by every quad.
			Quaternion rot = rymFXObject._cam_rot * new Quaternion(0.608761f, 0f, 0f, 0.793353f);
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
						// The lifetime is 15 frames; with rate = frame * 0.066667, rate then runs
						// from 0 to about 1.
						if (ptcl.frame > 15f)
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
						rate = frame * 0.066667f;
					}
					else
					{
						float frame = ptcl.frame;
						rate = frame * 0.066667f;
					}
					side = camSide;
					up = camUp;
					float sizeRate = rate;
					// Grows linearly from 1 to 5 times the base size; at frame 7.5 (rate 0.5) the
					// factor is 3.
					float sizeX = 1f + 4f * sizeRate;
					float sizeY = 1f + 4f * sizeRate;
					size.x = sizeX;
					size.y = sizeY;
					float colorRate = rate;
					// Red falls to about 0.63 and green to about 0.25 of the base colour while
					// blue rises from 0; alpha is 1 - rate², so at rate 0.5 it is 0.75.
					float red = 1f + -0.37182f * colorRate;
					float green = 1f + -0.747554f * colorRate;
					float blue = colorRate;
					color.r = baseColor.r * red;
					color.g = baseColor.g * green;
					color.b = baseColor.b * blue;
					float alphaRate = rate;
					alphaRate *= alphaRate;
					float alpha = 1f - alphaRate;
					color.a = baseColor.a * alpha;
					// Bits 0x10000 and 0x20000 of the random value mirror the texture horizontally
					// and vertically, giving four orientations.
					if ((ptcl.unique & 0x10000) == 0)
					{
						uv0.x = uvMax.x;
						uv1.x = uvMin.x;
					}
					else
					{
						uv0.x = uvMin.x;
						uv1.x = uvMax.x;
					}
					if ((ptcl.unique & 0x20000) == 0)
					{
						uv0.y = uvMax.y;
						uv1.y = uvMin.y;
					}
					else
					{
						uv0.y = uvMin.y;
						uv1.y = uvMax.y;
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
					// Adding and then removing trans leaves pos as the rotated local offset, so
					// vertices are written relative to trans.
					matrix.GetRotate(out pos, ref pos);
					pos.x += trans.x;
					pos.y += trans.y;
					pos.z += trans.z;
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
					rymFXParticle2Base.SetVtxUV(uvs, vtx, ref uv0, ref uv1);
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
