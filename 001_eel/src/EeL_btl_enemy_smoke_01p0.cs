/*
 * Emits and animates a burst of smoke quads. While the plug is enabled, UpdateInternal places up
 * to three new particles every two frames into free slots of three 16-slot blocks. RunPtcl then
 * ages each live particle, retires any older than 30 frames, and writes the corners and color of
 * each remaining quad into the shared vertex and color arrays. Each particle keeps its own
 * emission position, emission rotation and random ZXY spin. Update must push m_verts to the mesh
 * after this work.
 */
namespace eel
{
	using UnityEngine;
	using rhyme;

	// パーティクル間で回転とSTEREOを共有せず
	// パーティクルごとにZXYを持つ

	internal class EeL_btl_enemy_smoke_01p0 : rymFXParticle2Base
	{
		/// <summary>
		/// There are three blocks of 16 slots each, 48 particles in all. Block i owns the vertices
		/// from i * 64, four per slot, which matches the 16 * 3 quads requested from InitMesh.
		/// </summary>
		Block[] m_blocks = new Block[3];

		// ---------------------------------------------------------------------
		// init
		public EeL_btl_enemy_smoke_01p0()
			:base(1)
		{
		}

		// ---------------------------------------------------------------------
		// init
		public override void Init()
		{
			m_max_ptcl_num = 45;
			Vector2[] uvs = new Vector2[] {
				new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1),
			};

			InitMesh(
					16 * 3, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color,
					uvs);

			for (int i = 0; i < 3; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		// ---------------------------------------------------------------------
		// update
		public override void Update(Camera camera, float elapsed_frame)
		{
			UpdateInternal(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
		}

		// ---------------------------------------------------------------------
		// t_emit
		void UpdateInternal(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_cur_frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable(cur_frame);

			if (enable && CanEmit())
			{
				// m_emit_frame counts down to the next emission. Once it reaches zero or below,
				// the loop catches up on every emission slot that fell inside this step, adding 2
				// frames per slot.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					Vector3 init_pos = m_plug.transform.position;
					Quaternion rot = m_plug.transform.rotation;
					rymMatrix3x3 init_rot = new rymMatrix3x3();
					init_rot.FromQuaternion(ref rot);

					while (m_emit_frame <= 0)
					{
						float f0 = local_cur_frame;
						float f0_per = f0 / m_plug.frame_num;	// fxの生存期間で0-->1に変化する
						const int ptcl_max = 3;

						// elapsed is how many frames ago this slot was due. Example: m_emit_frame
						// 1 with a 5-frame step gives -4, so slots at elapsed 4, 2 and 0 are
						// emitted and m_emit_frame ends at 2. A slot more than 30 frames old would
						// already be past the lifetime, so it is skipped.
						float elapsed = - m_emit_frame;
						if (elapsed <= 30)
						{
							for (int i = ptcl_max; i > 0; i--)
							{
									// パーティクル専用クラスの探索で"空き"を探す
									// 今回の目的は確保したパーティクルにデータをセットすること
									// そのため、探査開始位置を現在位置から行う
									// 初めて見つけた空きが目当てのものである
									// とは言え見つからない場合は発生しないだけであり.
									// 他のブロックに対して見逃される事は許される

								Ptcl param = null;
								// Visits at most 48 slots, which covers all three blocks, starting
								// from m_find_x and m_find_y and wrapping from block 2 back to
								// block 0. A slot is free when its frame is float.MaxValue. If no
								// slot is free, param stays null and this particle is dropped.
								int num = 48;
								int idx_x = m_find_x;
								int idx_y = m_find_y;
								while (num > 0)
								{
									Block block = m_blocks[idx_y];
									while (idx_x < 16)
									{
										if (block.ptcls[idx_x].frame == float.MaxValue)
										{
											param = block.ptcls[idx_x];
											block.use_count++;
											m_active_num++;
											m_find_x = idx_x + 1;
											m_find_y = idx_y;
											num = 0;
											break;
										}

										idx_x++;
										num--;
									}

									idx_x = 0;
									if (++idx_y >= 3)
									{
										idx_y = 0;
									}
								}
								m_find_x = idx_x;
								m_find_y = idx_y;

								if (param == null)
								{
									continue;
								}

								// A negative frame marks a particle that has not run yet. On its
								// first tick RunPtcl turns it into +elapsed, so the particle
								// catches up by the frames it missed.
								param.frame = -elapsed;
								param.init_pos = init_pos;
								param.init_rot = init_rot;
								param.pos.x = param.pos.y = param.pos.z = 0;

								// 初期進行方向
								param.speed.x = m_rand.GetFloatSymmetry();
								// The direction is random, normalized here and shortened below to
								// 0.1 units per frame. Over its 30-frame life a particle drifts
								// about 3 units before effect scaling.
								param.speed.y = m_rand.GetFloatSymmetry();
								param.speed.z = m_rand.GetFloatSymmetry();
								param.speed.Normalize();

								// 初期回転
								float rot_x = m_rand.GetFloatSymmetry(6.283185f);
								// A random starting orientation, each angle within ±2π. It is kept
								// in param.rot and multiplied with the per-frame spin in RunPtcl.
								float rot_y = m_rand.GetFloatSymmetry(6.283185f);
								float rot_z = m_rand.GetFloatSymmetry(6.283185f);
								rymUtil.QuaternionZXY(
										out param.rot, rot_z, rot_x, rot_y);

								param.speed.x *= 0.1f;
								param.speed.y *= 0.1f;
								param.speed.z *= 0.1f;

								const float size0 = 0.2f;
								const float sizer = 0.1f;
								float scale_x = size0 + m_rand.GetFloatSymmetry(+sizer);
								float scale_y = size0 + m_rand.GetFloatSymmetry(+sizer);
								param.scale_x = scale_x;
								param.scale_y = scale_y;

								// w0, w2 and w4 are start angles and w1, w3 and w5 are end angles
								// for the spin interpolated over the life. w6 to w8 scale the red,
								// green and blue of the plug color.
								param.w0 = 0.0f;						// 回転初期座標
								param.w1 = m_rand.GetFloatSymmetry(6.283185f);
								param.w2 = 0.0f;						// 回転初期座標
								param.w3 = m_rand.GetFloatSymmetry(6.283185f);
								param.w4 = 0.0f;						// 回転初期座標
								param.w5 = m_rand.GetFloatSymmetry(6.283185f);
								param.w6 = 0.502935f * (1.0f - m_rand.GetFloat(1.0f));
								param.w7 = 0.502935f * (1.0f - m_rand.GetFloat(1.0f));
								param.w8 = 0.502935f * (1.0f - m_rand.GetFloat(1.0f));
							}
						}
						m_emit_frame += 2;	// 各パーティクルの開始時刻
					}
				}
			}

			RunPtcl(elapsed_frame);
		}

		// ---------------------------------------------------------------------
		// t_run
		void RunPtcl(
				float elapsed_frame)
		{
			// va:エフェクトの基準位置
			// scale:エフェクトのスケール
			// vf:パーティクルの配置する位置
			// vu, vr:パーティクルの上方向と右方向
			Vector3 va, scale, vf, vr, vu;
			Quaternion rot_send;
			rymMatrix3x3 matrix;
			bool use_local = GetTRS(
					out va, out rot_send,
					out scale, out matrix,
					out vf, out vu, out vr);

			// With a zero or negative step, nothing ages or moves; particles are only redrawn at
			// their current frame.
			bool run = elapsed_frame > 0;

			Color real_color = m_plug.real_color;

			// メモリのワーニングを抑える為に変数を積極的に"定義外で宣言"している
			Color set_color = new Color();
			set_color.a = real_color.a;

			Quaternion rot_recv = new Quaternion();

			Vector3 vec_scale = new Vector3(1f, 1f, 1f);

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			m_update_color = true;

			// quadを提出するには上から回して行けば良い但し
			// idx_x=0が末尾扱い
			foreach (Block block in m_blocks)
			{
				if (block == null)
				{
					break;
				}

				if (block.use_count <= 0)
				{
					continue;
				}

				// remain counts the live particles in this block, so the scan stops once the last
				// one is handled instead of visiting all 16 slots.
				int remain = block.use_count;

					// パーティクルから順に使って行き index == 0が末尾扱い（index_x も同様）
				for (int idx_x = 16 - 1; idx_x >= 0; --idx_x)
				{
					Ptcl param = block.ptcls[idx_x];
					if (param.frame == float.MaxValue)
					{
						continue;
					}
					int idx_quad = block.idx_top + (idx_x << 2);

					float frame;
					float t1;
					if (run)
					{
						// t1 is the number of frames to advance. It is the step for a running
						// particle, or the catch-up amount stored at emission for a particle on
						// its first tick.
						if (param.frame >= 0)
						{
							t1 = elapsed_frame;
							param.frame += t1;
						}
						else
						{
							t1 = - param.frame;
							param.frame = t1;
						}

						frame = param.frame;
						// Past 30 frames, the quad is cleared and the slot is freed by restoring
						// float.MaxValue, the value the emitter's search looks for.
						if (frame > 30)
						{
							ClearVtx(idx_quad);
							param.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if (--remain == 0)
							{
								break;
							}
							continue;
						}

						param.pos.x += param.speed.x * t1;
						param.pos.y += param.speed.y * t1;
						param.pos.z += param.speed.z * t1;

					}
					else
					{
						frame = param.frame;
					}

					float f0;

					// f0 is life progress: 0 at birth and about 1 at frame 30. Frame 15 gives 0.5,
					// so each spin angle is halfway from its start value to its end value.
					f0 = frame * 0.033333f;

					// 回転角を補間する
					float ax, ay, az;
					ax = param.w0 + (param.w1 - param.w0) * f0;
					ay = param.w2 + (param.w3 - param.w2) * f0;
					az = param.w4 + (param.w5 - param.w4) * f0;

					rymUtil.QuaternionZXY(out rot_recv, az, ax, ay);
					rymUtil.QuaternionMul(ref rot_recv, ref param.rot);

					vec_scale.x = param.scale_x;
					vec_scale.y = param.scale_y;

					set_color.r = real_color.r * param.w6;
					set_color.g = real_color.g * param.w7;
					set_color.b = real_color.b * param.w8;

					if (use_local)
					{
						// The position is rotated by the orientation captured at emission and
						// offset by the emission position, so a particle stays where it was
						// emitted even if the plug moves. Subtracting va then makes the result
						// relative to the effect origin.
						vf.x = param.pos.x * scale.x;
						vf.y = param.pos.y * scale.y;
						vf.z = param.pos.z * scale.z;
						param.init_rot.GetRotate(out vf, ref vf);
					}
					else
					{
						vf = param.pos;
						param.init_rot.GetRotate(out vf, ref vf);
					}
					vf.x += param.init_pos.x;
					vf.y += param.init_pos.y;
					vf.z += param.init_pos.z;

					Rot2Vec(out vu, out vr, ref rot_recv);

					vf.x -= va.x;
					vf.y -= va.y;
					vf.z -= va.z;

					float scale_x = vec_scale.x * scale.x;
					float scale_y = vec_scale.y * scale.y;
					vu.x *= scale_x;
					vu.y *= scale_x;
					vu.z *= scale_x;
					vr.x *= scale_y;
					vr.y *= scale_y;
					vr.z *= scale_y;

					SetVtxPos(idx_quad, ref vf, ref vu, ref vr);
					rymFXParticle2Base.SetVtxColor(colors, idx_quad, ref set_color);

					if (--remain == 0)
					{
						break;
					}
				}
			}
		}

		// ---------------------------------------------------------------------
		// パーティクル管理クラス
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public float w0;
			public float w1;
			public float w2;
			public float w3;
			public float w4;
			public float w5;
			public float w6;
			public float w7;
			public float w8;
			public float frame = float.MaxValue;
		}

		// ---------------------------------------------------------------------
		// パーティクル制御を行う分割ブロック(管理を分離して負荷を減らす為）
		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
	}

}
