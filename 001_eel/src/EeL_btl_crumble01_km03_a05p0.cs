using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using rhyme;

namespace eel
{
	/// <summary>
	/// Emits up to four large fragments every two frames; each grows back after a brief shrink
	/// while its alpha rises then falls.
	/// </summary>
	internal class EeL_btl_crumble01_km03_a05p0 : rymFXParticle2Base
	{
		/// <summary>
		/// Four blocks of 16 slots give 64 quads, matching InitMesh(64); block i starts at vertex i
		/// * 64, four vertices per slot.
		/// </summary>
		private EeL_btl_crumble01_km03_a05p0.Block[] m_blocks = new EeL_btl_crumble01_km03_a05p0.Block[4];

		public EeL_btl_crumble01_km03_a05p0() : base(0)
		{
		}

		public override void Init()
		{
			// Cap on live particles; below the 64 slots the blocks hold.
			this.m_max_ptcl_num = 60U;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(64, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 4; i++)
			{
				this.m_blocks[i] = new EeL_btl_crumble01_km03_a05p0.Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			this.Update_Local(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}

		private void Update_Local(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float num = cur_frame - this.m_plug.start;
			bool flag = this.m_plug.IsEnable(cur_frame);
			if (flag && base.CanEmit())
			{
				// Several emissions can fall due in one long frame; the loop below catches up
				// every two frames, and the overshoot becomes a negative start frame for each
				// particle.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					while (this.m_emit_frame <= 0f)
					{
						float num2 = num;
						float num3 = num2 / this.m_plug.frame_num;
						// Up to four particles per emission tick.
						int num4 = 4;
						float num5 = -this.m_emit_frame;
						for (; num4 > 0; num4--)
						{
							float num6 = 45f + this.m_rand.GetFloatSymmetry(15f);
							// A particle whose lifetime already passed during the catch-up is
							// skipped instead of spawned dead.
							if (num5 <= num6)
							{
								EeL_btl_crumble01_km03_a05p0.Ptcl ptcl = null;
								int num7 = this.m_find_x;
								int num8 = this.m_find_y;
								int num9 = 64;
								// Scans at most all 64 slots once, wrapping from the last block to
								// block 0 and resuming where the last search stopped.
								while (num9 > 0)
								{
									EeL_btl_crumble01_km03_a05p0.Block block = this.m_blocks[num8];
									while (num7 < 16)
									{
										// float.MaxValue in frame marks a free slot; every Ptcl
										// starts in that state.
										if (block.ptcls[num7].frame == 3.402823E+38f)
										{
											ptcl = block.ptcls[num7];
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
									if (num8 >= 4)
									{
										num8 = 0;
									}
								}
								// Stores where the scan stopped, so a full pool makes the next
								// search start past the checked slots.
								this.m_find_x = num7;
								this.m_find_y = num8;
								if (ptcl == null)
								{
									// No free slot: the particle is dropped.
									continue;
								}
								ptcl.life = num6;
								// A negative frame carries the catch-up offset; Update_Ptcl flips
								// it positive on its first update.
								ptcl.frame = -num5;
								ptcl.init_pos = position;
								float y;
								float z;
								rymSinCos.Get(this.m_rand.GetFloat(3.14159274f), out y, out z);
								// The square root of a uniform value spreads points evenly over a
								// disc rather than crowding the centre.
								float num10 = rymUtil.FastSqrt(this.m_rand.GetFloat());
								ptcl.pos.x = 0.1f * num10 * y;
								ptcl.pos.y = num10 * z;
								num10 *= 1.57079637f;
								float num11;
								float num12;
								rymSinCos.Get(num10, out num11, out num12);
								// 1 - r² with the sign of r pushes z toward ±1, so fragments start
								// near the front or back.
								num10 = this.m_rand.GetFloatSymmetry();
								if (num10 >= 0f)
								{
									num10 = 1f - num10 * num10;
								}
								else
								{
									num10 = -1f + num10 * num10;
								}
								ptcl.pos.z = 4f * num10 * rymUtil.FastSqrt(num12);
								float z2 = 1.57079637f + this.m_rand.GetFloatSymmetry(4.712389f);
								rymUtil.QuaternionZXY(out ptcl.rot, z2, 0f, 0f);
								// Initial direction is outward from the spawn point, then jittered
								// by up to ±30° on each axis.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f));
								float num13;
								float num14;
								float floatSymmetry = this.m_rand.GetFloatSymmetry(0.5f);
								num13 = 2f + floatSymmetry;
								num14 = 2f + floatSymmetry;
								ptcl.scale_x = num13;
								ptcl.scale_y = num14;
								ptcl.unique = this.m_rand.GetUIntMax();
							}
						}
						// One emission every two frames.
						this.m_emit_frame += 2f;
					}
				}
			}
			this.Update_Ptcl(elapsed_frame);
		}

		private void Update_Ptcl(float elapsed_frame)
		{
			Vector3 vector;
			Vector3 vector2;
			Vector3 vector3;
			Vector3 vector4;
			Vector3 vector5;
			Quaternion quaternion;
			rymMatrix3x3 rymMatrix3x;
			bool trs = base.GetTRS(out vector, out quaternion, out vector2, out rymMatrix3x, out vector3, out vector4, out vector5);
			// With zero elapsed time particles neither age nor move; only vertices are rebuilt.
			bool flag = elapsed_frame > 0f;
			Vector2 vector6 = new Vector2(0f, 0f);
			Vector2 vector7 = new Vector2(1f, 1f);
			Vector2 v = new Vector2();
			Vector2 v2 = new Vector2();
			Color color = this.m_plug.real_color;
			Color color2 = new Color();
			// Forced on so the tinted colour is written every frame, not just the alpha.
			this.m_update_color = true;
			color2.r = color.r * 0.502935f;
			color2.g = color.g * 0.502935f;
			color2.b = color.b * 0.491194f;
			bool flag2 = this.m_plug.update_color || this.m_update_color;
			Quaternion q = new Quaternion();
			Vector3 scale = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble01_km03_a05p0.Block[] blocks = this.m_blocks;
			int i = 0;
			while (i < blocks.Length)
			{
				EeL_btl_crumble01_km03_a05p0.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int num = block.use_count;
					// Walks slots from last to first and stops once all use_count live particles
					// are seen.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km03_a05p0.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.402823E+38f)
						{
							int idx_vert = block.idx_top + (j << 2);
							float num2;
							float num3;
							float num4;
							if (flag)
							{
								if (ptcl.frame >= 0f)
								{
									num3 = elapsed_frame;
									ptcl.frame += num3;
								}
								else
								{
									// First update after spawn: the negative catch-up offset
									// becomes the elapsed age.
									num3 = -ptcl.frame;
									ptcl.frame = num3;
								}
								if (ptcl.frame > ptcl.life)
								{
									// Expired particle: its quad is cleared and the slot freed.
									base.ClearVtx(idx_vert);
									ptcl.frame = 3.402823E+38f;
									block.use_count--;
									this.m_active_num--;
									num--;
									if (num == 0)
									{
										break;
									}
									continue;
								}
								num4 = ptcl.frame;
								num2 = num4 / ptcl.life;
								float num5 = num2;
								// Ease-out t(2 - t) runs 0 to 1, so speed goes from 0.04 to 0 over
								// the lifetime.
								num5 = -num5 * (num5 - 2f);
								num5 = 0.04f + -0.04f * num5;
								num3 = num5 * num3;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * num3;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * num3;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * num3;
							}
							else
							{
								num4 = ptcl.frame;
								num2 = num4 / ptcl.life;
							}
							q = ptcl.rot;
							float num9;
							float num10;
							float num6 = num2;
							// Scale drops from 1 to 0.5 in the first 10% of life, then grows back
							// to 1 by the end; for example t = 0.55 gives 0.75.
							if (num6 < 0.1f)
							{
								num6 *= 10f;
								float num7 = 1f + -0.5f * num6;
								float num8 = 1f + -0.5f * num6;
								num9 = num7;
								num10 = num8;
							}
							else
							{
								num6 = (num6 - 0.1f) * 1.11111116f;
								float num7 = 0.5f + 0.5f * num6;
								float num8 = 0.5f + 0.5f * num6;
								num9 = num7;
								num10 = num8;
							}
							scale.x = ptcl.scale_x * num9;
							scale.y = ptcl.scale_y * num10;
							float num11;
							float num12 = num2;
							// Alpha fades in over the first 20% of life and out over the rest; t =
							// 0.6 gives 0.5.
							if (num12 < 0.2f)
							{
								num12 *= 5f;
								num11 = num12;
							}
							else
							{
								num12 = (num12 - 0.2f) * 1.25f;
								num11 = 1f - num12;
							}
							color2.a = color.a * num11;
							// Two random bits flip the texture horizontally and vertically so
							// fragments look less alike.
							if ((ptcl.unique & 65536U) == 0U)
							{
								v.x = vector7.x;
								v2.x = vector6.x;
							}
							else
							{
								v.x = vector6.x;
								v2.x = vector7.x;
							}
							if ((ptcl.unique & 131072U) == 0U)
							{
								v.y = vector7.y;
								v2.y = vector6.y;
							}
							else
							{
								v.y = vector6.y;
								v2.y = vector7.y;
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
							// Quad axes come from the particle's rotation before the offset is
							// removed again.
							base.Rot2VecBB(out vector4, out vector5, ref q);
							vector3.x = vector3.x - vector.x;
							vector3.y = vector3.y - vector.y;
							vector3.z = vector3.z - vector.z;
							float num13 = scale.x * vector2.x;
							float num14 = scale.y * vector2.y;
							vector4.x = vector4.x * num13;
							vector4.y = vector4.y * num13;
							vector4.z = vector4.z * num13;
							vector5.x = vector5.x * num14;
							vector5.y = vector5.y * num14;
							vector5.z = vector5.z * num14;
							base.SetVtxPos(idx_vert, ref vector3, ref vector4, ref vector5);
							rymFXParticle2Base.SetVtxUV(uvs, idx_vert, ref v, ref v2);
							if (flag2)
							{
								rymFXParticle2Base.SetVtxColor(colors, idx_vert, ref color2);
							}
							else
							{
								rymFXParticle2Base.SetVtxAlpha(colors, idx_vert, ref color2);
							}
							num--;
							if (num == 0)
							{
								break;
							}
						}
					}
				}
				i++;
			}
		}

		private class Block
		{
			public int use_count;

			public int idx_top;

			public EeL_btl_crumble01_km03_a05p0.Ptcl[] ptcls = new EeL_btl_crumble01_km03_a05p0.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble01_km03_a05p0.Ptcl();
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

			public float frame = 3.402823E+38f;
		}
	}
}
