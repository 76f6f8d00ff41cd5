using UnityEngine;

namespace eel
{
	/// <summary>
	/// Particle effect that emits at most two quads, 12 frames apart. Each quad fades from white to
	/// blue and to transparent while stretching up to 8 times over 60 frames.
	/// </summary>
	internal class EeL_btl_team_draw_01p4 : rhyme.rymFXParticle2Base
	{
		public EeL_btl_team_draw_01p4() : base(5)
		{
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 5U;
			Vector2[] r2 = new Vector2[]
			{
				new Vector2(0f, 0f),
				new Vector2(0.625f, 0f),
				new Vector2(0f, 0.125f),
				new Vector2(0.625f, 0.125f)
			};
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, r2);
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
			float num = cur_frame - (float)this.m_plug.start;
			bool flag = this.m_plug.IsEnable(cur_frame);
			if (flag)
			{
				if (base.CanEmit())
				{
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 position = this.m_plug.transform.position;
						// The step is 12 frames. Because m_emit_count caps emissions at two for
						// the object's lifetime, the second quad starts 12 frames after the first.
						for (; this.m_emit_frame <= 0f; this.m_emit_frame += 12f)
						{
							float num2 = num;
							float num3 = num2 / (float)this.m_plug.frame_num;
							float num4 = -this.m_emit_frame;
							// The count is raised before the slot search, so an emission dropped
							// for lack of a free slot still uses up one of the two.
							if (num4 <= 60f && this.m_emit_count < 2)
							{
								this.m_emit_count++;
								EeL_btl_team_draw_01p4.Ptcl ptcl = null;
								int num5 = this.m_find_x;
								int num6 = this.m_find_y;
								int num7 = 16;
								while (num7 > 0)
								{
									EeL_btl_team_draw_01p4.Block block = this.m_blocks[num6];
									while (num5 < 16)
									{
										EeL_btl_team_draw_01p4.Ptcl ptcl2 = block.ptcls[num5];
										if (ptcl2.frame == 3.40282347E+38f)
										{
											ptcl = ptcl2;
											block.use_count++;
											this.m_active_num++;
											num5++;
											this.m_find_x = num5;
											this.m_find_y = num6;
											num7 = 0;
											break;
										}
										num5++;
										num7--;
									}
									num5 = 0;
									if (++num6 >= 1)
									{
										num6 = 0;
									}
								}
								this.m_find_x = num5;
								this.m_find_y = num6;
								if (ptcl != null)
								{
									// A negative frame holds the overshoot until the first draw
									// turns it into the particle's starting age.
									ptcl.frame = -num4;
									ptcl.init_pos = position;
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
			Vector3 hlocal_pos;
			Vector3 local_scale;
			Quaternion quaternion;
			rhyme.rymMatrix3x3 rotate_mtx;
			bool trs = base.GetTRS(out hlocal_pos, out quaternion, out local_scale, out rotate_mtx, out Vector3 vector, out Vector3 x, out Vector3 y);
			bool flag = elapsed_frame > 0f;
			Color real_color = this.m_plug.real_color;
			Color color;
			color = new Color();
			this.m_update_color = true;
			// Blue stays at the tint's blue the whole time. Only red, green and alpha are animated
			// below.
			color.b = real_color.b;
			Vector3 vector2 = new Vector3(1f, 0f, 0f);
			Vector3 vector3 = new Vector3(0f, 1f, 0f);
			Vector3 vector4 = new Vector3(1f, 1f, 1f);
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
					int num = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_team_draw_01p4.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.40282347E+38f)
						{
							int num2 = block.idx_top + (j << 2);
							float num3;
							float num4;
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
								if (ptcl.frame > 60f)
								{
									base.ClearVtx(num2);
									ptcl.frame = 3.40282347E+38f;
									block.use_count--;
									this.m_active_num--;
									if (--num == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									// num3 is normalised life, from 0 to 1 over 60 frames.
									num3 = ptcl.frame * 0.016667f;
								}
							}
							else
							{
								num4 = ptcl.frame;
								num3 = num4 * 0.016667f;
							}
							x = vector2;
							y = vector3;
							float r = num3;
							float num5;
							float num6;
							// For the first 20% of life the size holds at 300 by 60. After that
							// both axes grow linearly to 8 times. For example, num3 = 0.6 gives r
							// = 0.5 and a scale of 4.5, so the quad is 1350 by 270.
							if (r < 0.2f)
							{
								r *= 5f;
								num5 = 1f;
								num6 = 1f;
							}
							else
							{
								r = (r - 0.2f) * 1.25f;
								num5 = 1f + 7f * r;
								num6 = 1f + 7f * r;
							}
							vector4.x = 300f * num5;
							vector4.y = 60f * num6;
							float r2 = num3;
							float num7;
							float num8;
							// Red and green drop from white to (0.252, 0.503) by 20% of life. They
							// then fall linearly to zero, leaving blue alone.
							if (r2 < 0.2f)
							{
								r2 *= 5f;
								num7 = 1f + -0.747554f * r2;
								num8 = 1f + -0.497065f * r2;
							}
							else
							{
								r2 = (r2 - 0.2f) * 1.25f;
								num7 = 0.252446f + -0.252446f * r2;
								num8 = 0.502935f + -0.502935f * r2;
							}
							color.r = real_color.r * num7;
							color.g = real_color.g * num8;
							float r3 = num3;
							float num9;
							// Alpha stays full for the first 20% of life and then fades linearly
							// to zero at frame 60.
							if (r3 < 0.2f)
							{
								r3 *= 5f;
								num9 = 1f;
							}
							else
							{
								r3 = (r3 - 0.2f) * 1.25f;
								num9 = 1f - r3;
							}
							color.a = real_color.a * num9;
							if (trs)
							{
								vector.x = ptcl.pos.x * local_scale.x;
								vector.y = ptcl.pos.y * local_scale.y;
								vector.z = ptcl.pos.z * local_scale.z;
							}
							else
							{
								vector = ptcl.pos;
							}
							rotate_mtx.GetRotate(out vector, ref vector);
							// Unit axes are rotated before scaling, so the stretch follows the
							// effect's rotation.
							base.Rot2Vec(ref x, ref y, ref rotate_mtx);
							vector.x += hlocal_pos.x;
							vector.y += hlocal_pos.y;
							vector.z += hlocal_pos.z;
							vector.x -= hlocal_pos.x;
							vector.y -= hlocal_pos.y;
							vector.z -= hlocal_pos.z;
							// The animated size is multiplied by the transform's scale, which
							// makes the 300 by 60 base into local units.
							float num10 = vector4.x * local_scale.x;
							float num11 = vector4.y * local_scale.y;
							x.x *= num10;
							x.y *= num10;
							x.z *= num10;
							y.x *= num11;
							y.y *= num11;
							y.z *= num11;
							base.SetVtxPos(num2, ref vector, ref x, ref y);
							rhyme.rymFXParticle2Base.SetVtxColor(colors, num2, ref color);
							if (--num == 0)
							{
								break;
							}
						}
					}
				}
			}
		}

		private EeL_btl_team_draw_01p4.Block[] m_blocks = new EeL_btl_team_draw_01p4.Block[1];

		private class Ptcl
		{
			public Vector3 pos;

			public Vector3 init_pos;

			public float frame = 3.40282347E+38f;
		}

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
