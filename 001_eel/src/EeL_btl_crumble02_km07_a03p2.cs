/*
 * Runs three particle emitters. Each keeps a fixed pool of 16-slot blocks, and every slot maps to
 * its own run of four vertices in the mesh. On each Update, Simulate first spawns particles on a
 * two-frame clock (m_emit_frame), placing them at free slots found by a round-robin cursor
 * (m_find_x, m_find_y). It then hands over to UpdateParticle, which ages, moves, sizes and colours
 * every live slot and writes its quad. Only after that are the vertex and UV arrays pushed to the
 * mesh. Init must run first because it creates the blocks and the mesh. A slot is free while its
 * frame equals float.MaxValue.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
	/// <summary>
	/// Emits three particles per batch into three blocks. They fly outward from a thin lens-shaped
	/// cloud, slow down, dip and regrow in size, and fade in and out.
	/// </summary>
	internal class EeL_btl_crumble02_km07_a03p2 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km07_a03p2 () : base(2)
		{
		}

		public override void Init ()
		{
			// The pool has 48 slots (3 blocks × 16), and InitMesh gets 48 to match. m_max_ptcl_num
			// is 45. The tint constants are the same ones reapplied each frame in UpdateParticle.
			m_max_ptcl_num = 45;
			Vector2[] uvs = new Vector2[4]{new Vector2(), new Vector2(), new Vector2(), new Vector2()};
			InitMesh(48, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color, uvs);

			for (int i=0; i<3; ++i) {
				// Each block owns 64 vertices (16 slots × 4 corners), so the blocks start at
				// vertices 0, 64 and 128.
				m_blocks[i] = new Block(i*(4*4*4));
			}
		}

		public override void Update (Camera camera, float elapsed_frame)
		{
			// Spawning runs before aging, so a particle is positioned and drawn in the same call
			// that creates it.
			Simulate (elapsed_frame, m_fx.GetCurFrame(), true);

			// The arrays are edited in place by SetVtxPos and SetVtxUV, so they are assigned back
			// each call for the mesh to take the new values.
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void Simulate(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float spec_frame = cur_frame - m_plug.start;
			
			bool enable_flag = m_plug.IsEnable(cur_frame);
			if (enable_flag && CanEmit()) {
				// m_emit_frame counts down across calls, and each batch adds 2 to it, giving one
				// batch every 2 frames. Example: the value is 0.5 and elapsed is 3, giving -2.5. A
				// batch brings it to -0.5, a second batch to 1.5, and the loop stops after two
				// batches.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame  <= 0f) {
					Vector3 emit_pos = m_plug.transform.position;
					while (m_emit_frame  <= 0f) {
						float start = spec_frame;
						float r = start / m_plug.frame_num;

						int emit_num = 3;
						// emit_frame is how far into this step the batch should already have come
						// out. It becomes the particle's negative frame, so the first update
						// advances the particle by exactly that backlog.
						float emit_frame = -m_emit_frame;
						for (int i=emit_num; i>0; --i) {
							float life = 45f + m_rand.GetFloatSymmetry(15f);
							// A particle whose life is shorter than its backlog would already be
							// dead, so it is skipped; the batch clock still advances below.
							if (emit_frame > life) {
								continue;
							}
							// Searches round-robin for a free slot starting at the cursor and
							// wrapping across the blocks. num counts down from 48, so every slot
							// is checked before the search gives up. If no slot is free, find
							// stays null and the particle is dropped.
							Ptcl find = null;
							int ix = m_find_x;
							int iy = m_find_y;
							for (int num=3*4*4; num>0; ) {
								Block blo = m_blocks[iy];
								for (; ix<4*4; ++ix, --num) {
									if (blo.ptcls[ix].frame == float.MaxValue) {
										find = blo.ptcls[ix];
										++blo.use_count;
										++m_active_num;
										m_find_x = ix + 1;
										m_find_y = iy;
										num = 0;
										break;
									}
								}
								// After a block is scanned, or a hit breaks out, scanning resumes
								// at slot 0 of the next block, wrapping from 2 back to 0.
								ix = 0;
								if (++iy >= 3) {
									iy = 0;
								}
							}
							// These writes replace the cursor set on a hit. After a hit, ix is 0
							// and iy has moved on, so the next search starts at the beginning of
							// the following block.
							m_find_x = ix;
							m_find_y = iy;

							if (find != null) {
								find.life = life;
								// A negative frame marks a fresh particle; UpdateParticle turns it
								// into a positive age on its first step.
								find.frame = -emit_frame;
								find.init_pos = emit_pos;
								float sin_th, cos_th;
								rymSinCos.Get(m_rand.GetFloat(Mathf.PI), out sin_th, out cos_th);
								// rr scales the x,y spread (0.05 wide, 0.1 tall) and also sets how
								// deep z can go below.
								float rr = rymUtil.FastSqrt (m_rand.GetFloat ());
								find.pos.x = 0.05f*rr*sin_th;
								find.pos.y = 0.1f*rr*cos_th;
								rr *= Mathf.PI*0.5f;
								float sin_x, cos_x;
								rymSinCos.Get(rr, out sin_x, out cos_x);
								// Sign-preserving shaping pushes z toward ±1: 0.5 becomes 0.75 and
								// -0.5 becomes -0.75. The square root of cos(rr·π/2) then thins
								// the depth, so rr 0 gets the full ±0.1 and rr 1 gets none.
								rr = m_rand.GetFloatSymmetry();
								if (rr >= 0f) {
									rr = 1f - rr*rr;
								} else {
									rr = -1f + rr*rr;
								}
								find.pos.z = 0.1f*rr*rymUtil.FastSqrt(cos_x);
								// The angle only spins the quad about z.
								float angle = Mathf.PI*0.5f + m_rand.GetFloatSymmetry(0.5f*Mathf.PI*3f);
								rymUtil.QuaternionZXY(out find.rot, angle, 0f, 0f);
								// Speed points away from the centre along the spawn offset, then
								// is tilted by a small random rotation on each axis.
								find.speed = find.pos;
								find.speed.Normalize();
								rymUtil.RotateZXY(ref find.speed, m_rand.GetFloatSymmetry(Mathf.PI/6f), m_rand.GetFloatSymmetry(Mathf.PI/6f), m_rand.GetFloatSymmetry(Mathf.PI/6f));
								float scale_x, scale_y;
								// One shared random base keeps the x and y scales equal, so the
								// quads stay square.
								float base_scale = m_rand.GetFloatSymmetry(0.25f);
								scale_x = 0.5f + base_scale; scale_y = 0.5f + base_scale;
								find.scale_x = scale_x;
								find.scale_y = scale_y;
								// Bits 16 and 17 of this value pick the UV layout at draw time.
								find.unique = m_rand.GetUIntMax();
							}
						}
						m_emit_frame += 2f;
					}
				}
			}

			// update
			UpdateParticle(elapsed_frame);
		}

		void UpdateParticle(float elapsed_frame)
		{
			Vector3 pos;
			Quaternion rot;
			Vector3 mat_scale;
			rymMatrix3x3 mat_rot;
			Vector3 pos_off;
			Vector3 x_vec, y_vec;
			// GetTRS supplies the emitter's offset, scale and rotation matrix. tr_flag decides
			// whether local positions are scaled before they are rotated.
			bool tr_flag = base.GetTRS(out pos_off, out rot, out mat_scale, out mat_rot, out pos, out x_vec, out y_vec);
			bool have_elapsed = elapsed_frame > 0f ? true : false;
			
			Vector2 zero_vec = new Vector2(0f, 0f);
			Vector2 one_vec = new Vector2(1f, 1f);
			Vector2 width_vec = new Vector2();
			Vector2 height_vec = new Vector2();
			Color init_color = m_plug.real_color;
			Color col = new Color();

			// Setting this makes update_color true on every call, so the full colour is rewritten
			// each frame.
			m_update_color = true; // <- temporal

			// This is the same tint as in Init; alpha is set per particle below.
			col.r = init_color.r*0.502935f;
			col.g = init_color.g*0.502935f;
			col.b = init_color.b*0.491194f;
			
			bool update_color = m_plug.update_color || m_update_color;
			
			Quaternion lq = new Quaternion();
			Vector3 ls = new Vector3(1f, 1f, 1f);
			
			Vector2[] uvs = m_uvs;
			Color[] cols = m_colors;
			
			int vi;
			float frame;
			// Blocks are created from index 0 upward, so a null block ends the walk. A use_count
			// of 0 skips a block that has no live particles.
			foreach (Block blo in m_blocks) {
				if (blo == null) break;
				if (blo.use_count > 0) {
					// blo_use_num counts the live particles still to visit, so the reverse scan
					// stops after the last one.
					int blo_use_num = blo.use_count;
					for (int i=4*4-1; i>=0; --i) { // reverse
						Ptcl ptcl = blo.ptcls[i];
						if (ptcl.frame == float.MaxValue) {
							continue;
						}
						// Example: block 1, slot 3 gives 64 + 12 = 76, the first of that quad's
						// four vertices.
						vi = blo.idx_top + (i << 2); // *4
						float t, start, r;

						// update
						if (have_elapsed) {
							// A running particle ages by elapsed_frame. A fresh one (negative
							// frame) jumps to its backlog. start holds the step length used for
							// movement.
							if (ptcl.frame >= 0) {
								start = elapsed_frame;
								ptcl.frame += start;
							} else {
								start = -ptcl.frame;
								ptcl.frame = start;
							}
							// When a particle expires, its quad is cleared, its slot is freed and
							// both counters drop.
							if (ptcl.frame > ptcl.life) {
								ClearVtx(vi);
								ptcl.frame = float.MaxValue;
								--blo.use_count;
								--m_active_num;
								if (--blo_use_num == 0) break; // break if done
								else continue;
							}
							frame = ptcl.frame; r = frame/ptcl.life;

							// t = r(2−r) rises from 0 to 1, so the step 0.04(1−t) slows to zero at
							// the end of life. At r 0.5, t is 0.75 and the step is 0.01 per frame.
							t = -r*(r - 2f);
							float delta = (0.04f - 0.04f*t)*start;
							ptcl.pos.x = ptcl.pos.x + ptcl.speed.x*delta;
							ptcl.pos.y = ptcl.pos.y + ptcl.speed.y*delta;
							ptcl.pos.z = ptcl.pos.z + ptcl.speed.z*delta;
						} else {
							// With no elapsed time, the particle neither ages nor moves, but its
							// quad is rebuilt at its current age.
							frame = ptcl.frame; r = frame/ptcl.life;
						}

						lq = ptcl.rot;
						{
							float x,y;
							float tt = r;
							{
								// Size falls from 1 to 0.5 over the first tenth of life, then
								// climbs back to 1. 1.111111 is about 1/0.9 and stretches the
								// remaining span. At r 0.55, tt is 0.5 and the size is 0.75.
								if(tt<0.1f) {
									// 1 -> 0.5
									tt *= 10f;
									x = 1f - 0.5f*tt;
									y = 1f - 0.5f*tt;
								}else{
									// 0.5 -> 1
									tt = (tt - 0.1f)*1.111111f;
									x = 0.5f + 0.5f*tt;
									y = 0.5f + 0.5f*tt;
								}
							}
							ls.x = ptcl.scale_x*x;
							ls.y = ptcl.scale_y*y;
						}

						float alpha;
						{
							// Fades in over the first 20% of life and out over the rest. r 0.1
							// gives 0.5, and r 0.6 gives 1 − 0.5 = 0.5. r is overwritten here, so
							// code after this cannot use it as the age.
							if(r<0.2f) {
								alpha = r*5f;
							}else{
								r = (r-0.2f)*1.25f;
								alpha = 1f - r;
							}
						}
						col.a = init_color.a*alpha;

						// tex coord
						if ( (ptcl.unique & 0x00010000) == 0) {width_vec.x = one_vec.x; height_vec.x = zero_vec.x;}
						else {width_vec.x = zero_vec.x; height_vec.x = one_vec.x;}
						
						// This test and the one before it each swap one component between
						// width_vec and height_vec by a bit of unique. That gives four UV layouts,
						// fixed for the particle's life.
						if ( (ptcl.unique & 0x00020000) == 0) {width_vec.y = one_vec.y; height_vec.y = zero_vec.y;}
						else {width_vec.y = zero_vec.y; height_vec.y = one_vec.y;}
						
						{
							// The local offset is scaled by the emitter scale only when tr_flag is
							// set, then rotated by the emitter rotation.
							if (tr_flag) {
								pos.x = ptcl.pos.x*mat_scale.x;
								pos.y = ptcl.pos.y*mat_scale.y;
								pos.z = ptcl.pos.z*mat_scale.z;
							} else {
								pos = ptcl.pos;
							}
							// rot
							mat_rot.GetRotate(out pos, ref pos);
							
							// trans
							pos.x += pos_off.x;
							pos.y += pos_off.y;
							pos.z += pos_off.z;
							
							Rot2VecBB (out x_vec, out y_vec, ref lq);
							
							// trans
							pos.x -= pos_off.x;
							pos.y -= pos_off.y;
							pos.z -= pos_off.z;

							// The edge vectors from the particle rotation are scaled by the
							// animated size and the emitter's x,y scale. mat_scale applies even
							// when tr_flag is false.
							float x = ls.x*mat_scale.x, y = ls.y*mat_scale.y;
							x_vec.x *= x; x_vec.y *= x; x_vec.z *= x;
							y_vec.x *= y; y_vec.y *= y; y_vec.z *= y;
							
							SetVtxPos (vi, ref pos, ref x_vec, ref y_vec);
						}
						SetVtxUV(uvs, vi, ref width_vec, ref height_vec);
						if (update_color) {
							SetVtxColor(cols, vi, ref col);
						} else {
							SetVtxAlpha(cols, vi, ref col);
						}

						if (--blo_use_num == 0) break;
					}
				}
			}
		}

		// paritcle
		class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot. A negative value marks a particle just spawned;
			/// otherwise the value is its age in frames.
			/// </summary>
			public float frame = float.MaxValue;

			public Vector3 pos;
			public Vector3 init_pos;
			public float life;

			public Vector3 speed;
			public Quaternion rot;

			public float scale_x;
			public float scale_y;

			/// <summary>
			/// Random bits, of which only bits 16 and 17 are read.
			/// </summary>
			public uint unique;
		}
		
		// emitter
		class Block
		{
			/// <summary>
			/// idx_top is the block's first vertex, and use_count is how many of its 16 slots are
			/// live.
			/// </summary>
			public Ptcl[] ptcls = new Ptcl[4*4];
			public int use_count = 0;
			public int idx_top = 0;
			
			public Block(int idx)
			{	idx_top = idx;
				for(int i=0; i<4*4; ++i) {
					ptcls[i] = new Ptcl();
				}
			}
		}
		
		/// <summary>
		/// Length 3 matches the three blocks built in Init.
		/// </summary>
		Block[] m_blocks = new Block[3];
	}

	/// <summary>
	/// Emits two particles per batch into two blocks. They spread over a flat xy patch, move at
	/// constant speed, shrink, and follow a rise-and-fall arc without fading.
	/// </summary>
	internal class EeL_btl_crumble02_km07_a03p3 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km07_a03p3 () : base(3)
		{
		}
		
		public override void Init ()
		{
			// InitMesh gets 32, matching the 2 × 16 slots.
			m_max_ptcl_num = 30;
			Vector2[] uvs = new Vector2[4]{new Vector2(), new Vector2(), new Vector2(), new Vector2()};
			InitMesh(32, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * m_plug.real_color, uvs);
			
			for (int i=0; i<2; ++i) {
				m_blocks[i] = new Block(i*(4*4*4));
			}
		}
		
		public override void Update (Camera camera, float elapsed_frame)
		{
			Simulate (elapsed_frame, m_fx.GetCurFrame(), true);
			
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		
		void Simulate(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float spec_frame = cur_frame - m_plug.start;
			
			bool enable_flag = m_plug.IsEnable(cur_frame);
			if (enable_flag && CanEmit()) {
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame  <= 0f) {
					Vector3 emit_pos = m_plug.transform.position;
					while (m_emit_frame <= 0f) {
						float start = spec_frame;
						float r = start / m_plug.frame_num;
						
						// Two particles come out per two-frame batch, with the same backlog and
						// lifetime skip as the three-block emitter.
						int emit_num = 2;
						float emit_frame = -m_emit_frame;
						for (int i=emit_num; i>0; --i) {
							float life = 45f + m_rand.GetFloatSymmetry(15f);
							if (emit_frame > life) {
								continue;
							}
							Ptcl find = null;
							int ix = m_find_x;
							int iy = m_find_y;
							// Scans all 32 slots, wrapping from block 1 back to block 0.
							for (int num=2*4*4; num>0; ) {
								Block blo = m_blocks[iy];
								for (; ix<4*4; ++ix, --num) {
									if (blo.ptcls[ix].frame == float.MaxValue) {
										find = blo.ptcls[ix];
										++blo.use_count;
										++m_active_num;
										m_find_x = ix + 1;
										m_find_y = iy;
										num = 0;
										break;
									}
								}
								ix = 0;
								if (++iy >= 2) {
									iy = 0;
								}
							}
							m_find_x = ix;
							m_find_y = iy;
							
							if (find != null) {
								find.life = life;
								find.frame = -emit_frame;
								find.init_pos = emit_pos;
								find.pos.x = m_rand.GetFloatSymmetry(0.1f);
								find.pos.y = m_rand.GetFloatSymmetry(0.1f);
								// z is 0, so speed starts in the xy plane before the random tilt.
								find.pos.z = 0f;
								float angle = m_rand.GetFloatSymmetry(Mathf.PI*2f);
								rymUtil.QuaternionZXY(out find.rot, angle, 0f, 0f);
								find.speed = find.pos;
								find.speed.Normalize();
								rymUtil.RotateZXY(ref find.speed, m_rand.GetFloatSymmetry(Mathf.PI/6f), m_rand.GetFloatSymmetry(Mathf.PI/6f), m_rand.GetFloatSymmetry(Mathf.PI/6f));
								// The x and y scales are drawn separately, so quads need not be
								// square.
								find.scale_x = 0.125f + m_rand.GetFloatSymmetry(0.05f);
								find.scale_y = 0.125f + m_rand.GetFloatSymmetry(0.05f);
								find.unique = m_rand.GetUIntMax();
							}
						}
						m_emit_frame += 2f;
					}
				}
			}

			// update
			UpdateParticle(elapsed_frame);
		}

		void UpdateParticle(float elapsed_frame)
		{
			Vector3 pos;
			Quaternion rot;
			Vector3 mat_scale;
			rymMatrix3x3 mat_rot;
			Vector3 pos_off;
			Vector3 x_vec, y_vec;
			bool tr_flag = base.GetTRS(out pos_off, out rot, out mat_scale, out mat_rot, out pos, out x_vec, out y_vec);
			bool have_elapsed = elapsed_frame > 0f ? true : false;
			
			Vector2 zero_vec = new Vector2(0f, 0f);
			Vector2 one_vec = new Vector2(1f, 1f);
			Vector2 width_vec = new Vector2();
			Vector2 height_vec = new Vector2();
			
			// Alpha stays at real_color.a, and no per-particle fade is applied.
			Color col = new Color(m_plug.real_color.r*0.502935f, m_plug.real_color.g*0.502935f, m_plug.real_color.b*0.502935f, m_plug.real_color.a);
			
			bool update_color = m_plug.update_color || m_update_color;
			
			Quaternion lq = new Quaternion();
			Vector3 ls = new Vector3(1f, 1f, 1f);
			
			Vector2[] uvs = m_uvs;
			Color[] cols = m_colors;
			
			int vi;
			float frame;
			foreach (Block blo in m_blocks) {
				if (blo == null) break;
				if (blo.use_count > 0) {
					int blo_use_num = blo.use_count;
					for (int i=4*4-1; i>=0; --i) { // reverse
						Ptcl ptcl = blo.ptcls[i];
						if (ptcl.frame == float.MaxValue) {
							continue;
						}
						vi = blo.idx_top + (i << 2); // *4
						float start, r;
						
						// update
						if (have_elapsed) {
							if (ptcl.frame >= 0) {
								start = elapsed_frame;
								ptcl.frame += start;
							} else {
								start = -ptcl.frame;
								ptcl.frame = start;
							}
							if (ptcl.frame > ptcl.life) {
								ClearVtx(vi);
								ptcl.frame = float.MaxValue;
								--blo.use_count;
								--m_active_num;
								if (--blo_use_num == 0) break; // break if done
								else continue;
							}
							frame = ptcl.frame; r = frame/ptcl.life;

							// A constant 0.04 per frame with no slowdown.
							float delta = 0.04f*start;
							ptcl.pos.x = ptcl.pos.x + ptcl.speed.x*delta;
							ptcl.pos.y = ptcl.pos.y + ptcl.speed.y*delta;
							ptcl.pos.z = ptcl.pos.z + ptcl.speed.z*delta;
						} else {
							frame = ptcl.frame; r = frame/ptcl.life;
						}
						
						lq = ptcl.rot;
						{
							// 1 -> 0.2
							r = r*r;
							float x = 1f - 0.8f*r;
							float y = 1f - 0.8f*r;
							ls.x = ptcl.scale_x*x;
							ls.y = ptcl.scale_y*y;
						}
						
						// tex coord
						if ( (ptcl.unique & 0x00010000) == 0) {width_vec.x = one_vec.x; height_vec.x = zero_vec.x;}
						else {width_vec.x = zero_vec.x; height_vec.x = one_vec.x;}

						if ( (ptcl.unique & 0x00020000) == 0) {width_vec.y = one_vec.y; height_vec.y = zero_vec.y;}
						else {width_vec.y = zero_vec.y; height_vec.y = one_vec.y;}

						{
							if (tr_flag) {
								pos.x = ptcl.pos.x*mat_scale.x;
								pos.y = ptcl.pos.y*mat_scale.y;
								pos.z = ptcl.pos.z*mat_scale.z;
							} else {
								pos = ptcl.pos;
							}
							// rot
							mat_rot.GetRotate(out pos, ref pos);
							
							// trans
							pos.x += pos_off.x;
							pos.y += pos_off.y;
							pos.z += pos_off.z;

							{
								// The arc is computed from age, not stored in pos. It rises 0.04
								// per frame, minus 0.002·frame(frame+1)/2, which is the sum
								// 1..frame for whole frames. Frame 20 gives 0.8 − 0.42 = 0.38;
								// frame 39 gives 1.56 − 1.56 = 0.
								pos.y += frame*0.04f;
								float tmp_y = frame*0.5f*(frame + 1f);
								pos.y += tmp_y*(-0.002f);
							}

							Rot2VecBB (out x_vec, out y_vec, ref lq);
							
							// trans
							pos.x -= pos_off.x;
							pos.y -= pos_off.y;
							pos.z -= pos_off.z;
							
							float x = ls.x*mat_scale.x, y = ls.y*mat_scale.y;
							x_vec.x *= x; x_vec.y *= x; x_vec.z *= x;;
							y_vec.x *= y; y_vec.y *= y; y_vec.z *= y;
							
							SetVtxPos (vi, ref pos, ref x_vec, ref y_vec);
						}
						SetVtxUV(uvs, vi, ref width_vec, ref height_vec);
						// Colour is written only when update_color is set; this class has no
						// alpha-only path.
						if (update_color) {
							SetVtxColor(cols, vi, ref col);
						}

						if (--blo_use_num == 0) break;
					}
				}
			}
		}
		
		// paritcle
		class Ptcl
		{
			public float frame = float.MaxValue;
			
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			
			public Vector3 speed;
			public Quaternion rot;
			
			public float scale_x;
			public float scale_y;
			
			public uint unique;
		}
		
		// emitter
		class Block
		{
			public Ptcl[] ptcls = new Ptcl[4*4];
			public int use_count = 0;
			public int idx_top = 0;
			
			public Block(int idx)
			{	idx_top = idx;
				for(int i=0; i<4*4; ++i) {
					ptcls[i] = new Ptcl();
				}
			}
		}
		
		Block[] m_blocks = new Block[2];
	}

	/// <summary>
	/// Emits one particle every two frames into a single block. Particles start in a tall, thin
	/// spread and otherwise move, size and fade like the three-block emitter.
	/// </summary>
	internal class EeL_btl_crumble02_km07_a03p4 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km07_a03p4 () : base(4)
		{
		}

		public override void Init ()
		{
			// InitMesh gets 16 for the one block's 16 slots.
			m_max_ptcl_num = 15;
			Vector2[] uvs = new Vector2[4]{new Vector2(), new Vector2(), new Vector2(), new Vector2()};
			InitMesh(16, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color, uvs);

			for (int i=0; i<1; ++i) {
				m_blocks[i] = new Block(i*(4*4*4));
			}
		}

		public override void Update (Camera camera, float elapsed_frame)
		{
			Simulate (elapsed_frame, m_fx.GetCurFrame(), true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void Simulate(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float spec_frame = cur_frame - m_plug.start;
			
			bool enable_flag = m_plug.IsEnable(cur_frame);
			if (enable_flag && CanEmit()) {
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame  <= 0f) {
					Vector3 emit_pos = m_plug.transform.position;
					// One particle per pass. Here continue jumps to the loop increment, so a
					// skipped particle still moves the clock on by 2.
					for (; m_emit_frame <= 0f; m_emit_frame += 2f) {
						float start = spec_frame;
						float r = start / m_plug.frame_num;
						
						float emit_frame = -m_emit_frame;
						float life = 45f + m_rand.GetFloatSymmetry(15f);
						if (emit_frame > life) {
							continue;
						}
						Ptcl find = null;
						int ix = m_find_x;
						int iy = m_find_y;
						// Scans the single block's 16 slots.
						for (int num=4*4; num>0; ) {
							Block blo = m_blocks[iy];
							for (; ix<4*4; ++ix, --num) {
								if (blo.ptcls[ix].frame == float.MaxValue) {
									find = blo.ptcls[ix];
									++blo.use_count;
									++m_active_num;
									m_find_x = ix + 1;
									m_find_y = iy;
									num = 0;
									break;
								}
							}
							ix = 0;
							// With one block, iy always wraps back to 0.
							if (++iy >= 1) {
								iy = 0;
							}
						}
						m_find_x = ix;
						m_find_y = iy;
						
						if (find != null) {
							find.life = life;
							find.frame = -emit_frame;
							find.init_pos = emit_pos;
							float sin_th, cos_th;
							rymSinCos.Get(m_rand.GetFloat(Mathf.PI), out sin_th, out cos_th);
							float rr = rymUtil.FastSqrt (m_rand.GetFloat ());
							// Spawn spread is 0.1 in x and 2.5 in y, with z depth up to 0.25,
							// giving a tall column.
							find.pos.x = 0.1f*rr*sin_th;
							find.pos.y = 2.5f*rr*cos_th;
							rr *= Mathf.PI*0.5f;
							float sin_x, cos_x;
							rymSinCos.Get(rr, out sin_x, out cos_x);
							rr = m_rand.GetFloatSymmetry();
							if (rr >= 0f) {
								rr = 1f - rr*rr;
							} else {
								rr = -1f + rr*rr;
							}
							find.pos.z = 0.25f*rr*rymUtil.FastSqrt(cos_x);
							float angle = Mathf.PI*0.5f + m_rand.GetFloatSymmetry(0.5f*Mathf.PI*3f);
							rymUtil.QuaternionZXY(out find.rot, angle, 0f, 0f);
							find.speed = find.pos;
							find.speed.Normalize();
							rymUtil.RotateZXY(ref find.speed, m_rand.GetFloatSymmetry(Mathf.PI/6f), m_rand.GetFloatSymmetry(Mathf.PI/6f), m_rand.GetFloatSymmetry(Mathf.PI/6f));
							float scale_x, scale_y;
							// Square quads sized 1 plus a shared random offset.
							float base_scale = m_rand.GetFloatSymmetry(0.25f);
							scale_x = 1f + base_scale;
							scale_y = 1f + base_scale;
							find.scale_x = scale_x;
							find.scale_y = scale_y;
							find.unique = m_rand.GetUIntMax();
						}
					}
				}
			}

			// update
			UpdateParticle(elapsed_frame);
		}

		void UpdateParticle(float elapsed_frame)
		{
			Vector3 pos;
			Quaternion rot;
			Vector3 mat_scale;
			rymMatrix3x3 mat_rot;
			Vector3 pos_off;
			Vector3 x_vec, y_vec;
			bool tr_flag = base.GetTRS(out pos_off, out rot, out mat_scale, out mat_rot, out pos, out x_vec, out y_vec);
			bool have_elapsed = elapsed_frame > 0f ? true : false;
			
			Vector2 zero_vec = new Vector2(0f, 0f);
			Vector2 one_vec = new Vector2(1f, 1f);
			Vector2 width_vec = new Vector2();
			Vector2 height_vec = new Vector2();
			Color init_color = m_plug.real_color;
			Color col = new Color();
			
			// Full colour is rewritten every frame here as well.
			m_update_color = true; // <- temporal
			
			col.r = init_color.r*0.502935f;
			col.g = init_color.g*0.502935f;
			col.b = init_color.b*0.491194f;
			
			bool update_color = m_plug.update_color || m_update_color;
			
			Quaternion lq = new Quaternion();
			Vector3 ls = new Vector3(1f, 1f, 1f);
			
			Vector2[] uvs = m_uvs;
			Color[] cols = m_colors;
			
			int vi;
			float frame;
			foreach (Block blo in m_blocks) {
				if (blo == null) break;
				if (blo.use_count > 0) {
					int blo_use_num = blo.use_count;
					for (int i=4*4-1; i>=0; --i) { // reverse
						Ptcl ptcl = blo.ptcls[i];
						if (ptcl.frame == float.MaxValue) {
							continue;
						}
						vi = blo.idx_top + (i << 2); // *4
						float t, start, r;
						
						// update
						if (have_elapsed) {
							if (ptcl.frame >= 0) {
								start = elapsed_frame;
								ptcl.frame += start;
							} else {
								start = -ptcl.frame;
								ptcl.frame = start;
							}
							if (ptcl.frame > ptcl.life) {
								ClearVtx(vi);
								ptcl.frame = float.MaxValue;
								--blo.use_count;
								--m_active_num;
								if (--blo_use_num == 0) break; // break if done
								else continue;
							}
							frame = ptcl.frame; r = frame/ptcl.life;
							
							// Same ease-out as the three-block emitter: movement stops as r
							// reaches 1.
							t = -r*(r - 2f);
							float delta = (0.04f - 0.04f*t)*start;
							ptcl.pos.x = ptcl.pos.x + ptcl.speed.x*delta;
							ptcl.pos.y = ptcl.pos.y + ptcl.speed.y*delta;
							ptcl.pos.z = ptcl.pos.z + ptcl.speed.z*delta;
						} else {
							frame = ptcl.frame; r = frame/ptcl.life;
						}
						
						lq = ptcl.rot;
						{
							float x,y;
							float tt = r;
							{
								// Size dips to 0.5 at a tenth of life, then returns to 1.
								if(tt<0.1f) {
									// 1 -> 0.5
									tt *= 10f;
									x = 1f - 0.5f*tt;
									y = 1f - 0.5f*tt;
								}else{
									// 0.5 -> 1
									tt = (tt - 0.1f)*1.111111f;
									x = 0.5f + 0.5f*tt;
									y = 0.5f + 0.5f*tt;
								}
							}
							ls.x = ptcl.scale_x*x;
							ls.y = ptcl.scale_y*y;
						}
						
						float alpha;
						{
							// Alpha ramps up until r 0.2, then falls linearly to 0 at the end of
							// life.
							if(r<0.2f) {
								alpha = r*5f;
							}else{
								r = (r-0.2f)*1.25f;
								alpha = 1f - r;
							}
						}
						col.a = init_color.a*alpha;
						
						// tex coord
						if ( (ptcl.unique & 0x00010000) == 0) {width_vec.x = one_vec.x; height_vec.x = zero_vec.x;}
						else {width_vec.x = zero_vec.x; height_vec.x = one_vec.x;}
						
						if ( (ptcl.unique & 0x00020000) == 0) {width_vec.y = one_vec.y; height_vec.y = zero_vec.y;}
						else {width_vec.y = zero_vec.y; height_vec.y = one_vec.y;}
						
						{
							if (tr_flag) {
								pos.x = ptcl.pos.x*mat_scale.x;
								pos.y = ptcl.pos.y*mat_scale.y;
								pos.z = ptcl.pos.z*mat_scale.z;
							} else {
								pos = ptcl.pos;
							}
							// rot
							mat_rot.GetRotate(out pos, ref pos);
							
							// trans
							pos.x += pos_off.x;
							pos.y += pos_off.y;
							pos.z += pos_off.z;
							
							Rot2VecBB (out x_vec, out y_vec, ref lq);
							
							// trans
							pos.x -= pos_off.x;
							pos.y -= pos_off.y;
							pos.z -= pos_off.z;
							
							float x = ls.x*mat_scale.x, y = ls.y*mat_scale.y;
							x_vec.x *= x; x_vec.y *= x; x_vec.z *= x;
							y_vec.x *= y; y_vec.y *= y; y_vec.z *= y;
							
							SetVtxPos (vi, ref pos, ref x_vec, ref y_vec);
						}
						SetVtxUV(uvs, vi, ref width_vec, ref height_vec);
						if (update_color) {
							SetVtxColor(cols, vi, ref col);
						} else {
							SetVtxAlpha(cols, vi, ref col);
						}
						
						if (--blo_use_num == 0) break;
					}
				}
			}
		}

		// paritcle
		class Ptcl
		{
			public float frame = float.MaxValue;

			public Vector3 pos;
			public Vector3 init_pos;
			public float life;

			public Vector3 speed;
			public Quaternion rot;

			public float scale_x;
			public float scale_y;

			public uint unique;
		}
		
		// emitter
		class Block
		{
			public Ptcl[] ptcls = new Ptcl[4*4];
			public int use_count = 0;
			public int idx_top = 0;
			
			public Block(int idx)
			{	idx_top = idx;
				for(int i=0; i<4*4; ++i) {
					ptcls[i] = new Ptcl();
				}
			}
		}
		
		/// <summary>
		/// A single block, created in Init.
		/// </summary>
		Block[] m_blocks = new Block[1];
	}
}
