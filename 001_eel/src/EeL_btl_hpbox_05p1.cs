/*
 * Emits a flat quad at the plug origin every 20 frames; each quad lives 20 frames while a thin
 * texture strip scrolls across it. Proc counts down m_emit_frame and claims free slots from a
 * 16-slot pool. Update then ages live particles, frees expired ones, and writes positions and
 * rotated UVs. It writes a color only when a color change is flagged; that color keeps red and
 * alpha and scales green by 0.503 and blue by 0.127. Update(Camera, float) pushes the vertex and
 * UV arrays afterwards.
 */
using rhyme;
using UnityEngine;
using System;
using Object = System.Object;

namespace eel
{
internal class EeL_btl_hpbox_05p1 : rymFXParticle2Base
{
	const int NUM_X = 16;
	const int NUM_Y = 1;
	const int NUM_MAX = NUM_X*NUM_Y;
	/// <summary>
	/// Lifetime of every particle in frames, and also the largest spawn lag that is still emitted.
	/// </summary>
	const float DELAY = 20.0f;
	/// <summary>
	/// Because EMIT_RATE equals DELAY, a new particle starts about when the previous one expires.
	/// </summary>
	const float EMIT_RATE = 20.0f;

	class Ptcl
	{
		public Vector3 pos;
		public  Vector3 init_pos;
		/// <summary>
		/// float.MaxValue marks a free slot; a negative value is the spawn lag consumed on the
		/// first update.
		/// </summary>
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

	public EeL_btl_hpbox_05p1() : base(1)
	{
	}

	public override void Init()
	{
		m_max_ptcl_num = 1;

		Vector2[] uvs = new Vector2[4] {
			new Vector2(), new Vector2(), new Vector2(), new Vector2()
		};
		base.SetTwoColors(new Color(1.0f, 0.0f, 0.0f, 0.0f), 0.0f, 1.0f);
		// The initial mesh color uses the same factors that Update writes.
		base.InitMesh(NUM_MAX, new Color(1.0f,0.5029350f,0.1272018f,1.0f) * m_plug.real_color, uvs);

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

				// Each pass handles one emission due -m_emit_frame frames ago. Example:
				// m_emit_frame 5 and elapsed 45 give -40; ef 40 exceeds DELAY and is skipped, ef
				// 20 and ef 0 spawn, then the timer reaches 20.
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
						// Wrapping free-slot scan; with a single block, the cursor saved below
						// returns to column 0 after each search.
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

						// The first Update converts the negative frame into an age of ef.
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

		Vector2 uv0 = new Vector2(0.00f, 0.590f);
		Vector2 uv1 = new Vector2(0.01f, 0.600f);

		Vector2 uv2;
		Vector2 uv3;
		Color color = new Color(m_plug.real_color.r,
					m_plug.real_color.g*0.5029350f,
					m_plug.real_color.b*0.1272018f,
					m_plug.real_color.a);
		bool is_color = m_plug.update_color || m_update_color;
		// All quads share these edge vectors, 85 along local x and 16 along local y, so they are
		// scaled by the plug scale and rotated by the plug matrix once per call.
		Vector3 fv0 = new Vector3(85.0f, 0.0f, 0.0f);
		Vector3 fv1 = new Vector3(0.0f, 16.0f, 0.0f);
		fv0.x = fv0.x * plug_scale.x;
		fv0.y = fv0.y * plug_scale.y;
		fv1.x = fv1.x * plug_scale.x;
		fv1.y = fv1.y * plug_scale.y;
		plug_mat.GetRotate(out fv0, ref fv0);
		plug_mat.GetRotate(out fv1, ref fv1);

		Vector3 fo0;
		Vector3 fo1;
		fo0 = fv0;
		fo1 = fv1;

		Vector2[]  uvs = m_uvs;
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
					// A particle older than DELAY is removed: its quad is cleared and its slot and
					// counters are released.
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

				uv2.x = uv0.x;
				uv3.x = uv1.x;
				uv2.y = uv0.y;
				uv3.y = uv1.y;

				float offset;
				// The UV window slides 2r in u, two texture widths over the lifetime; example: r
				// 0.25 gives u 0.5 to 0.51, with v fixed at 0.59 to 0.60.
				offset = 2.0f*r;
				uv2.x += offset;
				uv3.x += offset;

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
				off0.x += plug_trans.x;
				off0.y += plug_trans.y;
				off0.z += plug_trans.z;
				off0.x -= plug_trans.x;
				off0.y -= plug_trans.y;
				off0.z -= plug_trans.z;

				SetVtxPos(idx_top, ref off0, ref fo0, ref fo1);

				SetVtxUVRot270(uvs, idx_top, ref uv2, ref uv3);

				// Colors are written only when the plug or this effect flags a color change.
				if (is_color == true) {
					SetVtxColor(colors, idx_top, ref color);
				}

				if (--use == 0) break;
			}
		}
	}
}
}
