/*
 * Runs a pool of 32 quad particles in two blocks of 16, where each slot owns four consecutive mesh
 * vertices. Update calls UpdatePtcls. While the plug is enabled and CanEmit allows, it spawns two
 * particles per 2 elapsed frames into free slots, then calls UpdateVtxs to age, move, fade and
 * resize each live particle and rebuild its quad, and Update hands m_verts and m_uvs to the mesh.
 * A free slot has frame float.MaxValue, and each block's use_count must match its live slots. Init
 * has to run before Update, since spawning reads m_blocks unchecked.
 */
using System;


using UnityEngine;

using rhyme;


namespace eel
{
	class EeL_btl_crumble02_km05_a03p0 : rymFXParticle2Base
	{
		

		#region member

		private Block[] m_blocks = new Block[ 2 ];

		#endregion

		public EeL_btl_crumble02_km05_a03p0() : base( 0x0 ) { }

		public override void Init() {
			m_max_ptcl_num = 30;
			Vector2[] _uvs = new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh( 2 * 16, new Color( 0.5029347f, 0.502935f, 0.4911937f, 1.0f ) * m_plug.real_color, _uvs );
			for ( int _i = 0; _i < 2; ++_i ) {
				// Block _i begins at vertex _i * 64 with four vertices per slot, so block 1's
				// quads start at vertex 64.
				m_blocks[ _i ] = new Block( _i * 16 * 4 );
			}
		}

		public override void Update( Camera camera, float elapsed_frame ) {
			UpdatePtcls( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void UpdatePtcls( float elapsed_frame, float cur_frame, bool enable_skip ) {

			float _frame = cur_frame - m_plug.start;

			bool _is_enable = m_plug.IsEnable( cur_frame );
			if ( _is_enable && CanEmit() ) {
				// m_emit_frame counts down to the next burst and gains 2 after each one, so a long
				// frame emits several bursts. Example: at 0 with elapsed_frame 5 it becomes -5,
				// and bursts fire at -5, -3 and -1 before it reaches +1, spawning six particles.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0.0f ) {

					//position
					Vector3 _position = m_plug.transform.position;
					while ( m_emit_frame <= 0.0f ) {

						//emit
						float _emit_frame = _frame;
						float _einterp = _emit_frame / m_plug.frame_num;
						for ( int _emit_num = 2, _i = _emit_num; _i > 0; --_i ) {
							float _life = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
							// -m_emit_frame is how late this burst is, and a particle that would
							// already be dead by now is skipped.
							if ( -m_emit_frame <= _life ) {
								Ptcl _p = null;
								// Searches for a free slot from the saved cursor
								// m_find_x/m_find_y, running through the block and wrapping into
								// the next one, over at most 32 slots. A hit raises use_count and
								// m_active_num, and with no free slot the particle is dropped.
								int _j = m_find_x, _k = m_find_y;
								for ( int _loop = 2 * 16; _loop > 0; ) {
									Block _blk = m_blocks[ _k ];
									for ( ; _j < 16; ++_j, --_loop ) {
										if ( _blk.ptcls[ _j ].frame == float.MaxValue ) {
											_p = _blk.ptcls[ _j ];
											++_blk.use_count;
											++m_active_num;
											m_find_x = _j + 1;
											m_find_y = _k;
											_loop = 0;
											break;
										}
									}
									_j = 0;
									if ( ++_k >= 2 ) {
										_k = 0;
									}
								}
								m_find_x = _j;
								m_find_y = _k;
								if ( _p == null ) {
									continue;
								}
								_p.life = _life;
								// Storing the negative countdown lets UpdateVtxs start the
								// particle at age -frame on its next elapsed pass. Example: a
								// particle spawned at -3 begins aged 3.
								_p.frame = m_emit_frame;
								_p.init_pos = _position;
								float _sin, _cos;
								rymSinCos.Get( m_rand.GetFloat( Mathf.PI ), out _sin, out _cos );
								// The square-rooted radius spreads start points over an ellipse
								// with half-widths 0.1 in x (from the sine) and 0.5 in y (from the
								// cosine).
								float _rnd = rymUtil.FastSqrt( m_rand.GetFloat() );
								_p.pos.x = 0.1f * _rnd * _sin;
								_p.pos.y = 0.5f * _rnd * _cos;
								// The radius, rescaled to an angle, sets the depth: z = 0.5 * s *
								// sqrt(cos), with s = ±(1 − r²) for the signed random r, so depth
								// peaks at the centre and shrinks toward the rim.
								_rnd *= Mathf.PI * 0.5f;
								rymSinCos.Get( _rnd, out _sin, out _cos );
								_rnd = m_rand.GetFloatSymmetry();
								if ( _rnd >= 0.0f ) {
									_rnd = 1.0f - _rnd * _rnd;
								} else {
									_rnd = -1.0f + _rnd * _rnd;
								}
								_p.pos.z = 0.5f * _rnd * rymUtil.FastSqrt( _cos );
								float _rot_z = Mathf.PI * 0.5f + m_rand.GetFloatSymmetry( 4.712389f );
								rymUtil.QuaternionZXY( out _p.rot, _rot_z, 0.0f, 0.0f );
								// Velocity is the unit direction of the start offset, so particles
								// move outward, and it is then tilted randomly on each axis.
								_p.speed = _p.pos;
								_p.speed.Normalize();
								rymUtil.RotateZXY( ref _p.speed, m_rand.GetFloatSymmetry( 0.5235988f ), m_rand.GetFloatSymmetry( 0.5235988f ), m_rand.GetFloatSymmetry( 0.5235988f ) );
								float _scale_x, _scale_y;
								// Both axes share one random value, so sizes differ between
								// particles while the aspect ratio holds.
								float _rand_scale = m_rand.GetFloatSymmetry( 0.25f );
								_scale_x = 1.0f + _rand_scale;
								_scale_y = 1.0f + _rand_scale;
								_p.scale_x = _scale_x;
								_p.scale_y = _scale_y;
								_p.unique = m_rand.GetUIntMax();

							}
						}
						m_emit_frame += 2.0f;
					}
				}
			}

			UpdateVtxs( elapsed_frame );
		}

		private void UpdateVtxs( float elapsed_frame ) {

			//trs
			Vector3 _pivot, _t, _position, _vec_r, _vec_u;
			Quaternion _rot;
			rymMatrix3x3 _rot_mtx;
			bool _is_scale = GetTRS( out _position, out _rot, out _pivot, out _rot_mtx, out _t, out _vec_r, out _vec_u );

			//is elapsed
			bool _is_elapsed = elapsed_frame > 0.0f;

			//uv
			Vector2 _uv_l = new Vector2( 0.0f, 0.0f );
			Vector2 _uv_r = new Vector2( 1.0f, 1.0f );
			Vector2 _uv_ul = new Vector2(),_uv_ur = new Vector2();

			//color
			Color _vtx_color = m_plug.real_color;
			Color _color = new Color();
			m_update_color = true;
			_color.r = _vtx_color.r * 0.5029347f;
			_color.g = _vtx_color.g * 0.502935f;
			_color.b = _vtx_color.b * 0.4911937f;
			bool _update_color = m_plug.update_color || m_update_color;

			Quaternion _rot_z = new Quaternion();
			Vector3 _s = new Vector3( 1.0f, 1.0f, 1.0f );

			//buffer
			Vector2[] _uvs = m_uvs;
			Color[] _colors = m_colors;

			//loop blocks
			foreach ( Block _blk in m_blocks ) {

				if ( _blk == null ) {
					break;
				}
				if ( _blk.use_count <= 0 ) {
					continue;
				}

				// _rest holds the live particles still to draw in this block, letting the scan
				// stop at the last one.
				int _rest = _blk.use_count;

				//loop ptcls
				for ( int _j = 16 - 1; _j >= 0; --_j ) {

					Ptcl _p = _blk.ptcls[ _j ];
					if ( _p.frame == float.MaxValue ) {
						continue;
					}

					int _vtx_idx = _blk.idx_top + ( _j << 2 );

					//frame
					float _interp, _frame, _delta_frame;
					if ( _is_elapsed ) {
						#region update_ptcl
						// A non-negative frame is an age advanced by elapsed_frame. A negative
						// frame marks a fresh spawn, whose age and first step both become -frame.
						if ( _p.frame >= 0.0f ) {
							_delta_frame = elapsed_frame;
							_p.frame += _delta_frame;
						} else {
							_delta_frame = -_p.frame;
							_p.frame = _delta_frame;
						}
						// An expired particle has its quad cleared and its slot freed, keeping
						// use_count in step with the live slots.
						if ( _p.frame > _p.life ) {
							ClearVtx( _vtx_idx );
							_p.frame = float.MaxValue;
							--_blk.use_count;
							--m_active_num;
							if ( --_rest == 0 ) {
								break;
							} else {
								continue;
							}
						}

						_frame = _p.frame;
						_interp = _frame / _p.life;

						float _speed;
						// Speed eases out as 0.04 * (1 - t)^2 over the life fraction t. Example:
						// 0.04 per frame at t = 0, 0.01 at t = 0.5, and 0 at t = 1.
						float _tmp = _interp;
						_tmp = 1.0f - _tmp;
						_tmp = 1.0f - _tmp * _tmp;
						_speed = 0.04f + -0.04f * _tmp;
						_delta_frame = _speed * _delta_frame;

						_p.pos.x += _p.speed.x * _delta_frame;
						_p.pos.y += _p.speed.y * _delta_frame;
						_p.pos.z += _p.speed.z * _delta_frame;

						#endregion
					} else {
						_frame = _p.frame;
						_interp = _frame / _p.life;
					}

					_rot_z = _p.rot;

					float _scale_x, _scale_y;
					#region scale_xy
					// Size drops from 1 to 0.5 over the first tenth of life, then returns to 1 by
					// the end; 1.111111 maps the remaining 0.9 onto 0..1. Example: t = 0.55 gives
					// 0.75.
					float _interpscale = _interp;
					if ( _interpscale < 0.1f ) {
						_interpscale *= 10.0f;
						_scale_x = 1.0f + -0.5f * _interpscale;
						_scale_y = 1.0f + -0.5f * _interpscale;
					} else {
						_interpscale = ( _interpscale - 0.1f ) * 1.111111f;
						_scale_x = 0.5f + 0.5f * _interpscale;
						_scale_y = 0.5f + 0.5f * _interpscale;
					}
					#endregion

					_s.x = _p.scale_x * _scale_x;
					_s.y = _p.scale_y * _scale_y;

					//alpha
					float _alpha;
					#region alpha
					// Alpha climbs to 1 over the first fifth of life and falls to 0 at the end.
					// Example: t = 0.1 gives 0.5.
					float _interpalpha = _interp;
					if ( _interpalpha < 0.2f ) {
						_interpalpha *= 5.0f;
						_alpha = _interpalpha;
					} else {
						_interpalpha = ( _interpalpha - 0.2f ) * 1.25f;
						_alpha = 1.0f - _interpalpha;
					}
					#endregion

					_color.a = _vtx_color.a * _alpha;
					// Bits 16 and 17 of unique choose the flips: a clear bit swaps the two u
					// values (bit 17: the v values), mirroring the texture.
					if ( ( _p.unique & ( 0x1U << 16 ) ) == 0 ) {
						_uv_ul.x = _uv_r.x;
						_uv_ur.x = _uv_l.x;
					} else {
						_uv_ul.x = _uv_l.x;
						_uv_ur.x = _uv_r.x;
					}
					if ( ( _p.unique & ( 0x1U << 17 ) ) == 0 ) {
						_uv_ul.y = _uv_r.y;
						_uv_ur.y = _uv_l.y;
					} else {
						_uv_ul.y = _uv_l.y;
						_uv_ur.y = _uv_r.y;
					}

					#region position
					if ( _is_scale ) {
						_t.x = _p.pos.x * _pivot.x;
						_t.y = _p.pos.y * _pivot.y;
						_t.z = _p.pos.z * _pivot.z;
					} else {
						_t = _p.pos;
					}
					_rot_mtx.GetRotate( out _t, ref _t );
					_t.x = _t.x + _position.x;
					_t.y = _t.y + _position.y;
					_t.z = _t.z + _position.z;
					#endregion

					#region rotate
					Vector3 _trot_z, _vrot_x;
					// Rot2VecBB derives two vectors from the particle's roll; they are scaled by
					// size times _pivot and passed with the offset to SetVtxPos.
					Rot2VecBB( out _trot_z, out _vrot_x, ref _rot_z );
					_t.x = _t.x - _position.x;
					_t.y = _t.y - _position.y;
					_t.z = _t.z - _position.z;
					#endregion

					#region base_scale
					float _scalex = _s.x * _pivot.x;
					float _scaley = _s.y * _pivot.y;
					_trot_z.x = _trot_z.x * _scalex;
					_trot_z.y = _trot_z.y * _scalex;
					_trot_z.z = _trot_z.z * _scalex;
					_vrot_x.x = _vrot_x.x * _scaley;
					_vrot_x.y = _vrot_x.y * _scaley;
					_vrot_x.z = _vrot_x.z * _scaley;
					#endregion

					SetVtxPos( _vtx_idx, ref _t, ref _trot_z, ref _vrot_x );
					rymFXParticle2Base.SetVtxUV( _uvs, _vtx_idx, ref _uv_ul, ref _uv_ur );
					if ( _update_color ) {
						rymFXParticle2Base.SetVtxColor( _colors, _vtx_idx, ref _color );
					} else {
						rymFXParticle2Base.SetVtxAlpha( _colors, _vtx_idx, ref _color );
					}
					if ( --_rest == 0 ) {
						break;
					}

				}
			}
		}

		/// <summary>
		/// One pool slot whose frame is float.MaxValue while free, negative right after spawning,
		/// and otherwise its age measured against life.
		/// </summary>
		private class Ptcl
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
		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[ 16 ];
			public Block( int idx ) {
				idx_top = idx;
				for ( int _i = 0; _i < 16; ++_i ) {
					ptcls[ _i ] = new Ptcl();
				}
			}
		}
	}
} //namespace eel
