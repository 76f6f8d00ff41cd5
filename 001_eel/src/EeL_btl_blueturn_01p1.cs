/*
 * Uses the same 16-slot emit-and-age scheme, with a 60-frame life and a quad size that does not
 * change with age. E emits on a 10-frame countdown while m_emit_count is below 1, skipping
 * emissions more than 60 frames overdue. P frees slots older than 60 frames and draws the rest.
 * Alpha stays at full until 80% of life and then falls to zero. The axis vectors are scaled once
 * for all particles, by 200 times the transform scale.
 */
using UnityEngine;
using rhyme;

namespace eel {
	//========================================================================
	//		EeL_btl_blueturn_01p1
	//------------------------------------------------------------------------
	class EeL_btl_blueturn_01p1 : rhyme.rymFXParticle2Base {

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


		public EeL_btl_blueturn_01p1()
			: base(2) {
		}
		
		public override void Init() {
			m_max_ptcl_num = 6;
			// The u coordinate is mirrored compared with a plain 0-to-1, left-to-right order.
			Vector2[] uvs = {
				new Vector2(1.000000f, 0.000000f),
				new Vector2(0.000000f, 0.000000f),
				new Vector2(1.000000f, 1.000000f),
				new Vector2(0.000000f, 1.000000f),
			};
			
			SetTwoColors(new Color(
				0.377691f, 0.502935f, 1.000000f, 0.000000f
				) ,
			1f,
			2f
			);

			// The colour given here uses the same factors that P applies to m_plug.real_color.
			InitMesh(16,
			new Color(
				0.064579f, 0.189824f, 1.000000f, 1.000000f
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
					// A long step can fire several due emissions, each pass adding the 10-frame
					// interval back to the timer.
					for (; m_emit_frame <= 0f; m_emit_frame += 10f)
					{
						float time = rel_frame;
						float rate = time / m_plug.frame_num;
						float emit_rel_frame = -m_emit_frame;




						// Within these methods m_emit_count only grows, so once it reaches 1 later
						// due emissions only advance the timer.
						if (emit_rel_frame <= 60f && 1 > m_emit_count) {
							m_emit_count++;
							Ptcl ptcl = null;

							{
								int xx = m_find_x;
								int yy = m_find_y;
								// The scan is bounded to 16 checks. Both exit paths leave xx at 0
								// and yy at 0.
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
							// When every slot is live the emission is dropped, although it has
							// already been counted.
							if (ptcl == null) {
								continue;
							}



							// A negative age makes P start this particle at its overdue amount
							// instead of adding elapsed_frame.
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
			// Setting this flag makes update_color true, so vertices always receive the full
			// colour.
			m_update_color = true;
			color.r =(color_org.r* 0.064579f);
				color.g =(color_org.g* 0.189824f);
					color.b =(color_org.b*1);




			bool update_color = m_plug.update_color | m_update_color;
			
			Vector3 vec_x , vec_y;
			Quaternion q_rot_cancel = rymFXObject._cam_rot * new Quaternion(0.000000f, 0.000000f, -0.000000f, 1.000000f);
			Rot2Vec(out vec_x, out vec_y , ref q_rot_cancel);
				// The size does not depend on age, so both axes are scaled once here. The loop
				// never modifies the copies, so one pair serves every particle.
				float scale_rate0 =vec_scale.x * 200f;
						float scale_rate1 =vec_scale.y * 200f;
							vec_x *= scale_rate0;
							vec_y *= scale_rate1;
								Vector3 vec_tmp_x = vec_x;
								Vector3 vec_tmp_y = vec_y;
			
			Vector2[] vuvs = m_uvs;
			Color[] vcrs = m_colors;
			foreach (Block block in m_blocks) {
				if (block == null) {
					break;
				}
				if (0 < block.use_count) {
					// The loop stops once it has handled as many live slots as use_count reported
					// at the start.
					int block_ec = block.use_count;


					for (int ii = 16 - 1; ii >= 0; ii--)
					{
						Ptcl ptcl = block.ptcls[ii];
						if (ptcl.frame != float.MaxValue) {
							
							// Each slot uses four vertices; for example, slot 5 starts at vertex
							// 20.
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
									// A newly emitted particle takes its overdue amount as its age
									// on its first aged pass.
									time = -ptcl.frame;
									ptcl.frame = time;
								}

								
								// Past 60 frames the slot's vertices are cleared and the slot is
								// returned, keeping the counters in step with E.
								if (ptcl.frame > 60f) {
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
								
								// 0.016667 is about 1/60, so prog reaches 1 at the end of life.
								prog =time * 0.016667f;
							}
							else {
								time = ptcl.frame;
								prog =time * 0.016667f;
							}



							

							
							//	フェードアウト
							float alpha;
							float prog_a=prog ;
							// Example: at age 30 alpha is 1. At age 54, prog is 0.9, prog_a is 0.5
							// and alpha is 0.5.
							if (prog_a < 0.800000f) {
								prog_a *= 1.25f;
								alpha = 1.000000f;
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
