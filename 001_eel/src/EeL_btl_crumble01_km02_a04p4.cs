/*
 * Emits one large puff every two frames into a 15-particle pool while the plug is enabled, and
 * each update ages, moves and draws the live ones as billboards. New puffs start in a thin, tall
 * spread around the plug and move outward at a speed that eases to zero over their life. Their
 * size dips to half and recovers, their alpha fades in and then out, and their color is the plug
 * color times a fixed grey tint. UpdateBase does the emission and then calls UpdatePtcl; Update
 * then copies vertices and UVs into the mesh.
 */
using eel;
using global::rhyme;
using System;
using UnityEngine;

namespace eel {
	internal class EeL_btl_crumble01_km02_a04p4 : rymFXParticle2Base {
		/// <summary>
		/// One slot; frame equal to float.MaxValue marks it free, and a negative frame holds
		/// catch-up ageing owed from a mid-step birth.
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
		};

		/// <summary>
		/// A group of 16 slots; use_count lets the render loop stop once every live slot is seen.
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
		/// A single block, so 16 slots and 16 quads in the mesh.
		/// </summary>
		private Block[] m_blocks = new Block[ 16 / 16 ];

		public EeL_btl_crumble01_km02_a04p4() : base( 4 ) {
		}

		public override void Init() {
			m_max_ptcl_num = 15u;

			Vector2[]	uv = new Vector2[] {
				new Vector2( 0.0f, 0.0f ),
				new Vector2( 0.0f, 0.0f ),
				new Vector2( 0.0f, 0.0f ),
				new Vector2( 0.0f, 0.0f ),
			};

			InitMesh(
				16 * m_blocks.Length,
				new Color( 0.502935f, 0.502935f, 0.491194f, 1.0f ) * m_plug.real_color,
				uv
			);

			for ( int i = 0; i < m_blocks.Length; i++ ) {
				m_blocks[ i ] = new Block( i * (4 * 16) );
			}
		}

		public override void Update( Camera camera, float elapsed_frame ) {
			UpdateBase( elapsed_frame, m_fx.GetCurFrame() );
			m_mesh.vertices = m_verts;
			m_mesh.uv		= m_uvs;
		}

		private void UpdateBase( float elapsed_frame, float cur_frame ) {
			float	frame = cur_frame - m_plug.start;

			bool enable = m_plug.IsEnable( cur_frame );

			if ( enable && CanEmit() ) {
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0.0f ) {
					Vector3	init_pos = m_plug.transform.position;

					// One particle per due two-frame tick; et is how long ago the tick fell due
					// within this step.
					for ( ; m_emit_frame <= 0.0f; m_emit_frame += 2.0f ) {
						float	tc = frame;
						float	t = tc / m_plug.frame_num;

						float et = -m_emit_frame;
						float life = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
						if ( et <= life ) {
							Ptcl	ptcl = null;
							int	ctr_x = m_find_x;
							int	ctr_y = m_find_y;
							// Circular scan over all 16 slots from the saved position; ptcl stays
							// null when the pool is full.
							for ( int ctr = 16; ctr > 0; ) {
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
								if ( ++ctr_y >= 16 / 16 ) { ctr_y = 0; }
							}
							m_find_x = ctr_x;
							m_find_y = ctr_y;
							if ( ptcl != null ) {
								ptcl.life = life;

								// Negative so the first update ages it by exactly et.
								ptcl.frame = -et;
								ptcl.init_pos = init_pos;

								float	sin, cos;
								rymSinCos.Get( m_rand.GetFloat( Mathf.PI ), out sin, out cos );

								// v scales both axes, with x taking 0.1 and y 0.75 of it, giving a
								// narrow, tall spread of start points.
								float	v = rymUtil.FastSqrt( m_rand.GetFloat() );
								ptcl.pos.x = 0.1f * v * sin;
								ptcl.pos.y = 0.75f * v * cos;

								v *= Mathf.PI * 0.5f;
								float	theta_sin, theta_cos;
								// theta_cos falls as v grows, so points far out on x/y get a
								// smaller z spread.
								rymSinCos.Get( v, out theta_sin, out theta_cos );

								v = m_rand.GetFloatSymmetry();

								// Magnitude is 1 - u², so values near zero pick depths near ±1
								// before the 0.75 scale.
								if ( v >= 0.0f ) {
									v = 1.0f - v * v;
								}
								else {
									v = -1.0f + v * v;
								}
								ptcl.pos.z = 0.75f * v * rymUtil.FastSqrt( theta_cos );

								// Billboard roll is π/2 plus up to ±3π/2.
								float	bb_rot = Mathf.PI * 0.5f + m_rand.GetFloatSymmetry( Mathf.PI * 3.0f / 2.0f );
								rymUtil.QuaternionZXY( out ptcl.rot, bb_rot, 0.0f, 0.0f );

								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( Mathf.PI / 6.0f ), m_rand.GetFloatSymmetry( Mathf.PI / 6.0f ), m_rand.GetFloatSymmetry( Mathf.PI / 6.0f ) );

								// One random factor for both axes keeps each puff's shape uniform,
								// between 0.75 and 1.25 size.
								float	scale_rate = m_rand.GetFloatSymmetry( 0.25f );

								float	scale_x = 1.0f + scale_rate;
								float	scale_y = 1.0f + scale_rate;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;

								ptcl.unique = m_rand.GetUIntMax();
							}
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
			Color	tmp_col = new Color();

			// Forcing this flag makes setColorFlag true, so each vertex gets the tint below with
			// its particle's alpha.
			m_update_color = true;

			// Tint matches the grey color given to InitMesh.
			tmp_col.r = col.r * 0.502935f; 
			tmp_col.g = col.g * 0.502935f; 
			tmp_col.b = col.b * 0.491194f; 
			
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
					// length; nothing ages when elapsed_frame is not positive.
					if ( update ) {
						if ( ptcl.frame >= 0.0f ) {
							ptcl_frame = elapsed_frame;
							ptcl.frame += ptcl_frame;
						}
						else {
							ptcl_frame = -ptcl.frame;
							ptcl.frame = ptcl_frame;
						}

						// Past its life the quad is cleared and the slot freed.
						if ( ptcl.frame > ptcl.life ) {
							ClearVtx( ctr_tri );
							ptcl.frame = float.MaxValue;
							b.use_count--;
							m_active_num--;
							if ( --count == 0 ) { break; }	// 終了
							continue;
						}

						rate = ptcl.frame / ptcl.life;

						float speedRate = rate;
						// 2r - r² eases from 0 to 1, so per-frame travel falls from 0.04 to 0: at
						// rate 0.5 it is 0.75, giving 0.01.
						speedRate = -speedRate * ( speedRate - 2.0f );
						ptcl_frame *= 0.04f + -0.04f * speedRate;

						ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * ptcl_frame;
						ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * ptcl_frame;
						ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * ptcl_frame;
					}
					else {
						rate = ptcl.frame / ptcl.life;
					}

					ptcl_rot = ptcl.rot;

					float	scale_x, scale_y;
					float	ptcl_scale_rate = rate;
					// First 10% of life shrinks the factor from 1 to 0.5, the rest grows it back
					// to 1: rate 0.55 gives 0.5, so 0.75.
					if ( ptcl_scale_rate < 0.1f ) {
						ptcl_scale_rate *= 10.0f;
						scale_x = 1.0f + -0.5f * ptcl_scale_rate;
						scale_y = 1.0f + -0.5f * ptcl_scale_rate;
					}
					else {
						ptcl_scale_rate = ( ptcl_scale_rate - 0.1f ) * 10.0f / 9.0f;
						scale_x = 0.5f + 0.5f * ptcl_scale_rate;
						scale_y = 0.5f + 0.5f * ptcl_scale_rate;
					}

					ptcl_scale.x = ptcl.scale_x * scale_x;
					ptcl_scale.y = ptcl.scale_y * scale_y;

					float	color_alpha;
					float	color_rate = rate;
					// Alpha rises over the first 20% of life, then falls linearly to 0: rate 0.6
					// gives 0.5.
					if ( color_rate < 0.2f ) {
						color_rate *= 5.0f;
						color_alpha = color_rate;
					}
					else {
						color_rate = ( color_rate - 0.2f ) * 5.0f / 4.0f;
						color_alpha = 1.0f - color_rate;
					}

					tmp_col.a = col.a * color_alpha;

					// uv設定
					if ( ( ptcl.unique & 1 << 16 ) == 0 ) {
						// Clear bits 16 and 17 mirror the whole texture horizontally or
						// vertically; no atlas animation here.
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

					Vector3	pos;
					// Local offsets take the transform's scale only when GetTRS reports it should,
					// then follow the plug's current rotation.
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

					Rot2VecBB( out vec_0f, out vec_1f, ref ptcl_rot );

					pos.x = pos.x - ofs.x;
					pos.y = pos.y - ofs.y;
					pos.z = pos.z - ofs.z;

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
						SetVtxColor( colors, ctr_tri, ref tmp_col );
					} else {
						SetVtxAlpha( colors, ctr_tri, ref tmp_col );
					}

					// 終了条件
					if ( --count == 0 ) { break; }
				}
			}
		}
	};
}
