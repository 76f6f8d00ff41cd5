/*
 * Drives a pool of up to 64 billboard particles for an effect plug: UpdateBase emits four
 * particles every two frames while the plug is enabled, and UpdatePtcl then ages, moves and
 * renders every live one. Each slot owns a four-vertex quad in the mesh arrays filled through the
 * base class, and Update copies the vertices and UVs into the mesh after both steps. Slots are
 * free while their frame is float.MaxValue and are found by a circular scan kept in
 * m_find_x/m_find_y. Particles spread outward on their plane, drift along a world-space velocity
 * and gravity fixed at birth, shrink, and cycle through a 4×4 texture atlas.
 */
using eel;
using global::rhyme;
using System;
using UnityEngine;

namespace eel {
	internal class EeL_btl_crumble01_km02_a04p3 : rymFXParticle2Base {
		/// <summary>
		/// One particle slot; frame equal to float.MaxValue marks it free, and a negative frame
		/// means it was born partway through the current step and still owes that much ageing.
		/// </summary>
		private class Ptcl {
			public Vector3	pos;
			public Vector3	init_pos;
			public float	frame = float.MaxValue;
			public float	life;
			public Vector3	speed;
			public Quaternion	rot;
			public float	scale_x;
			public float	scale_y;
			public uint unique;
			public Vector3	fv0;
			public Vector3	fv1;
		};

		/// <summary>
		/// A group of 16 slots; use_count lets UpdatePtcl skip empty blocks and stop scanning once
		/// every live slot has been visited.
		/// </summary>
		private class Block {
			public int	use_count;
			public int	idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block( int idx ) {
				idx_top = idx;
				for ( int i = 0; i < 16; i++ ) {
					ptcls[ i ] = new Ptcl();
				}
			}
		};

		/// <summary>
		/// Four blocks give 64 slots.
		/// </summary>
		private Block[] m_blocks = new Block[ 64 / 16 ];

		public EeL_btl_crumble01_km02_a04p3() : base( 3 ) {
		}

		public override void Init() {
			m_max_ptcl_num = 60u;

			Vector2[]	uv = new Vector2[] {
				new Vector2( 0.0f, 0.0f ),
				new Vector2( 0.0f, 0.0f ),
				new Vector2( 0.0f, 0.0f ),
				new Vector2( 0.0f, 0.0f ),
			};

			// One quad per slot, so 64 quads for four blocks.
			InitMesh(
				16 * m_blocks.Length,
				new Color( 1.0f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color,
				uv
			);

			for ( int i = 0; i < m_blocks.Length; i++ ) {
				// Each slot takes four vertices, so block i starts at vertex i*64 (block 2 at
				// 128).
				m_blocks[ i ] = new Block( i * (4 * 16) );
			}
		}

		/// <summary>
		/// Lower-left corners of the 16 atlas cells, each a quarter of the texture wide, read left
		/// to right starting from the top row.
		/// </summary>
		static Vector2[] ms_uvs = {
			new Vector2( 0.0f/4.0f, 3.0f/4.0f ),
			new Vector2( 1.0f/4.0f, 3.0f/4.0f ),
			new Vector2( 2.0f/4.0f, 3.0f/4.0f ),
			new Vector2( 3.0f/4.0f, 3.0f/4.0f ),
			new Vector2( 0.0f/4.0f, 2.0f/4.0f ),
			new Vector2( 1.0f/4.0f, 2.0f/4.0f ),
			new Vector2( 2.0f/4.0f, 2.0f/4.0f ),
			new Vector2( 3.0f/4.0f, 2.0f/4.0f ),
			new Vector2( 0.0f/4.0f, 1.0f/4.0f ),
			new Vector2( 1.0f/4.0f, 1.0f/4.0f ),
			new Vector2( 2.0f/4.0f, 1.0f/4.0f ),
			new Vector2( 3.0f/4.0f, 1.0f/4.0f ),
			new Vector2( 0.0f/4.0f, 0.0f/4.0f ),
			new Vector2( 1.0f/4.0f, 0.0f/4.0f ),
			new Vector2( 2.0f/4.0f, 0.0f/4.0f ),
			new Vector2( 3.0f/4.0f, 0.0f/4.0f ),
		};

		public override void Update( Camera camera, float elapsed_frame ) {
			UpdateBase( elapsed_frame, m_fx.GetCurFrame() );
			m_mesh.vertices = m_verts;
			m_mesh.uv		= m_uvs;
		}

		private void UpdateBase( float elapsed_frame, float cur_frame ) {
			float	frame = cur_frame - m_plug.start;

			bool enable = m_plug.IsEnable( cur_frame );

			if ( enable && CanEmit() ) {
				// m_emit_frame counts down the frames left until the next emission and may go
				// negative when a step covers several emissions.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0.0f ) {
					Vector3	init_pos = m_plug.transform.position;

					Quaternion		rot				  = m_plug.transform.rotation;
					rymMatrix3x3	rot_mat;
					rot_mat = new rymMatrix3x3();
					rot_mat.FromQuaternion( ref rot );

					Vector3	scale = m_plug.transform.lossyScale;
					// A world scale within 1e-6 of 1 on every axis is flagged by setting scale.x
					// to float.MaxValue, so the per-axis multiplies below are skipped.
					if ( ( float )System.Math.Abs( 1.0f - scale.x ) < 1e-06f &&
						 ( float )System.Math.Abs( 1.0f - scale.y ) < 1e-06f &&
						 ( float )System.Math.Abs( 1.0f - scale.z ) < 1e-06f ) {
						scale.x = float.MaxValue;
					}

					// One pass per two-frame tick that came due. Example: m_emit_frame 0.5 with
					// elapsed 5 gives -4.5, so passes run at et 4.5, 2.5 and 0.5 and the counter
					// ends at 1.5.
					for ( ; m_emit_frame <= 0.0f; m_emit_frame += 2.0f ) {
						float	tc = frame;
						float	t = tc / m_plug.frame_num;

						int	emit = 4;
						float et = -m_emit_frame;
						for ( ; emit > 0; emit -- ) {
							float	life = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
							// A particle whose life is shorter than the time it missed would
							// already be dead, so no slot is taken for it.
							if ( et > life ) { continue; }

							Ptcl	ptcl = null;
							int	ctr_x = m_find_x;
							int	ctr_y = m_find_y;
							// Scans at most all 64 slots once, from the saved position, wrapping
							// to block 0 after the last block; ptcl stays null when every slot is
							// busy.
							for ( int ctr = 64; ctr > 0; ) {
								Block	b = m_blocks[ ctr_y ];
								for ( ; ctr_x < 16; ctr_x++, ctr-- ) {
									if ( b.ptcls[ ctr_x ].frame == float.MaxValue ) {
										ptcl = b.ptcls[ ctr_x ];
										b.use_count++;
										m_active_num++;
										m_find_x = ctr_x + 1;
										m_find_y = ctr_y;
										ctr = 0;
										break;
									}
								}
								ctr_x = 0;
								if ( ++ctr_y >= 64 / 16 ) { ctr_y = 0; }
							}
							m_find_x = ctr_x;
							m_find_y = ctr_y;
							if ( ptcl == null ) { continue; }

							ptcl.life = life;

							// Stored negative so UpdatePtcl ages the new particle by exactly et on
							// its first update instead of the full elapsed_frame.
							ptcl.frame = -et;
							ptcl.init_pos = init_pos;

							// Velocity and gravity are rotated by the plug's rotation at birth, so
							// later emitter turns do not bend particles already in flight.
							rot_mat.GetRotate( out ptcl.fv0, 0.0f, 0.04f, -0.04f );
							if ( scale.x != float.MaxValue ) {	// ローカルスケールでの指定に変換
								ptcl.fv0.x = ptcl.fv0.x * scale.x;
								ptcl.fv0.y = ptcl.fv0.y * scale.y;
								ptcl.fv0.z = ptcl.fv0.z * scale.z;
							}

							rot_mat.GetRotate( out ptcl.fv1, 0.0f, -0.002f, 0.0f );
							if ( scale.x != float.MaxValue ) {	// ローカルスケールでの指定に変換
								ptcl.fv1.x = ptcl.fv1.x * scale.x;
								ptcl.fv1.y = ptcl.fv1.y * scale.y;
								ptcl.fv1.z = ptcl.fv1.z * scale.z;
							}

							// Start point lies in a ±0.8 square on the local XY plane; the speed
							// direction points away from it, tilted by up to ±30° about each axis.
							ptcl.pos.x = m_rand.GetFloatSymmetry( 0.8f );
							ptcl.pos.y = m_rand.GetFloatSymmetry( 0.8f );
							ptcl.pos.z = 0.0f;

							float	bb_rot = m_rand.GetFloatSymmetry( 2.0f * Mathf.PI );
							rymUtil.QuaternionZXY( out ptcl.rot, bb_rot, 0.0f, 0.0f );

							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( Mathf.PI / 6.0f ), m_rand.GetFloatSymmetry( Mathf.PI / 6.0f ), m_rand.GetFloatSymmetry( Mathf.PI / 6.0f ) );

							// Sizes fall between 0.075 and 0.325, chosen separately for width and
							// height.
							float	scale_x = 0.2f + m_rand.GetFloatSymmetry( 0.25f / 2.0f );
							float	scale_y = 0.2f + m_rand.GetFloatSymmetry( 0.25f / 2.0f );
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;

							// Bits 16 and 17 of this random value choose the horizontal and
							// vertical UV flips.
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				}
			}

			UpdatePtcl( elapsed_frame );
		}

		private void UpdatePtcl( float elapsed_frame ) {
			Vector3		ofs;
			Vector3		local_scale;
			Vector3		vecR2L;
			Vector3		vecD2U;
			Vector3		vec_0f;
			Vector3		vec_1f = new Vector3( 1.0f, 1.0f, 1.0f );
			Quaternion	quat;
			rymMatrix3x3	rot_mat;

			bool use_lhs = GetTRS( out ofs, out quat, out local_scale, out rot_mat, out vec_0f, out vecR2L, out vecD2U );
			bool update = ( elapsed_frame > 0.0f );

			Vector2	uv_0f = new Vector2( 0.0f, 0.0f );
			Vector2	uv_1f = new Vector2( 1.0f, 1.0f );
			Vector2	uv_tmp_0f = new Vector2(), uv_tmp_1f = new Vector2();
			Color	col = m_plug.real_color;

			bool setColorFlag = m_plug.update_color || m_update_color;
			
			Quaternion ptcl_rot = new Quaternion();
			Vector3	ptcl_scale = new Vector3( 1.0f, 1.0f, 1.0f );
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			// Blocks stay null until Init runs.
			foreach ( Block b in m_blocks ) {
				if ( b == null ) { break; }
				if ( b.use_count <= 0 ) { continue; }

				int	count = b.use_count;
				for ( int ctr = 16 - 1; ctr >= 0; ctr-- ) {
					Ptcl	ptcl = b.ptcls[ ctr ];
					if ( ptcl.frame == float.MaxValue ) { continue; }

					int		ctr_tri = b.idx_top + ctr * 4;
					float	rate, ptcl_frame;
					// A newborn particle moves by its owed catch-up time instead of the step
					// length; when elapsed_frame is not positive, nothing ages or moves.
					if ( update ) {
						if ( ptcl.frame >= 0.0f ) {
							ptcl_frame = elapsed_frame;
							ptcl.frame += ptcl_frame;
						}
						else {
							ptcl_frame = -ptcl.frame;
							ptcl.frame = ptcl_frame;
						}

						// Past its life the quad is cleared and the slot freed; the count still
						// drops so the scan can end early.
						if ( ptcl.frame > ptcl.life ) {
							ClearVtx( ctr_tri );
							ptcl.frame = float.MaxValue;
							b.use_count--;
							m_active_num--;
							if ( --count == 0 ) { break; }	// 終了
							continue;
						}

						rate = ptcl.frame / ptcl.life;
						// The factors multiply to 0.04 units of travel per frame.
						ptcl_frame *= 0.5f * 0.04f * 2.0f;

						ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * ptcl_frame;
						ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * ptcl_frame;
						ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * ptcl_frame;
					}
					else {
						rate = ptcl.frame / ptcl.life;
					}

					ptcl_rot    = ptcl.rot;

					float	scale_x, scale_y;
					float	ptcl_scale_rate = rate;
					ptcl_scale_rate *= ptcl_scale_rate;
					// Size shrinks with the square of life used: at rate 0.5 the factor is 0.8, at
					// the end 0.2.
					scale_x = 1.0f + -0.8f * ptcl_scale_rate;
					scale_y = 1.0f + -0.8f * ptcl_scale_rate;

					ptcl_scale.x = ptcl.scale_x * scale_x;
					ptcl_scale.y = ptcl.scale_y * scale_y;

					// uv設定
					if ( ( ptcl.unique & 1 << 16 ) == 0 ) {
						uv_tmp_0f.x = uv_1f.x;
						uv_tmp_1f.x = uv_0f.x;
					}
					else {
						uv_tmp_0f.x = uv_0f.x;
						uv_tmp_1f.x = uv_1f.x;
					}
					if ( ( ptcl.unique & 1 << 17 ) == 0 ) {
						uv_tmp_0f.y = uv_1f.y;
						uv_tmp_1f.y = uv_0f.y;
					}
					else {
						uv_tmp_0f.y = uv_0f.y;
						uv_tmp_1f.y = uv_1f.y;
					}

					// Sixteen frames per atlas loop: at frame 8, animFrame 0.5 gives index 7, cell
					// corner (0.75, 0.5). 15.999 keeps the index at 15 when animFrame is exactly
					// 1.
					float	animFrame = ptcl.frame * 0.0625f;
					if ( animFrame > 1.0f ) {
						animFrame %= 1.0f;
					}
					uint	anim_idx = ( uint )( 15.999f * animFrame );

					if ( ( ptcl.unique & 1 << 16 ) == 0 ) {
						// In a flipped axis the start sits on the cell's far edge: for index 7, x
						// start 1.0 and end 0.75, the same cell mirrored.
						uv_tmp_0f.x = uv_tmp_0f.x - ( 1.0f - ms_uvs[ anim_idx ].x ) + 0.25f;
						uv_tmp_1f.x = uv_tmp_0f.x - 0.25f;
					}
					else {
						uv_tmp_0f.x = uv_tmp_0f.x + ms_uvs[ anim_idx ].x;
						uv_tmp_1f.x = uv_tmp_0f.x + 0.25f;
					}
					if ( ( ptcl.unique & 1 << 17 ) == 0 ) {
						uv_tmp_0f.y = uv_tmp_0f.y - ( 1.0f - ms_uvs[ anim_idx ].y ) + 0.25f;
						uv_tmp_1f.y = uv_tmp_0f.y - 0.25f;
					}
					else {
						uv_tmp_0f.y = uv_tmp_0f.y + ms_uvs[ anim_idx ].y;
						uv_tmp_1f.y = uv_tmp_0f.y + 0.25f;
					}

					Vector3	pos;
					// Local offsets take the transform's scale only when GetTRS reports it should.
					if ( use_lhs ) {
						pos.x = ptcl.pos.x * local_scale.x;
						pos.y = ptcl.pos.y * local_scale.y;
						pos.z = ptcl.pos.z * local_scale.z;
					}
					else {
						pos = ptcl.pos;
					}

					rot_mat.GetRotate( out pos, ref pos );

					pos.x = pos.x + ofs.x;
					pos.y = pos.y + ofs.y;
					pos.z = pos.z + ofs.z;

					float t = ptcl.frame;
					pos.x = pos.x + t * ptcl.fv0.x;
					pos.y = pos.y + t * ptcl.fv0.y;
					pos.z = pos.z + t * ptcl.fv0.z;

					t = ptcl.frame;
					// t(t+1)/2 sums one gravity step per elapsed frame; at frame 10 it is 55, so
					// the drop is 55×0.002 = 0.11.
					float ft = t * 0.5f * ( t + 1.0f );
					pos.x = pos.x + ft * ptcl.fv1.x;
					pos.y = pos.y + ft * ptcl.fv1.y;
					pos.z = pos.z + ft * ptcl.fv1.z;

					Rot2VecBB( out vec_0f, out vec_1f, ref ptcl_rot );

					pos.x = pos.x - ofs.x;
					pos.y = pos.y - ofs.y;
					pos.z = pos.z - ofs.z;

					// Billboard edge vectors scale by both the particle's current size and the
					// plug's local scale.
					float scale_vec_0f = ptcl_scale.x * local_scale.x;
					float scale_vec_1f = ptcl_scale.y * local_scale.y;

					vec_0f.x = vec_0f.x * scale_vec_0f;
					vec_0f.y = vec_0f.y * scale_vec_0f;
					vec_0f.z = vec_0f.z * scale_vec_0f;

					vec_1f.x = vec_1f.x * scale_vec_1f;
					vec_1f.y = vec_1f.y * scale_vec_1f;
					vec_1f.z = vec_1f.z * scale_vec_1f;

					// 頂点情報設定
					SetVtxPos( ctr_tri, ref pos, ref vec_0f, ref vec_1f );
					SetVtxUV( uvs, ctr_tri, ref uv_tmp_0f, ref uv_tmp_1f );
					if ( setColorFlag ) {
						SetVtxColor( colors, ctr_tri, ref col );
					}

					// 終了条件
					if ( --count == 0 ) { break; }
				}
			}
		}
	};
}
