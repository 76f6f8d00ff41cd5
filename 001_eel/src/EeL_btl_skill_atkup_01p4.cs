/*
 * Sprays sparks out from the emitter every 2 frames. Each spark is stretched along its path, slows
 * as it ages, drifts under a steadily growing pull and plays a 16-cell flipbook while its colour
 * runs from (1, 0.753, 0.127) to (1, 0, 0) times the plug colour. Emit fixes each spark's life,
 * start offset, direction, size, drift vector fv0 and speed weights. Move integrates the position,
 * adds the drift and orients each quad from its motion since the last recorded position. Update
 * writes m_verts and m_uvs to the mesh after Move.
 */
using UnityEngine;
using rhyme;

namespace eel
{
// パーティクル
internal class EeL_btl_skill_atkup_01p4 : rymFXParticle2Base
{
	const float	FRAME_NULL = float.MaxValue;	// frame of a free slot
	const float	MAXFLOAT = float.MaxValue;	// "unit scale" / "not set yet" mark
	public EeL_btl_skill_atkup_01p4() : base( 4 )
	{
	}
	//UV配列
	private static Vector2[] ms_uvs = new Vector2[16]{ new Vector2(0.000f,0.750f),new Vector2(0.250f,0.750f),new Vector2(0.500f,0.750f),new Vector2(0.750f,0.750f),new Vector2(0.000f,0.500f),new Vector2(0.250f,0.500f),new Vector2(0.500f,0.500f),new Vector2(0.750f,0.500f),new Vector2(0.000f,0.250f),new Vector2(0.250f,0.250f),new Vector2(0.500f,0.250f),new Vector2(0.750f,0.250f),new Vector2(0.000f,0.000f),new Vector2(0.250f,0.000f),new Vector2(0.500f,0.000f),new Vector2(0.750f,0.000f)	};
	
	
	//初期化
	public	override	 void			Init()
	{
		m_max_ptcl_num = 8;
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
				Quaternion	this_rot = m_plug.transform.rotation;
				rymMatrix3x3 emr;
				emr = new rymMatrix3x3();
				emr.FromQuaternion( ref this_rot );
				Vector3		s = m_plug.transform.lossyScale;
				// When lossyScale is 1 on every axis, within 1e-6, s.x takes the MAXFLOAT mark so
				// the drift vector skips scaling.
				if( Mathf.Abs( 1.000f - s.x ) < 0.000001f && Mathf.Abs( 1.000f - s.y ) < 0.000001f && Mathf.Abs( 1.000f - s.z ) < 0.000001f ){
					s.x = MAXFLOAT;
				}
				for( ; m_emit_frame <= 0.0f ; m_emit_frame += 2.000f ){
					float	cur     = delay;	
					float	t       = cur / m_plug.frame_num;
					float	life    =  -m_emit_frame;
					// Each emission gets its own lifetime of 24 plus GetFloatSymmetry(8). The same
					// value decides whether the backlogged emission is still alive and becomes
					// p.life.
					float  modify = 24.000f + m_rand.GetFloatSymmetry(8.000f);
					if( life <= modify ){
						Ptcl	p          = null;
						int		idx        = m_find_x;
						int		block_num  = m_find_y;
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
						p.life 		  = modify;
						p.frame = -life;
						p.init_pos    = this_pos;
						// neko_t0 is GetFloat(3.141592) shifted down by π/2. neko_t1 folds a
						// symmetric random value v into 0..π: a positive v gives sqrt(v)·π/2 and a
						// negative v gives π − sqrt(−v)·π/2. Because sqrt(v) ≥ v below 1, this
						// pulls angles toward π/2. Example: v 0.25 gives 0.785 and v −0.25 gives
						// 2.356.
						float	neko_t0 = m_rand.GetFloat( 3.141592f ) - 1.570796f;
						float	neko_t1 = m_rand.GetFloatSymmetry();
						if( neko_t1 >= 0.0f ){
							neko_t1 = rymUtil.FastSqrt(neko_t1) * 1.570796f;
						}else{
							neko_t1 = 3.141593f - rymUtil.FastSqrt(-neko_t1) * 1.570796f;
						}
						// fv0 is the fixed vector (0, 0.01, 0.001) turned by the emitter rotation
						// and, unless the scale is unit, multiplied by lossyScale. Move adds it
						// with a growing weight.
						emr.GetRotate( out p.fv0,0.000f,0.010f,0.001f );
						if( s.x != MAXFLOAT ){
							p.fv0.x  *= s.x;
							p.fv0.y  *= s.y;
							p.fv0.z  *= s.z;
						}
						float	val00, val01, val02, val03;
						rymSinCos.Get( neko_t0, out val00, out val01 );
						rymSinCos.Get( neko_t1, out val02, out val03 );
						// The start offset is half the product of the two angles' rymSinCos
						// outputs. speed is that offset's unit vector, so each spark moves
						// straight away from the emitter origin.
						float gyro_x = val00 * val02;
						float gyro_y = val01 * val02;
						p.pos.x = 0.5f * gyro_x;
						p.pos.y = 0.5f * gyro_y;
						p.pos.z = 0.5f * val03;
						p.speed = p.pos;
						p.speed.Normalize();
						float   scale_x;   
						float   scale_y;   
						// One random offset is shared, so width 0.5 and length 0.8 shift together
						// by up to the same amount.
						float   val04 = m_rand.GetFloatSymmetry( 0.100f );
						scale_x = 0.500f + val04;
						scale_y = 0.800f + val04;
						p.scale_x     = scale_x;
						p.scale_y     = scale_y;
						p.unique = m_rand.GetUIntMax();
						// w0 is the starting speed weight and w1 the final one; Move eases between
						// them over the spark's life.
						p.w0               = 0.050f + m_rand.GetFloatSymmetry( 0.025f );
						p.w1               = 0.000f;
						// MAXFLOAT in prev_pos.x and move_dir.x marks that no position or travel
						// direction has been recorded yet.
						p.prev_pos.x    = MAXFLOAT;
						p.move_dir.x  = MAXFLOAT;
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
		float	  get_float = 0.0000000f;
		float		float_num1; // !< call パーティクルないではこれが１でもこれを更新する必要のある場合あり
		float_num1 = 1.0000000f;
		float		float_num2;
		float_num2 = (float_num1 - 0.0000000f) / 1.000f;
		float		float_num3;
		float_num3 = (float_num1 - 0.0000000f) / 1.000f;
		Vector2		t0, t1, t0r, t1r;
		t0 = new Vector2( get_float, get_float );
		t1 = new Vector2( float_num2, float_num3 );
		t0r = new Vector2();
		t1r = new Vector2();
		Color	ore         = m_plug.real_color;
		Color	color = new Color();
		m_update_color = true;
		color.r = ore.r;
		color.a = ore.a;
		Vector3		rate = new Vector3( 1.0000000f, 1.0000000f, 1.0000000f );
		Vector3		Sides;
		Vector3		Up;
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
			// i is the vertex offset of the quad and i >> 2 its slot; count ends the walk once all
			// live sparks are handled.
			for( int i = 60 ; i >= 0 ; i -= 4 ){
				Ptcl	 p = block.ptcls[i >> 2];
				if( p.frame == FRAME_NULL ){
					continue;
				}
				int vtx = block.idx_top + i;
				float	   cur, delta, t;
				if( update ){
					if( p.frame >= 0.000f ){
						delta   = elapsed_frame;
						p.frame = p.frame + delta;
					}else{
						delta   = -p.frame;
						p.frame = delta;
					}
					// Each spark retires after its own p.life rather than after a fixed frame
					// count.
					if( p.frame > p.life ){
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
					t   = cur / p.life;
					float	   wa;
					float	   wa_t0 = t;
					// wa_t0 = t(2 − t) rises from 0 to 1, changing fastest early, so the weight
					// drops from w0 toward w1 = 0 mostly in early life. Example: t 0.5 gives wa_t0
					// 0.75 and a weight of 0.25·w0. The step is that weight times the frames
					// advanced, which for a newborn is its catch-up age.
					wa_t0 = -wa_t0 * (wa_t0 - 2.000f);
					wa = p.w0 + (p.w1 - p.w0) * wa_t0;
					delta = wa * delta;
					p.pos.x = p.pos.x + p.speed.x * delta;
					p.pos.y = p.pos.y + p.speed.y * delta;
					p.pos.z = p.pos.z + p.speed.z * delta;
				}else{
					cur = p.frame;
					t   = cur / p.life;
				}
				rate.x = p.scale_x;
				rate.y = p.scale_y;
				 // col
				 float	   g, b;
				 float	   col_t1 = t;
				 // Green and blue fade linearly to 0 over the life while red stays the plug's.
				 g = 0.753425f + -0.753425f * col_t1;
				 b = 0.127202f + -0.127202f * col_t1;
				 color.g = ore.g * g;
				 color.b = ore.b * b;
				 // uv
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
				// Expired sparks were retired above, so t stays within 0..1 and 15.999·t picks
				// cell 0–15. Example: t 0.5 picks cell 7 at (0.75, 0.5).
				uint		n = (uint)(15.999f*t);
				float		tu = ms_uvs[n].x;
				float		tv = ms_uvs[n].y;
				// Moves the full-texture corners into the chosen 0.25 cell and keeps the
				// mirroring: unmirrored U runs from tu to tu+0.25, mirrored U from tu+0.25 back to
				// tu.
				if( (p.unique & 0x00010000) == 0) {
					t0r.x = t0r.x - (1.000f - tu) + 0.25f;
					t1r.x = t0r.x - 0.250f;
			  	}else{
					t0r.x = t0r.x + tu;
					t1r.x = t0r.x + 0.250f;

			  	}
				if( (p.unique & 0x00020000) == 0) {
					t0r.y = t0r.y - (1.000f - tv) + 0.25f;
					t1r.y = t0r.y - 0.250f;
			  	}else{
					t0r.y = t0r.y + tv;
					t1r.y = t0r.y + 0.250f;
			  }
				 // pos

				if( need_trans ){
					cp.x = p.pos.x * ty.x;
					cp.y = p.pos.y * ty.y;
					cp.z = p.pos.z * ty.z;
				}else{
					cp = p.pos;
				}
				emt.GetRotate( out cp, ref cp );
				// tx is added so that the path and the vector to _cam_pos below use the translated
				// position; it is taken off again before the vertices are written.
				cp.x   = cp.x + tx.x;
				cp.y   = cp.y + tx.y;
				cp.z   = cp.z + tx.z;
				float	   val00   = p.frame;
				float	   val01;
				// val01 = f(f+1)/2 is the sum 1+2+…+f, so the drift along fv0 grows like constant
				// acceleration. At frame 10 the offset is 55·fv0.
				val01 = val00 * 0.500f * (val00 + 1.000f);
				cp.x   = cp.x + val01 * p.fv0.x;
				cp.y   = cp.y + val01 * p.fv0.y;
				cp.z   = cp.z + val01 * p.fv0.z;
				 // ビルボード計算
				if( p.prev_pos.x == MAXFLOAT ){
					p.prev_pos   = cp - tx;
					if( --count <= 0 ){
						break;

					}
				}else{
					// 進行方向の軸を Sides とする
					Sides.x = cp.x - tx.x - p.prev_pos.x;
					Sides.y = cp.y - tx.y - p.prev_pos.y;
					Sides.z = cp.z - tx.z - p.prev_pos.z;
					float	   val06;
					val06 = Sides.x * Sides.x + Sides.y * Sides.y + Sides.z * Sides.z;
					// A step shorter than 0.01 (squared length 0.0001) gives no stable direction.
					// The last direction is reused and prev_pos is kept, so small steps add up.
					// Without any direction yet, the spark is skipped this frame.
					if( val06 > 0.0001f ){
						val06 = 1.0f / Mathf.Sqrt( val06 );
						Sides.x = Sides.x * val06;
						Sides.y = Sides.y * val06;
						Sides.z = Sides.z * val06;
						p.move_dir    = Sides;
						p.prev_pos = cp - tx;
					}else if( p.move_dir.x != MAXFLOAT ){
						Sides = p.move_dir;
					}else{
						if( --count <= 0 ){
							break;
						}
						continue;
					}
					// 進行方向とカメラへの軸の外積を Up とする
					if( Sides.x == 0.000f && Sides.y == 0.000f && Sides.z == 0.000f ){
						Up	 = rymFXObject._cam_right;
					}else{
						float	   val09 = rymFXObject._cam_pos.x - cp.x;
						float	   val10 = rymFXObject._cam_pos.y - cp.y;
						float	   val11 = rymFXObject._cam_pos.z - cp.z;
						// Up is the cross product of the travel direction and the vector to the
						// camera, normalised, so the quad lies along its motion and turns toward
						// the camera.
						Up.x   = Sides.y * val11 - val10 * Sides.z;
						Up.y   = Sides.z * val09 - val11 * Sides.x;
						Up.z   = Sides.x * val10 - val09 * Sides.y;
						Up.Normalize();
					}
					cp.x   = cp.x - tx.x;
					cp.y   = cp.y - tx.y;
					cp.z   = cp.z - tx.z;
					float	   scale_x1 = rate.x * ty.x;
					float	   scale_y1 = rate.y * ty.y;
					// Width scale_x is laid across the motion on Up and length scale_y along it on
					// Sides, both times ty.
					Up.x   = Up.x * scale_x1;
					Up.y   = Up.y * scale_x1;
					Up.z   = Up.z * scale_x1;
					Sides.x = Sides.x * scale_y1;
					Sides.y = Sides.y * scale_y1;
					Sides.z = Sides.z * scale_y1;
					SetVtxPos( vtx, ref cp, ref Up, ref Sides );
					SetVtxUV( uvs, vtx, ref t0r, ref t1r );
					SetVtxColor( cols, vtx, ref color );
					if( --count <= 0 ){
						break;
					}
				}
			}
		}
		return;
	}

	class Ptcl
	{
		public Vector3 pos;
		public Vector3 init_pos;
		public float	life;
		public Vector3 speed;
		public float	scale_x;
		public float	scale_y;
		public uint unique;
		public Vector3 prev_pos;
		public Vector3 move_dir;
		public Vector3 fv0;
		public float	w0;
		public float	w1;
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
}//class EeL_btl_skill_atkup_01p4

}// namespace eel
