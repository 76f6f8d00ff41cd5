/*
 * Runs a hand-built particle effect from one block of 16 pooled particles, each drawn as a
 * randomly rotated quad. The quad plays a four-frame animation laid out as the four quadrants of
 * the texture. Init must run before Update, which emits, then updates through ParticlesUpdate,
 * then copies vertices and UVs into the mesh. Emission comes in bursts of about 8 particles
 * separated by randomized delays. A slot is claimed by scanning from the cursor m_find_x/m_find_y
 * and freed by setting its frame back to float.MaxValue.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	// エレクトリックフレアリング
	class EeL_btl_crumble02_km04_a03p0 : rhyme.rymFXParticle2Base
	{
		public EeL_btl_crumble02_km04_a03p0()
			:
			base(0)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 4;

			InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() });
			for (int i = 0; i < 1; ++i)
			{
				m_blocks[i] = new Block(i * 16 * 4);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			__baseFX_Update(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		/// <summary>
		/// Lower-left corner of each animation frame in a 2 x 2 sheet, indexed by life ratio.
		/// </summary>
		static Vector2[] ms_uvs = new Vector2[] {
			new Vector2(0.0f,	0.5f),
			new Vector2(0.5f,	0.5f),
			new Vector2(0.0f,	0.0f),
			new Vector2(0.5f,	0.0f),
		};

		void __baseFX_Update(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float elapsed = cur_frame - m_plug.start;
			var is_enable = m_plug.IsEnable(cur_frame);
			if (is_enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					Vector3 pos = m_plug.transform.position;

					while (m_emit_frame <= 0.0f)
					{
						float ratio = elapsed / m_plug.frame_num;

						// １ループにつき何個だすか・・・
						float emit_cnt = 8 + m_rand.GetFloatSymmetry(4);
						// The burst size is truncated after adding 0.1. For example, 11.95 becomes
						// 12.05 and then 12, while 5.3 becomes 5.
						int ecnt = (int)(emit_cnt + 0.1f);
						if (ecnt > 0)
						{
							float emit_frame = -m_emit_frame;
							for (; ecnt > 0; --ecnt)
							{
								float life = 12 + m_rand.GetFloatSymmetry(8);
								if (emit_frame > life) continue;

								// find
								Ptcl p = null;
								{
									int block_x = m_find_x;
									int block_y = m_find_y;
									// With one block, the scan covers the 16 slots and block_y
									// always wraps back to 0.
									for (int j = (int)16; j > 0; )
									{
										var block = m_blocks[block_y];
										for (; block_x < 16; ++block_x, --j)
										{
											if (block.ptcls[block_x].frame == float.MaxValue)
											{
												p = block.ptcls[block_x];
												block.use_count++;
												m_active_num++;

												m_find_x = block_x + 1;
												m_find_y = block_y;

												j = 0;
												break;
											}
										}
										block_x = 0;
										if (++block_y >= 1) block_y = 0;
									}
									m_find_x = block_x;
									m_find_y = block_y;
								}
								if (p == null) continue;

								p.life = life;
								p.frame = -emit_frame;
								p.init_pos = pos;

								p.pos.x = m_rand.GetFloatSymmetry(0.8f);
								p.pos.y = m_rand.GetFloatSymmetry(0.8f);
								p.pos.z = 0;

								// Gives each quad a random spin about Z.
								float enable = m_rand.GetFloatSymmetry(2 * Mathf.PI);
								rymUtil.QuaternionZXY(out p.rot, enable, 0, 0);

								// Base width and height scales around 0.375, each randomized
								// separately.
								float s = 0.375f + m_rand.GetFloatSymmetry(0.125f);
								float a = 0.375f + m_rand.GetFloatSymmetry(0.125f);
								p.scale_x = s;
								p.scale_y = a;

								// unique
								p.unique = m_rand.GetUIntMax();

								// cw
								float x = m_rand.GetFloatSymmetry(0.2f);
								p.w0 = 1;
								p.w1 = 1.2f + x;
								p.w2 = 1;
								p.w3 = 1.2f + x;
								p.w4 = 1;
								p.w5 = 1 + x;
							}
						}

						// The delay is clamped to at least 1 frame, so each pass raises
						// m_emit_frame and the while loop is sure to end.
						float emit_frame1 = 30 + m_rand.GetFloatSymmetry(20);
						m_emit_frame += emit_frame1 >= 1 ? emit_frame1 : 1;
					}
				}
			}

			ParticlesUpdate(elapsed_frame);
		}

		void ParticlesUpdate(float elapsed_frame)
		{
			// ローカル化する
			Vector3 trans;
			Quaternion rot;
			Vector3 scale;
			rymMatrix3x3 m;
			Vector3 dummy0, dummy1, dummy2;
			bool is_trs = GetTRS(out trans, out rot, out scale, out m, out dummy0, out dummy1, out dummy2);

			// 経過時間を使って速度や回転を計算に使うか
			bool is_use_elapsed = elapsed_frame > 0.0f;

			Vector2 zero_uv = new Vector2(0, 0);
			Vector2 one_uv = new Vector2(1, 1);
			Vector2 uv_top = new Vector2();
			Vector2 uv_bottom = new Vector2();

			Quaternion f_rot;

			// 上から下へと縦に詰めているだけ
			Color col = m_plug.real_color;
			Color tmp_col = new Color();
			m_update_color = true;
			// Blue and alpha are copied from the plug colour, while red and green fade per
			// particle.
			tmp_col.b = col.b;
			tmp_col.a = col.a;

			Vector3 wh = new Vector3(1, 1, 1);

			Vector2[] stream_uv = m_uvs;
			Color[] stream_col = m_colors;

			foreach (var block in m_blocks)
			{
				if (block == null) break;
				if (block.use_count == 0) continue;
				int cnt = block.use_count;

				// アクティブリストを逆順に走査し
				// １個アクティブなパーティクルを処理するたびにデクリメント、
				// カウンタが0になればそこでbreakと行ったふうに早期に終了するごとにする
				for (int i = (int)(16 - 1); i >= 0; --i)
				{
					var p = block.ptcls[i];
					if (p.frame == float.MaxValue) continue;

					int v_idx = block.idx_top + (i << 2);

					float ratio, _frame;
					// 経過時間を使わない生成時の計算だと少しコストが高いかも
					if (is_use_elapsed)
					{
						// 経過フレーム加算
						if (p.frame >= 0)
						{
							_frame = elapsed_frame;
							p.frame += _frame;
						}
						else
						{
							_frame = -p.frame;
							p.frame = _frame;
						}

						// オーバーしていたら削除し、で次のパーティクル
						if (p.frame > p.life)
						{
							ClearVtx(v_idx);
							p.frame = float.MaxValue;

							block.use_count--;
							m_active_num--;

							if (--cnt == 0) break;
							continue;
						}

						// 時間経過率
						_frame = p.frame;
						ratio = _frame / p.life;
					}
					else
					{
						// 時間経過率
						_frame = p.frame;
						ratio = _frame / p.life;
					}

					f_rot = p.rot;

					float wi, he, ms;
					// 時間経過率からサイズ計算
					{
						var z = ratio;
						// Growth follows ratio squared. At ratio 0.5 and x = 0, z is 0.25 and wi =
						// 1 + 0.2 * 0.25 = 1.05, so the width is scale_x * 1.05.
						z *= z;
						wi = p.w0 + (p.w1 - p.w0) * z;
						he = p.w2 + (p.w3 - p.w2) * z;
						ms = p.w4 + (p.w5 - p.w4) * z;

						wh.x = p.scale_x * wi;
						wh.y = p.scale_y * he;
					}

					// 時間経過率から色計算（いろ）
					{
						float v, a;
						{
							var z = ratio;
							// Red and green fade as 1 - ratio², which is 0.75 at ratio 0.5 and 0
							// at the end of life.
							z *= z;
							v = 1 - z;
							a = 1 - z;
						}
						tmp_col.r = col.r * v;
						tmp_col.g = col.g * a;
					}

					// UV座標
					if ((p.unique & 0x00010000) == 0)
					{
						uv_top.x = one_uv.x;
						uv_bottom.x = zero_uv.x;
					}
					else
					{
						uv_top.x = zero_uv.x;
						uv_bottom.x = one_uv.x;
					}

					if ((p.unique & 0x00020000) == 0)
					{
						uv_top.y = one_uv.y;
						uv_bottom.y = zero_uv.y;
					}
					else
					{
						uv_top.y = zero_uv.y;
						uv_bottom.y = one_uv.y;
					}

					{
						// The frame index is ratio * 3.999 truncated, giving 0 to 3 for ratios 0
						// to 1. For example, ratio 0.6 gives 2.399, so index 2 with corner (0, 0).
						// Unmirrored, that yields uv_top (0.5, 0.5) and uv_bottom (0, 0), the
						// lower-left quadrant. A mirror bit swaps top and bottom on that axis
						// within the same quadrant.
						uint uint_ = (uint)(ratio * (4 - 0.001f));
						if ((p.unique & 0x00010000) == 0)
						{
							// x
							uv_top.x = (uv_top.x - (1 - ms_uvs[uint_].x)) + 0.5f;
							uv_bottom.x = uv_top.x - 0.5f;
						}
						else
						{
							// x
							uv_top.x = uv_top.x + ms_uvs[uint_].x;
							uv_bottom.x = uv_top.x + 0.5f;
						}

						if ((p.unique & 0x00020000) == 0)
						{
							// y
							uv_top.y = (uv_top.y - (1 - ms_uvs[uint_].y)) + 0.5f;
							uv_bottom.y = uv_top.y - 0.5f;
						}
						else
						{
							// y
							uv_top.y = uv_top.y + ms_uvs[uint_].y;
							uv_bottom.y = uv_top.y + 0.5f;
						}
					}

					// 座標
					Vector3 center;
					if (is_trs)
					{
						center.x = p.pos.x * scale.x;	// ローカルスケール
						center.y = p.pos.y * scale.y;
						center.z = p.pos.z * scale.z;
					}
					else
					{
						center = p.pos;
					}

					// ローカル空間からワールド空間へ
					m.GetRotate(out center, ref center);
					center.x += trans.x;
					center.y += trans.y;
					center.z += trans.z;

					Vector3 vec_up, vec_right;
					Rot2VecBB(out vec_up, out vec_right, ref f_rot);

					center.x -= trans.x;
					center.y -= trans.y;
					center.z -= trans.z;

					// スケール
					float wh_x = wh.x * scale.x;
					float wh_y = wh.y * scale.y;

					// 位置が決まったので外積を使って四角
					vec_up.x *= wh_x;
					vec_up.y *= wh_x;
					vec_up.z *= wh_x;

					vec_right.x *= wh_y;
					vec_right.y *= wh_y;
					vec_right.z *= wh_y;

					// 頂点を打つ！
					SetVtxPos(v_idx, ref center, ref vec_up, ref vec_right);
					SetVtxUV(stream_uv, v_idx, ref uv_top, ref uv_bottom);
					SetVtxColor(stream_col, v_idx, ref tmp_col);

					// 処理終わりの場合は次へ
					if (--cnt == 0) break;
				}
			}
		}

		class Ptcl
		{
			// 計算用ベクトル
			public Vector3 pos;
			public Vector3 init_pos;

			public float life;
			// 回転、拡縮係数
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;				// 対角情報は32ビットまとめる
			public float w0;
			public float w1;
			public float w2;
			public float w3;
			public float w4;
			public float w5;

			public float frame = float.MaxValue;
		};

		/// <summary>
		/// Sixteen slots whose shared use_count lets the update loop stop early. idx_top is the
		/// block's first vertex.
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
			public Ptcl[] ptcls = new Ptcl[16];
			public int use_count;
			public int idx_top;
		};

		Block[] m_blocks = new Block[1];
	}
}
