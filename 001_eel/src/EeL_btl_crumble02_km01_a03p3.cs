using System;
using UnityEngine;

namespace eel
{
	/// <summary>
	/// Second particle layer: larger, longer-lived puffs that slow down, spin and shrink while
	/// sinking.
	/// </summary>
	internal class EeL_btl_crumble02_km01_a03p3 : rhyme.rymFXParticle2Base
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

			public float w0;

			public float w1;

			public float w2;

			public float w3;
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

		private Block[] m_blocks = new Block[2];

		public EeL_btl_crumble02_km01_a03p3()
			: base(3u)
		{
		}

		public override void Init()
		{
			// Same 30-particle cap and 32-slot mesh layout as the other layer.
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
			float num = cur_frame - m_plug.start;
			bool flag = m_plug.IsEnable(cur_frame);
			if (flag && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					Vector3 position = m_plug.transform.position;
					// One attempt per 2 elapsed frames; each burst holds a single particle here.
					for (; m_emit_frame <= 0f; m_emit_frame += 2f)
					{
						float num2 = num;
						_ = num2 / m_plug.frame_num;
						float num3 = 0f - m_emit_frame;
						// Life ranges 60 to 120 frames; bursts older than their life are skipped.
						float num4 = 90f + m_rand.GetFloatSymmetry(30f);
						if (!(num3 > num4))
						{
							Ptcl ptcl = null;
							int num5 = m_find_x;
							int num6 = m_find_y;
							int num7 = 32;
							while (num7 > 0)
							{
								Block block = m_blocks[num6];
								while (num5 < 16)
								{
									if (block.ptcls[num5].frame == float.MaxValue)
									{
										ptcl = block.ptcls[num5];
										block.use_count++;
										m_active_num++;
										m_find_x = num5 + 1;
										m_find_y = num6;
										num7 = 0;
										break;
									}
									num5++;
									num7--;
								}
								num5 = 0;
								if (++num6 >= 2)
								{
									num6 = 0;
								}
							}
							m_find_x = num5;
							m_find_y = num6;
							if (ptcl != null)
							{
								ptcl.life = num4;
								ptcl.frame = 0f - num3;
								ptcl.init_pos = position;
								ptcl.pos.x = m_rand.GetFloatSymmetry(2f);
								ptcl.pos.y = m_rand.GetFloatSymmetry(0.5f);
								ptcl.pos.z = 0f;
								// Starting spin anywhere in plus or minus 2pi.
								float z = m_rand.GetFloatSymmetry((float)Math.PI * 2f);
								rhyme.rymUtil.QuaternionZXY(out ptcl.rot, z, 0f, 0f);
								ptcl.speed.x = 0f;
								// Direction (0, -0.174, -0.985) is 10 degrees off -z, jittered up
								// to 10 degrees per axis.
								ptcl.speed.y = -0.1736482f;
								ptcl.speed.z = -0.9848078f;
								rhyme.rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry((float)Math.PI / 18f), m_rand.GetFloatSymmetry((float)Math.PI / 18f), m_rand.GetFloatSymmetry((float)Math.PI / 18f));
								float scale_ = 0.25f + m_rand.GetFloatSymmetry(0.1f);
								float scale_2 = 0.25f + m_rand.GetFloatSymmetry(0.1f);
								ptcl.scale_x = scale_;
								ptcl.scale_y = scale_2;
								ptcl.unique = m_rand.GetUIntMax();
								ptcl.w0 = 0.12f + m_rand.GetFloatSymmetry(0.03f);
								// Speed factor goes from about 0.12 toward about 0.04 over life.
								ptcl.w1 = 0.04f + m_rand.GetFloatSymmetry(0.01f);
								ptcl.w2 = 0f;
								// w3 is the total extra spin, up to pi either way, added linearly
								// across life.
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
			bool use_scale = GetTRS(out var trans, out var _, out var scale, out var rot, out var _, out var _, out var _);
			bool flip = elapsed_frame > 0f;
			Vector2[] array = new Vector2[2]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 1f)
			};
			Vector2 p = default(Vector2);
			Vector2 p2 = default(Vector2);
			Color p3 = new Color(m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a);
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
				int num = block.use_count;
				for (int num2 = 15; num2 >= 0; num2--)
				{
					Ptcl ptcl = block.ptcls[num2];
					if (ptcl.frame != float.MaxValue)
					{
						int num3 = block.idx_top + (num2 << 2);
						float value;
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
							value = frame / ptcl.life;
							float time = value;
							// Quadratic blend: the slowdown from w0 to w1 mostly happens late,
							// e.g. t=0.5 gives only 25% of it.
							time *= time;
							float num5 = ptcl.w0 + (ptcl.w1 - ptcl.w0) * time;
							num4 *= num5;
							ptcl.pos.x += ptcl.speed.x * num4;
							ptcl.pos.y += ptcl.speed.y * num4;
							ptcl.pos.z += ptcl.speed.z * num4;
						}
						else
						{
							float frame2 = ptcl.frame;
							value = frame2 / ptcl.life;
						}
						float y;
						float time2 = (y = value);
						float num6 = ptcl.w2 + (ptcl.w3 - ptcl.w2) * y;
						rhyme.rymUtil.QuaternionZXY(out var to, num6, 0f, 0f);
						// Extra spin is applied on top of the spawn rotation, so the start angle
						// is kept.
						rhyme.rymUtil.QuaternionMul(ref to, ref ptcl.rot);
						q = to;
						float num7 = time2;
						num7 *= num7;
						// Size shrinks as 1-0.6*t^2, e.g. 40% at the end of life.
						float num8 = 1f + -0.6f * num7;
						float num9 = 1f + -0.6f * num7;
						vector.x = ptcl.scale_x * num8;
						vector.y = ptcl.scale_y * num9;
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
						float num10 = ptcl.frame;
						// Triangular number frame*(frame+1)/2 gives an accelerating fall; e.g. at
						// frame 100 the drop is 5050*0.002, about 10.1 units.
						float num11 = num10 * 0.5f * (num10 + 1f);
						t.y += num11 * -0.002f;
						Vector3 p4;
						Vector3 p5;
						Rot2VecBB(out p4, out p5, ref q);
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
						// Unlike the other layer, alpha is left untouched when colour is not
						// refreshed, so these puffs do not fade.
						if (update_color)
						{
							rhyme.rymFXParticle2Base.SetVtxColor(colors, num3, ref p3);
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
