/*
 * Drives a pooled effect of up to 16 quads in one block. Each quad is a sprite that stays at a
 * random spot in a wide, flat strip around the plug, rolls to a random angle, grows, fades in red
 * and green, and steps through a four-cell sprite sheet over its life. While the plug is enabled,
 * _update_euler emits batches of about eight particles at random intervals around 30 frames.
 * UpdateFxParam then ages each live particle, retires expired ones and rewrites their vertices,
 * UVs and colour. Slots are claimed through the cursor m_find_x/m_find_y and counted in use_count
 * and m_active_num.
 */
using UnityEngine;

using rhyme;

namespace eel
{
internal class EeL_btl_crumble02_km04_a04p0 : rymFXParticle2Base
{
	public EeL_btl_crumble02_km04_a04p0()
		: base(0)
	{

	}

	/// <summary>
	/// Minimum corners of the four half-size cells of a 2x2 sprite sheet, in playback order.
	/// </summary>
	private static Vector2[] ms_uvs = new Vector2[]{
		new Vector2(0f,0.5f), new Vector2(0.5f,0.5f),
		new Vector2(0f,0f), new Vector2(0.5f,0f),
	};
	public override void Init()
	{
		m_max_ptcl_num = 4U;
		Vector2[] uvs = new Vector2[4]{ new Vector2(), new Vector2(), new Vector2(), new Vector2() };
		// Sixteen quads match the single block of sixteen slots.
		base.InitMesh(16, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);

		for(int i=0; i<1; ++i) m_blocks[i] = new Block(i * 64);
	}

	public override void Update(Camera camera, float elapsed_frame)
	{
		_update_euler(elapsed_frame, m_fx.GetCurFrame(), true);

		// バッチ化を有効にするためにメッシュを常時更新する
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	//基本としてreal_timeで使用する
	private void _update_euler(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float elapsed = cur_frame - m_plug.start;

		bool is_enable = m_plug.IsEnable(cur_frame);

		//generate
		if(is_enable == true && base.CanEmit() == true) {
			m_emit_frame -= elapsed_frame;
			if(m_emit_frame <= 0.0f) {
				Vector3 gen_pos = m_plug.transform.position;

				while(m_emit_frame <= 0.0f) {
					float chk_frame = elapsed;
					float chk_frame01 = chk_frame / m_plug.frame_num;

					float emit_count_base = 8f;
					float emit_count_rand_range = 4f;
					// Batch size is 8 with a spread from GetFloatSymmetry(4); adding 0.1 before
					// truncating lifts values just under a whole number, so 7.95 becomes 8 rather
					// than 7, and a count of zero or less emits nothing.
					float emit_count_f = emit_count_base + m_rand.GetFloatSymmetry(emit_count_rand_range);
					int emit_count = (int)(emit_count_f + 0.1f);

					if(emit_count > 0) {
						// Overdue time of this batch; a particle whose life, 12 with a
						// GetFloatSymmetry(8) spread, is not above it is skipped.
						var save_frame = -m_emit_frame;
						for(int gn=emit_count; gn>0; --gn) {
							float life_base = 12f;
							float life_rand_range = 8f;
							float life = life_base + m_rand.GetFloatSymmetry(life_rand_range);
							if(save_frame <= life) {
								Ptcl emit = null;

								// Circular search over the single block; because find_bi always
								// wraps back to 0, the cursor restarts at slot 0 after every
								// claim.
								int find_xi = m_find_x;
								int find_bi = m_find_y;
								int rest = Block.ptcls_num * m_blocks.Length;
								while(rest > 0) {
									Block block = m_blocks[find_bi];
									for(; find_xi<Block.ptcls_num; ++find_xi, --rest) {
										if(block.ptcls[find_xi].frame == float.MaxValue) {
											emit = block.ptcls[find_xi];

											block.use_count++; this.m_active_num++;
											this.m_find_x = find_xi + 1; this.m_find_y = find_bi;
											rest = 0; break;
										}
									}
									find_xi = 0;
									if(++find_bi >= m_blocks.Length) find_bi = 0;
								}

								m_find_x = find_xi; m_find_y = find_bi;
								if(emit == null) continue;


								emit.life = life;
								// The negative frame holds the overdue time, which the first
								// update uses in place of the frame step.
								emit.frame = -save_frame;
								emit.init_pos = gen_pos;

								// Spawn spread is wide in x, GetFloatSymmetry(1.75), and thin in
								// y, GetFloatSymmetry(0.1).
								var area_scl_y_base = 0.1f;
								var area_scl_x_base = 1.75f;
								emit.pos.x = m_rand.GetFloatSymmetry(area_scl_x_base);
								emit.pos.y = m_rand.GetFloatSymmetry(area_scl_y_base);
								emit.pos.z = 0f;

								var init_rot_base = 0f;
								var init_rot_rand = 2f * Mathf.PI;
								float init_rot_z = init_rot_base + m_rand.GetFloatSymmetry(init_rot_rand);
								// Only the roll around Z is random; the other two angles are zero.
								rymUtil.QuaternionZXY(out emit.rot, init_rot_z, 0f, 0f);

								{
									var scl_xy_base = 0.375f;
									var scl_x_rand = m_rand.GetFloatSymmetry(0.125f);
									var scl_y_rand = m_rand.GetFloatSymmetry(0.125f);
									emit.scale_x = scl_xy_base + scl_x_rand;
									emit.scale_y = scl_xy_base + scl_y_rand;
								}

								emit.unique = m_rand.GetUIntMax();

								// w0/w1 and w2/w3 are start and end factors for width and length;
								// both end values share time_rate, so time_rate 0.1 makes both
								// grow from 1 to 1.3.
								var interval_base = 0.2f;
								var time_rate = m_rand.GetFloatSymmetry(interval_base);
								emit.w0 = 1.0f;
								emit.w1 = 1.2f + time_rate;
								emit.w2 = 1.0f;
								emit.w3 = 1.2f + time_rate;
								emit.w4 = 1.0f;
								emit.w5 = 1f + time_rate;
							}
						}
					}

					{
						float emit_inv_base = 30f;
						float emit_inv_rand_range = 20f;
						var inv = emit_inv_base + m_rand.GetFloatSymmetry(emit_inv_rand_range);
						// The next batch comes 30 frames later, with a GetFloatSymmetry(20)
						// spread, clamped to at least 1 so the while loop always ends.
						m_emit_frame += (inv >= 1f)?inv:1f;
					}
				}
			}
		}

		//parameter behaviour
		UpdateFxParam(elapsed_frame);
	}

	private void UpdateFxParam(float elapsed_frame)
	{
		Vector3 pos, scl, tmp0, nrm, bnrm;
		Quaternion rot;
		rymMatrix3x3 tffmat; bool is_rot = base.GetTRS(out pos, out rot, out scl, out tffmat, out tmp0, out nrm, out bnrm);

		// Particles age only when time advanced; otherwise quads are rebuilt from their stored
		// frame.
		bool is_cg = (elapsed_frame > 0.0f);

		Vector2 def_uv0 = new Vector2(0.0f, 0.0f);
		Vector2 def_uv1 = new Vector2(1.0f, 1.0f);
		Vector2 uv0 = new Vector2();
		Vector2 uv1 = new Vector2();

		var spr_color = this.m_plug.real_color;
		Color col = new Color();
		{
			m_update_color = true;

			// Blue and alpha follow the plug colour; red and green are set per particle.
			col.b = spr_color.b;
			col.a = spr_color.a;
		}

		Quaternion rot_mag = new Quaternion();
		Vector3 scl_mag = new Vector3(1.0f, 1.0f, 1.0f);

		var plug_uvs = m_uvs;
		var plug_colors = m_colors;
		foreach(Block block in m_blocks) {
			if(block == null) break;
			if(block.use_count == 0) continue;
			int find = block.use_count;
			for(int i=block.ptcls.Length; i>0; --i) {
				Ptcl cur = block.ptcls[i-1];
				if(float.MaxValue == cur.frame) continue;

				int cur_top_idx = block.idx_top + ((i-1) << 2);

				float cur01;
				float cyc_elp;	//1.0で一周するサイクルで経過した時間
				float elapsed;	//経過した時間(フレームの整数を含まない)
				if(true == is_cg) {
					if(cur.frame >= 0f) {
						elapsed = elapsed_frame;
						cur.frame += elapsed;
					} else {
						elapsed = -cur.frame;
						cur.frame = elapsed;
					}

					// An expired particle clears its vertices, frees its slot and lowers both
					// counters.
					if(cur.frame > cur.life) {
						base.ClearVtx(cur_top_idx);
						cur.frame = float.MaxValue;
						block.use_count--;
						m_active_num--;
						if(--find == 0) break;
						continue;
					}

					cyc_elp = cur.frame;
					cur01 = cyc_elp / cur.life;
				} else {
					cyc_elp = cur.frame;
					cur01 = cyc_elp / cur.life;
				}


				//parameter behaviour
				rot_mag = cur.rot;

				{	//作り方が大幅に異なるので短絡的に処理を隔離する
					//scale
					{
						float scl_base_0, scl_base_1, scl_base_2;
						{
							var calc = cur01;
							// Squaring cur01 makes growth slow first and fast later: with w1 1.3
							// at cur01 0.5, the width factor is 1 + 0.3 × 0.25 = 1.075.
							calc *= calc;
							scl_base_0 = cur.w0 + (( cur.w1-cur.w0)*(calc));
							scl_base_1 = cur.w2 + (( cur.w3-cur.w2)*(calc));
							scl_base_2 = cur.w4 + (( cur.w5-cur.w4)*(calc));
						}
						scl_mag.x = cur.scale_x*scl_base_0;
						scl_mag.y = cur.scale_y*scl_base_1;
					}
					//color
					{
						float col_mag_r, col_mag_g;
						{
							var calc = cur01;
							calc *= calc;
							// Red and green scale by 1 - t², so they are 0.75 at half life and 0
							// at the end.
							col_mag_r = 1f + (( 0f-1f)*(calc));
							col_mag_g = 1f + (( 0f-1f)*(calc));
						}
						col.r = spr_color.r * col_mag_r;
						col.g = spr_color.g * col_mag_g;
					}
					//UV
					{
						if(0 == (cur.unique & 0x00010000)) {
							uv0.x = def_uv1.x;
							uv1.x = def_uv0.x;
						} else {
							uv0.x = def_uv0.x;
							uv1.x = def_uv1.x;
						}
						if(0 == (cur.unique & 0x00020000)) {
							uv0.y = def_uv1.y;
							uv1.y = def_uv0.y;
						} else {
							uv0.y = def_uv0.y;
							uv1.y = def_uv1.y;
						}

						// The 3.999 factor keeps cur01 1 at cell 3 rather than 4; cur01 0.6 gives
						// 2.3994, which selects cell 2.
						var anime_index = (uint)(3.999f * cur01);

						// Narrows the whole-texture UVs to the chosen cell, reversed when flipped:
						// for cell (0.5, 0.5) flipped on x, uv0.x = 1 - 0.5 + 0.5 = 1 and uv1.x =
						// 0.5.
						if(0 == (cur.unique & 0x00010000)) {
							uv0.x = uv0.x - (1f - ms_uvs[anime_index].x) + 0.5f;
							uv1.x = uv0.x - 0.5f;
						} else {
							uv0.x += ms_uvs[anime_index].x;
							uv1.x = uv0.x + 0.5f;
						}
						if(0 == (cur.unique & 0x00020000)) {
							uv0.y = uv0.y - (1f - ms_uvs[anime_index].y) + 0.5f;
							uv1.y = uv0.y - 0.5f;
						} else {
							uv0.y += ms_uvs[anime_index].y;
							uv1.y = uv0.y + 0.5f;
						}
					}
				}


				{
					if(is_rot) {
						tmp0.x = cur.pos.x * scl.x;
						tmp0.y = cur.pos.y * scl.y;
						tmp0.z = cur.pos.z * scl.z;
					} else {
						tmp0 = cur.pos;
					}
					tffmat.GetRotate(out tmp0, ref tmp0);
					tmp0.x += pos.x;
					tmp0.y += pos.y;
					tmp0.z += pos.z;

					{
						// Rot2VecBB derives the quad's two edge vectors from the particle's fixed
						// roll.
						base.Rot2VecBB(out nrm, out bnrm, ref rot_mag);

						// pos is set only at spawn, so each quad stays at its spawn offset while
						// it grows.
						tmp0.x -= pos.x;
						tmp0.y -= pos.y;
						tmp0.z -= pos.z;
						{
							// Width goes on bnrm and length on nrm, each scaled by the particle's
							// size and the plug scale.
							var pscl_x = scl_mag.x * scl.x;
							var pscl_y = scl_mag.y * scl.y;
							bnrm.x *= pscl_x; bnrm.y *= pscl_x; bnrm.z *= pscl_x;
							nrm.x *= pscl_y; nrm.y *= pscl_y; nrm.z *= pscl_y;
						}

						base.SetVtxPos(cur_top_idx, ref tmp0, ref bnrm, ref nrm);
						rymFXParticle2Base.SetVtxUV(plug_uvs, cur_top_idx, ref uv0, ref uv1);
						rymFXParticle2Base.SetVtxColor(plug_colors, cur_top_idx, ref col);

						if(--find == 0) break;
					}
				}
			}
		}
	}


	private class Ptcl
	{
		public Vector3 pos;
		public Vector3 init_pos;
		public float life;
		public Quaternion rot;
		public float scale_x;
		public float scale_y;
		public uint unique;
		/// <summary>
		/// float.MaxValue marks a free slot.
		/// </summary>
		public float frame = float.MaxValue;
		/// <summary>
		/// Start and end pairs for the per-particle scale curves.
		/// </summary>
		public float w0, w1, w2, w3, w4, w5;
	}

	private class Block
	{
		public const int ptcls_num = 16;

		public Block(int idx)
		{
			this.idx_top = idx;
			for(int i=0; i<ptcls.Length; ++i) ptcls[i] = new Ptcl();
		}

		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[ptcls_num];
	}
	private Block[] m_blocks = new Block[1];
}
}
