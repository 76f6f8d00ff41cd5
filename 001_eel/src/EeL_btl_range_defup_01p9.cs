/*
 * Drives a flash that stays on the emitter. While the plug is enabled it spawns one particle every
 * 10 frames into one block of 16 slots, and each particle lives 15 frames without moving. Emit
 * claims free slots. UpdateInner ages each particle, fades its colour through three phases and
 * writes it as a quad built from the fixed axes (5,0,0) and (0,5,0) under world scale and
 * rotation. Update runs Emit and then copies m_verts into the mesh.
 */
using UnityEngine;


namespace eel {
internal class EeL_btl_range_defup_01p9 : rhyme.rymFXParticle2Base
{
	public EeL_btl_range_defup_01p9():base( 9 ){}
	
	/// <summary>
	/// Slot state. frame is float.MaxValue when free, negative for one call after spawning, and
	/// otherwise the age. pos stays zero, so every particle sits at the emitter origin.
	/// </summary>
	private class Ptcl
	{
		public float frame = float.MaxValue;
		public Vector3 pos;
		public Vector3 init_pos;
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
	
	public override void Init()
	{
		m_max_ptcl_num = 1;
		Vector2[] uvs = new Vector2[]
		{
			new Vector2( 0.000000f, 0.000000f ),
			new Vector2( 1.000000f, 0.000000f ),
			new Vector2( 0.000000f, 1.000000f ),
			new Vector2( 1.000000f, 1.000000f ),
		};
		InitMesh( 16, new Color( 1,1,1,1 ) * m_plug.real_color, uvs );
		for( int i = 0; i < 1; i++ )
		{
			// The single block starts at vertex 0, and the mesh holds its 16 quads.
			m_blocks[i] = new Block( i * 16 * 4 );
		}
	}
	public override void Update( Camera camera, float elapsed_frame )
	{
		Emit( elapsed_frame, m_fx.GetCurFrame(), true );
		m_mesh.vertices = m_verts;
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
				// Each pass adds the 10-frame interval back. From 0, a 25-frame step gives -25,
				// which is skipped, then -15 and -5, which both spawn, and the loop stops at 5.
				for( ; m_emit_frame <= 0.0f; m_emit_frame += 10.0f )
				{
					float life_ratio = plug_pass_frame / m_plug.frame_num;
					float pw_emit = -m_emit_frame;
					// Spawns more than 15 frames late are dropped, since they would already be
					// past their lifetime.
					if( pw_emit <= 15.000000f )
					{
						Ptcl ptcl = null;
						int   find_x = m_find_x;
						int   find_y = m_find_y;
						// Ring scan over the 16 slots. A slot is free when its frame is
						// float.MaxValue, and the spawn is dropped if none is found.
						for( int loop = 16; loop > 0; )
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
							if( ++find_y >= 1 ) find_y = 0;
						}
						// With one block, the cursor always ends at slot 0 of block 0.
						m_find_x = find_x;
						m_find_y = find_y;
						if( ptcl == null ) continue;

						// The negative lateness becomes the particle's age on its first
						// UpdateInner call.
						ptcl.frame = -pw_emit;
						ptcl.init_pos = pos;
						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
					}
				}
			}
		}
		// Runs even when the plug is disabled, so flashes finish fading.
		UpdateInner( elapsed_frame );
	}
	private void UpdateInner( float elapsed_frame )
	{
		Vector3 wld_pos;
		Quaternion wld_rot;
		Vector3 wld_scl;
		rhyme.rymMatrix3x3 wld_rot_inv;
		Vector3 particle_pos;
		Vector3 billboard_x, billboard_y;
		
		bool transform_sync = GetTRS( out particle_pos, out wld_rot, out wld_scl, out wld_rot_inv,
			out wld_pos, out billboard_x, out billboard_y );
		
		bool update_frame = (elapsed_frame > 0);
		Color base_color = m_plug.real_color;
		Color vtx_color = new Color();
		m_update_color = true;
		vtx_color.a = base_color.a;	// 移動でアルファが変わることは無いので、事前計算
		// 頂点座標を求めるために使う大物
		Vector3 mov200;
		// The quad axes are the same for every particle, so they are scaled and rotated once here.
		// The billboard_y from GetTRS is overwritten.
		mov200 = new Vector3( 5.000000f, 0.000000f, 0.000000f );
		billboard_y = new Vector3( 0.000000f, 5.000000f, 0.000000f );
		mov200 *= wld_scl.x;
		billboard_y *= wld_scl.y;
		wld_rot_inv.GetRotate( out mov200, ref mov200 );
		wld_rot_inv.GetRotate( out billboard_y, ref billboard_y );

		Vector2[] mesh_uv = m_uvs;
		Color[] mesh_color = m_colors;
		
		foreach( Block block in m_blocks )
		{
			if( block == null ) break; // これ以降出現しない
			if( block.use_count == 0 ) continue;
			
			int   use_count = block.use_count;
			// Walks slots from 15 down and stops once use_count live slots are handled.
			for( int i = 15; i >= 0; i-- )
			{
				Ptcl   ptcl = block.ptcls[i];
				if( ptcl.frame == float.MaxValue ) continue;

				int  idx = block.idx_top + (i << 2);
				float life_ratio, frame_copy;
				
				if( update_frame )
				{
					// A negative frame marks a fresh spawn. For example, -4 becomes age 4 in this
					// call.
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
					// Past 15 frames the slot's vertices are cleared and the slot returns to the
					// pool.
					if( ptcl.frame > 15.000000f )
					{
						ClearVtx( idx );
						ptcl.frame = float.MaxValue; // dead
						block.use_count--;
						m_active_num--;
						if( --use_count == 0 ) break;
						continue;
					}
					life_ratio = ptcl.frame;
					// 0.066667 is about 1/15, mapping age 0..15 to 0..1.
					life_ratio    = life_ratio * 0.066667f;
				}
				else
				{
					life_ratio = ptcl.frame;
					life_ratio    = life_ratio * 0.066667f;
				}
				
				// 白２０％、パッパ→黒へ
				float diff_r, diff_g, diff_b;
				diff_r = life_ratio;
				// Worked values: life 0.35 gives a phase value of 0.5, g 1 and b about 0.877. Life
				// 0.75 gives g 0.5 and b about 0.377.
				if( diff_r < 0.2f )
				{
					diff_r = diff_r * 5.0f;
					diff_g = diff_r;
					diff_b = diff_r;
				}
				else if( diff_r < 0.5f )
				{
					diff_r = ( diff_r - 0.2f ) * 3.333333f;
					diff_g = 1.0f;
					diff_b = 1.0f + -0.246575f * diff_r;
				}
				else
				{
					diff_r = ( diff_r - 0.5f )* 2.0f;
					diff_g = 1.0f - diff_r;
					diff_b = 0.753425f + -0.753425f * diff_r;
				}
				// Red is scaled by diff_g, so red and green follow one curve. diff_r only tracks
				// the position within the phase.
				vtx_color.r = base_color.r * diff_g;
				vtx_color.g = base_color.g * diff_g;
				vtx_color.b = base_color.b * diff_b;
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
			// Adding and then subtracting particle_pos cancel out, leaving the vertex relative to
			// the emitter.
			wld_rot_inv.GetRotate( out wld_pos, ref wld_pos );
			wld_pos.x += particle_pos.x;
			wld_pos.y += particle_pos.y;
			wld_pos.z += particle_pos.z;
			wld_pos.x -= particle_pos.x;
			wld_pos.y -= particle_pos.y;
			wld_pos.z -= particle_pos.z;

				// The shared axes computed before the loop are used for every quad.
				SetVtxPos( idx, ref wld_pos, ref mov200, ref billboard_y );
				SetVtxColor( mesh_color, idx , ref vtx_color );
				if( --use_count == 0 ) break;
			}
		}
	}
	
	private Block[] m_blocks = new Block[1];
}

} // namespace eel
