/*
 * Emits streaks that burst outward from the emitter. Every 2 frames while the plug is enabled, a
 * particle spawns at a random angle on a ring of radius 0.75. It lives 24 frames plus a random
 * offset from GetFloatSymmetry(8) and is drawn as a quad stretched along its direction of motion.
 * Update_mesh fills a pool slot with motion data: outward speed, two drift vectors taken from the
 * plug's rotation and scale, size factors and speed endpoints. Exe moves each particle, finds its
 * travel direction from the last recorded position, and turns the quad between that direction and
 * the camera. float.MaxValue marks free slots and not-yet-known vectors.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_btl_hit_defup_01p4 : rymFXParticle2Base
	{		
		Block[] m_blocks = new Block[1];

		public EeL_btl_hit_defup_01p4() :
		base(4)
		{
		}
		
		public override void Init()
		{
			m_max_ptcl_num = 1 * 8;

			var uvs = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			// The base tint is yellow times real_color, and Exe also keeps blue at 0.
			InitMesh( 16, new Color( 1.0f, 1.0f, 0.0f, 1.0f ) * m_plug.real_color, uvs );

			for( int i = 0; i < 1; i++ )
			{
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
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0.0f )
				{
					var pos = m_plug.transform.position;
					var rot = m_plug.transform.rotation;
					rymMatrix3x3 mtx_rot = new rymMatrix3x3();
					// The plug rotation is turned into a matrix that carries the fixed drift
					// vectors into the emitter's orientation.
					mtx_rot.FromQuaternion( ref rot );
					var scl = m_plug.transform.lossyScale; 
					// A lossy scale within 1e-6 of (1,1,1) is flagged by setting scl.x to
					// float.MaxValue, so the per-axis multiplies below are skipped for unscaled
					// emitters.
					if( (Mathf.Abs( 1 - scl.x ) < 0.000001f) &&
						(Mathf.Abs( 1 - scl.y ) < 0.000001f) &&
						(Mathf.Abs( 1 - scl.z ) < 0.000001f) )
					{
						scl.x = float.MaxValue;						
					}
					
					// Spawns one particle for each 2-frame interval crossed by elapsed_frame,
					// backdated by how late it is.
					for( ; m_emit_frame <= 0.0f; m_emit_frame += 2 )
					{
						var play_frame_t = play_frame;
						var play_ratio = play_frame_t / m_plug.frame_num;
						var frame = -m_emit_frame;
						
						// Each candidate draws its own lifetime. A late spawn is kept only if its
						// backlog age still fits inside that lifetime.
						var life_max = 24 + m_rand.GetFloatSymmetry( 8 );
						
						if( frame <= life_max ) 
						{
							Ptcl ptcl = null;
							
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
							
							// life is fixed at spawn. The negated age is adopted by Exe on the
							// first update.
							ptcl.life = life_max;
							ptcl.frame = -frame;
							ptcl.init_pos = pos;
							// fv0 and fv1 are (0,0,-0.02) and (0,0,-0.2) passed through the
							// rotation matrix and scaled by the lossy scale. Exe adds them to the
							// position with quadratic and linear growth in age.
							mtx_rot.GetRotate( out ptcl.fv0,
											   0, 0, -0.02f );
							if( scl.x != float.MaxValue )
							{
								ptcl.fv0.x *= scl.x;
								ptcl.fv0.y *= scl.y;
								ptcl.fv0.z *= scl.z;
							}
							mtx_rot.GetRotate( out ptcl.fv1,
											   0, 0, -0.2f );
							if( scl.x != float.MaxValue )
							{
								ptcl.fv1.x *= scl.x;
								ptcl.fv1.y *= scl.y;
								ptcl.fv1.z *= scl.z;
							}
							
							{
								// A random angle over a full turn places the particle on a circle
								// of radius 0.75 in the local XY plane. speed becomes the unit
								// vector pointing outward from the center.
								var rot_rad = m_rand.GetFloat( 6.283185f );
								ptcl.pos.x = rymSinCos.Sin( rot_rad ) * 0.75f;
								ptcl.pos.y = rymSinCos.Cos( rot_rad ) * 0.75f;
								ptcl.pos.z = 0;
							}
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							{
								// One shared random offset changes width and length together. For
								// example, 0.05 gives 0.25 by 1.05.
								var scl_x = m_rand.GetFloatSymmetry( 0.1f );
								ptcl.scale_x = 0.2f + scl_x;
								ptcl.scale_y = 1.0f + scl_x;
							}
							ptcl.unique = (uint)m_rand.GetUIntMax();

							{
								// w0 is the starting outward speed per frame (0.04 plus a random
								// offset) and w1 the end speed, 0.
								var rand = m_rand.GetFloatSymmetry( 0.02f );
								ptcl.w0 = 0.04f + rand;
								ptcl.w1 = 0.0f;	
							}

							// float.MaxValue in x marks prev_pos and move_dir as unknown. Exe
							// therefore first records a position and then waits for real motion
							// before drawing.
							ptcl.prev_pos.x = float.MaxValue;
							ptcl.move_dir.x = float.MaxValue;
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
			
			bool is_update_frame = ( elapsed_frame > 0.0f );
			
			// Only the horizontal UV mirror is random. The vertical range is fixed from 1 to 0 for
			// every streak.
			var uv_left_top = new Vector2( 0.0f, 1.0f );			
			var uv_right_bottom = new Vector2( 1.0f, 0.0f );

			var uv_u = new Vector2();
			var uv_v = new Vector2();
			var real_color = m_plug.real_color;
			var color = new Color();
			m_update_color = true;
			color.b = 0;
			color.a = real_color.a;

			Vector3 play_up;
			
			var scale = new Vector3( 1.0f, 1.0f, 1.0f );

			var uvs = m_uvs;
			var colors = m_colors;
			
			foreach( var block in m_blocks )
			{
				if( block == null ) break;
				if( block.use_count <= 0 ) continue;

				// count lets the slot loop stop once all live particles in the block are handled.
				var count = block.use_count;
								
				for( int i = 15; i >= 0; i-- )
				{
					var ptcl = block.ptcls[i];
					if( ptcl.frame == float.MaxValue ) continue;
					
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
							
						// Lifetimes differ per particle, so slots free up at different ages.
						if( ptcl.frame > ptcl.life )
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
						t = scene_t / ptcl.life;
						float w;
						{						
							float tt = t;
							// The ease-out curve tt = t(2 - t) blends speed from w0 to w1. With w0
							// = 0.04 at t = 0.5, tt = 0.75 and w = 0.01, so the burst slows as it
							// ages.
							tt = -tt * (tt - 2);
							w = ptcl.w0 + (ptcl.w1 - ptcl.w0) * tt;
						}
						// frame_t is elapsed_frame, or the whole backlog age on the first update,
						// so a late spawn starts already pushed outward.
						frame_t *= w;
						ptcl.pos.x += ptcl.speed.x * frame_t;
						ptcl.pos.y += ptcl.speed.y * frame_t;
						ptcl.pos.z += ptcl.speed.z * frame_t;
					}
					else {
						scene_t = ptcl.frame;
						t = scene_t / ptcl.life;
					}
	
					Vector3 s_right;

					float scl_x;
					float scl_y;
					{
						float tt = t;
						// The same ease-out shrinks width to 0.1 times and stretches length to 4
						// times its spawn value. scale_x 0.2 and scale_y 1 end at 0.02 by 4.
						tt = -tt * (tt - 2);
						scl_x = 1.0f + (-0.9f * tt);
						scl_y = 1.0f + (3.0f * tt); 
					}
					scale.x = (ptcl.scale_x * scl_x);
					scale.y = (ptcl.scale_y * scl_y);

					{						
						float col_r;
						float col_g;
						{
							float tt = t;
					
							// Red and green fade linearly from their peaks to 0 over the
							// particle's life.
							col_r = 0.624266f + (-0.624266000F * tt);
							col_g = 0.459883f + (-0.45988300F * tt);
						}
						color.r = real_color.r * col_r;
						color.g = real_color.g * col_g;
					}

					{						
						if( (ptcl.unique & (1 << 16)) == 0 ) { uv_u.x = uv_right_bottom.x; uv_v.x = uv_left_top.x; }
						else								 { uv_u.x = uv_left_top.x; uv_v.x = uv_right_bottom.x; }
						
						uv_u.y = uv_left_top.y;
						uv_v.y = uv_right_bottom.y;
					}

					var pos = ptcl.pos;
					if( is_rot_scale )
					{
						pos.x = (ptcl.pos.x * scale_vec.x);
						pos.y = (ptcl.pos.y * scale_vec.y);
						pos.z = (ptcl.pos.z * scale_vec.z);
					}
					else pos = ptcl.pos;
	
					// The ring offset is scaled, rotated and moved to the emitter position before
					// the drift terms are added.
					rot_mtx.GetRotate( out pos, ref pos );

					{
						pos.x = (pos.x + trans.x);
						pos.y = (pos.y + trans.y);
						pos.z = (pos.z + trans.z);
						
						var rate = ptcl.frame;
						// rate is the triangular number frame*(frame+1)/2, so the fv0 drift
						// accelerates. At age 4 the drift is 10 times fv0 plus 4 times fv1, about
						// 0.2 + 0.8 = 1.0 along the rotated -z axis for an unscaled emitter.
						rate *= 0.5f * (rate + 1);
						pos.x = (pos.x + (rate * ptcl.fv0.x));
						pos.y = (pos.y + (rate * ptcl.fv0.y));
						pos.z = (pos.z + (rate * ptcl.fv0.z));
						{
							var rate2 = ptcl.frame;
							pos.x = (pos.x + (rate2 * ptcl.fv1.x));
							pos.y = (pos.y + (rate2 * ptcl.fv1.y));
							pos.z = (pos.z + (rate2 * ptcl.fv1.z));
						}
					}

						// With no direction known yet, the first pass only records the position
						// relative to trans and draws nothing. count still drops, so the loop ends
						// on time.
						if( ptcl.prev_pos.x == float.MaxValue ) {
							ptcl.prev_pos = pos - trans;
							
							count--;
							if( count == 0 ) break; 
							continue;
						}
						
						var move_dir = pos - trans - ptcl.prev_pos;
						{
							var len = (move_dir.x * move_dir.x) +
									(move_dir.y * move_dir.y) +
									(move_dir.z * move_dir.z);
							// Squared lengths are compared against the threshold squared, which
							// avoids a square root.
							const float SMASH_TH = 0.01f;
		
							// Moves of 0.01 or less reuse the last direction and leave prev_pos
							// alone, so small steps add up until they pass the threshold. If no
							// direction exists yet, the particle is not drawn.
							if( len <= SMASH_TH * SMASH_TH ) {
								if( ptcl.move_dir.x != float.MaxValue ) {
									move_dir = ptcl.move_dir;
								}
								else {
									count--;
									if( count == 0 ) break; 
									continue;
								}
							}
							else {
								// Larger moves are normalized by the inverse square root. Both the
								// direction and the new reference position are then stored.
								len = 1.0f / Mathf.Sqrt( len ); 
								move_dir.x *= len;
								move_dir.y *= len;
								move_dir.z *= len;
								ptcl.move_dir = move_dir;
								ptcl.prev_pos = pos - trans;
							}
						}
						
						if( (move_dir.x == 0) &&
							(move_dir.y == 0) &&
							(move_dir.z == 0) )
						{
							// A zero direction falls back to the camera's right axis.
							s_right = rymFXObject._cam_right;
						}
						else {
							// s_right is the normalized cross product of the travel direction and
							// the vector to the camera. The quad's long axis therefore follows the
							// motion while its face turns toward the viewer.
							var v1_x = rymFXObject._cam_pos.x - pos.x;
							var v1_y = rymFXObject._cam_pos.y - pos.y;
							var v1_z = rymFXObject._cam_pos.z - pos.z;
							s_right.x = (move_dir.y * v1_z) - (v1_y * move_dir.z);
							s_right.y = (move_dir.z * v1_x) - (v1_z * move_dir.x);
							s_right.z = (move_dir.x * v1_y) - (v1_x * move_dir.y);
							
							s_right.Normalize();
						}
						{
							// The up axis is the travel direction, which the length scale
							// stretches into the streak.
							play_up = move_dir;
						}
					
					pos.x = (pos.x - trans.x);
					pos.y = (pos.y - trans.y);
					pos.z = (pos.z - trans.z);
					
					{
						// Width and length also carry the per-axis scale from GetTRS.
						float s_scl_x = (scale.x * scale_vec.x); 
						float s_scl_y = (scale.y * scale_vec.y); 

						s_right.x = s_right.x * s_scl_x;
						s_right.y = s_right.y * s_scl_x;
						s_right.z = s_right.z * s_scl_x;

						play_up.x = play_up.x * s_scl_y;
						play_up.y = play_up.y * s_scl_y;
						play_up.z = play_up.z * s_scl_y;
					}

					// The center and the two axes go to the slot's quad, followed by the UV
					// corners and the tint.
					SetVtxPos( base_idx, ref pos, ref s_right, ref play_up );
					SetVtxUV( uvs, base_idx, ref uv_u, ref uv_v );
					SetVtxColor( colors, base_idx, ref color );

					count--;
					if( count == 0 ) break; 
				}
			}
		}

		/// <summary>
		/// Besides the pool fields, each slot carries its lifetime, ring offset, outward speed,
		/// size factors, drift vectors, speed endpoints, and the tracking state that orients its
		/// streak.
		/// </summary>
		class Ptcl
		{
			public float frame = float.MaxValue;

			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public Vector3 prev_pos;
			public Vector3 move_dir;
			public Vector3 fv0;
			public Vector3 fv1;
			public float w0;
			public float w1;
			
			public Ptcl() { }
		}

		/// <summary>
		/// 16 slots sharing one vertex range of 64, with a live count that Update_mesh raises and
		/// Exe lowers.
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
