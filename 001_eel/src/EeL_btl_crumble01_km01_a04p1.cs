/*
 * Runs a second pooled particle layer over three 16-slot blocks. E emits batches of up to three
 * particles every 2 frames into free slots. P ages them, moves them with an easing speed, sizes
 * and fades them by age ratio and writes their quads. Update then copies the vertex and UV arrays
 * to the mesh. Spawn points fill an ellipse in x and y, with a depth range that narrows toward the
 * rim. Slots are free while their frame is float.MaxValue, and Init must build the mesh and blocks
 * before the first Update.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_btl_crumble01_km01_a04p1 : rymFXParticle2Base
	{
		/// <summary>
		/// Three blocks of 16 slots give 48 slots, which matches the 48 passed to InitMesh.
		/// </summary>
		Block[]	 	m_blocks = new Block[ 3 ];

		public EeL_btl_crumble01_km01_a04p1()
		: base( 1 )
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 45;

			Vector2[]	uvs = new Vector2[]{
				new Vector2(), new Vector2(), new Vector2(), new Vector2()
			};
			InitMesh(
				48,
				new Color( 0.502935f, 0.502935f, 0.491194f, 1.0f ) * m_plug.real_color,
				uvs
			);

			for( int i = 0;i < 3;i++ )
			{
				// Block base vertices are 0, 64 and 128, four per slot.
				m_blocks[ i ] = new Block( i * Block.PTCLS_NUM * 4 );
			}
		}

		public override void Update( Camera camera, float elapsed_frame )
		{
			E( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
			m_mesh.uv       = m_uvs;
		}

		private void  E( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float		frame = cur_frame - m_plug.start;

			// emit
			bool	enable = m_plug.IsEnable( cur_frame );

			if( enable && CanEmit() )
			{
				// This is a countdown timer. Each batch adds back 2 frames, so a long frame yields
				// several catch-up batches, each with its own lag o.
				m_emit_frame -= elapsed_frame;

				if( m_emit_frame <= 0 )
				{
					Vector3		root_pos = m_plug.transform.position;

					while( m_emit_frame <= 0 )
					{
						float	ratio	 = frame;
						float	ratio_0 = ratio / m_plug.frame_num;

						int	n = 3;
						float  o = -m_emit_frame;
						for(  ; n > 0;n-- )
						{
							// find block
							float  q = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
							// A particle whose life is shorter than the batch lag is skipped
							// before the search, so it never takes a slot.
							if  ( o > q )
								continue;

							// find particle
							Ptcl	ptcl = null;
							int 	find_x = m_find_x;
							int 	find_y = m_find_y;
							int 	c      = 48;

							// A ring search from the saved cursor over the three blocks gives up
							// after 48 slot checks and leaves ptcl null when the pool is full.
							while( c > 0 )
							{
								Block  b = m_blocks[ find_y ];

								while( find_x < Block.PTCLS_NUM )
								{
									if( b.ptcls[ find_x ].frame == float.MaxValue )
									{
										ptcl = b.ptcls[ find_x ];
										b.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;

										c = 0;
										break;
									}

									find_x++;
									c--;
								}

								find_x = 0;

								if( ++find_y >= 3 )
									find_y = 0;
							}

							// The cursor is stored as slot 0 of the block after the one where the
							// search stopped.
							m_find_x = find_x;
							m_find_y = find_y;

							// initialize particle
							if  ( ptcl == null )
								continue;

							ptcl.life = q;
							// The negative frame holds the lag, which P turns into a positive
							// first step.
							ptcl.frame = -o;
							ptcl.init_pos = root_pos;

						 	// calc rotate/speed
						 	float	rand_0     = ( float )m_rand.GetFloat( Mathf.PI );
						 	float	rand_1     = ( float )m_rand.GetFloat();
							float	rand_0_sin;
						 	float	rand_0_cos;
						 	rymSinCos.Get( rand_0, out rand_0_sin, out rand_0_cos );

						 	// Taking the square root pushes the radius outward, so points spread
						 	// over the ellipse area instead of bunching at its centre; rand_1 =
						 	// 0.25 gives radius 0.5. The half-axes are 0.10 in x and 0.75 in y.
						 	float	rand_0_aff = rymUtil.FastSqrt( rand_1 );
						 	ptcl.pos.x = 0.10f * rand_0_aff * rand_0_sin;
						 	ptcl.pos.y = 0.75f * rand_0_aff * rand_0_cos;

						 	// The radius is mapped to an angle of up to π/2, so its cosine is 1 at
						 	// the centre and 0 at the rim.
						 	rand_0_aff  = rand_0_aff * Mathf.PI / 2;
						 	float	rand_0_aff_sin;
						 	float	rand_0_aff_cos;
						 	rymSinCos.Get( rand_0_aff, out rand_0_aff_sin, out rand_0_aff_cos );

						float	rand_1_aff = m_rand.GetFloatSymmetry();
						if( rand_1_aff >= 0 )
						{
							// Folds the symmetric value s into ±(1 − s²) while keeping its sign,
							// so s = 0.5 gives 0.75 and s = −0.5 gives −0.75.
							rand_1_aff = 1 - rand_1_aff * rand_1_aff;
						}
						else
						{
							rand_1_aff = -1 + rand_1_aff * rand_1_aff;
						}

						 	// Depth is 4 × rand_1_aff at the centre and shrinks to zero at the rim
						 	// through the square root of the cosine.
						 	ptcl.pos.z = 4 * rand_1_aff * rymUtil.FastSqrt( rand_0_aff_cos );

						 	// Random roll around Z, centred on π/2.
						 	float	rand_5 = Mathf.PI / 2 + m_rand.GetFloatSymmetry( Mathf.PI * 3 / 2 );
							rymUtil.QuaternionZXY( out ptcl.rot, rand_5, 0, 0 );

						 	// Speed points along the spawn offset and is then turned by up to 30
						 	// degrees about each axis.
						 	ptcl.speed = ptcl.pos;
						 	ptcl.speed.Normalize();
						 	rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( 0.523599f ), m_rand.GetFloatSymmetry( 0.523599f ), m_rand.GetFloatSymmetry( 0.523599f ) );
						
						 	// calc scale
						 	float	aff = m_rand.GetFloatSymmetry( 0.25f );
						 	// One random offset feeds both axes, so every quad stays square.
						 	float		rand_2 = 2 + aff;
						 	float		rand_3 = 2 + aff;

						 	// set scale
						 	ptcl.scale_x = rand_2;
						 	ptcl.scale_y = rand_3;

						 	// calc unique
						 	ptcl.unique = m_rand.GetUIntMax();
						}

						m_emit_frame += 2.0f;
					}
				}
			}

			P( elapsed_frame );
		}

		private void  P( float elapsed_frame )
		{
			// initialize
			Vector3		root_pos;
			Quaternion	root_rot;
			Vector3		root_scale;
			rymMatrix3x3  root_mtx;
			Vector3		centor_unit;
			Vector3		right_unit;
			Vector3		up_unit;

			// enable_trs decides whether local offsets take the root scale. With elapsed_frame at
			// or below zero, particles neither age nor move, but their quads are rebuilt.
			bool		enable_trs = GetTRS( out root_pos, out root_rot, out root_scale, out root_mtx, out centor_unit, out right_unit, out up_unit );

			// particle
			bool		enable_update = elapsed_frame > 0 ? true : false;

			Vector2	uv0	= new Vector2( 0.0f, 0.0f );
			Vector2	uv1	= new Vector2( 1.0f, 1.0f );
			Vector2	uv_rev = new Vector2();
			Vector2	uv_org = new Vector2();

			Color   orig_col = m_plug.real_color;
			Color		col;
			col = new Color( 0, 0, 0, 0 );
			// m_update_color is set on every call, so enable_col is true and each particle's
			// colour, including its fade alpha, gets written.
			m_update_color =	 true;
			// The tint is fixed for the whole call; only alpha varies per particle below.
			col.r = orig_col.r * 0.502935f;
			col.g = orig_col.g * 0.502935f;
			col.b = orig_col.b * 0.491194f;

			bool		enable_col = m_plug.update_color || m_update_color;

			Quaternion  ptcl_rot    = new Quaternion();
			Vector3	 ptcl_scl    = new Vector3( 1, 1, 1 );

			Vector2[]  uvs    = m_uvs;
			Color[]	colors = m_colors;

			foreach( Block block in m_blocks )
			{
				if  ( block == null )
					break;
				if  ( block.use_count <= 0 )
					continue;

				// Counts live particles still to visit, so the reverse scan ends at the last one.
				int		block_remain = block.use_count;

				for( int i = Block.PTCLS_NUM-1;i >= 0;i-- )
				{
					// Slot i of a block starts at vertex idx_top + 4i.
					Ptcl	ptcl = block.ptcls[ i ];
					if  ( ptcl.frame == float.MaxValue )
						continue;

					// index
					int	index = block.idx_top + ( i << 2 );

					// check
					float	frame, delta, ratio_0;

					if( enable_update )
					{
						// update frame
						if( ptcl.frame >= 0 )
						{
							delta = elapsed_frame;
							ptcl.frame += delta;
						}
						else
						{
							// On a newborn's first update, frame -o becomes o, and o is also the
							// movement step.
							delta = -ptcl.frame;
							ptcl.frame = delta;
						}

						if  ( ptcl.frame > ptcl.life )
						{
							// An expired particle clears its quad, frees its slot and releases
							// both counts.
							ClearVtx( index );
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							
							if( --block_remain == 0 )
								break;

							continue;
						}

					 	// move
						frame   = ptcl.frame;
						ratio_0 = frame / ptcl.life;

					 	float	r0_mov_func = ratio_0;
						// The ease-out 2r − r² runs from 0 at birth to 1 at the end of life.
						r0_mov_func = -r0_mov_func * ( r0_mov_func - 2 );

					 	// Speed falls from 0.04 to 0 per frame; at r = 0.5 the ease is 0.75 and
					 	// speed is 0.01.
					 	float	speed = 0.04f + ( -0.04f ) * r0_mov_func;
					 	delta = speed * delta;

					 	ptcl.pos.x += ptcl.speed.x * delta;
					 	ptcl.pos.y += ptcl.speed.y * delta;
					 	ptcl.pos.z += ptcl.speed.z * delta;
					}
					else
					{
						// get normal
						frame   = ptcl.frame;
						ratio_0 = frame / ptcl.life;
					}

					// calc scale
					ptcl_rot = ptcl.rot;

					float	set_scale_hrz;
					float	set_scale_vtc;
					float	r0_scl_50;

					float r0_scl_func = ratio_0;
					// Size drops linearly from 1 to 0.5 over the first tenth of life, then grows
					// back to 1 at r = 1, since 1.111111 ≈ 1/0.9. At r = 0.55 the factor is 0.75.
					if( r0_scl_func < 0.1f )
					{
					 	r0_scl_50 = r0_scl_func * 10.0f;
					 	set_scale_hrz = 1.0f + ( -0.5f ) * r0_scl_50;
					 	set_scale_vtc = 1.0f + ( -0.5f ) * r0_scl_50;
					}
					else
					{
					 	r0_scl_50 = ( r0_scl_func - 0.1f ) * 1.111111f;
					 	set_scale_hrz = 0.5f + ( 0.5f ) * r0_scl_50;
					 	set_scale_vtc = 0.5f + ( 0.5f ) * r0_scl_50;
					}

					ptcl_scl.x = ptcl.scale_x * set_scale_hrz;
					ptcl_scl.y = ptcl.scale_y * set_scale_vtc;

					// calc fade
					float	set_add_color;

					float r0_col_func = ratio_0;
					// Alpha rises from 0 to 1 over the first fifth of life and falls back to 0 by
					// r = 1; at r = 0.6 it is 0.5.
					if( r0_col_func < 0.2f )
					{
						r0_col_func = r0_col_func * 5.0f;
						set_add_color = r0_col_func;
					}
					else
					{
						r0_col_func = ( r0_col_func - 0.2f ) * 1.25f;
						set_add_color = 1.0f + ( -1.0f ) * r0_col_func;
					}

					col.a = orig_col.a * set_add_color;

					// Bits 16 and 17 of the random unique value mirror the UV rectangle on each
					// axis.
					if( ( ptcl.unique & 0x00010000 ) == 0 )
					{
						uv_rev.x = uv1.x;
						uv_org.x = uv0.x;
					}
					else
					{
						uv_rev.x = uv0.x;
						uv_org.x = uv1.x;
					}
					if	( ( ptcl.unique & 0x00020000 ) == 0 )
					{
						uv_rev.y = uv1.y;
						uv_org.y = uv0.y;
					}
					else
					{
						uv_rev.y = uv0.y;
						uv_org.y = uv1.y;
					}

					// calculate : position
					if( enable_trs )
					{
						// The local offset, scaled by the root scale when enable_trs is set, is
						// rotated by the root matrix.
						centor_unit.x = ptcl.pos.x * root_scale.x;
						centor_unit.y = ptcl.pos.y * root_scale.y;
						centor_unit.z = ptcl.pos.z * root_scale.z;
					}
					else
					{
						centor_unit = ptcl.pos;
					}

					root_mtx.GetRotate( out centor_unit, ref centor_unit );

					centor_unit.x += root_pos.x;
					centor_unit.y += root_pos.y;
					centor_unit.z += root_pos.z;

					// rotation
					Rot2VecBB( out right_unit, out up_unit, ref ptcl_rot );

					centor_unit.x -= root_pos.x;
					centor_unit.y -= root_pos.y;
					centor_unit.z -= root_pos.z;

					// Billboard axes from the particle's rotation are stretched by particle size
					// times root scale.
					float	scale_hrz = ptcl_scl.x * root_scale.x;
					float	scale_vtc = ptcl_scl.y * root_scale.y;

					right_unit.x *= scale_hrz;
					right_unit.y *= scale_hrz;
					right_unit.z *= scale_hrz;
					up_unit.x *= scale_vtc;
					up_unit.y *= scale_vtc;
					up_unit.z *= scale_vtc;

					// update
					SetVtxPos( index, ref centor_unit, ref right_unit, ref up_unit );

					SetVtxUV( uvs, index, ref uv_rev, ref uv_org );

					if	( enable_col )
					{
						SetVtxColor( colors, index, ref col );
					}
					else
						SetVtxAlpha( colors, index, ref col );

					if( --block_remain == 0 )
						break;
				}
			}
		}

		/// <summary>
		/// Per-slot state. frame starts at float.MaxValue, so every new slot begins free.
		/// </summary>
		class Ptcl
		{
			public Vector3		 pos;
			public Vector3		 init_pos;
			public float		life;
			public Vector3		 speed;
			public Quaternion	rot;
			public float		 scale_x;
			public float		 scale_y;
			public uint		   unique;
			public float		frame = float.MaxValue;
		}

		class Block
		{
			public int	 use_count;
			public int  idx_top;
			public const int   PTCLS_NUM = 16;
			public Ptcl[]	ptcls = new Ptcl[ PTCLS_NUM ];

			// constructor
			public Block( int  idx )
			{
				idx_top = idx;

				for( int i = 0;i < PTCLS_NUM;i++ )
				{
					ptcls[ i ] = new Ptcl();
				}
			}
		}
	}
}
