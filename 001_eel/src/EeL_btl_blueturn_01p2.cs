/*
 * Emits up to four particles in the same 16-slot layout, one every 20 frames, until m_emit_count
 * reaches 4. Each particle lives 30 frames. E claims a slot when the countdown runs out, and P
 * ages, frees and draws each particle. Over its life each quad grows from 200 to 400 units per
 * axis, times the transform scale. Red, green and alpha fall with the square of progress, while
 * blue stays at the plug colour's blue. With steady updates at most two particles are live at
 * once, because each lives 30 frames and the next one starts 20 frames later.
 */
using UnityEngine;
using rhyme;

namespace eel {
	//========================================================================
	//		EeL_btl_blueturn_01p2
	//------------------------------------------------------------------------
	class EeL_btl_blueturn_01p2 : rhyme.rymFXParticle2Base {

		class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = float.MaxValue;
		};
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
		Block[] m_blocks = new Block[1];


		public EeL_btl_blueturn_01p2()
			: base(3) {
		}
		
		public override void Init() {
			m_max_ptcl_num = 1;
			Vector2[] uvs = {
				new Vector2(1.000000f, 0.000000f),
				new Vector2(0.000000f, 0.000000f),
				new Vector2(1.000000f, 1.000000f),
				new Vector2(0.000000f, 1.000000f),
			};
			
			SetTwoColors(new Color(
				0.000000f, 0.000000f, 1.000000f, 0.000000f
				) ,
			0f,
			2f
			);

			// The white base colour is only the initial value; P overwrites every channel of each
			// live particle.
			InitMesh(16,
			new Color(
				1.000000f, 1.000000f, 1.000000f, 1.000000f
			) * m_plug.real_color,
			uvs);


			for (int block = 0; block < 1; block++) {
				m_blocks[block] = new Block(block * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame) {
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
					// Example: a timer of 5 with elapsed 30 drops to -25. The first pass emits
					// with 25 frames overdue, the timer becomes -5, the second pass emits with 5
					// frames overdue, and the timer ends at 15.
					for (; m_emit_frame <= 0f; m_emit_frame += 20f)
					{
						float time = rel_frame;
						float rate = time / m_plug.frame_num;
						float emit_rel_frame = -m_emit_frame;




						// Emissions more than 30 frames overdue are skipped, and emission stops
						// once m_emit_count reaches 4.
						if (emit_rel_frame <= 30f && 4 > m_emit_count) {
							m_emit_count++;
							Ptcl ptcl = null;

							{
								int xx = m_find_x;
								int yy = m_find_y;
								// The scan covers the 16 slots once and leaves the cursor at slot
								// 0 whether or not it finds a free slot.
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
								m_find_x = xx;
								m_find_y = yy;
							}
							// When all slots are live the emission is lost but still counted
							// toward the limit of four.
							if (ptcl == null) {
								continue;
							}



							// A negative age tells P to start this particle at its overdue amount,
							// for example 25 in the case above.
							ptcl.frame = -emit_rel_frame;

							ptcl.init_pos = emit_pos;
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
			bool elapsed = elapsed_frame > 0f;


			Color color_org = m_plug.real_color;
			Color color = new Color();
			m_update_color = true;
			// Only blue is set here; red, green and alpha depend on age and are set for each
			// particle below.
			color.b =(color_org.b*1);




			// Because m_update_color was just set to true, this is always true and SetVtxColor is
			// used.
			bool update_color = 	false	| m_update_color;
			
			Vector3 vec_x , vec_y;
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


					for (int ii = 16 - 1; ii >= 0; ii--)
					{
						Ptcl ptcl = block.ptcls[ii];
						if (ptcl.frame != float.MaxValue) {
							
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
									time = -ptcl.frame;
									ptcl.frame = time;
								}

								
								// Past 30 frames the slot is cleared and freed, and the loop stops
								// early if it was the last live slot.
								if (ptcl.frame > 30f) {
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
								
								// 0.033333 is about 1/30, so prog runs from 0 to 1 over the
								// particle's life.
								prog =time * 0.033333f;
							}
							else {
								time = ptcl.frame;
								prog =time * 0.033333f;
							}



							
		// The axis vectors are reset for each particle because the scaling below changes them in
		// place.
		Vector3 vec_tmp_x = vec_x;
		Vector3 vec_tmp_y = vec_y;
							

							//	拡大
							float scale_vec_x;
							float scale_vec_y;
							float prog_b=prog ;
							// Example: prog 0.5 gives a factor of 1.5, which becomes 300 after the
							// factor of 200.
							scale_vec_x = 1.000000f + prog_b;
							scale_vec_y = 1.000000f + prog_b;
							
							
							scale_vec.x = 200		* scale_vec_x;	
							scale_vec.y = 200		* scale_vec_y;	

							

							//	色
							float color_r, color_g, color_b;
							float prog_c=prog ;
							// Example: prog 0.5 gives prog_c 0.25, so red is about 0.0954 and
							// green about 0.1893, before multiplying by the plug colour.
							prog_c *=prog_c;
							color_r = 0.127202f + -0.127202f * prog_c;
							color_g = 0.252446f + -0.252446f * prog_c;
						


							color.r = color_org.r * color_r;
							color.g = color_org.g * color_g;

							
							//	フェードアウト
							float alpha;
							float prog_a=prog ;
							// Alpha falls with the square of progress; prog 0.5 gives 0.75, and
							// alpha reaches 0 at the end of life.
							prog_a *=prog_a;
							alpha = 1.000000f - prog_a;
							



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
