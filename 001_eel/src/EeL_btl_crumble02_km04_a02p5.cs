/*
 * Runs a hand-built particle effect from a fixed pool of 48 particles in three blocks of 16, each
 * drawn as one four-vertex quad stretched along its direction of motion. Init must run first,
 * because it builds the mesh and the blocks. Each Update then emits new particles, advances and
 * draws the live ones through ParticlesUpdate, and copies the vertex and UV arrays into the mesh.
 * Emission claims free slots by scanning from the shared cursor m_find_x/m_find_y, and
 * ParticlesUpdate frees a slot again by setting its frame back to float.MaxValue.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
	// 破片04用の自作パーティクルお
	// 1ブロック16パーティクル。
	// ブロックの個数はm_blocksで変更可能

	// ParticleSystemが使えない時用ｗｗｗ
	class EeL_btl_crumble02_km04_a02p5 : rhyme.rymFXParticle2Base
	{
		public EeL_btl_crumble02_km04_a02p5()
			:
		base(5)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 40;
			InitMesh(3 * 16, new Color(1, 1, 1, 1) * m_plug.real_color, new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() });
			for (int i = 0; i < 3; i++)
			{
				// Each block's first vertex is i * 64, at four vertices per particle, so particle
				// 5 of block 2 draws at vertex 128 + 5 * 4 = 148.
				m_blocks[i] = new Block(i * 16 * 4);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			__baseFX_Update(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void __baseFX_Update(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float elapsed = cur_frame - m_plug.start;
			var is_enable = m_plug.IsEnable(cur_frame);
			if (is_enable && CanEmit())
			{
				// m_emit_frame counts down, and each pass of the loop below emits one batch and
				// adds 2, so a backlog is made up in a single call. For example, starting from 0
				// with elapsed_frame 5, the loop runs at -5, -3 and -1 and stops at 1, giving
				// three batches.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					Vector3 pos = m_plug.transform.position;

					Quaternion rot = m_plug.transform.rotation;
					rymMatrix3x3 mat = new rymMatrix3x3();
					mat.FromQuaternion(ref rot);

					Vector3 scale = m_plug.transform.lossyScale;
					// A lossy scale within 1e-06 of 1 on every axis is flagged by storing
					// float.MaxValue in scale.x, and that flag leaves the per-particle drift
					// unscaled.
					if (
						Mathf.Abs(1 - scale.x) < 1e-06f &&
						Mathf.Abs(1 - scale.y) < 1e-06f &&
						Mathf.Abs(1 - scale.z) < 1e-06f)
					{
						scale.x = float.MaxValue;
					}

					while (m_emit_frame <= 0.0f)
					{
						float ratio = elapsed / m_plug.frame_num;

						// １ループにつき何個だすかか・・・
						int emit_cnt = 8;

						// This is how many frames late the batch is. A particle whose life is
						// shorter would already be dead and is skipped. The rest start with a
						// negative frame, so their first update ages them by this amount.
						float emit_frame = -m_emit_frame;
						for (; emit_cnt > 0; --emit_cnt)
						{
							float life = 20 + m_rand.GetFloatSymmetry(10);
							if (emit_frame > life) continue;

							// 空いている箱を探して投入（実体は数値）
							Ptcl p = null;
							{
								// Scans for a free slot starting at the cursor, wrapping from the
								// last block to block 0 until all 48 slots have been counted;
								// setting j = 0 ends the scan once a slot is claimed. Afterwards
								// the cursor sits at slot 0 of the block after the last one
								// scanned. If every slot is busy, p stays null and the particle is
								// dropped.
								int block_x = m_find_x;
								int block_y = m_find_y;
								for (int j = m_blocks.Length * 16; j > 0; )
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
									if (++block_y >= m_blocks.Length) block_y = 0;
								}
								m_find_x = block_x;
								m_find_y = block_y;
							}
							if (p == null) continue;

							p.life = life;
							p.frame = -emit_frame;
							p.init_pos = pos;

							// fv0 is the drift per frame: (0, 0.05, -0.05) rotated by the emitter
							// rotation, then multiplied by the lossy scale unless the scale was
							// flagged as 1.
							mat.GetRotate(out p.fv0, 0, 0.05f, -0.05f);
							if (scale.x != float.MaxValue)
							{
								p.fv0.x *= scale.x;
								p.fv0.y *= scale.y;
								p.fv0.z *= scale.z;
							}

							// 発生球
							p.pos.x = m_rand.GetFloatSymmetry(0.8f);
							p.pos.y = m_rand.GetFloatSymmetry(0.8f);
							p.pos.z = 0;

							// 初期速度
							p.speed = p.pos;
							p.speed.Normalize();
							rymUtil.RotateZXY(ref p.speed,
								m_rand.GetFloatSymmetry(Mathf.Deg2Rad * 30),
								m_rand.GetFloatSymmetry(Mathf.Deg2Rad * 30),
								m_rand.GetFloatSymmetry(Mathf.Deg2Rad * 30));

							// unique
							p.unique = m_rand.GetUIntMax();

							p.prev_pos.x = float.MaxValue;
							p.move_dir.x = float.MaxValue;
						}
						m_emit_frame += 2;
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

			// 上から下へと縦に詰めているだけ
			Color col = m_plug.real_color;
			Color tmp_col = new Color();
			m_update_color = true;
			tmp_col.r = col.r;
			tmp_col.a = col.a;

			Vector3 wh = new Vector3(1, 1, 1);

			Vector2[] stream_uv = m_uvs;
			Color[] stream_col = m_colors;

			Vector3 tmp_normal;

			foreach(var block in m_blocks)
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

					float ratio, frame;
					// 経過時間を使わない生成時の計算だと少しコストが高いかも
					if (is_use_elapsed)
					{
						// 経過フレーム加算
						if (p.frame >= 0)
						{
							frame = elapsed_frame;
							p.frame += frame;
						}
						else
						{
							frame = -p.frame;
							p.frame = frame;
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
						ratio = p.frame / p.life;

						// 移動量計算（ぶーんぶーんww）
						{
							frame *= 0.10f;

							p.pos.x = p.pos.x + p.speed.x * frame;
							p.pos.y = p.pos.y + p.speed.y * frame;
							p.pos.z = p.pos.z + p.speed.z * frame;
						}

						
					}
					else
					{
						// 時間経過率
						frame = p.frame;
						ratio = frame / p.life;
					}

					// 時間経過率からサイズ計算
					float size, aaa;
					{
						var z = ratio;

						// Size and aaa are piecewise linear over life. In the first quarter, size
						// falls from 1 to 0.08 and aaa from 1 to 0.8; over the rest, size falls to
						// 0.02 and aaa to 0.2. For example, ratio 0.5 gives z = 0.333, size 0.06
						// and aaa 0.6, so wh is 0.03 across the motion and 0.3 along it.
						if (z < 0.25f)
						{
							z *= 4;
							size = 1 + (0.08f - 1f) * z;
							aaa = 1 +  (0.8f - 1f) * z;
						}
						else
						{
							z = (z - 0.25f) * 1.333333f;
							size = 0.08f + (0.02f - 0.08f) * z;
							aaa =  0.8f + (0.2f - 0.8f) * z;
						}
						wh.x = (0.20f * 2.5f) * size;
						wh.y = (0.20f * 2.5f) * aaa;
					}

					// 時間経過率から色計算（いろ）
					{
						float v, a;
						{
							var z = ratio;
							// Applies an ease-out z(2 - z). At ratio 0.5, z is 0.75, so green is
							// scaled by about 0.315 and blue by about 0.188. Over the full life,
							// green's factor goes from about 0.503 to 0.252 and blue's from about
							// 0.753 to 0.
							z = -z * (z - 2);
							v = 0.502935f - 0.250489f * z;
							a = 0.753425f - 0.753425f * z;
						}
						tmp_col.g = col.g * v;
						tmp_col.b = col.b * a;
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

					center.x = center.x + trans.x;
					center.y = center.y + trans.y;
					center.z = center.z + trans.z;

					// 回転量計算（１個分
					{
						// Drift grows linearly with age, and a fall term grows as age(age + 1)/2 *
						// 0.002. At age 10 this gives 10 * fv0 plus a drop of 55 * 0.002 = 0.11 in
						// y.
						float v = p.frame;
						center.x += v * p.fv0.x;
						center.y += v * p.fv0.y;
						center.z += v * p.fv0.z;

						var z = (v * 0.5f * (v + 1));
						center.y += z * -0.002f;// 最低重量ww
					}

					// 移動方向
					if(p.prev_pos.x == float.MaxValue)
					{
						p.prev_pos = center - trans;
						if (--cnt == 0) break;
						continue;
					}
					else
					{
						Vector3 vv;
						vv.x = center.x - trans.x - p.prev_pos.x;
						vv.y = center.y - trans.y - p.prev_pos.y;
						vv.z = center.z - trans.z - p.prev_pos.z;
						float len = vv.x * vv.x + vv.y * vv.y + vv.z * vv.z;
						// 動く・・・？
						if (len > 0.0001f)
						{
							len = 1.0f / Mathf.Sqrt(len);
							vv.x *= len;
							vv.y *= len;
							vv.z *= len;
							p.move_dir = vv;
							p.prev_pos = center - trans;
						}
						else
						{
							// 動いていない場合は前のデータを使い、それも計算できなければ（初っ端とか）飛ばす
							if (p.move_dir.x != float.MaxValue)
							{
								vv = p.move_dir;
							}
							else
							{
								if (--cnt == 0) break;
								continue;
							}
						}

						// 法線が移動ベクトルに直交しているか
						if(vv.x == 0 && vv.y == 0 && vv.z == 0)
						{
							tmp_normal = _cam_right;
						}
						else
						{
							// カメラに向くクロスベクトルを作る
							float cam_dir_x = _cam_pos.x - center.x;
							float cam_dir_y = _cam_pos.y - center.y;
							float cam_dir_z = _cam_pos.z - center.z;
							tmp_normal.x = vv.y * cam_dir_z - cam_dir_y * vv.z;
							tmp_normal.y = vv.z * cam_dir_x - cam_dir_z * vv.x;
							tmp_normal.z = vv.x * cam_dir_y - cam_dir_x * vv.y;
							tmp_normal.Normalize();
						}

						// 位置を戻す
						center.x = center.x - trans.x;
						center.y = center.y - trans.y;
						center.z = center.z - trans.z;

						// スケール
						float wh_x = wh.x * scale.x;
						float wh_y = wh.y * scale.y;

						// 位置が決まったので外積を使って四角
						tmp_normal.x *= wh_x;
						tmp_normal.y *= wh_x;
						tmp_normal.z *= wh_x;

						vv.x *= wh_y;
						vv.y *= wh_y;
						vv.z *= wh_y;

						// 頂点を打つ！
						SetVtxPos(v_idx, ref center, ref tmp_normal, ref vv);
						SetVtxUV(stream_uv, v_idx, ref uv_top, ref uv_bottom);
						SetVtxColor(stream_col, v_idx, ref tmp_col);

						// 処理終わりの場合は次へ
						if (--cnt == 0) break;
					}					
				}
			}
		}


		/// <summary>
		/// One pool slot. A frame of float.MaxValue marks the slot free, and a negative frame marks
		/// a late-emitted particle that has not been updated yet.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;

			public float frame = float.MaxValue;
			public Vector3 prev_pos;
			public Vector3 move_dir;
			public Vector3 fv0;
			public uint unique;				// 対角情報は32ビットまとめる
		};

		 /// <summary>
		 /// use_count lets ParticlesUpdate stop scanning a block once every live particle in it has
		 /// been handled. idx_top is the block's first vertex.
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

		Block[] m_blocks = new Block[3];
	}
}
