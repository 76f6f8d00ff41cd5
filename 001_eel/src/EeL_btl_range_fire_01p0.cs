/*
 * Drives a ring of fire streaks. Each frame the plug is enabled, three particles spawn at random
 * angles on a circle whose radius grows with the plug's progress, into six blocks of 16 slots, and
 * each lives 32 frames. Emit gives each particle a radial direction, random size, speed and flip
 * bits, and a drift vector from the plug's rotation. UpdateInner ages and moves particles, adds a
 * rise and a growing drift, and stretches each quad along its recent motion while facing the
 * camera. It also picks a sprite-sheet cell by age. Update copies vertices and UVs into the mesh.
 */
using UnityEngine;

using System;

namespace eel {
internal class EeL_btl_range_fire_01p0 : rhyme.rymFXParticle2Base
{
	public EeL_btl_range_fire_01p0():base( 0 ){}
	
	/// <summary>
	/// Slot state. frame is float.MaxValue when free. prev_pos.x and move_dir.x hold float.MaxValue
	/// until a position and a direction are known. unique supplies the flip bits, and w0 is the
	/// per-particle speed.
	/// </summary>
	private class Ptcl
	{
		public float frame = float.MaxValue;
		public Vector3 pos;
		public Vector3 init_pos;
		public Vector3 speed;
		public float scale_x;
		public float scale_y;
		public uint unique;
		public Vector3 prev_pos;
		public Vector3 move_dir;
		public Vector3 fv1;
		public float w0;
	}
	private class Block
	{
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];
		public Block( int idx )
		{
			idx_top = idx;
			for( int i = 0; i < 16; i++ ) ptcls[i] = new Ptcl();
		}
	}
	/// <summary>
	/// Lower corners of the 16 cells of a 4 by 4 sheet, ordered row by row from the top. The array
	/// is indexed by particle age.
	/// </summary>
	private static Vector2[] ms_uvs = 
	{
		new Vector2( 0.000000f, 0.750000f ),
		new Vector2( 0.250000f, 0.750000f ),
		new Vector2( 0.500000f, 0.750000f ),
		new Vector2( 0.750000f, 0.750000f ),
		new Vector2( 0.000000f, 0.500000f ),
		new Vector2( 0.250000f, 0.500000f ),
		new Vector2( 0.500000f, 0.500000f ),
		new Vector2( 0.750000f, 0.500000f ),
		new Vector2( 0.000000f, 0.250000f ),
		new Vector2( 0.250000f, 0.250000f ),
		new Vector2( 0.500000f, 0.250000f ),
		new Vector2( 0.750000f, 0.250000f ),
		new Vector2( 0.000000f, 0.000000f ),
		new Vector2( 0.250000f, 0.000000f ),
		new Vector2( 0.500000f, 0.000000f ),
		new Vector2( 0.750000f, 0.000000f ),
	};
	
	public override void Init()
	{
		m_max_ptcl_num = 96;
		// Placeholder UVs. Each quad's UVs are written every frame by SetVtxUV and pushed in
		// Update.
		Vector2[] uvs = new Vector2[]{ new Vector2(), new Vector2(), new Vector2(), new Vector2() };
		InitMesh( 96, new Color( 1,1,1,1 ) * m_plug.real_color, uvs );
		for( int i = 0; i < 6; i++ )
		{
			// Block i starts at vertex i * 64, so six blocks cover the 96 quads.
			m_blocks[i] = new Block( i * 16 * 4 );
		}
	}
	
	public override void Update( Camera camera, float elapsed_frame )
	{
		Emit( elapsed_frame, m_fx.GetCurFrame(), true );
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}
	
	private void Emit( float elapsed_frame, float cur_frame, bool enable_skip )
	{
		float plug_pass_frame = cur_frame - m_plug.start;
		bool plug_enable = m_plug.IsEnable( cur_frame );
		if( plug_enable && CanEmit() )
		{
			m_emit_frame -= elapsed_frame;
			if( m_emit_frame <= 0.0f )
			{
				Vector3 pos = m_plug.transform.position;
				Quaternion ltw_quaternion = m_plug.transform.rotation;
				rhyme.rymMatrix3x3	ltw_mtx = new rhyme.rymMatrix3x3();
				ltw_mtx.FromQuaternion( ref ltw_quaternion );

				Vector3 scale = m_plug.transform.lossyScale;
				// When the lossy scale is 1 on every axis, scale.x is set to float.MaxValue as a
				// marker, so the drift vector is not rescaled.
				if( Mathf.Abs(1.0f-scale.x) < 0.000001f &&
					Mathf.Abs(1.0f-scale.y) < 0.000001f &&
					Mathf.Abs(1.0f-scale.z) < 0.000001f ) scale.x = float.MaxValue;

				while( m_emit_frame <= 0.0f )
				{
					float tmp_life_ratio = plug_pass_frame / m_plug.frame_num;
					int rand_emit = 3;
					float rx, ry;
					// The spawn radius grows from 0.5 at the plug's start to 3.0 at its end.
					// Halfway through it is 1.75.
					rx = 0.5f + 2.5f * tmp_life_ratio;
					ry = 0.5f + 2.5f * tmp_life_ratio;
					float pw_emit = -m_emit_frame;
					// Spawns more than 32 frames late are dropped. From a timer of 1, a 5-frame
					// step gives five passes and up to 15 particles.
					if( pw_emit <= 32.000000f )
					{
						for( ; rand_emit > 0; rand_emit-- )
						{
							Ptcl ptcl = null;
							int   find_x = m_find_x;
							int   find_y = m_find_y;
							// Ring scan over all 96 slots, wrapping from block 5 back to block 0.
							for( int loop = 96; loop > 0; )
							{
								Block block = m_blocks[find_y];
								for( ; find_x < 16; find_x++, loop-- )
								{
									if( block.ptcls[find_x].frame == float.MaxValue )
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										loop = 0;
										break;
									}
								}
								find_x = 0;
								if( ++find_y >= 6 ) find_y = 0;
							}
							m_find_x = find_x;
							m_find_y = find_y;
							if( ptcl == null ) continue;

							// The negative lateness becomes the age on the first update and moves
							// the particle by that many frames.
							ptcl.frame = -pw_emit;
							ptcl.init_pos = pos;
							// fv1 is (0, -0.002, 0) turned by the plug's rotation, so the later
							// drift follows the plug's own down axis.
							ltw_mtx.GetRotate( out ptcl.fv1, 0.0f, -0.002f, 0.0f );
							if( scale.x != float.MaxValue ){
								ptcl.fv1.x	*= scale.x;
								ptcl.fv1.y	*= scale.y;
								ptcl.fv1.z	*= scale.z;
							}
							// A point on the circle in the local XY plane. speed is that direction
							// normalised, so the particle travels straight outward.
							float rad = m_rand.GetFloat( Mathf.PI * 2.0f );
							ptcl.pos.x	= rhyme.rymSinCos.Sin( rad ) * rx;
							ptcl.pos.y	= rhyme.rymSinCos.Cos( rad ) * ry;
							ptcl.pos.z	= 0.0f;
							ptcl.speed	= ptcl.pos;	// 移動方向は位置から
							ptcl.speed.Normalize();
							// The same random offset is added to both axes, so width and height
							// shift by equal amounts.
							float rand_scale = m_rand.GetFloatSymmetry( 0.125f );
							ptcl.scale_x	= 0.375f + rand_scale;
							ptcl.scale_y	= 0.5f + rand_scale;
							ptcl.unique	= m_rand.GetUIntMax();
							ptcl.w0		= 0.080000f + m_rand.GetFloatSymmetry( 0.020000f );
							ptcl.prev_pos.x = float.MaxValue;
							ptcl.move_dir.x = float.MaxValue;
						}
					}
					// The timer advances by one frame per pass whether or not this pass spawned.
					m_emit_frame += 1;
				}
			}
		}
		UpdateInner( elapsed_frame );
	}
	private void UpdateInner(float elapsed_frame)
	{
		Vector3 wld_pos;
		Quaternion wld_rot;
		Vector3 wld_scl;
		rhyme.rymMatrix3x3 wld_rot_inv;
		Vector3 particle_pos;
		Vector3 lbillboard_x, lbillboard_y;
		
		bool transform_sync = GetTRS( out particle_pos, out wld_rot, out wld_scl, out wld_rot_inv,
			out wld_pos, out lbillboard_x, out lbillboard_y );
		
		bool update_frame = (elapsed_frame > 0);
		Vector2 uv0 = new Vector2(0.0f,0.0f);
		Vector2 uv1 = new Vector2(1.0f,1.0f);
		Vector2 uv3;
		uv3 = new Vector2();
		Vector2 uv4;
		uv4 = new Vector2();
		Color base_color = m_plug.real_color;
		Color vtx_color = new Color();
		m_update_color = true;
		vtx_color.r = base_color.r;
		vtx_color.a = base_color.a;	// 移動でアルファが変わることは無いので、事前計算
		Vector3 scale;
		scale = new Vector3( 1.000000f, 1.000000f, 1.000000f );
		Vector2[] mesh_uv = m_uvs;
		Color[] mesh_color = m_colors;
		foreach( Block block in m_blocks )
		{
			if( block == null ) break; // これ以降出現しない
			if( block.use_count == 0 ) continue;
			
			int   use_count = block.use_count;
			for( int i = 15; i >= 0; i-- )
			{
				Ptcl   ptcl = block.ptcls[i];
				if( ptcl.frame == float.MaxValue ) continue;

				int  idx = block.idx_top + i*4;
				float life_ratio, frame_copy;
				
				if( update_frame )
				{
					if( ptcl.frame >= 0.0f )
					{
						frame_copy = elapsed_frame;
						ptcl.frame += frame_copy;
					}
					else
					{
						frame_copy = -ptcl.frame;
						ptcl.frame = frame_copy;
					}
					// Past 32 frames the slot is cleared and returned to the pool.
					if( ptcl.frame > 32.000000f )
					{
						ClearVtx( idx );
						ptcl.frame = float.MaxValue; // dead
						block.use_count--;
						m_active_num--;
						if( --use_count == 0 ) break;
						continue;
					}
					life_ratio = ptcl.frame;
					// 0.03125 is 1/32, so life_ratio runs from 0 to 1.
					life_ratio    = life_ratio * 0.031250f;
					{
						frame_copy = ptcl.w0 * frame_copy;
					ptcl.pos.x += ptcl.speed.x * frame_copy;
					ptcl.pos.y += ptcl.speed.y * frame_copy;
					ptcl.pos.z += ptcl.speed.z * frame_copy;
					}
				}
				else
				{
					life_ratio = ptcl.frame;
					life_ratio    = life_ratio * 0.031250f;
				}
				{
					float sx;// local var
					float v0 = life_ratio;
					// v0 = t(2 - t) eases from 0 to 1, so the width factor 1.5 - v0 shrinks from
					// 1.5 to 0.5. At t 0.5 the factor is 0.75.
					v0 = -v0 * (v0-2);
					sx   = 1.5f - v0;
					scale.x = ptcl.scale_x * sx;
					scale.y = ptcl.scale_y;
					{
	float diff_r, diff_g, diff_b;
	diff_r = life_ratio;
	// Red stays at the base red. Green falls from 0.753 and blue from 0.127, both linearly to
	// zero.
	diff_g = 0.753425f + -0.753425f * diff_r;
	diff_b = 0.127202f + -0.127202f * diff_r;
	vtx_color.g = base_color.g * diff_g;
	vtx_color.b = base_color.b * diff_b;
					}
					// Bit 0x10000 reverses the u order and bit 0x20000 the v order. Both orders
					// span the same cell.
					if( (ptcl.unique & 0x10000) == 0 )
					{
						uv3.x = uv1.x;
						uv4.x = uv0.x;
					}
					else
					{
						uv3.x = uv0.x;
						uv4.x = uv1.x;
					}
					if( (ptcl.unique & 0x20000) == 0 )
					{
						uv3.y = uv1.y;
						uv4.y = uv0.y;
					}
					else
					{
						uv3.y = uv0.y;
						uv4.y = uv1.y;
					}
					// Picks the sheet cell by age. At t 0.5 the index is 7, so u spans 0.75..1.0
					// and v spans 0.5..0.75. The factor 15.999 keeps the index at 15 when t is 1.
					uint prtu = (uint)(15.999f *  life_ratio);
					if( (ptcl.unique & 0x10000) == 0 )
					{
						// Unflipped, uv3.x becomes cell.x + 0.25 and uv4.x becomes cell.x.
						uv3.x -= (1.0f - ms_uvs[prtu].x) - (0.25f);
						uv4.x = uv3.x - (0.25f);
					}
					else
					{
						uv3.x += ms_uvs[prtu].x;
						uv4.x = uv3.x + (0.25f);
					}
					if( (ptcl.unique & 0x20000) == 0 )
					{
						uv3.y -= (1.0f - ms_uvs[prtu].y) - (0.25f);
						uv4.y = uv3.y - (0.25f);
					}
					else
					{
						uv3.y += ms_uvs[prtu].y;
						uv4.y = uv3.y + (0.25f);
					}
				}
				if( transform_sync )
				{
					wld_pos.x = ptcl.pos.x * wld_scl.x;
					wld_pos.y = ptcl.pos.y * wld_scl.y;
					wld_pos.z = ptcl.pos.z * wld_scl.z;
				}
				else
				{
					wld_pos = ptcl.pos;
				}
			wld_rot_inv.GetRotate( out wld_pos, ref wld_pos );
			// Now in world space, which the camera vector below needs.
			wld_pos.x += particle_pos.x;
			wld_pos.y += particle_pos.y;
			wld_pos.z += particle_pos.z;

				{
					// A steady rise of 0.025 per frame of age.
					float yofs = ptcl.frame * (0.025000f);
					wld_pos.y += yofs;
				}
				{
					// The drift grows with frame(frame+1)/2. At frame 20 that is 210, giving 0.42
					// along the plug's down axis.
					float yofs = ptcl.frame * (1.000000f * (0.50000f*(ptcl.frame+1)) );
					wld_pos.x += yofs * ptcl.fv1.x;
					wld_pos.y += yofs * ptcl.fv1.y;
					wld_pos.z += yofs * ptcl.fv1.z;
				}
				// The first visit only records a position. The quad is not written until a
				// direction exists.
				if( ptcl.prev_pos.x == float.MaxValue ){
					ptcl.prev_pos = wld_pos - particle_pos;
					if( --use_count == 0 ) break;
					continue;
				}
				Vector3 vv = wld_pos - particle_pos - ptcl.prev_pos;	// 直近とその前のポジションから移動ベクトルを算出	何れも単独のパーティクルのもの
				float vv_len = vv.x*vv.x + vv.y*vv.y + vv.z*vv.z;
				// The direction updates only after the particle moves more than 0.01 from
				// prev_pos. prev_pos stays put below that, so small steps add up.
				if( vv_len > 0.0001f )
				{	// 一定以上の移動があればベクトル更新
					vv_len	= 1.0f / Mathf.Sqrt( vv_len );
					vv.x *= vv_len;
					vv.y *= vv_len;
					vv.z *= vv_len;
					ptcl.move_dir	= vv;
					ptcl.prev_pos	= wld_pos - particle_pos;
				}
				else if( ptcl.move_dir.x != float.MaxValue )
				{	// 以前のベクトル
					vv = ptcl.move_dir;
				}
				else
				{
					if( --use_count == 0 ) break;
					continue;
				}
				Vector3 cross;
				if( vv.x == 0.0f && vv.y == 0.0f && vv.z == 0.0f )
				{
					cross = _cam_right;
				}
				else
				{
					// Crossing the travel direction with the vector to the camera gives a width
					// axis perpendicular to both, so the streak lies along its path and faces the
					// camera.
					float vs_x = _cam_pos.x - wld_pos.x;
					float vs_y = _cam_pos.y - wld_pos.y;
					float vs_z = _cam_pos.z - wld_pos.z;
					// Cross( mov, vs );
					cross.x = vv.y * vs_z - vs_y * vv.z;
					cross.y = vv.z * vs_x - vs_z * vv.x;
					cross.z = vv.x * vs_y - vs_x * vv.y;
					cross.Normalize();
				}
				// 位置調整
				wld_pos.x -= particle_pos.x;
				wld_pos.y -= particle_pos.y;
				wld_pos.z -= particle_pos.z;

				float sx2,sy2;
				sx2 = scale.x * wld_scl.x;
				sy2 = scale.y * wld_scl.y;
				cross.x = cross.x *  sx2;
				cross.y = cross.y *  sx2;
				cross.z = cross.z *  sx2;
				vv.x = vv.x * sy2;
				vv.y = vv.y * sy2;
				vv.z = vv.z * sy2;
				// cross carries the width and vv the length along travel.
				SetVtxPos( idx, ref wld_pos, ref cross, ref vv );
				SetVtxUV( mesh_uv, idx, ref uv3, ref uv4 );
				SetVtxColor( mesh_color, idx , ref vtx_color );
				if( --use_count == 0 ) break;
			}
		}
	}
	
	private Block[]	m_blocks = new Block[6];
}

} // namespace eel
