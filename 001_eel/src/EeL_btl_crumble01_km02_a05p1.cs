/*
 * Runs a pooled quad-particle effect. Each Update lets Emit spawn batches of four particles every
 * two frames while the plug is enabled; Proc then ages every live particle and rewrites its four
 * vertices, and Update pushes the vertex and UV arrays to the mesh. Particles live in four blocks
 * of sixteen slots, one quad each, and a slot whose frame is rymFloat.MAX counts as free. Emit and
 * Proc share the slot flags, the per-block use counts, m_active_num and the m_find_x/m_find_y
 * search cursor. Each particle drifts along two offset vectors, shrinks, and plays a 16-cell
 * flipbook.
 */
using UnityEngine;
using rhyme;

namespace eel {
/* ----------------------------------------------------------------------------
	EeL_btl_crumble01_km02_a05p1
---------------------------------------------------------------------------- */
internal class EeL_btl_crumble01_km02_a05p1 : rymFXParticle2Base {

/// <summary>
/// Lower-left corners of the 16 cells of a 4×4 atlas, read left to right starting with the top row
/// (v = 0.75) and ending with the bottom row. For example, index 5 is (0.25, 0.5).
/// </summary>
private static Vector2[] ms_uvs = new Vector2[] {
	new Vector2( 0.0f, (1.0f / 4.0f) * 3 ),
	new Vector2( (1.0f / 4.0f) * 1, (1.0f / 4.0f) * 3 ),
	new Vector2( (1.0f / 4.0f) * 2, (1.0f / 4.0f) * 3 ),
	new Vector2( (1.0f / 4.0f) * 3, (1.0f / 4.0f) * 3 ),
	new Vector2( 0.0f, (1.0f / 4.0f) * 2 ),
	new Vector2( (1.0f / 4.0f) * 1, (1.0f / 4.0f) * 2 ),
	new Vector2( (1.0f / 4.0f) * 2, (1.0f / 4.0f) * 2 ),
	new Vector2( (1.0f / 4.0f) * 3, (1.0f / 4.0f) * 2 ),
	new Vector2( 0.0f, (1.0f / 4.0f) * 1 ),
	new Vector2( (1.0f / 4.0f) * 1, (1.0f / 4.0f) * 1 ),
	new Vector2( (1.0f / 4.0f) * 2, (1.0f / 4.0f) * 1 ),
	new Vector2( (1.0f / 4.0f) * 3, (1.0f / 4.0f) * 1 ),
	new Vector2( 0.0f, 0.0f ),
	new Vector2( (1.0f / 4.0f) * 1, 0.0f ),
	new Vector2( (1.0f / 4.0f) * 2, 0.0f ),
	new Vector2( (1.0f / 4.0f) * 3, 0.0f ),
};


/* ----------------------------------------------------------------------------
	Ptcl
---------------------------------------------------------------------------- */
private class Ptcl {
	/// <summary>
	/// rymFloat.MAX marks a free slot. A negative value is a particle emitted late and still
	/// waiting for its first catch-up step in Proc. Any other value is the particle's age in
	/// frames.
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
	/// Random bits. Bit 16 mirrors the UVs horizontally and bit 17 mirrors them vertically.
	/// </summary>
	public uint unique;
	/// <summary>
	/// fv0 is added to the position in proportion to age. fv1 is added times frame*(frame+1)/2, so
	/// its effect accumulates like a constant acceleration.
	/// </summary>
	public Vector3 fv0;
	public Vector3 fv1;
}


/* ----------------------------------------------------------------------------
	Block
---------------------------------------------------------------------------- */
private class Block {
	/// <summary>
	/// use_count is the number of occupied slots, which lets Proc stop scanning early. idx_top is
	/// the block's first vertex: slot j's quad starts at idx_top + j*4.
	/// </summary>
	public int use_count;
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

/// <summary>
/// Four blocks of 16 slots give 64 slots, matching the 64 quads passed to InitMesh.
/// </summary>
private Block[] m_blocks;


/* ----------------------------------------------------------------------------
	コンストラクタ
---------------------------------------------------------------------------- */
public EeL_btl_crumble01_km02_a05p1() : base( 1 ) {
	// Only the array is created here; Init fills it. Proc breaks at the first null block, so
	// nothing is drawn before Init has run.
	m_blocks = new Block[ 4 ];
}


/* ----------------------------------------------------------------------------
	Init
---------------------------------------------------------------------------- */
public override void Init() {
	m_max_ptcl_num = 60;
	
	Vector2[] uvs = new Vector2[]
	{
		new Vector2( 0, 0 ),
		new Vector2( 0, 0 ),
		new Vector2( 0, 0 ),
		new Vector2( 0, 0 ),
	};
	// Allocates 64 quads tinted by the plug colour. The zero UVs are placeholders, because Proc
	// writes each particle's UVs every frame.
	InitMesh( 64, new Color( 1, 1, 1, 1 ) * m_plug.real_color, uvs );

	for( int i = 0; i < 4; ++i ) {
		// Block i owns vertices i*64 to i*64+63.
		m_blocks[ i ] = new Block( i * 64 );
	}
}


/* ----------------------------------------------------------------------------
	Update
---------------------------------------------------------------------------- */
public override void Update( Camera camera, float elapsed_frame ) {
	float cur_frame = m_fx.GetCurFrame();
	
	Emit( elapsed_frame, cur_frame, true );

	// Runs after Emit, and therefore Proc, has filled m_verts and m_uvs for this frame.
	m_mesh.vertices	= m_verts;
	m_mesh.uv		= m_uvs;
}


/* ----------------------------------------------------------------------------
	Emit
---------------------------------------------------------------------------- */
private void Emit( float elapsed_frame, float cur_frame, bool enable_skip ) {
	float local_frame = cur_frame - m_plug.start;

	bool is_enable = m_plug.IsEnable( cur_frame );
	if( is_enable && CanEmit() ) {
		// m_emit_frame is a countdown. Each pass of the loop below emits one batch and adds 2, so
		// a large elapsed_frame emits several catch-up batches. For example, 0.5 minus 3 gives
		// -2.5: one batch is emitted 2.5 frames late, another 0.5 late, and the loop stops at 1.5.
		m_emit_frame -= elapsed_frame;
		if( m_emit_frame <= 0 ) {
			Vector3 gpos = m_plug.transform.position;
			Quaternion grot = m_plug.transform.rotation;
			rymMatrix3x3 rm;
			rm = new rymMatrix3x3();
			rm.FromQuaternion( ref grot );
			Vector3 gscl = m_plug.transform.lossyScale;
			// When lossyScale is within 1e-6 of 1 on every axis, gscl.x is set to rymFloat.MAX as
			// a flag that skips scaling fv0 and fv1.
			if( Mathf.Abs( 1 - gscl.x ) < 0.000001f && Mathf.Abs( 1 - gscl.y ) < 0.000001f && Mathf.Abs( 1 - gscl.z ) < 0.000001f ) {
				gscl.x = rymFloat.MAX;
			}
			for( ; m_emit_frame <= 0; ) {
				float emit_frame_inv = local_frame;
				float emit_ratio = emit_frame_inv / m_plug.frame_num;
				int emit_num = 4;
				// How many frames late this batch is. A particle whose life is shorter than this
				// would already be dead, so it is not spawned.
				float local_emit_frame = -m_emit_frame;
				
				for( ; emit_num > 0; --emit_num ) {
					float life = 45 + m_rand.GetFloatSymmetry( 15 );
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
						// A negative frame tells Proc to set the age to exactly the lateness
						// instead of adding elapsed_frame. For example, -2.5 becomes age 2.5 with
						// 2.5 frames of movement.
						ptcl.frame		= -local_emit_frame;
						ptcl.init_pos	= gpos;
						
						// Passes the constant drift vector through the matrix built from the
						// emitter rotation, then applies lossyScale unless the scale flag above
						// was set.
						rm.GetRotate( out ptcl.fv0, 0.0f, +0.04f, -0.04f );
						if( gscl.x != rymFloat.MAX ) {
							ptcl.fv0.x *= gscl.x;
							ptcl.fv0.y *= gscl.y;
							ptcl.fv0.z *= gscl.z;
						}
						
						rm.GetRotate( out ptcl.fv1, 0.0f, -0.002f, 0.0f );
						if( gscl.x != rymFloat.MAX ) {
							ptcl.fv1.x *= gscl.x;
							ptcl.fv1.y *= gscl.y;
							ptcl.fv1.z *= gscl.z;
						}
						
						// Random local offset in x and y with z = 0. The offset is also used as
						// the movement direction below.
						ptcl.pos.x	= +1.0f * m_rand.GetFloatSymmetry( 2.0f );
						ptcl.pos.y	= m_rand.GetFloatSymmetry( 0.8f );
						ptcl.pos.z	= 0;
						
						float rot;
						rot = m_rand.GetFloatSymmetry( rymFloat.PI * 2.0f );
						rymUtil.QuaternionZXY( out ptcl.rot, rot, 0, 0 );
						
						// The direction is the normalized offset, tilted on each axis by a random
						// angle of up to PI/6.
						ptcl.speed = ptcl.pos;
						ptcl.speed.Normalize();
						rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( rymFloat.PI * 0.5f / 3.0f ), m_rand.GetFloatSymmetry( rymFloat.PI * 0.5f / 3.0f ), m_rand.GetFloatSymmetry( rymFloat.PI * 0.5f / 3.0f ) );
						
						float scale_x, scale_y;
						
						scale_x = 0.2f + m_rand.GetFloatSymmetry( 0.25f * 0.5f );
						scale_y = 0.2f + m_rand.GetFloatSymmetry( 0.25f * 0.5f );
						ptcl.scale_x = scale_x;
						ptcl.scale_y = scale_y;
						
						ptcl.unique = m_rand.GetUIntMax();
					}
				}
				// The next batch is due two frames later.
				m_emit_frame		+= 2;
			}
		}
		
	}//if
	// Proc runs even when emission is off, so existing particles play out their life.
	Proc( elapsed_frame );
}


/* ----------------------------------------------------------------------------
	Proc
---------------------------------------------------------------------------- */
private void Proc( float elapsed_frame ) {
	Vector3 gpos, gscl, pos, speed, fv0;
	Quaternion grot, rot;
	rymMatrix3x3 grm;
	// GetTRS supplies the emitter position, rotation, scale and rotation matrix. use_trs decides
	// whether local offsets are scaled by gscl.
	bool use_trs = GetTRS( out gpos, out grot, out gscl, out grm, out pos, out speed, out fv0 );

	// With zero elapsed time, ages and positions stay frozen and only the vertices are rebuilt.
	bool is_move = (elapsed_frame > 0);
	
	Vector2 v0	= new Vector2( 0, 0 );
	Vector2 v1	= new Vector2( 1, 1 );
	Vector2 uv0 = new Vector2();
	Vector2 uv1 = new Vector2();

	Color color = new Color( 1 * m_plug.real_color.r, 1 * m_plug.real_color.g, 1 * m_plug.real_color.b, 1 * m_plug.real_color.a );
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
			// A local count of live slots. It reaches zero once the last live particle is handled,
			// which ends the scan of this block early.
			int use_count = block.use_count;
			
			for( int j = 15; j >= 0; --j ) {
				Ptcl p = block.ptcls[ j ];
				if( p.frame != rymFloat.MAX ) {
					// For example, block 2 slot 5 gives 128 + 20 = 148.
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
						// An expired particle has its quad cleared and its slot returned to the
						// pool.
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
						
						// Movement speed is a constant 0.04 units per frame along the speed
						// direction.
						move_frame *= 0.04f;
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
					// Size factor is 1 - 0.8*ratio². At ratio 0.5 it is 0.8, and at the end of
					// life it is 0.2.
					scale = frame_ratio;
					scale *= scale;
					scale2.x	= 1.0f + -0.8f * scale;
					scale2.y	= 1.0f + -0.8f * scale;
						
					scl.x	= p.scale_x * scale2.x;
					scl.y	= p.scale_y * scale2.y;
					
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
					
					float uv_frame;
					// Cycles through all 16 cells every 16 frames. Multiplying by 15.999 keeps the
					// index at 15 or below when uv_frame is exactly 1. For example, frame 10 gives
					// 0.625, then 9.999, then index 9, which is cell (0.25, 0.25).
					uv_frame = p.frame * (1.0f / 16.0f);
					if( uv_frame > 1.0f ) {
						uv_frame %= 1.0f;
					}
					uint uv_idx;
					uv_idx = (uint)(( 16 - 0.001f ) * uv_frame);
					if( (p.unique & (1 << 16)) == 0 ) {
						// In the mirrored case uv0.x starts at 1, so it ends at cell.x + 0.25 and
						// uv1.x ends at cell.x. This is the same cell with its edges swapped; for
						// example, cell.x 0.5 gives 0.75 and 0.5.
						uv0.x = uv0.x - (1 - ms_uvs[ uv_idx ].x) + (1.0f / 4.0f);
						uv1.x = uv0.x - (1.0f / 4.0f);
					} else {
						uv0.x = uv0.x + ms_uvs[ uv_idx ].x;
						uv1.x = uv0.x + (1.0f / 4.0f);
					}
					if( (p.unique & (1 << 17)) == 0 ) {
						uv0.y = uv0.y - (1 - ms_uvs[ uv_idx ].y) + (1.0f / 4.0f);
						uv1.y = uv0.y - (1.0f / 4.0f);
					} else {
						uv0.y = uv0.y + ms_uvs[ uv_idx ].y;
						uv1.y = uv0.y + (1.0f / 4.0f);
					}
					
					// Scales the local offset, rotates it by the emitter matrix, then adds drift
					// in world orientation. At frame 10, fv0 is added 10 times and fv1 55 times.
					if( use_trs ) {
						pos.x		= p.pos.x * gscl.x;
						pos.y		= p.pos.y * gscl.y;
						pos.z		= p.pos.z * gscl.z;
					} else {
						pos = p.pos;
					}
					grm.GetRotate( out pos, ref pos );
					
					pos.x = pos.x + gpos.x;
					pos.y = pos.y + gpos.y;
					pos.z = pos.z + gpos.z;
				
					float frame2 = frame;
					pos.x = pos.x + frame2 * p.fv0.x;
					pos.y = pos.y + frame2 * p.fv0.y;
					pos.z = pos.z + frame2 * p.fv0.z;
					
					float frame3 = frame;
					float frame4 = frame3 * 0.5f * (frame3 + 1);
					pos.x = pos.x + frame4 * p.fv1.x;
					pos.y = pos.y + frame4 * p.fv1.y;
					pos.z = pos.z + frame4 * p.fv1.z;
					
					// The two vectors derived from rot are scaled by the particle size times the
					// emitter scale and passed to SetVtxPos with pos.
					Rot2VecBB( out speed, out fv0, ref rot );
					
					// gpos was added above and is removed here, so the vertex ends up relative to
					// the emitter position.
					pos.x = pos.x - gpos.x;
					pos.y = pos.y - gpos.y;
					pos.z = pos.z - gpos.z;
					
					float scl_x, scl_y;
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
					// Vertex colours are written only when a colour update is requested.
					if( enable_update_color ) {
						SetVtxColor( colors, idx_top, ref color );
					}
					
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
