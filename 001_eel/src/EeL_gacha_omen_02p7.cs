/*
 * Shows one billboard quad at the transform that lives 60 frames, pulses in size and cycles its
 * color. EmitParticles lets m_emit_count allow a single spawn and then calls UpdateParticles,
 * which writes each live particle's quad positions and colors. Update pushes only vertices,
 * because the UVs are fixed at Init to the whole texture. A slot is free when its frame is
 * FLT_MAX.
 */
using UnityEngine;
using rhyme;

namespace eel {
	class EeL_gacha_omen_02p7 : rhyme.rymFXParticle2Base
	{
		const float FLT_MAX=float.MaxValue, RYM_DEG2RAD90=1.570796F;

		private Block[] m_blocks=new Block[1];

		public EeL_gacha_omen_02p7() : base(7)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num=6U;
			Vector2[] uv={new Vector2(0,0),new Vector2(1,0),new Vector2(0,1),new Vector2(1,1)};
			SetTwoColors(new Color32(255,255,255,0),1,1);
			InitMesh(1*16,new Color(1,1,1,1)*m_plug.real_color,uv);
			for(int i=0;i<1;i++) m_blocks[i]=new Block(i*64);
		}

		public override void Update(Camera camera,float elapsed_frame)
		{
			EmitParticles(elapsed_frame,m_fx.GetCurFrame(),true);
			m_mesh.vertices=m_verts;
		}

		private void EmitParticles(float elapsed_frame,float cur_frame,bool enable_skip)
		{
			float frame=cur_frame-m_plug.start;
			bool enable=m_plug.IsEnable(cur_frame);
			if(enable && CanEmit()){
				m_emit_frame-=elapsed_frame;
				if(m_emit_frame<=0){
					Vector3 pos=m_plug.transform.position;
					// Each step moves the timer 10 frames forward, but m_emit_count blocks every
					// spawn after the first, so later steps only drain the timer.
					for(;m_emit_frame<=0; m_emit_frame+=10){
						float f=frame;
						float r=f/m_plug.frame_num;
						float s=-m_emit_frame;
						// s is how far past due this step is, and a spawn later than the 60-frame
						// life is skipped.
						if(s<=60.0F && m_emit_count<1){
							m_emit_count++;
							Ptcl p=null;
							int f_x=m_find_x,f_y=m_find_y;
							// The free-slot scan runs over the one block of 16, and p stays null
							// if every slot is in use.
							for(int i=1*16;i>0;){
								Block block=m_blocks[f_y];
								while(f_x<16){
									if(block.ptcls[f_x].frame==FLT_MAX){
										p=block.ptcls[f_x];
										block.use_count++;
										m_active_num++;
										m_find_x=f_x+1;
										m_find_y=f_y;
										i=0;break;
									}
									f_x++;--i;
								}
								f_x=0;
								if(++f_y>=1) f_y=0;
							}
							m_find_x=f_x;
							m_find_y=f_y;
							if(p!=null){
								// A negative frame marks a fresh particle whose first update
								// starts at age s.
								p.frame=-s;
								p.init_pos=pos;
								p.pos.x=p.pos.y=p.pos.z=0.0f;
							}
						}
					}
				}
			}
			UpdateParticles(elapsed_frame);
		}

		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame=FLT_MAX;
		}

		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls=new Ptcl[16];
			public Block(int idx)
			{
				idx_top=idx;
				for(int i=0;i<16;i++) ptcls[i]=new Ptcl();
			}
		}

		private void UpdateParticles(float elapsed_frame)
		{
			// 変換行列海取得
			Vector3 trans,scale,inv_dst_scl,inv_cam_scl,inv_dst_cam_scl;
			Quaternion rot;
			rymMatrix3x3 mtx_inv_dst_rot;
			bool is_sclchg=GetTRS(out trans,out rot,out scale,out mtx_inv_dst_rot,out inv_dst_scl,out inv_cam_scl,out inv_dst_cam_scl);
			// 更新判断
			bool enable_update=(elapsed_frame>0);
			Color pre_color=m_plug.real_color;
			Color color=new Color();
			m_update_color=true;
			color.a=pre_color.a;
			// 板ポリ回転値を計算
			Vector3 bb_vec0,bb_vec1;
			// Billboard edge vectors come from the camera rotation times a fixed rotation about z;
			// they are computed once and shared by every particle.
			Quaternion quaternion_yxz=_cam_rot*new Quaternion( 0, 0, -0.130526F,0.991445F);
			Rot2Vec(out bb_vec0,out bb_vec1,ref quaternion_yxz);
			Vector3 _scale=new Vector3(1,1,1);
			// 各粒子の更新
			Vector2[] rf_uv=m_uvs;
			Color[] rf_color=m_colors;
			foreach(Block p in m_blocks){
				if(p==null) break;
				if(p.use_count>0){
					int use_count=p.use_count;
					for(int i=15;i>=0;i--){
						Ptcl ptcl=p.ptcls[i];
						if(ptcl.frame==FLT_MAX) continue;
						int idx_top=p.idx_top+(i<<2);
						// 更新
						float timer;
						if(enable_update){
							float tmp_f;
							if(ptcl.frame>=0){
								tmp_f=elapsed_frame;
								ptcl.frame+=tmp_f;
							} else {
								ptcl.frame=tmp_f=-ptcl.frame;
							}
							// Life is fixed at 60 frames, so timer runs from 0 to 1.
							if(ptcl.frame>60.0F){
								ClearVtx(idx_top);
								ptcl.frame=FLT_MAX;
								p.use_count--;
								m_active_num--;
								if(--use_count==0) break;
								continue;
							}
							tmp_f=ptcl.frame;
							timer=tmp_f*(1.0F/60.0F);
						} else {
							float tmp_f=ptcl.frame;
							timer=tmp_f*(1.0F/60.0F);
						}
						Vector3 vec0=bb_vec0;
						Vector3 vec1=bb_vec1;
						// s
						float scale_x,scale_y;
						float tmp_f2=timer;
						// Size pops from 0.75 to 3.0 over the first 5% of life, falls back to 0.75
						// by 20%, then holds. For example, timer 0.1 gives 0.333 and 0.75*(4-1) =
						// 2.25.
						if(tmp_f2<0.05F){
							tmp_f2*=20; scale_x=(0.75F*(1+3*tmp_f2)); scale_y=(0.75F*(1+3*tmp_f2));
						} else if(tmp_f2<0.2F){
							tmp_f2=(tmp_f2-0.05F)*(1/0.15F); scale_x=(0.75F*(4+-3*tmp_f2)); scale_y=(0.75F*(4+-3*tmp_f2));
						} else {
							tmp_f2=(tmp_f2-0.2F)*(1/0.8F); scale_x=0.75F; scale_y=0.75F;
						}
						_scale.x=scale_x;
						_scale.y=scale_y;
						// color
						float r,g,b; r=1;g=1;b=1;
						// Color cycles every 15 frames from red to green to blue and back. For
						// example, frame 6 gives 0.4, so tmp is 0.25, r=0, g=0.75 and b=0.25.
						float tmp_f3=ptcl.frame*(1/15.0F);if(tmp_f3>1) tmp_f3-=(int)tmp_f3;
						if(tmp_f3<0.3F){
							tmp_f3*=(1/0.3F); r=1-tmp_f3; g=  tmp_f3; b=0;
						} else if(tmp_f3<0.7F){
							tmp_f3=(tmp_f3-0.3F)*(2.5F); r=0; g=1-tmp_f3; b=  tmp_f3;
						} else {
							tmp_f3=(tmp_f3-0.7F)*(1/0.3F); r=  tmp_f3; g=0; b=1-tmp_f3;
						}
						color.r=pre_color.r*r;
						color.g=pre_color.g*g;
						color.b=pre_color.b*b;
						Vector3 pos=ptcl.pos;
						if(is_sclchg){
							pos.x*=scale.x;
							pos.y*=scale.y;
							pos.z*=scale.z;
						}
						// The offset is rotated by mtx_inv_dst_rot, and adding trans and later
						// subtracting it leaves only the rotated offset plus the jitter.
						mtx_inv_dst_rot.GetRotate(out pos,ref pos);
						pos.x+=trans.x;
						pos.y+=trans.y;
						pos.z+=trans.z;
						float angle=ptcl.frame;
						// All three axes jitter together by 0.02 times a sine of age.
						float sin=rymSinCos.Sin(angle*RYM_DEG2RAD90);
						pos.x+=sin*0.02F;
						pos.y+=sin*0.02F;
						pos.z+=sin*0.02F;
						pos.x-=trans.x;
						pos.y-=trans.y;
						pos.z-=trans.z;
						// _scale
						float pos_x,pos_y;
						pos_x=_scale.x*scale.x;
						pos_y=_scale.y*scale.y;
						// Moves the anchor along the scaled vertical edge vector before that
						// vector itself is scaled for SetVtxPos.
						float tmp_f4=vec1.x*pos_y, tmp_f5=vec1.y*pos_y, tmp_f6=vec1.z*pos_y;
						pos.x+=tmp_f4;
						pos.y+=tmp_f5;
						pos.z+=tmp_f6;
						vec0.x*=pos_x; vec0.y*=pos_x; vec0.z*=pos_x;
						vec1.x*=pos_y; vec1.y*=pos_y; vec1.z*=pos_y;
						SetVtxPos(idx_top,ref pos,ref vec0,ref vec1);
						SetVtxColor(rf_color,idx_top,ref color);
						if(--use_count==0) break;
					}
				}
			}
		}
	};
}
