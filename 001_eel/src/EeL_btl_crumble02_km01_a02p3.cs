using UnityEngine;
using rhyme;
namespace eel
{
	/// <summary>
	/// Small chips: fall under an accelerating downward term while spinning, with no fading.
	/// </summary>
	internal class EeL_btl_crumble02_km01_a02p3 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km01_a02p3()
			: base(3)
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
			base.InitMesh(32, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 2; i++)
			{
				this.m_blocks[i] = new EeL_btl_crumble02_km01_a02p3.Block(i * 16 << 2);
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
						while (this.m_emit_frame <= 0f)
						{
							float frame_num = num;
							float num2 = frame_num / this.m_plug.frame_num;
							float num3 = -this.m_emit_frame;
							// One chip per batch, living 60 to 120 frames; chips already past
							// their life at spawn are skipped.
							float num4 = 90f + this.m_rand.GetFloatSymmetry(30f);
							if (num3 <= num4)
							{
								EeL_btl_crumble02_km01_a02p3.Ptcl ptcl = null;
								int num5 = this.m_find_x;
								int num6 = this.m_find_y;
								// Round-robin search for a float.MaxValue slot; after 32 failures
								// nothing is spawned.
								for (int i = 32; i > 0; )
								{
									EeL_btl_crumble02_km01_a02p3.Block block = this.m_blocks[num6];
									while (num5 < 16)
									{
										if (block.ptcls[num5].frame == 3.40282347E+38f)
										{
											ptcl = block.ptcls[num5];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = num5 + 1;
											this.m_find_y = num6;
											i = 0;
											break;
										}
										else
										{
											num5++;
											i--;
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
									ptcl.frame = -num3;
									ptcl.init_pos = position;
									ptcl.pos.x = this.m_rand.GetFloatSymmetry(2f);
									ptcl.pos.y = this.m_rand.GetFloatSymmetry(0.5f);
									ptcl.pos.z = 0f;
									float z = this.m_rand.GetFloatSymmetry(6.28318548f);
									rymUtil.QuaternionZXY(out ptcl.rot, z, 0f, 0f);
									ptcl.speed.x = 0f;
									ptcl.speed.y = -0.173648179f;
									ptcl.speed.z = -0.9848078f;
									// Direction is 10 degrees below horizontal into negative z,
									// jittered by up to 10 degrees per axis.
									rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.174532935f), this.m_rand.GetFloatSymmetry(0.174532935f), this.m_rand.GetFloatSymmetry(0.174532935f));
									float scale_x = 0.25f + this.m_rand.GetFloatSymmetry(0.1f);
									float scale_y = 0.25f + this.m_rand.GetFloatSymmetry(0.1f);
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
									ptcl.unique = this.m_rand.GetUIntMax();
									// Speed eases in from w0 (0.09 to 0.15) toward w1 (0.03 to
									// 0.05) following t squared.
									ptcl.w0 = 0.12f + this.m_rand.GetFloatSymmetry(0.03f);
									ptcl.w1 = 0.04f + this.m_rand.GetFloatSymmetry(0.01f);
									ptcl.w2 = 0f;
									// w3 is the total extra spin over the life, up to half a turn
									// either way; w2 is the start angle, 0.
									ptcl.w3 = this.m_rand.GetFloatSymmetry(3.14159274f);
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
			// Alpha is never faded in this layer; only the base colour tint is applied.
			Color color = new Color(this.m_plug.real_color.r * 0.502935f, this.m_plug.real_color.g * 0.502935f, this.m_plug.real_color.b * 0.502935f, this.m_plug.real_color.a);
			bool flag2 = this.m_plug.update_color || this.m_update_color;
			Quaternion rot2VecBB = default(Quaternion);
			Vector3 scale = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble02_km01_a02p3.Block[] array = this.m_blocks;
			for (int i = 0; i < array.Length; i++)
			{
				EeL_btl_crumble02_km01_a02p3.Block block = array[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble02_km01_a02p3.Ptcl ptcl = block.ptcls[j];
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
									num4 *= num4;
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
							float num6 = num2;
							// Spin angle grows linearly with age and is combined with the fixed
							// random start rotation.
							float num7 = ptcl.w2 + (ptcl.w3 - ptcl.w2) * num6;
							rymUtil.QuaternionZXY(out rot2VecBB, num7, 0f, 0f);
							rymUtil.QuaternionMul(ref rot2VecBB, ref ptcl.rot);
							float num8 = num2;
							// Scale shrinks to 40% by end of life along t squared.
							num8 *= num8;
							float num9 = 1f + -0.6f * num8;
							float num10 = 1f + -0.6f * num8;
							scale.x = ptcl.scale_x * num9;
							scale.y = ptcl.scale_y * num10;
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
							rymMatrix3x.GetRotate(out vector3, ref vector3);
							vector3.x += vector.x;
							vector3.y += vector.y;
							vector3.z += vector.z;
							float frame2 = ptcl.frame;
							// Triangular sum frame*(frame+1)/2 gives a constant-acceleration drop,
							// e.g. 0.002 * 1830 = 3.66 units at frame 60.
							float num11 = frame2 * 0.5f * (frame2 + 1f);
							vector3.y += num11 * -0.002f;
							base.Rot2VecBB(out vector5, out vector6, ref rot2VecBB);
							vector3.x -= vector.x;
							vector3.y -= vector.y;
							vector3.z -= vector.z;
							float num12 = scale.x * vector2.x;
							float num13 = scale.y * vector2.y;
							vector5.x *= num12;
							vector5.y *= num12;
							vector5.z *= num12;
							vector6.x *= num13;
							vector6.y *= num13;
							vector6.z *= num13;
							base.SetVtxPos(num, ref vector3, ref vector5, ref vector6);
							rymFXParticle2Base.SetVtxUV(uvs, num, ref rhs, ref vector4);
							// Colour is rewritten only when colour updates are flagged; otherwise
							// the mesh keeps its colours from InitMesh.
							if (flag2)
							{
								rymFXParticle2Base.SetVtxColor(colors, num, ref color);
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
		private EeL_btl_crumble02_km01_a02p3.Block[] m_blocks = new EeL_btl_crumble02_km01_a02p3.Block[2];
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
			public float w2;
			public float w3;
			public float frame = 3.40282347E+38f;
		}
		private class Block
		{
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble02_km01_a02p3.Ptcl();
				}
			}
			public int use_count;
			public int idx_top;
			public EeL_btl_crumble02_km01_a02p3.Ptcl[] ptcls = new EeL_btl_crumble02_km01_a02p3.Ptcl[16];
		}
	}
}
