/*
 * Drives a particle effect of thin streaks that spawn on the faces of a flat box around the
 * emitter and rise along local y for 20 frames, fading as they go. Update runs the emit pass,
 * which then calls the particle pass, and finally copies the vertex array into the mesh. Particles
 * live in three fixed blocks of 16 slots. A slot whose frame is float.MaxValue is free, and both
 * passes keep use_count and m_active_num in step with the slots. Each slot owns four consecutive
 * vertices, so slot i of a block starts at idx_top + 4*i.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_gacha_start_01p14 : rymFXParticle2Base
	{
		/// <summary>
		/// Per-slot state: pos is the local position, moved by speed times the elapsed frames.
		/// frame is the age in frames; it is negative right after emission, where it carries the
		/// overshoot, and float.MaxValue while the slot is free.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public Vector3 speed;
			public float scale_x, scale_y;
			public float frame = float.MaxValue;
		}
		/// <summary>
		/// A fixed group of 16 slots. use_count is how many hold live particles, which lets the
		/// particle pass skip empty blocks and stop early.
		/// </summary>
		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++) ptcls[i] = new Ptcl();
				return;
			}
		}
		
		Block[] m_blocks = new Block[3];
		
		// コンストラクタ
		public EeL_gacha_start_01p14() : base(15)
		{
			
		} //End: EeL_gacha_start_01p14().
		
		
		// 初期化.
		public override void Init()
		{
			m_max_ptcl_num = 40;
			Vector2[] uvs = new Vector2[]
			{
				new Vector2(0.000f, 0.000f),
				new Vector2(1.000f, 0.000f),
				new Vector2(0.000f, 1.000f),
				new Vector2(1.000f, 1.000f),
			};
			
			InitMesh(48, new Color(1.000f, 1.000f, 1.000f, 1.000f)*m_plug.real_color, uvs);
			
			// idx_top is i<<6 = 0, 64, 128, since 16 slots of 4 vertices give each block 64 vertex
			// indices.
			for (int i = 0; i < 3; i++) m_blocks[i] = new Block((i<<6));
			
		} //End: Init().
		
		
		// 更新の最終.
		public override void Update(Camera camera, float elapsed_frame)
		{
			// The emit pass calls the particle pass itself, so a particle emitted this step is
			// aged and drawn in the same call. The vertex array is assigned to the mesh afterwards
			// so this frame's edits appear.
			EEL_gacha_start_01p14_UPDATE(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			
		} //End: Update().
		
		
		// 更新.
		private void EEL_gacha_start_01p14_UPDATE(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float life_frame	= cur_frame - m_plug.start;
			bool enable	= m_plug.IsEnable(cur_frame);
			
			if (enable == true)
			{
				if (CanEmit() == true)
				{
					
					// m_emit_frame counts down to the next burst, and each pass of the while loop
					// adds 2 frames, so a long step catches up on every missed burst. Example: at
					// 0.5 with a 1.5 step it becomes -1.0, one burst fires with overshoot 1.0, and
					// it ends at 1.0.
					m_emit_frame -= elapsed_frame;
					if (m_emit_frame <= 0)
					{
						Vector3 emit_pos = m_plug.transform.position;
						
						while (m_emit_frame <= 0)
						{
							float	t	= life_frame;
							float	id	= t / m_plug.frame_num;
							
							
							int emit_num	= 4;
							float	frame	= -m_emit_frame;
							
							// A burst whose overshoot exceeds the 20-frame life is dropped, but
							// the timer still advances by 2.
							if (frame <= 20.000f)
							{
								for (; emit_num > 0; emit_num--)
								{
									Ptcl ptcl	= null;
									
									// Scans from the saved cursor, wrapping through the three
									// blocks, over at least 48 slots. After a hit the outer loop
									// still resets find_x and steps find_y, so the cursor saved
									// below points at slot 0 of the following block.
									int find_x	= m_find_x;
									int find_y	= m_find_y;
									
									for (int find_count = 48; find_count > 0; )
									{
										Block block	= m_blocks[find_y];
										
										for (;find_x < 16; find_x++, find_count--)
										{
											if (block.ptcls[find_x].frame == float.MaxValue)
											{
												ptcl	= block.ptcls[find_x];
												block.use_count ++;
												m_active_num ++;
												
												m_find_x	= find_x + 1;
												m_find_y	= find_y;
												
												find_count	= 0;
												break;
											}
										}
										
										find_x	= 0;
										
										// 次。
										if ((++find_y) >= 3) find_y = 0;
									}
									
									m_find_x	= find_x;
									m_find_y	= find_y;
									
									
									// When every slot is busy this particle is skipped, so a burst
									// can place fewer than 4.
									if (ptcl == null) continue;
									
									// The negative overshoot marks the particle's first update, in
									// which its age is set to that overshoot instead of adding the
									// step.
									ptcl.frame	= -frame;
									ptcl.init_pos	= emit_pos;
									
									float	x	= m_rand.GetFloatSymmetry();
									float	z	= m_rand.GetFloatSymmetry();
									
									// Each case pins one coordinate to a face value (z ±0.05, y
									// ±100 or x ±200) and spreads the other two with the random
									// factors, so the start lies on one of six faces of a flat box
									// around the local origin.
									switch (m_rand.GetUInt(6))
									{
									case 0:
										ptcl.pos.x	= x * 200.000f;
										ptcl.pos.y	= z * 100.000f;
										ptcl.pos.z	= 0.050f;
										break;
									case 1:
										ptcl.pos.x	= x * 200.000f;
										ptcl.pos.y	= z * 100.000f;
										ptcl.pos.z	= -0.050f;
										break;
									case 2:
										ptcl.pos.x	= x * 200.000f;
										ptcl.pos.y	= 100.000f;
										ptcl.pos.z	= z * 0.050f;
										break;
									case 3:
										ptcl.pos.x	= x * 200.000f;
										ptcl.pos.y	= -100.000f;
										ptcl.pos.z	= z * 0.050f;
										break;
									case 4:
										ptcl.pos.x	= 200.000f;
										ptcl.pos.y	= x * 100.000f;
										ptcl.pos.z	= z * 0.050f;
										break;
									case 5:
										ptcl.pos.x	= -200.000f;
										ptcl.pos.y	= x * 100.000f;
										ptcl.pos.z	= z * 0.050f;
										break;
									}
									
									// Velocity points along local y with length 40 plus a
									// GetFloatSymmetry(20) offset, in units per frame. At exactly
									// 40 a particle climbs 800 units over its 20 frames.
									ptcl.speed.x	= 0.000f;
									ptcl.speed.y	= 1.000f;
									ptcl.speed.z	= 0.000f;
									
									{
										float	l	= 40.000f + m_rand.GetFloatSymmetry(20.000f);
										
										ptcl.speed.x	*= l;	// * dt
										ptcl.speed.y	*= l;	// * dt
										ptcl.speed.z	*= l;	// * dt
									}
									
									{
										// Width near 4 and height near 200 give tall thin streaks.
										// These become the lengths of vx and vy in the particle
										// pass.
										float	scx	= 4.000f + m_rand.GetFloatSymmetry(3.000f);
										float	scy	= 200.000f + m_rand.GetFloatSymmetry(100.000f);
										
										ptcl.scale_x	= scx;
										ptcl.scale_y	= scy;
									}
									
								} //End: for (; emit_num > 0; emit_num--).
							} //End: if (frame <= 20.000f).
							
							m_emit_frame	+= 2.000f;
							
						} //End: while (m_emit_frame <= 0).
					} //End: if (m_emit_frame <= 0).
				} //End: if (CanEmit() == true).
			} //End: if (enable == true).
			
			EEL_gacha_start_01p14_UpdatePtcl(elapsed_frame);
			
		} //End: EEL_gacha_start_01p14_UPDATE().
		
		
		// パーティクルの更新。
		private void EEL_gacha_start_01p14_UpdatePtcl(float elapsed_frame)
		{
			Vector3	pos_emitter;
			Quaternion	r;
			Vector3	s;
			rymMatrix3x3	m;
			Vector3	pos;
			Vector3	vx;
			Vector3	vy;
			bool	init_q	= GetTRS(out pos_emitter, out r, out s, out m, out pos, out vx, out vy);
			
			// A zero step only redraws, leaving ages and positions unchanged.
			bool	is_repeat	= elapsed_frame > 0;
			
			
			
			Color	c0	= m_plug.real_color;
			Color	c	= new Color();
			m_update_color	= true;
			
			// Blue stays at the plugin colour. Red, green and alpha are set per particle from the
			// normalised age.
			c.b	= c0.b;
			
			Vector3	vx0	= new Vector3(1.000f, 0.000f, 0.000f);
			Vector3	vy0	= new Vector3(0.000f, 1.000f, 0.000f);
			
			Vector3 scale	= new Vector3(1.000f, 1.000f, 1.000f);
			
			Vector2[]	uvs	= m_uvs;
			
			Color[]	colors	= m_colors;

			foreach (Block block in m_blocks)
			{
				if (block == null) break;
				if (block.use_count <= 0) continue;
				
				// Temp_1 counts the live particles still to visit, so the reverse scan breaks once
				// the last one is handled, whether it is freed or drawn.
				int	Temp_1	= block.use_count;
				for (int i = 15; i >= 0; i--)
				{
					Ptcl	ptcl	= block.ptcls[i];
					if (ptcl.frame == float.MaxValue) continue;
					
					int	v	= block.idx_top + (i<<2);
					
					float	id;
					float	f;
					float	t;
					if (is_repeat == true)
					{
						// A particle from an earlier frame adds the step. A fresh particle's
						// negative frame becomes its overshoot, which is also the distance
						// multiplier f for its first move.
						if (ptcl.frame >= 0)
						{
							f	= elapsed_frame;
							ptcl.frame	+= f;
						}
						else
						{
							f	= -ptcl.frame;
							ptcl.frame	= f;
						}
						
						// Past 20 frames the quad is cleared and the slot returns to the free
						// pool.
						if (ptcl.frame > 20.000f)
						{
							ClearVtx(v);
							ptcl.frame	= float.MaxValue;
							block.use_count --;
							m_active_num --;
							if ((--Temp_1) == 0) break;
							
							continue;
						}
						
						t	= ptcl.frame;
						// id is the age scaled by 0.05, so it runs from 0 to 1 over the 20-frame
						// life.
						id	= t * 0.050f;
						
						ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * f;
						ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * f;
						ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * f;
					}
					else
					{
						t	= ptcl.frame;
						id	= t * 0.050f;
					}
					
					
					// vtx設定
					{
						// The axes are reset to unit vectors for every particle because rotation
						// and scaling below change them in place.
						vx = vx0;
						vy = vy0;
						
						scale.x	= ptcl.scale_x;	// * dt.
						scale.y	= ptcl.scale_y;	// * dt.
						
						float	temp_0	= id;	// *dt.
						float	temp_1	= id;	// *dt.
						
						// Red and green fall linearly to zero. At id 0.5 both are half the plugin
						// value.
						c.r	= c0.r * (1.000f - temp_0);
						c.g	= c0.g * (1.000f - temp_1);
						
						float	temp_3	;
						{
							float	temp_4	= id;	// * 1.3
							float	temp_5;
							
							// Alpha ramps in as (2.5*id)^2 until id 0.4, then falls linearly to 0
							// at id 1. Example: id 0.2 gives 0.25, id 0.4 gives 1, and id 0.7
							// gives 0.5.
							if (temp_4 < 0.400f)
							{
								temp_4	*= 2.5f;
								temp_4	*= temp_4;
								temp_5	= temp_4;
							}
							else
							{
								temp_4	= (temp_4 - 0.400f) / (1.000f - 0.400f);
								temp_5	= 1.000f - temp_4;
							}
							
							temp_3	= temp_5;
						}
						
						c.a	= c0.a * temp_3;
						
						if (init_q == true)
						{
							pos.x = (ptcl.pos.x * s.x);	// * dt
							pos.y = (ptcl.pos.y * s.y);	// * dt
							pos.z = (ptcl.pos.z * s.z);	// * dt
						}
						else
						{
							pos = ptcl.pos;
						}
						
						// Rotates the local position by the emitter matrix, and Rot2Vec turns the
						// quad axes by the same matrix.
						m.GetRotate(out pos, ref pos);
						
						Rot2Vec(ref vx, ref vy, ref m);
						
						pos.x += pos_emitter.x;
						pos.y += pos_emitter.y;
						pos.z += pos_emitter.z;
						
						pos.x -= pos_emitter.x;
						pos.y -= pos_emitter.y;
						pos.z -= pos_emitter.z;
						
						{
							// Edge lengths are the particle size times the emitter scale.
							float	temp_6	= scale.x * s.x;	// * dt
							float	temp_7	= scale.y * s.y;	// * dt
							
							vx.x *= temp_6;	// * dt
							vx.y *= temp_6;	// * dt
							vx.z *= temp_6;	// * dt
							
							vy.x *= temp_7;	// * dt
							vy.y *= temp_7;	// * dt
							vy.z *= temp_7;	// * dt
						}
						
						// Writes the four vertices of slot v from pos and the two edge vectors,
						// then writes their colour into m_colors.
						SetVtxPos(v, ref pos, ref vx, ref vy);
						
						rymFXParticle2Base.SetVtxColor(colors, v, ref c);
						
						if ((--Temp_1) == 0) break;
						
					} //End: // vtx設定.
				} //End: for (int i = 15; i >= 0; i--).
			} //End: foreach (Block block in m_blocks).
			return;
		} //End: EEL_gacha_start_01p14_UpdatePtcl().
	} //End: class EeL_gacha_start_01p14 : rymFXParticle2Base.
} //End: namespace eel.
