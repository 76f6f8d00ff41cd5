/*
 * Runs a pool of up to 16 streak particles that spawn on a ring of radius 0.75 around the plug
 * position and fly outward for 10 frames. The public Update advances the effect, then copies the
 * vertex and UV arrays into the mesh. The private Update emits one particle per elapsed frame into
 * a free slot. _Update then ages, moves, scales and colours each live particle. Each one is drawn
 * as a quad stretched along its screen-space direction of travel.
 */
using rhyme;

namespace eel {
	internal class EeL_btl_team_start_01p5 : rymFXParticle2Base {
		/// <summary>
		/// frame is the age in frames. float.MaxValue marks a free slot, and a negative value marks
		/// a particle just emitted that still owes a catch-up step. A float.MaxValue in prev_pos.x
		/// or move_dir.x means that value is not yet known.
		/// </summary>
		private class Ptcl {
			public float frame = float.MaxValue;
			public UnityEngine.Vector3 pos, init_pos, speed;
			public float scale_x, scale_y ;
			public uint unique;
			public UnityEngine.Vector3 prev_pos, move_dir;
		}

		/// <summary>
		/// A fixed 16-slot pool where use_count counts live slots. Slot i writes the four vertices
		/// starting at idx_top + i*4.
		/// </summary>
		private class Block {
			public int use_count ;
			public Ptcl[] ptcls ;
			public int idx_top ;
			public Block(int idx) {
				idx_top = idx ;
				ptcls = new Ptcl[16] ;
				for( int i=0; i<16; i++ ) {
					ptcls[i] = new Ptcl() ;
				}
			}
		}

		private Block[] m_blocks = new Block[1] ;

		public EeL_btl_team_start_01p5() : base(9) {
		}

		public override void Init() {
			m_max_ptcl_num = 10 * 1 ;
			UnityEngine.Vector2[] uv_move = new UnityEngine.Vector2[4] ;
			base.InitMesh( 16, UnityEngine.Color.white * m_plug.real_color, uv_move ) ;
			for( int i=0; i<1; i++ ) {
				m_blocks[i] = new Block(i*64) ;
			}
		}

		public override void Update(UnityEngine.Camera camera, float elapsed_frame) {
			Update( elapsed_frame, m_fx.GetCurFrame(), true ) ;
			m_mesh.vertices = m_verts ;
			m_mesh.uv = m_uvs ;
		}

		// 粒
		private void Update( float elapsed_frame, float cur_frame, bool enable_skip ) {
			float eff_frame_cur = cur_frame - base.m_plug.start ;
			bool plug_en = m_plug.IsEnable(cur_frame) ;
			if( plug_en && base.CanEmit() ) {
				// emit
				m_emit_frame -= elapsed_frame ;
				if( m_emit_frame <= 0 ) {
					UnityEngine.Vector3 plug_pos = m_plug.transform.position ;
					// Emits one particle per whole frame of accumulated time. dt is how many
					// frames ago within this step the birth falls. For example, with elapsed_frame
					// 2.5 from zero, births get dt 2.5, 1.5 and 0.5. A dt over 10 would already
					// exceed the lifetime, so that birth is skipped.
					for( ; m_emit_frame <= 0; m_emit_frame++ ) {
						float time = eff_frame_cur ;
						float timer = time / m_plug.frame_num ;
						float dt = -m_emit_frame ;
						if( dt <= 10 ) {
							Ptcl new_p = null ;
							{
								// find
								int tx = m_find_x ;
								int ty = m_find_y ;
								// This bounds the scan to 16 slot checks. With a full pool the
								// search ends with new_p still null, and that emission is dropped.
								int total_blocks = 16 ;
								while( total_blocks > 0 ) {
									Block blk = m_blocks[ty] ;
									while( tx < 16 ) {
										if( blk.ptcls[tx].frame == float.MaxValue ) {
											new_p = blk.ptcls[tx] ;
											blk.use_count ++ ;
											// 最後の発見位置から
											m_active_num ++ ;
											m_find_x = ( tx + 1 ) ;
											m_find_y = ty ;
											total_blocks = 0 ;
											break ;
										}
										tx ++ ;
										total_blocks -- ;
									}
									// 次のブロック
									tx = 0 ;
									if( ++ty >= 1 ) ty = 0 ;
								}
								// end of find
								m_find_x = tx ;
								m_find_y = ty ;
							}
							if( new_p == null ) continue ;
							// A negative frame makes _Update advance this particle by dt instead
							// of elapsed_frame on its first pass.
							new_p.frame = -dt ;
							new_p.init_pos = plug_pos ;
							// The random angle places the particle on a circle in XY. Its
							// normalized position becomes the velocity, so it moves outward one
							// unit per frame.
							float rand =  m_rand.GetFloat(6.283185f) ;
							new_p.pos.x = rymSinCos.Sin(rand) * 0.75f ;
							new_p.pos.y = rymSinCos.Cos(rand) * 0.75f ;
							new_p.pos.z = 0.0f ;
							new_p.speed = new_p.pos ;
							new_p.speed.Normalize() ;
							float scale_x, scale_y ;
							scale_x = 10 + m_rand.GetFloatSymmetry( 2.5f ) ;
							scale_y = 100 + m_rand.GetFloatSymmetry( 50 ) ;
							new_p.scale_x = scale_x ;
							new_p.scale_y = scale_y ;
							new_p.unique = m_rand.GetUIntMax() ;
							// These markers make _Update record a first position before drawing
							// anything.
							new_p.prev_pos.x = float.MaxValue ;
							new_p.move_dir.x = float.MaxValue ;
						}
					}
				}
			}
			_Update( elapsed_frame ) ;
		}

		private void _Update( float elapsed_frame ) {
			UnityEngine.Vector3 offs, scale, V0, V1, V2 ;
			UnityEngine.Quaternion rot ;
			rymMatrix3x3 mtx ;
			bool use_trs = GetTRS( out offs, out rot, out scale, out mtx, out V0, out V1, out V2 ) ;
			// With zero elapsed time the particles are redrawn without aging or moving.
			bool update_data = elapsed_frame > 0 ;
			UnityEngine.Vector2 uv_left = new UnityEngine.Vector2( 0,0 );
			UnityEngine.Vector2 uv_right = new UnityEngine.Vector2( 1,1 );
			UnityEngine.Vector2 UV0 = new UnityEngine.Vector2( ),
				UV1 = new UnityEngine.Vector2( ) ;
			UnityEngine.Color real_color = m_plug.real_color ;
			UnityEngine.Color col = new UnityEngine.Color( ) ;
			m_update_color = true ;
			col.r = real_color.r ;
			UnityEngine.Vector3 scale2 = new UnityEngine.Vector3( 1,1,1 ) ;
			var uv0 = m_uvs ;
			var col0 = m_colors ;
			foreach( Block blk in m_blocks ) {
				if( blk == null ) break ;
				if( blk.use_count <= 0 ) continue ;
				// Counts down the live particles so the slot loop stops after the last one.
				int count = blk.use_count ;
				for( int i=15; i>=0; i-- ) {
					Ptcl ptcl = blk.ptcls[i] ;
					if( ptcl.frame == float.MaxValue ) {
						continue ;
					}
					int vtx_idx = blk.idx_top + ( i << 2 ) ;
					float dt, a, dtt ;
					if( update_data ) {
						if( ptcl.frame >= 0 ) {
							dt =  elapsed_frame ;
							ptcl.frame += dt ;
						} else {
							dt = -ptcl.frame ;
							ptcl.frame = dt ;
						}
						// The lifetime is 10 frames. The slot is freed and its vertices cleared.
						if( ptcl.frame > 10 ) {
							// finish
							base.ClearVtx( vtx_idx ) ;
							ptcl.frame = float.MaxValue ;
							blk.use_count -- ;
							m_active_num -- ;
							if( --count == 0 ) break ;
							continue ;
						}
						dtt = ptcl.frame ;
						// a is the normalized age, running from 0 to 1.
						a = dtt * 0.1f ;
						ptcl.pos.x += ptcl.speed.x * dt ;
						ptcl.pos.y += ptcl.speed.y * dt ;
						ptcl.pos.z += ptcl.speed.z * dt ;
					} else {
						dtt = ptcl.frame ;
						a = dtt * 0.1f ;
					}
					// calc scale
					float s_y = a ;
					s_y *= s_y ;
					float s_x = 0.2f + 0.8f * s_y ;
					s_y = 1 + s_y ;
					scale2.x = ptcl.scale_x * s_x ;
					scale2.y = ptcl.scale_y * s_y ;

					// Green and blue fade linearly and alpha fades quadratically, while red stays
					// at the plug colour. At a = 0.5 the alpha is 0.75 of real_color.a.
					float rgb_s = a ;
					float rg = 1 - rgb_s ;
					float b = 0.502935f + -0.502935f * rgb_s ;
					col.g = real_color.g * rg ;
					col.b = real_color.b * b ;
					float aa = a ;
					aa *= aa ;
					float al = 1 - aa ;
					col.a = real_color.a * al ;

					// Bit 16 of the particle's random value mirrors the texture horizontally.
					if( ( ptcl.unique & 1<<16 ) == 0 ) {
						UV0.x = uv_right.x ;
						UV1.x = uv_left.x ;
					} else {
						UV0.x = uv_left.x ;
						UV1.x = uv_right.x ;
					}

					UV0.y = uv_left.y ;
					UV1.y = uv_right.y ;


					if( use_trs ) {
						V0.x = ptcl.pos.x * scale.x ;
						V0.y = ptcl.pos.y * scale.y ;
						V0.z = ptcl.pos.z * scale.z ;
					} else {
						V0 = ptcl.pos ;
					}

					mtx.GetRotate( out V0, ref V0 ) ;
					V0.x = V0.x + offs.x ;
					V0.y = V0.y + offs.y ;
					V0.z = V0.z + offs.z ;
					// With no earlier position there is no direction yet, so the first pass only
					// stores the position relative to offs.
					if( ptcl.prev_pos.x == float.MaxValue ) {
						ptcl.prev_pos = V0 - offs ;
						if( --count == 0 ) break ;
						continue ;
					}
					V2.x = V0.x - offs.x - ptcl.prev_pos.x ;
					V2.y = V0.y - offs.y - ptcl.prev_pos.y ;
					V2.z = V0.z - offs.z - ptcl.prev_pos.z ;
					// Movements under 0.01 units reuse the last direction. If there is none yet,
					// the particle is not drawn this pass.
					float _d = V2.x*V2.x + V2.y*V2.y + V2.z*V2.z ;
					if( _d > 0.0001f ) {
						_d = 1.0f / UnityEngine.Mathf.Sqrt(_d) ;
						V2.x = V2.x * _d ;
						V2.y = V2.y * _d ;
						V2.z = V2.z * _d ;
						ptcl.move_dir = V2 ;
						ptcl.prev_pos = V0 - offs ;
					} else {
						if( ptcl.move_dir.x != float.MaxValue ) {
							V2 = ptcl.move_dir ;
						} else {
							if( --count == 0 ) break ;
							continue ;
						}
					}

					// The sideways axis is the cross product of the travel direction and the
					// vector to the camera, so the streak turns its face toward the camera.
					if( V2.x == 0 && V2.y == 0 && V2.z == 0 ) {
						V1 = rymFXObject._cam_right ;
					} else {
						float dx = rymFXObject._cam_pos.x - V0.x ;
						float dy = rymFXObject._cam_pos.y - V0.y ;
						float dz = rymFXObject._cam_pos.z - V0.z ;
						V1.x = V2.y * dz - dy * V2.z ;
						V1.y = V2.z * dx - dz * V2.x ;
						V1.z = V2.x * dy - dx * V2.y ;
						V1.Normalize( ) ;
					}
					// V0 returns to offset-relative space and is pushed forward by the length. V1
					// carries the width and V2 the length for SetVtxPos.
					V0.x -= offs.x ;
					V0.y -= offs.y ;
					V0.z -= offs.z ;
					float _x = scale2.x * scale.x ;
					float _y = scale2.y * scale.y ;
					float _z = _y ;
					V0.x += V2.x * _z ;
					V0.y += V2.y * _z ;
					V0.z += V2.z * _z ;
					V1.x *= _x ;
					V1.y *= _x ;
					V1.z *= _x ;
					V2.x *= _y ;
					V2.y *= _y ;
					V2.z *= _y ;

					base.SetVtxPos ( vtx_idx, ref V0, ref V1, ref V2  ) ;

					rymFXParticle2Base.SetVtxUV( uv0, vtx_idx, ref UV0, ref UV1 ) ;
					rymFXParticle2Base.SetVtxColor( col0, vtx_idx, ref col ) ;

					if( --count == 0 ) break ;
				}
			}
		}
	}
}
