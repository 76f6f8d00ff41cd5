using rhyme;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_range_tornado_01p0 : rymFXParticle2Base
	{
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public uint unique;
			public float frame = 3.40282347E+38f;
		}

		private class Block
		{
			public int use_count;
			public int idx_top;
			public EeL_btl_range_tornado_01p0.Ptcl[] ptcls = new EeL_btl_range_tornado_01p0.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_range_tornado_01p0.Ptcl();
				}
			}
		}

		private EeL_btl_range_tornado_01p0.Block[] m_blocks = new EeL_btl_range_tornado_01p0.Block[1];

		public EeL_btl_range_tornado_01p0() : base(0)
		{
		}

		public override void Init()
		{
			// Only one particle lives at a time: it lasts 60 frames and a new one is due every 90.
			this.m_max_ptcl_num = 1u;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				// idx_top is the block's first vertex: 16 slots times 4 vertices = 64 per block.
				this.m_blocks[i] = new EeL_btl_range_tornado_01p0.Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			// The vertex and UV arrays are pushed to the mesh every frame after P rewrites them.
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}

		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float fxCurFrame = cur_frame - this.m_plug.start;
			bool flag = this.m_plug.IsEnable(cur_frame);
			if (flag && base.CanEmit())
			{
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					while (this.m_emit_frame <= 0f)
					{
						float cur = fxCurFrame;
						float num = cur / this.m_plug.frame_num;
						float num2 = -this.m_emit_frame;
						// A particle emitted more than 60 frames late would already be dead, so it
						// is skipped.
						bool flag2 = num2 <= 60f;
						if (flag2)
						{
							EeL_btl_range_tornado_01p0.Ptcl ptcl = null;
							int i = this.m_find_x;
							int num3 = this.m_find_y;
							int num4 = 16;
							for (;;)
							{
								EeL_btl_range_tornado_01p0.Block block = this.m_blocks[num3];
								while (i < 16)
								{
									bool flag3 = block.ptcls[i].frame == 3.40282347E+38f;
									if (flag3)
									{
										ptcl = block.ptcls[i];
										block.use_count++;
										this.m_active_num++;
										this.m_find_x = i + 1;
										this.m_find_y = num3;
										num4 = 0;
										break;
									}
									i++;
									num4--;
								}
								i = 0;
								bool flag4 = ++num3 >= 1;
								if (flag4)
								{
									num3 = 0;
								}
								if (num4 <= 0)
								{
									break;
								}
							}
							this.m_find_x = i;
							this.m_find_y = num3;
							bool flag5 = ptcl == null;
							if (!flag5)
							{
								// A negative frame records how late the particle is. P turns it
								// positive on the next aging step.
								ptcl.frame = -num2;
								ptcl.init_pos = position;
								ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
								// Random bits from unique choose the UV flips for this particle's
								// whole life.
								ptcl.unique = this.m_rand.GetUIntMax();
							}
						}
						this.m_emit_frame += 90f;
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
			Quaternion rotation;
			rymMatrix3x3 rymMatrix3x;
			Vector3 vector4;
			Vector3 vector5;
			bool trs = base.GetTRS(out vector4, out rotation, out vector, out rymMatrix3x, out vector2, out vector5, out vector3);
			bool flag = elapsed_frame > 0f;
			Vector2 zero = new Vector2(0f, 0f);
			Vector2 one = new Vector2(1f, 1f);
			Vector2 zero2 = default(Vector2);
			Vector2 zero3 = default(Vector2);
			Color realColor = this.m_plug.real_color;
			Color color = default(Color);
			this.m_update_color = true;
			color.a = realColor.a;
			Vector3 right = Vector3.right;
			Vector3 forward = Vector3.forward;
			Vector3 vector6 = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_range_tornado_01p0.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_range_tornado_01p0.Block block = blocks[i];
				bool flag2 = block == null;
				if (flag2)
				{
					break;
				}
				bool flag3 = block.use_count > 0;
				if (flag3)
				{
					int use_count = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_range_tornado_01p0.Ptcl ptcl = block.ptcls[j];
						bool flag4 = ptcl.frame != 3.40282347E+38f;
						if (flag4)
						{
							// Four vertices per quad, so slot j starts at idx_top + 4*j.
							int num = block.idx_top + (j << 2);
							float num2;
							float frame;
							if (flag)
							{
								// A negative frame is a newly emitted particle. Negating it
								// applies its missed time in place of this step's elapsed time.
								bool flag5 = ptcl.frame >= 0f;
								if (flag5)
								{
									frame = elapsed_frame;
									ptcl.frame += frame;
								}
								else
								{
									frame = ptcl.frame;
									num2 = frame * -1f;
									ptcl.frame = num2;
								}
								bool flag6 = ptcl.frame > 60f;
								if (flag6)
								{
									// Expired quads are cleared so they stop drawing before the
									// slot is reused.
									base.ClearVtx(num);
									ptcl.frame = 3.40282347E+38f;
									block.use_count--;
									this.m_active_num--;
									bool flag7 = --use_count == 0;
									if (flag7)
									{
										break;
									}
									continue;
								}
								else
								{
									frame = ptcl.frame;
									// 0.016667 is about 1/60, mapping the 60-frame life onto 0..1.
									num2 = frame * 0.016667f;
								}
							}
							else
							{
								frame = ptcl.frame;
								num2 = frame * 0.016667f;
							}
							vector5 = right;
							vector3 = forward;
							float num3 = num2;
							// Ease-out: size grows from 3 at birth to 6 at death, e.g. 5.25 at
							// mid-life.
							num3 = -num3 * (num3 - 2f);
							float num4 = 0.5f + 0.5f * num3;
							float num5 = 0.5f + 0.5f * num3;
							vector6.x = 6f * num4;
							vector6.y = 6f * num5;
							float num6 = num2;
							num6 *= num6;
							// Colour fades as 0.252446*(1-t²): 0.19 at t=0.5 and 0 at the end.
							// Alpha stays at the plug's value.
							float num7 = 0.252446f + -0.252446f * num6;
							float num8 = 0.252446f + -0.252446f * num6;
							float num9 = 0.252446f + -0.252446f * num6;
							color.r = realColor.r * num7;
							color.g = realColor.g * num8;
							color.b = realColor.b * num9;
							// Bit 16 mirrors U and bit 17 mirrors V, giving four random
							// orientations.
							bool flag8 = (ptcl.unique & 65536u) == 0u;
							if (flag8)
							{
								zero2.x = one.x;
								zero3.x = zero.x;
							}
							else
							{
								zero2.x = zero.x;
								zero3.x = one.x;
							}
							bool flag9 = (ptcl.unique & 131072u) == 0u;
							if (flag9)
							{
								zero2.y = one.y;
								zero3.y = zero.y;
							}
							else
							{
								zero2.y = zero.y;
								zero3.y = one.y;
							}
							bool flag10 = trs;
							if (flag10)
							{
								vector2.x = ptcl.pos.x * vector.x;
								vector2.y = ptcl.pos.y * vector.y;
								vector2.z = ptcl.pos.z * vector.z;
							}
							else
							{
								vector2 = ptcl.pos;
							}
							rymMatrix3x.GetRotate(out vector2, ref vector2);
							base.Rot2Vec(ref vector5, ref vector3, ref rymMatrix3x);
							vector2.x = vector2.x + vector4.x;
							vector2.y = vector2.y + vector4.y;
							vector2.z = vector2.z + vector4.z;
							vector2.x = vector2.x - vector4.x;
							vector2.y = vector2.y - vector4.y;
							vector2.z = vector2.z - vector4.z;
							float num10 = vector6.x * vector.x;
							float num11 = vector6.y * vector.y;
							vector5.x = vector5.x * num10;
							vector5.y = vector5.y * num10;
							vector5.z = vector5.z * num10;
							vector3.x = vector3.x * num11;
							vector3.y = vector3.y * num11;
							vector3.z = vector3.z * num11;
							base.SetVtxPos(num, ref vector2, ref vector5, ref vector3);
							rymFXParticle2Base.SetVtxUV(uvs, num, ref zero2, ref zero3);
							rymFXParticle2Base.SetVtxColor(colors, num, ref color);
							bool flag11 = --use_count == 0;
							if (flag11)
							{
								break;
							}
						}
					}
				}
			}
		}
	}
}
