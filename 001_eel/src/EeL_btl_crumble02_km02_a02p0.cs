/*
 * Emits and animates a pool of 32 particle slots, held as two blocks of 16, with each slot owning
 * four vertices of the shared mesh. Update runs _update, which counts m_emit_frame down and fills
 * free slots two at a time for each 2-frame step that has passed. Then calc_particle advances each
 * live slot, retires expired ones and writes vertex positions, UVs and colours. A slot is free
 * while its frame equals float.MaxValue, and the search cursor m_find_x/m_find_y is kept between
 * calls. Init must run first, since it creates the blocks that both methods walk.
 */
using UnityEngine;
using rhyme;

namespace eel
{

//----------------------------------------------------------------
internal class EeL_btl_crumble02_km02_a02p0 : rymFXParticle2Base
{
	//============================================================
	public EeL_btl_crumble02_km02_a02p0 ()		: base ( 0 )
	{}

	//============================================================
	private class Ptcl
	{
		/// <summary>
		/// float.MaxValue marks the slot as free; a negative value means the particle was emitted
		/// that many frames in the past and still has to catch up on its next update.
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
		/// w0 and w1 are the speed weights at the start and end of life, eased between in
		/// calc_particle.
		/// </summary>
		public float		w0, w1;
	}

	//============================================================
	private class Block
	{
		/// <summary>
		/// Live slots in this block; calc_particle uses it to stop scanning once every live slot
		/// has been handled.
		/// </summary>
		public int		use_count;
		/// <summary>
		/// First vertex index of the block: 16 slots × 4 vertices = 64, so block 1 starts at 64.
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

			// m_emit_frame is a countdown, and each pass of the loop below adds 2, so a large
			// elapsed_frame emits several batches to catch up: 0.5 − 3 = −2.5 emits batches at
			// backlog 2.5 and 0.5, then stops at 1.5.
			m_emit_frame -= elapsed_frame;

			if( m_emit_frame <= 0.0f ){
				Vector3	init_pos = m_plug.transform.position;

				while( m_emit_frame <= 0.0f ){
					float f = frame;
					float ratio = f / m_plug.frame_num;

					int emit_num = 2;
					// How many frames ago this batch was due; its particles start with this
					// backlog as a negative frame.
					float time_offs = -m_emit_frame;
					for( ; emit_num > 0; emit_num-- ){
						float		life = ( 90.0f * 0.5f ) + m_rand.GetFloatSymmetry( 30.0f * 0.5f );
						// A particle whose backlog already exceeds its life would be dead on
						// arrival, so it takes no slot.
						if( time_offs <= life ){
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							int end_idx = m_blocks.Length * 16;
							// Round-robin search over all 32 slots, starting at the saved cursor
							// and wrapping from block 1 back to block 0; i counts the checks left,
							// and the step find_x = 0 restarts each later block at slot 0.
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
								// This also runs after a hit, so the stored cursor ends as slot 0
								// of the block after the one used, replacing the values set inside
								// the loop.
								if( ++find_y >= 2 ){
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							
							if( ptcl == null ){
								// Pool full: this particle is dropped and the loop moves on to the
								// next one of the batch.
								continue;
							}

							ptcl.life = life;
							ptcl.frame = -time_offs;
							ptcl.init_pos = init_pos;
							ptcl.pos.x = m_rand.GetFloatSymmetry( 2.5f );
							ptcl.pos.y = m_rand.GetFloatSymmetry( 1.0f );
							ptcl.pos.z = 0.0f;
							// Random yaw passed as the first angle of QuaternionZXY; the other two
							// angles are zero.
							float rot_y = ( 90.0f * rymUtil.DEG2RAD ) + m_rand.GetFloatSymmetry( 270.0f * rymUtil.DEG2RAD );
							rymUtil.QuaternionZXY( out ptcl.rot, rot_y, 0.0f, 0.0f );

							// The base direction (0, −0.5, −0.866) has length 1 (0.25 + 0.75), and
							// it is then tilted by three random angles.
							ptcl.speed.x = 0.0f;
							ptcl.speed.y = -0.5f;
							ptcl.speed.z = -0.5f * 1.732050808f;
							rymUtil.RotateZXY(
								ref ptcl.speed,
								m_rand.GetFloatSymmetry( 15.0f * rymUtil.DEG2RAD ),
								m_rand.GetFloatSymmetry( 15.0f * rymUtil.DEG2RAD ),
								m_rand.GetFloatSymmetry( 15.0f * rymUtil.DEG2RAD ) );

							float rx, ry;
							// One random value feeds both axes, so scale_x always equals scale_y.
							float rnd = m_rand.GetFloatSymmetry( 0.5f * 0.5f );
							rx = ( 2.0f * 1.0f ) + rnd;
							ry = ( 2.0f * 1.0f ) + rnd;
							ptcl.scale_x = rx;
							ptcl.scale_y = ry;
							// Bits 16 and 17 of this value later choose the UV mirroring per axis.
							ptcl.unique = m_rand.GetUIntMax();
							// Start weight w0; with w1 at zero, the speed weight reaches 0 at the
							// end of life.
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
		
		// GetTRS fills the emitter's offset, rotation matrix and scale; is_trs decides whether
		// that scale is applied to particle positions.
		bool	is_trs		= GetTRS( out toffs, out qrot, out tscale, out wm,
			out tmp_vec, out vec_right, out vec_up );
		
		// With no elapsed time, particles are only redrawn: there is no ageing, movement or
		// expiry.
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

		// A null entry means Init has not filled the array, so the scan stops there.
		foreach( Block block in m_blocks ){
			if( block == null ){ break; }
			if( block.use_count == 0 ){ continue; }

			int	use_count = block.use_count;
			
			// The local use_count drops for each live slot met, so the loop ends once no live slot
			// remains in the block.
			for( int i = 16 - 1; i >= 0; --i ){
				Ptcl ptcl = block.ptcls[ i ];
				if( ptcl.frame == System.Single.MaxValue ){
					continue;
				}

				// Each slot owns four consecutive vertices: block 1, slot 3 gives 64 + 12 = 76.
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
					
					// Expired: the quad is cleared and the slot marked free before both live
					// counters are lowered.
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
							// Ease-out 2r − r²: at r = 0.5 work is 0.75, so with w1 = 0 the weight
							// is a quarter of w0.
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
					// Scale drops from 1 to 0.5 over the first 10% of life, then rises back to 1
					// at the end, with 1.111111 ≈ 1/0.9; at r = 0.55, rate is 0.5 and the scale is
					// 0.75.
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
					// Alpha rises from 0 to 1 over the first 20% of life, then falls to 0 at the
					// end; at r = 0.6 it is 1 − 0.4 × 1.25 = 0.5.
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
					// The offset added here is subtracted again just below, so tmp_vec ends as the
					// rotated position.
					tmp_vec.x += toffs.x;
					tmp_vec.y += toffs.y;
					tmp_vec.z += toffs.z;
					Rot2VecBB( out vec_right, out vec_up, ref qwork );
					tmp_vec.x -= toffs.x;
					tmp_vec.y -= toffs.y;
					tmp_vec.z -= toffs.z;
					// Quad edge vectors are scaled by the particle scale times the emitter scale.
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
