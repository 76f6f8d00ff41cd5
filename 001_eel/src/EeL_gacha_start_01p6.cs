/*
 * Emits one particle at the plug position while m_emit_count is below 1 and plays it over 24
 * frames in an orange tint. During that time its quad shrinks from 890 to 89 units and its alpha
 * rises from 0 to the plug alpha. Update runs EmitParticles, which calls UpdateParticles to write
 * m_verts, and then copies the vertices to the mesh. Slots use a sentinel frame when free and a
 * negative frame while the first age is pending. A slot is released, with its quad cleared, as
 * soon as its life is exceeded.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_gacha_start_01p6 : rymFXParticle2Base
	{
		public EeL_gacha_start_01p6() : base( 6 )
		{
		}

		/// <summary>
		/// Same slot convention: a sentinel when free, negative until the first age is applied,
		/// otherwise the age in frames. pos stays zero after emission.
		/// </summary>
		private class Ptcl
		{
			public Vector3		pos;

			public Vector3		init_pos;

			public float		frame   = 3.402823E+38f;
		};

		private class Block
		{
			public int		use_count;

			public int		idx_top;

			public Ptcl[]	ptcls	= new Ptcl[16];

			public Block( int idx )
			{
				idx_top		= idx;
				for( int i=0; i<16; ++i ){
					ptcls[i]	= new Ptcl();
				}
			}
		}

		/// <summary>
		/// One block of 16 slots, with quads starting at vertex 0.
		/// </summary>
		private Block[]		m_blocks = new Block[1];

		public override void	Init()
		{
			m_max_ptcl_num	= 2u;
			
			//----------------------------------
			//	頂点による表示初期化
			//----------------------------------
			Vector2[] uvs = new Vector2[]{
				new Vector2(0.875f, 0.375f),
				new Vector2(1.00f, 0.375f),
				new Vector2(0.875f, 0.50f),
				new Vector2(1.00f, 0.50f),
			};
			// 16 quads, so each slot of the block has its own four vertices.
			InitMesh( 16, new Color(1.00f,0.502935f,0.00f,1) * m_plug.real_color, uvs );

			for( int i=0; i<1; ++i ){
				m_blocks[i] = new Block( 64*i );
			}
		}

		public override void	Update( Camera camera, float elapsed_frame )
		{
			EmitParticles( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
		}

		//----------------------------------
		//	概要	放出
		//----------------------------------
		private void	EmitParticles( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float local_frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
			bool emit   = enable && this.CanEmit();
			if( emit ){
				m_emit_frame -= elapsed_frame;

				if( m_emit_frame <= 0.0f ){
					Vector3 pos         = m_plug.transform.position;

					// Each owed emission moves the timer 10 frames. Emissions more than 24 frames
					// late would already be dead and are skipped, and each emission raises
					// m_emit_count past the limit of 1.
					for( ; m_emit_frame <= 0.0f ; m_emit_frame += 10.0f ){
						float        t      = local_frame;
						float        st_t   = t / m_plug.frame_num;

						float	retro_frame = -m_emit_frame;
						if( retro_frame <= 24.0f && m_emit_count<1 ){
							m_emit_count++;

							Ptcl ptcl	    = null;
							int	find_x	    = m_find_x;
							int	find_y	    = m_find_y;
							int  find        = 16;
							// Searches up to 16 slots from the stored cursor for the free
							// sentinel, wrapping to block 0.
							while( find > 0 ){
								Block	block		= m_blocks[find_y];

								while( find_x < 16 ){
									if( block.ptcls[find_x].frame == 3.402823E+38f ){
										ptcl					= block.ptcls[find_x];
										block.use_count			+=1;
										m_active_num			+=1;
										m_find_x				= find_x+1;
										m_find_y				= find_y;
										find					= 0;
										break;
									}

									find_x				+=1;
									find				-=1;
								}
								find_x					= 0;
								if( (find_y+=1) >= 1 )	find_y = 0;
							}
							m_find_x = find_x;
							m_find_y = find_y;

							if( null == ptcl ){
								continue;
							}

							// Negative so the first update applies retro_frame as the age.
							ptcl.frame      = -retro_frame;
							ptcl.init_pos   = pos;

							ptcl.pos.x	    = ptcl.pos.y	= ptcl.pos.z	= 0.0f;
						}
					}
				}
			}
			
			// Runs on every update so live particles age and expire even without emission.
			UpdateParticles( elapsed_frame );
		}

		//----------------------------------
		//	概要	演算
		//----------------------------------
		private void	UpdateParticles( float elapsed_frame )
		{
			Vector3			pos, scl, rand_scl, local_scl, scl_scl;
			Quaternion		rot;
			rymMatrix3x3	mtx;

			bool enable_trs = base.GetTRS(
				out pos, out rot, out scl, out mtx,
				out rand_scl, out local_scl, out scl_scl
			);
			// Zero elapsed rebuilds quads without aging.
			bool enable = 0.0f < elapsed_frame;

			//----------------------------------
		
			Color plug_color = m_plug.real_color;
			Color color;
			{
				// Orange tint: full red, half green and no blue of the plug color.
				color = new Color();
				{ m_update_color = true; }
				color.r = plug_color.r;
				color.g = plug_color.g * 0.502935f;
				color.b = 0.0f;
			}
			// m_update_color was set true just above, so this is true and SetVtxColor writes the
			// full color.
			bool gui_update = m_plug.update_color || this.m_update_color;

			//----------------------------------
			
			Vector3 vx      = Vector3.right;
			Vector3 vy      = Vector3.up;

			Vector3		tblscl	= new Vector3(1,1,1);
			
			Vector2[]	uvs		= m_uvs;
			Color[]		colors	= m_colors;

			foreach( Block block in m_blocks ){
				if( null == block ){ break; }
				if( 0 >= block.use_count ){ continue; }

				int	active_num	= block.use_count;
				for( int i=15; i>=0; --i ){
					Ptcl	ptcl	= block.ptcls[i];
					if( 3.402823E+38f == ptcl.frame ){ continue; }

					// Vertices 4i to 4i+3 of the block belong to slot i.
					int	pi	= block.idx_top + (i<<2);

					float cur_frame, t;
					if( enable ){
						if( 0.0f <= ptcl.frame ){
							cur_frame   = elapsed_frame;
							ptcl.frame += cur_frame;
						}else {
							cur_frame   = -ptcl.frame;
							ptcl.frame  = cur_frame;
						}

						// Past 24 frames the quad is cleared and the slot freed at once, without a
						// final draw.
						if( ptcl.frame > 24.0f ){
							base.ClearVtx( pi );
							ptcl.frame  = 3.402823E+38f;
							block.use_count -= 1;
							m_active_num    -= 1;

							if( --active_num == 0 ) break;
							continue;
						}else {
							t	= ptcl.frame;
						}
					}else{
						t	= ptcl.frame;
					}

					// y is the normalized age: frame 12 gives 0.5, a size of 89 × (10 − 4.5) =
					// 489.5 and an alpha of 0.5 × plug alpha.
					float y = t * (1.0f / 24.0f);

					vx = Vector3.right;
					vy = Vector3.up;

					{
						tblscl.x = 89.0f * ( 10.0f + -9.0f*y );
						tblscl.y = 89.0f * ( 10.0f + -9.0f*y );
					}

					float f = y;
					float del_alpha = f;
					
					color.a = plug_color.a * del_alpha;

					Vector3 vpos;
					if( enable_trs ){
						vpos.x  = ptcl.pos.x * scl.x;
						vpos.y  = ptcl.pos.y * scl.y;
						vpos.z  = ptcl.pos.z * scl.z;
					}else {
						vpos    = ptcl.pos;
					}

					mtx.GetRotate( out vpos, ref vpos );

					base.Rot2Vec( ref vx, ref vy, ref mtx );

					// Adding and then removing pos leaves vpos as the rotated offset from the
					// emitter.
					vpos.x = vpos.x + pos.x;
					vpos.y = vpos.y + pos.y;
					vpos.z = vpos.z + pos.z;

					vpos.x = vpos.x - pos.x;
					vpos.y = vpos.y - pos.y;
					vpos.z = vpos.z - pos.z;
					
					//表示サイズ調整
					float  del_x = tblscl.x * scl.x;
					float  del_y = tblscl.y * scl.y;

					vx.x *= del_x;
					vx.y *= del_x;
					vx.z *= del_x;

					vy.x *= del_y;
					vy.y *= del_y;
					vy.z *= del_y;

					SetVtxPos( pi, ref vpos, ref vx,ref vy );

					if( gui_update ){
						SetVtxColor( colors, pi, ref color );
					}else {
						SetVtxAlpha( colors, pi, ref color );
					}

					// active_num ends the scan after the last live slot.
					if( --active_num == 0 )	break;
				}
			}
		}
	}
}
