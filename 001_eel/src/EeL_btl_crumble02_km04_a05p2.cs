/*
 * Sparks burst from a small sphere, fly outward, slow down and fall under gravity, and are drawn
 * as quads stretched along their motion and turned toward the camera. _Update only spawns sparks
 * and stores the elapsed time. CA later consumes that time, simulates, and appends quads to the
 * vertex, UV and color arrays of the sample in m_p2child_work, advancing its shared write index
 * m_child_pi. CSI sizes that mesh for num particles of four vertices each, using the root plug's
 * color, and CI creates fresh instances with a given particle life. Init must run before _Update
 * because it creates the single 16-slot block.
 */
using UnityEngine;

using rhyme;

namespace eel
{
	class EeL_btl_crumble02_km04_a05p2 : rymFXParticle2Base
	{
		/// <summary>
		/// Particle slot. frame is float.MaxValue while the slot is free and negative for an
		/// overdue age. prev_pos.x and move_dir.x hold float.MaxValue until a first position and a
		/// first motion direction are known.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;		//!<位置。
			public Vector3 init_pos;
			public float life;		//!<寿命。
			public Vector3 speed;	//!<オフセットを計算する際に使われる速度。
			public Vector3 prev_pos;
			public Vector3 move_dir;

			public float frame = float.MaxValue;
		}
		class Block
		{
			public int use_count;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block()
			{
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}

		Block[] m_blocks;
		/// <summary>
		/// Elapsed time saved by _Update for the next CA call.
		/// </summary>
		float	m_elapsed_frame;

		//!	コンストラクタ。
		public	EeL_btl_crumble02_km04_a05p2()
			:	base( 2 )	//!< 2  子オブジョジェクト数。
		{
			
		}
		//!	C.S.I.。
		override public void	CSI( int num )
		{
			m_max_ptcl_num	= 4;
			Vector2[]	uvs	= new Vector2[]
			{
				new Vector2( 0, 0 ),new Vector2( 1, 0 ),new Vector2( 0, 1 ),new Vector2( 1, 1 )
			};
			// Four vertices per particle for num particles; the UVs cover the full texture.
			InitMesh
			(
				num * 4,
				new Color( 1.0f, 1.0f, 1.0f, 1.0f ) * ( (rymFXObject)m_p2child_work.root ).m_plug.real_color,
				uvs
			);
		}
		//!	初期化。
		override public void	Init()
		{
			m_blocks	= new Block[ 1 ];
			for(int i = 0; i < 1; i++)
			{
				m_blocks[ i ]	= new Block();
			}
		}
		//!	更新。
		/*!
		 *	\param camera	カメラ。
		 */
		override public void	Update( Camera camera, float elapsed_frame )
		{
			_Update( elapsed_frame, m_fx_cur_frame, true );
		}

		//!	更新。
		protected void	_Update( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float	prog_frame	= cur_frame;
			// Emission runs until the child plug's end frame.
			bool	enable		= cur_frame <= m_p2child_plug.end;
			if( enable )
			{
				if( CanEmit() )
				{
					m_emit_frame	-= elapsed_frame;
					if( m_emit_frame <= 0 )
					{
						Vector3	init_pos	= m_p2child_plug.pos;
						while( m_emit_frame <= 0 )
						{
							float	cur_emit_frame_	= prog_frame;
							float	t	= cur_emit_frame_ / m_p2child_plug.end;
							// 8 ± 4 sparks per burst, each living 15 ± 5 frames.
							float	emi	= 8 + m_rand.GetFloatSymmetry( 4.0f );
							int	emit_num	= (int)( emi + 0.1f );
							if ( emit_num > 0 )
							{
								// Frames this burst is late. Sparks older than their life are
								// skipped; the rest start with that age stored as a negative
								// frame.
								float	base_roop_elapsed_frame	= -m_emit_frame;
								for(; emit_num > 0; --emit_num )
								{
									float	life	= 15 + m_rand.GetFloatSymmetry( 5.0f );
									float	roop_elapsed_frame	= base_roop_elapsed_frame;
									if( roop_elapsed_frame > life )
									{
										continue;
									}
									Ptcl	ptcl	= null;
									int	find_x	= m_find_x;
									int	find_y	= m_find_y;
									// Scans at most 16 slots from the saved cursor for a free one;
									// when all are taken the spark is dropped.
									int	rest	= 16;
									while( rest > 0 )
									{
										var	block	= m_blocks[ find_y ];
										while( find_x < 16 )
										{
											if( block.ptcls[ find_x ].frame == float.MaxValue )
											{
												ptcl	= block.ptcls[ find_x ];
												block.use_count++;
												m_active_num++;
												m_find_x	= find_x + 1;
												m_find_y	= find_y;
												rest	= 0;
												break;
											}
											find_x++;
											rest--;
										}
										find_x	= 0;
										if( ++find_y >= 1 )
										{
											find_y	= 0;
										}
									}
									m_find_x	= find_x;
									m_find_y	= find_y;
									if( ptcl == null )
									{
										continue;
									}
									ptcl.life	= life;
									ptcl.frame	= -roop_elapsed_frame;
									ptcl.init_pos	= init_pos;
									{
										float	sin, cos;
										// Picks a direction from an angle around the axis and an
										// angle l from it. The square root pulls l toward PI_2
										// from both sides, e.g. s = 0.25 gives 0.5·PI_2 and s =
										// -0.25 gives PI - 0.5·PI_2.
										rymSinCos.Get( m_rand.GetFloat( rymUtil.PI ), out sin, out cos );
										float	s	= m_rand.GetFloatSymmetry();
										float	l;
										if( s >= 0 )
										{
											l	= rymUtil.FastSqrt( s ) * rymUtil.PI_2;
										}
										else
										{
											l	= rymUtil.PI - rymUtil.FastSqrt( -s ) * rymUtil.PI_2;
										}
										float	s2, c2;
										rymSinCos.Get( l, out s2, out c2 );
										// Starts on a sphere of radius 0.05 and moves outward
										// along the same direction at speed 1 ± 0.8.
										ptcl.pos.x	= 0.05f * sin * s2;
										ptcl.pos.y	= 0.05f * cos * s2;
										ptcl.pos.z	= 0.05f * c2;
										ptcl.speed	= ptcl.pos;
										ptcl.speed.Normalize();
										float	vel	= 1.0f + m_rand.GetFloatSymmetry( 0.8f );
										ptcl.speed.x	= ptcl.speed.x * vel;
										ptcl.speed.y	= ptcl.speed.y * vel;
										ptcl.speed.z	= ptcl.speed.z * vel;
									}
									// Leaves the trail direction unknown until CA has seen the
									// spark at two positions.
									ptcl.prev_pos.x	= float.MaxValue;
									ptcl.move_dir.x	= float.MaxValue;
								}
							}

							// Fixed 30-frame interval; adding a positive constant makes the while
							// loop end.
							m_emit_frame	+= 30;
						}
					}
				}
			}
			// CA reads and clears this, so time advances once per Update even if CA runs more than
			// once.
			m_elapsed_frame	= elapsed_frame;
		}

		//!	CSI指定あり。
		override public void CA()
		{
			float	elapsed_frame	= m_elapsed_frame;
			m_elapsed_frame	= 0;
			Vector3 trans,base_pos,rscale;
			Quaternion rot;
			Vector3	scale,cam_x,cam_y,cam_z;
			rymMatrix3x3	mtx;
			// trans, base_pos, rot, rscale and mtx describe the root transform; the cam_* vectors
			// are scratch space for each particle.
			bool	rs_enable	= GetTRS_C(	out trans, out base_pos, out rot, out rscale, out mtx,out cam_x,out cam_y,out cam_z );
			bool	update_frame_flag	= elapsed_frame > 0;
			Color	color		= m_p2child_plug.color;
			Color	ptcl_color	= new Color();
			m_update_color	= true;

			ptcl_color.r	= color.r;
			ptcl_color.a	= color.a;
			scale	= new Vector3( 1, 1, 1 );

			// pi is the next free vertex in the shared sample arrays; it is written back at the
			// end so the next writer continues after these quads.
			var	s	= m_p2child_work.sample;
			int	pi	= s.m_child_pi;
			Vector2[]	uvs		= s.m_uvs;
			Color[]		colors	= s.m_colors;
			foreach( var b0 in m_blocks )
			{
				if( b0 == null )
				{
					break;
				}
				if( b0.use_count > 0 )
				{
					int	n	= b0.use_count;
					for( int j = 15 ; j >= 0 ; -- j )
					{
						var	ptcl	= b0.ptcls[ j ];
						if( ptcl.frame != float.MaxValue )
						{
							float	alpha;
							float	cur_frame;
							if( update_frame_flag )
							{
								float	ptcl_elapsed;
								if( ptcl.frame >= 0 )
								{
									ptcl_elapsed	= elapsed_frame;
									ptcl.frame	+= ptcl_elapsed;
								}
								else
								{
									ptcl_elapsed	= -ptcl.frame;
									ptcl.frame	= ptcl_elapsed;
								}
								// Expired sparks are freed at once and not drawn.
								if( ptcl.frame > ptcl.life )
								{
									ptcl.frame	= float.MaxValue;
									b0.use_count--;
									m_active_num--;
									if (--n == 0)
									{
										break;
									}
									continue;
								}
								cur_frame	= ptcl.frame;
								alpha	= cur_frame / ptcl.life;
								{
									float	w0;
									{
										float	t	= alpha;
										t	*= t;
										// Speed factor 0.1·(1 - alpha²) slows the spark to a stop
										// at the end of its life.
										w0	= 0.1f + -0.1f * t;
									}
									ptcl_elapsed	= w0 * ptcl_elapsed;
									ptcl.pos.x += ptcl.speed.x * ptcl_elapsed;
									ptcl.pos.y += ptcl.speed.y * ptcl_elapsed;
									ptcl.pos.z += ptcl.speed.z * ptcl_elapsed;
								}
							}
							else
							{
								cur_frame	= ptcl.frame;
								alpha	= cur_frame / ptcl.life;
							}
							{
								float	w0;
								float	w2;
								{
									float	t	= alpha;
									// In the first quarter, width weight falls 0.5→0.08 and height
									// rises 0.5→0.8. After that, with ease-out t(2 - t), width
									// goes to 0.02 and height to 0.1 by the end.
									if( t < 0.25f )
									{
										t *= 4.0f;
										w0	= 0.5f + -0.42f * t;
										w2	= 0.5f + 0.3f * t;
									}
									else
									{
										t = ( t - 0.25f ) * 1.333333333f;
										t	= -t * ( t - 2.0f );
										w0	= 0.08f + -0.06f * t;
										w2	= 0.8f + -0.7f * t;
									}
								}
								scale.x	= 0.5f * w0;
								scale.y	= 0.5f * w2;
							}
							{
								float g,b;
								{
									float	t	= alpha;
									// Green and blue fade linearly to 0 while red and alpha stay
									// at the plug color.
									g	= 0.502935f + -0.502935f * t;
									b	= 0.753425f + -0.753425f * t;
								}
								ptcl_color.g	= color.g * g;
								ptcl_color.b	= color.b * b;
							}
							if( rs_enable )
							{
								cam_z.x	= ptcl.pos.x * rscale.x;
								cam_z.y	= ptcl.pos.y * rscale.y;
								cam_z.z	= ptcl.pos.z * rscale.z;
							}
							else
							{
								cam_z	= ptcl.pos;
							}
							mtx.GetRotate( out cam_z, ref cam_z );
							cam_z.x	+= trans.x;
							cam_z.y	+= trans.y;
							cam_z.z	+= trans.z;
							//重力
							{
								// Gravity drop of 0.0015·frame·(frame+1)/2 below the straight
								// path, e.g. frame 10 gives 55·0.0015 = 0.0825.
								float	frame	= ptcl.frame;
								float	w	=  frame * 0.5f * ( frame + 1 );
								cam_z.y	+= w * -0.0015f;
							}

							{
								// The first sighting only records the position relative to trans;
								// no quad is drawn until a direction exists.
								if( ptcl.prev_pos.x == float.MaxValue )
								{
									ptcl.prev_pos	= cam_z - trans;
									if( --n == 0 )
									{
										break;
									}
								}
								else
								{
									cam_y.x	= cam_z.x - trans.x - ptcl.prev_pos.x;
									cam_y.y	= cam_z.y - trans.y - ptcl.prev_pos.y;
									cam_y.z	= cam_z.z - trans.z - ptcl.prev_pos.z;
									float	f	= cam_y.x * cam_y.x + cam_y.y * cam_y.y + cam_y.z * cam_y.z;
									// A move over 0.01 units (squared length above 1e-4) sets a
									// new direction and anchor. Smaller moves keep the old anchor
									// so motion accumulates, and they reuse the last direction or
									// skip drawing if there is none yet.
									if( f > 1.0E-4f )
									{
										f			= 1 / Mathf.Sqrt( f );
										cam_y.x	*= f;
										cam_y.y	*= f;
										cam_y.z	*= f;
										ptcl.move_dir	= cam_y;
										ptcl.prev_pos	= ( cam_z - trans );
									}
									else
									{
										if( ptcl.move_dir.x != float.MaxValue )
										{
											cam_y	= ptcl.move_dir;
										}
										else
										{
											if( --n == 0 )
											{
												break;
											}
											continue;
										}
									}
									// The side axis is perpendicular to both the motion and the
									// vector to the camera, so the stretched quad faces the
									// camera; a zero direction falls back to the camera's right
									// vector.
									if( ( cam_y.x == 0 )&&( cam_y.y == 0 )&&( cam_y.z == 0 ) )
									{
										cam_x	= _cam_right;
									}
									else
									{
										float	f0	= _cam_pos.x - cam_z.x;
										float	f1	= _cam_pos.y - cam_z.y;
										float	f2	= _cam_pos.z - cam_z.z;
										cam_x.x	= cam_y.y * f2 - f1 * cam_y.z;
										cam_x.y	= cam_y.z * f0 - f2 * cam_y.x;
										cam_x.z	= cam_y.x * f1 - f0 * cam_y.y;
										cam_x.Normalize();
									}
									// Position becomes relative to base_pos, then is pulled back
									// along the motion by 0.6 of the scaled height, so the quad
									// trails behind the spark.
									cam_z.x	-= base_pos.x;
									cam_z.y	-= base_pos.y;
									cam_z.z	-= base_pos.z;
									float	w0	= scale.x * rscale.x;
									float	w1	= scale.y * rscale.y;
									{
										float	f3	= -0.6f * w1;
										cam_z.x	+= cam_y.x * f3;
										cam_z.y	+= cam_y.y * f3;
										cam_z.z	+= cam_y.z * f3;
									}
									cam_x.x	*= w0;
									cam_x.y	*= w0;
									cam_x.z	*= w0;
									cam_y.x	*= w1;
									cam_y.y	*= w1;
									cam_y.z	*= w1;
									// Writes the quad at pi, then sets its color; pi advances by
									// four vertices only for sparks that are drawn.
									SetVtxPos_C( pi, ref cam_z, ref cam_x, ref cam_y,ref uvs,ref colors );
									rymFXParticle2Base.SetVtxColor(
										colors, pi,
										ref ptcl_color
									);

									pi	+=( 1 << 2 );
									if( --n == 0 )
									{
										break;
									}
								}
							}
						}
					}
				}
			}
			// Stores the advanced index so the next child drawing into this sample does not
			// overwrite these quads.
			s.m_child_pi	= pi;
		}



		//!	C.I.。
		/*!
		 *	@param	ptcl_life	寿命。
		 */
		override public rymFXObject	CI( float ptcl_life )
		{
			// Creates and initialises a new instance of this effect with the given particle life.
			return	P2ChildObject_Script_Instantiate_Init( new EeL_btl_crumble02_km04_a05p2(), ptcl_life );
		}
	}
}
