/*
 * Spawns short-lived quads every 4 frames into a 16-slot pool while the plugin is enabled. Each
 * quad lives 10 frames at a fixed 200 by 200 size and takes the plugin's color with blue dropped
 * and green scaled by 0.252446. _Update runs the emit timer and slot search and gives each new
 * particle a random value. The private Update(float) then ages and expires particles and rebuilds
 * vertices, UVs and, when enabled, colors. Because each particle's random bit picks its UV
 * orientation, the public Update pushes both m_verts and m_uvs to the mesh.
 */
#region Header
using System;
using UnityEngine;

using rhyme;
#endregion // Header

namespace eel
{
/*
 * 画像: EeL_btl_team_levelup_01p0
 * 
 */
/*!	@class	EeL_btl_team_levelup_01p0
	@var	float	frame	再生フレーム	*/
class EeL_btl_team_levelup_01p0 : rymFXParticle2Base
{
	// Block Class
	private class Ptcl
	{
		public	float	frame = Single.MaxValue;
		public	Vector3	pos;
		public	Vector3	init_pos;
		/// <summary>
		/// Random value drawn at emission; bit 16 swaps the x coordinates of the top and bottom UV
		/// corners.
		/// </summary>
		public	uint	unique;
	};
	private class Block
	{
		public	int		use_count;
		public	int		idx_top;
		public	Ptcl[]	ptcls = new Ptcl[16];
		public Block( int idx )
		{
			idx_top = idx;
			for( int i=0; i<16; ++i ){
				ptcls[ i ] = new Ptcl();
			}
		}
	};
	// Member Variables
	Block[]	m_blocks = new Block[ 1 ];

	// Constructor
	public EeL_btl_team_levelup_01p0() : base( 1 ){}

	/*! @brief	初期化	*/
	public override void Init()
	{
		m_max_ptcl_num = 2u;
		Vector2[] uvs = new Vector2[4]{ default(Vector2), default(Vector2), default(Vector2), default(Vector2) };
		SetTwoColors( new Color( 0.753425f, 0.565558f, 0.502935f, 1f ), 1f, 2f );
		InitMesh( 16, new Color( 1f, 0.252446f, 0f, 1f )*m_plug.real_color, uvs );

		for( int i=0; i<1; ++i ){
			m_blocks[ i ] = new Block( i*64 );
		}
	}

	// Update
	public override void Update( Camera camera, float elapsed_frame )
	{
		_Update( elapsed_frame, m_fx.GetCurFrame() );
		m_mesh.vertices = m_verts;
		// UVs are rebuilt per particle each update, so they are uploaded along with the vertices.
		m_mesh.uv = m_uvs;
	}
	/*! @brief	update */
	private void _Update( float elapsed_frame, float cur_frame )
	{
		float plugin_cur_frame = cur_frame - m_plug.start;
		bool enable = m_plug.IsEnable( cur_frame );

		if( true && enable ){
		if( CanEmit() ){
		m_emit_frame -= elapsed_frame;
		if( m_emit_frame <= 0f ){
		Vector3 plug_pos = m_plug.transform.position;
		while( m_emit_frame <= 0f ){
		// With a timer of 1 and an elapsed 6, the timer reaches -5; the loop emits one particle 5
		// frames old (timer -1), then one 1 frame old (timer 3), and stops.
		m_emit_frame += 4;

		float plugin_per_frame = plugin_cur_frame / m_plug.frame_num;
		float frame = 4f - m_emit_frame;
		// Skips emissions late enough to have passed the 10-frame life.
		if( frame <= 10 ){
			Ptcl ptcl = null;
			int		x = m_find_x;
			int		y = m_find_y;
			int		chk_num = 16;
			while( chk_num>0 ){
			Block block = m_blocks[ y ];
			for( ; x<16; ++x ){
				if( block.ptcls[ x ].frame == Single.MaxValue ){
					// we found empty block
					ptcl = block.ptcls[ x ];
					++block.use_count;
					++m_active_num;
					m_find_x = x+1;
					m_find_y = y;
					chk_num = 0;
					break;
				}
				--chk_num;
			}
			x = 0;
			if( ++y >= 1 ){ y = 0; }
			}
			m_find_x = x;
			m_find_y = y;
			if( ptcl == null ){ continue; }
			
			ptcl.frame = -frame;
			ptcl.init_pos = plug_pos;
			ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
			// This random value feeds the UV orientation choice in the particle update.
			ptcl.unique = m_rand.GetUIntMax();
		}
		}
		}
		}
		}

		//----
		Update( elapsed_frame );
	}
	// update for particle
	private void Update( float elapsed_frame )
	{
		Vector3		scale, offset, vert, u, v;
		Quaternion	rotation;
		rymMatrix3x3	matrix;
	
		bool b_trs = GetTRS(
			out offset, out rotation, out scale,
			out matrix, out vert, out u, out v
		);
		
		bool b_frame = ( elapsed_frame > 0f );
		
		//-------
		Vector2 u_inv = new Vector2( 0f, 0f );
		Vector2 v_inv = new Vector2( 1f, 1f );
		//-------
		Vector2 top, bottom;	top = new Vector2();	bottom = new Vector2();
		// Matches the InitMesh tint: red kept, green scaled by 0.252446, blue zero and the
		// plugin's alpha.
		Color color = new Color( m_plug.real_color.r, m_plug.real_color.g*0.252446f, 0f, m_plug.real_color.a );
		bool b_vtx_color = m_plug.update_color || m_update_color;
		
		// The quad axes are the same for every particle: 200 units, scaled and rotated once per
		// update rather than once per particle.
		u = new Vector3( 200f, 0f, 0f );
		v = new Vector3( 0f, 200f, 0f );
		
		u *= scale.x;
		v *= scale.y;
		
		matrix.GetRotate( out u, ref u );
		matrix.GetRotate( out v, ref v );
		
		Vector2[]	org_uvs = m_uvs;
		Color[]		org_colors = m_colors;
		
		foreach( Block block in m_blocks ){
			if( block == null ){ break; }
			if( block.use_count <= 0 ){ continue; }
		
			int		rest = block.use_count;
			for( int i=15; i>=0; --i ){
				Ptcl ptcl = block.ptcls[ i ];
				if( ptcl.frame == Single.MaxValue ){ continue; }
				
				int idx_line = block.idx_top + (i<<2);	// 1particle = 4vertex
				
				float frame, per_frame, cur_frame;
				if( b_frame ){	// run
					if( ptcl.frame >= 0f ){
						frame = elapsed_frame;
						ptcl.frame += frame;
					}else{
						frame = -ptcl.frame;
						ptcl.frame = frame;
					}
					// Life is 10 frames, and older particles clear their quad and free their slot.
					if( ptcl.frame > 10 ){	// destroy
						ClearVtx( idx_line );
						ptcl.frame = Single.MaxValue;
						--( block.use_count );
						--m_active_num;
						if( --rest == 0 ){ break; }
						continue;
					}
					// per_frame is age over 10, so age 4 gives 0.4.
					cur_frame = ptcl.frame;	per_frame = cur_frame*(1f/10f);
				}else{	// frame=0 (for refresh)
					cur_frame = ptcl.frame;	per_frame = cur_frame*(1f/10f);
				}
				
				//	
				//-------------------------
				//	update
				//-------------------------
				if( (ptcl.unique&0x00010000) == 0 ){ top.x = v_inv.x; bottom.x = u_inv.x; }
				else{ top.x = u_inv.x; bottom.x = v_inv.x; }
				// top.y is 0 and bottom.y is 1; only x depends on the random bit, which swaps 0
				// and 1 between the two corners.
				top.y = u_inv.y; bottom.y = v_inv.y;
				
				// pos
				{
					if( b_trs ){
						vert.x = ptcl.pos.x*scale.x;
						vert.y = ptcl.pos.y*scale.y;
						vert.z = ptcl.pos.z*scale.z;
					}else{
						vert = ptcl.pos;
					}
					
					matrix.GetRotate( out vert, ref vert );
					
					vert.x += offset.x;	vert.y += offset.y;	vert.z += offset.z;
					vert.x -= offset.x;	vert.y -= offset.y;	vert.z -= offset.z;
				}
				
				SetVtxPos( idx_line, ref vert, ref u, ref v );
				
				// uv
				SetVtxUVRot270( org_uvs, idx_line, ref top, ref bottom );
				
				// color
				if( b_vtx_color ){
					// When b_vtx_color is false, the vertex colors are left as they were.
					SetVtxColor( org_colors, idx_line, ref color );
				}
				//----
					
				if( --rest == 0 ){ break; }
			}
		}
	}
};
} // namespace eel
