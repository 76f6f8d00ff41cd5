/*
 * Drives three blocks, 48 slots in all, of billboard particles. Up to three spawn every two frames
 * inside a flattened ellipsoid, move outward while slowing to a stop, shrink and regrow, and fade
 * in and out. Update calls E, which spawns particles and then calls P, and then commits m_verts
 * and m_uvs to m_mesh. Slots are claimed by scanning from the m_find_x/m_find_y cursor and are
 * free while their frame equals float.MaxValue. P ages, frees and redraws the slots on each call
 * and keeps use_count and m_active_num in step.
 */
namespace eel {
	using rhyme;
	using UnityEngine;
	
	///////////////////////////////////////////////////////////////////////////////
	//
	// fuwafuwa
	//
	///////////////////////////////////////////////////////////////////////////////
	class EeL_btl_crumble02_km01_a04p1 : rymFXParticle2Base {
		public EeL_btl_crumble02_km01_a04p1() : base( 1 ) {}
		public override void Init() {
			m_max_ptcl_num = 45;

			const int vnum = 48;
			{
				var uvs = new Vector2[] {
					new Vector2( 0.000000f, 0.000000f ),
					new Vector2( 0.000000f, 0.000000f ),
					new Vector2( 0.000000f, 0.000000f ),
					new Vector2( 0.000000f, 0.000000f ),
				};
				// The starting tint is grey with slightly less blue, multiplied by the plug's
				// real_color.
				base.InitMesh( vnum, new Color( 0.502935f, 0.502935f, 0.491194f, 1.000000f )*m_plug.real_color, uvs );
			}
			// Three blocks at 64-vertex strides start at vertices 0, 64 and 128.
			int total_idx = 0;
			for( int i  = 0; i < 3; i++ ) {
				m_blocks[ i ] = new Block( total_idx );
				total_idx += 16*4;
			}
		}

		public override void Update( Camera camera, float elapsed_frame ) {

			{
				this.E( elapsed_frame, m_fx.GetCurFrame(), true );
			}

			// 値だけ更新されていてコミットされていなかったら更新する
			{
				m_mesh.vertices = m_verts;
				m_mesh.uv       = m_uvs;
			}
		}

		void E( float elapsed_frame, float cur_frame, bool enable_skip ) {
			var frame = cur_frame - m_plug.start;
			var enable = m_plug.IsEnable( cur_frame );

			// 発生処理
			if( enable && CanEmit() ) {
				// m_emit_frame counts down by the elapsed frames; each pass of the loop below pays
				// back 2.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ) {
					// あとからエミッタを移動しても、反映されるようにあえて毎回引く
					var e_pos = m_plug.transform.position;
					// Each pass is one emission tick. Every spawn in the tick shares the same
					// overdue count b1, so the three particles start at the same age.
					while( m_emit_frame <= 0 ) {

						var this_frame = frame;
						var death_rate = this_frame/m_plug.frame_num;

						// 一回数分ループしているの
#pragma warning disable
						int e;
#pragma warning restore
						// Up to three spawn attempts are made per tick.
						e = 3;
						
						// B1・m_emit_fを負にして残りフレーム数とする
						var b1 = -m_emit_frame;

						// 一回数分
						for( ; e > 0; e-- ) {
							// 発生時間は 45.000000±15.000000;
							var ptcl_frame = 45.000000f + m_rand.GetFloatSymmetry( 15.000000f );
							// 使用フレームになっている
							if( b1 <= ptcl_frame ) {
								// The search walks at most 48 slots from the cursor, wrapping
								// work_y after the third block, and takes the first free slot.
								// When none is free, this attempt is skipped and the next one
								// tries again.
								Ptcl ptcl = null;
								int work_x = m_find_x;
								int work_y = m_find_y;
								int ee = 48;
								while( ee > 0 ) {
									Block block = m_blocks[ work_y ];
									while( work_x < 16 ) {
										if( block.ptcls[ work_x ].frame == float.MaxValue ) {
											ptcl = block.ptcls[ work_x ];
											block.use_count++;
											m_active_num++;
											m_find_x = work_x + 1;
											m_find_y = work_y;
											ee = 0;
											break;
										}
										++work_x;
										--ee;
									}
									work_x = 0;
									if( ++work_y >= ( 3 ) ) work_y = 0;
								}
								m_find_x = work_x;
								m_find_y = work_y;
								if( ptcl == null ) continue;

								ptcl.life  = ptcl_frame;
								// A negative frame marks the spawn as b1 frames overdue, and P
								// converts it into an age on its first pass.
								ptcl.frame = -b1;
								ptcl.init_pos = e_pos;

								// 初期位置、それの原点が発生地点。
								{
									float sin, cos;
									// The spawn point lies on an ellipse 0.1 wide and 0.75 tall,
									// with its radius factor xxx taken as the square root of a
									// random value.
									rymSinCos.Get( m_rand.GetFloat( Mathf.PI ), out sin, out cos );

									var xxx = rymUtil.FastSqrt( m_rand.GetFloat() );
									ptcl.pos.x = 0.100000f*xxx*sin;
									ptcl.pos.y = 0.750000f*xxx*cos;

									// 高さ初期位置入れてるケド。
									{
										// The radius factor becomes an angle, so height shrinks
										// towards the rim: radius 0 gives sqrt(cos 0) = 1, so z
										// reaches ±4, and radius 1 gives sqrt(cos(π/2)) = 0.
										xxx *= 0.5f*Mathf.PI;

										float sinz, cosz;
										rymSinCos.Get( xxx, out sinz, out cosz );
										xxx = m_rand.GetFloatSymmetry();

										// Folding a random s to ±(1 - s²) keeps its sign but
										// pushes the magnitude towards 1: s = 0.5 gives 0.75, and
										// s = -0.5 gives -0.75.
										if( xxx >= 0 ) xxx = 1f - xxx*xxx;
										else xxx = -1f + xxx*xxx;
										ptcl.pos.z = 4.000000f*xxx*rymUtil.FastSqrt( cosz );
									}
								}

								// 初期回転
								var rotz = ( m_rand.GetFloatSymmetry( Mathf.PI*1.5f ) + Mathf.PI/2 );
								// The roll is π/2 ± 1.5π about Z only.
								rymUtil.QuaternionZXY( out ptcl.rot, rotz, 0.000000f, 0.000000f );

								// 速度
								ptcl.speed = ptcl.pos;
								// The direction points from the emitter out through the spawn
								// point, then is jittered by up to ±30° about each axis.
								ptcl.speed.Normalize();
								rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( 30f*Mathf.Deg2Rad ), m_rand.GetFloatSymmetry( 30f*Mathf.Deg2Rad ), m_rand.GetFloatSymmetry( 30f*Mathf.Deg2Rad ) );

								{
									float xxx1_0;
									float xxx1_1;

									// One shared random offset keeps width and height equal, at
									// 2±0.25.
									var xxx = m_rand.GetFloatSymmetry( 0.250000f );
									xxx1_0 = 2.000000f + xxx;
									xxx1_1 = 2.000000f + xxx;

									ptcl.scale_x = xxx1_0;
									ptcl.scale_y = xxx1_1;
								}

								// Bits 16 and 17 later choose mirrored U and V.
								ptcl.unique = m_rand.GetUIntMax();
							}
						}
						// The tick is paid back after all three attempts, whether or not any slot
						// was found.
						m_emit_frame += 2f;
					}
				}
			}

			// 更新
			{
				this.P( elapsed_frame );
			}
		}
		void P( float elapsed_frame ) {

			Vector3 emit_pos;
			Vector3 emit_offset;
			Vector3 emit_scale;
			Vector3 rot_bb_dir;
			Vector3 rot_bb_up;
			Quaternion emit_rot;
			rymMatrix3x3	mtx;
			bool no_scale_rot;
			no_scale_rot = GetTRS( out emit_offset, out emit_rot, out emit_scale, out mtx, out emit_pos, out rot_bb_dir, out rot_bb_up );

			// Without positive elapsed time, particles keep their age and position and are only
			// redrawn.
			var enable_frame = elapsed_frame > 0f;
			Vector2 uvu_left, uvu_right, uvu, uvs;

			uvu_left.x = 0.000000f;
			uvu_left.y = 0.000000f;

			uvu_right.x = 1.000000f;
			uvu_right.y = 1.000000f;

			Color color;
			Color color_a;
			Quaternion rot;
			Vector3 scale = new Vector3( 1, 1, 1 );
			Vector2[] ulvs = m_uvs;
			Color[] col = m_colors;

			// わざと公開にしている
			m_update_color = true;

			color.r = m_plug.real_color.r * 0.502935f;
			color.g = m_plug.real_color.g * 0.502935f;
			color.b = m_plug.real_color.b * 0.491194f;
			color.a = m_plug.real_color.a;

			// m_update_color is set true just above, so this is true here and each vertex gets the
			// full colour with the faded alpha.
			var update_color_vtx = m_plug.update_color | m_update_color;


			foreach( var block in m_blocks ) {
				// The walk stops at the first null block. count ends the slot scan once every live
				// particle in the block has been seen.
				if( block == null ) break;

				if( block.use_count > 0 ) {
					var count = block.use_count;
					var vi = 16;
					while( --vi >= 0 ) {
						var ptcl = block.ptcls[ vi ];
						if( ptcl.frame == float.MaxValue ) continue;

						// Four vertices per slot: slot 3 of the second block starts at 64 + 12 =
						// 76.
						var vidx = block.idx_top + ( vi << 2 );
						float rate;
						float frame;
						if( enable_frame ) {
							float add_frame;
							{
								if( ptcl.frame >= 0 ) {
									add_frame = elapsed_frame;
									ptcl.frame += add_frame;
								} else {
									add_frame = -ptcl.frame;
									ptcl.frame = add_frame;
								}
							}

							// A particle older than its life has its quad cleared and its slot
							// freed for E.
							if( ptcl.frame > ptcl.life ) {
								base.ClearVtx( vidx );
								ptcl.frame = float.MaxValue;
								block.use_count--;
								m_active_num--;
								if( --count == 0 ) break;
								continue;
							}

							{
								frame = ptcl.frame;
								rate  = frame/ptcl.life;
								float xzzx;
								{
									{
										var xxx = rate;
										// -r(r-2) = 2r - r², so speed is 0.04·(1-r)²: 0.04 at
										// birth, 0.01 at half life and 0 at death.
										xxx = -xxx*( xxx - 2 );
										xzzx = 0.040000f + -0.040000f*xxx;
									}

									float spd = xzzx*add_frame;
									ptcl.pos.x += ptcl.speed.x*spd;
									ptcl.pos.y += ptcl.speed.y*spd;
									ptcl.pos.z += ptcl.speed.z*spd;
								}
							}
						} else {
							frame = ptcl.frame;
							rate = frame/ptcl.life;
						}

						rot = ptcl.rot;
						{
							float scale_x, scale_y;
							{
								var xxx = rate;

								// Size shrinks from 1 to 0.5 over the first tenth of life, then
								// grows back to 1 by death. Rate 0.05 and rate 0.55 both give
								// 0.75.
								if( xxx < 0.100000f ) {
									xxx *= 1f/0.100000f;
									scale_x = 1.000000f + -0.500000f*xxx;
									scale_y = 1.000000f + -0.500000f*xxx;
								} else {
									xxx = (xxx - 0.100000f)/(1f - 0.100000f);
									scale_x = 0.500000f + 0.500000f*xxx;
									scale_y = 0.500000f + 0.500000f*xxx;
								}
							}
							scale.x = ptcl.scale_x*scale_x;
							scale.y = ptcl.scale_y*scale_y;

							{
								var xxx = rate;
								float alpha;
								// Alpha rises linearly to 1 over the first 20% of life and falls
								// to 0 at death. Rate 0.6 gives (0.6-0.2)/0.8 = 0.5, so alpha is
								// 0.5.
								if( xxx < 0.200000f ) {
									xxx *= 1f/0.200000f;
									alpha = xxx;
								} else {
									xxx = (xxx - 0.200000f)/(1f - 0.200000f);
									alpha = 1f - xxx;
								}

								color_a = color;
								color_a.a = color.a*alpha;
							}
						}
						// Bit 16 swaps the U ends and bit 17 swaps the V ends of the quad's
						// texture.
						if( (ptcl.unique & 0x00010000) == 0 ) {
							uvu.x = uvu_right.x;
							uvs.x = uvu_left.x;
						} else {
							uvu.x = uvu_left.x;
							uvs.x = uvu_right.x;
						}
						if( (ptcl.unique & 0x00020000) == 0 ) {
							uvu.y = uvu_right.y;
							uvs.y = uvu_left.y;
						} else {
							uvu.y = uvu_left.y;
							uvs.y = uvu_right.y;
						}
						// The local position is scaled by the emitter when GetTRS asks for it,
						// then rotated into the emitter's orientation. This emitter has no drift
						// or acceleration terms.
						if( no_scale_rot ) {
							emit_pos.x = ptcl.pos.x*emit_scale.x;
							emit_pos.y = ptcl.pos.y*emit_scale.y;
							emit_pos.z = ptcl.pos.z*emit_scale.z;
						} else {
							emit_pos = ptcl.pos;
						}
						// 角度計算
						mtx.GetRotate( out emit_pos, ref emit_pos );
						emit_pos.x += emit_offset.x;
						emit_pos.y += emit_offset.y;
						emit_pos.z += emit_offset.z;

						// The billboard side and up vectors come from the particle's fixed Z roll.
						Rot2VecBB( out rot_bb_dir, out rot_bb_up, ref rot );

						// The offset added above is removed again before the vertex is written.
						emit_pos.x -= emit_offset.x;
						emit_pos.y -= emit_offset.y;
						emit_pos.z -= emit_offset.z;

						// The side and up vectors are stretched to the animated width and height
						// times the emitter scale.
						var x = scale.x*emit_scale.x;
						var y = scale.y*emit_scale.y;

						rot_bb_dir.x *= x;
						rot_bb_dir.y *= x;
						rot_bb_dir.z *= x;

						rot_bb_up.x *= y;
						rot_bb_up.y *= y;
						rot_bb_up.z *= y;

						SetVtxPos( vidx, ref emit_pos, ref rot_bb_dir, ref rot_bb_up );
						SetVtxUV( ulvs, vidx, ref uvu, ref uvs );


						// SetVtxColor writes the whole faded colour, while SetVtxAlpha receives
						// only the faded copy for its alpha.
						if( update_color_vtx ) {
							 SetVtxColor(col, vidx, ref color_a );
						} else {
							SetVtxAlpha( col, vidx, ref color_a );
						}

						// Stops scanning once all of this block's live particles have been
						// handled.
						if( --count == 0 ) break;
					}
				}
			}
		}
		/// <summary>
		/// Holds the three blocks that Init creates.
		/// </summary>
		Block[] m_blocks = new Block[ 3 ];
#pragma warning disable
		/// <summary>
		/// frame is the age, negative while overdue and float.MaxValue while free. Unlike the
		/// single-block emitter, there are no fv0 or fv1 fields.
		/// </summary>
		class Ptcl {
			public float frame =  float.MaxValue;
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
		/// A Block holds 16 slots. idx_top is the first vertex of slot 0, and use_count is the
		/// number of claimed slots.
		/// </summary>
		class Block {
			public int	use_count;
			public int	idx_top;
			public Ptcl[] ptcls = new Ptcl[ 16 ];
			public Block( int idx ) {
				idx_top = idx;
				for( int i = 0; i < 16; i++ ) {
					ptcls[ i ] = new Ptcl();
				}
			}
		}
	}
}
