using System;
using rhyme;
using UnityEngine;

namespace eel
{
	// Token: 0x02000074 RID: 116
	internal class EeL_btl_crumble01_km05_a02p0 : rymFXParticle2Base
	{
		/// <summary>
		/// Four blocks of 16 slots give 64 particle slots, each slot owning four vertices starting
		/// at the block's idx_top.
		/// </summary>
		private EeL_btl_crumble01_km05_a02p0.Block[] m_blocks = new EeL_btl_crumble01_km05_a02p0.Block[4];

		// Token: 0x06000237 RID: 567 RVA: 0x00004944 File Offset: 0x00002B44
		public EeL_btl_crumble01_km05_a02p0() : base(0)
		{
		}

		// Token: 0x06000238 RID: 568 RVA: 0x000074D8 File Offset: 0x000056D8
		public override void Init()
		{
			this.m_max_ptcl_num = 60U;
			Vector2[] uv_scales = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(64, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * this.m_plug.real_color, uv_scales);
			for (int i = 0; i < 4; i++)
			{
				// Each block's vertex base is 64 apart, so block i starts at vertex i*64 and slot
				// j at i*64 + j*4.
				this.m_blocks[i] = new EeL_btl_crumble01_km05_a02p0.Block(i * 64);
			}
		}

		// Token: 0x06000239 RID: 569 RVA: 0x0000758B File Offset: 0x0000578B
		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}

		// Token: 0x0600023A RID: 570 RVA: 0x000075C0 File Offset: 0x000057C0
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
					Quaternion rotation = this.m_plug.transform.rotation;
					var rym_m = new rymMatrix3x3();
					rym_m.FromQuaternion(ref rotation);
					Vector3 lossyScale = this.m_plug.transform.lossyScale;
					// A world scale of one within 1e-6 on every axis is marked by setting x to
					// float.MaxValue, so spawning can skip scaling the drift vectors.
					if (Mathf.Abs(1f - lossyScale.x) < 1E-06f && Mathf.Abs(1f - lossyScale.y) < 1E-06f && Mathf.Abs(1f - lossyScale.z) < 1E-06f)
					{
						lossyScale.x = float.MaxValue;
					}
					// Emission catches up on missed intervals: each pass adds 2 frames, so an
					// elapsed 5 frames from zero runs three passes and leaves the timer at 1.
					while (this.m_emit_frame <= 0f)
					{
						float num2 = num;
						float num3 = num2 / this.m_plug.frame_num;
						int num4 = 4;
						// How far this spawn lags the current frame; a lag longer than the rolled
						// lifetime means the particle would already be dead, so it is not spawned.
						float num5 = -this.m_emit_frame;
						// Four particles per emission interval.
						for (; num4 > 0; num4--)
						{
							// Lifetime is 45 plus or minus 15 frames.
							float num6 = 45f + this.m_rand.GetFloatSymmetry(15f);
							if (num5 <= num6)
							{
								EeL_btl_crumble01_km05_a02p0.Ptcl ptcl = null;
								int num7 = this.m_find_x;
								int num8 = this.m_find_y;
								// The free-slot search visits at most 64 slots, one per particle
								// slot, then gives up with ptcl left null.
								int i = 64;
								while (i > 0)
								{
									EeL_btl_crumble01_km05_a02p0.Block block = this.m_blocks[num8];
									while (num7 < 16)
									{
										// float.MaxValue in frame marks a free slot; any other
										// value means the slot is live.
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
									if (++num8 >= 4)
									{
										num8 = 0;
									}
								}
								// The cursor is left where the search stopped, so the next search
								// resumes from the next slot.
								this.m_find_x = num7;
								this.m_find_y = num8;
								if (ptcl != null)
								{
									ptcl.life = num6;
									// A negative frame stores the spawn lag; the first update
									// turns it into the positive age.
									ptcl.frame = -num5;
									ptcl.init_pos = position;
									// fv0 is a per-frame linear drift and fv1 a per-frame
									// acceleration, both taken into the emitter's rotation at
									// spawn.
									rym_m.GetRotate(out ptcl.fv0, 0f, 0.04f, -0.04f);
									if (lossyScale.x != float.MaxValue)
									{
										var x = ptcl.fv0;
										x.x *= lossyScale.x;
										x.y *= lossyScale.y;
										x.z *= lossyScale.z;
										ptcl.fv0 = x;
									}
									rym_m.GetRotate(out ptcl.fv1, 0f, -0.002f, 0f);
									if (lossyScale.x != float.MaxValue)
									{
										var x = ptcl.fv1;
										x.x *= lossyScale.x;
										x.y *= lossyScale.y;
										x.z *= lossyScale.z;
										ptcl.fv1 = x;
									}
									ptcl.pos.x = this.m_rand.GetFloatSymmetry(2f);
									ptcl.pos.y = this.m_rand.GetFloatSymmetry(0.8f);
									ptcl.pos.z = 0f;
									float floatSymmetry = this.m_rand.GetFloatSymmetry(6.28318548f);
									rymUtil.QuaternionZXY(out ptcl.rot, floatSymmetry, 0f, 0f);
									// Speed points outward from the centre along the spawn offset,
									// tilted by up to 30 degrees on each axis.
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f));
									float num9 = 0.2f + this.m_rand.GetFloatSymmetry(0.125f);
									float num10 = 0.2f + this.m_rand.GetFloatSymmetry(0.125f);
									ptcl.scale_x = num9;
									ptcl.scale_y = num10;
									// Bits 16 and 17 of this random value pick horizontal and
									// vertical texture flips during the update.
									ptcl.unique = this.m_rand.GetUIntMax();
								}
							}
						}
						// The interval is 2 frames per emission.
						this.m_emit_frame += 2f;
					}
				}
			}
			this.P(elapsed_frame);
		}

		// Token: 0x0600023B RID: 571 RVA: 0x0000797C File Offset: 0x00005B7C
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
			// With zero or negative elapsed time particles are redrawn but not aged or moved.
			bool flag = elapsed_frame > 0f;
			var zero = new Vector2(0f, 0f);
			var one = new Vector2(1f, 1f);
			var uv_pos = new Vector2();
			var uv_scale = new Vector2();
			var color = new Color(this.m_plug.real_color.r * 0.502935f, this.m_plug.real_color.g * 0.502935f, this.m_plug.real_color.b * 0.502935f, this.m_plug.real_color.a);
			bool flag2 = this.m_plug.update_color || this.m_update_color;
			Quaternion particle_quaternion;
			Vector3 vector3 = new Vector3(1f, 1f, 1f);
			var m_uvs = this.m_uvs;
			var m_colors = this.m_colors;
			EeL_btl_crumble01_km05_a02p0.Block[] m_blocks = this.m_blocks;
			for (int i = 0; i < m_blocks.Length; i++)
			{
				EeL_btl_crumble01_km05_a02p0.Block block = m_blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					var num = block.use_count;
					// Slots are scanned from the top and the scan stops once use_count live ones
					// are handled.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km05_a02p0.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							// Each slot owns four vertices, so the vertex index is the block base
							// plus j*4.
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
									// First update after spawn: the age becomes the stored lag and
									// the particle moves by that amount.
									num4 = -ptcl.frame;
									ptcl.frame = num4;
								}
								// Expired particles have their quad cleared and their slot freed.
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
									num4 = 0.04f * num4;
									var x = ptcl.pos;
									x.x += ptcl.speed.x * num4;
									x.y += ptcl.speed.y * num4;
									x.z += ptcl.speed.z * num4;
									ptcl.pos = x;
								}
							}
							else
							{
								num3 = ptcl.frame;
								num3 /= ptcl.life;
							}
							particle_quaternion = ptcl.rot;
							float num5;
							float num6;
							{
								var x = num3;
								x *= x;
								// Size shrinks with the square of life progress: full at birth,
								// 0.2 at the end, and 0.84 at halfway.
								num5 = 1f + -0.8f * x;
								num6 = 1f + -0.8f * x;
							}
							vector3.x = ptcl.scale_x * num5;
							vector3.y = ptcl.scale_y * num6;
							// With the bit clear the UV is unflipped; with it set, scale 0 and
							// offset 1 flip that axis.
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
								var x = v;
								x.x += init_pos.x;
								x.y += init_pos.y;
								x.z += init_pos.z;
								{
									var ptcl_frame = ptcl.frame;
									x.x += ptcl_frame * ptcl.fv0.x;
									x.y += ptcl_frame * ptcl.fv0.y;
									x.z += ptcl_frame * ptcl.fv0.z;
								}
								{
									var ptcl_frame = ptcl.frame;
									// Accumulated acceleration: at age f the offset is f*(f+1)/2
									// times fv1, so at age 4 it is 10 times fv1.
									var x2 = ptcl_frame * 0.5f * (ptcl_frame + 1f);
									x.x += x2 * ptcl.fv1.x;
									x.y += x2 * ptcl.fv1.y;
									x.z += x2 * ptcl.fv1.z;
								}
								base.Rot2VecBB(out vector, out vector2, ref particle_quaternion);
								// The billboard corners are built relative to the origin, so the
								// emitter position is removed again.
								x.x -= init_pos.x;
								x.y -= init_pos.y;
								x.z -= init_pos.z;
								float num8 = vector3.x * local_scale.x;
								float num9 = vector3.y * local_scale.y;
								vector.x *= num8;
								vector.y *= num8;
								vector.z *= num8;
								vector2.x *= num9;
								vector2.y *= num9;
								vector2.z *= num9;
								base.SetVtxPos(num2, ref x, ref vector, ref vector2);
							}
							rymFXParticle2Base.SetVtxUV(m_uvs, num2, ref uv_scale, ref uv_pos);
							if (flag2)
							{
								rymFXParticle2Base.SetVtxColor(m_colors, num2, ref color);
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

		// Token: 0x02000075 RID: 117
		private class Ptcl
		{
			// Token: 0x04000230 RID: 560
			public float frame = float.MaxValue;

			// Token: 0x04000239 RID: 569
			public Vector3 pos;

			// Token: 0x0400023A RID: 570
			public Vector3 init_pos;

			// Token: 0x0400023B RID: 571
			public float life;

			// Token: 0x0400023C RID: 572
			public Vector3 speed;

			// Token: 0x0400023D RID: 573
			public Quaternion rot;

			// Token: 0x0400023E RID: 574
			public float scale_x;

			// Token: 0x0400023F RID: 575
			public float scale_y;

			// Token: 0x04000240 RID: 576
			public uint unique;

			// Token: 0x04000241 RID: 577
			public Vector3 fv0;

			// Token: 0x04000242 RID: 578
			public Vector3 fv1;
		}

		// Token: 0x02000076 RID: 118
		private class Block
		{
			// Token: 0x0600023C RID: 572 RVA: 0x00007DCC File Offset: 0x00005FCC
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble01_km05_a02p0.Ptcl();
				}
			}

			// Token: 0x04000243 RID: 579
			public int use_count;

			// Token: 0x04000244 RID: 580
			public int idx_top;

			// Token: 0x04000245 RID: 581
			public EeL_btl_crumble01_km05_a02p0.Ptcl[] ptcls = new EeL_btl_crumble01_km05_a02p0.Ptcl[16];
		}
	}
}
