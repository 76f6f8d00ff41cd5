using System;
using UnityEngine;

namespace eel
{
	/// <summary>
	/// Particle layer with up to 32 quad slots in two blocks of 16; each particle drifts along a
	/// tilted direction, scales and fades over its life.
	/// </summary>
	internal class EeL_btl_crumble02_km01_a03p2 : rhyme.rymFXParticle2Base
	{
		private class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot; a negative frame means spawned mid-step and still
			/// owed that many frames.
			/// </summary>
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

		private class Block
		{
			public int use_count;

			public int idx_top;

			/// <summary>
			/// Sixteen slots per block; the slot index shifted left by 2 gives the first of its
			/// four vertices.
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
		/// Two blocks give 32 slots, matching the 32 quads passed to InitMesh.
		/// </summary>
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
			InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color, uv);
			for (int i = 0; i < 2; i++)
			{
				// Vertex base is block index times 64, i.e. 16 quads of 4 vertices each.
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
			float num = cur_frame - m_plug.start;
			bool flag = m_plug.IsEnable(cur_frame);
			if (flag && CanEmit())
			{
				// Emission runs on a countdown; each pass through the loop below spends 2 frames,
				// so a large step emits several bursts at once.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					Vector3 position = m_plug.transform.position;
					while (m_emit_frame <= 0f)
					{
						float num2 = num;
						_ = num2 / m_plug.frame_num;
						int num3 = 2;
						// How many frames ago this burst should have happened, used to backdate
						// the new particles.
						float num4 = 0f - m_emit_frame;
						while (num3 > 0)
						{
							float num5 = 45f + m_rand.GetFloatSymmetry(15f);
							// A burst older than its own life would already be dead, so it is
							// skipped rather than spawned.
							if (num4 <= num5)
							{
								Ptcl ptcl = null;
								int num6 = m_find_x;
								int num7 = m_find_y;
								int num8 = 32;
								// Scans at most all 32 slots once, starting after the last slot
								// taken; if all are busy nothing is spawned.
								while (num8 > 0)
								{
									Block block = m_blocks[num7];
									while (num6 < 16)
									{
										if (block.ptcls[num6].frame == float.MaxValue)
										{
											ptcl = block.ptcls[num6];
											block.use_count++;
											m_active_num++;
											m_find_x = num6 + 1;
											m_find_y = num7;
											num8 = 0;
											break;
										}
										num6++;
										num8--;
									}
									num6 = 0;
									if (++num7 >= 2)
									{
										num7 = 0;
									}
								}
								m_find_x = num6;
								m_find_y = num7;
								if (ptcl != null)
								{
									ptcl.life = num5;
									// Negative frame tells P to advance this particle by the
									// backlog on its first update.
									ptcl.frame = 0f - num4;
									ptcl.init_pos = position;
									ptcl.pos.x = m_rand.GetFloatSymmetry(2.5f);
									ptcl.pos.y = m_rand.GetFloatSymmetry(1f);
									ptcl.pos.z = 0f;
									// Spin angle lies in pi/2 plus or minus 3pi/2, i.e. from -pi
									// to 2pi.
									float z = (float)Math.PI / 2f + m_rand.GetFloatSymmetry((float)Math.PI * 3f / 2f);
									rhyme.rymUtil.QuaternionZXY(out ptcl.rot, z, 0f, 0f);
									ptcl.speed.x = 0f;
									ptcl.speed.y = -0.5f;
									// Unit direction (0, -0.5, -0.866) is 30 degrees off the -z
									// axis, then jittered up to 15 degrees per axis.
									ptcl.speed.z = -0.8660254f;
									rhyme.rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry((float)Math.PI / 12f), m_rand.GetFloatSymmetry((float)Math.PI / 12f), m_rand.GetFloatSymmetry((float)Math.PI / 12f));
									float num9 = m_rand.GetFloatSymmetry(0.25f);
									ptcl.scale_x = (ptcl.scale_y = 2f + num9);
									ptcl.unique = m_rand.GetUIntMax();
									ptcl.w0 = 0.1f + m_rand.GetFloatSymmetry(0.05f);
									ptcl.w1 = 0f;
								}
							}
							num3--;
						}
						m_emit_frame += 2f;
					}
				}
			}
			P(elapsed_frame);
		}

		private void P(float elapsed_frame)
		{
			bool use_scale = GetTRS(out var trans, out var _, out var scale, out var rot, out var _, out var _, out var _);
			// Particles advance only on a positive step; otherwise the pose is redrawn from the
			// stored frame.
			bool flip = elapsed_frame > 0f;
			Vector2[] array = new Vector2[2]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 1f)
			};
			Vector2 p = default(Vector2);
			Vector2 p2 = default(Vector2);
			Color reference = m_plug.real_color;
			Color p3 = default(Color);
			m_update_color = true;
			p3.r = reference.r * 0.502935f;
			p3.g = reference.g * 0.502935f;
			p3.b = reference.b * 0.491194f;
			bool update_color = m_plug.update_color || m_update_color;
			Quaternion q = new Quaternion();
			Vector3 vector = new Vector3(1f, 1f, 1f);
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
				// Counts down live particles so the scan stops once every used slot in the block
				// has been seen.
				int num = block.use_count;
				for (int num2 = 15; num2 >= 0; num2--)
				{
					Ptcl ptcl = block.ptcls[num2];
					if (ptcl.frame != float.MaxValue)
					{
						int num3 = block.idx_top + (num2 << 2);
						float num5;
						if (flip)
						{
							float num4;
							if (ptcl.frame >= 0f)
							{
								num4 = elapsed_frame;
								ptcl.frame += num4;
							}
							else
							{
								// First update after spawn: frame becomes the backlog and the
								// particle moves by that many frames.
								num4 = (ptcl.frame = 0f - ptcl.frame);
							}
							if (ptcl.frame > ptcl.life)
							{
								ClearVtx(num3);
								ptcl.frame = float.MaxValue;
								block.use_count--;
								m_active_num--;
								if (--num == 0)
								{
									break;
								}
								continue;
							}
							float frame = ptcl.frame;
							num5 = frame / ptcl.life;
							float num6 = num5;
							// Ease-out 1-(1-t)^2; e.g. t=0.5 gives 0.75, so speed blends from w0
							// toward w1 quickly at first.
							num6 = 0f - num6 * (num6 - 2f);
							float num7 = ptcl.w0 + (ptcl.w1 - ptcl.w0) * num6;
							num4 *= num7;
							ptcl.pos.x += ptcl.speed.x * num4;
							ptcl.pos.y += ptcl.speed.y * num4;
							ptcl.pos.z += ptcl.speed.z * num4;
						}
						else
						{
							float frame2 = ptcl.frame;
							num5 = frame2 / ptcl.life;
						}
						q = ptcl.rot;
						float num8 = num5;
						// Scale dips from 1x to 0.5x in the first 10% of life, then grows back to
						// 1x by the end; 1.111111 maps 0.1..1 onto 0..1.
						if (num8 < 0.1f)
						{
							num8 *= 10f;
							float num9 = 1f + -0.5f * num8;
							float num10 = 1f + -0.5f * num8;
							vector.x = ptcl.scale_x * num9;
							vector.y = ptcl.scale_y * num10;
						}
						else
						{
							num8 = (num8 - 0.1f) * 1.111111f;
							float num9 = 0.5f + 0.5f * num8;
							float num10 = 0.5f + 0.5f * num8;
							vector.x = ptcl.scale_x * num9;
							vector.y = ptcl.scale_y * num10;
						}
						float num11 = num5;
						// Alpha rises over the first 20% of life and falls to zero at the end;
						// 1.25 maps 0.2..1 onto 0..1.
						if (num11 < 0.2f)
						{
							num11 *= 5f;
							float a = num11;
							p3.a = reference.a * a;
						}
						else
						{
							num11 = (num11 - 0.2f) * 1.25f;
							float a2 = 1f - num11;
							p3.a = reference.a * a2;
						}
						// Two random bits choose whether the quad is mirrored in u and in v.
						if ((ptcl.unique & 0x10000) == 0)
						{
							p.x = array[1].x;
							p2.x = array[0].x;
						}
						else
						{
							p.x = array[0].x;
							p2.x = array[1].x;
						}
						if ((ptcl.unique & 0x20000) == 0)
						{
							p.y = array[1].y;
							p2.y = array[0].y;
						}
						else
						{
							p.y = array[0].y;
							p2.y = array[1].y;
						}
						Vector3 t;
						if (use_scale)
						{
							t.x = ptcl.pos.x * scale.x;
							t.y = ptcl.pos.y * scale.y;
							t.z = ptcl.pos.z * scale.z;
						}
						else
						{
							t = ptcl.pos;
						}
						rot.GetRotate(out t, ref t);
						t.x += trans.x;
						t.y += trans.y;
						t.z += trans.z;
						Vector3 p4;
						Vector3 p5;
						Rot2VecBB(out p4, out p5, ref q);
						// Translation is removed again, so the vertex position is rotated and
						// scaled but not offset by trans.
						t.x -= trans.x;
						t.y -= trans.y;
						t.z -= trans.z;
						float num12 = vector.x * scale.x;
						float num13 = vector.y * scale.y;
						p4.x *= num12;
						p4.y *= num12;
						p4.z *= num12;
						p5.x *= num13;
						p5.y *= num13;
						p5.z *= num13;
						SetVtxPos(num3, ref t, ref p4, ref p5);
						rhyme.rymFXParticle2Base.SetVtxUV(uvs, num3, ref p, ref p2);
						if (update_color)
						{
							rhyme.rymFXParticle2Base.SetVtxColor(colors, num3, ref p3);
						}
						else
						{
							rhyme.rymFXParticle2Base.SetVtxAlpha(colors, num3, ref p3);
						}
						if (--num == 0)
						{
							break;
						}
					}
				}
			}
		}
	}
}
