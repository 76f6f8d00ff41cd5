/*
 * Runs a particle emitter with a pool of 16 slots. It emits bursts while its plug is enabled and
 * fades the particles out as they age. Update first calls UpdatePtcls, which spends the
 * accumulated frame time on bursts and claims free slots from the block pool. UpdatePtcls then
 * calls UpdateMesh, which ages each live particle, frees the expired ones and writes four
 * vertices, UVs and a color per particle into the shared arrays. Only after that are the vertices
 * and UVs handed to the mesh. Slot state lives in Ptcl.frame, where float.MaxValue marks a free
 * slot, and in the block and emitter use counters.
 */
using UnityEngine;
using rhyme;
using eel;

namespace eel
{
	internal class EeL_btl_crumble01_km04_a05p0 : rymFXParticle2Base
	{
		const float c_360_deg_rad = 6.2831855f;
		const float c_30_deg_rad = 0.5235988f;

		public EeL_btl_crumble01_km04_a05p0()
		: base( 0 )
		{
		}
		
		public override void Init()
		{
			m_max_ptcl_num = 10;
			Vector2[] uvs = { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
			// Every vertex starts with the plug color as it is at Init; UpdateMesh later
			// overwrites the colors of live quads.
			base.InitMesh( 16, new Color( 1.000f,1.000f,1.000f,1.000f ) * m_plug.real_color, uvs );
			for( int i=0;i < 1;i += 1 ){
				// Each block starts 64 vertices after the previous one (16 slots of four vertices
				// each), so slot n of block 0 owns vertices 4n to 4n+3.
				m_blocks[i] = new Block( i*64 );
			}
		}
		
		public override void Update( Camera camera,float elapsed_frame )
		{
			// Particles are advanced and written into m_verts and m_uvs before these assignments,
			// so the mesh receives this frame's data.
			this.UpdatePtcls( elapsed_frame,m_fx.GetCurFrame(),true );
			
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		
		private void UpdatePtcls( float elapsed_frame,float cur_frame,bool enable_skip )
		{
			float time = cur_frame - m_plug.start;
			
			if( m_plug.IsEnable( cur_frame ) && base.CanEmit() ){
				// m_emit_frame is a countdown in frames. Each time it reaches zero or below, a
				// burst is emitted and 30 frames are added, so one long step can emit several
				// bursts. Example: a countdown of 0.5 with elapsed 32 gives -31.5, a burst with
				// overshoot 31.5, then -1.5 and a second burst with overshoot 1.5, leaving 28.5.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ){
					Vector3 plug_pos = m_plug.transform.position;
					
					while( m_emit_frame <= 0 ){
						float time_at = time;
						
						float plug_frame = time_at / m_plug.frame_num;
						int num = 10;
						// inc_time is how many frames have passed since this burst was due; the
						// new particles start that far into their life.
						float inc_time = 0 - m_emit_frame;
						while( num > 0  ){
							float life = 30.000f + m_rand.GetFloatSymmetry( 15.000f );
							// A particle whose rolled life is shorter than the overshoot would
							// already be dead, so it is not spawned, but it still counts toward
							// the burst of 10.
							if( inc_time <= life ){
								Ptcl obj = null;
								
								// The free-slot search starts at the saved cursor and scans at
								// most 16 slots, stepping to the next block and wrapping to block
								// 0. If every slot is taken, obj stays null and this particle is
								// dropped.
								int i = m_find_x;
								int j = m_find_y;
								int max_ptcl = 16;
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
									if( j >= 1 ){
										j = 0;
									}
								}
								m_find_x = i;
								m_find_y = j;

								if( obj != null ){
									obj.life = life;
									// A negative frame marks a particle born inside the current
									// step; on its first pass UpdateMesh turns it into a positive
									// age instead of adding elapsed_frame.
									obj.frame = 0 - inc_time;
									obj.init_pos = plug_pos;
									
									// The spawn offset is local to the plug, a thin horizontal
									// strip, and UpdateMesh later scales, rotates and places it by
									// the plug transform.
									obj.pos.x = m_rand.GetFloatSymmetry( 1.75f );
									obj.pos.y = m_rand.GetFloatSymmetry( 0.1f );
									obj.pos.z = 0.000f;
									float rot_inc = m_rand.GetFloatSymmetry( c_360_deg_rad );
									rymUtil.QuaternionZXY( out obj.rot,rot_inc,0,0 );
									
									// Velocity starts as unit +Y and is tilted by three random
									// angles with a 30-degree bound, so the particles rise with
									// some spread.
									obj.speed.x = 0;
									obj.speed.y = 1;
									obj.speed.z = 0;
									rymUtil.RotateZXY( ref obj.speed,
										m_rand.GetFloatSymmetry( c_30_deg_rad ),
										m_rand.GetFloatSymmetry( c_30_deg_rad ),
										m_rand.GetFloatSymmetry( c_30_deg_rad ) );
									
									float w = 0.750f + m_rand.GetFloatSymmetry( 0.125f );
									float h = 0.750f + m_rand.GetFloatSymmetry( 0.125f );
									obj.scale_x = w;
									obj.scale_y = h;

									// Bits of unique later choose UV mirroring: bit 16 for U and
									// bit 17 for V.
									obj.unique = m_rand.GetUIntMax();

									// w0/w1 and w2/w3 are the start and end multipliers for width
									// and height. They share one random offset, so a particle
									// grows evenly in both directions.
									float inc_scaleup = m_rand.GetFloatSymmetry( 0.200f );
									obj.w0 = 1.000f;
									obj.w1 = 1.200f + inc_scaleup;
									obj.w2 = 1.000f;
									obj.w3 = 1.200f + inc_scaleup;
									obj.w4 = 1.000f;
									obj.w5 = 1.000f + inc_scaleup;
								}
							}
							--num;
						}
						m_emit_frame += 30.000f;
					}
				}
			}
			
			// The mesh update also runs when the plug is disabled or cannot emit, so existing
			// particles keep aging and expiring.
			this.UpdateMesh( elapsed_frame );
		}
		
		private void UpdateMesh( float elapsed_frame )
		{
			Vector3 plug_pos,plug_scale,pos,vec_panel_x,vec_panel_y;
			Quaternion plug_rot;
			rymMatrix3x3 plug_mat_rot;
			// GetTRS supplies the plug position, scale and rotation matrix; its return value
			// decides below whether local offsets are multiplied by the plug scale.
			bool has_plug_tra = base.GetTRS( out plug_pos,out plug_rot,out plug_scale,out plug_mat_rot,out pos,out vec_panel_x,out vec_panel_y );
			
			// When elapsed_frame is zero or less, particles are redrawn at their current age
			// without moving or expiring.
			bool need_inc = elapsed_frame > 0;
			
			Vector2 uv_pos_min = new Vector2( 0,0 );
			Vector2 uv_pos_max = new Vector2( 1,1 );
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color org_color = m_plug.real_color;
			Color color = new Color();
			m_update_color = true;
			Quaternion rot = new Quaternion();
			Vector3 scaleXY = new Vector3( 1,1,1 );
			Vector2[] update_uvs = m_uvs;
			Color[] update_colors = m_colors;
			// Blocks are visited in order, and a null entry ends the walk.
			foreach( Block blk in m_blocks ){
				if( blk == null ){
					break;
				}
				if( blk.use_count > 0 ){
					// f_use_count counts the live slots not yet visited, so the loop stops after
					// the last one instead of scanning all 16.
					int f_use_count = blk.use_count;
					for( int unit_no=16-1;unit_no >= 0;--unit_no ){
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
								// First pass for a newborn: its negative frame is the overshoot,
								// so age and movement both use that amount. Example: a frame of
								// -1.5 becomes 1.5.
								inc_frame = 0 - obj.frame;
								obj.frame = inc_frame;
							}
							
							// An expired particle has its quad cleared and its slot marked free
							// with float.MaxValue, and both use counters drop, keeping them equal
							// to the number of live slots.
							if( obj.frame > obj.life ){
								base.ClearVtx( top_index );
								
								obj.frame = float.MaxValue;
								blk.use_count -= 1;
								m_active_num -= 1;
								if(--f_use_count==0){ break; }
								continue;
							}
							
							// inverse_t is the normalized age, frame divided by life, which is at
							// most 1 here because expired particles were removed above.
							inverse_t = obj.frame;
							inverse_t /= obj.life;

							// Movement is speed times 0.01 per elapsed frame, so a unit speed
							// covers 0.3 units over a 30-frame life.
							float tmp = inc_frame * 0.01f;//60fps想定
							obj.pos.x += obj.speed.x * tmp;
							obj.pos.y += obj.speed.y * tmp;
							obj.pos.z += obj.speed.z * tmp;
						}else{
							inverse_t = obj.frame;
							inverse_t /= obj.life;
						}
						
						//変形
						rot = obj.rot;

						float scaleup_w,scaleup_h,scaleup_a;
						float tmp_t;
						// Width and height ease from w0 to w1 and from w2 to w3 along age squared.
						// Example: at age 0.5 with a zero random offset, the width factor is 1 +
						// 0.2 * 0.25 = 1.05.
						tmp_t = inverse_t;
						tmp_t *= tmp_t;
						scaleup_w = obj.w0 + (obj.w1-obj.w0) * tmp_t;
						scaleup_h = obj.w2 + (obj.w3-obj.w2) * tmp_t;
						scaleup_a = obj.w4 + (obj.w5-obj.w4) * tmp_t;
	
						scaleXY.x = obj.scale_x * scaleup_w;
						scaleXY.y = obj.scale_y * scaleup_h;
						
						{
							float r,g,b;
							// Brightness holds at 0.502935 for the first quarter of life, falls
							// linearly to 0.252446 at half life, then falls to 0 at the end, and
							// it scales the plug color. Example: age 0.375 gives 0.502935 -
							// 0.250489 * 0.5 = 0.37769.
							tmp_t = inverse_t;
							if( tmp_t < 0.250f ){
								tmp_t *= 4.000f;
								r = 0.502935f;
								g = 0.502935f;
								b = 0.502935f;
							}else if( tmp_t < 0.500f ){
								tmp_t = ( tmp_t - 0.250f ) * 4.000f;
								r = 0.502935f - 0.250489f * tmp_t;
								g = 0.502935f - 0.250489f * tmp_t;
								b = 0.502935f - 0.250489f * tmp_t;
							}else{
								tmp_t = ( tmp_t - 0.500f ) * 2.000f;
								r = 0.252446f - 0.252446f * tmp_t;
								g = 0.252446f - 0.252446f * tmp_t;
								b = 0.252446f - 0.252446f * tmp_t;
							}
							color.r = org_color.r * r;
							color.g = org_color.g * g;
							color.b = org_color.b * b;
							
							float a;
							// Alpha rises from 0.252446 to 1 over the first quarter of life, then
							// falls along a square curve to about 0 at the end. Example: age 0.625
							// gives (0.375 * 1.333333)^2 = 0.25, so alpha is 0.75.
							tmp_t = inverse_t;
							if( tmp_t < 0.250f ){
								tmp_t *= 4.000f;
								a = 0.252446f + 0.747554f * tmp_t;
							}else{
								tmp_t = ( tmp_t - 0.250f ) * 1.333333f;
								tmp_t *= tmp_t;
								a = 1.000f - tmp_t;
							}
							color.a = org_color.a * a;
						}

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

						// The billboard axes come from the particle's own spin quaternion.
						base.Rot2VecBB( out vec_panel_x,out vec_panel_y,ref rot );

						pos.x -= plug_pos.x;
						pos.y -= plug_pos.y;
						pos.z -= plug_pos.z;

						// The quad axes are multiplied by the eased particle size and by the
						// plug's X and Y scale.
						float inc_w = scaleXY.x * plug_scale.x;
						float inc_h = scaleXY.y * plug_scale.y;
						vec_panel_x.x = vec_panel_x.x * inc_w;
						vec_panel_x.y = vec_panel_x.y * inc_w;
						vec_panel_x.z = vec_panel_x.z * inc_w;
						vec_panel_y.x = vec_panel_y.x * inc_h;
						vec_panel_y.y = vec_panel_y.y * inc_h;
						vec_panel_y.z = vec_panel_y.z * inc_h;

						// Writes the four vertices starting at top_index, then writes their UVs
						// and color into the shared arrays.
						base.SetVtxPos( top_index,ref pos,ref vec_panel_x,ref vec_panel_y );

						rymFXParticle2Base.SetVtxUV( update_uvs,top_index,ref uv0,ref uv1 );
						rymFXParticle2Base.SetVtxColor( update_colors,top_index,ref color );
						
						if(--f_use_count==0){ break; }
					}
				}
			}
		}
	
		/// <summary>
		/// State of one slot. frame is the age in frames: float.MaxValue means the slot is free,
		/// and a negative value means a newborn waiting for its first mesh pass.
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
			public float w0,w1,w2,w3,w4,w5;
			
			public float frame = float.MaxValue;
		}
		
		/// <summary>
		/// A fixed group of 16 slots. idx_top is the group's first vertex index, and use_count is
		/// the number of live slots, which UpdateMesh relies on to stop early.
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
		
		/// <summary>
		/// A single block, so this emitter has 16 slots.
		/// </summary>
		Block[] m_blocks = new Block[1];
	}
}
