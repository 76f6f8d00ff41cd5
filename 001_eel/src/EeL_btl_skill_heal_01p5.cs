/*
 * Drives a single-particle layer of the heal effect. A timer spawns a particle every 10 frames
 * into a 16-slot pool, and each frame Proc ages live particles, frees them after 15 frames and
 * rewrites their quads. Every quad faces the camera through one set of axes built per Proc call
 * from the shared camera rotation, since particles carry no rotation of their own. Each particle
 * shrinks from 6.25 to 1.25 times the base size while its color brightens toward blue and then
 * fades to black. A slot's frame field links spawning and aging: DISABLE_FRAME marks it free, a
 * negative value marks a late spawn awaiting its head start.
 */
namespace eel {
	class EeL_btl_skill_heal_01p5 : rhyme.rymFXParticle2Base {
		public EeL_btl_skill_heal_01p5() : base( 5 ) {
		}
		private Block[] m_blocks = new Block[1];
		public override void Init() {
			m_max_ptcl_num = 1;

			var uvs = new UnityEngine.Vector2[] { new UnityEngine.Vector2(), new UnityEngine.Vector2(), new UnityEngine.Vector2(), new UnityEngine.Vector2() };
			this.InitMesh( 16, new UnityEngine.Color( 1.0f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color, uvs );

			for( int i = 0; i < 1; ++i ) {
				m_blocks[i] = new Block( ( i * 64 ) );
			}
		}
		public override void Update( UnityEngine.Camera camera, float elapsed_frame ) {
			Update( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		/// <summary>
		/// Holds only age, offset and random bits; size and color are derived from age alone.
		/// </summary>
		class Ptcl {
			public float frame = rhyme.rymFunc.DISABLE_FRAME;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			public uint unique;
		}

		class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block( int idx ) {
				idx_top = idx;
				for( int i = 0; i < 16; ++i ) {
					ptcls[i] = new Ptcl();
				}
			}
		}

		private void Update( float elapsed_frame, float cur_frame, bool enable_skip ) {
			float t = cur_frame - m_plug.start;
			bool b_enable = m_plug.IsEnable( cur_frame );

			if( b_enable && CanEmit() ) {
				// Timer example: from 2 with a 15-frame step it becomes -13, spawning at lateness
				// 13 and 3 before ending at 7.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= ( 0.0f ) ) {
					UnityEngine.Vector3 plug_pos = m_plug.transform.position;
					for( ; m_emit_frame <= ( 0.0f ); m_emit_frame += ( 10.0f ) ) {
						float t2 = t;
						float a = t2 / m_plug.frame_num;
						float elapsed_frame_emit_after = (-m_emit_frame);
						// Spawns later than the 15-frame lifetime are skipped but still use up
						// their timer interval.
						if( elapsed_frame_emit_after <= ( 15.0f ) ) {
							/*Ｆ*/ {
								Ptcl ptcl = null;
								int find_xx = m_find_x;
								int find_yy = m_find_y;
								{
									for( int i = 16; i > 0; ) {
										Block blk = m_blocks[find_yy];
										for( ; find_xx < 16; ++find_xx ) {
											if( blk.ptcls[find_xx].frame == rhyme.rymFunc.DISABLE_FRAME ) {
												ptcl = blk.ptcls[find_xx];
												blk.use_count += 1;
												m_active_num += 1;
												m_find_x = (find_xx + 1);
												m_find_y = find_yy;
												i = 0;
												break;
											}
											i -= 1;
										}
										find_xx = 0;
										if( ( find_yy += 1 ) >= ( 1 ) ) {
											find_yy = 0;
										}
									}
								}
								m_find_x = find_xx;
								m_find_y = find_yy;
								// No free slot drops this spawn; the timer still advances by 10.
								if( ptcl == null ) {
									continue;
								}
								// A negative age tells Proc the particle is new; Proc turns it
								// into an age equal to the lateness.
								ptcl.frame = (-elapsed_frame_emit_after);
								ptcl.init_pos = plug_pos;
								ptcl.pos.x = 0.0f;
								ptcl.pos.y = 0.0f;
								ptcl.pos.z = 0.0f;
								ptcl.unique = m_rand.GetUIntMax();
							}
						}
					}
				}
			}
			Proc( elapsed_frame );
		}
		private void Proc( float elapsed_frame ) {
			UnityEngine.Vector3 fx_pos;
			UnityEngine.Vector3 fx_scl;
			UnityEngine.Quaternion rot;
			rhyme.rymMatrix3x3 rot_mat;
			UnityEngine.Vector3 pos;
			UnityEngine.Vector3 view_vec_b;
			UnityEngine.Vector3 view_vec_c;
			bool b_udate_trs = this.GetTRS( out fx_pos, out rot, out fx_scl, out rot_mat, out pos, out view_vec_b, out view_vec_c );

			bool b_update_life = (elapsed_frame > 0.0f);

			UnityEngine.Vector2 uv_0 = new UnityEngine.Vector2( 0.0f, 0.0f );
			UnityEngine.Vector2 uv_1 = new UnityEngine.Vector2( 1.0f, 1.0f );
			UnityEngine.Vector2 uv_a; uv_a = new UnityEngine.Vector2();
			UnityEngine.Vector2 uv_b; uv_b = new UnityEngine.Vector2();

			var color = m_plug.real_color;
			UnityEngine.Color color_final; color_final = new UnityEngine.Color();
			m_update_color = true;
			color_final.a = color.a;
			UnityEngine.Vector3 view_vec_b2 = view_vec_b;
			UnityEngine.Vector3 view_vec_c2 = view_vec_c;
			// Camera rotation times the identity quaternion gives one orientation shared by every
			// quad in this call.
			UnityEngine.Quaternion rot_blk = rhyme.rymFXObject._cam_rot * new UnityEngine.Quaternion( 0.0f, 0.0f, 0.0f, 1.0f );
			// Axes are computed once; the copies in view_vec_b2 and view_vec_c2 survive the
			// per-particle scaling below.
			Rot2Vec( out view_vec_b2, out view_vec_c2, ref rot_blk );
			UnityEngine.Vector3 scl_blk = new UnityEngine.Vector3( 1.0f, 1.0f, 1.0f );

			var uvs = this.m_uvs;
			var colors = this.m_colors;
			foreach( var blk in m_blocks ) {
				if( blk == null ) {
					break;
				}
				if( blk.use_count > 0 ) {
					int use_count = blk.use_count;
					for( int idx = 15; idx >= 0; --idx ) {
						var ptcl = blk.ptcls[idx];
						if( ptcl.frame != rhyme.rymFunc.DISABLE_FRAME ) {
							int idx_vtx = blk.idx_top + ( idx << 2 );
							float t, t_rate;
							if( b_update_life ) {
								// Fresh spawns take their lateness as age; running ones add the
								// step.
								if( ptcl.frame >= 0.0f ) {
									t = elapsed_frame;
									ptcl.frame += t;
								} else {
									t = -ptcl.frame;
									ptcl.frame = t;
								}
								// After 15 frames the quad is cleared and the slot and both
								// counters released.
								if( ptcl.frame > ( 15.0f ) ) {
									ClearVtx( idx_vtx );
									ptcl.frame = rhyme.rymFunc.DISABLE_FRAME;
									blk.use_count -= 1;
									m_active_num -= 1;
									if( ( use_count -= 1 ) == 0 ) {
										break;
									}
									continue;
								}
								t = t_rate = ptcl.frame;
								// 0.066667 is about 1/15, mapping ages 0 to 15 onto t_rate 0 to 1.
								t_rate = ( t_rate * 0.066667f );
							} else {
								t = t_rate = ptcl.frame;
								t_rate = ( t_rate * 0.066667f );
							}
							// Restore the unscaled axes, because the previous particle scaled
							// these in place.
							view_vec_b = view_vec_b2;
							view_vec_c = view_vec_c2;
							/*Ｓ*/ {
								// Size falls linearly from 5 to 1, times 1.25; at t_rate 0.5 that
								// is 3 × 1.25 = 3.75.
								float __scale_sym = ( 5.0f + (-4.0f) * t_rate );
								scl_blk.x = 1.25f * __scale_sym;
								scl_blk.y = 1.25f * __scale_sym;
							}
							/*Ｃ*/ {
								float a = t_rate;
								float r, g, b;
								// Up to t_rate 0.8 each channel grows with the square of progress
								// toward (0.127202, 0.377691, 1), then all fall linearly to zero
								// at 1; t_rate 0.4 gives a = 0.25, so blue is 0.25.
								if( a < 0.8f ) {
									a = (a*1.25f);
									a = ( (a)*(a) );
									r = ( (0.0f)+(0.127202f)*a );
									g = ( (0.0f)+(0.377691f)*a );
									b = ( (a) );
								} else {
									a = (a-0.8f)*5.0f;
									r = ( (0.127202f)+(-0.127202f)*a );
									g = ( (0.377691f)+(-0.377691f)*a );
									b = ( (1.0f)+(-1.0f)*a );
								}
								color_final.r = color.r * r;
								color_final.g = color.g * g;
								color_final.b = color.b * b;
							}
							/*ｕｖ*/ {
								if( ( ptcl.unique & ( 1u << 16 ) ) == 0u ) {
									uv_a.x = uv_1.x;
									uv_b.x = uv_0.x;
								} else {
									uv_a.x = uv_0.x;
									uv_b.x = uv_1.x;
								}
								if( ( ptcl.unique & ( 1u << 17 ) ) == 0u ) {
									uv_a.y = uv_1.y;
									uv_b.y = uv_0.y;
								} else {
									uv_a.y = uv_0.y;
									uv_b.y = uv_1.y;
								}
							}
							if (b_udate_trs) {
								pos.x = ptcl.pos.x * fx_scl.x;
								pos.y = ptcl.pos.y * fx_scl.y;
								pos.z = ptcl.pos.z * fx_scl.z;
							} else {
								pos = ptcl.pos;
							}
							rot_mat.GetRotate( out pos, ref pos );
							pos.x += fx_pos.x;
							pos.y += fx_pos.y;
							pos.z += fx_pos.z;
							pos.x -= fx_pos.x;
							pos.y -= fx_pos.y;
							pos.z -= fx_pos.z;
							// Width and height scale the camera axes by the particle size times
							// the effect's x and y scale.
							float sz = scl_blk.x * fx_scl.x;
							float sh = scl_blk.y * fx_scl.y;
							view_vec_b.x = view_vec_b.x * sz;
							view_vec_b.y = view_vec_b.y * sz;
							view_vec_b.z = view_vec_b.z * sz;
							view_vec_c.x = view_vec_c.x * sh;
							view_vec_c.y = view_vec_c.y * sh;
							view_vec_c.z = view_vec_c.z * sh;
							SetVtxPos( idx_vtx, ref pos, ref view_vec_b, ref view_vec_c );
							rhyme.rymFXParticle2Base.SetVtxUV( uvs, idx_vtx, ref uv_a, ref uv_b );
							rhyme.rymFXParticle2Base.SetVtxColor( colors, idx_vtx, ref color_final );

							if( ( use_count -= 1 ) == 0 ) {
								break;
							}
						}
					}
				}
			}
		}
	}
}
