/*
 * Drives flash particles on a plug using one 16-slot block. RunCore0 spawns at most one particle
 * every 3 frames, each living 8 frames at the plug with a random roll, size and UV mirroring.
 * RunCore1 ages and expires particles and writes one quad per live particle; the quad's size
 * pulses up and back down while its colour shifts. Update pushes both vertices and UVs, since the
 * UVs are rewritten per particle.
 */
using UnityEngine;


namespace eel {
	internal class EeL_slot_spark_01p2 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// frame is the age: negative just after a late emission and float.MaxValue while free.
		/// unique is a random value whose bits choose the UV mirroring.
		/// </summary>
		class Ptcl {
			public float				frame		= float.MaxValue;
			public UnityEngine.Vector3	pos;
			public UnityEngine.Vector3	init_pos;
			public UnityEngine.Quaternion	rot;
			public float				scale_x;
			public float				scale_y;
			public uint					unique;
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
		
		public			EeL_slot_spark_01p2 ()
			: base( 2 )
		{
			
		}
		
		public override void Init ()
		{
			m_max_ptcl_num	= 2;
			
			UnityEngine.Vector2[]	uvs
				= new UnityEngine.Vector2[4]
			{
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 0, 0 ),
			};
			
			// All UVs start at zero. RunCore1 writes each particle's corners through SetVtxUV.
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
			// UVs are uploaded too, because every live particle's mirroring is written each pass.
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
					
					// Emissions fall every 3 frames. A continue still runs m_emit_frame += 3, so
					// skipped emissions still advance the timer and the catch-up loop ends.
					for( ; m_emit_frame <= 0; m_emit_frame += 3 ) {
						float			total_frame		= fc;
						float			total_plug_rate	= total_frame / m_plug.frame_num;
						
						
						float		life			= 8;
						float		real_frame		= -m_emit_frame;
						// An emission more than 8 frames overdue would already be dead, so it is
						// skipped.
						if( real_frame > life ) continue;
						
						
						Ptcl			ptcl	= null;
						
						int find_x = m_find_x;
						int find_y = m_find_y;
						// Scans from m_find_x to slot 15, then the block again from slot 0 if
						// fewer than 16 slots were checked. find_x is reset to 0 afterwards, so
						// the stored cursor always ends at slot 0.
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
						
						// The particle never moves. pos stays at the plug origin, and only the
						// quad's size, colour and UVs change.
						ptcl.pos.x			= ptcl.pos.y = ptcl.pos.z = 0;
						
						{
							float		f				= m_rand.GetFloatSymmetry( 6.283185f );
							rhyme.rymUtil.QuaternionZXY( out ptcl.rot, f, 0, 0 );
						}
						
						
						// One random offset is shared by both axes, so the quad's two base sizes
						// are equal.
						float		sph_sc	= m_rand.GetFloatSymmetry( 75 );
						float		scale_x	= 250 + sph_sc;
						float		scale_y	= 250 + sph_sc;
						
						ptcl.scale_x		= scale_x;
						ptcl.scale_y		= scale_y;
						
						ptcl.unique			= m_rand.GetUIntMax();
					}
				}
			}
			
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
			// With elapsed_frame 0, frames are not advanced and nothing expires. Quads are rebuilt
			// from current state.
			bool					is_post		= elapsed_frame > 0;
			
			UnityEngine.Vector2		uv_base		= new UnityEngine.Vector2( 0, 0 );
			UnityEngine.Vector2		uv_add		= new UnityEngine.Vector2( 1, 1 );
			
			UnityEngine.Vector2		uv0;
			UnityEngine.Vector2		uv1;
			
			UnityEngine.Color		base_color		= m_plug.real_color;
			UnityEngine.Color		to_color		= new UnityEngine.Color();
			to_color.r		= base_color.r;
			
			m_update_color	= true;
			
			to_color.a		= base_color.a;
			
			UnityEngine.Quaternion	use_rot;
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
						// A negative frame marks a late emission, so the particle starts at age
						// -frame.
						if( ptcl.frame >= 0 ) {
							elapsed		= elapsed_frame;
							ptcl.frame	+= elapsed;
						} else {
							elapsed				= -ptcl.frame;
							ptcl.frame			= elapsed;
						}
						
						// The lifetime is fixed at 8 frames here, matching life in RunCore0.
						if( ptcl.frame > 8 ) {
							ClearVtx( vert_top );
							
							ptcl.frame				= float.MaxValue;
							block.use_count			--;
							m_active_num			-= 1;
							
							if( --rest_num == 0 ) break;
							continue;
						}
						
						rate_to_12		= ptcl.frame;
						rate			= rate_to_12 / 8f;
					} else {
						rate_to_12		= ptcl.frame;
						rate			= rate_to_12 / 8f;
					}
					
					use_rot		= ptcl.rot;
					
					float	f, f1;
					
					{
						float	rate2		= rate;
						
						// The size factor rises linearly from 0.8 at rate 0 to 1.0 at rate 0.5,
						// then falls back to 0.8 at rate 1. Example: rate 0.25 gives 0.9.
						if( rate2 < 0.5f ) {
							rate2		*= 2;
							f			= 0.8f + 0.2f * rate2;
							f1			= 0.8f + 0.2f * rate2;
						} else {
							rate2		= (rate2 - 0.5f) * 2;
							f			= 1.0f + -0.2f * rate2;
							f1			= 1.0f + -0.2f * rate2;
						}
					}
					
					
					scale_many.x		= ptcl.scale_x * f;
					scale_many.y		= ptcl.scale_y * f1;
					
					{
						float	f2	= rate;
						// Ease-out 2r - r²: green falls from 1 to 0.502935 of the base colour and
						// blue from 1 to 0.
						f2			= -f2 * (f2 - 2.0f);
						
						f				= 1.0f + -0.497065f * f2;
						f1				= 1 - f2;
						
						to_color.g		= base_color.g * f;
						to_color.b		= base_color.b * f1;
					}
					
					// Bit 0x10000 of unique swaps the U corners and bit 0x20000 swaps the V
					// corners, mirroring the texture at random.
					if( (ptcl.unique & 0x00010000) == 0 ) {
						uv0.x			= uv_add.x;
						uv1.x			= uv_base.x;
					} else {
						uv0.x			= uv_base.x;
						uv1.x			= uv_add.x;
					}
					if( (ptcl.unique & 0x00020000) == 0 ) {
						uv0.y			= uv_add.y;
						uv1.y			= uv_base.y;
					} else {
						uv0.y			= uv_base.y;
						uv1.y			= uv_add.y;
					}
					
					if( trs_valid ) {
						dummy.x		= ptcl.pos.x * scale.x;
						dummy.y		= ptcl.pos.y * scale.y;
						dummy.z		= ptcl.pos.z * scale.z;
					} else {
						dummy		= ptcl.pos;
					}
					
					{
						// pos is always zero, so the rotated offset is zero and the centre stays
						// at the plug origin once plug_pos is added and removed.
						m.GetRotate(
							out dummy,
							ref dummy
						);
					}
					
					dummy.x			+= plug_pos.x;
					dummy.y			+= plug_pos.y;
					dummy.z			+= plug_pos.z;
					
					
					
					// The quad's two edge vectors come from the particle's stored rotation rather
					// than from its motion.
					Rot2VecBB( out ws, out move_dir, ref use_rot );
					
					dummy.x			-= plug_pos.x;
					dummy.y			-= plug_pos.y;
					dummy.z			-= plug_pos.z;
					
				
					
					float	forward_scale	= scale_many.x * scale.x;
					float	side_scale		= scale_many.y * scale.y;
					
					
					// Both edges are scaled by the pulsed size times the plug scale from GetTRS.
					ws.x			*= forward_scale;
					ws.y			*= forward_scale;
					ws.z			*= forward_scale;
					
					move_dir.x		*= side_scale;
					move_dir.y		*= side_scale;
					move_dir.z		*= side_scale;
					
					
					SetVtxPos( vert_top, ref dummy, ref ws, ref move_dir );	
					SetVtxUV( uvs, vert_top, ref uv0, ref uv1 );
					SetVtxColor( cols, vert_top, ref to_color );
					
					// Stop once every used slot in the block has been handled.
					if( --rest_num == 0 ) break;
				}
			}
		}
	}
}
