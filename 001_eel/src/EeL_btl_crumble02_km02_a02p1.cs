/*
 * Emits and animates 32 pooled particle slots, held as two blocks of 16, with four mesh vertices
 * per slot. _update emits one particle for each 2-frame step of the m_emit_frame countdown and
 * places it in the first free slot found from a saved cursor. calc_particle then ages, moves,
 * spins, shrinks and lowers each live particle before writing its quad. A slot is free while its
 * frame is float.MaxValue, and the blocks created by Init must exist before Update runs. Colour is
 * written only when the plug or m_update_color asks for it.
 */
using UnityEngine;
using rhyme;

namespace eel
{
/// <summary>
/// btl_crumble02_km02_a02残骸
/// </summary>

//----------------------------------------------------------------
internal class EeL_btl_crumble02_km02_a02p1 : rymFXParticle2Base
{
	//============================================================
	public EeL_btl_crumble02_km02_a02p1 ()	: base ( 1 )
	{}

	//============================================================
	private class Ptcl
	{
		/// <summary>
		/// float.MaxValue marks a free slot; a negative value is the backlog in frames still to be
		/// applied at the first update.
		/// </summary>
		public float		frame = System.Single.MaxValue;
		public Vector3		pos;
		public Vector3		init_pos;
		public float		life;
		public Vector3		speed;
		public Quaternion	rot;
		public float		scale_x, scale_y;
		public uint			unique;
		/// <summary>
		/// w0/w1 are the start and end speed weights; w2/w3 are the start and end of an extra spin
		/// angle.
		/// </summary>
		public float		w0, w1, w2, w3;
	}

	//============================================================
	private class Block
	{
		/// <summary>
		/// Live slots in the block, used to end the scan in calc_particle early.
		/// </summary>
		public int		use_count;
		/// <summary>
		/// The block's first vertex: 16 slots × 4 vertices puts block 1 at 64.
		/// </summary>
		public int		idx_top;
		public Ptcl[]	ptcls = new Ptcl[ 16 ];

		//====================
		public Block( int idx )
		{
			idx_top = idx;
			for( int i = 0; i < 16; ++i ){
				ptcls[ i ] = new Ptcl();
			}
		}
	}
	private Block[]	m_blocks = new Block[ 2 ];

	//============================================================
	public override void Init ()
	{
		m_max_ptcl_num = 30;

		InitMesh( 32, new Color( 502935.0f / 1000000.0f, 502935.0f / 1000000.0f, 502935.0f / 1000000.0f, 1.0f ) * m_plug.real_color, new Vector2[ 4 ] );

		for( int i = 0; i < 2; ++i ){
			m_blocks[ i ] = new Block( i * 64 );
		}
	}

	//============================================================
	public override void Update( Camera camera, float elapsed_frame )
	{
		_update( elapsed_frame, m_fx.GetCurFrame(), true );

		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	//============================================================
	private void _update( float elapsed_frame, float cur_frame, bool enable_skip )
	{
		float frame = cur_frame - m_plug.start;

		// Emit.
		bool enable = m_plug.IsEnable( cur_frame );
		if( enable && CanEmit() ){

			m_emit_frame -= elapsed_frame;

			if( m_emit_frame <= 0.0f ){
				Vector3	init_pos = m_plug.transform.position;

				// One particle per 2 frames of countdown; the increment also runs after continue,
				// so a full pool cannot stall the loop. For example, a countdown of −3 emits at
				// backlog 3 and 1, then stops at 1.
				for( ; m_emit_frame <= 0.0f; m_emit_frame += 2.0f ){
					float f = frame;
					float ratio = f / m_plug.frame_num;

					float time_offs = -m_emit_frame;
					// Life is 90 plus GetFloatSymmetry(30); a particle whose backlog already
					// exceeds it takes no slot.
					float life = 90.0f + m_rand.GetFloatSymmetry( 30.0f );
					if( time_offs <= life ){
						Ptcl ptcl = null;
						int find_x = m_find_x;
						int find_y = m_find_y;
						int end_idx = m_blocks.Length * 16;
						// Checks up to all 32 slots from the saved cursor, wrapping from block 1
						// back to block 0; the loop step resets find_x so later blocks start at
						// slot 0.
						for( int i = end_idx; i > 0; find_x = 0 ){
							Block block = m_blocks[ find_y ];
							while( find_x < 16 ){
								if( block.ptcls[ find_x ].frame == System.Single.MaxValue ){
									ptcl = block.ptcls[ find_x ];
									block.use_count++;
									++m_active_num;
									m_find_x = find_x + 1;
									m_find_y = find_y;
									i = 0;
									break;
								}
								find_x++;
								i--;
							}
							// This runs after a hit too, so the stored cursor becomes slot 0 of
							// the following block.
							if( ++find_y >= 2 ){
								find_y = 0;
							}
						}
						m_find_x = find_x;
						m_find_y = find_y;
						
						if( ptcl == null ){
							continue;
						}

						ptcl.life = life;
						ptcl.frame = -time_offs;;
						ptcl.init_pos = init_pos;
						ptcl.pos.x = m_rand.GetFloatSymmetry( 2.0f );
						ptcl.pos.y = m_rand.GetFloatSymmetry( 0.5f );
						ptcl.pos.z = 0.0f;
						float rot_y = m_rand.GetFloatSymmetry( 360.0f * rymUtil.DEG2RAD );
						rymUtil.QuaternionZXY( out ptcl.rot, rot_y, 0.0f, 0.0f );
						// The base direction (0, −0.1736, −0.9848) has length 1 (0.0302 + 0.9698),
						// and it then gets three random tilts.
						ptcl.speed.x = 0.0f;
						ptcl.speed.y = -(1.0f * 0.17364818f);
						ptcl.speed.z = -(1.0f * 0.98480775f);
						rymUtil.RotateZXY( ref ptcl.speed,
							m_rand.GetFloatSymmetry( 10.0f * rymUtil.DEG2RAD ),
							m_rand.GetFloatSymmetry( 10.0f * rymUtil.DEG2RAD ),
							m_rand.GetFloatSymmetry( 10.0f * rymUtil.DEG2RAD ) );
						// x and y take separate random values here, so a quad's width and height
						// can differ.
						float rx = ( 0.5f * 0.5f ) + m_rand.GetFloatSymmetry( 0.2f * 0.5f );
						float ry = ( 0.5f * 0.5f ) + m_rand.GetFloatSymmetry( 0.2f * 0.5f );
	
						ptcl.scale_x = rx;
						ptcl.scale_y = ry;
						ptcl.unique = m_rand.GetUIntMax();
						ptcl.w0 = 0.12f + m_rand.GetFloatSymmetry( 0.03f );
						ptcl.w1 = ( 0.08f * 0.5f ) + m_rand.GetFloatSymmetry( 0.02f * 0.5f );
						ptcl.w2 = 0.0f;
						// w3 is the random spin reached at the end of life, starting from w2 = 0.
						ptcl.w3 = m_rand.GetFloatSymmetry( rymUtil.PI );
					}
				}
			}
		}
		
		// Update.
		calc_particle( elapsed_frame );
	}

	//============================================================
	private void calc_particle( float elapsed_frame )
	{
		Vector3	toffs, tscale, tmp_vec, vec_right, vec_up;
		Quaternion	qrot;
		rymMatrix3x3	wm;
		
		bool	is_trs		= GetTRS( out toffs, out qrot, out tscale, out wm,
			out tmp_vec, out vec_right, out vec_up );
		
		// Zero elapsed time redraws without ageing, moving or retiring anything.
		bool is_update = elapsed_frame > 0.0f;

		Vector2	uv00 = new Vector2( 0.0f, 0.0f );
		Vector2	uv11 = new Vector2( 1.0f, 1.0f );
		Vector2	uv0, uv1;
		Color	real_color = m_plug.real_color;
		Color	color = new Color(
			real_color.r * 502935.0f / 1000000.0f,
			real_color.g * 502935.0f / 1000000.0f,
			real_color.b * 502935.0f / 1000000.0f,
			real_color.a );
		bool update_color = (m_plug.update_color || m_update_color);
		Quaternion	qwork;
		Vector3		scale = new Vector3( 1.0f, 1.0f, 1.0f );
		
		Vector2[]	uvs = m_uvs;
		Color[]	cols = m_colors;

		foreach( Block block in m_blocks ){
			if( block == null ){ break; }
			if( block.use_count == 0 ){ continue; }

			int	use_count = block.use_count;
			
			for( int i = 16 - 1; i >= 0; --i ){
				Ptcl ptcl = block.ptcls[ i ];
				if( ptcl.frame == System.Single.MaxValue ){
					continue;
				}

				// Four consecutive vertices per slot: block 0, slot 5 gives 20.
				int	vtx_idx = block.idx_top + ( i << 2 );

				// update
				float	time, ratio;
				if( is_update ){
					if( ptcl.frame >= 0.0f ){
						time = elapsed_frame;
						ptcl.frame += time;
					}else{
						time = -ptcl.frame;
						ptcl.frame = time;
					}
					
					// Expired slot: clear its quad, mark it free and lower both live counters.
					if( ptcl.frame > ptcl.life ){
						ClearVtx( vtx_idx );
						ptcl.frame = System.Single.MaxValue;
						block.use_count--;
						--m_active_num;
						if( --use_count == 0 ){
							break;
						}
						continue;
					}
					
					float frame = ptcl.frame;
					ratio = frame / ptcl.life;
					
					// Position.
					{
						float	work	= ratio;
						{
							// Ease-in r²: the weight moves from w0 toward w1 slowly at first; at r
							// = 0.5 it is w0 + 0.25 × (w1 − w0).
							work *= work;
						}
						float	w	= ptcl.w0 + ( ptcl.w1 - ptcl.w0 ) * work;
						time *= w;

						ptcl.pos.x += ptcl.speed.x * time;
						ptcl.pos.y += ptcl.speed.y * time;
						ptcl.pos.z += ptcl.speed.z * time;
					}
				}else{
					float frame = ptcl.frame;
					ratio = frame / ptcl.life;
				}

				// Rot.
				{
					// The spin angle grows linearly with age and is combined with the base
					// rotation.
					float rot = ptcl.w2 + ( ptcl.w3 - ptcl.w2 ) * ratio;
					rymUtil.QuaternionZXY( out qwork, rot, 0.0f, 0.0f );
					rymUtil.QuaternionMul( ref qwork, ref ptcl.rot );
				}
				
				//Scale.
				float	scale_x, scale_y;
				{
					float	rate = ratio;
					// Shrinks from 1 to 0.4 along r²; at r = 0.5 the scale is 1 − 0.6 × 0.25 =
					// 0.85.
					rate *= rate;
					scale_x = 1.0f + -0.6f * rate;
					scale_y = 1.0f + -0.6f * rate;
				}
				scale.x = ptcl.scale_x * scale_x;
				scale.y = ptcl.scale_y * scale_y;
				
				// UV.
				if( ( ptcl.unique & ( 1 << 16 ) ) == 0 ){
					uv0.x = uv11.x;
					uv1.x = uv00.x;
				}else{
					uv0.x = uv00.x;
					uv1.x = uv11.x;
				}
				if( ( ptcl.unique & ( 1 << 17 ) ) == 0 ){
					uv0.y = uv11.y;
					uv1.y = uv00.y;
				}else{
					uv0.y = uv00.y;
					uv1.y = uv11.y;
				}
				
				// Position.
				{
					if( is_trs ){
						tmp_vec.x = ptcl.pos.x * tscale.x;
						tmp_vec.y = ptcl.pos.y * tscale.y;
						tmp_vec.z = ptcl.pos.z * tscale.z;
					}else{
						tmp_vec = ptcl.pos;
					}
					// Rotates the local position, scaled when is_trs is set, by the emitter
					// matrix.
					wm.GetRotate( out tmp_vec, ref tmp_vec );
					tmp_vec.x += toffs.x;
					tmp_vec.y += toffs.y;
					tmp_vec.z += toffs.z;
					// The drop comes from total age rather than being accumulated: f(f + 1)/2 ×
					// 0.002, so at f = 60 the quad sits 1830 × 0.002 = 3.66 lower.
					float f = ptcl.frame;
					float work = f * 0.5f * ( f + 1.0f );
					tmp_vec.y += work * ( -0.002f );
					Rot2VecBB( out vec_right, out vec_up, ref qwork );
					// Removes the offset added above, leaving the rotated and lowered position.
					tmp_vec.x -= toffs.x;
					tmp_vec.y -= toffs.y;
					tmp_vec.z -= toffs.z;
					// Edge vectors take the particle scale times the emitter scale.
					float sx = scale.x * tscale.x;
					float sy = scale.y * tscale.y;
					vec_right.x *= sx;
					vec_right.y *= sx;
					vec_right.z *= sx;
					vec_up.x *= sy;
					vec_up.y *= sy;
					vec_up.z *= sy;
					SetVtxPos( vtx_idx, ref tmp_vec, ref vec_right, ref vec_up );
					SetVtxUV( uvs, vtx_idx, ref uv0, ref uv1 );
					// When update_color is false, no colour is written for this slot.
					if( update_color ){
						SetVtxColor( cols, vtx_idx, ref color );
					}
				}

				if( --use_count == 0 ){
					break;
				}
			}
		}
	}
}


}
