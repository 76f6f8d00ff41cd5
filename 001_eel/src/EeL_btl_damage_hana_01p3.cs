/*
 * Drives particle type 4. While the plug is enabled, one particle is spawned every 8 frames into a
 * single 16-slot block, and each lives 12 frames. It is drawn as a camera-facing quad of random
 * fixed size whose colour fades in, shifts and fades to black. UpdateCore spawns and then calls
 * CalcAndSetVertices in the same step, and Update uploads m_verts and m_uvs to m_mesh afterwards.
 * Each slot writes to its own fixed four-vertex range, which is cleared when the particle expires.
 * Init must run before Update to size the mesh and build the block.
 */
using UnityEngine;
using rhyme;

namespace eel {

class EeL_btl_damage_hana_01p3 : rymFXParticle2Base {
	/// <summary>
	/// Pooled particle: frame is float.MaxValue when free, negative right after spawn, then age in
	/// frames; scale_x and scale_y are fixed at spawn.
	/// </summary>
	private class Ptcl {
		public Vector3	pos;
		public Vector3	init_pos;
		public rymMatrix3x3	init_rot;
		public float	scale_x;
		public float	scale_y;
		public uint	unique;

		public float	frame = float.MaxValue;
	};

	private class Block {
		public int	use_count = 0;
		/// <summary>
		/// First vertex of the block; slot idx owns vertices idx_top + idx*4 through idx_top +
		/// idx*4 + 3.
		/// </summary>
		public int	idx_top = 0;
		public Ptcl[]	ptcls = new Ptcl[16];

		public Block (int idx)
		{
			idx_top = idx;

			for (int i = 0; i < 16; i++) {
				ptcls[i] = new Ptcl();
			}
		}
	};

	/// <summary>
	/// A single block of 16 slots.
	/// </summary>
	private Block[]	m_blocks = new Block[1];


	public EeL_btl_damage_hana_01p3 ()
	: base (4)		// 4 はパーティクルの種別
	{
	}

	// Init or Reset
	public override void Init ()
	{
		m_max_ptcl_num = 1;
		
		var uvs = new Vector2[] { default(Vector2), default(Vector2), default(Vector2), default(Vector2) };
		
		// Room for 16 quads, one per slot; the UVs are placeholders overwritten per particle.
		InitMesh (1 * 16, new Color (1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);
		
		for (int i = 0; i < 1; i++) {
			m_blocks[i] = new Block(i*16*4);
		}
	}

	// MonoBehaviour.Update
	public override void Update (Camera camera, float elapsed_frame)
	{
		// Spawning and vertex writing both happen inside UpdateCore, so the assignments below
		// upload this step's vertices and UVs.
		UpdateCore (elapsed_frame, m_fx.GetCurFrame(), true);
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}


	#region private メソッド

	private void UpdateCore (float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float need_frame = cur_frame - m_plug.start;

		// 新規に発生させるパーティクルを生成する処理
		bool ptcl_enabled = m_plug.IsEnable (cur_frame);
		if (ptcl_enabled  &&  CanEmit ()) {
			m_emit_frame -= elapsed_frame;
			if (m_emit_frame <= 0.0f) {
				Vector3 pos = m_plug.transform.position;
				Quaternion tmp = m_plug.transform.rotation;
				rymMatrix3x3 rot = new rymMatrix3x3();
				rot.FromQuaternion (ref tmp);

				// One spawn per 8 frames of accumulated time. A 10-frame step starting from 0
				// spawns at -10 and -2 and leaves 6.
				for (; m_emit_frame <= 0.0f; m_emit_frame += 8.0f) {
					// ↓　1ブロック内にある、１６個のParticleからｻｰﾁする
					float look_up_frame = need_frame;
					float timing_frame = look_up_frame / m_plug.frame_num;
					float dif = -m_emit_frame;
					// A particle born over 12 frames back within this step would already be gone,
					// so it takes no slot.
					if (dif <= 12.0f) {
						Ptcl ptcl = null;

						// Ring search over the 16 slots from the saved cursor; afterwards the
						// cursor sits at slot 0 of the only block.
						int max = 16;
						int x_pos = m_find_x;
						int b_pos = m_find_y;
						while (0 < max) {
							Block block = m_blocks[b_pos];
							for (; x_pos < 16; x_pos++) {
								if (block.ptcls [x_pos].frame == float.MaxValue) {
									ptcl = block.ptcls [x_pos];

									// 管理用にブロックとパーティクルの使用数を＋１する
									block.use_count++;
									m_active_num++;
									// 次の空きをさがすためのカウンタを更新する
									m_find_x = x_pos + 1;
									m_find_y = b_pos;

									max = 0;
									break;
								}
								max -= 1;
							}
							x_pos = 0;
							if (++b_pos >= 1) {
								b_pos = 0;
							}
						}
						// 存在しなかった場合は m_find_x がぶっ壊れるので対策
						m_find_x = x_pos;
						m_find_y = b_pos;
						// All 16 slots are busy, so the spawn is dropped.
						if (ptcl == null) {
							continue;
						}

						// 空きの見つかったパーティクルに新規登録する
						{
							ptcl.frame = -dif;		// 最初はマイナスがついていて、0以上になったら発動する
							ptcl.init_pos = pos;
							ptcl.init_rot = rot;

							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;

							// Fixed square size between 0.5 and 1.0 for the whole life.
							float xy_scale = 0.75f + m_rand.GetFloatSymmetry (0.25f);
							ptcl.scale_x = xy_scale;
							ptcl.scale_y = xy_scale;

							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				}
			}
		}
				
		CalcAndSetVertices (elapsed_frame);
	}

	/// <summary>
	/// Ages live slots by elapsed_frame and clears and frees a slot after 12 frames; otherwise it
	/// rewrites the slot's quad in place.
	/// </summary>
	private void CalcAndSetVertices (float elapsed_frame)
	{
		Vector3 ptcl_world_pos, ptcl_trans, ptcl_world_scale, ptcl_x_vec, ptcl_y_vec;
		Quaternion	ptcl_rot;
		rymMatrix3x3	ptcl_rot_mtx;
		bool world_matrix = GetTRS (out ptcl_world_pos, out ptcl_rot, out ptcl_world_scale, out ptcl_rot_mtx, out ptcl_trans, out ptcl_x_vec, out ptcl_y_vec);

		bool enable_update_frame = (elapsed_frame > 0.0f);

		var _uv = new Vector2(0.0f, 0.0f);
		var _uv2 = new Vector2(1.0f, 1.0f);
		var uv = new Vector2();		// LBなu, T
		var uv2 = new Vector2();	// LTなu, B
		var ptcl_color = m_plug.real_color;
		var color = new Color ();
		m_update_color = true;
		color.a = ptcl_color.a;

		var ptcl_scale_vel = new Vector3 (1.0f, 1.0f, 1.0f);

		// パーティクルが常にカメラの方向を向くように設定する
		Vector3	back_vx, back_vy;
		// Edge vectors are computed once per pass from the shared camera rotation and copied for
		// every particle.
		Quaternion rot = rymFXObject._cam_rot * new Quaternion (0.0f, 0.0f, 0.0f, 1.0f);
		Rot2Vec (out back_vx, out back_vy, ref rot);

		var uvs = m_uvs;
		var colors = m_colors;
		// Blocksの全てのParticleを回す(16個処理が通るが)
		foreach (var block in m_blocks) {
			if (block == null) {
				break;
			}
			// ブロックに何か一つでもあれば処理を通す。(空なら次へ)
			if (block.use_count > 0) {
				int use_count = block.use_count;
				for (int idx = 15; idx >= 0; idx--) {
					// もしパーティクルにフレーム数が設定されていたら処理を通す。
					var ptcl = block.ptcls[idx];
					if (ptcl.frame != float.MaxValue) {
						int idx4 = block.idx_top + (idx<<2);
						float timing, frame;
						if (enable_update_frame) {
							if (ptcl.frame >= 0.0f) {
								frame = elapsed_frame;
								ptcl.frame += frame;
							} else {
								frame = -ptcl.frame;
								ptcl.frame = frame;		// マイナスに設定されて居るので0.0~にする。
							}
							// After 12 frames the quad is zeroed before the slot is freed, because
							// its fixed vertex range would otherwise keep drawing it.
							if (ptcl.frame > 12.0f) {
								ClearVtx (idx4);

								ptcl.frame = float.MaxValue;
								block.use_count--;
								m_active_num--;

								if (--use_count == 0) {
									break;	// これ以上パーティクルは無さそう
								}
								continue;
							}
							timing = frame = ptcl.frame;
							timing *= 1.0f/12.0f;
						} else {
							timing = frame = ptcl.frame;
							timing *= 1.0f/12.0f;
						}

						Vector3 vx = back_vx;
						Vector3 vy = back_vy;

						ptcl_scale_vel.x = ptcl.scale_x;
						ptcl_scale_vel.y = ptcl.scale_y;

						// 色の計算: rgbを変更
						{
							float a = timing;
							
							float r, g, b;
							// Colour ramps up from black over the first 20% of life, shifts over
							// the next 30%, and fades to black over the rest. At timing 0.1, a =
							// 0.5, so r and b are 0.5 and g is half its peak.
							if (a < 0.2f) {
								a *= 1.0f / 0.2f;
								r = a;
								g = 0.502935f*a;
								b = a;
							}
							else if (a < 0.5f) {
								a = (a - 0.2f) * (1.0f / 0.3f);
								r = 1.0f;
								g = 0.502935f + (0.0f - 0.502935f) * (a);
								b = 1.0f + (0.502935f - 1.0f) * (a);
							}
							else {
								a = (a - 0.5f) * (1.0f / 0.5f);
								r = 1.0f + (0.0f - 1.0f) * (a);
								g = 0.0f;
								b = 0.502935f + (0.0f - 0.502935f) * (a);
							}
							color.r = ptcl_color.r * r;
							color.g = ptcl_color.g * g;
							color.b = ptcl_color.b * b;
						}

						// The whole texture is used, mirrored in u and v by bits 16 and 17 of
						// unique.
						if ((ptcl.unique & (1u << (16+0))) == 0u) {
							uv.x = _uv2.x;
							uv2.x = _uv.x;
						} else {
							uv.x = _uv.x;
							uv2.x = _uv2.x;
						}

						if ((ptcl.unique & (1u << (16+1))) == 0u) {
							uv.y = _uv2.y;
							uv2.y = _uv.y;
						} else {
							uv.y = _uv.y;
							uv2.y = _uv2.y;
						}

						// 位置情報の計算
						Vector3 local_pos;
						if (world_matrix) {
							local_pos.x = ptcl.pos.x * ptcl_world_scale.x;
							local_pos.y = ptcl.pos.y * ptcl_world_scale.y;
							local_pos.z = ptcl.pos.z * ptcl_world_scale.z;
						} else {
							// 描画時にワールドマトリクスが掛からない処理はこっちに通って来る
							local_pos = ptcl.pos;
						}
						// この三行は発射時の角度情報を加える
						ptcl.init_rot.GetRotate (out local_pos, ref local_pos);
						local_pos.x = local_pos.x + ptcl_world_pos.x;
						local_pos.y = local_pos.y + ptcl_world_pos.y;
						local_pos.z = local_pos.z + ptcl_world_pos.z;

						local_pos.x -= ptcl_world_pos.x;
						local_pos.y -= ptcl_world_pos.y;
						local_pos.z -= ptcl_world_pos.z;

						// Quad size is the spawn scale times the world scale; with scale 0.75 and
						// world scale 1, each edge vector is multiplied by 0.75.
						float xv = ptcl_scale_vel.x * ptcl_world_scale.x;
						float yv = ptcl_scale_vel.y * ptcl_world_scale.y;

						vx.x *= xv;
						vx.y *= xv;
						vx.z *= xv;
						vy.x *= yv;
						vy.y *= yv;
						vy.z *= yv;
					
						// 算出した情報を使い４頂点分を頂点配列に格納する

						SetVtxPos (idx4, ref local_pos, ref vx, ref vy);
						SetVtxUV (uvs, idx4, ref uv, ref uv2);
						SetVtxColor (colors, idx4, ref color);

						if (--use_count == 0) {
							break;		// パーティクルがこれ以上無さそう
						}
					}
					
				}
			}
		}
	}

	#endregion
};

}	// namespace eel

/* EOF */
