/*
 * Two particle emitters for a crumble effect, each drawing one billboard quad per particle into
 * the base class's vertex, UV and color arrays. Each Update runs Proc01, which spawns a batch
 * every 2 frames while the plug is enabled and CanEmit allows it, then UpdateParticles ages, moves
 * and redraws every live particle. Particles live in fixed 16-slot blocks, and a slot is free when
 * its frame equals float.MaxValue. The search cursor m_find_x/m_find_y, Block.use_count and
 * m_active_num carry occupancy state between spawning and updating. The first emitter plays a 4x4
 * sprite-sheet animation with drift along fv0/fv1, and the second fades alpha in and out and eases
 * its movement.
 */
using System;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_crumble01_km02_a06p1 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// One particle slot; a negative frame means it was spawned late by that many frames, and
		/// its first update catches it up.
		/// </summary>
		private class Ptcl
		{
			public float frame = float.MaxValue;

			public Vector3 pos;

			public Vector3 init_pos;

			public float life;

			public Vector3 speed;

			public Quaternion rot;

			public float scale_x;

			public float scale_y;

			public uint unique;

			public Vector3 fv0;

			public Vector3 fv1;
		}

		/// <summary>
		/// Sixteen slots, four vertices each (slot i starts at idx_top + i*4), so a block spans 64
		/// vertices, which is why Init passes i * 64.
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

		/// <summary>
		/// Lower-left corners of the 16 cells of a 4x4 sheet, each 0.25 wide, listed row by row
		/// from the top row (v = 0.75) down.
		/// </summary>
		private static Vector2[] ms_uvs = new Vector2[16]
		{
			new Vector2(0f, 0.75f),
			new Vector2(0.25f, 0.75f),
			new Vector2(0.5f, 0.75f),
			new Vector2(0.75f, 0.75f),
			new Vector2(0f, 0.5f),
			new Vector2(0.25f, 0.5f),
			new Vector2(0.5f, 0.5f),
			new Vector2(0.75f, 0.5f),
			new Vector2(0f, 0.25f),
			new Vector2(0.25f, 0.25f),
			new Vector2(0.5f, 0.25f),
			new Vector2(0.75f, 0.25f),
			new Vector2(0f, 0f),
			new Vector2(0.25f, 0f),
			new Vector2(0.5f, 0f),
			new Vector2(0.75f, 0f)
		};

		/// <summary>
		/// Five blocks give 80 slots, matching the InitMesh count and the search budget rest = 80.
		/// </summary>
		private Block[] m_blocks = new Block[5];

		public EeL_btl_crumble01_km02_a06p1()
			: base(1)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 75u;
			Vector2[] uvs = new Vector2[4];
			InitMesh(80, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
			for (int i = 0; i < 5; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			// Proc01 writes into m_verts and m_uvs; assigning them to m_mesh afterwards hands the
			// new data to the mesh.
			Proc01(elapsed_frame, m_fx.GetCurFrame());
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void Proc01(float elapsed_frame, float cur_frame)
		{
			bool enable = m_plug.IsEnable(cur_frame);
			if (enable && CanEmit())
			{
				// m_emit_frame counts down; each pass of the loop below emits one batch and adds 2
				// frames. Example: 0.5 minus an elapsed 3 gives -2.5, so one batch with overshoot
				// 2.5 runs, then -0.5 gives one with overshoot 0.5, then 1.5 stops the loop.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					Vector3 position = m_plug.transform.position;
					Quaternion rotation = m_plug.transform.rotation;
					rhyme.rymMatrix3x3 mat = new rhyme.rymMatrix3x3();
					mat.FromQuaternion(ref rotation);
					Vector3 scale = m_plug.transform.lossyScale;
					// An identity lossyScale (every axis within 1e-6 of 1) is flagged by setting
					// scale.x to float.MaxValue, so the fv0/fv1 scaling below is skipped.
					if (Mathf.Abs(1f - scale.x) < 1E-06f && Mathf.Abs(1f - scale.y) < 1E-06f && Mathf.Abs(1f - scale.z) < 1E-06f)
					{
						scale.x = float.MaxValue;
					}
					while (m_emit_frame <= 0f)
					{
						int count = 5;
						// Overshoot is how many frames ago this batch was due; a particle whose
						// life is shorter than that would already be dead, so it is not spawned.
						float overshoot = 0f - m_emit_frame;
						for (; count > 0; count--)
						{
							float life = 45f + m_rand.GetFloatSymmetry(15f);
							if (overshoot > life)
							{
								continue;
							}
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// Scans at most 80 slots from the saved cursor, wrapping through all
							// five blocks; if none is free, ptcl stays null and this particle is
							// dropped.
							int rest = 80;
							while (rest > 0)
							{
								Block block = m_blocks[find_y];
								for (; find_x < 16; find_x++)
								{
									if (block.ptcls[find_x].frame == float.MaxValue)
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										rest = 0;
										break;
									}
									rest--;
								}
								find_x = 0;
								if (++find_y >= 5)
								{
									find_y = 0;
								}
							}
							// These writes replace the cursor set on a hit, so the next search
							// begins at slot 0 of the block after the one last scanned.
							m_find_x = find_x;
							m_find_y = find_y;
							if (ptcl == null)
							{
								continue;
							}
							ptcl.life = life;
							// UpdateParticles, called later in this same Proc01, turns -overshoot
							// into +overshoot, so a particle due 2.5 frames ago starts 2.5 frames
							// old.
							ptcl.frame = 0f - overshoot;
							ptcl.init_pos = position;
							// fv0 (per-frame drift) and fv1 (per-frame acceleration) are fixed at
							// spawn by the plug's rotation and, unless the scale is identity, its
							// lossyScale.
							mat.GetRotate(out ptcl.fv0, 0f, 0.04f, -0.04f);
							if (scale.x != float.MaxValue)
							{
								ptcl.fv0.x *= scale.x;
								ptcl.fv0.y *= scale.y;
								ptcl.fv0.z *= scale.z;
							}
							mat.GetRotate(out ptcl.fv1, 0f, -0.002f, 0f);
							if (scale.x != float.MaxValue)
							{
								ptcl.fv1.x *= scale.x;
								ptcl.fv1.y *= scale.y;
								ptcl.fv1.z *= scale.z;
							}
							// Speed points from the local origin toward the random start position,
							// then gets random Z/X/Y rotations so particles spread outward with
							// jitter.
							ptcl.pos.x = m_rand.GetFloatSymmetry(6f);
							ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.z = 0f;
							float ang = m_rand.GetFloatSymmetry((float)Math.PI * 2f);
							rhyme.rymUtil.QuaternionZXY(out ptcl.rot, ang, 0f, 0f);
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rhyme.rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry((float)Math.PI / 6f), m_rand.GetFloatSymmetry((float)Math.PI / 6f), m_rand.GetFloatSymmetry((float)Math.PI / 6f));
							float scale_x = 0.2f + m_rand.GetFloatSymmetry(0.125f);
							float scale_y = 0.2f + m_rand.GetFloatSymmetry(0.125f);
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
							// Bits 0x10000 and 0x20000 of this value later choose the horizontal
							// and vertical UV mirroring.
							ptcl.unique = m_rand.GetUIntMax();
						}
						m_emit_frame += 2f;
					}
				}
			}
			UpdateParticles(elapsed_frame);
		}

		private void UpdateParticles(float elapsed_frame)
		{
			bool scaled = GetTRS(out var axis_pos, out var rot, out var axis_scl, out var mt, out var v, out var bb_right, out var bb_up);
			// With zero or negative elapsed frames, particles are neither aged nor moved, but
			// their quads are still rebuilt from the current frame.
			bool advance = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv_a = default(Vector2);
			Vector2 uv_b = default(Vector2);
			Color color = m_plug.real_color;
			bool update_color = m_plug.update_color || m_update_color;
			Quaternion q = default(Quaternion);
			Vector3 s = new Vector3(1f, 1f, 1f);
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
				// remain counts the live slots left in this block, so the backward scan stops once
				// each has been visited.
				int remain = block.use_count;
				for (int i = 15; i >= 0; i--)
				{
					Ptcl ptcl = block.ptcls[i];
					if (ptcl.frame == float.MaxValue)
					{
						continue;
					}
					// Example: block 2 (idx_top 128), slot 3 gives vertex index 140.
					int idx = block.idx_top + (i << 2);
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
						// Expired particles get their quad cleared and their slot freed, and both
						// counters drop so emission and the remain count stay consistent.
						if (ptcl.frame > ptcl.life)
						{
							ClearVtx(idx);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if (--remain == 0)
							{
								break;
							}
							continue;
						}
						rate = ptcl.frame / ptcl.life;
						// Particles move 0.04 units per frame along speed.
						step = 0.04f * step;
						ptcl.pos.x += ptcl.speed.x * step;
						ptcl.pos.y += ptcl.speed.y * step;
						ptcl.pos.z += ptcl.speed.z * step;
					}
					else
					{
						rate = ptcl.frame / ptcl.life;
					}
					q = ptcl.rot;
					float rate_sq = rate * rate;
					// Size shrinks quadratically with age: at rate 0.5 the factor is 1 - 0.8 *
					// 0.25 = 0.8, and at the end of life it is 0.2.
					float scl_x = 1f + -0.8f * rate_sq;
					float scl_y = 1f + -0.8f * rate_sq;
					s.x = ptcl.scale_x * scl_x;
					s.y = ptcl.scale_y * scl_y;
					// A clear bit puts the max edge in uv_a and the min edge in uv_b, mirroring
					// that axis; a set bit keeps it unmirrored.
					if ((ptcl.unique & 0x10000) == 0)
					{
						uv_a.x = uv_max.x;
						uv_b.x = uv_min.x;
					}
					else
					{
						uv_a.x = uv_min.x;
						uv_b.x = uv_max.x;
					}
					if ((ptcl.unique & 0x20000) == 0)
					{
						uv_a.y = uv_max.y;
						uv_b.y = uv_min.y;
					}
					else
					{
						uv_a.y = uv_min.y;
						uv_b.y = uv_max.y;
					}
					// The animation runs at 1/16 of a loop per frame; 15.999 keeps the cell at 15
					// or below even when anim is exactly 1. Example: frame 20 gives anim 1.25,
					// wrapped to 0.25, so cell 3.
					float anim = ptcl.frame * 0.0625f;
					if (anim > 1f)
					{
						anim %= 1f;
					}
					uint cell = (uint)(15.999f * anim);
					if ((ptcl.unique & 0x10000) == 0)
					{
						// Mirrored case: uv_a.x starts at 1, so 1 - (1 - cell.x) + 0.25 is the
						// cell's right edge and uv_b.x its left. For cell 3 (x 0.75) that gives a
						// = 1.0 and b = 0.75.
						uv_a.x = uv_a.x - (1f - ms_uvs[cell].x) + 0.25f;
						uv_b.x = uv_a.x - 0.25f;
					}
					else
					{
						uv_a.x += ms_uvs[cell].x;
						uv_b.x = uv_a.x + 0.25f;
					}
					if ((ptcl.unique & 0x20000) == 0)
					{
						uv_a.y = uv_a.y - (1f - ms_uvs[cell].y) + 0.25f;
						uv_b.y = uv_a.y - 0.25f;
					}
					else
					{
						uv_a.y += ms_uvs[cell].y;
						uv_b.y = uv_a.y + 0.25f;
					}
					Vector3 local;
					if (scaled)
					{
						local.x = ptcl.pos.x * axis_scl.x;
						local.y = ptcl.pos.y * axis_scl.y;
						local.z = ptcl.pos.z * axis_scl.z;
					}
					else
					{
						local = ptcl.pos;
					}
					// t(t+1)/2 equals the sum of fv1 over t whole frames (t = 3 gives 6), so drift
					// and acceleration are computed directly from age. Adding and then subtracting
					// axis_pos leaves the result relative to axis_pos when it reaches SetVtxPos.
					mt.GetRotate(out var result, ref local);
					result.x += axis_pos.x;
					result.y += axis_pos.y;
					result.z += axis_pos.z;
					float t = ptcl.frame;
					result.x += t * ptcl.fv0.x;
					result.y += t * ptcl.fv0.y;
					result.z += t * ptcl.fv0.z;
					float accel = t * 0.5f * (t + 1f);
					result.x += accel * ptcl.fv1.x;
					result.y += accel * ptcl.fv1.y;
					result.z += accel * ptcl.fv1.z;
					// Rot2VecBB gives the billboard's right and up vectors from the particle's
					// rotation, which are then stretched by its size and the axis scale.
					Rot2VecBB(out var right, out var up, ref q);
					result.x -= axis_pos.x;
					result.y -= axis_pos.y;
					result.z -= axis_pos.z;
					float size_x = s.x * axis_scl.x;
					float size_y = s.y * axis_scl.y;
					right.x *= size_x;
					right.y *= size_x;
					right.z *= size_x;
					up.x *= size_y;
					up.y *= size_y;
					up.z *= size_y;
					SetVtxPos(idx, ref result, ref right, ref up);
					rhyme.rymFXParticle2Base.SetVtxUV(uvs, idx, ref uv_a, ref uv_b);
					// Vertex colors are rewritten only when the plug or this emitter requests it;
					// otherwise they are left as they were.
					if (update_color)
					{
						rhyme.rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
					}
					if (--remain == 0)
					{
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Variant with 32 slots, 2 particles per 2-frame batch, a tinted color, no drift terms, eased
	/// speed and size, and an alpha fade.
	/// </summary>
	internal class EeL_btl_crumble01_km02_a06p2 : rhyme.rymFXParticle2Base
	{
		private class Ptcl
		{
			public float frame = float.MaxValue;

			public Vector3 pos;

			public Vector3 init_pos;

			public float life;

			public Vector3 speed;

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
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}

		/// <summary>
		/// Two blocks give 32 slots, matching InitMesh(32) and the search budget rest = 32.
		/// </summary>
		private Block[] m_blocks = new Block[2];

		public EeL_btl_crumble01_km02_a06p2()
			: base(2)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 30u;
			Vector2[] uvs = new Vector2[4];
			InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color, uvs);
			for (int i = 0; i < 2; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			Proc01(elapsed_frame, m_fx.GetCurFrame());
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void Proc01(float elapsed_frame, float cur_frame)
		{
			float lframe = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable(cur_frame);
			if (enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					Vector3 position = m_plug.transform.position;
					while (m_emit_frame <= 0f)
					{
						_ = lframe / m_plug.frame_num;
						int count = 2;
						float overshoot = 0f - m_emit_frame;
						for (; count > 0; count--)
						{
							float life = 45f + m_rand.GetFloatSymmetry(15f);
							if (overshoot <= life)
							{
								Ptcl ptcl = null;
								int find_x = m_find_x;
								int find_y = m_find_y;
								// Same wrapping search as the first emitter, over 32 slots and two
								// blocks.
								int rest = 32;
								while (rest > 0)
								{
									Block block = m_blocks[find_y];
									for (; find_x < 16; find_x++)
									{
										if (block.ptcls[find_x].frame == float.MaxValue)
										{
											ptcl = block.ptcls[find_x];
											block.use_count++;
											m_active_num++;
											m_find_x = find_x + 1;
											m_find_y = find_y;
											rest = 0;
											break;
										}
										rest--;
									}
									find_x = 0;
									if (++find_y >= 2)
									{
										find_y = 0;
									}
								}
								m_find_x = find_x;
								m_find_y = find_y;
								if (ptcl != null)
								{
									ptcl.life = life;
									ptcl.frame = 0f - overshoot;
									ptcl.init_pos = position;
									// The spawn point lies in an ellipse (0.1 wide, 0.75 tall) at
									// radius r, the square root of a random value. Depth is
									// largest near the centre: at r = 1, cos(pi/2) = 0 makes z 0.
									rhyme.rymSinCos.Get(m_rand.GetFloat((float)Math.PI), out var sv, out var cv);
									float r = rhyme.rymUtil.FastSqrt(m_rand.GetFloat());
									ptcl.pos.x = 0.1f * r * sv;
									ptcl.pos.y = 0.75f * r * cv;
									r *= (float)Math.PI / 2f;
									rhyme.rymSinCos.Get(r, out var sv2, out var cv2);
									r = m_rand.GetFloatSymmetry();
									// Maps a signed random value v to ±(1 - v²), pushing it toward
									// ±1; for example 0.5 becomes 0.75 and -0.5 becomes -0.75.
									r = ((!(r >= 0f)) ? (-1f + r * r) : (1f - r * r));
									ptcl.pos.z = 2f * r * rhyme.rymUtil.FastSqrt(cv2);
									float ang = (float)Math.PI / 2f + m_rand.GetFloatSymmetry((float)Math.PI * 3f / 2f);
									rhyme.rymUtil.QuaternionZXY(out ptcl.rot, ang, 0f, 0f);
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									rhyme.rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry((float)Math.PI / 6f), m_rand.GetFloatSymmetry((float)Math.PI / 6f), m_rand.GetFloatSymmetry((float)Math.PI / 6f));
									// One random offset is used for both axes, so each particle
									// scales uniformly.
									float size = m_rand.GetFloatSymmetry(0.25f);
									float scale_x = 1f + size;
									float scale_y = 1f + size;
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
									ptcl.unique = m_rand.GetUIntMax();
								}
							}
						}
						m_emit_frame += 2f;
					}
				}
			}
			UpdateParticles(elapsed_frame);
		}

		private void UpdateParticles(float elapsed_frame)
		{
			bool scaled = GetTRS(out var axis_pos, out var rot, out var axis_scl, out var mt, out var v, out var bb_right, out var bb_up);
			bool advance = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv_a = default(Vector2);
			Vector2 uv_b = default(Vector2);
			Color real_color = m_plug.real_color;
			Color color = default(Color);
			// The tint matches the one passed to InitMesh. m_update_color is forced true, so color
			// and alpha are rewritten on every update.
			color.r = real_color.r * 0.502935f;
			color.g = real_color.g * 0.502935f;
			color.b = real_color.b * 0.491194f;
			m_update_color = true;
			bool update_color = m_plug.update_color || m_update_color;
			Quaternion q = default(Quaternion);
			Vector3 s = new Vector3(1f, 1f, 1f);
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
				for (int i = 15; i >= 0; i--)
				{
					Ptcl ptcl = block.ptcls[i];
					if (!(ptcl.frame == float.MaxValue))
					{
						int idx = block.idx_top + (i << 2);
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
							if (ptcl.frame > ptcl.life)
							{
								ClearVtx(idx);
								ptcl.frame = float.MaxValue;
								block.use_count--;
								m_active_num--;
								if (--remain == 0)
								{
									break;
								}
								continue;
							}
							rate = ptcl.frame / ptcl.life;
							// ease = rate(2 - rate) rises from 0 to 1 over the particle's life, so
							// speed falls from 0.04 toward 0. At rate 0.5, ease is 0.75 and speed
							// is 0.01 per frame.
							float ease = (0f - rate) * (rate - 2f);
							float move_rate = 0.04f + -0.04f * ease;
							step *= move_rate;
							ptcl.pos.x += ptcl.speed.x * step;
							ptcl.pos.y += ptcl.speed.y * step;
							ptcl.pos.z += ptcl.speed.z * step;
						}
						else
						{
							rate = ptcl.frame / ptcl.life;
						}
						q = ptcl.rot;
						float scl_x;
						float scl_y;
						// Size drops from 1 to 0.5 over the first 10% of life, then grows back to
						// 1 by the end; at rate 0.55, t is 0.5 and the size is 0.75.
						if (rate < 0.1f)
						{
							float t = rate * 10f;
							float scl = 1f + -0.5f * t;
							scl_x = scl;
							scl_y = scl;
						}
						else
						{
							float t = (rate - 0.1f) * 1.111111f;
							float scl = 0.5f + 0.5f * t;
							scl_x = scl;
							scl_y = scl;
						}
						s.x = ptcl.scale_x * scl_x;
						s.y = ptcl.scale_y * scl_y;
						float alpha;
						// Alpha ramps from 0 to 1 over the first 20% of life, then falls to 0 at
						// the end; at rate 0.6 it is 0.5.
						if (rate < 0.2f)
						{
							float t = rate * 5f;
							alpha = t;
						}
						else
						{
							float t = (rate - 0.2f) * 1.25f;
							alpha = 1f - t;
						}
						color.a = real_color.a * alpha;
						// These particles map the whole texture, mirrored per axis by the two
						// unique bits.
						if ((ptcl.unique & 0x10000) == 0)
						{
							uv_a.x = uv_max.x;
							uv_b.x = uv_min.x;
						}
						else
						{
							uv_a.x = uv_min.x;
							uv_b.x = uv_max.x;
						}
						if ((ptcl.unique & 0x20000) == 0)
						{
							uv_a.y = uv_max.y;
							uv_b.y = uv_min.y;
						}
						else
						{
							uv_a.y = uv_min.y;
							uv_b.y = uv_max.y;
						}
						Vector3 local;
						if (scaled)
						{
							local.x = ptcl.pos.x * axis_scl.x;
							local.y = ptcl.pos.y * axis_scl.y;
							local.z = ptcl.pos.z * axis_scl.z;
						}
						else
						{
							local = ptcl.pos;
						}
						// Only the rotated local position is used, with no drift terms, and it is
						// again left relative to axis_pos.
						mt.GetRotate(out var result, ref local);
						result.x += axis_pos.x;
						result.y += axis_pos.y;
						result.z += axis_pos.z;
						Rot2VecBB(out var right, out var up, ref q);
						result.x -= axis_pos.x;
						result.y -= axis_pos.y;
						result.z -= axis_pos.z;
						float size_x = s.x * axis_scl.x;
						float size_y = s.y * axis_scl.y;
						right.x *= size_x;
						right.y *= size_x;
						right.z *= size_x;
						up.x *= size_y;
						up.y *= size_y;
						up.z *= size_y;
						SetVtxPos(idx, ref result, ref right, ref up);
						rhyme.rymFXParticle2Base.SetVtxUV(uvs, idx, ref uv_a, ref uv_b);
						if (update_color)
						{
							rhyme.rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
						}
						else
						{
							rhyme.rymFXParticle2Base.SetVtxAlpha(colors, idx, ref color);
						}
						if (--remain == 0)
						{
							break;
						}
					}
				}
			}
		}
	}
}
