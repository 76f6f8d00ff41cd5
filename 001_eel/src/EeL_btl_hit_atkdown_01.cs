/*
 * Sets up a hit effect. The script class passes the string B to base._init and builds its particle
 * layers by index; two of those layers are defined here. The first draws a stretched quad every 8
 * frames that narrows, lengthens and shifts from red toward a dark blue tint over 16 frames. The
 * second emits one quad per frame near a 0.75-radius shell, drives it outward while it sinks along
 * a rotated downward vector, and fades it in and out over a random life with random UV mirroring.
 * Each layer's Update runs emission and simulation and then uploads the vertex arrays.
 */
namespace eel
{
	using UnityEngine;
	using rhyme;


	[AddComponentMenu("EeL/EeL_btl_hit_atkdown_01")]
	public class EeL_btl_hit_atkdown_01 : rymFXScript
	{
		static string B = "BgMxAAM0AAMxAAM0AAMyAAMzAAIzAAIxAAIzAAIzAAIzAAI0AAdlZl9hcmVhQQAHZWZfc21va2VfYQAHZWZfZmlyZV9hAAdlZl9zb25pY19iAAdlZl9mbGFyZV9hAAdlZl9zb25pY19hAHgAAAAAAAAAeAAAAAIAAAAAAAAAAACAPwAAIMAAAKBADwAAAP////8AAAAAAAABABAnBgAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAmpmZP83MTD4QJwAABKsqPQAAQD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAQD8AAAAAAAAAAPgqAQBmKwAA2w/Jv9sPSUAAAAAA4C4BAKgvAQAAAAAAFk4AABAnAAAAAAAAAADAPgAAAAAAAAAA+CoBAGYrAADbD8m/2w9JQAAAAADgLgEAqC8CAAAAAAAWTgAAECcAAAAAAAAAAEA/AAAAAAAAAADgLgEAqC8DAAAAAAAWTgAAECcBAAAAAAAAAIA/AAAAAAIAAAAQJwAAAAAAAAAAQD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAAIC/4C4CAKgvBAAAAAAAqC8FAAAAAAAWTgAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAAyDIBACwzAAAAAAAAAQAAABZOAAAWTgAAsE8BAAAAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MDkAADB1AAA=";
		protected override void IS()
		{
			base._init(B);
		}
		/// <summary>
		/// Index 0 to 5 each yields a new object of the matching p0 to p5 class; any other index
		/// yields null.
		/// </summary>
		protected override rymFXObject O(int i, object[] o)
		{
			switch (i)
			{
				case 0: return new EeL_btl_hit_atkdown_01p0();
				case 1: return new EeL_btl_hit_atkdown_01p1();
				case 2: return new EeL_btl_hit_atkdown_01p2();
				case 3: return new EeL_btl_hit_atkdown_01p3();
				case 4: return new EeL_btl_hit_atkdown_01p4();
				case 5: return new EeL_btl_hit_atkdown_01p5();
				default: return null;
			}
		}

		public override uint GetStamp()
		{
			return 2014071712;
		}

		/// <summary>
		/// This name matches the one given in the AddComponentMenu attribute.
		/// </summary>
		public override string GetName()
		{
			return "EeL_btl_hit_atkdown_01";
		}
	}





	// -------------------------------------------------
	//
	// -------------------------------------------------
	internal class EeL_btl_hit_atkdown_01p0 : rymFXParticle2Base
	{
		/// <summary>
		/// One 16-slot block whose vertices start at index 0.
		/// </summary>
		Block[] m_blocks = new Block[1];

		// ---------------------------------------------------------------------
		// init
		public EeL_btl_hit_atkdown_01p0()
			:base(0)
		{
		}

		// ---------------------------------------------------------------------
		// init
		public override void Init()
		{
			m_max_ptcl_num = 2;
			Vector2[] uvs = new Vector2[] {
				new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1),
			};

			// Sixteen quads, one per slot, with a base color of full red and blue multiplied by
			// the plug color.
			InitMesh(
					16 * 1, new Color(1.0f, 0.0f, 1.0f, 1.0f) * m_plug.real_color,
					uvs);

			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		// ---------------------------------------------------------------------
		// update
		public override void Update(Camera camera, float elapsed_frame)
		{
			UpdateInternal(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
		}

		// ---------------------------------------------------------------------
		// t_emit
		void UpdateInternal(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_cur_frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable(cur_frame);

			if (enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					Vector3 init_pos = m_plug.transform.position;

					// One particle every 8 frames. With a 16-frame life, consecutive particles
					// overlap.
					const int interval = 8;
					for (; m_emit_frame <= 0; m_emit_frame += interval)
					{
						float f0 = local_cur_frame;
						float f0_per = f0 / m_plug.frame_num;	// fxの生存期間で0-->1に変化する

						float elapsed = - m_emit_frame;
						// elapsed is how far behind schedule this slot is. A slot more than 16
						// frames old would already be dead, so it is skipped.
						if (elapsed <= 16)
						{
								// パーティクル専用クラスの探索で"空き"を探す
								// 今回の目的は確保したパーティクルにデータをセットすること
								// そのため、探査開始位置を現在位置から行う
								// 初めて見つけた空きが目当てのものである
								// とは言え見つからない場合は発生しないだけであり.
								// 他のブロックに対して見逃される事は許される

							Ptcl param = null;
							// Searches at most the 16 slots of the single block, starting at
							// m_find_x. If no slot is free, the particle is dropped.
							int num = 16;
							int idx_x = m_find_x;
							int idx_y = m_find_y;
							while (num > 0)
							{
								Block block = m_blocks[idx_y];
								while (idx_x < 16)
								{
									if (block.ptcls[idx_x].frame == float.MaxValue)
									{
										param = block.ptcls[idx_x];
										block.use_count++;
										m_active_num++;
										m_find_x = idx_x + 1;
										m_find_y = idx_y;
										num = 0;
										break;
									}

									idx_x++;
									num--;
								}

								idx_x = 0;
								if (++idx_y >= 1)
								{
									idx_y = 0;
								}
							}
							m_find_x = idx_x;
							m_find_y = idx_y;

							if (param == null)
							{
								continue;
							}

							// A negative frame means the particle has not run yet; RunPtcl flips
							// it to +elapsed on the first tick. The position stays zero because
							// this layer gives particles no speed.
							param.frame = -elapsed;
							param.init_pos = init_pos;
							param.pos.x = param.pos.y = param.pos.z = 0;
							const float size0 = 2.0f;
							const float rand = 0.1f;
							// The same random offset within ±0.1 goes into both sizes, so the
							// width stays near 2, the height near 6, and the two vary together.
							float rand_symmetry = m_rand.GetFloatSymmetry(rand);
							float scale_x = size0 + rand_symmetry;
							float scale_y = 6.0f + rand_symmetry;
							param.scale_x = scale_x;
							param.scale_y = scale_y;
						}
					}
				}
			}

			RunPtcl(elapsed_frame);
		}

		// ---------------------------------------------------------------------
		// t_run
		void RunPtcl(
				float elapsed_frame)
		{
			// va:エフェクトの基準位置
			// scale:エフェクトのスケール
			// vf:パーティクルの配置する位置
			// vu, vr:パーティクルの上方向と右方向
			Vector3 va, scale, vf, vr, vu;
			Quaternion rot_send;
			rymMatrix3x3 matrix;
			bool use_local = GetTRS(
					out va, out rot_send,
					out scale, out matrix,
					out vf, out vu, out vr);

			bool run = elapsed_frame > 0;

			Color real_color = m_plug.real_color;

			// メモリのワーニングを抑える為に変数を積極的に"定義外で宣言"している
			Color set_color = new Color();
			set_color.g = 0.0f;
			set_color.a = real_color.a;
			Vector3 vu_base, vr_base;
			// A quarter turn about X, with x and w both 0.707107. Rot2VecBBY turns it and va into
			// base up and right vectors once per call, and every particle then starts from copies
			// of them.
			Quaternion rot_base = new Quaternion(0.707107f, 0f, 0f, 0.707107f);
			Rot2VecBBY(out vu_base, out vr_base, ref rot_base, ref va);

			Vector3 vec_scale = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = m_uvs;

			Color[] colors = m_colors;

			m_update_color = true;

			// quadを提出するには上から回して行けば良い但し
			// idx_x=0が末尾扱い
			foreach (Block block in m_blocks)
			{
				if (block == null)
				{
					break;
				}

				if (block.use_count <= 0)
				{
					continue;
				}

				int remain = block.use_count;

					// パーティクルから順に使って行き index == 0が末尾扱い（index_x も同様）
				for (int idx_x = 16 - 1; idx_x >= 0; --idx_x)
				{
					Ptcl param = block.ptcls[idx_x];
					if (param.frame == float.MaxValue)
					{
						continue;
					}
					int idx_quad = block.idx_top + (idx_x << 2);

					float frame;
					if (run)
					{
						if (param.frame >= 0)
						{
							param.frame += elapsed_frame;
						}
						else
						{
							param.frame = - param.frame;
						}

						frame = param.frame;
						// After 16 frames the quad is cleared and the slot is freed by restoring
						// float.MaxValue.
						if (frame > 16)
						{
							ClearVtx(idx_quad);
							param.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if (--remain == 0)
							{
								break;
							}
							continue;
						}
					}
					else
					{
						frame = param.frame;
					}

					vu = vu_base;
					vr = vr_base;

					float f0;

					// f0 runs from 0 to 1 over the 16-frame life. Its square drives the width
					// factor from 1 to 0.1 and the height factor from 0.5 to 2. Example: frame 8
					// gives f0 0.5, f0_1 0.25, sc_x 0.775 and sc_y 0.875.
					f0 = frame * 0.0625f;

					float f0_1 = f0 * f0;
					float sc_y;
					float sc_x;

					sc_x = 1.0f + ( -0.9f) * f0_1;
					sc_y = 0.5f + 1.5f * f0_1;


					vec_scale.x = param.scale_x * sc_x;
					vec_scale.y = param.scale_y * sc_y;

					// The color is piecewise linear in three segments that meet at 0.4 and 0.8,
					// with green held at 0. Red falls 1 → 0.502935 → 0.064579 → 0, while blue
					// rises 0 → 0.127202 → 0.252446 and then drops to 0. Example: f0 0.5 maps to
					// 0.25 in the middle segment, giving red about 0.393 and blue about 0.159.
					if (f0 < 0.4f)
					{
						f0 *= 2.5f;
						set_color.r = 1.00f + (-0.497065f) * f0;
						set_color.b = 0.127202f * f0;
					}
					else if (f0 < 0.8f)
					{
						f0 = (f0 - 0.4f) * 2.5f;
						set_color.r = 0.502935f + (-0.438356f) * f0;
						set_color.b = 0.127202f + 0.125244f * f0;
					}
					else
					{
						f0 = (f0 - 0.8f) * 5.0f;
						set_color.r = 0.0645790f + (-0.0645790f) * f0;
						set_color.b = 0.2524459f + -0.2524459f * f0;
					}

					// The curve is tinted by the plug color, and alpha is taken directly from
					// real_color.a.
					set_color.r *= real_color.r;
					set_color.b *= real_color.b;

					if (use_local)
					{
						vf.x = param.pos.x * scale.x;
						vf.y = param.pos.y * scale.y;
						vf.z = param.pos.z * scale.z;
						matrix.GetRotate(out vf, ref vf);
					}
					else
					{
						vf = param.pos;
						matrix.GetRotate(out vf, ref vf);
					}

					Rot2Vec(ref vu, ref vr, ref matrix);
					vf.x += va.x;
					vf.y += va.y;
					vf.z += va.z;

					vf.x -= va.x;
					vf.y -= va.y;
					vf.z -= va.z;

					float scale_x = vec_scale.x * scale.x;
					float scale_y = vec_scale.y * scale.y;

					// Shifts the quad back along the right vector by 0.6 times the same factor
					// later applied to vr, so the offset follows the quad's size along vr as it
					// stretches.
					vf.x += vr.x * (-0.6f * scale_y);
					vf.y += vr.y * (-0.6f * scale_y);
					vf.z += vr.z * (-0.6f * scale_y);

					vu.x *= scale_x;
					vu.y *= scale_x;
					vu.z *= scale_x;
					vr.x *= scale_y;
					vr.y *= scale_y;
					vr.z *= scale_y;

					SetVtxPos(idx_quad, ref vf, ref vu, ref vr);
					rymFXParticle2Base.SetVtxColor(colors, idx_quad, ref set_color);

					if (--remain == 0)
					{
						break;
					}
				}
			}
		}

		// ---------------------------------------------------------------------
		// パーティクル管理クラス
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float scale_x;
			public float scale_y;
			public float frame = float.MaxValue;
		}

		// ---------------------------------------------------------------------
		// パーティクル制御を行う分割ブロック(管理を分離して負荷を減らす為）
		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			/// <summary>
			/// idx_top is the block's first vertex index; slot i uses the four vertices starting at
			/// idx_top + i * 4.
			/// </summary>
			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
	}





	// -------------------------------------------------
	//
	// -------------------------------------------------
	internal class EeL_btl_hit_atkdown_01p1 : rymFXParticle2Base
	{
		Block[] m_blocks = new Block[1];

		// ---------------------------------------------------------------------
		// init
		public EeL_btl_hit_atkdown_01p1()
			:base(1)
		{
		}

		// ---------------------------------------------------------------------
		// init
		public override void Init()
		{
			m_max_ptcl_num = 10;
			// The UVs start empty because RunPtcl writes the UVs of every quad each frame.
			Vector2[] uvs = new Vector2[4];

			InitMesh(
					16 * 1, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color,
					uvs);

			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		// ---------------------------------------------------------------------
		// update
		public override void Update(Camera camera, float elapsed_frame)
		{
			UpdateInternal(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			// This layer rewrites its UVs every frame, so they are uploaded along with the
			// vertices.
			m_mesh.uv = m_uvs;
		}

		// ---------------------------------------------------------------------
		// t_emit
		void UpdateInternal(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_cur_frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable(cur_frame);

			if (enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					Vector3 init_pos = m_plug.transform.position;
					Quaternion rot = m_plug.transform.rotation;
					rymMatrix3x3 init_rot = new rymMatrix3x3();
					init_rot.FromQuaternion(ref rot);
					Vector3 init_scale = m_plug.transform.lossyScale;
					// A lossy scale of 1 on all three axes is marked by setting x to
					// float.MaxValue, which tells each emission to skip scaling fv0.
					if (Mathf.Abs(1.0f - init_scale.x) < 0.000001f &&
						Mathf.Abs(1.0f - init_scale.y) < 0.000001f &&
						Mathf.Abs(1.0f - init_scale.z) < 0.000001f)
					{
						init_scale.x = float.MaxValue;
					}

					// One emission slot for each frame of delay.
					for (; m_emit_frame <= 0; m_emit_frame++)
					{
						float f0 = local_cur_frame;
						float f0_per = f0 / m_plug.frame_num;	// fxの生存期間で0-->1に変化する

						float elapsed = - m_emit_frame;
						// Each slot draws its own life of about 20 ± 10 frames. That value is the
						// age cutoff for this slot and also the particle's lifetime in RunPtcl.
						float life = 20f + m_rand.GetFloatSymmetry(10f);
						if (elapsed <= life)
						{
								// パーティクル専用クラスの探索で"空き"を探す
								// 今回の目的は確保したパーティクルにデータをセットすること
								// そのため、探査開始位置を現在位置から行う
								// 初めて見つけた空きが目当てのものである
								// とは言え見つからない場合は発生しないだけであり.
								// 他のブロックに対して見逃される事は許される

							Ptcl param = null;
							int num = 16;
							int idx_x = m_find_x;
							int idx_y = m_find_y;
							while (num > 0)
							{
								Block block = m_blocks[idx_y];
								while (idx_x < 16)
								{
									if (block.ptcls[idx_x].frame == float.MaxValue)
									{
										param = block.ptcls[idx_x];
										block.use_count++;
										m_active_num++;
										m_find_x = idx_x + 1;
										m_find_y = idx_y;
										num = 0;
										break;
									}

									idx_x++;
									num--;
								}

								idx_x = 0;
								if (++idx_y >= 1)
								{
									idx_y = 0;
								}
							}
							m_find_x = idx_x;
							m_find_y = idx_y;

							if (param == null)
							{
								continue;
							}
							param.life = life;
							param.frame = -elapsed;
							param.init_pos = init_pos;

							// 中心点からパーティクルが配置される方向のベクトルにかかる
							init_rot.GetRotate(
								out param.fv0,
								0f, -0.02f, 0f);

							// scaleをかける
							if (init_scale.x != float.MaxValue)
							{
								// fv0 is the emitter rotation applied to (0, -0.02, 0), scaled by
								// the lossy scale unless that scale was all ones. RunPtcl adds it
								// frame*(frame+1)/2 times, which is 1+2+…+frame, like a velocity
								// growing by fv0 each frame. Example: frame 10 gives 55 × fv0, 1.1
								// units along the rotated downward axis.
								param.fv0.x *= init_scale.x;
								param.fv0.y *= init_scale.y;
								param.fv0.z *= init_scale.z;
							}

							// 配置先の取得
							float s1, s0;
							s1 = m_rand.GetFloat(3.141592f) - 1.570796f;
							// s1 enters as an angle from GetFloat(3.141592f) shifted down by
							// 1.570796, and is then overwritten with one of the two outputs of
							// rymSinCos.Get.
							rymSinCos.Get(s1, out s0, out s1);

							// リングの裏表が半分で分かれている事を利用する
							// +の時は前
							// -の時は裏
							float t1 = m_rand.GetFloatSymmetry();
							// A positive random value maps t1 into [0, π/2] and a negative one
							// into [π/2, π]. The square root pulls both halves toward π/2.
							if (t1 >= 0)
							{
								t1 = rymUtil.FastSqrt(t1) * 1.570796f;
							}
							else
							{
								t1 = 3.141593f - rymUtil.FastSqrt(-t1) * 1.570796f;
							}
							float t2, t3;
							rymSinCos.Get(t1, out t2, out t3);

							// If each rymSinCos.Get pair is a sine and a cosine of one angle,
							// x²+y²+z² equals 0.75², so the spawn point lies on a sphere of radius
							// 0.75.
							param.pos.x = 0.75f * s0 * t2;
							param.pos.y = 0.75f * s1 * t2;
							param.pos.z = 0.75f * t3;

							// リングの向き
							t1 = m_rand.GetFloatSymmetry(6.283185f);
							// A random spin about Z only, within ±2π.
							rymUtil.QuaternionZXY(out param.rot, t1, 0, 0);
							// speedを計算する（破綻しない程度の処理）
							param.speed = param.pos;
							// The speed points from the center out through the spawn point.
							// RunPtcl scales it by w0 each frame.
							param.speed.Normalize();

							float sr;
							sr = m_rand.GetFloatSymmetry(0.1f);
							// The same random sr feeds both axes, so the quad keeps a uniform
							// scale of 1 ± 0.1.
							s0 = 1.0f + sr;
							s1 = 1.0f + sr;

							param.scale_x = s0;
							param.scale_y = s1;
							// Bits 16 and 17 of this random value later choose whether the UVs are
							// mirrored horizontally and vertically.
							param.unique = m_rand.GetUIntMax();

							// Outward speed per frame, 0.02 ± 0.01.
							param.w0 = 0.020f + m_rand.GetFloatSymmetry(0.01f);
						}
					}
				}
			}

			RunPtcl(elapsed_frame);
		}

		// ---------------------------------------------------------------------
		// t_run
		void RunPtcl(
				float elapsed_frame)
		{
			// va:エフェクトの基準位置
			// scale:エフェクトのスケール
			// vf:パーティクルの配置する位置
			// vu, vr:パーティクルの上方向と右方向
			Vector3 va, scale, vf, vr, vu;
			Quaternion rot_send;
			rymMatrix3x3 matrix;
			bool use_local = GetTRS(
					out va, out rot_send,
					out scale, out matrix,
					out vf, out vu, out vr);

			bool run = elapsed_frame > 0;

			Vector2 uv00 = new Vector2(0f, 0f);
			Vector2 uv11 = new Vector2(1f, 1f);
			Vector2 uv_lt = new Vector2();
			Vector2 uv_rb = new Vector2();
			Color real_color = m_plug.real_color;
			Color set_color = new Color();
			m_update_color = true;
			Quaternion rot_set = new Quaternion();
			Vector3 vec_scale = new Vector3(1f, 1f, 1f);

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			// quadを提出するには上から回して行けば良い但し
			// idx_x=0が末尾扱い
			foreach (Block block in m_blocks)
			{
				if (block == null)
				{
					break;
				}

				if (block.use_count <= 0)
				{
					continue;
				}

				int remain = block.use_count;

					// パーティクルから順に使って行き index == 0が末尾扱い（index_x も同様）
				for (int idx_x = 16 - 1; idx_x >= 0; --idx_x)
				{
					Ptcl param = block.ptcls[idx_x];
					if (param.frame == float.MaxValue)
					{
						continue;
					}
					int idx_quad = block.idx_top + (idx_x << 2);

					float frame;
					float t1;
					if (run)
					{
						if (param.frame >= 0)
						{
							t1 = elapsed_frame;
							param.frame += t1;
						}
						else
						{
							t1 = - param.frame;
							param.frame = t1;
						}

						frame = param.frame;
						// Each particle dies at its own randomly drawn life.
						if (frame > param.life)
						{
							ClearVtx(idx_quad);
							param.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if (--remain == 0)
							{
								break;
							}
							continue;
						}

						// The outward drift is t1 frames at w0 units per frame along the unit
						// speed direction.
						t1 *= param.w0;
						param.pos.x += param.speed.x * t1;
						param.pos.y += param.speed.y * t1;
						param.pos.z += param.speed.z * t1;
					}
					else
					{
						frame = param.frame;
					}

					rot_set = param.rot;

					float f0;
					float f0_1;

					// f0 is life progress from 0 to 1 and drives both the color and the alpha.
					f0 = frame / param.life;
					f0_1 = f0 * f0;

					vec_scale.x = param.scale_x;
					vec_scale.y = param.scale_y;

					float f1 = f0;
					// Three linear segments meet at 0.2 and 0.5. Red falls 0.753425 → 0.502935 →
					// 0.252446 → 0. Green and blue reach 0.252446 by 0.2 and hold there, and then
					// all three channels fade to 0 by the end of life.
					if (f1 < 0.2f)
					{
						f1 *= 5.0f;
						set_color.r = 0.753425f + (-0.25049f) * f1;
						set_color.g = 0.62818f + (-0.375734f) * f1;
						set_color.b = 0.377691f + (-0.125245f) * f1;
					}
					else if (f1 < 0.5f)
					{
						f1 = (f1 - 0.2f) * 3.333333f;
						set_color.r = 0.502935f + (-0.250489f) * f1;
						set_color.g = 0.252446f;
						set_color.b = 0.252446f;
					}
					else
					{
						f1 = (f1 - 0.5f) * 2f;
						set_color.r = 0.252446f + (-0.252446f) * f1;
						set_color.g = 0.252446f + (-0.252446f) * f1;
						set_color.b = 0.252446f + (-0.252446f) * f1;
					}

					set_color.r *= real_color.r;
					set_color.g *= real_color.g;
					set_color.b *= real_color.b;

					// A clear bit swaps the left and right UVs, or the top and bottom ones, so
					// each particle shows one of four mirrorings.
					if ((param.unique & (1 << 16)) == 0)
					{
						uv_lt.x = uv11.x;
						uv_rb.x = uv00.x;
					}
					else
					{
						uv_lt.x = uv00.x;
						uv_rb.x = uv11.x;
					}
					if ((param.unique & (1 << 17)) == 0)
					{
						uv_lt.y = uv11.y;
						uv_rb.y = uv00.y;
					}
					else
					{
						uv_lt.y = uv00.y;
						uv_rb.y = uv11.y;
					}

					float f01;
					// Alpha fades in over the first 10% of life, holds full until half, then falls
					// linearly to 0. Example: life 20 at frame 15 gives f0 0.75 and alpha at half
					// of real_color.a.
					if (f0 < 0.1f)
					{
						f01 = f0 * 10.0f;
					}
					else if (f0 < 0.5f)
					{
						f01 = 1f;
					}
					else
					{
						f01 = (f0 - 0.5f) * 2f;
						f01 = 1f - f01;
					}
					set_color.a = real_color.a * f01;

					if (use_local)
					{
						vf.x = param.pos.x * scale.x;
						vf.y = param.pos.y * scale.y;
						vf.z = param.pos.z * scale.z;
						matrix.GetRotate(out vf, ref vf);
					}
					else
					{
						vf = param.pos;
						matrix.GetRotate(out vf, ref vf);
					}

					vf.x += va.x;
					vf.y += va.y;
					vf.z += va.z;

					// This is the accumulated sinking offset set up at emission; it is added after
					// the effect scale is applied to pos, so the effect scale does not change it.
					vf.x += (frame * 0.5f * (frame + 1)) * param.fv0.x;
					vf.y += (frame * 0.5f * (frame + 1)) * param.fv0.y;
					vf.z += (frame * 0.5f * (frame + 1)) * param.fv0.z;

					// The up and right vectors come from the particle's own Z rotation rather than
					// from the effect matrix.
					Rot2VecBB(out vu, out vr, ref rot_set);

					vf.x -= va.x;
					vf.y -= va.y;
					vf.z -= va.z;

					float scale_x = vec_scale.x * scale.x;
					float scale_y = vec_scale.y * scale.y;

					vu.x *= scale_x;
					vu.y *= scale_x;
					vu.z *= scale_x;
					vr.x *= scale_y;
					vr.y *= scale_y;
					vr.z *= scale_y;

					SetVtxPos(idx_quad, ref vf, ref vu, ref vr);
					rymFXParticle2Base.SetVtxUV(uvs, idx_quad, ref uv_lt, ref uv_rb);
					rymFXParticle2Base.SetVtxColor(colors, idx_quad, ref set_color);

					if (--remain == 0)
					{
						break;
					}
				}
			}
		}

		// ---------------------------------------------------------------------
		// パーティクル管理クラス
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// Lifetime in frames, drawn for each particle at emission.
			/// </summary>
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			/// <summary>
			/// Random bits drawn at emission; only bits 16 and 17 are read.
			/// </summary>
			public uint unique;

			// 応用
			public Vector3 fv0;
			/// <summary>
			/// Outward speed per frame for this particle.
			/// </summary>
			public float w0;

			/// <summary>
			/// float.MaxValue marks a free slot; a negative value means emitted but not yet run.
			/// </summary>
			public float frame = float.MaxValue;
		}

		// ---------------------------------------------------------------------
		// パーティクル制御を行う分割ブロック(管理を分離して負荷を減らす為）
		private class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
	}
}
