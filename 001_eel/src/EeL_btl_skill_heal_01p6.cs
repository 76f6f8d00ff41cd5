/*
 * Drives a streak layer of the heal effect. Every 2 frames a timer spawns a particle with random
 * orientation and a base height well above its width into a 16-slot pool, with spawns capped at 8
 * through m_emit_count. Each frame Proc ages live particles, frees them after 30 frames and
 * rebuilds their quads, growing them, shifting them along their height axis and fading their color
 * from pale cyan through blue to black. Particle orientation is combined with the effect rotation
 * and turned into quad axes by Rot2VecBBY, which is also given the quad's world position.
 * DISABLE_FRAME marks a free slot and a negative frame marks a late spawn that Proc converts into
 * an age.
 */
namespace eel {
	class EeL_btl_skill_heal_01p6 : rhyme.rymFXParticle2Base {
		public EeL_btl_skill_heal_01p6() : base( 6 ) {
		}
		private Block[] m_blocks = new Block[1];
		public override void Init() {
			m_max_ptcl_num = 15;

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
		/// Holds age, base orientation, base size and random bits; the offset pos is zero at spawn.
		/// </summary>
		class Ptcl {
			public float frame = rhyme.rymFunc.DISABLE_FRAME;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			public UnityEngine.Quaternion rot;
			public float scale_x;
			public float scale_y;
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
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= ( 0.0f ) ) {
					UnityEngine.Vector3 plug_pos = m_plug.transform.position;
					// Timer example: from 1 with a 4-frame step it becomes -3, spawning at
					// lateness 3 and 1 before ending at 1.
					for( ; m_emit_frame <= ( 0.0f ); m_emit_frame += ( 2.0f ) ) {
						float t2 = t;
						float a = t2 / m_plug.frame_num;
						float elapsed_frame_emit_after = (-m_emit_frame);
						// Spawns later than 30 frames are skipped; once m_emit_count reaches 8 the
						// loop keeps draining the timer without spawning.
						if( elapsed_frame_emit_after <= ( 30.0f ) && m_emit_count < 8 ) {
							m_emit_count += 1;
							/*Ｆ*/ {
								Ptcl ptcl = null;
								int find_xx = m_find_x;
								int find_yy = m_find_y;
								{
									// The count was raised before this search, so a spawn dropped
									// for lack of a free slot still counts toward the 8.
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
								if( ptcl == null ) {
									continue;
								}
								ptcl.frame = (-elapsed_frame_emit_after);
								ptcl.init_pos = plug_pos;
								ptcl.pos.x = 0.0f;
								ptcl.pos.y = 0.0f;
								ptcl.pos.z = 0.0f;
								/*Ｆ*/ {
									// Two random angles bounded by 2π set the base orientation
									// through QuaternionZXY.
									float wz = m_rand.GetFloatSymmetry( 6.283185f );
									float wy = m_rand.GetFloatSymmetry( 6.283185f );
									rhyme.rymUtil.QuaternionZXY( out ptcl.rot, wy, wz, 0.0f );
								}
								/*ｓｃ*/ {
									/*ｘ*/ {
										// Width base 0.4 and height base 2, each varied through
										// GetFloatSymmetry with bounds 0.2 and 1.0.
										float __scale_sym = ( 0.4f ) + m_rand.GetFloatSymmetry( ( 0.2f ) );
										ptcl.scale_x = __scale_sym;
									}
									/*ｙ*/ {
										float __scale_sym = ( 2.0f ) + m_rand.GetFloatSymmetry( ( 1.0f ) );
										ptcl.scale_y = __scale_sym;
									}
								}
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
			UnityEngine.Quaternion rot_work; rot_work = new UnityEngine.Quaternion();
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
								if( ptcl.frame >= 0.0f ) {
									t = elapsed_frame;
									ptcl.frame += t;
								} else {
									t = -ptcl.frame;
									ptcl.frame = t;
								}
								// After 30 frames the quad is cleared and the slot and both
								// counters released.
								if( ptcl.frame > ( 30.0f ) ) {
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
								// 0.033333 is about 1/30; age 15 gives t_rate 0.5.
								t_rate = ( t_rate * 0.033333f );
							} else {
								t = t_rate = ptcl.frame;
								t_rate = ( t_rate * 0.033333f );
							}
							// Start from the stored orientation; the effect rotation is multiplied
							// in after the offset has been rotated.
							rot_work = ptcl.rot;
							/*Ｓ*/ {
								float r = t_rate;
								// Growth follows t_rate squared: width factor 0.2 to 1 and height
								// factor 0.5 to 2; t_rate 0.5 gives r 0.25, width 0.4, height
								// 0.875.
								r = ( r * r );
								float w = (0.2f) + (0.8f) * r;
								float h = (0.5f) + (1.5f) * r;
								scl_blk.x = ptcl.scale_x * w;
								scl_blk.y = ptcl.scale_y * h;
							}
							/*Ｃ*/ {
								float a = t_rate;
								float r, g, b;
								// RGB rises to (0.502935, 1, 1) by t_rate 0.2, moves to (0,
								// 0.252446, 1) by 0.5, then green and blue fade to zero at 1, all
								// scaled by the plug color.
								if( a < 0.2f ) {
									a = (a*5.0f);
									r = ( (0.502935f)*(a) );
									g = ( (a) );
									b = ( (a) );
								} else if( a < 0.5f ) {
									a = (a-0.2f)*3.333333f;
									r = ( (0.502935f)+(-0.502935f)*a );
									g = ( (1.0f)+(-0.747554f)*a );
									b = ( (1.0f) );
								} else {
									a = (a-0.5f)*2.0f;
									r = ( (0.0f)+(0.0f)*a );
									g = ( (0.252446f)+(-0.252446f)*a );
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
								// V always runs 0 to 1, so only the horizontal flip varies per
								// particle.
								uv_a.y = uv_0.y;
								uv_b.y = uv_1.y;
							}
							if (b_udate_trs) {
								pos.x = ptcl.pos.x * fx_scl.x;
								pos.y = ptcl.pos.y * fx_scl.y;
								pos.z = ptcl.pos.z * fx_scl.z;
							} else {
								pos = ptcl.pos;
							}
							rot_mat.GetRotate( out pos, ref pos );
							rhyme.rymUtil.QuaternionMul( ref rot_work, ref rot );
							pos.x += fx_pos.x;
							pos.y += fx_pos.y;
							pos.z += fx_pos.z;
							// Rot2VecBBY receives the position with the effect position added, so
							// it sees the quad's world placement; the offset is removed again
							// afterward.
							Rot2VecBBY( out view_vec_b, out view_vec_c, ref rot_work, ref pos );
							pos.x -= fx_pos.x;
							pos.y -= fx_pos.y;
							pos.z -= fx_pos.z;
							float sz = scl_blk.x * fx_scl.x;
							float sh = scl_blk.y * fx_scl.y;
							// Moves the quad center along its unscaled height axis by 0.8 times
							// the height scale before that axis is scaled; a height scale of 2
							// shifts it 1.6 axis lengths.
							pos.x += view_vec_c.x * ( (0.8f)*sh );
							pos.y += view_vec_c.y * ( (0.8f)*sh );
							pos.z += view_vec_c.z * ( (0.8f)*sh );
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
