/*
 * Instances are made through CI, the shared mesh is built once by CSI, and each instance spawns
 * one particle every 20 frames at its plug position until the current frame passes the plug's end.
 * Update only emits and stores the elapsed time. CA later uses that time to age particles and drop
 * any older than 20 frames. For each live particle it appends a quad of fixed size and colour to
 * the shared sample's vertex arrays at their running index m_child_pi. CA zeroes the stored time,
 * so a second CA without an Update ages nothing.
 */
using UnityEngine;
using rymH = rhyme.rymHandle;
using rymF = rhyme.rymFXObjectBase;
using rymFX = rhyme.rymFXObject;
using rymO = rhyme.rymObject;
using rymS = rhyme.rymSingle;
using rymMatrix3x3 = rhyme.rymMatrix3x3;
using rymAssert = rhyme.rymUtil.rymAssert;

namespace eel
{
	class EeL_slot_light3_02p7 : rhyme.rymFXParticle2Base
	{
		private const int			PTCL_MAX_NUM=16;
		private const int			FIND_NUM=16;
		private const float			PTCL_LIFE=20.0f;
		private const float			RECIP_PTCL_LIFE=0.05f;
		/// <summary>
		/// CA advances the shared write index by this much for each quad.
		/// </summary>
		private const int			VERT_PER_PTCL=4;
		
		private Block[]				m_blocks;
		private float				m_elapsed_frame=0f;
		
		public EeL_slot_light3_02p7() : base(7)
		{
		}
		
		public override void CSI(int num)
		{
			this.m_max_ptcl_num = 1;
			Vector2[] uvs0={
				new Vector2(0.000000f,0.000000f) ,
				new Vector2(1.000000f,0.000000f) ,
				new Vector2(0.000000f,1.000000f) ,
				new Vector2(1.000000f,1.000000f) ,
			};
			// Room for num quads, coloured from the root effect's plug colour.
			InitMesh(num*1, new Color(1.000000f,1.000000f,1.000000f,1.000000f)*((rymFX)m_p2child_work.root).m_plug.real_color, uvs0);
		}
		
		public override void Init()
		{
			m_blocks=new Block[1];
			for(int bi=0; bi<1; bi++) m_blocks[bi]=new Block();
		}
		
		public override void Update(Camera camera, float elapsed_frame)
		{
			E(elapsed_frame, m_fx_cur_frame, true);
		}
		
		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float rltt_frame=cur_frame;
			
			// Only the end frame is checked here, so emission runs from the first Update until
			// cur_frame exceeds end.
			bool bl=cur_frame<=m_p2child_plug.end;
			if(bl && CanEmit())
			{
				m_emit_frame-=elapsed_frame;
				if(m_emit_frame<=0)
				{
					Vector3 emit_pos=m_p2child_plug.pos;
					for(;m_emit_frame<=0;m_emit_frame+=20)
					{
						// ここから
						float _stf;		// normalized start frame
						{
							float _s=rltt_frame;
							_stf=_s/m_p2child_plug.end;
						}
						// _sf frames have passed since this spawn was due; it is stored as a
						// negative frame, and CA turns that into the age on its first ageing pass.
						float _sf=-m_emit_frame;
						if(_sf<=PTCL_LIFE)
						{
							Ptcl newptcl=null;
							// Free-slot search over the single 16-slot block from the stored
							// cursor; if the pool is full, the spawn is dropped.
							int find_x=m_find_x, find_y=m_find_y;
							for(int n=FIND_NUM;n>0;)
							{
								Block block=m_blocks[find_y];
								for(;find_x<PTCL_MAX_NUM;find_x++, n--)
								{
									if(block.ptcls[find_x].frame==3.402823E+38f)
									{
										newptcl=block.ptcls[find_x];
										
										block.use_count++;
										m_active_num++;
										m_find_x=find_x+1;
										m_find_y=find_y;
										n=0;
										break;
									}
								}
								find_x=0;
								if(++find_y>=1) find_y=0;
							}
							m_find_x=find_x;
							m_find_y=find_y;
							
							if(newptcl==(Ptcl)null) continue;
							
							newptcl.frame=-_sf;
							newptcl.init_pos=emit_pos;		// キューブぶんのエミッタ位置デフォルト
							newptcl.pos.x=newptcl.pos.y=newptcl.pos.z=0.0f;
						}
					}
				}
			}
			
			// Kept for CA, which runs later and resets it to 0.
			m_elapsed_frame=elapsed_frame;
		}
		
		public override void CA()
		{
			float elapsed_frame=m_elapsed_frame;
			m_elapsed_frame=0;
			
			Vector3 pos, init_pos, hscale, buff_pos, right, up;
			Quaternion init_rot;
			rymMatrix3x3 init_m;
			bool b=GetTRS_C(out pos, out init_pos, out init_rot, out hscale, out init_m, out buff_pos, out right, out up);
			bool flag=(elapsed_frame>0);
			
			Color color=m_p2child_plug.color, buff_color=new Color();
			m_update_color=true;
			buff_color.r=color.r;
			buff_color.g=color.g;
			buff_color.b=color.b;
			buff_color.a=color.a;
			
			// Fixed quad axes, about 50 and 55 units long, perpendicular and tilted 10 degrees in
			// the XY plane. They are scaled and rotated once and shared by every particle.
			Vector3 buff_right=new Vector3(49.240387f,-8.682413f,-0);
			Vector3 buff_up=new Vector3(9.550653f,54.164425f,0);
			
			// ボードのスケール適用
			buff_right*=hscale.x;
			buff_up*=hscale.y;
			init_m.GetRotate(out buff_right, ref buff_right);
			init_m.GetRotate(out buff_up, ref buff_up);
			
			// Quads go into the shared sample's arrays, starting at its current write index.
			rymFX _stsi=m_p2child_work.sample;
			int vert_pi=_stsi.m_child_pi;
			Vector2[] uvs=_stsi.m_uvs;
			Color[] colors=_stsi.m_colors;
			
			foreach(Block block in m_blocks)
			{
				if(block==null) break;
				
				if(block.use_count>0)
				{
					int ui=block.use_count;
					for(int i=PTCL_MAX_NUM; --i>=0;)
					{
						Ptcl ptcl=block.ptcls[i];
						
						if(ptcl.frame!=3.402823E+38f)
						{
							float f2, f;
							
							// 生存時間計算
							if(flag)
							{
								if(ptcl.frame>=0) f2=ptcl.frame+=elapsed_frame;
								else f2=ptcl.frame=-ptcl.frame;
								// An expired particle is freed at once and writes no quad.
								if(ptcl.frame>PTCL_LIFE)
								{
									ptcl.frame=3.402823E+38f;
									block.use_count--;
									m_active_num--;
									
									if(--ui==0) break;
									continue;
								}
								f=ptcl.frame;
								{
									float _s=f*RECIP_PTCL_LIFE;
								}
							}
							else			// 計算せず保持してる結果を使う
							{
								f=ptcl.frame;
								{
									float _s=f*RECIP_PTCL_LIFE;
								}
							}
							// 生存時間計算ここまで
							
							// 位置
							if(b)
							{
								buff_pos.x=ptcl.pos.x*hscale.x;
								buff_pos.y=ptcl.pos.y*hscale.y;
								buff_pos.z=ptcl.pos.z*hscale.z;
								
								init_m.GetRotate(out buff_pos, ref buff_pos);		// キューブのY軸が表向き
							}
							else
							{
								buff_pos=ptcl.pos;
								
								init_m.GetRotate(out buff_pos, ref buff_pos);		// キューブのY軸が表向き
							}
							
							buff_pos.x+=pos.x;
							buff_pos.y+=pos.y;
							buff_pos.z+=pos.z;
							
							buff_pos.x-=init_pos.x;		// m_vertsはローカルでのデータなので引く
							buff_pos.y-=init_pos.y;
							buff_pos.z-=init_pos.z;
							
							// Quads are packed: each live particle takes the next four vertices
							// whatever its slot index, so freed slots leave no gaps.
							SetVtxPos_C(vert_pi, ref buff_pos, ref buff_right, ref buff_up, ref uvs, ref colors);
							SetVtxColor(colors, vert_pi, ref buff_color);
							vert_pi+=VERT_PER_PTCL;
							
							if(--ui==0) break;
						}
					}
				}
			}
			
			// Writing the index back lets the next instance that shares this sample append after
			// these quads.
			_stsi.m_child_pi=vert_pi;
		}
		
		public override rymFX CI(float ptcl_life)
		{
			return P2ChildObject_Script_Instantiate_Init(new EeL_slot_light3_02p7(), ptcl_life);
		}
		
		private class Ptcl
		{
			public Vector3				pos;
			public Vector3				init_pos;		// キューブぶんのエミッタ位置
			
			public float				frame=3.402823E+38f;
		}
		
		private class Block
		{
			public int					use_count;
			
			public Ptcl[]				ptcls=new Ptcl[PTCL_MAX_NUM];
			
			public Block()
			{
				for(int i=PTCL_MAX_NUM;--i>=0;) ptcls[i]=new Ptcl();
			}
		}
	};
}
