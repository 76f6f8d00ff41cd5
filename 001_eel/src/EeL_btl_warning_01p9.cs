/*
 * Emits a single quad with a 30-frame life that stretches and changes colour as it ages. Update
 * calls E, which counts down a 10-frame emission timer and claims a free slot in the one 16-slot
 * block. E then calls P, which ages live slots, frees those past 30 frames, and writes each quad
 * along the right and up axes taken from _cam_rot. The quad's width and height follow a two-stage
 * curve, and its colour fades from white through orange to black. A slot is free when frame is
 * float.MaxValue, and a negative frame marks a particle not yet aged.
 */
using UnityEngine;
using rhyme;

namespace eel {
	class EeL_btl_warning_01p9 : rymFXParticle2Base
	{
		/// <summary>
		/// Created in Init. E reads it with no null check, so E must not run before Init.
		/// </summary>
		EeL_btl_warning_01p9.Block[] m_blocks = new EeL_btl_warning_01p9.Block[1];
		public EeL_btl_warning_01p9() : base(14){
			
		}
		/// <summary>
		/// pos is the emitter-relative offset (zeroed at emission), and frame is the age, or
		/// float.MaxValue for a free slot.
		/// </summary>
		private class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = 3.402823E+38f;
			
		}
		/// <summary>
		/// use_count is the live-slot count P uses to stop early, and idx_top is the block's first
		/// vertex.
		/// </summary>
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
			// The mesh is tinted white times the plug colour, with full 0–1 UVs, and the single
			// block starts at vertex 0.
			this.m_max_ptcl_num = 3u;
			Vector2[] uvs = new Vector2[]{new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)};
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				this.m_blocks[i] = new EeL_btl_warning_01p9.Block(i * 64);
			}
			
		}
		/// <summary>
		/// E, and P within it, update vertices before they are assigned to the mesh.
		/// </summary>
		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
		}
		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - this.m_plug.start;
			bool is_enable = this.m_plug.IsEnable(cur_frame);
			if (is_enable && base.CanEmit())
			{
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 emit_pos = this.m_plug.transform.position;
					// The period here is 10 frames. Example: a timer at -25 gives spans 25, 15 and
					// 5, all within 30, but only the first can emit because of the m_emit_count
					// check.
					for (; this.m_emit_frame <= 0f; this.m_emit_frame += 10f)
					{
						float t = frame / this.m_plug.frame_num;
							float frame_span = -this.m_emit_frame;
							// A period more than 30 frames late would be past the 30-frame life,
							// so it is dropped.
							if (frame_span <= 30)
							{
								if ( m_emit_count < 1 )
								{ 
								this.m_emit_count++;
								EeL_btl_warning_01p9.Ptcl ptcl = null;
								int cur_x = this.m_find_x;
								int cur_y = this.m_find_y;
								int j = 16;
								while (j > 0)
								{
									// Scans from the saved position and wraps to block 0. If all
									// 16 slots are live, j reaches 0 and ptcl stays null.
									EeL_btl_warning_01p9.Block block = this.m_blocks[cur_y];
									while (cur_x < 16)
									{
										if (block.ptcls[cur_x].frame == 3.402823E+38f)
										{
											ptcl = block.ptcls[cur_x];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = cur_x + 1;
											this.m_find_y = cur_y;
											j = 0;
											break;
										}
										cur_x++;
										j--;
									}
									cur_x = 0;
									if(++cur_y>= 1)
									{
										cur_y = 0;
									}
									
								}
								this.m_find_x = cur_x;
								this.m_find_y = cur_y;
								if (ptcl == null)
								{
									continue;
								}
								// The negative age tells P to start this particle at frame_span on
								// its first aged step.
								ptcl.frame = -frame_span;
								ptcl.init_pos = emit_pos;
								ptcl.pos.x = (ptcl.pos.y = ptcl.pos.z = 0f);
							
							}
						}
					}
				}
			}
			this.P(elapsed_frame);
		}
		
		/// <summary>
		/// Ages live particles, frees those past 30 frames, and writes each as a quad facing along
		/// the shared right and up axes, with per-particle size and colour.
		/// </summary>
		private void P(float elapsed_frame)
		{
			Vector3 emit_pos;
			Vector3 scale;
			Quaternion emit_rot;
			rymMatrix3x3 rot_mtx;
			Vector3 pos;
			Vector3 right;
			Vector3 up;
			bool trs = base.GetTRS(out emit_pos, out emit_rot, out scale, out rot_mtx, out pos, out right, out up);
			bool frame_progress = elapsed_frame > 0f;
			Color real_color = this.m_plug.real_color;
			Color color;
			color = new Color();
			// Colour is written for every particle below regardless of the flags. Alpha is taken
			// once from the plug colour and does not change with age.
			this.m_update_color = true;
			color.a = real_color.a;
			Vector3 cam_right;
			Vector3 cam_up;
			// Multiplying by the identity quaternion leaves _cam_rot unchanged. Rot2Vec turns it
			// into the right and up axes shared by every quad this frame.
			Quaternion rot = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
			base.Rot2Vec(out cam_right, out cam_up, ref rot);
			Vector3 size = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			int j = 0;
			int block_num = this.m_blocks.Length;
			while(j < block_num)
			{
				EeL_btl_warning_01p9.Block block = this.m_blocks[j];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					for (int i = 15; i >= 0; i--)
					{
						EeL_btl_warning_01p9.Ptcl ptcl = this.m_blocks[j].ptcls[i];
						if (ptcl.frame != 3.402823E+38f)
						{
							// Four vertices per slot, so slot 5 starts at vertex 20.
							int vertex_no = block.idx_top + (i << 2);
							float true_frame;
							float elapsed_r;
							if (frame_progress)
							{
								float add_frame;
								if (ptcl.frame >= 0f)
								{
									add_frame = elapsed_frame;
									ptcl.frame += add_frame;
								}
								else
								{
									// A new particle: -4 becomes an age of 4.
									add_frame = -ptcl.frame;
									ptcl.frame = add_frame;
								}
								// Past 30 frames, the quad is cleared and the slot is released
								// with float.MaxValue, and both live counts drop.
								if (ptcl.frame > 30f)
								{
									base.ClearVtx(vertex_no);
									ptcl.frame = 3.402823E+38f;
									block.use_count--;
									this.m_active_num--;
									if ((use_count-=1) == 0)
									{
										break;
									}
									continue;
								}
								true_frame = ptcl.frame;
								// 0.033333 is about 1/30, so elapsed_r goes from 0 to 1 over the
								// life.
								elapsed_r = true_frame * 0.033333f;
							}
							else
							{
								true_frame = ptcl.frame;
								elapsed_r = true_frame * 0.033333f;
							}
							Vector3 right_dir = cam_right;
							Vector3 up_dir = cam_up;
							float scale_x;
							float scale_y;
							float scale_u = elapsed_r;
							// Two linear stages, each rescaled to 0–1: up to 0.3, width goes from
							// 0.5 to 10 and height from 2 to 0.1; after that, width goes from 10
							// to 12 and height from 0.1 to 0.05. Example: age 15 gives elapsed_r
							// of about 0.5 and scale_u of about 0.2857, so scale_x is about 10.571
							// and scale_y about 0.0857.
							if (scale_u < 0.3f)
							{
								scale_u *= 3.333333f;
								scale_x = 0.5f + 9.5f * scale_u;
								scale_y = 2f + -1.9f * scale_u;
							}
							else
							{
								scale_u = (scale_u - 0.3f) * 1.428571f;
								scale_x = 10f + 2f * scale_u;
								scale_y = 0.1f + -0.05f * scale_u;
							}
							// Size in units of 100: the quad is 50 by 200 at birth, 1000 by 10 at
							// the 0.3 mark, and 1200 by 5 at the end.
							size.x = 100f * scale_x;
							size.y = 100f * scale_y;
							float red;
							float green;
							float blue;
							float color_u = elapsed_r;
							// Colour goes from white at birth to (1, 0.25636, 0) at half life,
							// then to black. Example: age 6 gives color_u 0.4, so green is about
							// 0.7025 and blue 0.6.
							if (color_u < 0.5f)
							{
								color_u *= 2f;
								red = 1f;
								green = 1f + -0.74364f * color_u;
								blue = 1f - color_u;
							}
							else
							{
								color_u = (color_u - 0.5f) * 2f;
								red = 1f - color_u;
								green = 0.25636f + -0.25636f * color_u;
								blue = 0f;
							}
							// The ramp multiplies the plug colour channel by channel.
							color.r = real_color.r * red;
							color.g = real_color.g * green;
							color.b = real_color.b * blue;
							if (trs)
							{
								pos.x = ptcl.pos.x * scale.x;
								pos.y = ptcl.pos.y * scale.y;
								pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							rot_mtx.GetRotate(out pos, ref pos);
							// Adding and then subtracting emit_pos cancels out, so the position
							// passed on stays relative to the emitter.
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							// The emitter scale is applied here to width and height, not earlier
							// to size.
							float width = size.x * scale.x;
							float height = size.y * scale.y;
							right.x = right_dir.x * width;
							right.y = right_dir.y * width;
							right.z = right_dir.z * width;
							up.x = up_dir.x * height;
							up.y = up_dir.y * height;
							up.z = up_dir.z * height;
							base.SetVtxPos(vertex_no, ref pos, ref right, ref up);
							EeL_btl_warning_01p9.SetVtxColor(colors, vertex_no, ref color);
							if ((use_count-=1) == 0)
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
