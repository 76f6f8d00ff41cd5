/*
 * Drives a small pulse effect. While the plug is enabled it emits one particle every 20 frames
 * into one block of 16 slots, and each particle lives 30 frames. Emit advances the spawn timer and
 * claims free slots. UpdateInner then ages each live particle, moves it along a fixed unit
 * direction, grows its quad and ramps its colour up and back down, writing four vertices per slot.
 * Update runs both steps and then copies m_verts into the mesh.
 */
using UnityEngine;


namespace eel {
internal class EeL_btl_range_defup_01p8 : rhyme.rymFXParticle2Base
{
	public EeL_btl_range_defup_01p8():base( 8 ){}
	
	/// <summary>
	/// Per-slot state. frame is float.MaxValue while the slot is free, negative for one call after
	/// spawning, and otherwise the age in frames.
	/// </summary>
	private class Ptcl
	{
		public float frame = float.MaxValue;
		public Vector3 pos;
		public Vector3 init_pos;
		public Vector3 speed;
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
		// m_max_ptcl_num is 1, but the mesh is built for 16 quads, matching the 16 slots of the
		// single block.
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
			// Each block owns 16 quads of 4 vertices, so block i starts at vertex i * 64.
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
			// Each loop pass adds the 20-frame interval back, so one long step can spawn several
			// particles. From 0, a 45-frame step gives -45, which is skipped, then -25 and -5,
			// which both spawn, and the loop stops at 15.
			m_emit_frame -= elapsed_frame;
			if( m_emit_frame <= 0.0f )
			{
				Vector3 pos = m_plug.transform.position;
				for( ; m_emit_frame <= 0.0f; m_emit_frame += 20.0f )
				{
					float life_ratio = plug_pass_frame / m_plug.frame_num;
					float pw_emit = -m_emit_frame;
					// pw_emit is how many frames late this spawn is. Spawns more than 30 frames
					// late are skipped, since the particle would already be past its lifetime.
					if( pw_emit <= 30.000000f )
					{
						Ptcl ptcl = null;
						int   find_x = m_find_x;
						int   find_y = m_find_y;
						// Scans at most 16 slots in a ring from the saved cursor. A free slot has
						// frame float.MaxValue, and if none is free the spawn is dropped.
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
						// The cursor ends at slot 0 of the block after the last one scanned. With
						// one block, that is always slot 0 of block 0.
						m_find_x = find_x;
						m_find_y = find_y;
						if( ptcl == null ) continue;

						// Storing the lateness as a negative frame lets the first UpdateInner call
						// age and move the particle by its whole lateness in one step.
						ptcl.frame = -pw_emit;
						ptcl.init_pos = pos;
						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
						// This unit vector is the exact negative of mov180_y, so one quad axis
						// lies along the particle's path.
						ptcl.speed.x = -0.405580f;
						ptcl.speed.y = -0.819152f;
						ptcl.speed.z = 0.405580f;
					}
				}
			}
		}
		// Runs even when the plug is disabled, so live particles keep ageing until they expire.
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
		Vector3 mov180;
		// mov180 is perpendicular to mov180_y: their dot product is zero.
		mov180 = new Vector3( 0.707107f, -0.000000f, 0.707107f );
		Vector3 mov180_y;
		mov180_y = new Vector3( 0.405580f, 0.819152f, -0.405580f );
		Vector3 scale;
		scale = new Vector3( 1.000000f, 1.000000f, 1.000000f );

		Vector2[] mesh_uv = m_uvs;
		Color[] mesh_color = m_colors;
		
		foreach( Block block in m_blocks )
		{
			if( block == null ) break; // これ以降出現しない
			if( block.use_count == 0 ) continue;
			
			int   use_count = block.use_count;
			// Walks slots from 15 down and stops once use_count live slots have been handled.
			for( int i = 15; i >= 0; i-- )
			{
				Ptcl   ptcl = block.ptcls[i];
				if( ptcl.frame == float.MaxValue ) continue;

				int  idx = block.idx_top + (i << 2);
				float life_ratio, frame_copy;
				
				if( update_frame )
				{
					// A negative frame marks a fresh spawn. For example, frame -3 becomes 3, and
					// the particle moves 0.08 * 3 = 0.24 units in this call.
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
					if( ptcl.frame > 30.000000f )
					{
						ClearVtx( idx );
						ptcl.frame = float.MaxValue; // dead
						block.use_count--;
						m_active_num--;
						if( --use_count == 0 ) break;
						continue;
					}
					life_ratio = ptcl.frame;
					// 0.033333 is 1/30, mapping age 0..30 to life_ratio 0..1.
					life_ratio    = life_ratio * 0.033333f;
					{
						frame_copy = 0.080000f * frame_copy;
						ptcl.pos.x += ptcl.speed.x * frame_copy;
						ptcl.pos.y += ptcl.speed.y * frame_copy;
						ptcl.pos.z += ptcl.speed.z * frame_copy;
					}
				}
				else
				{
					life_ratio = ptcl.frame;
					life_ratio    = life_ratio * 0.033333f;
				}
				billboard_x = mov180;
				billboard_y = mov180_y;
				
				float sx,sy,va;// local var
				// Quad size grows linearly with age. At life_ratio 0.5 the halved sizes are 1.875
				// by 1.125 before world scale.
				sx = 7.500000f * life_ratio;
				sy = 4.500000f * life_ratio;
				va = 1.0f - life_ratio;
				scale.x = 0.5f * sx;
				scale.y = 0.5f * sy;
				float diff_r, diff_g, diff_b;
				diff_r = life_ratio;
				// Colour rises over the first half of life and falls over the second. Both 0.25
				// and 0.75 give r 0.5, g about 0.377 and b about 0.189.
				if( diff_r < 0.5f )
				{
					diff_r = diff_r * 2.0f;
					diff_g = 0.753425f * diff_r;
					diff_b = 0.377691f * diff_r;
				}
				else
				{
					diff_r = ( diff_r - 0.5f )* 2.0f;
					diff_g = 0.753425f + -0.753425f * diff_r;
					diff_b = 0.377691f + -0.377691f * diff_r;
					diff_r = 1.0f - diff_r;
				}
				vtx_color.r = base_color.r * diff_r;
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
			// Adding and then subtracting particle_pos cancel out, so the rotated position stays
			// relative to the emitter.
			wld_rot_inv.GetRotate( out wld_pos, ref wld_pos );
			wld_pos.x += particle_pos.x;
			wld_pos.y += particle_pos.y;
			wld_pos.z += particle_pos.z;
			wld_pos.x -= particle_pos.x;
			wld_pos.y -= particle_pos.y;
			wld_pos.z -= particle_pos.z;

				float sx2,sy2;
				sx2 = scale.x * wld_scl.x;
				sy2 = scale.y * wld_scl.y;
			// Fresh copies of mov180 and mov180_y are rotated, then stretched by the quad size
			// times world scale.
			Rot2Vec( ref billboard_x, ref billboard_y, ref wld_rot_inv );
			billboard_x.x = billboard_x.x *  sx2;
			billboard_x.y = billboard_x.y *  sx2;
			billboard_x.z = billboard_x.z *  sx2;
			billboard_y.x = billboard_y.x * sy2;
			billboard_y.y = billboard_y.y * sy2;
			billboard_y.z = billboard_y.z * sy2;
				SetVtxPos( idx, ref wld_pos, ref billboard_x, ref billboard_y );
				SetVtxColor( mesh_color, idx , ref vtx_color );
				if( --use_count == 0 ) break;
			}
		}
	}
	
	private Block[] m_blocks = new Block[1];
}

} // namespace eel
