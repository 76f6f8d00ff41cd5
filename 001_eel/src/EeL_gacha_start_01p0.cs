/*
 * Spawns and animates short-lived streak quads that fly outward in random directions from the
 * effect position. Simulate runs each Update: an emission timer releases batches of 4 particles
 * every 2 frames into free slots of two 16-slot blocks. Process then ages each live particle,
 * moves it along its unit direction, frees it after 15 frames, and writes its quad corners and
 * colour into the shared vertex and colour arrays. Update assigns m_verts back to the mesh
 * afterwards.
 */
namespace eel
{
	using rhyme;
	using UnityEngine;

	class EeL_gacha_start_01p0 : rymFXParticle2Base
	{
		// メンバ変数
		Block[] m_blocks = new Block[2];

		/// <summary>
		/// frame is float.MaxValue while free, minus the emission lag until the first update, and
		/// then the age in frames; speed is a unit direction and pos is the offset travelled along
		/// it.
		/// </summary>
		class Ptcl
		{
			public Ptcl()
			{
			}

			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = float.MaxValue;
			public Quaternion rot;
			public Vector3 speed;
			public float scale_x;
		}

		/// <summary>
		/// Slot i of a block owns the four vertices from idx_top + 4*i; use_count is the number of
		/// live slots.
		/// </summary>
		class Block
		{
			public Block(int idx)
			{
				idx_top = idx;

				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}

			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public EeL_gacha_start_01p0()
			: base(0)
		{
		}

		/// <summary>
		/// 初期化
		/// </summary>
		public override void Init()
		{
			m_max_ptcl_num = 30;

			var uv = new Vector2[4]{
				new Vector2(-0.0f, 1.0f),
				new Vector2(0.0f, -0.0f),
				new Vector2(1.0f, 1.0f),
				new Vector2(1.0f, 0.0f),
			};

			// The mesh colour is the plug colour tinted by (1, 1, 0.252446); InitMesh gets 32,
			// which equals the slot count of the two blocks.
			this.InitMesh(32, new Color(1.000000f, 1.000000f, 0.252446f, 1.000000f) * m_plug.real_color, uv);

			for (int i = 0; i < 2; ++i)
			{
				m_blocks[i] = new Block(64 * i);
			}
		}

		/// <summary>
		/// パーティクルの実行
		/// </summary>
		/// <param name="camera"></param>
		/// <param name="elapsed_frame"></param>
		public override void Update(Camera camera, float elapsed_frame)
		{
			// Particles are emitted and moved first, so the vertex array assigned afterwards holds
			// this frame's positions.
			this.Simulate(elapsed_frame, m_fx.GetCurFrame(), true);

			m_mesh.vertices = m_verts;
		}

		/// <summary>
		/// シミュレーションのコアメソッド
		/// </summary>
		/// <param name="elapsed_frame"></param>
		/// <param name="cur_frame"></param>
		/// <param name="enable_skip"></param>
		void Simulate(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable(cur_frame);

			// 生成
			if (enable && this.CanEmit())
			{
				// Each pass of the loop below emits one batch and adds 2. Example: a timer of 0.5
				// and elapsed 3 gives -2.5, so batches run at lags 2.5 and 0.5, and the timer ends
				// at 1.5.
				m_emit_frame -= elapsed_frame;

				if (m_emit_frame <= 0.0f)
				{
					Vector3 pos = m_plug.transform.position;

					while (m_emit_frame <= 0.0f)
					{
						float abs_frame = frame;

						float rate = abs_frame / m_plug.frame_num;

						// 1度に生成できる数
						int num = 4;

						float ptcl_frame = -m_emit_frame;

						// A batch due more than 15 frames ago would already be dead, so it is
						// skipped while the timer still advances.
						if (ptcl_frame <= 15.0f)
						{
							for (; num > 0; --num)
							{
								Ptcl ptcl = null;
								int find_x = m_find_x;
								int find_y = m_find_y;

								// Scans up to 32 slots from the saved cursor, wrapping from block
								// 1 to block 0. After a hit the outer loop still moves find_y on
								// and resets find_x, so the saved cursor ends at slot 0 of the
								// next block. With no free slot, ptcl stays null and this member
								// of the batch is dropped.
								for (int find_num = 32; find_num > 0; )
								{
									Block block = m_blocks[find_y];

									for (; find_x < 16; )
									{
										Ptcl p = block.ptcls[find_x];

										// 未使用
										if (p.frame == float.MaxValue)
										{
											ptcl = p;
											++block.use_count;
											++m_active_num;

											m_find_x = find_x + 1;
											m_find_y = find_y;

											find_num = 0;
											break;
										}
										++find_x;
										--find_num;
									}

									if (++find_y >= 2)
									{
										find_y = 0;
									}
									find_x = 0;
								}

								m_find_x = find_x;
								m_find_y = find_y;

								if (ptcl == null)
								{
									continue;
								}

								/* パーティクル生成 */
								ptcl.frame = -ptcl_frame;
								// The frame set just above is minus the lag; Process uses it as
								// the first age and also as the first step of movement.
								ptcl.init_pos = pos;
								ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;

								// Three components from GetFloatSymmetry, normalised to length 1
								// so that every particle travels at the same speed.
								ptcl.speed.x = m_rand.GetFloatSymmetry();
								ptcl.speed.y = m_rand.GetFloatSymmetry();
								ptcl.speed.z = m_rand.GetFloatSymmetry();
								ptcl.speed.Normalize();

								{
									float angle = m_rand.GetFloatSymmetry(6.283185f);

									rymUtil.QuaternionZXY(out ptcl.rot, angle, 0.0f, 0.0f);
								}

								// Base width is 50 ± 20, which Process tapers to 20% over life.
								ptcl.scale_x = 50.0f + m_rand.GetFloatSymmetry(20.0f);
							}
						}
						m_emit_frame += 2.0f;
					}
				}
			}

			// 計算更新
			this.Process(elapsed_frame);
		}

		/// <summary>
		/// Runs on every Update; with elapsed_frame 0, particles neither age nor move, and only
		/// their vertices are rewritten.
		/// </summary>
		void Process(float elapsed_frame)
		{
			Vector3 parent_pos;
			Vector3 scale;
			Vector3 update_pos;
			Vector3 local_axis_x;
			Vector3 local_axis_y;
			Quaternion parent_rot;
			rymMatrix3x3 rot_mtx;

			bool is_scale = this.GetTRS(out parent_pos, out parent_rot, out scale, out rot_mtx, out update_pos, out local_axis_x, out local_axis_y);

			bool is_update = elapsed_frame > 0.0f;
			Color color0 = m_plug.real_color;
			Color color;

			color = new Color();

			// Red stays full and blue at about a quarter for every particle; green and alpha vary
			// per particle.
			m_update_color = true;
			color.r = color0.r;
			color.b = color0.b * 0.252446f;

			Quaternion next_rot;

			next_rot = new Quaternion();

			Vector3 size = new Vector3(1.0f, 1.0f, 1.0f);

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			for (int j = m_blocks.Length; --j >= 0; )
			{
				Block block = m_blocks[j];

				if (block == null)
				{
					break;
				}

				if (block.use_count <= 0)
				{
					continue;
				}

				// rest lets the loop stop after the block's last live slot.
				int rest = block.use_count;

				for (int i = m_blocks[j].ptcls.Length; --i >= 0; )
				{
					Ptcl ptcl = m_blocks[j].ptcls[i];

					if (ptcl.frame == float.MaxValue)
					{
						continue;
					}

					// Four vertices per slot, so slot 5 of block 0 starts at vertex 20.
					int v_idx = block.idx_top + (i << 2);

					float time;

					float frame_ratio, frame;

					/* 寿命 */
					if (is_update)
					{
						// Particles not yet aged take their emission lag as their first age; after
						// that each update adds elapsed_frame.
						if (ptcl.frame >= 0.0f)
						{
							frame = elapsed_frame;
							ptcl.frame += frame;
						}
						else
						{
							frame = -ptcl.frame;
							ptcl.frame = frame;
						}

						// Past 15 frames the quad is cleared and the slot freed for the search in
						// Simulate.
						if (ptcl.frame > 15.0f)
						{
							this.ClearVtx(v_idx);
							ptcl.frame = float.MaxValue;
							--block.use_count;
							--m_active_num;

							if (--rest == 0)
							{
								break;
							}
							continue;
						}

						time = ptcl.frame;
						frame_ratio = time * 0.066667f;

						// Movement uses the same step that aged the particle, at 0.01 units per
						// frame along speed; a particle 4 frames late moves 0.04 on its first
						// update.
						frame = 0.01f * frame;
						ptcl.pos.x += ptcl.speed.x * frame;
						ptcl.pos.y += ptcl.speed.y * frame;
						ptcl.pos.z += ptcl.speed.z * frame;
					}
					else
					{
						time = ptcl.frame;
						frame_ratio = time * 0.066667f;
					}

					/* 回転更新 */
					next_rot = ptcl.rot;

					/* 拡大率更新 */
					size.x = ptcl.scale_x * (1.0f + (-0.8f * frame_ratio));
					// Length falls from 1000 to 100 over life: at frame_ratio 0.5 it is 550.
					size.y = 1000.0f * (1.0f + (-0.9f * frame_ratio));

					/* カラー更新 */
					{
						float g;
						// Green falls from full to 0 over life, leaving only red and the reduced
						// blue at the end.
						g = 1.0f - frame_ratio;
						color.g = color0.g * g;
					}

					{
						float t, a;
						t = frame_ratio;
						// Alpha rises with a square curve to 1 at frame_ratio 0.4, then falls
						// linearly to 0 at frame_ratio 1; at frame_ratio 0.2 it is 0.25.
						if (t < 0.4f)
						{
							t *= 2.5f;
							t = t * t;
							a = t;
						}
						else
						{
							t = (t - 0.4f) * (1.0f / 0.6f);
							a = 1.0f - t;
						}
						color.a = color0.a * a;
					}

					// The travelled offset is multiplied by the parent scale only when GetTRS
					// reports scaling, and is then rotated by the parent matrix.
					if (is_scale)
					{
						update_pos.x = ptcl.pos.x * scale.x;
						update_pos.y = ptcl.pos.y * scale.y;
						update_pos.z = ptcl.pos.z * scale.z;
					}
					else
					{
						update_pos = ptcl.pos;
					}

					rot_mtx.GetRotate(out update_pos, ref update_pos);

					// 親の回転を合成
					rymUtil.QuaternionMul(ref next_rot, ref parent_rot);
					// The parent position is added here and subtracted again below, so the offset
					// passed on is the rotated local one.
					update_pos.x += parent_pos.x;
					update_pos.y += parent_pos.y;
					update_pos.z += parent_pos.z;

					// Rot2Vec turns the combined particle and parent rotation into the quad's
					// local X and Y axes.
					this.Rot2Vec(out local_axis_x, out local_axis_y, ref next_rot);

					/* ワールド座標とローカルX軸、Y軸のベクトルから、ポリゴン４頂点の座標データを計算 */
					update_pos.x -= parent_pos.x;
					update_pos.y -= parent_pos.y;
					update_pos.z -= parent_pos.z;

					{
						float shift;
						float width = size.x * scale.x;
						float height = size.y * scale.y;
						// The centre moves along local Y by 1.2 of the scaled length; at spawn
						// with unit scale that is 1.2 × 1000 = 1200, shrinking as the length
						// falls.
						shift = 1.200000f * (height * 1.000000f);

						update_pos.x += local_axis_y.x * shift;
						update_pos.y += local_axis_y.y * shift;
						update_pos.z += local_axis_y.z * shift;

						local_axis_x.x *= width;
						local_axis_x.y *= width;
						local_axis_x.z *= width;
						local_axis_y.x *= height;
						local_axis_y.y *= height;
						local_axis_y.z *= height;
					}

					// SetVtxPos builds the four corners at v_idx from the centre and the two
					// scaled axes.
					this.SetVtxPos(v_idx, ref update_pos, ref local_axis_x, ref local_axis_y);

					rymFXParticle2Base.SetVtxColor(colors, v_idx, ref color);

					if (--rest == 0)
					{
						break;
					}
				}
			}
		}
	}
}
