/*
 * Runs a 64-quad particle burst. While the plug is enabled and emission is allowed, a countdown
 * spawns batches of up to four particles every two frames into free slots of four 16-slot blocks.
 * Every live slot is then aged, moved and written to its quad. A slot is free when its frame is
 * float.MaxValue, and each block's use_count and the shared m_active_num are raised and lowered
 * together on spawn and expiry. Particles move outward from a random XY point, add an
 * emitter-oriented velocity and acceleration, shrink with age and step through a 4x4 texture
 * atlas.
 */
#pragma warning disable 414
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_crumble01_km02_a04p1 : rymFXParticle2Base
	{
		/// <summary>
		/// Per-slot state. frame is the age in frames, negative while a new spawn still has to
		/// catch up, and float.MaxValue marks the slot as free.
		/// </summary>
		private class Ptcl
		{
			public float		frame = float.MaxValue;
			public Vector3		pos;
			public Vector3		init_pos;
			public float		life;
			public Vector3		speed;
			public Quaternion	rot;
			public float		scale_x, scale_y;
			public uint			unique;

			/// <summary>
			/// A per-frame velocity and a per-frame acceleration, rotated into the emitter's
			/// orientation at spawn and scaled by its lossy scale unless that scale is about one.
			/// </summary>
			public Vector3		fv0;
			public Vector3		fv1;
		};

		/// <summary>
		/// Sixteen slots sharing one run of 64 vertices that starts at idx_top, four vertices per
		/// quad; use_count lets rendering skip empty blocks and stop early.
		/// </summary>
		private class Block
		{
			public Ptcl[]		ptcls = new Ptcl[16];
			public int			use_count;
			public int			idx_top;

			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; ++i)
				{
					ptcls[i] = new Ptcl();
				}
			}
		};

		private Block[]	m_blocks = new Block[4];

		public EeL_btl_crumble01_km02_a04p1() : base(1) {}

		/// <summary>
		/// Bottom-left corners of the sixteen 0.25-wide cells of a 4x4 atlas, row by row from the
		/// top row down.
		/// </summary>
		private static Vector2[]	ms_uvs =
		{
			new Vector2(0.0f, 0.75f),
			new Vector2(0.25f, 0.75f),
			new Vector2(0.5f, 0.75f),
			new Vector2(0.75f, 0.75f),
			new Vector2(0.0f, 0.5f),
			new Vector2(0.25f, 0.5f),
			new Vector2(0.5f, 0.5f),
			new Vector2(0.75f, 0.5f),
			new Vector2(0.0f, 0.25f),
			new Vector2(0.25f, 0.25f),
			new Vector2(0.5f, 0.25f),
			new Vector2(0.75f, 0.25f),
			new Vector2(0.0f, 0.0f),
			new Vector2(0.25f, 0.0f),
			new Vector2(0.5f, 0.0f),
			new Vector2(0.75f, 0.0f),
		};

		// 更新用の初期化.
		public override void Init()
		{
			m_max_ptcl_num = 60;

			Vector2[] sub_uvs = new Vector2[4]
			{
				new Vector2(),
				new Vector2(),
				new Vector2(),
				new Vector2()
			};

			// One quad per slot, 64 in all, which is why block i starts at vertex i*64.
			InitMesh(64, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, sub_uvs);
			for (int i = 0; i < 4; ++i)
			{
				m_blocks[i] = new Block(i * 16 * 4);
			}
		}

		// Unity進行への更新.
		public override void Update(Camera camera, float elapsed_frame)
		{
			// Simulation and vertex writes come first, so the arrays pushed to the mesh below
			// already hold this update's state.
			_UpdateRender(elapsed_frame, m_fx.GetCurFrame(), true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void _UpdateRender(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float real_frame = cur_frame - m_plug.start;

			bool enable = m_plug.IsEnable(cur_frame);

			// 再生.
			if (enable && CanEmit())
			{
				// 再生模式.
				m_emit_frame -= elapsed_frame;

				// エミット可能数が低下したら.
				if (m_emit_frame <= 0.0f)
				{
					Vector3 pos = m_plug.transform.position;
					Quaternion rot = m_plug.transform.rotation;

					#pragma warning disable 219
					rymMatrix3x3	mat = new rymMatrix3x3();
					mat.FromQuaternion(ref rot);

					Vector3 ls = m_plug.transform.lossyScale;
					// A scale of about 1 on every axis is marked by setting ls.x to
					// float.MaxValue, which tells the spawn code below to skip scaling fv0 and
					// fv1.
					if( Mathf.Abs(1.0f - ls.x) < 1e-6f && Mathf.Abs(1.0f - ls.y) < 1e-6f && Mathf.Abs(1.0f - ls.z) < 1e-6f ){
						ls.x = float.MaxValue;
					}
					#pragma warning restore 219

					// Each batch adds 2 to m_emit_frame, so a long step emits several batches in
					// one call.
					while( m_emit_frame <= 0.0f ){
						float		t = real_frame;
						float		tt = t / m_plug.frame_num;

						int loop_count = 4;
						// em_frame is how far overdue this batch is; a particle with a shorter
						// life would already be dead, so it is skipped but still uses one of the
						// four attempts.
						float	em_frame = -m_emit_frame;
						for( ; loop_count > 0; --loop_count ){

							float	life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
							if( em_frame > life ){
								continue;
							}

							// 空きを探す.
							Ptcl	p = null;
							// Searches from the stored cursor to the end of each block, wrapping
							// from block 3 to 0 and giving up after 64 slots; if no slot is free,
							// p stays null and the particle is dropped.
							int	find_x = m_find_x;
							int	find_y = m_find_y;
							for( int n = 64; n > 0; ){
								Block	b = m_blocks[find_y];
								for(  ; find_x < 16; ++find_x, --n ){
									if( b.ptcls[find_x].frame == float.MaxValue ){
										p = b.ptcls[find_x];
										b.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										n = 0;
										break;
									}
								}
								find_x = 0;
								++find_y;
								if( find_y >= 4 ){
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;

							if( p == null ){
								continue;
							}

							p.life = life;
							// Storing the overdue time as a negative frame lets the render pass
							// advance the particle by exactly that amount on its first update.
							p.frame = -em_frame;	
							p.init_pos = pos;

							#pragma warning disable 219

							mat.GetRotate(out p.fv0, 0.0f, 0.04f, -0.04f);
							if (ls.x != float.MaxValue) {
								p.fv0.x *= ls.x;
								p.fv0.y *= ls.y;
								p.fv0.z *= ls.z;
							}

							mat.GetRotate(out p.fv1, 0.0f, -0.002f, 0.0f);
							if (ls.x != float.MaxValue) {
								p.fv1.x *= ls.x;
								p.fv1.y *= ls.y;
								p.fv1.z *= ls.z;
							}
							#pragma warning restore 219

							// The direction from the centre to this start point, tilted about
							// every axis, becomes the unit outward speed.
							p.pos.x = m_rand.GetFloatSymmetry(0.8f);
							p.pos.y = m_rand.GetFloatSymmetry(0.8f);
							p.pos.z = 0.0f;
							float	rz = m_rand.GetFloatSymmetry(Mathf.PI * 2.0f);
							rymUtil.QuaternionZXY(out p.rot, rz, 0.0f, 0.0f);
							
							p.speed = p.pos;
							p.speed.Normalize();

							rymUtil.RotateZXY(
								ref p.speed,
								m_rand.GetFloatSymmetry(Mathf.PI / 6.0f),
								m_rand.GetFloatSymmetry(Mathf.PI / 6.0f),
								m_rand.GetFloatSymmetry(Mathf.PI / 6.0f));
	
							float	size_x = 0.2f +	m_rand.GetFloatSymmetry(0.125f);
							float	size_y = 0.2f +	m_rand.GetFloatSymmetry(0.125f);
							p.scale_x = size_x;
							p.scale_y = size_y;
							
							// Bits 16 and 17 of this value choose the horizontal and vertical UV
							// flips.
							p.unique = m_rand.GetUIntMax();
						}
						
						// 次を補充する.
						m_emit_frame += 2.0f;
						
					}
				}
			}
			
			_UpdateRenderPtcl(elapsed_frame);
		}

		private void _UpdateRenderPtcl(float elapsed_frame)
		{
			Vector3			mvt, mscl, pos_mvdr, pos_nr_l, pos_nr_t;
			Quaternion		mrot;
			rymMatrix3x3	mat;
			// tes decides whether offsets are multiplied by the emitter scale mscl before being
			// rotated by mat.
			bool tes = GetTRS(out mvt, out mrot, out mscl, out mat, out pos_mvdr, out pos_nr_l, out pos_nr_t);

			// A zero or negative step leaves ages alone and expires nothing; it only rebuilds the
			// quads from the stored state.
			bool is_forward = (elapsed_frame > 0.0f);

			Vector2			zero = new Vector2(0.0f, 0.0f);
			Vector2			one = new Vector2(1.0f, 1.0f);
			Vector2			minute = new Vector2(), minute2 = new Vector2();
			Color			col = new Color(m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a);
			bool			need_vtx_col = (m_plug.update_color || m_update_color);
			Quaternion		tmp_rot = new Quaternion();
			Vector3			in_scale = new Vector3(1.0f, 1.0f, 1.0f);

			Vector2[]		uvs = m_uvs; 
			Color[]			cols = m_colors;
			foreach (Block b in m_blocks) {
				if (b == null) {
					break;
				}
				if (b.use_count <= 0) {
					continue;
				}
				int		loop_count = b.use_count;
				// loop_count starts at use_count, so the walk ends once every live slot in the
				// block has been handled.
				for( int n = 15; n >= 0; --n ){
					Ptcl	p = b.ptcls[n];
					if( p.frame == float.MaxValue ){
						continue;
					}

					int idx = b.idx_top + (n << 2);

					float	frame_rate = 0.0f;
					float	elap;
					if( is_forward ){
						if( p.frame >= 0.0f ){
							elap = elapsed_frame;
							p.frame += elapsed_frame;
						}else{
							// First update after spawn: the negative frame becomes the age, and
							// the same amount is used as this step's movement.
							elap = -p.frame;
							p.frame = elap;
						}

						if( p.frame > p.life ){
							
							ClearVtx(idx);
							
							p.frame = float.MaxValue;
							b.use_count--;
							m_active_num--;

							--loop_count;
							if( loop_count <= 0 ){
								break;
							}
							continue;
						}

						float	f = p.frame;
						frame_rate = f / p.life;

						// Outward motion is 0.04 units per frame along the unit speed.
						elap *= 0.04f;

						p.pos.x += p.speed.x * elap;
						p.pos.y += p.speed.y * elap;
						p.pos.z += p.speed.z * elap;
					}else{
						float	f = p.frame;
						frame_rate = f / p.life;
					}

					tmp_rot = p.rot;

					float	fr, fr2;
					{
						fr = frame_rate;
						// Size factor 1 - 0.8*rate^2 on both axes: 1 at birth, 0.8 at half life,
						// 0.2 at death.
						fr2 = -0.8f * (fr * fr);
						fr = 1.0f + fr2;
						fr2 = 1.0f + fr2;
					}

					in_scale.x = p.scale_x * fr;
					in_scale.y = p.scale_y * fr2;

					if( (p.unique & (1 << 16)) == 0 ){
					// そのまま.
						minute.x = one.x;
						minute2.x = zero.x;
					}else{
					// 左右反転.
						minute.x = zero.x;
						minute2.x = one.x;
					}
					if( (p.unique & (1 << 17)) == 0 ){
					// そのまま.
						minute.y = one.y;
						minute2.y = zero.y;
					}else{
					// 上下反転.
						minute.y = zero.y;
						minute2.y = one.y;
					}

					#pragma warning disable 219
					// Moves one atlas cell per frame and wraps every 16 frames. Frame 8 gives 0.5
					// and cell 7, and frame 40 gives 2.5, which wraps to 0.5. The 15.999 factor
					// keeps 1.0 on cell 15.
					float	f_idx = p.frame * 0.0625f;
					#pragma warning restore 219
					if( f_idx > 1.0f ){
						f_idx %= 1.0f;
					}
					uint	idx_16 = (uint)((16 - 0.001f) * f_idx);

					// Turns the cell corner into that cell's u/v span, reversed when flipped. For
					// cell 7 at (0.75, 0.5), the unflipped u runs from 1.0 to 0.75 and v from 0.75
					// to 0.5.
					if( (p.unique & (1 << 16)) == 0 ){
					// そのまま.
						minute.x -= (1.0f - ms_uvs[idx_16].x) - 0.25f;
						minute2.x = (minute.x - 0.25f);
					}else{
					// 左右反転.
						minute.x += ms_uvs[idx_16].x;
						minute2.x = (minute.x + 0.25f);
					}
					if( (p.unique & (1 << 17)) == 0 ){
					// そのまま.
						minute.y -= (1.0f - ms_uvs[idx_16].y) - 0.25f;
						minute2.y = (minute.y - 0.25f);
					}else{
					// 上下反転.
						minute.y += ms_uvs[idx_16].y;
						minute2.y = (minute.y + 0.25f);
					}

					Vector3	mpos;
					if (tes) {
						mpos.x = p.pos.x * mscl.x;
						mpos.y = p.pos.y * mscl.y;
						mpos.z = p.pos.z * mscl.z;
					} else {
						mpos = p.pos;
					}
					// mvt is added here and taken away again below, so the vertex keeps only the
					// rotated, scaled offset plus the drift terms.
					mat.GetRotate(out mpos, ref mpos);
					mpos.x += mvt.x;
					mpos.y += mvt.y;
					mpos.z += mvt.z;

					if( true ){
						Vector3	fv;

						fv.x = p.fv0.x;
						fv.y = p.fv0.y;
						fv.z = p.fv0.z;
						{
							float f = p.frame;
							mpos.x += f * fv.x;
							mpos.y += f * fv.y;
							mpos.z += f * fv.z;
						}

						fv.x = p.fv1.x;
						fv.y = p.fv1.y;
						fv.z = p.fv1.z;
						{
							float	f = p.frame;
							// Closed form of adding fv1 into the velocity every frame (1+2+...+f).
							// For example, f = 10 gives 55 times fv1, which is -0.11 on y before
							// scaling.
							float	v = f * 0.5f * (f + 1.0f);
							mpos.x += v * fv.x;
							mpos.y += v * fv.y;
							mpos.z += v * fv.z;
						}
					}

					Vector3	sea0;
					Vector3	sea1;
					// The quad's two edge vectors come from the particle's own rotation and are
					// stretched by its size and the emitter scale.
					Rot2VecBB(out sea0, out sea1, ref tmp_rot);

					mpos.x -= mvt.x;
					mpos.y -= mvt.y;
					mpos.z -= mvt.z;

					{
						float	sca_x = in_scale.x * mscl.x;
						float	sca_y = in_scale.y * mscl.y;
						sea0.x *= sca_x;
						sea0.y *= sca_x;
						sea0.z *= sca_x;
						sea1.x *= sca_y;
						sea1.y *= sca_y;
						sea1.z *= sca_y;
					}

					SetVtxPos(idx, ref mpos, ref sea0, ref sea1);

					SetVtxUV(uvs, idx, ref minute, ref minute2);

					if (need_vtx_col) {
						SetVtxColor(cols, idx, ref col);
					}

					--loop_count;
					if( loop_count <= 0 ){
						break;
					}
				}
			}
		}
	}
}
