/*
 * Draws up to 16 spinning quads from a pool, emitting one every 4 frames and letting each live 12
 * frames. Every quad is centred on the plug itself. UpdateProc claims free slots and gives each
 * particle a random base rotation, size and flip bits, plus a spin end angle w1. Move ages
 * particles, frees those past 12 frames and rebuilds each quad. The quad's rotation turns from w0
 * to w1 over its life on top of the base rotation. Its size pulses up and back down, and its color
 * fades in from black, shifts to purple, then fades out.
 */
using UnityEngine;
namespace eel
{
	internal class EeL_btl_damage_tornado_01p2 : rhyme.rymFXParticle2Base
	{
		class Ptcl
		{
			public float frame = 1e+038f;
			public Vector3 pos;
			public Vector3 init_pos;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public float w0, w1;
		}
		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < ptcls.Length; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
		Block[] m_blocks;
		public EeL_btl_damage_tornado_01p2() : base(2)
		{
			//トレイル無し
			m_blocks = new Block[1];
		}
		public override void Init()
		{
			m_max_ptcl_num = 3;//このエフェクト内最大粒子数設定
			Vector2[] uvs = new Vector2[] {
				new Vector2(0, 0),
				new Vector2(0, 0),
				new Vector2(0, 0),
				new Vector2(0, 0),
			};
			//バッファの初期化
			InitMesh(1 * 16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);
			//ブロックを作る
			for (int j = 0; j < m_blocks.Length; j++)
			{
				m_blocks[j] = new Block(j * 64);
			}
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			UpdateProc(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		private void UpdateProc(
				float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float plug_frame = cur_frame - m_plug.start;
			bool plug_enable = m_plug.IsEnable(cur_frame);
			if (plug_enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					//パーティクル発生
					Vector3 init_pos = m_plug.transform.position;
					while (m_emit_frame <= 0)
					{
						// Four frames per emission: from m_emit_frame 1 and elapsed 6 the timer
						// reaches -5, giving emit_pos 5 and then 1, so two particles in one
						// update.
						m_emit_frame += 4;
						float raw_time = plug_frame;
						float emit_per = raw_time / m_plug.frame_num;
						float emit_pos = 4f - m_emit_frame;

						{
							// Emissions due more than 12 frames ago, the particle life, are
							// dropped.
							if (emit_pos <= 12)
							{
								Ptcl emit_ptcl = null;
								//エミットに利用出来るｾﾚﾌﾞﾗﾑを検索して取得（全てのﾊﾟｰﾃｨｸﾙ最大数に達している場合は何もしない）
								{
									int find_i = m_find_x;
									int find_k = m_find_y;
									for (int i = 16; i > 0; )
									{
										Block block = m_blocks[find_k];
										for (; find_i < 16; find_i++)
										{
											if (block.ptcls[find_i].frame == 1e+038f)
											{
												//セレブラムを捕獲
												emit_ptcl = block.ptcls[find_i];
												//ブロックの使用数を増やす
												block.use_count++;
												//現在のパーティクル数を増やす
												m_active_num++;
												//次回に備えて検索開始位置を保存
												m_find_x = find_i + 1;
												m_find_y = find_k;
												i = 0;
												break;
											}
											i--;
										}//固定数分ループ

										find_i = 0;
										if (++find_k >= m_blocks.Length) { find_k = 0; }
									}//全検索

									// The cursor saved on a hit is overwritten here with slot 0 of
									// the next block, wrapping to block 0.
									m_find_x = find_i;
									m_find_y = find_k;
								}
								if (emit_ptcl == null) { continue; }
								// The negative frame is the catch-up age; Move converts it on its
								// next update.
								emit_ptcl.frame = -emit_pos;
								emit_ptcl.init_pos = init_pos;
								emit_ptcl.pos.x = emit_ptcl.pos.y = emit_ptcl.pos.z = 0;
								float ab = m_rand.GetFloatSymmetry(360 * Mathf.Deg2Rad);
								// Base rotation uses GetFloatSymmetry(360°) as the first
								// QuaternionZXY angle with the other two zero.
								rhyme.rymUtil.QuaternionZXY(out emit_ptcl.rot, ab, 0, 0);
								float scl_x = 1.0f + m_rand.GetFloatSymmetry(0.2f);
								float scl_y = 1.0f + m_rand.GetFloatSymmetry(0.2f);
								emit_ptcl.scale_x = scl_x;
								emit_ptcl.scale_y = scl_y;
								emit_ptcl.unique = m_rand.GetUIntMax();
								emit_ptcl.w0 = 0;
								// Spin runs from w0 = 0 to w1 = GetFloatSymmetry(180°) across the
								// life.
								emit_ptcl.w1 = m_rand.GetFloatSymmetry(180.0f * Mathf.Deg2Rad);
							}
						}
					}//間隔に収まるまで
				}//発生
			}

			//活動中のパーティクルを動かす
			Move(elapsed_frame);
		}
		private void Move(float elapsed_frame)
		{
			Vector3 plug_pos, plug_scale, plug_pos_mul, pos, bb0, bb1;
			Quaternion plug_rot;
			rhyme.rymMatrix3x3 plug_mat;
			bool trs_enable = GetTRS(out plug_pos, out plug_rot, out plug_scale, out plug_mat, out plug_pos_mul, out bb0, out bb1);
			bool update = elapsed_frame > 0;

			Vector2 uv0 = new Vector3(0 + 0, 0 + 0);
			Vector2 uv1 = new Vector3(0 + 1, 0 + 1);
			Vector2 uv_s, uv_e;
			Color color = m_plug.real_color;
			//ｺﾋﾟｯﾄして上書き指定
			Color temp_color = new Color();
			m_update_color = true;
			temp_color.a = color.a;
			Quaternion trs_rot = new Quaternion();
			Vector3 scale = new Vector3(1, 1, 1);
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			foreach (Block b in m_blocks)
			{
				if (b == null) { break; }
				if (b.use_count <= 0) { continue; }
				int ucnt = b.use_count;
				for (int i = 15; i >= 0; i--)
				{
					Ptcl p = b.ptcls[i];
					if (p.frame == 1.0e+038f) { continue; }
					int idx = b.idx_top + (i << 2);
					float time;
					{
						float raw_time;
						if (update)
						{
							if (p.frame >= 0)
							{
								raw_time = elapsed_frame; p.frame += raw_time;
							}
							else
							{
								raw_time = -p.frame; p.frame = raw_time;
							}

							// Past 12 frames the quad is cleared and the slot freed, keeping
							// use_count and m_active_num matched to slots in use.
							if (p.frame > 12)
							{
								ClearVtx(idx);
								p.frame = 1e+038f;
								b.use_count--;
								m_active_num--;
								if (--ucnt == 0) { break; }//ブロック内のパーティクルの走査を終了
								continue;//このパーティクルは使われていない
							}
							time = (p.frame) / (float)(12);
						}
						else
						{
							raw_time = p.frame;
							time = (p.frame) / (float)(12);
						}
					}

					float wt;
					float wt_f = time;
					// Spin angle is interpolated by life fraction and combined with the base
					// rotation, so at time 0.5 the extra turn is half of w1.
					wt = p.w0 + (p.w1 - p.w0) * wt_f;
					rhyme.rymUtil.QuaternionZXY(out trs_rot, wt, 0, 0);
					rhyme.rymUtil.QuaternionMul(ref trs_rot, ref p.rot);
					float pw;
					float ph;
					float pt = time;
					// Size rises from 0.8 to 1.0 at half life, then returns to 0.8; at time 0.25
					// pw is 0.9.
					if (pt < 0.5f)
					{
						pt *= (1.0f / 0.5f);
						pw = 0.8f + (1.0f - 0.8f) * pt;
						ph = 0.8f + (1.0f - 0.8f) * pt;
					}
					else
					{
						pt = (pt - 0.5f) * (1.0f / 0.5f);
						pw = 1.0f + (0.8f - 1.0f) * pt;
						ph = 1.0f + (0.8f - 1.0f) * pt;
					}

					scale.x = p.scale_x * pw;
					scale.y = p.scale_y * ph;
					float cr, cg, cb;
					float wt2 = time;
					// All three channels rise together from 0 to 1 by time 0.2, head toward r
					// 0.127202, g 0, b 0.502935 by 0.5, then fade to 0 at the end.
					if (wt2 < 0.2f)
					{
						wt2 *= (1.0f / 0.2f);
						cr = wt2;
						cg = wt2;
						cb = wt2;
					}
					else if (wt2 < 0.5f)
					{
						wt2 = (wt2 - 0.2f) * (1.0f / 0.3f);
						cr = 1.0f + (0.127202f - 1.0f) * wt2;
						cg = 1.0f + (0.0f / 255.0f - 1.0f) * wt2;
						cb = 1.0f + (0.502935f - 1.0f) * wt2;
					}
					else
					{
						wt2 = (wt2 - 0.5f) * (1.0f / 0.5f);
						cr = 0.127202f + (0.0f - 0.127202f) * wt2;
						cg = 0.0f / 255.0f;
						cb = 0.502935f + (0.0f - 0.502935f) * wt2;
					}
					temp_color.r = color.r * cr;
					temp_color.g = color.g * cg;
					temp_color.b = color.b * cb;
					//テクスチャ左右反転
					if ((p.unique & (1 << 16)) == 0) { uv_s.x = uv1.x; uv_e.x = uv0.x; }
					else { uv_s.x = uv0.x; uv_e.x = uv1.x; }
					//テクスチャ上下反転
					if ((p.unique & (1 << 17)) == 0) { uv_s.y = uv1.y; uv_e.y = uv0.y; }
					else { uv_s.y = uv0.y; uv_e.y = uv1.y; }

					Vector3 upv, sidev;

					if (trs_enable)
					{
						pos.x = p.pos.x * plug_scale.x;
						pos.y = p.pos.y * plug_scale.y;
						pos.z = p.pos.z * plug_scale.z;
					}
					else
					{
						pos = p.pos;
					}
					// p.pos stays zero, so after rotation and the plug position is added and
					// removed the offset is zero and each quad sits at the plug origin.
					plug_mat.GetRotate(out pos, ref pos);
					pos.x += plug_pos.x;
					pos.y += plug_pos.y;
					pos.z += plug_pos.z;
					Rot2VecBB(out upv, out sidev, ref trs_rot);                               //回転
					pos.x -= plug_pos.x;
					pos.y -= plug_pos.y;
					pos.z -= plug_pos.z;

					// The random size factors times the plug scale set the lengths of the two axis
					// vectors.
					float s0 = scale.x * plug_scale.x, s1 = scale.y * plug_scale.y;
					upv.x *= s0; upv.y *= s0; upv.z *= s0;//スケール
					sidev.x *= s1; sidev.y *= s1; sidev.z *= s1;//スケール
					SetVtxPos(idx, ref pos, ref upv, ref sidev);
					SetVtxUV(uvs, idx, ref uv_s, ref uv_e);
					SetVtxColor(colors, idx, ref temp_color);
					if (--ucnt == 0) { break; }//ブロック内のパーティクルの走査を終了
				}//ブロックの走査
			}//エフェクト全てのブロックの走査
		}

	}//EeL_btl_damage_tornado_01
}//eel
