/*
 * Drives a pool of up to 32 quad particles that spawn at random points on the edge of a 150 by 32
 * rectangle around the plug. They fly outward while drifting along the plug's up axis, lose green
 * and blue, and step through a 4 by 4 texture atlas. Update(Camera, float) calls Proc, which
 * counts down the shared m_emit_frame timer and fills free slots. Proc then calls the private
 * Update, which ages every live particle and writes its vertices, UVs and colors. Only after that
 * are the vertex and UV arrays pushed to the mesh.
 */
using rhyme;
using UnityEngine;
using System;
using Object = System.Object;

namespace eel
{
internal class EeL_btl_hpbox_05p0 : rymFXParticle2Base
{
	/// <summary>
	/// Slots are split into NUM_Y blocks of NUM_X; each slot owns four consecutive vertices, so
	/// block y starts at vertex y*NUM_X*4.
	/// </summary>
	const int NUM_X = 16;
	const int NUM_Y = 2;
	const int NUM_MAX = NUM_X*NUM_Y;
	/// <summary>
	/// Each particle lives DELAY frames plus a symmetric random offset scaled by ERROR, drawn anew
	/// for every spawn attempt.
	/// </summary>
	const float DELAY = 20.0f;
	const float ERROR = 4.0f;
	/// <summary>
	/// Frames added to m_emit_frame after each emission pass; one pass can create up to four
	/// particles.
	/// </summary>
	const float EMIT_RATE = 2.0f;

	class Ptcl
	{
		public Vector3 pos;
		public  Vector3 init_pos;
		/// <summary>
		/// float.MaxValue marks a free slot; a negative value holds how many frames late the
		/// particle was spawned.
		/// </summary>
		public float frame = float.MaxValue;
		public float life;
		public Vector3 speed;
		public Quaternion rot;
		public float scale_x;
		public float scale_y;
		public UInt32 unique;
		/// <summary>
		/// Acceleration direction: the plug rotation applied to (0, 0.1, 0) at spawn time, scaled
		/// by the plug scale unless that scale was all ones.
		/// </summary>
		public Vector3 fv0;
		/// <summary>
		/// w0 and w1 weight the speed at birth and at death; Update blends them with the squared
		/// age fraction.
		/// </summary>
		public float w0;
		public float w1;
	}
	class Block
	{
		/// <summary>
		/// Number of live slots in this block; Update uses it to skip empty blocks and to stop
		/// scanning after the last live one.
		/// </summary>
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[NUM_X];
		public Block(int idx)
		{
			idx_top = idx;
			for (int i = 0;i < NUM_X;i++) {
				ptcls[i] = new Ptcl();
			}
		}
	}
	Block[] m_blocks = new Block[NUM_Y];

	/// <summary>
	/// Lower-left corners of the 16 cells of a 4 by 4 atlas, row by row from the top; Update
	/// indexes it with the animation step.
	/// </summary>
	static Vector2[] ms_uvs = new Vector2[] {
		new Vector2(0.00f, 0.75f), new Vector2(0.25f, 0.75f), new Vector2(0.50f, 0.75f), new Vector2(0.75f, 0.75f),
		new Vector2(0.00f, 0.50f), new Vector2(0.25f, 0.50f), new Vector2(0.50f, 0.50f), new Vector2(0.75f, 0.50f),
		new Vector2(0.00f, 0.25f), new Vector2(0.25f, 0.25f), new Vector2(0.50f, 0.25f), new Vector2(0.75f, 0.25f),
		new Vector2(0.00f, 0.00f), new Vector2(0.25f, 0.00f), new Vector2(0.50f, 0.00f), new Vector2(0.75f, 0.00f)
	};

	public EeL_btl_hpbox_05p0() : base(0)
	{
	}

	public override void Init()
	{
		m_max_ptcl_num = NUM_MAX;

		Vector2[] uvs = new Vector2[4] {
			new Vector2(), new Vector2(), new Vector2(), new Vector2()
		};
		// The template UVs are all zero because Update writes real UVs per particle.
		base.InitMesh(NUM_MAX, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);

		for (int y = 0;y < NUM_Y;y++) {
			m_blocks[y] = new Block(y*NUM_X*4);
		}
	}

	public override void Update(Camera camera, float elapsed_frame)
	{
		Proc(elapsed_frame, m_fx.GetCurFrame(), true);
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	void Proc(float elapsed_frame, float cur_frame,
		  bool enable_skip /* スキップ可能か */
		  )
	{
		float frame = cur_frame - m_plug.start;

		bool enable = m_plug.IsEnable(cur_frame);

		if (enable && CanEmit()) {
			// 初期化
			m_emit_frame -= elapsed_frame;
			if (m_emit_frame <= 0.0f) {
				Vector3 init_pos = m_plug.transform.position;

				Quaternion plug_rot = m_plug.transform.rotation;
				rymMatrix3x3 plug_mat = new rymMatrix3x3();
				plug_mat.FromQuaternion(ref plug_rot);
				Vector3 plug_scale = m_plug.transform.lossyScale;
				// 全部1なら1の中として処理する
				if (Mathf.Abs(1.0f-plug_scale.x) < 1e-6f &&
				    Mathf.Abs(1.0f-plug_scale.y) < 1e-6f &&
				    Mathf.Abs(1.0f-plug_scale.z) < 1e-6f) {
					// float.MaxValue in x is a sentinel telling the spawn code below to leave fv0
					// unscaled.
					plug_scale.x = float.MaxValue;
				}

				// Each pass emits what was due -m_emit_frame frames ago. Example: m_emit_frame 1
				// and elapsed 5 give -4; passes run with ef 4, 2 and 0, then m_emit_frame becomes
				// 2 and the loop ends.
				while (m_emit_frame <= 0.0f) {
					float emit_frame = 0.0f + frame;
					float emit_rate = emit_frame / m_plug.frame_num;

					const int MAX_EMIT = 4;
					float ef = -m_emit_frame;
					for (int i = MAX_EMIT;i > 0;i--) {
						float emitable = DELAY + m_rand.GetFloatSymmetry(ERROR);
						// A spawn is tried only if the particle would still be alive after ef
						// frames of lag.
						if (ef <= emitable) {
							// 生成できるか
							Ptcl work = null;
							// 開始位置
							int x = m_find_x;
							int y = m_find_y;
							int count = NUM_MAX;
							// Scans at most NUM_MAX slots from the saved cursor, wrapping across
							// blocks. Because x is reset and y advanced after the inner loop even
							// on a hit, the cursor saved below ends at column 0 of the next block.
							while (count > 0) {
								Block block = m_blocks[y];
								for (;x < NUM_X;x++) {
									if (block.ptcls[x].frame == float.MaxValue) {
										work = block.ptcls[x];
										block.use_count++; // 使用数を増やす
										m_active_num++;
										// 次の開始位置
										m_find_x = x+1;
										m_find_y = y;
										count = 0;
										break;
									}
									count--;
								}
								x = 0;
								if (++y >= NUM_Y) y=0;
							}

							// 位置予約しておく
							m_find_x = x;
							m_find_y = y;

							// 無理
							if (work == null) {
								// With no free slot this attempt is dropped, and the remaining
								// attempts of the pass still search.
								continue;
							}

							work.life = emitable;

							// The negative frame records the lag; the first Update turns it into
							// an age of ef and moves the particle by that much.
							work.frame = -ef;
							work.init_pos = init_pos;

							// 形状を考慮
							plug_mat.GetRotate(out work.fv0, 0.0f, 0.1f, 0.0f);

							if (plug_scale.x != float.MaxValue) {
								work.fv0.x *= plug_scale.x;
								work.fv0.y *= plug_scale.y;
								work.fv0.z *= plug_scale.z;
							}

							// Picks one side of the rectangle: top or bottom at y = ±16 with
							// random x, or right or left at x = ±75 with random y.
							float pos_ran = m_rand.GetFloatSymmetry();
							switch (m_rand.GetUInt(4)) {
							case 0:
								work.pos.x = pos_ran*75.0f;
								work.pos.y = 16.0f;
								work.pos.z = 0.0f;
								break;
							case 1:
								work.pos.x = pos_ran*75.0f;
								work.pos.y = -16.0f;
								work.pos.z = 0.0f;
								break;
							case 2:
								work.pos.x = 75.0f;
								work.pos.y = pos_ran*16.0f;
								work.pos.z = 0.0f;
								break;
							case 3:
								work.pos.x = -75.0f;
								work.pos.y = pos_ran*16.0f;
								work.pos.z = 0.0f;
								break;
							default:
								break;
							}

							float ra = m_rand.GetFloatSymmetry(Mathf.PI * 2.0f);
							rymUtil.QuaternionZXY(out work.rot, ra, 0.0f, 0.0f);

							// Velocity points from the rectangle center through the spawn point,
							// so particles move outward at 1 plus a symmetric random offset.
							work.speed = work.pos;
							work.speed.Normalize();
							float speed = 1.0f + m_rand.GetFloatSymmetry(1.0f);
							work.speed.x *= speed;
							work.speed.y *= speed;
							work.speed.z *= speed;

							float scale_x;
							float scale_y;
							// One random term for both axes keeps each quad square.
							float scale_ran = m_rand.GetFloatSymmetry(12.5f);
							scale_x = 25.0f + scale_ran;
							scale_y = 25.0f + scale_ran;
							work.scale_x = scale_x;
							work.scale_y = scale_y;

							// Bits 0x10000 and 0x20000 of this value mirror the particle's texture
							// horizontally and vertically in Update.
							work.unique = m_rand.GetUIntMax();
							work.w0 = 1.0f + m_rand.GetFloatSymmetry(0.5f);
							work.w1 = 0.4f + m_rand.GetFloatSymmetry(0.2f);
						}
					}

					m_emit_frame += EMIT_RATE;
				}
			}
		}

		// 更新
		Update(elapsed_frame);
	}

	void Update(float elapsed_frame)
	{
		Vector3 plug_trans;
		Quaternion plug_rot;
		Vector3 plug_scale;
		rymMatrix3x3 plug_mat;
		Vector3 off0;
		Vector3 off1;
		Vector3 off2;
		// GetTRS fills the plug translation, rotation, scale and matrix; its result decides below
		// whether offsets are multiplied by the plug scale.
		bool is_scale = GetTRS(out plug_trans, out plug_rot, out plug_scale, out plug_mat, out off0, out off1, out off2);

		// When elapsed time is zero or negative, particles are redrawn at their current age
		// without moving or expiring.
		bool is_time = elapsed_frame > 0.0f;

		Vector2 uv0 = new Vector2(0.0f, 0.0f);
		Vector2 uv1 = new Vector2(1.0f, 1.0f);
		Vector2 uv2 = new Vector2();
		Vector2 uv3 = new Vector2();
		Color col0 = m_plug.real_color;
		Color col1 = new Color();
		m_update_color = true;
		col1.r = col0.r;
		col1.a = col0.a;
		Quaternion rot = new Quaternion();
		Vector3 scale = new Vector3(1.0f, 1.0f, 1.0f);
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		foreach (Block block in m_blocks) {
			if (block == null) break;
			if (block.use_count == 0) continue;

			int use = block.use_count;

			// use counts down the live slots still to visit so the loop can stop early.
			for (int i = NUM_X-1;i >= 0;i--) {
				Ptcl ptcl = block.ptcls[i];
				if (ptcl.frame == float.MaxValue) continue;
				int idx_top = block.idx_top + (i << 2);

				float elapsed;
				float r;
				if (is_time == true) {
					if (ptcl.frame >= 0.0f) {
						elapsed = elapsed_frame;
						ptcl.frame += elapsed;
					} else {
						// On the first update after spawning, the age jumps to the recorded lag
						// instead of adding elapsed_frame.
						elapsed = -ptcl.frame;
						ptcl.frame = elapsed;
					}
					// An expired particle has its quad cleared and its slot freed, and both live
					// counters are kept in step.
					if (ptcl.frame > ptcl.life) {
						ClearVtx(idx_top);
						ptcl.frame = float.MaxValue;
						block.use_count--;
						m_active_num--;
						if (--use == 0) break;
						continue;
					}
					float frame = ptcl.frame;
					r = frame / ptcl.life;
					{
						// The speed weight eases from w0 to w1 with r squared; example: w0 1.2, w1
						// 0.4 and r 0.5 give 1.2 - 0.8*0.25 = 1.0.
						float t = r;
						t *= t;
						float w = ptcl.w0 + (ptcl.w1 - ptcl.w0)*t;
						elapsed = w * elapsed;
					}
					ptcl.pos.x += ptcl.speed.x * elapsed;
					ptcl.pos.y += ptcl.speed.y * elapsed;
					ptcl.pos.z += ptcl.speed.z * elapsed;
				} else {
					float frame = ptcl.frame;
					r = frame / ptcl.life;
				}

				rot = ptcl.rot;

				scale.x = ptcl.scale_x;
				scale.y = ptcl.scale_y;

				{
					float r1;
					float r2;
					float t = r;
					// t = r(2 - r) rises fast then flattens. Green goes from 0.503 to 0.065 of the
					// plug color and blue from 0.252 to 0, while red and alpha stay.
					t = -t * (t - 2.0f);
					r1 = 0.5029350f + (-0.4383560f)*t;
					r2 = 0.2524460f + (-0.2524460f)*t;
					col1.g = col0.g * r1;
					col1.b = col0.b * r2;
				}

				// 反転
				if ((ptcl.unique & 0x10000) == 0) {
					uv2.x = uv1.x;
					uv3.x = uv0.x;
				} else {
					uv2.x = uv0.x;
					uv3.x = uv1.x;
				}
				if ((ptcl.unique & 0x20000) == 0) {
					uv2.y = uv1.y;
					uv3.y = uv0.y;
				} else {
					uv2.y = uv0.y;
					uv3.y = uv1.y;
				}

				// パターンアニメ
				uint anim = (uint)(15.999f * r);
				if ((ptcl.unique & 0x10000) == 0) {
					uv2.x = uv2.x - (1.0f - ms_uvs[anim].x) + 0.25f;
					uv3.x = uv2.x - 0.25f;
				} else {
					uv2.x = uv2.x + ms_uvs[anim].x;
					uv3.x = uv2.x + 0.25f;
				}
				if ((ptcl.unique & 0x20000) == 0) {
					uv2.y = uv2.y - (1.0f - ms_uvs[anim].y) + 0.25f;
					uv3.y = uv2.y - 0.25f;
				} else {
					uv2.y = uv2.y + ms_uvs[anim].y;
					uv3.y = uv2.y + 0.25f;
				}

				// UV0 からワールド変換された回転行列を受け取る
				if (is_scale == true) {
					off0.x = ptcl.pos.x * plug_scale.x;
					off0.y = ptcl.pos.y * plug_scale.y;
					off0.z = ptcl.pos.z * plug_scale.z;
				} else {
					off0 = ptcl.pos;
				}

				// ルートの回転 * 転送の行列を指定されている
				plug_mat.GetRotate(out off0, ref off0);
				// The particle rotation is combined with the plug rotation before Rot2Vec builds
				// the quad's two edge vectors from it.
				rymUtil.QuaternionMul(ref rot, ref plug_rot);
				off0.x += plug_trans.x;
				off0.y += plug_trans.y;
				off0.z += plug_trans.z;

				float fr = ptcl.frame;
				// acc = fr(fr+1)/2 is the distance covered in fr frames under a constant per-frame
				// acceleration. Example: fr 4 gives 10, a shift of 10*fv0, which is 1.0 along the
				// unscaled plug up axis.
				float acc = fr * 0.5f * (fr + 1.0f);
				off0.x += acc * ptcl.fv0.x;
				off0.y += acc * ptcl.fv0.y;
				off0.z += acc * ptcl.fv0.z;

				Rot2Vec(out off1, out off2, ref rot);

				off0.x -= plug_trans.x;
				off0.y -= plug_trans.y;
				off0.z -= plug_trans.z;

				// The edge vectors take the particle size times the plug's x and y scale, and
				// SetVtxPos builds the quad around off0 from them.
				float scale_x = scale.x * plug_scale.x;
				float scale_y = scale.y * plug_scale.y;
				off1.x *= scale_x;
				off1.y *= scale_x;
				off1.z *= scale_x;
				off2.x *= scale_y;
				off2.y *= scale_y;
				off2.z *= scale_y;

				SetVtxPos(idx_top, ref off0, ref off1, ref off2);

				SetVtxUV(uvs, idx_top, ref uv2, ref uv3);

				SetVtxColor(colors, idx_top, ref col1);

				if (--use == 0) break;
			}
		}
	}
}
}
