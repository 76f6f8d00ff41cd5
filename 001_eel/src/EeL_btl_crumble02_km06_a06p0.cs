/*
 * Drives a pooled particle effect built on rymFXParticle2Base, with four blocks of sixteen slots.
 * Update calls _Update, which emits batches of new particles, then _Update_Inner, which ages,
 * moves and writes every live particle into the shared vertex arrays. Update then pushes positions
 * and UVs into the mesh. A slot is free while its frame equals float.MaxValue. Emission claims
 * free slots through the m_find_x/m_find_y cursor, and the update loop frees them once frame
 * passes life, keeping use_count and m_active_num in step. Each particle moves by a random outward
 * drift plus a velocity and a pull fixed from the plug transform at emission.
 */
using UnityEngine;
using System;
using rhyme;

// @0004 FIX パーティクルが素材色を反映しない
// @0005 SPEEDO MESH

namespace eel {
internal
class EeL_btl_crumble02_km06_a06p0 : rymFXParticle2Base
{
	/// <summary>
	/// frame is the particle's age in frames. A negative value marks a particle emitted during this
	/// update that still owes that many frames of catch-up.
	/// </summary>
	class Ptcl
	{
		public Vector3	pos;
		public Vector3 init_pos;
		public float	life;
		public Vector3 speed;

		public Quaternion	rot;
		public float scale_x, scale_y;

		public uint unique;

		public float frame = float.MaxValue;

		/// <summary>
		/// fv0 is a velocity per frame and fv1 an acceleration per frame. Both are rotated by the
		/// plug rotation at emission, and scaled by its lossy scale unless that scale is one.
		/// </summary>
		public Vector3 fv0, fv1;
	}

	/// <summary>
	/// use_count tracks live slots so _Update_Inner can skip empty blocks and stop early inside a
	/// block.
	/// </summary>
	class Block
	{
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];

		public Block (int idx)
		{
			this.idx_top = idx;
			for (int i = 0; i < 16; i++) {
				ptcls[i] = new Ptcl ();
			}
		}
	}

	Block[] m_blocks = new Block[4];

	public
	EeL_btl_crumble02_km06_a06p0 () : base (0u)
	{}

	public override
	void Init ()
	{
		// The cap stays below the 4 × 16 slots that the mesh and blocks provide.
		m_max_ptcl_num = (0 + (4 * 15));	// not used all buffer

		Vector2[] default_uv = new []{
			Vector2.zero,
			Vector2.zero,
			Vector2.zero,
			Vector2.zero
		};

		// The tint is the plug color times a fixed grey factor, which _Update_Inner repeats when
		// it recolors.
		InitMesh (16 * 4, new Color (0.502935f,  0.502935f,  0.502935f, 255.00f/255.00f) * m_plug.real_color, default_uv);	// @0004

		for (int i = 0; i < 4; i++) {
			// Each block spans 64 vertices (sixteen slots × four vertices), so block 2 starts at
			// vertex 128.
			m_blocks [i] = new Block (i * (16 * 4));
		}
	}

	public override
	void Update (Camera camera, float elapsed_frame)
	{
		_Update (elapsed_frame, m_fx.GetCurFrame (), true);
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	void _Update (float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float emit_time = cur_frame - m_plug.start;

		bool is_enable = m_plug.IsEnable (cur_frame);

		if (is_enable && CanEmit()) {
			// m_emit_frame counts down to the next batch. At zero or below, batches are emitted
			// until it turns positive again.
			m_emit_frame -= elapsed_frame;

			if (m_emit_frame <= 0) {
				Vector3 plug_pos = m_plug.transform.position;

				Quaternion t_q = m_plug.transform.rotation;
				rymMatrix3x3 sm = new rymMatrix3x3 ();
				sm.FromQuaternion (ref t_q);

				Vector3 t_lossyScale = m_plug.transform.lossyScale;
				if (Mathf.Abs (1.0f - t_lossyScale.x) < 1e-06f &&
					Mathf.Abs (1.0f - t_lossyScale.y) < 1e-06f &&
					Mathf.Abs (1.0f - t_lossyScale.z) < 1e-06f)
				{
					// A scale within 1e-06 of one on every axis is flagged by setting x to
					// float.MaxValue, which later skips scaling fv0 and fv1.
					t_lossyScale.x = float.MaxValue;
				}

				// Each pass adds two frames, so one batch fires every two frames. For example,
				// m_emit_frame at 1 with elapsed 5 drops to -4, and batches run with emit_frame 4,
				// 2 and 0 before it reaches 2.
				while (m_emit_frame <= 0) {
					float emit_time_abs = emit_time;
					float emit_time01 = emit_time_abs / m_plug.frame_num;

					const int emit_num = 4;

					float emit_frame = - m_emit_frame;
					for (int i = emit_num; i > 0; i--) {
						// life
						float src_life = 45f + m_rand.GetFloatSymmetry (15f);
						
						#region
						// A particle is emitted only if its life (45 ± 15 frames) is at least the
						// catch-up age.
						if (emit_frame <= src_life) {
							Ptcl ptcl = null;

							int idx_x = m_find_x;
							int idx_y = m_find_y;
							// Scans at most 64 slots from the saved cursor, wrapping across the
							// four blocks. c drops by one per slot checked and is zeroed on a hit
							// to end the scan.
							for (int c = 64; c > 0; ) {
								Block block = m_blocks [idx_y];
								while (idx_x < 16) {
									if (block.ptcls [idx_x].frame == float.MaxValue) {
										// find
										ptcl = block.ptcls [idx_x];

										block.use_count += 1;
										m_active_num += 1;

										m_find_x = idx_x + 1;
										m_find_y = idx_y;

										c = 0;	//break outer loop
										break;
									}
								
									idx_x += 1;
									c -= 1;
								}
								idx_x = 0;
								idx_y += 1; if (idx_y >= 4) { idx_y = 0; }
							}

							// After a hit, the outer loop has already reset idx_x and advanced
							// idx_y, so the next search starts at the head of the following block.
							m_find_x = idx_x;
							m_find_y = idx_y;

							// When every slot is taken, this particle is skipped and the loop
							// moves on.
							if (ptcl == null) {
								continue;
							}

							ptcl.life = src_life;
							// Stored negative so that the first pass of _Update_Inner advances it
							// by the catch-up age rather than by elapsed_frame.
							ptcl.frame = - emit_frame;
							ptcl.init_pos = plug_pos;

							// speedo
							#region
							sm.GetRotate (out ptcl.fv0, 0f, 0.040f, -0.040f);	// mesh用なので
							if (t_lossyScale.x != float.MaxValue) {
								ptcl.fv0.x *= t_lossyScale.x;
								ptcl.fv0.y *= t_lossyScale.y;
								ptcl.fv0.z *= t_lossyScale.z;
							}

							sm.GetRotate (out ptcl.fv1, 0f, -0.0020f, 0f);
							if (t_lossyScale.x != float.MaxValue) {
								ptcl.fv1.x *= t_lossyScale.x;
								ptcl.fv1.y *= t_lossyScale.y;
								ptcl.fv1.z *= t_lossyScale.z;
							}
							#endregion
							// The start offset lies in a 4 × 1.6 rectangle, and the drift
							// direction below is derived from it.
							ptcl.pos.x = m_rand.GetFloatSymmetry (2.0f);
							ptcl.pos.y = m_rand.GetFloatSymmetry (0.8f);
							ptcl.pos.z = 0f;

							float src_rz = m_rand.GetFloatSymmetry (6.283185f);
							rymUtil.QuaternionZXY (out ptcl.rot, src_rz, 0f, 0f);

							{
								// Drift points outward from the centre, tilted by up to π/6
								// radians about each axis.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize ();

								rymUtil.RotateZXY (ref ptcl.speed,
									m_rand.GetFloatSymmetry (0.523599f),	// up low :1
									m_rand.GetFloatSymmetry (0.523599f),	// up low :2
									m_rand.GetFloatSymmetry (0.523599f)		// rot
								);
							}

							float length_x = 0.2f + m_rand.GetFloatSymmetry (0.125f);
							float length_y = 0.2f + m_rand.GetFloatSymmetry (0.125f);
							ptcl.scale_x = length_x;
							ptcl.scale_y = length_y;

							// unique
							ptcl.unique = m_rand.GetUIntMax ();
						}
						#endregion
					}

					m_emit_frame += 2;
				}
			}
		}

		// Ageing and vertex writes run on every update, even when no emission happens.
		_Update_Inner (elapsed_frame);
	}

	void _Update_Inner (float elapsed_frame)
	{
		Vector3 matrix_offset, matrix_scale, totime_pos_offset, totime_pos_scale, totime_vector_scale, totime_vector_rot;
		Quaternion matrix_rot;
		rymMatrix3x3 totime_vector_mt;
		bool mt_sw = GetTRS (
			out matrix_offset, out matrix_rot, out matrix_scale,
			out totime_vector_mt, out totime_pos_offset, out totime_vector_rot, out totime_vector_scale
		);

		bool update_frame = (elapsed_frame > 0f);

		Vector2 uv_lb = new Vector2 (0f, 0f), uv_rt = new Vector2 (1f, 1f), uv = new Vector2 (), uv2 = new Vector2 ();

		Color color_final = new Color (
			m_plug.real_color.r * 0.502935f,
			m_plug.real_color.g * 0.502935f,
			m_plug.real_color.b * 0.502935f,
			m_plug.real_color.a);

		bool sw_color = m_plug.update_color || m_update_color;

		Quaternion rot = new Quaternion ();	// reconstruct
		Vector3 totime_scale = new Vector3 (1f, 1f, 1f);	// reconstruct

		Vector2[] vert_uv = this.m_uvs;
		Color[] vert_color = this.m_colors;

		foreach (var t_block in m_blocks) {
			if (t_block == null) {
				break;
			}
			if (0 == t_block.use_count) {
				continue;
			}

			int block_ptcl_num = t_block.use_count;
			// block_ptcl_num counts down the live slots still to visit, so the loop ends after the
			// last one.
			for (int i = 15; i >= 0; i--) {
				var t_ptcl = t_block.ptcls [i];
				if (t_ptcl.frame == float.MaxValue) {
					continue;
				}

				// Slot 3 of a block whose idx_top is 64 writes vertices 76 to 79.
				int r_idx = t_block.idx_top + (i << 2);

				float temp_scale_neo;
				float life01;

				if (update_frame) {
					float elapsed_abs;
					if (t_ptcl.frame >= 0.0f) {
						elapsed_abs = elapsed_frame;
						t_ptcl.frame += elapsed_abs;
					} else {
						elapsed_abs = -t_ptcl.frame;
						t_ptcl.frame = elapsed_abs;
					}

					// Expired particles get their vertices cleared and their slot freed, undoing
					// the counter increments made when the slot was claimed.
					if (t_ptcl.frame > t_ptcl.life) {
						ClearVtx (r_idx);
						t_ptcl.frame = float.MaxValue;
						t_block.use_count -= 1;
						m_active_num -= 1;
						if (0 == (--block_ptcl_num)) {
							break;	//break inner loop
						}
						continue;
					}

					temp_scale_neo = t_ptcl.frame;
					life01 = temp_scale_neo / t_ptcl.life;
                    {
                        // The drift covers 0.04 units per frame along the unit speed vector.
                        elapsed_abs = 0.04f * elapsed_abs;
                        t_ptcl.pos.x += t_ptcl.speed.x * elapsed_abs;
                        t_ptcl.pos.y += t_ptcl.speed.y * elapsed_abs;
                        t_ptcl.pos.z += t_ptcl.speed.z * elapsed_abs;
                    }

				} else {
					temp_scale_neo = t_ptcl.frame;
					life01 = temp_scale_neo / t_ptcl.life;
				}

				rot = t_ptcl.rot;

				#region
				float scale_sx, scale_sy;
				{
					float path01 = life01;
					// Size shrinks with the square of the life fraction, from 1 down to 0.2 at
					// death. At life01 0.5 the factor is 1 − 0.8 × 0.25 = 0.8.
					path01 *= path01;

					scale_sx = 1f + ((-1f + (0.2f)) * (path01));

					scale_sy = 1f + ((-1f + (0.2f)) * (path01));
				}
				#endregion
				totime_scale.x = t_ptcl.scale_x * scale_sx;
				totime_scale.y = t_ptcl.scale_y * scale_sy;

				// Bits 16 and 17 of unique decide whether the UVs are mirrored horizontally and
				// vertically.
				if ((t_ptcl.unique & (1 << 16)) == 0) {
					uv2.x = uv_rt.x; uv.x = uv_lb.x;
				} else {
					uv2.x = uv_lb.x; uv.x = uv_rt.x;
				}
				if ((t_ptcl.unique & (1 << 17)) == 0) {
					uv2.y = uv_rt.y; uv.y = uv_lb.y;
				} else {
					uv2.y = uv_lb.y; uv.y = uv_rt.y;
				}

				var t_pos = t_ptcl.pos;
				if (mt_sw) {
					t_pos.x *= matrix_scale.x;
					t_pos.y *= matrix_scale.y;
					t_pos.z *= matrix_scale.z;
				}
				totime_vector_mt.GetRotate (out t_pos, ref t_pos);

				// mesh起動地点からパーティクル生成位置までの移動分を加算
				t_pos.x += matrix_offset.x;
				t_pos.y += matrix_offset.y;
				t_pos.z += matrix_offset.z;

				#region
				float frame_tt = t_ptcl.frame;
				t_pos.x += (frame_tt) * t_ptcl.fv0.x;
				t_pos.y += (frame_tt) * t_ptcl.fv0.y;
				t_pos.z += (frame_tt) * t_ptcl.fv0.z;

				frame_tt = t_ptcl.frame;
				// n(n+1)/2 equals 1 + 2 + … + n, applying fv1 once per elapsed frame. At frame 10
				// this gives 55, so before rotation fv1 adds −0.11 in y against +0.4 from fv0.
				frame_tt = frame_tt * 0.5f * (frame_tt + 1f);
				t_pos.x += frame_tt * t_ptcl.fv1.x;
				t_pos.y += frame_tt * t_ptcl.fv1.y;
				t_pos.z += frame_tt * t_ptcl.fv1.z;
				#endregion

				Vector3 tt_vec_x, tt_vec_y;
				Rot2VecBB (
					out tt_vec_x, out tt_vec_y,
					ref rot
				);

				t_pos.x -= matrix_offset.x;
				t_pos.y -= matrix_offset.y;
				t_pos.z -= matrix_offset.z;

				// The edge vectors from Rot2VecBB are scaled by the animated particle size and the
				// effect's scale.
				float tsx = totime_scale.x * matrix_scale.x;
				float tsy = totime_scale.y * matrix_scale.y;
				tt_vec_x.x *= tsx; tt_vec_x.y *= tsx; tt_vec_x.z *= tsx;
				tt_vec_y.x *= tsy; tt_vec_y.y *= tsy; tt_vec_y.z *= tsy;

				SetVtxPos (r_idx, ref t_pos, ref tt_vec_x, ref tt_vec_y);
				SetVtxUV (vert_uv, r_idx, ref uv2, ref uv);

				// Colors are rewritten only when the plug or the base flags a color change.
				if (sw_color) {
					SetVtxColor (vert_color, r_idx, ref color_final);
				}
				if (0 == (--block_ptcl_num)) {
					break;	//break inner loop
				}
			}//inner for
		}//outer for
	}
}
}
