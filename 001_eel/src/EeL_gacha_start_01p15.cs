/*
 * Drives one particle that sits at the emitter origin, spins half a turn and shrinks from 1000
 * units to nothing over 30 frames. Its colour factors move from red and green toward blue. The
 * emit pass places the particle only while m_emit_count is below 1, and raises the count when it
 * does. The particle pass then ages the particle, rebuilds its quad and frees the slot after 30
 * frames, and Update copies the vertex array to the mesh last. One block of 16 slots holds it,
 * with free slots marked by a frame of float.MaxValue.
 */
using UnityEngine;
using rhyme;

namespace eel
{
class EeL_gacha_start_01p15 : rymFXParticle2Base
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
	public EeL_gacha_start_01p15() : base(16)
	{
		
	} //End: EeL_gacha_start_01p15().
	
	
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
		
		// Before the mesh is built, SetTwoColors receives a fixed colour and the factors 1 and 2.
		Color	c0	= new Color(0.440313f, 0.377691f, 0.502935f, 1.000f);
		float	f0	= 1.000f;
		float	f1	= 2.000f;
		SetTwoColors(c0, f0, f1);
		
		InitMesh(16, new Color(1.000f, 1.000f, 1.000f, 1.000f)*m_plug.real_color, uvs);
		
		// One block at vertex base 0 holds 16 slots of four vertices each.
		for (int i = 0; i < 1; i++) m_blocks[i] = new Block((i<<6));
		
	} //End: Init().
	
	
	// 更新の最終.
	public override void Update(Camera camera, float elapsed_frame)
	{
		EEL_gacha_start_01p15_UPDATE(elapsed_frame, m_fx.GetCurFrame(), true);
		m_mesh.vertices = m_verts;
		
	} //End: Update().
	
	
	// 更新.
	private void EEL_gacha_start_01p15_UPDATE(float elapsed_frame, float cur_frame, bool enable_skip)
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
						
						// A pass whose overshoot exceeds the 30-frame life is skipped.
						if (frame <= 30.000f)
						{
							if (m_emit_count < 1)	// 発生数制限.
							{
								m_emit_count ++;
								
								{
									Ptcl ptcl	= null;
									
									int find_x	= m_find_x;
									int find_y	= m_find_y;
									
									// Runs the same cursor scan over the single block, checking up
									// to 16 slots, after which the cursor wraps to slot 0.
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
									
									// The negative overshoot marks the first update. The position
									// is the local origin, so the quad stays centred on the
									// emitter.
									ptcl.frame	= -frame;
									ptcl.init_pos	= emit_pos;
									
									ptcl.pos.x	= ptcl.pos.y	= ptcl.pos.z	= 0.000f;
									
								} //End: // 配置.
								
							} //End: if (m_emit_count < 1).
						} //End: if (frame <= 30.000f).
						
					} //End: for (; m_emit_frame <= 0; m_emit_frame += 60.000f).
				} //End: if (m_emit_frame <= 0).
			} //End: if (CanEmit() == true).
		} //End: if (enable == true).
		
		EEL_gacha_start_01p15_UpdatePtcl(elapsed_frame);
		
	} //End: EEL_gacha_start_01p15_UPDATE().
	
	
	// パーティクルの更新。
	private void EEL_gacha_start_01p15_UpdatePtcl(float elapsed_frame)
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
		
		// Alpha stays at the plugin value, and only red, green and blue vary with age.
		c.a	= c0.a;
		
		Quaternion	q;
		q	= new Quaternion();
		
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
					
					// Past 30 frames the quad is cleared and the slot is freed.
					if (ptcl.frame > 30.000f)
					{
						ClearVtx(v);
						ptcl.frame	= float.MaxValue;
						block.use_count --;
						m_active_num --;
						if ((--Temp_1) == 0) break;
						
						continue;
					}
					
					t	= ptcl.frame;
					// 0.033333 is close to 1/30, so id runs from 0 to about 1 over the life.
					id	= t * 0.033333f;
				}
				else
				{
					t	= ptcl.frame;
					id	= t * 0.033333f;
				}
				
				
				// vtx設定
				{
					// The spin angle is id·π, reaching π at the end of life. It is combined with
					// the emitter rotation r and turned into the quad axes by Rot2Vec.
					float	temp_0	= id * 3.141593f;	// * dt.
					rymUtil.QuaternionZXY(out q, temp_0, 0.000f, 0.000f);
					
					float	temp_4	= id;	// * 2.000f
					
					// temp_4 = id*(2 - id) eases from 0 to 1, so the size 1000*(1 - temp_4) =
					// 1000*(1 - id)^2 shrinks fast and then slowly. Example: id 0.5 gives temp_4
					// 0.75 and a size of 250.
					temp_4	= - temp_4 * (temp_4 - 2.000f);
					
					float	temp_1	= 1.000f - temp_4;
					float	temp_2	= 1.000f - temp_4;
					
					scale.x	= (1000.000f * temp_1);	// * dt.
					scale.y	= (1000.000f * temp_2);	// * dt.
					
					float	temp_7	= id;	// * 2.000f
					float	temp_8;
					
					// The red factor falls from 1 to 0 over the first half of life and then stays
					// at 0.
					if (temp_7 < 0.500f)
					{
						temp_7	*= 2.000f;
						temp_8	= 1.000f - temp_7;
					}
					else
					{
						temp_7	= (temp_7 - 0.500f) / (1.000f - 0.500f);
						temp_8	= 0.000f;
					}
					
					float	temp_9	= id;	// * 2.000f
					float	temp_10;
					
					// The green factor falls linearly from 0.502935 to 0.252446 over the first
					// half, then to 0 at id 1. At id 0.25 it is about 0.37769.
					if (temp_9 < 0.500f)
					{
						temp_9	*= 2.000f;
						temp_10	= 0.502935f + -0.250489f * temp_9;
					}
					else
					{
						temp_9	= (temp_9 - 0.500f) / (1.000f - 0.500f);
						temp_10	= 0.252446f + -0.252446f * temp_9;
					}
					
					float	temp_11	= id;	// * 2.000f
					float	temp_12;
					
					// The blue factor rises from 0 to 1 over the first half and then holds at 1.
					if (temp_11 < 0.500f)
					{
						temp_11	*= 2.000f;
						temp_12	= temp_11;
					}
					else
					{
						temp_11	= (temp_11 - 0.500f) / (1.000f - 0.500f);
						temp_12	= 1.000f;
					}
					
					c.r	= c0.r * temp_8;
					c.g	= c0.g * temp_10;
					c.b	= c0.b * temp_12;
					
					// The position stays the origin, so only the axes carry the spin and the size.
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
					
					m.GetRotate(out pos, ref pos);
					
					rymUtil.QuaternionMul(ref q, ref r);
					
					pos.x += pos_emitter.x;
					pos.y += pos_emitter.y;
					pos.z += pos_emitter.z;
					
					Rot2Vec(out vx, out vy, ref q);
					
					pos.x -= pos_emitter.x;
					pos.y -= pos_emitter.y;
					pos.z -= pos_emitter.z;
					
					{
						float	temp_6	= scale.x * s.x;	// * dt
						float	temp_13	= scale.y * s.y;	// * dt
						
						vx.x *= temp_6;	// * dt
						vx.y *= temp_6;	// * dt
						vx.z *= temp_6;	// * dt
						
						vy.x *= temp_13;	// * dt
						vy.y *= temp_13;	// * dt
						vy.z *= temp_13;	// * dt
					}
					
					SetVtxPos(v, ref pos, ref vx, ref vy);
					
					rymFXParticle2Base.SetVtxColor(colors, v, ref c);
					
					if ((--Temp_1) == 0) break;
					
				} //End: // vtx設定.
			} //End: for (int i = 15; i >= 0; i--).
		} //End: foreach (Block block in m_blocks).
		return;
	} //End: EEL_gacha_start_01p15_UpdatePtcl().
} //End: class EeL_gacha_start_01p15 : rymFXParticle2Base.
} //End: namespace eel.
