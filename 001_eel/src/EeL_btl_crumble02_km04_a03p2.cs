/*
 * Child streak particles created per parent particle through CI. While the current frame is within
 * the plug's end, E_I spawns a burst of 8±4 sparks every 30 frames. The sparks start on a tiny
 * sphere and fly outward. E_I only stores the elapsed time; CA later spends it. CA moves each
 * spark, slows it, drops it under gravity and stretches its quad along the direction of travel
 * toward the camera. The quads are written into the parent sample's shared vertex arrays from
 * root.m_child_pi onward, and the cursor is advanced afterwards so the next child continues after
 * them.
 */
using UnityEngine;
using System;

namespace eel
{
	internal class EeL_btl_crumble02_km04_a03p2 : rhyme.rymFXParticle2Base
	{
		public EeL_btl_crumble02_km04_a03p2() : base(2) {}

		public override void CSI( int num )
		{
			m_max_ptcl_num = 4;

			Vector2[] uvs = new Vector2[]
			{
				new Vector2(0,0),
				new Vector2(1,0),
				new Vector2(0,1),
				new Vector2(1,1),
			};

			// The mesh holds num quads, four vertices each, tinted by the root effect's plug
			// color.
			InitMesh( num*4, new Color( 1, 1, 1, 1 )*((rhyme.rymFXObject)m_p2child_work.root).m_plug.real_color, uvs );
		}

		public override void Init()
		{
			m_blocks = new Block[1];
			for( uint i = 0; i < 1; i++ )
			{
				m_blocks[i] = new Block();
			}
		}

		public override void Update( Camera camera, float elapsed_frame )
		{
			E_I( elapsed_frame, m_fx_cur_frame, true );
		}
		
		void E_I( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float frame = cur_frame;

			// Emission is keyed to the child plug's end frame, not to an enable check.
			bool enable = cur_frame <= m_p2child_plug.end;
			if( enable && CanEmit() )
			{
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 )
				{
					Vector3 pos = m_p2child_plug.pos;
					while( m_emit_frame <= 0 )
					{
						float pos_ratio = frame;
						float time_ratio = pos_ratio / m_p2child_plug.end;

						float num_f = 8f + m_rand.GetFloatSymmetry(4f);			// 出すパーティクルの数
						int num = (int)(num_f + 0.1f);
						if( num > 0 )
						{
							float offset = -m_emit_frame;
							for( ; num > 0; num-- )
							{
								float life = 15f + m_rand.GetFloatSymmetry(5f);		// パーティクルの寿命。10～20フレーム
								if( offset <= life )
								{
									Ptcl ptcl = null;
									int ptcl_x = m_find_x;
									int block_y = m_find_y;
									int rest = 16;
									while( rest > 0 )
									{
										Block block = m_blocks[block_y];
										for( ; ptcl_x < 16; ptcl_x++, rest-- )
										{
											if( block.ptcls[ptcl_x].frame == float.MaxValue )
											{
												ptcl = block.ptcls[ptcl_x];
												block.use_count++;
												m_active_num++;

												m_find_x = ptcl_x + 1;
												m_find_y = block_y;
												rest = 0;
												break;
											}
										}
										ptcl_x = 0;
										if( ++block_y >= m_blocks.Length )
										{
											block_y = 0;
										}
									}
									m_find_x = ptcl_x;
									m_find_y = block_y;

									if( ptcl != null )
									{
        								ptcl.life      = life;
										ptcl.frame     = -offset;
										ptcl.init_pos  = pos;

										float sin;
										float cos;
										// This is a random angle in [0, π] for the direction
										// around the Z axis.
										rhyme.rymSinCos.Get( m_rand.GetFloat( Mathf.PI ), out sin, out cos );

										// A signed random value is turned into an angle from Z
										// with a square-root bias. Non-negative values map into
										// [0, π/2], negative values into [π/2, π]. For example,
										// 0.25 gives π/4.
										float d2 = m_rand.GetFloatSymmetry();
										if( d2 >= 0 )	d2 = rhyme.rymUtil.FastSqrt( d2 ) * (Mathf.PI/2);
										else			d2 = (Mathf.PI) - rhyme.rymUtil.FastSqrt(-d2) * (Mathf.PI/2);
										float sin2, cos2;
										rhyme.rymSinCos.Get( d2, out sin2, out cos2 );

										ptcl.pos.x = 0.05f * sin * sin2;
										ptcl.pos.y = 0.05f * cos * sin2;
										ptcl.pos.z = 0.05f * cos2;

										// The speed points away from the center along the spawn
										// offset, and its magnitude is 1±0.8.
										ptcl.speed = ptcl.pos;
										ptcl.speed.Normalize();
										float s = 1 + m_rand.GetFloatSymmetry( 0.8f );
										ptcl.speed.x *= s;
										ptcl.speed.y *= s;
										ptcl.speed.z *= s;

										// MaxValue in x means "not yet known". CA uses this to
										// skip drawing until a direction of travel exists.
										ptcl.prev_pos.x = float.MaxValue;
										ptcl.move_dir.x = float.MaxValue;
									}
								}
							}
						}
						// Bursts come at a fixed 30-frame interval, with no random spread.
						m_emit_frame += 30f;
					}
				}
			}

			m_elapsed_frame = elapsed_frame;	// 親のフレームを使うので、いったん受け取る
		}

		public override void CA()
		{
			// The stored time is consumed and reset, so a second CA without an Update between them
			// advances nothing.
			float elapsed_frame = m_elapsed_frame;
			m_elapsed_frame = 0;

			// 座標
			Vector3 pos_base;
			Vector3 pos_root;
			Quaternion rot_base;
			Vector3 scale;
			rhyme.rymMatrix3x3 mat;
			Vector3 pos;
			Vector3 px;
			Vector3 cam_h;
			bool transform = GetTRS_C(
				out pos_base, out pos_root,
				out rot_base, out scale, out mat,
				out pos, out px, out cam_h
			);

			// スケール。等倍ならscaleXYZ == 1

			// 色
			Color plug_color = m_p2child_plug.color;

			bool forward = elapsed_frame > 0;
			Color color = new Color();
			m_update_color = true;
			color.r = plug_color.r;
			color.a = plug_color.a;
			Vector3 spx = new Vector3( 1, 1, 1 );
			rhyme.rymFXObject root = m_p2child_work.sample;	// sample = LP2E_○。m_fxとは別物
			// vi is the next free vertex in the shared buffer. Only particles that are drawn take
			// four vertices.
			int vi = root.m_child_pi;

			// LP2E_○
			Vector2[] uvs = root.m_uvs;
			Color[] colors = root.m_colors;

			foreach( Block block in m_blocks )
			{
				if( block == null ) break;
				if( block.use_count > 0 )
				{
					int count = block.use_count;
					for( int j = 15; j >= 0; j-- )
					{
						Ptcl ptcl = block.ptcls[j];
						if( ptcl.frame != float.MaxValue )
						{
							// 共通部分
							float life_ratio;
							float offset;
							if( forward )
							{
								if( ptcl.frame >= 0 )
								{
									offset = elapsed_frame;
									ptcl.frame += offset;
								}
								else
								{
									offset = -ptcl.frame;
									ptcl.frame = offset;
								}
								if( ptcl.frame > ptcl.life )
								{
									// A particle past its life is freed at once and draws nothing
									// this step.
									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									if( --count == 0 ) break;
									continue;
								}

								life_ratio = ptcl.frame;
								life_ratio /= ptcl.life;

								// 速度下げる
								float speed_rate = 0.1f + -0.1f * (life_ratio*life_ratio);
								offset *= speed_rate;

								// パーティクル位置計算
								ptcl.pos.x += ptcl.speed.x * offset;
								ptcl.pos.y += ptcl.speed.y * offset;
								ptcl.pos.z += ptcl.speed.z * offset;
							}
							else
							{
								life_ratio = ptcl.frame;
								life_ratio /= ptcl.life;
							}

							// スケール
							float scale_x;
							float scale_y;
							{
								float t;
								t = life_ratio;
								if( t < 0.25f )
								{
									t *= 4f;
									scale_x = 0.5f + -0.42f*t;
									scale_y = 0.5f +  0.30f*t;
								}
								else
								{
									// After the first quarter, t goes through an ease-out,
									// t*(2-t). Width goes from 0.08 to 0.02 and length from 0.8 to
									// 0.1; both are halved into spx.
									t = (t - 0.25f) * 1.333333f;
									t = -t*(t - 2);
									scale_x = 0.08f + -0.06f*t;
									scale_y = 0.80f + -0.70f*t;
								}
								spx.x = 0.5f * scale_x;
								spx.y = 0.5f * scale_y;
							}

							// 色
							float g;
							float b;
							{
								float t;
								t = life_ratio;
								g = 0.502935f + -0.502935f*t;
								b = 0.753425f + -0.753425f*t;
								color.g = plug_color.g * g;
								color.b = plug_color.b * b;
							}

							// 座標計算
							if( transform )
							{
								pos.x = ptcl.pos.x * scale.x;
								pos.y = ptcl.pos.y * scale.y;
								pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							mat.GetRotate( out pos, ref pos );
							pos.x += pos_base.x;
							pos.y += pos_base.y;
							pos.z += pos_base.z;
							float ox = ptcl.frame;
							// The sag grows with frame*(frame+1)/2. At frame 10 this is 55, which
							// gives a 0.0825 drop in Y.
							float oy = 0.5f * ox*(ox + 1);
							pos.y += oy * -0.0015f;

							// On the first step only the position is recorded. Without a previous
							// position no direction exists, so nothing is drawn.
							if( ptcl.prev_pos.x == float.MaxValue )
							{
								ptcl.prev_pos = pos - pos_base;
								if( --count == 0 ) break;
							}
							else
							{
								// 移動方向得る
								// 移動量が足りないと後ろ距離を取れない
								// 最初のフレームで移動してないときは、取れない
								cam_h.x = pos.x-pos_base.x - ptcl.prev_pos.x;
								cam_h.y = pos.y-pos_base.y - ptcl.prev_pos.y;
								cam_h.z = pos.z-pos_base.z - ptcl.prev_pos.z;
								float length = cam_h.x*cam_h.x + cam_h.y*cam_h.y + cam_h.z*cam_h.z;
								// prev_pos is updated only when the spark has moved more than
								// 0.01. Smaller steps add up until they pass that distance.
								if( length > 0.0001f )
								{
									length = 1 / Mathf.Sqrt( length );
									cam_h.x *= length;
									cam_h.y *= length;
									cam_h.z *= length;
									ptcl.move_dir = cam_h;
									ptcl.prev_pos = pos - pos_base;
								}
								else
								{
									if( ptcl.move_dir.x != float.MaxValue )
									{
										cam_h = ptcl.move_dir;
									}
									else
									{
										if( --count == 0 ) break;
										continue;
									}
								}
								if( cam_h.x == 0 && cam_h.y == 0 && cam_h.z == 0 )	// ベクトルなので、係数を使わない
								{
									px = rhyme.rymFXObject._cam_right;
								}
								else
								{
									float cd_x = rhyme.rymFXObject._cam_pos.x - pos.x;
									float cd_y = rhyme.rymFXObject._cam_pos.y - pos.y;
									float cd_z = rhyme.rymFXObject._cam_pos.z - pos.z;
									// px is the cross product of the travel direction and the
									// vector to the camera, normalized. This keeps the streak's
									// width facing the camera.
									px.x = cam_h.y*cd_z - cd_y*cam_h.z;
									px.y = cam_h.z*cd_x - cd_z*cam_h.x;
									px.z = cam_h.x*cd_y - cd_x*cam_h.y;
									px.Normalize();
								}

								pos.x -= pos_root.x;
								pos.y -= pos_root.y;
								pos.z -= pos_root.z;
								float scx = spx.x * scale.x;
								float scy = spx.y * scale.y;
								// The quad is shifted back along its direction by 0.6 of its
								// scaled length, so it trails behind the spark's position.
								float back = -0.6f * scy;
								pos.x += cam_h.x * back;
								pos.y += cam_h.y * back;
								pos.z += cam_h.z * back;
								px.x *= scx;
								px.y *= scx;
								px.z *= scx;
								cam_h.x *= scy;
								cam_h.y *= scy;
								cam_h.z *= scy;
								SetVtxPos_C( vi, ref pos, ref px, ref cam_h, ref uvs, ref colors );
								SetVtxColor( colors, vi, ref color );
								vi += 4;
								if( --count == 0 ) break;
							}
						}
					}
				}
			}

			// The advanced cursor is stored on the shared sample, so the next child's CA appends
			// after these quads.
			root.m_child_pi = vi;
		}

		public override rhyme.rymFXObject CI( float ptcl_life )
		{
			// Each call creates a fresh instance with the parent particle's lifetime.
			return P2ChildObject_Script_Instantiate_Init( new EeL_btl_crumble02_km04_a03p2(), ptcl_life );
		}

		//..............................................................
		#region Particle
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			/// <summary>
			/// These are kept relative to pos_base, so motion of the whole effect is not mistaken
			/// for spark movement.
			/// </summary>
			public Vector3 prev_pos;
			public Vector3 move_dir;

			public float frame = float.MaxValue;
		}
		#endregion

		//..............................................................
		#region Block
		class Block
		{
			public int use_count;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block()
			{
				for( int i = 0; i < 16; i++ )
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
		#endregion

		//--------------------------------------------------------------
		// メンバ変数
		private Block[] m_blocks;
		private float m_elapsed_frame;
	}
}
