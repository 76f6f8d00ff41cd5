/*
 * Drives a particle strip effect over one block of 16 quad slots. Update reads the effect's
 * current frame. CalcEmit spawns a quad every 8 frames while the plug is enabled. CalcPtcl then
 * ages, moves and reshapes every live quad, and Update hands the vertex array to the mesh. Until
 * the effect has looped, the first plug frame is replayed on a stretched clock, and Draw stays
 * silent while that catch-up runs. Every quad starts at the emitter and travels along local +x,
 * slowing and narrowing near the end of its 40-frame life.
 */
namespace eel
{
	internal class EeL_btl_team_start_01p0 : rhyme.rymFXParticle2Base
	{
        /// <summary>
        /// One particle slot. frame is its age in frames and float.MaxValue marks the slot as free.
        /// A negative value is the lateness of a just-emitted particle, which the next CalcPtcl
        /// applies.
        /// </summary>
        private class Ptcl
		{
			public UnityEngine.Vector3 pos = default(UnityEngine.Vector3);
			public UnityEngine.Vector3 init_pos = default(UnityEngine.Vector3);
			public UnityEngine.Vector3 speed = default(UnityEngine.Vector3);
			public float frame = float.MaxValue;
		}
        private class Block
		{
			public int use_count = 0;
			public int idx_top = 0;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new Ptcl();
				}
			}
		}
		private Block[] m_blocks = new Block[1];
		public EeL_btl_team_start_01p0() : base(2)
		{
		}
		/// <summary>
		/// Raises the skip flag before the first Update, so nothing is drawn until CalcEmit passes
		/// the first whole plug frame. Then builds the 16-quad mesh tinted by the plug color and
		/// one block starting at vertex 0.
		/// </summary>
		public override void Init()
		{
			this.m_is_skip_calc_now = true;
			this.m_max_ptcl_num = 5u;
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
			{
				new UnityEngine.Vector2(-0f, 1f),
				new UnityEngine.Vector2(0f, -0f),
				new UnityEngine.Vector2(1f, 1f),
				new UnityEngine.Vector2(1f, 0f)
			};
			base.InitMesh(16, new UnityEngine.Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				this.m_blocks[i] = new Block(i * 64);
			}
		}
		public override void Update(UnityEngine.Camera camera, float elapsed_frame)
		{
			float cur_frame = this.m_fx.GetCurFrame();
			this.CalcEmit(elapsed_frame, cur_frame, true);
			this.m_mesh.vertices = this.m_verts;
		}
		private void CalcEmit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			// frame is the time since the plug's start, in frames. It is the base of the catch-up
			// mapping below.
			float frame = cur_frame - this.m_plug.start;
			bool is_enable = this.m_plug.IsEnable(cur_frame);
			if (enable_skip)
			{
				if (!this.m_looped && is_enable)
				{
					if (elapsed_frame > 0f)
					{
						// span_start is where the previous update was on the same stretched
						// timeline. It stays unmapped when it is still negative, so the replayed span
						// also covers the time before the start.
						float span_start = frame - elapsed_frame;
						// Example: at frame 0.5 after an elapsed 0.5, span_start is 0 and span_end
						// is 20, so the inner call simulates 20 frames at once. At frame 2 after
						// an elapsed 1, span_start maps to 40 and span_end to 41, an ordinary
						// 1-frame step.
						if (span_start >= 0f)
						{
							if (span_start < 1f)
							{
								span_start = 40f * (span_start / 1f);
							}
							else
							{
								span_start = (span_start - 1f) + 40f;
							}
						}
						float span_end;
						if (frame < 1f)
						{
							span_end = 40f * (frame / 1f);
						}
						else
						{
							this.m_is_skip_calc_now = false;
							span_end = (frame - 1f) + 40f;
						}
						// The inner call passes enable_skip false, so it takes the plain emit path
						// with the stretched elapsed time and the stretched current frame.
						this.CalcEmit(span_end - span_start, this.m_plug.start + span_end, false);
						return;
					}
				}
			}
			if (is_enable)
			{
				if (base.CanEmit())
				{
					// m_emit_frame counts down to the next spawn. Each pass of the loop below
					// spawns one particle and adds the 8-frame interval, so a long elapsed time
					// spawns several. Example: countdown 3 and elapsed 20 give -17, -9 and -1,
					// which spawn particles 17, 9 and 1 frames late, and the loop stops at 7.
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						UnityEngine.Vector3 emit_pos = this.m_plug.transform.position;
						while (this.m_emit_frame <= 0f)
						{
							// true_frame and t are computed but never read in this layer.
							float true_frame = frame % this.m_plug.frame_num;
							float t = true_frame / this.m_plug.frame_num;
							float frame_span = -this.m_emit_frame;
							// A spawn later than the 40-frame lifetime would already be dead, so
							// it takes no slot, but the countdown still advances.
							if (frame_span <= 40f)
							{
								Ptcl ptcl = null;
								int cur_x = this.m_find_x;
								int cur_y = this.m_find_y;
								// i limits the search to 16 probes, one per slot. If every slot is
								// live, the search ends with ptcl null and nothing spawns.
								int i = 16;
								while (i > 0)
								{
									Block block = this.m_blocks[cur_y];
									while (cur_x < 16)
									{
										if (block.ptcls[cur_x].frame == float.MaxValue)
										{
											Ptcl slot = block.ptcls[cur_x];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = cur_x + 1;
											this.m_find_y = cur_y;
											ptcl = slot;
											i = 0;
											break;
										}
										cur_x++;
										i--;
									}
									cur_x = 0;
									if (++cur_y >= 1)
									{
										cur_y = 0;
									}
								}
								// The inner loop leaves cur_x at 0 and cur_y wraps to 0, so after
								// these lines the next search starts from slot 0.
								this.m_find_x = cur_x;
								this.m_find_y = cur_y;
								if (ptcl != null)
								{
									// The negative age stores the lateness. CalcPtcl uses it as
									// the particle's first step, so a late spawn lands where it
									// would have been.
									ptcl.frame = -frame_span;
									ptcl.init_pos = emit_pos;
									ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
									ptcl.speed.x = 1f;
									ptcl.speed.y = 0f;
									ptcl.speed.z = 0f;
								}
							}
							this.m_emit_frame += 8f;
						}
					}
				}
			}
			this.CalcPtcl(elapsed_frame);
		}
		private void CalcPtcl(float elapsed_frame)
		{
			UnityEngine.Vector3 emit_pos = default(UnityEngine.Vector3);
			UnityEngine.Vector3 pos = default(UnityEngine.Vector3);
			UnityEngine.Vector3 emit_scale = default(UnityEngine.Vector3);
			UnityEngine.Vector3 w1 = default(UnityEngine.Vector3);
			UnityEngine.Vector3 w2 = default(UnityEngine.Vector3);
			UnityEngine.Quaternion rot = default(UnityEngine.Quaternion);
			rhyme.rymMatrix3x3 rot_mtx;
			bool trs = this.GetTRS(out emit_pos, out rot, out emit_scale, out rot_mtx, out pos, out w1, out w2);
			bool frame_progress = elapsed_frame > 0f;
			UnityEngine.Color real_color = this.m_plug.real_color;
			UnityEngine.Color color = default(UnityEngine.Color);
			this.m_update_color = true;
			color.r = real_color.r;
			color.g = real_color.g;
			color.b = real_color.b;
			bool update_color = this.m_plug.update_color || this.m_update_color;
			UnityEngine.Vector3 axis_x = new UnityEngine.Vector3(1f, 0f, 0f);
			UnityEngine.Vector3 axis_y = new UnityEngine.Vector3(0f, 1f, 0f);
			UnityEngine.Vector3 size = new UnityEngine.Vector3(1f, 1f, 1f);
			UnityEngine.Vector2[] uvs = this.m_uvs;
			UnityEngine.Color[] colors = this.m_colors;
			Block[] blocks = this.m_blocks;
			foreach (Block block in blocks)
			{
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int offset = block.idx_top + (j << 2);
							float step;
							float t;
							float true_frame;
							if (frame_progress)
							{
								if (ptcl.frame >= 0f)
								{
									step = elapsed_frame;
									ptcl.frame += step;
								}
								else
								{
									step = -ptcl.frame;
									ptcl.frame = step;
								}
								if (ptcl.frame > 40f)
								{
									base.ClearVtx(offset);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									// use_count counts the live particles left in this block, so
									// the scan stops once all of them are handled.
									if (--use_count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									true_frame = ptcl.frame;
									t = true_frame * 0.025f;
									float speed = 0f;
									float speed_u = t;
									if (speed_u < 0.6f)
									{
										speed_u *= 1.666667f;
										speed = 15f;
									}
									else
									{
										speed_u = (speed_u - 0.6f) * 2.5f;
										speed_u *= speed_u;
										// Speed holds at 15 per frame until t 0.6. It then drops
										// by the square of u, which maps 0.6..1 to 0..1. At t 0.8,
										// u is 0.5 and speed is 11.5, and speed reaches 1 at t 1.
										speed = 15f + -14f * speed_u;
									}
									step = speed * step;
									ptcl.pos.x += ptcl.speed.x * step;
									ptcl.pos.y += ptcl.speed.y * step;
									ptcl.pos.z += ptcl.speed.z * step;
								}
							}
							else
							{
								true_frame = ptcl.frame;
								t = true_frame * 0.025f;
							}
							UnityEngine.Vector3 right = axis_x;
							UnityEngine.Vector3 up = axis_y;
							float scale_x = 0f;
							float scale_u = t;
							if (scale_u < 0.6f)
							{
								scale_u *= 1.666667f;
								scale_x = 1f + 0f * scale_u;
							}
							else
							{
								scale_u = (scale_u - 0.6f) * 2.5f;
								scale_u *= scale_u;
								scale_x = 1f + -0.95f * scale_u;
							}
							size.x = 60f * scale_x;
							size.y = 45f;
							float alpha = 0f;
							float alpha_u = t;
							if (alpha_u < 0.7f)
							{
								alpha_u *= 1.428571f;
								alpha_u *= alpha_u;
								alpha = 0.753425f + 0f * alpha_u;
							}
							else
							{
								alpha_u = (alpha_u - 0.7f) * 3.333333f;
								alpha_u = -alpha_u * (alpha_u - 2f);
								// Alpha holds at 0.753425 until t 0.7. It then eases out to 0
								// through u(2-u), where u spans 0..1 over the last 30 percent of
								// life.
								alpha = 0.753425f + -0.753425f * alpha_u;
							}
							color.a = real_color.a * alpha;
							if (trs)
							{
								pos.x = ptcl.pos.x * emit_scale.x;
								pos.y = ptcl.pos.y * emit_scale.y;
								pos.z = ptcl.pos.z * emit_scale.z;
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
							float width = size.x * emit_scale.x;
							float height = size.y * emit_scale.y;
							right.x *= width;
							right.y *= width;
							right.z *= width;
							up.x *= height;
							up.y *= height;
							up.z *= height;
							base.SetVtxPos(offset, ref pos, ref right, ref up);
							// m_update_color is set true above, so this branch always runs and
							// writes the full color.
							if (update_color)
							{
								rhyme.rymFXParticle2Base.SetVtxColor(colors, offset, ref color);
							}
							else
							{
								rhyme.rymFXParticle2Base.SetVtxAlpha(colors, offset, ref color);
							}
							if (--use_count == 0)
							{
								break;
							}
						}
					}
				}
			}
		}
		public override void Draw(UnityEngine.Camera camera)
		{
			if (!this.m_looped)
			{
				if (this.m_is_skip_calc_now)
				{
					return;
				}
			}
			base.Draw(camera);
		}
	}
}
