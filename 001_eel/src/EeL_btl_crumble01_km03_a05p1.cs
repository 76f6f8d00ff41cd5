using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using rhyme;

namespace eel
{
	/// <summary>
	/// Emits up to six small chips every two frames that drift outward, fall under constant gravity
	/// and shrink toward 20% size.
	/// </summary>
	internal class EeL_btl_crumble01_km03_a05p1 : rymFXParticle2Base
	{
		/// <summary>
		/// Six blocks of 16 slots give 96 quads; block i starts at vertex i * 64, four vertices per
		/// slot.
		/// </summary>
		private EeL_btl_crumble01_km03_a05p1.Block[] m_blocks = new EeL_btl_crumble01_km03_a05p1.Block[6];

		public EeL_btl_crumble01_km03_a05p1() : base(1)
		{
		}

		public override void Init()
		{
			// Cap on live particles; below the 96 slots the blocks hold.
			this.m_max_ptcl_num = 90U;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(96, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 6; i++)
			{
				this.m_blocks[i] = new EeL_btl_crumble01_km03_a05p1.Block(i * 64);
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
				// Several emissions can fall due in one long frame; the loop catches up, and the
				// overshoot becomes each particle's negative start frame.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					Quaternion rotation = this.m_plug.transform.rotation;
					rymMatrix3x3 rymMatrix3x = new rymMatrix3x3();
					rymMatrix3x.FromQuaternion(ref rotation);
					Vector3 lossyScale = this.m_plug.transform.lossyScale;
					// Unit scale is marked with float.MaxValue in x so the per-axis scaling of fv0
					// and fv1 below is skipped.
					if (Mathf.Abs(1f - lossyScale.x) < 1E-06f && Mathf.Abs(1f - lossyScale.y) < 1E-06f && Mathf.Abs(1f - lossyScale.z) < 1E-06f)
					{
						lossyScale.x = 3.402823E+38f;
					}
					while (this.m_emit_frame <= 0f)
					{
						float num2 = num;
						float num3 = num2 / this.m_plug.frame_num;
						int num4 = 6;
						float num5 = -this.m_emit_frame;
						for (; num4 > 0; num4--)
						{
							float num6 = 45f + this.m_rand.GetFloatSymmetry(15f);
							// A particle whose lifetime already passed during the catch-up is
							// skipped.
							if (num5 <= num6)
							{
								EeL_btl_crumble01_km03_a05p1.Ptcl ptcl = null;
								int num7 = this.m_find_x;
								int num8 = this.m_find_y;
								int num9 = 96;
								// Scans at most all 96 slots once, wrapping after block 5 and
								// resuming where the last search stopped.
								while (num9 > 0)
								{
									EeL_btl_crumble01_km03_a05p1.Block block = this.m_blocks[num8];
									while (num7 < 16)
									{
										// float.MaxValue in frame marks a free slot.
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
									if (num8 >= 6)
									{
										num8 = 0;
									}
								}
								this.m_find_x = num7;
								this.m_find_y = num8;
								if (ptcl == null)
								{
									// No free slot: the particle is dropped.
									continue;
								}
								ptcl.life = num6;
								ptcl.frame = -num5;
								ptcl.init_pos = position;
								// fv0 is a constant drift and fv1 a per-frame acceleration, both
								// in the emitter's world orientation at spawn.
								rymMatrix3x.GetRotate(out ptcl.fv0, 0f, 0.04f, -0.04f);
								if (lossyScale.x != 3.402823E+38f)
								{
									ptcl.fv0.x = ptcl.fv0.x * lossyScale.x;
									ptcl.fv0.y = ptcl.fv0.y * lossyScale.y;
									ptcl.fv0.z = ptcl.fv0.z * lossyScale.z;
								}
								rymMatrix3x.GetRotate(out ptcl.fv1, 0f, -0.002f, 0f);
								if (lossyScale.x != 3.402823E+38f)
								{
									ptcl.fv1.x = ptcl.fv1.x * lossyScale.x;
									ptcl.fv1.y = ptcl.fv1.y * lossyScale.y;
									ptcl.fv1.z = ptcl.fv1.z * lossyScale.z;
								}
								// Chips spawn on a flat 7.5 by 2 rectangle.
								ptcl.pos.x = this.m_rand.GetFloatSymmetry(3.75f);
								ptcl.pos.y = this.m_rand.GetFloatSymmetry(1f);
								ptcl.pos.z = 0f;
								float z = this.m_rand.GetFloatSymmetry(6.28318548f);
								rymUtil.QuaternionZXY(out ptcl.rot, z, 0f, 0f);
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f));
								float num10 = 0.25f + this.m_rand.GetFloatSymmetry(0.125f);
								float num11 = 0.25f + this.m_rand.GetFloatSymmetry(0.125f);
								ptcl.scale_x = num10;
								ptcl.scale_y = num11;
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
			bool flag = elapsed_frame > 0f;
			Vector2 vector6 = new Vector2(0f, 0f);
			Vector2 vector7 = new Vector2(1f, 1f);
			Vector2 v = new Vector2();
			Vector2 v2 = new Vector2();
			Color color = new Color(this.m_plug.real_color.r * 0.502935f, this.m_plug.real_color.g * 0.502935f, this.m_plug.real_color.b * 0.502935f, this.m_plug.real_color.a);
			bool flag2 = this.m_plug.update_color || this.m_update_color;
			Quaternion q = new Quaternion();
			Vector3 scale = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble01_km03_a05p1.Block[] blocks = this.m_blocks;
			int i = 0;
			while (i < blocks.Length)
			{
				EeL_btl_crumble01_km03_a05p1.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int num = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km03_a05p1.Ptcl ptcl = block.ptcls[j];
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
									// First update after spawn turns the negative catch-up offset
									// into the age.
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
								// Constant outward speed of 0.04 per frame, unlike the easing in
								// the fragment effect.
								float num5 = 0.04f * num3;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * num5;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * num5;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * num5;
							}
							else
							{
								num4 = ptcl.frame;
								num2 = num4 / ptcl.life;
							}
							q = ptcl.rot;
							float num6 = num2;
							// Scale falls with t² from 1 to 0.2; at t = 0.5 it is 0.8.
							num6 *= num6;
							float num7 = 1f + -0.8f * num6;
							float num8 = 1f + -0.8f * num6;
							scale.x = ptcl.scale_x * num7;
							scale.y = ptcl.scale_y * num8;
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
							// Drift adds frame * fv0.
							vector3.x = vector3.x + ptcl.frame * ptcl.fv0.x;
							vector3.y = vector3.y + ptcl.frame * ptcl.fv0.y;
							vector3.z = vector3.z + ptcl.frame * ptcl.fv0.z;
							// Summing the acceleration frame by frame gives f(f+1)/2 * fv1; at
							// frame 10 that is 55 * fv1.
							float num9 = ptcl.frame * 0.5f * (ptcl.frame + 1f);
							vector3.x = vector3.x + num9 * ptcl.fv1.x;
							vector3.y = vector3.y + num9 * ptcl.fv1.y;
							vector3.z = vector3.z + num9 * ptcl.fv1.z;
							base.Rot2VecBB(out vector4, out vector5, ref q);
							vector3.x = vector3.x - vector.x;
							vector3.y = vector3.y - vector.y;
							vector3.z = vector3.z - vector.z;
							float num10 = scale.x * vector2.x;
							float num11 = scale.y * vector2.y;
							vector4.x = vector4.x * num10;
							vector4.y = vector4.y * num10;
							vector4.z = vector4.z * num10;
							vector5.x = vector5.x * num11;
							vector5.y = vector5.y * num11;
							vector5.z = vector5.z * num11;
							base.SetVtxPos(idx_vert, ref vector3, ref vector4, ref vector5);
							rymFXParticle2Base.SetVtxUV(uvs, idx_vert, ref v, ref v2);
							// Only the colour is written when it changes; the alpha stays as
							// InitMesh set it.
							if (flag2)
							{
								rymFXParticle2Base.SetVtxColor(colors, idx_vert, ref color);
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

			public EeL_btl_crumble01_km03_a05p1.Ptcl[] ptcls = new EeL_btl_crumble01_km03_a05p1.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble01_km03_a05p1.Ptcl();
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

			public Vector3 fv0;

			public Vector3 fv1;

			public float frame = 3.402823E+38f;
		}
	}
}
