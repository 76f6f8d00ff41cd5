/*
 * Runs a camera-facing particle effect in which each particle is one quad. While the plug is
 * enabled, UpdatePtcl emits one particle every 8 frames into a pool of 16 slots held in a single
 * Block. UpdateVtx then ages every live slot, retires any slot older than 15 frames and writes
 * each survivor's quad into the shared vertex, UV and color arrays. Update has to run UpdatePtcl
 * before it copies m_verts and m_uvs into m_mesh, because UpdateVtx fills those arrays. A slot is
 * free exactly when its frame is float.MaxValue, and use_count and m_active_num are raised and
 * lowered together with that marker.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_hit_heal_01p3 : rymFXParticle2Base
	{
		/// <summary>
		/// Per-particle state: frame is the age in frames, float.MaxValue marks a free slot, and a
		/// negative value holds catch-up time that the first update has not yet applied.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = float.MaxValue;
			/// <summary>
			/// Random bits chosen at emission; bits 16 and 17 pick horizontal and vertical UV
			/// mirroring in UpdateVtx.
			/// </summary>
			public uint unique;
		}

		/// <summary>
		/// Fixed group of 16 slots: use_count is the number of live slots and idx_top is the first
		/// vertex index of slot 0, with each slot owning four consecutive vertices.
		/// </summary>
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
		/// There is only one block, so find_y wraps back to 0 after every pass of the slot scan.
		/// </summary>
		private Block[] m_blocks = new Block[16/16];


		/// <summary>
		/// コンストラクタ。
		/// </summary>
		public EeL_btl_hit_heal_01p3() : base(3)
		{
		}


		/// <summary>
		/// 初期化。
		/// </summary>
		public override void Init()
		{
			m_max_ptcl_num = 1;

			// メッシュ作成。このとき、全パーティクルの分のメッシュを作る。
			Vector2[] uv_array = new Vector2[4];
			InitMesh(16, new Color(1,1,1,1)*m_plug.real_color, uv_array);
			for ( int i = 0 ; i < 16/16 ; ++i )
			{
				// idx_top is 0 for the only block, so slot n uses vertices 4n to 4n+3.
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
				// m_emit_frame is a countdown kept across calls, and each emission adds 8. From a
				// countdown of 0 with elapsed_frame 20, the loop runs at -20, -12 and -4 and
				// leaves the countdown at 4. The first pass has backward_sec 20, which is past the
				// 15-frame life, so it is skipped; the other two particles start 12 and 4 frames
				// old.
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
							// A particle that would already be past its 15-frame life is not
							// spawned. The break only leaves the do-while, so the 8-frame interval
							// is still added and the outer loop still ends.
							if (backward_sec > 15.0f) break;

							// --------

							// エミットするパーティクル見つける。
							Ptcl ptcl = null;
							{
								int find_x = m_find_x;
								int find_y = m_find_y;
								// i counts the slots still to examine. It drops only on occupied
								// slots and is set to 0 on a hit, so at most 16 slots are checked,
								// starting from the saved cursor and wrapping to slot 0.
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
									if ( ++find_y >= 16/16 ) find_y = 0;
								}
								// After a hit, the inner loop has already reset find_x to 0 and
								// advanced find_y, so these are the values stored for the next
								// search.
								m_find_x = find_x;
								m_find_y = find_y;
							}
							// When all 16 slots are busy, continue jumps to the while(false) test
							// and ends the do-while. The emission is dropped and the timer still
							// advances by 8.
							if (ptcl == null) continue;

							// パーティクルの設定。
							ptcl.frame = -backward_sec;
							ptcl.init_pos = world_pos;
							// pos stays zero in this class, so every quad is placed at the
							// emitter.
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;

							ptcl.unique = m_rand.GetUIntMax();
						}
						while ( false ); m_emit_frame += 8.0f;
					}
				}
			}


			// Vertices are rebuilt on every call, even when the plug is disabled and nothing is
			// emitted, so live particles keep aging out.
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
			bool do_trs = GetTRS(
				out emitter_pos, out emitter_rot, out emitter_scale, out emitter_rot_mat,
				out cam_right_rot, out cam_up_rot, out emitter_lossy_scale);

			// With an elapsed_frame of 0 or less, particles are redrawn at their current age
			// without being advanced or retired.
			bool update_frame = elapsed_frame > 0;

			var uv_base = new Vector2(0, 0);
			var uv_base_side = new Vector2(1, 1);
			var uv = new Vector2();
			var uv_side = new Vector2();
			Color base_color = m_plug.real_color;
			var color = new Color();
			m_update_color = true;
			color.a = base_color.a;

			// Multiplying by (0,0,0,1), the identity quaternion, leaves _cam_rot unchanged.
			// Rot2Vec then gives the camera's right and up axes that every quad is built on.
			var cam_rot = (rymFXObject._cam_rot) * new Quaternion(0,0,0,1);
			var cam_right = new Vector3();
			var cam_up = new Vector3();
			base.Rot2Vec(out cam_right, out cam_up, ref cam_rot);
			var scale = new Vector3(1.0f,1.0f,1.0f);
			var uvs = m_uvs;
			var colors = m_colors;
			foreach(var block in m_blocks)
			{
				// The walk ends at the first null block, and blocks with no live slots are skipped
				// without touching their vertices.
				if ( block == null ) break;
				if ( block.use_count <= 0 ) continue;
				{
					// num counts the live slots still to visit, so the slot loop can stop as soon
					// as the last one is handled.
					int num = block.use_count;
					for ( int ptcl_idx = 16-1 ; ptcl_idx >= 0 ; --ptcl_idx )
					{
						var ptcl = block.ptcls[ptcl_idx];
						if ( ptcl.frame == float.MaxValue ) continue;
						// Four vertices per quad: slot 5 of the block at idx_top 0 writes vertices
						// 20 to 23.
						int vtx_idx = block.idx_top + (ptcl_idx<<2);

						// 更新。
						float emitter_pos_rate;
						{
							float frame;
							if ( update_frame == false )
							{
								frame = ptcl.frame;
								emitter_pos_rate = frame * (1.0f/15.0f);
							}
							else
							{
								// 値が負なら、これが初更新であり、経過フレームを足す代わりに値を入れる。
								if ( ptcl.frame >= 0.0f ) { frame = elapsed_frame; ptcl.frame += frame; }
								else                       { frame = -ptcl.frame; ptcl.frame = frame; }
								// このフレームでの頂点位置を設定。
								if(ptcl.frame > 15.0f)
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
								emitter_pos_rate = frame * (1.0f/15.0f);
							}
						}

						var mtx_right = cam_right;
						var mtx_up = cam_up;
						{
							float size_x;
							float size_y;
							{
								float rate = emitter_pos_rate;
								{
									// Size rises from 0.5 to 1 over the first half of life and
									// falls back to 0.5 over the second half. At rate 0.25, rate
									// becomes 0.5, size becomes 0.75 and the quad scale is 1.5.
									if ( rate < 0.5f ) { rate *= 2.0f;
										size_x = (0.5f) + (1.0f - (0.5f)) * rate;
										size_y = (0.5f) + (1.0f - (0.5f)) * rate;
									} else { rate = (rate - 0.5f) * 2.0f;
										size_x = (1.0f) + (0.5f - (1.0f)) * rate;
										size_y = (1.0f) + (0.5f - (1.0f)) * rate;
									}
								}
							}
							scale.x = 2f*size_x;
							scale.y = 2f*size_y;
						}
						float color_x;
						float color_y;
						float color_z;
						{
							float rate = emitter_pos_rate;
							{
								// Brightness ramps from 0 to 0.252446 over the first half, holds
								// until 0.75 and then fades to 0. At rate 0.875, rate becomes 0.5
								// and each channel is 0.126 times the base color.
								if ( rate < 0.5f ) { rate *= 2.0f;
									color_x = (0.252446f) * rate;
									color_y = (0.252446f) * rate;
									color_z = (0.252446f) * rate;
								} else if ( rate < 0.75f ) { rate = (rate - 0.5f) * 4.0f;
									color_x = (0.252446f);
									color_y = (0.252446f);
									color_z = (0.252446f);
								} else { rate = (rate - 0.75f) * 4.0f;
									color_x = (0.252446f) + (0.0f - (0.252446f)) * rate;
									color_y = (0.252446f) + (0.0f - (0.252446f)) * rate;
									color_z = (0.252446f) + (0.0f - (0.252446f)) * rate;
								}
							}
						}
						color.r = base_color.r * color_x;
						color.g = base_color.g * color_y;
						color.b = base_color.b * color_z;
						// When bit 16 is clear the U coordinates are swapped, which mirrors the
						// quad horizontally; bit 17 does the same for V.
						if ( (ptcl.unique & 0x00010000u) == 0 )	{
							uv.x = uv_base_side.x; uv_side.x = uv_base.x;	// 反転してるからアレだこれ。
						} else { uv.x = uv_base.x; uv_side.x = uv_base_side.x; }
						if ( (ptcl.unique & 0x00020000u) == 0 )	{
							uv.y = uv_base_side.y; uv_side.y = uv_base.y;	// 反転してるからアレだこれ。
						} else { uv.y = uv_base.y; uv_side.y = uv_base_side.y; }

						Vector3 local_pos;
						if (do_trs)
						{
							local_pos.x = ptcl.pos.x * emitter_scale.x;
							local_pos.y = ptcl.pos.y * emitter_scale.y;
							local_pos.z = ptcl.pos.z * emitter_scale.z;
						}
						else
						{
							local_pos = ptcl.pos;
						}
						// Adding and then subtracting emitter_pos leaves the rotated, scaled pos
						// relative to the emitter, which is zero here.
						emitter_rot_mat.GetRotate(out local_pos, ref local_pos);
						local_pos.x = local_pos.x + emitter_pos.x;
						local_pos.y = local_pos.y + emitter_pos.y;
						local_pos.z = local_pos.z + emitter_pos.z;
						local_pos.x = local_pos.x - emitter_pos.x;
						local_pos.y = local_pos.y - emitter_pos.y;
						local_pos.z = local_pos.z - emitter_pos.z;

						// mtx_right and mtx_up are fresh copies of the camera axes on each pass,
						// so scaling them by particle size and emitter scale never accumulates.
						float scale_x = scale.x*emitter_scale.x;
						float scale_y = scale.y*emitter_scale.y;
						mtx_right.x *= scale_x;
						mtx_right.y *= scale_x;
						mtx_right.z *= scale_x;
						mtx_up.x *= scale_y;
						mtx_up.y *= scale_y;
						mtx_up.z *= scale_y;
						SetVtxPos( vtx_idx, ref local_pos, ref mtx_right, ref mtx_up );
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
