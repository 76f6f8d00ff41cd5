/*
 * Emits and animates a small batch of billboard particles for an effect plugin. While the plugin
 * is enabled, Update_P31 spawns particles into fixed pooled slots. The private Update then ages,
 * moves and colours each live particle and writes it into four mesh vertices. The public Update
 * copies the vertex and UV arrays into the mesh. Each particle drifts sideways from a start point
 * on an ellipse, fades its red and green channels, and steps once through a 4x4 texture atlas over
 * its life.
 */
using UnityEngine;
using rhyme;
using eel;

namespace eel
{
	internal class EeL_btl_attack_area_02p3 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// One pooled particle. A frame of float.MaxValue marks a free slot, and a negative frame
		/// marks one emitted partway through a frame that has not yet been aged.
		/// </summary>
		private class Ptcl
		{
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public float w0;
			public float w1;
		}
		
		/// <summary>
		/// Sixteen particle slots that share a vertex range starting at idx_top, four vertices per
		/// slot; use_count counts live slots so the update scan can stop early.
		/// </summary>
		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls;
			public Block( int idx )
			{
				idx_top = idx;
				ptcls = new Ptcl [ 1 << 4 ];
				for( int i = 0 ; i < ( 1 << 4 ) ; i ++ ) ptcls[i] = new Ptcl();
			}
		}
		
		private Block[] m_blocks = new Block[1];
		
		public EeL_btl_attack_area_02p3() : base( 3 ) { }
		
		private static Vector2[] ms_uvs = new Vector2 [] {
					new Vector2( 0.0f , 0.75f ) ,
					new Vector2( 0.25f , 0.75f ) ,
					new Vector2( 0.5f , 0.75f ) ,
					new Vector2( 0.75f , 0.75f ) ,
					new Vector2( 0.0f , 0.5f ) ,
					new Vector2( 0.25f , 0.5f ) ,
					new Vector2( 0.5f , 0.5f ) ,
					new Vector2( 0.75f , 0.5f ) ,
					new Vector2( 0.0f , 0.25f ) ,
					new Vector2( 0.25f , 0.25f ) ,
					new Vector2( 0.5f , 0.25f ) ,
					new Vector2( 0.75f , 0.25f ) ,
					new Vector2( 0.0f , 0.0f ) ,
					new Vector2( 0.25f , 0.0f ) ,
					new Vector2( 0.5f , 0.0f ) ,
					new Vector2( 0.75f , 0.0f ) };
		
		public override void Init()
		{
			m_max_ptcl_num = 16u;
			Vector2[] uv4s = new Vector2 [] { new Vector2() , new Vector2() , new Vector2() , new Vector2() };
			InitMesh( 16 , new Color( 1f , 1f , 1f , 1f ) * m_plug.real_color , uv4s );
			// Block i starts at vertex i*64 (16 slots times 4 vertices), so the single block here
			// starts at 0.
			for( int i = 0 ; i < 1 ; i ++ ) m_blocks[i] = new Block( i * ( 1 << 6 ) );
		}
		
		public override void Update( Camera camera , float elapsed_frame )
		{
			Update_P31( elapsed_frame , m_fx.GetCurFrame() , true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		
		private void Update_P31( float elapsed_frame , float cur_frame , bool enable_skip )
		{
			float frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );
			
			if( enable && CanEmit() )
			{
				// Emission runs as a countdown: each pass of the loop below handles one burst and
				// adds two frames, so a large elapsed_frame emits several bursts at once; from 0,
				// an elapsed 5 gives passes at -5, -3 and -1.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0f )
				{
					var pos = m_plug.transform.position;
					while( m_emit_frame <= 0f )
					{
						float cur = frame;
						float per = cur / m_plug.frame_num;
						int num = 4;
						// emit_time is how many frames ago this burst was due; it becomes the
						// particle's negative starting frame so the first update catches it up.
						float emit_time = -m_emit_frame;
						// Only the first two bursts emit anything, while later passes still
						// advance the countdown.
						if( m_emit_count < 2 )
						{
							m_emit_count ++;
							for( ; num > 0 ; num -- )
							{
								const float life = 16f;
								float life_var = m_rand.GetFloatSymmetry( 8f );
								// A particle is skipped if its randomized life (16 plus up to ±8)
								// is shorter than its catch-up time.
								if( emit_time <= ( life + life_var ) )
								{
									Ptcl p = null;
									int find_x = m_find_x;
									int find_y = m_find_y;
									// Scans at most 16 slots from the stored cursor; if every slot
									// is in use, p stays null and this particle is dropped.
									for( int i_block = 16 ; i_block > 0 ; )
									{
										Block b = m_blocks[ find_y ];
										for( ; find_x < ( 1 << 4 ) ; find_x ++ , i_block -- )
										{
											if( b.ptcls[find_x].frame == float.MaxValue )
											{
												p = b.ptcls[find_x];
												b.use_count ++;
												m_active_num ++;
												m_find_x = find_x + 1;
												m_find_y = find_y;
												i_block = 0;
												break;
											}
										}
										find_x = 0;
										if( ++ find_y >= 1 ) find_y = 0;
									}
									m_find_x = find_x;
									m_find_y = find_y;
									if( p == null ) continue;
									p.life = life + life_var;
									p.frame = -emit_time;
									p.init_pos = pos;
									// The angle is 3.490659 rad (200°) plus a random part scaled
									// by 2.44346 rad (140°).
									float th = m_rand.GetFloat( 2.44346f ) + 3.490659f /*90°+110°*/;
									p.pos.x = rymSinCos.Sin( th );
									// The start point lies on an ellipse with x radius 1 and y
									// radius 0.5.
									p.pos.y = rymSinCos.Cos( th ) * 0.5f;
									p.pos.z = 0f;
									float rot_f = m_rand.GetFloatSymmetry( Mathf.PI * 2f );
									rymUtil.QuaternionZXY( out p.rot , rot_f , 0f , 0f );
									// Every particle moves along local +x at 0.25 per frame,
									// before the life-based speed weighting in Update.
									p.speed = new Vector3( 1f , 0f , 0f );
									p.speed.x *= 0.25f;
									p.speed.y *= 0.25f;
									p.speed.z *= 0.25f;
									// Both axes share one random size of 0.4 ± 0.2, so the quad
									// stays square.
									p.scale_x = p.scale_y = 0.4f + m_rand.GetFloatSymmetry( 0.2f );
									// Bits 16 and 17 of unique later choose the UV mirroring.
									p.unique = m_rand.GetUIntMax();
									// w0 and w1 are the speed weights at birth and at death, and
									// Update blends between them.
									p.w0 = 1f + m_rand.GetFloatSymmetry( 0.5f );
									p.w1 = 0.1f + m_rand.GetFloatSymmetry( 0.1f );
								}
							}
						}
						m_emit_frame += 2f;
					}
				}
			}
			Update( elapsed_frame );
		}
		
		/// <summary>
		/// Ages live particles, frees those past their life and draws the rest; if elapsed_frame is
		/// 0 or less, particles are redrawn without aging or moving.
		/// </summary>
		private void Update( float elapsed_frame )
		{
			Vector3 offset , scale , tmp_pos , tmp_front , tmp_up;
			Quaternion trs_rot;
			rymMatrix3x3 trs_mat;
			bool is_scale = GetTRS( out offset , out trs_rot , out scale , out trs_mat , out tmp_pos , out tmp_front , out tmp_up );
			bool elapsed = elapsed_frame > 0f;
			Vector2 over_v2 = new Vector2( 0f , 0f ) , under_v2 = new Vector2( 1f , 1f );
			Vector2 uv2l , uv2r;
			uv2l = new Vector2();
			uv2r = new Vector2();
			Color col = m_plug.real_color;
			Color col_tmp;
			col_tmp = new Color();
			// Colour is written every frame because red and green change over each particle's
			// life.
			m_update_color = true;
			col_tmp.b = col.b;
			col_tmp.a = col.a;
			Quaternion rot;
			rot = new Quaternion();
			Vector3 vec_unit = new Vector3( 1f , 1f , 1f );
			Vector2[] all_uvs = m_uvs;
			Color[] all_cols = m_colors;
			foreach( var block in m_blocks )
			{
				if( block == null ) break;
				if( block.use_count > 0 )
				{
					int left_num = block.use_count;
					// Walks the slots from last to first and stops as soon as use_count live slots
					// have been handled.
					for( int i = ( 1 << 4 ) - 1 ; i >= 0 ; i -- )
					{
						Ptcl p = block.ptcls[i];
						if( p.frame != float.MaxValue )
						{
							int index_top = block.idx_top + ( i << 2 );
							float tf , life , ef;
							if( elapsed )
							{
								// A particle with a negative frame advances by its catch-up time
								// instead of elapsed_frame, and life holds the number of frames to
								// move it.
								if( p.frame >= 0f )
								{
									life = elapsed_frame;
									p.frame += life;
								}
								else
								{
									life = -p.frame;
									p.frame = life;
								}
								// An expired slot clears its four vertices and returns to the pool
								// by resetting frame to float.MaxValue.
								if( p.frame > p.life )
								{
									ClearVtx( index_top );
									p.frame = float.MaxValue;
									block.use_count --;
									m_active_num --;
									if( -- left_num == 0 ) break;
									continue;
								}
								ef = p.frame;
								tf = ef / p.life;
								{
									// rm = 1-(1-t)^2 eases out, and the step is scaled by a weight
									// moving from w0 toward w1; at t 0.5, rm is 0.75, so w0 1 and
									// w1 0.1 give a weight of 0.325.
									var rm = tf; rm = -rm * ( rm - 2f );
									life *= p.w0 + ( p.w1 - p.w0 ) * rm;
								}
								p.pos.x += p.speed.x * life;
								p.pos.y += p.speed.y * life;
								p.pos.z += p.speed.z * life;
							}
							else
							{
								ef = p.frame;
								tf = ef / p.life;
							}
							rot = p.rot;
							float s_x , s_y;
							{
								var rm = tf; rm = -rm * ( rm - 2f );
								// Size goes from 1.2 to 1.0 times the base scale along the same
								// ease-out curve.
								s_x = 1.2f + -0.2f * rm;
								s_y = 1.2f + -0.2f * rm;
							}
							vec_unit.x = p.scale_x * s_x;
							vec_unit.y = p.scale_y * s_y;
							{
								var rm = tf; rm = -rm * ( rm - 2f );
								// Red falls from 0.127202 to 0 and green from 0.502935 to 0.017613
								// of the plugin colour, while blue and alpha follow the plugin
								// colour unchanged.
								float tmp = 0.127202f + -0.127202f * rm;
								col_tmp.r = col.r * tmp;
								tmp = 0.502935f + -0.485322f * rm;
								col_tmp.g = col.g * tmp;
							}
							// Bits 16 and 17 of unique decide whether U and V run forward or
							// reversed, and the cell offsets below keep that choice.
							if( ( p.unique & ( 1u << 16 ) ) == 0 )
							{
								uv2l.x = under_v2.x;
								uv2r.x = over_v2.x;
							}
							else
							{
								uv2l.x = over_v2.x;
								uv2r.x = under_v2.x;
							}
							if( ( p.unique & ( 1u << 17 ) ) == 0 )
							{
								uv2l.y = under_v2.y;
								uv2r.y = over_v2.y;
							}
							else
							{
								uv2l.y = over_v2.y;
								uv2r.y = under_v2.y;
							}
							{
								// 4x4
								uint idx = (uint) ( 15.999f * tf );
								// The cell index is 15.999 times the life fraction, so tf 1 still
								// lands on cell 15; with bit 16 clear the U edges are swapped, so
								// cell 5 at (0.25, 0.5) gives left 0.5 and right 0.25.
								if( ( p.unique & ( 1u << 16 ) ) == 0 )
								{
									uv2l.x = uv2l.x - ( 1f - ms_uvs[ idx ].x ) + 0.25f;
									uv2r.x = uv2l.x - 0.25f;
								}
								else
								{
									uv2l.x = uv2l.x + ms_uvs[ idx ].x;
									uv2r.x = uv2l.x + 0.25f;
								}
								if( ( p.unique & ( 1u << 17 ) ) == 0 )
								{
									uv2l.y = uv2l.y - ( 1f - ms_uvs[ idx ].y ) + 0.25f;
									uv2r.y = uv2l.y - 0.25f;
								}
								else
								{
									uv2l.y = uv2l.y + ms_uvs[ idx ].y;
									uv2r.y = uv2l.y + 0.25f;
								}
							}
							Vector3 pos;
							if( is_scale )
							{
								pos.x = p.pos.x * scale.x;
								pos.y = p.pos.y * scale.y;
								pos.z = p.pos.z * scale.z;
							}
							else pos = p.pos;
							// The particle offset is scaled when GetTRS reports a scale, then
							// rotated into the transform's orientation.
							trs_mat.GetRotate( out pos , ref pos );
							pos.x += offset.x;
							pos.y += offset.y;
							pos.z += offset.z;
							Vector3 front , up;
							Rot2VecBB( out front , out up , ref rot );
							pos.x -= offset.x;
							pos.y -= offset.y;
							pos.z -= offset.z;
							float vsx = vec_unit.x * scale.x;
							float vsy = vec_unit.y * scale.y;
							// The billboard axes from Rot2VecBB are stretched to the particle's
							// width and height, and SetVtxPos builds the quad around pos from
							// them.
							front.x *= vsx; front.y *= vsx; front.z *= vsx;
							up.x *= vsy; up.y *= vsy; up.z *= vsy;
							SetVtxPos( index_top , ref pos , ref front , ref up );
							SetVtxUV( all_uvs , index_top , ref uv2l , ref uv2r );
							SetVtxColor( all_cols , index_top , ref col_tmp );
							// Ends the scan once every live particle in this block has been drawn.
							if( -- left_num == 0 ) break;
						}
					}
				}
			}
		}
	}
}
