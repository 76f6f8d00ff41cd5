/*
 * Handles sixteen pooled billboard quads that each last 150 frames, starting at twenty times full
 * size and shrinking to it while their alpha rises. Update calls E, which counts an emission timer
 * down and claims a free slot for every 200-frame period that has passed, then E calls P to age
 * the live slots, free expired ones and rewrite their vertices and colors. Both steps share the
 * base-class timer, search cursor and active count, and P fills the vertex array before it is
 * assigned to the mesh.
 */
using UnityEngine;
using rhyme;
namespace eel
{
	class EeL_btl_taiman_start_01p9 : rymFXParticle2Base
	{
		private Block[] m_blocks = new Block[1];

		public EeL_btl_taiman_start_01p9() : base(13)
		{
			return;
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 1U;
			Vector2[] uvs = new Vector2[]
			{
				new Vector2(0.75f, 0f),
				new Vector2(1f, 0f),
				new Vector2(0.75f, 0.25f),
				new Vector2(1f, 0.25f)
			};
			// The quad samples the 0.25 by 0.25 texture region from (0.75, 0) to (1, 0.25), and
			// the tint equals the plug color, as multiplying by opaque white changes nothing.
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			this.m_blocks[0] = new Block(0);
			return;
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			return;
		}

		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - this.m_plug.start;
			bool is_enable = this.m_plug.IsEnable(cur_frame);
			if (is_enable && base.CanEmit())
			{
				// The timer counts the frames until the next emission; with 5 left and 12 elapsed
				// it reaches -7, the particle is emitted 7 frames late, and the timer resets to
				// 193.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 emit_pos = this.m_plug.transform.position;
					for (; this.m_emit_frame <= 0f; this.m_emit_frame += 200f)
					{
						float t = frame / this.m_plug.frame_num;
						float frame_span = -this.m_emit_frame;
						// A particle more than 150 frames late would already be past its life, so
						// nothing is spawned for that period.
						if (frame_span <= 150f)
						{
							Ptcl ptcl = null;
							int i = this.m_find_x;
							int j = this.m_find_y;
							int k = 16;
							while (k > 0)
							{
								Block block = this.m_blocks[j];
								while (i < 16)
								{
									if (block.ptcls[i].frame == float.MaxValue)
									{
										ptcl = block.ptcls[i];
										block.use_count++;
										this.m_active_num++;
										this.m_find_x = i + 1;
										this.m_find_y = j;
										k = 0;
										break;
									}
									i++;
									k--;
								}
								i = 0;
								if (++j >= 1)
								{
									j = 0;
								}
							}
							this.m_find_x = i;
							this.m_find_y = j;
							if (ptcl == null)
							{
								// continue still runs the loop's += 200 step, so with no free slot
								// this period is dropped and the loop still terminates.
								continue;
							}
							// The negative frame holds how late the emission was, and P starts the
							// particle at that age.
							ptcl.frame = -frame_span;
							ptcl.init_pos = emit_pos;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
						}
					}
				}
			}
			this.P(elapsed_frame);
			return;
		}

		private void P(float elapsed_frame)
		{
			Vector3 emit_pos;
			Vector3 scale;
			Vector3 pos;
			Quaternion rot;
			rymMatrix3x3 rot_mtx;
			Vector3 w1;
			Vector3 w2;
			bool trs = base.GetTRS(out emit_pos, out rot, out scale, out rot_mtx, out pos, out w1, out w2);
			bool frame_progress = elapsed_frame > 0f;
			Color real_color = this.m_plug.real_color;
			var base_color = default(Color);
			this.m_update_color = true;
			base_color.r = real_color.r;
			base_color.g = real_color.g;
			base_color.b = real_color.b;
			Color show_color = base_color;
			bool update_color = this.m_plug.update_color || this.m_update_color;
			Vector3 axis_x = new Vector3(1f, 0f, 0f);
			Vector3 axis_y = new Vector3(0f, 1f, 0f);
			Vector3 size = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			for (int i = 0; i < this.m_blocks.Length; i++)
			{
				Block block = this.m_blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					// Slots are walked from 15 down, and the local use_count copy ends the walk as
					// soon as every live particle has been handled.
					for (int j = 15; j >= 0; j--)
					{
						Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int index_top = block.index_top + (j << 2);
							float t;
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
									// On its first advancing call a just-emitted frame of -7
									// becomes an age of 7, without this call's elapsed time.
									add_frame = -ptcl.frame;
									ptcl.frame = add_frame;
								}
								if (ptcl.frame > 150f)
								{
									// An expired quad is cleared from the vertex array, its slot
									// is returned to the free state, and both live counts fall by
									// one.
									base.ClearVtx(index_top);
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
									// Scaling by about 1/150 gives a life progress from 0 to 1, so
									// an age of 75 yields roughly 0.5.
									t = ptcl.frame * 0.006667f;
								}
							}
							else
							{
								t = ptcl.frame * 0.006667f;
							}
							Vector3 right = axis_x;
							Vector3 up = axis_y;
							float scale_x;
							float scale_y;
							float scale_z;
							float scale_u = t;
							// Over the first tenth of its life (15 frames) the quad shrinks from
							// 20x to 1x. At frame 7.5 the progress is 0.05, so scale_u is 0.5, the
							// scale is 10.5 and the size is 756 units.
							if (scale_u < 0.1f)
							{
								scale_u *= 10f;
								scale_x = 20f + -19f * scale_u;
								scale_y = 20f + -19f * scale_u;
								scale_z = 1f - scale_u;
							}
							else
							{
								scale_u = (scale_u - 0.1f) * 1.1111112f;
								scale_x = 1f;
								scale_y = 1f;
								scale_z = 0f;
							}
							size.x = 72f * scale_x;
							size.y = 72f * scale_y;
							float alpha;
							float alpha_u = t;
							// Alpha rises linearly over the first 15 frames and then holds at 1,
							// so an age of 3 gives a progress of about 0.02 and an alpha of about
							// 0.2.
							if (alpha_u < 0.1f)
							{
								alpha_u *= 10f;
								alpha = alpha_u;
							}
							else
							{
								alpha_u = (alpha_u - 0.1f) * 1.1111112f;
								alpha = 1f;
							}
							show_color.a = real_color.a * alpha;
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
							rot_mtx.GetRotate(out pos, ref pos);
							base.Rot2Vec(ref right, ref up, ref rot_mtx);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							// The animated size is multiplied by the transform scale, so at age 0
							// with a scale.x of 2 the width is 72 × 20 × 2 = 2880.
							float width = size.x * scale.x;
							float height = size.y * scale.y;
							right.x *= width;
							right.y *= width;
							right.z *= width;
							up.x *= height;
							up.y *= height;
							up.z *= height;
							base.SetVtxPos(index_top, ref pos, ref right, ref up);
							if (update_color)
							{
								rymFXParticle2Base.SetVtxColor(colors, index_top, ref show_color);
							}
							else
							{
								rymFXParticle2Base.SetVtxAlpha(colors, index_top, ref show_color);
							}
							if (--use_count == 0)
							{
								break;
							}
						}
					}
				}
			}
			return;
		}

		/// <summary>
		/// A pool slot whose frame is float.MaxValue when free, negative right after emission and
		/// otherwise its age in frames; slot j's quad occupies vertices from 4j.
		/// </summary>
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = float.MaxValue;
		}

		private class Block
		{
			public int use_count;
			public int index_top;
			public Ptcl[] ptcls;

			public Block(int idx)
			{
				this.ptcls = new Ptcl[16];
				this.index_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new Ptcl();
				}
			}
		}
	}
}
