/*
 * Drives a third particle layer of the hit effect with the same pool, countdown and slot search,
 * emitting one particle per 100-frame interval with a 12-frame life. Update calls Emit, which
 * spawns particles and then hands off to Update_p. Update_p ages the particles, frees expired
 * slots and writes fixed-size camera-facing quads. The color flashes from black to the plug's full
 * color, shifts to full red with a quarter green, then fades out; alpha follows the plug.
 */
using UnityEngine;
using System.Collections.Generic;  // List<>,Dictionary<>
using rhyme;
using P31;

namespace eel {
internal class EeL_btl_hit_defdown_01p6 : rymFXParticle2Base {

/// <summary>
/// One pool slot. frame is float.MaxValue when free, negative just after emission, and otherwise
/// the age in frames.
/// </summary>
private class Ptcl
{
	public Vector3	pos		= new Vector3();		//どこにあるか
	public Vector3	init_pos;
	/// <summary>
	/// Random value drawn at emission; bits 16 and 17 select the UV orientation.
	/// </summary>
	public uint		unique;
	public float	frame	= float.MaxValue;

	public Ptcl() {}
}

/// <summary>
/// Group of 16 slots with a live count and its first vertex index.
/// </summary>
private class Block
{
	public int		use_count;
	public int		idx_top;
	public Ptcl[]	ptcls;

	public Block( int idx )
	{
		idx_top		= idx;

		ptcls = new Ptcl[16];

		int i;
		for( i = 0 ; i < 16 ; i++ ) {
			ptcls[ i ] = new Ptcl();
		}
	}
}

/// <summary>
/// A single block, so at most 16 particles exist at once.
/// </summary>
Block[]		m_blocks	= new Block[ 1 ];



public EeL_btl_hit_defdown_01p6() : base( 6/*PARTICLE INDEX*/ ) {}



public override void	Init()
{
	m_max_ptcl_num = 1;

	Vector2	real_left_bottom_uv	= new Vector2();
	Vector2	real_right_bottom_uv= new Vector2();
	Vector2	real_right_top_uv	= new Vector2();
	Vector2	real_left_top_uv	= new Vector2();

	// Mesh room for 16 quads.
	InitMesh( 1 * 16, m_plug.real_color * new Color( 1f,1f,1f,1f ),
		real_left_bottom_uv, real_right_bottom_uv, real_right_top_uv, real_left_top_uv );

	int	i;
	for( i = 0 ; i < 1 ; i++ ) {
		m_blocks[ i ] = new Block( i * 64 );
	}
}



public override void	Update( Camera camera, float elapsed_frame )
{
	// Emit and Update_p fill m_verts and m_uvs before they are handed to the mesh.
	Emit( elapsed_frame, m_fx.GetCurFrame(), true );

	m_mesh.vertices = m_verts;
	m_mesh.uv	= m_uvs;
}



void	Emit( float elapsed_frame, float cur_frame, bool enable_skip )
{
	float	rel_frame = cur_frame - m_plug.start;

	//---発生---
	bool	enable = m_plug.IsEnable( cur_frame );
	if( enable && CanEmit() ) {
		m_emit_frame -= elapsed_frame;
		if( m_emit_frame <= 0f ) {

			Vector3	plug_pos = m_plug.transform.position;

			// One particle per pass, with 100 frames added each time; a countdown of -3 emits one
			// particle aged 3 and leaves 97.
			for( ; m_emit_frame <= 0f ; m_emit_frame += 100f ) {
				float	frame_f		= rel_frame;
				float	framerate	= frame_f / m_plug.frame_num;
				float	elapsed		= -m_emit_frame;

				// Passes overdue by more than the 12-frame life emit nothing.
				if( elapsed <= (12) )
				{
					//---1+5:0+5の順で見ていく---
					Ptcl	pcl		= null;
					// Free-slot search from the saved cursor, wrapping to slot 0; a full pool
					// skips the emission.
					int		find_x	= m_find_x;
					int		find_y	= m_find_y;
					int		find_num= 16;
					while( find_num > 0 )
					{
						Block	blk = m_blocks[ find_y ];
						while( find_x < 16 ) {
							if( blk.ptcls[ find_x ].frame == float.MaxValue ) {
								pcl = blk.ptcls[ find_x ];
								blk.use_count++;
								m_active_num++;

								m_find_x	= find_x + 1;
								m_find_y	= find_y;

								find_num = 0;
								break;
							}
							find_x++;
							find_num--;	//ここでも減らす
						}

						find_x = 0;
						if( ++find_y >= 1 ) find_y = 0;
					}

					m_find_x	= find_x;
					m_find_y	= find_y;

					if( pcl == null ) continue;

					// The negated overdue amount becomes the particle's age on its first Update_p
					// pass.
					pcl.frame = -elapsed;
					pcl.init_pos = plug_pos;
					pcl.pos.x = pcl.pos.y = pcl.pos.z = 0f;

					pcl.unique = m_rand.GetUIntMax();
				}
			}
		}
	}

	// Runs whether or not emission is enabled, so particles still expire.
	Update_p( elapsed_frame );
}



void	Update_p(
	float	elapsed_frame )
{
	//---基準パラメータ---
	Vector3		from_pos;
	Quaternion	from_rot;
	Vector3		from_scale;
	rymMatrix3x3	from_rot_matrix;

	Vector3		scale_x;
	Vector3		scale_y;
	Vector3		rotate_pos;

	bool		inherit_trs	= GetTRS( out from_pos, out from_rot, out from_scale, out from_rot_matrix, out rotate_pos, out scale_x, out scale_y );

	// Zero or negative elapsed time redraws particles without aging them.
	bool	is_elapsed	= ( elapsed_frame > 0f );

	//---コマUV---
	Vector2	left_top_uv		= new Vector2( 0f, 0f );
	Vector2	right_bottom_uv	= new Vector2( 1f, 1f );
	Vector2	left_bottom_uv	= new Vector2();
	Vector2	right_top_uv	= new Vector2();

	Color	real_color = m_plug.real_color;
	Color	color = new Color();
	m_update_color = true;
	color.a	= real_color.a;

	//---ビルボード---
	Vector3	cam_front_xyz;
	Vector3	cam_up_xyz;
	Quaternion	temp_rot = rymFXObject._cam_rot * new Quaternion( 0f,0f,0f, 1f );
	Rot2Vec( out cam_front_xyz, out cam_up_xyz, ref temp_rot );

	Vector3	vec_up;
	Vector3	vec_right;

	//cam照準
	float	scale_x2 = from_scale.x * 1.5f;
	float	scale_y2 = from_scale.y * 1.5f;
	cam_up_xyz *= scale_y2;
	cam_front_xyz *= scale_x2;
	vec_up = cam_up_xyz;
	vec_right = cam_front_xyz;

	Vector2[]	uvs		= m_uvs;
	Color[]		colors	= m_colors;

	foreach( Block blk in m_blocks ) {
	if( blk == null ) break;
	if( blk.use_count <= 0 ) continue;

	int		blk_left = blk.use_count;

	int		j;
	for( j = 16-1 ; j >= 0 ; j-- ) {
		Ptcl	pcl = blk.ptcls[ j ];
		if( pcl.frame == float.MaxValue ) continue;

		// Four vertices per quad, starting at idx_top + 4j.
		int		idx = blk.idx_top + (j<<2);

		float	framerate;
		float	frame;

		if( is_elapsed ) {
			if( pcl.frame >= 0f ) {
				frame = elapsed_frame;
				pcl.frame += frame;
			} else {
				frame = -pcl.frame;
				pcl.frame = frame;
			}
			// After 12 frames the quad is cleared and the slot is freed.
			if( pcl.frame > 12f ) {
				ClearVtx( idx );
				pcl.frame = float.MaxValue;
				blk.use_count--;
				m_active_num--;

				if( --blk_left == 0 ) break;
				continue;
			}

			frame	= pcl.frame;
			// Life fraction: frame 3 of 12 gives 0.25.
			framerate	= frame * ( 1f / 12f );
		} else {
			frame	= pcl.frame;
			framerate	= frame * ( 1f / 12f );
		}

		//---色---
		float	code_B,	code_G,	code_R;

		float	fa	= framerate;
		// A quick ramp to full color in the first 10 percent, then a squared shift over 0.1–0.4
		// (3.333333 ≈ 1 / 0.3), then a fade over the remaining 0.6 (1.666667 ≈ 1 / 0.6). For
		// example, framerate 0.25 gives fa 0.5, squared 0.25, so G ≈ 0.813 and B = 0.75; G meets
		// 0.252446 at the segment boundary.
		if( fa < 0.1f ) {

		fa *= 10f;


		code_R = fa;
		code_G = code_R;
		code_B = code_R;

		} else if( fa < 0.4f ) {

		fa = ( fa - 0.1f ) * 3.333333f;
		fa *= fa;

		code_R = 1f;
		code_G = 1f + -0.747554f * fa;
		code_B = 1f - fa;
		} else {

		fa = ( fa - 0.4f ) * 1.666667f;


		code_R = 1f - fa;
		code_G = 0.252446f + -0.252446f * fa;
		code_B = 0f;
		}

		//---色決定---
		color.r	= real_color.r * code_R;
		color.g	= real_color.g * code_G;
		color.b	= real_color.b * code_B;


		//---UV反転判定---
		if( ( pcl.unique & (1 << 16) ) == 0 ) {
			// Bits 16 and 17 pick horizontal and vertical UV edges, giving four orientations.
			left_bottom_uv.x	= right_bottom_uv.x;
			right_top_uv.x		= left_top_uv.x;
		} else {
			left_bottom_uv.x	= left_top_uv.x;
			right_top_uv.x		= right_bottom_uv.x;
		}

		if( ( pcl.unique & (1 << 17) ) == 0 ) {
			left_bottom_uv.y	= right_bottom_uv.y;
			right_top_uv.y		= left_top_uv.y;
		} else {
			left_bottom_uv.y	= left_top_uv.y;
			right_top_uv.y		= right_bottom_uv.y;
		}

		//---pos変換---
			rotate_pos = pcl.pos;
		if( inherit_trs ) {
			rotate_pos.x	*= from_scale.x;
			rotate_pos.y	*= from_scale.y;
			rotate_pos.z	*= from_scale.z;
		}
		from_rot_matrix.GetRotate( out rotate_pos, ref rotate_pos );
		rotate_pos.x	+= from_pos.x;
		rotate_pos.y	+= from_pos.y;
		rotate_pos.z	+= from_pos.z;

		rotate_pos.x	-= from_pos.x;
		rotate_pos.y	-= from_pos.y;
		rotate_pos.z	-= from_pos.z;

		//----ビルボード＞回転行列＞座標---
		SetVtxPos( idx, ref rotate_pos, ref vec_right, ref vec_up );

		//---UV---
		SetVtxUV( uvs, idx, ref left_bottom_uv, ref right_top_uv );

		SetVtxColor( colors, idx, ref color );

		// Stops once all live slots in the block are handled.
		if( --blk_left == 0 ) break;
	}
	}
}
}

}
