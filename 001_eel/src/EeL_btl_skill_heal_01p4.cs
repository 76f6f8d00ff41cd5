/*
 * Drives one particle layer of a heal effect. While the plug is enabled and emission is allowed, a
 * timer spawns a particle every 4 frames into a fixed pool of 16 slots. Each frame Proc ages every
 * live particle, frees it after 12 frames and rewrites it as a four-vertex quad. The public Update
 * runs emission and then Proc, then copies the shared vertex and UV arrays into the mesh, so Init
 * must have built the mesh and the block first. A slot's frame field links the two halves:
 * DISABLE_FRAME marks it free, and a negative value marks a late spawn that still needs its head
 * start.
 */
namespace eel {
	class EeL_btl_skill_heal_01p4 : rhyme.rymFXParticle2Base {
		public EeL_btl_skill_heal_01p4() : base( 4 ) {
		}
		private Block[] m_blocks = new Block[1];
		public override void Init() {
			m_max_ptcl_num = 3;

			var uvs = new UnityEngine.Vector2[] { new UnityEngine.Vector2(), new UnityEngine.Vector2(), new UnityEngine.Vector2(), new UnityEngine.Vector2() };
			this.InitMesh( 16, new UnityEngine.Color( 1.0f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color, uvs );

			for( int i = 0; i < 1; ++i ) {
				// Block i starts at vertex i * 64, which is 16 slots times four vertices, so block
				// 0 covers vertices 0 to 63.
				m_blocks[i] = new Block( ( i * 64 ) );
			}
		}
		public override void Update( UnityEngine.Camera camera, float elapsed_frame ) {
			Update( elapsed_frame, m_fx.GetCurFrame(), true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		/// <summary>
		/// frame is the particle's age, rot and scale_x/scale_y its random base roll and size,
		/// w0/w1 bound its extra spin over life, and unique supplies random bits for UV flips.
		/// </summary>
		class Ptcl {
			public float frame = rhyme.rymFunc.DISABLE_FRAME;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			public UnityEngine.Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public float w0, w1;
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

		/// <summary>
		/// Emission runs only while enabled, but Proc is always called, so live particles keep
		/// aging and expiring after emission stops.
		/// </summary>
		private void Update( float elapsed_frame, float cur_frame, bool enable_skip ) {
			float t = cur_frame - m_plug.start;
			bool b_enable = m_plug.IsEnable( cur_frame );

			if( b_enable && CanEmit() ) {
				// The timer counts down by the step and each spawn adds 4 back: from 1 with a step
				// of 9 it reaches -8, spawns at lateness 8, 4 and 0, and ends at 4.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= ( 0.0f ) ) {
					UnityEngine.Vector3 plug_pos = m_plug.transform.position;
					for( ; m_emit_frame <= ( 0.0f ); m_emit_frame += ( 4.0f ) ) {
						float t2 = t;
						float a = t2 / m_plug.frame_num;
						float elapsed_frame_emit_after = (-m_emit_frame);
						// A spawn more than 12 frames late would already be past its lifetime, so
						// it is skipped while the timer still advances.
						if( elapsed_frame_emit_after <= ( 12.0f ) ) {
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
								// With every slot busy the spawn is dropped; continue still adds 4
								// to the timer.
								if( ptcl == null ) {
									continue;
								}
								// Storing the negated lateness lets Proc tell a new particle from
								// a running one and start its age at that lateness rather than
								// zero.
								ptcl.frame = (-elapsed_frame_emit_after);
								ptcl.init_pos = plug_pos;
								ptcl.pos.x = 0.0f;
								ptcl.pos.y = 0.0f;
								ptcl.pos.z = 0.0f;
								/*Ｆ*/ {
									float wz = m_rand.GetFloatSymmetry( 6.283185f );
									rhyme.rymUtil.QuaternionZXY( out ptcl.rot, wz, 0.0f, 0.0f );
								}
								/*ｓｃ*/ {
									/*ｘ*/ {
										float __scale_sym = ( 1.0f ) + m_rand.GetFloatSymmetry( ( 0.2f ) );
										ptcl.scale_x = __scale_sym;
									}
									/*ｙ*/ {
										float __scale_sym = ( 1.0f ) + m_rand.GetFloatSymmetry( ( 0.2f ) );
										ptcl.scale_y = __scale_sym;
									}
								}
								ptcl.unique = m_rand.GetUIntMax();
								ptcl.w0 = ( 0.0f );
								// Extra spin runs from w0 to this random amount over the lifetime,
								// drawn through GetFloatSymmetry with a bound of π.
								ptcl.w1 = ( m_rand.GetFloatSymmetry( 3.141593f ) );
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

			// With no positive step, ages stay put and nothing expires, but quads are still
			// rebuilt.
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
							// Four vertices per slot: slot 3 of block 0 writes vertices 12 to 15.
							int idx_vtx = blk.idx_top + ( idx << 2 );
							float t, t_rate;
							if( b_update_life ) {
								// A running particle adds the step; a fresh one takes its lateness
								// as age, so one born 3 frames late starts at 3 without this step
								// added.
								if( ptcl.frame >= 0.0f ) {
									t = elapsed_frame;
									ptcl.frame += t;
								} else {
									t = -ptcl.frame;
									ptcl.frame = t;
								}
								// Past 12 frames the quad is cleared and the slot freed, keeping
								// use_count and m_active_num in step with the spawn side.
								if( ptcl.frame > ( 12.0f ) ) {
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
								// 0.083333 is about 1/12, so t_rate runs from 0 at birth to 1 at
								// end of life; age 6 gives 0.5.
								t_rate = ( t_rate * 0.083333f );
							} else {
								t = t_rate = ptcl.frame;
								t_rate = ( t_rate * 0.083333f );
							}
							// Spin moves linearly from w0 toward w1 and is combined with the
							// stored base roll; with w1 = 1.0, t_rate 0.5 gives an angle of 0.5.
							float __rot = ptcl.w0 + ( ptcl.w1 - ptcl.w0 ) * ( t_rate );
							rhyme.rymUtil.QuaternionZXY( out rot_work, __rot, 0.0f, 0.0f );
							rhyme.rymUtil.QuaternionMul( ref rot_work, ref ptcl.rot );
							/*Ｓ*/ {
								float r = t_rate;
								float w;
								float h;
								// Size grows from 0.8 to 1.0 over the first half of life and
								// shrinks back to 0.8; t_rate 0.25 gives r 0.5 and factor 0.9.
								if( r < 0.5f ) {
									r = (r*2.0f);
									w = ( 0.8f + (0.2f) * r );
									h = ( 0.8f + (0.2f) * r );
								} else {
									r = (r-0.5f)*2.0f;
									w = ( 1.0f + (-0.2f) * r );
									h = ( 1.0f + (-0.2f) * r );
								}
								scl_blk.x = ptcl.scale_x * w;
								scl_blk.y = ptcl.scale_y * h;
							}
							/*Ｃ*/ {
								float a = t_rate;
								float r, g, b;
								// RGB ramps from black to white by t_rate 0.2, falls to dark blue
								// (0.252446) by 0.5, then fades to black; t_rate 0.1 gives 0.5 per
								// channel, then the plug color scales it.
								if( a < 0.2f ) {
									a = (a*5.0f);
									r = ( (a) );
									g = ( (a) );
									b = ( (a) );
								} else if( a < 0.5f ) {
									a = (a-0.2f)*3.333333f;
									r = ( (1.0f)+(-1.0f)*a );
									g = ( (1.0f)+(-1.0f)*a );
									b = ( (1.0f)+(-0.747554f)*a );
								} else {
									a = (a-0.5f)*2.0f;
									r = ( (0.0f)+(0.0f)*a );
									g = ( (0.0f)+(0.0f)*a );
									b = ( (0.252446f)+(-0.252446f)*a );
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
							// Quad axes b and c come from the combined spin and roll, then are
							// scaled by the particle's width and height times the effect's x and y
							// scale.
							Rot2VecBB( out view_vec_b, out view_vec_c, ref rot_work );
							pos.x -= fx_pos.x;
							pos.y -= fx_pos.y;
							pos.z -= fx_pos.z;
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
