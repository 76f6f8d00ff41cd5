/*
 * Runs a sprite-animated particle effect on four 16-slot Blocks. Every 2 frames while the plug is
 * enabled, Update_fx_delta claims up to 4 free slots, seeding each with a random offset, an
 * outward speed, a size and two drift vectors taken from the emitter's rotation and scale at that
 * moment. UpdateMove_delta ages and frees slots, shrinks each quad, picks its cell in the 4x4
 * atlas ms_uvs from its age, adds the accumulated drift and writes the quad. Update runs that
 * simulation first, then copies m_verts and m_uvs into m_mesh. A slot is free when its frame
 * equals float.MaxValue.
 */
#pragma warning disable 219
#pragma warning disable 162

using UnityEngine;
using System;

using rhyme;

namespace eel
{
	class EeL_btl_crumble02_km04_a04p4 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km04_a04p4() : base( 4 ) {}
		/// <summary>
		/// Minimum corners of a 4x4 atlas of 0.25-wide cells, listed row by row from the top row (v
		/// 0.75) down; the array index is the animation cell.
		/// </summary>
		static Vector2[] ms_uvs = {
			new Vector2( 0 * 0.25f, 0.75f ),
			new Vector2( 1 * 0.25f, 0.75f ),
			new Vector2( 2 * 0.25f, 0.75f ),
			new Vector2( 3 * 0.25f, 0.75f ),
			new Vector2( 0 * 0.25f, 0.5f ),
			new Vector2( 1 * 0.25f, 0.5f ),
			new Vector2( 2 * 0.25f, 0.5f ),
			new Vector2( 3 * 0.25f, 0.5f ),
			new Vector2( 0 * 0.25f, 0.25f ),
			new Vector2( 1 * 0.25f, 0.25f ),
			new Vector2( 2 * 0.25f, 0.25f ),
			new Vector2( 3 * 0.25f, 0.25f ),
			new Vector2( 0 * 0.25f, 0 ),
			new Vector2( 1 * 0.25f, 0 ),
			new Vector2( 2 * 0.25f, 0 ),
			new Vector2( 3 * 0.25f, 0 ),
		};
		/// <summary>
		/// Four blocks at vertex offsets 0, 64, 128 and 192 give the 64 slots passed to InitMesh.
		/// </summary>
		public override void Init()
		{
			m_max_ptcl_num = 60;
			var v_uvs = new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh( 64, new Color( 1.0f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color, v_uvs );

			for( int i0 = 0; i0 < 4; i0++ ) {
				m_blocks[ i0 ] = new Block( i0 * 64 );
			}
		}
		public override void Update( Camera camera, float elapsed_frame )
		{
			Update_fx_delta( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void Update_fx_delta( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			var elapsed_frame_plug = cur_frame - m_plug.start;

			// emit
			{
				var f_enable = m_plug.IsEnable( cur_frame );

				if( f_enable && CanEmit() ) {
					m_emit_frame -= elapsed_frame;
					if( m_emit_frame <= 0 ) {
						var emit_pos = m_plug.transform.position;
						// The emitter rotation is read once per Update and baked into each new
						// particle's drift, so later turns of the emitter do not bend particles
						// already in flight.
						var emit_rot = m_plug.transform.rotation;
						var emit_rot_mat = new rymMatrix3x3();
						emit_rot_mat.FromQuaternion( ref emit_rot );

						var plug_lossy_scale = m_plug.transform.lossyScale;
						{
							// A scale of (1, 1, 1) within 0.000001 is flagged by setting x to
							// float.MaxValue, which lets the drift vectors below skip the
							// multiply.
							if( Mathf.Abs( 1 - plug_lossy_scale.x ) < 0.000001f && Mathf.Abs( 1 - plug_lossy_scale.y ) < 0.000001f && Mathf.Abs( 1 - plug_lossy_scale.z ) < 0.000001f )
							{
								plug_lossy_scale.x = 3.402823E+38f;
							}
						}

						while( m_emit_frame <= 0 ) {
							var frame = elapsed_frame_plug;
							var frame_per = frame / m_plug.frame_num;
							int lim = 4;
							// elapsed is how late this burst is; particles with a shorter life are
							// skipped and the rest start that many frames old.
							var elapsed = -m_emit_frame;
							for( int i0 = 0; i0 < lim; i0++ ) {
								var rand1 = m_rand.GetFloatSymmetry( 15.0f );
								var p_life = 30.0f + 15.0f + rand1;
								if( elapsed > p_life ) {
									continue;
								}

								Ptcl o_p = null;

								int _x0 = m_find_x;
								int _y0 = m_find_y;
								// Up to 64 passes over the four blocks, wrapping _y0 from 3 back
								// to 0 and starting at the saved cursor.
								int limh0 = 4 * 16;
								for( int _i0 = 0; _i0 < limh0; _i0++ ) {
									var o_b = m_blocks[ _y0 ];

									for( int _x1 = _x0; _x1 < 16; _x1++ ) {
										var o_p2 = o_b.ptcls[ _x1 ];
										if( o_p2.frame == 3.402823E+38f ) {
											o_p = o_p2;
											o_b.use_count++;
											m_active_num++;
											m_find_x = _x1 + 1;
											m_find_y = _y0;
											limh0 = 0;
											break;
										}
									}
									_x0 = 0;
									if( ++_y0 >= 4 ) {
										_y0 = 0;
									}
								}
								m_find_x = _x0;
								m_find_y = _y0;

								if( o_p == null ) {
									continue;
								}

								o_p.life = p_life;
								o_p.frame = -elapsed;

								o_p.init_pos = emit_pos;


								// fv0 is a per-frame drift and fv1 a per-frame acceleration, both
								// built from emit_rot_mat and fixed components, then scaled by the
								// emitter's lossy scale unless it was flagged as 1.
								emit_rot_mat.GetRotate(
									out o_p.fv0,
									0,
									0.04f,
									-0.04f
								);
								if( plug_lossy_scale.x != 3.402823E+38f ) {
									o_p.fv0.x *= plug_lossy_scale.x;
									o_p.fv0.y *= plug_lossy_scale.y;
									o_p.fv0.z *= plug_lossy_scale.z;
								}
								emit_rot_mat.GetRotate(
									out o_p.fv1,
									0,
									-0.002f,
									0
								);
								if( plug_lossy_scale.x != 3.402823E+38f ) {
									o_p.fv1.x *= plug_lossy_scale.x;
									o_p.fv1.y *= plug_lossy_scale.y;
									o_p.fv1.z *= plug_lossy_scale.z;
								}

								var rand2 = m_rand.GetFloatSymmetry( 1.5f + 0.25f );
								o_p.pos.x = rand2;
								var rand3 = m_rand.GetFloatSymmetry( 0.1f );
								o_p.pos.y = rand3;
								o_p.pos.z = 0;
								var rand4 = m_rand.GetFloatSymmetry( 6.283185f );
								rymUtil.QuaternionZXY( out o_p.rot, rand4, 0, 0 );

								// Speed points out through the spawn offset, which lies in the xy
								// plane since z is 0, before the random tilt; a zero offset
								// normalizes to the zero vector.
								o_p.speed = o_p.pos;
								o_p.speed.Normalize();

								var rand5 = m_rand.GetFloatSymmetry( 0.523599f );
								var rand6 = m_rand.GetFloatSymmetry( 0.523599f );
								var rand7 = m_rand.GetFloatSymmetry( 0.523599f );
								rymUtil.RotateZXY( ref o_p.speed, rand5, rand6, rand7 );

								var rand8 = m_rand.GetFloatSymmetry( 0.125f );
								var rand9 = m_rand.GetFloatSymmetry( 0.125f );
								var sc0 = 0.2f + rand8;
								var sc1 = 0.2f + rand9;
								o_p.scale_x = sc0;
								o_p.scale_y = sc1;
								o_p.unique = m_rand.GetUIntMax();
							}

							// Next burst in 2 frames; the loop repeats while m_emit_frame is still
							// not positive.
							m_emit_frame += 2.0f;
						}
					}
				}
			}

			// particle life
			{
				UpdateMove_delta( elapsed_frame );
			}
		}
		void UpdateMove_delta( float elapsed_frame )
		{
			Vector3 pos, scale, ipos, iscale, world_pos, pos_rot, vec_x, vec_y;
			Quaternion rot;
			rymMatrix3x3 mat;
			var f_trs = GetTRS( out pos, out rot, out scale, out mat, out ipos, out iscale, out world_pos );

			var f_delta = elapsed_frame > 0;

			var tmp_uv0 = new Vector2( 0, 0 );
			var tmp_uv1 = new Vector2( 1, 1 );
			var tmp_uv0_2 = new Vector2();
			var tmp_uv1_2 = new Vector2();
			var rgb2 = new Color( m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a );
			// Colour is the plug colour unchanged, written only when the plug or this effect flags
			// a colour update.
			bool update_color = m_plug.update_color || m_update_color;
			var tmp_rot = new Quaternion();
			var tmp_scale = new Vector3( 1, 1, 1 );

			var l_uvs = m_uvs;
			var l_colors = m_colors;

			Block[] l_blocks = m_blocks;
			foreach( var o_B in l_blocks ) {
				if( o_B == null ) {
					break;
				}
				if( o_B.use_count <= 0 ) {
					continue;
				}

				int use_count = o_B.use_count;

				for( int i3 = 15; i3 >= 0; i3-- ) {
					Ptcl o_p = ( Ptcl )o_B.ptcls[ i3 ];

					if( o_p.frame == 3.402823E+38f ) {
						continue;
					}

					// Slot i owns vertices idx_top + 4i through idx_top + 4i + 3.
					var top_idx2 = o_B.idx_top + ( i3 << 2 );

					// lerp
					float lerp;
					{
						float _size, diff;
						if( f_delta ) {
							if( o_p.frame >= 0 ) {
								diff = elapsed_frame;
								o_p.frame += diff;
							} else {
								// First step after emission: frame was -elapsed, so the particle
								// becomes elapsed frames old and moves that far.
								diff = -o_p.frame;
								o_p.frame = diff;
							}

							// Expired: its quad is cleared, the slot is marked free and both live
							// counters drop; use_count stops the loop once every live slot is
							// seen.
							if( o_p.frame > o_p.life ) {
								ClearVtx( top_idx2 );
								o_p.frame = 3.402823E+38f;

								o_B.use_count--;
								m_active_num--;

								if( --use_count == 0 ) {
									break;
								}
								continue;
							}
							_size = o_p.frame;
							lerp = _size / o_p.life;

							// speed
							{
								// Position advances speed * 0.04 per frame.
								diff *= 0.04f;
								o_p.pos.x = o_p.pos.x + o_p.speed.x * diff;
								o_p.pos.y = o_p.pos.y + o_p.speed.y * diff;
								o_p.pos.z = o_p.pos.z + o_p.speed.z * diff;
							}
						} else {
							_size = o_p.frame;
							lerp = _size / o_p.life;
						}
					}

					tmp_rot = o_p.rot;

					// scale
					float mul3;
					float mul3_x;
					{
						var _lerp = lerp;

						// Size falls with lerp squared from the full base to 0.2 of it; lerp 0.5
						// gives 0.8.
						_lerp *= _lerp;
						mul3 = 1.0f - 0.8f * ( _lerp );
						mul3_x = mul3;
					}
					
					tmp_scale.x = o_p.scale_x * mul3;
					tmp_scale.y = o_p.scale_y * mul3_x;

					var u0 = o_p.unique;

					if( ( u0 & ( 1 << 16 ) ) == 0 ) {
						tmp_uv0_2.x = tmp_uv1.x;
						tmp_uv1_2.x = tmp_uv0.x;
					} else {
						tmp_uv0_2.x = tmp_uv0.x;
						tmp_uv1_2.x = tmp_uv1.x;
					}
					if( ( u0 & ( 1 << 17 ) ) == 0 ) {
						tmp_uv0_2.y = tmp_uv1.y;
						tmp_uv1_2.y = tmp_uv0.y;
					} else {
						tmp_uv0_2.y = tmp_uv0.y;
						tmp_uv1_2.y = tmp_uv1.y;
					}
					{
						// Age divided by 16 and wrapped into 0..1 selects one of 16 cells, so the
						// animation loops every 16 frames, and 15.999 keeps an exact 1 on cell 15.
						// Example: frame 20 gives 0.25, index 3, the cell at (0.75, 0.75).
						var frame = o_p.frame * 0.0625f;
						if( frame > 1 ) {
							frame %= 1;
						}
						uint _frame = ( uint )( 15.999f * frame );

						if( ( u0 & ( 1 << 16 ) ) == 0 ) {
							// Mirrored case: this axis was set to 1, so it ends at cell.x + 0.25
							// with uv1 at cell.x, the same cell reversed; for cell x 0.5 that is
							// 0.75 to 0.5.
							tmp_uv0_2.x -= 1.0f - ms_uvs[ _frame ].x;
							tmp_uv0_2.x += 0.25f;

							tmp_uv1_2.x = tmp_uv0_2.x - 0.25f;
						} else {
							// Unmirrored: this axis was 0, so the quad spans cell.x to cell.x +
							// 0.25.
							tmp_uv0_2.x += ms_uvs[ _frame ].x;

							tmp_uv1_2.x = tmp_uv0_2.x + 0.25f;
						}
						if( ( u0 & ( 1 << 17 ) ) == 0 ) {
							tmp_uv0_2.y -= 1.0f - ms_uvs[ _frame ].y;
							tmp_uv0_2.y += 0.25f;

							tmp_uv1_2.y = tmp_uv0_2.y - 0.25f;
						} else {
							tmp_uv0_2.y += ms_uvs[ _frame ].y;

							tmp_uv1_2.y = tmp_uv0_2.y + 0.25f;
						}
					}

					if( f_trs ) {
						pos_rot.x = o_p.pos.x * scale.x;
						pos_rot.y = o_p.pos.y * scale.y;
						pos_rot.z = o_p.pos.z * scale.z;
					} else {
						pos_rot = o_p.pos;
					}
					mat.GetRotate( out pos_rot, ref pos_rot );
					pos_rot.x = pos_rot.x + pos.x;
					pos_rot.y = pos_rot.y + pos.y;
					pos_rot.z = pos_rot.z + pos.z;
					{
						// Drift adds frame * fv0 plus frame * (frame + 1) / 2 * fv1, the running
						// sum of a constant per-frame acceleration; at frame 10 that is 10 fv0 +
						// 55 fv1.
						var tmp = o_p.frame;
						pos_rot.x += tmp * o_p.fv0.x;
						pos_rot.y += tmp * o_p.fv0.y;
						pos_rot.z += tmp * o_p.fv0.z;
						tmp = o_p.frame * 0.5f * ( o_p.frame + 1 );
						pos_rot.x += tmp * o_p.fv1.x;
						pos_rot.y += tmp * o_p.fv1.y;
						pos_rot.z += tmp * o_p.fv1.z;
					}
					Rot2VecBB( out vec_x, out vec_y, ref tmp_rot );
					// Removing pos leaves the vertex position relative to pos, with the drift
					// included.
					pos_rot.x = pos_rot.x - pos.x;
					pos_rot.y = pos_rot.y - pos.y;
					pos_rot.z = pos_rot.z - pos.z;
					// The billboard axes from the particle rotation are sized by the particle
					// scale times the transform scale.
					var bb_scale_x = tmp_scale.x * scale.x;
					var bb_scale_y = tmp_scale.y * scale.y;
					vec_x.x = vec_x.x * bb_scale_x;
					vec_x.y = vec_x.y * bb_scale_x;
					vec_x.z = vec_x.z * bb_scale_x;
					vec_y.x = vec_y.x * bb_scale_y;
					vec_y.y = vec_y.y * bb_scale_y;
					vec_y.z = vec_y.z * bb_scale_y;
					SetVtxPos( top_idx2, ref pos_rot, ref vec_x, ref vec_y );

					SetVtxUV(
						l_uvs,
						top_idx2,
						ref tmp_uv0_2,
						ref tmp_uv1_2
					);

					if( update_color ) {
						SetVtxColor(
							l_colors,
							top_idx2,
							ref rgb2
						);
					}

					if( --use_count == 0 ) {
						break;
					}
				} // roop block (x16)
			} // roop block
		} // UpdateMove_delta()

		/// <summary>
		/// frame starts at float.MaxValue, so a new slot is free, and fv0/fv1 hold the drift fixed
		/// at emission.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;

			public float frame = 3.402823E+38f;
			public float life;

			public Vector3 speed;

			public Quaternion rot;

			public float scale_x;
			public float scale_y;

			public uint unique;
			public Vector3 fv0;
			public Vector3 fv1;
		}
		/// <summary>
		/// 16 slots with a live count and the vertex index of slot 0.
		/// </summary>
		class Block
		{
			public int use_count = 0;
			public int idx_top = 0;
			public Ptcl[] ptcls = new Ptcl[ 16 ];
			public Block( int idx ) {
				this.idx_top = idx;
				for( int i0 = 0; i0 < 16; i0++ ) {
					ptcls[ i0 ] = new Ptcl();
				}
			}
		}
		Block[] m_blocks = new Block[ 4 ];
	}
};
