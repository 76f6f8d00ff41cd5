//
// EeL_btl_range_atkup_01p5.cs
//
using UnityEngine;

namespace eel
{
	//--------------------------------------------------------------------
	// EeL_btl_range_atkup_01p5
	//--------------------------------------------------------------------
	class EeL_btl_range_atkup_01p5 : rhyme.rymFXParticle2Base
	{
		/// <summary>
		/// One block of 16 slots, while Init sets m_max_ptcl_num to 3.
		/// </summary>
		Block[] m_blocks = new Block[1];

		//==============================================================================
		class Ptcl
		{
			/// <summary>
			/// The position is zeroed at emission and never moved, so each quad stays centred on
			/// the emitter.
			/// </summary>
			public Vector3					pos;
			public Vector3					init_pos;
			/// <summary>
			/// float.MaxValue marks a free slot, and a negative value marks a new particle awaiting
			/// its catch-up age; otherwise the value is the age in frames.
			/// </summary>
			public float					frame = float.MaxValue;
			public uint						unique;
		}

		//==============================================================================
		class Block
		{
			/// <summary>
			/// Live-slot count that Calc uses to end its walk early; Emit and Calc change it
			/// together with the frame markers.
			/// </summary>
			public int						use_count;
			public Ptcl[]					ptcls;
			public int						idx_top;

			/// <summary>
			/// Slot i of this block uses the four vertices from idx_top + 4 * i.
			/// </summary>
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
		public EeL_btl_range_atkup_01p5()
				: base(5)
		{
		}

		//------------------------------------------------------------------------------
		public override void		Init()
		{
			// Three, set alongside one block of 16 slots.
			m_max_ptcl_num = 3u;

			{
				Vector2[] uvs = new Vector2[4] {new Vector2(), new Vector2(), new Vector2(), new Vector2()};
				InitMesh(16, Color.white * m_plug.real_color, uvs);
			}

			for(int i=0; i<1; i++) {
				// The single block begins at vertex 0.
				m_blocks[i] = new Block(i * 64);
			}
		}

		//------------------------------------------------------------------------------
		public override void		Update(Camera camera, float elapsed_frame)
		{
			float		cur_frame = m_fx.GetCurFrame();

			// Emit ends by running Calc, so the arrays copied next are current.
			Emit(elapsed_frame, cur_frame, true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		
		//------------------------------------------------------------------------------
		void		Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float		emit_frame = cur_frame - m_plug.start;
			bool		enable = m_plug.IsEnable(cur_frame);

			if(enable && CanEmit()) {
				// m_emit_frame counts down by elapsed_frame, and emission begins at zero or below.
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0.0f) {
					Vector3			eff_pos = m_plug.transform.position;

					// One particle per 4 frames: m_emit_frame at -9 emits particles aged 9, 5 and
					// 1, and leaves 3 until the next.
					for(; m_emit_frame <= 0.0f; m_emit_frame += 4.0f) {
						float	rate = emit_frame / m_plug.frame_num;

						float	frame = -m_emit_frame;
						// Emissions older than the 15-frame lifetime are skipped because Calc
						// would free them at once.
						if(frame <= 15.0f) {
							Ptcl	ptcl = null;
							// Scans at most 16 slots from the cursor and wraps to slot 0; if none
							// is free, ptcl stays null and the emission is dropped.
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

							if(ptcl == null) { continue; }
							// Stored negated so that Calc's first pass takes this catch-up value
							// as the age.
							ptcl.frame = -frame;
							ptcl.init_pos = eff_pos;

							// Cleared because the slot may hold an earlier particle's values.
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;

							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				}
			}

			Calc(elapsed_frame);
		}
		
		//------------------------------------------------------------------------------
		void		Calc(float elapsed_frame)
		{
			Vector3 emit_pos;
			Quaternion emit_quat;
			Vector3 eff_scl, vtx_pos, pos, right, up;
			rhyme.rymMatrix3x3 rot;
			// GetTRS runs once per call, and its results are shared by every particle.
			bool valid_trs = GetTRS(out emit_pos, out emit_quat, out eff_scl, out rot, out pos, out right, out up);

			// At zero elapsed time, particles are redrawn without aging or expiring.
			bool enable_simulation = (elapsed_frame > 0.0f);

			Vector2	uv_lt = new Vector2(0.0f, 0.0f);
			Vector2	uv_rb = new Vector2(1.0f, 1.0f);
			Vector2	uv_min = new Vector2(), uv_max = new Vector2();

			Color	real_color = m_plug.real_color;
			Color	col = new Color();
			m_update_color = true;
			col.a = real_color.a;

			Vector3		base_right = new Vector3(1.0f, 0.0f, 0.0f);
			// Up is +Z, so the quad lies in the emitter's XZ plane before rotation.
			Vector3		base_up = new Vector3(0.0f, 0.0f, 1.0f);
			Vector3		scale = new Vector3(1.0f, 1.0f, 1.0f);

			Vector2[]	uvs = m_uvs;
			Color[]		colors = m_colors;

			foreach(Block block in m_blocks) {
				if(block == null) { break; }
				if(block.use_count <= 0) { continue; }

				int					loop_num = block.use_count;
				for(int i=16-1; i>=0; i--) {
					Ptcl		ptcl = block.ptcls[i];
					if(ptcl.frame == float.MaxValue) { continue; }

					int			ptcl_vtx_num = block.idx_top + (i << 2);

					float	ratio;
					float	frame;

					if(enable_simulation) {
						float	add_frame;
						// A new particle takes its catch-up age, and an aged one adds
						// elapsed_frame.
						if(ptcl.frame >= 0.0f) {
							add_frame = elapsed_frame;
							ptcl.frame += add_frame;
						} else {
							add_frame = -ptcl.frame;
							ptcl.frame = add_frame;
						}

						// Past 15 frames, the quad is cleared and the slot is freed, and use_count
						// and m_active_num both drop.
						if(ptcl.frame > 15.0f) {
							ClearVtx(ptcl_vtx_num);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if(--loop_num == 0) { break; }
							continue;
						} else {
							frame = ptcl.frame;
							ratio = frame * (1.0f / 15.0f);
						}

					} else {
						frame = ptcl.frame;
						ratio = frame * (1.0f / 15.0f);
					}

					// calc
					{
						right = base_right;	up = base_up;

						{
							float	scl_x, scl_y;
							// Growth is linear from 0.2 to 1 times 5, so the size runs from 1 to
							// 5; ratio 0.5 gives 3.
							float	sprd = ratio;
							scl_x = 0.2f + 0.8f * sprd;
							scl_y = 0.2f + 0.8f * sprd;

							scale.x = 5.0f * scl_x;
							scale.y = 5.0f * scl_y;
						}

						float	col_r, col_g, col_b;
						// The ramp goes from white to (1, 0.753, 0) by ratio 0.2, to (0.503, 0, 0)
						// by 0.5, and to black at 1; ratio 0.35 gives about (0.751, 0.377, 0).
						if(ratio < 0.2f) {
							float	col_ratio = ratio * 5.0f;
							col_r = 1.0f;
							col_g = 1.0f + (-0.246575f * col_ratio);
							col_b = 1.0f - (col_ratio);
						} else if(ratio < 0.5f) {
							float	col_ratio = (ratio - 0.2f) * 3.333333f;
							col_r = 1.0f + (-0.497065f * col_ratio);
							col_g = 0.753425f + (-0.753425f * col_ratio);
							col_b = 0.0f;
						} else {
							float	col_ratio = (ratio - 0.5f) * 2.0f;
							col_r = 0.502935f + (-0.502935f * col_ratio);
							col_g = 0.0f;
							col_b = 0.0f;
						}

						{
							// The ramp tints real_color, whose alpha is used as is.
							col.r = real_color.r * col_r;
							col.g = real_color.g * col_g;
							col.b = real_color.b * col_b;
						}

						// Bits 16 and 17 of unique choose one of four texture mirrorings; a clear
						// bit flips that axis.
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
						// The offset and the quad axes share the emitter rotation.
						rot.GetRotate(out vtx_pos, ref vtx_pos);

						Rot2Vec(ref right, ref up, ref rot);
						// Adding and then removing emit_pos with nothing between keeps the offset
						// relative to the emitter.
						vtx_pos.x = vtx_pos.x + emit_pos.x;
						vtx_pos.y = vtx_pos.y + emit_pos.y;
						vtx_pos.z = vtx_pos.z + emit_pos.z;
						vtx_pos.x = vtx_pos.x - emit_pos.x;
						vtx_pos.y = vtx_pos.y - emit_pos.y;
						vtx_pos.z = vtx_pos.z - emit_pos.z;

						{
							// The quad size is the particle scale times the effect scale on each
							// axis.
							float	scx = scale.x * eff_scl.x;
							float	scy = scale.y * eff_scl.y;
							right.x *= scx;	right.y *= scx;	right.z *= scx;
							up.x *= scy;	up.y *= scy;	up.z *= scy;
						}

						SetVtxPos(ptcl_vtx_num, ref vtx_pos, ref right, ref up);
						SetVtxUV(uvs, ptcl_vtx_num, ref uv_min, ref uv_max);
						SetVtxColor(colors, ptcl_vtx_num, ref col);
					}

					// Stops once every live particle in the block has been visited.
					if(--loop_num == 0) { break; }
				}
			}
		}

	}
}
