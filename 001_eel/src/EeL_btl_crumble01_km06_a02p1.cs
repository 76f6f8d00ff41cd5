/*
 * Runs a pool of 32 camera-facing quad slots, split into two blocks of 16, whose particles burst
 * outward from the emitter, slow down, pulse in size and fade. Init builds the mesh and the
 * blocks. Each Update runs update_emit, which spawns two particles per two-frame step into free
 * slots, then update_ptcl, which ages, moves and draws every live slot. Update then pushes the
 * shared vertex and UV arrays to the mesh. A slot's frame field alone marks it free or live, so
 * block use counts and m_active_num must change with it.
 */
using UnityEngine;

namespace eel {
	internal class EeL_btl_crumble01_km06_a02p1 : rhyme.rymFXParticle2Base {
		private Block[] m_blocks = new Block[2];
		// A free slot holds this frame.
		private const float BIG_FLOAT = float.MaxValue;

		public EeL_btl_crumble01_km06_a02p1() : base(1) {
		}
		public override void Init() {
			m_max_ptcl_num = 30;
			Vector2[] uv = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			this.InitMesh(32, (new Color(0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color), uv);

			for ( int i = 0; i < 2; i++ ) {
				// Each slot owns four vertices, so a block of 16 spans 64 vertex indices: block 0
				// starts at 0 and block 1 at 64.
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
				// m_emit_frame counts down to the next step; each step adds 2 back, so one long
				// frame can run several steps.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0 ) {
					Vector3 pos_wld = m_plug.transform.position;

					while ( m_emit_frame <= 0 ) {
						float cur_frame1 = frame;
						float fr_rate = cur_frame1 / m_plug.frame_num;
						int loop_cnt = 2;

						// tmp_frame is how late this step is. Example: m_emit_frame 0 with elapsed
						// 5 drops to -5, so steps run with tmp_frame 5, 3 and 1 before it rises to
						// 1.
						float tmp_frame = -m_emit_frame;

						for ( ; loop_cnt > 0; loop_cnt-- ) {
							// 45 / 3 is integer division, so life is 45 spread by
							// GetFloatSymmetry(15).
							float life = 45 + m_rand.GetFloatSymmetry(45 / 3);

							// A particle that would already have died by now is not spawned.
							if ( tmp_frame > life ) continue;

							Ptcl ptcl = null;
							int cur_x = m_find_x;
							int cur_y = m_find_y;
							// j limits the scan to 32 slots, starting at the saved m_find position
							// and wrapping across blocks; a hit sets j to 0 to end it.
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
							// After a hit the inner break is followed by cur_x = 0 and cur_y
							// advancing, so the next search starts at slot 0 of the following
							// block.
							m_find_x = cur_x;
							m_find_y = cur_y;

							// No free slot was found, so this particle is dropped.
							if ( ptcl == null ) continue;

							ptcl.life = life;
							// A negative frame records age owed for spawning late; update_ptcl
							// uses it instead of elapsed_frame on its next pass.
							ptcl.frame = -tmp_frame;
							ptcl.init_pos = pos_wld;

							float s1, c1, s2, c2;
							rhyme.rymSinCos.Get(m_rand.GetFloat(3.141593f), out s1, out c1);
							// The square root of the random value spreads points over the area
							// instead of bunching them near the centre.
							float len = rhyme.rymUtil.FastSqrt(m_rand.GetFloat());
							ptcl.pos.x = 0.1f * len * s1;
							ptcl.pos.y = 0.75f * len * c1;

							len *= 1.570796f;
							rhyme.rymSinCos.Get(len, out s1, out c1);
							len = m_rand.GetFloatSymmetry();
							// Keeps the sign of r but pushes it toward ±1: r = 0.5 becomes 0.75.
							if ( len >= 0 ) len = 1 - len * len;
							else len = -1 + len * len;
							// For len between 0 and 1, c1 = cos(len·π/2) falls from 1 to 0, so
							// depth shrinks to nothing at the rim.
							ptcl.pos.z = 2f * len * rhyme.rymUtil.FastSqrt(c1);

							float fz = 1.570796f + m_rand.GetFloatSymmetry(4.712389f);
							rhyme.rymUtil.QuaternionZXY(out ptcl.rot, fz, 0, 0);
							ptcl.speed = ptcl.pos;
							// Each particle flies along its own start offset, then each axis is
							// tilted by a random angle spread by 0.523599 radians (30 degrees).
							ptcl.speed.Normalize();
							rhyme.rymUtil.RotateZXY(ref ptcl.speed,
								m_rand.GetFloatSymmetry(0.523599f),
								m_rand.GetFloatSymmetry(0.523599f),
								m_rand.GetFloatSymmetry(0.523599f)
							);

							len = m_rand.GetFloatSymmetry(0.25f);
							// One shared offset keeps the quad square.
							ptcl.scale_x = 1 + len;
							ptcl.scale_y = 1 + len;
							// Bits 16 and 17 of this value later pick the horizontal and vertical
							// UV flips.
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

			// With no elapsed time, particles are redrawn at their current age but not aged, moved
			// or removed.
			bool update_ptcls = (elapsed_frame > 0) ? true : false;
			Vector2 uv_v_min = new Vector2(0, 0);
			Vector2 uv_v_max = new Vector2(1, 1);
			Vector2 u0, v0;
			u0 = new Vector2(); v0 = new Vector2();

			Color col_real = m_plug.real_color;
			Color col;
			col = new Color();

			const float INT_R = 0.502935f;
			const float INT_G = 0.502935f;
			const float INT_B = 0.491194f;
			{
				// Because m_update_color is set here, update_cols is true on every pass and full
				// colour is written.
				m_update_color = true;
				col.r = col_real.r * INT_R; col.g = col_real.g * INT_G; col.b = col_real.b * INT_B;
			}

			bool update_cols = (m_plug.update_color || m_update_color) ? true : false;

			Quaternion rot_tmp; rot_tmp = new Quaternion();
			Vector3 scale_tmp = new Vector3(1, 1, 1);

			var uvs_work = m_uvs; var cols_work = m_colors;

			// BLOCK WAY
			foreach ( var block in m_blocks ) {
				if ( block == null ) break;
				if ( block.use_count > 0 ) {
					// Counts the live slots left in this block so the scan can stop after the last
					// one.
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
								// On the first pass after spawning, the owed age becomes both the
								// new frame and this step's movement time.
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
							float f;
							float st = t;
							// st = 2t − t² eases from 0 to 1, so speed falls from 0.04 to 0; at t
							// = 0.5, st is 0.75 and f is 0.01.
							st = -st * (st - 2);
							f = 0.04f + (0f - 0.04f) * st;
							u = f * u;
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
						// Size shrinks from 1 to 0.5 over the first tenth of life, then grows back
						// to 1; at t = 0.55, vstep is 0.5 and size is 0.75.
						if ( vstep < 0.1f ) {
							vstep *= 10;
							sx = 1f + (0.5f - 1f) * vstep;
							sy = sx;
						} else {
							vstep = (vstep - 0.1f) * (1 / (1 - 0.1f));
							sx = 0.5f + (1f - 0.5f) * vstep;
							sy = sx;
						}
						scale_tmp.x = p.scale_x * sx;
						scale_tmp.y = p.scale_y * sy;

						float ca;
						{
							float vstep1 = t;
							// Alpha rises from 0 to 1 over the first fifth of life, then falls to
							// 0; at t = 0.6 it is 1 − 0.4 × 1.25 = 0.5.
							if ( vstep1 < 0.2f ) {
								vstep1 *= (5);
								ca = vstep1;
							} else {
								vstep1 = (vstep1 - 0.2f) * (1.25f);
								ca = 1 - vstep1;
							}
						}
						col.a = col_real.a * ca;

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
						if ( update_cols ) {
							rhyme.rymFXParticle2Base.SetVtxColor(cols_work, idx, ref col);
						} else {
							rhyme.rymFXParticle2Base.SetVtxAlpha(cols_work, idx, ref col);
						}

						if ( --cur_use_cnt == 0 ) break;
					}
				}
			}
		}


		/// <summary>
		/// Holds one slot's state. frame is negative while spawn age is owed, between 0 and life
		/// while alive, and BIG_FLOAT when free.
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
