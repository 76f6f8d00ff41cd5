/*
 * Emits fire streaks: every 2 frames a particle with a random life around 24 frames leaves the
 * emitter along a jittered direction, and its starting size depends on how far the effect has run.
 * P moves each particle at a speed that eases from w0 to w1 and adds an upward drift. It also
 * steps a 4x4 flipbook by age with random U/V mirroring and fades green and blue out. Each quad is
 * stretched along its motion and turned about that axis toward the camera, so a particle needs one
 * pass to record prev_pos before it is drawn.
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
	class EeL_slot_mufrer_fire_01p0 : rhyme.rymFXParticle2Base
	{
		private const int			PTCL_MAX_NUM=16;
		private const int			FIND_NUM=16;
		
		private Block[]				m_blocks=new Block[1];
		
		public EeL_slot_mufrer_fire_01p0() : base(0)
		{
		}
		/// <summary>
		/// frame holds both the age and the free sentinel; the other fields are fixed at emission
		/// except pos, prev_pos and move_dir.
		/// </summary>
		private class Ptcl
		{
			public Vector3				pos;
			/// <summary>
			/// The emitter pose is captured at birth, so particles stay where they were launched
			/// instead of following the emitter.
			/// </summary>
			public Vector3				init_pos;
			public rymMatrix3x3			init_rot;		// キューブぶんのエミッタ回転
			public float				life;
			public float				frame=3.402823E+38f;
			public Vector3				speed;
			public float				scale_x;
			public float				scale_y;
			/// <summary>
			/// Random bits: bit 16 mirrors U and bit 17 mirrors V.
			/// </summary>
			public uint					unique;
			/// <summary>
			/// x at the sentinel means no position has been recorded yet.
			/// </summary>
			public Vector3				prev_pos;
			/// <summary>
			/// The last normalized motion direction, reused when the particle barely moves; x at
			/// the sentinel means there is none yet.
			/// </summary>
			public Vector3				move_dir;
			public float				w0;
			public float				w1;
		}
		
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
		
		/// <summary>
		/// Lower-left corners of the 16 cells of a 4x4 sheet, 0.25 apart, starting with the top
		/// row.
		/// </summary>
		private static Vector2[] ms_uvs={
			new Vector2(0.000000f,0.750000f) ,
			new Vector2(0.250000f,0.750000f) ,
			new Vector2(0.500000f,0.750000f) ,
			new Vector2(0.750000f,0.750000f) ,
			new Vector2(0.000000f,0.500000f) ,
			new Vector2(0.250000f,0.500000f) ,
			new Vector2(0.500000f,0.500000f) ,
			new Vector2(0.750000f,0.500000f) ,
			new Vector2(0.000000f,0.250000f) ,
			new Vector2(0.250000f,0.250000f) ,
			new Vector2(0.500000f,0.250000f) ,
			new Vector2(0.750000f,0.250000f) ,
			new Vector2(0.000000f,0.000000f) ,
			new Vector2(0.250000f,0.000000f) ,
			new Vector2(0.500000f,0.000000f) ,
			new Vector2(0.750000f,0.000000f) ,
		};
		
		public override void Init()
		{
			this.m_max_ptcl_num = 8;
			
			Vector2[] uvs0;
			{
				Vector2	right_down2=new Vector2(0.000000f,0.000000f);
				Vector2	right_down=new Vector2(0.000000f,0.000000f);
				Vector2	left_down=new Vector2(0.000000f,0.000000f);
				Vector2	left_down2=new Vector2(0.000000f,0.000000f);
				// All-zero placeholder UVs; P writes real UVs per quad and Update pushes m_uvs
				// every frame.
				uvs0=new Vector2[]{ right_down2, right_down, left_down, left_down2 };
			}
			
			InitMesh(16, new Color(1.000000f,1.000000f,1.000000f,1.000000f)*m_plug.real_color, uvs0);
			for(int bi=0; bi<1; bi++) m_blocks[bi]=new Block(bi*64);
		}
		
		public override void Update(Camera camera, float elapsed_frame)
		{
			E(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices=m_verts;
			m_mesh.uv=m_uvs;
		}
		
		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float rltt_frame=cur_frame-m_plug.start;
			
			bool bl=m_plug.IsEnable(cur_frame);
			if(bl && CanEmit())
			{
				m_emit_frame-=elapsed_frame;
				if(m_emit_frame<=0)
				{
					Vector3 emit_pos=m_plug.transform.position;
					Quaternion emit_rot=m_plug.transform.rotation;
					rymMatrix3x3 emit_m=new rymMatrix3x3();
					emit_m.FromQuaternion(ref emit_rot);
					for(;m_emit_frame<=0;m_emit_frame+=2)
					{
						float _stf=rltt_frame;
						float _stf2=_stf/m_plug.frame_num;
						float _sf=-m_emit_frame;
						// Life is drawn per particle, and a spawn whose overdue age _sf already
						// exceeds it is skipped.
						float _l=24+m_rand.GetFloatSymmetry(8.0f);
						if(_sf<=_l)
						{
							Ptcl newptcl=null;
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
							
							newptcl.life=_l;
							newptcl.frame=-_sf;
							newptcl.init_pos=emit_pos;		// キューブぶんのエミッタ位置デフォルト
							newptcl.init_rot=emit_m;
							newptcl.pos.x=newptcl.pos.y=newptcl.pos.z=0.0f;
							
							{
								newptcl.speed.x=-0.5f;
								newptcl.speed.y=0.866025f;
								newptcl.speed.z=0.000000f;
								
								// The base direction (-0.5, 0.866, 0) is a unit vector 120 degrees
								// from X in the XY plane, turned by three random angles scaled to
								// 30 degrees in radians.
								rymU.RotateZXY(ref newptcl.speed, m_rand.GetFloatSymmetry((float)System.Math.PI*30.0f/180.0f), m_rand.GetFloatSymmetry((float)System.Math.PI*30.0f/180.0f), m_rand.GetFloatSymmetry((float)System.Math.PI*30.0f/180.0f));
								
							}
							
							
							{
								// 初期サイズ計算
								float scale_x, scale_y;
								{
									// _stf2 is the effect frame over frame_num. In the first
									// quarter, v=(4t)^2 moves the base from 200 toward 60 and 75
									// with a jitter range of 50-30v. For example, t=0.125 gives
									// v=0.25, sx=165+d and sy=168.75+d, with range 42.5. Later
									// spawns use 60 and 75 plus one shared random offset.
									float _v=_stf2;
									if(_v<0.25f)
									{
										_v*=4;
										_v*=_v;
										float _d=m_rand.GetFloatSymmetry(50+-30*_v);
										scale_x=200+-140*_v+_d;
										scale_y=200+-125*_v+_d;
									}
									else
									{
										_v=(_v-0.25f)*1.333333f;
										float _a=m_rand.GetFloatSymmetry(20.000000f);
										scale_x=60+_a;
										scale_y=75+_a;
									}
								}
								newptcl.scale_x=scale_x;
								newptcl.scale_y=scale_y;
								
							}
							
							// UV反転フラグ
							{
								newptcl.unique=m_rand.GetUIntMax();
							}
							
							// 速度
							float w0, w1;
							{
								// Travel speed factors at birth and at death.
								w0=10+m_rand.GetFloatSymmetry(5.0f);
								w1=2+m_rand.GetFloatSymmetry(1.0f);
							}
							newptcl.w0=w0;
							newptcl.w1=w1;
							newptcl.prev_pos.x=3.402823E+38f;
							newptcl.move_dir.x=3.402823E+38f;
						}
					}
				}
			}
			
			P(elapsed_frame);
		}
		
		private void P(float elapsed_frame)
		{
			Vector3 hpos, hscale, buff_pos, buff_up, buff_right;
			Quaternion init_rot;
			rymMatrix3x3 init_m;
			bool b=GetTRS(out hpos, out init_rot, out hscale, out init_m, out buff_pos, out buff_up, out buff_right);
			bool flag=(elapsed_frame>0);
			Vector2 uv0=new Vector2(0, 0);
			Vector2 uv1=new Vector2(1, 1);
			Vector2 uv_right, uv_down;
			// 全部のPtclで共通で使われる色
			Color color=m_plug.real_color, buff_color=new Color();
			m_update_color=true;
			buff_color.r=color.r;
			buff_color.a=color.a;
			
			Vector3 buff_scale=new Vector3(1, 1, 1);
			
			Vector2[] uvs=m_uvs;
			Color[] colors=m_colors;
			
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
							int vi=block.idx_top+(i<<2);
							float s, f2, f;
							
							// 生存時間計算
							if(flag)
							{
								// Normally the step is elapsed_frame. On the first pass the
								// negative frame is flipped and its back-dated age becomes the
								// step, so the particle catches up on the time it was overdue.
								if(ptcl.frame>=0) { f2=elapsed_frame; ptcl.frame+=f2; }
								else f2=ptcl.frame=-ptcl.frame;
								// Expired particles are cleared and freed immediately, without a
								// final draw.
								if(ptcl.frame>ptcl.life)
								{
									ClearVtx(vi);
									ptcl.frame=3.402823E+38f;
									block.use_count--;
									m_active_num--;
									
									if(--ui==0) break;
									continue;
								}
								f=ptcl.frame;
								s=f/ptcl.life;
								
								// 速度反映＆座標更新
								{
									float wk0=f2;
									float idou_fac;
									{
										float d=f/ptcl.life;
										// The ease-out d=-t(t-2), with t=age/life, moves the
										// factor from w0 to w1. For example, t=0.5 gives d=0.75,
										// so w0=10 and w1=2 give 10-0.75*8=4.
										d=-d*(d-2);
										idou_fac=ptcl.w0+(ptcl.w1-ptcl.w0)*d;
									}
									wk0*=idou_fac;
									ptcl.pos.x+=ptcl.speed.x*wk0;
									ptcl.pos.y+=ptcl.speed.y*wk0;
									ptcl.pos.z+=ptcl.speed.z*wk0;
								}
							}
							else			// 計算せず保持してる結果を使う
							{
								f=ptcl.frame;
								s=f/ptcl.life;
							}
							// 生存時間計算ここまで
							
							// 大きさ
							{
								buff_scale.x=ptcl.scale_x;
								buff_scale.y=ptcl.scale_y;
							}
							
							// 色
							{
								float wc0, wc1;
								float v=s;
								
								// Green and blue fall linearly to 0 at end of life while red and
								// alpha stay at the plug values; s=0.5 gives factors of 0.3767 and
								// 0.0636.
								wc0=0.753425f+-0.753425f*v;
								wc1=0.127202f+-0.127202f*v;
								
								buff_color.g=color.g*wc0;
								buff_color.b=color.b*wc1;
							}
							
							// UV
							if((ptcl.unique&1<<16)==0)
							{
								uv_right.x=uv1.x;
								uv_down.x=uv0.x;
							}
							else
							{
								uv_right.x=uv0.x;
								uv_down.x=uv1.x;
							}
							if((ptcl.unique&1<<17)==0)
							{
								uv_right.y=uv1.y;
								uv_down.y=uv0.y;
							}
							else
							{
								uv_right.y=uv0.y;
								uv_down.y=uv1.y;
							}
							
							// The cell index comes from age, and 15.999 keeps s=1 on cell 15;
							// s=0.5 picks cell 7.
							uint vi2=(uint)(15.999f*s);
							if((ptcl.unique&1<<16)==0)
							{
								// Unmirrored, uv_right gets cell.x+0.25 and uv_down gets cell.x,
								// and mirroring swaps them. For cell 7 (0.75, 0.5) unmirrored, x
								// spans 0.75 to 1.0 and y spans 0.5 to 0.75.
								uv_right.x-=1-ms_uvs[vi2].x-0.25f;
								uv_down.x=uv_right.x-0.25f;
							}
							else
							{
								uv_right.x+=ms_uvs[vi2].x;
								uv_down.x=uv_right.x+0.25f;
							}
							if((ptcl.unique&1<<17)==0)
							{
								uv_right.y-=1-ms_uvs[vi2].y-0.25f;
								uv_down.y=uv_right.y-0.25f;
							}
							else
							{
								uv_right.y+=ms_uvs[vi2].y;
								uv_down.y=uv_right.y+0.25f;
							}
							
							// 位置
							if(b)
							{
								buff_pos.x=ptcl.pos.x*hscale.x;
								buff_pos.y=ptcl.pos.y*hscale.y;
								buff_pos.z=ptcl.pos.z*hscale.z;
								
								ptcl.init_rot.GetRotate(out buff_pos, ref buff_pos);
							}
							else
							{
								buff_pos=ptcl.pos;
								
								ptcl.init_rot.GetRotate(out buff_pos, ref buff_pos);
							}
							
							buff_pos.x+=ptcl.init_pos.x;
							buff_pos.y+=ptcl.init_pos.y;
							buff_pos.z+=ptcl.init_pos.z;
							
							{
								float _v=ptcl.frame;
								// The drift grows as frame(frame+1)/2 times 0.002, so age 20 gives
								// 210*0.002=0.42 units.
								float _v2=_v*0.5f*(_v+1);
								buff_pos.y+=_v2*0.002f;
							}

							// The first pass only records the position and draws nothing for this
							// slot.
							if(ptcl.prev_pos.x==3.402823E+38f) 
							{
								ptcl.prev_pos=buff_pos; 
								
								
								if(--ui==0) break;
								continue;
							}

							// バンバルディング
							{
								buff_right.x=buff_pos.x-ptcl.prev_pos.x;
								buff_right.y=buff_pos.y-ptcl.prev_pos.y;
								buff_right.z=buff_pos.z-ptcl.prev_pos.z;
								float _len=buff_right.x*buff_right.x+buff_right.y*buff_right.y+buff_right.z*buff_right.z;
								// The direction is renewed only after a move of more than 0.01
								// units (squared length 0.0001). prev_pos holds until then, so
								// slow motion builds up into one step.
								if(_len>0.0001f)
								{
									_len=1/Mathf.Sqrt(_len);
									buff_right.x*=_len;	// prev_posと現座標との方向を求める
									buff_right.y*=_len;
									buff_right.z*=_len;
									
									ptcl.move_dir=buff_right;		// 保持しておく
									ptcl.prev_pos=buff_pos;
								}
								else if(ptcl.move_dir.x==3.402823E+38f)
								{
									// There is no motion yet and no stored direction, so this slot
									// is skipped.
									if(--ui==0) break;
									continue;
								}
								else
								{
									buff_right=ptcl.move_dir;		// 保持しておいた物を使う
								}
								
								if(buff_right.x==0.0f && buff_right.y==0.0f && buff_right.z==0.0f)
								{
									buff_up=_cam_right;
								}
								else
								{
									// Viewからone_pointへのベクトル＝ビューの向きを算出
									float x=_cam_pos.x-buff_pos.x, y=_cam_pos.y-buff_pos.y, z=_cam_pos.z-buff_pos.z;
									// The cross product of the motion direction with the vector to
									// the camera gives a width axis across both, so the streak
									// turns about its motion toward the viewer.
									buff_up.x=buff_right.y*z-y*buff_right.z;
									buff_up.y=buff_right.z*x-z*buff_right.x;
									buff_up.z=buff_right.x*y-x*buff_right.y;
									// 外積の正規化なのでNormalize
									buff_up.Normalize();
								}
								
								buff_pos.x-=hpos.x;
								buff_pos.y-=hpos.y;
								buff_pos.z-=hpos.z;
								
								// XYスケール
								float scale_x=buff_scale.x*hscale.x;
								float scale_y=buff_scale.y*hscale.y;
								// 移動方向に合わせて先端をずらす
								float wk=-0.2f*scale_y;
								// The quad is shifted back against the motion by 0.2 times the
								// length scale.
								buff_pos.x+=buff_right.x*wk;
								buff_pos.y+=buff_right.y*wk;
								buff_pos.z+=buff_right.z*wk;
								// Width follows scale_x on the camera-facing axis, and length
								// follows scale_y along the motion.
								buff_up.x*=scale_x;
								buff_up.y*=scale_x;
								buff_up.z*=scale_x;
								buff_right.x*=scale_y;
								buff_right.y*=scale_y;
								buff_right.z*=scale_y;
								// XYスケールここまで
								
								SetVtxPos(vi, ref buff_pos,  ref buff_up, ref buff_right);
								SetVtxUV(uvs, vi, ref uv_right, ref uv_down);
								SetVtxColor(colors, vi, ref buff_color);
							}
							
							if(--ui==0) break;
						}
					}
				}
			}
		}
	}
}
