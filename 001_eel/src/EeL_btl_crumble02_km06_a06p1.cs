/*
 * Drives a second pooled particle effect on rymFXParticle2Base, using two blocks of sixteen slots.
 * Update runs _Update, which emits two particles every two frames into free slots found by the
 * m_find_x/m_find_y cursor, then _Update_Inner, which ages and moves them and writes their
 * vertices before Update hands positions and UVs to the mesh. A slot is free while frame equals
 * float.MaxValue, and it is released once frame passes life. Particles start inside an
 * ellipsoid-like volume, slow down as they age, dip in size and then recover, and fade in and then
 * out.
 */
using UnityEngine;
using System;
using rhyme;

// @0004 FIX パーティクルが素材色を反映しない

namespace eel {
internal
class EeL_btl_crumble02_km06_a06p1 : rymFXParticle2Base
{
	class Ptcl
	{
		public Vector3 pos;
		public Vector3 init_pos;
		public float life;
		public Vector3 speed;

		public Quaternion rot;
		public float scale_x, scale_y;

		public uint unique;

		/// <summary>
		/// float.MaxValue marks a free slot. A negative value marks a fresh particle owed that many
		/// frames of catch-up.
		/// </summary>
		public float frame = float.MaxValue;
	}

	class Block
	{
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];

		public Block(int idx)
		{
			this.idx_top = idx;
			for (int i = 0; i < 16; i++) {
				ptcls[i] = new Ptcl();
			}
		}
	}

	Block[] m_blocks = new Block[2];

	public
	EeL_btl_crumble02_km06_a06p1 () : base(1u)
	{}

	public override
	void Init ()
	{
		// At most thirty of the 32 slots may be live at once.
		m_max_ptcl_num = 30;	// not used all buffer

		Vector2[] default_uv = new []{
			Vector2.zero,
			Vector2.zero,
			Vector2.zero,
			Vector2.zero
		};

		// The blue factor is slightly lower than red and green, matching color_final in
		// _Update_Inner.
		InitMesh (16 * 2, new Color (0.502935f,  0.502935f,  0.491194f, 255.00f/255.00f) * m_plug.real_color, default_uv);	// @0004

		for (int i = 0; i < 2; i++) {
			// idx_top steps by 64 vertices per block here, so block 1 starts at vertex 64.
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
			// m_emit_frame counts frames to the next batch. Each pass of the loop below emits one
			// batch and adds two frames.
			m_emit_frame -= elapsed_frame;

			if (m_emit_frame <= 0) {
				Vector3 plug_pos = m_plug.transform.position;

				while (m_emit_frame <= 0) {
					float emit_time_abs = emit_time;
					float emit_time01 = emit_time_abs / m_plug.frame_num;

					const int emit_num = 2;

					float emit_frame = - m_emit_frame;
					for (int i = emit_num; i > 0; i--) {
						// life
						float src_life = 45f + m_rand.GetFloatSymmetry (15f);
						
						#region
						// emit_frame is how late this batch is. A particle whose life of 45 ± 15
						// frames is shorter than that is never emitted.
						if (emit_frame <= src_life) {
							Ptcl ptcl = null;

							int idx_x = m_find_x;
							int idx_y = m_find_y;
							// Scans at most 32 slots, wrapping between the two blocks. A hit
							// zeroes c, and the cursor is then left at the head of the next block.
							for (int c = 32; c > 0; ) {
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
								idx_y += 1; if (idx_y >= 2) { idx_y = 0; }
							}

							m_find_x = idx_x;
							m_find_y = idx_y;

							// With no free slot, this particle is dropped.
							if (ptcl == null) {
								continue;
							}

							ptcl.life = src_life;
							// Stored negative so that the first update advances it by the catch-up
							// age.
							ptcl.frame = - emit_frame;
							ptcl.init_pos = plug_pos;

							#region
							float sin_z, cos_z;

							// x and y use radius √u along a random angle, scaled to 0.1 on x and
							// 0.75 on y.
							rymSinCos.Get (m_rand.GetFloat (Mathf.PI), out sin_z, out cos_z);

							float sqrt_val = rymUtil.FastSqrt (m_rand.GetFloat ());

							ptcl.pos.x = 0.10f * sqrt_val * sin_z;
							ptcl.pos.y = 0.75f * sqrt_val * cos_z;
							
							// The radius times π/2 becomes an angle. Its cosine limits z, so at
							// the centre cos 0 = 1 allows the full 0.75, while at radius 1
							// cos(π/2) = 0 flattens z to zero.
							sqrt_val *= Mathf.PI / 2f;

							// start above y=0
							float vertical_sin, vertical_cos;
							rymSinCos.Get (sqrt_val, out vertical_sin, out vertical_cos);	// cos と sin逆
							
							sqrt_val = m_rand.GetFloatSymmetry ();
							if (sqrt_val >= 0f) {
								// The sign of u is kept while its magnitude is remapped: u = 0.5
								// gives 0.75 and u = −0.5 gives −0.75.
								sqrt_val = 1f - sqrt_val * sqrt_val;
							} else {
								sqrt_val = -1f + sqrt_val * sqrt_val;
							}

							ptcl.pos.z = 0.75f * sqrt_val * rymUtil.FastSqrt (vertical_cos);	// 上下
							#endregion

							// The spin is π/2 ± 3π/2 radians around z.
							float src_rz = (Mathf.PI / 2f) + m_rand.GetFloatSymmetry (3.0f * Mathf.PI / 2f);
							rymUtil.QuaternionZXY (out ptcl.rot, src_rz, 0f, 0f);

							{
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize ();

								rymUtil.RotateZXY (ref ptcl.speed,
									m_rand.GetFloatSymmetry (0.523599f),	// up low :1
									m_rand.GetFloatSymmetry (0.523599f),	// up low :2
									m_rand.GetFloatSymmetry (0.523599f)		// rot
								);
							}

							// A single random value for both axes keeps each particle's width
							// equal to its height.
							float length_rand = m_rand.GetFloatSymmetry (0.25f);
							float length_x = 1f + length_rand;
							float length_y = 1f + length_rand;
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

		// Ageing and vertex writes run on every update, whether or not a batch was emitted.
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

		#region
		Color color_in_t = m_plug.real_color;
		Color color_final = new Color ();
		color_final.r = color_in_t.r * 0.502935f;
		color_final.g = color_in_t.g * 0.502935f;
		color_final.b = color_in_t.b * 0.491194f;
		#endregion
		// Set before sw_color is read, so sw_color is true here and the full color is written each
		// frame.
		m_update_color = true;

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
			// block_ptcl_num lets the loop stop once every live slot in the block has been
			// handled.
			for (int i = 15; i >= 0; i--) {
				var t_ptcl = t_block.ptcls [i];
				if (t_ptcl.frame == float.MaxValue) {
					continue;
				}

				// Each slot owns four consecutive vertices starting at idx_top + 4 × i.
				int r_idx = t_block.idx_top + (i << 2);

				float temp_scale_neo;
				float life01;

				if (update_frame) {
					float elapsed_abs;
					// A fresh particle's first step spans its catch-up age, and later steps use
					// elapsed_frame.
					if (t_ptcl.frame >= 0.0f) {
						elapsed_abs = elapsed_frame;
						t_ptcl.frame += elapsed_abs;
					} else {
						elapsed_abs = -t_ptcl.frame;
						t_ptcl.frame = elapsed_abs;
					}

					// Expired particles get their vertices cleared and their slot freed, with both
					// live counters decremented.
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
					#region
					{
						float t_life01 = life01;
						// t = life01 × (2 − life01) rises from 0 to 1, so speed falls from 0.04 to
						// 0. At life01 0.5, t = 0.75 and the step is 0.01 per frame.
						t_life01 *= (2f - t_life01);
						elapsed_abs = (0.04f + ((-0.04f) * t_life01)) * elapsed_abs;

						t_ptcl.pos.x += t_ptcl.speed.x * elapsed_abs;
						t_ptcl.pos.y += t_ptcl.speed.y * elapsed_abs;
						t_ptcl.pos.z += t_ptcl.speed.z * elapsed_abs;
					}
					#endregion
				} else {
					temp_scale_neo = t_ptcl.frame;
					life01 = temp_scale_neo / t_ptcl.life;
				}

				rot = t_ptcl.rot;

				#region
				float scale_sx, scale_sy;
				{
					float path01 = life01;
					// Size falls from 1 to 0.5 over the first tenth of life, then rises linearly
					// back to 1 at death. At life01 0.55 the factor is 0.5 + 0.5 × 0.5 = 0.75.
					if (path01 < 0.10f) {
						path01 *= 10f;

						scale_sx = 1f + ((-1f + (0.50f)) * (path01));
						scale_sy = 1f + ((-1f + (0.50f)) * (path01));
					} else {
						path01 = (path01 - 0.1f) * (1f / 0.9f);
						scale_sx = 0.50f + ((0.50f - (0.0f)) * (path01));
						scale_sy = 0.50f + ((0.50f - (0.0f)) * (path01));
					}
				}
				#endregion
				totime_scale.x = t_ptcl.scale_x * scale_sx;
				totime_scale.y = t_ptcl.scale_y * scale_sy;

				#region
				float color_a;
				float life01_f = life01;
				// Alpha rises from 0 to 1 over the first fifth of life, then falls to 0 at death.
				// At life01 0.6 it is 1 − 0.4 × 1.25 = 0.5.
				if (life01_f < 0.20f) {
					life01_f *= 5.00f;

					color_a = life01_f;

				} else {
					life01_f = (life01_f - 0.20f) * 1.25f;
					color_a = 1f - life01_f;
				}

				color_final.a = color_in_t.a * color_a;
				#endregion

				// Bits 16 and 17 of unique choose whether the UVs are mirrored horizontally and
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
				// The local position follows the effect's scale and rotation from GetTRS.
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

				Vector3 tt_vec_x, tt_vec_y;
				Rot2VecBB (
					out tt_vec_x, out tt_vec_y,
					ref rot
				);

				t_pos.x -= matrix_offset.x;
				t_pos.y -= matrix_offset.y;
				t_pos.z -= matrix_offset.z;

				// The edge vectors are scaled by the animated particle size times the effect's
				// scale.
				float tsx = totime_scale.x * matrix_scale.x;
				float tsy = totime_scale.y * matrix_scale.y;
				tt_vec_x.x *= tsx; tt_vec_x.y *= tsx; tt_vec_x.z *= tsx;
				tt_vec_y.x *= tsy; tt_vec_y.y *= tsy; tt_vec_y.z *= tsy;

				SetVtxPos (r_idx, ref t_pos, ref tt_vec_x, ref tt_vec_y);
				SetVtxUV (vert_uv, r_idx, ref uv2, ref uv);

				if (sw_color) {
					SetVtxColor (vert_color, r_idx, ref color_final);
				} else {
					SetVtxAlpha (vert_color, r_idx, ref color_final);
				}
				if (0 == (--block_ptcl_num)) {
					break;	//break inner loop
				}
			}//inner for
		}//outer for
	}
}
}
