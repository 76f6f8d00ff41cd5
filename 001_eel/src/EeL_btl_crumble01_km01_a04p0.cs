/*
 * Drives a pooled particle effect. Each frame E emits particles on a fixed timer into free slots
 * of six 16-slot blocks. P then ages, moves and expires the live particles and writes their quads
 * into the shared vertex, UV and colour arrays. Update finally assigns those arrays to the mesh. A
 * slot is free while its frame is float.MaxValue, and a block's use_count and m_active_num count
 * the taken ones. Init must run before Update, because it builds the mesh and the blocks.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_btl_crumble01_km01_a04p0 : rymFXParticle2Base
	{
		/// <summary>
		/// Six blocks of 16 slots give 96 particle slots, which matches the 96 passed to InitMesh,
		/// and each slot owns four vertices starting at its index.
		/// </summary>
		Block[]		m_blocks = new Block[ 6 ];

		public EeL_btl_crumble01_km01_a04p0()
		: base( 0 )
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 90;

			Vector2[]	uvs = new Vector2[]{ new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			InitMesh(
				96,
				new Color( 0.502935f, 0.502935f, 0.502935f, 1.0f ) * m_plug.real_color,
				uvs
			 );

			for( int i = 0;i < 6;i++ )
			{
				// The base vertex is block index times 16 slots times 4 vertices, so block 2
				// starts at vertex 128 and the blocks tile the mesh without overlap.
				m_blocks[ i ] = new Block( i * 16 * 4 );
			}
		}

		public override void Update( Camera camera, float elapsed_frame )
		{
			// Simulation runs before the arrays are assigned, so the mesh receives this frame's
			// vertices and UVs.
			E( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void  E( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float	frame = cur_frame - m_plug.start;

			// emit
			bool	enable = m_plug.IsEnable( cur_frame );

			if( enable && CanEmit() )
			{
				// m_emit_frame is a countdown, and each batch adds 2 frames back, so a long frame
				// produces several catch-up batches. Example: 0.5 minus an elapsed 3 gives -2.5,
				// batches run with o = 2.5 and then o = 0.5, and the timer ends at 1.5.
				m_emit_frame -= elapsed_frame;

				if( m_emit_frame <= 0 )
				{
					Vector3		root_pos = m_plug.transform.position;
					Quaternion	root_rot = m_plug.transform.rotation;
					rymMatrix3x3	root_mtx = new rymMatrix3x3();
					root_mtx.FromQuaternion( ref root_rot );

					Vector3  scale = m_plug.transform.lossyScale;
					// A lossy scale of (1,1,1) within 1e-6 is flagged by setting scale.x to
					// float.MaxValue, which lets the code below skip multiplying fv0 and fv1.
					if( Mathf.Abs( 1.0f - scale.x ) < 0.000001f && Mathf.Abs( 1.0f - scale.y ) < 0.000001f && Mathf.Abs( 1.0f - scale.z ) < 0.000001f )
					{
						scale.x = float.MaxValue;
					}

					while( m_emit_frame <= 0 )
					{
						float  ratio   = frame;
						float  ratio_0 = ratio / m_plug.frame_num;

						int  n = 6;
						// o is how many frames late this batch is. Particles start at frame -o so
						// that P advances them by that lag on their first update.
						float  o = -m_emit_frame;
						for(  ; n > 0;n-- )
						{
							// find block
							float  q = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
							// A particle whose drawn life is already shorter than the lag would
							// expire at once, so it is dropped before it takes a slot.
							if  ( o > q )
								continue;

							// find particle
							Ptcl			ptcl  = null;
							int 	find_x = m_find_x;
							int 	find_y = m_find_y;
							int 	c      = 96;

							// Searches from the saved cursor through the blocks in ring order,
							// wrapping after block 5. c counts checked slots and ends the search
							// after 96, leaving ptcl null when the pool is full.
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

								if( ++find_y >= 6 )
									find_y = 0;
							}

							// Whether or not a slot was found, the cursor ends at slot 0 of the
							// block after the one where the scan stopped, and the next search
							// starts there.
							m_find_x = find_x;
							m_find_y = find_y;

							// initialize particle
							if  ( ptcl == null )
								continue;

							ptcl.life      = q;
							ptcl.frame     = -o;
							ptcl.init_pos  = root_pos;

							// calc rot
							root_mtx.GetRotate( out ptcl.fv0, 0, 0.04f, -0.04f );

							// fv0 and fv1 come from root_mtx.GetRotate with fixed components and
							// are scaled by the lossy scale unless the unit-scale flag is set. P
							// uses fv0 as a per-frame velocity and fv1 as a per-frame
							// acceleration.
							if( scale.x != float.MaxValue )
							{
							 	ptcl.fv0.x *= scale.x;
								ptcl.fv0.y *= scale.y;
								ptcl.fv0.z *= scale.z;
							}

							root_mtx.GetRotate( out ptcl.fv1, 0, -0.002f, 0 );

							if( scale.x != float.MaxValue )
							{
							 	ptcl.fv1.x *= scale.x;
								ptcl.fv1.y *= scale.y;
								ptcl.fv1.z *= scale.z;
							}

							ptcl.pos.x = m_rand.GetFloatSymmetry( 4.0f );
							ptcl.pos.y = m_rand.GetFloatSymmetry( 0.8f );
							ptcl.pos.z = 0;

							// Random roll around Z; 6.283185 is 2π.
							float  rand_2 = m_rand.GetFloatSymmetry( 6.283185f );
							rymUtil.QuaternionZXY( out ptcl.rot, rand_2, 0, 0 );

							// Speed points along the spawn offset and is then turned by random
							// angles of up to 0.523599 rad (30 degrees) about each axis.
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( 0.523599f ), m_rand.GetFloatSymmetry( 0.523599f ), m_rand.GetFloatSymmetry( 0.523599f ) );

							// calc scale
							float		 rand_4 = 0.25f + m_rand.GetFloatSymmetry( 0.125f );
							// Width and height are drawn independently, so quads need not be
							// square.
							float		 rand_5 = 0.25f + m_rand.GetFloatSymmetry( 0.125f );

							// set scale
							ptcl.scale_x = rand_4;
							ptcl.scale_y = rand_5;

							// calc unique
							ptcl.unique = m_rand.GetUIntMax();
						}


						m_emit_frame += 2.0f;
					}
				}
			}

			// P runs even when emission is off, so existing particles keep ageing and expire.
			P( elapsed_frame );
		}

		private void  P( float elapsed_frame )
		{
			// initialize
			Vector3			root_pos;
			Quaternion		root_rot;
			Vector3			root_scale;
			rymMatrix3x3	root_mtx;
			Vector3			centor_unit;
			Vector3			right_unit;
			Vector3			up_unit;

			// enable_trs decides whether each local offset takes the root scale. When
			// elapsed_frame is zero or less, particles neither age nor move, but their quads are
			// still rebuilt.
			bool	enable_trs = GetTRS( out root_pos, out root_rot, out root_scale, out root_mtx, out centor_unit, out right_unit, out up_unit );

			// particle
			bool		enable_update = elapsed_frame > 0 ? true : false;

			Vector2 	uv0    = new Vector2( 0.0f, 0.0f );
			Vector2 	uv1    = new Vector2( 1.0f, 1.0f );
			Vector2 	uv_rev = new Vector2();
			Vector2 	uv_org = new Vector2();

			Color		col = new Color(
				m_plug.real_color.r * 0.502935f,
				m_plug.real_color.g * 0.502935f,
				m_plug.real_color.b * 0.502935f,
				m_plug.real_color.a
			);

			// col is the same for every particle and is written only when the plug or this object
			// asks for a colour update.
			bool	enable_col = m_plug.update_color || m_update_color;

			Quaternion	ptcl_rot    = new Quaternion();
			Vector3		ptcl_scl    = new Vector3( 1.0f, 1.0f, 1.0f );

			Vector2[]	uvs    = this.m_uvs;
			Color[]		colors = this.m_colors;

			foreach( Block block in m_blocks )
			{
				// Blocks are null only before Init has run.
				if  ( block == null )
					break;
				if  ( block.use_count <= 0 )
					continue;

				// block_remain counts live particles not yet visited, so the reverse scan can stop
				// at the last one.
				int		block_remain = block.use_count;

				for( int i = Block.PTCLS_NUM-1;i >= 0;i-- )
				{
					// Slot i of a block starts at vertex idx_top + 4i; for example, block 1 slot 3
					// starts at 64 + 12 = 76.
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
							// A newborn's negative frame becomes its lag, so -2.5 turns into 2.5,
							// and that lag is also its movement step.
							delta = -ptcl.frame;
							ptcl.frame = delta;
						}

						if  ( ptcl.frame > ptcl.life )
						{
							// An expired particle clears its quad, frees its slot and releases
							// both counts. block_remain still drops, so the early exit stays
							// correct.
							ClearVtx( index );
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							
							if( --block_remain == 0 )
								break;

							continue;
						}

						// get normal
						frame   = ptcl.frame;
						ratio_0 = frame / ptcl.life;

						// move
						delta = 0.04f * delta;

						// The local offset moves by speed times 0.04 per elapsed frame.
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

					// get frame/ratio
					ptcl_rot = ptcl.rot;

					float	r0_scl_func = ratio_0;
					r0_scl_func = r0_scl_func * r0_scl_func;
					// Size shrinks as 1 − 0.8r² of the age ratio r, giving 0.8 at half life and
					// 0.2 at the end.
					float	set_scale_hrz = 1.0f + ( -0.8f ) * r0_scl_func;
					float	set_scale_vtc = 1.0f + ( -0.8f ) * r0_scl_func;

					ptcl_scl.x = ptcl.scale_x * set_scale_hrz;
					ptcl_scl.y = ptcl.scale_y * set_scale_vtc;

					// Bits 16 and 17 of the random unique value mirror the UV rectangle
					// horizontally and vertically for each particle.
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
						centor_unit.x = ptcl.pos.x * root_scale.x;
						centor_unit.y = ptcl.pos.y * root_scale.y;
						centor_unit.z = ptcl.pos.z * root_scale.z;
					}
					else
					{
						centor_unit = ptcl.pos;
					}

					// The local offset is rotated by the root matrix and then placed at the root
					// position.
					root_mtx.GetRotate( out centor_unit, ref centor_unit );

					centor_unit.x += root_pos.x;
					centor_unit.y += root_pos.y;
					centor_unit.z += root_pos.z;

					frame  = ptcl.frame;
					// The drift frame·fv0 + frame(frame+1)/2·fv1 is the running sum of a constant
					// per-frame acceleration; at frame 10 it equals 10·fv0 + 55·fv1.
					centor_unit.x += frame * ptcl.fv0.x;
					centor_unit.y += frame * ptcl.fv0.y;
					centor_unit.z += frame * ptcl.fv0.z;

					frame   = ptcl.frame;
					float		frame_x = frame * 0.5f * ( frame + 1 );
					centor_unit.x += frame_x * ptcl.fv1.x;
					centor_unit.y += frame_x * ptcl.fv1.y;
					centor_unit.z += frame_x * ptcl.fv1.z;

					// rotation
					Rot2VecBB( out right_unit, out up_unit, ref ptcl_rot );

					// The root position is removed again, so the quad centre ends up relative to
					// it.
					centor_unit.x -= root_pos.x;
					centor_unit.y -= root_pos.y;
					centor_unit.z -= root_pos.z;

					float	scale_hrz = ptcl_scl.x * root_scale.x;
					float	scale_vtc = ptcl_scl.y * root_scale.y;

					// Billboard axes from the particle's rotation are stretched by particle size
					// times root scale.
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
			public Vector3		pos;
			public Vector3		init_pos;
			public float		life;
			public Vector3		speed;
			public Quaternion	rot;
			public float		scale_x;
			public float		scale_y;
			public uint		  unique;
			public float		frame = float.MaxValue;
			public Vector3		fv0;
			public Vector3		fv1;
		}

		class Block
		{
			public int	use_count;
			public int idx_top;
			public const int  PTCLS_NUM = 16;
			public Ptcl[]		ptcls = new Ptcl[ PTCLS_NUM ];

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
