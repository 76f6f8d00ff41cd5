/*
 * Runs a child particle emitter that writes quads into a sample object's shared vertex arrays.
 * Update only spawns, on a 20-frame cadence up to the child plug's end frame, and stores
 * elapsed_frame for CA. CA ages the particles, frees those past 20 frames, and writes each live
 * particle's quad at the sample's running vertex index. CSI sizes the mesh, Init builds the
 * 16-slot pool, and CI creates new instances; all particles share one colour and one fixed quad
 * shape.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_slot_light3_02p5 : rymFXParticle2Base
	{

		/// <summary>
		/// A pooled slot: frame is float.MaxValue when free, negative with the catch-up age after
		/// spawn, and the age once aged.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;

			public Vector3 init_pos;

			public float frame = float.MaxValue;
		}

		/// <summary>
		/// Sixteen slots and a live count, which lets CA skip an empty block and stop early.
		/// </summary>
		class Block
		{
			public int use_count;

			public Ptcl[] ptcls = new Ptcl[16];

			public Block()
			{
				for (int i = 0; i < 16; i++) ptcls[i] = new Ptcl();
			}
		}

		Block[] m_blocks;
		/// <summary>
		/// Passes elapsed time from Update to CA, which zeroes it so a repeated CA without an
		/// Update does not age particles twice.
		/// </summary>
		float m_elapsed_frame;
		public EeL_slot_light3_02p5() : base(5)
		{
		}

		/// <summary>
		/// Sizes the mesh for num quads, tinted by the root plug's colour.
		/// </summary>
		public override void CSI(int num)
		{
			//	最大体数
			m_max_ptcl_num = 1;

			Vector2[] uvs = new Vector2[4] {
				new Vector2(0.000000f, 0.000000f),
				new Vector2(1.000000f, 0.000000f),
				new Vector2(0.000000f, 1.000000f),
				new Vector2(1.000000f, 1.000000f),
			};

			InitMesh(num * 1, new Color(1f, 1f, 1f, 1f) * ((rymFXObject)m_p2child_work.root).m_plug.real_color, uvs);
		}

		public override void Init()
		{
			//	ブロック初期化
			m_blocks = new Block[1];
			for (int i = 0; i < 1; i++) m_blocks[i] = new Block();
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			//	発生
			Proc_Instantiate(elapsed_frame, m_fx_cur_frame);
		}

		void Proc_Instantiate(float elapsed_frame, float cur_frame, bool enable_skip = true)
		{
			//	有効判定
			float frame = cur_frame;
			// Emission continues only while the current frame has not passed the child plug's end.
			bool is_enable = cur_frame <= m_p2child_plug.end;

			//	発動
			if (is_enable && CanEmit())
			{
				// The countdown yields one emission per 20 frames owed.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					const float emit_rate = 20f;
					Vector3 pos = m_p2child_plug.pos;

					for (; m_emit_frame <= 0f; m_emit_frame += emit_rate)
					{
						float fwk_target = frame;
						float fwk_ratio = fwk_target / m_p2child_plug.end;

						// Emissions more than 20 frames late are skipped; m_emit_frame 5 and
						// elapsed 30 give -25, so age 25 is skipped, age 5 spawns, and 15 remains.
						float ptcl_frame = -(m_emit_frame);

						if (ptcl_frame <= 20f)
						{
							{
								Ptcl ptcl = null;

								//============================
								//	空きを捜査
								//============================
								int fx = m_find_x, fy = m_find_y;
								// Takes the first free slot from the saved position; fy stays 0
								// with one block, and a full pool drops the emission.
								for (int bc = 0; bc < 16; bc++)
								{
									Block blk = m_blocks[fy];
									for (int pi = fx; pi < 16; pi++)
									{
										if (blk.ptcls[pi].frame == float.MaxValue)
										{
											ptcl = blk.ptcls[pi];
											blk.use_count++;
											m_active_num++;
											m_find_x = pi + 1;
											m_find_y = fy;
											bc = 16;
											break;
										}
									}
									fx = 0;
									if (++fy >= 1) fy = 0;
								}
								m_find_x = fx;
								m_find_y = fy;

								//============================
								//	未発見
								//============================
								if (ptcl == null)
								{
									continue;
								}

								//============================
								//	生成
								//============================
								ptcl.frame = -ptcl_frame;

								// The negative frame set above lets CA adopt the catch-up age; the
								// particle starts at the local origin.
								ptcl.init_pos = pos;
								ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
							}
						}

					}
				}
			}

			// Aging happens later, in CA.
			m_elapsed_frame = elapsed_frame;
		}

		public override void CA()
		{
			float elapsed_frame = m_elapsed_frame;
			m_elapsed_frame = 0f;

			//	座標系を取得
			Vector3 pos, psr_pos, psr_scale, ptcl_cn_pos, psr_psr_s0, psr_psr_s1;
			Quaternion psr_rot;
			rymMatrix3x3 psr_rot_mat;
			bool enable_g = GetTRS_C(out pos, out psr_pos, out psr_rot, out psr_scale, out psr_rot_mat, out ptcl_cn_pos, out psr_psr_s0, out psr_psr_s1);

			// With no elapsed time, ages are kept and the quads are simply rewritten.
			bool update = elapsed_frame > 0f;

			//================================
			//	ループ
			//================================
			Color fwk_real_color = m_p2child_plug.color;
			Color color = new Color();

			m_update_color = true;

			// The child plug's colour is used unchanged for every particle.
			color.r = fwk_real_color.r;
			color.g = fwk_real_color.g;
			color.b = fwk_real_color.b;
			color.a = fwk_real_color.a;

			//	スケール
			Vector3 vtx_size = new Vector3(49.240387f, 8.6824131f, 0f), vtx_size2 = new Vector3(-9.5506525f, 54.164425f, 0f);

			// The fixed edge vectors are scaled by the emitter x and y scale and rotated once,
			// then shared by every quad.
			vtx_size *= psr_scale.x;
			vtx_size2 *= psr_scale.y;
			psr_rot_mat.GetRotate(out vtx_size, ref vtx_size);
			psr_rot_mat.GetRotate(out vtx_size2, ref vtx_size2);
			psr_psr_s0 = vtx_size;
			psr_psr_s1 = vtx_size2;

			//	スプライトの座標をヒドゥンセット
			rymFXObject samp = m_p2child_work.sample;
			// pi is the running vertex index into the sample's arrays; it advances four per quad
			// and is written back so later writers continue after it.
			int pi = samp.m_child_pi;

			//	UV・カラー
			Vector2[] uvs = samp.m_uvs;
			Color[] colors = samp.m_colors;

			foreach (Block blk in m_blocks)
			{
				if (blk == null) break;
				if (blk.use_count <= 0) continue;
				int count = blk.use_count;
				for (int tbl_i = 16 - 1; tbl_i >= 0; tbl_i--)
				{
					Ptcl ptcl = blk.ptcls[tbl_i];
					if (ptcl.frame == float.MaxValue) continue;

					//========================
					//	フレーム
					//========================
					float ratio;
					float ptcl_frame;

					if (update)
					{
						if (ptcl.frame >= 0f)
						{
							ptcl_frame = elapsed_frame;
							ptcl.frame += ptcl_frame;
						}
						else
						{
							ptcl_frame = -ptcl.frame;
							ptcl.frame = ptcl_frame;
						}
						// An expired slot is freed immediately and writes nothing, but the count
						// still drops so the scan can end.
						if (ptcl.frame > 20f)
						{
							//	Free
							{
								ptcl.frame = float.MaxValue;
								blk.use_count--;
								m_active_num--;
							}
							if (--count == 0) break;
							continue;
						}

						ptcl_frame = ptcl.frame;
						ratio = ptcl_frame * 0.05f;
					}
					else
					{
						ptcl_frame = ptcl.frame;
						ratio = ptcl_frame * 0.05f;
					}

					//========================
					//	座標
					//========================
					if (enable_g)
					{
						ptcl_cn_pos.x = ptcl.pos.x * psr_scale.x;
						ptcl_cn_pos.y = ptcl.pos.y * psr_scale.y;
						ptcl_cn_pos.z = ptcl.pos.z * psr_scale.z;
					}
					else
					{
						ptcl_cn_pos = ptcl.pos;
					}

					//========================
					//	トランスフォームの結果
					//========================
					//	座標
					psr_rot_mat.GetRotate(out ptcl_cn_pos, ref ptcl_cn_pos);

					ptcl_cn_pos.x = ptcl_cn_pos.x + pos.x;
					ptcl_cn_pos.y = ptcl_cn_pos.y + pos.y;
					ptcl_cn_pos.z = ptcl_cn_pos.z + pos.z;

					// The rotated world position is made relative to psr_pos.
					ptcl_cn_pos.x = ptcl_cn_pos.x - psr_pos.x;
					ptcl_cn_pos.y = ptcl_cn_pos.y - psr_pos.y;
					ptcl_cn_pos.z = ptcl_cn_pos.z - psr_pos.z;

					//========================
					//	座標をヒドゥンセット
					//========================
					SetVtxPos_C(pi, ref ptcl_cn_pos, ref psr_psr_s0, ref psr_psr_s1, ref uvs, ref colors);

					//========================
					//	カラーをヒドゥンセット
					//========================
					SetVtxColor(colors, pi, ref color);
					pi += 4;

					//========================
					//	カウンタ
					//========================
					if (--count == 0) break;
				}
			}

			//	スプライトの座標をヒドゥンセット
			samp.m_child_pi = pi;
		}

		/// <summary>
		/// Builds a new instance initialised with the given particle life.
		/// </summary>
		public override rymFXObject CI(float ptcl_life)
		{
			return P2ChildObject_Script_Instantiate_Init(new EeL_slot_light3_02p5(), ptcl_life);
		}
	}
}
