/*
 * Drives a burst particle effect on one 16-slot Block. While the plug is enabled, Update_fx_delta
 * counts m_emit_frame down and every 30 frames claims up to 10 free slots, seeding each with a
 * random life, offset, upward-tilted speed, rotation, size and growth weights. UpdateMove_delta
 * then ages every live slot, frees it once its frame passes its life, and writes its quad's
 * position, mirrored UVs and fading colour into the shared vertex arrays. Update runs that
 * simulation before copying m_verts and m_uvs into m_mesh. A slot is free when its frame equals
 * float.MaxValue.
 */
#pragma warning disable 219
#pragma warning disable 162

using UnityEngine;

using rhyme;

namespace eel
{
	class EeL_btl_crumble02_km04_a04p3 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km04_a04p3() : base( 3 ) {}
		/// <summary>
		/// InitMesh gets 16, the slot count of the single Block, which starts at vertex 0 because
		/// each block spans 16 slots of 4 vertices.
		/// </summary>
		public override void Init()
		{
			m_max_ptcl_num = 10;
			var v_uvs = new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh( 16, new Color( 1.0f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color, v_uvs );

			for( int i0 = 0; i0 < 1; i0++ ) {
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
					// m_emit_frame counts down to the next burst, and the while loop below emits
					// one burst per 30 frames owed, so a long step can trigger several.
					m_emit_frame -= elapsed_frame;
					if( m_emit_frame <= 0 ) {
						var emit_pos = m_plug.transform.position;

						while( m_emit_frame <= 0 ) {
							var frame = elapsed_frame_plug;
							var frame_per = frame / m_plug.frame_num;
							int lim = 10;
							// elapsed is how late this burst is. Example: m_emit_frame 5 and
							// elapsed_frame 12 give -7, so the burst is 7 frames late and
							// m_emit_frame ends at 23.
							var elapsed = -m_emit_frame;
							for( int i0 = 0; i0 < lim; i0++ ) {
								var rand1 = m_rand.GetFloatSymmetry( 15.0f );
								var p_life = 30.0f + 15.0f + rand1;
								// A particle whose life is shorter than the lateness would already
								// be dead, so it is never placed; with rand1 = 0 the life is 45
								// frames.
								if( elapsed > p_life ) {
									continue;
								}

								Ptcl o_p = null;

								int _x0 = m_find_x;
								int _y0 = m_find_y;
								int limh0 = 16;
								// Scans from the cursor m_find_x/m_find_y for a slot whose frame
								// is float.MaxValue; setting limh0 to 0 ends the outer loop once
								// one is found.
								for( int _i0 = 0; _i0 < limh0; _i0++ ) {
									var o_b = m_blocks[ _y0 ];

									for( int _x1 = _x0; _x1 < o_b.ptcls.Length; _x1++ ) {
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
									if( ++_y0 >= 1 ) {
										_y0 = 0;
									}
								}
								m_find_x = _x0;
								m_find_y = _y0;

								// When every slot is taken the particle is dropped, though its
								// random draws are already spent.
								if( o_p == null ) {
									continue;
								}

								o_p.life = p_life;
								// A negative frame marks a newborn particle; its first step in
								// UpdateMove_delta turns it into +elapsed, so it starts aged by
								// the lateness.
								o_p.frame = -elapsed;

								o_p.init_pos = emit_pos;
								var rand2 = m_rand.GetFloatSymmetry( 1.5f + 0.25f );
								// pos is an offset that UpdateMove_delta rotates and places around
								// the transform position, spread along x with small y jitter.
								o_p.pos.x = rand2;
								var rand3 = m_rand.GetFloatSymmetry( 0.1f );
								o_p.pos.y = rand3;
								o_p.pos.z = 0;

								var rand4 = m_rand.GetFloatSymmetry( 6.283185f );
								rymUtil.QuaternionZXY( out o_p.rot, rand4, 0, 0 );

								// Speed starts straight up along y and is then tilted by three
								// random angles drawn with π/6.
								o_p.speed.x = 0;
								o_p.speed.y = 1;
								o_p.speed.z = 0;

								var rand5 = m_rand.GetFloatSymmetry( 0.523599f );
								var rand6 = m_rand.GetFloatSymmetry( 0.523599f );
								var rand7 = m_rand.GetFloatSymmetry( 0.523599f );
								rymUtil.RotateZXY( ref o_p.speed, rand5, rand6, rand7 );

								var rand8 = m_rand.GetFloatSymmetry( 0.125f );
								var rand9 = m_rand.GetFloatSymmetry( 0.125f );
								var sc0 = 0.75f + rand8;
								var sc1 = 0.75f + rand9;
								o_p.scale_x = sc0;
								o_p.scale_y = sc1;

								// Bits 16 and 17 of unique later decide whether U and V are
								// mirrored.
								var u0 = m_rand.GetUIntMax();
								o_p.unique = u0;

								var rand10 = m_rand.GetFloatSymmetry( 0.2f );
								// w0/w1 are the start and end x size multipliers and w2/w3 the y
								// ones; sharing rand10 keeps both axes growing together.
								o_p.w0 = 1.0f;
								o_p.w1 = 1.2f + rand10;
								o_p.w2 = 1.0f;
								o_p.w3 = 1.2f + rand10;
								o_p.w4 = 1.0f;
								o_p.w5 = 1.0f + rand10;
							}

							m_emit_frame += 30.0f;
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
			var rgb2 = m_plug.real_color;
			var rgb = new Color();
			m_update_color = true;
			var tmp_rot = new Quaternion();
			var tmp_scale = new Vector3( 1, 1, 1 );

			var l_uvs = m_uvs;
			var l_colors = m_colors;

			Block[] l_blocks = m_blocks;
			// A null entry ends the walk, and blocks with no live slots are skipped.
			foreach( var o_B in l_blocks ) {
				if( o_B == null ) {
					break;
				}
				if( o_B.use_count <= 0 ) {
					continue;
				}

				// Local countdown of live slots, so the slot loop stops once all of them have been
				// handled.
				int use_count = o_B.use_count;

				for( int i3 = 15; i3 >= 0; i3-- ) {
					Ptcl o_p = ( Ptcl )o_B.ptcls[ i3 ];

					if( o_p.frame == 3.402823E+38f ) {
						continue;
					}

					// Each slot owns four consecutive vertices starting at idx_top + 4 * slot.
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
								diff = -o_p.frame;
								o_p.frame = diff;
							}

							// Expired: its quad is cleared, the slot is marked free and both live
							// counters drop.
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
								// Position advances speed * 0.01 per frame, so a unit speed covers
								// 0.45 units over a 45-frame life.
								diff *= 0.01f;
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
					float mul3_y;
					{
						var _lerp = lerp;
						// Growth follows lerp squared: with rand10 = 0 and lerp 0.5 the x
						// multiplier is 1 + 0.2 * 0.25 = 1.05.
						_lerp *= _lerp;
						mul3 = o_p.w0 + ( o_p.w1 - o_p.w0 ) * _lerp;
						mul3_x = o_p.w2 + ( o_p.w3 - o_p.w2 ) * _lerp;
						mul3_y = o_p.w4 + ( o_p.w5 - o_p.w4 ) * _lerp;
					}
					tmp_scale.x = o_p.scale_x * mul3;
					tmp_scale.y = o_p.scale_y * mul3_x;

					// color
					{
						float r1 = 1.0f, r2 = 1.0f, r3 = 1.0f;
						{
							var _lerp = lerp;
							// Three-stage ramp whose segments meet at lerp 0.25 and 0.5: green and
							// blue fall first, then red drops to about 0.25, then all three fade
							// to 0. Example: lerp 0.375 gives r 0.626, g 0.378, b 0.126.
							if( _lerp < ( 0.25f ) ) {
								_lerp *= 1.0f / ( 0.25f );
								// 0 - 0.25
								r2 = 1.0f - 0.497065f * _lerp;
								r3 = 1.0f - _lerp;
							} else
							if( _lerp < ( 0.25f + 0.25f ) ) {
								_lerp = ( _lerp - ( 0.25f ) ) * ( 1.0f / ( 0.25f ) );
								r1 = 1.0f - 0.747554f * _lerp;
								r2 = 0.502935f - 0.250489f * _lerp;
								r3 = 0.252446f * _lerp;
							} else {
								_lerp = ( _lerp - ( 0.25f + 0.25f ) ) * ( 1.0f / ( 0.50f ) );
								r1 = 0.252446f - 0.252446f * _lerp;
								r2 = 0.252446f - 0.252446f * _lerp;
								r3 = 0.252446f - 0.252446f * _lerp;
							}
						}
						rgb.r = rgb2.r * r1;
						rgb.g = rgb2.g * r2;
						rgb.b = rgb2.b * r3;
						{
							var _lerp = lerp;
							// Alpha holds full until lerp 0.25, then falls as 1 - t² with t =
							// (lerp - 0.25) * 4/3, reaching 0 at death; lerp 0.625 gives 0.75.
							if( _lerp < ( 0.25f ) ) {
								_lerp *= 4.0f;
								rgb.a = rgb2.a * Mathf.Lerp( 1.0f, 1.0f, _lerp );
							} else {
								_lerp = ( _lerp - ( 0.25f ) ) * ( 1.3333333f );
								_lerp = 1.0f - ( _lerp * _lerp );
								rgb.a = rgb2.a * _lerp;
							}
						}
					}
					var u0 = o_p.unique;

					// A clear bit swaps the 0 and 1 ends, mirroring the texture on that axis.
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

					if( f_trs ) {
						pos_rot.x = o_p.pos.x * scale.x;
						pos_rot.y = o_p.pos.y * scale.y;
						pos_rot.z = o_p.pos.z * scale.z;
					} else {
						pos_rot = o_p.pos;
					}
					mat.GetRotate( out pos_rot, ref pos_rot );
					// pos is added here and removed again after Rot2VecBB, so SetVtxPos receives
					// the rotated offset relative to pos.
					pos_rot.x = pos_rot.x + pos.x;
					pos_rot.y = pos_rot.y + pos.y;
					pos_rot.z = pos_rot.z + pos.z;
					Rot2VecBB( out vec_x, out vec_y, ref tmp_rot );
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

					SetVtxColor(
						l_colors,
						top_idx2,
						ref rgb
					);

					if( --use_count == 0 ) {
						break;
					}
				} // roop block (x16)
			} // roop block
		} // UpdateMove_delta()

		/// <summary>
		/// frame starts at float.MaxValue, so a new slot is free, and the w fields are the size
		/// curve endpoints set at emission.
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
			public float w0;
			public float w1;

			public float w2;
			public float w3;

			public float w4;
			public float w5;
		}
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
		Block[] m_blocks = new Block[1];
	}
}
