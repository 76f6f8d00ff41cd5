/*
 * Runs a pooled quad-sprite emitter. Update refreshes the samples, then Proc_Instantiate spawns
 * particles on a 20-frame cadence into free pool slots, then Proc_Main ages and shapes each live
 * particle and writes its quad into the vertex arrays, and finally m_verts is pushed to m_mesh.
 * Each particle lives 20 frames, grows, and fades in and then out, with a random Z rotation and
 * per-channel colour weights picked at spawn. Each particle also drives its own child objects, and
 * Draw renders the base mesh and then the child samples. A slot counts as free while its frame is
 * float.MaxValue, and spawning and expiry keep Block.use_count and m_active_num in step.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_slot_light3_02p2 : rymFXParticle2Base
	{
		/// <summary>
		/// A pooled particle whose frame is float.MaxValue while the slot is free, a negative
		/// catch-up age right after spawn, and its age in frames once Proc_Main has aged it.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;

			public Vector3 init_pos;

			public Quaternion rot;

			/// <summary>
			/// w0, w1 and w2 multiply the red, green and blue of the plug colour for this particle.
			/// </summary>
			public float w0;

			public float w1;

			public float w2;

			public float frame = float.MaxValue;

			/// <summary>
			/// Child objects driven by this particle on every Proc_Main pass and released through
			/// FreeChild when it expires.
			/// </summary>
			public rymFXObjectBase[] child_objects = new rymFXObjectBase[1];
		}

		/// <summary>
		/// A fixed group of 16 slots: use_count lets Proc_Main skip an empty block and stop early,
		/// and idx_top is the group's first vertex index.
		/// </summary>
		class Block
		{
			public int use_count;

			public int idx_top;

			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++) ptcls[i] = new Ptcl();
			}
		}

		/// <summary>
		/// With a single block the pool holds 16 particles, and slot search and vertex indexing
		/// stay in block 0.
		/// </summary>
		Block[] m_blocks = new Block[1];

		/// <summary>
		/// Registers child samples from the objects the parent passes in, then from this emitter
		/// itself.
		/// </summary>
		public EeL_slot_light3_02p2(object[] child_objects) : base(2)
		{
			//================================
			//	子セットアップ（親から）
			//================================
			P2ChildObject_Script_InitChildSamples(child_objects);

			//================================
			//	子セットアップ（自己エミッターから）
			//================================
			P2ChildObject_Script_InitChildSamples(this);
		}

		public override void Init()
		{
			//	最大体数
			m_max_ptcl_num = 1;

			Vector2[] uvs = new Vector2[4] {
				new Vector2(0.000000f, 0.000000f),
				new Vector2(1.000000f, 0.000000f),
				new Vector2(0.000000f, 1.000000f),
				new Vector2(1.000000f, 1.000000f),
			};

			// The mesh size passed here is 16, the slot count of the one block, with a white base
			// tinted by the plug colour and the four corner UVs above.
			InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);

			//	ブロック初期化
			for (int i = 0; i < 1; i++) m_blocks[i] = new Block(i * 64);

			//	サンプル初期化
			InitSamples();
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			// Spawning runs before Proc_Main so a new particle gets its first age and its vertices
			// in the same frame, and m_mesh.vertices is assigned last so it picks up every write.
			UpdateSamples();

			//	発生
			Proc_Instantiate(elapsed_frame, m_fx.GetCurFrame());

			//	処理
			Proc_Main(elapsed_frame);

			//	頂点
			m_mesh.vertices = m_verts;
		}

		void Proc_Instantiate(float elapsed_frame, float cur_frame, bool enable_skip = true)
		{
			//	有効判定
			float frame = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable(cur_frame);

			//	発動
			if (is_enable && CanEmit())
			{
				// m_emit_frame counts down to the next emission; once it is at or below zero, the
				// loop emits once for every 20 frames owed, so one long frame can yield several
				// emissions.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					const float emit_rate = 20f;
					Vector3 pos = m_plug.transform.position;

					for (; m_emit_frame <= 0f; m_emit_frame += emit_rate)
					{
						//====================================
						//	ループ指定
						//====================================
						float fwk_target = frame % m_plug.frame_num;
						float fwk_ratio = fwk_target / m_plug.frame_num;

						// ptcl_frame is how late this emission is, and only emissions up to one
						// 20-frame life late spawn. Example: m_emit_frame 5 and elapsed 50 give
						// -45, so ages 45 and 25 are skipped, age 5 spawns, and m_emit_frame ends
						// at 15.
						float ptcl_frame = -(m_emit_frame);

						if (ptcl_frame <= 20f)
						{
							{
								Ptcl ptcl = null;

								//============================
								//	空きを捜査
								//============================
								int fx = m_find_x, fy = m_find_y;
								// Scans from the saved search position for a slot whose frame is
								// float.MaxValue; setting bc to 16 ends the outer scan once a slot
								// is taken, and with one block fy always wraps back to 0.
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
									// When every slot is busy this emission is dropped, but
									// m_emit_frame still advances.
									continue;
								}

								//============================
								//	生成
								//============================
								ptcl.frame = -ptcl_frame;

								// The negative frame set just above makes Proc_Main's first pass
								// adopt the catch-up age instead of adding elapsed_frame; the
								// particle starts at the local origin.
								ptcl.init_pos = pos;
								ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;

								//============================
								//	回転
								//============================
								float zr = m_rand.GetFloatSymmetry(Mathf.PI * 2f);
								// Each particle gets one random Z angle from m_rand over a 2π
								// range, stored as its quaternion.
								rymUtil.QuaternionZXY(out ptcl.rot, zr, 0f, 0f);

								//============================
								//	カラー
								//============================
								{
									// Each channel gets its own weight: 0.502935 times one minus a
									// separate random draw.
									ptcl.w0 = 0.502935f * (1f - m_rand.GetFloat(1f));
									ptcl.w1 = 0.502935f * (1f - m_rand.GetFloat(1f));
									ptcl.w2 = 0.502935f * (1f - m_rand.GetFloat(1f));
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Ages every live particle, builds its quad and colour, updates its children, and frees it
		/// once it passes 20 frames.
		/// </summary>
		void Proc_Main(float elapsed_frame)
		{
			//	座標系を取得
			Vector3 pos, scale, psr_pos, psr_scale, psr_pivot;
			Quaternion psr_rot;
			rymMatrix3x3 psr_rot_mat;
			bool enable_g = GetTRS(out pos, out psr_rot, out scale, out psr_rot_mat, out psr_pos, out psr_scale, out psr_pivot);

			// When elapsed_frame is zero or less, particles are redrawn at their current age
			// without aging or expiring.
			bool update = elapsed_frame > 0f;

			//================================
			//	子パラメータ
			//================================
			P2ChildObject_Script_ChildProcInfo pi = new P2ChildObject_Script_ChildProcInfo(elapsed_frame, m_child_samples);

			// Children get the 20-frame life here; their x and y scale are set per particle in the
			// loop.
			pi.life = 20f;
			pi.scale.z = 1f * scale.z;

			// Emitter-level child objects are processed before the per-particle ones.
			P2ChildObject_Script_Proc(m_child_objs, elapsed_frame);

			//================================
			//	ループ
			//================================
			Color fwk_real_color = m_plug.real_color;
			Color color = new Color();

			m_update_color = true;
			Quaternion rot = new Quaternion();

			//	スケール
			float W0 = 1f, W1 = 1f;
			Vector3 vtx_size = new Vector3(1f, 1f, 1f);

			//	UV・カラー
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			foreach (Block blk in m_blocks)
			{
				if (blk == null) break;
				if (blk.use_count <= 0) continue;
				// count lets the scan stop as soon as every live particle in the block has been
				// visited.
				int count = blk.use_count;
				for (int tbl_i = 16 - 1; tbl_i >= 0; tbl_i--)
				{
					Ptcl ptcl = blk.ptcls[tbl_i];
					// Free slots are skipped; a live slot's quad starts at idx_top plus four
					// vertices per slot, so slot 3 starts at vertex 12.
					if (ptcl.frame == float.MaxValue) continue;

					//========================
					//	表示中
					//========================
					int idx = blk.idx_top + (tbl_i << 2);

					//========================
					//	フレーム
					//========================
					float ratio;
					float ptcl_frame;
					bool draw;

					if (update)
					{
						// A non-negative frame has already been aged and simply advances; a
						// negative one is fresh from Proc_Instantiate and takes its catch-up age.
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
						// Past 20 frames the particle is clamped to its end state with ratio 1 and
						// not drawn, then freed after its children get their last update.
						if (ptcl.frame > 20f)
						{
							ptcl_frame -= ptcl.frame - 20f;
							ptcl.frame = 20f;
							draw = false;
							ptcl_frame = 20f;
							ratio = 1f;
						}
						else
						{
							draw = true;
							ptcl_frame = ptcl.frame;
							// ratio is the life fraction, frame / 20, so frame 10 gives 0.5.
							ratio = ptcl_frame * 0.05f;
						}
					}
					else
					{
						draw = true;
						ptcl_frame = ptcl.frame;
						ratio = ptcl_frame * 0.05f;
					}

					//========================
					//	回転
					//========================
					rot = ptcl.rot;

					//========================
					//	スケール
					//========================
					{
						float w;
						// Size grows with the square of ratio: ratio 0.5 gives W 1.375 and a
						// 275-unit quad, and ratio 1 gives 2.5 and 500.
						w = ratio * ratio;
						W0 = 1f + 1.5f * w;
						W1 = 1f + 1.5f * w;

						vtx_size.x = 200f * W0;
						vtx_size.y = 200f * W1;
					}
					pi.scale.x = W0 * scale.x;
					pi.scale.y = W1 * scale.y;

					//========================
					//	カラー
					//========================
					float w0 = ptcl.w0;
					float w1 = ptcl.w1;
					float w2 = ptcl.w2;

					color.r = fwk_real_color.r * w0;
					color.g = fwk_real_color.g * w1;
					color.b = fwk_real_color.b * w2;

					//	α
					{
						float i;
						{
							{
								// Alpha rises as (ratio / 0.3)² up to 0.3, holds at 1 until 0.7,
								// then falls as (1 - t)² with t = (ratio - 0.7) / 0.3; ratio 0.15
								// and ratio 0.85 both give 0.25.
								i = ratio;
								if (i < 0.300000f)
								{
									i *= 3.333333f;
									i *= i;
								}
								else if (i < 0.700000f)
								{
									i = (i - 0.3f) * 2.5f;
									i = 1f;
								}
								else
								{
									i = (i - 0.7f) * 3.333333f;
									i = -i * (i - 2f);
									i = 1f - i;
								}
							}
						}
						color.a = fwk_real_color.a * i;
					}

					//========================
					//	座標
					//========================
					Vector3 ptcl_pos;
					// The local offset is scaled by the emitter scale only when GetTRS returns
					// true.
					if (enable_g)
					{
						ptcl_pos.x = ptcl.pos.x * scale.x;
						ptcl_pos.y = ptcl.pos.y * scale.y;
						ptcl_pos.z = ptcl.pos.z * scale.z;
					}
					else
					{
						ptcl_pos = ptcl.pos;
					}

					//========================
					//	トランスフォームの結果
					//========================
					//	座標
					psr_rot_mat.GetRotate(out ptcl_pos, ref ptcl_pos);

					// Folds the emitter rotation psr_rot into the particle rotation before Rot2Vec
					// turns it into the quad's two edge directions.
					rymUtil.QuaternionMul(ref rot, ref psr_rot);

					ptcl_pos.x = ptcl_pos.x + pos.x;
					ptcl_pos.y = ptcl_pos.y + pos.y;
					ptcl_pos.z = ptcl_pos.z + pos.z;

					Vector3 s0, s1;
					Rot2Vec(out s0, out s1, ref rot);

					// Children receive the world position, so pos is added for them and then
					// removed again, because the vertices are written relative to pos.
					pi.pos = ptcl_pos;

					ptcl_pos.x = ptcl_pos.x - pos.x;
					ptcl_pos.y = ptcl_pos.y - pos.y;
					ptcl_pos.z = ptcl_pos.z - pos.z;

					//	スケール
					float A0 = vtx_size.x * scale.x;
					float A1 = vtx_size.y * scale.y;
					// The edge directions are scaled by the animated quad size times the emitter
					// scale.
					s0.x = s0.x * A0;
					s0.y = s0.y * A0;
					s0.z = s0.z * A0;
					s1.x = s1.x * A1;
					s1.y = s1.y * A1;
					s1.z = s1.z * A1;

					//========================
					//	バーテックス
					//========================
					if (draw)
					{
						// Only drawn particles write vertices; an expiring particle has its quad
						// cleared below instead.
						SetVtxPos(idx, ref ptcl_pos, ref s0, ref s1);
						SetVtxColor(colors, idx, ref color);
					}

					//========================
					//	子
					//========================
					//	回転
					pi.rot = rot;
					//	カラー
					pi.color = color;

					// Children are updated even on the expiring frame, at ratio 1, before
					// FreeChild releases them.
					P2ChildObject_Script_Proc(ref pi, ptcl.child_objects, ratio);

					//========================
					//	Free
					//========================
					if (!draw)
					{
						// Clears the quad, releases the children and returns the slot to the pool,
						// undoing the counter increments made at spawn.
						ClearVtx(idx);

						FreeChild(ptcl.child_objects);

						ptcl.frame = float.MaxValue;

						blk.use_count--;
						m_active_num--;
					}

					//========================
					//	カウンタ
					//========================
					if (--count == 0) break;
				}
			}
		}

		public override void Draw(Camera camera)
		{
			base.Draw(camera);

			DrawSamples();
		}
	}
}
