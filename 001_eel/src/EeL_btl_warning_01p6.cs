using UnityEngine;
using rhyme;

namespace eel {
	/// <summary>
	/// Emits a single billboard quad that lives 120 frames and spins about its view axis twice over
	/// that lifetime, tinted with the plug colour.
	/// </summary>
	class EeL_btl_warning_01p6 : rymFXParticle2Base
	{
		EeL_btl_warning_01p6.Block[] m_blocks = new EeL_btl_warning_01p6.Block[1];
		public EeL_btl_warning_01p6() : base(11){
			
		}
		private class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// The float maximum marks a free slot; the emitter and updater test for exactly this
			/// value.
			/// </summary>
			public float frame = 3.402823E+38f;
			
		}
		private class Block {
			public int use_count;
			public int idx_top;
			/// <summary>
			/// Sixteen slots per block, four vertices each, so slot i starts at vertex idx_top +
			/// i*4.
			/// </summary>
			public EeL_btl_warning_01p6.Ptcl[] ptcls = new EeL_btl_warning_01p6.Ptcl[16];
			public Block(int idx) {
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_warning_01p6.Ptcl();
				}
				
			}
			
		}
		public override void Init()
		{
			this.m_max_ptcl_num = 1u;
			Vector2[] uvs = new Vector2[]{new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)};
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				this.m_blocks[i] = new EeL_btl_warning_01p6.Block(i * 64);
			}
			
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			// Vertices are rewritten in place each frame and must be pushed back to the mesh
			// afterwards to show.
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
					// Catches up on every emit interval missed in a long frame, but m_emit_count
					// caps the total at one particle.
					for (; this.m_emit_frame <= 0f; this.m_emit_frame += 120f)
					{
						float num2 = num;
						float num3 = num2 / this.m_plug.frame_num;
							// How many frames ago this emission was due; it is stored negated so
							// the first update starts the particle that far into its life.
							float num4 = -this.m_emit_frame;
							if (num4 <= 120)
							{
								if ( m_emit_count < 1 )
								{ 
								this.m_emit_count++;
								EeL_btl_warning_01p6.Ptcl ptcl = null;
								int x = this.m_find_x;
								int num5 = this.m_find_y;
								int j = 16;
								// Scans at most sixteen slots starting after the last one taken;
								// if all are busy the emission is skipped.
								while (j > 0)
								{
									EeL_btl_warning_01p6.Block block = this.m_blocks[num5];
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
								// A negative frame flags a newly emitted particle; the updater
								// flips it positive instead of adding elapsed time.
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
			Color emit_color = new Color(this.m_plug.real_color.r, this.m_plug.real_color.g, this.m_plug.real_color.b, this.m_plug.real_color.a);
			bool flag2 = this.m_plug.update_color || this.m_update_color;
			Quaternion rot2;
			rot2 = new Quaternion();
			Vector3 scale = new Vector3(32f, 32f, 1f);
			scale.x *= s.x;
			scale.y *= s.y;
			scale.z *= s.z;
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			int j = 0;
			int num = this.m_blocks.Length;
			while(j < num)
			{
				EeL_btl_warning_01p6.Block block = this.m_blocks[j];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int num2 = block.use_count;
					// Walks slots from the top and stops once use_count live ones are handled, so
					// empty upper slots cost little.
					for (int i = 15; i >= 0; i--)
					{
						EeL_btl_warning_01p6.Ptcl ptcl = this.m_blocks[j].ptcls[i];
						if (ptcl.frame != 3.402823E+38f)
						{
							int vertex_no = block.idx_top + (i << 2);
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
								// Past 120 frames the quad is collapsed and the slot freed for
								// reuse.
								if (ptcl.frame > 120f)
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
								float frame = ptcl.frame;
								// 0.008333 is about 1/120, so elapsed_r runs from 0 to 1 over the
								// lifetime.
								elapsed_r = frame * 0.008333f;
							}
							else
							{
								float frame2 = ptcl.frame;
								elapsed_r = frame2 * 0.008333f;
							}
							float num4;
							float num5 = elapsed_r;
							// 4*pi times the normalised age gives two full turns, e.g. 2*pi at
							// frame 60.
							num4 = 12.566371f * num5;
							rymUtil.QuaternionZXY(out rot2, 0f, 0f, num4);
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
							// The translation is added and then taken away around Rot2VecBB, so v
							// stays relative to t.
							m.GetRotate(out v, ref v);
							v.x += t.x;
							v.y += t.y;
							v.z += t.z;
							base.Rot2VecBB(out top, out up, ref rot2);
							v.x -= t.x;
							v.y -= t.y;
							v.z -= t.z;
							top.x *= scale.x;
							top.y *= scale.x;
							top.z *= scale.x;
							up.x *= scale.y;
							up.y *= scale.y;
							up.z *= scale.y;
							base.SetVtxPos(vertex_no, ref v, ref top, ref up);
							if (flag2)
							{
								EeL_btl_warning_01p6.SetVtxColor(colors, vertex_no, ref emit_color);
							}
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
