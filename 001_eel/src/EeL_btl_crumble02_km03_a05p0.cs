/*
 * Emits one large camera-facing quad every two frames into a single block of sixteen slots,
 * scattering start points through a thin, tall spread around the emitter. _Emit finds a free slot
 * and seeds position, roll, direction and size. _Proc then ages each particle and slows it to a
 * stop over its life. It also shrinks the quad then regrows it, fades it in then out, and writes
 * it into the shared vertex, UV and colour arrays. A slot is free while its frame equals
 * float.MaxValue.
 */
using UnityEngine;

namespace eel
{
	internal class EeL_btl_crumble02_km03_a05p0:rhyme.rymFXParticle2Base
	{
	
		private class Ptcl
		{
			public float frame = float.MaxValue;
			public Vector3	pos;
			public Vector3	init_pos;
			public float	life;
			public Vector3	speed;
			public Quaternion	rot;
			public float	scale_x;
			public float	scale_y;
			public uint	unique;
		};

		private class	Block
		{
			public int		use_count;
			public int		idx_top;
			public Ptcl[]	ptcls = new Ptcl[16];
			public Block( int idx )
			{
				idx_top = idx;
				for( int i=0; i<16; i++ ){
					ptcls[i] = new Ptcl();
				}
			}
		}

		/// <summary>
		/// One block of sixteen slots, matching the 16 quads given to InitMesh.
		/// </summary>
		private Block[]	m_blocks = new Block[1];

		public EeL_btl_crumble02_km03_a05p0() : base( 0 ){}

		public override void Init()
		{
			m_max_ptcl_num = 15;
			
			Vector2[]	uv_work = new Vector2[4];
			base.InitMesh( 16 , new Color(0.502935f, 0.502935f, 0.491194f, 255/255.0f)*m_plug.real_color , uv_work );

			for( int i=0; i<1; i++ ){
				// With one block, idx_top is 0 and slot i uses vertices i*4 to i*4+3.
				m_blocks[i] = new Block( i*16*4 );
			}
		}

		public override void Update( Camera camera , float elapsed_frame )
		{
			_Emit( elapsed_frame , m_fx.GetCurFrame() , true );
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		//!  @brief	パーティクル発生.
		private void _Emit( float elapsed_frame , float cur_frame , bool enable_skip )
		{
			//  絶対時間
			float	local_frame = cur_frame - m_plug.start;
			//  emit処理をするか.
			bool is_emit_frame = m_plug.IsEnable( cur_frame );

			if( is_emit_frame && CanEmit() ){
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0.0f ){
					Vector3 world_pos = m_plug.transform.position;

					// One particle per two-frame step. A large elapsed_frame emits several, each
					// aged by how overdue its step is.
					for( ; m_emit_frame <= 0.0f; m_emit_frame += 2.0f ){
						//  エミッターの進捗 = パーティクルシステム全体の0〜1経過率
						float c = local_frame;
						float emission_rate = c / m_plug.frame_num;

						float age = -m_emit_frame;

						float life = 45.0f + m_rand.GetFloatSymmetry( 45.0f * (1.0f/3.0f) );

						// life is 45 plus or minus 15 frames; a particle older than that is never
						// spawned.
						if( age <= life ){
							Ptcl	ptcl = null;

							int	cx = m_find_x;
							int	cy = m_find_y;
							// The search covers all sixteen slots from the cursor; if none is
							// free, the step is skipped.
							int	rest = 1*16;
							while( rest > 0 ){
								Block block = m_blocks[cy];
								while( cx < 16 ){

									if( block.ptcls[cx].frame == float.MaxValue ){
										ptcl = block.ptcls[cx];
										block.use_count++;
										m_active_num++;
										m_find_x = cx+1;
										m_find_y = cy;
										rest = 0;
										break;
									}
									cx++;
									rest--;
								}
								cx = 0;
								if( ++cy >= 1 ){
									cy = 0;
								}
							}
							m_find_x = cx;
							m_find_y = cy;
							if( ptcl == null ){
								continue;
							}
							ptcl.life = life;

							// A negative frame tells _Proc to advance the particle by this age on
							// its first update.
							ptcl.frame = -age;
							ptcl.init_pos = world_pos;
							const float M_PI = Mathf.PI;
							{
								Vector2	ptcl_pos_xy;
								// x and y come from a random angle and a square-rooted random
								// radius r, stretched to 0.1 across and 1.25 tall.
								float v = m_rand.GetFloat( M_PI);
								rhyme.rymSinCos.Get( v , out ptcl_pos_xy.x , out ptcl_pos_xy.y );
								float r = rhyme.rymUtil.FastSqrt( m_rand.GetFloat() );
								ptcl.pos.x = 0.1f * r * ptcl_pos_xy.x;
								ptcl.pos.y = 1.25f * r * ptcl_pos_xy.y;
								r *= (0.5f*M_PI);
								float	rsin;
								float	rcos;
								rhyme.rymSinCos.Get( r , out rsin , out rcos );
								// z takes its sign from a symmetric random u, with size 1 - u*u
								// times the square root of rcos; u = 0.5 gives 0.75 of that
								// factor.
								r = m_rand.GetFloatSymmetry();
								if( r >= 0 ){
									r = 1-r*r;
								}else{
									r = -1+r*r;
								}
								ptcl.pos.z = r * rhyme.rymUtil.FastSqrt(rcos);
							}
							{   //   Ptclの初期化rot
								//  初期のPtclの向きをランダムで扱う    --  decided(2014/08/04)
								float	sr = 0.5f*M_PI + m_rand.GetFloatSymmetry( 1.5f*M_PI );

								rhyme.rymUtil.QuaternionZXY( out ptcl.rot , sr , 0,0 );
							}

							//	ポジションから速度を計算.
							ptcl.speed = ptcl.pos;
							// The direction is the start offset normalized, so particles head away
							// from the centre, then tilted randomly on each axis.
							ptcl.speed.Normalize();
							rhyme.rymUtil.RotateZXY( ref ptcl.speed
									, m_rand.GetFloatSymmetry( 0.523599f )
									, m_rand.GetFloatSymmetry( 0.523599f )
									, m_rand.GetFloatSymmetry( 0.523599f ) );

							// One random value feeds both axes, so quads stay square at 2 plus or
							// minus 0.5.
							float	scale_rand = m_rand.GetFloatSymmetry( 0.5f );
							float	scalex = (2.0f + scale_rand );
							float	scaley = (2.0f + scale_rand );
							ptcl.scale_x = scalex;
							ptcl.scale_y = scaley;

							// Bits 16 and 17 of unique later choose UV mirroring.
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				}
			}

			_Proc( elapsed_frame );
		}


		//!  @brief	パーティクル更新.
		private void _Proc( float elapsed_frame )
		{
			Vector3	parent_pos , parent_scale , local_pos , local_x , local_y;
			Quaternion	parent_rot;
			rhyme.rymMatrix3x3	parent_mat;
			bool	is_work = base.GetTRS( out parent_pos , out parent_rot , out parent_scale
					, out parent_mat , out local_pos,out local_x,out local_y );
			bool	is_update_frame = (elapsed_frame > 0.0f);

			Vector2	one_pos = new Vector2( 0.0f , 0.0f );
			Vector2	zero_pos = new Vector2( 1.0f , 1.0f );
			Vector2	uv0 = new Vector2();
			Vector2	uv1 = new Vector2();
			{
				//	色はかけているのでTRUEのままにしておく.
				Color	col = m_plug.real_color;
				Color	col_work = new Color();
				// Setting m_update_color makes enable_col true, so each particle's colour and
				// alpha reach the vertex colours every update.
				m_update_color = true;

				// Red and green use 0.502935 and blue 0.491194, as in Init's mesh colour; alpha is
				// set per particle below.
				col_work.r = col.r*0.502935f;
				col_work.g = col.g*0.502935f;
				col_work.b = col.b*0.491194f;
				bool	enable_col = (m_plug.update_color || m_update_color);
				Quaternion	qwork;
				Vector3	scale = new Vector3(1.0f,1.0f,1.0f);
				Vector2[]	uvs = m_uvs;
				Color[]		colors = m_colors;

				foreach( var block in m_blocks ){
					if( block == null ){
						break;
					}
					if( block.use_count <= 0 ){
						continue;
					}
					// ref_count counts the live particles left to visit, so the loop can stop once
					// all are handled.
					int	ref_count = block.use_count;
					for( int i=15; i>=0; i-- ){
						var ptcl = block.ptcls[i];
						
						if( ptcl.frame == float.MaxValue ){
							continue;
						}
						
						int idx = block.idx_top + (i<<2);

						float	elapsed;
						float	frame;
						
						// パーティクルの移動
						if( is_update_frame ){
							// A pending particle advances once by its saved age instead of
							// elapsed_frame.
							if( ptcl.frame >= 0 ){
								elapsed = elapsed_frame;
								ptcl.frame += elapsed;
							}else{
								elapsed = -ptcl.frame;
								ptcl.frame = elapsed;
							}

							// An expired particle clears its quad, frees its slot and lowers both
							// counters.
							if( ptcl.frame > ptcl.life ){
								base.ClearVtx( idx );
								ptcl.frame = float.MaxValue;
								block.use_count--;
								m_active_num--;
								if( --ref_count == 0 ){
									break;
								}
								continue;
							}
							frame = ptcl.frame;
							float	add_rate = frame / ptcl.life;

							float	inertia;
							{
								float	a = add_rate;
								a = -a*(a-2);
								inertia = 0.04f + -0.04f*a;
							}


							elapsed *= inertia;
							ptcl.pos.x += ptcl.speed.x * elapsed;
							ptcl.pos.y += ptcl.speed.y * elapsed;
							ptcl.pos.z += ptcl.speed.z * elapsed;
						}else{
							//	frameはゼロ or マイナス.
							frame = ptcl.frame;
						}

						qwork = ptcl.rot;
						{
							//	大きさを変化させる.
							float	local_size_x;
							float	local_size_y;
							float	local_size;
							float	add_rate = frame / ptcl.life;
							// Size drops from 1 to 0.5 over the first 10% of life, then climbs
							// back to 1. At 55% it is 0.5 + 0.5*0.5 = 0.75.
							const float start = 0.1f;
							local_size = add_rate;
							if( local_size < start ){
								local_size *= (1.0f/start);
								local_size_x = 1.0f + -0.5f*local_size;
								local_size_y = 1.0f + -0.5f*local_size;
							}else{
								local_size -= start;
								local_size *= (1.0f/(1-start));
								local_size_x = 0.5f + 0.5f*local_size;
								local_size_y = 0.5f + 0.5f*local_size;
							}

							scale.x = ptcl.scale_x * local_size_x;
							scale.y = ptcl.scale_y * local_size_y;

						}

						{
							//	アルファを変化させる.
							float	local_alpha;
							float	add_rate = frame / ptcl.life;
							// Alpha rises from 0 to 1 over the first 20% of life, then falls to 0.
							// At 60% it is 1 - 0.4/0.8 = 0.5.
							const float end = 0.2f;
							local_alpha = add_rate;
							if( local_alpha < end ){
								local_alpha *= (1.0f/end);
							}else{
								local_alpha -= end;
								local_alpha *= (1.0f/(1.0f-end));
								local_alpha = 1.0f-local_alpha;
							}
							col_work.a = col.a*local_alpha;


						}

						// Bit 16 of unique swaps the U corners and bit 17 swaps the V corners;
						// one_pos is (0,0) and zero_pos is (1,1).
						if( (ptcl.unique & 0x00010000) == 0 ){
							uv0.x = zero_pos.x;
							uv1.x = one_pos.x;
						}else{
							uv0.x = one_pos.x;
							uv1.x = zero_pos.x;
						}
						if( (ptcl.unique & 0x00020000) == 0 ){
							uv0.y = zero_pos.y;
							uv1.y = one_pos.y;
						}else{
							uv0.y = one_pos.y;
							uv1.y = zero_pos.y;
						}

						Vector3	poss;

						//	ポジションに親のTRS行列を反映.
						if( is_work ) {
							poss.x = ptcl.pos.x * parent_scale.x;
							poss.y = ptcl.pos.y * parent_scale.y;
							poss.z = ptcl.pos.z * parent_scale.z;
						}else{
							poss = ptcl.pos;
						}

						// The offset, scaled by parent_scale when is_work is set, is rotated by
						// parent_mat.
						parent_mat.GetRotate( out poss , ref poss );


						poss.x += parent_pos.x;
						poss.y += parent_pos.y;
						poss.z += parent_pos.z;

						Vector3	vec2,vec3;

						
						// ビルボード行列の取得
						base.Rot2VecBB( out vec2 , out vec3 , ref qwork );


						// Adding then removing parent_pos leaves the vertex relative to the parent
						// position.
						poss.x -= parent_pos.x;
						poss.y -= parent_pos.y;
						poss.z -= parent_pos.z;

						// Billboard axes are scaled by particle size and parent x/y scale to set
						// the quad's width and height.
						float	scaleX = scale.x * parent_scale.x;
						float	scaleY = scale.y * parent_scale.y;
						vec2.x = vec2.x * scaleX;
						vec2.y = vec2.y * scaleX;
						vec2.z = vec2.z * scaleX;
						vec3.x = vec3.x * scaleY;
						vec3.y = vec3.y * scaleY;
						vec3.z = vec3.z * scaleY;

						base.SetVtxPos( idx , ref poss , ref vec2 , ref vec3 );

						rhyme.rymFXParticle2Base.SetVtxUV( uvs , idx , ref uv0 , ref uv1 );
						if( enable_col ){
							rhyme.rymFXParticle2Base.SetVtxColor( colors , idx , ref col_work );
						}else{
							rhyme.rymFXParticle2Base.SetVtxAlpha( colors , idx , ref col_work );
						}


						// Stop once every live particle in the block has been visited.
						if( --ref_count == 0 ){
							break;
						}
					}
				}
			}
		}

	}
}
