using rhyme;
using System;
using UnityEngine;

namespace eel
{
	/// <summary>
	/// Smoke-puff emitter: up to 30 puffs in two blocks of 16 that grow, fade in and fade out over
	/// a life of 30 to 60 frames.
	/// </summary>
	internal class EeL_btl_crumble01_km02_a05p0 : rymFXParticle2Base
	{
		private EeL_btl_crumble01_km02_a05p0.Block[] m_blocks = new EeL_btl_crumble01_km02_a05p0.Block[2];

		public EeL_btl_crumble01_km02_a05p0() : base(0)
		{
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 30;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			// A fixed grey tint is multiplied with the plug colour; P applies the same factors
			// each frame.
			base.InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 2; i++)
			{
				// Block starts use i * 64 here, not a stride of 32.
				this.m_blocks[i] = new EeL_btl_crumble01_km02_a05p0.Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}

		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float num = cur_frame - this.m_plug.start;
			bool flag = this.m_plug.IsEnable(cur_frame);
			if (flag && base.CanEmit())
			{
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					while (this.m_emit_frame <= 0f)
					{
						float num2 = num;
						float num3 = num2 / (float)this.m_plug.frame_num;
						int num4 = 2;
						float num5 = -this.m_emit_frame;
						for (; num4 > 0; num4--)
						{
							float num6 = 45f + this.m_rand.GetFloatSymmetry(15f);
							if (num5 <= num6)
							{
								EeL_btl_crumble01_km02_a05p0.Ptcl newPtcl = null;
								int num7 = this.m_find_x;
								int num8 = this.m_find_y;
								int num9 = 32;
								while (num9 > 0)
								{
									EeL_btl_crumble01_km02_a05p0.Block block = this.m_blocks[num8];
									while (num7 < 16)
									{
										if (block.ptcls[num7].frame == 3.40282347E+38f)
										{
											newPtcl = block.ptcls[num7];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = num7 + 1;
											this.m_find_y = num8;
											num9 = 0;
											break;
										}
										num7++;
										num9--;
									}
									num7 = 0;
									num8++;
									if (num8 >= 2)
									{
										num8 = 0;
									}
								}
								this.m_find_x = num7;
								this.m_find_y = num8;
								if (newPtcl != null)
								{
									newPtcl.life = num6;
									newPtcl.frame = -num5;
									newPtcl.init_pos = position;
									float num10;
									float num11;
									// Start offsets fill an ellipse, 0.1 wide and 0.75 tall. The
									// square root spreads them evenly over its area.
									rymSinCos.Get(this.m_rand.GetFloat(3.14159274f), out num10, out num11);
									float floatSymmetry = rymUtil.FastSqrt(this.m_rand.GetFloat());
									newPtcl.pos.x = 0.1f * floatSymmetry * num10;
									newPtcl.pos.y = 0.75f * floatSymmetry * num11;
									floatSymmetry *= 1.57079637f;
									float num12;
									float num13;
									rymSinCos.Get(floatSymmetry, out num12, out num13);
									// Depth is pushed towards plus or minus 1 and scaled by the
									// radial term, so puffs form a thin shell up to 3 units deep.
									floatSymmetry = this.m_rand.GetFloatSymmetry();
									if (floatSymmetry >= 0f)
									{
										floatSymmetry = 1f - floatSymmetry * floatSymmetry;
									}
									else
									{
										floatSymmetry = -1f + floatSymmetry * floatSymmetry;
									}
									newPtcl.pos.z = 3f * floatSymmetry * rymUtil.FastSqrt(num13);
									// The spin angle covers a 3-pi range centred on pi/2.
									float floatSymmetry2 = 1.57079637f + this.m_rand.GetFloatSymmetry(4.71238899f);
									rymUtil.QuaternionZXY(out newPtcl.rot, floatSymmetry2, 0f, 0f);
									newPtcl.speed = newPtcl.pos;
									newPtcl.speed.Normalize();
									rymUtil.RotateZXY(ref newPtcl.speed, this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f));
									float num14;
									float num15;
									// One random value is added to both axes, so each puff stays
									// square, sized 1.0 to 1.5.
									float floatSymmetry3 = this.m_rand.GetFloatSymmetry(0.25f);
									num14 = 1.25f + floatSymmetry3;
									num15 = 1.25f + floatSymmetry3;
									newPtcl.scale_x = num14;
									newPtcl.scale_y = num15;
									newPtcl.unique = this.m_rand.GetUIntMax();
								}
							}
						}
						this.m_emit_frame += 2f;
					}
				}
			}
			this.P(elapsed_frame);
		}

		private void P(float elapsed_frame)
		{
			Vector3 vector;
			Vector3 vector2;
			Vector3 vector3;
			Vector3 vector6;
			Vector3 vector7;
			Quaternion identity;
			rymMatrix3x3 rymMatrix3x;
			bool trs = base.GetTRS(out vector, out identity, out vector2, out rymMatrix3x, out vector3, out vector6, out vector7);
			bool flag = elapsed_frame > 0f;
			Vector2 value = new Vector2(0f, 0f);
			Vector2 value2 = new Vector2(1f, 1f);
			Vector2 vector4 = new Vector2();
			Vector2 vector5 = new Vector2();
			Color real_color = this.m_plug.real_color;
			Color color = new Color();
			// This forces a full colour write every frame, so the else branch with SetVtxAlpha
			// below is never taken.
			this.m_update_color = true;
			color.r = real_color.r * 0.502935f;
			color.g = real_color.g * 0.502935f;
			color.b = real_color.b * 0.491194f;
			bool flag2 = this.m_plug.update_color || this.m_update_color;
			Quaternion identity2 = Quaternion.identity;
			Vector3 one = Vector3.one;
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble01_km02_a05p0.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_crumble01_km02_a05p0.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int i2 = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km02_a05p0.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.40282347E+38f)
						{
							int num = block.idx_top + (j << 2);
							float num2;
							float num3;
							float num4;
							if (!flag)
							{
								float frame = ptcl.frame;
								num4 = frame;
								num3 = num4 / ptcl.life;
							}
							else
							{
								if (ptcl.frame >= 0f)
								{
									num2 = elapsed_frame;
									ptcl.frame += num2;
								}
								else
								{
									num2 = -ptcl.frame;
									ptcl.frame = num2;
								}
								if (ptcl.frame > ptcl.life)
								{
									base.ClearVtx(num);
									ptcl.frame = 3.40282347E+38f;
									block.use_count--;
									this.m_active_num--;
									i2--;
									if (i2 == 0)
									{
										break;
									}
									continue;
								}
								num4 = ptcl.frame;
								num3 = num4 / ptcl.life;
								float num5 = num3;
								// An ease-out curve on the 0..1 age; multiplying speed by 0.04
								// times (1 - curve) brings the puff to a stop at the end of its
								// life.
								num5 = -num5 * (num5 - 2f);
								num2 *= 0.04f + -0.04f * num5;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * num2;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * num2;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * num2;
							}
							identity2 = ptcl.rot;
							float num6;
							float num7;
							float num9;
							// Size falls from full to half over the first 10% of life, then grows
							// back to full; for example, age 0.55 gives 0.5 + 0.5*0.5 = 0.75.
							if ((num9 = num3) < 0.1f)
							{
								num9 *= 10f;
								num6 = 1f + -0.5f * num9;
								num7 = 1f + -0.5f * num9;
							}
							else
							{
								num9 = (num9 - 0.1f) * 1.11111116f;
								num6 = 0.5f + 0.5f * num9;
								num7 = 0.5f + 0.5f * num9;
							}
							one.x = ptcl.scale_x * num6;
							one.y = ptcl.scale_y * num7;
							float num8;
							// Alpha rises from 0 to 1 over the first 20% of life, then falls
							// linearly to 0 at its end.
							if ((num8 = num3) < 0.2f)
							{
								num8 *= 5f;
								num6 = num8;
							}
							else
							{
								num8 = (num8 - 0.2f) * 1.25f;
								num6 = 1f - num8;
							}
							color.a = real_color.a * num6;
							if ((ptcl.unique & 65536u) == 0u)
							{
								vector4.x = value2.x;
								vector5.x = value.x;
							}
							else
							{
								vector4.x = value.x;
								vector5.x = value2.x;
							}
							if ((ptcl.unique & 131072u) == 0u)
							{
								vector4.y = value2.y;
								vector5.y = value.y;
							}
							else
							{
								vector4.y = value.y;
								vector5.y = value2.y;
							}
							if (trs)
							{
								vector3.x = ptcl.pos.x * vector2.x;
								vector3.y = ptcl.pos.y * vector2.y;
								vector3.z = ptcl.pos.z * vector2.z;
							}
							else
							{
								vector3 = ptcl.pos;
							}
							rymMatrix3x.GetRotate(out vector3, ref vector3);
							vector3.x = vector3.x + vector.x;
							vector3.y = vector3.y + vector.y;
							vector3.z = vector3.z + vector.z;
							// Puffs have no drift terms, so adding the origin and then taking it
							// off leaves the position unchanged.
							base.Rot2VecBB(out vector6, out vector7, ref identity2);
							vector3.x = vector3.x - vector.x;
							vector3.y = vector3.y - vector.y;
							vector3.z = vector3.z - vector.z;
							float num12 = one.x * vector2.x;
							float num13 = one.y * vector2.y;
							vector6.x = vector6.x * num12;
							vector6.y = vector6.y * num12;
							vector6.z = vector6.z * num12;
							vector7.x = vector7.x * num13;
							vector7.y = vector7.y * num13;
							vector7.z = vector7.z * num13;
							base.SetVtxPos(num, ref vector3, ref vector6, ref vector7);
							rymFXParticle2Base.SetVtxUV(uvs, num, ref vector4, ref vector5);
							if (flag2)
							{
								rymFXParticle2Base.SetVtxColor(colors, num, ref color);
							}
							else
							{
								rymFXParticle2Base.SetVtxAlpha(colors, num, ref color);
							}
							i2--;
							if (i2 == 0)
							{
								break;
							}
						}
					}
				}
			}
		}

		private class Ptcl
		{
			public Vector3 pos;

			public Vector3 init_pos;

			public float life;

			public Vector3 speed;

			public Quaternion rot;

			public float scale_x;

			public float scale_y;

			public uint unique;

			public float frame = 3.40282347E+38f;
		}

		private class Block
		{
			public int use_count;

			public int idx_top;

			public EeL_btl_crumble01_km02_a05p0.Ptcl[] ptcls = new EeL_btl_crumble01_km02_a05p0.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble01_km02_a05p0.Ptcl();
				}
			}
		}
	}
}
