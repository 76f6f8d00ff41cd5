/*
 * Runs a pool of 16 textured quads that spawn every 200 frames while the plugin is enabled, each
 * living 150 frames. Update(Camera, float) first calls _Update, which advances the emit timer and
 * claims free slots. It then calls the private Update(float), which ages live particles, frees
 * expired ones and rebuilds their vertices, and afterwards m_verts is assigned to the mesh. Init
 * must run first to build the block and the mesh, and use_count and m_active_num move together on
 * every claim and release.
 */
#region Header
using System;
using UnityEngine;

using rhyme;
#endregion // Header

namespace eel
{
/*
 * 画像: EeL_btl_team_end_01p6
 * 
 */
/*!	@class	EeL_btl_team_end_01p6
	@var	float	frame	再生フレーム	*/
class EeL_btl_team_end_01p6 : rymFXParticle2Base
{
	// Block Class
	private class Ptcl
	{
		/// <summary>
		/// Single.MaxValue marks a free slot; a negative value marks a particle emitted this tick
		/// and holds its negated catch-up age.
		/// </summary>
		public	float	frame = Single.MaxValue;
		public	Vector3	pos;
		public	Vector3	init_pos;
	};
	private class Block
	{
		public	int		use_count;
		/// <summary>
		/// First vertex of this block's quads; slot i uses the four vertices starting at idx_top +
		/// 4i.
		/// </summary>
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
	public EeL_btl_team_end_01p6() : base( 18 ){}

	/*! @brief	初期化	*/
	public override void Init()
	{
		m_max_ptcl_num = 1u;
		Vector2[] uvs = new Vector2[4]{
			new Vector2( 0.25f, 0.75f ),	new Vector2( 0.5f, 0.75f ),
			new Vector2( 0.25f, 1f ),		new Vector2( 0.5f, 1f )
		};
		// Texture rectangle from (0.25, 0.75) to (0.5, 1), tinted white times the plugin's
		// real_color.
		InitMesh( 16, new Color( 1f, 1f, 1f, 1f )*m_plug.real_color, uvs );

		for( int i=0; i<1; ++i ){
			m_blocks[ i ] = new Block( i*64 );
		}
	}

	// Update
	public override void Update( Camera camera, float elapsed_frame )
	{
		_Update( elapsed_frame, m_fx.GetCurFrame() );
		m_mesh.vertices = m_verts;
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
		// Schedules the next emission 200 frames on, and frame is how late this one is: a timer of
		// 10 minus an elapsed 13 gives -3, then 197, so frame is 3.
		m_emit_frame += 200f;

		float plugin_per_frame = plugin_cur_frame / m_plug.frame_num;
		float frame = 200f - m_emit_frame;
		// An emission more than 150 frames late would already have expired, so it is skipped.
		if( frame <= 150f ){
			Ptcl ptcl = null;
			int		x = m_find_x;
			int		y = m_find_y;
			int		chk_num = 16;
			// Scans up to 16 slots from the cursor, wrapping back to slot 0, until a free one is
			// found.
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
			// With all slots in use the emission is dropped, though the timer has already
			// advanced.
			if( ptcl == null ){ continue; }
			
			ptcl.frame = -frame;
			ptcl.init_pos = plug_pos;
			ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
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
		
		// Zero elapsed means a refresh: ages stay put and only the vertices are rebuilt.
		bool b_frame = ( elapsed_frame > 0f );
		
		//-------
		Color col = m_plug.real_color;
		Color color;	color = new Color();	m_update_color = true;
		color.r = col.r;	color.g = col.g;	color.b = col.b;
		bool b_vtx_color = m_plug.update_color || m_update_color;
		
		Vector3 u_org = new Vector3( 1f, 0f, 0f );
		Vector3 v_org = new Vector3( 0f, 1f, 0f );
		Vector3 scl = new Vector3( 1f, 1f, 1f );
		
		Vector2[]	org_uvs = m_uvs;
		Color[]		org_colors = m_colors;
		
		foreach( Block block in m_blocks ){
			if( block == null ){ break; }
			if( block.use_count <= 0 ){ continue; }
		
			int		rest = block.use_count;
			// rest counts the live particles still to visit, so the loop can end early.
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
					// Past 150 frames the quad is cleared and the slot is freed.
					if( ptcl.frame > 150f ){	// destroy
						ClearVtx( idx_line );
						ptcl.frame = Single.MaxValue;
						--( block.use_count );
						--m_active_num;
						if( --rest == 0 ){ break; }
						continue;
					}
					cur_frame = ptcl.frame;	per_frame = cur_frame*(1f/150f);
				}else{	// frame=0 (for refresh)
					cur_frame = ptcl.frame;	per_frame = cur_frame*(1f/150f);
				}
				
				//	
				//-------------------------
				//	update
				//-------------------------
				
				u = u_org;
				v = v_org;
				
				// スケール
				{
					float scale_x, scale_y, dt_scale;
					float t = per_frame;
					// In the first tenth of life (15 frames) the size falls linearly from 20x to
					// 1x and alpha rises from 0 to 1; age 7.5 gives t 0.5, scale 10.5, a side of
					// 80 * 10.5 = 840 and alpha 0.5.
					if( t < 0.1f ){
						t *= 10f;
						scale_x = 20f + (1f-20f)*t;
						scale_y = 20f + (1f-20f)*t;
						dt_scale = 1f - t;
					}else{
						scale_x = 1f;
						scale_y = 1f;
						dt_scale = 0f;
					}
					scl.x = 80f*scale_x;	scl.y = 80f*scale_y;
					
					
					float alpha;
					t = per_frame;
					if( t < 0.1f ){
						alpha = t*10f;
					}else{
						alpha = 1f;
					}
					color.a = col.a*alpha;
				}
				
				// pos
				{
					if( b_trs ){
						vert.x = ptcl.pos.x*scale.x;
						vert.y = ptcl.pos.y*scale.y;
						vert.z = ptcl.pos.z*scale.z;
					}else{
						vert = ptcl.pos;
					}
					
					// Rotates the position by the transform matrix, and Rot2Vec turns the quad
					// axes by the same matrix.
					matrix.GetRotate( out vert, ref vert );
					Rot2Vec( ref u, ref v, ref matrix );
					
					vert.x += offset.x;	vert.y += offset.y;	vert.z += offset.z;
					vert.x -= offset.x;	vert.y -= offset.y;	vert.z -= offset.z;
				}
				
				// Final quad extents combine the particle size with the transform scale.
				float scale_u = scl.x*scale.x;	float scale_v = scl.y*scale.y;
				
				u.x *= scale_u;	u.y *= scale_u;	u.z *= scale_u;
				v.x *= scale_v;	v.y *= scale_v;	v.z *= scale_v;
				
				SetVtxPos( idx_line, ref vert, ref u, ref v );
				
				// color
				if( b_vtx_color ){
					SetVtxColor( org_colors, idx_line, ref color );
				}else{
					SetVtxAlpha( org_colors, idx_line, ref color );
				}
				//----
					
				if( --rest == 0 ){ break; }
			}
		}
	}
};
} // namespace eel
