/*
 * Drives one particle at the emitter origin that grows from 50 to 1000 units over 20 frames and
 * fades in, holds, then fades out, while its green and blue factors fall linearly. The emit pass
 * places it only while m_emit_count is below 1. The particle pass ages it, rebuilds its quad and
 * frees the slot after 20 frames, and Update then copies the vertex array to the mesh. The quad
 * axes take only the emitter's rotation.
 */
using UnityEngine;
using rhyme;

namespace eel
{
class EeL_gacha_start_01p16 : rymFXParticle2Base
{
	class Ptcl
	{
		public Vector3 pos;
		public Vector3 init_pos;
		public float frame = float.MaxValue;
	}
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
	
	Block[] m_blocks = new Block[1];
	
	// コンストラクタ
	public EeL_gacha_start_01p16() : base(17)
	{
		
	} //End: EeL_gacha_start_01p16().
	
	
	// 初期化.
	public override void Init()
	{
		m_max_ptcl_num = 1;
		Vector2[] uvs = new Vector2[]
		{
			new Vector2(0.000f, 0.000f),
			new Vector2(1.000f, 0.000f),
			new Vector2(0.000f, 1.000f),
			new Vector2(1.000f, 1.000f),
		};
		
		InitMesh(16, new Color(1.000f, 1.000f, 1.000f, 1.000f)*m_plug.real_color, uvs);
		
		// One block at vertex base 0 holds 16 slots of four vertices each.
		for (int i = 0; i < 1; i++) m_blocks[i] = new Block((i<<6));
		
	} //End: Init().
	
	
	// 更新の最終.
	public override void Update(Camera camera, float elapsed_frame)
	{
		EEL_gacha_start_01p16_UPDATE(elapsed_frame, m_fx.GetCurFrame(), true);
		m_mesh.vertices = m_verts;
		
	} //End: Update().
	
	
	// 更新.
	private void EEL_gacha_start_01p16_UPDATE(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float life_frame	= cur_frame - m_plug.start;
		bool enable	= m_plug.IsEnable(cur_frame);
		
		if (enable == true)
		{
			if (CanEmit() == true)
			{
				
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					Vector3 emit_pos = m_plug.transform.position;
					
					// The timer steps 60 frames per pass, but the count check lets only one pass
					// place a particle.
					for (; m_emit_frame <= 0; m_emit_frame += 60.000f)
					{
						float	t	= life_frame;
						float	id	= t / m_plug.frame_num;
						
						float	frame	= -m_emit_frame;
						
						// A pass whose overshoot exceeds the 20-frame life is skipped.
						if (frame <= 20.000f)
						{
							if (m_emit_count < 1)	// 発生数制限.
							{
								m_emit_count ++;
								
								{
									Ptcl ptcl	= null;
									
									int find_x	= m_find_x;
									int find_y	= m_find_y;
									
									// Scans the single block from the saved cursor for up to 16
									// slots, after which the cursor wraps to slot 0.
									for (int find_count = 16; find_count > 0; )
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
										if ((++find_y) >= 1) find_y = 0;
									}
									
									m_find_x	= find_x;
									m_find_y	= find_y;
									
									
									if (ptcl == null) continue;
									
									// The negative overshoot marks the first update, and the
									// origin position keeps the quad on the emitter.
									ptcl.frame	= -frame;
									ptcl.init_pos	= emit_pos;
									
									ptcl.pos.x	= ptcl.pos.y	= ptcl.pos.z	= 0.000f;
									
								} //End: // 配置.
								
							} //End: if (m_emit_count < 1).
						} //End: if (frame <= 20.000f).
						
					} //End: for (; m_emit_frame <= 0; m_emit_frame += 60.000f).
				} //End: if (m_emit_frame <= 0).
			} //End: if (CanEmit() == true).
		} //End: if (enable == true).
		
		EEL_gacha_start_01p16_UpdatePtcl(elapsed_frame);
		
	} //End: EEL_gacha_start_01p16_UPDATE().
	
	
	// パーティクルの更新。
	private void EEL_gacha_start_01p16_UpdatePtcl(float elapsed_frame)
	{
		Vector3	pos_emitter;
		Quaternion	r;
		Vector3	s;
		rymMatrix3x3	m;
		Vector3	pos;
		Vector3	vx;
		Vector3	vy;
		bool	init_q	= GetTRS(out pos_emitter, out r, out s, out m, out pos, out vx, out vy);
		
		bool	is_repeat	= elapsed_frame > 0;
		
		
		
		Color	c0	= m_plug.real_color;
		Color	c	= new Color();
		m_update_color	= true;
		
		// Red stays at the plugin value, and green, blue and alpha follow id.
		c.r	= c0.r;
		
		Vector3	vx0	= new Vector3(1.000f, 0.000f, 0.000f);
		Vector3	vy0	= new Vector3(0.000f, 1.000f, 0.000f);
		
		Vector3 scale	= new Vector3(1.000f, 1.000f, 1.000f);
		
		Vector2[]	uvs	= m_uvs;
		
		Color[]	colors	= m_colors;

		foreach (Block block in m_blocks)
		{
			if (block == null) break;
			if (block.use_count <= 0) continue;
			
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
					
					// Past 20 frames the quad is cleared and the slot is freed.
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
					// id is the age times 0.05, so it runs from 0 to 1 over the life.
					id	= t * 0.050f;
				}
				else
				{
					t	= ptcl.frame;
					id	= t * 0.050f;
				}
				
				
				// vtx設定
				{
					vx = vx0;
					vy = vy0;
					
					float	temp_3	= id;	// * 1.000f
					
					// The size grows linearly from 0.05 to 1 of 1000. Example: id 0.5 gives 0.525,
					// so 525 units.
					float	temp_4	= 0.050f + 0.950f * temp_3;
					float	temp_5	= 0.050f + 0.950f * temp_3;
					
					scale.x	= (1000.000f * temp_4);	// * dt.
					scale.y	= (1000.000f * temp_5);	// * dt.
					
					float	temp_7	= id;	// * 1.000f
					
					// Green goes from 1 to 0.252446 and blue from 1 to 0.502935. At id 0.5 they
					// are about 0.626 and 0.751.
					float	temp_8	= 1.000f + -0.747554f * temp_7;
					float	temp_9	= 1.000f + -0.497065f * temp_7;
					
					c.g	= c0.g * temp_8;
					c.b	= c0.b * temp_9;
					
					float	temp_11	= id;	// * 10.000f
					float	temp_12;
					
					// Alpha rises from 0 to 1 by id 0.1, holds at 1 until 0.2, then falls to 0 at
					// id 1. Example: id 0.05 gives 0.5, id 0.15 gives 1, and id 0.6 gives 0.5.
					if (temp_11 < 0.100f)
					{
						temp_11	*= 10.000f;
						temp_12	= temp_11;
					}
					else if (temp_11 < 0.200f)
					{
						temp_11	= (temp_11 - 0.100f) / (0.200f - 0.100f);
						temp_12	= 1.000f;
					}
					else
					{
						temp_11	= (temp_11 - 0.200f) / (1.000f - 0.200f);
						temp_12	= 1.000f - temp_11;
					}
					
					c.a	= c0.a * temp_12;
					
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
					
					// Rotates the position by the emitter matrix, and Rot2Vec turns the unit axes
					// by the same matrix.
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
						float	temp_13	= scale.y * s.y;	// * dt
						
						vx.x *= temp_6;	// * dt
						vx.y *= temp_6;	// * dt
						vx.z *= temp_6;	// * dt
						
						vy.x *= temp_13;	// * dt
						vy.y *= temp_13;	// * dt
						vy.z *= temp_13;	// * dt
					}
					
					// Writes the four vertices of slot v and then their colour into m_colors.
					SetVtxPos(v, ref pos, ref vx, ref vy);
					
					rymFXParticle2Base.SetVtxColor(colors, v, ref c);
					
					if ((--Temp_1) == 0) break;
					
				} //End: // vtx設定.
			} //End: for (int i = 15; i >= 0; i--).
		} //End: foreach (Block block in m_blocks).
		return;
	} //End: EEL_gacha_start_01p16_UpdatePtcl().
} //End: class EeL_gacha_start_01p16 : rymFXParticle2Base.
} //End: namespace eel.
