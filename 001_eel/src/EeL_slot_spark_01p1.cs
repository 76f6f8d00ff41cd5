/*
 * Drives a spark effect attached to a plug. Each Update runs RunCore0, which emits bursts into a
 * pool of 32 particle slots split over two Blocks. It then runs RunCore1, which ages, moves and
 * expires live particles and writes one camera-facing quad per particle before Update hands the
 * vertices to the mesh. A slot is free while its frame is float.MaxValue, and use_count and
 * m_active_num count the taken slots. Particles start on a radius-50 circle around the plug, fly
 * outward while slowing, drift along the plug's rotated -Y and are stretched along their own
 * direction of travel.
 */
using UnityEngine;

namespace eel {
	internal class EeL_slot_spark_01p1 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// One pooled particle. frame is its age in frames: it is negative right after a late
		/// emission and float.MaxValue while the slot is free. pos is the local offset from the
		/// plug, and fv0 is the rotated per-frame drift. w0 to w3 are the start and end values of
		/// the quad's two size curves.
		/// </summary>
		class Ptcl {
			public float				frame		= float.MaxValue;
			public UnityEngine.Vector3	pos;
			public UnityEngine.Vector3	init_pos;
			public float				life;
			public UnityEngine.Vector3	speed;
			
			public UnityEngine.Vector3	prev_pos;
			public UnityEngine.Vector3	move_dir;
						
			public UnityEngine.Vector3	fv0;
			public float				w0;
			public float				w1;
			public float				w2;
			public float				w3;
		}
		/// <summary>
		/// Sixteen particle slots plus the first vertex they own. Each slot uses four vertices
		/// starting at idx_top + slot * 4, so one block spans 64 vertices.
		/// </summary>
		class Block {
			public int					use_count;
			public int					idx_top;
			public Ptcl[]				ptcls		= new Ptcl[16];
			
			public Block ( int idx )
			{
				idx_top		= idx;
				for( int i=0; i<16; i++ ) ptcls[i]	= new Ptcl();
			}
		}
		
		
		Block[]		m_blocks = new Block[2];
		
		public			EeL_slot_spark_01p1 ()
			: base( 1 )
		{
			
		}
		
		public override void Init ()
		{
			m_max_ptcl_num	= 30;
			
			UnityEngine.Vector2[]	uvs
				= new UnityEngine.Vector2[4]
			{
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 1, 0 ),
				new UnityEngine.Vector2( 0, 1 ),
				new UnityEngine.Vector2( 1, 1 ),
			};
			
			// Alpha is scaled by 80235/1000000 = 0.080235, the same factor RunCore1 applies to
			// every particle each frame.
			InitMesh( 16*2, new UnityEngine.Color( 1, 1, 1, 1 * (float)80235/(float)1000000 ) * m_plug.real_color, uvs );
			
			
			for( int i=0; i<2; i++ ) {
				// idx_top is 64 * i, so block 1's vertex range starts right after block 0's 64
				// vertices.
				m_blocks[i]		= new Block( 64 * i );
			}
		}
		
		//---------------------------------------------------------
		/**
		 * @brief		毎フレーム呼び出される。
		 */
		//---------------------------------------------------------
		public override void Update ( UnityEngine.Camera camera, float elapsed_frame )
		{
			// Emission runs before the vertex upload, so the mesh receives the positions written
			// this frame.
			RunCore0( elapsed_frame, m_fx.GetCurFrame(), true );
			
			m_mesh.vertices	= m_verts;
		}
		
		void RunCore0 ( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float			fc		= cur_frame - m_plug.start;
			
			bool			is_en			= m_plug.IsEnable( cur_frame );
			if( is_en && CanEmit() ) {
				// m_emit_frame counts down by the frames elapsed. Zero or below means one or more
				// bursts are due.
				m_emit_frame	-= elapsed_frame;
				
				if( m_emit_frame <= 0 ) {
					UnityEngine.Vector3			plug_pos		= m_plug.transform.position;
					UnityEngine.Quaternion		plug_q			= m_plug.transform.rotation;
					rhyme.rymMatrix3x3			m;
					m				= new rhyme.rymMatrix3x3();
					m.FromQuaternion( ref plug_q );
					
					UnityEngine.Vector3			plug_lossy_scale	= m_plug.transform.lossyScale;
					// A lossy scale within 0.000001 of 1 on every axis is marked by setting x to
					// float.MaxValue, which later skips scaling fv0.
					if( UnityEngine.Mathf.Abs( 1-plug_lossy_scale.x ) < 0.000001f
					&&  UnityEngine.Mathf.Abs( 1-plug_lossy_scale.y ) < 0.000001f
					&&  UnityEngine.Mathf.Abs( 1-plug_lossy_scale.z ) < 0.000001f ) {
						plug_lossy_scale.x	= float.MaxValue;
					}
					
					
					// Each pass emits one burst and adds 2, so bursts fall every 2 frames and a
					// long frame catches up. Example: m_emit_frame 0 and elapsed 5 give bursts
					// with real_frame 5, 3 and 1, leaving m_emit_frame at 1.
					while( m_emit_frame <= 0 ) {
						float			total_frame		= fc;
						float			total_plug_rate	= total_frame / m_plug.frame_num;
						// real_frame is how many frames ago this burst was due. The particle
						// starts at frame -real_frame, and RunCore1 ages and moves it by that much
						// on its first pass.
						float			real_frame		= -m_emit_frame;
						
						
						// Up to four particles per burst. A particle that is skipped or finds no
						// slot is simply lost.
						for( int i=4; i>0; i-- ) {
							
							float		life			= 20 + m_rand.GetFloatSymmetry( 5 );
							// A particle that would already be past its life is not spawned.
							if( real_frame > life ) continue;
							
							
							Ptcl			ptcl	= null;
							
							int find_x = m_find_x;
							int find_y = m_find_y;
							// Scans from the cursor (m_find_x, m_find_y) to the end of each block,
							// wrapping from block 1 to block 0, until 32 slot checks are used up
							// or a free slot is claimed. The inner loop always runs to slot 15.
							// Example: starting at slot 10 of block 0, it checks slots 10–15, all
							// of block 1, then all of block 0.
							for( int i_block=32; i_block>0; ) {
								Block		block			= m_blocks[ find_y ];
								{
									for( ; find_x<16; find_x++, i_block-- ) {
										if( block.ptcls[ find_x ].frame == float.MaxValue ) {
											ptcl		= block.ptcls[ find_x ];
											block.use_count	++;
											m_active_num	++;
											m_find_x		= find_x + 1;
											m_find_y		= find_y;
											i_block			= 0;
											break;
										}
									}
								}
								find_x				= 0;
								if( ++find_y >= 2 ) find_y = 0;
							}
							
							// Stores the cursor where the scan stopped. That is slot 0 of the
							// block after the last one visited, and it replaces the value set on a
							// hit.
							m_find_x	= find_x;
							m_find_y	= find_y;
							
							// No free slot was found.
							if( ptcl == null ) continue;
							
							ptcl.life	= life;
							ptcl.frame			= -real_frame;
							ptcl.init_pos		= plug_pos;
							
							
							// fv0 is (0, -0.5, 0) rotated by the plug's current rotation. It is
							// then multiplied by the lossy scale unless that scale was unit.
							m.GetRotate( out ptcl.fv0, 0, -0.5f, 0 );
							
							if( plug_lossy_scale.x != float.MaxValue ) {
								ptcl.fv0.x	*= plug_lossy_scale.x;
								ptcl.fv0.y	*= plug_lossy_scale.y;
								ptcl.fv0.z	*= plug_lossy_scale.z;
							}
							
							
							// With x = sin and y = cos, angle 0 points along +Y. The added
							// 0.349066 radians moves the start angle away from that direction.
							float		f	= m_rand.GetFloat( 5.585053f ) + 0.349066f;
							ptcl.pos.x		= rhyme.rymSinCos.Sin( f ) * 50;
							ptcl.pos.y		= rhyme.rymSinCos.Cos( f ) * 50;
							ptcl.pos.z		= 0;
							
							
							// Speed points straight outward from the plug in the plug-local XY
							// plane. Its length is 1.5 plus a GetFloatSymmetry(0.5) offset.
							ptcl.speed		= ptcl.pos;
							ptcl.speed.Normalize();
							
							
							f	= 1.5f + m_rand.GetFloatSymmetry( 0.5f );
							ptcl.speed.x			*= f;
							ptcl.speed.y			*= f;
							ptcl.speed.z			*= f;
							
							
							// RunCore1 blends w0→w1 and w2→w3 by rate squared. The first pair sets
							// the width across the streak (1 down to 0.1). The second sets its
							// length factor (random start down to 0.1).
							ptcl.w0			= 1;
							ptcl.w1			= 0.1f;
							ptcl.w2			= 1 + m_rand.GetFloatSymmetry( 0.5f );
							ptcl.w3			= 0.1f;
							
							
							// float.MaxValue in x means there is no previous position or direction
							// yet. RunCore1 fills these before the particle is first drawn.
							ptcl.prev_pos.x	= float.MaxValue;
							ptcl.move_dir.x	= float.MaxValue;
						}
						
						m_emit_frame	+= 2;
					}
				}
			}
			
			// Runs every frame, even while the plug is disabled or cannot emit, so existing
			// particles keep ageing and expiring.
			RunCore1( elapsed_frame );
		}
		
		void RunCore1 ( float elapsed_frame )
		{
			UnityEngine.Vector3		plug_pos;
			UnityEngine.Quaternion	plug_q;
			
			UnityEngine.Vector3		scale;
			UnityEngine.Vector3		ws;
			rhyme.rymMatrix3x3		m;
			
			UnityEngine.Vector3		dummy;
			UnityEngine.Vector3		move_dir;
			
			
			// m rotates particle offsets and plug_pos places them. trs_valid decides whether the
			// offsets are first multiplied by scale.
			bool					trs_valid	= GetTRS(
				out plug_pos, out plug_q, out scale, out m,
				out ws, out dummy, out move_dir
			);
			// With zero elapsed frames, particles are not aged, moved or expired. Only their quads
			// are rebuilt.
			bool					is_post		= elapsed_frame > 0;
			
			UnityEngine.Vector3		cam_right	= rhyme.rymFXObject._cam_right;
			
			UnityEngine.Color		base_color		= m_plug.real_color;
			UnityEngine.Color		to_color		= new UnityEngine.Color();
			to_color.r		= base_color.r;
			
			m_update_color	= true;
			
			// Red and alpha are shared by all particles. Green and blue are set per particle
			// below.
			to_color.a		= base_color.a * (float)80235/(float)1000000;
			
			UnityEngine.Vector3		scale_many			= new UnityEngine.Vector3(1,1,1);
			
			UnityEngine.Vector2[]	uvs				= m_uvs;
			UnityEngine.Color[]		cols			= m_colors;
			
			foreach( Block block in m_blocks ) {
				if( block == null ) break;
				if( block.use_count <= 0 ) continue;
				
				// rest_num counts the used slots still to visit, so the loop stops once all of
				// them have been handled.
				int		rest_num= block.use_count;
				
				//--- add pos
				for( int i_ptcl=15; i_ptcl>=0; i_ptcl-- ) {
					Ptcl		ptcl	= block.ptcls[ i_ptcl ];
					if( ptcl.frame == float.MaxValue ) continue;
					
					
					int		vert_top	= block.idx_top + i_ptcl * 4;
					
					float	elapsed, rate;
					
					if( is_post ) {
						// A negative frame marks a late emission. The particle jumps to age -frame
						// and moves by that many frames.
						if( ptcl.frame >= 0 ) {
							elapsed		= elapsed_frame;
							ptcl.frame	+= elapsed;
						} else {
							elapsed				= -ptcl.frame;
							ptcl.frame			= elapsed;
						}
						
						// Past its life: ClearVtx on its four vertices, then free the slot and
						// lower both counters.
						if( ptcl.frame > ptcl.life ) {
							ClearVtx( vert_top );
							
							ptcl.frame				= float.MaxValue;
							block.use_count			--;
							m_active_num			-= 1;
							
							if( --rest_num == 0 ) break;
							continue;
						}
						
						rate		= (float)ptcl.frame / ptcl.life;
						
						float	rate_ease	= rate;
						// rate_ease = 2r - r² eases from 0 to 1, so the speed multiplier falls
						// from 20 to 10. Example: r = 0.5 gives ease 0.75 and multiplier 12.5.
						rate_ease			= -rate_ease * (rate_ease - 2.0f);
						rate_ease			= 20.0f + -10.0f * rate_ease;
						elapsed	*= rate_ease;
						
						ptcl.pos.x			+= ptcl.speed.x * elapsed;
						ptcl.pos.y			+= ptcl.speed.y * elapsed;
						ptcl.pos.z			+= ptcl.speed.z * elapsed;
					} else {
						rate		= (float)ptcl.frame / ptcl.life;
					}
					
					float	w0;
					float	w1;
					{
						float	rate2	= rate;
						rate2			*= rate2;
						// Blending by rate squared keeps the sizes near their start values early
						// on. Example: rate 0.5 gives w0 = 1 + (0.1 - 1) * 0.25 = 0.775.
						w0				= ptcl.w0 + (ptcl.w1 - ptcl.w0) * rate2;
						w1				= ptcl.w2 + (ptcl.w3 - ptcl.w2) * rate2;
					}
					
					scale_many.x		= 2.5f * w0;
					scale_many.y		= 50.0f * w1;
					
					
					{
						float	g	= rate;
						// The same ease-out curve drives colour: green's factor falls from
						// 0.753425 to 0.252446 and blue's from 0.502935 to 0.
						g			= -g * (g - 2.0f);	
						
						float	f_g	= 0.753425f + -0.500979f * g;
						float	f_b	= 0.502935f + -0.502935f * g;
						
						to_color.g		= base_color.g * f_g;
						to_color.b		= base_color.b * f_b;
					}
					
					
					if( trs_valid ) {
						dummy.x		= ptcl.pos.x * scale.x;
						dummy.y		= ptcl.pos.y * scale.y;
						dummy.z		= ptcl.pos.z * scale.z;
					} else {
						dummy		= ptcl.pos;
					}
					
					{
						m.GetRotate(
							out dummy,
							ref dummy
						);
					}
					
					dummy.x			+= plug_pos.x;
					dummy.y			+= plug_pos.y;
					dummy.z			+= plug_pos.z;
					
					UnityEngine.Vector3		add		= ptcl.fv0;
					
					float	f	= ptcl.frame;
					// rate3 = 1 + 2 + … + f, so the fv0 drift grows quadratically, like steady
					// acceleration. Example: frame 4 gives rate3 10, an offset of 10 * fv0.
					float	rate3	= 0.5f * (f) * (f+1);
					
					dummy.x		+= rate3 * add.x;
					dummy.y		+= rate3 * add.y;
					dummy.z		+= rate3 * add.z;
					
					
					
					// The first visit only records the position relative to the plug and draws
					// nothing, since no direction is known yet.
					if( ptcl.prev_pos.x == float.MaxValue ) {
						ptcl.prev_pos	= dummy - plug_pos;
						
						if( --rest_num == 0 ) break;
						continue;
					}
					// The direction is measured relative to the plug, so moving the plug itself
					// does not turn the streak.
					move_dir.x			= dummy.x - plug_pos.x - ptcl.prev_pos.x;
					move_dir.y			= dummy.y - plug_pos.y - ptcl.prev_pos.y;
					move_dir.z			= dummy.z - plug_pos.z - ptcl.prev_pos.z;
					float	move_d2		= move_dir.x * move_dir.x + move_dir.y * move_dir.y + move_dir.z * move_dir.z;
					
					// Only moves longer than 0.01 refresh move_dir and prev_pos. Shorter ones
					// reuse the last direction, or skip drawing if there is none, so small steps
					// add up until they pass the threshold.
					if( move_d2	> 0.0001f ) {
						move_d2										= Mathf.Sqrt( move_d2 );
						move_d2										= 1 / move_d2;
						move_dir.x									*= move_d2;
						move_dir.y									*= move_d2;
						move_dir.z									*= move_d2;
						
						ptcl.move_dir								= move_dir;
						
						ptcl.prev_pos	= dummy - plug_pos;
					} else {
						if( ptcl.move_dir.x != float.MaxValue ) {
							move_dir									= ptcl.move_dir;
						} else {
							if( --rest_num == 0 ) break;
							continue;
						}
					}
					
					
					if( move_dir.x == 0 && move_dir.y == 0 && move_dir.z == 0 ) {
						ws								= cam_right;
					} else {
						float	p_x		= rhyme.rymFXObject._cam_pos.x - dummy.x;
						float	p_y		= rhyme.rymFXObject._cam_pos.y - dummy.y;
						float	p_z		= rhyme.rymFXObject._cam_pos.z - dummy.z;
						// ws = move_dir × (camera − point), normalised. It is perpendicular to
						// both the motion and the view line, so the streak's width faces the
						// camera.
						ws.x			= move_dir.y * p_z - p_y * move_dir.z;
						ws.y			= move_dir.z * p_x - p_z * move_dir.x;
						ws.z			= move_dir.x * p_y - p_x * move_dir.y;
						ws.Normalize();
					}
					
					// SetVtxPos receives the centre relative to the plug.
					dummy.x			-= plug_pos.x;
					dummy.y			-= plug_pos.y;
					dummy.z			-= plug_pos.z;
					
				
					float	forward_scale	= scale_many.x * scale.x;
					float	side_scale		= scale_many.y * scale.y;
					
					
					// ws gets 2.5 * w0 * scale.x as the width across the streak. move_dir gets 50
					// * w1 * scale.y as the length along the motion.
					ws.x			*= forward_scale;
					ws.y			*= forward_scale;
					ws.z			*= forward_scale;
					
					move_dir.x		*= side_scale;
					move_dir.y		*= side_scale;
					move_dir.z		*= side_scale;
					
					
					SetVtxPos( vert_top, ref dummy, ref ws, ref move_dir );	
					SetVtxColor( cols, vert_top, ref to_color );
					
					if( --rest_num == 0 ) break;
				}
			}
		}
	}
}
