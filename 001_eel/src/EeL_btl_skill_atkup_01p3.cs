/*
 * Spawns camera-facing square flashes every 8 frames, each living 12 frames, that fade in from
 * black to white and then burn through orange to black. Update calls Emit, which claims a free
 * slot in the single 16-slot block and fixes a random size there. Emit then always calls Move to
 * age, retire and rebuild every live quad. After that, Update copies m_verts and m_uvs into the
 * mesh. A flash's size depends on how far the plug is through its run when the flash is born, so
 * early flashes are larger.
 */
using UnityEngine;
using rhyme;

namespace eel
{
// パーティクル 四角いフラッシュ
internal class EeL_btl_skill_atkup_01p3 : rymFXParticle2Base
{
	const float	FRAME_NULL = float.MaxValue;	// frame of a free slot
	public EeL_btl_skill_atkup_01p3() : base( 3 )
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
			m_emit_frame -= elapsed_frame;
			if( m_emit_frame <= 0.0f ){
				Vector3		this_pos = m_plug.transform.position;
				// Emits every 8 frames, so with a 12-frame life two flashes usually overlap.
				for( ; m_emit_frame <= 0.0f ; m_emit_frame += 8.000f ){
					float	cur     = delay;	
					float	t       = cur / m_plug.frame_num;
					float	life    =  -m_emit_frame;
					// life is how long ago this emission was due; anything older than the 12-frame
					// lifetime is skipped.
					if( life <= 12.000f ){
						Ptcl	p          = null;
						int		idx        = m_find_x;
						int		block_num  = m_find_y;
						// Looks through at most 16 slots from the stored cursor for one whose
						// frame is FRAME_NULL, wrapping over the blocks; if none is found, the
						// flash is dropped below.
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
						if( p == null ){
							continue;
						}
						// The negative age tells Move to set the age to life on its next update
						// rather than add elapsed time.
						p.frame = -life;
						p.init_pos    = this_pos;
						p.pos.y = p.pos.z = p.pos.x = 0.000f;
						float	   scale_x;
						float	   scale_y;
						float	   scale_t0 = t;
						// t is the plug's progress, frames since m_plug.start over frame_num.
						// During the first 20% of the run the size falls from 4 to 1.25, and
						// afterwards it is 1.25. Example: t 0.1 gives scale_t0 0.5 and a size of
						// 2.625. One random offset from GetFloatSymmetry(0.5) is added to both
						// axes, so the quad stays square.
						if( scale_t0 < 0.200f ){
							scale_t0 *= 5.000f;
							float	scale_rand = m_rand.GetFloatSymmetry(0.500f);
							scale_x = 4.000f + -2.75f * scale_t0 + scale_rand;
							scale_y = 4.000f + -2.75f * scale_t0 + scale_rand;
						}else{
							scale_t0 = (scale_t0 - 0.200f) * 1.25f;
							float	scale_rand = m_rand.GetFloatSymmetry(0.500f);
							scale_x = 1.25f + scale_rand;
							scale_y = 1.25f + scale_rand;
						}
						// The size is fixed for the flash's whole life; Move reads it back instead
						// of deriving it from age.
						p.scale_x    = scale_x;
						p.scale_y    = scale_y;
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
		bool			 need_trans = GetTRS( out tx, out tr, out ty, out emt, out cp, out cx, out cy );
		bool			 update  = elapsed_frame > 0.000f;
		float		float_num0; // !< call パーティクルないではこれが０でもこれを更新する必要のある場合あり
		float_num0 = 0.0000000f;
		float		float_num1; // !< call パーティクルないではこれが１でもこれを更新する必要のある場合あり
		float_num1 = 1.0000000f;
		float		float_num2;
		float_num2 = (float_num1 - 0.0000000f) / 1.000f;
		float		float_num3;
		float_num3 = (float_num1 - 0.0000000f) / 1.000f;
		float		center_x;
		center_x = 0.0000000f;
		float		center_y;
		center_y = 0.0000000f;
		Vector2		t0, t1, t0r, t1r;
		// t0 at (0,0) and t1 at (1,1) span the whole texture.
		t0 = new Vector2( center_x + float_num0, center_y + float_num0 );
		t1 = new Vector2( center_x + float_num2, center_y + float_num3 );
		t0r = new Vector2();
		t1r = new Vector2();
		Color	ore         = m_plug.real_color;
		Color	color = new Color();
		m_update_color = true;
		color.a = ore.a;
		Vector3 Sides;
		Vector3 Ups;
		Quaternion  cam_rot = rymFXObject._cam_rot * new Quaternion( 0.0000000f, 0.0000000f, 0.0000000f, 1.0000000f );
		// Side and up axes taken from the camera rotation make each quad face the camera.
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
			// count lets the loop stop once all live flashes are drawn. i is the quad's vertex
			// offset, and i >> 2 is its slot.
			for( int i = 60 ; i >= 0 ; i -= 4 ){
				Ptcl	 p = block.ptcls[i >> 2];
				if( p.frame == FRAME_NULL ){
					continue;
				}
				int vtx = block.idx_top + i;
				float	   cur, delta;
				// Flashes age only when elapsed_frame is positive; a newborn's negative frame
				// becomes its catch-up age.
				if( update ){
					if( p.frame >= 0.000f ){
						delta   = elapsed_frame;
						p.frame = p.frame + delta;
					}else{
						delta   = -p.frame;
						p.frame = delta;
					}
					// After 12 frames the vertices are cleared and the slot returned, decrementing
					// both use_count and m_active_num.
					if( p.frame > 12.000f ){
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
				// 0.083333 is about 1/12, mapping ages 0..12 to t 0..1.
				float	t       = cur * 0.083333f;
				float	   r, g, b;
				float	   col_t0 = t;
				// Colour fades in from black to white by t 0.2, goes to (1, 0.503, 0) by 0.5 and
				// ends black at 1. Example: t 0.1 gives col_t0 0.5, a mid grey.
				if( col_t0 < 0.200f ){
					col_t0 *= 5.000f;
					r = col_t0;
					g = col_t0;
					b = col_t0;
				}else if( col_t0 < 0.500f ){
					col_t0 = (col_t0 - 0.200f) * 3.333333f;
					r = 1.000f;
					g = 1.000f + -0.497065f * col_t0;
					b = 1.000f - col_t0;
				}else{
					col_t0 = (col_t0 - 0.500f) * 2.000f;
					r = 1.000f - col_t0;
					g = 0.502935f + -0.502935f * col_t0;
					b = 0.000f;
				}
				color.r = ore.r * r;
				color.g = ore.g * g;
				color.b = ore.b * b;

				// Bits 16 and 17 of the flash's random value decide whether U and V are flipped,
				// varying identical flashes.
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
				rate.x = p.scale_x;
				rate.y = p.scale_y;
				Vector3		Side = Sides;
				Vector3		Up	 = Ups;
				// Positions are scaled by ty only when need_trans is set, rotated by emt, and
				// sized by the stored scale times ty.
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
				Side.x = Side.x * scale_x1;
				Side.y = Side.y * scale_x1;
				Side.z = Side.z * scale_x1;
				Up.x   = Up.x * scale_y1;
				Up.y   = Up.y * scale_y1;
				Up.z   = Up.z * scale_y1;
				SetVtxPos( vtx, ref cp, ref Side, ref Up );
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
		public float	scale_x;
		public float	scale_y;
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
}//class EeL_btl_skill_atkup_01p3

}// namespace eel
