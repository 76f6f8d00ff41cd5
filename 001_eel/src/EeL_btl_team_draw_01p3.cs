/*
 * Plays a looping particle effect that pulses in color. Update calls Main, which spawns particles
 * on a 200-frame timer while the plug is enabled. Drw then ages every live particle, frees any
 * older than 120 frames, and writes each quad's position and color. Update then pushes m_verts
 * into the mesh. Slots sit in one fixed 16-slot Block, where a frame of float.MaxValue marks a
 * free slot.
 */
using UnityEngine;

namespace eel
{
	internal class EeL_btl_team_draw_01p3 : rhyme.rymFXParticle2Base
	{
		public EeL_btl_team_draw_01p3() : base(4)
		{
		}

		/// <summary>
		/// Sets the quad UVs to the region from 0 to 0.625 by 0 to 0.125 and builds the single
		/// block, whose vertices start at index 0.
		/// </summary>
		public override void Init()
		{
			this.m_max_ptcl_num = 1U;
			Vector2[] uvs = new Vector2[]
			{
				new Vector2(0f, 0f),
				new Vector2(0.625f, 0f),
				new Vector2(0f, 0.125f),
				new Vector2(0.625f, 0.125f)
			};
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				this.m_blocks[i] = new EeL_btl_team_draw_01p3.Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			this.Main(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
		}

		private void Main(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - this.m_plug.start;
			bool is_enable = this.m_plug.IsEnable(cur_frame);
			if (is_enable)
			{
				if (base.CanEmit())
				{
					// Each pass of the loop below spawns at most one particle and moves the next
					// emission 200 frames later, so a long frame can catch up on missed emissions.
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 emit_pos = this.m_plug.transform.position;
						for (; this.m_emit_frame <= 0f; this.m_emit_frame += 200f)
						{
							float t = frame / this.m_plug.frame_num;
							float frame_span = -this.m_emit_frame;
							// frame_span is how many frames ago this emission was due. For
							// example, m_emit_frame going from 1 to -2 gives frame_span 2 and
							// leaves 198 after the step.
							if (frame_span <= 120f)
							{
								EeL_btl_team_draw_01p3.Ptcl ptcl = null;
								int cur_x = this.m_find_x;
								int cur_y = this.m_find_y;
								// Scans up to 16 slots from the last search point for a free one,
								// with cur_y wrapping to 0. If none is free, ptcl stays null and
								// the emission is dropped.
								int loop_num = 16;
								while (loop_num > 0)
								{
									EeL_btl_team_draw_01p3.Block block = this.m_blocks[cur_y];
									while (cur_x < 16)
									{
										EeL_btl_team_draw_01p3.Ptcl slot = block.ptcls[cur_x];
										if (slot.frame == float.MaxValue)
										{
											ptcl = slot;
											block.use_count++;
											this.m_active_num++;
											cur_x++;
											this.m_find_x = cur_x;
											this.m_find_y = cur_y;
											loop_num = 0;
											break;
										}
										cur_x++;
										loop_num--;
									}
									cur_x = 0;
									if (++cur_y >= 1)
									{
										cur_y = 0;
									}
								}
								this.m_find_x = cur_x;
								this.m_find_y = cur_y;
								if (ptcl != null)
								{
									// The negative frame marks a new particle. Drw takes its
									// positive value as the starting age instead of adding
									// elapsed_frame, so with frame_span 2 the particle starts 2
									// frames old.
									ptcl.frame = -frame_span;
									ptcl.init_pos = emit_pos;
									ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
								}
							}
						}
					}
				}
			}
			this.Drw(elapsed_frame);
		}

		private void Drw(float elapsed_frame)
		{
			Vector3 emit_pos;
			Vector3 local_scale;
			Quaternion rot;
			rhyme.rymMatrix3x3 rotate_mtx;
			bool trs = base.GetTRS(out emit_pos, out rot, out local_scale, out rotate_mtx, out Vector3 pos, out Vector3 right, out Vector3 up);
			bool frame_progress = elapsed_frame > 0f;
			Color real_color = this.m_plug.real_color;
			Color color;
			color = new Color();
			this.m_update_color = true;
			color.a = real_color.a;
			// Every particle shares one 300 by 60 edge pair, which is scaled by local_scale and
			// rotated once here.
			Vector3 axis_x = new Vector3(300f, 0f, 0f);
			Vector3 axis_y = new Vector3(0f, 60f, 0f);
			axis_x *= local_scale.x;
			axis_y *= local_scale.y;
			rotate_mtx.GetRotate(out axis_x, ref axis_x);
			rotate_mtx.GetRotate(out axis_y, ref axis_y);
			right = axis_x;
			up = axis_y;
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			foreach (EeL_btl_team_draw_01p3.Block block in this.m_blocks)
			{
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					// The local use_count counts down as live particles are visited, so the walk
					// stops after the last one.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_team_draw_01p3.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							// Each slot owns four consecutive vertices, starting at idx_top plus
							// four times its index.
							int idx_vtx = block.idx_top + (j << 2);
							float t;
							float tmp;
							if (frame_progress)
							{
								if (ptcl.frame >= 0f)
								{
									tmp = elapsed_frame;
									ptcl.frame += tmp;
								}
								else
								{
									tmp = -ptcl.frame;
									ptcl.frame = tmp;
								}
								if (ptcl.frame > 120f)
								{
									base.ClearVtx(idx_vtx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									if (--use_count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									t = ptcl.frame * 0.008333f;
								}
							}
							else
							{
								tmp = ptcl.frame;
								t = tmp * 0.008333f;
							}
							// r is the position in a 60-frame color cycle, cut to its fractional
							// part above 1. For example, frame 90 gives 0.5.
							float r = ptcl.frame * 0.016667f;
							if (r > 1f)
							{
								r -= (int)r;
							}
							float red;
							float green;
							float blue;
							// The first quarter eases in quadratically toward the base tint: frame
							// 7.5 gives blue 0.188. The rest eases back out to black: frame 30
							// maps to 0.333, eases to 0.556, and gives red 0.112.
							if (r < 0.25f)
							{
								r *= 4f;
								r *= r;
								red = 0.252446f * r;
								green = 0.377691f * r;
								blue = 0.753425f * r;
							}
							else
							{
								r = (r - 0.25f) * 1.33333337f;
								r = -r * (r - 2f);
								red = 0.252446f + -0.252446f * r;
								green = 0.377691f + -0.377691f * r;
								blue = 0.753425f + -0.753425f * r;
							}
							color.r = real_color.r * red;
							color.g = real_color.g * green;
							color.b = real_color.b * blue;
							if (trs)
							{
								pos.x = ptcl.pos.x * local_scale.x;
								pos.y = ptcl.pos.y * local_scale.y;
								pos.z = ptcl.pos.z * local_scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							rotate_mtx.GetRotate(out pos, ref pos);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							base.SetVtxPos(idx_vtx, ref pos, ref right, ref up);
							rhyme.rymFXParticle2Base.SetVtxColor(colors, idx_vtx, ref color);
							if (--use_count == 0)
							{
								break;
							}
						}
					}
				}
			}
		}

		private EeL_btl_team_draw_01p3.Block[] m_blocks = new EeL_btl_team_draw_01p3.Block[1];

		/// <summary>
		/// frame is the age in frames. It is negative right after spawning and float.MaxValue when
		/// the slot is free.
		/// </summary>
		private class Ptcl
		{
			public Vector3 pos;

			public Vector3 init_pos;

			public float frame = float.MaxValue;
		}

		/// <summary>
		/// idx_top is the block's first vertex index, and use_count is its live slot count, kept in
		/// step with m_active_num.
		/// </summary>
		private class Block
		{
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_team_draw_01p3.Ptcl();
				}
			}

			public int use_count;

			public int idx_top;

			public EeL_btl_team_draw_01p3.Ptcl[] ptcls = new EeL_btl_team_draw_01p3.Ptcl[16];
		}
	}
}
