/*
 * Runs a pool of two blocks of 16 quad slots whose particles spawn on a rectangle around the
 * emitter, spin, shrink, and drift along a launch velocity bent by a constant per-frame
 * acceleration. update_emit reads the emitter's rotation and scale once per batch and bakes them
 * into each particle's fv0 and fv1. It then fills free slots two at a time per two-frame step.
 * update_ptcl ages and moves particles, frees expired slots and writes vertices, UVs and colours.
 * A slot's frame field, the block use counts and m_active_num must change together.
 */
using UnityEngine;

namespace eel {
	internal class EeL_btl_crumble01_km06_a03p0 : rhyme.rymFXParticle2Base {
		private Block[] m_blocks = new Block[2];
		// A free slot holds this frame.
		private const float BIG_FLOAT = float.MaxValue;

		public EeL_btl_crumble01_km06_a03p0() : base(0) {
		}
		public override void Init() {
			m_max_ptcl_num = 30;
			Vector2[] uv = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			this.InitMesh(32, (new Color(0.502935f, 0.502935f, 0.502935f, 1f) * m_plug.real_color), uv);

			for ( int i = 0; i < 2; i++ ) {
				// Each slot owns four vertices, so block 1 starts at vertex 64.
				m_blocks[i] = new Block(i * 64);
			}
		}
		public override void Update(Camera camera, float elapsed_frame) {
			update_emit(elapsed_frame, m_fx.GetCurFrame(), true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void update_emit(float elapsed_frame, float cur_frame, bool enable_skip) {
			float frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable(cur_frame);
			if ( enable && CanEmit() ) {
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0 ) {
					Vector3 pos_wld = m_plug.transform.position;
					Quaternion emit_rot = m_plug.transform.rotation;
					rhyme.rymMatrix3x3 emit_mtx;
					emit_mtx = new rhyme.rymMatrix3x3();
					emit_mtx.FromQuaternion(ref emit_rot);
					Vector3 scale = m_plug.transform.lossyScale;
					// At unit lossy scale, scale.x is set to float.MaxValue as a flag that skips
					// the per-particle scaling below.
					if ( Mathf.Abs(1 - scale.x) < 1e-6f && Mathf.Abs(1 - scale.y) < 1e-6f && Mathf.Abs(1 - scale.z) < 1e-6f ) {
						scale.x = 3.402823E+38f;
					}

					while ( m_emit_frame <= 0 ) {
						float cur_frame1 = frame;
						float fr_rate = cur_frame1 / m_plug.frame_num;
						int loop_cnt = 2;

						// Catch-up example: elapsed 5 from m_emit_frame 0 runs steps with
						// tmp_frame 5, 3 and 1, for up to six spawns.
						float tmp_frame = -m_emit_frame;

						for ( ; loop_cnt > 0; loop_cnt-- ) {
							float life = 45 + m_rand.GetFloatSymmetry(45 / 3);

							if ( tmp_frame > life ) continue;

							Ptcl ptcl = null;
							int cur_x = m_find_x;
							int cur_y = m_find_y;
							// Round-robin scan over all 32 slots from the saved m_find position;
							// the assignments after the loop make the next search start at slot 0
							// of the block after the last one scanned.
							for ( int j = m_blocks.Length * 16; j > 0; ) {
								Block block = m_blocks[cur_y];
								for ( ; cur_x < 16; cur_x++, j-- ) {
									if ( block.ptcls[cur_x].frame == BIG_FLOAT ) {
										ptcl = block.ptcls[cur_x];
										block.use_count++;
										m_active_num++;
										m_find_x = cur_x + 1;
										m_find_y = cur_y;
										j = 0;
										break;
									}
								}
								cur_x = 0;

								if ( ++cur_y >= m_blocks.Length ) cur_y = 0;
							}
							m_find_x = cur_x;
							m_find_y = cur_y;

							// All slots are busy, so this particle is dropped.
							if ( ptcl == null ) continue;

							ptcl.life = life;
							// A negative frame records age owed for spawning late in this step;
							// update_ptcl converts it on its next pass.
							ptcl.frame = -tmp_frame;
							ptcl.init_pos = pos_wld;

							// fv0 is the launch velocity (0, 0.04, −0.04) and fv1 the per-frame
							// acceleration (0, −0.002, 0), both turned into the emitter's
							// spawn-time orientation and scaled when scale is not unit, so later
							// transform changes leave them alone.
							emit_mtx.GetRotate(out ptcl.fv0, 0, 0.04f, -0.04f);
							if ( scale.x != 3.402823E+38f ) { ptcl.fv0.x *= scale.x; ptcl.fv0.y *= scale.y; ptcl.fv0.z *= scale.z; }
							emit_mtx.GetRotate(out ptcl.fv1, 0, -0.002f, 0);
							if ( scale.x != 3.402823E+38f ) { ptcl.fv1.x *= scale.x; ptcl.fv1.y *= scale.y; ptcl.fv1.z *= scale.z; }

							// The start point lies within a spread of 0.5 by 0.8 around the
							// emitter, with no depth.
							ptcl.pos.x = m_rand.GetFloatSymmetry(0.5f);
							ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.z = 0;

							float sz = m_rand.GetFloatSymmetry(6.283185f);
							rhyme.rymUtil.QuaternionZXY(out ptcl.rot, sz, 0, 0);
							// Outward speed follows the start offset, tilted on each axis by a
							// random angle spread by 30 degrees.
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rhyme.rymUtil.RotateZXY(ref ptcl.speed,
								m_rand.GetFloatSymmetry(0.523599f),
								m_rand.GetFloatSymmetry(0.523599f),
								m_rand.GetFloatSymmetry(0.523599f)
							);

							float off_x = m_rand.GetFloatSymmetry(0.125f);
							float off_y = m_rand.GetFloatSymmetry(0.125f);
							// Independent offsets let width and height differ.
							ptcl.scale_x = 0.2f + off_x;
							ptcl.scale_y = 0.2f + off_y;
							ptcl.unique = m_rand.GetUIntMax();
						}

						m_emit_frame += 2;
					}
				}
			}
			update_ptcl(elapsed_frame);
		}

		private void update_ptcl(float elapsed_frame) {
			Vector3 pos_offs, scale, pos, bill_r, bill_u;
			Quaternion rot;
			rhyme.rymMatrix3x3 mtx;
			bool is_trs = GetTRS(out pos_offs, out rot, out scale, out mtx, out pos, out bill_r, out bill_u);

			bool update_ptcls = (elapsed_frame > 0) ? true : false;
			Vector2 uv_v_min = new Vector2(0, 0);
			Vector2 uv_v_max = new Vector2(1, 1);
			Vector2 u0, v0;
			u0 = new Vector2(); v0 = new Vector2();

			Color col_real = m_plug.real_color;
			Color col;
			col = new Color(col_real.r * 0.502935f, col_real.g * 0.502935f, col_real.b * 0.502935f, col_real.a);

			bool update_cols = (m_plug.update_color || m_update_color) ? true : false;

			Quaternion rot_tmp; rot_tmp = new Quaternion();
			Vector3 scale_tmp = new Vector3(1, 1, 1);

			var uvs_work = m_uvs; var cols_work = m_colors;

			// BLOCK WAY
			foreach ( var block in m_blocks ) {
				if ( block == null ) break;
				if ( block.use_count > 0 ) {
					int cur_use_cnt = block.use_count;
					for ( int j = 16 - 1; j >= 0; j-- ) {
						Ptcl p = block.ptcls[j];
						if ( p.frame == BIG_FLOAT ) continue;

						int idx = block.idx_top + (j << 2);

						float t, u, v;
						if ( update_ptcls ) {
							if ( p.frame >= 0 ) {
								u = elapsed_frame;
								p.frame += u;
							} else {
								// On the first pass after spawning, the owed age becomes both
								// frame and movement time.
								u = -p.frame;
								p.frame = u;
							}
							// An expired slot has its quad cleared and is freed, with both
							// counters decremented.
							if ( p.frame > p.life ) {
								this.ClearVtx(idx);
								p.frame = BIG_FLOAT;
								block.use_count--;
								m_active_num--;
								if ( --cur_use_cnt == 0 ) break;
								continue;
							}

							v = p.frame;
							t = v / p.life;
							// Outward motion is a steady 0.04 units per frame of age.
							u = 0.04f * u;
							p.pos.x += p.speed.x * u;
							p.pos.y += p.speed.y * u;
							p.pos.z += p.speed.z * u;
						} else {
							v = p.frame;
							t = v / p.life;
						}


						rot_tmp = p.rot;

						float sx, sy;
						float vstep = t;
						// Size falls as 1 − 0.8t², from 1 at birth to 0.2 at death; at t = 0.5 it
						// is 0.8.
						vstep *= vstep;
						sx = 1f + (0.2f - 1f) * vstep;
						sy = sx;
						scale_tmp.x = p.scale_x * sx;
						scale_tmp.y = p.scale_y * sy;

						if ( (p.unique & (1 << 16)) == 0 ) {
							u0.x = uv_v_max.x; v0.x = uv_v_min.x;
						} else {
							u0.x = uv_v_min.x; v0.x = uv_v_max.x;
						}
						if ( (p.unique & (1 << 17)) == 0 ) {
							u0.y = uv_v_max.y; v0.y = uv_v_min.y;
						} else {
							u0.y = uv_v_min.y; v0.y = uv_v_max.y;
						}

						if ( is_trs ) {
							pos.x = p.pos.x * scale.x;
							pos.y = p.pos.y * scale.y;
							pos.z = p.pos.z * scale.z;
						} else {
							pos = p.pos;
						}

						mtx.GetRotate(out pos, ref pos);
						pos.x += pos_offs.x;
						pos.y += pos_offs.y;
						pos.z += pos_offs.z;

						// t is reused as the raw frame count, so this must come after the size
						// step that needs normalised t. Adding t·fv0 plus t(t+1)/2·fv1 sums one
						// fv1 per elapsed frame; at frame 10 the y drift before rotation is 0.4 −
						// 0.11 = 0.29.
						t = p.frame;
						pos.x += t * p.fv0.x;
						pos.y += t * p.fv0.y;
						pos.z += t * p.fv0.z;
						u = t * 0.5f * (t + 1);
						pos.x += u * p.fv1.x;
						pos.y += u * p.fv1.y;
						pos.z += u * p.fv1.z;

						Rot2VecBB(out bill_r, out bill_u, ref rot_tmp);
						pos.x -= pos_offs.x;
						pos.y -= pos_offs.y;
						pos.z -= pos_offs.z;

						float w, h;
						// Quad size combines the particle's own scale with the transform scale.
						w = scale_tmp.x * scale.x; h = scale_tmp.y * scale.y;
						bill_r.x *= w; bill_r.y *= w; bill_r.z *= w;
						bill_u.x *= h; bill_u.y *= h; bill_u.z *= h;

						this.SetVtxPos(idx, ref pos, ref bill_r, ref bill_u);
						rhyme.rymFXParticle2Base.SetVtxUV(uvs_work, idx, ref u0, ref v0);
						// Colour is rewritten only when update_cols is set, and its alpha follows
						// real_color without fading.
						if ( update_cols ) {
							rhyme.rymFXParticle2Base.SetVtxColor(cols_work, idx, ref col);
						}

						if ( --cur_use_cnt == 0 ) break;
					}
				}
			}
		}


		/// <summary>
		/// fv0 and fv1 keep the spawn-time velocity and acceleration; frame is negative for owed
		/// age, 0 to life when live, and BIG_FLOAT when free.
		/// </summary>
		private class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public Vector3 fv0;
			public Vector3 fv1;
			public float frame = BIG_FLOAT;
		}
		/// <summary>
		/// use_count is the number of live slots in ptcls, and idx_top is the block's first vertex
		/// index.
		/// </summary>
		private class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx) {
				idx_top = idx;
				for ( int i = 0; i < 16; i++ ) {
					ptcls[i] = new Ptcl();
				}
			}
		}
	}
}
