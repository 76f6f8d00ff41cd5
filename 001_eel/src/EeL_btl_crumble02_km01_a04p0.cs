/*
 * Drives a one-block pool of 16 billboard particles. While the plug is enabled, one particle
 * spawns every two frames on a flat random patch, drifts outward, is pushed by two
 * emitter-oriented offset vectors, and shrinks as it ages. Update calls E, which spawns particles
 * and then calls P, and then commits m_verts and m_uvs to m_mesh. E claims a free slot by scanning
 * from the m_find_x/m_find_y cursor. P ages each claimed slot, frees it once its frame passes its
 * life, and rewrites its four vertices. A slot is free while its frame is float.MaxValue;
 * use_count and m_active_num count the claimed slots.
 */
namespace eel {
	using rhyme;
	using UnityEngine;

	///////////////////////////////////////////////////////////////////////////////
	//
	// rotate
	//
	///////////////////////////////////////////////////////////////////////////////
	class EeL_btl_crumble02_km01_a04p0 : rymFXParticle2Base {
		public EeL_btl_crumble02_km01_a04p0() : base( 0 ) {}
		public override void Init() {
			m_max_ptcl_num = 15;

			const int vnum = 16;
			{
				var uvs = new Vector2[] {
					new Vector2( 0f, 0f ),
					new Vector2( 0f, 0f ),
					new Vector2( 0f, 0f ),
					new Vector2( 0f, 0f ),
				};
				// The starting tint is mid grey multiplied by the plug's real_color, and P
				// rebuilds the same product channel by channel on every call.
				base.InitMesh( vnum, new Color( 0.502935f, 0.502935f, 0.502935f, 1.000000f )*m_plug.real_color, uvs );
			}

			// Each Block covers 16 particles of 4 vertices each, so the next block's first vertex
			// index moves on by 64; with a single block only idx_top 0 is used.
			int total_idx = 0;
			for( int i  = 0; i < 1; i++ ) {
				m_blocks[ i ] = new Block( total_idx );
				total_idx += 16*4;
			}
		}

		public override void Update( Camera camera, float elapsed_frame ) {

			{
				// E has to run before the commit below, because it spawns particles and, through
				// P, rewrites the vertex and UV arrays being committed.
				this.E( elapsed_frame, m_fx.GetCurFrame(), true );
			}

			// 値だけ更新されていてコミットされていなかったら更新する
			{
				m_mesh.vertices = m_verts;
				m_mesh.uv       = m_uvs;
			}
		}

		void E( float elapsed_frame, float cur_frame, bool enable_skip ) {
			var frame = cur_frame - m_plug.start;
			var enable = m_plug.IsEnable( cur_frame );

			// 発生処理
			if( enable && CanEmit() ) {
				// m_emit_frame counts down by the elapsed frames, and the loop below adds 2 back
				// for each spawn.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0 ) {
					// あとからエミッタを移動しても、反映されるようにあえて毎回引く
					var e_pos = m_plug.transform.position;

					// ロ→ワ
					var e_rot = m_plug.transform.rotation;
					var e_mtx = new rymMatrix3x3();
					e_mtx.FromQuaternion( ref e_rot );

					var e_scale = m_plug.transform.lossyScale;
					// A lossy scale of 1 on all three axes, within 1e-6, is marked by setting
					// e_scale.x to float.MaxValue. The checks further down read that marker as
					// "leave fv0 and fv1 unscaled".
					if( Mathf.Abs( 1.000000f - e_scale.x ) < 0.000001f &&
						Mathf.Abs( 1.000000f - e_scale.y ) < 0.000001f &&
						Mathf.Abs( 1.000000f - e_scale.z ) < 0.000001f ) e_scale.x = float.MaxValue; // 無効化

					// One spawn per 2 frames of debt. Example: m_emit_frame at 0 with
					// elapsed_frame 5 drops to -5, spawns run at -5, -3 and -1, and it ends at 1.
					for( ; m_emit_frame <= 0; m_emit_frame += 2 ) {
						var this_frame = frame;
						var death_rate = this_frame/m_plug.frame_num;

						// B1・m_emit_fを負にして残りフレーム数とする
						var b1 = -m_emit_frame;

						// 発生時間は 45.000000±15.000000;
						var ptcl_frame = 45.000000f + m_rand.GetFloatSymmetry( 15.000000f );
						
						// 使用フレームになっている
						if( b1 <= ptcl_frame ) {
							// Starting at the cursor, the search walks at most 16 slots, wrapping
							// work_y back to 0 after the last block, and takes the first slot
							// whose frame is float.MaxValue. When every slot is busy, ptcl stays
							// null and this spawn is dropped by the continue below.
							Ptcl ptcl = null;
							int work_x = m_find_x;
							int work_y = m_find_y;
							int e = 16;
							while( e > 0 ) {
								Block block = m_blocks[ work_y ];
								while( work_x < 16 ) {
									if( block.ptcls[ work_x ].frame == float.MaxValue ) {
										ptcl = block.ptcls[ work_x ];
										block.use_count++;
										m_active_num++;
										m_find_x = work_x + 1;
										m_find_y = work_y;
										e = 0;
										break;
									}
									++work_x;
									--e;
								}
								work_x = 0;
								if( ++work_y >= ( 1 ) ) work_y = 0;
							}
							m_find_x = work_x;
							m_find_y = work_y;
							if( ptcl == null ) continue;

							ptcl.life  = ptcl_frame;
							// The negative frame records how many frames overdue the spawn is. On
							// its first P pass the particle takes frame = b1 and moves by b1
							// frames' worth, so spawns that fall inside one long step get
							// different ages.
							ptcl.frame = -b1;
							ptcl.init_pos = e_pos;

							// 速度ベクトルをそれぞれ変数にセットしておく。
							// スケール値が１だった場合も回す、回した結果が１じゃなくなる可能性があるので無条件で回す。
							e_mtx.GetRotate( out ptcl.fv0, 0.000000f, 0.040000f, -0.040000f ); // 加速
							// fv0 is the rotated (0, 0.04, -0.04) drift and is always turned into
							// the emitter's orientation; it is multiplied by the lossy scale only
							// when that scale is not 1.
							if( e_scale.x != float.MaxValue ) {
								ptcl.fv0.x *= e_scale.x;
								ptcl.fv0.y *= e_scale.y;
								ptcl.fv0.z *= e_scale.z;
							}

							// fv1 is the rotated (0, -0.002, 0) term that P weights by a growing
							// factor, giving a steady pull.
							e_mtx.GetRotate( out ptcl.fv1, 0.000000f, -0.002000f, 0.000000f ); // ダンパー
							if( e_scale.x != float.MaxValue ) {
								ptcl.fv1.x *= e_scale.x;
								ptcl.fv1.y *= e_scale.y;
								ptcl.fv1.z *= e_scale.z;
							}

							// 初期位置、それの原点が発生地点。
							ptcl.pos.x = m_rand.GetFloatSymmetry( 4.000000f );
							ptcl.pos.y = m_rand.GetFloatSymmetry( 0.800000f );
							ptcl.pos.z = 0.000000f;

							// 初期回転
							var rotz = m_rand.GetFloatSymmetry( Mathf.PI*2 );
							rymUtil.QuaternionZXY( out ptcl.rot, rotz, 0.000000f, 0.000000f );

							// 速度
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( 30f*Mathf.Deg2Rad ), m_rand.GetFloatSymmetry( 30f*Mathf.Deg2Rad ), m_rand.GetFloatSymmetry( 30f*Mathf.Deg2Rad ) );

							{
								// Width and height are drawn independently, each 0.25±0.125.
								var xxx1_0 = 0.250000f + m_rand.GetFloatSymmetry( 0.125000f );
								var xxx1_1 = 0.250000f + m_rand.GetFloatSymmetry( 0.125000f );

								ptcl.scale_x = xxx1_0;
								ptcl.scale_y = xxx1_1;
							}
							// Bits 16 and 17 of this random value decide in P whether the
							// particle's texture is mirrored in U and in V.
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				}
			}

			// 更新
			{
				this.P( elapsed_frame );
			}
		}
		void P( float elapsed_frame ) {

			Vector3 emit_pos;
			Vector3 emit_offset;
			Vector3 emit_scale;
			Vector3 rot_bb_dir;
			Vector3 rot_bb_up;
			Quaternion emit_rot;
			rymMatrix3x3	mtx;
			bool no_scale_rot;
			// GetTRS supplies this frame's emitter offset, scale and rotation matrix. Its return
			// value decides whether local positions are multiplied by emit_scale before rotating.
			no_scale_rot = GetTRS( out emit_offset, out emit_rot, out emit_scale, out mtx, out emit_pos, out rot_bb_dir, out rot_bb_up );

			// When elapsed_frame is zero or negative, particles are not aged, moved or freed; they
			// are only rewritten in their current state.
			var enable_frame = elapsed_frame > 0f;
			Vector2 uvu_left, uvu_right, uvu, uvs;

			uvu_left.x = 0.000000f;
			uvu_left.y = 0.000000f;

			uvu_right.x = 1.000000f;
			uvu_right.y = 1.000000f;

			Color color;
			Quaternion rot;
			Vector3 scale = new Vector3( 1, 1, 1 );
			Vector2[] ulvs = m_uvs;
			Color[] col = m_colors;

			color.r = m_plug.real_color.r * 0.502935f;
			color.g = m_plug.real_color.g * 0.502935f;
			color.b = m_plug.real_color.b * 0.502935f;
			color.a = m_plug.real_color.a;

			var update_color_vtx = m_plug.update_color | m_update_color;


			// Walking the blocks stops at the first null entry. count starts as the block's live
			// total and ends the slot scan once every live particle has been visited.
			foreach( var block in m_blocks ) {
				if( block == null ) break;

				if( block.use_count > 0 ) {
					var count = block.use_count;
					var vi = 16;
					while( --vi >= 0 ) {
						var ptcl = block.ptcls[ vi ];
						if( ptcl.frame == float.MaxValue ) continue;

						// Each slot owns four consecutive vertices, so slot 5 of the block with
						// idx_top 0 starts at vertex 20.
						var vidx = block.idx_top + ( vi << 2 );
						float rate;
						float frame;
						if( enable_frame ) {
							float add_frame;
							{
								if( ptcl.frame >= 0 ) {
									add_frame = elapsed_frame;
									ptcl.frame += add_frame;
								} else {
									add_frame = -ptcl.frame;
									ptcl.frame = add_frame;
								}
							}

							// Once age passes life, the quad is cleared and the slot is marked
							// free, so E can claim it again.
							if( ptcl.frame > ptcl.life ) {
								base.ClearVtx( vidx );
								ptcl.frame = float.MaxValue;
								block.use_count--;
								m_active_num--;
								if( --count == 0 ) break;
								continue;
							}

							{
								frame = ptcl.frame;
								rate  = frame/ptcl.life;
								// The outward move is a constant 0.04 units per elapsed frame
								// along speed.
								float spd = 0.040000f*add_frame;
								ptcl.pos.x += ptcl.speed.x*spd;
								ptcl.pos.y += ptcl.speed.y*spd;
								ptcl.pos.z += ptcl.speed.z*spd;
							}
						} else {
							frame = ptcl.frame;
							rate = frame/ptcl.life;
						}

						rot = ptcl.rot;
						{
							float scale_x, scale_y;
							var xxx = rate;
							// Size falls as 1 - 0.8·rate², for example 0.8 at half life and 0.2 at
							// death, times the particle's own width and height.
							xxx *= xxx;

							scale_x = 1.000000f + -0.800000f*xxx;
							scale_y = 1.000000f + -0.800000f*xxx;

							scale.x = ptcl.scale_x*scale_x;
							scale.y = ptcl.scale_y*scale_y;
						}
						if( (ptcl.unique & 0x00010000) == 0 ) {
							uvu.x = uvu_right.x;
							uvs.x = uvu_left.x;
						} else {
							uvu.x = uvu_left.x;
							uvs.x = uvu_right.x;
						}
						if( (ptcl.unique & 0x00020000) == 0 ) {
							uvu.y = uvu_right.y;
							uvs.y = uvu_left.y;
						} else {
							uvu.y = uvu_left.y;
							uvs.y = uvu_right.y;
						}
						if( no_scale_rot ) {
							emit_pos.x = ptcl.pos.x*emit_scale.x;
							emit_pos.y = ptcl.pos.y*emit_scale.y;
							emit_pos.z = ptcl.pos.z*emit_scale.z;
						} else {
							emit_pos = ptcl.pos;
						}
						// 角度計算
						mtx.GetRotate( out emit_pos, ref emit_pos );
						emit_pos.x += emit_offset.x;
						emit_pos.y += emit_offset.y;
						emit_pos.z += emit_offset.z;

						// 加速計算
						var sp = ptcl.frame;
						emit_pos.x += sp*ptcl.fv0.x;
						emit_pos.y += sp*ptcl.fv0.y;
						emit_pos.z += sp*ptcl.fv0.z;

						// ダンピング
						var xxx0 = ptcl.frame;
						// frame·(frame+1)/2 is the sum 1+2+…+frame, so fv1 builds up like a
						// constant per-frame acceleration; at frame 10 it is applied 55 times.
						var dam = xxx0*0.500000f*( xxx0 + 1f );
						emit_pos.x += dam*ptcl.fv1.x;
						emit_pos.y += dam*ptcl.fv1.y;
						emit_pos.z += dam*ptcl.fv1.z;

						Rot2VecBB( out rot_bb_dir, out rot_bb_up, ref rot );

						// The offset added before Rot2VecBB is taken off again, so the position
						// written excludes it.
						emit_pos.x -= emit_offset.x;
						emit_pos.y -= emit_offset.y;
						emit_pos.z -= emit_offset.z;

						// Rot2VecBB fills the side and up vectors from the particle's rotation,
						// and these are stretched to width and height times the emitter scale.
						var x = scale.x*emit_scale.x;
						var y = scale.y*emit_scale.y;

						rot_bb_dir.x *= x;
						rot_bb_dir.y *= x;
						rot_bb_dir.z *= x;

						rot_bb_up.x *= y;
						rot_bb_up.y *= y;
						rot_bb_up.z *= y;

						SetVtxPos( vidx, ref emit_pos, ref rot_bb_dir, ref rot_bb_up );
						SetVtxUV( ulvs, vidx, ref uvu, ref uvs );


						// Vertex colours are rewritten only when the plug or this emitter flags a
						// colour update.
						if( update_color_vtx ) {
							 SetVtxColor(col, vidx, ref color );
						}

						if( --count == 0 ) break;
					}
				}
			}
		}
		/// <summary>
		/// Holds the single block that Init creates.
		/// </summary>
		Block[] m_blocks = new Block[ 1 ];
#pragma warning disable
		/// <summary>
		/// frame is the age in frames. It is negative while a spawn is still overdue and
		/// float.MaxValue while the slot is free; life is the age at which the particle is removed.
		/// </summary>
		class Ptcl {
			public float frame =  float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;

			public Vector3 fv0;
			public Vector3 fv1;
		}
		/// <summary>
		/// A Block groups 16 slots. idx_top is the first vertex of slot 0, and use_count is the
		/// number of claimed slots.
		/// </summary>
		class Block {
			public int	use_count;
			public int	idx_top;
			public Ptcl[] ptcls = new Ptcl[ 16 ];
			public Block( int idx ) {
				idx_top = idx;
				for( int i = 0; i < 16; i++ ) {
					ptcls[ i ] = new Ptcl();
				}
			}
		}
	}
}
