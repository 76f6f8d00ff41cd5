/*
 * Uses the same slot pool and update flow as the four-block variant, but with 32 quads in two
 * 16-slot blocks, up to two spawns every two frames and a fixed color tint. Particles start in a
 * tall, thin elliptical patch whose depth bulges at the middle. They slow down over their life,
 * dip to half size and grow back, and fade in then out. Each quad shows the whole texture,
 * possibly mirrored, with no atlas animation.
 */
#pragma warning disable 414
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_crumble01_km02_a04p2 : rymFXParticle2Base
	{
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
		};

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

		private Block[]	m_blocks = new Block[2];

		public EeL_btl_crumble01_km02_a04p2() : base(2) {}

		// 更新用の初期化.
		public override void Init()
		{
			m_max_ptcl_num = 30;

			Vector2[] sub_uvs = new Vector2[4]
			{
				new Vector2(),
				new Vector2(),
				new Vector2(),
				new Vector2()
			};

			Color	color = m_plug.real_color;
			// The same tint is applied again per vertex during rendering, where alpha is also
			// driven by age.
			InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1.0f) * color, sub_uvs);
			for (int i = 0; i < 2; ++i)
			{
				// Block 1 starts at vertex 64, right after block 0's 16 quads of four vertices.
				m_blocks[i] = new Block(i * 16 * 4);
			}
		}

		// Unity進行への更新.
		public override void Update(Camera camera, float elapsed_frame)
		{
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

					while( m_emit_frame <= 0.0f ){
						float		t = real_frame;
						float		tt = t / m_plug.frame_num;

						int loop_count = 2;
						// Overdue time of this batch; particles whose life is shorter than it are
						// skipped.
						float	em_frame = -m_emit_frame;
						for( ; loop_count > 0; --loop_count ){

							float	life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
							if( em_frame > life ){
								continue;
							}

							// 空きを探す.
							Ptcl	p = null;
							int	find_x = m_find_x;
							int	find_y = m_find_y;
							// Same wrap-around search from the stored cursor, here over all 32
							// slots.
							for( int n = 32; n > 0; ){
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
								if( find_y >= 2 ){
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;

							if( p == null ){
								continue;
							}

							p.life = life;
							p.frame = -em_frame;	
							p.init_pos = pos;

							// 位置.
							{
								float sin, cos;
								// The square root of the random radius is scaled to 0.1 on x and
								// 0.75 on y, giving a tall, thin patch.
								rymSinCos.Get(m_rand.GetFloat(Mathf.PI), out sin, out cos);
								float	unit = m_rand.GetFloat();
								unit = rymUtil.FastSqrt(unit);

								p.pos.x = 0.1f * unit * sin;
								p.pos.y = 0.75f * unit * cos;

								// Depth: the radius turned into a quarter-circle angle gives rv,
								// which is 1 at the centre and 0 at the rim. A random factor whose
								// size is pushed toward 1 by 1 - u^2 then sets the sign and size.
								// For example, radius 0.5 gives angle pi/4, rv of about 0.707 and
								// z up to about +/-1.68.
								unit *= Mathf.PI/2.0f;
								float	rh, rv;
								rymSinCos.Get(unit, out rh, out rv);

								unit = m_rand.GetFloatSymmetry();
								if( unit >= 0.0f ){
									unit = 1.0f - (unit * unit);
								}else{
									unit = -1.0f + (unit * unit);
								}
								p.pos.z = (1.0f * 2.0f) * unit * rymUtil.FastSqrt(rv);
							}

							// 回転.
							{
								float	rz = Mathf.PI/2.0f + m_rand.GetFloatSymmetry(Mathf.PI * 3.0f/2.0f);
								rymUtil.QuaternionZXY(out p.rot, rz, 0.0f, 0.0f);
							}

							{
								p.speed = p.pos;
								p.speed.Normalize();

								rymUtil.RotateZXY(
									ref p.speed,
									m_rand.GetFloatSymmetry(Mathf.PI / 6.0f),
									m_rand.GetFloatSymmetry(Mathf.PI / 6.0f),
									m_rand.GetFloatSymmetry(Mathf.PI / 6.0f));
							}
	
							// One random offset is used on both axes, so the quad keeps its
							// aspect.
							float	size = m_rand.GetFloatSymmetry(0.25f);
							float	size_x = 1.0f +	size;
							float	size_y = 1.0f +	size;
							p.scale_x = size_x;
							p.scale_y = size_y;
							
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
			bool tes = GetTRS(out mvt, out mrot, out mscl, out mat, out pos_mvdr, out pos_nr_l, out pos_nr_t);

			bool is_forward = (elapsed_frame > 0.0f);

			Vector2			zero = new Vector2(0.0f, 0.0f);
			Vector2			one = new Vector2(1.0f, 1.0f);
			Vector2			minute = new Vector2(), minute2 = new Vector2();
			Color			col0 = m_plug.real_color;
			Color			col = new Color();
			// Forcing m_update_color makes need_vtx_col true, so every live quad gets the
			// age-faded color written.
			m_update_color = true;
			col.r = col0.r * 0.502935f;
			col.g = col0.g * 0.502935f;
			col.b = col0.b * 0.491194f;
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
							// First update after spawn: the overdue time becomes both the age and
							// this step's movement.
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

						{
							float	f2;
							float	fr = frame_rate;
							// Ease-out: f2 = rate*(2-rate) rises to 1, so the step of 0.04*(1-f2)
							// per frame falls from 0.04 to 0. At half life, f2 is 0.75 and the
							// step is 0.01.
							f2 = -fr * (fr - 2.0f);
							f2 = elap * (0.04f + -0.04f * f2);

							p.pos.x += p.speed.x * f2;
							p.pos.y += p.speed.y * f2;
							p.pos.z += p.speed.z * f2;
						}
					}else{
						float	f = p.frame;
						frame_rate = f / p.life;
					}

					tmp_rot = p.rot;

					{
						float	scale_x, scale_y;
						{
							float	fr = frame_rate;
							// Size drops linearly from 1 to 0.5 over the first tenth of life and
							// grows back to 1 by death; at rate 0.55 the factor is 0.75.
							if( fr < 0.1f ){
								fr *= 10.0f;
								scale_x = 1.0f + (-0.5f) * fr;
								scale_y = 1.0f + (-0.5f) * fr;
							}else{
								fr = (fr - 0.1f) * (1.0f/0.9f);
								scale_x = 0.5f + (0.5f) * fr;
								scale_y = 0.5f + (0.5f) * fr;
							}
						}

						in_scale.x = p.scale_x * scale_x;
						in_scale.y = p.scale_y * scale_y;

						{
							float	fr = frame_rate;
							float	fr2;
							// Alpha rises from 0 to 1 over the first fifth of life and falls back
							// to 0 by death; at rate 0.6 it is 0.5 times the plug's alpha.
							if( fr < 0.2f ){
								fr *= 5.0f;
								fr2 = fr;
							}else{
								fr = (fr - 0.2f) * (1.0f/0.8f);
								fr2 = 1.0f - fr;
							}
							col.a = col0.a * fr2;
						}
					}

					// Bits 16 and 17 of unique mirror the full 0..1 UV range horizontally and
					// vertically.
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

					Vector3	mpos;
					if (tes) {
						mpos.x = p.pos.x * mscl.x;
						mpos.y = p.pos.y * mscl.y;
						mpos.z = p.pos.z * mscl.z;
					} else {
						mpos = p.pos;
					}
					mat.GetRotate(out mpos, ref mpos);
					mpos.x += mvt.x;
					mpos.y += mvt.y;
					mpos.z += mvt.z;

					Vector3	sea0;
					Vector3	sea1;
					Rot2VecBB(out sea0, out sea1, ref tmp_rot);

					// Removes the translation added above, so the vertex carries only the rotated,
					// scaled offset.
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
					} else {
						SetVtxAlpha(cols, idx, ref col);
					}

					// Counts this live slot; once all of the block's live slots are done, the rest
					// are not visited.
					--loop_count;
					if( loop_count <= 0 ){
						break;
					}
				}
			}
		}
	}
}
