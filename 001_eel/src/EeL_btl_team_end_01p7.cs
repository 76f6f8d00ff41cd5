/*
 * Emits one quad every 200 frames into a 16-slot pool while the plugin is enabled. Each quad lives
 * 150 frames, starts at 20 times its 86-unit base size, shrinks to that size over its first 15
 * frames and fades in over the same span. _Update handles timing and slot claiming, then hands off
 * to the private Update(float), which ages, expires and redraws particles; the public Update then
 * copies m_verts to the mesh. The quad axes start rotated by -15 degrees about z before the
 * transform rotation is applied.
 */
#region Header
using System;
using UnityEngine;

using rhyme;
#endregion // Header

namespace eel
{
/*
 * 画像: EeL_btl_team_end_01p7
 * 
 */
/*!	@class	EeL_btl_team_end_01p7
	@var	float	frame	再生フレーム	*/
class EeL_btl_team_end_01p7 : rymFXParticle2Base
{
	// Block Class
	private class Ptcl
	{
		/// <summary>
		/// Age in frames; Single.MaxValue means the slot is free.
		/// </summary>
		public	float	frame = Single.MaxValue;
		public	Vector3	pos;
		public	Vector3	init_pos;
	};
	private class Block
	{
		public	int		use_count;
		public	int		idx_top;
		/// <summary>
		/// Slots are allocated once here and reused by every later emission.
		/// </summary>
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
	public EeL_btl_team_end_01p7() : base( 19 ){}

	/*! @brief	初期化	*/
	public override void Init()
	{
		m_max_ptcl_num = 1u;
		Vector2[] uvs = new Vector2[4]{
			new Vector2( 0.5f, 0.5f ),		new Vector2( 0.75f, 0.5f ),
			new Vector2( 0.5f, 0.75f ),		new Vector2( 0.75f, 0.75f )
		};
		// Texture rectangle from (0.5, 0.5) to (0.75, 0.75).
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
		// Loops so that one large elapsed step can fire several emissions, each 200 frames apart.
		while( m_emit_frame <= 0f ){
		m_emit_frame += 200f;

		float plugin_per_frame = plugin_cur_frame / m_plug.frame_num;
		float frame = 200f - m_emit_frame;
		if( frame <= 150f ){
			Ptcl ptcl = null;
			int		x = m_find_x;
			int		y = m_find_y;
			int		chk_num = 16;
			// chk_num limits the search to the 16 slots, and it is zeroed on a hit to stop the
			// scan.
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
			// With one block, x is reset and y wraps, so the cursor is back at slot 0 after every
			// search.
			m_find_x = x;
			m_find_y = y;
			if( ptcl == null ){ continue; }
			
			// The first particle update turns this negative value into the starting age, so a late
			// emission begins already aged.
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
		
		bool b_frame = ( elapsed_frame > 0f );
		
		//-------
		Color col = m_plug.real_color;
		Color color;	color = new Color();	m_update_color = true;
		color.r = col.r;	color.g = col.g;	color.b = col.b;
		// m_update_color was just set, so the full vertex color path is taken every frame.
		bool b_vtx_color = m_plug.update_color || m_update_color;
		
		// cos 15° and sin 15° give a unit axis pair rotated by -15 degrees about z.
		Vector3 u_org = new Vector3( 0.965926f, -0.258819f, -0f );
		Vector3 v_org = new Vector3( 0.258819f, 0.965926f, 0f );
		Vector3 scl = new Vector3( 1f, 1f, 1f );
		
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
					// Expiry clears the four vertices, marks the slot free and decrements both
					// counters; rest still counts the particle.
					if( ptcl.frame > 150f ){	// destroy
						ClearVtx( idx_line );
						ptcl.frame = Single.MaxValue;
						--( block.use_count );
						--m_active_num;
						if( --rest == 0 ){ break; }
						continue;
					}
					// per_frame is age over 150, so 30 frames gives 0.2, which is already past the
					// growth phase.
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
					// The base side is 86: age 15 gives per_frame 0.1, scale 1 and an 86-unit
					// quad, while age 0 gives 86 * 20 = 1720.
					scl.x = 86f*scale_x;	scl.y = 86f*scale_y;
					
					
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
					
					matrix.GetRotate( out vert, ref vert );
					// Turns the tilted axes by the same matrix that was applied to the position.
					Rot2Vec( ref u, ref v, ref matrix );
					
					vert.x += offset.x;	vert.y += offset.y;	vert.z += offset.z;
					vert.x -= offset.x;	vert.y -= offset.y;	vert.z -= offset.z;
				}
				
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
