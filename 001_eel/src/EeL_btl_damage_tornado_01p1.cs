/*
 * Emits one small quad per frame, up to 10 frames in arrears, from a 16-slot pool. Each quad flies
 * along a random unit direction around the plug's current position and is stretched along its
 * motion and turned toward the camera. UpdateProc claims slots and seeds each particle's speed,
 * size and flip bits, then Move advances positions, ages and frees particles and rewrites their
 * vertices. prev_pos and move_dir start with x at 1e+038f to mean "not yet known", and Move draws
 * nothing for a particle until both give a direction. Each quad widens, lengthens and fades from
 * cyan through blue to black over 10 frames.
 */
using UnityEngine;
namespace eel
{
	internal class EeL_btl_damage_tornado_01p1 : rhyme.rymFXParticle2Base
	{
		class Ptcl
		{
			public float frame = 1e+038f;
			public Vector3 pos;
			public Vector3 init_pos;
			public Vector3 speed;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public Vector3 prev_pos;
			public Vector3 move_dir;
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
		public EeL_btl_damage_tornado_01p1() : base(1)
		{
			//トレイル無し
			m_blocks = new Block[1];
		}
		public override void Init()
		{
			m_max_ptcl_num = 10;//このエフェクト内最大粒子数設定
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
					while (m_emit_frame <= 0)
					{
						// One particle is due per frame, so an update of 3.5 elapsed frames from 0
						// emits at emit_pos 3.5, 2.5, 1.5 and 0.5.
						m_emit_frame += 1;
						float raw_time = plug_frame;
						float emit_per = raw_time / m_plug.frame_num;
						float emit_pos = 1f - m_emit_frame;

						{
							// Emissions due more than 10 frames ago are past the 10-frame life and
							// skipped.
							if (emit_pos <= 10)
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

									// This overwrites the cursor saved on a hit with slot 0 of the
									// next block, wrapping to block 0 here.
									m_find_x = find_i;
									m_find_y = find_k;
								}
								if (emit_ptcl == null) { continue; }
								// Negative frame holds the catch-up age; Move turns it into the
								// particle's age on its next update.
								emit_ptcl.frame = -emit_pos;
								emit_ptcl.init_pos = init_pos;
								emit_ptcl.pos.x = emit_ptcl.pos.y = emit_ptcl.pos.z = 0;
								// The three symmetric random components are normalized, giving a
								// unit direction; speed is applied in plug space in Move.
								emit_ptcl.speed.x = m_rand.GetFloatSymmetry();
								emit_ptcl.speed.y = m_rand.GetFloatSymmetry();
								emit_ptcl.speed.z = m_rand.GetFloatSymmetry();
								emit_ptcl.speed.Normalize();
								// Width factor is 0.2 plus GetFloatSymmetry(0.1), length factor
								// 0.75 plus GetFloatSymmetry(0.4).
								float scl_x = 0.2f +
									m_rand.GetFloatSymmetry(0.1f);
								float scl_y = 0.75f +
									m_rand.GetFloatSymmetry(0.4f);
								emit_ptcl.scale_x = scl_x;
								emit_ptcl.scale_y = scl_y;
								emit_ptcl.unique = m_rand.GetUIntMax();
								// Only x is tested later, so setting x to 1e+038f is enough to
								// mark both vectors as unset.
								emit_ptcl.prev_pos.x = 1e+038f;
								emit_ptcl.move_dir.x = 1e+038f;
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
			Vector3 plug_pos, plug_scale, plug_pos_mul, pos, tt, vx;
			Quaternion plug_rot;
			rhyme.rymMatrix3x3 plug_mat;
			bool trs_enable = GetTRS(out plug_pos, out plug_rot, out plug_scale, out plug_mat, out plug_pos_mul, out tt, out vx);
			bool update = elapsed_frame > 0;

			Vector2 uv0 = new Vector3(0 + 0, 0 + 0);
			Vector2 uv1 = new Vector3(0 + 1, 0 + 1);
			Vector2 uv_s, uv_e;
			Color color = m_plug.real_color;
			//ｺﾋﾟｯﾄして上書き指定
			Color temp_color = new Color();
			m_update_color = true;
			temp_color.a = color.a;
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

							if (p.frame > 10)
							{
								ClearVtx(idx);
								p.frame = 1e+038f;
								b.use_count--;
								m_active_num--;
								if (--ucnt == 0) { break; }//ブロック内のパーティクルの走査を終了
								continue;//このパーティクルは使われていない
							}
							time = (p.frame) / (float)(10);
							{
								// Motion is 0.01 units per frame times the unit speed, using the
								// catch-up age on the first update; over the 10-frame life a
								// particle travels about 0.1 units before plug scaling.
								float elapsed2 = 0.01f * raw_time;
								p.pos.x += p.speed.x * elapsed2;
								p.pos.y += p.speed.y * elapsed2;
								p.pos.z += p.speed.z * elapsed2;
							}
						}
						else
						{
							raw_time = p.frame;
							time = (p.frame) / (float)(10);
						}
					}

					float at;
					{
						// Squaring time makes growth slow early and fast late: at time 0.5 at is
						// 0.25.
						at = time * 1;
						at *= at;
					}
					float pw;
					float ph;
					// Width grows from 0.2 to 1.0 of scale_x and length from 1.0 to 2.0 of
					// scale_y.
					pw = (1.0f - 0.8f) + 0.8f * at;
					ph = 1.0f + 1.0f * at;

					scale.x = p.scale_x * pw;
					scale.y = p.scale_y * ph;
					float cr, cg, cb;
					float wt = time;
					// Color keys at time 0, 0.25, 0.75 and 1: red rises then falls, green drops to
					// zero, blue holds at 1 until the last quarter fades all to black.
					if (wt < 0.25f)
					{
						wt *= (1.0f / 0.25f);
						cr = 0.878669f * wt;
						cg = 1.0f + (0.753425f - 1.0f) * wt;
						cb = 1.0f;
					}
					else if (wt < 0.75f)
					{
						wt = (wt - 0.25f) * (1.0f / 0.5f);
						cr = 0.878669f + (0.252446f - 0.878669f) * wt;
						cg = 0.753425f + (0.0f - 0.753425f) * wt;
						cb = 1.0f;
					}
					else
					{
						wt = (wt - 0.75f) * (1.0f / 0.25f);
						cr = 0.252446f + (0.0f - 0.252446f) * wt;
						cg = 0.0f;
						cb = 1.0f + (0.0f - 1.0f) * wt;
					}
					temp_color.r = color.r * cr;
					temp_color.g = color.g * cg;
					temp_color.b = color.b * cb;
					//テクスチャ左右反転
					if ((p.unique & (1 << 16)) == 0) { uv_s.x = uv1.x; uv_e.x = uv0.x; }
					else { uv_s.x = uv0.x; uv_e.x = uv1.x; }
					// Only the horizontal flip comes from unique; v always runs from 0 to 1.
					uv_s.y = uv0.y;
					uv_e.y = uv1.y;

					Vector3 look, side;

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
					// Unlike p0, the position follows the current plug rotation, scale and
					// position each frame; init_pos is not read here.
					plug_mat.GetRotate(out pos, ref pos);
					pos.x += plug_pos.x;
					pos.y += plug_pos.y;
					pos.z += plug_pos.z;
					// On a particle's first drawn frame only prev_pos is recorded, relative to the
					// plug, and no quad is written, since there is no direction yet.
					if (p.prev_pos.x == 1e+038f)
					{
						p.prev_pos = pos - plug_pos;
						if (--ucnt == 0) { break; }//ブロック内のパーティクルの走査を終了
						continue;
					}
					look.x = pos.x - plug_pos.x - p.prev_pos.x;
					look.y = pos.y - plug_pos.y - p.prev_pos.y;
					look.z = pos.z - plug_pos.z - p.prev_pos.z;
					float pos_diff2 = look.x * look.x + look.y * look.y + look.z * look.z;
					// prev_pos is replaced only when the move exceeds 0.01 units, so slow motion
					// accumulates over several frames before a new direction is taken.
					if (pos_diff2 > 0.0001f)
					{
						pos_diff2 = 1.0f / Mathf.Sqrt(pos_diff2);
						look.x *= pos_diff2;
						look.y *= pos_diff2;
						look.z *= pos_diff2;
						p.move_dir = look;
						p.prev_pos = pos - plug_pos;
					}
					else
					{
						// Below the threshold the last direction is reused; if none exists the
						// particle is skipped this frame.
						if (p.move_dir.x != 1e+038f)
						{
							look = p.move_dir;
						}
						else
						{
							if (--ucnt == 0) { break; }//ブロック内のパーティクルの走査を終了
							continue;
						}
					}
					// A zero direction falls back to the camera's right vector.
					if (look.x == 0 && look.y == 0 && look.z == 0)
					{
						side = rhyme.rymFXObject._cam_right;
					}
					else
					{
						Vector3 to_cam;
						to_cam.x = rhyme.rymFXObject._cam_pos.x - pos.x;
						to_cam.y = rhyme.rymFXObject._cam_pos.y - pos.y;
						to_cam.z = rhyme.rymFXObject._cam_pos.z - pos.z;
						// side is move_dir crossed with the vector to the camera, perpendicular to
						// both, so the stretched quad faces the viewer.
						side.x = (p.move_dir.y * to_cam.z) - (to_cam.y * p.move_dir.z);
						side.y = (p.move_dir.z * to_cam.x) - (to_cam.z * p.move_dir.x);
						side.z = (p.move_dir.x * to_cam.y) - (to_cam.x * p.move_dir.y);
						side.Normalize();
					}
					pos.x -= plug_pos.x;
					pos.y -= plug_pos.y;
					pos.z -= plug_pos.z;

					float s0 = scale.x * plug_scale.x, s1 = scale.y * plug_scale.y;
					float s1_2 = s1;
					// The anchor is pushed forward along the motion by the scaled length s1.
					pos.x += p.move_dir.x * s1_2;
					pos.y += p.move_dir.y * s1_2;
					pos.z += p.move_dir.z * s1_2;
					// side carries the width and look the length of the quad.
					side.x *= s0; side.y *= s0; side.z *= s0;//スケール
					look.x *= s1; look.y *= s1; look.z *= s1;//スケール
					SetVtxPos(idx, ref pos, ref side, ref look);
					SetVtxUV(uvs, idx, ref uv_s, ref uv_e);
					SetVtxColor(colors, idx, ref temp_color);
					if (--ucnt == 0) { break; }//ブロック内のパーティクルの走査を終了
				}//ブロックの走査
			}//エフェクト全てのブロックの走査
		}

	}//EeL_btl_damage_tornado_01
}//eel
