//
// EeL_btl_range_atkup_01p3.cs
//
using UnityEngine;

namespace eel
{
	//--------------------------------------------------------------------
	// EeL_btl_range_atkup_01p3
	//--------------------------------------------------------------------
	class EeL_btl_range_atkup_01p3 : rhyme.rymFXParticle2Base
	{
		Block[] m_blocks = new Block[1];

		//==============================================================================
		class Ptcl
		{
			public Vector3					pos;
			public Vector3					init_pos;
			public Vector3					speed;
			public float					scale_x;
			public float					scale_y;
			public float					frame = float.MaxValue;
			public uint						unique;
			public Vector3					fv0;
			public float					w0;
		}

		//==============================================================================
		class Block
		{
			public int						use_count;
			public Ptcl[]					ptcls;
			public int						idx_top;

			public Block(int idx)
			{
				idx_top = idx;
				ptcls = new Ptcl[16];
				for(int i=0; i<16; i++) {
					ptcls[i] = new Ptcl();
				}
			}
		}

		//==============================================================================
		public EeL_btl_range_atkup_01p3()
				: base(3)
		{
		}

		//------------------------------------------------------------------------------
		public override void		Init()
		{
			// Sixteen, the same as the slot count of the one block.
			m_max_ptcl_num = 16u;

			{
				// Placeholder UVs; Calc writes each live particle's UVs on every update through
				// SetVtxUV.
				Vector2[] uvs = new Vector2[4] {new Vector2(), new Vector2(), new Vector2(), new Vector2()};
				InitMesh(16, Color.white * m_plug.real_color, uvs);
			}

			for(int i=0; i<1; i++) {
				// Block i starts at vertex i * 64, since 16 slots of four vertices fill 64; the
				// single block starts at vertex 0.
				m_blocks[i] = new Block(i * 64);
			}
		}

		//------------------------------------------------------------------------------
		public override void		Update(Camera camera, float elapsed_frame)
		{
			float		cur_frame = m_fx.GetCurFrame();

			// Emit ends by running Calc, so by the next line the vertex and UV arrays hold this
			// update's quads.
			Emit(elapsed_frame, cur_frame, true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		
		//------------------------------------------------------------------------------
		void		Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float		emit_frame = cur_frame - m_plug.start;
			bool		enable = m_plug.IsEnable(cur_frame);

			// m_emit_frame is the time until the next emission; it falls by elapsed_frame, and
			// each whole frame of debt yields one particle.
			if(enable && CanEmit()) {
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0.0f) {
					Vector3			eff_pos = m_plug.transform.position;

					Quaternion		quat = m_plug.transform.rotation;
					rhyme.rymMatrix3x3		rot = new rhyme.rymMatrix3x3();
					rot.FromQuaternion(ref quat);
					Vector3			emit_scale = m_plug.transform.lossyScale;
					// When the lossy scale is 1 on every axis within 1e-6, x is set to
					// float.MaxValue as a flag so that fv0 is left unscaled below.
					if(Mathf.Abs(1.0f - emit_scale.x) < 0.000001f
							&& Mathf.Abs(1.0f - emit_scale.y) < 0.000001f
							&& Mathf.Abs(1.0f - emit_scale.z) < 0.000001f) {
						emit_scale.x = float.MaxValue;
					}

					// One particle per frame: with m_emit_frame at -2.5 this emits particles aged
					// 2.5, 1.5 and 0.5, and leaves m_emit_frame at 0.5.
					for(; m_emit_frame <= 0.0f; m_emit_frame += 1.0f) {
						float	rate = emit_frame / m_plug.frame_num;

						float	frame = -m_emit_frame;
						// An emission more than 16 frames old is already past the lifetime Calc
						// enforces, so it is skipped.
						if(frame <= 16.0f) {
							Ptcl	ptcl = null;
							// Scans at most 16 slots from the m_find_x/m_find_y cursor, wrapping
							// to slot 0 of block 0; k counts the slots checked and is forced to 0
							// on a hit.
							int	i = m_find_x;
							int	j = m_find_y;
							int	k = 16;
							while(k > 0) {
								Block	block = m_blocks[j];
								while(i < 16) {
									if(block.ptcls[i].frame == float.MaxValue) {
										ptcl = block.ptcls[i];
										block.use_count++;
										m_active_num++;
										m_find_x = i + 1;	m_find_y = j;
										k = 0;
										break;
									}
									i++;
									k--;
								}
								i = 0;
								if(++j >= 1) { j = 0; }
							}
							m_find_x = i;	m_find_y = j;

							// Every slot is busy, so this emission is dropped, but m_emit_frame
							// still advances.
							if(ptcl == null) { continue; }
							// Stored negated so that Calc's first pass sets the age to this
							// catch-up value and moves the particle by the same amount.
							ptcl.frame = -frame;
							ptcl.init_pos = eff_pos;

							// fv0 is (0, -0.02, 0) rotated by the emitter rotation, a per-frame
							// fall step that Calc multiplies by a function of the age.
							rot.GetRotate(out ptcl.fv0, 0.0f, -0.020f, 0.0f);
							if(emit_scale.x != float.MaxValue) {
								ptcl.fv0.x *= emit_scale.x;
								ptcl.fv0.y *= emit_scale.y;
								ptcl.fv0.z *= emit_scale.z;
							}

							// Subtracting 2π/3 centres a draw of up to 4π/3 on zero, giving angles
							// from -120° to +120°. With sin for x and cos for y, angle 0 lands at
							// (0, 2.5) on the circle of radius 2.5.
							float	range_angle = m_rand.GetFloat(Mathf.PI * 4.0f / 3.0f) - Mathf.PI * 2.0f / 3.0f;
							ptcl.pos.x = rhyme.rymSinCos.Sin(range_angle) * 2.5f;
							ptcl.pos.y = rhyme.rymSinCos.Cos(range_angle) * 2.5f;
							ptcl.pos.z = 0;

							// The speed is the unit direction from the emitter to the start point,
							// so each particle moves outward along its radius.
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							// One shared offset keeps the x and y scale equal, at 1.25 plus
							// GetFloatSymmetry(0.1).
							float		size_var = m_rand.GetFloatSymmetry(0.1f);
							ptcl.scale_x = 1.25f + size_var;
							ptcl.scale_y = 1.25f + size_var;

							// Calc reads bits 16 and 17 of this value to pick one of four UV
							// flips.
							ptcl.unique = m_rand.GetUIntMax();

							// w0 is the outward distance per frame, 0.02 plus
							// GetFloatSymmetry(0.01).
							ptcl.w0 = 0.020f + m_rand.GetFloatSymmetry(0.010f);
						}
					}
				}
			}

			// Calc runs even when emission is disabled, so live particles keep aging and expire.
			Calc(elapsed_frame);
		}
		
		//------------------------------------------------------------------------------
		void		Calc(float elapsed_frame)
		{
			Vector3 emit_pos;
			Quaternion emit_quat;
			Vector3 eff_scl, vtx_pos, pos, right, up;
			rhyme.rymMatrix3x3 rot;
			// valid_trs decides below whether the particle offset is multiplied by eff_scl;
			// emit_pos, eff_scl and rot are shared by every particle.
			bool valid_trs = GetTRS(out emit_pos, out emit_quat, out eff_scl, out rot, out pos, out right, out up);

			// With zero or negative elapsed time, particles are redrawn at their current age
			// without moving or expiring.
			bool enable_simulation = (elapsed_frame > 0.0f);

			Vector2	uv_lt = new Vector2(0.0f, 0.0f);
			Vector2	uv_rb = new Vector2(1.0f, 1.0f);
			Vector2	uv_min = new Vector2(), uv_max = new Vector2();

			Color	real_color = m_plug.real_color;
			Color	col = new Color();
			m_update_color = true;
			col.a = real_color.a;

			Vector3		base_right = new Vector3(1.0f, 0.0f, 0.0f);
			Vector3		base_up = new Vector3(0.0f, 1.0f, 0.0f);
			Vector3		scale = new Vector3(1.0f, 1.0f, 1.0f);

			Vector2[]	uvs = m_uvs;
			Color[]		colors = m_colors;

			// A null entry ends the walk, and a block with no live particles is skipped.
			foreach(Block block in m_blocks) {
				if(block == null) { break; }
				if(block.use_count <= 0) { continue; }

				// loop_num lets the slot walk stop as soon as every live particle, expiring or
				// not, has been visited.
				int					loop_num = block.use_count;
				for(int i=16-1; i>=0; i--) {
					Ptcl		ptcl = block.ptcls[i];
					if(ptcl.frame == float.MaxValue) { continue; }

					// Each slot uses four vertices, so slot 3 of block 0 uses vertices 12 to 15.
					int			ptcl_vtx_num = block.idx_top + (i << 2);

					float	ratio;
					float	frame;

					if(enable_simulation) {
						float	add_frame;
						// An aged particle adds elapsed_frame, while a new one (negative frame)
						// takes its catch-up age instead; either way add_frame is this step's
						// length.
						if(ptcl.frame >= 0.0f) {
							add_frame = elapsed_frame;
							ptcl.frame += add_frame;
						} else {
							add_frame = -ptcl.frame;
							ptcl.frame = add_frame;
						}

						// Past the 16-frame lifetime, the quad is cleared, the slot is freed, and
						// both counters drop, which keeps use_count and m_active_num equal to the
						// live slots.
						if(ptcl.frame > 16.0f) {
							ClearVtx(ptcl_vtx_num);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if(--loop_num == 0) { break; }
							continue;
						} else {
							frame = ptcl.frame;
							ratio = frame * (1.0f / 16.0f);
						}

						// The movement this step is frames times w0: 2 frames at 0.02 moves the
						// particle 0.04 outward.
						add_frame *= ptcl.w0;

						ptcl.pos.x += ptcl.speed.x * add_frame;
						ptcl.pos.y += ptcl.speed.y * add_frame;
						ptcl.pos.z += ptcl.speed.z * add_frame;
					} else {
						frame = ptcl.frame;
						ratio = frame * (1.0f / 16.0f);
					}

					// calc
					{
						right = base_right;	up = base_up;

						{
							float	scl_x;
							// The width shrinks with the square of ratio: 1 at birth, 0.775 at
							// ratio 0.5 and 0.1 at death. The height stays at the particle scale.
							float	unit = ratio;	{ unit *= unit; }
							scl_x = 1.0f + (-0.9f * unit);

							scale.x = ptcl.scale_x * scl_x;
							scale.y = ptcl.scale_y;
						}

						float	col_r, col_g, col_b;
						// The ramp rises from black to (0.628, 0.378, 0.127) by ratio 0.2, falls
						// to (0.503, 0, 0) by 0.5, then goes to black at 1. Each segment starts
						// where the last ends, and ratio 0.1 gives half of the first peak.
						if(ratio < 0.2f) {
							float	col_ratio = ratio * 5.0f;
							col_r = 0.62818f * col_ratio;
							col_g = 0.377691f * col_ratio;
							col_b = 0.127202f * col_ratio;
						} else if(ratio < 0.5f) {
							float	col_ratio = (ratio - 0.2f) * 3.333333f;
							col_r = 0.62818f + (-0.125245f * col_ratio);
							col_g = 0.377691f + (-0.377691f * col_ratio);
							col_b = 0.127202f + (-0.127202f * col_ratio);
						} else {
							float	col_ratio = (ratio - 0.5f) * 2.0f;
							col_r = 0.502935f + (-0.502935f * col_ratio);
							col_g = 0.0f;
							col_b = 0.0f;
						}

						{
							// The ramp tints real_color, whose alpha is used unchanged for every
							// particle.
							col.r = real_color.r * col_r;
							col.g = real_color.g * col_g;
							col.b = real_color.b * col_b;
						}

						// A clear bit swaps min and max, mirroring the texture on that axis, so
						// the two bits give four orientations.
						if((ptcl.unique & 0x00010000) == 0) {
							uv_min.x = uv_rb.x;	uv_max.x = uv_lt.x;
						} else {
							uv_min.x = uv_lt.x;	uv_max.x = uv_rb.x;
						}
						if((ptcl.unique & 0x00020000) == 0) {
							uv_min.y = uv_rb.y;	uv_max.y = uv_lt.y;
						} else {
							uv_min.y = uv_lt.y;	uv_max.y = uv_rb.y;
						}

						if(valid_trs) {
							vtx_pos.x = ptcl.pos.x * eff_scl.x;
							vtx_pos.y = ptcl.pos.y * eff_scl.y;
							vtx_pos.z = ptcl.pos.z * eff_scl.z;
						} else {
							vtx_pos = ptcl.pos;
						}
						// Rotates the offset into the emitter orientation, and Rot2Vec then does
						// the same for the quad axes.
						rot.GetRotate(out vtx_pos, ref vtx_pos);

						Rot2Vec(ref right, ref up, ref rot);
						vtx_pos.x = vtx_pos.x + emit_pos.x;
						vtx_pos.y = vtx_pos.y + emit_pos.y;
						vtx_pos.z = vtx_pos.z + emit_pos.z;
						{
							// age * (age + 1) / 2 is the sum from 1 to age, the fall after that
							// many frames of a steady step fv0. At age 4 the particle is 10 * fv0
							// lower, 0.2 units at unit scale. Adding and then removing emit_pos
							// leaves the result relative to the emitter.
							float	age = ptcl.frame;
							float	free_fall = age * (0.5f * (age + 1.0f));
							vtx_pos.x = vtx_pos.x + (free_fall * ptcl.fv0.x);
							vtx_pos.y = vtx_pos.y + (free_fall * ptcl.fv0.y);
							vtx_pos.z = vtx_pos.z + (free_fall * ptcl.fv0.z);
						}
						vtx_pos.x = vtx_pos.x - emit_pos.x;
						vtx_pos.y = vtx_pos.y - emit_pos.y;
						vtx_pos.z = vtx_pos.z - emit_pos.z;

						{
							// The quad axes carry both the particle scale and the effect scale,
							// which sets the drawn size.
							float	scx = scale.x * eff_scl.x;
							float	scy = scale.y * eff_scl.y;
							right.x *= scx;	right.y *= scx;	right.z *= scx;
							up.x *= scy;	up.y *= scy;	up.z *= scy;
						}

						SetVtxPos(ptcl_vtx_num, ref vtx_pos, ref right, ref up);
						SetVtxUV(uvs, ptcl_vtx_num, ref uv_min, ref uv_max);
						SetVtxColor(colors, ptcl_vtx_num, ref col);
					}

					// This counts the live particle just drawn; once all are seen, the rest of the
					// block is not scanned.
					if(--loop_num == 0) { break; }
				}
			}
		}
	}
}
