/*
 * Emits streak particles that start on a ring around the emitter, push outward and drift along two
 * emitter-rotated vectors. Each quad is stretched along its own direction of travel. Every 2
 * frames UpdatePtcl spawns a random-sized batch into a 16-slot pool, giving each particle its own
 * life, ring angle, size and starting speed. UpdateVtx then ages the particles, moves them with an
 * easing speed, adds the drift and orients each quad from the motion between a stored earlier
 * position and the current one. The vertex arrays are filled before Update copies them to m_mesh.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_hit_heal_01p4 : rymFXParticle2Base
	{
		/// <summary>
		/// frame is the age: float.MaxValue marks a free slot and a negative value means catch-up
		/// is pending. life is this particle's own lifetime. speed is the unit outward direction,
		/// and w0 and w1 are the start and end of its eased rate. fv0 and fv1 are the drift
		/// vectors. prev_pos and move_dir, with x at float.MaxValue meaning unset, hold the last
		/// sampled position and the direction used to orient the quad.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = float.MaxValue;
			public float life;
			public Vector3 speed;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public Vector3 prev_pos;
			public Vector3 move_dir;
			public Vector3 fv0;
			public Vector3 fv1;
			public float w0;
			public float w1;
		}

		/// <summary>
		/// Fixed group of 16 slots: use_count is the number of live slots and idx_top is the vertex
		/// index of slot 0, with four vertices per slot.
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

		private Block[] m_blocks = new Block[16/16];


		/// <summary>
		/// コンストラクタ。
		/// </summary>
		public EeL_btl_hit_heal_01p4() : base(4)
		{
		}


		/// <summary>
		/// 初期化。
		/// </summary>
		public override void Init()
		{
			m_max_ptcl_num = 8;

			// メッシュ作成。このとき、全パーティクルの分のメッシュを作る。
			Vector2[] uv_array = new Vector2[4];
			InitMesh(16, new Color(1,1,1,1)*m_plug.real_color, uv_array);
			for ( int i = 0 ; i < 16/16 ; ++i )
			{
				// Slot n of the only block uses vertices 4n to 4n+3.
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
				// Each pass of the while loop emits one batch and adds 2. From a countdown of 0
				// with elapsed_frame 5, three batches run with backward_sec 5, 3 and 1, and the
				// countdown is left at 1.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					// ワールド位置発生なので、ここで値を求めておく。
					// パーティクルからfxobjectを引くという使い方をするので、このままでは使えないが
					// 初期値（パーティクル毎の）にはfxobjectの分も含めてあるのでよしとする。
					Vector3 world_pos = m_plug.transform.position;
					Quaternion emitter_rot = m_plug.transform.rotation;
					rymMatrix3x3 emitter_rot_mat = new rymMatrix3x3(); emitter_rot_mat.FromQuaternion(ref emitter_rot);
					Vector3 emitter_scale = m_plug.transform.lossyScale;
					// A lossy scale of 1 on every axis, within 1e-6, is flagged by setting x to
					// float.MaxValue. This flag later skips the scaling of fv0 and fv1.
					if ( Mathf.Abs(1.0f-emitter_scale.x) < 1e-06f
						&& Mathf.Abs(1.0f-emitter_scale.y) < 1e-06f
						&& Mathf.Abs(1.0f-emitter_scale.z) < 1e-06f
						)
					{
						emitter_scale.x = float.MaxValue;
					}
					while ( m_emit_frame <= 0 )
					{
						// 時間逆補正。
						do
						{
							// エミットを一定間隔にする場合。
							float frame_progress = progress_frame;
							float frame_progress_rate = frame_progress / m_plug.frame_num;

							// The batch size is total_sec plus 0.1, truncated, so a total_sec of
							// 2.95 gives 3 particles. A count of 0 or less leaves the do-while
							// without emitting, but the interval is still added.
							float total_sec = 2 + m_rand.GetFloatSymmetry(1.0f);
							int emit_ptcl_num = (int)(total_sec+0.1f);
							if ( emit_ptcl_num <= 0 ) break;
							float backward_sec = -m_emit_frame;
							for ( ; emit_ptcl_num > 0 ; --emit_ptcl_num )
							{
								// Each particle draws its own life of 24 plus a random offset. If
								// the batch is already older than that life, only this particle is
								// skipped and the for loop moves on to the next.
								float life = 24 + m_rand.GetFloatSymmetry(8);
								if ( backward_sec > life ) continue;

								// --------

								// エミットするパーティクル見つける。
								Ptcl ptcl = null;
								{
									int find_x = m_find_x;
									int find_y = m_find_y;
									// i counts the slots still to examine: it drops on occupied
									// slots and is zeroed on a hit, so at most 16 slots are
									// checked from the saved cursor, wrapping to slot 0.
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
									m_find_x = find_x;
									m_find_y = find_y;
								}
								// Here continue skips only this particle inside the for loop, so a
								// full pool drops the rest of the batch one particle at a time.
								if (ptcl == null) continue;

								// パーティクルの設定。
								ptcl.life = life;
								ptcl.frame = -backward_sec;
								ptcl.init_pos = world_pos;
								{
									// fv0 and fv1 are (0,0,-0.02) and (0,0,-0.2) turned by the
									// emitter rotation at emission, then scaled by the lossy scale
									// unless it was flagged as 1. Later turns of the emitter do
									// not change them.
									emitter_rot_mat.GetRotate(out ptcl.fv0, 0,0,-0.02f);
									if ( emitter_scale.x != float.MaxValue ) {
										ptcl.fv0.x *= emitter_scale.x; ptcl.fv0.y *= emitter_scale.y; ptcl.fv0.z *= emitter_scale.z; }
									emitter_rot_mat.GetRotate(out ptcl.fv1, 0,0,-0.2f);
									if ( emitter_scale.x != float.MaxValue ) {
										ptcl.fv1.x *= emitter_scale.x; ptcl.fv1.y *= emitter_scale.y; ptcl.fv1.z *= emitter_scale.z; }
								}
								{
									// The start point is at a random angle on a circle of radius
									// 0.6 in the local XY plane; an angle of π/2 gives (0.6, 0,
									// 0). speed is that point normalized, so the particle moves
									// straight out from the centre.
									float rad = m_rand.GetFloat(3.14159265f*2.0f);
									ptcl.pos.x = rymSinCos.Sin(rad)*0.6f;
									ptcl.pos.y = rymSinCos.Cos(rad)*0.6f;
									ptcl.pos.z = 0.0f;
								}
								ptcl.speed = ptcl.pos; ptcl.speed.Normalize();
								{
									// One random value widens both axes, so the quad stays much
									// taller than wide: size 0.05 gives a scale of 0.25 by 1.05.
									float size = m_rand.GetFloatSymmetry(0.1f);
									float scale_x = 0.2f + size;
									float scale_y = 1.0f + size;
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
								}

								ptcl.unique = m_rand.GetUIntMax();
								// Speed eases from w0, which is 0.05 plus a small random offset,
								// down to w1 = 0 over the particle's life.
								ptcl.w0 = 0.05f + m_rand.GetFloatSymmetry(0.02f);
								ptcl.w1 = 0f;
								// Setting x to float.MaxValue marks prev_pos and move_dir as
								// unset. UpdateVtx therefore samples a position first and draws
								// nothing until it has a direction.
								ptcl.prev_pos.x = float.MaxValue;
								ptcl.move_dir.x = float.MaxValue;
							}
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
			bool do_trs = GetTRS(
				out emitter_pos, out emitter_rot, out emitter_scale, out emitter_rot_mat,
				out cam_right_rot, out cam_up_rot, out emitter_lossy_scale);

			// With an elapsed_frame of 0 or less, ages and positions are not advanced and no
			// particle is retired.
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
						// Four vertices per quad: slot 5 writes vertices 20 to 23.
						int vtx_idx = block.idx_top + (ptcl_idx<<2);

						// 更新。
						float emitter_pos_rate;
						{
							float frame;
							if ( update_frame == false )
							{
								frame = ptcl.frame;
								emitter_pos_rate = frame / ptcl.life;
							}
							else
							{
								// 値が負なら、これが初更新であり、経過フレームを足す代わりに値を入れる。
								if ( ptcl.frame >= 0.0f ) { frame = elapsed_frame; ptcl.frame += frame; }
								else                       { frame = -ptcl.frame; ptcl.frame = frame; }
								// このフレームでの頂点位置を設定。
								if(ptcl.frame > ptcl.life)
								{
									ClearVtx(vtx_idx);
									// この計算でのparticle_idx位置のパーティクルは消えました。
									ptcl.frame = float.MaxValue;	// このパーティクルは未使用です。
									--block.use_count;
									--m_active_num;
									if(--num==0)break;
									continue;
								}
								float rate2;
								emitter_pos_rate = ptcl.frame / ptcl.life;
								rate2 = emitter_pos_rate;
								// rate2 = r(2 - r) eases from 0 to 1, so speed drops fastest
								// early. With w0 at 0.05, rate2 is 0.75 at half life, the speed is
								// 0.0125, and a 1-frame step moves pos 0.0125 outward.
								rate2 = -rate2*(rate2-2.0f);
								float speed = ptcl.w0 + (ptcl.w1-ptcl.w0)*rate2;
								frame *= speed;
								ptcl.pos.x += ptcl.speed.x * frame;
								ptcl.pos.y += ptcl.speed.y * frame;
								ptcl.pos.z += ptcl.speed.z * frame;
							}
						}

						{
							var rate = emitter_pos_rate;
							// Size uses the same ease-out and shrinks from 1 to 0.1; at half life
							// rate is 0.75 and size is 0.325.
							rate = -rate*(rate-2.0f);
							float size_x = 1.0f + (0.1f-1.0f)*rate;
							float size_y = size_x;
							scale.x = ptcl.scale_x * size_x;
							scale.y = ptcl.scale_y * size_y;
						}

						float color_x;
						float color_y;
						float color_z;
						{
							float rate = emitter_pos_rate;
							{
								// Red and green hold 0.502935 while blue falls from 1 to 0.502935
								// over the first 80% of life. Then all three fade to 0; at rate
								// 0.9, rate becomes 0.5 and each channel is 0.251.
								if ( rate < 0.8f ) { rate *= 1.25f;
									color_x = (0.502935f);
									color_y = (0.502935f);
									color_z = 1.0f + ((0.502935f) - 1.0f) * rate;
								} else { rate = (rate - 0.8f) * 5.0f;
									color_x = (0.502935f) + (0.0f - (0.502935f)) * rate;
									color_y = (0.502935f) + (0.0f - (0.502935f)) * rate;
									color_z = (0.502935f) + (0.0f - (0.502935f)) * rate;
								}
							}
						}
						color.r = base_color.r * color_x;
						color.g = base_color.g * color_y;
						color.b = base_color.b * color_z;
						// When bit 16 is clear U is swapped, mirroring the quad horizontally; bit
						// 17 does the same for V.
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
						// local_pos is first built in world terms, as the rotated, scaled pos plus
						// emitter_pos.
						emitter_rot_mat.GetRotate(out local_pos, ref local_pos);
						local_pos.x = local_pos.x + emitter_pos.x;
						local_pos.y = local_pos.y + emitter_pos.y;
						local_pos.z = local_pos.z + emitter_pos.z;
						{
							// The drift adds frame*(frame+1)/2 times fv0, which grows
							// quadratically (age 4 gives 10), plus frame times fv1, which grows
							// linearly. It is recomputed from the age on each call rather than
							// accumulated into pos.
							float frame = ptcl.frame;
							float frame_1 = frame*0.5f*(frame+1); local_pos.x = local_pos.x + frame_1*ptcl.fv0.x;
							local_pos.y = local_pos.y + frame_1*ptcl.fv0.y;
							local_pos.z = local_pos.z + frame_1*ptcl.fv0.z;
							float frame_2 = ptcl.frame; local_pos.x = local_pos.x + frame_2*ptcl.fv1.x;
							local_pos.y = local_pos.y + frame_2*ptcl.fv1.y;
							local_pos.z = local_pos.z + frame_2*ptcl.fv1.z;
						}
						Vector3 move_dir;
						// The first sample only records the position relative to the emitter, and
						// no vertices are written for this slot this frame.
						if ( ptcl.prev_pos.x == float.MaxValue )
						{
							ptcl.prev_pos = local_pos - emitter_pos;
							if(--num==0)break;
							continue;
						}
						else
						{
							// move_dir is the displacement since prev_pos, measured relative to
							// the emitter so that moving the emitter alone does not turn the quad.
							move_dir.x = local_pos.x - emitter_pos.x - ptcl.prev_pos.x;
							move_dir.y = local_pos.y - emitter_pos.y - ptcl.prev_pos.y;
							move_dir.z = local_pos.z - emitter_pos.z - ptcl.prev_pos.z;
							float move_dir_len = move_dir.x*move_dir.x + move_dir.y*move_dir.y + move_dir.z*move_dir.z;
							// Only a move longer than 0.01 (0.0001 squared) replaces the direction
							// and the reference point. Smaller moves reuse the last direction, or
							// skip drawing if there is none yet, so prev_pos stays put until the
							// particle has moved far enough.
							if ( move_dir_len > 0.0001f )
							{
								move_dir_len = 1.0f/Mathf.Sqrt(move_dir_len);
								move_dir.x *= move_dir_len;
								move_dir.y *= move_dir_len;
								move_dir.z *= move_dir_len;
								ptcl.move_dir = move_dir;
								ptcl.prev_pos = local_pos - emitter_pos;
							}
							else if ( ptcl.move_dir.x != float.MaxValue ) { move_dir = ptcl.move_dir; }
							else { if(--num==0)break; continue; }
							// The right axis is the normalized cross product of the motion and the
							// vector toward the camera. The quad therefore lies along its motion
							// while turning its face toward the camera. A zero direction falls
							// back to the camera's right axis.
							if (move_dir.x == 0 && move_dir.y == 0 && move_dir.z == 0)
							{
								cam_right_rot = rymFXObject._cam_right;
							}
							else
							{
								float vx = rymFXObject._cam_pos.x - local_pos.x;
								float vy = rymFXObject._cam_pos.y - local_pos.y;
								float vz = rymFXObject._cam_pos.z - local_pos.z;
								cam_right_rot.x = (move_dir.y * vz) - (vy * move_dir.z);
								cam_right_rot.y = (move_dir.z * vx) - (vz * move_dir.x);
								cam_right_rot.z = (move_dir.x * vy) - (vx * move_dir.y);
								cam_right_rot.Normalize();
							}
						}

						// Positions written to the mesh are relative to the emitter.
						local_pos.x = local_pos.x - emitter_pos.x;
						local_pos.y = local_pos.y - emitter_pos.y;
						local_pos.z = local_pos.z - emitter_pos.z;

						// The motion direction becomes the up axis, scaled by height, and the
						// right axis is scaled by width, each also multiplied by the emitter scale
						// from GetTRS.
						float scale_x = scale.x*emitter_scale.x;
						float scale_y = scale.y*emitter_scale.y;
						cam_right_rot.x *= scale_x;
						cam_right_rot.y *= scale_x;
						cam_right_rot.z *= scale_x;
						move_dir.x *= scale_y;
						move_dir.y *= scale_y;
						move_dir.z *= scale_y;
						SetVtxPos( vtx_idx, ref local_pos, ref cam_right_rot, ref move_dir );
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
