/*
 * Drives a CPU-side billboard particle effect of dark dust rising from the ground. It pools 32
 * particles in two fixed blocks, and each particle's four-vertex quad lives in one shared mesh.
 * Each Update first runs emission, which spends an emission timer in two-frame steps and claims
 * free slots through a round-robin cursor. It then rebuilds every live quad's position, UV and
 * color from that particle's age, and finally copies the vertex and UV arrays into the mesh.
 * Occupancy is counted per block (use_count) and overall (m_active_num), and both counters change
 * together whenever a slot is claimed or freed.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	///----------------------------------------
	/// @brief  地面から放出される黒いダストCPU
	///
	///----------------------------------------
	class EeL_btl_crumble01_km02_a02p0 : rymFXParticle2Base
	{
		public EeL_btl_crumble01_km02_a02p0( )
				: base( 0 )
		{
		}
		
		public override void Init()
		{
			m_max_ptcl_num = 30;
			
			Vector2[] uvs = { new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f), new Vector2(0.0f, 0.0f), };
			// The tint factors here are the same per-channel factors UpdateCPUBB applies each
			// frame, so initial and rebuilt vertex colors agree.
			InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1.0f) * m_plug.real_color, uvs);
			
			// Each block holds 16 particles of 4 vertices, so its vertex base steps by 64: block 0
			// owns vertices 0–63 and block 1 owns 64–127, which fills the 32 quads given to
			// InitMesh.
			const int block_num = 2;
			for(int i=0; i<block_num; i++) {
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
				// The timer counts down by elapsed frames, and each batch below adds 2 back. With
				// the timer at 0 and 5 elapsed frames it becomes -5, and the loop emits at -5, -3
				// and -1 before stopping at +1, which gives three batches.
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0.0f) {
					Vector3 emit_pos = m_plug.transform.position;
					
					while(m_emit_frame <= 0.0f) {
						float emit_local_frame = local_frame;
						float emit_time = emit_local_frame / m_plug.frame_num;
						
						const int emit_num = 2;
						// This is how many frames late the batch is. It becomes the particle's
						// starting age, so late batches appear already partly aged.
						float total_emit_frame = -m_emit_frame;
							
						for(int i=0; i<emit_num; i++) {
							float life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
							// A particle whose life does not exceed its lateness would already be
							// dead, so no slot is claimed for it.
							if(total_emit_frame <= life) {
								Ptcl aptcl = null;
								// The scan walks slots from the saved cursor, wrapping across
								// blocks, and claims the first one marked INVALID_FRAME. If no
								// slot is free, aptcl stays null and that particle is dropped.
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
								// These assignments run after the loop and replace the values set
								// on a hit. The next search therefore starts at slot 0 of the
								// block after the last one scanned.
								m_find_x = find_x;
								m_find_y = find_y;
								if(aptcl != null) {
									aptcl.life = life;
									// A negative frame marks a particle spawned late in this
									// update. UpdateCPUBB turns it into a positive age equal to
									// the lateness on its first pass.
									aptcl.frame = -total_emit_frame;

									aptcl.init_pos = emit_pos;

									// pos
									{
										float sin, cos;
										float rand_theta = m_rand.GetFloat(Mathf.PI);
										rymSinCos.Get(rand_theta, out sin, out cos);
										// Taking the square root of the random radius spreads
										// points more evenly over the ellipse's area instead of
										// bunching them at the centre. The ellipse is 0.1 wide in
										// x and 0.75 tall in y.
										float rand_R = rymUtil.FastSqrt(m_rand.GetFloat());
										const float maxR = 0.5f * 0.2f;
										aptcl.pos.x = maxR * rand_R * sin;
										aptcl.pos.y = 0.75f * rand_R * cos;
										
										const float PlusZMaxR = 2.0f;
										
										// The radius mapped to 0..π/2 gives cos 1 at the centre
										// and 0 at the rim, so depth can reach ±2 near the centre
										// and falls to 0 at the edge.
										rand_R *= 0.5f*Mathf.PI;
										float rz_sin, rz_cos;
										rymSinCos.Get(rand_R, out rz_sin, out rz_cos);
										
										rand_R = m_rand.GetFloatSymmetry();
										// Mapping r to 1−r² or −1+r² pushes the depth factor
										// toward ±1. For example, r=0.5 gives 0.75 and r=−0.5
										// gives −0.75.
										if(rand_R >= 0.0f) {
											rand_R = 1.0f - rand_R*rand_R;
										} else {
											rand_R = -1.0f + rand_R*rand_R;
										}
										
										aptcl.pos.z = PlusZMaxR * rand_R * rymUtil.FastSqrt(rz_cos);
									}
									// rot
									{
										// Only the Z angle is randomized, around π/2.
										float rand_theta = 0.5f*Mathf.PI + m_rand.GetFloatSymmetry(1.5f*Mathf.PI);
										rymUtil.QuaternionZXY(out aptcl.rot, rand_theta, 0.0f, 0.0f);
									}
	
									// speed
									{
										// The particles move outward along their spawn direction,
										// jittered on each axis by a random angle. A spawn
										// position of zero normalizes to a zero vector, so that
										// particle does not move.
										aptcl.speed = aptcl.pos;
										aptcl.speed.Normalize();
										rymUtil.RotateZXY(ref aptcl.speed,
														m_rand.GetFloatSymmetry(30.0f * Mathf.Deg2Rad),
														m_rand.GetFloatSymmetry(30.0f * Mathf.Deg2Rad),
														m_rand.GetFloatSymmetry(30.0f * Mathf.Deg2Rad));
									}
									
									{
										const float Range = 0.25f;
										// One random value feeds both axes, so the quad's base
										// size changes without changing its aspect.
										float r = m_rand.GetFloatSymmetry(Range);
										float rx = 1.0f + r;
										float ry = 1.0f + r;

										aptcl.scale_x = rx;
										aptcl.scale_y = ry;
									}
									// Only the FLIP_U and FLIP_V bits of this random value are
									// read, and they choose mirrored UVs.
									aptcl.unique = m_rand.GetUIntMax();
								}
							}
						}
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
									   
			
				
			// update flags 
			m_update_color = true;
			// m_update_color is set true just above, so update_color is always true and full color
			// is written for every live particle.
			bool update_color = m_plug.update_color || m_update_color;


			// update particle
			bool use_delta_time = elapsed_frame > 0.0f;
			
			// unit vtx 4 rect
			Vector2 uv_top_left = new Vector2(0.0f, 0.0f);
			Vector2 uv_down_right = new Vector2(1.0f, 1.0f);
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color color = m_plug.real_color;
		color.r *= 0.502935f;
		color.g *= 0.502935f;
		color.b *= 0.491194f;
			
			Quaternion rot_;
			Vector3 scale = new Vector3(1.0f, 1.0f, 1.0f);
			foreach(Block block in m_blocks) {
				if(block == null) {
					break;
				}
				if(block.use_count > 0) {
					int use_count_rem = block.use_count;
					// Slots are scanned from 15 down. use_count_rem stops the scan once every live
					// particle in the block has been visited.
					for(int i=15; i>=0; --i) {
						Ptcl particle = block.ptcls[i];
						if(particle.frame != Ptcl.INVALID_FRAME) {
							int vtx_index = block.idx_top + (i << 2);
							float life;
							if(use_delta_time) {
								float delta_time;
								// A non-negative frame advances by the elapsed frames. A negative
								// one, set at spawn, becomes its lateness, and that lateness is
								// also used as the movement step.
								if(particle.frame >= 0.0f) {
									delta_time = elapsed_frame;
									particle.frame += delta_time;
								} else {
									delta_time = -particle.frame;
									particle.frame = delta_time;
								}
								
								// Expiry clears the quad and frees the slot, and both counters
								// drop so that emission and the scan stay consistent.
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
								
								float time = life/particle.life;
								float p_dt;

								const float MaxScale = 0.0f;
								const float MinScale = 1.0f;
								
								float p_dt_t = time;
								// t(2−t) eases from 0 to 1, so the step is 0.04·(1−t(2−t)) and
								// slows to zero at death. For example, t=0.5 gives 0.75, which
								// makes the step 0.01 per frame.
								p_dt_t = -p_dt_t * (p_dt_t - 2.0f);
								p_dt = 0.04f*MinScale + 0.04f*(MaxScale-MinScale)*p_dt_t;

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
								
								// Over the first 10% of life the size shrinks from 1 to 0.5, then
								// grows linearly back to 1. For example, a life ratio of 0.55 maps
								// to 0.5 and gives 0.75.
								if(RandScaleAve < 0.1f) {
									RandScaleAve *= 10.0f;
									scale_x = 1.0f - 0.5f*RandScaleAve;
									scale_y = 1.0f - 0.5f*RandScaleAve;
	
	
								} else {
									RandScaleAve = (RandScaleAve - 0.1f)*(1.0f/0.9f);
									scale_x = 0.5f + 0.5f*RandScaleAve;
									scale_y = 0.5f + 0.5f*RandScaleAve;
								}
								
								scale.x = particle.scale_x * scale_x;
								scale.y = particle.scale_y * scale_y;
								
								


								float alpha_t;
								float AlphaAve = life/particle.life;
							
								// Alpha rises from 0 to 1 over the first 20% of life, then falls
								// to 0. For example, a ratio of 0.6 maps to 0.5 and gives alpha
								// 0.5. color is shared, so its alpha is rewritten for each
								// particle.
								if(AlphaAve < 0.2f) {
									AlphaAve *= 5.0f;
									alpha_t = AlphaAve;
								} else {
									AlphaAve = (AlphaAve - 0.2f)*(1.0f/0.8f);
									alpha_t = 1.0f - AlphaAve;
								}
								color.a = m_plug.real_color.a * alpha_t;
							}

							// uv
							{
								// A clear bit sets corner uv0=1 and uv1=0, and a set bit swaps
								// them, mirroring that axis.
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

							// pos
							{
								// The local position is scaled by the global scale only when
								// GetTRS reports a scale change, then rotated by mat_r.
								if(change_scale) {
									vert.x = particle.pos.x * global_s.x;
									vert.y = particle.pos.y * global_s.y;
									vert.z = particle.pos.z * global_s.z;
								} else {
									vert = particle.pos;
								}

								mat_r.GetRotate(out vert, ref vert);

								// The translation is added and then removed around Rot2VecBB, so
								// the vertex handed to SetVtxPos stays relative to the effect
								// origin.
								vert.x += global_t.x;
								vert.y += global_t.y;
								vert.z += global_t.z;

								Rot2VecBB(out vec_bb_x, out vec_bb_y, ref rot_);

								vert.x -= global_t.x;
								vert.y -= global_t.y;
								vert.z -= global_t.z;
								
								// The billboard axes combine the particle's size with the global
								// scale.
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
							rymFXParticle2Base.SetVtxUV(m_uvs, vtx_index, ref uv0, ref uv1);
							
							// 色計算.
							if(update_color) {
								rymFXParticle2Base.SetVtxColor(m_colors, vtx_index, ref color);
							} else {
								rymFXParticle2Base.SetVtxAlpha(m_colors, vtx_index, ref color);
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
			/// float.MaxValue marks a free slot. Every Ptcl starts free, and any other value is a
			/// live age.
			/// </summary>
			public const float INVALID_FRAME = float.MaxValue;
			public const uint FLIP_U = 0x10000;
			public const uint FLIP_V = 0x20000;

			public float frame = EeL_btl_crumble01_km02_a02p0.Ptcl.INVALID_FRAME;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x, scale_y;
			public uint unique;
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
		/// The array length must match block_num in Init. The update loop stops at the first null
		/// block.
		/// </summary>
		Block[] m_blocks = new Block[2];
	}
}
