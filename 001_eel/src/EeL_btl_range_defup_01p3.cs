/*
 * Emits 8-frame streak particles every 4 frames from the plug's position, drifting along local -x
 * and -y. Emit fills free slots of one 16-slot block with a negated lateness, a length from the
 * plug's progress and a random mirroring bit. The private Update turns each lateness into an age,
 * moves and expires particles, and builds camera-facing quads stretched along each one's motion.
 * The public Update runs Emit, which ends with that layout, then copies vertices and UVs to the
 * mesh.
 */
using System;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_range_defup_01p3 : rhyme.rymFXParticle2Base
	{

		/// <summary>
		/// float.MaxValue in frame means free; in prev_pos.x or move_dir.x it means not set yet.
		/// </summary>
		private class Ptcl{
			public float frame = float.MaxValue;
			
			public Vector3 pos;
			public Vector3 init_pos;
			
			public Vector3 speed;
			
			public float scale_y;
			
			public uint unique;
			
			public Vector3 prev_pos;
			public Vector3 move_dir;
		};
		
		/// <summary>
		/// Slots map to four vertices each from idx_top; use_count tracks occupied slots.
		/// </summary>
		private class Block{
			public int use_count = 0;
			public int idx_top;
			
			public Ptcl[] ptcls;
			
			public Block( int idx ){
				idx_top = idx;
				
				ptcls = new Ptcl[ 16 ];
				for( int i = 0; i < ptcls.Length; i++ ){
					ptcls[ i ] = new Ptcl();
				}
			}
		};
		
		/// <summary>
		/// Only one block, so vertex indices run 0..63.
		/// </summary>
		private Block[] m_blocks = new Block[ 1 ];
		
		
		public EeL_btl_range_defup_01p3() :
			base( 3 ){
		}
		
		/// <summary>
		/// Four quarter-width U columns, one per two frames of age.
		/// </summary>
		private static UnityEngine.Vector2[] ms_uvs = new UnityEngine.Vector2[]{
			new UnityEngine.Vector2( 0.0f, 0.0f ),
			new UnityEngine.Vector2( 0.25f, 0.0f ),
			new UnityEngine.Vector2( 0.5f, 0.0f ),
			new UnityEngine.Vector2( 0.75f, 0.0f ),
		};
		
		public override void Init(){
			m_max_ptcl_num = 2;
			
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[ 4 ]{
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2(),
				new UnityEngine.Vector2()
			};
			
			InitMesh( 16, new UnityEngine.Color( 1.0f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color, uvs );
			
			for( int i = 0; i < m_blocks.Length; i++ ){
				m_blocks[ i ] = new Block( i * 64 );
			}
		}
		
		public override void Update( UnityEngine.Camera camera, float elapsed_frame ){
			Emit( elapsed_frame, m_fx.GetCurFrame(), true );
			
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		
		private void Emit( float elapsed_frame, float cur_frame, bool enable_skip ){
			float active_time = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
			
			if( enable && CanEmit() ){
				// Countdown with period 4; elapsed 10 from 0 tries spawns at -10, -6 and -2.
				m_emit_frame -= elapsed_frame;
				
				if( m_emit_frame <= 0.0f ){
					UnityEngine.Vector3 plug_pos = m_plug.transform.position;
					
					for( ;
						m_emit_frame <= 0.0f;
						m_emit_frame += 4.0f
					){
						{
							float rnd = active_time;
							// Plug progress 0..1, used only for the particle's length.
							float time = rnd / m_plug.frame_num;
							
							float frame = -m_emit_frame;
							
							// More than 8 frames late means already expired, so nothing is
							// spawned.
							if( frame <= 8.0f ){
								Ptcl ptcl = null;
								
								{
									// Free-slot search of at most 16 slots; a full block drops the
									// spawn.
									int i = m_find_x, j = m_find_y;
									
									for( int n = 16; n > 0;
									){
										var block = m_blocks[ j ];
										
										for( ; i < block.ptcls.Length; i++, n-- ){
											if( block.ptcls[ i ].frame == float.MaxValue ){
												ptcl = block.ptcls[ i ];
												
												block.use_count++;
												m_active_num++;
												
												m_find_x = i+ 1;
												m_find_y = j;
												
												n = 0;
												break;
											}
										}
										
										i = 0;
										if( ++j >= m_blocks.Length ){
											j = 0;
										}
									}
									
									m_find_x = i;
									m_find_y = j;
								}
								
								if( ptcl == null ){
									continue;
								}
								
								// Negated so the first update ages it by lateness, not elapsed
								// time.
								ptcl.frame = -frame;
								ptcl.init_pos = plug_pos;
								
								ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
								
								{
		// Fixed direction of about unit length along -x and -y.
		ptcl.speed.x = -0.707107f;
	ptcl.speed.y = -0.707106f;
	ptcl.speed.z = 0;

								}
								
								float t = time;
								{
									// scale_y rises 0.5 to 2.5 over the first quarter of the run;
									// time 0.1 gives 1.3.
									if( t < 0.25f ){
										t *= 4.0f;
										
										ptcl.scale_y = 0.5f + ( 2f ) * t;
									}else{
										t = ( t - 0.25f ) * 1.333333f;
										
										ptcl.scale_y = 2.5f;
									}
								}
								
								ptcl.unique = m_rand.GetUIntMax();
								
								ptcl.prev_pos.x = float.MaxValue;
								ptcl.move_dir.x = float.MaxValue;
							}
						}
					}
				}
			}
			
			// Runs even with emission off, so particles finish their life.
			Update( elapsed_frame );
		}
		
		private void Update( float elapsed_frame ){
			Vector3 offset, cam_pos, ext, fwd, right;
			UnityEngine.Quaternion cam_rot;
			rhyme.rymMatrix3x3 trs;
			
			bool scale = GetTRS( out offset, out cam_rot, out ext, out trs, out cam_pos, out fwd, out right );
			
			bool do_update = ( elapsed_frame > 0.0f );
			
			var uvs0 = new UnityEngine.Vector2( 0, 0 );
			var uvs1 = new UnityEngine.Vector2( 1, 1 );
			
			Vector2 uv_lb = new Vector2();
			Vector2 uv_rt = new Vector2();
			
			UnityEngine.Color real_color = new UnityEngine.Color(
				m_plug.real_color.r,
				m_plug.real_color.g,
				m_plug.real_color.b,
				m_plug.real_color.a
			);
			
			bool use_color = ( m_plug.update_color || m_update_color );
			
			Vector3 scale_st = new Vector3( 1, 1, 1 );
			
			var uvs = m_uvs;
			var colors = m_colors;
			
			{
				foreach( var block in m_blocks ){
					if( block == null ){
						break;
					}
					
					if( block.use_count > 0 ){
						int use_count = block.use_count;
						
						for( int j = 16-1; j >= 0; j-- ){
							var ptcl = block.ptcls[ j ];
							
							if( ptcl.frame != float.MaxValue ){
								int i = block.idx_top + ( j << 2 );
								
								float time, dt;
								
								if( do_update ){
									// Age grows by elapsed; a negative age becomes its positive
									// lateness.
									if( ptcl.frame >= 0.0f ){
										dt = elapsed_frame;
										ptcl.frame += dt;
									}else{
										dt = -ptcl.frame;
										ptcl.frame = dt;
									}
									
									// Over 8 frames the slot is freed and its quad cleared.
									if( ptcl.frame > 8.0f ){
										ClearVtx( i );
										ptcl.frame = float.MaxValue;
										
										block.use_count--;
										m_active_num--;
										
										if( --use_count == 0 ){
											break;
										}
										
										continue;
									}
									
									time = ptcl.frame;
									{
										time = time / 8.0f;
									}
									
									// 0.01 units per frame along speed.
									dt = 0.01f * dt;
									ptcl.pos.x += ptcl.speed.x * dt;
									ptcl.pos.y += ptcl.speed.y * dt;
									ptcl.pos.z += ptcl.speed.z * dt;
								}else{
									time = ptcl.frame;
									{
										time = time / 8.0f;
									}
								}
								
								scale_st.x = 0.5f;
								
								scale_st.y = ptcl.scale_y;
								
								if( ( ptcl.unique & ( 65536U ) ) == 0 ){
									uv_lb.x = uvs1.x;
									uv_rt.x = uvs0.x;
								}else{
									uv_lb.x = uvs0.x;
									uv_rt.x = uvs1.x;
								}
								uv_lb.y = uvs0.y;
								uv_rt.y = uvs1.y;
								
								
								
								
								
								
								// frame 7 gives t 0.875 and idx 3; 3.999 keeps t 1 at idx 3.
								float t = ptcl.frame * 0.125f;
								if( t > 1 ){
									t = t % 1.0f;
								}
								uint idx = (uint)( 3.999f * t );
								
								
								// Mirrored U runs right to left inside the same column.
								if( ( ptcl.unique & ( 65536U ) ) == 0 ){
									uv_lb.x = uv_lb.x - ( 1.0f - ms_uvs[ idx ].x ) + ( 0.25f );
									uv_rt.x = uv_lb.x - ( 0.25f );
								}else{
									uv_lb.x = uv_lb.x + ( ms_uvs[ idx ].x );
									uv_rt.x = uv_lb.x + ( 0.25f );
								}
								uv_lb.y = uv_lb.y + ms_uvs[ idx ].y;
								uv_rt.y = uv_lb.y + ( 1.0f );
								
								
								
								
								
								Vector3 c_pos;
								
								if( scale ){
									c_pos.x = ptcl.pos.x * ext.x;
									c_pos.y = ptcl.pos.y * ext.y;
									c_pos.z = ptcl.pos.z * ext.z;
								}else{
									c_pos = ptcl.pos;
								}
								
								trs.GetRotate( out c_pos,
									ref c_pos
								);
								c_pos.x += offset.x;
								c_pos.y += offset.y;
								c_pos.z += offset.z;
								
								{
									// A new particle's first layout only records its position.
									if( ptcl.prev_pos.x == float.MaxValue ){
										ptcl.prev_pos = c_pos - offset;
										
										if( --use_count == 0 ){
											break;
										}
									}else{
										Vector3 v1;
										
										v1.x = c_pos.x - offset.x - ptcl.prev_pos.x;
										v1.y = c_pos.y - offset.y - ptcl.prev_pos.y;
										v1.z = c_pos.z - offset.z - ptcl.prev_pos.z;
										float v1_it = v1.x*v1.x + v1.y*v1.y + v1.z*v1.z;
										// Only moves over 0.01 refresh direction and recorded
										// position.
										if( v1_it > 0.0001f ){
											v1_it = 1.0f / UnityEngine.Mathf.Sqrt( v1_it );
											
											v1.x *= v1_it;
											v1.y *= v1_it;
											v1.z *= v1_it;
											
											ptcl.move_dir = v1;
											ptcl.prev_pos = c_pos - offset;
										}else{
											if( ptcl.move_dir.x != float.MaxValue ){
												v1 = ptcl.move_dir;
											}else{
												if( --use_count == 0 ){
													break;
												}
												
												continue;
											}
										}
										
										
										// Width axis is perpendicular to motion and the view line;
										// no motion falls back to camera right.
										if( v1.x == 0.0f && v1.y == 0.0f && v1.z == 0.0f ){
											right = rhyme.rymFXObject._cam_right;
										}else{
											float v2x = rhyme.rymFXObject._cam_pos.x - c_pos.x;
											float v2y = rhyme.rymFXObject._cam_pos.y - c_pos.y;
											float v2z = rhyme.rymFXObject._cam_pos.z - c_pos.z;
											
											right.x = v1.y*v2z - v2y*v1.z;
											right.y = v1.z*v2x - v2z*v1.x;
											right.z = v1.x*v2y - v2x*v1.y;
											right.Normalize();
										}
										
										
										c_pos.x -= offset.x;
										c_pos.y -= offset.y;
										c_pos.z -= offset.z;
										
										// Width 0.5 times ext.x, length scale_y times ext.y,
										// centre pushed forward by the length.
										float e0 = scale_st.x * ext.x;
										float e1 = scale_st.y * ext.y;
										float e2 = e1 * 1.0f;
										
										c_pos.x += v1.x * e2;
										c_pos.y += v1.y * e2;
										c_pos.z += v1.z * e2;
										
										right.x *= e0;
										right.y *= e0;
										right.z *= e0;
										v1.x *= e1;
										v1.y *= e1;
										v1.z *= e1;
										
										SetVtxPos( i,
											ref c_pos,
											ref right,
											ref v1
										);
										
										SetVtxUV( uvs, i, ref uv_lb, ref uv_rt );
										if( use_color ){
											SetVtxColor( colors, i, ref real_color
											);
										}
										
										if( --use_count == 0 ){
											break;
										}
									}
								}
							}
						}
					}
				}
			}
		}

	}
}
