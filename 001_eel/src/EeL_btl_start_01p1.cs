/*
 * Runs a pool of 16 particle slots, each drawn as a four-vertex quad that starts large and shrinks
 * to a fixed size while its colour and alpha ramp up. Update calls Simulate, which emits at most
 * one particle per 200-frame interval while the plug is enabled and CanEmit allows. ExecVtx then
 * ages the live particles, frees those past 150 frames and rewrites the quads of the rest. A frame
 * of float.MaxValue marks a free slot, and Init must run first to build the mesh and the blocks.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	//------------------------------------------
	internal class EeL_btl_start_01p1 : rymFXParticle2Base
	{
		private const uint BLOCK_NUM = 1;
		
		/// <summary>
		/// A pooled particle. frame is its age in frames: float.MaxValue means the slot is free,
		/// and a negative value means it was just emitted with that much overshoot still to apply.
		/// </summary>
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame;
			
			public Ptcl()
			{
				frame = float.MaxValue;
			}
		}
		
		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			
			public Block(int idx)
			{
				idx_top = idx;

				for ( int i=0; i<16; ++i ){
					ptcls[i] = new Ptcl();
				}
			}
		}
		
		Block[] m_blocks = new Block[BLOCK_NUM];
		
		public EeL_btl_start_01p1() : base( 1 ){
			

		}
		
		public override void Init()
		{
			m_max_ptcl_num = 1;
			//---- UV
			var block_v = new Color( 1.0f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color;
			
			var uvs = new Vector2[]{
				new Vector2( 0.25f, 0.25f ),
				new Vector2( 0.5f, 0.25f ),
				new Vector2( 0.25f, 0.5f ),
				new Vector2( 0.5f, 0.5f )
			};
			
			InitMesh( (int)( BLOCK_NUM * 16 ), block_v, uvs );
			
			for ( int i=0; i<BLOCK_NUM; ++i ){
				// Each slot owns four vertices, so block i starts at vertex i*16*4, which is 0 for
				// the only block.
				m_blocks[i] = new Block( i * 16 * 4 );
			}
		}
		
		public override void Update( Camera camera, float elapsed_frame )
		{
			Simulate( elapsed_frame, m_fx.GetCurFrame(), true );
				
			m_mesh.vertices = m_verts;
		}
		
		private void Simulate( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			const float emit_limit = 150.0f;

			var aliged = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
						
			if ( enable && CanEmit() ){
				
				m_emit_frame -= elapsed_frame;
				
				if ( m_emit_frame <= 0 ){
				
					var trs = m_plug.transform;
					var pos = trs.position;

					// Each pass consumes one 200-frame interval, and emit_over is how late this
					// emission is. If m_emit_frame falls from 3 to -5, emit_over is 5 and one
					// particle is made, then 195 ends the loop. Since 200 exceeds the 150 limit, a
					// call emits at most one particle.
					for ( ; m_emit_frame <= 0 ; m_emit_frame += 200.0f ){
						var alice = aliged;
						var ratio = alice / m_plug.frame_num;
						var emit_over = -m_emit_frame;
						
						// A particle more than 150 frames late would already be past its lifetime,
						// so it is dropped while the interval is still consumed.
						if ( emit_over > emit_limit ){
							continue;
						}
						
						Ptcl ptcl = null;

						// Resume from the saved cursor and check at most 16 slots, wrapping across
						// blocks. If none is free, ptcl stays null and this interval emits
						// nothing.
						int ix = m_find_x;
						int jx = m_find_y;
						int find_count = (int)BLOCK_NUM * 16;
						while ( find_count > 0 ){
							var block = m_blocks[jx];
							
							while ( ix < 16 ){
								if ( block.ptcls[ix].frame == float.MaxValue ){
									ptcl = block.ptcls[ix];

									block.use_count++;
									m_active_num++;

									m_find_x = ix + 1;
									m_find_y = jx;
				
									find_count = 0;
									break;
								}
							
								++ix;
								--find_count;
							}
							
							ix = 0;
							if ( ++jx >= BLOCK_NUM ){
								jx = 0;
							}
						}
						
						// The outer loop resets ix to 0 and moves jx on before it exits, so the
						// cursor always ends at slot 0 of the next block; with one block, that is
						// slot 0.
						m_find_x = ix;
						m_find_y = jx;
						
						if ( ptcl == null ){
							continue;
						}
	
						// The negated overshoot marks the particle as new, and its first ExecVtx
						// pass turns it into the starting age.
						ptcl.frame = -emit_over;
						ptcl.init_pos = pos;
						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;				
					}
					
				}
			}

			ExecVtx( elapsed_frame );
		}
		
	
		private void ExecVtx( float elapsed_frame ){
			Vector3 scale;
			Vector3 pos;
			Vector3 N, RI, U;
			Quaternion rq;
			rymMatrix3x3 m33;
			bool enable_trs = GetTRS( out pos, out rq, out scale, out m33, out N, out RI, out U );

			bool is_f_down = 0 < elapsed_frame;
			var real_plug_color = m_plug.real_color;

			var base_color = Color.white;
			m_update_color = true;
			var _x_dir = new Vector3( 1, 0, 0 );
			var _y_dir = new Vector3( 0, 1, 0 );
			var _param = new Vector3( 1.0f, 1.0f, 1.0f );
			Vector2[] UVs = m_uvs;
			Color[] __colors = m_colors;

			foreach ( var block in m_blocks ){
				if ( block == null ){
					break;
				}
				if ( block.use_count > 0 ){
					// Walks slots 15 down to 0, and the local use_count copy ends the walk once
					// every live slot has been drawn or freed.
					for ( int bi=15,use_count=block.use_count ; bi>=0 ; --bi ){
						var ptcl = block.ptcls[bi];
						if ( ptcl.frame != float.MaxValue ){
							int ix = block.idx_top + ( bi << 2 );
							
							float t_rate;
							float _rate;
							
							// フレーム値を更新 ====
							if ( is_f_down ){
								if ( ptcl.frame >= 0 ){
									_rate = elapsed_frame;
									ptcl.frame += _rate;
								}
								else{
									// A new particle's first pass sets its age to the overshoot
									// rather than adding elapsed_frame, so frame -5 becomes 5.
									// Zero overshoot stores -0, which passes the >= 0 test and
									// gets elapsed_frame added instead.
									_rate = -ptcl.frame;
									ptcl.frame = _rate;
								}
								
								//--- 追加情報
								if ( ptcl.frame > 150.0f ){
									ClearVtx( ix );
									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									if ( --use_count == 0 ){
										break;
									}
									continue;
								}

								t_rate = ptcl.frame;
								// 0.006667 is about 1/150, so t_rate runs from 0 at emission to 1
								// at expiry.
								t_rate = t_rate * 0.006667f;
							}
							else{
								t_rate = ptcl.frame;
								t_rate = t_rate * 0.006667f;
							}
							

							var _x_dir2 = _x_dir;
							var _y_dir2 = _y_dir;

							// param ----
							float s1, s2, _timer;
							s1 = ( 1.0f );
							s2 = ( 1.0f );
							_timer = ( 0.000000f );
							
							float _t = t_rate;
							// For the first tenth of life, the size factor falls from 20 to 1 and
							// then stays at 1. Age 7.5 gives t_rate 0.05, _t 0.5, s1 10.5 and a
							// side of 945 before scaling.
							if ( _t < 0.1f ){
								_t *= 10.0f;
					
								s1 = ( 20.000000f - 19.000000f * _t );
								s2 = ( 20.000000f - 19.000000f * _t );
								_timer = ( 1.000000f - 1.0f * _t );
							}
							else{
								_t = ( _t - 0.1f ) * 1.111111f;
								
								s1 = ( 1.000000f );
								s2 = ( 1.000000f );
								_timer = ( 0.000000f );
							}
						
							_param.x = 90.0f * s1;
							_param.y = 90.0f * s2;
							
							// color ---
							float o1, o2, o3;
							float _t5 = t_rate;
							// Colour rises from black to (0.503, 0.127, 0) by t_rate 0.1, reaches
							// (1, 0.503, 0.127) at 0.25 and then holds. For example, t_rate 0.175
							// gives _t5 0.5 and about (0.75, 0.32, 0.06), all times the plug
							// colour.
							if ( _t5 < 0.1f ){
								_t5 *= 10.0f;
					
								o1 = ( 0.000000f + 0.502935f * _t5 );
								o2 = ( 0.000000f + 0.127202f * _t5 );
								o3 = ( 0.000000f + 0.000000f * _t5 );
							}
							else if ( _t5 < 0.25f ){
								_t5 = ( _t5 - 0.1f ) * 6.666667f;
					
								o1 = ( 0.502935f + 0.497065f * _t5 );
								o2 = ( 0.127202f + 0.375733f * _t5 );
								o3 = ( 0.000000f + 0.127202f * _t5 );
							}
							else{
								_t5 = ( _t5 - 0.25f ) * 1.333333f;
					
								o1 = ( 1.000000f );
								o2 = ( 0.502935f );
								o3 = ( 0.127202f );
							}
							
							var cur_v = base_color;

							cur_v.r = real_plug_color.r * o1;
							cur_v.g = real_plug_color.g * o2;
							cur_v.b = real_plug_color.b * o3;
							
							float o4;
							float _t11 = t_rate;
							if ( _t11 < 0.1f ){
								_t11 *= 10.0f;
					
								o4 = ( 0.000000f + 1.000000f * _t11 );
							}
							else{
								_t11 = ( _t11 - 0.1f ) * 1.111111f;
					
								o4 = ( 1.000000f );
							}
							
							cur_v.a = real_plug_color.a * o4;
							//---- set vtx	

							
							var pos2 = ptcl.pos;
							// ptcl.pos is only ever set to zero in this class, so pos2 is the
							// origin whatever the scale.
							if ( enable_trs ){ 
								pos2.x = ptcl.pos.x * scale.x;
								pos2.y = ptcl.pos.y * scale.y;
								pos2.z = ptcl.pos.z * scale.z;
							}
							else{
								pos2 = ptcl.pos;
							}
							
							m33.GetRotate( out pos2, ref pos2 );

							Rot2Vec( ref _x_dir2, ref _y_dir2, ref m33 );
							
							pos2.x += pos.x;
							pos2.y += pos.y;
							pos2.z += pos.z;
							
							pos2.x -= pos.x;
							pos2.y -= pos.y;
							pos2.z -= pos.z;
							
							var dx = _param.x * scale.x;
							var dy = _param.y * scale.y;
							
							_x_dir2.x *= dx;
							_x_dir2.y *= dx;
							_x_dir2.z *= dx;
							
							_y_dir2.x *= dy;
							_y_dir2.y *= dy;
							_y_dir2.z *= dy;
							
							SetVtxPos( ix, ref pos2, ref _x_dir2, ref _y_dir2 );
							SetVtxColor( __colors, ix, ref cur_v );
							
							if ( --use_count == 0 ){
								break;
							}
						}
					}
				}
			}
		}
		

		


	}


}
