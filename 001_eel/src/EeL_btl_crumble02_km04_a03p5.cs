/*
 * Drives a pooled particle effect of up to 48 quads, held as three blocks of sixteen slots, where
 * each slot owns four consecutive mesh vertices. Update runs _update_euler first. While the plug
 * is enabled and emission is allowed, _update_euler claims free slots in batches of eight every
 * two frames, then calls UpdateFxParam to age, move, colour and orient every live particle. Each
 * quad is stretched along its recent direction of travel and widened across the line to the
 * camera. The slot cursor m_find_x/m_find_y and the counters use_count and m_active_num are shared
 * by emission and retirement.
 */
using System;

using UnityEngine;

using rhyme;

namespace eel
{
internal class EeL_btl_crumble02_km04_a03p5 : rymFXParticle2Base
{
	public EeL_btl_crumble02_km04_a03p5()
		: base(5)
	{

	}

	public override void Init()
	{
		m_max_ptcl_num = 40U;
		Vector2[] uvs = new Vector2[4]{ new Vector2(), new Vector2(), new Vector2(), new Vector2() };
		// Allocates 48 quads, one per slot of the three blocks, with a base colour of white tinted
		// by the plug's real_color.
		base.InitMesh(48, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);

		// Block vertex offsets step by 64 because each of a block's 16 slots takes four vertices:
		// block 1 starts at vertex 64 and block 2 at 128.
		for(int i=0; i<3; ++i) m_blocks[i] = new Block(i * 64);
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
			// m_emit_frame counts down to the next batch; once it is zero or below, the while loop
			// emits batches until it turns positive again, so one long frame can produce several
			// catch-up batches.
			m_emit_frame -= elapsed_frame;
			if(m_emit_frame <= 0.0f) {
				Vector3 gen_pos = m_plug.transform.position;
				Quaternion plug_rot = m_plug.transform.rotation;
				rymMatrix3x3 remap_rot = new rymMatrix3x3(); remap_rot.FromQuaternion(ref plug_rot);
				Vector3 remap_scl = m_plug.transform.lossyScale;
				// A lossyScale within 0.000001 of 1 on all three axes is flagged by storing
				// float.MaxValue in remap_scl.x, which later skips scaling the drift vector.
				if(
					Mathf.Abs(1.0f - remap_scl.x) < 0.000001f
				&&	Mathf.Abs(1.0f - remap_scl.y) < 0.000001f
				&&	Mathf.Abs(1.0f - remap_scl.z) < 0.000001f
				){
					remap_scl.x = float.MaxValue;
				}

				while(m_emit_frame <= 0.0f) {
					float chk_frame = elapsed;
					float chk_frame01 = chk_frame / m_plug.frame_num;

					int emit_count = 8;

					// save_frame is how many frames this batch is overdue; m_emit_frame of -1.5
					// gives 1.5, and a particle whose life is not above that is skipped because it
					// would already have expired.
					var save_frame = -m_emit_frame;
					for(int gn=emit_count; gn>0; --gn) {
						float life_base = 20f;
						float life_rand_range = 10f;
						// Life is 20 with a random spread from GetFloatSymmetry(10).
						float life = life_base + m_rand.GetFloatSymmetry(life_rand_range);
						if(save_frame <= life) {
							Ptcl emit = null;

							// Searches from the saved cursor for a slot whose frame is
							// float.MaxValue, the free marker, wrapping from block to block and
							// giving up after 48 checks; a claimed slot raises both its block's
							// use_count and m_active_num.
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

							// This overwrites the cursor set at the claim: after a claim the scan
							// has already moved on to slot 0 of the next block, so the next search
							// starts there.
							m_find_x = find_xi; m_find_y = find_bi;
							// When no slot is free the particle is dropped and the loop moves on
							// to the next one.
							if(emit == null) continue;

							emit.life = life;
							// A negative frame marks a fresh particle; its first UpdateFxParam
							// pass sets frame to this overdue time instead of adding the frame
							// step.
							emit.frame = -save_frame;
							emit.init_pos = gen_pos;

							// fv0 is a per-frame drift computed by remap_rot.GetRotate from (0,
							// 0.05, -0.05), then scaled by lossyScale unless the scale was flagged
							// as one.
							remap_rot.GetRotate(out emit.fv0, 0f, 0.05f, -0.05f);
							if(remap_scl.x != float.MaxValue) {
								emit.fv0.x *= remap_scl.x;
								emit.fv0.y *= remap_scl.y;
								emit.fv0.z *= remap_scl.z;
							}

							var area_scl_x_base = 0.8f;
							var area_scl_y_base = 0.8f;
							// Spawn offsets are spread over x and y with GetFloatSymmetry(0.8),
							// and z is fixed at 0.
							emit.pos.x = m_rand.GetFloatSymmetry(area_scl_x_base);
							emit.pos.y = m_rand.GetFloatSymmetry(area_scl_y_base);
							emit.pos.z = 0f;

							// The outward direction from the centre becomes the speed, which is
							// then turned by random angles from GetFloatSymmetry(30 degrees) on
							// each axis.
							emit.speed = emit.pos;
							emit.speed.Normalize();
							rymUtil.RotateZXY(ref emit.speed, m_rand.GetFloatSymmetry(30f * rymUtil.TO_RAD),
								m_rand.GetFloatSymmetry(30f * rymUtil.TO_RAD),
								m_rand.GetFloatSymmetry(30f * rymUtil.TO_RAD));

							// Bits 16 and 17 of unique later choose the horizontal and vertical UV
							// flips.
							emit.unique = m_rand.GetUIntMax();

							// float.MaxValue in prev_pos.x and move_dir.x means that value has not
							// been recorded yet.
							emit.prev_pos.x = float.MaxValue;
							emit.move_dir.x = float.MaxValue;
						}
					}

					m_emit_frame += 2f;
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
		// GetTRS supplies the plug's position, scale and rotation matrix; is_rot decides whether
		// local offsets are scaled before they are rotated.
		rymMatrix3x3 tffmat; bool is_rot = base.GetTRS(out pos, out rot, out scl, out tffmat, out tmp0, out nrm, out bnrm);

		// Particles age and move only when time advanced; with zero or negative elapsed_frame
		// their frame is kept and the quad is rebuilt from it.
		bool is_cg = (elapsed_frame > 0.0f);

		Vector2 def_uv0 = new Vector2(0.0f, 0.0f);
		Vector2 def_uv1 = new Vector2(1.0f, 1.0f);
		Vector2 uv0 = new Vector2();
		Vector2 uv1 = new Vector2();

		var spr_color = this.m_plug.real_color;
		Color col = new Color();
		{
			m_update_color = true;

			col.r = spr_color.r;
			col.a = spr_color.a;
		}

		Vector3 scl_mag = new Vector3(1.0f, 1.0f, 1.0f);

		var plug_uvs = m_uvs;
		var plug_colors = m_colors;
		foreach(Block block in m_blocks) {
			if(block == null) break;
			if(block.use_count == 0) continue;
			// find counts the live particles still to visit in this block, so the backward scan
			// stops as soon as the last one is handled.
			int find = block.use_count;
			for(int i=block.ptcls.Length; i>0; --i) {
				Ptcl cur = block.ptcls[i-1];
				if(float.MaxValue == cur.frame) continue;

				// Four vertices per slot, so slot 3 of block 1 starts at vertex 64 + 12 = 76.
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

					// An expired particle clears its quad's vertices, frees its slot with
					// float.MaxValue and lowers both counters.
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

					// Speed is applied at one tenth per frame, so a unit speed moves 0.1 per
					// frame.
					elapsed = 0.1f * elapsed;
					cur.pos.x += cur.speed.x * elapsed;
					cur.pos.y += cur.speed.y * elapsed;
					cur.pos.z += cur.speed.z * elapsed;
				} else {
					cyc_elp = cur.frame;
					cur01 = cyc_elp / cur.life;
				}


				//parameter behaviour


				{	//作り方が大幅に異なるので短絡的に処理を隔離する
					//scale
					{
						float scl_base;
						{
							// Width shrinks from 1 to 0.08 over the first quarter of life, then to
							// 0.02; at cur01 0.125, calc is 0.5, giving 1 - 0.92 × 0.5 = 0.54,
							// halved to 0.27.
							if(cur01 < 0.25f) {
								var calc = cur01 * 4f;
								scl_base = 1.0f + (( 0.08f-1.0f)*(calc));
							} else {
								var calc = (cur01 - 0.25f) * (1f/0.75f);
								scl_base = 0.08f + (( 0.02f-0.08f)*(calc));
							}
						}
						scl_mag.x = 0.5f*scl_base;

						{
							// Length follows the same two-stage shape, 1 to 0.8 then to 0.2, also
							// halved.
							if(cur01 < 0.25f) {
								var calc = cur01 * 4f;
								scl_base = 1.0f + (( 0.8f-1.0f)*(calc));
							} else {
								var calc = (cur01 - 0.25f) * (1f/0.75f);
								scl_base = 0.8f + (( 0.2f-0.8f)*(calc));
							}
						}
						scl_mag.y = 0.5f*scl_base;
					}
					//color
					{
						float col_mag;
						{
							var calc = cur01;
							// -t(t-2) equals 1-(1-t)^2, an ease-out: at cur01 0.5 it is 0.75, so
							// green is scaled by 0.502935 - 0.250489 × 0.75 ≈ 0.315; blue falls
							// from 0.753425 to 0 on the same curve.
							calc = -calc * (calc-2f);
							col_mag = 0.502935f + (( 0.252446f-0.502935f)*(calc));
						}
						col.g = spr_color.g * col_mag;

						{
							var calc = cur01;
							calc = -calc * (calc-2f);
							col_mag = 0.753425f + (( 0f-0.753425f)*(calc));
						}
						col.b = spr_color.b * col_mag;
					}
					//UV
					{
						// A clear bit swaps the two coordinates, mirroring the texture on that
						// axis.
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
					var init_fall_mag = cur.frame;
					tmp0.x += init_fall_mag * cur.fv0.x;
					tmp0.y += init_fall_mag * cur.fv0.y;
					tmp0.z += init_fall_mag * cur.fv0.z;
					// Adds drift fv0 times frame, plus a downward pull of 0.002 times
					// frame(frame+1)/2; at frame 10 that is 55 × 0.002 = 0.11 down.
					var plus_fall_mag = init_fall_mag * 0.5f * (init_fall_mag + 1f);
					tmp0.y += plus_fall_mag * -0.002f;

					// The first pass only records the position relative to the plug and writes no
					// vertices, because no direction is known yet.
					if(cur.prev_pos.x == float.MaxValue) {
						cur.prev_pos = tmp0 - pos;
						if(--find == 0) break;
					} else {
						nrm.x = (tmp0.x - pos.x) - cur.prev_pos.x;
						nrm.y = (tmp0.y - pos.y) - cur.prev_pos.y;
						nrm.z = (tmp0.z - pos.z) - cur.prev_pos.z;

						// Moves with squared length at most 0.0001 keep the last direction and do
						// not advance prev_pos, so small steps add up until they pass the
						// threshold; with no direction yet, the quad is left unwritten.
						var fsqr = nrm.x*nrm.x + nrm.y*nrm.y+ nrm.z*nrm.z;
						if(fsqr > 0.0001f) {
							fsqr = 1f/Mathf.Sqrt(fsqr);
							nrm.x *= fsqr;
							nrm.y *= fsqr;
							nrm.z *= fsqr;

							cur.move_dir = nrm;
							cur.prev_pos = tmp0 - pos;
						} else if(cur.move_dir.x != float.MaxValue) {
							nrm = cur.move_dir;
						} else {
							if(--find == 0) break;
							continue;
						}

						// bnrm is the cross product of the travel direction and the vector to the
						// camera, which gives a width axis at right angles to both so the streak
						// faces the viewer; a zero direction falls back to the camera's right
						// vector.
						if(nrm.x == 0f && nrm.y == 0f && nrm.z == 0f) {
							bnrm = rymFXObject._cam_right;
						} else {
							var diff_x = rymFXObject._cam_pos.x - tmp0.x;
							var diff_y = rymFXObject._cam_pos.y - tmp0.y;
							var diff_z = rymFXObject._cam_pos.z - tmp0.z;
							bnrm.x = nrm.y*diff_z - diff_y*nrm.z;
							bnrm.y = nrm.z*diff_x - diff_z*nrm.x;
							bnrm.z = nrm.x*diff_y - diff_x*nrm.y;
							bnrm.Normalize();
						}
						// Vertices are written relative to the plug position, which was added only
						// for the camera and motion tests.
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
		public Vector3 speed;
		public uint unique;
		/// <summary>
		/// float.MaxValue marks a free slot: allocation tests for it and retirement restores it.
		/// </summary>
		public float frame = float.MaxValue;
		public Vector3 prev_pos;
		public Vector3 move_dir;
		public Vector3 fv0;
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
	/// <summary>
	/// Three blocks cover the 48 quads made in Init; UpdateFxParam stops at the first null entry.
	/// </summary>
	private Block[] m_blocks = new Block[3];
}
}
