/*
 * Spawns and animates short-lived rotating streak quads. Simulate runs once per Update: it pays
 * out emission time in steps of 2 frames, claims free slots from two 16-slot blocks for batches of
 * 4 particles, and then hands off to Process. Process ages each live particle, frees it after 15
 * frames, and writes its quad corners and colour into the base class vertex and colour arrays.
 * Update then copies m_verts into the mesh, and a slot counts as free when its frame is
 * float.MaxValue.
 */
namespace eel
{
	using rhyme;
	using UnityEngine;

	class EeL_gacha_rare_01p1 : rymFXParticle2Base
	{
		// メンバ変数
		Block[] m_blocks = new Block[2];

		/// <summary>
		/// One particle slot. frame is float.MaxValue while free, minus the emission lag until its
		/// first update, and then the age in frames; w0 and w1 are the start and end green weights,
		/// and w2, w3 and w4 are the alpha at the start, middle and end of life.
		/// </summary>
		class Ptcl
		{
			public Ptcl()
			{
			}

			public Vector3 pos;
			public Vector3 init_pos;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public float w0;
			public float w1;
			public float w2;
			public float w3;
			public float w4;
			public float frame = float.MaxValue;
		}

		/// <summary>
		/// idx_top is the block's first vertex index and slot i uses the four vertices from idx_top
		/// + 4*i, so block 0 covers 0–63 and block 1 covers 64–127; use_count is the number of live
		/// slots.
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

		/**
		 * コンストラクタ
		 */
		public EeL_gacha_rare_01p1()
			: base(1)
		{
		}

		/**
		 * 初期化
		 */
		public override void Init()
		{
			m_max_ptcl_num = 30;

			var uv = new Vector2[4]{
				new Vector2(-0.0f, 1.0f),
				new Vector2(0.0f, -0.0f),
				new Vector2(1.0f, 1.0f),
				new Vector2(1.0f, 0.0f),
			};

			this.SetTwoColors(new Color(0.502935f, 0.502935f, 1.000000f, 1.000000f), 0.0f, 1);

			// InitMesh gets 32, which equals the slot count of the two blocks, and the UV set of
			// one quad.
			this.InitMesh(32, new Color(0.502935f, 1.000000f, 1.000000f, 1.000000f) * m_plug.real_color, uv);

			for (int i = 0; i < 2; ++i)
			{
				m_blocks[i] = new Block(64 * i);
			}
		}

		/**
		 * パーティクルの実行
		 */
		public override void Update(Camera camera, float elapsed_frame)
		{
			// Simulate emits and ages particles first, so the vertex array assigned back
			// afterwards holds the positions Process just wrote.
			this.Simulate(elapsed_frame, m_fx.GetCurFrame(), true);

			m_mesh.vertices = m_verts;
		}

		/**
		 * シミュレーションのコアメソッド
		 */
		void Simulate(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable(cur_frame);
	
			// 生成
			if (enable && this.CanEmit())
			{
				// m_emit_frame counts down by the elapsed time, and each pass of the loop below
				// emits one batch and adds 2. Example: a timer of 1 and elapsed 5 gives -4, so
				// batches run at lags 4, 2 and 0, and the timer stops at 2, giving three batches
				// of 4.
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

						// ptcl_frame is how many frames ago this batch was due; a batch older than
						// the 15-frame lifetime is skipped, but the timer still advances.
						float ptcl_frame = -m_emit_frame;

						if (ptcl_frame <= 15.0f)
						{
							for (; num > 0; --num)
							{
								Ptcl ptcl = null;
								int find_x = m_find_x;
								int find_y = m_find_y;

								// Scans up to 32 slots from the saved cursor, moving to slot 0 of
								// the next block (1 wraps to 0) when a block ends. On a hit the
								// outer loop still advances find_y and resets find_x before
								// exiting, so the cursor saved below ends at slot 0 of the block
								// after the one used. If no slot is free, ptcl stays null and this
								// member of the batch is dropped.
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
								// The frame set just above is minus the lag; Process turns it into
								// the first age instead of adding elapsed_frame.
								ptcl.init_pos = pos;
								// pos is never changed afterwards in this effect, so the quad's
								// place comes only from the parent transform in Process.
								ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;

								{
									// Random roll about one axis, drawn from GetFloatSymmetry with
									// 6.283185 (2π) as its argument.
									float angle = m_rand.GetFloatSymmetry(6.283185f);

									rymUtil.QuaternionZXY(out ptcl.rot, angle, 0.0f, 0.0f);
								}

								{
									// Base quad size is a narrow width around 0.2 and a long
									// height around 2.5; Process tapers the width and keeps the
									// height.
									float w = 0.2f + m_rand.GetFloatSymmetry(0.1f);
									float h = 2.5f + m_rand.GetFloatSymmetry(0.5f);

									ptcl.scale_x = w;
									ptcl.scale_y = h;
								}

								// w0 and w3 get a random factor per particle, so each streak has
								// its own start green and mid-life alpha.
								ptcl.w0 = 0.753425f * (1.0f - m_rand.GetFloat(0.5f));
								ptcl.w1 = 0.502935f;
								ptcl.w2 = 1.0f;
								ptcl.w3 = 0.753425f * (1.0f - m_rand.GetFloat(0.5f));
								ptcl.w4 = 0.0f;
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
		/// Runs on every Update even when elapsed_frame is 0; ages are then left as they are and
		/// vertices are rewritten from the current state.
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

			// Red and blue are the same for every particle this frame; only green and alpha are
			// set per particle below.
			m_update_color = true;
			color.r = color0.r * 0.502935f;
			color.b = color0.b;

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

				// rest counts the live slots still to visit, so the loop breaks after the last one
				// instead of scanning all 16.
				int rest = block.use_count;

				for (int i = m_blocks[j].ptcls.Length; --i >= 0; )
				{
					Ptcl ptcl = m_blocks[j].ptcls[i];

					if (ptcl.frame == float.MaxValue)
					{
						continue;
					}

					// Four vertices per slot: slot 3 of block 1 starts at 64 + 12 = 76.
					int v_idx = block.idx_top + (i << 2);

					float time;

					float frame_ratio, frame;

					/* 寿命 */
					if (is_update)
					{
						// A particle emitted 4 frames late arrives with frame -4 and gets age 4;
						// after that each update adds elapsed_frame.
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

						// Past 15 frames the quad is cleared and the slot freed; both counters
						// drop so the search can reuse it.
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
						// 0.066667 is 1/15, so frame_ratio runs 0 to 1 over the lifetime.
						frame_ratio = time * 0.066667f;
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

					// Width tapers to 20% of its start by the end of life (60% at frame_ratio
					// 0.5), while height stays at its spawn value.
					size.y = ptcl.scale_y;

					/* カラー更新 */
					{
						float g, t;

						t = frame_ratio;
						// Green weight moves linearly from w0 to w1 over the lifetime.
						g = ptcl.w0 + (ptcl.w1 - ptcl.w0) * t;

						color.g = color0.g * g;
					}

					{
						float t, a;
						t = frame_ratio;
						// Alpha goes from w2 to w3 over the first half of life and from w3 to w4
						// over the second; with w3 = 0.6 it is 0.8 at frame_ratio 0.25.
						if (t < 0.500000f)
						{
							t *= 2.0f;
							a = ptcl.w2 + (ptcl.w3 - ptcl.w2) * t;
						}
						else
						{
							t = (t - 0.5f) * 2.0f;
							a = ptcl.w3 + (ptcl.w4 - ptcl.w3) * t;
						}
						color.a = color0.a * a;
					}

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

					// The zero offset is rotated by the parent matrix; the parent position is then
					// added and later subtracted, leaving only the rotated offset.
					rot_mtx.GetRotate(out update_pos, ref update_pos);

					// 親の回転を合成
					rymUtil.QuaternionMul(ref next_rot, ref parent_rot);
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
						// The quad centre moves along its Y axis by 0.9 of its scaled height; at
						// height 2.5 and unit scale that is 2.25.
						shift = 0.900000f * (height * 1.000000f);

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
