/*
 * Runs a billboard particle emitter over 64 pooled slots, held as four blocks of 16, and each slot
 * owns four consecutive mesh vertices. Update lowers an emit timer, and for every 2 frames owed it
 * claims up to four free slots through a rolling cursor and seeds them from the plug's transform.
 * UpdatePtcls then ages, moves and shrinks each live slot and writes its quad. A slot is free
 * while its frame equals FLOAT_MAX, and use_count and m_active_num must rise on each claim and
 * fall on each release.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_crumble02_km05_a05p0 : rymFXParticle2Base
	{
		/// <summary>
		/// Group of 16 slots: slot n draws into vertices idx_top + 4n through idx_top + 4n + 3, so
		/// one block spans 64 vertices. use_count counts live slots and lets the draw loop stop
		/// early.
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
			/// FLOAT_MAX marks a free slot. A negative value is a new particle back-dated by that
			/// many frames, and zero or more is its age in frames.
			/// </summary>
			public float frame = rymUtil.FLOAT_MAX;
			/// <summary>
			/// fv0 is a per-frame drift and fv1 a per-frame acceleration, both rotated into the
			/// emitter's orientation at emission and scaled there when the scale is not 1.
			/// </summary>
			public Vector3 fv0;
			public Vector3 fv1;
		}

		private Block[] m_blocks = new Block[4];

		public EeL_btl_crumble02_km05_a05p0 ()
		: base (0)
		{
		}

		public override void Init ()
		{
			m_max_ptcl_num = 60;
			InitMesh (64, new Color (0.502935f, 0.502935f, 0.502935f, 1f) * m_plug.real_color, new Vector2[] {
				new Vector2 (), new Vector2 (),
				new Vector2 (), new Vector2 (),
			});
			// Init must run before Update, because m_blocks holds nulls until these blocks are
			// made.
			for (int i = 0; i < 4; ++i) {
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
					Quaternion rot = m_plug.transform.rotation;
					rymMatrix3x3 mtx;
					mtx = new rymMatrix3x3 ();
					mtx.FromQuaternion (ref rot);
					Vector3 sc = m_plug.transform.lossyScale;
					// A lossy scale of 1 on all axes is flagged by storing FLOAT_MAX in sc.x, so
					// the per-axis multiply of fv0 and fv1 below is skipped.
					if (Mathf.Abs (1f - sc.x) < 0.000001f
					&& Mathf.Abs (1f - sc.y) < 0.000001f
					&& Mathf.Abs (1f - sc.z) < 0.000001f) {
						sc.x = rymUtil.FLOAT_MAX;
					}
					// Each pass emits one batch of four and adds 2 to the timer. For example, a
					// timer of 1 with elapsed 5 falls to -4, emits at -4, -2 and 0, and ends at 2.
					// The negative timer is stored as each particle's frame so it is aged by that
					// overshoot.
					while (m_emit_frame <= 0f) {
						float cur_frame2 = frame;
						float progress = cur_frame2 / m_plug.frame_num;
						for (int loop = 4; loop > 0; --loop) {
							float ptcl_life = 45f
							+ m_rand.GetFloatSymmetry (15f);
							// A particle back-dated past its own life would already be dead, so it
							// is not spawned, although its random life has still been drawn.
							if (-m_emit_frame <= ptcl_life) {
								Ptcl ptcl = null;
								int find_x = m_find_x;
								int find_y = m_find_y;
								// Scans at most 64 slots from the saved cursor, wrapping block by
								// block, for a frame of FLOAT_MAX. The stored cursor ends at the
								// start of the block after the last one scanned, and if no slot is
								// free this particle is dropped.
								for (int find_cnt = 64; find_cnt > 0;) {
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
									if (++find_y >= 4) {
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
								mtx.GetRotate (out ptcl.fv0, 0f, 0.04f, -0.04f);
								if (sc.x != rymUtil.FLOAT_MAX) {
									ptcl.fv0.x *= sc.x;
									ptcl.fv0.y *= sc.y;
									ptcl.fv0.z *= sc.z;
								}
								mtx.GetRotate (out ptcl.fv1, 0f, -0.002f, 0f);
								if (sc.x != rymUtil.FLOAT_MAX) {
									ptcl.fv1.x *= sc.x;
									ptcl.fv1.y *= sc.y;
									ptcl.fv1.z *= sc.z;
								}
								// The spawn offset gets random x and y values, with 2 and 0.8
								// passed as bounds, and z is 0. The speed is that offset's
								// direction, turned by a random angle of up to PI/6 about each
								// axis, so particles spread outward.
								ptcl.pos.x = m_rand.GetFloatSymmetry (2f);
								ptcl.pos.y = m_rand.GetFloatSymmetry (0.8f);
								ptcl.pos.z = 0f;
								float radian = m_rand.GetFloatSymmetry (rymUtil.PI2);
								rymUtil.QuaternionZXY (out ptcl.rot, radian, 0f, 0f);
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize ();
								rymUtil.RotateZXY (ref ptcl.speed,
									m_rand.GetFloatSymmetry (rymUtil.PI * 0.1666666f),
									m_rand.GetFloatSymmetry (rymUtil.PI * 0.1666666f),
									m_rand.GetFloatSymmetry (rymUtil.PI * 0.1666666f)
								);

								float scale_x = 0.2f + m_rand.GetFloatSymmetry (0.125f);
								float scale_y = 0.2f + m_rand.GetFloatSymmetry (0.125f);
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								// Bits 0x10000 and 0x20000 of unique later mirror the quad's u and
								// v.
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
			Vector3 center_pos, scl, sc_init_pos, ax1, ax2;
			Quaternion rot_quat;
			rymMatrix3x3 mtx;
			bool enable_trs = GetTRS (
				out sc_init_pos, out rot_quat,
				out scl, out mtx,
				out center_pos, out ax1, out ax2
			);
			// With zero elapsed frames, particles are neither aged nor moved; only their quads are
			// rebuilt.
			bool no_first_update = elapsed_frame > 0;
			Vector2 max, min;
			Vector2 inv_max, inv_min;
			max = new Vector2 (1f, 1f);
			min = new Vector2 (0f, 0f);
			var vtx_col = new Color (
				m_plug.real_color.r * 0.502935f,
				m_plug.real_color.g * 0.502935f,
				m_plug.real_color.b * 0.502935f,
				m_plug.real_color.a
			);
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
				int find_cnt = block.use_count;
				// Walks slots from 15 down and stops once it has handled as many live slots as
				// use_count held on entry.
				for (int vtx_cnt = 15; vtx_cnt >= 0; --vtx_cnt) {
					Ptcl ptcl = block.ptcls [vtx_cnt];
					if (ptcl.frame == rymUtil.FLOAT_MAX) {
						continue;
					}
					int idx = block.idx_top + (vtx_cnt << 2);

					float frame;
					float time;
					if (no_first_update) {
						float delta;
						// On the first update after emission, a negative frame becomes its
						// magnitude, so the particle starts aged and moved by the frames it was
						// back-dated.
						if (ptcl.frame >= 0f) {
							delta = elapsed_frame;
							ptcl.frame += delta;
						}
						else {
							delta = -ptcl.frame;
							ptcl.frame = delta;
						}
						// An expired particle has its quad cleared and its slot freed, and both
						// counters drop to match the claim made in Update.
						if (ptcl.frame > ptcl.life) {
							ClearVtx (idx);
							ptcl.frame = rymUtil.FLOAT_MAX;
							block.use_count -= 1;
							m_active_num -= 1;
							if (--find_cnt <= 0) {
								break;
							}
							continue;
						}
						frame = ptcl.frame;
						time = frame / ptcl.life; // ptcl progress
						// Drift along speed is 0.04 units per elapsed frame.
						float hack_time = 0.040f * delta;
						ptcl.pos.x += ptcl.speed.x * hack_time;
						ptcl.pos.y += ptcl.speed.y * hack_time;
						ptcl.pos.z += ptcl.speed.z * hack_time;
					}
					else {
						frame = ptcl.frame;
						time = frame / ptcl.life; // ptcl progress
					}

					rot = ptcl.rot;

					float scale;
					// Size is 1 - 0.8 t squared with t = frame / life, which gives 1 at birth, 0.8
					// at t = 0.5 and 0.2 at death, times the particle's own scale.
					float ptcl_sc = time*time;
					scale = 1f + -0.800f * ptcl_sc;
					float scale_y;
					scale_y = 1f + -0.800f * ptcl_sc;
					sc.x = ptcl.scale_x * scale * 1.0f;
					sc.y = ptcl.scale_y * scale_y * 1.0f;

					if ((ptcl.unique&0x10000) == 0) {
						inv_max.x = max.x;
						inv_min.x = min.x;
					}
					else {
						inv_max.x = min.x;
						inv_min.x = max.x;
					}
					if ((ptcl.unique&0x20000) == 0) {
						inv_max.y = max.y;
						inv_min.y = min.y;
					}
					else {
						inv_max.y = min.y;
						inv_min.y = max.y;
					}

					if (enable_trs) {
						center_pos.x = ptcl.pos.x * scl.x;
						center_pos.y = ptcl.pos.y * scl.y;
						center_pos.z = ptcl.pos.z * scl.z;
					}
					else {
						center_pos = ptcl.pos;
					}
					mtx.GetRotate (out center_pos, ref center_pos);
					center_pos.x += sc_init_pos.x;
					center_pos.y += sc_init_pos.y;
					center_pos.z += sc_init_pos.z;
					{
						float w0 = ptcl.frame;
						center_pos.x += w0 * ptcl.fv0.x;
						center_pos.y += w0 * ptcl.fv0.y;
						center_pos.z += w0 * ptcl.fv0.z;

						// w1 = frame * (frame + 1) / 2 sums a constant per-frame acceleration. At
						// frame 10 it is 55, so fv1 adds 55 * -0.002 = -0.11 along the emitter's
						// rotated y axis.
						float w1 = w0 * 0.5f * (w0 + 1f);
						center_pos.x += w1 * ptcl.fv1.x;
						center_pos.y += w1 * ptcl.fv1.y;
						center_pos.z += w1 * ptcl.fv1.z;
					}
					Rot2VecBB (out ax1, out ax2, ref rot);
					center_pos.x -= sc_init_pos.x;
					center_pos.y -= sc_init_pos.y;
					center_pos.z -= sc_init_pos.z;
					{
						// Billboard axes are scaled by the particle size times the transform's x
						// and y scale.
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
					// Color is written only when the plug or this emitter asks for it.
					if (update_color) {
						SetVtxColor (colors, idx, ref vtx_col);
					}

					if (--find_cnt <= 0) {
						break;
					}
				}
			}
		}
	}
}
