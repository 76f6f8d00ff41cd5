/*
 * Spawns and animates up to 128 textured billboard quads held in one shared mesh. Update calls
 * EmitParticles, which spends an emission timer to fill free slots while the plug is enabled and
 * then calls UpdateParticles. UpdateParticles ages and moves each live particle and writes it into
 * the vertex, UV and color arrays, and Update then pushes vertices and UVs to the mesh. Slots sit
 * in 8 blocks of 16, and a slot is free when its frame is FLT_MAX.
 */
using UnityEngine;
using rhyme;

namespace eel {
	class EeL_gacha_omen_02p6 : rhyme.rymFXParticle2Base
	{
		const float FLT_MAX=float.MaxValue, RYM_DEG2RAD45=0.7853982F, RYM_DEG2RAD360=6.283185F;

		/// <summary>
		/// Eight blocks of 16 slots give 128 particle slots, matching the 8*16 quads passed to
		/// InitMesh.
		/// </summary>
		private Block[] m_blocks=new Block[8];

		public EeL_gacha_omen_02p6() : base(6)
		{
		}

		/// <summary>
		/// Lower-left corners of the four cells of a 2x2 texture sheet, indexed by the animation
		/// cell chosen in UpdateParticles.
		/// </summary>
		static Vector2[] ms_uvs={
			new Vector2(0.0F , 0.5F),
			new Vector2(0.5F , 0.5F), 
			new Vector2(0.0F , 0.0F), 
			new Vector2(0.5F , 0.0F), 
		};

		public override void Init()
		{
			m_max_ptcl_num=120U;
			Vector2[] uv={new Vector2(0,0),new Vector2(0,0), new Vector2(0,0), new Vector2(0,0)};
			InitMesh(8*16,new Color(1,1,1,1)*m_plug.real_color,uv);
			// Each block owns 16 quads of 4 vertices, so block i starts at vertex i*64, and
			// UpdateParticles adds slot*4 to reach a particle's quad.
			for(int i=0;i<8;i++) m_blocks[i]=new Block(i*64);
		}

		public override void Update(Camera camera,float elapsed_frame)
		{
			EmitParticles(elapsed_frame,m_fx.GetCurFrame(),true);
			m_mesh.vertices=m_verts;
			m_mesh.uv=m_uvs;
		}

		private void EmitParticles(float elapsed_frame,float cur_frame,bool enable_skip)
		{
			float frame=cur_frame-m_plug.start;
			bool enable=m_plug.IsEnable(cur_frame);
			if(enable && CanEmit()){
				// The timer counts down by elapsed time, and the while loop below emits a burst
				// per interval until it is positive again, so a long frame still produces every
				// burst it skipped.
				m_emit_frame-=elapsed_frame;
				if(m_emit_frame<=0){
					Vector3 pos=m_plug.transform.position;
					Quaternion quaternion=m_plug.transform.rotation;
					rymMatrix3x3 init_rot=new rymMatrix3x3();init_rot.FromQuaternion(ref quaternion);
					while(m_emit_frame<=0){
						float f=frame;
						float r=f/m_plug.frame_num;
						int count=2;
						// This is how far past due the burst is, and it becomes the particle's
						// starting age; for example, a timer at -1.5 gives start 1.5.
						float start=-m_emit_frame;
						for(;count>0; --count){
							float life=90.0F+m_rand.GetFloatSymmetry(30);
							if(start<=life){
								Ptcl p=null;
								// Scans at most 128 slots from the saved cursor, wrapping from
								// block 7 to block 0, and setting i to 0 ends the scan; if no slot
								// is free, p stays null.
								int f_x=m_find_x,f_y=m_find_y;
								for(int i=8*16;i>0;){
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
									if(++f_y>=8) f_y=0;
								}
								// The saved cursor is where the scan stopped, the start of the
								// block after the last one searched.
								m_find_x=f_x;
								m_find_y=f_y;
								if(p!=null){
									p.life=life;
									// A negative frame marks a fresh particle; its first update
									// flips it to start and advances it by start instead of
									// elapsed_frame.
									p.frame=-start;
									p.init_pos=pos;
									p.init_rot=init_rot;
									p.pos.x=m_rand.GetFloatSymmetry(3);
									p.pos.y=m_rand.GetFloatSymmetry(1.5F);
									p.pos.z=0;
									float angle_x=m_rand.GetFloatSymmetry(RYM_DEG2RAD45);
									float angle_y=m_rand.GetFloatSymmetry(RYM_DEG2RAD45);
									float angle_z=m_rand.GetFloatSymmetry(RYM_DEG2RAD360);
									rhyme.rymUtil.QuaternionZXY(out p.rot,angle_z,angle_x,angle_y);
									// The velocity ends up as (0, 0, 0.05) along local z, and
									// UpdateParticles multiplies it by w0 and the frame step.
									p.speed.x=0;
									p.speed.y=0;
									p.speed.z=1;
									p.speed.x*=0.05F;
									p.speed.y*=0.05F;
									p.speed.z*=0.05F;
									float shine_x,shine_y;
									// Both axes share one random offset, so each quad stays square
									// around a base size of 0.125.
									float pow=m_rand.GetFloatSymmetry(0.05F);
									shine_x=(0.5F/4)+pow;
									shine_y=(0.5F/4)+pow;
									p.scale_x=shine_x;
									p.scale_y=shine_y;
									p.unique=m_rand.GetUIntMax();
									// w0 scales movement, w1 to w2 is the spin range over life,
									// and w3 scales green.
									p.w0=1+m_rand.GetFloatSymmetry(0.5F);
									p.w1=0;
									p.w2=m_rand.GetFloatSymmetry(RYM_DEG2RAD360*2);
									p.w3=0.753425F*(1-m_rand.GetFloat(0.5F));
								}
							}
						}
						float frame_r;
						float tmp_f=r;
						// The interval grows with r, the plug's progress: below half way it is
						// 1+(2r)^2, and after that it is 2 frames. For example, r=0.25 gives 1.25
						// frames.
						if(tmp_f<0.5F){ tmp_f*=2; tmp_f*=tmp_f; frame_r=1.0F+tmp_f; }
						else { tmp_f=(tmp_f-0.5F)*(2); frame_r=2; }
						// Clamping to at least 1 frame guarantees the while loop advances.
						m_emit_frame+=frame_r>=1? frame_r:1;
					}
				}
			}
			// Runs even while emission is off, so live particles keep aging and expire.
			UpdateParticles(elapsed_frame);
		}
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public float w0;
			public float w1;
			public float w2;
			public float w3;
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

		/// <summary>
		/// Each live particle is drawn from its normalized age r = frame/life.
		/// </summary>
		private void UpdateParticles(float elapsed_frame)
		{
			// 変換行列海取得
			Vector3 trans,scale,inv_dst_scl,inv_cam_scl,inv_dst_cam_scl;
			Quaternion rot;
			rymMatrix3x3 mtx_inv_dst_rot;
			bool is_sclchg=GetTRS(out trans,out rot,out scale,out mtx_inv_dst_rot,out inv_dst_scl,out inv_cam_scl,out inv_dst_cam_scl);
			// 更新判断
			bool enable_update=(elapsed_frame>0);
			Vector2 tmp_vec0=new Vector2(0,0),tmp_vec1=new Vector2(1,1); Vector2 tmp_vec2=new Vector2(); Vector2 tmp_vec3=new Vector2();
			Color pre_color=m_plug.real_color;
			Color color=new Color();
			m_update_color=true;
			// Red and blue come from the plug color once, while green and alpha vary per particle.
			color.r=pre_color.r;
			color.b=pre_color.b;
			// 板ポリ回転値を計算
			Vector3 bb_vec0,bb_vec1;
			Vector3 _scale=new Vector3(1,1,1);
			// 各粒子の更新
			Vector2[] rf_uv=m_uvs;
			Color[] rf_color=m_colors;
			foreach(Block p in m_blocks){
				if(p==null) break;
				if(p.use_count>0){
					// A local countdown of live particles; the slot loop breaks once it reaches
					// zero.
					int use_count=p.use_count;
					for(int i=15;i>=0;i--){
						Ptcl ptcl=p.ptcls[i];
						if(ptcl.frame==FLT_MAX) continue;
						int idx_top=p.idx_top+(i<<2);
						// 更新
						float r;
						// With no elapsed time the particle is redrawn at its stored age and not
						// advanced.
						if(enable_update){
							float tmp_f;
							if(ptcl.frame>=0){
								tmp_f=elapsed_frame;
								ptcl.frame+=tmp_f;
							} else {
								ptcl.frame=tmp_f=-ptcl.frame;
							}
							if(ptcl.frame>ptcl.life){
								ClearVtx(idx_top);
								ptcl.frame=FLT_MAX;
								p.use_count--;
								m_active_num--;
								if(--use_count==0) break;
								continue;
							}
							r=ptcl.frame/ptcl.life;
							float _speed=ptcl.w0;
							tmp_f=_speed*tmp_f;
							ptcl.pos.x+=ptcl.speed.x*tmp_f;
							ptcl.pos.y+=ptcl.speed.y*tmp_f;
							ptcl.pos.z+=ptcl.speed.z*tmp_f;
						} else {
							r=ptcl.frame/ptcl.life;
						}
						// rot
						float tmp_f2;
						// Spin about the quad's normal runs linearly from w1 to w2 and is applied
						// on top of the birth rotation.
						tmp_f2=ptcl.w1+(ptcl.w2-ptcl.w1)*r;
						Quaternion tmp_quat;
						rhyme.rymUtil.QuaternionZXY(out tmp_quat,tmp_f2,0f,0f);
						rhyme.rymUtil.QuaternionMul(ref tmp_quat,ref ptcl.rot);
						// s
						float scale_x;float scale_y;
						float tmp_f3=r;
						// The expression 2r-r^2 eases from 0 to 1, so size shrinks from 1.2 to
						// 1.0; for example, r=0.5 gives factor 1.05.
						tmp_f3=-tmp_f3*(tmp_f3-2);
						scale_x=1.2F+-0.2F*tmp_f3;
						scale_y=1.2F+-0.2F*tmp_f3;
						_scale.x=ptcl.scale_x*scale_x;
						_scale.y=ptcl.scale_y*scale_y;
						float mul=ptcl.w3;
						color.g=pre_color.g*mul;
						// 色
						float alpha;
						float tmp_f4=r;
						// Opaque until 80% of life, then fading by a square; for example, r=0.9
						// gives 1-(0.5)^2 = 0.75.
						if(tmp_f4<0.8F){ tmp_f4*=1.25F; alpha=1; }
						else { tmp_f4=(tmp_f4-0.8F)*5; tmp_f4*=tmp_f4; alpha=1-tmp_f4; }
						color.a=pre_color.a*alpha;
						// uv
						if((ptcl.unique&0x00010000)==0){ tmp_vec3.x=tmp_vec1.x; tmp_vec2.x=tmp_vec0.x; }
						else { tmp_vec3.x=tmp_vec0.x; tmp_vec2.x=tmp_vec1.x; }
						if((ptcl.unique&0x00020000)==0){ tmp_vec3.y=tmp_vec1.y; tmp_vec2.y=tmp_vec0.y; }
						else { tmp_vec3.y=tmp_vec0.y; tmp_vec2.y=tmp_vec1.y; }
						// The texture cell cycles every 16 frames of age; for example, frame 20
						// gives 0.25 and cell 0, and frame 28 gives 0.75 and cell 2.
						float tmp_f5=ptcl.frame*(1/16F);if(tmp_f5>1) tmp_f5%=1;
						uint texid=(uint)(3.999F*tmp_f5);
						if((ptcl.unique&0x00010000)==0){
							// Unmirrored, the corners span u to u+0.5 of the cell, and mirrored,
							// the same span is written in reverse order.
							tmp_vec3.x=tmp_vec3.x-(1-ms_uvs[texid].x)+1f/2;
							tmp_vec2.x=tmp_vec3.x-1f/2;
						} else {
							tmp_vec3.x=tmp_vec3.x+ms_uvs[texid].x;
							tmp_vec2.x=tmp_vec3.x+1f/2;
						}
						if((ptcl.unique&0x00020000)==0){
							tmp_vec3.y=tmp_vec3.y-(1-ms_uvs[texid].y)+1f/2;
							tmp_vec2.y=tmp_vec3.y-1f/2;
						} else {
							tmp_vec3.y=tmp_vec3.y+ms_uvs[texid].y;
							tmp_vec2.y=tmp_vec3.y+1f/2;
						}
						// 位置
						Vector3 pos=ptcl.pos;
						if(is_sclchg){
							pos.x*=scale.x;
							pos.y*=scale.y;
							pos.z*=scale.z;
						}
						// The birth rotation and birth position are applied, so particles stay
						// where they spawned when the emitter moves.
						ptcl.init_rot.GetRotate(out pos,ref pos);
						pos.x+=ptcl.init_pos.x;
						pos.y+=ptcl.init_pos.y;
						pos.z+=ptcl.init_pos.z;
						// 位置回転
						Vector3 p_pos;
						float angle=ptcl.frame;
						// x and y sway together by 0.1 times a sine of age.
						float sin=rymSinCos.Sin(angle*0.139626F);p_pos.x=sin*0.1F; p_pos.y=sin*0.1F;
						pos.x+=p_pos.x;
						pos.y+=p_pos.y;
						// 板ポリ回転値を更新
						Rot2VecBB(out bb_vec0,out bb_vec1,ref tmp_quat);
						// 板ポリ位置を更新
						pos.x-=trans.x; pos.y-=trans.y; pos.z-=trans.z;
						// _scale
						float pos_x,pos_y;
						pos_x=_scale.x*scale.x;
						pos_y=_scale.y*scale.y;
						bb_vec0.x*=pos_x; bb_vec0.y*=pos_x; bb_vec0.z*=pos_x;
						bb_vec1.x*=pos_y; bb_vec1.y*=pos_y; bb_vec1.z*=pos_y;
						SetVtxPos(idx_top,ref pos,ref bb_vec0,ref bb_vec1);
						SetVtxUV(rf_uv,idx_top,ref tmp_vec3,ref tmp_vec2);
						SetVtxColor(rf_color,idx_top,ref color);
						if(--use_count==0) break;
					}
				}
			}
		}
	};
}
