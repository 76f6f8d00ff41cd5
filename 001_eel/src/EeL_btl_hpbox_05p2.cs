/*
 * Emits a quad at the plug origin every 12 frames; each lives 30 frames while it stretches and its
 * color fades toward a dim, mostly transparent red. Proc runs the shared m_emit_frame countdown
 * and claims free pool slots. Update ages each live particle, frees expired ones, and writes
 * positions and colors. UVs are fixed in Init, so Update(Camera, float) pushes only the vertex
 * array.
 */
using rhyme;
using UnityEngine;
using System;
using Object = System.Object;

namespace eel
{
internal class EeL_btl_hpbox_05p2 : rymFXParticle2Base
{
	const int NUM_X = 16;
	const int NUM_Y = 1;
	const int NUM_MAX = NUM_X*NUM_Y;
	/// <summary>
	/// Lifetime in frames; with EMIT_RATE 12, two or three particles are alive at once.
	/// </summary>
	const float DELAY = 30.0f;
	const float EMIT_RATE = 12.0f;

	class Ptcl
	{
		public Vector3 pos;
		public  Vector3 init_pos;
		public float frame = float.MaxValue;
	}
	class Block
	{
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

	public EeL_btl_hpbox_05p2() : base(2)
	{
	}

	public override void Init()
	{
		m_max_ptcl_num = 2;

		// Template UVs span the full width and the band v 0.625 to 1.0, and Update never rewrites
		// them.
		Vector2[] uvs = new Vector2[4] {
			new Vector2(0.0f, 0.625f),
			new Vector2(1.0f, 0.625f),
			new Vector2(0.0f, 1.000f),
			new Vector2(1.0f, 1.000f)
		};
		base.SetTwoColors(new Color(0.0f, 0.0f, 0.0f, 0.0f), 0.0f, 2.0f);
		base.InitMesh(NUM_MAX, new Color(1.0f,1.0f,1.0f,1.0f) * m_plug.real_color, uvs);

		for (int y = 0;y < NUM_Y;y++) {
			m_blocks[y] = new Block(y*NUM_X*4);
		}
	}

	public override void Update(Camera camera, float elapsed_frame)
	{
		Proc(elapsed_frame, m_fx.GetCurFrame(), true);
		m_mesh.vertices = m_verts;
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

				// One pass per due emission; emissions more than DELAY frames late are skipped
				// because the particle would already be dead.
				for (;m_emit_frame <= 0.0f;m_emit_frame += EMIT_RATE) {
					float emit_frame = 0.0f + frame;
					float emit_rate = emit_frame / m_plug.frame_num;

					float ef = -m_emit_frame;

					if (ef <= DELAY) {
						// 生成できるか
						Ptcl work = null;
						// 開始位置
						int x = m_find_x;
						int y = m_find_y;
						int count = NUM_MAX;
						// Wrapping scan for a slot whose frame is float.MaxValue; if every slot is
						// busy, the emission is dropped.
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
							continue;
						}

						// The negative frame is the spawn lag, which becomes the particle's age on
						// its first update.
						work.frame = -ef;
						work.init_pos = init_pos;
						work.pos.x = work.pos.y =work.pos.z = 0.0f;
					}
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
		bool is_scale = GetTRS(out plug_trans, out plug_rot, out plug_scale, out plug_mat, out off0, out off1, out off2);

		bool is_time = elapsed_frame > 0.0f;

		Color col0 = m_plug.real_color;
		m_update_color = true;
		Color col1 = new Color();

		Vector3 base0 = new Vector3(1.0f, 0.0f, 0.0f);
		Vector3 base1 = new Vector3(0.0f, 1.0f, 0.0f);
		Vector3 scale = new Vector3(1.0f, 1.0f, 1.0f);
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		foreach (Block block in m_blocks) {
			if (block == null) break;
			if (block.use_count == 0) continue;

			int use = block.use_count;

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
						elapsed = -ptcl.frame;
						ptcl.frame = elapsed;
					}
					if (ptcl.frame > DELAY) {
						ClearVtx(idx_top);
						ptcl.frame = float.MaxValue;
						block.use_count--;
						m_active_num--;
						if (--use == 0) break;
						continue;
					}
					float frame = ptcl.frame;
					r = frame * (1.0f / DELAY);
				} else {
					float frame = ptcl.frame;
					r = frame * (1.0f / DELAY);
				}

				Vector3 base2 = base0;
				Vector3 base3 = base1;

				float scale_x;
				float scale_y;
				{
					float d0;
					float d1;
					float t = r;
					// Size grows with r squared: x from 98 to 107.8 and y from 32.5 to 45.5 at r =
					// 1.
					t *= t;
					d0 = 1.0f + 0.1f*t;
					d1 = 1.0f + 0.4f*t;
					scale.x = 98.0f * d0;
					scale.y = 32.5f * d1;
				}

				{
					float r0;
					float r1;
					float r2;
					float t = r;
					// Linear fade of the plug color: red factor 1 to 0.503, green 0.503 to 0, blue
					// 0.127 to 0.
					r0 = 1.0f + (-0.4970650f)*t;
					r1 = 0.5029350f + (-0.5029350f)*t;
					r2 = 0.1272018f + (-0.1272018f)*t;
					col1.r = col0.r * r0;
					col1.g = col0.g * r1;
					col1.b = col0.b * r2;
				}
				{
					float t = r;
					// Alpha falls with r squared to 0.065 of the plug alpha; example: r 0.5 gives
					// 1 - 0.935*0.25, about 0.766.
					t *= t;
					float ra;
					ra = 1.0f + (-0.9354210f)*t;
					col1.a = col0.a * ra;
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

				// Rotates the unit x and y axes by the plug matrix to get the quad's edge
				// directions, which are scaled just after.
				Rot2Vec(ref base2, ref base3, ref plug_mat);

				off0.x += plug_trans.x;
				off0.y += plug_trans.y;
				off0.z += plug_trans.z;
				off0.x -= plug_trans.x;
				off0.y -= plug_trans.y;
				off0.z -= plug_trans.z;

				scale_x = scale.x * plug_scale.x;
				scale_y = scale.y * plug_scale.y;
				base2.x *= scale_x;
				base2.y *= scale_x;
				base2.z *= scale_x;
				base3.x *= scale_y;
				base3.y *= scale_y;
				base3.z *= scale_y;

				SetVtxPos(idx_top, ref off0, ref base2, ref base3);

				SetVtxColor(colors, idx_top, ref col1);

				if (--use == 0) break;
			}
		}
	}
}
}
