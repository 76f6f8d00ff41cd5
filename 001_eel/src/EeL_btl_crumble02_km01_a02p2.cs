using UnityEngine;
using rhyme;
namespace eel
{
	/// <summary>
	/// Dust layer: flakes start in a 5 by 2 rectangle and drift down and back along one shared
	/// direction.
	/// </summary>
	internal class EeL_btl_crumble02_km01_a02p2 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km01_a02p2()
			: base(2)
		{
		}
		public override void Init()
		{
			this.m_max_ptcl_num = 30u;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 2; i++)
			{
				// Same block layout as the debris layer: block 1 begins at vertex 64.
				this.m_blocks[i] = new EeL_btl_crumble02_km01_a02p2.Block(i * 16 << 2);
			}
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			this.Emit(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}
		private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float num = cur_frame - this.m_plug.start;
			bool flag = this.m_plug.IsEnable(cur_frame);
			if (flag)
			{
				if (base.CanEmit())
				{
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 position = this.m_plug.transform.position;
						// Each iteration adds 2 to m_emit_frame, so one batch of two flakes is
						// emitted per two frames elapsed, including catch-up after a long frame.
						while (this.m_emit_frame <= 0f)
						{
							float frame_num = num;
							float num2 = frame_num / this.m_plug.frame_num;
							for (int i = 2; i > 0; i--)
							{
								float num3 = -this.m_emit_frame;
								float num4 = 45f + this.m_rand.GetFloatSymmetry(15f);
								// Flakes whose lag already exceeds their 30 to 60 frame life are
								// never spawned.
								if (num3 <= num4)
								{
									EeL_btl_crumble02_km01_a02p2.Ptcl ptcl = null;
									int num5 = this.m_find_x;
									int num6 = this.m_find_y;
									// Free slots are marked by float.MaxValue; after 32 failed
									// checks the flake is dropped.
									for (int j = 32; j > 0; )
									{
										EeL_btl_crumble02_km01_a02p2.Block block = this.m_blocks[num6];
										while (num5 < 16)
										{
											if (block.ptcls[num5].frame == 3.40282347E+38f)
											{
												ptcl = block.ptcls[num5];
												block.use_count++;
												this.m_active_num++;
												this.m_find_x = num5 + 1;
												this.m_find_y = num6;
												j = 0;
												break;
											}
											else
											{
												num5++;
												j--;
											}
										}
										num5 = 0;
										if (++num6 >= 2)
										{
											num6 = 0;
										}
									}
									this.m_find_x = num5;
									this.m_find_y = num6;
									if (ptcl != null)
									{
										ptcl.life = num4;
										// Negative frame marks a newborn; the update converts it
										// to the lag it was born with.
										ptcl.frame = -num3;
										ptcl.init_pos = position;
										ptcl.pos.x = this.m_rand.GetFloatSymmetry(2.5f);
										ptcl.pos.y = this.m_rand.GetFloatSymmetry(1f);
										ptcl.pos.z = 0f;
										float z = 1.57079637f + this.m_rand.GetFloatSymmetry(4.712389f);
										rymUtil.QuaternionZXY(out ptcl.rot, z, 0f, 0f);
										ptcl.speed.x = 0f;
										ptcl.speed.y = -0.5f;
										// Unit vector 30 degrees below horizontal heading into
										// negative z, then jittered by up to 15 degrees per axis.
										ptcl.speed.z = -0.8660254f;
										rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.2617994f), this.m_rand.GetFloatSymmetry(0.2617994f), this.m_rand.GetFloatSymmetry(0.2617994f));
										float num7 = this.m_rand.GetFloatSymmetry(0.25f);
										float scale_x = 2f + num7;
										float scale_y = 2f + num7;
										ptcl.scale_x = scale_x;
										ptcl.scale_y = scale_y;
										ptcl.unique = this.m_rand.GetUIntMax();
										// w0 is the starting speed (0.05 to 0.15 per frame) and w1
										// the final speed, reached by ease-out.
										ptcl.w0 = 0.1f + this.m_rand.GetFloatSymmetry(0.05f);
										ptcl.w1 = 0f;
									}
								}
							}
							this.m_emit_frame += 2f;
						}
					}
				}
			}
			this.UpdatePtcl(elapsed_frame);
		}
		private void UpdatePtcl(float elapsed_frame)
		{
			Vector3 vector;
			Vector3 vector2;
			Vector3 vector3;
			Vector3 vector5;
			Vector3 vector6;
			Quaternion quaternion2;
			rymMatrix3x3 rymMatrix3x;
			bool trs = base.GetTRS(out vector, out quaternion2, out vector2, out rymMatrix3x, out vector3, out vector5, out vector6);
			bool flag = elapsed_frame > 0f;
			Vector2 a = new Vector2(0f, 0f);
			Vector2 a2 = new Vector2(1f, 1f);
			Vector2 rhs = default(Vector2);
			Vector2 vector4 = default(Vector2);
			Color color = this.m_plug.real_color;
			Color color2 = default(Color);
			this.m_update_color = true;
			color2.r = color.r * 0.502935f;
			color2.g = color.g * 0.502935f;
			color2.b = color.b * 0.491194f;
			bool flag2 = this.m_plug.update_color || this.m_update_color;
			Quaternion rot2VecBB = default(Quaternion);
			Vector3 scale = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble02_km01_a02p2.Block[] array = this.m_blocks;
			for (int i = 0; i < array.Length; i++)
			{
				EeL_btl_crumble02_km01_a02p2.Block block = array[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble02_km01_a02p2.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.40282347E+38f)
						{
							int num = block.idx_top + (j << 2);
							float num2;
							float num3;
							float frame;
							if (flag)
							{
								if (ptcl.frame >= 0f)
								{
									num3 = elapsed_frame;
									ptcl.frame += num3;
								}
								else
								{
									// A newborn moves by its whole lag on its first update,
									// keeping late-spawned flakes in step with earlier ones.
									num3 = -ptcl.frame;
									ptcl.frame = num3;
								}
								if (ptcl.frame > ptcl.life)
								{
									base.ClearVtx(num);
									ptcl.frame = 3.40282347E+38f;
									block.use_count--;
									this.m_active_num--;
									if (--use_count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									frame = ptcl.frame;
									num2 = frame / ptcl.life;
									float num4 = num2;
									num4 = -num4 * (num4 - 2f);
									// Speed eases out from w0 to w1 with 1 - (1-t)^2, so flakes
									// slow to a stop at end of life.
									float num5 = ptcl.w0 + (ptcl.w1 - ptcl.w0) * num4;
									num3 = num5 * num3;
									ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * num3;
									ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * num3;
									ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * num3;
								}
							}
							else
							{
								frame = ptcl.frame;
								num2 = frame / ptcl.life;
							}
							rot2VecBB = ptcl.rot;
							float num6 = num2;
							float num7;
							float num8;
							// Scale halves over the first 10% of life, then returns to full by the
							// end.
							if (num6 < 0.1f)
							{
								num6 *= 10f;
								num8 = 1f + -0.5f * num6;
								num7 = 1f + -0.5f * num6;
							}
							else
							{
								num6 = (num6 - 0.1f) * 1.11111116f;
								num8 = 0.5f + 0.5f * num6;
								num7 = 0.5f + 0.5f * num6;
							}
							scale.x = ptcl.scale_x * num8;
							scale.y = ptcl.scale_y * num7;
							float num9;
							float num10 = num2;
							// Fades in over the first 20% of life and out linearly to 0 at the
							// end.
							if (num10 < 0.2f)
							{
								num10 *= 5f;
								num9 = num10;
							}
							else
							{
								num10 = (num10 - 0.2f) * 1.25f;
								num9 = 1f - num10;
							}
							color2.a = color.a * num9;
							if ((ptcl.unique & 65536u) == 0u)
							{
								rhs.x = a2.x;
								vector4.x = a.x;
							}
							else
							{
								rhs.x = a.x;
								vector4.x = a2.x;
							}
							if ((ptcl.unique & 131072u) == 0u)
							{
								rhs.y = a2.y;
								vector4.y = a.y;
							}
							else
							{
								rhs.y = a.y;
								vector4.y = a2.y;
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
							// Positions stay object-local; the translation is added and removed
							// around the billboard orientation step.
							rymMatrix3x.GetRotate(out vector3, ref vector3);
							vector3.x += vector.x;
							vector3.y += vector.y;
							vector3.z += vector.z;
							base.Rot2VecBB(out vector5, out vector6, ref rot2VecBB);
							vector3.x -= vector.x;
							vector3.y -= vector.y;
							vector3.z -= vector.z;
							float num11 = scale.x * vector2.x;
							float num12 = scale.y * vector2.y;
							vector5.x *= num11;
							vector5.y *= num11;
							vector5.z *= num11;
							vector6.x *= num12;
							vector6.y *= num12;
							vector6.z *= num12;
							base.SetVtxPos(num, ref vector3, ref vector5, ref vector6);
							rymFXParticle2Base.SetVtxUV(uvs, num, ref rhs, ref vector4);
							if (flag2)
							{
								rymFXParticle2Base.SetVtxColor(colors, num, ref color2);
							}
							else
							{
								rymFXParticle2Base.SetVtxAlpha(colors, num, ref color2);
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
		private EeL_btl_crumble02_km01_a02p2.Block[] m_blocks = new EeL_btl_crumble02_km01_a02p2.Block[2];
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
			public float w0;
			public float w1;
			public float frame = 3.40282347E+38f;
		}
		private class Block
		{
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble02_km01_a02p2.Ptcl();
				}
			}
			public int use_count;
			public int idx_top;
			public EeL_btl_crumble02_km01_a02p2.Ptcl[] ptcls = new EeL_btl_crumble02_km01_a02p2.Ptcl[16];
		}
	}
}
