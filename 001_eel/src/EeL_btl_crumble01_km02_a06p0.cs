/*
 * Runs a pooled quad-particle effect in four blocks of sixteen slots. Each Update lets Emit spawn
 * batches of four particles every two frames while the plug is enabled; Proc then ages live
 * particles and writes their quads, and Update uploads vertices and UVs. A slot whose frame is
 * rymFloat.MAX is free. Emit and Proc share the slot flags, block use counts, m_active_num and the
 * m_find_x/m_find_y cursor. Particles spread from an elongated volume, slow with an ease-out
 * curve, shrink then regrow, and fade in then out.
 */
using UnityEngine;
using rhyme;

namespace eel {
/* ----------------------------------------------------------------------------
	EeL_btl_crumble01_km02_a06p0
---------------------------------------------------------------------------- */
internal class EeL_btl_crumble01_km02_a06p0 : rymFXParticle2Base {

	/* ------------------------------------------------------------------------
		Ptcl( パーティクル )
	------------------------------------------------------------------------ */
	private class Ptcl {
		/// <summary>
		/// rymFloat.MAX means free. A negative value marks a particle emitted late that is awaiting
		/// catch-up; any other value is its age in frames.
		/// </summary>
		public float frame = rymFloat.MAX;
		public Vector3 pos;
		public Vector3 init_pos;
		public float life;
		public Vector3 speed;
		public Quaternion rot;
		public float scale_x;
		public float scale_y;
		/// <summary>
		/// Random bits. Bits 16 and 17 mirror the UVs horizontally and vertically.
		/// </summary>
		public uint unique;
	}

	/* ------------------------------------------------------------------------
		Block( ブロック )
	------------------------------------------------------------------------ */
	private class Block {
		public int use_count;
		/// <summary>
		/// Slot j's quad starts at vertex idx_top + j*4.
		/// </summary>
		public int idx_top;
		public Ptcl[] ptcls;

		public Block( int idx ) {
			idx_top = idx;
			ptcls = new Ptcl[ 16 ];
			for( int i = 0; i < 16; ++i ) {
				ptcls[ i ] = new Ptcl();
			}
		}
	}

	private Block[] m_blocks;

	
	/* ------------------------------------------------------------------------
		コンストラクタ
	------------------------------------------------------------------------ */
	public EeL_btl_crumble01_km02_a06p0() : base( 0 ) {
		m_blocks = new Block[ 4 ];
	}
	
	
	/* ------------------------------------------------------------------------
		Init
	------------------------------------------------------------------------ */
	public override void Init() {
		m_max_ptcl_num = 60;
		
		var uvs = new Vector2[ 4 ] {
			new Vector2( 0, 0 ),
			new Vector2( 0, 0 ),
			new Vector2( 0, 0 ),
			new Vector2( 0, 0 ),
		};
		
		// 64 quads with a fixed grey tint times the plug colour. Proc overwrites the zero UVs.
		InitMesh( 64, new Color( 0.5029355f, 0.5029355f, 0.49119466f, 1 ) * m_plug.real_color, uvs );

		for( int i = 0; i < 4; ++i ) {
			m_blocks[ i ] = new Block( i * 64 );
		}
	}
	
	
	/* ------------------------------------------------------------------------
		Update
	------------------------------------------------------------------------ */
	public override void Update( Camera camera, float elapsed_frame ) {
		float cur_frame = m_fx.GetCurFrame();
		
		Emit( elapsed_frame, cur_frame, true );

		m_mesh.vertices	= m_verts;
		m_mesh.uv		= m_uvs;
	}
	

	/* ------------------------------------------------------------------------
		Emit
	------------------------------------------------------------------------ */
	private void Emit( float elapsed_frame, float cur_frame, bool enable_skip ) {
		float local_frame = cur_frame - m_plug.start;

		bool is_enable = m_plug.IsEnable( cur_frame );
		if( is_enable && CanEmit() ) {
			// Countdown to the next batch. Each emitted batch adds 2, so a long frame emits
			// several late batches.
			m_emit_frame -= elapsed_frame;
			if( m_emit_frame <= 0 ) {
				Vector3 gpos = m_plug.transform.position;
				for( ; m_emit_frame <= 0; ) {
					float emit_frame_inv = local_frame;
					float emit_ratio = emit_frame_inv / m_plug.frame_num;
					int emit_num = 4;
					float local_emit_frame = -m_emit_frame;
					
					for( ; emit_num > 0; --emit_num ) {
						float life = 45 + m_rand.GetFloatSymmetry( 15 );
						// Particles that would already have died by the batch's lateness are
						// skipped.
						if( local_emit_frame <= life ) {
							
							//
							// 空いている場所を探す.
							//
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							for( int find_num = 64; find_num > 0; ) {
								Block block = m_blocks[ find_y ];
								for( ; find_x < 16; ++find_x, --find_num ) {
									if( block.ptcls[ find_x ].frame == rymFloat.MAX ) {
										ptcl = block.ptcls[ find_x ];
										++block.use_count;
										++m_active_num;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										find_num = 0;
										break;
									}
								}
								find_x = 0;
								if( ++find_y >= 4 ) {
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							if( ptcl == null ) {
								continue;
							}
							
							ptcl.life		= life;
							// The negative age makes Proc's first step set the age to the
							// lateness.
							ptcl.frame		= -local_emit_frame;
							ptcl.init_pos	= gpos;
							
							float x, z;

							rymSinCos.Get( m_rand.GetFloat( rymFloat.PI ), out x, out z );
							float rnd;
							// The square root of a uniform value spreads points evenly over the
							// area instead of bunching them at the centre. The x spread is 0.1 and
							// the y spread is 0.75.
							rnd = rymUtil.FastSqrt( m_rand.GetFloat() );
							ptcl.pos.x = 0.1f * rnd * x;
							ptcl.pos.y = 0.75f * rnd * z;
							// cosY falls from 1 when rnd is 0 to about 0 when rnd is 1. The depth
							// therefore has its widest range at the centre and tapers towards the
							// rim.
							x = rnd * rymFloat.PI * 0.5f;
							float sinY, cosY;
							rymSinCos.Get( x, out sinY, out cosY );
							rnd = m_rand.GetFloatSymmetry();
							// Keeps the sign but pushes the magnitude towards 1. For example, 0.5
							// becomes 0.75 and -0.5 becomes -0.75.
							if( rnd >= 0 ) {
								rnd = 1 - rnd * rnd;
							} else {
								rnd = -1 + rnd * rnd;
							}
							ptcl.pos.z = 6 * rnd * rymUtil.FastSqrt( cosY );

							float rot;
							rot = rymFloat.PI * 0.5f + m_rand.GetFloatSymmetry( rymFloat.PI * 3.0f / 2.0f );
							rymUtil.QuaternionZXY( out ptcl.rot, rot, 0, 0 );
							
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							// Movement direction is the normalized offset, tilted by up to PI/6 on
							// each axis.
							rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( rymFloat.PI * 0.5f / 3.0f ), m_rand.GetFloatSymmetry( rymFloat.PI * 0.5f / 3.0f ), m_rand.GetFloatSymmetry( rymFloat.PI * 0.5f / 3.0f ) );
							
							float scale_x, scale_y;
							
							float scale;
							// The same random value goes to both axes, so each particle stays
							// square while its size varies.
							scale = m_rand.GetFloatSymmetry( 0.25f );
							scale_x = 1 + scale;
							scale_y = 1 + scale;
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
							
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
					m_emit_frame	+= 2;
				}
			}
			
		}//if
		Proc( elapsed_frame );
	}
	

	/* ------------------------------------------------------------------------
		Proc
	------------------------------------------------------------------------ */
	private void Proc( float elapsed_frame ) {
		Vector3 gpos, gscl, pos, speed, fv0;
		Quaternion grot, rot;
		rymMatrix3x3 grm;
		bool use_trs = GetTRS( out gpos, out grot, out gscl, out grm, out pos, out speed, out fv0 );

		bool is_move = (elapsed_frame > 0);
		
		Vector2 v0	= new Vector2( 0, 0 );
		Vector2 v1	= new Vector2( 1, 1 );
		Vector2 uv0 = new Vector2();
		Vector2 uv1 = new Vector2();

		Color loc_color		= m_plug.real_color;
		Color color			= new Color();
		// Forcing m_update_color on makes each live particle's full colour, including its
		// per-particle alpha, be written every frame.
		m_update_color = true;
		color.r = loc_color.r * 0.5029355f;
		color.g = loc_color.g * 0.5029355f;
		color.b = loc_color.b * 0.49119466f;
		bool enable_update_color = m_plug.update_color || m_update_color;

		Quaternion rot_inv = new Quaternion();
		Vector3 scl = new Vector3( 1, 1, 1 );
		
		Vector2[] uvs	= m_uvs;
		Color[] colors	= m_colors;

		foreach( Block block in m_blocks ) {
			if( block == null ) {
				break;
			}
			if( block.use_count > 0 ) {
				int use_count = block.use_count;
				
				for( int j = 15; j >= 0; --j ) {
					Ptcl p = block.ptcls[ j ];
					if( p.frame != rymFloat.MAX ) {
						int idx_top = block.idx_top + ( j << 2 );
						
						float frame, frame_ratio;
						float move_frame;
						
						//
						// フレームを求める.
						//
						if( is_move ) {
							if( p.frame >= 0 ) {
								move_frame	= elapsed_frame;
								p.frame		+= move_frame;
							} else {
								move_frame	= -p.frame;
								p.frame		= move_frame;
							}
							if( p.frame > p.life ) {
								ClearVtx( idx_top );
								
								p.frame = rymFloat.MAX;
								--block.use_count;
								--m_active_num;
								
								if( --use_count == 0 ) {
									break;
								}
								continue;
							}
							frame = p.frame;
							frame_ratio = frame / p.life;
							
							float speed_scale;
							float t;
							t = frame_ratio;
							// t = ratio*(2 - ratio) is an ease-out curve, so speed is 0.04*(1 -
							// t). At ratio 0 the speed is 0.04, at 0.5 it is 0.01, and at 1 it is
							// 0.
							t = -t * (t - 2);
							speed_scale = 0.04f + -0.04f * t;
							move_frame *= speed_scale;
							p.pos.x = p.pos.x + p.speed.x * move_frame;
							p.pos.y = p.pos.y + p.speed.y * move_frame;
							p.pos.z = p.pos.z + p.speed.z * move_frame;
							
						} else {
							frame = p.frame;
							frame_ratio = frame / p.life;
						}

						rot			= p.rot;
						
						Vector2 scale2 = new Vector2();
						float scale;
						scale = frame_ratio;
						// For the first 10% of life the size falls from 1 to 0.5, then it grows
						// linearly back to 1. For example, ratio 0.55 maps to 0.5, giving 0.75.
						if( scale < 0.1f ) {
							scale *= 10;
							scale2.x	= 1.0f + -0.5f * scale;
							scale2.y	= 1.0f + -0.5f * scale;
						} else {
							scale	= (scale - 0.1f) * (1.0f / (1.0f - 0.1f));
							scale2.x	= 0.5f + (1 - 0.5f) * scale;
							scale2.y	= 0.5f + (1 - 0.5f) * scale;
						}
							
						scl.x	= p.scale_x * scale2.x;
						scl.y	= p.scale_y * scale2.y;


						float a1;
						scale = frame_ratio;
						// Alpha rises from 0 to 1 over the first 20% of life, then falls to 0. For
						// example, ratio 0.6 maps to 0.5, so alpha is 0.5.
						if( scale < 0.2f ) {
							scale *= 5;
							a1	= scale;
						} else {
							scale	= (scale - 0.2f) * (1.0f / (1.0f - 0.2f));
							a1	= (1 - scale);
						}
						color.a	= 1 * m_plug.real_color.a * a1;
						
						
						// There is no flipbook: each quad shows the whole texture, mirrored
						// according to bits 16 and 17.
						if( (p.unique & (1 << 16)) == 0 ) {
							uv0.x = v1.x;
							uv1.x = v0.x;
						} else {
							uv0.x = v0.x;
							uv1.x = v1.x;
						}
						if( (p.unique & (1 << 17)) == 0 ) {
							uv0.y = v1.y;
							uv1.y = v0.y;
						} else {
							uv0.y = v0.y;
							uv1.y = v1.y;
						}
						
						if( use_trs ) {
							pos.x		= p.pos.x * gscl.x;
							pos.y		= p.pos.y * gscl.y;
							pos.z		= p.pos.z * gscl.z;
						} else {
							pos = p.pos;
						}
						// Only rotation and scale by the emitter are applied here. There is no
						// extra drift term, and gpos is added and then removed.
						grm.GetRotate( out pos, ref pos );
						
						pos.x = pos.x + gpos.x;
						pos.y = pos.y + gpos.y;
						pos.z = pos.z + gpos.z;
						
						Rot2VecBB( out speed, out fv0, ref rot );
						
						pos.x = pos.x - gpos.x;
						pos.y = pos.y - gpos.y;
						pos.z = pos.z - gpos.z;
						
						float scl_x, scl_y;
						// Particle size times emitter scale sets the length of the two vectors
						// from Rot2VecBB that are passed to SetVtxPos.
						scl_x = scl.x * gscl.x;
						scl_y = scl.y * gscl.y;
						speed.x = speed.x * scl_x;
						speed.y = speed.y * scl_x;
						speed.z = speed.z * scl_x;
						
						fv0.x = fv0.x * scl_y;
						fv0.y = fv0.y * scl_y;
						fv0.z = fv0.z * scl_y;
						
						
						SetVtxPos( idx_top, ref pos, ref speed, ref fv0 );
						
						SetVtxUV( uvs, idx_top, ref uv0, ref uv1 );
						if( enable_update_color ) {
							SetVtxColor( colors, idx_top, ref color );
						} else {
							SetVtxAlpha( colors, idx_top, ref color );
						}
						
						// Leaves the block once every live slot has been written.
						if( --use_count == 0 ) {
							break;
						}
					}
				}
			}
		}//foreach
	}
}


}//namespace eel
