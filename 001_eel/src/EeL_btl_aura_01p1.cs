/*
 * Spawns short-lived streak particles at the plug's position, one per elapsed frame, and rebuilds
 * a quad for each live particle on every update. Update calls Emit, which turns the m_emit_frame
 * countdown into spawns and then calls UpdateParticles. UpdateParticles ages, moves, colours and
 * orients each particle and writes its four vertices. Update then copies the vertex and UV arrays
 * into the mesh. Each quad is stretched along the particle's motion and turned toward the camera,
 * so a particle draws nothing until it has a previous position to compare against.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_aura_01p1 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// A frame equal to float.MaxValue marks the slot as free; prev_pos.x and move_dir.x use
		/// the same value to mean "not known yet".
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
			public float frame = 3.4028235E+38f;
		}

		/// <summary>
		/// Each of the 16 slots owns four consecutive vertices starting at idx_top, so a block
		/// spans 64 vertices, which is why Init passes i * 64.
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

		public EeL_btl_aura_01p1()
			: base(1)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 10u;
			Vector2[] uvs = new Vector2[4];
			SetTwoColors(new Color(1f, 0.502935f, 0f, 1f), 1f, 1f);
			InitMesh(16, new Color(1f, 0f, 1f, 1f) * m_plug.real_color, uvs);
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
					// Each pass emits one particle and adds one frame to the countdown, so a
					// countdown of -2.0 yields particles with delays 2, 1 and 0 before it stops at
					// 1.0.
					for (; m_emit_frame <= 0f; m_emit_frame++)
					{
						float delay = 0f - m_emit_frame;
						// A spawn time more than the 10-frame lifetime in the past would already
						// be dead, so no particle is created for it.
						if (delay > 10f)
						{
							continue;
						}
						Ptcl ptcl = null;
						int x = m_find_x;
						int y = m_find_y;
						// Scans at most 16 slots for a free one, wrapping across blocks; if every
						// slot is busy, ptcl stays null and this spawn is dropped.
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
						// A negative frame holds the spawn delay; the first UpdateParticles pass
						// turns it into a positive age equal to that delay, so a late spawn starts
						// partly aged.
						ptcl.frame = 0f - delay;
						ptcl.init_pos = position;
						ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
						ptcl.speed.x = m_rand.GetFloatSymmetry();
						ptcl.speed.y = m_rand.GetFloatSymmetry();
						ptcl.speed.z = m_rand.GetFloatSymmetry();
						ptcl.speed.Normalize();
						float scaleX = 0.25f + m_rand.GetFloatSymmetry(0.1f);
						float scaleY = 2f + m_rand.GetFloatSymmetry(1f);
						ptcl.scale_x = scaleX;
						ptcl.scale_y = scaleY;
						// Bit 0x10000 of this random value later chooses whether the texture is
						// mirrored horizontally.
						ptcl.unique = m_rand.GetUIntMax();
						ptcl.prev_pos.x = 3.4028235E+38f;
						ptcl.move_dir.x = 3.4028235E+38f;
					}
				}
			}
			UpdateParticles(elapsed_frame);
		}

		private void UpdateParticles(float elapsed_frame)
		{
			// GetTRS fills trans, scale and matrix, which are used for every particle; scaled
			// chooses whether offsets are multiplied by scale before rotation.
			bool scaled = GetTRS(out var trans, out var _, out var scale, out var matrix, out var pos, out var side, out var dir);
			// With no elapsed time, particles are redrawn at their current age without moving or
			// expiring.
			bool advance = elapsed_frame > 0f;
			Vector2 uvMin = new Vector2(0f, 0f);
			Vector2 uvMax = new Vector2(1f, 1f);
			Vector2 uv0 = default(Vector2);
			Vector2 uv1 = default(Vector2);
			Color baseColor = m_plug.real_color;
			Color color = default(Color);
			m_update_color = true;
			color.g = 0f;
			color.b = baseColor.b;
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
				// remain counts the live particles still to visit, so the loop stops once the last
				// one is handled.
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
						// After 10 frames the slot is freed and its quad cleared so it no longer
						// renders.
						if (ptcl.frame > 10f)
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
						// rate runs from 0 at birth to 1 at end of life; for example, frame 5
						// gives 0.5.
						rate = frame * 0.1f;
						// Moves 0.01 units per frame along the unit direction, so a particle
						// travels about 0.1 units over its life.
						step = 0.01f * step;
						ptcl.pos.x += ptcl.speed.x * step;
						ptcl.pos.y += ptcl.speed.y * step;
						ptcl.pos.z += ptcl.speed.z * step;
					}
					else
					{
						float frame = ptcl.frame;
						rate = frame * 0.1f;
					}
					float sizeRate = rate;
					sizeRate *= sizeRate;
					// At rate 0.5, sizeRate is 0.25, giving a width factor of 0.4 and a length
					// factor of 1.25, so streaks widen and lengthen with age.
					float sizeX = 0.2f + 0.8f * sizeRate;
					float sizeY = 1f + sizeRate;
					size.x = ptcl.scale_x * sizeX;
					size.y = ptcl.scale_y * sizeY;
					float redRate = rate;
					// Red fades linearly to zero while alpha fades with rate squared, so at rate
					// 0.5 red has halved but alpha keeps three quarters of its starting value.
					float red = 0.502935f + -0.502935f * redRate;
					color.r = baseColor.r * red;
					float alphaRate = rate;
					alphaRate *= alphaRate;
					float alpha = 0.502935f + -0.502935f * alphaRate;
					color.a = baseColor.a * alpha;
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
					uv0.y = uvMin.y;
					uv1.y = uvMax.y;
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
					// On the first drawn update there is no earlier position to take a direction
					// from, so only prev_pos is recorded and the quad is not written.
					if (ptcl.prev_pos.x == 3.4028235E+38f)
					{
						ptcl.prev_pos = pos - trans;
						if (--remain == 0)
						{
							break;
						}
						continue;
					}
					dir.x = pos.x - trans.x - ptcl.prev_pos.x;
					dir.y = pos.y - trans.y - ptcl.prev_pos.y;
					dir.z = pos.z - trans.z - ptcl.prev_pos.z;
					float length = dir.x * dir.x + dir.y * dir.y + dir.z * dir.z;
					// A squared length above 0.0001 means the particle moved more than 0.01 units;
					// smaller moves reuse the last direction, and a particle that never had one is
					// skipped.
					if (length > 0.0001f)
					{
						length = 1f / Mathf.Sqrt(length);
						dir.x *= length;
						dir.y *= length;
						dir.z *= length;
						ptcl.move_dir = dir;
						ptcl.prev_pos = pos - trans;
					}
					else if (ptcl.move_dir.x != 3.4028235E+38f)
					{
						dir = ptcl.move_dir;
					}
					else
					{
						if (--remain == 0)
						{
							break;
						}
						continue;
					}
					if (dir.x == 0f && dir.y == 0f && dir.z == 0f)
					{
						side = rymFXObject._cam_right;
					}
					else
					{
						float toCamX = rymFXObject._cam_pos.x - pos.x;
						float toCamY = rymFXObject._cam_pos.y - pos.y;
						float toCamZ = rymFXObject._cam_pos.z - pos.z;
						// The cross product of the motion direction and the vector to the camera
						// lays the quad's width across the streak, perpendicular to the view.
						side.x = dir.y * toCamZ - toCamY * dir.z;
						side.y = dir.z * toCamX - toCamZ * dir.x;
						side.z = dir.x * toCamY - toCamX * dir.y;
						side.Normalize();
					}
					pos.x -= trans.x;
					pos.y -= trans.y;
					pos.z -= trans.z;
					float width = size.x * scale.x;
					float height = size.y * scale.y;
					// Shifts the quad centre forward along the motion by its length; dir and side
					// are then scaled by length and width and passed to SetVtxPos, relative to
					// trans.
					pos.x += dir.x * height;
					pos.y += dir.y * height;
					pos.z += dir.z * height;
					side.x *= width;
					side.y *= width;
					side.z *= width;
					dir.x *= height;
					dir.y *= height;
					dir.z *= height;
					SetVtxPos(vtx, ref pos, ref side, ref dir);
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
