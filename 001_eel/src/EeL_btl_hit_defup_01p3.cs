/*
 * Draws a short-lived camera-facing sprite burst. While its plug is enabled, Update_mesh spawns
 * one particle every 10 frames into a fixed pool of 16 slots, and Exe then ages each live particle
 * and rewrites its quad's vertices, UVs and color. Each particle lives 15 frames, shrinking from
 * 12.5 to 1.25 while its color eases in and then falls back to zero. Ptcl and Block hold the pool
 * state that both passes share: a slot is free while its frame is float.MaxValue, and
 * Block.use_count counts the live ones.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_btl_hit_defup_01p3 : rymFXParticle2Base
	{		
		/// <summary>
		/// One block of 16 slots. The slot search wraps idx_y at 1 and Exe walks this array, so
		/// both depend on its length.
		/// </summary>
		Block[] m_blocks = new Block[1];

		public EeL_btl_hit_defup_01p3() :
		base(3)
		{
		}
		
		public override void Init()
		{
			m_max_ptcl_num = 1;

			var uvs = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			// One quad for each of the block's 16 slots, tinted white times the plug's real_color.
			InitMesh( 16, new Color( 1.0f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color, uvs );

			for( int i = 0; i < 1; i++ )
			{
				// Each block owns 64 consecutive vertices (16 quads of 4), so block i starts at
				// vertex i*64.
				m_blocks[i] = new Block( (i * 64) );
			}
		}

		public override void Update( Camera camera, float elapsed_frame )
		{
			var cur_frame = m_fx.GetCurFrame();
			Update_mesh( elapsed_frame, cur_frame, true );
					
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void Update_mesh( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float play_frame = cur_frame - m_plug.start;
			bool en = m_plug.IsEnable( cur_frame );
			
			if( en && CanEmit() )
			{
				// m_emit_frame counts down to the next spawn. Once it reaches zero or below, the
				// loop spawns one particle for every 10-frame interval crossed, so a large
				// elapsed_frame still produces each particle that was due.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0.0f )
				{
					var pos = m_plug.transform.position;
					
					for( ; m_emit_frame <= 0.0f; m_emit_frame += 10 )
					{
						var play_frame_t = play_frame;
						var play_ratio = play_frame_t / m_plug.frame_num;
						// frame is how far past its scheduled spawn this particle already is.
						// Example: timer 3 and elapsed 25 give -22 (age 22, over the 15-frame
						// life, so it is skipped). The next steps give -12 and -2, spawned at ages
						// 12 and 2, and then 8 ends the loop.
						var frame = -m_emit_frame;
						
						if( frame <= 15 ) 
						{
							Ptcl ptcl = null;
							
							// Probe at most 16 slots, starting from m_find_x and m_find_y, for one
							// whose frame is float.MaxValue. If every slot is busy, ptcl stays
							// null and this spawn is dropped.
							int idx_x = m_find_x;
							int idx_y = m_find_y;
							int count = 16;
							while( count > 0 )
							{
								var block = m_blocks[idx_y];
								while( idx_x < 16 )
								{
									if( block.ptcls[idx_x].frame == float.MaxValue )
									{
										ptcl = block.ptcls[idx_x];

										block.use_count++;
										m_active_num++;
										
										m_find_x = idx_x + 1;
										m_find_y = idx_y;
										count = 0;//break
										break;
									}
									idx_x++;
									count--;
								}
								idx_x = 0;
								idx_y++;
								
								if( idx_y >= 1 )
									idx_y = 0;
							}
							
							m_find_x = idx_x;
							m_find_y = idx_y;
							
							
							if( ptcl == null ) {
								continue;
							}
							
							// The age is stored negated. Exe treats a negative frame as pending
							// and adopts its magnitude on the first update, instead of adding
							// elapsed_frame to it.
							ptcl.frame = -frame;
							ptcl.init_pos = pos;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
							ptcl.unique = (uint)m_rand.GetUIntMax();
						}
					}
				}
			}
			
			Exe( elapsed_frame );
		}
		
		void Exe( float elapsed_frame )
		{
			Vector3 trans, scale_vec, play_scale, cam_right, cam_up;
			Quaternion rot;
			rymMatrix3x3 rot_mtx;
			bool is_rot_scale = GetTRS( out trans, out rot, out scale_vec, out rot_mtx, out play_scale, out cam_right, out cam_up );
			
			// With zero elapsed time, particles are redrawn without being aged or freed.
			bool is_update_frame = ( elapsed_frame > 0.0f );
			
			var uv_left_top = new Vector2( 0.0f, 0.0f );			
			var uv_right_bottom = new Vector2( 1.0f, 1.0f );

			var uv_u = new Vector2();
			var uv_v = new Vector2();
			var real_color = m_plug.real_color;
			var color = new Color();
			m_update_color = true;
			color.a = real_color.a;

			Vector3 play_right, play_up;
			
			// Multiplying by the identity quaternion leaves the camera rotation unchanged. Rot2Vec
			// turns it into the right and up axes that every quad shares.
			var cam_rot = rymFXObject._cam_rot * (new Quaternion( 0.0f, 0.0f, 0.0f, 1.0f ));
			Rot2Vec( out play_right, out play_up, ref cam_rot );
			
			var scale = new Vector3( 1.0f, 1.0f, 1.0f );

			var uvs = m_uvs;
			var colors = m_colors;
			
			foreach( var block in m_blocks )
			{
				if( block == null ) break;
				if( block.use_count <= 0 ) continue;

				// count lets the slot loop stop as soon as every live particle in the block has
				// been visited.
				var count = block.use_count;
								
				for( int i = 15; i >= 0; i-- )
				{
					var ptcl = block.ptcls[i];
					if( ptcl.frame == float.MaxValue ) continue;
					
					// Slot i's quad uses the 4 vertices starting at idx_top + 4*i.
					var base_idx = (block.idx_top + (i << 2));

					float frame_t, t, scene_t;
					
					if( is_update_frame )
					{
						if( ptcl.frame >= 0 ) {
							frame_t = elapsed_frame;
							ptcl.frame += frame_t; 
						}
						else {
							frame_t = -ptcl.frame;
							ptcl.frame = frame_t; 
						} 
							
						// Past the 15-frame life, the quad is cleared and the slot returns to the
						// pool through the float.MaxValue marker.
						if( ptcl.frame > 15 )
						{
							ClearVtx( base_idx );
							ptcl.frame = float.MaxValue;
							
							block.use_count--;
							m_active_num--;

							count--;
							if( count == 0 ) break;
							continue;
						}							
						
						scene_t = ptcl.frame;
						t = scene_t / 15.0f;
					}
					else {
						scene_t = ptcl.frame;
						t = scene_t / 15.0f;
					}
	
					Vector3 s_right = play_right;
					Vector3 s_up = play_up;

					float scl_x;
					float scl_y;
					{
						float tt = t;
						// Size falls linearly from 10 to 1 and is then multiplied by 1.25. t = 0
						// gives 12.5, t = 0.5 gives 6.875, and t = 1 gives 1.25.
						scl_x = 10 + (-9*tt);
						scl_y = 10 + (-9*tt);
					}
					scale.x = 1.25f * scl_x;
					scale.y = 1.25f * scl_y;

					{						
						float col_r;
						float col_g;
						float col_b;
						{
							float tt = t;
					
							// For the first 80% of the life, color eases in quadratically from 0
							// to its peak. Over the last 20% it falls linearly back to 0. Example:
							// t = 0.4 rescales to 0.5, which squares to 0.25 and gives red 0.157.
							// t = 0.9 gives tt = 0.5 and red 0.314.
							if( tt < 0.8f ) {
								tt *= (1/0.8f);
								tt *= tt; // ease in
								col_r = (0.62818f * tt);
								col_g = (0.377691f * tt);
								col_b = (0.189824f * tt);
							}
							else {
								tt = (tt - 0.8f) * 5; 
								col_r = 0.62818f + (-0.62818f * tt);
								col_g = 0.377691f + (-0.377691f * tt);
								col_b = 0.189824f + (-0.189824f * tt);
							}
						}
						color.r = real_color.r * col_r;
						color.g = real_color.g * col_g;
						color.b = real_color.b * col_b;
					}

					{						
						// Bits 16 and 17 of the random unique mirror the texture horizontally and
						// vertically, so each particle shows one of four orientations.
						if( (ptcl.unique & (1 << 16)) == 0 ) { uv_u.x = uv_right_bottom.x; uv_v.x = uv_left_top.x; }
						else								 { uv_u.x = uv_left_top.x; uv_v.x = uv_right_bottom.x; }
						
						if( (ptcl.unique & (1 << 17)) == 0 ) { uv_u.y = uv_right_bottom.y; uv_v.y = uv_left_top.y; }
						else								 { uv_u.y = uv_left_top.y; uv_v.y = uv_right_bottom.y; }
					}

					var pos = ptcl.pos;
					if( is_rot_scale )
					{
						pos.x = (ptcl.pos.x * scale_vec.x);
						pos.y = (ptcl.pos.y * scale_vec.y);
						pos.z = (ptcl.pos.z * scale_vec.z);
					}
					else pos = ptcl.pos;
	
					// The particle offset stays zero, because Update_mesh resets pos and nothing
					// in this class changes it afterwards.
					rot_mtx.GetRotate( out pos, ref pos );

					{
						pos.x = (pos.x + trans.x);
						pos.y = (pos.y + trans.y);
						pos.z = (pos.z + trans.z);
					}
					
					{
						pos.x = (pos.x - trans.x);
						pos.y = (pos.y - trans.y);
						pos.z = (pos.z - trans.z);
						
						// The billboard axes carry both the animated size and the per-axis scale
						// from GetTRS.
						float s_scl_x = (scale.x * scale_vec.x); 
						float s_scl_y = (scale.y * scale_vec.y); 

						s_right.x = s_right.x * s_scl_x;
						s_right.y = s_right.y * s_scl_x;
						s_right.z = s_right.z * s_scl_x;

						s_up.x = s_up.x * s_scl_y;
						s_up.y = s_up.y * s_scl_y;
						s_up.z = s_up.z * s_scl_y;
					}

					SetVtxPos( base_idx, ref pos, ref s_right, ref s_up );
					SetVtxUV( uvs, base_idx, ref uv_u, ref uv_v );
					SetVtxColor( colors, base_idx, ref color );

					count--;
					if( count == 0 ) break; 
				}
			}
		}

		/// <summary>
		/// One pool slot. frame holds the free marker float.MaxValue, a pending negative age, or
		/// the current age.
		/// </summary>
		class Ptcl
		{
			public float frame = float.MaxValue;

			public Vector3 pos;
			public Vector3 init_pos;
			public uint unique;
			
			public Ptcl() { }
		}

		/// <summary>
		/// Groups 16 slots with the first vertex of their quads and a live count that Update_mesh
		/// raises and Exe lowers.
		/// </summary>
		class Block
		{
			public int use_count;
			public int idx_top;
			
			public Ptcl[] ptcls = new Ptcl[16];
			
			public Block( int idx )
			{		
				idx_top = idx;
				
				for( int i = 0; i < 16; i++ ) 
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
	}
}
