/*
 * Plays a burst of particles that grow as they fade. Update calls Main, which spawns particles 12
 * frames apart into one 16-slot block while the plug is enabled, and stops once m_emit_count
 * reaches 2. Drw then ages each particle, frees those older than 60 frames, and writes each quad's
 * position, size and color before Update copies m_verts into the mesh. For the first fifth of its
 * life a particle keeps its size and alpha while red and green drop. After that it grows while
 * red, green and alpha fall to zero.
 */
using UnityEngine;

namespace eel
{
	internal class EeL_btl_team_draw_01p4 : rhyme.rymFXParticle2Base
	{
		public EeL_btl_team_draw_01p4() : base(5)
		{
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 5U;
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
				this.m_blocks[i] = new EeL_btl_team_draw_01p4.Block(i * 64);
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
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 emit_pos = this.m_plug.transform.position;
						// Each due emission spawns at most one particle and schedules the next one
						// 12 frames later.
						for (; this.m_emit_frame <= 0f; this.m_emit_frame += 12f)
						{
							float t = frame / this.m_plug.frame_num;
							float frame_span = -this.m_emit_frame;
							// Emissions more than 60 frames overdue would already be dead, so they
							// are skipped. m_emit_count rises even when no free slot is found, so
							// a dropped emission still counts toward the limit of two.
							if (frame_span <= 60f && this.m_emit_count < 2)
							{
								this.m_emit_count++;
								EeL_btl_team_draw_01p4.Ptcl ptcl = null;
								int cur_x = this.m_find_x;
								int cur_y = this.m_find_y;
								// Searches up to 16 slots from the last search point for one whose
								// frame is float.MaxValue. If none is free, ptcl stays null.
								int loop_num = 16;
								while (loop_num > 0)
								{
									EeL_btl_team_draw_01p4.Block block = this.m_blocks[cur_y];
									while (cur_x < 16)
									{
										EeL_btl_team_draw_01p4.Ptcl slot = block.ptcls[cur_x];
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
									// A negative frame becomes the particle's starting age in Drw,
									// in place of adding elapsed_frame. For example, an emission 3
									// frames late starts the particle 3 frames old.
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
			// Blue is the plug's blue for every particle. Red, green and alpha are set per
			// particle below.
			color.b = real_color.b;
			Vector3 axis_x = new Vector3(1f, 0f, 0f);
			Vector3 axis_y = new Vector3(0f, 1f, 0f);
			Vector3 size = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			foreach (EeL_btl_team_draw_01p4.Block block in this.m_blocks)
			{
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					// The walk goes from slot 15 down and stops once the local use_count reaches
					// zero.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_team_draw_01p4.Ptcl ptcl = block.ptcls[j];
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
								// The quad is cleared and the slot freed, and both the block count
								// and the effect-wide count drop by one.
								if (ptcl.frame > 60f)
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
									// t is normalised life, from 0 to 1 over 60 frames.
									t = ptcl.frame * 0.016667f;
								}
							}
							else
							{
								tmp = ptcl.frame;
								t = tmp * 0.016667f;
							}
							// right and up are reset to unit axes for each particle, because the
							// previous particle scaled them in place.
							right = axis_x;
							up = axis_y;
							float scale_u = t;
							float scale_x;
							float scale_y;
							// For the first 20% of life the size holds at 300 by 60. After that
							// both axes grow linearly to 8 times. For example, t = 0.6 gives scale_u
							// = 0.5 and a scale of 4.5, so the quad is 1350 by 270.
							if (scale_u < 0.2f)
							{
								scale_u *= 5f;
								scale_x = 1f;
								scale_y = 1f;
							}
							else
							{
								scale_u = (scale_u - 0.2f) * 1.25f;
								scale_x = 1f + 7f * scale_u;
								scale_y = 1f + 7f * scale_u;
							}
							size.x = 300f * scale_x;
							size.y = 60f * scale_y;
							float color_u = t;
							float red;
							float green;
							// Red and green fall linearly from 1 toward their mid values during
							// the first fifth, then fall to 0. For example, t = 0.1 gives red
							// 0.626 and green 0.751.
							if (color_u < 0.2f)
							{
								color_u *= 5f;
								red = 1f + -0.747554f * color_u;
								green = 1f + -0.497065f * color_u;
							}
							else
							{
								color_u = (color_u - 0.2f) * 1.25f;
								red = 0.252446f + -0.252446f * color_u;
								green = 0.502935f + -0.502935f * color_u;
							}
							color.r = real_color.r * red;
							color.g = real_color.g * green;
							float alpha_u = t;
							float alpha;
							// Alpha holds at 1, then falls linearly to 0 at the end of life. For
							// example, t = 0.6 gives alpha 0.5.
							if (alpha_u < 0.2f)
							{
								alpha_u *= 5f;
								alpha = 1f;
							}
							else
							{
								alpha_u = (alpha_u - 0.2f) * 1.25f;
								alpha = 1f - alpha_u;
							}
							color.a = real_color.a * alpha;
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
							// The unit edges are rotated before being stretched to width and
							// height, so the size follows the rotated quad axes.
							base.Rot2Vec(ref right, ref up, ref rotate_mtx);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							// width and height combine the age-based size with local_scale. For
							// example, t = 0.1 and scale 2 give a width of 600.
							float width = size.x * local_scale.x;
							float height = size.y * local_scale.y;
							right.x *= width;
							right.y *= width;
							right.z *= width;
							up.x *= height;
							up.y *= height;
							up.z *= height;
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

		/// <summary>
		/// Holds the one slot block. Drw stops at the first null entry.
		/// </summary>
		private EeL_btl_team_draw_01p4.Block[] m_blocks = new EeL_btl_team_draw_01p4.Block[1];

		/// <summary>
		/// frame is the age in frames. It is negative just after spawning and float.MaxValue when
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
					this.ptcls[i] = new EeL_btl_team_draw_01p4.Ptcl();
				}
			}

			public int use_count;

			public int idx_top;

			public EeL_btl_team_draw_01p4.Ptcl[] ptcls = new EeL_btl_team_draw_01p4.Ptcl[16];
		}
	}
}
