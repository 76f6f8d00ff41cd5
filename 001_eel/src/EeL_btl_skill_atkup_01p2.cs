/*
 * Draws a single camera-facing flare quad at the emitter that grows and burns from white through
 * orange and red to black over 15 frames. Update passes the effect's current frame to Emit. Emit
 * may claim a free slot from the one 16-slot block and then always runs Move, which ages each live
 * particle, frees expired ones and rebuilds the four vertices, colours and UVs of the rest. Update
 * copies m_verts and m_uvs into the mesh only after Move has finished. The counters m_emit_frame,
 * m_find_x/m_find_y and m_active_num are inherited.
 */
using UnityEngine;
using rhyme;

namespace eel
{
// パーティクル 通常フレア
internal class EeL_btl_skill_atkup_01p2 : rymFXParticle2Base
{
	const float	FRAME_NULL = float.MaxValue;	// frame of a free slot
	public EeL_btl_skill_atkup_01p2() : base( 2 )
	{
	}
	//初期化
	public	override	 void			Init()
	{
		m_max_ptcl_num = 1;
		Color		color	= new Color( 1.0f, 1.0f, 1.0f, 1.000f ) * m_plug.real_color;
		Vector2[]	uvs		= new Vector2[4]{ new Vector2(), new Vector2(), new Vector2(), new Vector2()	};
		InitMesh( 16, color, uvs );
		for(	int i=0 ; i < 1 ; i++ ){
			// Each block owns 16 particles of 4 vertices, so block i starts at vertex i*64; with
			// one block the only start is 0.
			m_blocks[i] = new Block( i * 16 * 4 );
		}
		return;
	}

	public	override	 void			Update( Camera camera, float elapsed_frame )
	{
		Emit( elapsed_frame, m_fx.GetCurFrame(), true );
		m_mesh.vertices = m_verts;
		m_mesh.uv		= m_uvs;
		return;
	}

	void	 Emit( float elapsed_frame, float cur_frame, bool enable_skip )
	{
		float	delay = cur_frame - m_plug.start;
		bool	enable_something = m_plug.IsEnable( cur_frame );
		if( enable_something == true && CanEmit() == true ){
			// m_emit_frame counts down to the next emission. Elapsed time is taken off first, so
			// the loop below can catch up several emissions after a long frame.
			m_emit_frame -= elapsed_frame;
			if( m_emit_frame <= 0.0f ){
				Vector3		this_pos = m_plug.transform.position;
				// Each pass schedules the next emission 100 frames later, and -m_emit_frame is how
				// long ago this one was due. Example: m_emit_frame 5 and elapsed 8 give -3, so a
				// particle of age 3 is made and the counter becomes 97.
				for( ; m_emit_frame <= 0.0f ; m_emit_frame += 100.000f ){
					float	cur     = delay;	
					float	t       = cur / m_plug.frame_num;
					float	life    =  -m_emit_frame;
					// An emission due more than the 15-frame lifetime ago would already be dead,
					// so no slot is taken for it.
					if( life <= 15.000f ){
						Ptcl	p          = null;
						int		idx        = m_find_x;
						int		block_num  = m_find_y;
						// Scans at most 16 slots, starting at the stored cursor and wrapping
						// across blocks, for one whose frame is FRAME_NULL; l reaches 0 after a
						// full pass or as soon as a slot is claimed.
						for( int l=16 ; l > 0 ; ){
							Block b = m_blocks[block_num];
							for( ; idx < 16 ; idx++, l-- ){
								if( b.ptcls[idx].frame == FRAME_NULL ){
									p = b.ptcls[idx];
									b.use_count++;
									m_active_num++;
									m_find_x = idx + 1;
									m_find_y = block_num;
									l = 0;
									break;
								}
							}
							idx = 0;
							if( ++block_num >= 1 ){
								block_num = 0;
							}
						}
						m_find_x = idx;
						m_find_y = block_num;
						// With every slot busy the emission is dropped, but the countdown still
						// advances.
						if( p == null ){
							continue;
						}
						// A negative frame marks a newborn: Move turns -3 into age 3 instead of
						// adding elapsed time again. An age of 0 is not negative, so it ages by
						// elapsed_frame at once.
						p.frame = -life;
						p.init_pos    = this_pos;
						p.pos.y = p.pos.z = p.pos.x = 0.000f;
						// Bits 16 and 17 of this random value later choose whether the quad's U
						// and V are mirrored.
						p.unique = m_rand.GetUIntMax();
					}
				}
			}
		}
		Move( elapsed_frame );
		return;
	}

	void	 Move( float elapsed_frame )
	{
		Vector3     tx, ty, cp, cx, cy;
		Quaternion  tr;
		rymMatrix3x3 emt;
		// GetTRS fills tx (added to positions), ty (multiplied into positions and quad sizes) and
		// emt (the rotation applied to positions).
		bool			 need_trans = GetTRS( out tx, out tr, out ty, out emt, out cp, out cx, out cy );
		bool			 update  = elapsed_frame > 0.000f;
		float		 center_x   = 0.0000000f;
		float		 center_y   = 0.0000000f;
		Vector2		 t0, t1, t0r, t1r;
		t0 = new Vector2( center_x + 0.0000000f, center_y + 0.0000000f );
		t1 = new Vector2( center_x + 1.0000000f, center_y + 1.0000000f );
		t0r = new Vector2();
		t1r = new Vector2();
		Color	ore         = m_plug.real_color;
		Color	color = new Color();
		m_update_color = true;
		color.a = ore.a;
		Vector3 Sides;
		Vector3 Ups;
		Quaternion  cam_rot = rymFXObject._cam_rot * new Quaternion( 0.0000000f, 0.0000000f, 0.0000000f, 1.0000000f );
		// Sides and Ups come from the camera rotation, so every quad is built facing the camera.
		Rot2Vec( out Sides, out Ups, ref cam_rot );
		Vector3		rate = new Vector3( 1.0000000f, 1.0000000f, 1.0000000f );
		Vector2[]   uvs = m_uvs;
		Color[]     cols = m_colors;
		foreach( Block block in m_blocks ){
			if( block == null ){
				break;
			}
			if( block.use_count <= 0 ){
				continue;
			}
			int		count = block.use_count;
			// count starts at the live total so the loop can stop once every live particle is
			// handled. i steps by 4 because it is both the quad's vertex offset and, shifted right
			// by 2, the slot index (60 gives slot 15).
			for( int i = 60 ; i >= 0 ; i -= 4 ){
				Ptcl	 p = block.ptcls[i >> 2];
				if( p.frame == FRAME_NULL ){
					continue;
				}
				int vtx = block.idx_top + i;
				float	   cur, delta;
				// Particles only age when time moves; with elapsed 0 each quad is redrawn at its
				// current age.
				if( update ){
					if( p.frame >= 0.000f ){
						delta   = elapsed_frame;
						p.frame = p.frame + delta;
					}else{
						delta   = -p.frame;
						p.frame = delta;
					}
					// Past 15 frames the quad is cleared and the slot freed, keeping use_count and
					// m_active_num in step.
					if( p.frame > 15.000f ){
						ClearVtx( vtx );
						p.frame = FRAME_NULL;
						block.use_count--;
						m_active_num--;
						if( --count <= 0 ){
							break;
						}
						continue;
					}
					cur = p.frame;
				}else{
					cur = p.frame;
				}
				// 0.066667 is about 1/15, mapping ages 0..15 to t 0..1.
				float	t = cur * 0.066667f;
				Vector3 idx0 = Sides;
				Vector3 idx1 = Ups;

				float	   scale_x;
				float	   scale_y;
				float	   scale_t0 = t;
				// Scale runs from 0.2 to 1.0 and rate multiplies it by 5, so the quad grows from 1
				// to 5 (3 at t 0.5).
				scale_x = 0.200f + 0.800f * scale_t0;
				scale_y = 0.200f + 0.800f * scale_t0;

				rate.x = 5.000f * scale_x;
				rate.y = 5.000f * scale_y;

				float	   r, g, b;
				float	   col_t1 = t;
				// Three-stage ramp: white to (1, 0.753, 0) by t 0.2, then to (0.503, 0, 0) by 0.5,
				// then to black at 1. Example: t 0.35 gives col_t1 0.5, r 0.751, g 0.377. Alpha
				// stays the plug's.
				if( col_t1 < 0.200f ){
					col_t1 *= 5.000f;
					r = 1.000f;
					g = 1.000f + -0.246575f * col_t1;
					b = 1.000f - col_t1;
				}else if( col_t1 < 0.500f ){
					col_t1 = (col_t1 - 0.200f) * 3.333333f;
					r = 1.000f + -0.497065f * col_t1;
					g = 0.753425f + -0.753425f * col_t1;
					b = 0.000f;
				}else{
					col_t1 = (col_t1 - 0.500f) * 2.000f;
					r = 0.502935f + -0.502935f * col_t1;
					g = 0.000f;
					b = 0.000f;
				}
				color.r = ore.r * r;
				color.g = ore.g * g;
				color.b = ore.b * b;

				// A clear bit swaps the two U edges so the texture is mirrored; bit 17 does the
				// same for V.
				if( ( p.unique & 0x00010000 ) == 0 ){
					t0r.x = t1.x;
					t1r.x = t0.x;
				}else{
					t0r.x = t0.x;
					t1r.x = t1.x;
				}
				if( ( p.unique & 0x00020000 ) == 0 ){
					t0r.y = t1.y;
					t1r.y = t0.y;
				}else{
					t0r.y = t0.y;
					t1r.y = t1.y;
				}
				// Positions are scaled per axis only when need_trans is set, and are then rotated
				// by emt.
				if( need_trans ){
					cp.x = p.pos.x * ty.x;
					cp.y = p.pos.y * ty.y;
					cp.z = p.pos.z * ty.z;
				}else{
					cp = p.pos;
				}
				emt.GetRotate( out cp, ref cp );
				cp.x   = cp.x + tx.x;
				cp.y   = cp.y + tx.y;
				cp.z   = cp.z + tx.z;
				cp.x   = cp.x - tx.x;
				cp.y   = cp.y - tx.y;
				cp.z   = cp.z - tx.z;
				float	   scale_x1 = rate.x * ty.x;
				float	   scale_y1 = rate.y * ty.y;
				idx0.x = idx0.x * scale_x1;
				idx0.y = idx0.y * scale_x1;
				idx0.z = idx0.z * scale_x1;
				idx1.x = idx1.x * scale_y1;
				idx1.y = idx1.y * scale_y1;
				idx1.z = idx1.z * scale_y1;
				SetVtxPos( vtx, ref cp, ref idx0, ref idx1 );
				SetVtxUV( uvs, vtx, ref t0r, ref t1r );
				SetVtxColor( cols, vtx, ref color );
				if( --count <= 0 ){
					break;
				}
			}
		}
		return;
	}

	class Ptcl
	{
		public Vector3 pos;
		public Vector3 init_pos;
		public uint unique;
		public float	frame = FRAME_NULL;
	}// class Ptcl
	class Block {
		public	int			 use_count;
		public	int			 idx_top;
		public	Ptcl[]		 ptcls = new Ptcl[16];
		public	Block( int idx )
		{
			idx_top = idx;
			for( int i = 0 ; i < 16 ; i++ )
			{
				ptcls[i] = new Ptcl();
			}
			return;
		}
	}// class Block

	Block[]	m_blocks = new Block[1];
}//class EeL_btl_skill_atkup_01p2

}// namespace eel
