/*
 * Animates and draws a shower of small flipbook quad particles spread over 64 slots in four
 * blocks. UpdateEmit spawns 4 particles every 2 frames while the plug is enabled. Each particle
 * starts at a random point within ±0.8 of the centre and moves outward from it. When particles
 * spawn, the emitter's current rotation and scale are baked into two drift vectors. UpdateParticle
 * then ages each live particle, adds the drift and an accumulating pull, shrinks the quad, and
 * steps it through a 4x4 texture atlas. A slot whose frame is float.MaxValue is free.
 */
using UnityEngine;
using rhyme;


namespace eel
{
	internal class EeL_btl_crumble02_km04_a02p4 : rymFXParticle2Base
	{
		public	EeL_btl_crumble02_km04_a02p4()
		: base(4)
		{
		}

		private class Ptcl
		{
			public	float		frame = float.MaxValue;
			public	Vector3		pos;
			public	Vector3		init_pos;
			public	float		life;
			public	Vector3		speed;
			public	Quaternion	rot;
			public	float		scale_x;
			public	float		scale_y;
			public	uint		unique;
			/// <summary>
			/// fv0 is a constant drift per frame and fv1 an added pull that grows each frame, both
			/// already in world orientation.
			/// </summary>
			public	Vector3		fv0;
			public	Vector3		fv1;
		}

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
		/// <summary>
		/// Four blocks of 16 give 64 slots and 256 vertices.
		/// </summary>
		private Block[]	m_blocks = new Block[4];

		/// <summary>
		/// Corners of a 4x4 atlas, each cell 0.25 wide, read row by row from the top row down.
		/// </summary>
		private static Vector2[]	ms_uvs = new Vector2[] {
			new Vector2 { x=0.00f, y=0.75f },
			new Vector2 { x=0.25f, y=0.75f },
			new Vector2 { x=0.50f, y=0.75f },
			new Vector2 { x=0.75f, y=0.75f },
			new Vector2 { x=0.00f, y=0.50f },
			new Vector2 { x=0.25f, y=0.50f },
			new Vector2 { x=0.50f, y=0.50f },
			new Vector2 { x=0.75f, y=0.50f },
			new Vector2 { x=0.00f, y=0.25f },
			new Vector2 { x=0.25f, y=0.25f },
			new Vector2 { x=0.50f, y=0.25f },
			new Vector2 { x=0.75f, y=0.25f },
			new Vector2 { x=0.00f, y=0.00f },
			new Vector2 { x=0.25f, y=0.00f },
			new Vector2 { x=0.50f, y=0.00f },
			new Vector2 { x=0.75f, y=0.00f }
		};

		public override void Init()
		{
			m_max_ptcl_num = 60;

			Vector2[]	uvs = new Vector2[] {
				new Vector2 { x=0.0f, y=0.0f },
				new Vector2 { x=0.0f, y=0.0f },
				new Vector2 { x=0.0f, y=0.0f },
				new Vector2 { x=0.0f, y=0.0f }
			};

			// Sized for all 64 slots across the four blocks.
			base.InitMesh(
				16 * 4,
				new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color,
				uvs
			);

			for (int i = 0; i < 4; ++i) {
				// Blocks start at vertices 0, 64, 128 and 192.
				m_blocks[i] = new Block(i * 16 * 4);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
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
					Quaternion	emitter_rotation = m_plug.transform.rotation;

					rymMatrix3x3	mat = new rymMatrix3x3();
					// The emitter rotation is read once per update and shared by every particle
					// spawned in it.
					mat.FromQuaternion(ref emitter_rotation);

					Vector3	emitter_scale = m_plug.transform.lossyScale;
					// A scale within 0.000001 of 1 on every axis is flagged by setting x to
					// float.MaxValue, which skips the per-particle scale multiply below.
					if (Mathf.Abs(1.0f - emitter_scale.x) < 0.000001f &&
						Mathf.Abs(1.0f - emitter_scale.y) < 0.000001f &&
						Mathf.Abs(1.0f - emitter_scale.z) < 0.000001f
					) {
						emitter_scale.x = float.MaxValue;
					}

					while (m_emit_frame <= 0.0f) {
						float	ratio = emit_elapse_frame / m_plug.frame_num;

						// Four particles per burst; bursts repeat every 2 frames and are caught up
						// for long steps as in the countdown below.
						int	emit_num = 4;
						float	elase_frame = -m_emit_frame;
						for (; emit_num > 0; --emit_num) {
							float	my_life = 90.0f / 2.0f + m_rand.GetFloatSymmetry(90.0f / 6.0f);
							if (elase_frame > my_life) {
								continue;
							}

							Ptcl	find_ptcl = null;
							int	find_x = m_find_x;
							int	find_y = m_find_y;
							// The scan covers all 64 slots, wrapping from block 3 back to block 0.
							int	rest = 64;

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
								if (++find_y >= 4) {
									find_y = 0;
								}
							}

							m_find_x = find_x;
							m_find_y = find_y;

							if (find_ptcl == null) {
								continue;
							}

							float	rand;

							find_ptcl.life = my_life;
							find_ptcl.frame = -elase_frame;

							find_ptcl.init_pos = emitter_translate;

							// The drift (0, 0.04, -0.04) and the pull (0, -0.002, 0) are rotated
							// into emitter orientation and then scaled.
							mat.GetRotate(out find_ptcl.fv0, 0.0f, 0.04f, -0.04f);
							if (emitter_scale.x != float.MaxValue) {
								find_ptcl.fv0.x *= emitter_scale.x;
								find_ptcl.fv0.y *= emitter_scale.y;
								find_ptcl.fv0.z *= emitter_scale.z;
							}

							mat.GetRotate(out find_ptcl.fv1, 0.0f, -0.002f, 0.0f);
							if (emitter_scale.x != float.MaxValue) {
								find_ptcl.fv1.x *= emitter_scale.x;
								find_ptcl.fv1.y *= emitter_scale.y;
								find_ptcl.fv1.z *= emitter_scale.z;
							}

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

							// Moves outward from the centre along its own offset; a zero offset
							// normalizes to a zero vector.
							find_ptcl.speed = find_ptcl.pos;
							find_ptcl.speed.Normalize();

							rymUtil.RotateZXY(
								ref find_ptcl.speed,
								m_rand.GetFloatSymmetry(Mathf.PI / 6.0f),
								m_rand.GetFloatSymmetry(Mathf.PI / 6.0f),
								m_rand.GetFloatSymmetry(Mathf.PI / 6.0f)
							);

							// Base size 0.2 with a random offset of up to ±0.125.
							float	scale_x = 0.2f + m_rand.GetFloatSymmetry(0.125f);
							float	scale_y = 0.2f + m_rand.GetFloatSymmetry(0.125f);
							find_ptcl.scale_x = scale_x;
							find_ptcl.scale_y = scale_y;

							find_ptcl.unique = m_rand.GetUIntMax();
						}

						m_emit_frame += 2.0f;
					}
				}
			}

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

			bool	is_dt = elapsed_frame > 0.0f;

			Vector2	uv0 = new Vector2 { x = 0.0f, y = 0.0f };
			Vector2	uv1 = new Vector2 { x = 1.0f, y = 1.0f };
			Vector2	uv_pos0;
			Vector2	uv_pos1;

			Color	color0 = new Color {
				r = m_plug.real_color.r,
				g = m_plug.real_color.g,
				b = m_plug.real_color.b,
				a = m_plug.real_color.a
			};
			// Vertex colours are written only when the plug or this effect flags a colour change.
			bool	update_color = m_plug.update_color || m_update_color;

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
				int	use_count = block.use_count;
				for (int i = 15; i >= 0; --i) {
					Ptcl	ptcl = block.ptcls[i];
					if (ptcl.frame == float.MaxValue) {
						continue;
					}

					int	idx = block.idx_top + (i << 2);

					float	ratio;
					float	sec;

					if (is_dt) {
						if (ptcl.frame >= 0.0f) {
							sec = elapsed_frame;
							ptcl.frame += sec;
						}
						else {
							sec = -ptcl.frame;
							ptcl.frame = sec;
						}

						if (ptcl.frame > ptcl.life) {
							this.ClearVtx(idx);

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
							// Movement is scaled by 0.04 per frame.
							sec *= 0.04f;

							// x += vx * dt

							ptcl.pos.x += ptcl.speed.x * sec;
							ptcl.pos.y += ptcl.speed.y * sec;
							ptcl.pos.z += ptcl.speed.z * sec;
						}
					}
					else {
						float	f = ptcl.frame;
						ratio = f / ptcl.life;
					}

					rot = ptcl.rot;

					float	sx;
					float	sy;
					{
						float	f = ratio;
						f *= f;
						// The size falls from 1 to 0.2 by ratio squared; at ratio 0.5 it is 1 -
						// 0.8 * 0.25 = 0.8.
						sx = 1.0f + (0.2f - 1.0f) * f;
						sy = 1.0f + (0.2f - 1.0f) * f;
					}

					scale.x = ptcl.scale_x * sx;
					scale.y = ptcl.scale_y * sy;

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

					{
						// One full cycle through the atlas takes 16 frames: frame 20 gives d =
						// 1.25, wrapped to 0.25, so no = 3 and the cell is (0.75, 0.75).
						float	d = ptcl.frame * 0.0625f;
						if (d > 1.0f) {
							d %= 1.0f;
						}
						uint	no = (uint)(15.999f * d);

						// When mirrored, u starts at 1 and drops by (1 - cell.x) - 0.25, so cell.x
						// = 0.5 gives u0 = 0.75 and u1 = 0.5, the same cell with its ends swapped.
						if ((ptcl.unique & (1 << 16)) == 0) {
							uv_pos0.x -= ((1.0f - ms_uvs[no].x) - 0.25f);
							uv_pos1.x = uv_pos0.x + -0.25f;
						}
						else {
							uv_pos0.x += ms_uvs[no].x;
							uv_pos1.x = uv_pos0.x + 0.25f;
						}

						if ((ptcl.unique & (1 << 17)) == 0) {
							uv_pos0.y -= ((1.0f - ms_uvs[no].y) - 0.25f);
							uv_pos1.y = uv_pos0.y + -0.25f;
						}
						else {
							uv_pos0.y += ms_uvs[no].y;
							uv_pos1.y = uv_pos0.y + 0.25f;
						}
					}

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

					{
						float	ef;
						float	sec_pow2_hf;

						// x += vx * s + 0.5 * a * s ^ 2

						ef = ptcl.frame;
						// Age times the drift plus age*(age+1)/2 times the pull, which is the pull
						// added up over frames 1 to age; age 10 adds 55 * fv1.
						pos.x += ef * ptcl.fv0.x;
						pos.y += ef * ptcl.fv0.y;
						pos.z += ef * ptcl.fv0.z;

						ef = ptcl.frame;
						sec_pow2_hf = (ef * 0.5f) * (ef + 1.0f);
						pos.x += sec_pow2_hf * ptcl.fv1.x;
						pos.y += sec_pow2_hf * ptcl.fv1.y;
						pos.z += sec_pow2_hf * ptcl.fv1.z;
					}

					Rot2VecBB(out right, out up, ref rot);

					// The emitter position is removed again, so SetVtxPos gets an offset relative
					// to the emitter.
					pos.x -= emit_pos.x;
					pos.y -= emit_pos.y;
					pos.z -= emit_pos.z;

					// Quad width and height combine the particle size with the emitter scale.
					float	w = scale.x * emit_scale.x;
					float	h = scale.y * emit_scale.y;
					right.x *= w; right.y *= w; right.z *= w;
					up.x *= h; up.y *= h; up.z *= h;

					SetVtxPos(
						idx,
						ref pos, ref right, ref up
					);

					SetVtxUV(uvs, idx, ref uv_pos0, ref uv_pos1);
					if (update_color) {
						SetVtxColor(colors, idx, ref color0);
					}

					// Stops once every live particle in the block has been visited.
					if (--use_count == 0) {
						break;
					}
				}
			}
		}
	}
}
