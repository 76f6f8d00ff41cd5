/*
 * Runs a particle effect with one birth per frame into a single 16-slot block, each particle
 * starting on a small ring around the emitter, drifting outward while slowing, growing, and fading
 * through darkening colors to transparent. Live particles follow the emitter's current transform
 * and also slide along the emitter's local Y axis by an accelerating amount. EmitAndUpdate spawns,
 * then ages and writes every live particle's vertices, UVs and color before Update hands vertices
 * and UVs to the mesh.
 */
using UnityEngine;
using rhyme;

namespace eel {
	internal class EeL_gacha_omen_01p2 : rymFXParticle2Base {
		//--------
		class Ptcl {
			/// <summary>
			/// float.MaxValue marks a free slot; a negative value marks a birth partway into the
			/// current tick.
			/// </summary>
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			/// <summary>
			/// Drift direction: the emitter's local Y axis at birth, 0.001 long, multiplied by the
			/// emitter's lossy scale when that scale is not unit.
			/// </summary>
			public Vector3 fv0;
			/// <summary>
			/// w0 is the starting speed multiplier and w1 the ending one; movement blends between
			/// them by the square of the age ratio.
			/// </summary>
			public float w0;
			public float w1;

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
		public EeL_gacha_omen_01p2() : base( 2 ) {}
	
		//--------
		public override void Init() {
			this.m_max_ptcl_num = 10;
	
			Vector2[] uvs = { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			this.InitMesh( 16*1,  new Color(1,1,1,1) * this.m_plug.real_color,  uvs );
	
			for(int i=0; i < 1; i++) {
				this.m_blocks[i] = new Block( i*16*4 );
			}
		}
	
	
		//--------
		public override void Update(Camera camera,float elapsed_frame) {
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
					// A lossy scale within 1E-6 of 1 on every axis is flagged by setting x to
					// float.MaxValue, which skips the scaling of fv0 below.
					Vector3 emit_scale = this.m_plug.transform.lossyScale;  if( Mathf.Abs(1.0f-emit_scale.x) < 1E-6  &&  Mathf.Abs(1.0f-emit_scale.y) < 1E-6  &&  Mathf.Abs(1.0f-emit_scale.z) < 1E-6 ) emit_scale.x = float.MaxValue;
				
					// One birth per whole frame of backlog: at 0.5 with elapsed_frame 3 the
					// countdown is -2.5, giving births 2.5, 1.5 and 0.5 frames ago, and it ends at
					// 0.5.
					for( ; this.m_emit_frame <= 0; this.m_emit_frame++) {
						float cur_time  = frame;
						float frame_ratio = cur_time/this.m_plug.frame_num;
	
						//--------
						float ptcl_frame = -this.m_emit_frame;
					
						//--------
						float life = 30 + this.m_rand.GetFloatSymmetry(20);
						//--------
						if(ptcl_frame <= life) { // 発射時間外では省略
							//--------
							Ptcl ptcl = null;
							int find_x = base.m_find_x; int find_y = base.m_find_y;
							// Free-slot search from the shared cursor over at most 16 slots of the
							// single block; when none is free, continue drops this birth while the
							// for step still advances the countdown.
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
							ptcl.life = life;
							// The update pass below turns this negative age into the positive
							// backlog and moves the particle that far.
							ptcl.frame = -ptcl_frame;
	
							ptcl.init_pos = emit_pos;
							emit_mtx3.GetRotate(  out ptcl.fv0,  0,0.001f,0  );
							if(emit_scale.x != float.MaxValue) {
								ptcl.fv0.x*= emit_scale.x;
								ptcl.fv0.y*= emit_scale.y;
								ptcl.fv0.z*= emit_scale.z;
							}
	
							{
								// Ring of radius 0.4 in the local XY plane with z at zero; the
								// velocity below points outward along it at 0.01 per frame before
								// the multiplier.
								float theta = this.m_rand.GetFloat(Mathf.PI*2);
								ptcl.pos.x = rymSinCos.Sin(theta) * 0.4f;
								ptcl.pos.y = rymSinCos.Cos(theta) * 0.4f;
								ptcl.pos.z = 0;
							}
							
							{
								float theta = this.m_rand.GetFloatSymmetry(Mathf.PI*2);
								rymUtil.QuaternionZXY(  out ptcl.rot,  theta,0,0  );
							}
	
							{
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								ptcl.speed.x *= 0.01f;
								ptcl.speed.y *= 0.01f;
								ptcl.speed.z *= 0.01f;
							}
							
							{
								float base_scale = this.m_rand.GetFloatSymmetry(0.1f);
								// One random offset feeds both axes, keeping quads wider than
								// tall, about 0.75 by 0.6.
								ptcl.scale_x = 0.75f + base_scale;
								ptcl.scale_y = 0.6f  + base_scale;
							}
							
							ptcl.unique = this.m_rand.GetUIntMax();
							
							{
								// Starts at 4 with a spread of 2 and ends at 0, so each particle
								// coasts to a stop.
								ptcl.w0 = 4 + this.m_rand.GetFloatSymmetry(2);
								ptcl.w1 = 0;
							}
						}
					}
				}
			}

			//--------
			//▼update
			{
				//----
				Vector3 emit_pos, emit_scale;
				rymMatrix3x3 emit_mtx3;   Quaternion emit_rot;  
				// Current emitter transform; unlike file-wide birth values, this places every live
				// particle, so particles follow the emitter.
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
											float subFrame;
											if(ptcl.frame >= 0) {
												subFrame = elapsed_frame;
												ptcl.frame+=subFrame; 
											} else {
												subFrame = -ptcl.frame;
												ptcl.frame = subFrame; 
											}

											if(ptcl.frame > ptcl.life) {
												base.ClearVtx(  v_idx  );
												ptcl.frame = float.MaxValue;
												block.use_count--;
												this.m_active_num--;
												
												if(--rest == 0) break; else continue;
											}

											cur_time = ptcl.frame;
											frame_ratio = cur_time/ptcl.life;

											{
												float w;
												{
													// w = w0 + (w1 - w0)·ratio²; with w0 of 4 at ratio
													// 0.5 it is 3, reaching 0 at the end of life.
													float t = frame_ratio;
													t = t*t;
													w = ptcl.w0 + (ptcl.w1-ptcl.w0)*t;
												}

												subFrame = w * subFrame;
												ptcl.pos.x+= ptcl.speed.x * subFrame;
												ptcl.pos.y+= ptcl.speed.y * subFrame; 
												ptcl.pos.z+= ptcl.speed.z * subFrame; 
											}

										} else {
											cur_time = ptcl.frame;
											frame_ratio = cur_time/ptcl.life;
										}

										//--------
										rot = ptcl.rot;
										{
											// Eased t = 2t - t² grows size from 1 to 1.5 times the
											// base scale.
											float t = frame_ratio;
											t = -t*(t-2);
											size.x = ptcl.scale_x * (1 + 0.5f*t);
											size.y = ptcl.scale_y * (1 + 0.5f*t);
										}
										
										{
											float t = frame_ratio;
											float r,g,b;
											// Three stages: up to ratio 0.2 green and blue halve;
											// up to 0.4 red drops to 0.252446 and green meets it;
											// then all three fall linearly to 0 at ratio 1
											// (1.666667 is 1/0.6). Each stage starts where the
											// previous one ends.
											if(t < 0.2f) {
												t *= 5;
												r=1;
												g  = 0.753425f + -0.375734f*t;
												b  = 0.502935f + -0.250489f*t;
											} else if(t < 0.4f) {
												t = (t - 0.2f)*5;
												r  = 1         + -0.747554f*t;
												g  = 0.377691f + -0.125245f*t;
												b  = 0.252446f;
											} else {
												t = (t - 0.4f)*1.666667f;
												r  = 0.252446f + -0.252446f*t;
												g  = 0.252446f + -0.252446f*t;
												b  = 0.252446f + -0.252446f*t;
											}
											
											color.r = real_color.r * r;
											color.g = real_color.g * g;
											color.b = real_color.b * b;
										}
										
										{
											float t = frame_ratio;
											float a;
											// Alpha stays full until ratio 0.25, then falls
											// linearly to 0 at ratio 1; ratio 0.625 gives 0.5.
											if(t < 0.1f) {
												t *= 10;
												a = 1;
											} else if(t < 0.25f) {
												t = (t - 0.1f)*6.666667f;
												a = 1;
											} else {
												t = (t - 0.25f)*1.333333f;
												a = 1 + -1*t;
											}
											color.a = real_color.a * a;

										}

										
										// Full texture with no flipbook; bits 16 and 17 of unique
										// flip it horizontally and vertically.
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
										Vector3 pos;  Vector3 vx,vy;

										if(has_scale) {
											pos.x = ptcl.pos.x*emit_scale.x;
											pos.y = ptcl.pos.y*emit_scale.y;
											pos.z = ptcl.pos.z*emit_scale.z;
										} else {
											pos = ptcl.pos;
										}  
										// The offset is rotated by the current emitter rotation
										// and placed at the current emitter position.
										emit_mtx3.GetRotate( out pos, ref pos );
										pos.x = pos.x + emit_pos.x;
										pos.y = pos.y + emit_pos.y;
										pos.z = pos.z + emit_pos.z;

										{
											// Drift grows as frame·(frame+1)/2 along fv0: frame 10
											// gives 55, i.e. 0.055 units along the unscaled axis.
											float t = ptcl.frame;
											float adv = t*0.5f*(t+1);
											pos.x += adv * ptcl.fv0.x;
											pos.y += adv * ptcl.fv0.y;
											pos.z += adv * ptcl.fv0.z;
										}
										
										// Subtracting emit_pos again leaves vertices relative to
										// the emitter; billboard axes come from the particle's
										// rotation, scaled by size and emitter scale.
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
