/*
 * Runs 16 pooled four-vertex particle slots that drift along negative x, grow and fade out. Update
 * calls Simulate, which emits one particle per 12-frame interval and stops once m_emit_count
 * reaches 2. ExecVtx then ages each live particle, moves it, frees it past 40 frames and rewrites
 * its quad and colour. A frame of float.MaxValue marks a free slot, and Init must run first to
 * build the mesh and the blocks.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	//------------------------------------------
	internal class EeL_btl_start_01p4 : rymFXParticle2Base
	{
		private const uint BLOCK_NUM = 1;
		/// <summary>
		/// frame is the age in frames, float.MaxValue when free and negative right after emission.
		/// speed is the per-frame direction, which ExecVtx scales by 15.
		/// </summary>
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public Vector3 speed;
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
		
		public EeL_btl_start_01p4() : base( 4 ){
			

		}
		
		public override void Init()
		{
			m_max_ptcl_num = 3;
			//---- UV
			var block_v = new Color( 1.0f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color;
			
			var uvs = new Vector2[]{
				new Vector2( 0, 0.25f ),
				new Vector2( 0.25f, 0.25f ),
				new Vector2( 0, 0.5f ),
				new Vector2( 0.25f, 0.5f )
			};
			
			InitMesh( (int)( BLOCK_NUM * 16 ), block_v, uvs );
			
			for ( int i=0; i<BLOCK_NUM; ++i ){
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
			const float emit_limit = 40.0f;

			var aliged = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
						
			if ( enable && CanEmit() ){
				
				m_emit_frame -= elapsed_frame;
				
				if ( m_emit_frame <= 0 ){
				
					var trs = m_plug.transform;
					var pos = trs.position;

					// Each pass consumes 12 frames. A step taking m_emit_frame to -30 tries
					// emissions 30, 18 and 6 frames late; with m_emit_count at 0, only the first
					// two are made, and then 6 ends the loop.
					for ( ; m_emit_frame <= 0 ; m_emit_frame += 12 ){
						var alice = aliged;
						var ratio = alice / m_plug.frame_num;
						var emit_over = -m_emit_frame;
						
						// Emissions more than 40 frames late would already be past the lifetime,
						// so they are dropped.
						if ( emit_over > emit_limit ){
							continue;
						}
						if ( m_emit_count >= 2 ){
							continue;
						}
						// The count rises before the slot search, so a search that finds no free
						// slot still uses up one of the two emissions.
						m_emit_count++;
						Ptcl ptcl = null;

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
						
						// The outer loop has reset ix to 0 and advanced jx, so the cursor always
						// ends at slot 0 of the next block.
						m_find_x = ix;
						m_find_y = jx;
						
						if ( ptcl == null ){
							continue;
						}
	
						ptcl.frame = -emit_over;
						ptcl.init_pos = pos;
						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
						ptcl.speed.x = -1.0f;
						ptcl.speed.y = 0;
						ptcl.speed.z = 0;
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
									// The first pass sets the age to the overshoot, and _rate
									// keeps that value so the particle also moves for the frames
									// it missed.
									_rate = -ptcl.frame;
									ptcl.frame = _rate;
								}
								
								//--- 追加情報
								if ( ptcl.frame > 40.0f ){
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
								// 0.025 is 1/40, so t_rate runs from 0 to 1 over the lifetime.
								t_rate = t_rate * 0.025f;
								// Movement is 15 units per frame along speed: with zero overshoot
								// and one-frame steps, age 20 leaves pos.x at -300.
								_rate = 15.0f * _rate;
								ptcl.pos.x += ptcl.speed.x * _rate;
								ptcl.pos.y += ptcl.speed.y * _rate;
								ptcl.pos.z += ptcl.speed.z * _rate;

							}
							else{
								t_rate = ptcl.frame;
								t_rate = t_rate * 0.025f;
							}
							

							var _x_dir2 = _x_dir;
							var _y_dir2 = _y_dir;

							// param ----
							float s1, s2;
							// Size grows linearly from 90 to 360 before scaling as t_rate goes
							// from 0 to 1.
							s1 = ( 1.000000f + 3.000000f * t_rate );
							s2 = ( 1.000000f + 3.000000f * t_rate );
							
							_param.x = 90.0f * s1;
							_param.y = 90.0f * s2;
							
							// color ---
							float o1, o2, o3;
							float _t2 = t_rate;
							// Colour drops from white to (1, 0.252, 0.127) by t_rate 0.1, then
							// heads to (0, 0.127, 1) at expiry. For example, t_rate 0.55 gives _t2
							// 0.5 and about (0.5, 0.19, 0.56).
							if ( _t2 < 0.1f ){
								_t2 *= 10.0f;
					
								o1 = ( 1.000000f + 0 * _t2 );
								o2 = ( 1.000000f + -0.747554f * _t2 );
								o3 = ( 1.000000f + -0.872798f * _t2 );
							}
							else{
								_t2 = ( _t2 - 0.1f ) * 1.111111f;
					
								o1 = ( 1.000000f + -_t2 );
								o2 = ( 0.252446f + -0.125244f * _t2 );
								o3 = ( 0.127202f + 0.872798f * _t2 );
							}
							
							var cur_v = base_color;

							cur_v.r = real_plug_color.r * o1;
							cur_v.g = real_plug_color.g * o2;
							cur_v.b = real_plug_color.b * o3;
							
							float o4;
							float _t6 = t_rate;
							// Alpha falls from full to zero over the lifetime.
							o4 = ( 1.000000f + -_t6 );
							
							cur_v.a = real_plug_color.a * o4;
							//---- set vtx	

							
							var pos2 = ptcl.pos;
							// pos2 starts from the accumulated offset and is scaled per axis when
							// GetTRS returns true.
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
							
							// The local use_count copy stops the walk from slot 15 once every live
							// particle has been handled.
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
