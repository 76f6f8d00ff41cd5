/*
 * Defines a scripted effect and the first of its particle layers. EeL_btl_aura_01 loads its setup
 * from an embedded encoded string and creates layer objects by index. EeL_btl_aura_01p0 spawns
 * bursts of four particles on a sphere of radius 0.75 around the plugin transform, then sends them
 * outward while they slow down and rise. Each particle is drawn as a quad stretched along its
 * motion and turned toward the camera, with a looping 4x4 atlas animation and a fixed random
 * texture rotation. Each particle keeps the transform pose captured when it was emitted, so live
 * particles do not follow later transform movement.
 */
using UnityEngine;
using rhyme;
using eel;

namespace eel
{
	[AddComponentMenu( "EeL/EeL_btl_aura_01" )]
	public class EeL_btl_aura_01 : rhyme.rymFXScript
	{
		/// <summary>
		/// Setup data passed to _init by IS.
		/// </summary>
		private static string B =
			"BAMAAzIAAzQAAzEAAjMAAjVjMgCBAjUAB2VmX2ZpcmVfYQAHZWZfbGluZV9kAAdlZl9zb25pY19jAAdlZl9mbGFyZV9hAB4AAAAeAAAAHgAAAAIAAAAAAACAAACAPwAAAIAAAKBADgAAAP////8AAAAAAAABABAnBAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAOAuAgCoLwAAAAAAAKgvAQAAAAAAFk4AABAnAAAAAAA/AACAPwAAAAAAAAAA4C4BAKgvAgAAAAAAFk4AABAnAQAAAAAAAACAPwAAAAACAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAP+AuAQCoLwMAAAAAABZOAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAADIMgEALDMAAAAAAAABAAAAFk4AABZOAACwTwEAAAAAAAEAAAAAAAAAAAAAPwAAAAAAAAAADAAGAHNlXzg0MgAAMHUAAA==";
		
		protected override void IS()
		{
			_init( B );
		}
		
		/// <summary>
		/// Layer factory: indices 0 to 3 map to the four layer classes, and any other index yields
		/// null.
		/// </summary>
		protected override rhyme.rymFXObject O( int i , object[] o )
		{
			switch( i )
			{
				case( 0 ):
					return( new EeL_btl_aura_01p0() );
				case( 1 ):
					return( new EeL_btl_aura_01p1() );
				case( 2 ):
					return( new EeL_btl_aura_01p2() );
				case( 3 ):
					return( new EeL_btl_aura_01p3() );
			}
			return( null );
		}
		
		public override uint GetStamp()
		{
			return( 2014071712u );
		}
		
		public override string GetName()
		{
			return( "EeL_btl_aura_01" );
		}
	}
	
	internal class EeL_btl_aura_01p0 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// Pooled particle. A frame of float.MaxValue marks a free slot, and prev_pos.x or
		/// move_dir.x equal to float.MaxValue means that value is not known yet.
		/// </summary>
		private class Ptcl
		{
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public rhyme.rymMatrix3x3 init_rot;
			public float life;
			public Vector3 speed;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public Vector3 prev_pos;
			public Vector3 move_dir;
			public Vector3 fv0;
			public float w0;
		}
		
		/// <summary>
		/// Sixteen slots drawn from vertex idx_top onward, four vertices each; use_count bounds the
		/// update scan.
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
		
		private Block[] m_blocks = new Block[2];
		
		public EeL_btl_aura_01p0() : base( 0 ) { }
		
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
			m_max_ptcl_num = 32u;
			Vector2[] uv4s = new Vector2 [] { new Vector2() , new Vector2() , new Vector2() , new Vector2() };
			InitMesh( 32 , new Color( 0.252446f , 0.502935f , 1f , 1f ) * m_plug.real_color , uv4s );
			// Two blocks at vertices 0 and 64 give 32 slots, matching m_max_ptcl_num.
			for( int i = 0 ; i < 2 ; i ++ ) m_blocks[i] = new Block( i * ( 1 << 6 ) );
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
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0f )
				{
					var pos = m_plug.transform.position;
					// The transform pose is sampled once per emission pass and copied into each
					// particle, so particles already emitted keep the pose they were born with.
					var rot = m_plug.transform.rotation;
					rymMatrix3x3 mat;
					mat = new rymMatrix3x3();
					mat.FromQuaternion( ref rot );
					var scale = m_plug.transform.lossyScale;
					const float EPSILON = 0.000001f;
					// A scale within 1e-6 of 1 on all axes is flagged by setting scale.x to
					// float.MaxValue, which skips scaling fv0 below.
					if( Mathf.Abs( 1f - scale.x ) < EPSILON
					&& Mathf.Abs( 1f - scale.y ) < EPSILON
					&& Mathf.Abs( 1f - scale.z ) < EPSILON ) scale.x = float.MaxValue;
					while( m_emit_frame <= 0f )
					{
						float cur = frame;
						float per = cur / m_plug.frame_num;
						int num = 4;
						float emit_time = -m_emit_frame;
						// Emission stops after twelve bursts of four, which is 48 requests for 32
						// slots; a request that finds no free slot is dropped.
						if( m_emit_count < 12 )
						{
							m_emit_count ++;
							for( ; num > 0 ; num -- )
							{
								const float life = 24f;
								float life_var = m_rand.GetFloatSymmetry( 8f );
								// Life is 24 ± 8 frames, and a particle whose catch-up time
								// already exceeds that is not emitted.
								if( emit_time <= ( life + life_var ) )
								{
									Ptcl p = null;
									int find_x = m_find_x;
									int find_y = m_find_y;
									for( int i_block = 32 ; i_block > 0 ; )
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
										if( ++ find_y >= 2 ) find_y = 0;
									}
									m_find_x = find_x;
									m_find_y = find_y;
									if( p == null ) continue;
									p.life = life + life_var;
									p.frame = -emit_time;
									p.init_pos = pos;
									p.init_rot = mat;
									// fv0 is a small push along the emitter's local +y in world
									// orientation, scaled by the transform unless the scale is
									// unit; Update applies it as an accumulated drift.
									p.init_rot.GetRotate( out p.fv0 , 0f , 0.001f , 0f );
									if( scale.x != float.MaxValue )
									{
										p.fv0.x *= scale.x;
										p.fv0.y *= scale.y;
										p.fv0.z *= scale.z;
									}
									float sin1 , cos1;
									rymSinCos.Get( m_rand.GetFloat( Mathf.PI * 2f ) , out sin1 , out cos1 );
									float yzl2 = m_rand.GetFloatSymmetry();
									float yzl;
									// Polar angle: a symmetric random value maps through a square
									// root into 0 to π/2 when positive, or π/2 to π when negative;
									// 0.25 gives π/4 and -0.25 gives 3π/4.
									if( yzl2 >= 0f ) yzl = rymUtil.FastSqrt( yzl2 ) * ( Mathf.PI / 2f );
									else yzl = Mathf.PI - rymUtil.FastSqrt( -yzl2 ) * ( Mathf.PI / 2f );
									float sin2 , cos2;
									rymSinCos.Get( yzl , out sin2 , out cos2 );
									{
										// Point on a sphere of radius 0.75, built from the azimuth
										// sin1/cos1 and the polar sin2/cos2.
										const float R = 0.75f;
										p.pos.x = R * sin1 * sin2;
										p.pos.y = R * cos1 * sin2;
										p.pos.z = R * cos2;
									}
									// Particles move straight outward from the centre at 0.04 ±
									// 0.02 per frame.
									p.speed = p.pos;
									p.speed.Normalize();
									float vel = 0.04f + m_rand.GetFloatSymmetry( 0.02f );
									p.speed.x *= vel;
									p.speed.y *= vel;
									p.speed.z *= vel;
									// Width 0.4 and height 0.8 share one random offset of up to
									// ±0.1, so the height always exceeds the width by 0.4.
									float scale_var = m_rand.GetFloatSymmetry( 0.1f );
									p.scale_x = 0.4f + scale_var;
									p.scale_y = 0.8f + scale_var;
									p.unique = m_rand.GetUIntMax();
									// w0 is a fixed random texture rotation in ±2π, used by
									// SetVtxUVRot.
									p.w0 = m_rand.GetFloatSymmetry( Mathf.PI * 2f );
									// Marks the motion direction as unknown until two positions
									// have been seen.
									p.prev_pos.x = float.MaxValue;
									p.move_dir.x = float.MaxValue;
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
		/// Ages, moves and draws each live particle as a quad stretched along its own world-space
		/// motion.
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
			// The colour is the plugin colour with red and green scaled down, and it is written
			// only when the plugin or this layer flags a colour update.
			Color col = new Color( m_plug.real_color.r * 0.252446f , m_plug.real_color.g * 0.502935f , m_plug.real_color.b , m_plug.real_color.a );
			bool is_update_color = m_plug.update_color || m_update_color;
			Vector3 vec_unit = new Vector3( 1f , 1f , 1f );
			Vector2[] all_uvs = m_uvs;
			Color[] all_cols = m_colors;
			foreach( var block in m_blocks )
			{
				if( block == null ) break;
				if( block.use_count > 0 )
				{
					int left_num = block.use_count;
					for( int i = ( 1 << 4 ) - 1 ; i >= 0 ; i -- )
					{
						Ptcl p = block.ptcls[i];
						if( p.frame != float.MaxValue )
						{
							int index_top = block.idx_top + ( i << 2 );
							float tf , life , ef;
							if( elapsed )
							{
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
									var rm = tf; rm *= rm;
									// Speed is damped by 1 - 0.9 t², so it falls to one tenth at
									// the end of life; t 0.5 gives 0.775.
									life *= 1f + -0.9f * rm;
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
							float s_x , s_y;
							{
								var rm = tf;
								// Size shrinks linearly from full to one tenth over the life.
								s_x = 1f + -0.9f * rm;
								s_y = 1f + -0.9f * rm;
							}
							vec_unit.x = p.scale_x * s_x;
							vec_unit.y = p.scale_y * s_y;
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
								float tf2 = p.frame * ( 1f / 16f );
								// The atlas animation loops every 16 frames whatever the life is;
								// frame 20 gives 1.25, which wraps to 0.25 and selects cell 3.
								if( tf2 > 1f ) tf2 %= 1f;
								uint idx = (uint) ( 15.999f * tf2 );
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
							// The offset is rotated by the particle's stored emission rotation and
							// added to its emission position.
							p.init_rot.GetRotate( out pos , ref pos );
							pos.x += p.init_pos.x;
							pos.y += p.init_pos.y;
							pos.z += p.init_pos.z;
							float dlt = p.frame;
							// For whole frames, frame*(frame+1)/2 is the sum 1+2+...+frame, so fv0
							// acts as a constant acceleration; at frame 4 the drift is 10 times
							// fv0.
							float dltsq = dlt * 0.5f * ( dlt + 1f );
							pos.x += dltsq * p.fv0.x;
							pos.y += dltsq * p.fv0.y;
							pos.z += dltsq * p.fv0.z;
							Vector3 vec3_tmp;
							// The first drawn update only records the position, and no vertices
							// are written for it.
							if( p.prev_pos.x == float.MaxValue )
							{
								p.prev_pos = pos;
								if( -- left_num == 0 ) break;
							}
							else
							{
								vec3_tmp.x = pos.x - p.prev_pos.x;
								vec3_tmp.y = pos.y - p.prev_pos.y;
								vec3_tmp.z = pos.z - p.prev_pos.z;
								float lensq = vec3_tmp.x * vec3_tmp.x + vec3_tmp.y * vec3_tmp.y + vec3_tmp.z * vec3_tmp.z;
								// A move longer than 0.01 sets a new direction; a shorter one
								// reuses the last direction, and with no direction yet the
								// particle is skipped this frame.
								if( lensq > 0.0001f )
								{
									lensq = 1f / Mathf.Sqrt( lensq );
									vec3_tmp.x *= lensq;
									vec3_tmp.y *= lensq;
									vec3_tmp.z *= lensq;
									p.move_dir = vec3_tmp;
									p.prev_pos = pos;
								}
								else if( p.move_dir.x != float.MaxValue ) vec3_tmp = p.move_dir;
								else
								{
									if( -- left_num == 0 ) break;
									continue;
								}
								Vector3 up;
								// up is the cross product of the motion direction and the vector
								// to the camera, so the quad's width faces the camera while its
								// length follows the motion; camera right is the fallback for a
								// zero direction.
								if( vec3_tmp.x == 0f && vec3_tmp.y == 0f && vec3_tmp.z == 0f ) up = _cam_right;
								else
								{
									float vx = _cam_pos.x - pos.x;
									float vy = _cam_pos.y - pos.y;
									float vz = _cam_pos.z - pos.z;
									up.x = vec3_tmp.y * vz - vy * vec3_tmp.z;
									up.y = vec3_tmp.z * vx - vz * vec3_tmp.x;
									up.z = vec3_tmp.x * vy - vx * vec3_tmp.y;
									up.Normalize();
								}
								pos.x -= offset.x;
								pos.y -= offset.y;
								pos.z -= offset.z;
								float vsx = vec_unit.x * scale.x;
								float vsy = vec_unit.y * scale.y;
								// The quad centre moves back along the motion by 0.6 of its scaled
								// length before the width and length axes are sized and written.
								float vz2 = -0.6f * vsy;
								pos.x += vec3_tmp.x * vz2;
								pos.y += vec3_tmp.y * vz2;
								pos.z += vec3_tmp.z * vz2;
								up.x *= vsx; up.y *= vsx; up.z *= vsx;
								vec3_tmp.x *= vsy; vec3_tmp.y *= vsy; vec3_tmp.z *= vsy;
								SetVtxPos( index_top , ref pos , ref up , ref vec3_tmp );
								float uvang = p.w0;
								// Texture coordinates are rotated by the particle's fixed angle,
								// -w0.
								SetVtxUVRot( all_uvs , index_top , -uvang , ref uv2l , ref uv2r );
								if( is_update_color ) SetVtxColor( all_cols , index_top , ref col );
								if( -- left_num == 0 ) break;
							}
						}
					}
				}
			}
		}
	}
}
