using UnityEngine;
using rhyme;

namespace eel {
	/// <summary>
	/// A camera-facing flash that lives 30 frames, stretching wide while thinning and fading from
	/// white through yellow and red to black.
	/// </summary>
	class EeL_btl_warning_01p9 : rymFXParticle2Base
	{
		EeL_btl_warning_01p9.Block[] m_blocks = new EeL_btl_warning_01p9.Block[1];
		public EeL_btl_warning_01p9() : base(14){
			
		}
		private class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = 3.402823E+38f;
			
		}
		private class Block {
			public int use_count;
			public int idx_top;
			public EeL_btl_warning_01p9.Ptcl[] ptcls = new EeL_btl_warning_01p9.Ptcl[16];
			public Block(int idx) {
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_warning_01p9.Ptcl();
				}
				
			}
			
		}
		public override void Init()
		{
			this.m_max_ptcl_num = 3u;
			Vector2[] uvs = new Vector2[]{new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)};
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				this.m_blocks[i] = new EeL_btl_warning_01p9.Block(i * 64);
			}
			
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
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
					// Emission intervals are 10 frames, but m_emit_count lets only one particle
					// out.
					for (; this.m_emit_frame <= 0f; this.m_emit_frame += 10f)
					{
						float num2 = num;
						float num3 = num2 / this.m_plug.frame_num;
							float num4 = -this.m_emit_frame;
							// Emissions more than 30 frames late would already be dead, so they
							// are dropped.
							if (num4 <= 30)
							{
								if ( m_emit_count < 1 )
								{ 
								this.m_emit_count++;
								EeL_btl_warning_01p9.Ptcl ptcl = null;
								int x = this.m_find_x;
								int num5 = this.m_find_y;
								int j = 16;
								while (j > 0)
								{
									EeL_btl_warning_01p9.Block block = this.m_blocks[num5];
									while (x < 16)
									{
										if (block.ptcls[x].frame == 3.402823E+38f)
										{
											ptcl = block.ptcls[x];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = x + 1;
											this.m_find_y = num5;
											j = 0;
											break;
										}
										x++;
										j--;
									}
									x = 0;
									if(++num5>= 1)
									{
										num5 = 0;
									}
									
								}
								this.m_find_x = x;
								this.m_find_y = num5;
								if (ptcl == null)
								{
									continue;
								}
								// Stored negated so the first update sets the age rather than
								// adding to it.
								ptcl.frame = -num4;
								ptcl.init_pos = position;
								ptcl.pos.x = (ptcl.pos.y = ptcl.pos.z = 0f);
							
							}
						}
					}
				}
			}
			this.P(elapsed_frame);
		}
		
		private void P(float elapsed_frame)
		{
			Vector3 t;
			Vector3 s;
			Quaternion rs;
			rymMatrix3x3 m;
			Vector3 v;
			Vector3 top;
			Vector3 up;
			bool trs = base.GetTRS(out t, out rs, out s, out m, out v, out top, out up);
			bool flag = elapsed_frame > 0f;
			Color col = this.m_plug.real_color;
			Color col2;
			col2 = new Color();
			// Colour changes every frame here, so vertex colours are always rewritten.
			this.m_update_color = true;
			col2.a = col.a;
			Vector3 top2;
			Vector3 up2;
			// The quad faces the camera using its rotation, so every particle shares one pair of
			// axis vectors.
			Quaternion rot = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
			base.Rot2Vec(out top2, out up2, ref rot);
			Vector3 scale = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			int j = 0;
			int num = this.m_blocks.Length;
			while(j < num)
			{
				EeL_btl_warning_01p9.Block block = this.m_blocks[j];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int num2 = block.use_count;
					for (int i = 15; i >= 0; i--)
					{
						EeL_btl_warning_01p9.Ptcl ptcl = this.m_blocks[j].ptcls[i];
						if (ptcl.frame != 3.402823E+38f)
						{
							int vertex_no = block.idx_top + (i << 2);
							float num4;
							float elapsed_r;
							if (flag)
							{
								float num3;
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
								// A 30 frame lifetime; afterwards the slot is freed and its quad
								// collapsed.
								if (ptcl.frame > 30f)
								{
									base.ClearVtx(vertex_no);
									ptcl.frame = 3.402823E+38f;
									block.use_count--;
									this.m_active_num--;
									if ((num2-=1) == 0)
									{
										break;
									}
									continue;
								}
								num4 = ptcl.frame;
								// 0.033333 is about 1/30, normalising age to 0..1.
								elapsed_r = num4 * 0.033333f;
							}
							else
							{
								num4 = ptcl.frame;
								elapsed_r = num4 * 0.033333f;
							}
							Vector3 vector = top2;
							Vector3 vector2 = up2;
							float num5;
							float num6;
							float num7 = elapsed_r;
							// Two linear phases: up to 0.3 the width grows from 0.5 to 10 and the
							// height falls from 2 to 0.1; then they end at 12 and 0.05. At age
							// 0.15, width 5.25 and height 1.05.
							if (num7 < 0.3f)
							{
								num7 *= 3.333333f;
								num5 = 0.5f + 9.5f * num7;
								num6 = 2f + -1.9f * num7;
							}
							else
							{
								num7 = (num7 - 0.3f) * 1.428571f;
								num5 = 10f + 2f * num7;
								num6 = 0.1f + -0.05f * num7;
							}
							// Base quad size is 100 units times the phase factors.
							scale.x = 100f * num5;
							scale.y = 100f * num6;
							float num8;
							float num9;
							float num10;
							float num11 = elapsed_r;
							// For the first half red stays full, green drops to 0.25636 and blue
							// to 0; in the second half red and green fall to zero together. At age
							// 0.25, green is about 0.628 and blue 0.5.
							if (num11 < 0.5f)
							{
								num11 *= 2f;
								num8 = 1f;
								num9 = 1f + -0.74364f * num11;
								num10 = 1f - num11;
							}
							else
							{
								num11 = (num11 - 0.5f) * 2f;
								num8 = 1f - num11;
								num9 = 0.25636f + -0.25636f * num11;
								num10 = 0f;
							}
							col2.r = col.r * num8;
							col2.g = col.g * num9;
							// Alpha comes unchanged from the plug colour; only RGB is scaled.
							col2.b = col.b * num10;
							if (trs)
							{
								v.x = ptcl.pos.x * s.x;
								v.y = ptcl.pos.y * s.y;
								v.z = ptcl.pos.z * s.z;
							}
							else
							{
								v = ptcl.pos;
							}
							m.GetRotate(out v, ref v);
							v.x += t.x;
							v.y += t.y;
							v.z += t.z;
							v.x -= t.x;
							v.y -= t.y;
							v.z -= t.z;
							float num12 = scale.x * s.x;
							float num13 = scale.y * s.y;
							top.x = vector.x * num12;
							top.y = vector.y * num12;
							top.z = vector.z * num12;
							up.x = vector2.x * num13;
							up.y = vector2.y * num13;
							up.z = vector2.z * num13;
							base.SetVtxPos(vertex_no, ref v, ref top, ref up);
							EeL_btl_warning_01p9.SetVtxColor(colors, vertex_no, ref col2);
							if ((num2-=1) == 0)
							{
								break;
							}
						}
					}
				}
				j++;
			}}
	}
}
