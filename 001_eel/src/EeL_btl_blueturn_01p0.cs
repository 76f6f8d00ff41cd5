/*
 * Runs a particle effect with a fixed pool of 16 slots. Each Update calls E, which counts down a
 * 10-frame emission timer and claims a free slot when an emission is due. E then calls P, which
 * ages every live slot, frees the ones older than 75 frames, and writes each survivor's vertex
 * position, size and colour. E and P share the slots through the frame field: float.MaxValue means
 * the slot is free, and a negative value means the particle was just emitted and P has not aged it
 * yet.
 */
using UnityEngine;
using rhyme;

namespace eel {
	//========================================================================
	//		EeL_btl_blueturn_01p0
	//------------------------------------------------------------------------
	class EeL_btl_blueturn_01p0 : rhyme.rymFXParticle2Base {

		/// <summary>
		/// frame is the particle's age in frames and is the only state E and P use to decide
		/// whether a slot is live.
		/// </summary>
		class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = float.MaxValue;
		};
		/// <summary>
		/// Groups 16 slots. idx_top is the block's first vertex index, and use_count is the number
		/// of live slots; E raises it when claiming a slot and P lowers it when freeing one.
		/// </summary>
		class Block {
			public Block(int idx) {
				idx_top = idx;
				for (int ii = 0; ii < 16; ii++) {
					ptcls[ii] = new Ptcl();
				}
			}
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
		};
		/// <summary>
		/// There is only one block, so the slot search and the drawing loop both cover exactly 16
		/// slots starting at vertex 0.
		/// </summary>
		Block[] m_blocks = new Block[1];


		public EeL_btl_blueturn_01p0()
			: base(1) {
		}
		
		public override void Init() {
			m_max_ptcl_num = 7;
			Vector2[] uvs = {
				new Vector2(0.000000f, 0.000000f),
				new Vector2(1.000000f, 0.000000f),
				new Vector2(0.000000f, 1.000000f),
				new Vector2(1.000000f, 1.000000f),
			};
			
			SetTwoColors(new Color(
				0.000000f, 0.252446f, 1.000000f, 1.000000f
				) ,
			0f,
			1f
			);

			// The colour given here uses the same per-channel factors that P reapplies to
			// m_plug.real_color every frame.
			InitMesh(16,
			new Color(
				0.252446f, 0.502935f, 1.000000f, 1.000000f
			) * m_plug.real_color,
			uvs);


			for (int block = 0; block < 1; block++) {
				// Multiplying by 64 gives each block four vertex indices for each of its 16 slots.
				m_blocks[block] = new Block(block * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame) {
			// The vertex array is assigned only after E, because P, called at the end of E, writes
			// positions and colours into m_verts.
			E(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
		}
		private void E(float elapsed_frame, float cur_frame, bool enable_skip) {

			float rel_frame = cur_frame - m_plug.start;
			bool fx_enable = m_plug.IsEnable(cur_frame);

			if (fx_enable && CanEmit()) {


				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f) {
					Vector3 emit_pos = m_plug.transform.position;
					// Each pass moves the timer forward by 10, so one long step can fire several
					// due emissions. Example: a timer of 2 with elapsed 5 drops to -3, one pass
					// runs with emit_rel_frame 3, and the timer then becomes 7.
					for (; m_emit_frame <= 0f; m_emit_frame += 10f)
					{
						float time = rel_frame;
						float rate = time / m_plug.frame_num;
						float emit_rel_frame = -m_emit_frame;




						// emit_rel_frame is how many frames this emission is overdue; emissions
						// more than 75 frames late are skipped. Within these methods m_emit_count
						// only grows, so once it reaches 1 later due emissions only advance the
						// timer.
						if (emit_rel_frame <= 75f && 1 > m_emit_count) {
							m_emit_count++;
							Ptcl ptcl = null;

							{
								int xx = m_find_x;
								int yy = m_find_y;
								// ec caps the scan at 16 checks, which is one full pass over the
								// single block.
								int ec = 16;
								while (ec > 0) {
									Block ptcl_block = m_blocks[yy];
									while (xx < 16) {
										if (ptcl_block.ptcls[xx].frame == float.MaxValue) {
											ptcl = ptcl_block.ptcls[xx];
											ptcl_block.use_count++;


											m_active_num++;
											m_find_x = xx +1;
											m_find_y =yy;
											ec = 0;
											break;
										}
										
										xx++;
										ec--;
									}
									xx = 0;
									if ((++yy) >= 1) {
										yy = 0;
									}
								}
								// After either exit xx has been reset to 0 and yy has wrapped to
								// 0, so the cursor ends at slot 0.
								m_find_x = xx;
								m_find_y = yy;
							}
							// When all 16 slots are live the emission is dropped, even though
							// m_emit_count has already been incremented.
							if (ptcl == null) {
								continue;
							}



							// A negative age tells P to start the particle at its overdue amount,
							// which is 3 in the example above.
							ptcl.frame = -emit_rel_frame;

							ptcl.init_pos = emit_pos;
							// pos is not changed afterwards, so P computes a zero centre for every
							// particle.
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
						}

					}
				}
			}
			P(elapsed_frame);
		}
		private void P(float elapsed_frame) {
			Vector3 vec_trans, vec_scale, vec_parent_trans, vec_parent_rot, vec_parent_scale;
			Quaternion q_rot;
			rymMatrix3x3 rot;
			bool is_enable = GetTRS(out vec_trans, out q_rot, out vec_scale, out rot, out vec_parent_trans, out vec_parent_rot, out vec_parent_scale);
			// When elapsed_frame is zero or negative, particles are redrawn at their stored age
			// without being aged or freed.
			bool elapsed = elapsed_frame > 0f;


			Color color_org = m_plug.real_color;
			Color color = new Color();
			// Because this flag is set to true here, update_color is always true and the
			// SetVtxColor path is the one taken.
			m_update_color = true;
			color.r =(color_org.r* 0.252446f);
				color.g =(color_org.g* 0.502935f);
					color.b =(color_org.b*1);




			bool update_color = m_plug.update_color | m_update_color;
			
			Vector3 vec_x , vec_y;
			// The quaternion multiplied in is the identity, so q_rot_cancel equals the camera
			// rotation.
			Quaternion q_rot_cancel = rymFXObject._cam_rot * new Quaternion(0.000000f, 0.000000f, -0.000000f, 1.000000f);
			Rot2Vec(out vec_x, out vec_y , ref q_rot_cancel);
			Vector3 scale_vec = new Vector3( 1f,1f,1f );
			
			Vector2[] vuvs = m_uvs;
			Color[] vcrs = m_colors;
			foreach (Block block in m_blocks) {
				if (block == null) {
					break;
				}
				if (0 < block.use_count) {
					int block_ec = block.use_count;


					// block_ec starts at the live count and drops once for each live slot handled,
					// freed or drawn, so the loop stops at the last live slot.
					for (int ii = 16 - 1; ii >= 0; ii--)
					{
						Ptcl ptcl = block.ptcls[ii];
						if (ptcl.frame != float.MaxValue) {
							
							// Each slot owns four consecutive vertices, so slot 3 starts at vertex
							// 12.
							int ptcl_idx = block.idx_top + (ii << 2);

							
							float prog,
							time;
							if (elapsed) {
								//経過
								if (ptcl.frame >= 0f) {
									time = elapsed_frame;
									ptcl.frame += time;
								}
								//寿命
								else {
									// On its first aged pass a new particle takes its overdue
									// amount as its age, and elapsed_frame is not added.
									time = -ptcl.frame;
									ptcl.frame = time;
								}

								
								if (ptcl.frame > 75f) {
									ClearVtx(ptcl_idx);
									ptcl.frame = float.MaxValue;//死亡する。
									block.use_count--;
									m_active_num--;
										if ((--block_ec) == 0) {
												break;
										}
									continue;
								}

								time = ptcl.frame;
								
								// 0.013333 is about 1/75, so prog runs from 0 at birth to 1 at
								// death.
								prog =time * 0.013333f;
							}
							else {
								time = ptcl.frame;
								prog =time * 0.013333f;
							}



							

							// The axis vectors are copied for each particle because the scaling
							// below changes them in place.
							Vector3 vec_tmp_x = vec_x;
							Vector3 vec_tmp_y = vec_y;
							//	拡大
							float scale_vec_x;
							float scale_vec_y;
							float prog_b=prog ;
							// Example: prog 0.1 gives prog_b 0.5, so the x scale is 1.25 and the y
							// scale is 1.1, which become 625 and 550 after the factor of 500.
							if (prog_b < 0.200000f) {
								prog_b *= 5f;
								scale_vec_x = 1.000000f + 0.5f * prog_b;
								scale_vec_y = 1.000000f + 0.2f * prog_b;
							}
							else if (prog_b < 0.800000f) {
								prog_b = (prog_b-0.200000f)*1.666667f;
								scale_vec_x = 1.5f;
								scale_vec_y = 1.2f;
							}
							else {
								prog_b = (prog_b-0.800000f)*5f;
								scale_vec_x = 1.500000f + -0.5f * prog_b;
								scale_vec_y = 1.200000f + -0.2f * prog_b;
							}
							


							scale_vec.x = 500		* scale_vec_x;	
							scale_vec.y = 500		* scale_vec_y;	

							
							//	フェードアウト
							float alpha;
							float prog_a=prog ;
							// Alpha fades in over the first 20% of life and out over the last 20%.
							// At age 67.5, prog is 0.9 and alpha is 0.5.
							if (prog_a < 0.200000f) {
								prog_a *= 5f;
								alpha = prog_a*1.000000f;
							}
							else if (prog_a < 0.800000f) {
								prog_a = (prog_a-0.200000f)*1.666667f;
								alpha =  1.000000f;
							}
							else {
								prog_a =(prog_a-0.800000f) * 5f;
								alpha = 1.000000f - prog_a;
							}



							color.a = color_org.a * alpha;


							Vector3 vec_pos;
							if (is_enable) {
								vec_pos.x = ptcl.pos.x * vec_scale.x;
								vec_pos.y = ptcl.pos.y * vec_scale.y;
								vec_pos.z = ptcl.pos.z * vec_scale.z;
							}
							else {
								vec_pos = ptcl.pos;
							}

							rot.GetRotate(out vec_pos, ref vec_pos);

							vec_pos.x += vec_trans.x;
							vec_pos.y += vec_trans.y;
							vec_pos.z += vec_trans.z;
							vec_pos.x -= vec_trans.x;
							vec_pos.y -= vec_trans.y;
							vec_pos.z -= vec_trans.z;


								float scale_tmp =scale_vec.x * vec_scale.x;
							vec_tmp_x.x = vec_tmp_x.x * scale_tmp;
							vec_tmp_x.y = vec_tmp_x.y * scale_tmp;
							vec_tmp_x.z = vec_tmp_x.z * scale_tmp;

									scale_tmp = scale_vec.y * vec_scale.y;
							vec_tmp_y.x = vec_tmp_y.x * scale_tmp;
							vec_tmp_y.y = vec_tmp_y.y * scale_tmp;
							vec_tmp_y.z = vec_tmp_y.z * scale_tmp;

							SetVtxPos(ptcl_idx , ref vec_pos, ref vec_tmp_x, ref vec_tmp_y);

							if (update_color) {
								SetVtxColor(vcrs, ptcl_idx , ref color);
							}
							else {
								SetVtxAlpha(vcrs, ptcl_idx , ref color);
							}
							
							


							if ((--block_ec) == 0) {
									break;
							}
						}
					}
				}
			}
		}
	}
}
