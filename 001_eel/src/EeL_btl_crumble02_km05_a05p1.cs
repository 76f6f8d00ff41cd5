/*
 * Runs a billboard emitter over 32 pooled slots in two blocks of 16 and spawns two particles for
 * every 2 frames owed, inside a flat-x, rounded region. FLOAT_MAX marks a free slot, a negative
 * frame back-dates a new particle, and a rolling cursor finds free slots. UpdatePtcls ages, moves
 * and redraws each live slot. Over life, particles slow down, shrink and then regrow, and fade
 * alpha in and out, so full vertex color is written every frame.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_crumble02_km05_a05p1 : rymFXParticle2Base
	{
		/// <summary>
		/// Group of 16 slots: slot n draws into vertices idx_top + 4n through idx_top + 4n + 3.
		/// use_count lets the draw loop stop after the last live slot.
		/// </summary>
		private class Block
		{
			public int use_count;
			public int idx_top;

			public Ptcl[] ptcls = new Ptcl[16]{
				new Ptcl (), new Ptcl (), new Ptcl (), new Ptcl (),
				new Ptcl (), new Ptcl (), new Ptcl (), new Ptcl (),
				new Ptcl (), new Ptcl (), new Ptcl (), new Ptcl (),
				new Ptcl (), new Ptcl (), new Ptcl (), new Ptcl (),
			};

			public Block (int idx) {
				idx_top = idx;
			}
		}

		private class Ptcl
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
			/// FLOAT_MAX marks a free slot, a negative value back-dates a new particle by that many
			/// frames, and zero or more is its age.
			/// </summary>
			public float frame = rymUtil.FLOAT_MAX;
		}

		private Block[] m_blocks = new Block[2];

		public EeL_btl_crumble02_km05_a05p1 ()
		: base (1)
		{
		}

		public override void Init ()
		{
			m_max_ptcl_num = 30;
			InitMesh (32, new Color (0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color, new Vector2[] {
				new Vector2 (), new Vector2 (),
				new Vector2 (), new Vector2 (),
			});

			// Init must run before Update, because the two blocks, with vertex bases 0 and 64, are
			// made only here.
			for (int i = 0; i < 2; ++i) {
				m_blocks [i] = new Block (i * 64);
			}
		}

		public override void Update (Camera camera, float elapsed_frame)
		{
			Update (elapsed_frame, m_fx.GetCurFrame (), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void Update (
			float elapsed_frame, float cur_frame, bool enable_skip
		)
		{
			float frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable (cur_frame);
			if (enable && CanEmit ()) {
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f) {
					Vector3 init_pos = m_plug.transform.position;
					// Each pass emits up to two particles and adds 2 to the timer. The negative
					// timer stored in ptcl.frame ages each particle by its overshoot.
					while (m_emit_frame <= 0f) {
						float cur_frame2 = frame;
						float progress = cur_frame2 / m_plug.frame_num;
						for (int loop = 2; loop > 0; --loop) {
							float ptcl_life = 45f
							+ m_rand.GetFloatSymmetry (15f);
							// A particle back-dated past its own life would already be dead, so it
							// is not spawned.
							if (-m_emit_frame <= ptcl_life) {
								Ptcl ptcl = null;
								int find_x = m_find_x;
								int find_y = m_find_y;
								// Scans at most 32 slots from the saved cursor, wrapping across
								// both blocks. The stored cursor ends at the start of the block
								// after the last one scanned, and the particle is dropped if no
								// slot is free.
								for (int find_cnt = 32; find_cnt > 0;) {
									Block block = m_blocks [find_y];
									for (; find_x < 16; ++find_x, --find_cnt) {
										if (block.ptcls [find_x].frame == rymUtil.FLOAT_MAX) {
											ptcl = block.ptcls [find_x];
											block.use_count += 1;
											m_active_num += 1;
											m_find_x = find_x + 1;
											m_find_y = find_y;
											find_cnt = 0;
											break;
										}
									}
									find_x = 0;
									if (++find_y >= 2) {
										find_y = 0;
									}
								}
								m_find_x = find_x;
								m_find_y = find_y;
								if (ptcl == null) {
									continue;
								}

								ptcl.life = ptcl_life;
								ptcl.frame = m_emit_frame;
								ptcl.init_pos = init_pos;
								float cos, sin;
								rymSinCos.Get (
									m_rand.GetFloat (rymUtil.PI),
									out cos, out sin
								);
								// Taking the square root of a uniform value spreads points evenly
								// over area rather than bunching them at the centre. x and y then
								// use radii 0.1 and 0.75.
								float a = rymUtil.FastSqrt (
									m_rand.GetFloat ()
								);
								ptcl.pos.x = 0.100f * a * cos;
								ptcl.pos.y = 0.750f * a * sin;
								// The same radius, mapped to 0..PI/2, scales the depth as
								// sqrt(sin), so z is 0 at the centre and can reach 0.75 at the
								// rim.
								a *= rymUtil.PI * 0.5f;
								float cos_a, sin_a;
								rymSinCos.Get (
									a, out cos_a, out sin_a
								);
								// b = ±(1 - r squared) pushes depth toward the extremes: r = 0.5
								// gives 0.75, and r = -0.5 gives -0.75.
								a = m_rand.GetFloatSymmetry ();
								if (a >= 0f) {
									a = 1f - a * a;
								}
								else {
									a = -1f + a * a;
								}
								ptcl.pos.z = 0.750f * a * rymUtil.FastSqrt (sin_a);
								float radian = rymUtil.PI * 0.5f + m_rand.GetFloatSymmetry (rymUtil.PI * 1.5f);
								rymUtil.QuaternionZXY (out ptcl.rot, radian, 0f, 0f);
								// Speed is the offset's direction, turned by a random angle of up
								// to PI/6 about each axis.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize ();
								rymUtil.RotateZXY (ref ptcl.speed,
									m_rand.GetFloatSymmetry (rymUtil.PI * 0.1666666f),
									m_rand.GetFloatSymmetry (rymUtil.PI * 0.1666666f),
									m_rand.GetFloatSymmetry (rymUtil.PI * 0.1666666f)
								);

								// One random term serves both axes, so each particle keeps a
								// square aspect while its size varies.
								float sc_rand = m_rand.GetFloatSymmetry (0.25f);
								float scale_x = 1f + sc_rand;
								float scale_y = 1f + sc_rand;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								ptcl.unique = m_rand.GetUIntMax ();
							}
						}
						m_emit_frame += 2f;
					}
				}
			}
			UpdatePtcls (elapsed_frame);
		}

		private void UpdatePtcls (float elapsed_frame)
		{
			Vector3 center_pos, scl, init_pos, ax1, ax2;
			Quaternion rot_quat;
			rymMatrix3x3 mtx;
			bool enable_trs = GetTRS (
				out init_pos, out rot_quat,
				out scl, out mtx,
				out center_pos, out ax1, out ax2
			);
			bool no_first_update = elapsed_frame > 0;
			Vector2 uv_max;
			Vector2 uv_min;
			uv_max = new Vector2 (1f, 1f);
			uv_min = new Vector2 (0f, 0f);
			Vector2 inv_max, inv_min;

			Color color_base = m_plug.real_color;
			Color color;
			color = new Color ();
			// Setting m_update_color makes update_color true, so SetVtxColor writes each
			// particle's faded alpha every frame.
			m_update_color = true;
			color.r = color_base.r * 0.502935f;
			color.g = color_base.g * 0.502935f;
			color.b = color_base.b * 0.491194f;

			bool update_color = m_plug.update_color || m_update_color;
			Quaternion rot;
			Vector3 sc = new Vector3 (1f, 1f, 1f);
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			foreach (var block in m_blocks) {
				if (block == null) {
					break;
				}
				if (block.use_count <= 0) {
					continue;
				}
				int count = block.use_count;
				// Walks slots from 15 down and stops after as many live slots as use_count held on
				// entry.
				for (int ptcl_cnt = 15; ptcl_cnt >= 0; --ptcl_cnt) {
					Ptcl ptcl = block.ptcls [ptcl_cnt];
					if (ptcl.frame == rymUtil.FLOAT_MAX) {
						continue;
					}
					int idx = block.idx_top + (ptcl_cnt << 2);

					float frame;
					float time;
					if (no_first_update) {
						float delta;
						if (ptcl.frame >= 0f) {
							delta = elapsed_frame;
							ptcl.frame += delta;
						}
						else {
							// On the first update, a negative frame becomes its magnitude, so the
							// particle is aged and moved by its back-dated frames in one step.
							delta = -ptcl.frame;
							ptcl.frame = delta;
						}
						// An expired particle has its quad cleared and its slot freed, and both
						// counters drop to match the claim in Update.
						if (ptcl.frame > ptcl.life) {
							ClearVtx (idx);
							ptcl.frame = rymUtil.FLOAT_MAX;
							block.use_count -= 1;
							m_active_num -= 1;
							if (--count <= 0) {
								break;
							}
							continue;
						}
						frame = ptcl.frame;
						time = frame / ptcl.life; // ptcl progress
						float hack_time;
						{
							float d = time;
							// d = 2t - t squared eases from 0 to 1, so the per-frame speed is 0.04
							// * (1 - d): 0.04 at birth, 0.01 at t = 0.5 and 0 at death.
							d = -d * (d - 2f);
							hack_time = 0.04f + -0.04f * d;
							// ローカル計算
							hack_time = hack_time * delta;
						}
						ptcl.pos.x += ptcl.speed.x * hack_time;
						ptcl.pos.y += ptcl.speed.y * hack_time;
						ptcl.pos.z += ptcl.speed.z * hack_time;
					}
					else {
						frame = ptcl.frame;
						time = frame / ptcl.life; // ptcl progress
					}

					rot = ptcl.rot;

					// Scale
					float scale_x, scale_y;
					{
						float t = time;
						// Size falls from 1 to 0.5 over the first tenth of life. After that, t is
						// remapped to 0..1 and size grows back to 1; at t = 0.55 it is 0.75.
						if (t < 0.1f) {
							t *= 10f;
							scale_x = 1f + (1f - 1.5f) * t;
							scale_y = 1f + (1f - 1.5f) * t;
						}
						else {
							t = (t - 0.1f) * (1f + 1f / 9f);
							scale_x = 0.5f + 0.5f * t;
							scale_y = 0.5f + 0.5f * t;
						}
					}
					sc.x = ptcl.scale_x * scale_x;
					sc.y = ptcl.scale_y * scale_y;

					// alpha
					float alpha;
					{
						float t = time;
						// Alpha rises linearly to 1 by t = 0.2, then falls to 0 at t = 1; at t =
						// 0.6 it is 0.5.
						if (t < 0.2f) {
							t *= 5f;
							alpha = t;
						}
						else {
							t = (t - 0.2f) * (1f + 0.25f);
							alpha = 1f - t;
						}
					}
					color.a = color_base.a * alpha;

					// Bits 0x10000 and 0x20000 of unique mirror the quad's u and v.
					if ((ptcl.unique&0x10000) == 0) {
						inv_max.x = uv_max.x;
						inv_min.x = uv_min.x;
					}
					else {
						inv_max.x = uv_min.x;
						inv_min.x = uv_max.x;
					}
					if ((ptcl.unique&0x20000) == 0) {
						inv_max.y = uv_max.y;
						inv_min.y = uv_min.y;
					}
					else {
						inv_max.y = uv_min.y;
						inv_min.y = uv_max.y;
					}

					if (enable_trs) {
						center_pos.x = ptcl.pos.x * scl.x;
						center_pos.y = ptcl.pos.y * scl.y;
						center_pos.z = ptcl.pos.z * scl.z;
					}
					else {
						center_pos = ptcl.pos;
					}
					// The offset is scaled by the transform's scale when GetTRS reports one, then
					// rotated by its matrix.
					mtx.GetRotate (out center_pos, ref center_pos);
					center_pos.x += init_pos.x;
					center_pos.y += init_pos.y;
					center_pos.z += init_pos.z;
					Rot2VecBB (out ax1, out ax2, ref rot);
					center_pos.x -= init_pos.x;
					center_pos.y -= init_pos.y;
					center_pos.z -= init_pos.z;
					{
						float scx, scy;
						scx = sc.x * scl.x;
						scy = sc.y * scl.y;
						ax1.x *= scx;
						ax1.y *= scx;
						ax1.z *= scx;
						ax2.x *= scy;
						ax2.y *= scy;
						ax2.z *= scy;
					}

					SetVtxPos (idx, ref center_pos, ref ax1, ref ax2);
					SetVtxUV (uvs, idx, ref inv_max, ref inv_min);
					if (update_color) {
						SetVtxColor (colors, idx, ref color);
					}
					else {
						SetVtxAlpha (colors, idx, ref color);
					}

					if (--count <= 0) {
						break;
					}
				}
			}
		}
	}
}
