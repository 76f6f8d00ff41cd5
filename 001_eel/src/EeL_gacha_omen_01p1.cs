/*
 * Runs a billboard particle effect whose quads spread outward in a ring from where the emitter
 * stood at each birth, shrink slightly, lose green and blue with age and step through a 4x4
 * flipbook. Update calls EmitAndUpdate, which first spawns particles into free slots of two
 * 16-slot blocks, then ages, moves and writes every live particle's vertices, UVs and color;
 * Update then hands the vertex and UV arrays to the mesh.
 */
using UnityEngine;
using rhyme;

namespace eel {
internal class EeL_gacha_omen_01p1 : rymFXParticle2Base {
	//--------
	class Ptcl {
		/// <summary>
		/// float.MaxValue marks a free slot; a negative value marks a particle born partway into
		/// the current tick, which the update turns into its positive age.
		/// </summary>
		public float frame = float.MaxValue;
		public Vector3 pos;
		public Vector3 init_pos;
		/// <summary>
		/// Emitter position and rotation captured at birth; the particle is placed from these, so
		/// it does not follow the emitter afterwards.
		/// </summary>
		public rymMatrix3x3 init_rot;
		public float life;
		public Vector3 speed;
		public Quaternion rot;
		public float scale_x;
		public float scale_y;
		/// <summary>
		/// Random bits; bit 16 picks the horizontal texture flip and bit 17 the vertical one.
		/// </summary>
		public uint unique;
		public float w0;
	
		public Ptcl() {}
	}

	//--------
	class Block {
		/// <summary>
		/// Live slots in this block; the update scan stops once it has met this many, and each slot
		/// owns the four vertices from idx_top + slot*4.
		/// </summary>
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
	private Block[] m_blocks = new Block[2];

	//--------
	public EeL_gacha_omen_01p1() : base(1) {}

	//--------
	private static Vector2[] ms_uvs = {
	                                      new Vector2(0.0f  ,3.0f/4), new Vector2(1.0f/4,3.0f/4), new Vector2(2.0f/4,3.0f/4), new Vector2(3.0f/4,3.0f/4),
	                                      new Vector2(0.0f  ,2.0f/4), new Vector2(1.0f/4,2.0f/4), new Vector2(2.0f/4,2.0f/4), new Vector2(3.0f/4,2.0f/4),
	                                      new Vector2(0.0f  ,1.0f/4), new Vector2(1.0f/4,1.0f/4), new Vector2(2.0f/4,1.0f/4), new Vector2(3.0f/4,1.0f/4),
	                                      new Vector2(0.0f  ,0.0f  ), new Vector2(1.0f/4,0.0f  ), new Vector2(2.0f/4,0.0f  ), new Vector2(3.0f/4,0.0f  )
	                                  };

	//--------
	public override void Init() {
		this.m_max_ptcl_num = 24;

		Vector2[] uvs = { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
		this.InitMesh( 16*2,  new Color(1,1,1,1) * this.m_plug.real_color,  uvs );

		for(int i=0; i < 2; i++) {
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
			// m_emit_frame carries the countdown to the next birth across calls. Example: at 0.5
			// with elapsed_frame 3 it drops to -2.5, and the loop emits and adds intervals until
			// it is positive again.
			this.m_emit_frame -= elapsed_frame;
			if( this.m_emit_frame <= 0 ) {
				Vector3 emit_pos = this.m_plug.transform.position;
				Quaternion emit_rot = this.m_plug.transform.rotation;  rymMatrix3x3 emit_mtx3 = new rymMatrix3x3();  emit_mtx3.FromQuaternion(ref emit_rot);

				while(this.m_emit_frame <= 0) {
					float cur_time  = frame;
					float frame_ratio = cur_time/this.m_plug.frame_num;

					//--------
					float ptcl_frame = -this.m_emit_frame;

					//--------
					float life = 32 + this.m_rand.GetFloatSymmetry(8);
					//--------
					if(ptcl_frame <= life) { // 発射時間外では省略
						//--------
						Ptcl ptcl = null;
						// Searches for a free slot from the shared cursor m_find_x/m_find_y over
						// at most 32 slots, wrapping from block 1 to block 0; with none free, ptcl
						// stays null and this birth is dropped.
						int find_x = base.m_find_x; int find_y = base.m_find_y;
						for(int i=32; i > 0; ) {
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
							if(++find_y >= 2) {
								find_y = 0;
							}
						}

						base.m_find_x = find_x;
						base.m_find_y = find_y;
						
						if(ptcl != null) {
							//--------
							ptcl.life = life;
							// The update pass below turns this into the positive backlog and moves
							// the particle that far, so late births start at their proper age.
							ptcl.frame = -ptcl_frame;

							ptcl.init_pos = emit_pos;
							ptcl.init_rot = emit_mtx3;

							{
								float sin_t, cos_t;
								rymSinCos.Get( this.m_rand.GetFloat(Mathf.PI*2), out sin_t, out cos_t );
								// Starting offset is a random point on a radius-2 circle in the
								// local XY plane plus a random z spread of 1.5; velocity then
								// points along it, away from the centre, at 0.02 per frame before
								// w0.
								ptcl.pos.x = 2.0f * sin_t;
								ptcl.pos.y = 2.0f * cos_t;
								ptcl.pos.z = this.m_rand.GetFloatSymmetry(1.5f);
							}
							
							{
								float theta = this.m_rand.GetFloatSymmetry(Mathf.PI*2);
								rymUtil.QuaternionZXY(  out ptcl.rot,  theta,0,0  );
							}

							{
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								ptcl.speed.x *= 0.02f;
								ptcl.speed.y *= 0.02f;
								ptcl.speed.z *= 0.02f;
							}
							
							{
								float base_scale = this.m_rand.GetFloatSymmetry(0.1f);
								ptcl.scale_x = 0.6f + base_scale;
								ptcl.scale_y = 0.6f + base_scale;
							}

							ptcl.unique = this.m_rand.GetUIntMax();

							{
								ptcl.w0 = 1 + this.m_rand.GetFloatSymmetry(0.5f);
							}
						}
					}
					
					//--------
					float emit_interval;
					{
						// Interval from the plug's progress: below half it is 1 plus the square of
						// twice the ratio, e.g. ratio 0.25 gives 1.25 frames; from half onward it
						// is 2 frames, so births thin out.
						float t = frame_ratio;
						if(t < 0.5f) {
							t *= 2;
							t = t*t;
							emit_interval = 1+t;
						} else {
							t = (t-0.5f)*2;
							emit_interval = 2;
						}
					}  this.m_emit_frame += (emit_interval<1.0f) ? 1 : emit_interval;
					//-------
				}
			}
		}

		//--------
		//▼update
		{
			//----
			Vector3 emit_pos, emit_scale;
			rymMatrix3x3 emit_mtx3;   Quaternion emit_rot;  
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
				color.r = real_color.r;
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
						// rest counts the live particles still to visit so the scan can end early;
						// slots are walked from 15 down to 0.
						int rest = block.use_count;

						for(int i=15; i>=0; i--) {
							Ptcl ptcl = block.ptcls[i];

							if(ptcl.frame != float.MaxValue) {
								int v_idx = block.idx_top + (i<<2); // i*4
	
								//--------
								float cur_time;  float frame_ratio;
								if(need_update) {
									float subFrame;
									// An aged particle advances by elapsed_frame; one born this
									// tick swaps its negative marker for the backlog, which also
									// sets this tick's movement.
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
										subFrame = ptcl.w0 * subFrame;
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
									// t becomes 2t - t², easing from 0 to 1, so size goes from 1.2
									// to 1.0 times the base scale; at ratio 0.5 the factor is
									// 1.05.
									float t = frame_ratio;
									t = -t*(t-2);
									size.x = ptcl.scale_x * (1.2f + -0.2f*t);
									size.y = ptcl.scale_y * (1.2f + -0.2f*t);
								}
								
								{
									float t = frame_ratio;
									t = -t*(t-2);
									
									// Green falls to about a quarter of the plug color's and blue
									// to zero on the same eased curve; red and alpha stay the
									// plug's.
									float g = 1 + -0.747554f * t;
									float b = 1 - t;

									color.g = real_color.g * g;  color.b = real_color.b * b;
								}
								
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
								
								{
									// Flipbook cell from age: ratio 0.5 gives index 7, the cell at
									// (0.75, 0.5); ms_uvs lists cells row by row from the top.
									// Each branch yields a quarter-wide span offset from that cell
									// by whole units, with uv0 and uv1 in opposite order per flip
									// bit.
									uint uv_idx = (uint)(15.999f * frame_ratio);
									
									if( (ptcl.unique & 65536) == 0 ) {
										uv0.x += -(1-ms_uvs[uv_idx].x) + 0.25f;  uv1.x = uv0.x - 0.25f;
									} else {
										uv0.x += ms_uvs[uv_idx].x;  uv1.x = uv0.x + 0.25f;
									}
									
									if( (ptcl.unique & 131072) == 0 ) {
										uv0.y += -(1-ms_uvs[uv_idx].y) + 0.25f;  uv1.y = uv0.y - 0.25f;
									} else {
										uv0.y += ms_uvs[uv_idx].y;  uv1.y = uv0.y + 0.25f;
									}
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
								// Rotate by the birth rotation and add the birth position for a
								// world position, then subtract the current emitter position so
								// vertices are relative to the emitter now; axes come from the
								// particle's rotation scaled by size and emitter scale.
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
