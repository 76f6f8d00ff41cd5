/*
 * Drives a CPU-side billboard particle effect of white gravel thrown from the ground. It pools 64
 * particles in four blocks whose quads share one mesh. Emission runs in two-frame batches of four
 * and, besides position, rotation and size, freezes each particle's emitter-space velocity and
 * downward pull at spawn time. The per-frame rebuild ages each particle, shrinks it, steps it
 * through a 4×4 sprite-sheet animation and adds the frozen ballistic offset before writing its
 * quad. Block and overall counters are kept in step exactly as in the pool search, and vertex and
 * UV arrays are copied to the mesh after every rebuild.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	///----------------------------------------
	/// @brief  地面から放出される白い砂利CPU
	///
	///----------------------------------------
	class EeL_btl_crumble01_km02_a02p1 : rymFXParticle2Base
	{
		public EeL_btl_crumble01_km02_a02p1( )
				: base( 1 )
		{
		}
		
		public override void Init()
		{
			m_max_ptcl_num = 60;
			
			Vector2[] uvs = { new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f), };
			// The 64 quads match four blocks of 16 particles.
			InitMesh(64, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);
			
			const int block_num = 4;
			for(int i=0; i<block_num; i++) {
				// Vertex bases are 0, 64, 128 and 192, because each block spans 16 quads of 4
				// vertices.
				m_blocks[i] = new Block(i*64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			// Vertices are rebuilt inside UpdateCPUAlpha, so the arrays are copied into the mesh
			// only after that call.
			UpdateCPUAlpha(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void UpdateCPUAlpha(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_frame = cur_frame - m_plug.start;
			bool emit_enable = m_plug.IsEnable(cur_frame);
			
			// 更新.
			if(emit_enable && CanEmit()) {
				// Each loop pass below adds 2 back, so a timer driven to −5 emits three batches of
				// four, at lateness 5, 3 and 1.
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0.0f) {
					Vector3 emit_pos = m_plug.transform.position;
					rymMatrix3x3 emit_rot = new rymMatrix3x3();
					Quaternion emit_rot_q = m_plug.transform.rotation;
					// The emitter's rotation and world scale are captured once per emission, so
					// every particle keeps the orientation that held when it spawned.
					emit_rot.FromQuaternion(ref emit_rot_q);
					Vector3 emit_scale = m_plug.transform.lossyScale;
					// A scale within 1e-6 of 1 on every axis is flagged by storing float.MaxValue
					// in x, which later lets the per-particle scaling be skipped.
					if(Mathf.Abs(1.0f-emit_scale.x) < 1e-6f
					&& Mathf.Abs(1.0f-emit_scale.y) < 1e-6f
					&& Mathf.Abs(1.0f-emit_scale.z) < 1e-6f) {
						emit_scale.x = float.MaxValue;
					}
					
					while(m_emit_frame <= 0.0f) {
						float emit_local_frame = local_frame;
						float emit_time = emit_local_frame / m_plug.frame_num;
						
						const int emit_num = 4;
						// The batch's lateness in frames becomes the starting age of each
						// particle, via a negative frame.
						float total_emit_frame = -m_emit_frame;
							
						for(int i=0; i<emit_num; i++) {
							float life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
							// A particle whose life does not exceed its lateness would already be
							// dead, so no slot is claimed for it.
							if(total_emit_frame <= life) {
								Ptcl aptcl = null;
								// The scan walks slots from the saved cursor across blocks and
								// claims the first one marked INVALID_FRAME. If none is free, the
								// particle is dropped.
								int find_x = m_find_x;
								int find_y = m_find_y;
								int max_ptcl = 16*m_blocks.Length;
								int j = max_ptcl;
								while(j > 0) {
									Block block = m_blocks[find_y];
									for(int k=find_x; k<16; k++, j--) {
										if(block.ptcls[k].frame == Ptcl.INVALID_FRAME) {
											aptcl = block.ptcls[k];
											// entry block
											block.use_count++;
											// entry mother
											m_active_num++;
											m_find_x = k + 1;
											m_find_y = find_y;
											j = 0;
											break;
										}
									}
									find_x = 0;
									if(++find_y == m_blocks.Length) {
										find_y = 0;
									}
								}
								// These assignments replace the ones set on a hit, so the next
								// search starts at slot 0 of the block after the last one scanned.
								m_find_x = find_x;
								m_find_y = find_y;
								if(aptcl != null) {
									aptcl.life = life;
									aptcl.frame = -total_emit_frame;

									aptcl.init_pos = emit_pos;

									{
										// fv0 is a constant per-frame velocity of (0, 0.04, −0.04)
										// in emitter space, scaled by the emitter's world scale
										// unless the scale flag above was set.
										emit_rot.GetRotate(out aptcl.fv0, 0.0f, 0.04f, -0.04f);
										
										if(emit_scale.x != float.MaxValue) {
											aptcl.fv0.x *= emit_scale.x;	
											aptcl.fv0.y *= emit_scale.y;	
											aptcl.fv0.z *= emit_scale.z;	
										}
										
										// fv1 is a constant per-frame acceleration pointing down
										// the emitter's y axis.
										emit_rot.GetRotate(out aptcl.fv1, 0.0f, -0.002f, 0.0f);
										
										if(emit_scale.x != float.MaxValue) {
											aptcl.fv1.x *= emit_scale.x;	
											aptcl.fv1.y *= emit_scale.y;	
											aptcl.fv1.z *= emit_scale.z;	
										}
									}
									
									// pos
									{
										// Spawn positions fill a flat square in x and y.
										aptcl.pos.x = m_rand.GetFloatSymmetry(0.8f);
										aptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
										aptcl.pos.z = 0.0f;
									}
									
									// rot
									{
										// The quad's starting roll angle is random, about Z only.
										float rand_theta = m_rand.GetFloatSymmetry(2.0f*Mathf.PI);
										rymUtil.QuaternionZXY(out aptcl.rot, rand_theta, 0.0f, 0.0f);
									}
	
									// speed
									{
										// The particles drift outward along their spawn direction,
										// with random jitter per axis. A zero spawn position
										// normalizes to zero, so that particle does not drift.
										aptcl.speed = aptcl.pos;
										aptcl.speed.Normalize();
										rymUtil.RotateZXY(ref aptcl.speed,
											m_rand.GetFloatSymmetry(30.0f * Mathf.Deg2Rad),
											m_rand.GetFloatSymmetry(30.0f * Mathf.Deg2Rad),
											m_rand.GetFloatSymmetry(30.0f * Mathf.Deg2Rad));
									}

									{
										const float Ave = 0.2f;
										const float Range = 0.25f;
										// x and y get separate random offsets around 0.2, so the
										// quad's aspect varies.
										float rx = Ave + m_rand.GetFloatSymmetry(0.5f*Range);
										float ry = Ave + m_rand.GetFloatSymmetry(0.5f*Range);
										aptcl.scale_x = rx;
										aptcl.scale_y = ry;
									}
									aptcl.unique = m_rand.GetUIntMax();
								}
							}
						}
						// Each batch pays back two frames of the timer.
						m_emit_frame += 2.0f;
					}
				}
			}

			// 座標計算.
			UpdateCPUBB(elapsed_frame);
		}
		
		
		void UpdateCPUBB(float elapsed_frame)
		{
			Vector3 global_t, global_s, vert, vec_bb_x, vec_bb_y;
			Quaternion rot;
			rymMatrix3x3 mat_r;
			
			bool change_scale = GetTRS(out global_t, out rot, out global_s, out mat_r,
									   out vert, out vec_bb_x, out vec_bb_y);


			// update particle
			bool use_delta_time = elapsed_frame > 0.0f;
			
			// unit vtx 4 rect
			Vector2 uv_top_left = new Vector2(0.0f, 0.0f);
			Vector2 uv_down_right = new Vector2(1.0f, 1.0f);
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color color = new Color(m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a);
			// Color is written only when either flag is set. Alpha is never animated, so every
			// particle uses the plug color as is.
			bool calc_diffuse = m_plug.update_color || m_update_color;
			
			Quaternion rot_;
			Vector3 scale = new Vector3(1.0f, 1.0f, 1.0f);
			// Local copies of the array references are passed to the static vertex setters.
			Vector2[] temp_uvs = m_uvs;
			Color[] temp_colors = m_colors;
			foreach(Block block in m_blocks) {
				if(block == null) {
					break;
				}
				if(block.use_count > 0) {
					int use_count_rem = block.use_count;
					// Slots are scanned from 15 down, and use_count_rem stops the scan once every
					// live particle in the block has been visited.
					for(int i=15; i>=0; --i) {
						Ptcl particle = block.ptcls[i];
						if(particle.frame != Ptcl.INVALID_FRAME) {
							int vtx_index = block.idx_top + (i << 2);
							float life;
							if(use_delta_time) {
								float delta_time;
								// A non-negative frame advances by the elapsed frames. A negative
								// one from spawn becomes its lateness and is used as the movement
								// step.
								if(particle.frame >= 0.0f) {
									delta_time = elapsed_frame;
									particle.frame += delta_time;
								} else {
									delta_time = -particle.frame;
									particle.frame = delta_time;
								}
								
								// Expiry clears the quad, frees the slot and decrements both
								// counters together.
								if(particle.frame > particle.life) {
									ClearVtx(vtx_index);
									particle.frame = Ptcl.INVALID_FRAME;
									--block.use_count;
									--m_active_num;
									if(--use_count_rem == 0) {
										break;
									}
									continue;
								}
							
								life = particle.frame;
								
								// The drift speed stays constant for the particle's whole life.
								const float p_dt = 0.04f;
								
								delta_time = p_dt*delta_time;

								particle.pos.x += particle.speed.x * delta_time;
								particle.pos.y += particle.speed.y * delta_time;
								particle.pos.z += particle.speed.z * delta_time;
							} else {
								life = particle.frame;
							}
							
							rot_ = particle.rot;
							
							// scale
							{
								float RandScaleAve = life/particle.life;
								float scale_x, scale_y;
								
								const float MaxS = 1.0f;
								const float MinS = 0.2f;
								
								// Squaring the life ratio makes the shrink from 1 to 0.2 start
								// slowly and speed up. For example, a ratio of 0.5 gives 0.25, so
								// the size is 1 − 0.8·0.25 = 0.8.
								RandScaleAve *= RandScaleAve;
								scale_x = MaxS + (MinS-MaxS)*RandScaleAve;
								scale_y = MaxS + (MinS-MaxS)*RandScaleAve;
								
								
								scale.x = particle.scale_x * scale_x;
								scale.y = particle.scale_y * scale_y;
								
							}

							// uv
							{
								// Full-range corners are chosen first, with the flip bits swapping
								// them. The animation step below then narrows them to one cell.
								if((particle.unique & Ptcl.FLIP_U) == 0) {
									uv0.x = uv_down_right.x;
									uv1.x = uv_top_left.x;
								} else {
									uv0.x = uv_top_left.x;
									uv1.x = uv_down_right.x;
								}
								
								if((particle.unique & Ptcl.FLIP_V) == 0) {
									uv0.y = uv_down_right.y;
									uv1.y = uv_top_left.y;
								} else {
									uv0.y = uv_top_left.y;
									uv1.y = uv_down_right.y;
								}
							}
							
							// uv
							{
								const int AnimPtrn = 16;
								const float DT = 1.0f/16.0f;
								// The sheet has 16 cells shown at one per frame, so the animation
								// repeats every 16 frames. Subtracting 0.001 keeps a time of
								// exactly 1 at index 15. For example, frame 20 gives time 1.25,
								// which wraps to 0.25, so the index is 3.
								float time = particle.frame * DT;
								if(time > 1.0f) {
									time %= 1.0f;
								}
								uint anim = (uint)(((float)AnimPtrn-0.001f) * time);
								if((particle.unique & Ptcl.FLIP_U) == 0) {
									// Cell 3 is (0.75, 0.75). Unflipped, uv0.x = 1 − 0.25 + 0.25 =
									// 1.0 and uv1.x = 0.75. Flipped, uv0.x = 0.75 and uv1.x = 1.0.
									// Either way the quad covers one 0.25-wide cell.
									uv0.x = uv0.x - (1.0f - ms_uvs[anim].x) + 0.25f;
									uv1.x = uv0.x - 0.25f;
								} else {
									uv0.x += ms_uvs[anim].x;
									uv1.x = uv0.x + 0.25f;
								}
					
								if((particle.unique & Ptcl.FLIP_V) == 0) {
									uv0.y = uv0.y - (1.0f - ms_uvs[anim].y) + 0.25f;
									uv1.y = uv0.y - 0.25f;
								} else {
									uv0.y += ms_uvs[anim].y;
									uv1.y = uv0.y + 0.25f;
								}
							}

							// pos
							{
								if(change_scale) {
									vert.x = particle.pos.x * global_s.x;
									vert.y = particle.pos.y * global_s.y;
									vert.z = particle.pos.z * global_s.z;
								} else {
									vert = particle.pos;
								}

								mat_r.GetRotate(out vert, ref vert);

								// The translation is added and later removed, so only the
								// ballistic offset between the two survives in the vertex handed
								// to SetVtxPos.
								vert.x += global_t.x;
								vert.y += global_t.y;
								vert.z += global_t.z;
								
								{
									float fv_frame = particle.frame;
									vert.x +=  fv_frame * particle.fv0.x ;
									vert.y +=  fv_frame * particle.fv0.y ;
									vert.z +=  fv_frame * particle.fv0.z ;

									float frame = particle.frame;
									// frame·(frame+1)/2 is the sum 1+2+…+frame, which accumulates
									// the constant acceleration frame by frame. At frame 10 that
									// is 55·(−0.002) = −0.11 of drop, against +0.4 of rise from
									// fv0.
									float t = frame * 0.5f * (frame + 1.0f);

									vert.x += t * particle.fv1.x ;
									vert.y += t * particle.fv1.y ;
									vert.z += t * particle.fv1.z ;

								}

								Rot2VecBB(out vec_bb_x, out vec_bb_y, ref rot_);

								vert.x -= global_t.x;
								vert.y -= global_t.y;
								vert.z -= global_t.z;
								
								// The billboard axes combine the particle's animated size with the
								// global scale.
								float local_scale_x = scale.x * global_s.x;
								float local_scale_y = scale.y * global_s.y;
								
								vec_bb_x.x *= local_scale_x;
								vec_bb_x.y *= local_scale_x;
								vec_bb_x.z *= local_scale_x;
								vec_bb_y.x *= local_scale_y;
								vec_bb_y.y *= local_scale_y;
								vec_bb_y.z *= local_scale_y;
								
								SetVtxPos(vtx_index, ref vert, ref vec_bb_x, ref vec_bb_y);
							}

						// [ ]. UV設定
							rymFXParticle2Base.SetVtxUV(temp_uvs, vtx_index, ref uv0, ref uv1);
							
							// 色計算.
							if(calc_diffuse) {
								rymFXParticle2Base.SetVtxColor(temp_colors, vtx_index, ref color);
							}
							if(--use_count_rem == 0) {
								break;
							}
						}
					}
				}
			}
		}
			

		class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot. Any other value is a live age, and a negative
			/// value is a particle spawned late in the current update.
			/// </summary>
			public const float INVALID_FRAME = float.MaxValue;
			public const uint FLIP_U = 0x10000;
			public const uint FLIP_V = 0x20000;

			public float frame = EeL_btl_crumble01_km02_a02p1.Ptcl.INVALID_FRAME;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x, scale_y;
			public uint unique;
			/// <summary>
			/// These hold the emitter-space velocity and acceleration frozen at spawn and are read
			/// by the vertex rebuild.
			/// </summary>
			public Vector3 fv0, fv1;
		}
		
		/// <summary>
		/// Each block owns 16 particles whose quads start at vertex idx_top. use_count is the
		/// number of live particles in it.
		/// </summary>
		class Block
		{
			public int use_count;
			public int idx_top;
			const int max_ptcl_num_in_a_block = 16;
			public Ptcl[] ptcls = new Ptcl[max_ptcl_num_in_a_block];
			
			public Block(int idx)
			{
				idx_top = idx;
				for(int i=0; i<max_ptcl_num_in_a_block; i++) {
					ptcls[i] = new Ptcl();
				}
			}
		}
		/// <summary>
		/// The array length must match block_num in Init.
		/// </summary>
		Block[] m_blocks = new Block[4];

		/// <summary>
		/// These are the lower-left corners of a 4×4 grid of 0.25 cells, listed from the top row
		/// down and left to right. The index is the animation pattern.
		/// </summary>
		static Vector2[] ms_uvs = new Vector2[4*4] {
			new Vector2(0.0f, 0.75f), new Vector2(0.25f, 0.75f), new Vector2(0.50f, 0.75f), new Vector2(0.75f, 0.75f),
			new Vector2(0.0f, 0.50f), new Vector2(0.25f, 0.50f), new Vector2(0.50f, 0.50f), new Vector2(0.75f, 0.50f),
			new Vector2(0.0f, 0.25f), new Vector2(0.25f, 0.25f), new Vector2(0.50f, 0.25f), new Vector2(0.75f, 0.25f),
			new Vector2(0.0f, 0.00f), new Vector2(0.25f, 0.00f), new Vector2(0.50f, 0.00f), new Vector2(0.75f, 0.00f)
		};
		
	}
}
