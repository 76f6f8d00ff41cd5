/*
 * Draws a 16-slot pool of rotated quads for a damage effect. Each quad is emitted every 8 frames
 * at the plug's world position of that moment, then grows and darkens over a 15-frame life. Update
 * calls UpdateProc, which runs the emission timer and claims free slots in m_blocks, then Move,
 * which ages, frees and rewrites the vertices, UVs and colors of every live particle. A frame of
 * 1e+038f marks a free slot. A negative frame marks a particle emitted this update that still
 * needs its catch-up age. Init must run first, since it builds the mesh buffers and the blocks.
 */
using UnityEngine;
namespace eel
{
	internal class EeL_btl_damage_tornado_01p0 : rhyme.rymFXParticle2Base
	{
		class Ptcl
		{
			public float frame = 1e+038f;
			public Vector3 pos;
			public Vector3 init_pos;
			public rhyme.rymMatrix3x3 init_rot;
			public Quaternion rot;
			public uint unique;
		}
		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx)
			{
				// idx_top is the block's first vertex index; Init passes j * 64 because 16
				// particles take four vertices each, and Move adds i << 2 for slot i.
				this.idx_top = idx;
				for (int i = 0; i < ptcls.Length; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
		Block[] m_blocks;
		public EeL_btl_damage_tornado_01p0() : base(0)
		{
			//トレイル無し
			m_blocks = new Block[1];
		}
		public override void Init()
		{
			m_max_ptcl_num = 1;//このエフェクト内最大粒子数設定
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
			// Unity copies these arrays on assignment, so they are handed over again after Move
			// rewrites them; colors are not assigned here.
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void UpdateProc(float elapsed_frame, float cur_frame, bool enable_skip)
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
					Quaternion init_rot = m_plug.transform.rotation;
					rhyme.rymMatrix3x3 init_rot_mat = new rhyme.rymMatrix3x3();
					init_rot_mat.FromQuaternion(ref init_rot);
					while (m_emit_frame <= 0)
					{
						m_emit_frame += 8;
						float raw_time = plug_frame;
						float emit_per = raw_time / m_plug.frame_num;
						// emit_pos is how many frames ago this emission was due: with m_emit_frame
						// at -3 after the subtraction, adding 8 gives 5 and emit_pos 3.
						float emit_pos = 8f - m_emit_frame;

						{
							// An emission due more than 15 frames ago would already be past its
							// life and is skipped; from -20 the passes give emit_pos 20 (skipped),
							// 12 and 4.
							if (emit_pos <= 15)
							{
								Ptcl emit_ptcl = null;
								//エミットに利用出来るｾﾚﾌﾞﾗﾑを検索して取得（全てのﾊﾟｰﾃｨｸﾙ最大数に達している場合は何もしない）
								{
									int find_i = m_find_x;
									int find_k = m_find_y;
									// i budgets the checks: each miss decrements it and a hit
									// forces it to 0. The inner loop always finishes its block, so
									// a search starting mid-block wraps and covers all 16 slots
									// before giving up.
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

									// After the loop find_i is 0 and find_k has moved one block
									// on, so these lines replace the cursor saved on a hit; with
									// one block the next search restarts at slot 0.
									m_find_x = find_i;
									m_find_y = find_k;
								}
								if (emit_ptcl == null) { continue; }
								// The negative frame carries the catch-up age, which Move turns
								// positive on its next update.
								emit_ptcl.frame = -emit_pos;
								emit_ptcl.init_pos = init_pos;
								emit_ptcl.init_rot = init_rot_mat;
								emit_ptcl.pos.x = emit_ptcl.pos.y = emit_ptcl.pos.z = 0;
								// Orientation: one angle is 90° plus GetFloatSymmetry(45°), the
								// other two come from GetFloatSymmetry(360°), fixed for the
								// particle's life.
								float aa = 90 * Mathf.Deg2Rad + m_rand.GetFloatSymmetry(45 * Mathf.Deg2Rad);
								float bb = m_rand.GetFloatSymmetry(360 * Mathf.Deg2Rad);
								float cc = m_rand.GetFloatSymmetry(360 * Mathf.Deg2Rad);
								rhyme.rymUtil.QuaternionZXY(out emit_ptcl.rot, cc, aa, bb);
								emit_ptcl.unique = m_rand.GetUIntMax();
							}
						}
					}//間隔に収まるまで
				}//発生
			}

			//活動中のパーティクルを動かす
			Move(elapsed_frame);
		}


		void Move(float elapsed_frame)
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
			const float size = 4;
			Quaternion trs_rot = new Quaternion();
			Vector3 scale = new Vector3(1, 1, 1);
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			foreach (Block b in m_blocks)
			{
				if (b == null) { break; }
				if (b.use_count <= 0) { continue; }
				int ucnt = b.use_count;
				// ucnt starts at the block's live count and ends the walk once every live particle
				// has been handled.
				for (int i = 15; i >= 0; i--)
				{
					Ptcl p = b.ptcls[i];
					if (p.frame == 1.0e+38f) { continue; }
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

							// Past 15 frames the quad is cleared and the slot returned, keeping
							// use_count and m_active_num equal to the slots in use.
							if (p.frame > 15)
							{
								ClearVtx(idx);
								p.frame = 1e+038f;
								b.use_count--;
								m_active_num--;
								if (--ucnt == 0) { break; }//ブロック内のパーティクルの走査を終了
								continue;//このパーティクルは使われていない
							}
							time = (p.frame) / (float)(15);
						}
						else
						{
							raw_time = p.frame;
							time = (p.frame) / (float)(15);
						}
					}
					trs_rot = p.rot;

					//回転させるので、短軸長軸は無視して均等サイズになる
					float at = time;
					float pw;
					float ph;
					// Scale rises linearly from 0.1 to 1.0 of size, so 0.4 to 4 before plug
					// scaling.
					pw = (1.0f - 0.9f) + 0.9f * at;
					ph = (1.0f - 0.9f) + 0.9f * at;
					scale.x = size * pw;
					scale.y = size * ph;
					float cr, cg, cb;
					float wt = time;
					// Color keys at time 0, 0.2, 0.5 and 1, multiplied by the plug color; at time
					// 0.35 wt is 0.5, giving about r 0.472, g 0.377, b 0.751.
					if (wt < 0.2f)
					{
						wt *= (1.0f / 0.2f);
						cr = 1.0f + (0.753425f - 1.0f) * wt;
						cg = 1.0f + (0.753425f - 1.0f) * wt;
						cb = 1.0f;
					}
					else if (wt < 0.5f)
					{
						wt = (wt - 0.2f) * (1.0f / 0.3f);
						cr = 0.753425f + (0.189824f - 0.753425f) * wt;
						cg = 0.753425f + (0.0f - 0.753425f) * wt;
						cb = 1.0f + (0.502935f - 1.0f) * wt;
					}
					else
					{
						wt = (wt - 0.5f) * (1.0f / 0.5f);
						cr = 0.189824f + (0.0f - 0.189824f) * wt;
						cg = 0.0f;
						cb = 0.502935f + (0.0f - 0.502935f) * wt;
					}
					temp_color.r = color.r * cr;
					temp_color.g = color.g * cg;
					temp_color.b = color.b * cb;
					//テクスチャ左右反転
					if ((p.unique & (1 << 16)) == 0) { uv_s.x = uv1.x; uv_e.x = uv0.x; }
					else { uv_s.x = uv0.x; uv_e.x = uv1.x; }
					// Bits 16 and 17 of unique pick the horizontal and vertical flips
					// independently; a clear bit runs that axis from 1 to 0.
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
					// p.pos stays zero here, so the quad sits at init_pos, the plug position at
					// emission.
					p.init_rot.GetRotate(out pos, ref pos);
					pos.x += p.init_pos.x;
					pos.y += p.init_pos.y;
					pos.z += p.init_pos.z;
					Rot2VecBB(out upv, out sidev, ref trs_rot);                               //回転
					// Vertices are stored relative to the current plug position; since init_pos is
					// fixed, a moving plug changes this offset every frame.
					pos.x -= plug_pos.x;
					pos.y -= plug_pos.y;
					pos.z -= plug_pos.z;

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
