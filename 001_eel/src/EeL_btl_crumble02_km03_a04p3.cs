/*
 * Runs a pool of camera-facing quads that burst outward from the emitter, drift along a launch
 * vector and drop under a steady pull, shrinking as they age. Init sizes the mesh and lays out six
 * blocks of sixteen slots. Each Update calls _Emit, which spawns batches on a two-frame clock and
 * then calls _Proc. _Proc ages, moves and writes every live particle into the shared vertex, UV
 * and colour arrays.
 */
using UnityEngine;

namespace eel
{
	internal class EeL_btl_crumble02_km03_a04p3:rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// One slot. frame is float.MaxValue while the slot is free, negative while it waits for
		/// its first update, and otherwise the particle's age in frames.
		/// </summary>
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
			public uint		unique;
			public Vector3	fv0;
			public Vector3	fv1;
		};

		/// <summary>
		/// Sixteen slots. idx_top is the group's first vertex, with four vertices per slot.
		/// use_count lets _Proc skip empty groups and stop early.
		/// </summary>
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
		/// Six blocks of sixteen give 96 slots, matching the 96 quads passed to InitMesh.
		/// </summary>
		private Block[]	m_blocks = new Block[6];
		
		public EeL_btl_crumble02_km03_a04p3() : base( 3 ){}

		public override void Init()
		{
			m_max_ptcl_num = 90*1;
			
			Vector2[]	uv_work = new Vector2[4];
			base.InitMesh( 96*1 , new Color(0.502935f, 0.502935f, 0.502935f, 255/255.0f)*m_plug.real_color , uv_work );

			for( int i=0; i<6; i++ ){
				// Block i starts at vertex i*64, so block 2 owns vertices 128 to 191.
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
				// m_emit_frame counts down to the next batch; a large elapsed_frame can leave
				// several batches due at once.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0.0f ){
					Vector3 world_pos = m_plug.transform.position;

					Quaternion world_rot = m_plug.transform.rotation;
					rhyme.rymMatrix3x3 world_mat;
					world_mat = new rhyme.rymMatrix3x3();
					world_mat.FromQuaternion( ref world_rot );

					Vector3	scale = m_plug.transform.lossyScale;
					// A unit lossy scale is flagged by setting scale.x to float.MaxValue, which
					// skips the scaling of fv0 and fv1 below.
					if( Mathf.Abs(1.0f-scale.x) < 1e-6f && Mathf.Abs(1.0f-scale.y) < 1e-6f && Mathf.Abs(1.0f-scale.z) < 1e-6f ){
						scale.x = float.MaxValue;
					}

					// Each pass emits up to six particles and adds two frames. From 0 with elapsed
					// 5, the passes run at -5, -3 and -1, spawning batches aged 5, 3 and 1 before
					// the counter stops at 1.
					while( m_emit_frame <= 0.0f ){
						//  エミッターの進捗 = パーティクルシステム全体の0〜1経過率
						float c = local_frame;
						float emission_rate = c / m_plug.frame_num;
						int emit_rest = 6;

						float age = -m_emit_frame;

						for (; emit_rest > 0; --emit_rest)
						{
							float life = 45.0f + m_rand.GetFloatSymmetry( 45.0f * (1.0f/3.0f) );

							// life is 45 plus or minus 15 frames; a particle already older than
							// its life is not spawned.
							if( age <= life ){
								Ptcl	ptcl = null;

								// Scans all 96 slots from the saved cursor, wrapping from block 5
								// to block 0. If none is free, ptcl stays null and the particle is
								// skipped.
								int	cx = m_find_x;
								int	cy = m_find_y;
								int	rest = 6*16;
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
									if( ++cy >= 6 ){
										cy = 0;
									}
								}
								m_find_x = cx;
								m_find_y = cy;
								if( ptcl == null ){
									continue;
								}
								ptcl.life = life;

								// A negative frame makes _Proc advance the particle by this age on
								// its next update, catching it up.
								ptcl.frame = -age;
								ptcl.init_pos = world_pos;

								// fv0 and fv1 are per-frame drift and pull, turned into world
								// space by the emitter rotation at spawn and scaled unless the
								// scale is unit.
								world_mat.GetRotate( out ptcl.fv0 , 0,0.04f,-0.04f );
								if( scale.x != float.MaxValue ){
									ptcl.fv0.x *= scale.x;
									ptcl.fv0.y *= scale.y;
									ptcl.fv0.z *= scale.z;
								}
								//	重力
								world_mat.GetRotate( out ptcl.fv1 , 0,-0.002f,0 );
								if( scale.x != float.MaxValue ){
									ptcl.fv1.x *= scale.x;
									ptcl.fv1.y *= scale.y;
									ptcl.fv1.z *= scale.z;
								}
								
								// Start offsets lie in a flat 2 by 0.5 rectangle at z = 0.
								ptcl.pos.x = m_rand.GetFloatSymmetry( 1.0f );
								ptcl.pos.y = m_rand.GetFloatSymmetry( 0.25f );
								ptcl.pos.z = 0;

								float	angle = m_rand.GetFloatSymmetry( 6.2831853f );
								rhyme.rymUtil.QuaternionZXY( out ptcl.rot , angle , 0,0 );

								//	ポジションから速度を計算.
								ptcl.speed = ptcl.pos;
								// The direction comes from the start offset, so particles head
								// away from the centre. Each axis is then tilted by up to plus or
								// minus 0.523599 rad.
								ptcl.speed.Normalize();

								rhyme.rymUtil.RotateZXY( ref ptcl.speed
										, m_rand.GetFloatSymmetry( 0.523599f )
										, m_rand.GetFloatSymmetry( 0.523599f )
										, m_rand.GetFloatSymmetry( 0.523599f ) );

								float	scalex = (0.2f + m_rand.GetFloatSymmetry( 0.125f ) );
								float	scaley = (0.2f + m_rand.GetFloatSymmetry( 0.125f ) );
								ptcl.scale_x = scalex;
								ptcl.scale_y = scaley;

								// Bits of unique later pick the UV mirroring in _Proc.
								ptcl.unique = m_rand.GetUIntMax();
							}
						}
					
						m_emit_frame += 2.0f;
					}
				}
			}

			// _Proc runs on every update, even when nothing was emitted, so live particles keep
			// moving.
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
			// With zero or negative elapsed time nothing ages or moves, but vertices are still
			// rebuilt.
			bool	is_update_frame = (elapsed_frame > 0.0f);

			// one_pos holds (0,0) and zero_pos holds (1,1); together they supply the UV corners.
			Vector2	one_pos = new Vector2( 0.0f , 0.0f );
			Vector2	zero_pos = new Vector2( 1.0f , 1.0f );
			Vector2	uv0 = new Vector2();
			Vector2	uv1 = new Vector2();
			{
				Color	col = new Color(
						m_plug.real_color.r*0.502935f,
						m_plug.real_color.g*0.502935f,
						m_plug.real_color.b*0.502935f,
						m_plug.real_color.a );
				bool	enable_col = (m_plug.update_color || m_update_color);
				Quaternion	qwork;
				Vector3	scale = new Vector3(1.0f,1.0f,1.0f);
				Vector2[]	uvs = m_uvs;
				Color[]		colors = m_colors;

				// Init fills blocks in order, so a null entry means no block follows it.
				foreach( var block in m_blocks ){
					if( block == null ){
						break;
					}
					if( block.use_count <= 0 ){
						continue;
					}
					// ref_count counts the live particles still to visit; when it reaches zero,
					// the block loop ends early.
					int	ref_count = block.use_count;
					for( int i=15; i>=0; i-- ){
						var ptcl = block.ptcls[i];
						
						if( ptcl.frame == float.MaxValue ){
							continue;
						}
						
						// Four vertices per particle: slot 3 of block 2 maps to 128 + 12 = 140.
						int idx = block.idx_top + (i<<2);

						float	elapsed;
						float	frame;
						

						// パーティクルの移動
						if( is_update_frame ){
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

							// Offsets move 0.04 units per frame along the unit speed direction.
							elapsed *= 0.04f;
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
							// Size falls with the square of the life fraction: 1 at birth, 0.8 at
							// half life, 0.2 at the end.
							float	add_rate = frame / ptcl.life;
							add_rate *= add_rate;
							local_size_x = 1.0f + -0.8f*add_rate;
							local_size_y = 1.0f + -0.8f*add_rate;

							scale.x = ptcl.scale_x * local_size_x;
							scale.y = ptcl.scale_y * local_size_y;
						}
						

						// Bit 16 of unique swaps the U corners and bit 17 swaps the V corners,
						// giving four orientations.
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

						parent_mat.GetRotate( out poss , ref poss );


						poss.x += parent_pos.x;
						poss.y += parent_pos.y;
						poss.z += parent_pos.z;

						//	不安定要素軽減.
						float	local_time = frame;
						// Drift grows linearly with frame. The pull uses frame*(frame+1)/2, so at
						// frame 4 it adds 10 times fv1.
						poss.x += local_time * ptcl.fv0.x;
						poss.y += local_time * ptcl.fv0.y;
						poss.z += local_time * ptcl.fv0.z;
						local_time *= (local_time+1)*0.5f;
						poss.x += local_time * ptcl.fv1.x;
						poss.y += local_time * ptcl.fv1.y;
						poss.z += local_time * ptcl.fv1.z;

						Vector3	vec2,vec3;

						// ビルボード行列の取得
						base.Rot2VecBB( out vec2 , out vec3 , ref qwork );
						// parent_pos is removed after being added, so the vertex stays relative to
						// the parent position while keeping drift and pull.
						poss.x -= parent_pos.x;
						poss.y -= parent_pos.y;
						poss.z -= parent_pos.z;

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
						// Colour is rewritten only when the plugin or this system requests it.
						if( enable_col ){
							rhyme.rymFXParticle2Base.SetVtxColor( colors , idx , ref col );
						}

						if( --ref_count == 0 ){
							break;
						}
					}
				}
			}
		}

	}
}
