/*
 * Drives one particle layer that spawns sprites on an ellipse around the plug's position, drifts
 * them upward, fades them in and out, and writes them into a quad mesh. Update calls _Update,
 * which first emits new particles on a countdown held in m_emit_frame and then calls _UpdatePtcl
 * to age, move and rebuild the vertices, UVs and colors of each live particle. A Ptcl slot is free
 * when its frame equals float.MaxValue. Spawning claims a slot and raises Block.use_count and
 * m_active_num, and expiry lowers both again. Init has to run before Update so that the mesh and
 * the block exist.
 */
using UnityEngine;





namespace eel
{
	//----
	// class 
	//----------------
	// rhyme.rymFXParticle2Base
	// -> EeL_raid_bustling_01p4
	//----
	class EeL_raid_bustling_01p4 : rhyme.rymFXParticle2Base
	{





		public EeL_raid_bustling_01p4() : base(4)
		{
		}
		/// <summary>
		/// One block of 16 particle slots, filled in by Init, so it is null until Init has run.
		/// </summary>
		Block[] m_blocks = new Block[1];





		//----
		// struct 
		//----------------
		// Block
		//----
		class Block
		{
			public int use_count;

			public int idx_top;

			public Ptcl[] ptcls = new Ptcl[16];

			/// <summary>
			/// idx is the block's first vertex index, and each slot owns the four vertices starting
			/// at idx_top + slot * 4.
			/// </summary>
			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++) {
					ptcls[i] = new Ptcl();
				}
			}
		}





		//----
		// class 
		//----------------
		// Ptcl
		//----
		class Ptcl
		{
			public Vector3 pos;

			public Vector3 init_pos;

			public float life;

			public Vector3 speed;

			public Quaternion rot;

			public float scale_x;

			public float scale_y;

			public uint unique;

			/// <summary>
			/// float.MaxValue marks the slot as free. A value below zero marks a particle spawned
			/// this step, and its magnitude is the overshoot it still has to catch up on.
			/// </summary>
			public float frame = float.MaxValue;
		}





		//----
		// virtual override
		//----------------
		// rhyme.rymFXParticle2Base
		// -> Init
		//----
		public override void Init()
		{
			m_max_ptcl_num = 1;

			var uvs = new Vector2[]{
				new Vector2(),
				new Vector2(),
				new Vector2(),
				new Vector2(),
			};
			// The mesh is built for 16 quads tinted by the plug's color. Per-particle UVs are
			// written every step, so the four template UVs are left at zero.
			base.InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);

			for (int i = 0; i < 1; i++) {
				m_blocks[i] = new Block(i * 64);
			}
		}





		//----
		// virtual override
		//----------------
		// rhyme.rymFXParticle2Base
		// -> Update
		//----
		public override void Update(
			Camera camera,
			float elapsed_frame
		)
		{
			_Update(
				elapsed_frame,
				m_fx.GetCurFrame(),
				true
			);

			// _UpdatePtcl edits m_verts and m_uvs in place, so both are assigned back to the mesh
			// each frame.
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		//----
		// Update
		//----------------
		// _Update
		//----
		void _Update(
			float elapsed_frame,
			float cur_frame,
			bool enable_skip
		)
		{
			// リセット後のフレーム数
			var reset_frame = cur_frame - m_plug.start;

			// プラグが有効か
			var enable = m_plug.IsEnable(cur_frame);

			// 発生
			if (enable && CanEmit())
			{
				// 発生中
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0.0f)
				{
					// 発生位置
					var emit_pos = m_plug.transform.position;

					while (m_emit_frame <= 0.0f)
					{
						var frame = reset_frame;
						// rate is the elapsed fraction of the plug's run and is used below to
						// stretch the spawn interval.
						var rate = frame / m_plug.frame_num;

						// 生存間隔
						var f = -m_emit_frame;

						// f is how far the countdown overshot. life is 25 ± 10 frames, and a
						// particle whose overshoot already exceeds its life is not spawned at all.
						var life = 25.0f + m_rand.GetFloatSymmetry(10.0f);
						if (f <= life)
						{
							Ptcl n = null;

							var xx = m_find_x;
							var yy = m_find_y;
							// Searches for a free slot starting at the m_find_x/m_find_y cursor
							// and checks at most 16 slots. When every slot is busy, n stays null,
							// this emission is dropped, and the interval still advances.
							int count = 16;
							for (; count > 0; ) {
								var block = m_blocks[yy];
								for (; xx < 16; xx++, count--) {
									if (block.ptcls[xx].frame == float.MaxValue) {
										n = block.ptcls[xx];
										block.use_count += 1;
										m_active_num += 1;
										m_find_x = xx + 1;
										m_find_y = yy;
										count = 0;
										break;
									}
								}
								xx = 0;
								if (++yy >= 1) {
									yy = 0;
								}
							}
							m_find_x = xx;
							m_find_y = yy;

							if (n != null)
							{
								n.life = life;
								// The negative frame tells _UpdatePtcl to advance this particle by
								// f on its first step instead of by elapsed_frame.
								n.frame = -f;

								n.init_pos = emit_pos;

								var r0 = m_rand.GetFloat(
									Mathf.PI * 2.0f
								);
								// The start point lies on an ellipse centred on the layer origin,
								// with half-widths 5 in x and 2.5 in y.
								n.pos.x = rhyme.rymSinCos.Sin(r0) * (2.5f * 2.0f);
								n.pos.y = rhyme.rymSinCos.Cos(r0) * (1.25f * 2.0f);
								n.pos.z = 0.0f;

								// The first angle is random within ±π/4 and the other two are
								// zero. rot only orients the quad, because the position is rotated
								// by ws from GetTRS.
								var vel_angle = m_rand.GetFloatSymmetry(Mathf.PI / 4.0f);
								rhyme.rymUtil.QuaternionZXY(
									out n.rot,
									vel_angle,
									0.0f,
									0.0f
								);

								n.speed.x = 0.0f;
								n.speed.y = 1.0f;
								n.speed.z = 0.0f;
								// The velocity points straight up in local space at 0.1 ± 0.01
								// units per frame.
								var s = 0.1f + m_rand.GetFloatSymmetry(0.01f);
								n.speed.x *= s;
								n.speed.y *= s;
								n.speed.z *= s;

								var scale = m_rand.GetFloatSymmetry(1.0f);

								// Both axes share one random scale in 1..3, so the sprite stays
								// square.
								n.scale_x = n.scale_y = 2.0f + scale;





								n.unique = m_rand.GetUIntMax();
								{
									// Keeps the upper 16 random bits and reduces the lower 16 to
									// 0..2, the index range of ms_uvs. For example, a low half of
									// 7 gives 7 % 3 = 1.
									n.unique = (n.unique & 0xffff0000) | ((n.unique & 0xffff) % 3);
								}
							}
						}

						var s2 = (1.0f / 4.0f) * 60.0f; // 1秒間に発生する数
						// The gap between spawns grows linearly from 15 frames at the plug's start
						// to 40 at its end. At rate 0.5 it is 15 + 25 * 0.5 = 27.5 frames.
						// Anything below 1 is clamped to 1 so the while loop always ends.
						var t = s2 + (40.0f - s2) * rate;
						m_emit_frame += (t >= 1.0f) ? t : 1.0f;
					}
				}
			}

			// 更新
			_UpdatePtcl(elapsed_frame);
		}

		//----
		// Update
		//----------------
		// _UpdatePtcl
		//----
		void _UpdatePtcl(float elapsed_frame)
		{
			// trs
			Vector3 t;
			Quaternion r;
			Vector3 s;
			rhyme.rymMatrix3x3 ws;
			Vector3 pos;
			Vector3 tangent;
			Vector3 binormal;
			// GetTRS supplies translation t, scale s and rotation matrix ws. When trs_flag is set,
			// particle positions are multiplied by s.
			bool trs_flag = base.GetTRS(out t, out r, out s, out ws, out pos, out tangent, out binormal);

			// 経過フレームが正か
			bool update_frame = elapsed_frame > 0.0f;

			// uv mask
			var uv_00 = new Vector2(0.0f, 0.0f);
			var uv_11 = new Vector2(1.0f, 1.0f);
			var uv_mask_0 = new Vector2();
			var uv_mask_1 = new Vector2();

			// 色
			var blend = m_plug.real_color;
			var blend_color = new Color();
			m_update_color = true;
			blend_color.r = blend.r;
			blend_color.g = blend.g;
			blend_color.b = blend.b;
			var update_color = m_plug.update_color || m_update_color;

			// 回転
			var rot = new Quaternion();

			// スケール
			var scale = new Vector3(1.0f, 1.0f, 1.0f);

			var uvs = m_uvs;
			var cols = m_colors;

			// エミッタ毎
			for (int block_idx = 0, block_num = m_blocks.Length; block_idx < block_num; block_idx++)
			{
				var block = m_blocks[block_idx];
				if (block == null) {
					break;
				}

				// アクティブなら
				if (block.use_count > 0) {
					// count is the number of live particles still to visit. The reverse scan stops
					// once it reaches zero, so trailing free slots are not walked.
					var count = block.use_count;

					// int型の方が逆ループやぜロ判定が早い
					var ii = 15;
					for (; ii >= 0; ii--) {
						var ptcl = block.ptcls[ii];	// 高速化のため
						if (ptcl.frame != float.MaxValue) {
							// 頂点インデックス
							var vert_idx = block.idx_top + (ii << 2);

							float frame;
							float acc;
							{
								// フレーム
								if (update_frame) {
									if (ptcl.frame >= 0.0f) {
										frame = elapsed_frame;
										ptcl.frame += frame;
									} else {
										// On the first step after spawning, the negated frame
										// becomes positive and that overshoot is used as this
										// step's advance.
										frame = ptcl.frame = -ptcl.frame;
									}
									// An expired particle has its quad cleared and its slot freed,
									// and the counters undo the increments made at spawn.
									if (ptcl.frame > ptcl.life) {
										base.ClearVtx(vert_idx);
										ptcl.frame = float.MaxValue;
										block.use_count -= 1;
										m_active_num -= 1;
										if (--count == 0) {
											break;
										}
										continue;
									}

									// フレームを0.0～1.0に正規化
									var t2 = ptcl.frame;
									// acc is the particle's age as a fraction of its life, from 0
									// to 1.
									acc = t2 / ptcl.life;
									var acc2 = acc;
									{
										float tt;
										float tmp = acc2;
										{
											// The speed multiplier stays at 1 for the first 30% of
											// life, then drops to 0.1 and falls linearly to 0 at
											// death. At acc 0.65, tmp = 0.5 and tt = 0.05.
											if (tmp < 0.3f) {
												tt = 1.0f;
											} else {
												tmp = (tmp - 0.3f) * (1.0f / 0.7f);
												tt = 0.1f + -0.1f * tmp;
											}
										}
										frame = tt * frame;
									}

									// 速度
									ptcl.pos.x += ptcl.speed.x * frame;
									ptcl.pos.y += ptcl.speed.y * frame;
									ptcl.pos.z += ptcl.speed.z * frame;
								} else {
									// フレームを0.0～1.0に正規化
									var t2 = ptcl.frame;
									// With no positive elapsed time the particle is neither aged
									// nor moved, but its quad is still rebuilt from its current
									// state.
									acc = t2 / ptcl.life;
								}

								// 回転
								rot = ptcl.rot;

								// スケール
								scale.x = ptcl.scale_x;
								scale.y = ptcl.scale_y;
							}

							float alpha;
							{
								var _t = acc;
								var tmp = _t;
								// Alpha rises from 0 to 1 over the first 20% of life and falls
								// back to 0 over the remaining 80% (1.25 = 1 / 0.8). At acc 0.6,
								// alpha = 1 - 0.4 * 1.25 = 0.5.
								if (tmp < 0.2f) {
									tmp *= 5.0f;
									alpha = tmp;
								} else {
									tmp = (tmp - 0.2f) * 1.25f;
									alpha = 1.0f - tmp;
								}
							}
							{
								blend_color.a = blend.a * alpha;
							}

							// UV
							uv_mask_0.x = uv_00.x;
							uv_mask_1.x = uv_11.x;
							uv_mask_0.y = uv_00.y;
							uv_mask_1.y = uv_11.y;

							// UVパターン
							{
								var uv_pattern = ptcl.unique & 0xffff;
								// Each ms_uvs entry is one corner of a half-size cell in a 2×2
								// sheet, and the opposite corner lies 0.5 further along each axis.
								uv_mask_0.x += ms_uvs[uv_pattern].x;
								uv_mask_1.x = uv_mask_0.x + (1.0f / 2.0f);
								uv_mask_0.y += ms_uvs[uv_pattern].y;
								uv_mask_1.y = uv_mask_0.y + (1.0f / 2.0f);
							}

							// 座標
							if (trs_flag) {
								pos.x = ptcl.pos.x * s.x;
								pos.y = ptcl.pos.y * s.y;
								pos.z = ptcl.pos.z * s.z;
							} else {
								pos = ptcl.pos;
							}
							// The position is rotated by ws and moved by t, the quad axes are
							// built from rot, and then t is removed again, so the stored vertex
							// positions exclude t.
							ws.GetRotate(
								out pos,
								ref pos
							);
							pos.x += t.x;
							pos.y += t.y;
							pos.z += t.z;

							base.Rot2VecBB(
								out tangent,
								out binormal,
								ref rot
							);

							pos.x -= t.x;
							pos.y -= t.y;
							pos.z -= t.z;
							// sx,sy
							var sx = scale.x * s.x;
							var sy = scale.y * s.y;
							var ss = sy;
							// Shifts the quad's anchor along the binormal by its scaled height
							// before tangent and binormal are scaled to the quad's size.
							pos.x += binormal.x * ss;
							pos.y += binormal.y * ss;
							pos.z += binormal.z * ss;
							tangent.x *= sx;
							tangent.y *= sx;
							tangent.z *= sx;
							binormal.x *= sy;
							binormal.y *= sy;
							binormal.z *= sy;

							// 座標を登録
							base.SetVtxPos(vert_idx, ref pos, ref tangent, ref binormal);

							// uvを登録
							rhyme.rymFXParticle2Base.SetVtxUV(uvs, vert_idx, ref uv_mask_0, ref uv_mask_1);

							// 色を登録
							if (update_color) {
								rhyme.rymFXParticle2Base.SetVtxColor(cols, vert_idx, ref blend_color);
							} else {
								rhyme.rymFXParticle2Base.SetVtxAlpha(cols, vert_idx, ref blend_color);
							}

							if (--count == 0) {
								break;
							}
						}
					}
				}
			}
		}





		//----
		// staticメンバ
		//----------------
		static Vector2[] ms_uvs = new Vector2[]{
			new Vector2((1.0f / 2.0f)*0.0f, (1.0f / 2.0f)*1.0f),
			new Vector2((1.0f / 2.0f)*1.0f, (1.0f / 2.0f)*1.0f),
			new Vector2((1.0f / 2.0f)*0.0f, (1.0f / 2.0f)*0.0f),
		};
	}
}
