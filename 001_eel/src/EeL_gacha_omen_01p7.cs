/*
 * Animates a pool of 32 slots of stretched, camera-facing sprite quads that spawn on the border of
 * the rectangle x = ±1.5, y = ±1 around the emitter and drift mainly along its local -z axis, each
 * playing a 16-cell flipbook over its life. _Update spends the m_emit_frame countdown to spawn
 * particles into free slots of two 16-slot blocks. _UpdatePtcls then ages, moves and frees them
 * and writes their vertices, UVs and colours, and Update copies those arrays into the mesh. Each
 * particle keeps the emitter pose from its spawn, so later emitter motion does not carry it along.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_gacha_omen_01p7 : rymFXParticle2Base
	{
		/// <summary>
		/// Origins of the 16 cells of a 4x4 flipbook, row by row from the top row (v = 0.75) down,
		/// each cell 0.25 square; the life fraction indexes it, so cell 0 shows at birth and cell
		/// 15 near death.
		/// </summary>
		private static Vector2[] ms_uvs = {
			new Vector2(0.00f, 0.75f), new Vector2(0.25f, 0.75f), new Vector2(0.5f, 0.75f), new Vector2(0.75f, 0.75f),
			new Vector2(0.00f, 0.50f), new Vector2(0.25f, 0.50f), new Vector2(0.5f, 0.50f), new Vector2(0.75f, 0.50f),
			new Vector2(0.00f, 0.25f), new Vector2(0.25f, 0.25f), new Vector2(0.5f, 0.25f), new Vector2(0.75f, 0.25f),
			new Vector2(0.00f, 0.00f), new Vector2(0.25f, 0.00f), new Vector2(0.5f, 0.00f), new Vector2(0.75f, 0.00f),
		};

		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			/// <summary>
			/// float.MaxValue marks a free slot; a negative value is a spawn that fell due that
			/// many frames before the current tick, and the next update turns it into that positive
			/// age.
			/// </summary>
			public float frame = float.MaxValue;
			public float life;
			public Vector3 speed;
			public float scale_x;
			/// <summary>
			/// Random bits; bits 16 and 17 choose the horizontal and vertical UV orientation of the
			/// cell.
			/// </summary>
			public uint unique;
			/// <summary>
			/// prev_pos.x and move_dir.x hold float.MaxValue until a first position and a first
			/// movement direction are known.
			/// </summary>
			public Vector3 prev_pos;
			public Vector3 move_dir;
		};

		/// <summary>
		/// Sixteen slots whose quads use vertices idx_top + 4j to idx_top + 4j + 3; use_count lets
		/// the update loop stop after the last live slot.
		/// </summary>
		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;

				for (int i = 0; i < 16; ++i)
				{
					ptcls[i] = new Ptcl();
				}
			}
		};

		/// <summary>
		/// Init builds these with vertex bases 0 and 64, so block 1's quads follow block 0's 16
		/// quads of four vertices.
		/// </summary>
		Block[] m_blocks = { null, null };

		public EeL_gacha_omen_01p7() : base(7)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 24;

			// All-zero corner UVs; each live particle's UVs are rewritten every frame, which is
			// why Update also copies m_uvs into the mesh.
			Vector2[] uvs = new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2(), };
			InitMesh(32, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);

			for (int i = 0; i < 2; ++i)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			// Assigning vertices and uv pushes the arrays into the Unity mesh, so it has to follow
			// _Update.
			_Update(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void _Update(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;

			bool is_enable = m_plug.IsEnable(cur_frame);

			if (is_enable && CanEmit())
			{
				// Each pass of the loop below spawns at most one particle and adds one interval
				// back, so a large elapsed_frame spawns several particles in one call.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0.0f)
				{
					// Emitter pose is read once per call and shared by every particle spawned in
					// it.
					Vector3 init_pos = m_plug.transform.position;
					Quaternion q = m_plug.transform.rotation;
					rymMatrix3x3 init_rot = new rymMatrix3x3();
					init_rot.FromQuaternion(ref q);

					while (m_emit_frame <= 0.0f)
					{
						float cur_frame_ = frame;
						float local_frame = cur_frame_ / m_plug.frame_num;

						// パーティクル生成
						float particle_frame = -m_emit_frame;
						// A particle whose overdue time already exceeds its life of 32 frames,
						// jittered by GetFloatSymmetry(8), is not spawned.
						float life = 32 + m_rand.GetFloatSymmetry(8);
						if (particle_frame <= life)
						{
							Ptcl ptcl = null;
							// Scans up to 32 slots from the saved cursor, wrapping from block 1 to
							// block 0; the inner loop always runs to the end of its block, and
							// afterwards stx is reset and sty stepped, so the stored cursor is
							// slot 0 of the block after the last one visited.
							int stx = m_find_x;
							int sty = m_find_y;
							for (int n = 2 * 16; n > 0; )
							{
								Block block = m_blocks[sty];
								for (; stx < 16; ++stx, --n)
								{
									if (block.ptcls[stx].frame == float.MaxValue)
									{
										ptcl = block.ptcls[stx];
										block.use_count++;
										m_active_num++;
										m_find_x = stx + 1;
										m_find_y = sty;
										n = 0;
										break;
									}
								}
								stx = 0;
								if (++sty >= 2) sty = 0;
							}
							m_find_x = stx;
							m_find_y = sty;
							// When every slot is busy nothing spawns, but the interval is still
							// added.
							if (ptcl != null)
							{
								ptcl.life = life;
								ptcl.frame = -particle_frame;
								ptcl.init_pos = init_pos;
								ptcl.init_rot = init_rot;
								float rand1 = m_rand.GetFloatSymmetry();
								// Picks an edge: top (y = 1), bottom (y = -1), right (x = 1.5) or
								// left (x = -1.5), with rand1 giving the offset along it.
								switch (m_rand.GetUInt(4))
								{
									case 0: ptcl.pos.x = rand1 * 1.5f; ptcl.pos.y = 1.0f; ptcl.pos.z = 0.0f; break;
									case 1: ptcl.pos.x = rand1 * 1.5f; ptcl.pos.y = -1.0f; ptcl.pos.z = 0.0f; break;
									case 2: ptcl.pos.x = 1.5f; ptcl.pos.y = rand1; ptcl.pos.z = 0.0f; break;
									case 3: ptcl.pos.x = -1.5f; ptcl.pos.y = rand1; ptcl.pos.z = 0.0f; break;
								}
								// Velocity starts along local -z, is tilted by a small random
								// rotation about each axis, then scaled to about 0.04 units per
								// frame, jittered by GetFloatSymmetry(0.03).
								ptcl.speed.x = 0.0f;
								ptcl.speed.y = 0.0f;
								ptcl.speed.z = -1.0f;
								rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f));
								float rand2 = 0.04f + m_rand.GetFloatSymmetry(0.03f);
								ptcl.speed.x *= rand2;
								ptcl.speed.y *= rand2;
								ptcl.speed.z *= rand2;
								float rand3 = 0.25f + m_rand.GetFloatSymmetry(0.10f);
								ptcl.scale_x = rand3;
								ptcl.unique = m_rand.GetUIntMax();
								ptcl.prev_pos.x = float.MaxValue;
								ptcl.move_dir.x = float.MaxValue;

							}
						}

						// Spawn gap grows with progress t = local_frame: below 0.5 it is 1 +
						// (2t)^2, e.g. t = 0.25 gives 1.25 frames; from 0.5 on it is 2, and it
						// never drops below 1.
						float interval;
						float f2 = local_frame;
						if (f2 < 0.5f)
						{
							f2 *= 2.0f;
							f2 *= f2;
							interval = 1.0f + f2;
						}
						else
						{
							f2 = (f2 - 0.5f) * 2.0f;
							interval = 2.0f;
						}
						m_emit_frame += (interval >= 1.0f) ? interval : 1.0f;
						// ここまでパーティクル生成
					}
				}
			}

			// 更新
			_UpdatePtcls(elapsed_frame);
		}

		private void _UpdatePtcls(float elapsed_frame)
		{
			Vector3 tr, scl, pos, billboard_right, dir;
			Quaternion rot;
			rymMatrix3x3 mat;
			// GetTRS supplies the effect's translation tr and scale scl, and tv says whether scl
			// is applied to particle positions; pos, billboard_right and dir are reused below as
			// scratch.
			bool tv = GetTRS(out tr, out rot, out scl, out mat, out pos, out billboard_right, out dir);

			// With zero elapsed time particles keep their age and position, but their quads are
			// still rebuilt.
			bool update = (elapsed_frame > 0.0f) ? true : false;

			Vector2 uv_base = new Vector2(0.0f, 0.0f);
			Vector2 uv_base2 = new Vector2(1.0f, 1.0f);
			Vector2 uv1 = new Vector2(), uv2 = new Vector2();
			Color color = m_plug.real_color;
			Color color_ = new Color();
			m_update_color = true;
			color_.r = color.r;
			color_.a = color.a;
			Vector3 vtx = new Vector3(1.0f, 1.0f, 1.0f);
			Vector2[] uv = m_uvs;
			Color[] col_table = m_colors;

			Ptcl ptcl;
			foreach (Block block in m_blocks)
			{
				if (block == null) break;
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					for (int j = 15; j >= 0; --j)
					{
						ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int vtx_base_idx = block.idx_top + (j << 2);
							float frame, l_frame, elapsed;
							if (update)
							{
								// A negative age means the spawn fell inside this tick; the age
								// becomes that overdue time, which is also how far the particle
								// moves now.
								if (ptcl.frame >= 0.0f)
								{
									elapsed = elapsed_frame;
									ptcl.frame += elapsed;
								}
								else
								{
									elapsed = -ptcl.frame;
									ptcl.frame = elapsed;
								}

								// Expired: its quad is cleared, the slot freed, and both counters
								// kept in step.
								if (ptcl.frame > ptcl.life)
								{
									base.ClearVtx(vtx_base_idx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									if (--use_count == 0) break;
									continue;
								}

								// 位置更新
								frame = ptcl.frame;
								l_frame = frame / ptcl.life;
								var v2 = l_frame;
								// Speed factor 0.5 + 0.5 l^2 rises from 0.5 at birth to 1.0 at
								// death, times the frames moved.
								var v3 = 0.5f + 0.5f * (v2 * v2);
								var v4 = v3 * elapsed;

								ptcl.pos.x += ptcl.speed.x * v4;
								ptcl.pos.y += ptcl.speed.y * v4;
								ptcl.pos.z += ptcl.speed.z * v4;
							}
							else
							{
								frame = ptcl.frame;
								l_frame = frame / ptcl.life;
							}

							// xx = 2l - l^2 eases from 0 to 1; size falls from 1.2 to 1.0, green
							// to 1 - 0.7475537 of the plug value and blue to zero, e.g. l = 0.5
							// gives xx 0.75, size 1.05, blue factor 0.25.
							var xx = l_frame;
							xx = -xx * (xx - 2);

							var wscale = 1.2f + -0.2f * xx;
							var hscale = 1.2f + -0.2f * xx;
							vtx.x = ptcl.scale_x * wscale;
							vtx.y = 0.40f * hscale;

							xx = l_frame;
							xx = -xx * (xx - 2);
							var alpha = 1.0f + -0.7475537f * xx;
							var blue = 1.0f - xx;
							color_.g = color.g * alpha;
							color_.b = color.b * blue;

							if ((ptcl.unique & 0x00010000) == 0)
							{
								uv1.x = uv_base2.x; uv2.x = uv_base.x;
							}
							else
							{
								uv1.x = uv_base.x; uv2.x = uv_base2.x;
							}
							if ((ptcl.unique & 0x00020000) == 0)
							{
								uv1.y = uv_base2.y; uv2.y = uv_base.y;
							}
							else
							{
								uv1.y = uv_base.y; uv2.y = uv_base2.y;
							}

							// Cell index is floor(15.999 l), 0 to 15 for l in 0 to 1; e.g. l = 0.5
							// gives 7, origin (0.75, 0.5).
							var patt = (uint)((16.0f - 0.001f) * l_frame);

							if ((ptcl.unique & 0x00010000) == 0)
							{
								// With the bit clear the edges come out reversed: cell x 0.75
								// gives uv1.x 1.0 and uv2.x 0.75; with it set they are 0.75 and
								// 1.0.
								uv1.x = uv1.x - (1.0f - ms_uvs[patt].x) + 0.25f; uv2.x = uv1.x - 0.25f;
							}
							else
							{
								uv1.x = uv1.x + ms_uvs[patt].x; uv2.x = uv1.x + 0.25f;
							}

							if ((ptcl.unique & 0x00020000) == 0)
							{
								uv1.y = uv1.y - (1.0f - ms_uvs[patt].y) + 0.25f; uv2.y = uv1.y - 0.25f;
							}
							else
							{
								uv1.y = uv1.y + ms_uvs[patt].y; uv2.y = uv1.y + 0.25f;
							}

							if (tv)
							{
								pos.x = ptcl.pos.x * scl.x;
								pos.y = ptcl.pos.y * scl.y;
								pos.z = ptcl.pos.z * scl.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							// Offset is turned by the spawn-time rotation and placed at the spawn
							// position.
							ptcl.init_rot.GetRotate(out pos, ref pos);

							pos.x += ptcl.init_pos.x;
							pos.y += ptcl.init_pos.y;
							pos.z += ptcl.init_pos.z;

							// The first drawn frame only records a position; with no direction
							// yet, the quad is not written.
							if (ptcl.prev_pos.x == float.MaxValue)
							{
								ptcl.prev_pos = pos;
								if (--use_count == 0) break;
								continue;
							}

							dir.x = pos.x - ptcl.prev_pos.x;
							dir.y = pos.y - ptcl.prev_pos.y;
							dir.z = pos.z - ptcl.prev_pos.z;
							var len = dir.x * dir.x + dir.y * dir.y + dir.z * dir.z;
							// Moves longer than 0.01 units give a new unit direction; shorter ones
							// reuse the last one, and a particle that has never moved that far is
							// not drawn.
							if (len > 0.0001f)
							{

								len = 1.0f / Mathf.Sqrt(len);
								dir.x *= len;
								dir.y *= len;
								dir.z *= len;
								ptcl.move_dir = dir;
								ptcl.prev_pos = pos;

							} else {

								if (ptcl.move_dir.x == float.MaxValue)
								{
									if (--use_count == 0) break;
									continue;
								}

								dir = ptcl.move_dir;
							}

							// The width axis is perpendicular to both the travel direction and the
							// line to the camera, so the sprite stretches along its path while
							// facing the viewer.
							if (dir.x == 0.0f && dir.y == 0.0f && dir.z == 0.0f)
							{
								billboard_right = _cam_right;
							}
							else
							{

								var d_x = _cam_pos.x - pos.x;
								var d_y = _cam_pos.y - pos.y;
								var d_z = _cam_pos.z - pos.z;
								billboard_right.x = dir.y * d_z - d_y * dir.z;
								billboard_right.y = dir.z * d_x - d_z * dir.x;
								billboard_right.z = dir.x * d_y - d_x * dir.y;
								billboard_right.Normalize();
							}

							// Vertices are stored relative to the effect's current translation.
							pos.x -= tr.x;
							pos.y -= tr.y;
							pos.z -= tr.z;

							// Width is scale_x and height 0.4, both times the size factor and the
							// effect scale.
							var w = vtx.x * scl.x;
							var h = vtx.y * scl.y;
							billboard_right.x *= w;
							billboard_right.y *= w;
							billboard_right.z *= w;
							dir.x *= h;
							dir.y *= h;
							dir.z *= h;
							SetVtxPos(vtx_base_idx, ref pos, ref billboard_right, ref dir);
							SetVtxUV(uv, vtx_base_idx, ref uv1, ref uv2);
							SetVtxColor(col_table, vtx_base_idx, ref color_);
							if (--use_count == 0) break;
						}
					}
				}
			}
		}
	};

} // namespace eel
