/*
 * Runs a 32-slot billboard particle pool like its sibling effect, but spawns one particle per
 * 2-frame interval, and its particles drift, spin, shrink and drop. E spawns into the first free
 * slot found from the shared m_find_x/m_find_y cursor and sets frame negative by the lateness. P
 * turns that lateness into the first step, advances position with a decelerating speed, and builds
 * each quad from rotation, size and a fall offset derived from age. A slot is free when frame is
 * float.MaxValue, and block use_count and m_active_num track the live slots.
 */
using System;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_crumble02_km01_a03p3 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// w0 and w1 are the start and end speed factors. w2 and w3 are the start and end spin
		/// angles.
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

			public float w0;

			public float w1;

			public float w2;

			public float w3;
		}

		/// <summary>
		/// Block(i &lt;&lt; 6) puts block 1's quads at vertex 64, just past block 0's 16 quads of 4
		/// vertices.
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

		private Block[] m_blocks = new Block[2];

		public EeL_btl_crumble02_km01_a03p3()
			: base(3u)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 30u;
			Vector2[] uv = new Vector2[4]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 0f),
				new Vector2(0f, 1f),
				new Vector2(1f, 1f)
			};
			InitMesh(32, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * m_plug.real_color, uv);
			for (int i = 0; i < 2; i++)
			{
				m_blocks[i] = new Block(i << 6);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			E(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable(cur_frame);
			if (enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					Vector3 position = m_plug.transform.position;
					// For example, m_emit_frame = -3 gives passes with over = 3 and over = 1, then
					// stops at 1.
					for (; m_emit_frame <= 0f; m_emit_frame += 2f)
					{
						_ = local_frame / m_plug.frame_num;
						float over = 0f - m_emit_frame;
						// Life is 60 to 120 frames, and a particle that would already be dead is
						// skipped.
						float life = 90f + m_rand.GetFloatSymmetry(30f);
						if (!(over > life))
						{
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// The scan covers at most all 32 slots once, wrapping between blocks,
							// and leaves ptcl null if none is free.
							int rest = 32;
							while (rest > 0)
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
										rest = 0;
										break;
									}
									find_x++;
									rest--;
								}
								find_x = 0;
								if (++find_y >= 2)
								{
									find_y = 0;
								}
							}
							// These writes replace the ones made on success, leaving the cursor at
							// slot 0 of the block after the one scanned last.
							m_find_x = find_x;
							m_find_y = find_y;
							if (ptcl != null)
							{
								ptcl.life = life;
								ptcl.frame = 0f - over;
								ptcl.init_pos = position;
								ptcl.pos.x = m_rand.GetFloatSymmetry(2f);
								ptcl.pos.y = m_rand.GetFloatSymmetry(0.5f);
								ptcl.pos.z = 0f;
								// The base Z angle is random over the full range of -2pi to 2pi.
								float z = m_rand.GetFloatSymmetry((float)Math.PI * 2f);
								rhyme.rymUtil.QuaternionZXY(out ptcl.rot, z, 0f, 0f);
								ptcl.speed.x = 0f;
								ptcl.speed.y = -0.1736482f;
								// The direction is a unit vector 10 degrees below the -Z axis,
								// tilted by up to pi/18 on each axis.
								ptcl.speed.z = -0.9848078f;
								rhyme.rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry((float)Math.PI / 18f), m_rand.GetFloatSymmetry((float)Math.PI / 18f), m_rand.GetFloatSymmetry((float)Math.PI / 18f));
								// Width and height are drawn separately, each 0.15 to 0.35, so
								// quads are not always square.
								float scale_x = 0.25f + m_rand.GetFloatSymmetry(0.1f);
								float scale_y = 0.25f + m_rand.GetFloatSymmetry(0.1f);
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								ptcl.unique = m_rand.GetUIntMax();
								ptcl.w0 = 0.12f + m_rand.GetFloatSymmetry(0.03f);
								// The speed factor falls from about 0.12 toward about 0.04. The
								// spin runs from 0 to a random angle within plus or minus pi.
								ptcl.w1 = 0.04f + m_rand.GetFloatSymmetry(0.01f);
								ptcl.w2 = 0f;
								ptcl.w3 = m_rand.GetFloatSymmetry((float)Math.PI);
							}
						}
					}
				}
			}
			P(elapsed_frame);
		}

		private void P(float elapsed_frame)
		{
			bool use_scale = GetTRS(out var trans, out var _, out var scale, out var rot_mtx, out var _, out var _, out var _);
			bool advance = elapsed_frame > 0f;
			Vector2[] uv_bounds = new Vector2[2]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 1f)
			};
			Vector2 uv0 = default(Vector2);
			Vector2 uv1 = default(Vector2);
			// Alpha comes straight from the plug, since these particles do not fade.
			Color color = new Color(m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a);
			bool update_color = m_plug.update_color || m_update_color;
			Quaternion rot = new Quaternion();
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
				int use_count = block.use_count;
				for (int j = 15; j >= 0; j--)
				{
					Ptcl ptcl = block.ptcls[j];
					if (ptcl.frame != float.MaxValue)
					{
						int idx = block.idx_top + (j << 2);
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
								// A negative frame marks the first update after a spawn, and its
								// lateness becomes both the age and the step.
								step = (ptcl.frame = 0f - ptcl.frame);
							}
							if (ptcl.frame > ptcl.life)
							{
								ClearVtx(idx);
								ptcl.frame = float.MaxValue;
								block.use_count--;
								m_active_num--;
								if (--use_count == 0)
								{
									break;
								}
								continue;
							}
							float frame = ptcl.frame;
							rate = frame / ptcl.life;
							float t = rate;
							// A t-squared ease keeps speed near w0 early and drops it toward w1
							// late. At rate 0.5, velocity is 0.75*w0 + 0.25*w1.
							t *= t;
							float velocity = ptcl.w0 + (ptcl.w1 - ptcl.w0) * t;
							step *= velocity;
							ptcl.pos.x += ptcl.speed.x * step;
							ptcl.pos.y += ptcl.speed.y * step;
							ptcl.pos.z += ptcl.speed.z * step;
						}
						else
						{
							float frame = ptcl.frame;
							rate = frame / ptcl.life;
						}
						float spin_t;
						float scale_rate = (spin_t = rate);
						// Spin grows linearly with rate and is applied on top of the base
						// rotation. Order matters because quaternion products do not commute.
						float spin = ptcl.w2 + (ptcl.w3 - ptcl.w2) * spin_t;
						rhyme.rymUtil.QuaternionZXY(out var spin_rot, spin, 0f, 0f);
						rhyme.rymUtil.QuaternionMul(ref spin_rot, ref ptcl.rot);
						rot = spin_rot;
						float scale_t = scale_rate;
						// Size shrinks quadratically from 1 to 0.4 of the base scale. At rate 0.5
						// the factor is 0.85.
						scale_t *= scale_t;
						float size_x = 1f + -0.6f * scale_t;
						float size_y = 1f + -0.6f * scale_t;
						size.x = ptcl.scale_x * size_x;
						size.y = ptcl.scale_y * size_y;
						if ((ptcl.unique & 0x10000) == 0)
						{
							uv0.x = uv_bounds[1].x;
							uv1.x = uv_bounds[0].x;
						}
						else
						{
							uv0.x = uv_bounds[0].x;
							uv1.x = uv_bounds[1].x;
						}
						if ((ptcl.unique & 0x20000) == 0)
						{
							uv0.y = uv_bounds[1].y;
							uv1.y = uv_bounds[0].y;
						}
						else
						{
							uv0.y = uv_bounds[0].y;
							uv1.y = uv_bounds[1].y;
						}
						Vector3 pos;
						if (use_scale)
						{
							pos.x = ptcl.pos.x * scale.x;
							pos.y = ptcl.pos.y * scale.y;
							pos.z = ptcl.pos.z * scale.z;
						}
						else
						{
							pos = ptcl.pos;
						}
						rot_mtx.GetRotate(out pos, ref pos);
						pos.x += trans.x;
						pos.y += trans.y;
						pos.z += trans.z;
						float age = ptcl.frame;
						// The drop is recomputed each frame from total age rather than accumulated
						// into pos. For example, age 10 gives 55 * -0.002 = -0.11 on Y.
						float fall_sum = age * 0.5f * (age + 1f);
						pos.y += fall_sum * -0.002f;
						Vector3 right;
						Vector3 up;
						Rot2VecBB(out right, out up, ref rot);
						pos.x -= trans.x;
						pos.y -= trans.y;
						pos.z -= trans.z;
						float width = size.x * scale.x;
						float height = size.y * scale.y;
						right.x *= width;
						right.y *= width;
						right.z *= width;
						up.x *= height;
						up.y *= height;
						up.z *= height;
						SetVtxPos(idx, ref pos, ref right, ref up);
						rhyme.rymFXParticle2Base.SetVtxUV(uvs, idx, ref uv0, ref uv1);
						// Colours are written only when an update is requested, and otherwise keep
						// the values set by InitMesh.
						if (update_color)
						{
							rhyme.rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
						}
						if (--use_count == 0)
						{
							break;
						}
					}
				}
			}
		}
	}
}
