/*
 * Emits and animates a burst of camera-facing quads. Update calls _p once per frame. _p spends an
 * emission timer to spawn particles two at a time into free slots, then hands over to _c. _c ages
 * every live particle, moves it, shapes its size and alpha over its life, and writes its four
 * vertices. Particles live in two blocks of sixteen slots, so the mesh holds 32 quads. A slot is
 * free when its frame is float.MaxValue. Each block's use_count must equal its live slots, because
 * _c stops scanning a block once that many have been handled.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel {
	class EeL_btl_crumble01_km06_a04p1 : rymFXParticle2Base {
		/// <summary>
		/// Per-slot state. A frame of float.MaxValue marks the slot free, and a negative frame
		/// means it was spawned this update with that much lag. The random bits in unique later
		/// pick the UV mirroring.
		/// </summary>
		class Ptcl {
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
		/// <summary>
		/// Sixteen slots whose quads start at vertex idx_top; use_count is how many of those slots
		/// are currently alive.
		/// </summary>
		class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block( int idx ) {
				idx_top = idx;
				for ( int i = 0; i < 16; i++ ) {
					ptcls[i] = new Ptcl();
				}
			}
		}
		Block[] m_blocks = new Block[2];

		public EeL_btl_crumble01_km06_a04p1(): base( 1 ) {
		}

		public override void Init() {
			m_max_ptcl_num = 30;
			Vector2[] uv = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh( 2 * 16, new Color(0.502935f,0.502935f,0.491194f,1.0f ) * m_plug.real_color, uv );
			for ( int i = 0; i < 2; i++ ) {
				// Each slot takes four vertices, so block i starts at vertex i*64; for example,
				// block 1's slot 3 uses vertices 76 to 79.
				m_blocks[i] = new Block( i * 16 * 4 );
			}
		}

		public override void Update( Camera camera, float elapsed_frame ) {
			_p( elapsed_frame, m_fx.GetCurFrame(), enable_skip: true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void _p( float elapsed_frame, float cur_frame, bool enable_skip ) {
			float local_frame = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable( cur_frame );
			if ( is_enable && CanEmit() ) {
				// The timer is drained by elapsed time and refilled by 2 per batch, so a long
				// frame emits several batches: with 0.5 left and 3 frames elapsed it goes to -2.5
				// and then -0.5, emits twice, and ends at 1.5.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0.0f ) {
					Vector3 pos = m_plug.transform.position;
					while ( m_emit_frame <= 0.0f ) {
						float tmp_frame = local_frame;
						float t = tmp_frame / m_plug.frame_num;

						int num = 2;
						// sub_frame is how far behind the current time this batch should have been
						// emitted; a particle whose rolled life is shorter than that would already
						// be dead, so it is skipped.
						float sub_frame = -m_emit_frame;
						for ( ; num > 0; num-- ) {
							float life = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
							if ( sub_frame <= life ) {
								Ptcl tgt_ptcl = null;
								{
									// Scan for a free slot from the saved cursor, wrapping across
									// both blocks and visiting at most all 32 slots; when every
									// slot is taken, this particle is not spawned.
									int find_x = m_find_x;
									int find_y = m_find_y;

									int loop_cnt = 2 * 16;
									for ( ; loop_cnt > 0; ) {
										Block block = m_blocks[find_y];
										for ( ; find_x < 16; find_x++, loop_cnt-- ) {
											Ptcl ptcl = block.ptcls[find_x];
											if ( ptcl.frame == float.MaxValue ) {
												tgt_ptcl = ptcl;
												block.use_count++;
												m_active_num++;
												m_find_x = find_x + 1;
												m_find_y = find_y;
												loop_cnt = 0;
												break;
											}
										}
										find_x = 0;
										find_y++;
										if ( find_y >= 2 ) {
											find_y = 0;
										}
									}
									
									m_find_x = find_x;
									m_find_y = find_y;
								}
								if ( tgt_ptcl == null ) {
									continue;
								}
								tgt_ptcl.life = life;
								// Stored negated so that on its first update _c sets the age to
								// exactly sub_frame instead of adding elapsed time, pre-ageing
								// late spawns by their lag.
								tgt_ptcl.frame = -sub_frame;
								tgt_ptcl.init_pos = pos;
								float rr, zz;
								rymSinCos.Get( m_rand.GetFloat( rymUtil.PI ), out rr, out zz );
								// The spawn point lies inside an ellipse that is narrow on x (0.1)
								// and tall on y (0.75), scaled by the square root of a random
								// value. Its z offset is built from a second sine/cosine and a
								// signed random that bulges toward plus or minus one.
								float tmp_float = rymUtil.FastSqrt( m_rand.GetFloat() );
								tgt_ptcl.pos.x = 0.1f * tmp_float * rr;
								tgt_ptcl.pos.y = 0.75f * tmp_float * zz;
								tmp_float *= rymUtil.PID2;
								float tmp_r, tmp_z;
								rymSinCos.Get( tmp_float, out tmp_r, out tmp_z );
								tmp_float = m_rand.GetFloatSymmetry();
								if ( tmp_float >= 0.0f ) {
									tmp_float = 1.0f - tmp_float * tmp_float;
								}
								else {
									tmp_float = -1.0f + tmp_float * tmp_float;
								}
								tgt_ptcl.pos.z = 0.75f * tmp_float * rymUtil.FastSqrt( tmp_z );
								float rz;
								rz = rymUtil.PID2 + m_rand.GetFloatSymmetry( rymUtil.PID4 * 3.0f );
								rymUtil.QuaternionZXY( out tgt_ptcl.rot, rz, 0.0f, 0.0f );
								// Speed points from the centre out through the spawn point, then
								// is turned by random angles scaled by 30 degrees on each axis; a
								// spawn point at the centre normalizes to zero and that particle
								// stays put.
								tgt_ptcl.speed = tgt_ptcl.pos;
								tgt_ptcl.speed.Normalize();
								rymUtil.RotateZXY( ref tgt_ptcl.speed, m_rand.GetFloatSymmetry( 30.0f * rymUtil.DEG2RAD ), m_rand.GetFloatSymmetry( 30.0f * rymUtil.DEG2RAD ), m_rand.GetFloatSymmetry( 30.0f * rymUtil.DEG2RAD ) );

								// One random v drives both axes, so every quad keeps a square
								// aspect while its size varies.
								float v = m_rand.GetFloatSymmetry( 0.25f );
								float sx, sy;
								sx = 1.0f + v;
								sy = 1.0f + v;
								tgt_ptcl.scale_x = sx;
								tgt_ptcl.scale_y = sy;
								tgt_ptcl.unique = m_rand.GetUIntMax();
							}
						}

						m_emit_frame += (float)2.0f;

					}
				}
			}
			_c( elapsed_frame );
		}

		void _c( float elapsed_frame ) {
			Vector3 mat_pos, scale, tmp_pos, tmp_0, tmp_1;
			Quaternion rot;
			rymMatrix3x3 emit_rot_mat;
			bool is_local_scale = GetTRS( out mat_pos, out rot, out scale, out emit_rot_mat, out tmp_pos, out tmp_0, out tmp_1 );

			// With zero elapsed time the vertices are rebuilt from stored state without ageing or
			// moving anything.
			bool is_active = elapsed_frame > 0.0f;
			Vector2 min_uv = new Vector2( 0.0f, 0.0f );
			Vector2 max_uv = new Vector2( 1.0f, 1.0f );
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color tmp_color = new Color();
			m_update_color = true;
			tmp_color.r = m_plug.real_color.r * 0.502935f;
			tmp_color.g = m_plug.real_color.g * 0.502935f;
			tmp_color.b = m_plug.real_color.b * 0.491194f;
			bool update_color = m_plug.update_color || m_update_color;
			Quaternion q = new Quaternion();
			Vector3 tmp_scale = new Vector3( 1.0f, 1.0f, 1.0f );
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			foreach ( var block in m_blocks ) {
				if ( block == null ) { break; }
				if ( block.use_count <= 0 ) { continue; }
				int use_count = block.use_count;

				// Walk slots from last to first and stop as soon as use_count live ones are done,
				// so trailing free slots cost nothing.
				for ( int i = 15; i >= 0; i-- ) {
					Ptcl ptcl = block.ptcls[i];
					if ( ptcl.frame == float.MaxValue ) { continue; }

					int vtx_idx = block.idx_top + i * 4;
					float t;
					float tmp_float, tmp_float1;
					if ( is_active ) {
						if ( ptcl.frame >= 0.0f ) {
							tmp_float = elapsed_frame;
							ptcl.frame += tmp_float;
						}
						else {
							tmp_float = -ptcl.frame;
							ptcl.frame = tmp_float;
						}
						// An expired particle clears its quad and frees its slot, keeping
						// block.use_count and m_active_num in step.
						if ( ptcl.frame > ptcl.life ) {
							ClearVtx( vtx_idx );
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							use_count--;
							if ( use_count <= 0 ) {
								break;
							}
							continue;
						}
						tmp_float1 = ptcl.frame;
						t = tmp_float1 / ptcl.life;

						{
							// ease = 2t - t² rises from 0 to 1, so the step 0.04*(1 - ease) falls
							// from 0.04 at birth to 0.01 at t = 0.5 and 0 at death.
							float ease = -t * (t - 2.0f);
							float g_val = 0.04f + -0.04f * ease;

							float vel;
							vel = g_val * tmp_float;

							ptcl.pos.x += ptcl.speed.x * vel;
							ptcl.pos.y += ptcl.speed.y * vel;
							ptcl.pos.z += ptcl.speed.z * vel;
						}
					}
					else {
						tmp_float = ptcl.frame;
						t = tmp_float / ptcl.life;
					}

					q = ptcl.rot;
					float sx, sy;
					float tmp_t = t;
					// Size shrinks from 1 to 0.5 over the first tenth of life, then grows back to
					// about 1: t = 0.05 gives 0.75, and t = 0.55 also gives 0.75.
					if ( tmp_t < 0.1f ) {
						tmp_t *= 10.0f;
						sx = 1.0f + -0.5f * tmp_t;
						sy = 1.0f + -0.5f * tmp_t;
					}
					else {
						tmp_t = (tmp_t - 0.1f) * 1.111111f;
						sx = 0.5f + 0.5f * tmp_t;
						sy = 0.5f + 0.5f * tmp_t;
					}
					tmp_scale.x = ptcl.scale_x * sx;
					tmp_scale.y = ptcl.scale_y * sy;

					float alpha;
					float tmp_a = t;
					// Alpha fades in over the first fifth of life and out over the rest: t = 0.1
					// gives 0.5, t = 0.6 gives 0.5, and t = 1 gives 0.
					if ( tmp_a < 0.2f ) {
						tmp_a *= 5.0f;
						alpha = tmp_a;
					}
					else {
						tmp_a = (tmp_a - 0.2f) * 1.25f;
						alpha = 1.0f - tmp_a;
					}
					tmp_color.a = m_plug.real_color.a * alpha;

					// Bits 16 and 17 of the particle's random value choose horizontal and vertical
					// texture mirroring, fixed for its whole life.
					if ( (ptcl.unique & 0x00010000U) == 0 ) {
						uv0.x = max_uv.x;
						uv1.x = min_uv.x;
					}
					else {
						uv0.x = min_uv.x;
						uv1.x = max_uv.x;
					}

					if ( (ptcl.unique & 0x00020000U) == 0 ) {
						uv0.y = max_uv.y;
						uv1.y = min_uv.y;
					}
					else {
						uv0.y = min_uv.y;
						uv1.y = max_uv.y;
					}

					// With local scale, the stored offset is stretched per axis before the emitter
					// rotation is applied.
					if ( is_local_scale ) {
						tmp_pos.x = ptcl.pos.x * scale.x;
						tmp_pos.y = ptcl.pos.y * scale.y;
						tmp_pos.z = ptcl.pos.z * scale.z;
					}
					else {
						tmp_pos = ptcl.pos;
					}
					emit_rot_mat.GetRotate( out tmp_pos, ref tmp_pos );
					// mat_pos is added before Rot2VecBB and taken off after it, so the position
					// passed to SetVtxPos is the rotated offset without the emitter translation.
					tmp_pos.x += mat_pos.x;
					tmp_pos.y += mat_pos.y;
					tmp_pos.z += mat_pos.z;
					Rot2VecBB( out tmp_0, out tmp_1, ref q );
					tmp_pos.x -= mat_pos.x;
					tmp_pos.y -= mat_pos.y;
					tmp_pos.z -= mat_pos.z;

					// The two billboard axes from the particle's rotation are scaled by its
					// animated size and by the emitter scale to size the quad.
					tmp_float = tmp_scale.x * scale.x;
					tmp_float1 = tmp_scale.y * scale.y;
					tmp_0.x *= tmp_float;
					tmp_0.y *= tmp_float;
					tmp_0.z *= tmp_float;
					tmp_1.x *= tmp_float1;
					tmp_1.y *= tmp_float1;
					tmp_1.z *= tmp_float1;

					SetVtxPos( vtx_idx, ref tmp_pos, ref tmp_0, ref tmp_1 );
					SetVtxUV( uvs, vtx_idx, ref uv0, ref uv1 );
					if ( update_color ) {
						SetVtxColor( colors, vtx_idx, ref tmp_color );
					}
					else {
						SetVtxAlpha( colors, vtx_idx, ref tmp_color );
					}
					use_count--;
					if ( use_count <= 0 ) {
						break;
					}
				}
			}
		}
	}
}
