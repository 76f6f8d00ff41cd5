/*
 * Emits and animates a small pool of textured quads for one particle layer of an effect. Update
 * calls ptclUpdate, which spawns at most one particle per 200-frame interval while the plug is
 * enabled and a free slot exists. It then calls ptclParamUpdate, which ages, tints, fades and
 * places each live particle, and finally pushes m_verts to the mesh. A slot counts as free when
 * its frame is float.MaxValue, and use_count and m_active_num count the live slots.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_btl_restart_02p9 : rymFXParticle2Base
	{
		/// <summary>
		/// Per-particle state: frame is the age in frames, float.MaxValue marks a free slot, and a
		/// negative value marks a particle born partway through the current step.
		/// </summary>
		class Ptcl
		{
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
		}

		/// <summary>
		/// A fixed group of 16 slots; use_count lets the update loop stop after the last live one,
		/// and idx_top offsets the slot ids.
		/// </summary>
		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; ++i) {
					ptcls[i] = new Ptcl();
				}
			}
		}


		Block[] m_blocks = new Block[1];


		public EeL_btl_restart_02p9()
			: base(9)
		{
		}


		public override void Init()
		{
			m_max_ptcl_num = 1;

			// The quad samples the texture cell spanning u 0.25 to 0.5 and v 0 to 0.25.
			Vector2[] uvs = new Vector2[] {
				new Vector2(0.25f, 0), new Vector2(0.5f, 0), new Vector2(0.25f, 0.25f), new Vector2(0.5f, 0.25f),
			};
			SetTwoColors(new Color(1, 1, 0.502935f, 0), 1, 2);

			InitMesh(16, Color.white * m_plug.real_color, uvs);

			for (int i = 0; i < 1; ++i) {
				// With one block, i is 0, so idx_top is 0 and slot ids start at the beginning of
				// the mesh.
				m_blocks[i] = new Block(i * 64);
			}
		}


		public override void Update(Camera camera, float elapsed_frame)
		{
			float cur_frame = m_fx.GetCurFrame();


			ptclUpdate(elapsed_frame, cur_frame, true);

			// Assigning the array back makes this step's vertex edits reach the mesh, so it must
			// follow ptclUpdate.
			m_mesh.vertices = m_verts;
		}


		// enable_skip: たくさん出してる，まとめて更新したいとき用
		void ptclUpdate(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float time = cur_frame - m_plug.start;
			bool was_enabled = m_plug.IsEnable(cur_frame);

			if (was_enabled && CanEmit()) {
				// Example: from 0.5 with elapsed 1 the countdown reaches -0.5, so a particle is
				// due with age 0.5; adding 200 then makes the next one due after 199.5 frames.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					Vector3 plug_pos = m_plug.transform.position;
					for (; m_emit_frame <= 0; m_emit_frame += 200) {
						float normal_frame = time / m_plug.frame_num;
						float emit_frame = -m_emit_frame; // 出現想定フレーム

						// A particle due more than 60 frames ago would already be past its life,
						// so it is skipped without taking a slot.
						if (emit_frame > 60) {
							// まだ遅い
							continue;
						}

						// 自力で空き番号探す
						Ptcl ptcl = null;
						{
							int find_x = m_find_x;
							int find_y = m_find_y;
							for (int i = 0; i < 16; ++i) {
								Block block = m_blocks[find_y];

								for (int x = find_x; x < 16; ++x) {
									if (block.ptcls[x].frame == float.MaxValue) {
										ptcl = block.ptcls[x];
										block.use_count++;
										m_active_num++;

										m_find_x = x + 1;
										m_find_y = find_y;

										i = 16;
										break;
									}
								}

								find_x = 0;
								if (++find_y >= 1) find_y = 0;
							}
							m_find_x = find_x;
							m_find_y = find_y;
						}

						if (ptcl == null) continue;

						// カウンタ・スピードリセット
						ptcl.frame = -emit_frame;

						// 初期位置
						ptcl.init_pos = plug_pos;
						// The negative age set above is turned positive on the first pass of
						// ptclParamUpdate instead of getting the full elapsed_frame added.
						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
					}
				}
			}

			// 速度等更新
			ptclParamUpdate(elapsed_frame);
		}


		// パーティクルパラメータの更新
		// 部分更新を行うのでやたら面倒くさい
		void ptclParamUpdate(float elapsed_frame)
		{
			Vector3 plug_pos, scale, pos, up, side;
			Quaternion rot;
			rymMatrix3x3 mat;


			// 全体拡縮
			bool scale_set = GetTRS(out plug_pos, out rot, out scale, out mat, out pos, out up, out side);


			// Ages advance and expire only when elapsed_frame is positive; otherwise particles are
			// redrawn at their stored age.
			bool vanish_if_minus = (elapsed_frame > 0);

			Color plug_col = m_plug.real_color;
			Color col;
			m_update_color = true;

			// Quad edges are 90 units long, scaled by x and y and rotated once per call, so every
			// particle gets the same size and facing.
			Vector3 vy_0 = new Vector3(90, 0, 0);
			Vector3 vy_1 = new Vector3(0, 90, 0);
			vy_0 *= scale.x;
			vy_1 *= scale.y;
			mat.GetRotate(out vy_0, ref vy_0);
			mat.GetRotate(out vy_1, ref vy_1);
			up = vy_0;
			side = vy_1;


			Vector2[] uvs = m_uvs;
			Color[] cols = m_colors;

			{
				foreach (Block block in m_blocks) {
					if (block == null) break;
					if (block.use_count <= 0) continue;


					int count = block.use_count;

					for (int b = 15; b >= 0; --b) {
						Ptcl ptcl = block.ptcls[b];
						if (ptcl.frame == float.MaxValue) continue;

						// The shift multiplies the slot by four, so slot 3 gets id 12 in the first
						// block.
						int ptcl_id = block.idx_top + (b << 2);

						float frame;

						if (vanish_if_minus) {
							if (ptcl.frame >= 0) {
								// plus side

								float c = elapsed_frame;
								ptcl.frame += c;

							} else {
								// minus side

								float t = -ptcl.frame;
								ptcl.frame = t;
							}

							// Past 60 frames the quad is cleared and the slot is freed, and both
							// counters drop so a later emission can reuse it.
							if (ptcl.frame > 60) {
								// 消す
								ClearVtx(ptcl_id);
								ptcl.frame = float.MaxValue;

								block.use_count--;
								m_active_num--;

								if (--count == 0) break;
								continue;
							}

							frame = ptcl.frame;
						} else {
							frame = ptcl.frame;
						}

						float e = frame * (1 / 60f);	// 1.0 で消える
										

						// （RGB）
						float scale_c;
						float scale_g;
						float scale_b;
						float t2;

						// Example: at e 0.05, t2 is 0.5, so green is about 0.377 and blue about
						// 0.251; at e 0.55, red is 0.5 and blue about 0.751.
						if (e < 0.1f) {
							t2 = e * 10;

							scale_c = 1;
							scale_g = 0.252446f + 0.250489f * t2;
							scale_b = 0.502935f * t2;

						} else {
							t2 = (e - 0.1f) * (10 / 9f);

							scale_c = 1 - t2;
							scale_g = 0.502935f + (0.252446f - 0.502935f) * t2;
							scale_b = 0.502935f + (1 - 0.502935f) * t2;
						}

						col.r = plug_col.r * scale_c;
						col.g = plug_col.g * scale_g;
						col.b = plug_col.b * scale_b;


						// 不透明度
						float tex_alpha;
						float tex_alpha_e = e;

						// Opacity stays full for the first quarter of life and then falls
						// linearly, so at e 0.625 the factor is 0.5 and at e 1 it is 0.
						if (tex_alpha_e < 0.25f) {
							tex_alpha_e *= 4;
							tex_alpha = 1;
						} else {
							tex_alpha_e = (tex_alpha_e - 0.25f) * (1/(1 - 0.25f));
							tex_alpha = 1 - tex_alpha_e;
						}

						col.a = plug_col.a * tex_alpha;


						// pos input
						if (scale_set) {
							pos.x = ptcl.pos.x * scale.x;
							pos.y = ptcl.pos.y * scale.y;
							pos.z = ptcl.pos.z * scale.z;
						} else {
							pos = ptcl.pos;
						}
						mat.GetRotate(out pos, ref pos);

						pos.x += plug_pos.x; // CAUTION!
						pos.y += plug_pos.y; // CAUTION!
						pos.z += plug_pos.z; // CAUTION!

						pos.x -= plug_pos.x; // CAUTION!
						pos.y -= plug_pos.y; // CAUTION!
						pos.z -= plug_pos.z; // CAUTION!
		

						// setvtx
						SetVtxPos(ptcl_id, ref pos, ref up, ref side);
						SetVtxColor(cols, ptcl_id, ref col);

						// Ends the scan once every live slot counted in use_count has been
						// visited.
						if (--count == 0) break;
					}
				} //block
			}
		}
	}
}
