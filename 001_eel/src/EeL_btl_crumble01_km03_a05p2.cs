/*
 * Drives a pool of 128 particle slots, each drawn as a textured quad. Particles start in a
 * rectangle, move outward while slowing, shrink, pick up a drift, and flip through a 4x4 texture
 * sheet. Update calls Emit, which spawns batches of four particles every two frames while the
 * plugin is enabled. Emit then always calls Progress, which ages, moves and writes each live
 * particle into the shared vertex, UV and color arrays. Update then copies vertices and UVs to the
 * mesh. A slot is free while its frame equals float.MaxValue, and m_find_x/m_find_y carry the
 * free-slot search position between emissions.
 */
namespace eel
{
	using UnityEngine;
	using rhyme;
	using rymFLOAT = System.Single;
	using rymBOOL = System.Boolean;
	
	internal class EeL_btl_crumble01_km03_a05p2 : rymFXParticle2Base
	{
		public EeL_btl_crumble01_km03_a05p2() : base( 2 )
		{
		}
		
		/// <summary>
		/// Lower-left corners of the 16 cells of a 4x4 sheet, each 0.25 wide, in order from the top
		/// row (v 0.75) to the bottom row (v 0). Progress picks one by an index 0..15.
		/// </summary>
		static Vector2[]	ms_uvs = new Vector2[]{
			new Vector2( 0.00f, 0.75f ),
			new Vector2( 0.25f, 0.75f ),
			new Vector2( 0.50f, 0.75f ),
			new Vector2( 0.75f, 0.75f ),
			
			new Vector2( 0.00f, 0.50f ),
			new Vector2( 0.25f, 0.50f ),
			new Vector2( 0.50f, 0.50f ),
			new Vector2( 0.75f, 0.50f ),
			
			new Vector2( 0.00f, 0.25f ),
			new Vector2( 0.25f, 0.25f ),
			new Vector2( 0.50f, 0.25f ),
			new Vector2( 0.75f, 0.25f ),
			
			new Vector2( 0.00f, 0.00f ),
			new Vector2( 0.25f, 0.00f ),
			new Vector2( 0.50f, 0.00f ),
			new Vector2( 0.75f, 0.00f ),
		};
		
		/// <summary>
		/// Eight blocks of 16 slots give the 128 particle slots searched by Emit and walked by
		/// Progress.
		/// </summary>
		Block[]	m_blocks = new Block[ 8 ];
		/// <summary>
		/// frame is float.MaxValue for a free slot and negative for a particle spawned partway into
		/// the elapsed time. fv0 and fv1 are its per-frame drift and its drift acceleration.
		/// </summary>
		class Ptcl
		{
			public float		frame = float.MaxValue;
			public Vector3		pos;
			public Vector3		init_pos;
			
			public float		life;
			
			public Vector3		speed;
			public Quaternion	rot;
			
			public float		scale_x;
			public float		scale_y;
			
			public uint			unique;
			
			public Vector3		fv0;
			public Vector3		fv1;
		}
		
		/// <summary>
		/// use_count lets Progress skip empty blocks and stop early. idx_top is the first vertex
		/// index owned by the block.
		/// </summary>
		class Block
		{
			public int		use_count;
			public int		idx_top;
			
			public Ptcl[]	ptcls;
			
			public Block( int idx )
			{
				idx_top = idx;
				ptcls = new Ptcl[ 16 ];
				for ( int i=0; i < 16; i++ )
				{
					ptcls[ i ] = new Ptcl();
				}
			}
		}
		
	    public override void Init()
		{
			m_max_ptcl_num = 120;
			
			Vector2[]	uvs = new Vector2[]{
				new Vector2(),
				new Vector2(),
				new Vector2(),
				new Vector2(),
			};
			
			// The 128 here matches the 8 x 16 slots built below.
			InitMesh( 128, new Color(1,1,1,1) * m_plug.real_color, uvs );
			
			for ( int i=0; i < 8; i++ )
			{
				// Each slot uses four vertex entries (ptcl_i << 2 in Progress), so a block of 16
				// needs 64 and block i starts at i * 64.
				m_blocks[ i ] = new Block( i * 64 );
			}
		}
		
	    public override void Update( Camera camera, rymFLOAT elapsed_frame )
		{
			Emit( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		
	    void Emit( rymFLOAT elapsed_frame, rymFLOAT cur_frame, bool enable_skip )
		{
			float	elapsed_from_plugin_start	= cur_frame - m_plug.start;
			
			rymBOOL	enable			= m_plug.IsEnable( cur_frame );
			if ( enable && CanEmit() )
			{
				// m_emit_frame counts down. For example, with elapsed 5 and a timer of 1 it
				// reaches -4, so the loop below runs batches at emit_frame 4, 2 and 0 (adding 2
				// each time) and stops at 2, giving 12 particles.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0f )
				{
					Vector3		pos = m_plug.transform.position;
					
					Quaternion	rot = m_plug.transform.rotation;
					
					rymMatrix3x3	mtx = new rymMatrix3x3();
					mtx.FromQuaternion( ref rot );
					
					Vector3	scale = m_plug.transform.lossyScale;
					// A lossy scale within 1e-6 of 1 on every axis is flagged by setting scale.x
					// to float.MaxValue, so the drift vectors skip the multiply below.
					if ( Mathf.Abs( 1-scale.x ) < 0.000001f &&
						 Mathf.Abs( 1-scale.y ) < 0.000001f &&
						 Mathf.Abs( 1-scale.z ) < 0.000001f)
					{
						scale.x = float.MaxValue;
					}
					
					while ( m_emit_frame <= 0f )
					{
						float	progress_emitter	= elapsed_from_plugin_start;
						float	plugin_time			= progress_emitter / m_plug.frame_num;
						
						int		emit_cnt	= 4;
						// How many frames ago, within this update, this batch should have been
						// spawned.
						float	emit_frame	= -m_emit_frame;
						for ( ;emit_cnt > 0; emit_cnt-- )
						{
							float	ptcl_life = 90f + m_rand.GetFloatSymmetry( 30f );
							// A particle whose life, 90 plus a symmetric random offset of up to
							// 30, is already used up by that delay is not spawned.
							if ( emit_frame > ptcl_life )
							{
								continue;
							}
							
							Ptcl	emit_ptcl = null;
							int		idx_x = m_find_x;
							int		idx_y = m_find_y;
							// Scans at most 128 slots from the saved cursor, wrapping from block 7
							// back to block 0.
							int		search_cnt = 128;
							while ( search_cnt > 0 )
							{
								Block	block = m_blocks[ idx_y ];
								for ( ; idx_x < 16; idx_x++, search_cnt-- )
								{
									if ( block.ptcls[ idx_x ].frame == float.MaxValue )
									{
										emit_ptcl = block.ptcls[ idx_x ];
										block.use_count ++;
										m_active_num ++;
										
										search_cnt = 0;
										break;
									}
								}
								// After a hit the break still falls through here, so the saved
								// cursor moves to the first slot of the next block, not the next
								// slot.
								idx_x = 0;
								idx_y++;
								if ( idx_y >= 8 )
								{
									idx_y = 0;
								}
							}
							
							m_find_x = idx_x;
							m_find_y = idx_y;
							
							// With no free slot found the particle is dropped.
							if ( emit_ptcl == null )
							{
								continue;
							}
							
							emit_ptcl.life = ptcl_life;
							
							// A negative frame makes Progress age this particle by emit_frame on
							// its first pass, so a particle spawned 4 frames ago starts at frame
							// 4.
							emit_ptcl.frame	= -emit_frame;
							emit_ptcl.init_pos = pos;
							
							// Per-frame drift (0, 0.04, -0.04) rotated by the emitter rotation
							// and, unless flagged, scaled.
							mtx.GetRotate( out emit_ptcl.fv0, 0f, 0.04f , -0.04f );
							if ( scale.x != float.MaxValue )
							{
								emit_ptcl.fv0.x	*= scale.x;
								emit_ptcl.fv0.y	*= scale.y;
								emit_ptcl.fv0.z	*= scale.z;
							}
							
							// Constant drift acceleration (0, -0.002, 0) in the same frame.
							mtx.GetRotate( out emit_ptcl.fv1, 0f, -0.002f , 0f );
							if ( scale.x != float.MaxValue )
							{
								emit_ptcl.fv1.x	*= scale.x;
								emit_ptcl.fv1.y	*= scale.y;
								emit_ptcl.fv1.z	*= scale.z;
							}
							
							// Start point in a rectangle of plus or minus 3.75 by 1.25 around the
							// emitter.
							emit_ptcl.pos.x = m_rand.GetFloatSymmetry( 3.75f );
							emit_ptcl.pos.y = m_rand.GetFloatSymmetry( 1.25f );
							emit_ptcl.pos.z = 0f;
							
							float		ptcl_rot = m_rand.GetFloatSymmetry( Mathf.PI * 2f );
							rymUtil.QuaternionZXY( out emit_ptcl.rot, ptcl_rot, 0f, 0f );
							
							// Moves outward along the start direction, jittered up to about 0.52
							// rad (30 degrees) per axis.
							emit_ptcl.speed = emit_ptcl.pos;
							emit_ptcl.speed.Normalize();
							rymUtil.RotateZXY( ref emit_ptcl.speed,
								m_rand.GetFloatSymmetry( 0.523599f ),
								m_rand.GetFloatSymmetry( 0.523599f ),
								m_rand.GetFloatSymmetry( 0.523599f )
							 );
							
							float	scale_x = 0.25f + m_rand.GetFloatSymmetry( 0.125f );
							float	scale_y = 0.25f + m_rand.GetFloatSymmetry( 0.125f );
							
							emit_ptcl.scale_x = scale_x;
							emit_ptcl.scale_y = scale_y;
							
							// Bits 16 and 17 later choose horizontal and vertical texture flips.
							emit_ptcl.unique = m_rand.GetUIntMax();
						}
						m_emit_frame += 2f;
					}
				}
			}
			Progress( elapsed_frame );
		}
		
		void Progress( rymFLOAT elapsed_frame )
		{
			Vector3 local_pos, plugin_scale, pos0_offset, fv0_offset, fv1_offset;
			Quaternion local_rot;
			rymMatrix3x3 local_mtx;
			
			rymBOOL local_trans = GetTRS( out local_pos, out local_rot, out plugin_scale, out local_mtx, out pos0_offset, out fv0_offset, out fv1_offset );
			
			// With zero or negative elapsed time, particles are only redrawn, not aged or moved.
			rymBOOL			progress = (elapsed_frame > 0f);
			
			Vector2			addrL		= new Vector2( 0.0f, 0.0f );
			Vector2			addrR		= new Vector2( 1.0f, 1.0f );
			
			Vector2			uvL			= new Vector2();
			Vector2			uvR			= new Vector2();
			
			Color			col0		= new Color( m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a );
			Color			col			= col0;
			bool			update_color = m_plug.update_color || m_update_color;
			
			Quaternion	draw_rot = new Quaternion();
			
			Vector3		ptcl_scale = new Vector3( 1f, 1f, 1f );
			
			Vector2[]	uvs = m_uvs;
			Color[]		colors = m_colors;
			
			foreach ( Block block in m_blocks )
			{
				if ( block == null )
				{
					break;
				}
				
				if ( block.use_count > 0 )
				{
					// Counts the live particles left in the block, so the loop can stop once all
					// have been handled.
					int		rest_use = block.use_count;
					for ( int ptcl_i = 16-1; ptcl_i >= 0; ptcl_i-- )
					{
						Ptcl	ptcl = block.ptcls[ ptcl_i ];
						if ( ptcl.frame != float.MaxValue )
						{
							int	idx		= block.idx_top + ( ptcl_i << 2 );
							
							rymFLOAT	dt_accel, frame, rate;
							if ( progress )
							{
								if ( ptcl.frame >= 0f )
								{
									dt_accel = elapsed_frame;
									ptcl.frame += dt_accel;
								}
								else
								{
									// First pass of a particle spawned mid-update, as set in Emit.
									dt_accel = -ptcl.frame;
									ptcl.frame = dt_accel;
								}
								
								// An expired particle has its vertices cleared and its slot freed
								// for Emit.
								if ( ptcl.frame > ptcl.life )
								{
									ClearVtx( idx );
									ptcl.frame = float.MaxValue;
									block.use_count --;
									m_active_num --;
									if ( --rest_use == 0 )
									{
										break;
									}
									continue;
								}
								
								frame = ptcl.frame;
								rate = frame / ptcl.life;
								
								// speed_acc_max = 0.04
								// speed_acc_min = 0
								rymFLOAT	mag_accel;
								{
									// 2a - a^2, so mag_accel = 0.04(1 - rate)^2. At rate 0.5 it is
									// 0.01, and it reaches 0 at the end of life.
									rymFLOAT	a = rate;
									a = -a*(a-2);
									mag_accel = 0.04f + (-0.04f) * a;
								}
								
								rymFLOAT	mag = mag_accel * dt_accel;
								ptcl.pos.x	+= ptcl.speed.x * mag;
								ptcl.pos.y	+= ptcl.speed.y * mag;
								ptcl.pos.z	+= ptcl.speed.z * mag;
							}
							else
							{
								frame = ptcl.frame;
								rate = frame / ptcl.life;
							}
							
							draw_rot = ptcl.rot;
							
							float	scl_x, scl_y;
							{
								rymFLOAT	t = rate;
								t *= t;

								// Size falls from 1 to 0.2 over the life. At rate 0.5 it is 0.8.
								scl_x = 1f + (-0.8f) * t;
								scl_y = 1f + (-0.8f) * t;
							}
							
							ptcl_scale.x = ptcl.scale_x * scl_x ;
							ptcl_scale.y = ptcl.scale_y * scl_y ;
							
							// Swapping the corners mirrors the quad's texture along that axis.
							if ( (ptcl.unique & ( 1 << 16 )) == 0 )
							{
								uvL.x = addrR.x;
								uvR.x = addrL.x;
							}
							else
							{
								uvL.x = addrL.x;
								uvR.x = addrR.x;
							}
							
							if ( (ptcl.unique & ( 1 << 17 )) == 0 )
							{
								uvL.y = addrR.y;
								uvR.y = addrL.y;
							}
							else
							{
								uvL.y = addrL.y;
								uvR.y = addrR.y;
							}
							
							{
								// The sheet loops every 32 frames, 2 frames per cell. Frame 10
								// gives 0.3125, then 4.99, so cell 4 at (0, 0.5).
								rymFLOAT	frm = ptcl.frame *0.03125f;
								if ( frm > 1f )
								{
									frm %= 1f;
								}
								uint	uv_idx = (uint)(15.999f * frm);
								
								if ( (ptcl.unique & ( 1 << 16 )) == 0 )
								{
									// A flipped start with uvL.x = 1 and cell x 0 gives uvL.x =
									// 0.25 and uvR.x = 0, which is the same cell mirrored.
									uvL.x = uvL.x - (1f - ms_uvs[uv_idx].x) + 0.25f;
									uvR.x = uvL.x - 0.25f;
								}
								else
								{
									uvL.x = uvL.x + ms_uvs[uv_idx].x;
									uvR.x = uvL.x + 0.25f;
								}
								
								if ( (ptcl.unique & ( 1 << 17 )) == 0 )
								{
									uvL.y = uvL.y - (1f - ms_uvs[uv_idx].y) + 0.25f;
									uvR.y = uvL.y - 0.25f;
								}
								else
								{
									uvL.y = uvL.y + ms_uvs[uv_idx].y;
									uvR.y = uvL.y + 0.25f;
								}
							}
							
							
							
							if ( local_trans )
							{
								// In the local-transform case the particle offset is scaled by the
								// plugin scale before being rotated by local_mtx.
								pos0_offset.x = ptcl.pos.x * plugin_scale.x;
								pos0_offset.y = ptcl.pos.y * plugin_scale.y;
								pos0_offset.z = ptcl.pos.z * plugin_scale.z;
							}
							else
							{
								pos0_offset = ptcl.pos;
							}
							local_mtx.GetRotate( out pos0_offset, ref pos0_offset );
							
							pos0_offset.x += local_pos.x;
							pos0_offset.y += local_pos.y;
							pos0_offset.z += local_pos.z;
							
							{
								rymFLOAT	frame2 = ptcl.frame;
								// Linear drift, frame times fv0.
								pos0_offset.x += frame2 * ptcl.fv0.x;
								pos0_offset.y += frame2 * ptcl.fv0.y;
								pos0_offset.z += frame2 * ptcl.fv0.z;
							}
							
							{
								rymFLOAT	frame2 = ptcl.frame;
								// frame(frame+1)/2 is the sum 1+...+frame of a constant per-frame
								// acceleration. Frame 10 gives 55, so y moves by -0.11 before
								// rotation.
								rymFLOAT	time = (frame2 * 0.5f) * (frame2 + 1);
								pos0_offset.x += time * ptcl.fv1.x;
								pos0_offset.y += time * ptcl.fv1.y;
								pos0_offset.z += time * ptcl.fv1.z;
							}
							
							Rot2VecBB( out fv0_offset, out fv1_offset, ref draw_rot );
							
							// This cancels the earlier add, so the position handed on stays
							// relative to local_pos.
							pos0_offset.x -= local_pos.x;
							pos0_offset.y -= local_pos.y;
							pos0_offset.z -= local_pos.z;
							
							{
								// The edge vectors from Rot2VecBB are sized by the particle's
								// animated size times the plugin scale.
								rymFLOAT	sx = ptcl_scale.x * plugin_scale.x;
								rymFLOAT	sy = ptcl_scale.y * plugin_scale.y;
								fv0_offset	*= sx;
								fv1_offset	*= sy;
							}
							
							SetVtxPos( idx, ref pos0_offset, ref fv0_offset, ref fv1_offset );
							SetVtxUV( uvs, idx, ref uvL, ref uvR );
							// col never changes here, so vertex colors are written only when a
							// color update is requested.
							if ( update_color )
							{
								SetVtxColor( colors, idx, ref col );
							}
							
							if ( --rest_use == 0 )
							{
								break;
							}
						}
					}
				}
			}
		}
	}
}
