/*
 * Registers an effect component whose script builds its particle layers from a serialized init
 * string, and defines its first layer, bursts of stretched sparks flying out from the emitter. IS
 * hands _INIT_DATA to _init, O creates the layer object for each index, and GetStamp and GetName
 * identify the effect. The p0 layer spawns up to four particles every two frames for twelve bursts
 * and records each particle's spawn position, rotation and a small constant push. Every frame it
 * then moves the particles outward, turns each quad along its path toward the camera and steps a
 * 16-frame texture animation. Free slots are marked by frame == float.MaxValue and counted through
 * use_count.
 */
using UnityEngine;





namespace eel
{
	//----
	// class 
	//----------------
	// EeL_raid_slayeraura_00
	//----
	[AddComponentMenu("EeL/EeL_raid_slayeraura_00")]
	public class EeL_raid_slayeraura_00 : rhyme.rymFXScript
	{
		public EeL_raid_slayeraura_00()
		{
		}

		//----
		// virtual override
		//----------------
		// rhyme.rymFXScript
		// -> _initプラグ名
		// -> _init
		//----
		protected override void IS()
		{
			// _INIT_DATA is passed on unchanged.
			_init(_INIT_DATA);
		}





		//----
		// virtual override
		//----------------
		// rhyme.rymFXScript
		// -> CreatePlug
		//----
		protected override rhyme.rymFXObject O(int i, object[] o)
		{
			// Indices 0 to 3 each map to one layer class, and any other index yields null.
			switch (i) {
			case 0:
				return new EeL_raid_slayeraura_00p0();
			case 1:
				return new EeL_raid_slayeraura_00p1();
			case 2:
				return new EeL_raid_slayeraura_00p2();
			case 3:
				return new EeL_raid_slayeraura_00p3();
			}

			return null;
		}

		//----
		// virtual
		//----------------
		// rhyme.rymFXScript
		// -> GetStamp
		// エフェクト毎に異なる識別番号を返す必要がある
		//----
		public override uint GetStamp()
		{
			// Fixed identifier for this effect, so it must not be reused for another effect.
			return 2015020313;
		}

		//----
		// virtual
		//----------------
		// rhyme.rymFXScript
		// -> GetName
		// オブジェクト名を返す必要がある
		//----
		public override string GetName()
		{
			// Returns the same text as the class name and the last part of the component menu
			// path.
			return "EeL_raid_slayeraura_00";
		}





		/// <summary>
		/// Serialized layer definitions read by _init. The string is opaque here and must be kept
		/// exactly as is.
		/// </summary>
		static string _INIT_DATA = "BAMAAzIAAzQAAzEAAjMAAjVjMgCBAjUAB2VmX2ZpcmVfYQAHZWZfbGluZV9kAAdlZl9zb25pY19jAAdlZl9mbGFyZV9hAB4AAAAeAAAAHgAAAAIAAAAAAACAAACAPwAAAIAAAKBADgAAAP////8AAAAAAAABABAnBAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAOAuAgCoLwAAAAAAAKgvAQAAAAAAFk4AABAnAAAAAAA/AACAPwAAAAAAAAAA4C4BAKgvAgAAAAAAFk4AABAnAQAAAAAAAACAPwAAAAACAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAP+AuAQCoLwMAAAAAABZOAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAADIMgEALDMAAAAAAAABAAAAFk4AABZOAACwTwEAAAAAAAEAAAAAAAAAAAAAPwAAAAAAAAAADAAGAHNlXzg0MgAAMHUAAA==";
	}





	//----
	// p0
	//----------------
	// rhyme.rymFXParticle2Base
	// -> EeL_raid_slayeraura_00p0
	//----
	class EeL_raid_slayeraura_00p0 : rhyme.rymFXParticle2Base
	{
		public EeL_raid_slayeraura_00p0() : base(0)
		{
		}
		/// <summary>
		/// Two blocks of 16 slots make up the 32-particle pool. Block i starts at vertex i * 64,
		/// which is 16 quads of 4 vertices each.
		/// </summary>
		Block[] m_blocks = new Block[2];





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

			/// <summary>
			/// Emitter rotation captured at spawn. Positions are rotated by it every frame, so a
			/// particle keeps its launch orientation even if the emitter turns later.
			/// </summary>
			public rhyme.rymMatrix3x3 init_rot;

			public float life;

			public Vector3 speed;

			public float scale_x;

			public float scale_y;

			public uint unique;

			/// <summary>
			/// prev_pos and move_dir use x == float.MaxValue to mean "not yet set". fv0 is the
			/// per-frame push along the emitter's rotated y axis, and w0 is the UV rotation angle.
			/// </summary>
			public Vector3 prev_pos;
			public Vector3 move_dir;
			public Vector3 fv0;
			public float w0;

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
			// m_max_ptcl_num and the mesh both size the pool at 32, matching the two 16-slot
			// blocks.
			m_max_ptcl_num = 32;

			var uvs = new Vector2[]{
				new Vector2(),
				new Vector2(),
				new Vector2(),
				new Vector2(),
			};
			// The tint factors here are the same ones _UpdatePtcl applies to blend.
			base.InitMesh(32, new Color(0.25244604051113129f, 0.50293451547622681f, 1.0f, 1.0f) * m_plug.real_color, uvs);

			for (int i = 0; i < 2; i++) {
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
					var emit_rot = m_plug.transform.rotation;
					var emit_rot_m = new rhyme.rymMatrix3x3();
					emit_rot_m.FromQuaternion(ref emit_rot);
					var emit_scale = m_plug.transform.lossyScale;
					// A lossy scale within 1e-6 of 1 on every axis is flagged by setting x to
					// float.MaxValue, which later skips scaling fv0.
					if ((Mathf.Abs(1.0f - emit_scale.x) < 0.000001f)
						&& (Mathf.Abs(1.0f - emit_scale.y) < 0.000001f)
						&& (Mathf.Abs(1.0f - emit_scale.z) < 0.000001f))
					{
						emit_scale.x = float.MaxValue;
					}

					while (m_emit_frame <= 0.0f)
					{
						var frame = reset_frame;
						var rate = frame / m_plug.frame_num;

						// 1フレームに出す数
						var loop = 4;

						// 生存間隔
						var f = -m_emit_frame;

						// Once m_emit_count reaches 12, the countdown keeps running but nothing
						// more spawns. Twelve bursts of four attempt 48 particles against a pool
						// of 32.
						if (m_emit_count < 12)
						{
							m_emit_count += 1;

							for (; loop > 0; loop--) {
								// life is 24 ± 8 frames. All four particles of a burst share the
								// same overshoot f.
								var life = 24.0f + m_rand.GetFloatSymmetry(8.0f);
								if (f <= life)
								{
									Ptcl n = null;

									var xx = m_find_x;
									var yy = m_find_y;
									// The search spans both blocks and checks at most 32 slots.
									// When no slot is free, continue skips only this particle and
									// the rest of the burst still tries.
									int count = 32;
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
										if (++yy >= 2) {
											yy = 0;
										}
									}
									m_find_x = xx;
									m_find_y = yy;

									if (n == null) {
										continue;
									}

									n.life = life;
									n.frame = -f;

									n.init_pos = emit_pos;
									n.init_rot = emit_rot_m;
									// fv0 is (0, 0.001, 0) rotated into the emitter's frame and,
									// unless the scale was flagged as unit, stretched by the lossy
									// scale.
									n.init_rot.GetRotate(
										out n.fv0,
										0.0f,
										0.001f,
										0.0f
									);
									if (emit_scale.x != float.MaxValue) {
										n.fv0.x *= emit_scale.x;
										n.fv0.y *= emit_scale.y;
										n.fv0.z *= emit_scale.z;
									}

									var ra0 = m_rand.GetFloat(
										Mathf.PI * 2.0f
									);
									float sx0;
									float sy0;
									rhyme.rymSinCos.Get(ra0, out sx0, out sy0);
									// Maps rb0 from -1..1 to an angle. A positive rb0 gives
									// sqrt(rb0) * π/2 in 0..π/2, and a negative one gives π minus
									// that, in π/2..π. So 0.25 gives π/4 and -0.25 gives 3π/4, and
									// the square root biases angles toward π/2.
									var rb0 = m_rand.GetFloatSymmetry();
									if (rb0 >= 0.0f) {
										rb0 = rhyme.rymUtil.FastSqrt(rb0) * (Mathf.PI / 2.0f);
									} else {
										rb0 = Mathf.PI - rhyme.rymUtil.FastSqrt(-rb0) * (Mathf.PI / 2.0f);
									}
									float sx1;
									float sy1;
									rhyme.rymSinCos.Get(rb0, out sx1, out sy1);

									// The 0.75 factor sets the spawn distance, and the direction
									// of this vector is reused as the velocity below.
									n.pos.x = (0.75f) * sx0 * sx1;
									n.pos.y = (0.75f) * sy0 * sx1;
									n.pos.z = (0.75f) * sy1;

									n.speed = n.pos;
									n.speed.Normalize();
									// The velocity points outward along the start position, at
									// 0.04 ± 0.02 units per frame.
									var s = 0.04f + m_rand.GetFloatSymmetry(0.02f);
									n.speed.x *= s;
									n.speed.y *= s;
									n.speed.z *= s;

									var scale = m_rand.GetFloatSymmetry(0.1f);

									// One random offset within ±0.1 is added to both axes, keeping
									// the length about twice the width.
									n.scale_x = 0.4f + scale;
									n.scale_y = 0.8f + scale;

									// All 32 bits are kept, and bits 16 and 17 choose horizontal
									// and vertical UV mirroring.
									n.unique = m_rand.GetUIntMax();

									n.w0 = m_rand.GetFloatSymmetry(Mathf.PI * 2.0f);
									// Resets the sentinels so a reused slot does not inherit the
									// previous particle's trail direction.
									n.prev_pos.x = float.MaxValue;
									n.move_dir.x = float.MaxValue;
								}
							}
						}

						// Bursts are spaced a fixed 2 frames apart.
						m_emit_frame += 2.0f;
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
			bool trs_flag = base.GetTRS(out t, out r, out s, out ws, out pos, out tangent, out binormal);

			// 経過フレームが正か
			bool update_frame = elapsed_frame > 0.0f;

			// uv mask
			var uv_00 = new Vector2(0.0f, 0.0f);
			var uv_11 = new Vector2(1.0f, 1.0f);
			var uv_mask_0 = new Vector2();
			var uv_mask_1 = new Vector2();

			// 色
			var blend = new Color(m_plug.real_color.r * 0.25244604051113129f, m_plug.real_color.g * 0.50293451547622681f, m_plug.real_color.b, m_plug.real_color.a);
			var update_color = m_plug.update_color || m_update_color;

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
										frame = ptcl.frame = -ptcl.frame;
									}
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
									acc = t2 / ptcl.life;
									var acc2 = acc;
									{
										// The speed multiplier 1 - 0.9 * acc² eases from 1 down to
										// 0.1 over life. At acc 0.5 it is 0.775.
										acc2 *= acc2;

										float tt;
										tt = 1.0f + -0.9f * acc2;
										frame = tt * frame;
									}

									// 速度
									ptcl.pos.x += ptcl.speed.x * frame;
									ptcl.pos.y += ptcl.speed.y * frame;
									ptcl.pos.z += ptcl.speed.z * frame;
								} else {
									// フレームを0.0～1.0に正規化
									var t2 = ptcl.frame;
									acc = t2 / ptcl.life;
								}

								// スケール
								float xx;
								float yy;
								{
									var _t = acc;

									// Both axes shrink linearly from full size to 10% at death. At
									// acc 0.5 the factor is 0.55.
									xx = 1.0f + -0.9f * _t;
									yy = 1.0f + -0.9f * _t;
								}
								scale.x = ptcl.scale_x * xx;
								scale.y = ptcl.scale_y * yy;
							}

							// UV
							if ((ptcl.unique & 0x00010000) == 0) {
								uv_mask_0.x = uv_11.x;
								uv_mask_1.x = uv_00.x;
							} else {
								uv_mask_0.x = uv_00.x;
								uv_mask_1.x = uv_11.x;
							}
							if ((ptcl.unique & 0x00020000) == 0) {
								uv_mask_0.y = uv_11.y;
								uv_mask_1.y = uv_00.y;
							} else {
								uv_mask_0.y = uv_00.y;
								uv_mask_1.y = uv_11.y;
							}

							// アニメ
							var anim = ptcl.frame * (1.0f / 16.0f);
							// Plays the 16 cells of a 4×4 sheet, one cell per frame of age, and
							// wraps once the age passes 16.
							if (anim > 1.0f) {
								anim %= 1.0f;
							}
							// The factor 15.999 keeps anim == 1.0, which the > test leaves
							// unwrapped, at index 15. Frame 20 gives anim 0.25 and pattern 3.
							var pattern = (uint)(15.999f * anim);
							if ((ptcl.unique & 0x00010000) == 0) {
								// On a mirrored axis this works out to cell + 0.25 for the first
								// corner and cell for the second, the same cell reversed. For a
								// cell x of 0.5 that is 0.75, then 0.5.
								uv_mask_0.x = uv_mask_0.x - (1.0f - ms_uvs[pattern].x) + (1.0f / 4.0f);
								uv_mask_1.x = uv_mask_0.x - (1.0f / 4.0f);
							} else {
								uv_mask_0.x += ms_uvs[pattern].x;
								uv_mask_1.x = uv_mask_0.x + (1.0f / 4.0f);
							}
							if ((ptcl.unique & 0x00020000) == 0) {
								uv_mask_0.y = uv_mask_0.y - (1.0f - ms_uvs[pattern].y) + (1.0f / 4.0f);
								uv_mask_1.y = uv_mask_0.y - (1.0f / 4.0f);
							} else {
								uv_mask_0.y += ms_uvs[pattern].y;
								uv_mask_1.y = uv_mask_0.y + (1.0f / 4.0f);
							}

							// 座標
							if (trs_flag) {
								pos.x = ptcl.pos.x * s.x;
								pos.y = ptcl.pos.y * s.y;
								pos.z = ptcl.pos.z * s.z;
							} else {
								pos = ptcl.pos;
							}
							// The particle is placed from its own spawn rotation and spawn
							// position, so its path ignores later moves of the emitter.
							ptcl.init_rot.GetRotate(
								out pos,
								ref pos
							);
							pos.x += ptcl.init_pos.x;
							pos.y += ptcl.init_pos.y;
							pos.z += ptcl.init_pos.z;
							{
								var fr = ptcl.frame;
								// fr * (fr + 1) / 2 is the sum 1 + 2 + ... + fr, the distance
								// built up under a constant per-frame push fv0. At frame 10 it
								// adds 55 * fv0.
								var acc_pos = fr * (fr + 1.0f) * 0.5f;
								pos.x += acc_pos * ptcl.fv0.x;
								pos.y += acc_pos * ptcl.fv0.y;
								pos.z += acc_pos * ptcl.fv0.z;
							}

							// On the first drawn step only the position is recorded and no
							// vertices are written, because a direction needs two positions.
							if (ptcl.prev_pos.x == float.MaxValue) {
								ptcl.prev_pos = pos;
								if (--count == 0) {
									break;
								}
								continue;
							}
							binormal.x = pos.x - ptcl.prev_pos.x;
							binormal.y = pos.y - ptcl.prev_pos.y;
							binormal.z = pos.z - ptcl.prev_pos.z;
							{
								// A move of more than 0.01 units (0.0001 squared) refreshes the
								// direction and the reference point. Smaller moves reuse the
								// stored direction while prev_pos stays put, so small steps add up
								// until they pass the threshold. With no direction yet, the
								// particle is skipped.
								var a_pow2 = binormal.x * binormal.x + binormal.y * binormal.y + binormal.z * binormal.z;
								if (a_pow2 > 0.0001f) {
									a_pow2 = 1.0f / Mathf.Sqrt(a_pow2);
									binormal.x *= a_pow2;
									binormal.y *= a_pow2;
									binormal.z *= a_pow2;
									ptcl.move_dir = binormal;
									ptcl.prev_pos = pos;
								} else if (ptcl.move_dir.x != float.MaxValue) {
									binormal = ptcl.move_dir;
								} else {
									if (--count == 0) {
										break;
									}
									continue;
								}
							}
							if ((binormal.x == 0.0f) && (binormal.y == 0.0f) && (binormal.z == 0.0f)) {
								tangent = _cam_right;
							} else {
								// The tangent is the cross product of the motion direction and the
								// vector to the camera, so the quad stretches along its path while
								// staying turned toward the viewer.
								float dx = _cam_pos.x - pos.x;
								float dy = _cam_pos.y - pos.y;
								float dz = _cam_pos.z - pos.z;
								tangent.x = binormal.y * dz - dy * binormal.z;
								tangent.y = binormal.z * dx - dz * binormal.x;
								tangent.z = binormal.x * dy - dx * binormal.y;
								tangent.Normalize();
							}

							// Vertex positions are written relative to the translation t from
							// GetTRS.
							pos.x -= t.x;
							pos.y -= t.y;
							pos.z -= t.z;
							// sx,sy
							var sx = scale.x * s.x;
							var sy = scale.y * s.y;
							// Shifts the quad back along its motion by 0.6 of its scaled length
							// before the axes are scaled to size.
							var ss = -0.6f * sy;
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
							{
								var u5 = ptcl.w0;
								// Each particle's UV rectangle is rotated by its own fixed angle,
								// -w0.
								rhyme.rymFXParticle2Base.SetVtxUVRot(uvs, vert_idx, -u5, ref uv_mask_0, ref uv_mask_1);
							}

							// 色を登録
							if (update_color) {
								// Color is written only when an update is flagged, and this layer
								// has no per-particle alpha fade.
								rhyme.rymFXParticle2Base.SetVtxColor(cols, vert_idx, ref blend);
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
			new Vector2((1.0f / 4.0f)*0.0f, (1.0f / 4.0f)*3.0f),
			new Vector2((1.0f / 4.0f)*1.0f, (1.0f / 4.0f)*3.0f),
			new Vector2((1.0f / 4.0f)*2.0f, (1.0f / 4.0f)*3.0f),
			new Vector2((1.0f / 4.0f)*3.0f, (1.0f / 4.0f)*3.0f),
			new Vector2((1.0f / 4.0f)*0.0f, (1.0f / 4.0f)*2.0f),
			new Vector2((1.0f / 4.0f)*1.0f, (1.0f / 4.0f)*2.0f),
			new Vector2((1.0f / 4.0f)*2.0f, (1.0f / 4.0f)*2.0f),
			new Vector2((1.0f / 4.0f)*3.0f, (1.0f / 4.0f)*2.0f),
			new Vector2((1.0f / 4.0f)*0.0f, (1.0f / 4.0f)*1.0f),
			new Vector2((1.0f / 4.0f)*1.0f, (1.0f / 4.0f)*1.0f),
			new Vector2((1.0f / 4.0f)*2.0f, (1.0f / 4.0f)*1.0f),
			new Vector2((1.0f / 4.0f)*3.0f, (1.0f / 4.0f)*1.0f),
			new Vector2((1.0f / 4.0f)*0.0f, (1.0f / 4.0f)*0.0f),
			new Vector2((1.0f / 4.0f)*1.0f, (1.0f / 4.0f)*0.0f),
			new Vector2((1.0f / 4.0f)*2.0f, (1.0f / 4.0f)*0.0f),
			new Vector2((1.0f / 4.0f)*3.0f, (1.0f / 4.0f)*0.0f),
		};
	}
}
