/*
 * Drives a pool of 16 camera-facing quads that spawn one every 20 frames at the emitter position
 * and live 20 frames each. Over that life each quad grows, fades in and out, and keeps a random
 * roll and tint. Update first refreshes the child samples, then E emits into free slots and calls
 * P. P ages every live particle, writes its four vertices and colour, and passes its pose to the
 * particle's child object. m_verts is pushed to the mesh only after that. A slot is free while its
 * frame holds the 3.402823E+38f sentinel, and use_count and m_active_num count the taken slots.
 */
using System;
using UnityEngine;
using rymH = rhyme.rymHandle;
using rymF = rhyme.rymFXObjectBase;
using rymFX = rhyme.rymFXObject;
using rymO = rhyme.rymObject;
using rymS = rhyme.rymSingle;
using rymU = rhyme.rymUtil;
using rymMatrix3x3 = rhyme.rymMatrix3x3;
using rymAssert = rhyme.rymUtil.rymAssert;

namespace eel
{
	class EeL_slot_light3_02p6 : rhyme.rymFXParticle2Base
	{
		private const int			PTCL_MAX_NUM=16;
		private const int			FIND_NUM=16;
		private const float			PTCL_LIFE=20.0f;
		/// <summary>
		/// Multiplying an age of 0..20 frames by this gives the normalized life s of 0..1.
		/// </summary>
		private const float			RECIP_PTCL_LIFE=0.05f;
		
		/// <summary>
		/// A single block holds all 16 slots; P stops at a null entry.
		/// </summary>
		private Block[]				m_blocks = new Block[1];
		
		public EeL_slot_light3_02p6(object[] child_objects) : base(6) {
			P2ChildObject_Script_InitChildSamples(child_objects);
			P2ChildObject_Script_InitChildSamples(this);
		}
		
		public override void Init()
		{
			this.m_max_ptcl_num = 1;
			
			Vector2[] uvs0={
				new Vector2(0.000000f,0.000000f) ,
				new Vector2(1.000000f,0.000000f) ,
				new Vector2(0.000000f,1.000000f) ,
				new Vector2(1.000000f,1.000000f) ,
			};
			InitMesh(16, new Color(1.000000f,1.000000f,1.000000f,1.000000f)*m_plug.real_color, uvs0);
			// Each block owns 16 quads of 4 vertices, hence the vertex offset bi*64.
			for(int bi=0; bi<1; bi++) m_blocks[bi]=new Block(bi*64);
			InitSamples();
		}
		
		public override void Update(Camera camera, float elapsed_frame)
		{
			UpdateSamples();
			E(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices=m_verts;
		}
		
		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float rltt_frame=cur_frame-m_plug.start;
			
			bool bl=m_plug.IsEnable(cur_frame);
			if(bl && CanEmit())
			{
				// The timer counts down by the elapsed frames, and each pass of the loop below
				// spawns one particle and adds 20, so one long frame can emit several.
				m_emit_frame-=elapsed_frame;
				if(m_emit_frame<=0)
				{
					Vector3 emit_pos=m_plug.transform.position;
					for(;m_emit_frame<=0;m_emit_frame+=20)
					{
						// ここから
						float _stf;		// normalized start frame
						{
							float _s=rltt_frame%m_plug.frame_num;
							_stf=_s/m_plug.frame_num;
						}
						// _sf is how many frames ago this spawn was due. Example: a timer of 1 and
						// a 46-frame step give -45. The passes at -45 and -25 are skipped because
						// those particles would already be past the 20-frame life. The pass at -5
						// emits one particle aged 5, and the timer ends at 15.
						float _sf=-m_emit_frame;
						if(_sf<=PTCL_LIFE)
						{
							Ptcl newptcl=null;
							// Scans the block from the stored cursor for a slot holding the free
							// sentinel and claims it by raising both counters; if none is free,
							// the continue below drops the spawn.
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
							
							// The negative frame carries the back-dated age, and P flips it to
							// +_sf on its first pass instead of adding elapsed_frame.
							newptcl.frame=-_sf;
							newptcl.init_pos=emit_pos;		// キューブぶんのエミッタ位置デフォルト
							newptcl.pos.x=newptcl.pos.y=newptcl.pos.z=0.0f;
							
							float _r0=m_rand.GetFloatSymmetry((float)System.Math.PI*2.0f);		
							rymU.QuaternionZXY(out newptcl.rot, _r0, 0, 0);
							
							// Per-channel tint factors fixed at birth; P multiplies them into red,
							// green and blue.
							newptcl.w0=0.502935f*(1.0f-m_rand.GetFloat(1));
							newptcl.w1=0.502935f*(1.0f-m_rand.GetFloat(1));
							newptcl.w2=0.502935f*(1.0f-m_rand.GetFloat(1));
						}
					}
				}
			}
			
			P(elapsed_frame);
		}
		
		private class Ptcl
		{
			public Vector3				pos;
			public Vector3				init_pos;		// キューブぶんのエミッタ位置
			public Quaternion			rot;			// 回転量
			
			public float				frame=3.402823E+38f;
			public float				w0;
			public float				w1;
			public float				w2;
				
			public rymF[]				child_objects=new rymF[1];
		}
		
		/// <summary>
		/// A group of PTCL_MAX_NUM slots sharing one vertex range; use_count lets P stop scanning
		/// once all live slots have been seen.
		/// </summary>
		private class Block
		{
			public int					use_count;
			public int					idx_top;			// verts先頭インデックス(z方向は除く)
			
			public Ptcl[]				ptcls=new Ptcl[PTCL_MAX_NUM];
			
			public Block(int idx)
			{
				idx_top=idx;
				for(int i=PTCL_MAX_NUM;--i>=0;) ptcls[i]=new Ptcl();
			}
		}
		
		private void P(float elapsed_frame)
		{
			Vector3 hpos, hscale, buff_pos, buff_right, buff_up;
			Quaternion init_rot;
			rymMatrix3x3 init_m;
			// When b is true, particle offsets are multiplied by hscale before rotation.
			bool b=GetTRS(out hpos, out init_rot, out hscale, out init_m, out buff_pos, out buff_right, out buff_up);
			bool flag=(elapsed_frame>0);
			P2ChildObject_Script_ChildProcInfo cpi=new P2ChildObject_Script_ChildProcInfo(elapsed_frame, m_child_samples);
			// とりあえずデフォで設定
			cpi.life=PTCL_LIFE;
			cpi.scale.z=1.0f*hscale.z;
			
			P2ChildObject_Script_Proc(m_child_objs, elapsed_frame);
			
			Color color=m_plug.real_color, buff_color=new Color();
			m_update_color=true;
			Quaternion rot=new Quaternion();
			Vector3 buff_scale=new Vector3(1, 1, 1);
			
			Vector2[] uvs=m_uvs;
			Color[] colors=m_colors;
			foreach(Block block in m_blocks)
			{
				if(block==null) break;
				
				if(block.use_count>0)
				{
					// ui counts the live slots still to visit, so the loop breaks as soon as the
					// last one is handled.
					int ui=block.use_count;
					for(int i=PTCL_MAX_NUM; --i>=0;)
					{
						Ptcl ptcl=block.ptcls[i];
						
						if(ptcl.frame!=3.402823E+38f)
						{
							int vi=block.idx_top+(i<<2);
							float s, f2, f;
							bool on;
							
							// 生存時間計算
							if(flag)
							{
								if(ptcl.frame>=0) f2=ptcl.frame+=elapsed_frame;
								else f2=ptcl.frame=-ptcl.frame;
								// Past 20 frames the age is clamped and on is cleared. The quad is
								// not redrawn, but the child gets one last update at s=1 before
								// the slot is freed below.
								if(ptcl.frame>PTCL_LIFE)
								{
									f2-=ptcl.frame-PTCL_LIFE;
									ptcl.frame=PTCL_LIFE;
									on=false;
									f=PTCL_LIFE;
									s=1;
								}
								else
								{
									on=true;
									f=ptcl.frame;
									s=f*RECIP_PTCL_LIFE;
								}
							}
							else			// 計算せず保持してる結果を使う
							{
								on=true;
								f=ptcl.frame;
								s=f*RECIP_PTCL_LIFE;
							}
							// 生存時間計算ここまで
							
							// 姿勢
							rot=ptcl.rot;
							
							// 大きさ
							float scale_x, scale_y;
							{
								float v=s;
								v*=v;
								
								// Growth eases in with s squared: s=0 gives 1, s=0.5 gives 1.375
								// and s=1 gives 2.5, so the quad goes from 150 to 375 units before
								// hscale.
								scale_x=1+1.5f*v;
								scale_y=1+1.5f*v;
							}
							buff_scale.x=150*scale_x;
							buff_scale.y=150*scale_y;
							// The child gets the bare growth factor times hscale, not the 150-unit
							// quad size.
							cpi.scale.x=scale_x*hscale.x;
							cpi.scale.y=scale_y*hscale.y;
							
							// 色
							float wc0=ptcl.w0;
							float wc1=ptcl.w1;
							float wc2=ptcl.w2;
							
							buff_color.r=color.r*wc0;
							buff_color.g=color.g*wc1;
							buff_color.b=color.b*wc2;
							
							// アルファ
							float alpha;
							float al=s;
							// Up to s=0.3 alpha is (s/0.3) squared, so s=0.15 gives 0.25. Between
							// 0.3 and 0.7 alpha holds at 1. After that t=(s-0.7)/0.3 feeds the
							// ease-out -t(t-2) and alpha is one minus the result, so s=0.85 gives
							// 0.25 and s=1 gives 0.
							if(al<0.29999999998f)
							{
								// 0.0-0.3
								al*=3.3333333333333331483316478148238f;
								al*=al;
								alpha=al;
							}
							else if(al<0.69999999997f)
							{
								// 0.3-0.7
								al-=0.3f;
								al*=2.5f;
								alpha=1;
							}
							else
							{
								// 0.7-1.0
								al=(al-0.7f);
								al*=3.3333333333333331483316478148238f;
								al=-al*(al-2.0f);
								alpha=1.0f-al;
							}
							buff_color.a=color.a*alpha;
							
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
							
							// 姿勢
							rymU.QuaternionMul(ref rot, ref init_rot);
							
							buff_pos.x+=hpos.x;
							buff_pos.y+=hpos.y;
							buff_pos.z+=hpos.z;
							// rot now includes the effect rotation, so the right and up axes
							// follow both it and the particle's own roll.
							Rot2Vec(out buff_right, out buff_up, ref rot);
							
							// The child gets the world position, taken before hpos is removed
							// again.
							cpi.pos=buff_pos;
							
							buff_pos.x-=hpos.x;		// m_vertsはローカルでのデータなので引く
							buff_pos.y-=hpos.y;
							buff_pos.z-=hpos.z;
							
							// XYスケール
							float scale_x2=buff_scale.x*hscale.x;
							float scale_y2=buff_scale.y*hscale.y;
							buff_right.x*=scale_x2;
							buff_right.y*=scale_x2;
							buff_right.z*=scale_x2;
							buff_up.x*=scale_y2;
							buff_up.y*=scale_y2;
							buff_up.z*=scale_y2;
							// XYスケールここまで
							
							if(on)
							{
								SetVtxPos(vi, ref buff_pos,  ref buff_right, ref buff_up);
								SetVtxColor(colors, vi, ref buff_color);
							}
							
							// 子FXを処理
							cpi.rot=rot;
							cpi.color=buff_color;
							P2ChildObject_Script_Proc(ref cpi, ptcl.child_objects, s);
							// 子FX処理ここまで
							
							if(!on)
							{
								// Releases a particle that expired this pass: it clears the quad,
								// frees the child, restores the sentinel and lowers both counters.
								ClearVtx(vi);
								FreeChild(ptcl.child_objects);
								ptcl.frame=3.402823E+38f;
								block.use_count--;
								m_active_num--;
							}
							
							if(--ui==0) break;
						}
					}
				}
			}
		}
		
		public override void Draw(Camera camera)
		{
			base.Draw(camera);
			DrawSamples();
		}
	};
}
