/*
 * Emits randomly rotated streak quads from the emitter point. Each grows over a 30-frame life
 * while shifting through a red, green and blue color ramp. Every 2 frames UpdatePtcl puts one
 * particle into a 16-slot pool with a random orientation and size. UpdateVtx ages each live slot,
 * retires any slot past 30 frames and combines the particle's rotation with the emitter rotation
 * to get the quad's axes. It then writes position, UV and color into the shared arrays, which
 * Update copies to m_mesh.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_hit_heal_01p5 : rymFXParticle2Base
	{
		/// <summary>
		/// rot is a random orientation fixed at emission. frame is the age, with float.MaxValue
		/// marking a free slot and a negative value meaning catch-up is pending. scale_x and
		/// scale_y are per-particle size factors.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public Quaternion rot;
			public float frame = float.MaxValue;
			public float scale_x;
			public float scale_y;
			public uint unique;
		}

		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block( int idx )
			{
				idx_top = idx;
				for ( int i = 0 ; i < 16 ; ++i )
				{
					ptcls[i] = new Ptcl();
				}
			}
		};

		/// <summary>
		/// One block, so find_y wraps back to 0 after every pass of the slot scan.
		/// </summary>
		private Block[] m_blocks = new Block[1];


		/// <summary>
		/// コンストラクタ。
		/// </summary>
		public EeL_btl_hit_heal_01p5() : base(5)
		{
		}


		/// <summary>
		/// 初期化。
		/// </summary>
		public override void Init()
		{
			m_max_ptcl_num = 15;

			// メッシュ作成。このとき、全パーティクルの分のメッシュを作る。
			Vector2[] uv_array = new Vector2[4];
			InitMesh(16, new Color(1,1,1,1)*m_plug.real_color, uv_array);
			for ( int i = 0 ; i < 1 ; ++i )
			{
				// idx_top is 0, so slot n uses vertices 4n to 4n+3.
				m_blocks[i] = new Block(i*64);
			}
		}


		/// <summary>
		/// 更新。
		/// </summary>
		public override void Update(
				Camera camera, float elapsed_frame )
		{
			// エミット。
			UpdatePtcl( elapsed_frame, m_fx.GetCurFrame(), true );

			// 頂点位置を設定する。
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		/// <summary>
		/// パーティクルを発生させ、更新します。
		/// </summary>
		private void UpdatePtcl(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float progress_frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable(cur_frame);

			if (enable && CanEmit())
			{
				// Countdown with a 2-frame interval: from 0 with elapsed_frame 3, particles are
				// emitted at backward_sec 3 and 1 and the countdown is left at 1.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					// ワールド位置発生なので、ここで値を求めておく。
					// パーティクルからfxobjectを引くという使い方をするので、このままでは使えないが
					// 初期値（パーティクル毎の）にはfxobjectの分も含めてあるのでよしとする。
					Vector3 world_pos = m_plug.transform.position;
					while ( m_emit_frame <= 0 )
					{
						// 時間逆補正。
						do
						{
							// エミットを一定間隔にする場合。
							float frame_progress = progress_frame;
							float frame_progress_rate = frame_progress / m_plug.frame_num;

							float backward_sec = -m_emit_frame;
							// A particle already older than its 30-frame life is not spawned, but
							// the interval is still added.
							if (backward_sec > 30.0f) break;

							// --------

							// エミットするパーティクル見つける。
							Ptcl ptcl = null;
							{
								int find_x = m_find_x;
								int find_y = m_find_y;
								// i counts the slots still to examine: it drops on occupied slots
								// and is zeroed on a hit, so at most 16 slots are checked from the
								// saved cursor.
								for ( int i = 16 ; i > 0 ; )
								{
									Block block = m_blocks[find_y];
									while ( find_x < 16 )
									{
										if ( block.ptcls[find_x].frame == float.MaxValue )
										{
											ptcl = block.ptcls[find_x];
											++block.use_count;
											++m_active_num;
											m_find_x = find_x + 1;
											m_find_y = find_y;
											i = 0;
											break;
										}
										++find_x;
										--i;
									}
									find_x = 0;
									if ( ++find_y >= 1 ) find_y = 0;
								}
								m_find_x = find_x;
								m_find_y = find_y;
							}
							// When the pool is full, continue reaches the while(false) test and
							// ends the do-while, so the emission is dropped and the timer still
							// advances.
							if (ptcl == null) continue;

							// パーティクルの設定。
							ptcl.frame = -backward_sec;
							ptcl.init_pos = world_pos;
							// pos stays zero, so each quad is placed relative to the emitter point
							// only through its rotated axes.
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;

							{
								// Two angles drawn with GetFloatSymmetry over 2π feed
								// QuaternionZXY, with the third angle 0, to give the particle its
								// own fixed orientation.
								float rad_x = m_rand.GetFloatSymmetry(360*(3.14159265f/180.0f));
								float rad_y = m_rand.GetFloatSymmetry(360*(3.14159265f/180.0f));
								rymUtil.QuaternionZXY(out ptcl.rot, rad_y, rad_x, 0);
							}
							{
								// A width near 0.4 and a height near 2, each with its own random
								// offset, keep the quads long and thin.
								float size_x = 0.4f + m_rand.GetFloatSymmetry(0.2f);
								float size_y = 2.0f + m_rand.GetFloatSymmetry(1.0f);
								ptcl.scale_x = size_x;
								ptcl.scale_y = size_y;
							}

							ptcl.unique = m_rand.GetUIntMax();
						}
						while ( false ); m_emit_frame += 2.0f;
					}
				}
			}


			UpdateVtx(elapsed_frame);
		}


		/// <summary>
		/// 頂点を更新します。
		/// </summary>
		private void UpdateVtx( float elapsed_frame )
		{
			Vector3 emitter_pos;
			Vector3 emitter_scale;
			Vector3 emitter_lossy_scale;
			Quaternion emitter_rot;

			rymMatrix3x3 emitter_rot_mat;
			Vector3 cam_right_rot;
			Vector3 cam_up_rot;
			bool do_TRS = GetTRS(
				out emitter_pos, out emitter_rot, out emitter_scale, out emitter_rot_mat,
				out cam_right_rot, out cam_up_rot, out emitter_lossy_scale);

			// With an elapsed_frame of 0 or less, ages are not advanced and no particle is
			// retired.
			bool update_frame = elapsed_frame > 0;

			var uv_base = new Vector2(0, 0);
			var uv_base_side = new Vector2(1, 1);
			var uv = new Vector2();
			var uv_side = new Vector2();
			Color base_color = m_plug.real_color;
			var color = new Color();
			m_update_color = true;
			color.a = base_color.a;

			var scale = new Vector3(1.0f,1.0f,1.0f);
			var uvs = m_uvs;
			var colors = m_colors;
			foreach(var block in m_blocks)
			{
				if ( block == null ) break;
				if ( block.use_count <= 0 ) continue;
				{
					int num = block.use_count;
					for ( int ptcl_idx = 16-1 ; ptcl_idx >= 0 ; --ptcl_idx )
					{
						var ptcl = block.ptcls[ptcl_idx];
						if ( ptcl.frame == float.MaxValue ) continue;
						int vtx_idx = block.idx_top + (ptcl_idx<<2);

						// 更新。
						float emitter_pos_rate;
						{
							float frame;
							if ( update_frame == false )
							{
								frame = ptcl.frame;
								emitter_pos_rate = frame * (1.0f/30.0f);
							}
							else
							{
								// 値が負なら、これが初更新であり、経過フレームを足す代わりに値を入れる。
								if ( ptcl.frame >= 0.0f ) { frame = elapsed_frame; ptcl.frame += frame; }
								else                       { frame = -ptcl.frame; ptcl.frame = frame; }
								// このフレームでの頂点位置を設定。
								if(ptcl.frame > 30.0f)
								{
									ClearVtx(vtx_idx);
									// この計算でのparticle_idx位置のパーティクルは消えました。
									ptcl.frame = float.MaxValue;	// このパーティクルは未使用です。
									--block.use_count;
									--m_active_num;
									if(--num==0)break;
									continue;
								}
								frame = ptcl.frame;
								emitter_pos_rate = frame * (1.0f/30.0f);
							}
						}

						// Quaternion is a struct, so working on a copy keeps ptcl.rot unchanged
						// when it is combined with the emitter rotation below.
						var rot = ptcl.rot;
						{
							float size_x;
							float size_y;
							{
								float rate = emitter_pos_rate;
								{
									// Squaring the rate makes growth slow early and fast late: at
									// half life rate is 0.25, the width factor is 0.4 and the
									// height factor is 0.875.
									rate *= rate;
									size_x = (0.2f) + (1.0f - (0.2f)) * rate;
									size_y = (0.5f) + (2f - (0.5f)) * rate;
								}
							}
							scale.x = ptcl.scale_x * size_x;
							scale.y = ptcl.scale_y * size_y;
						}
						float color_x;
						float color_y;
						float color_z;
						{
							float rate = emitter_pos_rate;
							{
								// Red rises to 0.502935 and green and blue rise to 1 over the
								// first 20% of life. Red then falls to 0 and green to 0.252446 by
								// half life while blue holds 1. After that green and blue fade to
								// 0. At rate 0.35, rate becomes 0.5, giving 0.251, 0.626 and 1.
								if ( rate < 0.2f ) { rate *= 5.0f;
									color_x = (0.502935f) * rate;
									color_y = rate;
									color_z = rate;
								} else if ( rate < 0.5f ) { rate = (rate - 0.2f) * 3.333333f;
									color_x = (0.502935f) + (0.0f - (0.502935f)) * rate;
									color_y = 1.0f + ((0.252446f) - 1.0f) * rate;
									color_z = 1.0f;
								} else { rate = (rate - 0.5f) * 2.0f;
									color_x = 0.0f;
									color_y = (0.252446f) + (0.0f - (0.252446f)) * rate;
									color_z = 1.0f - rate;
								}
							}
						}
						color.r = base_color.r * color_x;
						color.g = base_color.g * color_y;
						color.b = base_color.b * color_z;
						if ( (ptcl.unique & 0x00010000u) == 0 )	{
							uv.x = uv_base_side.x; uv_side.x = uv_base.x;	// 反転してるからアレだこれ。
						} else { uv.x = uv_base.x; uv_side.x = uv_base_side.x; }
						// V is never mirrored here; only bit 16 flips U.
						uv.y = uv_base.y; uv_side.y = uv_base_side.y;

						Vector3 local_pos;
						if (do_TRS)
						{
							local_pos.x = ptcl.pos.x * emitter_scale.x;
							local_pos.y = ptcl.pos.y * emitter_scale.y;
							local_pos.z = ptcl.pos.z * emitter_scale.z;
						}
						else
						{
							local_pos = ptcl.pos;
						}
						// pos is zero, so the rotated offset is zero and local_pos becomes the
						// emitter position before the axes are derived.
						emitter_rot_mat.GetRotate(out local_pos, ref local_pos);
						// rot now combines the particle's own rotation with the emitter rotation,
						// so turning the emitter turns every quad.
						rymUtil.QuaternionMul(ref rot, ref emitter_rot);
						local_pos.x = local_pos.x + emitter_pos.x;
						local_pos.y = local_pos.y + emitter_pos.y;
						local_pos.z = local_pos.z + emitter_pos.z;
						// Rot2VecBBY derives the quad's right and up axes from the combined
						// rotation and the world position.
						Rot2VecBBY(out cam_right_rot, out cam_up_rot, ref rot, ref local_pos);

						local_pos.x = local_pos.x - emitter_pos.x;
						local_pos.y = local_pos.y - emitter_pos.y;
						local_pos.z = local_pos.z - emitter_pos.z;

						float scale_x = scale.x*emitter_scale.x;
						float scale_y = scale.y*emitter_scale.y;
						// The position passed to SetVtxPos is moved along the up axis by the
						// scaled height. Because pos is zero, this offset is the whole position,
						// and it moves further from the emitter as the quad grows.
						local_pos.x = local_pos.x + cam_up_rot.x*scale_y;
						local_pos.y = local_pos.y + cam_up_rot.y*scale_y;
						local_pos.z = local_pos.z + cam_up_rot.z*scale_y;
						cam_right_rot.x *= scale_x;
						cam_right_rot.y *= scale_x;
						cam_right_rot.z *= scale_x;
						cam_up_rot.x *= scale_y;
						cam_up_rot.y *= scale_y;
						cam_up_rot.z *= scale_y;
						SetVtxPos( vtx_idx, ref local_pos, ref cam_right_rot, ref cam_up_rot );
						SetVtxUV(uvs, vtx_idx, ref uv, ref uv_side);
						SetVtxColor(colors, vtx_idx, ref color);
						// Stop once every live slot counted in num has been written.
						if(--num==0)break;
					}
				}
			}
		}
	}
};
