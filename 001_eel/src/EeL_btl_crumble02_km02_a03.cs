/*
 * Registers a two-layer effect component and supplies the particle logic for its first layer. In
 * IS the component hands its encoded DATA string to the base _init, and in O it builds a layer
 * object on request by index, with 0 giving the particle class below. That class keeps 32 particle
 * slots in two blocks of 16, four vertices each. Its _update counts m_emit_frame down and fills
 * free slots two per 2-frame step from a saved search cursor, and calc_particle ages, moves,
 * scales and fades each live slot and writes its quad. A slot is free while its frame holds
 * float.MaxValue.
 */
using UnityEngine;
using rhyme;

namespace eel
{

/// <summary>
/// Places the component in the menu under the same name that GetName returns.
/// </summary>
[AddComponentMenu( "EeL/EeL_btl_crumble02_km02_a03" )]
public class EeL_btl_crumble02_km02_a03 : rymFXScript
{
	//============================================================
	//
	//============================================================
	// Data.
	static string	DATA =
		"AgMxAAMAAjEAAjEAB2VmX3Ntb2tlX2EAB2VmX3BpZWNlX2EAWAIAAB4AAAAeAAAAAgAAAAAAgMAAAIA/zcwsQAAAAEAO" +
		"AAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgMDNzMw9AADAP2YrAAAAAAAA2w/JvwAA" +
		"AAAQJwAAAADAPpqZGT8AAAAAAAAAAPgqAQBmKwAA2w/JPwAAAAAAAAAA4C4CAKgvAAAAAAAAqC8BAAAAAAAWTgAAFk4A" +
		"ALBPAAAwdQAA";
	
	//============================================================
	protected override void IS()
	{
		// Passes the encoded layer data to the base initialiser.
		base._init( DATA ); 
	}
	
	//============================================================
	protected override rymFXObject O( int i, object[] o )
	{
		// Index 0 builds the layer class defined below, whose constructor passes 0 to its base;
		// any index other than 0 or 1 yields null.
		switch( i ){
		case 0:	return new EeL_btl_crumble02_km02_a03p0();
		case 1:	return new EeL_btl_crumble02_km02_a03p1();
		}
		return null;
	}
	
	//============================================================
	// Id.
	//============================================================
	public override uint GetStamp()	{	return 2014071712;	}
	public override string GetName()	{	return "EeL_btl_crumble02_km02_a03";	}
}


//----------------------------------------------------------------
internal class EeL_btl_crumble02_km02_a03p0 : rymFXParticle2Base
{
	//============================================================
	public EeL_btl_crumble02_km02_a03p0 ()		: base ( 0 )
	{}

	//============================================================
	private class Ptcl
	{
		/// <summary>
		/// float.MaxValue means free; a negative value is a backlog of frames applied at the first
		/// update.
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
		/// Start and end weights on the speed; w1 is set to zero at emission.
		/// </summary>
		public float		w0, w1;
	}

	//============================================================
	private class Block
	{
		/// <summary>
		/// Count of live slots in this block, which lets calc_particle stop its scan early.
		/// </summary>
		public int		use_count;
		/// <summary>
		/// Index of the block's first vertex, at 16 × 4 = 64 vertices per block.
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

		InitMesh( 32, new Color( 502935.0f / 1000000.0f, 502935.0f / 1000000.0f, 491194.0f / 1000000.0f, 1.0f ) * m_plug.real_color, new Vector2[ 4 ] );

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
		float		frame = cur_frame - m_plug.start;
		
		// emit.
		bool enable = m_plug.IsEnable( cur_frame );
		if( enable && CanEmit() ){

			// Countdown: each loop pass below adds 2 and emits a pair, so 0.5 − 3 = −2.5 gives
			// pairs at backlog 2.5 and 0.5 before stopping at 1.5.
			m_emit_frame -= elapsed_frame;

			if( m_emit_frame <= 0.0f ){
				Vector3	init_pos = m_plug.transform.position;

				while( m_emit_frame <= 0.0f ){
					float f = frame;
					float ratio = f / m_plug.frame_num;

					int emit_num = 2;
					float time_offs = -m_emit_frame;
					for( ; emit_num > 0; emit_num-- ){
						float		life = ( 90.0f * 0.5f ) + m_rand.GetFloatSymmetry( 30.0f * 0.5f );
						// A backlog longer than the new life means the particle would already be
						// dead, so it takes no slot.
						if( time_offs <= life ){
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							int end_idx = m_blocks.Length * 16;
							// Circular search of all 32 slots starting at the cursor; i counts the
							// remaining checks, and the loop step restarts each later block at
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
								// Also reached after a hit, so the saved cursor becomes slot 0 of
								// the next block, overriding the values set on the hit.
								if( ++find_y >= 2 ){
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							
							if( ptcl == null ){
								// No free slot: skip this particle and try the next one of the
								// pair.
								continue;
							}

							ptcl.life = life;
							ptcl.frame = -time_offs;
							ptcl.init_pos = init_pos;
							ptcl.pos.x = m_rand.GetFloatSymmetry( 2.5f );
							ptcl.pos.y = m_rand.GetFloatSymmetry( 1.0f );
							ptcl.pos.z = 0.0f;
							float rot_y = ( 90.0f * rymUtil.DEG2RAD ) + m_rand.GetFloatSymmetry( 270.0f * rymUtil.DEG2RAD );
							rymUtil.QuaternionZXY( out ptcl.rot, rot_y, 0.0f, 0.0f );

							// The starting direction (0, −0.5, −0.866) has unit length, and it is
							// then tilted by three random angles.
							ptcl.speed.x = 0.0f;
							ptcl.speed.y = -0.5f;
							ptcl.speed.z = -0.5f * 1.732050808f;
							rymUtil.RotateZXY(
								ref ptcl.speed,
								m_rand.GetFloatSymmetry( 15.0f * rymUtil.DEG2RAD ),
								m_rand.GetFloatSymmetry( 15.0f * rymUtil.DEG2RAD ),
								m_rand.GetFloatSymmetry( 15.0f * rymUtil.DEG2RAD ) );

							float rx, ry;
							// A shared random value keeps scale_x equal to scale_y.
							float rnd = m_rand.GetFloatSymmetry( 0.5f * 0.5f );
							rx = ( 2.0f * 1.0f ) + rnd;
							ry = ( 2.0f * 1.0f ) + rnd;
							ptcl.scale_x = rx;
							ptcl.scale_y = ry;
							// Bits 16 and 17 later pick the UV mirroring per axis.
							ptcl.unique = m_rand.GetUIntMax();
							ptcl.w0 = ( (0.2f * 0.5f) * 1.0f ) + m_rand.GetFloatSymmetry( 0.1f * 0.5f );
							ptcl.w1 = 0.0f;
						}
					}
					m_emit_frame += 2.0f;
				}
			}
		}
		
		// update.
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
		
		// No elapsed time means redraw only, with no ageing, movement or expiry.
		bool	is_update = elapsed_frame > 0.0f;

		Vector2	uv00 = new Vector2( 0.0f, 0.0f );
		Vector2	uv11 = new Vector2( 1.0f, 1.0f );
		Vector2	uv0, uv1;
		Color	real_color = m_plug.real_color;
		Color	color;
		m_update_color = true;
		color.r = real_color.r * 502935.0f / 1000000.0f;
		color.g = real_color.g * 502935.0f / 1000000.0f;
		color.b = real_color.b * 491194.0f / 1000000.0f;
		bool	update_color = (m_plug.update_color || m_update_color);
		Quaternion	qwork;
		Vector3		scale = new Vector3( 1.0f, 1.0f, 1.0f );
		
		Vector2[]	uvs = m_uvs;
		Color[]	cols = m_colors;

		foreach( Block block in m_blocks ){
			if( block == null ){ break; }
			if( block.use_count == 0 ){ continue; }

			int	use_count = block.use_count;
			
			// Slots are scanned from 15 down; the local count ends the loop after the last live
			// slot.
			for( int i = 16 - 1; i >= 0; --i ){
				Ptcl ptcl = block.ptcls[ i ];
				if( ptcl.frame == System.Single.MaxValue ){
					continue;
				}

				// Four vertices per slot: block 1, slot 2 gives 64 + 8 = 72.
				int	vtx_idx = block.idx_top + ( i << 2 );

				// update
				float	time, ratio;
				if( is_update ){
					if( ptcl.frame >= 0.0f ){
						time = elapsed_frame;
						ptcl.frame += time;
					}else{
						// The first update after emission uses the backlog as the step: frame −2.5
						// becomes 2.5.
						time = -ptcl.frame;
						ptcl.frame = time;
					}
					
					// Retire: clear the quad, free the slot and lower both counters.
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
					
					// position.
					{
						float	w;
						float	work	= ratio;
						{
							// Ease-out 2r − r², so the weight falls fast early; at r = 0.5, w = w0
							// + (0 − w0) × 0.75 = 0.25 w0.
							work = -work * ( work - 2.0f );
						}
						w = ptcl.w0 + ( ptcl.w1 - ptcl.w0 ) * work;
						time *= w;
	
						ptcl.pos.x += ptcl.speed.x * time;
						ptcl.pos.y += ptcl.speed.y * time;
						ptcl.pos.z += ptcl.speed.z * time;
					}
				}else{
					float frame = ptcl.frame;
					ratio = frame / ptcl.life;
				}
				
				qwork = ptcl.rot;
				
				// scale.
				float	scale_x, scale_y;
				{
					float	rate = ratio;
					// Scale halves over the first 10% of life and returns to full size by the end;
					// at r = 0.1 it is 0.5, and at r = 1 it is 1.
					if( rate < 0.1f ){ rate *= 10.0f;
						scale_x = 1.0f + -0.5f * rate;
						scale_y = 1.0f + -0.5f * rate;
					}else{ rate = (rate - 0.1f) * 1.111111f;
						scale_x = 0.5f + 0.5f * rate;
						scale_y = 0.5f + 0.5f * rate;
					}
				}
				scale.x = ptcl.scale_x * scale_x;
				scale.y = ptcl.scale_y * scale_y;

				// color.
				float	alpha;
				{
					float	rate = ratio;
					// Alpha fades in over the first 20% of life and out over the remaining 80%; r
					// = 0.2 gives 1, and r = 0.6 gives 0.5.
					if( rate < 0.2f ){ rate *= 5.0f;
						alpha = rate;
					}else{ rate = (rate - 0.2f) * 1.25f;
						alpha = 1.0f - rate;
					}
					color.a = real_color.a * alpha;
				}
				
				// uv.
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
				
				// position.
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
					// The offset is added here and subtracted below, so it cancels out.
					tmp_vec.x += toffs.x;
					tmp_vec.y += toffs.y;
					tmp_vec.z += toffs.z;
					Rot2VecBB( out vec_right, out vec_up, ref qwork );
					tmp_vec.x -= toffs.x;
					tmp_vec.y -= toffs.y;
					tmp_vec.z -= toffs.z;
					// Edge vectors grow with both the particle scale and the emitter scale.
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
					if( update_color ){
						SetVtxColor( cols, vtx_idx, ref color );
					}else{
						SetVtxAlpha( cols, vtx_idx, ref color );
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
