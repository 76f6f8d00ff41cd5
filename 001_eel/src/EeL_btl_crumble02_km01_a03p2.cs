/*
 * Runs a pool of 32 billboard particle slots, held as two blocks of 16, that spawn near the plug's
 * position and are written into a shared quad mesh. Update calls E, then copies m_verts and m_uvs
 * into m_mesh. E is active while the plug is enabled and CanEmit allows it. It counts m_emit_frame
 * down and spawns two particles for every 2-frame interval that has passed, then calls P. P ages,
 * moves, resizes and fades each live particle and writes its vertices. A slot is free when its
 * frame is float.MaxValue, and per-block use_count and m_active_num count the live slots.
 */
using System;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_crumble02_km01_a03p2 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// Per-slot state. frame is float.MaxValue while the slot is free, and negative for one
		/// update after a spawn. A negative frame is the time owed to the particle for spawning
		/// partway through an interval.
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
		}

		/// <summary>
		/// A slot's quad uses four vertices starting at idx_top + j*4. Block(i &lt;&lt; 6)
		/// therefore starts block 0 at vertex 0 and block 1 at vertex 64, which is exactly 16 slots
		/// times 4 vertices.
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

		public EeL_btl_crumble02_km01_a03p2()
			: base(2u)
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
			// The 32 quads match the 2 blocks times 16 slots, so every slot has its own quad.
			InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color, uv);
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
				// Each spawn pass adds 2 frames back, so one update can run several passes. For
				// example, m_emit_frame = 1 with elapsed_frame = 4 gives -3, so there are passes
				// at over = 3 and over = 1, and then it stops at 1.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					Vector3 position = m_plug.transform.position;
					while (m_emit_frame <= 0f)
					{
						_ = local_frame / m_plug.frame_num;
						int count = 2;
						float over = 0f - m_emit_frame;
						while (count > 0)
						{
							// Life is 30 to 60 frames. A particle whose lateness already exceeds
							// its life is not spawned.
							float life = 45f + m_rand.GetFloatSymmetry(15f);
							if (over <= life)
							{
								Ptcl ptcl = null;
								int find_x = m_find_x;
								int find_y = m_find_y;
								// The scan starts at the shared cursor and covers at most 32
								// slots, wrapping across both blocks. It gives up with ptcl null
								// when every slot is busy.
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
								// These writes replace the ones made on success. The cursor
								// becomes slot 0 of the block after the one scanned last.
								m_find_x = find_x;
								m_find_y = find_y;
								if (ptcl != null)
								{
									ptcl.life = life;
									// The negative frame carries the lateness into P, which turns
									// it into the first step.
									ptcl.frame = 0f - over;
									ptcl.init_pos = position;
									ptcl.pos.x = m_rand.GetFloatSymmetry(2.5f);
									ptcl.pos.y = m_rand.GetFloatSymmetry(1f);
									ptcl.pos.z = 0f;
									// The base Z angle ranges from -pi to 2pi.
									float z = (float)Math.PI / 2f + m_rand.GetFloatSymmetry((float)Math.PI * 3f / 2f);
									rhyme.rymUtil.QuaternionZXY(out ptcl.rot, z, 0f, 0f);
									ptcl.speed.x = 0f;
									ptcl.speed.y = -0.5f;
									// The direction is a unit vector 30 degrees below the -Z axis.
									// Each axis is then tilted randomly by up to pi/12.
									ptcl.speed.z = -0.8660254f;
									rhyme.rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry((float)Math.PI / 12f), m_rand.GetFloatSymmetry((float)Math.PI / 12f), m_rand.GetFloatSymmetry((float)Math.PI / 12f));
									float scale_rand = m_rand.GetFloatSymmetry(0.25f);
									// One random value feeds both axes, so the quad stays square
									// at 1.75 to 2.25.
									ptcl.scale_x = (ptcl.scale_y = 2f + scale_rand);
									ptcl.unique = m_rand.GetUIntMax();
									// w0 is the starting speed factor and w1 is the end factor; P
									// blends between them over the life.
									ptcl.w0 = 0.1f + m_rand.GetFloatSymmetry(0.05f);
									ptcl.w1 = 0f;
								}
							}
							count--;
						}
						m_emit_frame += 2f;
					}
				}
			}
			P(elapsed_frame);
		}

		private void P(float elapsed_frame)
		{
			bool use_scale = GetTRS(out var trans, out var _, out var scale, out var rot_mtx, out var _, out var _, out var _);
			// When no time passes, particles are redrawn at their current rate but are neither
			// moved nor aged.
			bool advance = elapsed_frame > 0f;
			Vector2[] uv_bounds = new Vector2[2]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 1f)
			};
			Vector2 uv0 = default(Vector2);
			Vector2 uv1 = default(Vector2);
			Color real_color = m_plug.real_color;
			Color color = default(Color);
			// Colour uses the same tint factors as Init. Alpha is filled in for each particle
			// below.
			m_update_color = true;
			color.r = real_color.r * 0.502935f;
			color.g = real_color.g * 0.502935f;
			color.b = real_color.b * 0.491194f;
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
				// The local use_count copy lets the loop stop as soon as every live slot in the
				// block has been visited.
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
								// The first update after a spawn flips the negative frame. For
								// example, frame -1 becomes frame 1 with a step of 1.
								step = (ptcl.frame = 0f - ptcl.frame);
							}
							// Once a particle passes its life, its quad is cleared and the slot is
							// freed for reuse by E.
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
							// This ease-out t(2-t) moves velocity from w0 toward w1 quickly at
							// first. At rate 0.5, t is 0.75, so velocity is 0.25*w0.
							t = 0f - t * (t - 2f);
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
						rot = ptcl.rot;
						float scale_t = rate;
						// Over the first 10% of life the size shrinks from 1 to 0.5, and over the
						// remaining 90% it grows back to 1. The factor 1.111111 is about 1/0.9.
						// For example, rate 0.55 gives scale_t 0.5 and a size factor of 0.75.
						if (scale_t < 0.1f)
						{
							scale_t *= 10f;
							float size_x = 1f + -0.5f * scale_t;
							float size_y = 1f + -0.5f * scale_t;
							size.x = ptcl.scale_x * size_x;
							size.y = ptcl.scale_y * size_y;
						}
						else
						{
							scale_t = (scale_t - 0.1f) * 1.111111f;
							float size_x = 0.5f + 0.5f * scale_t;
							float size_y = 0.5f + 0.5f * scale_t;
							size.x = ptcl.scale_x * size_x;
							size.y = ptcl.scale_y * size_y;
						}
						float alpha_t = rate;
						// Alpha ramps up over the first 20% of life and falls to 0 over the
						// remaining 80%. The factor 1.25 is 1/0.8.
						if (alpha_t < 0.2f)
						{
							alpha_t *= 5f;
							float alpha = alpha_t;
							color.a = real_color.a * alpha;
						}
						else
						{
							alpha_t = (alpha_t - 0.2f) * 1.25f;
							float alpha = 1f - alpha_t;
							color.a = real_color.a * alpha;
						}
						// Bits 16 and 17 of the random unique value flip the texture horizontally
						// and vertically.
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
						// Translation is added and then removed before SetVtxPos, so the position
						// passed on is rotated and scaled but not translated.
						rot_mtx.GetRotate(out pos, ref pos);
						pos.x += trans.x;
						pos.y += trans.y;
						pos.z += trans.z;
						Vector3 right;
						Vector3 up;
						Rot2VecBB(out right, out up, ref rot);
						pos.x -= trans.x;
						pos.y -= trans.y;
						pos.z -= trans.z;
						// The quad size is multiplied by scale even when use_scale is false.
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
						if (update_color)
						{
							rhyme.rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
						}
						else
						{
							rhyme.rymFXParticle2Base.SetVtxAlpha(colors, idx, ref color);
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
