/*
 * Drives 16 textured quads from one Block of particle slots. Update calls _Update, which emits at
 * most one particle per 200 frames while the plug is enabled and CanEmit allows it.
 * UpdateAllParticle then advances each particle's age, retires it past 60 frames, and writes its
 * quad's position and color. Only then does Update hand m_verts to the mesh. A frame of
 * float.MaxValue marks a free slot.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_start_02p11 : rymFXParticle2Base
	{
		public EeL_btl_start_02p11() : base(11)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 1;

			// These are the UV corners of one quarter-size texture cell, columns 0.75–1.00 and
			// rows 0.25–0.50, shared by all quads.
			Vector2[] uvs = new Vector2[]
			{
				new Vector2( 0.75f, 0.25f ),
				new Vector2( 1.00f, 0.25f ),
				new Vector2( 0.75f, 0.50f ),
				new Vector2( 1.00f, 0.50f ),
			};

			SetTwoColors( new Color(1.000000f,1.000000f,0.502935f,0.000000f), 1.000000f, 2.000000f );
			InitMesh(16, Color.white * m_plug.real_color, uvs);

			for(int i=0; i < 1; i++)
			{
				// idx_top is the first vertex of the block; 16 quads of 4 vertices give 64, so
				// block 0 starts at 0.
				m_blocks[i] = new Block(i * 1 * 64);
			}
		}
	
		public override void Update(Camera camera, float elapsed_frame)
		{
			_Update(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
		}

		private void _Update(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			bool cur_emit		= m_plug.IsEnable(cur_frame);
			if(cur_emit && CanEmit() )
			{
				m_emit_frame	-= elapsed_frame;
				if(m_emit_frame <= 0)
				{
					Vector3 plug_pos = m_plug.transform.position;
					while(m_emit_frame <= 0)
					{
						// This is the lateness of the emission; for example, m_emit_frame 5 minus
						// elapsed 8 is -3, so lateness is 3, and anything above the 60-frame life
						// is skipped.
						float over_frame = -m_emit_frame;
						if(over_frame <= 60.0f)
						{
							Ptcl p = null;

							int cur_x = m_find_x;
							int cur_y = m_find_y;

							// The scan checks up to 16 slots; when none is free, the emission is
							// lost but m_emit_frame still advances.
							int loop_num = 16;
							while(loop_num > 0)
							{
								Block b = m_blocks[cur_y];

								while(cur_x < 16)
								{
									if(b.ptcls[cur_x].frame == float.MaxValue)
									{
										p = b.ptcls[cur_x];
										b.use_count	++;
										m_active_num	++;

										m_find_x	= cur_x + 1;
										m_find_y	= cur_y;
										loop_num	= 0;
										break;
									}
									cur_x++;
									loop_num--;
								}

								cur_x = 0;

								if(++cur_y >= 1)
								{
									cur_y = 0;
								}
							}

							m_find_x	= cur_x;
							m_find_y	= cur_y;

							if(p != null)
							{
								// A negative frame marks a fresh particle; the update loop
								// replaces it with the lateness as the starting age.
								p.frame		= -over_frame;
								p.init_pos	= plug_pos;
								p.pos.x		= p.pos.y = p.pos.z = 0.0f;
							}
						}

						// With emissions 200 frames apart and a life of 60, one call spawns at
						// most once.
						m_emit_frame += 200.0f;
					}
				}
			}

			UpdateAllParticle(elapsed_frame);
		}

		private void UpdateAllParticle(float elapsed_frame)
		{
			Vector3 emit_pos, scale, pos, rot_x, rot_y;
			Quaternion rot;
			rymMatrix3x3 rot3x3;
			bool local_space		= GetTRS(out emit_pos, out rot, out scale, out rot3x3, out pos, out rot_x, out rot_y);

			bool is_frame_back		= (elapsed_frame > 0.0f);

			Color plug_color		= m_plug.real_color;
			Color new_color			= new Color();

			m_update_color   = true;

			Vector3 axis_x   = new Vector3(90.0f, 0.0f, 0.0f);
			Vector3 axis_y   = new Vector3(0.0f, 90.0f, 0.0f);
			axis_x          *= scale.x;
			axis_y          *= scale.y;

			rot3x3.GetRotate(out axis_x, ref axis_x);
			rot3x3.GetRotate(out axis_y, ref axis_y);

			rot_x	= axis_x;
			rot_y	= axis_y;

			foreach(Block block in m_blocks)
			{
				if(block == null)
				{
					break;
				}

				if(block.use_count <= 0)
				{
					continue;
				}

				// The count of live particles lets the loop end as soon as every one of them has
				// been handled.
				int loop_job = block.use_count;

				for(int loop_ptcl=(64 / 4)-1; loop_ptcl >= 0; loop_ptcl--)
				{
					Ptcl ptcl = block.ptcls[loop_ptcl];

					if(ptcl.frame == float.MaxValue)
					{
						continue;
					}

					int   idx_vtx	= block.idx_top + (loop_ptcl << 2);

					float add_frame;
					float disp_time, disp_risk;

					if(is_frame_back)
					{
						if(ptcl.frame >= 0.0f)
						{
							add_frame = elapsed_frame;
							ptcl.frame += add_frame;
						}
						else
						{
							add_frame      = -(ptcl.frame);
							ptcl.frame     = add_frame;
						}

						// Freeing a slot must lower use_count and m_active_num together with
						// clearing the quad.
						if(ptcl.frame > 60)
						{
							ClearVtx(idx_vtx);

							ptcl.frame  = float.MaxValue;
							block.use_count	 --;
							m_active_num--;

							if(--loop_job == 0)
							{
								break;
							}
							continue;
						}
						
						disp_time	= ptcl.frame;
						// Multiplying by 0.016667 (about 1/60) maps age 0–60 to 0–1; age 30 gives
						// 0.5.
						disp_risk	= disp_time * 0.016667f;
					}
					else
					{
						disp_time	= ptcl.frame;
						disp_risk	= disp_time * 0.016667f;
					}

					float blue_r, blue_g, blue_b;
					float t;
					t = disp_risk;
					if(t < 0.100000f)
					{
						t *= 10.0f;
						blue_r = 1.000000f;
						blue_g = 0.252446f + 0.250489f * t;
						blue_b = 0.502935f * t;
					}
					else
					{
						// The second color segment spans the remaining 0.9 of life: red goes 1 to
						// 0 and blue goes 0.503 to 1.
						t = (t - 0.100000f) * 1.111111f;
						blue_r = 1.000000f + -1.000000f * t;
						blue_g = 0.502935f + -0.250489f * t;
						blue_b = 0.502935f + 0.497065f * t;
					}
					new_color.r = plug_color.r * blue_r;
					new_color.g = plug_color.g * blue_g;
					new_color.b = plug_color.b * blue_b;
					float alpha;
					t = disp_risk;
					if (t < 0.250000f)
					{
						t *= 4.000000f;
						alpha = 1.0f;
					}
					else
					{
						// After 15 frames alpha drops linearly, reaching 0 at age 60.
						t = (t - 0.250000f) * 1.333333f;
						alpha = 1.000000f + -1.000000f * t;
					}
					new_color.a = plug_color.a * alpha;

					if(local_space)
					{
						pos.x = ptcl.pos.x * scale.x;
						pos.y = ptcl.pos.y * scale.y;
						pos.z = ptcl.pos.z * scale.z;
					}
					else
					{
						pos   = ptcl.pos;
					}

					rot3x3.GetRotate(out pos, ref pos);

					// The net offset is zero, so vertices stay relative to the emitter, and
					// ptcl.pos stays zero after spawn.
					pos.x += emit_pos.x;
					pos.y += emit_pos.y;
					pos.z += emit_pos.z;
					pos.x -= emit_pos.x;
					pos.y -= emit_pos.y;
					pos.z -= emit_pos.z;

					SetVtxPos(idx_vtx, ref pos, ref rot_x, ref rot_y);

					SetVtxColor(m_colors, idx_vtx, ref new_color);

					if(--loop_job == 0)
					{
						break;
					}
				}
			}
		}

		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = float.MaxValue;
		}

		private class Block
		{
			public int    use_count;
			public int    idx_top;
			public Ptcl[] ptcls			= new Ptcl[16];

			public Block(int idx)
			{
				idx_top     = idx;

				for(int i=0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}

		private Block[] m_blocks		= new Block[1];
	}
}
