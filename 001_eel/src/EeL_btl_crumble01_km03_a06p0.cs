/*
 * Drives a 32-slot particle pool of large square quads. Particles start in a flattened disc around
 * the emitter, move outward while slowing, and briefly dip to half size. Alpha fades in over the
 * first fifth of their life and out over the rest. Update calls Emit, which spawns two particles
 * every two frames while the plugin is enabled and then always calls Progress. Progress ages,
 * moves and writes each live particle into the shared vertex, UV and color arrays, and Update then
 * copies vertices and UVs to the mesh. A slot is free while its frame equals float.MaxValue.
 */
namespace eel
{
	using UnityEngine;
	using rhyme;
	using rymFLOAT = System.Single;
	using rymBOOL = System.Boolean;
	
	internal class EeL_btl_crumble01_km03_a06p0 : rymFXParticle2Base
	{
		public EeL_btl_crumble01_km03_a06p0() : base( 0 )
		{
		}
		
		/// <summary>
		/// Two blocks of 16 slots, 32 in all.
		/// </summary>
		Block[]	m_blocks = new Block[ 2 ];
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
		}
		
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
			m_max_ptcl_num = 30;
			
			Vector2[]	uvs = new Vector2[]{
				new Vector2(),
				new Vector2(),
				new Vector2(),
				new Vector2(),
			};
			
			// A grey tint scales the plugin color. Progress applies the same factors again to col.
			InitMesh( 32, new Color(0.502935f,0.502935f,0.491194f,1) * m_plug.real_color, uvs );
			
			for ( int i=0; i < 2; i++ )
			{
				// Each slot uses four vertex entries, so block i starts at i * 64.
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
				// Same countdown as the other parts: each batch adds 2 frames, and a 5-frame step
				// from a timer of 1 runs three batches, giving 6 particles.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0f )
				{
					Vector3		pos = m_plug.transform.position;
					
					while ( m_emit_frame <= 0f )
					{
						float	progress_emitter	= elapsed_from_plugin_start;
						float	plugin_time			= progress_emitter / m_plug.frame_num;
						
						int		emit_cnt	= 2;
						float	emit_frame	= -m_emit_frame;
						for ( ;emit_cnt > 0; emit_cnt-- )
						{
							// Life is 45 plus a symmetric random offset of up to 15. A particle
							// delayed past its life is skipped.
							float	ptcl_life = 45f + m_rand.GetFloatSymmetry( 15f );
							if ( emit_frame > ptcl_life )
							{
								continue;
							}
							
							Ptcl	emit_ptcl = null;
							int		idx_x = m_find_x;
							int		idx_y = m_find_y;
							// Scans at most 32 slots from the saved cursor, wrapping between the
							// two blocks.
							int		search_cnt = 32;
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
								// After a hit the cursor still advances to the start of the next
								// block.
								idx_x = 0;
								idx_y++;
								if ( idx_y >= 2 )
								{
									idx_y = 0;
								}
							}
							
							m_find_x = idx_x;
							m_find_y = idx_y;
							
							// No free slot: the particle is dropped.
							if ( emit_ptcl == null )
							{
								continue;
							}
							
							emit_ptcl.life = ptcl_life;
							
							// A negative frame is turned into its true age on the first Progress
							// pass.
							emit_ptcl.frame	= -emit_frame;
							
							emit_ptcl.init_pos = pos;
							
							{// pos
								float	a, angle = m_rand.GetFloat( Mathf.PI );
								rymSinCos.Get( angle, out a, out angle );
								
								// The square root of a uniform value spreads points evenly over
								// the disc's area rather than bunching them at the centre. x is
								// squashed to a tenth of y.
								float	rr = rymUtil.FastSqrt( m_rand.GetFloat() );
								emit_ptcl.pos.x = 0.1f * rr * a;
								emit_ptcl.pos.y = rr * angle;
								
								// rr lies between 0 and 1, so this angle lies in [0, pi/2] and
								// both outputs are non-negative, keeping FastSqrt's argument
								// non-negative.
								rr *= (Mathf.PI * 2f * 0.25f);// 90/360
								rymFLOAT	ratio_x, ratio_y;
								rymSinCos.Get( rr, out ratio_x, out ratio_y );
								
								rr = m_rand.GetFloatSymmetry();
								// Maps u to sign(u)(1 - u^2), which pushes z toward plus or minus
								// 1. For example, 0.5 gives 0.75 and -0.5 gives -0.75.
								if ( 0 <= rr )
								{
									rr = 1 - rr * rr;
								}
								else
								{
									rr =-1 + rr * rr;
								}
								
								emit_ptcl.pos.z = (1 * 2.0f) * rr * rymUtil.FastSqrt( ratio_y );
							}
							
							{
								// The spin angle is pi/2 plus a random offset of up to 1.5pi
								// either way.
								float		ptcl_rot =
										(Mathf.PI*0.5f)
										+
											m_rand.GetFloatSymmetry( Mathf.PI*1.5f )
									;
								rymUtil.QuaternionZXY( out emit_ptcl.rot, ptcl_rot, 0f, 0f );
							}
							
							
							// Moves outward along the start direction, jittered up to about 0.52
							// rad per axis.
							emit_ptcl.speed = emit_ptcl.pos;
							emit_ptcl.speed.Normalize();
							rymUtil.RotateZXY( ref emit_ptcl.speed,
								m_rand.GetFloatSymmetry( 0.523599f ),
								m_rand.GetFloatSymmetry( 0.523599f ),
								m_rand.GetFloatSymmetry( 0.523599f )
							);
							
							float	scale_x = 2f
									+
									m_rand.GetFloatSymmetry( 0.5f )
								;
							// Width and height share one random size, 2 plus or minus 0.5.
							float	scale_y =
										scale_x
									;
							
							emit_ptcl.scale_x = scale_x;
							emit_ptcl.scale_y = scale_y;
							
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
			
			rymBOOL			progress = (elapsed_frame > 0f);
			
			Vector2			addrL		= new Vector2( 0.0f, 0.0f );
			Vector2			addrR		= new Vector2( 1.0f, 1.0f );
			
			Vector2			uvL			= new Vector2();
			Vector2			uvR			= new Vector2();
			
			Color			init_col0	= m_plug.real_color;
			Color			col			= new Color();
			
				// Setting m_update_color here makes update_color true on every pass, so full
				// vertex colors with the fading alpha are written.
				m_update_color = true;
				col.r = init_col0.r*0.502935f;
				col.g = init_col0.g*0.502935f;
				col.b = init_col0.b*0.491194f;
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
									dt_accel = -ptcl.frame;
									ptcl.frame = dt_accel;
								}
								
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
								// Particles ease from speed 0.04 down to 0, as 0.04(1 - rate)^2.
								rate = frame / ptcl.life;
								
								// speed_acc_max = 0.04
								// speed_acc_min = 0
								rymFLOAT	mag_accel;
								{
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
								rymFLOAT	distance;
								// Size drops from 1 to 0.5 over the first tenth of life, then
								// grows back to 1. At rate 0.55 it is 0.5 + 0.45 * 1.111 * 0.5, or
								// 0.75.
								if ( rate < 0.1f )
								{
									distance = 1 - (rate*10f) * 0.5f;
								}
								else
								{
									distance = 0.5f + ( (rate-0.1f)*1.111111f ) * 0.5f;
								}
								scl_x = scl_y = distance;
							}
							{
								rymFLOAT	t0;
								// Alpha rises to full by rate 0.2, then falls to 0 at the end. At
								// rate 0.6 it is 1 - 0.4 * 1.25, or 0.5.
								if ( rate < 0.2f )
								{
									t0 = rate * 5f;
								}
								else
								{
									t0 = (rate - 0.2f) * 1.25f;
									
									t0 = 1f - t0;
								}
								col.a = init_col0.a * t0;
							}
							ptcl_scale.x = ptcl.scale_x * scl_x ;
							ptcl_scale.y = ptcl.scale_y * scl_y ;
							
							// Bits 16 and 17 of unique mirror the whole texture horizontally or
							// vertically. This part has no sheet animation.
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
							if ( update_color )
							{
								SetVtxColor( colors, idx, ref col );
							}
							else
							{
								SetVtxAlpha( colors, idx, ref col );
							}
							
							// Stops the slot walk once every live particle in the block has been
							// handled.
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
