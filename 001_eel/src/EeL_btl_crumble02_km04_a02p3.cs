/*
 * Animates and draws a burst effect in which up to 16 quad particles appear at random points
 * within ±0.8 of the emitter centre and drift in a loosely upward direction. Each update first
 * calls UpdateEmit, which spawns a burst of 10 particles into free slots every 30 frames while the
 * plug is enabled. It then calls UpdateParticle, which ages, moves, scales and colours every live
 * particle and writes its four vertices. A slot whose frame is float.MaxValue is free, and that
 * value is the only thing that hands a slot between the two steps.
 */
using UnityEngine;
using rhyme;


namespace eel
{
	internal class EeL_btl_crumble02_km04_a02p3 : rymFXParticle2Base
	{
		public	EeL_btl_crumble02_km04_a02p3()
		: base(3)
		{
		}

		private class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot; a negative value is the lag of a particle spawned
			/// partway through a step, and otherwise this is the age in frames.
			/// </summary>
			public	float		frame = float.MaxValue;
			public	Vector3		pos;
			public	Vector3		init_pos;
			public	float		life;
			public	Vector3		speed;
			public	Quaternion	rot;
			public	float		scale_x;
			public	float		scale_y;
			/// <summary>
			/// Random bits; bits 16 and 17 decide whether the texture is mirrored in u and v.
			/// </summary>
			public	uint		unique;
			/// <summary>
			/// w0/w1, w2/w3 and w4/w5 are the start and end values of the per-axis size curve,
			/// eased by ratio squared.
			/// </summary>
			public	float		w0;
			public	float		w1;
			public	float		w2;
			public	float		w3;
			public	float		w4;
			public	float		w5;
		}

		/// <summary>
		/// Sixteen particle slots of four vertices each, starting at vertex idx_top; use_count is
		/// how many slots are live.
		/// </summary>
		private class Block
		{
			public	int		use_count;
			public	int		idx_top;
			public	Ptcl[]	ptcls;

			public	Block(int idx)
			{
				idx_top = idx;
				ptcls = new Ptcl[16];
				for (int i = 0; i < 16; ++i) {
					ptcls[i] = new Ptcl();
				}
			}
		}
		private Block[]	m_blocks = new Block[1];

		public override void Init()
		{
			m_max_ptcl_num = 10;

			Vector2[]	uvs = new Vector2[] {
				new Vector2 { x=0.0f, y=0.0f },
				new Vector2 { x=0.0f, y=0.0f },
				new Vector2 { x=0.0f, y=0.0f },
				new Vector2 { x=0.0f, y=0.0f }
			};

			base.InitMesh(
				16,
				new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color,
				uvs
			);

			for (int i = 0; i < 1; ++i) {
				// Each block owns 64 vertices, so block i starts at vertex i * 64.
				m_blocks[i] = new Block(i * 16 * 4);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			// Emission runs first, so particles spawned in this call get vertices in the same
			// call.
			UpdateEmit(elapsed_frame, m_fx.GetCurFrame(), true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void UpdateEmit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float	emit_elapse_frame = cur_frame - m_plug.start;
			bool	enable = m_plug.IsEnable(cur_frame);

			if (enable && CanEmit()) {
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0.0f) {
					Vector3	emitter_translate = m_plug.transform.position;

					// Several bursts can be due after a long step: with m_emit_frame at 2 and 35
					// elapsed, the first burst has a lag of 33, the second a lag of 3, and the
					// countdown ends at 27.
					while (m_emit_frame <= 0.0f) {
						float	ratio = emit_elapse_frame / m_plug.frame_num;

						int	emit_num = 10;
						float	elase_frame = -m_emit_frame;
						for (; emit_num > 0; --emit_num) {
							float	my_life = 90.0f / 2.0f + m_rand.GetFloatSymmetry(90.0f / 6.0f);
							// A particle whose lag already exceeds its lifetime would be dead on
							// arrival, so it is not spawned.
							if (elase_frame > my_life) {
								continue;
							}

							Ptcl	find_ptcl = null;
							int	find_x = m_find_x;
							int	find_y = m_find_y;
							int	rest = 16;

							// Scans up to 16 slots from the stored cursor for a free one and
							// claims it by bumping both live counters.
							while (rest > 0) {
								Block	block = m_blocks[find_y];
								for (; find_x < 16; ++find_x, --rest) {
									Ptcl	ptcl = block.ptcls[find_x];
									if (ptcl.frame == float.MaxValue) {
										find_ptcl = ptcl;
										++block.use_count;
										++m_active_num;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										rest = 0;
										break;
									}
								}
								find_x = 0;
								if (++find_y >= 1) {
									find_y = 0;
								}
							}

							m_find_x = find_x;
							m_find_y = find_y;

							// With every slot busy the particle is dropped.
							if (find_ptcl == null) {
								continue;
							}

							float	rand;

							find_ptcl.life = my_life;
							// The negative frame carries the lag; UpdateParticle turns it into the
							// first step, so frame -3 becomes age 3 with dt 3.
							find_ptcl.frame = -elase_frame;

							find_ptcl.init_pos = emitter_translate;

							find_ptcl.pos.x = m_rand.GetFloatSymmetry(0.8f);
							find_ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
							find_ptcl.pos.z = 0.0f;

							rand = m_rand.GetFloatSymmetry(Mathf.PI * 2.0f);
							rymUtil.QuaternionZXY(
								out find_ptcl.rot,
								rand,
								0.0f,
								0.0f
							);

							// Starts straight up along y, then tilts around each axis by a random
							// angle taken from ±PI/6.
							find_ptcl.speed.x = 0.0f;
							find_ptcl.speed.y = 1.0f;
							find_ptcl.speed.z = 0.0f;
							rymUtil.RotateZXY(
								ref find_ptcl.speed,
								m_rand.GetFloatSymmetry(Mathf.PI / 6.0f),
								m_rand.GetFloatSymmetry(Mathf.PI / 6.0f),
								m_rand.GetFloatSymmetry(Mathf.PI / 6.0f)
							);

							float	scale_x = 0.75f + m_rand.GetFloatSymmetry(0.75f / 6.0f);
							float	scale_y = 0.75f + m_rand.GetFloatSymmetry(0.75f / 6.0f);
							find_ptcl.scale_x = scale_x;
							find_ptcl.scale_y = scale_y;

							find_ptcl.unique = m_rand.GetUIntMax();

							float	rand_scale = m_rand.GetFloatSymmetry(0.2f);
							// Over its life the quad grows in x and y to 1.2 plus the shared
							// offset, and the unused z curve ends at 1 plus the offset.
							find_ptcl.w0 = 1.0f;
							find_ptcl.w1 = 1.0f + 0.2f + rand_scale;
							find_ptcl.w2 = 1.0f;
							find_ptcl.w3 = 1.0f + 0.2f + rand_scale;
							find_ptcl.w4 = 1.0f;
							find_ptcl.w5 = 1.0f + rand_scale;
						}

						m_emit_frame += 30.0f;
					}
				}
			}

			// Runs even while emission is off, so live particles keep aging and dying.
			UpdateParticle(elapsed_frame);
		}

		private void UpdateParticle(float elapsed_frame)
		{
			Vector3		emit_pos;
			Quaternion	emit_rot;
			Vector3		emit_scale;
			rymMatrix3x3	rot_mtx;
			Vector3		pos;
			Vector3		right;
			Vector3		up;
			bool	valid_trs = GetTRS(
				out emit_pos,
				out emit_rot,
				out emit_scale,
				out rot_mtx,
				out pos,
				out right,
				out up
			);

			// With no elapsed time, particles are neither aged nor moved and only their vertices
			// are rebuilt.
			bool	is_dt = elapsed_frame > 0.0f;

			Vector2	uv0 = new Vector2 { x = 0.0f, y = 0.0f };
			Vector2	uv1 = new Vector2 { x = 1.0f, y = 1.0f };
			Vector2	uv_pos0;
			Vector2	uv_pos1;

			Color	color0 = m_plug.real_color;
			Color	color = new Color();
			m_update_color = true;

			Quaternion	rot;

			Vector3	scale = new Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };

			Vector2[]	uvs = m_uvs;
			Color[]		colors = m_colors;

			foreach (Block block in m_blocks) {
				if (block == null) {
					break;
				}
				if (block.use_count == 0) {
					continue;
				}
				// Local countdown that stops the slot loop once every live particle in the block
				// has been visited.
				int	use_count = block.use_count;
				for (int i = 15; i >= 0; --i) {
					Ptcl	ptcl = block.ptcls[i];
					if (ptcl.frame == float.MaxValue) {
						continue;
					}
					int	idx = block.idx_top + (i << 2);

					float	ratio;
					float	dt;

					if (is_dt) {
						if (ptcl.frame >= 0.0f) {
							dt = elapsed_frame;
							ptcl.frame += dt;
						}
						else {
							dt = -ptcl.frame;
							ptcl.frame = dt;
						}

						// Expired: clears its quad and frees the slot.
						if (ptcl.frame > ptcl.life) {
							ClearVtx(idx);

							ptcl.frame = float.MaxValue;
							--block.use_count;
							--m_active_num;

							if (--use_count == 0) {
								break;
							}

							continue;
						}

						{
							float	f = ptcl.frame;
							ratio = f / ptcl.life;
						}
						{
							// Movement is scaled by 0.01 per frame.
							dt *= 0.01f;

							// x += vx * dt

							ptcl.pos.x += ptcl.speed.x * dt;
							ptcl.pos.y += ptcl.speed.y * dt;
							ptcl.pos.z += ptcl.speed.z * dt;
						}
					}
					else {
						float	f = ptcl.frame;
						ratio = f / ptcl.life;
					}

					rot = ptcl.rot;

					float	scale_x;
					float	scale_y;
					float	scale_z;
					{
						// Ratio 0.5 gives f = 0.25, so with a zero offset scale_x = 1 + 0.2 * 0.25
						// = 1.05.
						float	f = ratio;
						f *= f;
						scale_x = ptcl.w0 + (ptcl.w1 - ptcl.w0) * f;
						scale_y = ptcl.w2 + (ptcl.w3 - ptcl.w2) * f;
						scale_z = ptcl.w4 + (ptcl.w5 - ptcl.w4) * f;
					}

					scale.x = ptcl.scale_x * scale_x;
					scale.y = ptcl.scale_y * scale_y;

					float	r;
					float	g;
					float	b;

					{
						float	f = ratio;
						if (f < 0.25f) {
							f *= 4.0f;

							r = 1.0f;
							g = 1.0f + (0.047632f - 0.544697f) * f;
							b = 1.0f - f;
						}
						else if (f < 0.5f) {
							f = (f - 0.25f) * 4.0f;

							r = 1.0f + (0.063324f - 0.810878f) * f;
							g = 0.502935f + (0.252446f - 0.502935f) * f;
							b = 0.252446f * f;
						}
						else {
							f = (f - 0.5f) * 2.0f;

							r = 0.252446f + (0.0f - 0.252446f) * f;
							g = 0.252446f + (0.0f - 0.252446f) * f;
							b = 0.252446f + (0.0f - 0.252446f) * f;
						}
					}

					color.r = color0.r * r;
					color.g = color0.g * g;
					color.b = color0.b * b;

					float	color_a;
					{
						// Opaque for the first quarter, then alpha falls by the square: ratio
						// 0.625 gives f = 0.5 and alpha 0.75.
						float	f = ratio;
						if (f < 0.25f) {
							f *= 4.0f;
							color_a = 1.0f;
						}
						else {
							f = (f - 0.25f) * (1.0f / 0.75f);
							f = f * f;
							color_a = 1.0f - f;
						}
					}
					color.a = color0.a * color_a;

					// A clear bit swaps the u ends, mirroring the quad.
					if ((ptcl.unique & (1 << 16)) == 0) {
						uv_pos0.x = uv1.x;
						uv_pos1.x = uv0.x;
					}
					else {
						uv_pos0.x = uv0.x;
						uv_pos1.x = uv1.x;
					}

					if ((ptcl.unique & (1 << 17)) == 0) {
						uv_pos0.y = uv1.y;
						uv_pos1.y = uv0.y;
					}
					else {
						uv_pos0.y = uv0.y;
						uv_pos1.y = uv1.y;
					}

					// The local offset is scaled by the emitter scale only when GetTRS succeeds.
					if (valid_trs) {
						pos.x = ptcl.pos.x * emit_scale.x;
						pos.y = ptcl.pos.y * emit_scale.y;
						pos.z = ptcl.pos.z * emit_scale.z;
					}
					else {
						pos = ptcl.pos;
					}

					rot_mtx.GetRotate(out pos, ref pos);
					pos.x += emit_pos.x;
					pos.y += emit_pos.y;
					pos.z += emit_pos.z;

					Rot2VecBB(out right, out up, ref rot);

					// emit_pos is taken off again, so SetVtxPos gets a position relative to the
					// emitter.
					pos.x -= emit_pos.x;
					pos.y -= emit_pos.y;
					pos.z -= emit_pos.z;

					// Quad width and height combine the particle size with the emitter scale.
					float	sx = scale.x * emit_scale.x;
					float	sy = scale.y * emit_scale.y;
					right.x *= sx; right.y *= sx; right.z *= sx;
					up.x *= sy; up.y *= sy; up.z *= sy;

					SetVtxPos(
						idx,
						ref pos, ref right, ref up
					);

					SetVtxUV(uvs, idx, ref uv_pos0, ref uv_pos1);
					SetVtxColor(colors, idx, ref color);

					if (--use_count == 0) {
						break;
					}
				}
			}
		}
	}
}
