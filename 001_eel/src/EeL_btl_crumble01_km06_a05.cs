/*
 * Registers an effect built from two particle emitters and implements the first of them. The
 * script class passes the string B to base._init in IS, and O builds emitter objects by index,
 * with 0 and 1 giving the two particle classes. The particle class keeps 64 slots in four blocks
 * of sixteen and spawns four particles per 2 frames of emission time in _p. In _c it ages them,
 * moves them outward at a constant rate, and shrinks them. It also adds a drift and a steadily
 * growing pull, fixed in the emitter's orientation at spawn time, before writing each quad.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel {
	[AddComponentMenu( "EeL/EeL_btl_crumble01_km06_a05" )]
	public class EeL_btl_crumble01_km06_a05 : rymFXScript {
		private static string B = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAAACamZk/AAAAQWYrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAQAAAAAAFk4AABZOAACwTwAAMHUAAA==";
		protected override void IS() { base._init( B ); }
		protected override rymFXObject O( int i, object[] o ) {
			switch ( i ) {
				case 0: return new EeL_btl_crumble01_km06_a05p0();
				case 1: return new EeL_btl_crumble01_km06_a05p1();
			}
			// Any index other than 0 or 1 yields null.
			return null;
		}
		public override uint GetStamp() { return 2014071712; }
		public override string GetName() { return "EeL_btl_crumble01_km06_a05"; }
	}
	class EeL_btl_crumble01_km06_a05p0 : rymFXParticle2Base {
		/// <summary>
		/// Per-slot state. fv0 and fv1 are the per-frame drift and its per-frame increment,
		/// captured already rotated and scaled by the emitter transform at spawn, so later emitter
		/// turns do not bend existing paths.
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
			public Vector3 fv0;
			public Vector3 fv1;
		}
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
		/// <summary>
		/// Four blocks of sixteen slots; block i's quads start at vertex i*64.
		/// </summary>
		Block[] m_blocks = new Block[4];

		public EeL_btl_crumble01_km06_a05p0(): base( 0 ) {
		}

		public override void Init() {
			m_max_ptcl_num = 60;
			Vector2[] uv = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh( 4 * 16, new Color( 0.502935f,0.502935f,0.502935f, 1.0f ) * m_plug.real_color, uv );
			for ( int i = 0; i < 4; i++ ) {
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
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0.0f ) {
					Vector3 pos = m_plug.transform.position;
					Quaternion rot = m_plug.transform.rotation;
					rymMatrix3x3 SOM = new rymMatrix3x3();
					// SOM holds the emitter rotation at the moment of emission; it is built once
					// per update and shared by every particle spawned in that update.
					SOM.FromQuaternion( ref rot );
					Vector3 lossy_scale = m_plug.transform.lossyScale;
					// A lossy scale within 1e-6 of 1 on every axis is flagged by setting x to
					// float.MaxValue, which tells the spawn code below to skip scaling fv0 and
					// fv1.
					if ( Mathf.Abs( 1.0f - lossy_scale.x ) < 1.0e-6f && Mathf.Abs( 1.0f - lossy_scale.y ) < 1.0e-6f && Mathf.Abs( 1.0f - lossy_scale.z ) < 1.0e-6f ) {
						lossy_scale.x = float.MaxValue;
					}
					while ( m_emit_frame <= 0.0f ) {
						float tmp_frame = local_frame;
						float t = tmp_frame / m_plug.frame_num;

						int num = 4;
						float sub_frame = -m_emit_frame;
						for ( ; num > 0; num-- ) {
							float life = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
							if ( sub_frame <= life ) {
								Ptcl tgt_ptcl = null;
								{
									int find_x = m_find_x;
									int find_y = m_find_y;

									// Search all 64 slots from the saved cursor, wrapping over the
									// four blocks; if none is free, the particle is dropped.
									int loop_cnt = 16 * 4;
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
										if ( find_y >= 4 ) {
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
								// The negative frame marks a fresh particle; on the first update
								// _c replaces it with its absolute value, pre-ageing the particle
								// by the batch lag.
								tgt_ptcl.frame = -sub_frame;
								tgt_ptcl.init_pos = pos;
								// fv0 is the per-frame offset (0, 0.04, -0.04) and fv1 the
								// per-frame increment (0, -0.002, 0). Both are turned into the
								// emitter orientation and, unless the scale was flagged as 1,
								// multiplied by it.
								SOM.GetRotate( out tgt_ptcl.fv0, 0.0f, 0.040f, -0.040f );
								if ( lossy_scale.x != float.MaxValue ) {
									tgt_ptcl.fv0.x *= lossy_scale.x;
									tgt_ptcl.fv0.y *= lossy_scale.y;
									tgt_ptcl.fv0.z *= lossy_scale.z;
								}
								SOM.GetRotate( out tgt_ptcl.fv1, 0.0f, -0.002f, 0.0f );
								if ( lossy_scale.x != float.MaxValue ) {
									tgt_ptcl.fv1.x *= lossy_scale.x;
									tgt_ptcl.fv1.y *= lossy_scale.y;
									tgt_ptcl.fv1.z *= lossy_scale.z;
								}
								// Particles start on a flat rectangle reaching 2.5 either side on
								// x and 0.8 on y; their speed then points outward from its centre.
								tgt_ptcl.pos.x = m_rand.GetFloatSymmetry( 5.0f * 0.5f );
								tgt_ptcl.pos.y = m_rand.GetFloatSymmetry( 0.8f );
								tgt_ptcl.pos.z = 0.0f;
								float rz;
								rz = m_rand.GetFloatSymmetry( rymUtil.PI * 2.0f );
								rymUtil.QuaternionZXY( out tgt_ptcl.rot, rz, 0.0f, 0.0f );
								tgt_ptcl.speed = tgt_ptcl.pos;
								tgt_ptcl.speed.Normalize();
								rymUtil.RotateZXY( ref tgt_ptcl.speed, m_rand.GetFloatSymmetry( 30.0f * rymUtil.DEG2RAD ), m_rand.GetFloatSymmetry( 30.0f * rymUtil.DEG2RAD ), m_rand.GetFloatSymmetry( 30.0f * rymUtil.DEG2RAD ) );

								float sx, sy;
								float v = 0.125f;
								// Width and height are drawn separately, so quads vary in aspect
								// around a base of 0.2.
								sx = 0.2f + m_rand.GetFloatSymmetry( v );
								sy = 0.2f + m_rand.GetFloatSymmetry( v );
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

			bool is_active = elapsed_frame > 0.0f;
			Vector2 min_uv = new Vector2( 0.0f, 0.0f );
			Vector2 max_uv = new Vector2( 1.0f, 1.0f );
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color real_color = new Color( m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a );
			bool update_color = m_plug.update_color || m_update_color;
			Quaternion q = new Quaternion();
			Vector3 tmp_scale = new Vector3( 1.0f, 1.0f, 1.0f );
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			foreach ( var block in m_blocks ) {
				// Blocks stay null until Init runs, so an update before that draws nothing.
				if ( block == null ) { break; }
				if ( block.use_count <= 0 ) { continue; }
				int use_count = block.use_count;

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

						// Outward motion is a constant 0.04 per frame along the unit speed, so a
						// particle 30 frames old has moved 1.2 from its spawn point.
						float s_val = 0.04f * tmp_float;
						ptcl.pos.x += ptcl.speed.x * s_val;
						ptcl.pos.y += ptcl.speed.y * s_val;
						ptcl.pos.z += ptcl.speed.z * s_val;
					}
					else {
						tmp_float = ptcl.frame;
						t = tmp_float / ptcl.life;
					}

					q = ptcl.rot;
					float sx, sy;
					float tmp_t = t;
					// Size falls as 1 - 0.8t²: t = 0.5 gives 0.8 and t = 1 gives 0.2 of the spawn
					// size.
					tmp_t *= tmp_t;
					sx = 1.0f + -0.8f * tmp_t;
					sy = 1.0f + -0.8f * tmp_t;
					tmp_scale.x = ptcl.scale_x * sx;
					tmp_scale.y = ptcl.scale_y * sy;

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

					if ( is_local_scale ) {
						tmp_pos.x = ptcl.pos.x * scale.x;
						tmp_pos.y = ptcl.pos.y * scale.y;
						tmp_pos.z = ptcl.pos.z * scale.z;
					}
					else {
						tmp_pos = ptcl.pos;
					}
					emit_rot_mat.GetRotate( out tmp_pos, ref tmp_pos );
					tmp_pos.x += mat_pos.x;
					tmp_pos.y += mat_pos.y;
					tmp_pos.z += mat_pos.z;
					// The drift comes from age instead of being accumulated. After frame n the
					// offset is n*fv0 plus n(n+1)/2*fv1, the sum 1 + 2 + … + n of the increments.
					// At frame 10 that is 10*fv0 + 55*fv1, so with no emitter rotation or scale y
					// gains 0.4 - 0.11 = 0.29.
					tmp_float = ptcl.frame;
					tmp_pos.x += tmp_float * ptcl.fv0.x;
					tmp_pos.y += tmp_float * ptcl.fv0.y;
					tmp_pos.z += tmp_float * ptcl.fv0.z;

					float acc = tmp_float * 0.5f * ( tmp_float + 1.0f );
					tmp_pos.x += acc * ptcl.fv1.x;
					tmp_pos.y += acc * ptcl.fv1.y;
					tmp_pos.z += acc * ptcl.fv1.z;
					Rot2VecBB( out tmp_0, out tmp_1, ref q );
					tmp_pos.x -= mat_pos.x;
					tmp_pos.y -= mat_pos.y;
					tmp_pos.z -= mat_pos.z;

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
					// Only color is written, and only when a color refresh is due; unlike the
					// a04p1 particle, alpha here does not change with age.
					if ( update_color ) {
						SetVtxColor( colors, vtx_idx, ref real_color );
					}
					// Stop scanning this block once all of its live particles have been handled.
					use_count--;
					if ( use_count <= 0 ) {
						break;
					}
				}
			}
		}
	}
}
