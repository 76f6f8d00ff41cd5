using System;
using rhyme;
using UnityEngine;

namespace eel
{
	// Token: 0x02000077 RID: 119
	internal class EeL_btl_crumble01_km05_a02p1 : rymFXParticle2Base
	{
		/// <summary>
		/// Two blocks of 16 slots give 32 particle slots.
		/// </summary>
		private EeL_btl_crumble01_km05_a02p1.Block[] m_blocks = new EeL_btl_crumble01_km05_a02p1.Block[2];

		// Token: 0x0600023F RID: 575 RVA: 0x00004AF3 File Offset: 0x00002CF3
		public EeL_btl_crumble01_km05_a02p1() : base(1)
		{
		}

		// Token: 0x06000240 RID: 576 RVA: 0x00007E44 File Offset: 0x00006044
		public override void Init()
		{
			this.m_max_ptcl_num = 30U;
			Vector2[] uv_scales = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * this.m_plug.real_color, uv_scales);
			for (int i = 0; i < 2; i++)
			{
				// The vertex base steps by 64 per block as in the other effect, while the mesh was
				// built for 32 quads.
				this.m_blocks[i] = new EeL_btl_crumble01_km05_a02p1.Block(i * 64);
			}
		}

		// Token: 0x06000241 RID: 577 RVA: 0x0000758B File Offset: 0x0000578B
		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}

		// Token: 0x06000242 RID: 578 RVA: 0x00007F00 File Offset: 0x00006100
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
						float num3 = num2 / this.m_plug.frame_num;
						// Two particles per emission interval.
						int num4 = 2;
						float num5 = -this.m_emit_frame;
						for (; num4 > 0; num4--)
						{
							float num6 = 45f + this.m_rand.GetFloatSymmetry(15f);
							if (num5 <= num6)
							{
								EeL_btl_crumble01_km05_a02p1.Ptcl ptcl = null;
								int num7 = this.m_find_x;
								int num8 = this.m_find_y;
								// The free-slot search visits at most 32 slots.
								int i = 32;
								while (i > 0)
								{
									EeL_btl_crumble01_km05_a02p1.Block block = this.m_blocks[num8];
									while (num7 < 16)
									{
										if (block.ptcls[num7].frame == float.MaxValue)
										{
											ptcl = block.ptcls[num7];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = num7 + 1;
											this.m_find_y = num8;
											i = 0;
											break;
										}
										num7++;
										i--;
									}
									num7 = 0;
									if (++num8 >= 2)
									{
										num8 = 0;
									}
								}
								this.m_find_x = num7;
								this.m_find_y = num8;
								if (ptcl != null)
								{
									ptcl.life = num6;
									ptcl.frame = -num5;
									ptcl.init_pos = position;
									float num9;
									float num10;
									rymSinCos.Get(this.m_rand.GetFloat(3.14159274f), out num9, out num10);
									// The square root of a uniform value spreads points evenly
									// over an area rather than bunching them at the centre.
									float a = rymUtil.FastSqrt(this.m_rand.GetFloat());
									// The spawn spot lies in an ellipse 0.1 wide and 0.75 tall.
									ptcl.pos.x = 0.1f * a * num9;
									ptcl.pos.y = 0.75f * a * num10;
									a = 1.57079637f * a;
									float num11;
									float num12;
									rymSinCos.Get(a, out num11, out num12);
									// Depth is pushed toward the front or back by mapping a
									// symmetric random value through 1 minus its square.
									a = this.m_rand.GetFloatSymmetry();
									if (a >= 0f)
									{
										a = 1f - a * a;
									}
									else
									{
										a = -1f + a * a;
									}
									// Depth shrinks toward the ellipse rim because num12 falls as
									// a approaches one.
									ptcl.pos.z = 2f * a * rymUtil.FastSqrt(num12);
									float floatSymmetry = 1.57079637f + this.m_rand.GetFloatSymmetry(4.71238899f);
									rymUtil.QuaternionZXY(out ptcl.rot, floatSymmetry, 0f, 0f);
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f));
									float floatSymmetry2 = this.m_rand.GetFloatSymmetry(0.25f);
									float num13 = 1f + floatSymmetry2;
									float num14 = 1f + floatSymmetry2;
									ptcl.scale_x = num13;
									ptcl.scale_y = num14;
									ptcl.unique = this.m_rand.GetUIntMax();
								}
							}
						}
						this.m_emit_frame += 2f;
					}
				}
			}
			this.P(elapsed_frame);
		}

		// Token: 0x06000243 RID: 579 RVA: 0x000082E4 File Offset: 0x000064E4
		private void P(float elapsed_frame)
		{
			Vector3 init_pos;
			Vector3 local_scale;
			Quaternion self_rot;
			rymMatrix3x3 rym_m;
			Vector3 v;
			Vector3 vector;
			Vector3 vector2;
			bool trs = base.GetTRS(out init_pos, out self_rot, out local_scale, out rym_m, out v, out vector, out vector2);
			bool flag = elapsed_frame > 0f;
			var zero = new Vector2(0f, 0f);
			var one = new Vector2(1f, 1f);
			var uv_pos = new Vector2();
			var uv_scale = new Vector2();
			var real_color = this.m_plug.real_color;
			var color = new Color();
			// Setting this forces full colour writes on every update.
			base.m_update_color = true;
			color.r = real_color.r * 0.502935f;
			color.g = real_color.g * 0.502935f;
			color.b = real_color.b * 0.491194f;
			bool flag2 = this.m_plug.update_color || base.m_update_color;
			Quaternion particle_quaternion;
			Vector3 vector3 = new Vector3(1f, 1f, 1f);
			var m_uvs = this.m_uvs;
			var m_colors = this.m_colors;
			EeL_btl_crumble01_km05_a02p1.Block[] m_blocks = this.m_blocks;
			for (int i = 0; i < m_blocks.Length; i++)
			{
				EeL_btl_crumble01_km05_a02p1.Block block = m_blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					var num = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km05_a02p1.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int num2 = block.idx_top + (j << 2);
							float num3;
							float num4;
							if (flag)
							{
								if (ptcl.frame >= 0f)
								{
									num4 = elapsed_frame;
									ptcl.frame += num4;
								}
								else
								{
									num4 = -ptcl.frame;
									ptcl.frame = num4;
								}
								if (ptcl.frame > ptcl.life)
								{
									base.ClearVtx(num2);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									num -= 1;
									if (num == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									num3 = ptcl.frame;
									num3 = num3 / ptcl.life;
									float num7;
									{
										var x = num3;
										// Ease-out: speed starts at 0.04 per frame and slows to
										// zero at the end of life, being 0.01 at the halfway
										// point.
										x = -x * (x - 2f);
										num7 = 0.04f + -0.04f * x;
									}
									num4 = num7 * num4;
									var x2 = ptcl.pos;
									x2.x += ptcl.speed.x * num4;
									x2.y += ptcl.speed.y * num4;
									x2.z += ptcl.speed.z * num4;
									ptcl.pos = x2;
								}
							}
							else
							{
								num3 = ptcl.frame;
								num3 /= ptcl.life;
							}
							particle_quaternion = ptcl.rot;
							float num8;
							float num9;
							{
								var x2 = num3;
								// Size falls from full to half over the first tenth of life, then
								// grows back to full by the end.
								if (x2 < 0.1f)
								{
									x2 *= 10f;
									num8 = 1f + -0.5f * x2;
									num9 = 1f + -0.5f * x2;
								}
								else
								{
									// 1.11111116 is 1/0.9, so the remaining 90 percent of life
									// maps onto 0 to 1.
									x2 = (x2 - 0.1f) * 1.11111116f;
									num8 = 0.5f + 0.5f * x2;
									num9 = 0.5f + 0.5f * x2;
								}
							}
							vector3.x = ptcl.scale_x * num8;
							vector3.y = ptcl.scale_y * num9;
							float a;
							{
								var x2 = num3;
								// Alpha rises to full over the first fifth of life and fades to
								// zero by the end; 1.25 is 1/0.8.
								if (x2 < 0.2f)
								{
									x2 *= 5f;
									a = x2;
								}
								else
								{
									x2 = (x2 - 0.2f) * 1.25f;
									a = 1f - x2;
								}
							}
							color.a = real_color.a * a;
							if ((ptcl.unique & 65536U) == 0U)
							{
								uv_scale.x = one.x;
								uv_pos.x = zero.x;
							}
							else
							{
								uv_scale.x = zero.x;
								uv_pos.x = one.x;
							}
							if ((ptcl.unique & 131072U) == 0U)
							{
								uv_scale.y = one.y;
								uv_pos.y = zero.y;
							}
							else
							{
								uv_scale.y = zero.y;
								uv_pos.y = one.y;
							}
							if (trs)
							{
								v.x = ptcl.pos.x * local_scale.x;
								v.y = ptcl.pos.y * local_scale.y;
								v.z = ptcl.pos.z * local_scale.z;
							}
							else
							{
								v = ptcl.pos;
							}
							rym_m.GetRotate(out v, ref v);
							{
								var x2 = v;
								x2.x += init_pos.x;
								x2.y += init_pos.y;
								x2.z += init_pos.z;
								base.Rot2VecBB(out vector, out vector2, ref particle_quaternion);
								x2.x -= init_pos.x;
								x2.y -= init_pos.y;
								x2.z -= init_pos.z;
								float num10 = vector3.x * local_scale.x;
								float num11 = vector3.y * local_scale.y;
								vector.x *= num10;
								vector.y *= num10;
								vector.z *= num10;
								vector2.x *= num11;
								vector2.y *= num11;
								vector2.z *= num11;
								base.SetVtxPos(num2, ref x2, ref vector, ref vector2);
							}
							rymFXParticle2Base.SetVtxUV(m_uvs, num2, ref uv_scale, ref uv_pos);
							if (flag2)
							{
								rymFXParticle2Base.SetVtxColor(m_colors, num2, ref color);
							}
							else
							{
								// Without a full colour refresh only alpha is written, which
								// carries the fade.
								rymFXParticle2Base.SetVtxAlpha(m_colors, num2, ref color);
							}
							num -= 1;
							if (num == 0)
							{
								break;
							}
						}
					}
				}
			}
		}

		// Token: 0x02000078 RID: 120
		private class Ptcl
		{
			// Token: 0x04000253 RID: 595
			public float frame = float.MaxValue;

			// Token: 0x0400025C RID: 604
			public Vector3 pos;

			// Token: 0x0400025D RID: 605
			public Vector3 init_pos;

			// Token: 0x0400025E RID: 606
			public float life;

			// Token: 0x0400025F RID: 607
			public Vector3 speed;

			// Token: 0x04000260 RID: 608
			public Quaternion rot;

			// Token: 0x04000261 RID: 609
			public float scale_x;

			// Token: 0x04000262 RID: 610
			public float scale_y;

			// Token: 0x04000263 RID: 611
			public uint unique;
		}

		// Token: 0x02000079 RID: 121
		private class Block
		{
			// Token: 0x06000244 RID: 580 RVA: 0x00008A20 File Offset: 0x00006C20
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble01_km05_a02p1.Ptcl();
				}
			}

			// Token: 0x04000264 RID: 612
			public int use_count;

			// Token: 0x04000265 RID: 613
			public int idx_top;

			// Token: 0x04000266 RID: 614
			public EeL_btl_crumble01_km05_a02p1.Ptcl[] ptcls = new EeL_btl_crumble01_km05_a02p1.Ptcl[16];
		}
	}
}
