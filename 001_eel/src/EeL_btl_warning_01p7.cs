/*
 * Drives a single rotating quad particle with a 120-frame life. Update runs E, which lowers an
 * emission timer and, when the timer is due, takes a free slot from the one 16-slot block. At the
 * end E runs P, which advances ages, releases expired slots, and rebuilds each remaining quad.
 * Update then pushes the vertices to the mesh. The sentinel float.MaxValue in frame marks an empty
 * slot, and a negative frame marks a particle emitted but not yet aged.
 */
using UnityEngine;
using rhyme;

namespace eel {
	class EeL_btl_warning_01p7 : rymFXParticle2Base
	{
		/// <summary>
		/// Allocated here but filled only in Init, and E dereferences it directly, so Init has to
		/// come first.
		/// </summary>
		EeL_btl_warning_01p7.Block[] m_blocks = new EeL_btl_warning_01p7.Block[1];
		public EeL_btl_warning_01p7() : base(12){
			
		}
		/// <summary>
		/// pos is the emitter-relative offset (reset to zero on emission), and frame is the age, or
		/// float.MaxValue while the slot is unused.
		/// </summary>
		private class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = 3.402823E+38f;
			
		}
		/// <summary>
		/// use_count tracks live slots in this block, and idx_top is the first vertex of the
		/// block's range.
		/// </summary>
		private class Block {
			public int use_count;
			public int idx_top;
			public EeL_btl_warning_01p7.Ptcl[] ptcls = new EeL_btl_warning_01p7.Ptcl[16];
			public Block(int idx) {
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_warning_01p7.Ptcl();
				}
				
			}
			
		}
		/// <summary>
		/// Builds the mesh colour as white times the plug colour, with one full-texture UV set per
		/// quad. The only block gets vertex base 0.
		/// </summary>
		public override void Init()
		{
			this.m_max_ptcl_num = 1u;
			Vector2[] uvs = new Vector2[]{new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)};
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				this.m_blocks[i] = new EeL_btl_warning_01p7.Block(i * 64);
			}
			
		}
		/// <summary>
		/// E runs before the assignment so this frame's vertex updates from P are what the mesh
		/// receives.
		/// </summary>
		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
		}
		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - this.m_plug.start;
			bool is_enable = this.m_plug.IsEnable(cur_frame);
			if (is_enable && base.CanEmit())
			{
				// Subtracting elapsed time means a non-positive timer signals that an emission is
				// owed.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 emit_pos = this.m_plug.transform.position;
					// One pass per owed 120-frame period, and the timer rises by 120 each pass
					// until positive. Example: a timer of -130 gives a span of 130 (skipped), then
					// -10 gives a span of 10 (emitted), and the timer ends at 110.
					for (; this.m_emit_frame <= 0f; this.m_emit_frame += 120f)
					{
						float t = frame / this.m_plug.frame_num;
							// The lateness of this period. Anything more than 120 frames late
							// could not still be alive, so it is not emitted.
							float frame_span = -this.m_emit_frame;
							if (frame_span <= 120)
							{
								// Caps this emitter at one particle while m_emit_count stays below
								// 1.
								if ( m_emit_count < 1 )
								{ 
								this.m_emit_count++;
								EeL_btl_warning_01p7.Ptcl ptcl = null;
								int cur_x = this.m_find_x;
								int cur_y = this.m_find_y;
								// Searches from the stored find position across the 16 slots,
								// wrapping to block 0. If every slot is live, j runs out and ptcl
								// stays null.
								int j = 16;
								while (j > 0)
								{
									EeL_btl_warning_01p7.Block block = this.m_blocks[cur_y];
									while (cur_x < 16)
									{
										if (block.ptcls[cur_x].frame == 3.402823E+38f)
										{
											ptcl = block.ptcls[cur_x];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = cur_x + 1;
											this.m_find_y = cur_y;
											j = 0;
											break;
										}
										cur_x++;
										j--;
									}
									cur_x = 0;
									if(++cur_y>= 1)
									{
										cur_y = 0;
									}
									
								}
								this.m_find_x = cur_x;
								this.m_find_y = cur_y;
								// A full block means this period passes without emitting.
								if (ptcl == null)
								{
									continue;
								}
								// A negated lateness flags the particle as new for P, which turns
								// it into a starting age of frame_span on the first step.
								ptcl.frame = -frame_span;
								ptcl.init_pos = emit_pos;
								ptcl.pos.x = (ptcl.pos.y = ptcl.pos.z = 0f);
							
							}
						}
					}
				}
			}
			this.P(elapsed_frame);
		}
		
		/// <summary>
		/// Advances ages, releases particles older than 120 frames, and writes each live one as a
		/// rotating quad scaled from 32 by 32 by the emitter scale.
		/// </summary>
		private void P(float elapsed_frame)
		{
			Vector3 emit_pos;
			Vector3 scale;
			Quaternion emit_rot;
			rymMatrix3x3 rot_mtx;
			Vector3 pos;
			Vector3 right;
			Vector3 up;
			bool trs = base.GetTRS(out emit_pos, out emit_rot, out scale, out rot_mtx, out pos, out right, out up);
			// When elapsed_frame is zero or negative, ages stay fixed and no slot is released.
			bool frame_progress = elapsed_frame > 0f;
			Color emit_color = new Color(this.m_plug.real_color.r, this.m_plug.real_color.g, this.m_plug.real_color.b, this.m_plug.real_color.a);
			bool update_color = this.m_plug.update_color || this.m_update_color;
			Quaternion spin_rot;
			spin_rot = new Quaternion();
			Vector3 size = new Vector3(32f, 32f, 1f);
			size.x *= scale.x;
			size.y *= scale.y;
			size.z *= scale.z;
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			int j = 0;
			int block_num = this.m_blocks.Length;
			while(j < block_num)
			{
				EeL_btl_warning_01p7.Block block = this.m_blocks[j];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					// A copy of the live count that lets the loop exit once every live slot in
					// this block is done.
					int use_count = block.use_count;
					for (int i = 15; i >= 0; i--)
					{
						EeL_btl_warning_01p7.Ptcl ptcl = this.m_blocks[j].ptcls[i];
						if (ptcl.frame != 3.402823E+38f)
						{
							// Four vertices per slot, so slot 2 begins at vertex 8.
							int vertex_no = block.idx_top + (i << 2);
							float elapsed_r;
							if (frame_progress)
							{
								float add_frame;
								if (ptcl.frame >= 0f)
								{
									add_frame = elapsed_frame;
									ptcl.frame += add_frame;
								}
								else
								{
									// A negative age is the new-particle marker: -7 becomes 7
									// here.
									add_frame = -ptcl.frame;
									ptcl.frame = add_frame;
								}
								// Expired particles get their quad cleared and the slot freed, and
								// both counters drop by one.
								if (ptcl.frame > 120f)
								{
									base.ClearVtx(vertex_no);
									ptcl.frame = 3.402823E+38f;
									block.use_count--;
									this.m_active_num--;
									if ((use_count-=1) == 0)
									{
										break;
									}
									continue;
								}
								// Multiplying by about 1/120 maps the age onto 0 to 1; age 30
								// gives about 0.25.
								elapsed_r = ptcl.frame * 0.008333f;
							}
							else
							{
								elapsed_r = ptcl.frame * 0.008333f;
							}
							float angle;
							// The spin is 4π times the normalised age, so age 30 gives an angle of
							// about 3.14.
							angle = 12.566371f * elapsed_r;
							rymUtil.QuaternionZXY(out spin_rot, 0f, 0f, angle);
							if (trs)
							{
								pos.x = ptcl.pos.x * scale.x;
								pos.y = ptcl.pos.y * scale.y;
								pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							// After rotation, emit_pos is added and then removed around Rot2VecBB,
							// so the position passed on is still relative to the emitter.
							rot_mtx.GetRotate(out pos, ref pos);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							base.Rot2VecBB(out right, out up, ref spin_rot);
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							// Right and up are stretched to the quad's width and height.
							right.x *= size.x;
							right.y *= size.x;
							right.z *= size.x;
							up.x *= size.y;
							up.y *= size.y;
							up.z *= size.y;
							base.SetVtxPos(vertex_no, ref pos, ref right, ref up);
							// Per-vertex colour is only refreshed when either colour-update flag
							// is set.
							if (update_color)
							{
								EeL_btl_warning_01p7.SetVtxColor(colors, vertex_no, ref emit_color);
							}
							if ((use_count-=1) == 0)
							{
								break;
							}
						}
					}
				}
				j++;
			}}
	}
}
