/*
 * Drives a burst of small tumbling quads for particle type 2. UpdateCore spawns up to one particle
 * per elapsed frame while the current frame is within the plug's end, placing each into a pool of
 * 3 blocks of 16 slots. CA later ages, moves and draws every live slot into the shared sample
 * mesh. A slot is free when its frame equals float.MaxValue; spawning sets a negative frame, and
 * CA turns that into elapsed age on its first pass. UpdateCore stores the step size in
 * m_elapsed_frame, which CA reads and zeroes, so a second CA call without a new Update does not
 * advance the particles. Init must run before either, since it builds the blocks.
 */
using UnityEngine;
using rhyme;

namespace eel {

class EeL_btl_damage_hana_01p1 : rymFXParticle2Base {
	/// <summary>
	/// One pooled particle. pos is its offset from the emitter in the emitter's own frame, and
	/// init_pos/init_rot snapshot the emitter at spawn. w0..w8 hold per-particle random parameters:
	/// w0/w1 are speed start and end, w2..w7 are start/end pairs of the three spin angles, and w8
	/// is a green multiplier.
	/// </summary>
	private class Ptcl {
		public Vector3	pos;
		public Vector3	init_pos;
		public rymMatrix3x3	init_rot;
		public float	life;
		public Vector3	speed;
		public Quaternion	rot;
		public float	scale_x;
		public float	scale_y;
		public uint	unique;

		/// <summary>
		/// float.MaxValue marks the slot as free; a negative value means spawned but not yet aged,
		/// and zero or more is age in frames.
		/// </summary>
		public float	frame = float.MaxValue;
		public float	w0;
		public float	w1;
		public float	w2;
		public float	w3;
		public float	w4;
		public float	w5;
		public float	w6;
		public float	w7;
		public float	w8;
	};

	/// <summary>
	/// Fixed group of 16 slots; use_count lets CA skip an empty block and stop scanning a block
	/// once every live slot in it has been visited.
	/// </summary>
	private class Block {
		public int	use_count = 0;
		public Ptcl[]	ptcls = new Ptcl[16];

		public Block ()
		{
			for (int i = 0; i < 16; i++) {
				ptcls[i] = new Ptcl();
			}
		}
	};

	/// <summary>
	/// Three blocks, giving 48 slots; null until Init.
	/// </summary>
	private Block[]	m_blocks;

	/// <summary>
	/// Step size handed from UpdateCore to CA; CA zeroes it after reading.
	/// </summary>
	private float	m_elapsed_frame;


	public EeL_btl_damage_hana_01p1 ()
		: base (2)		// 2 はパーティクルの種別
	{
	}


	/// <summary>
	/// Lower-left corners of the four quarter cells of a 2x2 texture atlas; CA picks one per
	/// particle and spans 0.5 in each axis from it.
	/// </summary>
	static private Vector2[]	ms_uvs = {
		new Vector2 (0.0f, 	0.5f),
		new Vector2 (0.5f,	0.5f),
		new Vector2 (0.0f,	0.0f),
		new Vector2 (0.5f,	0.0f),
	};

	// Construct System Instance 構築時(オブジェクト生成時)の処理
	public override void CSI (int num)
	{
		// Per-instance particle budget; the mesh below is sized num * 45 to match.
		m_max_ptcl_num = 45u;

		var uvs = new Vector2[] { default(Vector2), default(Vector2), default(Vector2), default(Vector2) };

		// Vertex tint is the fixed base color scaled by the root plug's real_color; the four UVs
		// are placeholders that CA overwrites per particle through SetVtxUV.
		InitMesh (num * 45, new Color (1.0f, 1.0f, 0.753425f*1.0f, 1.0f) * m_p2child_work.root.m_plug.real_color, uvs);
	}

	// 初期設定用、再生が始まる前に呼ばれる
	public override void Init ()
	{
		m_blocks = new Block[3];
		for (int i = 0; i < 3; i++) {
			m_blocks[i] = new Block ();
		}
	}

	// MonoBehaviour.Update
	public override void Update (Camera camera, float elapsed_frame)
	{
		// Only spawning happens here; moving and drawing are done in CA using the step saved by
		// UpdateCore.
		UpdateCore (elapsed_frame, m_fx_cur_frame, true);
	}


	#region private メソッド

	/// <summary>
	/// m_emit_frame counts down by elapsed_frame and each spawn adds 1.0 back. For a 2.5-frame step
	/// starting from 0, spawns happen at -2.5, -1.5 and -0.5, giving three particles and leaving
	/// 0.5.
	/// </summary>
	private void UpdateCore (float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float need_frame = cur_frame;

		// 新規に発生させるパーティクルを生成する処理
		float plug_end = m_p2child_plug.end;
		if (cur_frame <= plug_end  &&  CanEmit ())
		{
			m_emit_frame -= elapsed_frame;
			if (m_emit_frame <= 0.0f) {
				// The emitter pose is read once per step and shared by every particle spawned in
				// it.
				Vector3 pos = m_p2child_plug.pos;
				Quaternion tmp = m_p2child_plug.rot;
				rymMatrix3x3 rot = new rymMatrix3x3();
				rot.FromQuaternion (ref tmp);

				for (; m_emit_frame <= 0.0f; m_emit_frame += 1.0f) {
					// ↓　3ブロック内にある、４８個のParticleからｻｰﾁする
					float look_up_frame = need_frame;
					float timing_frame = look_up_frame / plug_end;
					// dif is how many frames ago, inside this step, the particle should have been
					// born; it seeds the particle's negative frame so CA ages it by that much on
					// its first pass.
					float dif = -m_emit_frame;
					float life = 60.0f + m_rand.GetFloatSymmetry (15.0f);
				
					// A particle born longer ago than its own life (45 to 75 frames) would already
					// be dead, so no slot is taken.
					if (dif <= life) {
						Ptcl ptcl = null;

						// Ring search from the saved cursor over up to 48 slots across the three
						// blocks; the first slot whose frame is float.MaxValue is claimed.
						int max = 48;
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
							if (++b_pos >= 3) {
								b_pos = 0;
							}
						}
						// 存在しなかった場合は m_find_x がぶっ壊れるので対策
						m_find_x = x_pos;
						m_find_y = b_pos;
						// Pool full: this spawn is dropped, but the emission loop still consumes
						// its 1.0 frame.
						if (ptcl == null) {
							continue;
						}

						// 空きの見つかったパーティクルに新規登録する
						{
							ptcl.life = life;
							ptcl.frame = -dif;		// 最初はマイナスがついていて、0以上になったら発動する
							ptcl.init_pos = pos;
							ptcl.init_rot = rot;

							float a, c;
							// Spreads the spawn point over a disc of radius 0.05. The square root
							// of a uniform value keeps the density even over the area, and the
							// pair from rymSinCos gives the direction.
							rymSinCos.Get (m_rand.GetFloat (2.0f * Mathf.PI), out a, out c);
							float d = rymUtil.FastSqrt(m_rand.GetFloat());
							ptcl.pos.x = 0.05f * d * a;
							ptcl.pos.y = 0.05f * d * c;

							d *= 0.5f * Mathf.PI;
							float b, e;
							rymSinCos.Get (d, out b, out e);
							// Depth for the same point takes a random sign with magnitude 1 - d*d,
							// so values lean toward the ends of the range. It is scaled by 0.05
							// and by the square root of the second rymSinCos output for the radius
							// angle.
							d = m_rand.GetFloatSymmetry();
							if (d >= 0.0f) {
								d = 1.0f - d*d;
							} else {
								d = -1.0f + d*d;
							}
							ptcl.pos.z = 0.05f * d * rymUtil.FastSqrt(e);

							float x = m_rand.GetFloatSymmetry (2.0f * Mathf.PI);
							float y = m_rand.GetFloatSymmetry (2.0f * Mathf.PI);
							float z = m_rand.GetFloatSymmetry (2.0f * Mathf.PI);
							rymUtil.QuaternionZXY (out ptcl.rot, z, x, y);
						
							// The particle flies straight out from the emitter centre along its
							// spawn offset.
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();

							float s0 = m_rand.GetFloatSymmetry (0.05f);
							float scale_x = 0.15f + s0;
							float scale_y = 0.15f + s0;
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;

							// CA reuses these random bits: bits 16 and 17 mirror the texture in u
							// and v, bit 18 reverses the spin, and the whole value seeds the atlas
							// cell choice.
							ptcl.unique = m_rand.GetUIntMax();

							// w0 is the starting speed (0.005 to 0.025 per frame); w1 = 0, so CA
							// eases the speed down to zero.
							ptcl.w0 = 0.015f + m_rand.GetFloatSymmetry (0.01f);
							ptcl.w1 = 0.0f;

							ptcl.w2 = 0.0f;
							// Spin targets in radians: x turns 300 degrees ±50 over the life, and
							// y and z turn 100 degrees ±50. All three start from 0.
							ptcl.w3 = (float)(300.0f * Mathf.PI/180.0f) + m_rand.GetFloatSymmetry ((float)(50.0f * Mathf.PI/180.0f));

							ptcl.w4 = 0.0f;
							ptcl.w5 = (float)(100.0f * Mathf.PI/180.0f) + m_rand.GetFloatSymmetry ((float)(50.0f * Mathf.PI/180.0f));

							ptcl.w6 = 0.0f;
							ptcl.w7 = (float)(100.0f * Mathf.PI/180.0f) + m_rand.GetFloatSymmetry ((float)(50.0f * Mathf.PI/180.0f));

							// w8 scales green between half and all of the fixed factor.
							ptcl.w8 = 0.753425f*1.0f * (1.0f - m_rand.GetFloat (0.5f));

						}
					}
				}
			}
		}
		// Saved for CA, which moves particles by this step.
		m_elapsed_frame = elapsed_frame;
	}

	/// <summary>
	/// Ages, moves and draws every live particle. Quads are written one after another from the
	/// sample's shared cursor m_child_pi, four vertices per drawn particle. The advanced cursor is
	/// stored back so later writers continue after them.
	/// </summary>
	public override void CA ()
	{
		float elapsed_frame = m_elapsed_frame;
		m_elapsed_frame = 0.0f;

		Vector3 ptcl_world_pos, ptcl_trans, ptcl_scale, ptcl_world_scale;
		Quaternion ptcl_rot;
		rymMatrix3x3 ptcl_rot_mtx;
		Vector3 ptcl_x_vec, ptcl_y_vec;
		// world_matrix tells whether the mesh is drawn with a world matrix; when it is, particle
		// offsets are scaled by the world scale below.
		bool world_matrix = GetTRS_C (out ptcl_trans, out ptcl_world_pos, out ptcl_rot, out ptcl_world_scale, out ptcl_rot_mtx, out ptcl_scale, out ptcl_x_vec, out ptcl_y_vec);

		// With a zero step CA only redraws: ages and positions stay, and timing is taken from the
		// current frame.
		bool enable_update_frame = (elapsed_frame > 0.0f);

		var _uv = new Vector2(0.0f, 0.0f);
		var _uv2 = new Vector2(1.0f, 1.0f);
		var uv = new Vector2();		// LBなu, T
		var uv2 = new Vector2();	// LTなu, B
		var ptcl_color = m_p2child_plug.color;
		var color = new Color ();
		m_update_color = true;
		color.r = ptcl_color.r;
		// Red and blue are fixed for all particles in this pass; green and alpha are set per
		// particle.
		color.b = ptcl_color.b * 0.753425f*1.0f;

		var ptcl_rot_vel = new Quaternion ();
		var ptcl_scale_vel = new Vector3 (1.0f, 1.0f, 1.0f);
		// Blocksの全てのParticleを回す(48個処理が通るが)
		rymFXObject sample = m_p2child_work.sample;
		int child_pi = sample.m_child_pi;
		var uvs = sample.m_uvs;
		var colors = sample.m_colors;
		foreach (var block in m_blocks) {
			if (block == null) {
				break;
			}
			// ブロックに何か一つでもあれば処理を通す。(空なら次へ)
			if (block.use_count > 0) {
				int use_count = block.use_count;
				// Scanned from the top slot down; use_count is a local tally so the loop can stop
				// once the block's last live slot has been seen.
				for (int idx = 15; idx >= 0; idx--) {
					// もしパーティクルにフレーム数が設定されていたら処理を通す。
					var ptcl = block.ptcls[idx];
					if (ptcl.frame != float.MaxValue) {
						float timing, frame;
						if (enable_update_frame) {
							if (ptcl.frame >= 0.0f) {
								frame = elapsed_frame;
								ptcl.frame += frame;
							} else {
								// First pass after spawning: the stored negative frame becomes the
								// catch-up age, and that age is also the distance step for
								// movement.
								frame = -ptcl.frame;
								ptcl.frame = frame;		// マイナスに設定されて居るので0.0~にする。
							}
							// Expired: the slot is freed and counted down. No vertices are written
							// for it, since quads are packed one after another from the cursor.
							if (ptcl.frame > ptcl.life) {
								ptcl.frame = float.MaxValue;
								block.use_count--;
								m_active_num--;

								if (--use_count == 0) {
									break;	// これ以上パーティクルは無さそう
								}
								continue;
							}
							timing = ptcl.frame;
							timing /= ptcl.life;
							// 位置を動かして…
							{
								// Speed eases from w0 to w1 with timing squared. With w0 = 0.02
								// and w1 = 0, a particle at half life moves 0.02 - 0.02*0.25 =
								// 0.015 per frame.
								float speed = timing;
								speed *= speed;
								speed = ptcl.w0 + (ptcl.w1 - ptcl.w0) * speed;
								frame *= speed;
								ptcl.pos.x += ptcl.speed.x * frame;
								ptcl.pos.y += ptcl.speed.y * frame;
								ptcl.pos.z += ptcl.speed.z * frame;
							}
						} else {
							timing = frame = ptcl.frame;
							timing /= ptcl.life;
						}

						// 回転量の計算:
						float rot_x, rot_y, rot_z;
						{
							// Spin angles grow linearly from start to end over the life, then are
							// combined with the particle's random spawn orientation.
							float a = timing;

							rot_x = ptcl.w2 + (ptcl.w3 - ptcl.w2) * a;
							rot_y = ptcl.w4 + (ptcl.w5 - ptcl.w4) * a;
							rot_z = ptcl.w6 + (ptcl.w7 - ptcl.w6) * a;

							if ((ptcl.unique & (1u << (16+2))) == 0u) {
								rymUtil.QuaternionZXY (out ptcl_rot_vel, rot_z, rot_x, rot_y);
							} else {
								rymUtil.QuaternionZXY (out ptcl_rot_vel, -rot_z, -rot_x, -rot_y);
							}

							rymUtil.QuaternionMul (ref ptcl_rot_vel, ref ptcl.rot);
						}

						// 拡縮情報の計算
						{
							float a = timing;

							float xy_scale, xy_scale2;
							// Width and height ease out from 1.0 to 0.8 over the first 30% of life
							// and then hold. At timing 0.15, a = 0.5, the curve gives 0.75, and
							// the scale is 0.85.
							if (a < 0.3f) {
								a *= 1.0f / 0.3f;
								a = -a * (a - 2.0f);
								xy_scale = 1.0f + (0.8f - 1.0f) * a;
								xy_scale2 = 1.0f + (0.8f - 1.0f) * a;
							}
							else {
								a = (a - 0.3f) * (1.0f/0.7f);
								xy_scale = 0.8f;
								xy_scale2 = 0.8f;
							}

							ptcl_scale_vel.x = ptcl.scale_x * xy_scale;
							ptcl_scale_vel.y = ptcl.scale_y * xy_scale2;
						}

						// 色の計算: gとaを変更
						{
							float colx = ptcl.w8;
							color.g = ptcl_color.g * colx;

							float a = timing;

							// Alpha stays full until 90% of life, then falls linearly; at timing
							// 0.95 alpha is 0.5.
							float alpha = 0.0f;
							if (a < 0.9f) {
								a *= 1.0f/0.9f;
								alpha = 1.0f;
							}
							else {
								a = (a - 0.9f) * (1.0f/(1.0f - 0.9f));
								alpha = 1.0f - a;
							}
							color.a = ptcl_color.a * alpha;
						}

						// Bits 16 and 17 of unique choose whether the quad's u and v run forward
						// or mirrored.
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

						// Picks the atlas cell. The integer part of 3.999999 * timing steps 0, 1,
						// 2, 3 over the life, so the cell can change at quarter-life boundaries.
						// Adding unique before the multiply-add hash makes the sequence differ per
						// particle.
						uint uniq = ((uint)(3.999999f * timing) + ptcl.unique) * 1103515245u + 12345u >> 16;

						uniq %= 4u;
												
						// Narrows the full 0..1 span to one 0.5-wide cell while keeping the
						// mirroring. When bit 16 is set, cell x 0.5 gives u from 0.5 to 1.0. When
						// it is clear, cell x 0 gives uv.x 0.5 and uv2.x 0, a mirrored cell.
						if ((ptcl.unique & (1u << (16+0))) == 0u) {
							uv.x = uv.x - (1.0f - ms_uvs[uniq].x) + 0.5f;
							uv2.x = uv.x - 0.5f;
						} else {
							uv.x = uv.x + ms_uvs[uniq].x;
							uv2.x = uv.x + 0.5f;
						}

						if ((ptcl.unique & (1u << (16+1))) == 0u) {
							uv.y = uv.y - (1.0f - ms_uvs[uniq].y) + 0.5f;
							uv2.y = uv.y - 0.5f;
						} else {
							uv.y = uv.y + ms_uvs[uniq].y;
							uv2.y = uv.y + 0.5f;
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
						local_pos.x = local_pos.x + ptcl.init_pos.x;
						local_pos.y = local_pos.y + ptcl.init_pos.y;
						local_pos.z = local_pos.z + ptcl.init_pos.z;

						{
							// Falling term: after 20 frames, 20*0.5*21 = 210, times -0.0004, drops
							// y by 0.084.
							float a = ptcl.frame;
							float b = a*0.5f*(a + 1.0f);
							float c = -0.0004f;
							local_pos.y += b*c;
						}

						{
							// Sideways sway along x and z: 4 degrees per frame gives a 90-frame
							// period with amplitude 0.1.
							float a = ptcl.frame;
							float b = rymSinCos.Sin (a * (4.0f * Mathf.PI / 180.0f));
							float c = 0.1f;
							local_pos.x += b*c;
							local_pos.z += b*c;
						}

						{
							// Steady rise of 0.005 per frame, which outpaces the falling term
							// until about frame 24.
							float a = ptcl.frame;
							float b = 0.005f;
							local_pos.y += a*b;
						}

						Vector3 local_vec, local_vec2;

						Rot2Vec (out local_vec, out local_vec2, ref ptcl_rot_vel);

						// Vertices are stored relative to the world position from GetTRS_C.
						local_pos.x -= ptcl_world_pos.x;
						local_pos.y -= ptcl_world_pos.y;
						local_pos.z -= ptcl_world_pos.z;

						float xv = ptcl_scale_vel.x * ptcl_world_scale.x;
						float yv = ptcl_scale_vel.y * ptcl_world_scale.y;

						// Shifts the quad along its height axis by 0.4 of its scaled height,
						// moving the spin pivot off the quad centre.
						float yOffset = 0.1f + 0.3f;	// +0.3fで中心付近にあった回転点となっている模様
						yOffset *= yv;

						local_pos.x += local_vec2.x * yOffset;
						local_pos.y += local_vec2.y * yOffset;
						local_pos.z += local_vec2.z * yOffset;

						local_vec.x *= xv;
						local_vec.y *= xv;
						local_vec.z *= xv;
						local_vec2.x *= yv;
						local_vec2.y *= yv;
						local_vec2.z *= yv;
					
						// 算出した情報を使い４頂点分を頂点配列に格納する

						SetVtxPos_C (child_pi, ref local_pos, ref local_vec, ref local_vec2, ref uvs, ref colors);
						SetVtxUV (uvs, child_pi, ref uv, ref uv2);
						SetVtxColor (colors, child_pi, ref color);

						child_pi += 4;						// 4頂点分進める

						if (--use_count == 0) {
							break;		// パーティクルがこれ以上無さそう
						}
					}
					
				}
			}
		}
		sample.m_child_pi = child_pi;
	}

	public override rymFXObject CI (float ptcl_life)
	{
		return P2ChildObject_Script_Instantiate_Init (new EeL_btl_damage_hana_01p1(), ptcl_life);
	}

	#endregion
};

}	// namespace eel

/* EOF */
