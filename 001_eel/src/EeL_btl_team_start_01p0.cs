namespace eel
{
	/// <summary>
	/// One layer of horizontal streaks. Each particle lives 40 frames and a new one is emitted
	/// every 8 frames, so at most about 5 are alive at once, which matches m_max_ptcl_num.
	/// </summary>
	internal class EeL_btl_team_start_01p0 : rhyme.rymFXParticle2Base
	{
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
		public override void Init()
		{
			this.m_is_skip_calc_now = true;
			this.m_max_ptcl_num = 5u;
			UnityEngine.Vector2[] array = new UnityEngine.Vector2[]
			{
				new UnityEngine.Vector2(-0f, 1f),
				new UnityEngine.Vector2(0f, -0f),
				new UnityEngine.Vector2(1f, 1f),
				new UnityEngine.Vector2(1f, 0f)
			};
			base.InitMesh(16, new UnityEngine.Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, array);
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
			// num is the time since the plug's start, in frames. It is the base of the catch-up
			// mapping below.
			float num = cur_frame - this.m_plug.start;
			bool flag = this.m_plug.IsEnable(cur_frame);
			if (enable_skip)
			{
				if (!this.m_looped && flag)
				{
					if (elapsed_frame > 0f)
					{
						// num2 is where the previous update was on the same stretched timeline. It
						// stays unmapped when it is still negative, so the replayed span also
						// covers the time before the start.
						float num2 = num - elapsed_frame;
						if (num2 >= 0f)
						{
							if (num2 < 1f)
							{
								// The first frame of plug time is stretched to the full 40-frame
								// particle life. A value of 0.5 maps to 20, and 2.5 maps to 41.5.
								num2 = 40f * (num2 / 1f);
							}
							else
							{
								num2 = (num2 - 1f) + 40f;
							}
						}
						float num3;
						if (num < 1f)
						{
							num3 = 40f * (num / 1f);
						}
						else
						{
							// Once a full plug frame has passed, the catch-up is over and Draw
							// starts showing the layer.
							this.m_is_skip_calc_now = false;
							num3 = (num - 1f) + 40f;
						}
						// Replays the whole stretched span in one non-skipping pass. Particles
						// that would have been emitted and aged during it therefore appear at
						// their caught-up state.
						this.CalcEmit(num3 - num2, this.m_plug.start + num3, false);
						return;
					}
				}
			}
			if (flag)
			{
				if (base.CanEmit())
				{
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						UnityEngine.Vector3 position = this.m_plug.transform.position;
						while (this.m_emit_frame <= 0f)
						{
							// num4 and num5 are computed but never read in this layer.
							float num4 = num % this.m_plug.frame_num;
							float num5 = num4 / this.m_plug.frame_num;
							float num6 = -this.m_emit_frame;
							// A particle whose emission time lies more than a lifetime in the past
							// would already be dead, so no slot is taken. The timer still
							// advances.
							if (num6 <= 40f)
							{
								Ptcl ptcl = null;
								int num7 = this.m_find_x;
								int num8 = this.m_find_y;
								// Scans at most 16 slots, starting just after the last slot handed
								// out. When all 16 are busy, no particle is emitted.
								int i = 16;
								while (i > 0)
								{
									Block block = this.m_blocks[num8];
									while (num7 < 16)
									{
										if (block.ptcls[num7].frame == float.MaxValue)
										{
											Ptcl ptcl2 = block.ptcls[num7];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = num7 + 1;
											this.m_find_y = num8;
											ptcl = ptcl2;
											i = 0;
											break;
										}
										num7++;
										i--;
									}
									num7 = 0;
									if (++num8 >= 1)
									{
										num8 = 0;
									}
								}
								this.m_find_x = num7;
								this.m_find_y = num8;
								if (ptcl != null)
								{
									// A negative frame marks how late the particle was born within
									// this step. CalcPtcl turns it positive on its first update
									// instead of adding elapsed_frame.
									ptcl.frame = -num6;
									ptcl.init_pos = position;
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
			UnityEngine.Vector3 cam_pos = default(UnityEngine.Vector3);
			UnityEngine.Vector3 emit_scale = default(UnityEngine.Vector3);
			UnityEngine.Vector3 axis_x = default(UnityEngine.Vector3);
			UnityEngine.Vector3 axis_y = default(UnityEngine.Vector3);
			UnityEngine.Quaternion quaternion = default(UnityEngine.Quaternion);
			rhyme.rymMatrix3x3 rymMatrix3x;
			bool tRS = this.GetTRS(out emit_pos, out quaternion, out emit_scale, out rymMatrix3x, out cam_pos, out axis_x, out axis_y);
			bool flag = elapsed_frame > 0f;
			UnityEngine.Color real_color = this.m_plug.real_color;
			UnityEngine.Color color = default(UnityEngine.Color);
			this.m_update_color = true;
			color.r = real_color.r;
			color.g = real_color.g;
			color.b = real_color.b;
			bool flag2 = this.m_plug.update_color || this.m_update_color;
			UnityEngine.Vector3 a = new UnityEngine.Vector3(1f, 0f, 0f);
			UnityEngine.Vector3 a2 = new UnityEngine.Vector3(0f, 1f, 0f);
			UnityEngine.Vector3 scale = new UnityEngine.Vector3(1f, 1f, 1f);
			UnityEngine.Vector2[] array = this.m_uvs;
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
					int num = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							// Each particle owns four consecutive vertices, so slot j starts at
							// idx_top + 4*j.
							int offset = block.idx_top + (j << 2);
							float num4;
							float num3;
							float num9;
							if (flag)
							{
								if (ptcl.frame >= 0f)
								{
									num4 = elapsed_frame;
									ptcl.frame += num4;
								}
								else
								{
									num4 = -ptcl.frame;
									ptcl.frame = num4;
								}
								if (ptcl.frame > 40f)
								{
									base.ClearVtx(offset);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									// num counts the live particles left in this block, so the
									// scan stops once all of them are handled.
									if (--num == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									num9 = ptcl.frame;
									num3 = num9 * 0.025f;
									float num5 = 0f;
									float num6 = num3;
									if (num6 < 0.6f)
									{
										// Speed is 15 units per frame for the first 60% of life,
										// then eases quadratically down to 1 at the end.
										num6 *= 1.666667f;
										num5 = 15f;
									}
									else
									{
										num6 = (num6 - 0.6f) * 2.5f;
										num6 *= num6;
										num5 = 15f + -14f * num6;
									}
									num4 = num5 * num4;
									ptcl.pos.x += ptcl.speed.x * num4;
									ptcl.pos.y += ptcl.speed.y * num4;
									ptcl.pos.z += ptcl.speed.z * num4;
								}
							}
							else
							{
								num9 = ptcl.frame;
								num3 = num9 * 0.025f;
							}
							UnityEngine.Vector3 vec = a;
							UnityEngine.Vector3 vec2 = a2;
							float num10 = 0f;
							float num7 = num3;
							if (num7 < 0.6f)
							{
								num7 *= 1.666667f;
								num10 = 1f + 0f * num7;
							}
							else
							{
								num7 = (num7 - 0.6f) * 2.5f;
								num7 *= num7;
								// Width holds at 60 and then shrinks quadratically to 5% by the
								// end of life. Height stays at 45.
								num10 = 1f + -0.95f * num7;
							}
							scale.x = 60f * num10;
							scale.y = 45f;
							float a3 = 0f;
							float num8 = num3;
							if (num8 < 0.7f)
							{
								num8 *= 1.428571f;
								num8 *= num8;
								a3 = 0.753425f + 0f * num8;
							}
							else
							{
								num8 = (num8 - 0.7f) * 3.333333f;
								// Alpha holds at 0.753425 until 70% of life, then fades out along
								// an ease-out curve, reaching 0 at frame 40.
								num8 = -num8 * (num8 - 2f);
								a3 = 0.753425f + -0.753425f * num8;
							}
							color.a = real_color.a * a3;
							if (tRS)
							{
								cam_pos.x = ptcl.pos.x * emit_scale.x;
								cam_pos.y = ptcl.pos.y * emit_scale.y;
								cam_pos.z = ptcl.pos.z * emit_scale.z;
							}
							else
							{
								cam_pos = ptcl.pos;
							}
							rymMatrix3x.GetRotate(out cam_pos, ref cam_pos);
							base.Rot2Vec(ref vec, ref vec2, ref rymMatrix3x);
							cam_pos.x += emit_pos.x;
							cam_pos.y += emit_pos.y;
							cam_pos.z += emit_pos.z;
							// This undoes the add just above, so the position stays relative to
							// the emitter.
							cam_pos.x -= emit_pos.x;
							cam_pos.y -= emit_pos.y;
							cam_pos.z -= emit_pos.z;
							float num11 = scale.x * emit_scale.x;
							float num12 = scale.y * emit_scale.y;
							vec.x *= num11;
							vec.y *= num11;
							vec.z *= num11;
							vec2.x *= num12;
							vec2.y *= num12;
							vec2.z *= num12;
							base.SetVtxPos(offset, ref cam_pos, ref vec, ref vec2);
							if (flag2)
							{
								rhyme.rymFXParticle2Base.SetVtxColor(colors, offset, ref color);
							}
							else
							{
								rhyme.rymFXParticle2Base.SetVtxAlpha(colors, offset, ref color);
							}
							if (--num == 0)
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
				// Until catch-up has passed the first plug frame, nothing is drawn, so a
				// half-simulated first frame is never shown.
				if (this.m_is_skip_calc_now)
				{
					return;
				}
			}
			base.Draw(camera);
		}
	}
}
