/*
 * Drives a ring of streak particles on a plug. RunCore0 spawns one particle per frame into a
 * single 16-slot block, at a random point on a radius-0.75 circle, moving straight outward at unit
 * speed for 10 frames. RunCore1 ages, moves and expires particles and measures each one's
 * direction of travel from its previous plug-relative position. It then builds a camera-facing
 * quad stretched along that direction that grows, shifts colour and fades out. Update pushes both
 * vertices and UVs to the mesh.
 */
using UnityEngine;


namespace eel {
	internal class EeL_slot_spark_01p3 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// frame is the age: negative right after a late emission and float.MaxValue while free.
		/// prev_pos and move_dir hold float.MaxValue in x until RunCore1 has measured a direction.
		/// </summary>
		class Ptcl {
			public float				frame		= float.MaxValue;
			public UnityEngine.Vector3	pos;
			public UnityEngine.Vector3	init_pos;
			public UnityEngine.Vector3	speed;
			public float				scale_x;
			public float				scale_y;
			public uint					unique;
			
			public UnityEngine.Vector3	prev_pos;
			public UnityEngine.Vector3	move_dir;
			
		}
		
		/// <summary>
		/// Sixteen slots, each owning four vertices starting at idx_top + slot * 4.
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
		
		
		Block[]		m_blocks = new Block[1];
		
		public			EeL_slot_spark_01p3 ()
			: base( 3 )
		{
			
		}
		
		public override void Init ()
		{
			m_max_ptcl_num	= 10;
			
			UnityEngine.Vector2[]	uvs
				= new UnityEngine.Vector2[4]
			{
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
			};
			
			// All UVs start at zero. SetVtxUV writes the real corners per particle.
			InitMesh( 16*1, new UnityEngine.Color( 1, 1, 1, 1 ) * m_plug.real_color, uvs );
			
			
			for( int i=0; i<1; i++ ) {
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
			RunCore0( elapsed_frame, m_fx.GetCurFrame(), true );
			
			m_mesh.vertices	= m_verts;
			m_mesh.uv		= m_uvs;
		}
		
		void RunCore0 ( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float			fc		= cur_frame - m_plug.start;
			
			bool			is_en			= m_plug.IsEnable( cur_frame );
			if( is_en && CanEmit() ) {
				m_emit_frame	-= elapsed_frame;
				
				if( m_emit_frame <= 0 ) {
					UnityEngine.Vector3			plug_pos	= m_plug.transform.position;
					
					// One emission per frame. A continue still adds 1, so overdue emissions are
					// dropped and the loop still ends. Example: m_emit_frame 0 and elapsed 3 give
					// emissions with real_frame 3, 2, 1 and 0, leaving m_emit_frame at 1.
					for( ; m_emit_frame <= 0; m_emit_frame += 1 ) {
						float			total_frame		= fc;
						float			total_plug_rate	= total_frame / m_plug.frame_num;
						
						
						float		life			= 10;
						float		real_frame		= -m_emit_frame;
						if( real_frame > life ) continue;
						
						
						Ptcl			ptcl	= null;
						
						int find_x = m_find_x;
						int find_y = m_find_y;
						// Scans from m_find_x to slot 15, then the block again from slot 0 if
						// fewer than 16 slots were checked. The stored cursor always ends at slot
						// 0.
						for( int i_block=16; i_block>0; ) {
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
							if( ++find_y >= 1 ) find_y = 0;
						}
						
						m_find_x	= find_x;
						m_find_y	= find_y;
						
						// No free slot: this emission is dropped.
						if( ptcl == null ) continue;
						
						ptcl.frame			= -real_frame;
						ptcl.init_pos		= plug_pos;
						
						{
							// The start point is (sin, cos) of the angle times 0.75, and speed is
							// that direction normalised, so the particle moves outward by 1 unit
							// per frame.
							float		val	= m_rand.GetFloat( 6.283185f );
							ptcl.pos.x		= rhyme.rymSinCos.Sin( val ) * 0.75f;
							ptcl.pos.y		= rhyme.rymSinCos.Cos( val ) * 0.75f;
							ptcl.pos.z		= 0;
						}
						
						
						ptcl.speed		= ptcl.pos;
						ptcl.speed.Normalize();

						{
							// Base width is 25 plus GetFloatSymmetry(12.5), and base length is 200
							// plus GetFloatSymmetry(100). RunCore1 scales both each frame.
							float		scale_x	= 25 + m_rand.GetFloatSymmetry( 12.5f );
							float		scale_y	= 200 + m_rand.GetFloatSymmetry( 100 );
							
							ptcl.scale_x		= scale_x;
							ptcl.scale_y		= scale_y;
						}
						
						// Only bit 0x10000 of this value is read, to mirror U.
						ptcl.unique			= m_rand.GetUIntMax();
	
						
						ptcl.prev_pos.x	= float.MaxValue;
						ptcl.move_dir.x	= float.MaxValue;
					}
				}
			}
			
			// Runs even when not emitting, so live particles keep ageing and expiring.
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
			
			
			bool					trs_valid	= GetTRS(
				out plug_pos, out plug_q, out scale, out m,
				out ws, out dummy, out move_dir
			);
			// With zero elapsed frames, nothing ages, moves or expires. Quads are rebuilt from
			// current state.
			bool					is_post		= elapsed_frame > 0;
			
			UnityEngine.Vector3		cam_right	= rhyme.rymFXObject._cam_right;
			UnityEngine.Vector2		uv_base		= new UnityEngine.Vector2( 0, 0 );
			UnityEngine.Vector2		uv_add		= new UnityEngine.Vector2( 1, 1 );
			
			UnityEngine.Vector2		uv0;
			UnityEngine.Vector2		uv1;
			
			UnityEngine.Color		base_color		= m_plug.real_color;
			UnityEngine.Color		to_color		= new UnityEngine.Color();
			to_color.r		= base_color.r;
			
			m_update_color	= true;
			
			UnityEngine.Vector3		scale_many			= new UnityEngine.Vector3(1,1,1);
			
			UnityEngine.Vector2[]	uvs				= m_uvs;
			UnityEngine.Color[]		cols			= m_colors;
			
			foreach( Block block in m_blocks ) {
				if( block == null ) break;
				if( block.use_count <= 0 ) continue;
				
				int		rest_num= block.use_count;
				
				//--- add pos
				for( int i_ptcl=15; i_ptcl>=0; i_ptcl-- ) {
					Ptcl		ptcl	= block.ptcls[ i_ptcl ];
					if( ptcl.frame == float.MaxValue ) continue;
					
					
					int		vert_top	= block.idx_top + i_ptcl * 4;
					
					float	elapsed, rate, rate_to_12;
					
					if( is_post ) {
						// A negative frame marks a late emission, so the particle catches up by
						// -frame frames at once.
						if( ptcl.frame >= 0 ) {
							elapsed		= elapsed_frame;
							ptcl.frame	+= elapsed;
						} else {
							elapsed				= -ptcl.frame;
							ptcl.frame			= elapsed;
						}
						
						// Fixed 10-frame life, matching life in RunCore0.
						if( ptcl.frame > 10 ) {
							ClearVtx( vert_top );
							
							ptcl.frame				= float.MaxValue;
							block.use_count			--;
							m_active_num			-= 1;
							
							if( --rest_num == 0 ) break;
							continue;
						}
						
						rate_to_12		= ptcl.frame;
						// rate runs from 0 to 1 over the 10-frame life.
						rate			= rate_to_12 * 0.1f;
						
						// Movement is linear: pos moves by speed times the frames elapsed, with no
						// easing.
						ptcl.pos.x			+= ptcl.speed.x * elapsed;
						ptcl.pos.y			+= ptcl.speed.y * elapsed;
						ptcl.pos.z			+= ptcl.speed.z * elapsed;
					} else {
						rate_to_12		= ptcl.frame;
						rate			= rate_to_12 * 0.1f;
					}
					
					
					
					float	f, f1;
					
					{
						float	rate2	= rate;
						rate2			*= rate2;
						
						// With rate squared, the width factor grows from 0.2 to 1.0 and the length
						// factor from 1 to 2. Example: rate 0.5 gives 0.4 and 1.25.
						f				= 0.2f + 0.8f * rate2;
						f1				= 1.0f + rate2;
					}
					
					scale_many.x		= ptcl.scale_x * f;
					scale_many.y		= ptcl.scale_y * f1;
					
					{
						float	f2	= rate;
						
						// Linear in rate: green goes from 1 to 0.502935 of the base and blue from
						// 0.502935 to 0.
						f				= 1.0f + -0.497065f * f2;
						f1				= 0.502935f + -0.502935f * f2;
						
						to_color.g		= base_color.g * f;
						to_color.b		= base_color.b * f1;
					}
					
					{
						float	f2	= rate;
						f2			*= f2;
						
						// Alpha fades as 1 - rate², slowly at first, and reaches 0 at the end of
						// life.
						f			= 1.0f + -1.0f * f2;
						
						to_color.a		= base_color.a * f;
					}
					
					
					// Bit 0x10000 mirrors U at random. V always runs from 0 to 1.
					if( (ptcl.unique & 0x00010000) == 0 ) {
						uv0.x			= uv_add.x;
						uv1.x			= uv_base.x;
					} else {
						uv0.x			= uv_base.x;
						uv1.x			= uv_add.x;
					}
					
					uv0.y			= uv_base.y;
					uv1.y			= uv_add.y;
					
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
					
				
					// The first visit only records the position relative to the plug and draws
					// nothing.
					if( ptcl.prev_pos.x == float.MaxValue ) {
						ptcl.prev_pos	= dummy - plug_pos;
						
						if( --rest_num == 0 ) break;
						continue;
					}
					// The direction is measured relative to the plug, so moving the plug does not
					// turn the streak.
					move_dir.x			= dummy.x - plug_pos.x - ptcl.prev_pos.x;
					move_dir.y			= dummy.y - plug_pos.y - ptcl.prev_pos.y;
					move_dir.z			= dummy.z - plug_pos.z - ptcl.prev_pos.z;
					float	move_d2		= move_dir.x * move_dir.x + move_dir.y * move_dir.y + move_dir.z * move_dir.z;
					
					// Only moves longer than 0.01 refresh the direction and prev_pos. Shorter ones
					// reuse the stored direction, or skip drawing if none exists yet.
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
						// ws = move_dir × (camera − point), normalised, so the streak's width
						// faces the camera.
						ws.x			= move_dir.y * p_z - p_y * move_dir.z;
						ws.y			= move_dir.z * p_x - p_z * move_dir.x;
						ws.z			= move_dir.x * p_y - p_x * move_dir.y;
						ws.Normalize();
					}
					
					dummy.x			-= plug_pos.x;
					dummy.y			-= plug_pos.y;
					dummy.z			-= plug_pos.z;
					
					
				
					float	forward_scale	= scale_many.x * scale.x;
					float	side_scale		= scale_many.y * scale.y;
					float	side_offset		= side_scale;
					
					
					// The centre is pushed forward along the motion by side_scale, the same length
					// move_dir is scaled to below, so the quad sits ahead of the particle.
					dummy.x			+= move_dir.x * side_offset;
					dummy.y			+= move_dir.y * side_offset;
					dummy.z			+= move_dir.z * side_offset;
					
					// The width across uses scale_x * f * scale.x. The length along the motion
					// uses side_scale.
					ws.x			*= forward_scale;
					ws.y			*= forward_scale;
					ws.z			*= forward_scale;
					
					move_dir.x		*= side_scale;
					move_dir.y		*= side_scale;
					move_dir.z		*= side_scale;
					
					
					SetVtxPos( vert_top, ref dummy, ref ws, ref move_dir );	
					SetVtxUV( uvs, vert_top, ref uv0, ref uv1 );
					SetVtxColor( cols, vert_top, ref to_color );
					
					if( --rest_num == 0 ) break;
				}
			}
		}
	}
}
