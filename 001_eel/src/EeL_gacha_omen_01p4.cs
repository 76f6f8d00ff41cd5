/*
 * Three billboard-quad particle emitters share one pattern, each with its own timing, size and
 * colour curves. Update calls _UpdateCore. _UpdateCore spawns any particles owed for the elapsed
 * frames into a fixed pool, then calls _UpdateParticles. _UpdateParticles ages each live particle,
 * frees expired ones and writes four vertices per live particle into the base class's vertex, UV
 * and colour arrays. Update then pushes those arrays to the mesh. A slot is free when its frame
 * equals float.MaxValue, and each Block's use_count and the shared m_active_num must move together
 * when slots are taken or freed.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	/// <summary>
	/// Each particle is a randomly spun, stretched streak that grows and shifts from yellow through
	/// pale orange to red and black over 10 frames; a new one is due every frame.
	/// </summary>
	internal class EeL_gacha_omen_01p4 : rymFXParticle2Base
	{
		/// <summary>
		/// Per-slot state; frame doubles as age and as the free marker, so a fresh Ptcl starts out
		/// unused.
		/// </summary>
		private class Ptcl
		{
			public float frame = float.MaxValue;

			public Vector3 pos;
			public Vector3 init_pos;

			public Quaternion rot;
			public float scale_x, scale_y;
			public uint unique;
		}

		/// <summary>
		/// A fixed pool of 16 slots whose quads start at vertex idx_top.
		/// </summary>
		private class Block
		{
			public int use_count;
			public int idx_top;

			/// <summary>
			/// Slot j owns vertices idx_top + 4*j through idx_top + 4*j + 3.
			/// </summary>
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

		/// <summary>
		/// Only one block exists, so every slot search wraps straight back to block 0.
		/// </summary>
		private Block[] m_blocks = new Block[1];

		public EeL_gacha_omen_01p4():
		base(4)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 10;

			Vector2[] uvs = new Vector2[4];
			InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);

			// One block with idx_top 0; the i * 64 stride would only matter with more blocks.
			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			// The quads are rebuilt every call, so both vertices and UVs must be reassigned for
			// the mesh to see them.
			_UpdateCore(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void _UpdateCore(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame_local = cur_frame - m_plug.start;
			bool is_tick = m_plug.IsEnable(cur_frame);
			if (is_tick)
			{
				if (CanEmit())
				{
					// m_emit_frame counts down to the next emission, and a negative value means
					// emissions are overdue.
					m_emit_frame -= elapsed_frame;

					if (m_emit_frame <= 0f)
					{
						Vector3 center_pos = m_plug.transform.position;

						// Adds one frame per spawned particle until the debt is paid. For example,
						// if m_emit_frame is 0.3 and elapsed_frame is 2.5, the counter drops to
						// -2.2 and three particles spawn with emit_t 2.2, 1.2 and 0.2, leaving
						// 0.8.
						for (; m_emit_frame <= 0f; m_emit_frame += 1f)
						{
							float anim_t = frame_local;
							float norm_t = anim_t / m_plug.frame_num;
							// emit_t is how many frames ago this particle should have been born,
							// so late spawns start already aged.
							float emit_t = -m_emit_frame;

							// An overdue spawn older than the 10-frame lifetime would already be
							// dead, so it is skipped.
							if (emit_t <= 10f)
							{
								Ptcl p = null;
								int find_x = m_find_x;
								int find_y = m_find_y;
								int count;
								// Scans at most 16 slots from the stored cursor, wrapping to slot
								// 0, and takes the first slot whose frame is float.MaxValue.
								for (count = 16; count > 0;)
								{
									Block b = m_blocks[find_y];
									for (; find_x < 16; find_x++, count--)
									{
										if (b.ptcls[find_x].frame == float.MaxValue)
										{
											p = b.ptcls[find_x];
											b.use_count++;
											m_active_num++;
											m_find_x = (find_x + 1);
											m_find_y = find_y;
											count = 0;
											break;
										}
									}
									// These wrap lines still run after a hit, because the break
									// only leaves the inner loop.
									find_x = 0;
									if (++find_y >= 1)
									{
										find_y = 0;
									}
								}
								m_find_x = find_x;
								m_find_y = find_y;
								// With all 16 slots busy the owed spawn is dropped, but the
								// countdown still advances.
								if (p == null)
								{
									continue;
								}

								// The negative age marks a slot just spawned; on its first
								// simulated update it flips to +emit_t instead of gaining
								// elapsed_frame.
								p.frame = -emit_t;

								p.init_pos = center_pos;

								p.pos.x = p.pos.y = p.pos.z = 0f;

								// Random spin about the view axis, symmetric about zero.
								float rot_z = m_rand.GetFloatSymmetry(Mathf.PI * 2f);
								rymUtil.QuaternionZXY(out p.rot, rot_z, 0f, 0f);

								// Randomises the width around 0.4 ± 0.1 and the length around 1.5
								// ± 0.4.
								float scale_x = 0.4f + m_rand.GetFloatSymmetry(0.1f);
								float scale_y = 1.5f + m_rand.GetFloatSymmetry(0.4f);
								p.scale_x = scale_x;
								p.scale_y = scale_y;
								// Random bits picked once per particle; bit 16 later chooses a
								// horizontal UV mirror.
								p.unique = m_rand.GetUIntMax();
							}
						}
					}
				}
			}
			_UpdateParticles(elapsed_frame);
		}

		private void _UpdateParticles(float elapsed_frame)
		{
			Vector3 ZXY_pos, ZXY_scale;
			Quaternion ZXY_rot;
			rymMatrix3x3 ZXY_mat;
			bool is_ZXY = GetTRS(out ZXY_pos, out ZXY_rot, out ZXY_scale, out ZXY_mat, out var pos, out var x, out var y);

			// シミュレーションするか
			bool enable_sim = elapsed_frame > 0f;

			Vector2 uv0 = new Vector2(0f, 0f);
			Vector2 uv1 = new Vector2(1f, 1f);
			Vector2 uv_tmp0 = new Vector2();
			Vector2 uv_tmp1 = new Vector2();

			// The plug colour tints every particle, and its alpha is used unchanged for all of
			// them.
			Color _colors_not_null = m_plug.real_color;
			Color col = new Color();
			m_update_color = true;
			col.a = _colors_not_null.a;

			Quaternion rot = new Quaternion();
			Vector3 scale = new Vector3(1f, 1f, 1f);

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			// Blocks are filled in order, so the first null block ends the walk.
			foreach (Block b in m_blocks)
			{
				if (b == null)
				{
					break;
				}
				if (b.use_count <= 0)
				{
					continue;
				}

				// done counts the live slots still to visit, which lets the walk stop early once
				// the last one is drawn.
				int done = b.use_count;
				for (int j = 16 - 1; j >= 0; j--)
				{
					Ptcl p = b.ptcls[j];
					if (p.frame != float.MaxValue)
					{
						// Four vertices per quad; for example, slot 3 of block 0 starts at vertex
						// 12.
						int i = b.idx_top + (j << 2);

						float frame, alpha_t;

						if (enable_sim)
						{
							if (p.frame >= 0f)
							{
								float t = p.frame += elapsed_frame;
							}
							else
							{
								// A newborn stores its negated catch-up age, so it becomes
								// positive here without adding this frame's time.
								float t = p.frame = -p.frame;
							}

							// Past 10 frames the quad is cleared, the slot is freed and both
							// counters drop together.
							if (p.frame > 10f)
							{
								ClearVtx(i);
								p.frame = float.MaxValue;
								b.use_count--;
								m_active_num--;

								if (--done == 0)
								{
									break;
								}
								continue;
							}

							// alpha_t is the normalised life from 0 to 1, and it drives the size
							// and colour curves below.
							alpha_t = frame = p.frame;
							alpha_t *= 0.1f;
						}
						else
						{
							// With no elapsed time the particle is only redrawn at its current
							// age.
							alpha_t = frame = p.frame;
							alpha_t *= 0.1f;
						}

						rot = p.rot;

						float t2 = alpha_t;
						t2 *= t2;

						// Both axes grow with the square of life. At alpha_t 0.5, t2 is 0.25, sx
						// is 0.4 and sy is 1.25.
						float sx = 0.2f + 0.8f * t2;
						float sy = 1f + t2;
						scale.x = p.scale_x * sx;
						scale.y = p.scale_y * sy;

						float hr, hg, hb;
						float work = alpha_t;
						// A piecewise-linear gradient: (1,1,0) at 0, (1,0.879,0.753) at 0.25,
						// (1,0.252,0) at 0.75 and black at 1.
						if (work < 0.25f)
						{
							work *= 4f;
							hr = 1f;
							hg = 1f - 0.121331f * work;
							hb = 0.753425f * work;
						}
						else if (work < 0.75f)
						{
							// Maps 0.25 to 0.75 onto 0 to 1. At alpha_t 0.5, work is 0.5, hg is
							// about 0.566 and hb is about 0.377.
							work = (work - 0.25f) * 2f;
							hr = 1f;
							hg = 0.878669f + -0.626223f * work;
							hb = 0.753425f + -0.753425f * work;
						}
						else
						{
							work = (work - 0.75f) * 4f;
							hr = 1f - work;
							hg = 0.252446f + -0.252446f * work;
							hb = 0f;
						}

						col.r = _colors_not_null.r * hr;
						col.g = _colors_not_null.g * hg;
						col.b = _colors_not_null.b * hb;

						// Mirrors the texture horizontally when bit 16 of unique is clear, so
						// streaks don't all look alike.
						if ((p.unique & 0x00010000) == 0)
						{
							uv_tmp0.x = uv1.x;
							uv_tmp1.x = uv0.x;
						}
						else
						{
							uv_tmp0.x = uv0.x;
							uv_tmp1.x = uv1.x;
						}
						uv_tmp0.y = uv0.y;
						uv_tmp1.y = uv1.y;

						if (is_ZXY)
						{
							pos.x = p.pos.x * ZXY_scale.x;
							pos.y = p.pos.y * ZXY_scale.y;
							pos.z = p.pos.z * ZXY_scale.z;
						}
						else
						{
							pos = p.pos;
						}

						ZXY_mat.GetRotate(out pos, ref pos);
						// Combines the particle's own spin with the emitter rotation returned by
						// GetTRS before the quad axes are taken from it.
						rymUtil.QuaternionMul(ref rot, ref ZXY_rot);

						pos.x += ZXY_pos.x;
						pos.y += ZXY_pos.y;
						pos.z += ZXY_pos.z;

						// Rot2Vec turns the combined rotation into the quad's x and y axis vectors
						// used below.
						Rot2Vec(out x, out y, ref rot);

						pos.x -= ZXY_pos.x;
						pos.y -= ZXY_pos.y;
						pos.z -= ZXY_pos.z;

						float scale_x = scale.x * ZXY_scale.x;
						float scale_y = scale.y * ZXY_scale.y;

						float work2 = scale_y;

						// Moves the quad along its own rotated y axis by its length, so the
						// streak's position depends on its scale.
						pos.x = pos.x + y.x * work2;
						pos.y = pos.y + y.y * work2;
						pos.z = pos.z + y.z * work2;

						x.x = x.x * scale_x;
						x.y = x.y * scale_x;
						x.z = x.z * scale_x;

						y.x = y.x * scale_y;
						y.y = y.y * scale_y;
						y.z = y.z * scale_y;

						SetVtxPos(i, ref pos, ref x, ref y);
						SetVtxUV(uvs, i, ref uv_tmp0, ref uv_tmp1);
						SetVtxColor(colors, i, ref col);

						// Once every live slot in this block has been drawn, the remaining free
						// slots are not visited.
						if (--done == 0)
						{
							break;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Camera-facing flash quads oriented by the emitter rotation at spawn; one is due every 4
	/// frames and each lives 30 frames, shrinking and fading from black to white to orange to
	/// black.
	/// </summary>
	internal class EeL_gacha_omen_01p5 : rymFXParticle2Base
	{
		private class Ptcl
		{
			public float frame = float.MaxValue;

			public Vector3 pos;
			public Vector3 init_pos;

			/// <summary>
			/// Copy of the emitter's rotation matrix taken at spawn, so a particle keeps its spawn
			/// orientation if the emitter turns later.
			/// </summary>
			public rymMatrix3x3 init_rot;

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
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}

		private Block[] m_blocks = new Block[1];

		public EeL_gacha_omen_01p5():
		base(5)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 7;

			Vector2[] uvs = new Vector2[4];
			InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);

			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			_UpdateCore(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void _UpdateCore(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame_local = cur_frame - m_plug.start;
			bool is_tick = m_plug.IsEnable(cur_frame);
			if (is_tick)
			{
				if (CanEmit())
				{
					m_emit_frame -= elapsed_frame;

					if (m_emit_frame <= 0f)
					{
						// The emitter rotation is read once per emission batch and shared by every
						// particle spawned in it.
						Vector3 center_pos = m_plug.transform.position;
						Quaternion r = m_plug.transform.rotation;
						var center_mat = new rymMatrix3x3();
						center_mat.FromQuaternion(ref r);

						// Steps of 4 frames, so at most one spawn per 4 frames of elapsed time.
						for (; m_emit_frame <= 0f; m_emit_frame += 4f)
						{
							float anim_t = frame_local;
							float norm_t = anim_t / m_plug.frame_num;
							float emit_t = -m_emit_frame;

							// The lifetime is 30 frames, so older catch-up spawns are skipped.
							if (emit_t <= 30f)
							{
								Ptcl p = null;
								int find_x = m_find_x;
								int find_y = m_find_y;
								int count;
								for (count = 16; count > 0;)
								{
									Block b = m_blocks[find_y];
									for (; find_x < 16; find_x++, count--)
									{
										if (b.ptcls[find_x].frame == float.MaxValue)
										{
											p = b.ptcls[find_x];
											b.use_count++;
											m_active_num++;
											m_find_x = (find_x + 1);
											m_find_y = find_y;
											count = 0;
											break;
										}
									}
									find_x = 0;
									if (++find_y >= 1)
									{
										find_y = 0;
									}
								}
								m_find_x = find_x;
								m_find_y = find_y;
								if (p == null)
								{
									continue;
								}

								p.frame = -emit_t;

								p.init_pos = center_pos;

								// Copies the matrix captured above into the particle.
								p.init_rot = center_mat;
								p.pos.x = p.pos.y = p.pos.z = 0f;

								p.unique = m_rand.GetUIntMax();
							}
						}
					}
				}
			}

			_UpdateParticles(elapsed_frame);
		}

		private void _UpdateParticles(float elapsed_frame)
		{
			Vector3 ZXY_pos, ZXY_scale;
			Quaternion ZXY_rot;
			rymMatrix3x3 ZXY_mat;
			bool is_ZXY = GetTRS(out ZXY_pos, out ZXY_rot, out ZXY_scale, out ZXY_mat, out var pos, out var x, out var y);

			// シミュレーションするか
			bool enable_sim = elapsed_frame > 0f;

			Vector2 uv0 = new Vector2(0f, 0f);
			Vector2 uv1 = new Vector2(1f, 1f);
			Vector2 uv_tmp0 = new Vector2();
			Vector2 uv_tmp1 = new Vector2();

			Color _colors_not_null = m_plug.real_color;
			Color col = new Color();
			m_update_color = true;
			col.a = _colors_not_null.a;

			Vector3 rot_0, rot_1;
			// Multiplying by the identity quaternion leaves the camera rotation, so every quad
			// faces the camera and shares the same axes.
			Quaternion rot_2 = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
			Rot2Vec(out rot_0, out rot_1, ref rot_2);
			Vector3 scale = new Vector3(1f, 1f, 1f);

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			foreach (Block b in m_blocks)
			{
				if (b == null)
				{
					break;
				}
				if (b.use_count <= 0)
				{
					continue;
				}

				int done = b.use_count;
				for (int j = 16 - 1; j >= 0; j--)
				{
					Ptcl p =b.ptcls[j];
					if (p.frame != float.MaxValue)
					{
						int i = b.idx_top + (j << 2);
						float frame, alpha_t;

						if (enable_sim)
						{
							if (p.frame >= 0f)
							{
								var t = p.frame += elapsed_frame;
							}
							else
							{
								var t = p.frame = -p.frame;
							}

							// The lifetime is 30 frames, written as 10 * 3, and alpha_t is age
							// divided by 30.
							if (p.frame > (10f * 3f))
							{
								ClearVtx(i);
								p.frame = float.MaxValue;
								b.use_count--;
								m_active_num--;

								if (--done == 0)
								{
									break;
								}
								continue;
							}

							alpha_t = frame = p.frame;
							alpha_t *= (1f / (10f * 3f));
						}
						else
						{
							alpha_t = frame = p.frame;
							alpha_t *= (1f / (10f * 3f));
						}

						x = rot_0;
						y = rot_1;

						float t2 = alpha_t;
						// An ease-out curve, 2t - t². At alpha_t 0.5, t2 is 0.75, so the size
						// factor is 1 - 0.675 = 0.325 and the quad is 2.5 * 0.325 = 0.8125 wide.
						t2 = -t2 * (t2 - 2f);
						float sx = 1f + -0.9f * t2;
						float sy = 1f + -0.9f * t2;
						scale.x = 2.5f * sx;
						scale.y = 2.5f * sy;

						float hr, hg, hb;
						float work = alpha_t;
						// The first fifth of the life fades in from black to white.
						if (work < 0.2f)
						{
							work *= 5f;
							hr = work;
							hg = work;
							hb = work;
						}
						else if (work < 0.5f)
						{
							// From 0.2 to 0.5 the colour goes from white to (1, 0.503, 0).
							work = (work - 0.2f) * 3.333333f;
							hr = 1f;
							hg = 1f + -0.497065f * work;
							hb = 1f - work;
						}
						else
						{
							// The last half fades from (1, 0.503, 0) to black.
							work = (work - 0.5f) * 2f;
							hr = 1f - work;
							hg = 0.502935f + -0.502935f * work;
							hb = 0f;
						}

						col.r = _colors_not_null.r * hr;
						col.g = _colors_not_null.g * hg;
						col.b = _colors_not_null.b * hb;

						if ((p.unique & 0x00010000) == 0)
						{
							uv_tmp0.x = uv1.x;
							uv_tmp1.x = uv0.x;
						}
						else
						{
							uv_tmp0.x = uv0.x;
							uv_tmp1.x = uv1.x;
						}

						// Bit 17 mirrors the texture vertically, so with bit 16 each particle gets
						// one of four flips.
						if ((p.unique & 0x00020000) == 0)
						{
							uv_tmp0.y = uv1.y;
							uv_tmp1.y = uv0.y;
						}
						else
						{
							uv_tmp0.y = uv0.y;
							uv_tmp1.y = uv1.y;
						}

						if (is_ZXY)
						{
							pos.x = p.pos.x * ZXY_scale.x;
							pos.y = p.pos.y * ZXY_scale.y;
							pos.z = p.pos.z * ZXY_scale.z;
						}
						else
						{
							pos = p.pos;
						}

						// Rotates the local offset by the orientation stored at spawn rather than
						// the current emitter matrix.
						p.init_rot.GetRotate(out pos, ref pos);
						pos.x += ZXY_pos.x;
						pos.y += ZXY_pos.y;
						pos.z += ZXY_pos.z;
						pos.x -= ZXY_pos.x;
						pos.y -= ZXY_pos.y;
						pos.z -= ZXY_pos.z;

						float scale_x = scale.x * ZXY_scale.x;
						float scale_y = scale.y * ZXY_scale.y;

						x.x = x.x * scale_x;
						x.y = x.y * scale_x;
						x.z = x.z * scale_x;

						y.x = y.x * scale_y;
						y.y = y.y * scale_y;
						y.z = y.z * scale_y;

						SetVtxPos(i, ref pos, ref x, ref y);
						SetVtxUV(uvs, i, ref uv_tmp0, ref uv_tmp1);
						SetVtxColor(colors, i, ref col);

						if (--done == 0)
						{
							break;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// One large camera-facing glow, with at most 1 particle, respawned every 12 frames and living
	/// 12 frames, sized 6 ± 2 and shaded orange-red with a rise-and-fall alpha.
	/// </summary>
	internal class EeL_gacha_omen_01p6 : rymFXParticle2Base
	{
		private class Ptcl
		{
			public float frame = float.MaxValue;

			public Vector3 pos;
			public Vector3 init_pos;

			public float scale_x, scale_y;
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

		public EeL_gacha_omen_01p6():
		base(6)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 1;

			// The UVs are fixed here and never rewritten, which is why Update assigns only
			// vertices to the mesh.
			Vector2[] uvs = new Vector2[4]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 0f),
				new Vector2(0f, 1f),
				new Vector2(1f, 1f)
			};

			SetTwoColors(new Color(1f, 0.502935f, 0.127202f), 1f, 1f);
			InitMesh(16, new Color(1f, 1f, 0f, 1f) * m_plug.real_color, uvs);

			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			_UpdateCore(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
		}

		private void _UpdateCore(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame_local = cur_frame - m_plug.start;
			bool is_tick = m_plug.IsEnable(cur_frame);
			if (is_tick)
			{
				if (CanEmit())
				{
					m_emit_frame -= elapsed_frame;

					if (m_emit_frame <= 0f)
					{
						Vector3 center_pos = m_plug.transform.position;

						// The 12-frame period equals the 12-frame lifetime, so one glow normally
						// replaces the last.
						for (; m_emit_frame <= 0f; m_emit_frame += 12f)
						{
							float anim_t = frame_local;
							float norm_t = anim_t / m_plug.frame_num;
							float emit_t = -m_emit_frame;

							if (emit_t <= 12f)
							{
								Ptcl p = null;
								int find_x = m_find_x;
								int find_y = m_find_y;
								int count;
								for (count = 16; count > 0;)
								{
									Block b = m_blocks[find_y];
									for (; find_x < 16; find_x++, count--)
									{
										if (b.ptcls[find_x].frame == float.MaxValue)
										{
											p = b.ptcls[find_x];
											b.use_count++;
											m_active_num++;
											m_find_x = (find_x + 1);
											m_find_y = find_y;
											count = 0;
											break;
										}
									}
									find_x = 0;
									if (++find_y >= 1)
									{
										find_y = 0;
									}
								}
								m_find_x = find_x;
								m_find_y = find_y;
								if (p == null)
								{
									continue;
								}

								p.frame = -emit_t;

								// A single random offset is added to both axes, so the glow stays
								// square at 4 to 8 units.
								float rand_setting = m_rand.GetFloatSymmetry(2f);
								float scale_x = 6f + rand_setting;
								float scale_y = 6f + rand_setting;

								p.init_pos = center_pos;

								p.pos.x = p.pos.y = p.pos.z = 0f;
								p.scale_x = scale_x;
								p.scale_y = scale_y;
							}
						}
					}
				}
			}

			_UpdateParticles(elapsed_frame);
		}

		private void _UpdateParticles(float elapsed_frame)
		{
			Vector3 ZXY_pos, ZXY_scale;
			Quaternion ZXY_rot;
			rymMatrix3x3 ZXY_mat;
			bool is_ZXY = GetTRS(out ZXY_pos, out ZXY_rot, out ZXY_scale, out ZXY_mat, out var pos, out var x, out var y);
			bool enable_sim = elapsed_frame > 0f;
			Color _colors_not_null = m_plug.real_color;
			Color col;
			col = new Color();
			m_update_color = true;
			col.r = _colors_not_null.r;
			// Red follows the plug colour and blue is always zero, so only green and alpha change
			// per particle.
			col.b = 0f;

			Vector3 rot_0, rot_1;
			Vector3 scale = new Vector3(1f, 1f, 1f);
			Quaternion rot = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
			Rot2Vec(out rot_0, out rot_1, ref rot);

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			foreach (Block b in m_blocks)
			{
				if (b == null)
				{
					break;
				}
				if (b.use_count <= 0)
				{
					continue;
				}

				int done = b.use_count;
				for (int count = 16 - 1; count >= 0; count--)
				{
					Ptcl p = b.ptcls[count];
					if (p.frame != float.MaxValue)
					{
						int i = b.idx_top + (count << 2);
						float frame, alpha_t;

						if (enable_sim)
						{
							if (p.frame >= 0f)
							{
								var t = p.frame += elapsed_frame;
							}
							else
							{
								var t = p.frame = -p.frame;
							}

							// Past 12 frames the glow is cleared and its slot freed.
							if (p.frame > 12f)
							{
								ClearVtx(i);
								p.frame = float.MaxValue;
								b.use_count--;
								m_active_num--;

								if (--done == 0)
								{
									break;
								}
								continue;
							}

							alpha_t = frame = p.frame;
							alpha_t *= (1f / 12f);
						}
						else
						{
							alpha_t = frame = p.frame;
							alpha_t *= (1f / 12f);
						}

						x = rot_0;
						y = rot_1;
						scale.x = p.scale_x;
						scale.y = p.scale_y;
						float work = alpha_t;
						// Green falls with the square of life, from 0.252 times the plug green
						// down to zero.
						work = work * work;
						col.g = _colors_not_null.g * (0.252446f + -0.252446f * work);

						work = alpha_t;
						// Alpha rises linearly to a peak of 0.503 at mid-life. At alpha_t 0.25,
						// work is 0.5 and alpha is about 0.251 times the plug alpha.
						if (work < 0.5f)
						{
							work = work * 2f;
							col.a = _colors_not_null.a * 0.502935f * work;
						}
						else
						{
							// Alpha then falls linearly from that peak to zero at the end of life.
							work = (work - 0.5f) * 2f;
							col.a = _colors_not_null.a * (0.502935f + -0.502935f * work);
						}
						if (is_ZXY)
						{
							pos.x = p.pos.x * ZXY_scale.x;
							pos.y = p.pos.y * ZXY_scale.y;
							pos.z = p.pos.z * ZXY_scale.z;
						}
						else
						{
							pos = p.pos;
						}
						ZXY_mat.GetRotate(out pos, ref pos);
						pos.x += ZXY_pos.x;
						pos.y += ZXY_pos.y;
						pos.z += ZXY_pos.z;
						pos.x -= ZXY_pos.x;
						pos.y -= ZXY_pos.y;
						pos.z -= ZXY_pos.z;
						float scale_x = scale.x * ZXY_scale.x;
						float scale_y = scale.y * ZXY_scale.y;
						x.x = x.x * scale_x;
						x.y = x.y * scale_x;
						x.z = x.z * scale_x;
						y.x = y.x * scale_y;
						y.y = y.y * scale_y;
						y.z = y.z * scale_y;

						SetVtxPos(i, ref pos, ref x, ref y);
						SetVtxColor(colors, i, ref col);

						if (--done == 0)
						{
							break;
						}
					}
				}
			}
		}
	}
}
