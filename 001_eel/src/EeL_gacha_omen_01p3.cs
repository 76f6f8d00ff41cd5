/*
 * Runs a flash effect: every 8 frames it places a quad at the emitter's position with a random
 * orientation, grows it linearly over a fixed 15-frame life and drives its color channels to zero,
 * blue first, then green, then red. EmitAndUpdate spawns into one 16-slot block and then ages and
 * writes each live quad's vertices, UVs and color; Update hands vertices and UVs to the mesh.
 */
using UnityEngine;
using rhyme;

namespace eel {
	//------------------------------------------------
	internal class EeL_gacha_omen_01p3 : rymFXParticle2Base {
		//--------
		class Ptcl {
			/// <summary>
			/// float.MaxValue marks a free slot; a negative value marks a birth partway into the
			/// current tick.
			/// </summary>
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// Emitter position and rotation at birth; the quad stays where it was born even if the
			/// emitter moves.
			/// </summary>
			public rymMatrix3x3 init_rot;
			public Quaternion rot;
			public uint unique;

			public Ptcl() {}
        }

		//--------
		class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
		
			public Block(int idx) {
				this.idx_top = idx;
				for(int j=0; j < 16; j++) {
					this.ptcls[j] = new Ptcl();
				}
			}
		}

		//--------
		private Block[] m_blocks = new Block[1];
	
		//--------
		public EeL_gacha_omen_01p3() : base( 3 ) {}
	
		//--------
		public override void Init() {
			//--------
			this.m_max_ptcl_num = 1;
	
			Vector2[] uvs = { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			this.InitMesh( 16*1,  new Color(1,1,1,1) * this.m_plug.real_color,  uvs );
	
			for(int i=0; i < 1; i++) {
				this.m_blocks[i] = new Block( i*16*4 );
			}
		}
	
	
		//--------
		public override void Update(Camera camera,float elapsed_frame) {
            //emit
            this.EmitAndUpdate(  elapsed_frame,  this.m_fx.GetCurFrame(),  true );
			
            this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}
	
		//--------
		private void EmitAndUpdate(float elapsed_frame,float cur_frame,bool enable_skip) {
			float frame = cur_frame - this.m_plug.start;
			//--------
			bool need_active = this.m_plug.IsEnable(cur_frame);
	
			//--------
			//▼emit
			if( need_active  &&  base.CanEmit() ) {
				this.m_emit_frame -= elapsed_frame;
				if( this.m_emit_frame <= 0 ) {
					Vector3 emit_pos = this.m_plug.transform.position;
					Quaternion emit_rot = this.m_plug.transform.rotation;  rymMatrix3x3 emit_mtx3 = new rymMatrix3x3();  emit_mtx3.FromQuaternion(ref emit_rot);
				
					// A birth per 8 frames of countdown: from 0.5 with elapsed_frame 20 the
					// countdown is -19.5, giving births 19.5, 11.5 and 3.5 frames ago; the first
					// exceeds the 15-frame life and is skipped, and the countdown ends at 4.5.
					for( ; this.m_emit_frame <= 0; this.m_emit_frame += 8) {
						//--------
						{
							float cur_time  = frame;
							float frame_ratio = cur_time/this.m_plug.frame_num;
						}
						
						//--------
						float ptcl_frame = -this.m_emit_frame;
					
						//--------
						float life = 15;
						if(ptcl_frame <= life) { // 発射時間外では省略
							//--------
							Ptcl ptcl = null;
							// Free-slot search from the shared cursor over at most 16 slots; when
							// none is free the birth is dropped and the countdown still advances.
							int find_x = base.m_find_x; int find_y = base.m_find_y;
							for(int i=16; i > 0; ) {
								Block block = this.m_blocks[find_y];
	
								for(int j=find_x; j < 16; j++, i--) {
									if(block.ptcls[j].frame == float.MaxValue) {
										//--------
										ptcl = block.ptcls[j];
										block.use_count++;
										this.m_active_num++;
										
										base.m_find_x = j+1;
										base.m_find_y = find_y;
	
										i = 0;
										break;
									}
								}
	
								find_x = 0;
								if(++find_y >= 1) {
									find_y = 0;
								}
							}
	
							base.m_find_x = find_x;
							base.m_find_y = find_y;
							
							if(ptcl == null) {
								continue;
							}
	
							//--------
							ptcl.frame = -ptcl_frame;
	
							ptcl.init_pos = emit_pos;
							ptcl.init_rot = emit_mtx3;
							
							{
								// Starts exactly at the emitter; nothing moves it afterwards, so
								// only size, color and orientation change.
								ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
							}
							
							{
								// Random orientation for QuaternionZXY: the middle angle within
								// PI/4 of PI/2, the other two over a symmetric range of 2·PI.
								float theta1 = Mathf.PI/2 +this.m_rand.GetFloatSymmetry(Mathf.PI/4);
								float theta0 = this.m_rand.GetFloatSymmetry(Mathf.PI*2);
								float theta2 = this.m_rand.GetFloatSymmetry(Mathf.PI*2);
								rymUtil.QuaternionZXY(  out ptcl.rot,  theta2,theta1,theta0  );
							}
							
							//--------
							ptcl.unique = this.m_rand.GetUIntMax();
						}
						//-------
					}
				}
			}
			
			//--------
			//▼update
			{
				//----
				Vector3 emit_pos, emit_scale; rymMatrix3x3 emit_mtx3;
				Quaternion emit_rot;  
				// Current emitter transform, used to make positions relative to the emitter and to
				// scale offsets and quad size.
				bool has_scale = this.GetTRS( out emit_pos, out emit_rot, out emit_scale,out emit_mtx3, out _, out _, out _ );
				//---
				bool need_update = elapsed_frame > 0;
	
				//--------
				Vector2 uv_min = new Vector2( 0.0f,0.0f );
				Vector2 uv_max = new Vector2( 1.0f,1.0f );
				Vector2 uv0 = new Vector2();
				Vector2 uv1 = new Vector2();
				//--------
				Color real_color = this.m_plug.real_color;
				Color color = new Color();
				this.m_update_color = true;
				{
					color.a = real_color.a;
				}

				Quaternion rot = new Quaternion();  Vector3 size = new Vector3(1,1,1);
				Vector2[] uvs = this.m_uvs;
				Color[]  colors = this.m_colors;
				{
					foreach(Block block in this.m_blocks) {
						if(block == null) {
							break;
						}

						if(block.use_count > 0) {
							int rest = block.use_count;

							for(int i=15; i>=0; i--) {
								Ptcl ptcl = block.ptcls[i];
	
								if(ptcl.frame != float.MaxValue) {
									int v_idx = block.idx_top + (i<<2); // i*4
		
									//--------
									float cur_time;  float frame_ratio;
									if(need_update) {
										//--------
										if(ptcl.frame >= 0) {
											float subFrame = elapsed_frame;
											ptcl.frame+=subFrame; 
										} else {
											float subFrame = -ptcl.frame;
											ptcl.frame = subFrame; 
										}
										//--------
										if(ptcl.frame > 15) {
											base.ClearVtx(  v_idx  );
											ptcl.frame = float.MaxValue;
											block.use_count--;
											this.m_active_num--;
											
											if(--rest == 0) break; else continue;
										}
										//--------
										cur_time = ptcl.frame;
										frame_ratio = cur_time * (1.0f/15.0f);
										//--------
									} else {
										cur_time = ptcl.frame;
										frame_ratio = cur_time * (1.0f/15.0f);
									}

									//--------
									rot = ptcl.rot;
									{
										// Size grows linearly from 0.6 at birth to 6 at ratio 1 as
										// 6·(0.1 + 0.9·ratio), e.g. 3.3 at ratio 0.5.
										float t = frame_ratio;
										float x = (0.1f + 0.9f*t);
										float y = (0.1f + 0.9f*t);
										size.x = 3 * 2*x;
										size.y = 3 * 2*y;
									}
									
									{
										float t = frame_ratio;
										float r,g,b;
										// Blue reaches 0 by ratio 0.2 while green drops to
										// 0.753425; by 0.5 green reaches 0 and red 0.502935 (10/3
										// is 1/0.3); red then reaches 0 at ratio 1. Alpha stays
										// the plug's.
										if(t < 0.2f) {
											t *= 5;
											r=1;
											g  = 1         + -0.246575f*t;
											b  = 1         + -1        *t;
										} else if(t < 0.5f) {
											t = (t - 0.2f)*(10.0f/3);
											r  = 1         + -0.497065f*t;
											g  = 0.753425f + -0.753425f*t;
											b  = 0;
										} else {
											t = (t - 0.5f)*2;
											r  = 0.502935f + -0.502935f*t;
											g  = 0;
											b  = 0;
										}
										
										color.r = real_color.r * r;
										color.g = real_color.g * g;
										color.b = real_color.b * b;
									}
									
									// Full texture; bits 16 and 17 of unique flip it horizontally
									// and vertically.
									if( (ptcl.unique & 65536) == 0 ) {
										uv0.x = uv_min.x;  uv1.x = uv_max.x;
									} else {
										uv0.x = uv_max.x;  uv1.x = uv_min.x;
									}
									
									if( (ptcl.unique & 131072) == 0 ) {
										uv0.y = uv_min.y;  uv1.y = uv_max.y;
									} else {
										uv0.y = uv_max.y;  uv1.y = uv_min.y;
									}

									//--------
									Vector3 pos; Vector3 vx,vy;

									if(has_scale) {
										pos.x = ptcl.pos.x*emit_scale.x;
										pos.y = ptcl.pos.y*emit_scale.y;
										pos.z = ptcl.pos.z*emit_scale.z;
									} else {
										pos = ptcl.pos;
									}  
									// The offset is rotated by the birth rotation and added to the
									// birth position, then the current emitter position is
									// subtracted so vertices are relative to the emitter now; axes
									// come from the quad's rotation scaled by size and emitter
									// scale.
									ptcl.init_rot.GetRotate( out pos, ref pos );
									pos.x = pos.x + ptcl.init_pos.x;
									pos.y = pos.y + ptcl.init_pos.y;
									pos.z = pos.z + ptcl.init_pos.z;

									base.Rot2VecBB(  out vx,out vy,  ref rot  );
									pos.x = pos.x - emit_pos.x;
									pos.y = pos.y - emit_pos.y;
									pos.z = pos.z - emit_pos.z;
									
									{
										float width = size.x * emit_scale.x;
										float height = size.y * emit_scale.y;
										
										vx.x*=  width;  
										vx.y*=  width;  
										vx.z*=  width;  
										vy.x*=  height;  
										vy.y*=  height;  
										vy.z*=  height;  
									}
						
									base.SetVtxPos(  v_idx,  ref pos,ref vx,ref vy  );

									//--------
									rymFXParticle2Base.SetVtxUV(  uvs, v_idx,  ref uv0,ref uv1  );

									//--------
									rymFXParticle2Base.SetVtxColor(  colors, v_idx,  ref color  );

									//--------
									if(--rest == 0) {
										break;
									}
								}

							}
						}
					}
				}
			}
		}
    }
} // eel
