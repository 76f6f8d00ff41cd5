/*
 * Runs a second particle emitter that sends small, shrinking, flipbook-animated particles outward
 * from the plug. Each particle drifts and is pulled along the plug's -Y. Update calls UpdatePtcls,
 * which spends the accumulated frame time on bursts of 4 every 2 frames and claims slots from four
 * 16-slot blocks. UpdatePtcls then calls UpdateMesh, which ages the particles, frees the expired
 * ones and writes vertices, UVs and, when requested, colors. Each particle keeps a drift vector
 * and a pull vector taken from the plug rotation at spawn, and these are added on top of its
 * moving local offset.
 */
using UnityEngine;
using System;
using rhyme;
using eel;

namespace eel
{
	internal class EeL_btl_crumble01_km04_a05p1 : rymFXParticle2Base
	{
		const float c_360_deg_rad = 6.2831855f;
		const float c_30_deg_rad = 0.5235988f;

		public EeL_btl_crumble01_km04_a05p1()
		: base( 1 )
		{
		}
		
		public override void Init()
		{
			m_max_ptcl_num = 60;
			Vector2[] uvs = { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			base.InitMesh( 64,new Color( 1.000f,1.000f,1.000f,1.000f ) * m_plug.real_color,uvs );
			// Four blocks of 16 give 64 slots; block n starts at vertex 64n, with four vertices
			// per slot.
			for( int i=0;i < 4;i += 1 ){
				m_blocks[i] = new Block( i*64 );
			}
		}
		
		public override void Update( Camera camera,float elapsed_frame )
		{
			this.UpdatePtcls( elapsed_frame,m_fx.GetCurFrame(),true );
			
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		
		private void UpdatePtcls( float elapsed_frame,float cur_frame,bool enable_skip )
		{
			float time = cur_frame - m_plug.start;
			
			bool is_enable = m_plug.IsEnable( cur_frame );
			
			if( is_enable && base.CanEmit() ){
				// Countdown in frames: at zero or below, a burst of 4 is emitted and 2 frames are
				// added. Example: starting at 0.5 with a 5-frame step gives bursts with overshoots
				// 4.5, 2.5 and 0.5, leaving 1.5.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ){
					Vector3 plug_pos = m_plug.transform.position;
					// The plug rotation becomes a matrix once per step, so every particle spawned
					// in that step gets drift vectors rotated the same way.
					Quaternion plug_rot = m_plug.transform.rotation;
					rymMatrix3x3 mat_plug_quat = new rymMatrix3x3();
					mat_plug_quat.FromQuaternion( ref plug_rot );
					Vector3 plug_scale = m_plug.transform.lossyScale;
					// A lossy scale of 1 on every axis is flagged by setting plug_scale.x to
					// float.MaxValue, which skips scaling the drift vectors below; any other scale
					// multiplies them per axis.
					if( Mathf.Abs( 1 - plug_scale.x ) < 0.000001f &&
						Mathf.Abs( 1 - plug_scale.y ) < 0.000001f &&
                        Mathf.Abs( 1 - plug_scale.z ) < 0.000001f ){
						plug_scale.x = float.MaxValue;
					}
					
					while( m_emit_frame <= 0 ){
						float time_at = time;
						float plug_frame = time_at / m_plug.frame_num;
						int num = 4;
						float inc_frame = 0 - m_emit_frame;
						while( num > 0 ){
							float life = 45.000f + m_rand.GetFloatSymmetry( 15.000f );
							// A particle whose rolled life is shorter than the overshoot would
							// already be dead, so it is skipped but still counts toward the burst
							// of 4.
							if( inc_frame <= life ){
								Ptcl obj = null;
								
								int i = m_find_x;
								int j = m_find_y;
								// The free-slot search starts at the saved cursor and covers at
								// most 64 slots across the four blocks, wrapping from block 3 to
								// block 0. When every slot is taken, the particle is dropped.
								int max_ptcl = 64;
								while( max_ptcl > 0 ){
									Block block = m_blocks[j];
									while( i < 16 ){
										if( block.ptcls[i].frame == float.MaxValue ){
											obj = block.ptcls[i];
											block.use_count += 1;
											m_active_num += 1;
											m_find_x = i + 1;
											m_find_y = j;
											max_ptcl = 0;
											break;
										}
										i += 1;
										max_ptcl -= 1;
									}
									i = 0;
									++j;
									if( j >= 4 ){
										j = 0;
									}
								}
								m_find_x = i;
								m_find_y = j;
								if( obj != null ){
									obj.life = life;
									// A negative frame makes UpdateMesh use the overshoot as this
									// particle's first step.
									obj.frame = 0 - inc_frame;
									obj.init_pos = plug_pos;

									// fv0 is a per-frame drift of 0.04 along +Y and -0.04 along Z
									// in plug axes, and fv1 a per-frame pull of 0.002 along -Y.
									// Both use the plug rotation and scale at spawn, not later
									// ones.
									mat_plug_quat.GetRotate(
										out obj.fv0, 
										0f, 0.04f ,-0.04f );
                                    if( plug_scale.x != float.MaxValue ){
										obj.fv0.x *= plug_scale.x;
										obj.fv0.y *= plug_scale.y;
										obj.fv0.z *= plug_scale.z;
									}
									
									mat_plug_quat.GetRotate(
										out obj.fv1, 
										0f, -0.002f ,0f );
                                    if( plug_scale.x != float.MaxValue ){
										obj.fv1.x *= plug_scale.x;
										obj.fv1.y *= plug_scale.y;
										obj.fv1.z *= plug_scale.z;
									}
									
									obj.pos.x = m_rand.GetFloatSymmetry( 1.75f );
									obj.pos.y = m_rand.GetFloatSymmetry( 0.1f );
									obj.pos.z = 0.000f;
									float rot_inc = m_rand.GetFloatSymmetry( c_360_deg_rad );
									rymUtil.QuaternionZXY( out obj.rot,rot_inc,0,0 );

									// Velocity points from the plug origin toward the spawn
									// offset, so particles spread outward, and is then tilted by
									// three random angles with a 30-degree bound. Unity's
									// Normalize gives a zero vector for a zero offset.
									obj.speed = obj.pos;
									obj.speed.Normalize();
									rymUtil.RotateZXY( ref obj.speed,
										m_rand.GetFloatSymmetry( c_30_deg_rad ),
										m_rand.GetFloatSymmetry( c_30_deg_rad ),
										m_rand.GetFloatSymmetry( c_30_deg_rad ) );
									
									float w = 0.200f + m_rand.GetFloatSymmetry( 0.125f );
									float h = 0.200f + m_rand.GetFloatSymmetry( 0.125f );
									obj.scale_x = w;
									obj.scale_y = h;
							
									obj.unique = m_rand.GetUIntMax();
								}
							}
							--num;
						}
						m_emit_frame += 2.000f;
					}
				}
			}
			
			this.UpdateMesh( elapsed_frame );
		}
		
		private void UpdateMesh( float elapsed_frame )
		{
			Vector3 plug_pos,plug_scale,pos,vec_panel_x,vec_panel_y;
			Quaternion plug_rot;
			rymMatrix3x3 plug_mat_rot;
			bool has_plug_tra = base.GetTRS( out plug_pos,out plug_rot,out plug_scale,out plug_mat_rot,out pos,out vec_panel_x,out vec_panel_y );
			
			// When elapsed_frame is zero or less, particles are redrawn without aging, moving or
			// expiring.
			bool need_inc = elapsed_frame > 0;
			
			Vector2 uv_pos_min = new Vector2( 0,0 );
			Vector2 uv_pos_max = new Vector2( 1,1 );
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color color = new Color( m_plug.real_color.r,
				m_plug.real_color.g,
				m_plug.real_color.b,
				m_plug.real_color.a );
			// Colors are written only when the plug or this emitter flags a color update, and then
			// every live quad gets the plug color unchanged, with no fade by age.
			bool update_color = m_plug.update_color || m_update_color;
			Quaternion rot = new Quaternion();
			Vector3 scaleXY = new Vector3( 1,1,1 );
			Vector2[] update_uvs = m_uvs;
			Color[] update_colors = m_colors;
			foreach( Block blk in m_blocks ){
				if( blk == null ){
					break;
				}
				if( blk.use_count > 0 ){
					// Counts the live slots still to visit, so the loop stops after the last one.
					int f_use_count = blk.use_count;
					for( int unit_no=15;unit_no >= 0;--unit_no ){
						Ptcl obj = blk.ptcls[unit_no];
						if( obj.frame == float.MaxValue ){
							continue;
						}
						
						//アクティブなエフェクトのみ処理
						int top_index = blk.idx_top + (unit_no << 2);
						
						float inverse_t,inc_frame;
						if( need_inc == true ){
							if( obj.frame >= 0.0f ){
								inc_frame = elapsed_frame;
								obj.frame += inc_frame;
							}else{
								inc_frame = 0 - obj.frame;
								obj.frame = inc_frame;
							}
							
							// An expired particle has its quad cleared and its slot marked free,
							// and both use counters drop.
							if( obj.frame > obj.life ){
								base.ClearVtx( top_index );
								
								obj.frame = float.MaxValue;
								blk.use_count -= 1;
								m_active_num -= 1;
								if(--f_use_count==0){ break; }
								continue;
							}
							
							inverse_t = obj.frame;
							inverse_t /= obj.life;

							// Local movement is speed times 0.04 per frame, so a unit speed covers
							// 1.8 units over a 45-frame life.
							float tmp = inc_frame * 0.04f;//60fps想定
							obj.pos.x += obj.speed.x * tmp;
							obj.pos.y += obj.speed.y * tmp;
							obj.pos.z += obj.speed.z * tmp;
						}else{
							inverse_t = obj.frame;
							inverse_t /= obj.life;
						}
						
						//変形
						rot = obj.rot;

						float scaleup_w,scaleup_h;
						float tmp_t;
						// Size shrinks along age squared, from full size to 20 percent at the end
						// of life. Example: age 0.5 gives 1 - 0.8 * 0.25 = 0.8.
						tmp_t = inverse_t;
						tmp_t *= tmp_t;
						scaleup_w = 1.000f + -0.800f * tmp_t;
						scaleup_h = 1.000f + -0.800f * tmp_t;
	
						scaleXY.x = obj.scale_x * scaleup_w;
						scaleXY.y = obj.scale_y * scaleup_h;
						
						//uv
						if( (obj.unique & 65536) == 0 ){
						    uv0.x = uv_pos_max.x;
						    uv1.x = uv_pos_min.x;
						}else{
						    uv0.x = uv_pos_min.x;
						    uv1.x = uv_pos_max.x;
						}
						if( (obj.unique & 131072) == 0 ){
							uv0.y = uv_pos_max.y;
						    uv1.y = uv_pos_min.y;
						}else{
						    uv0.y = uv_pos_min.y;
						    uv1.y = uv_pos_max.y;
						}
						
						// Flipbook cell: the age in frames is divided by 16 and wrapped past 1 to
						// pick one of 16 cells, so the animation loops every 16 frames. Example:
						// frame 8 gives 0.5 and index 7 (15.999 * 0.5 = 7.9995), the cell at
						// (0.75, 0.5); frame 17 wraps to 0.0625 and index 0.
						float tmp_frame = obj.frame * 0.0625f;
						if( tmp_frame > 1 ){
							tmp_frame %= 1;
						}
						uint idx = (uint)( 15.999f * tmp_frame );
						// Each cell is 0.25 wide, and the mirror bit decides which edge U starts
						// from. Example: with cell x 0.75, a set bit 16 runs U from 0.75 to 1.0,
						// and a clear one from 1.0 to 0.75.
						if( (obj.unique & 65536) == 0 ){
							uv0.x = uv0.x - (1-ms_uvs[idx].x) + 0.250f;
							uv1.x = uv0.x - 0.250f;
						}else{
							uv0.x = uv0.x + ms_uvs[idx].x;
							uv1.x = uv0.x + 0.250f;
						}
						if( (obj.unique & 131072) == 0 ){
							uv0.y = uv0.y - (1-ms_uvs[idx].y) + 0.250f;
							uv1.y = uv0.y - 0.250f;
						}else{
							uv0.y = uv0.y + ms_uvs[idx].y;
							uv1.y = uv0.y + 0.250f;
						}
						
						//頂点
						if( has_plug_tra == true ){
							pos.x = obj.pos.x * plug_scale.x;
							pos.y = obj.pos.y * plug_scale.y;
							pos.z = obj.pos.z * plug_scale.z;
						}else{
						    pos = obj.pos;
						}
						
						plug_mat_rot.GetRotate( out pos,ref pos );
						pos.x += plug_pos.x;
						pos.y += plug_pos.y;
						pos.z += plug_pos.z;
						// On top of the placed offset comes the spawn-time drift: frame * fv0 plus
						// frame * (frame + 1) / 2 * fv1, the running sum of a constant per-frame
						// pull. Example: at frame 10 the pull term is 55 * 0.002 = 0.11 along -Y
						// in plug axes.
						float inc_dyn = obj.frame;
						pos.x += inc_dyn * obj.fv0.x;
						pos.y += inc_dyn * obj.fv0.y;
						pos.z += inc_dyn * obj.fv0.z;
						float tmp_dyn2 = obj.frame;
						float inc_dyn2 = tmp_dyn2 * 0.500f * (tmp_dyn2 + 1);
						pos.x += inc_dyn2 * obj.fv1.x;
						pos.y += inc_dyn2 * obj.fv1.y;
						pos.z += inc_dyn2 * obj.fv1.z;

						base.Rot2VecBB( out vec_panel_x,out vec_panel_y,ref rot );

						// Removing the plug position leaves the vertex relative to the plug origin
						// while keeping the plug rotation and the drift.
						pos.x -= plug_pos.x;
						pos.y -= plug_pos.y;
						pos.z -= plug_pos.z;

						// The quad axes are multiplied by the shrunken size and by the plug's X
						// and Y scale.
						float inc_w = scaleXY.x * plug_scale.x;
						float inc_h = scaleXY.y * plug_scale.y;
						vec_panel_x.x = vec_panel_x.x * inc_w;
						vec_panel_x.y = vec_panel_x.y * inc_w;
						vec_panel_x.z = vec_panel_x.z * inc_w;
						vec_panel_y.x = vec_panel_y.x * inc_h;
						vec_panel_y.y = vec_panel_y.y * inc_h;
						vec_panel_y.z = vec_panel_y.z * inc_h;
						
						base.SetVtxPos( top_index,ref pos,ref vec_panel_x,ref vec_panel_y );

						rymFXParticle2Base.SetVtxUV( update_uvs,top_index,ref uv0,ref uv1 );
						if( update_color == true ){
							rymFXParticle2Base.SetVtxColor( update_colors,top_index,ref color );
						}
						
						if(--f_use_count==0){ break; }
					}
				}
			}
		}

		/// <summary>
		/// State of one slot: frame is the age in frames, float.MaxValue for a free slot and
		/// negative for a newborn. fv0 and fv1 are the drift and pull vectors fixed at spawn.
		/// </summary>
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public Vector3 fv0,fv1;
			
			public float frame = float.MaxValue;
		}
		
		/// <summary>
		/// A group of 16 slots; idx_top is its first vertex index and use_count its number of live
		/// slots.
		/// </summary>
		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block( int idx )
			{
				idx_top = idx;
				for( int i=0;i < 16;i += 1 ){
					ptcls[i] = new Ptcl();
				}
			}
		}
		
		Block[] m_blocks = new Block[4];

		/// <summary>
		/// Bottom-left corners of a 4x4 grid of 0.25 cells, listed row by row from the top row
		/// down; UpdateMesh indexes it with the flipbook cell.
		/// </summary>
		private static Vector2[] ms_uvs = {
			new Vector2( 0.000f,0.750f ), new Vector2( 0.250f,0.750f ), new Vector2( 0.500f,0.750f ), new Vector2( 0.750f,0.750f ),
			new Vector2( 0.000f,0.500f ), new Vector2( 0.250f,0.500f ), new Vector2( 0.500f,0.500f ), new Vector2( 0.750f,0.500f ),
			new Vector2( 0.000f,0.250f ), new Vector2( 0.250f,0.250f ), new Vector2( 0.500f,0.250f ), new Vector2( 0.750f,0.250f ),
			new Vector2( 0.000f,0.000f ), new Vector2( 0.250f,0.000f ), new Vector2( 0.500f,0.000f ), new Vector2( 0.750f,0.000f )
		};
	}
}
