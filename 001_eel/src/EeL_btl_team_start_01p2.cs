namespace eel
{
	/// <summary>
	/// A scatter layer with a 20-frame life and an emission every 4 frames, so at most 5 live
	/// particles. It has no catch-up pass and no Draw override.
	/// </summary>
	internal class EeL_btl_team_start_01p2 : rhyme.rymFXParticle2Base
	{
        private class Ptcl
		{
			public UnityEngine.Vector3 pos = default(UnityEngine.Vector3);
			public UnityEngine.Vector3 init_pos = default(UnityEngine.Vector3);
			public UnityEngine.Quaternion rot = default(UnityEngine.Quaternion);
			public float scale_x = 0f;
			public float scale_y = 0f;
			public uint unique = 0u;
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
		public EeL_btl_team_start_01p2() : base(6)
		{
		}
		public override void Init()
		{
			this.m_max_ptcl_num = 5u;
			UnityEngine.Vector2[] array = new UnityEngine.Vector2[]
			{
				default(UnityEngine.Vector2),
				default(UnityEngine.Vector2),
				default(UnityEngine.Vector2),
				default(UnityEngine.Vector2)
			};
            base.InitMesh(16,
			new UnityEngine.Color(1f, 1f, 0.502935f, 1f) *
			this.m_plug.real_color, array);
			for (int i = 0; i < 1; i++)
			{
				this.m_blocks[i] = new Block(i * 64);
			}
		}
		public override void Update(UnityEngine.Camera camera, float elapsed_frame)
		{
			float cur_frame = this.m_fx.GetCurFrame();
			CalcEmit(elapsed_frame, cur_frame, true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}
		private void CalcEmit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float num = cur_frame - this.m_plug.start;
			bool flag = this.m_plug.IsEnable(cur_frame);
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
							float num2 = num;
							float num3 = num2 / this.m_plug.frame_num;
							float num4 = -this.m_emit_frame;
							// Emissions more than one 20-frame lifetime late are dropped.
							if (num4 <= 20f)
							{
								Ptcl ptcl = null;
								int num5 = this.m_find_x;
								int num6 = this.m_find_y;
								int i = 16;
								while (i > 0)
								{
									Block block = this.m_blocks[num6];
									while (num5 < 16)
									{
										if (block.ptcls[num5].frame == float.MaxValue)
										{
											Ptcl ptcl2 = block.ptcls[num5];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = num5 + 1;
											this.m_find_y = num6;
											ptcl = ptcl2;
											i = 0;
											break;
										}
										num5++;
										i--;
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
									ptcl.frame = -num4;
									ptcl.init_pos = position;
									float floatRange = this.m_rand.GetFloat(6.283185f);
									// The square root of a uniform value spreads points evenly
									// over the 50-unit disc instead of bunching them at the
									// centre.
									float num7 = rhyme.rymUtil.FastSqrt(this.m_rand.GetFloat());
									ptcl.pos.x = num7 * rhyme.rymSinCos.Sin(floatRange) * 50f;
									ptcl.pos.y = num7 * rhyme.rymSinCos.Cos(floatRange) * 50f;
									ptcl.pos.z = 0f;
									float x = this.m_rand.GetFloatSymmetry(6.283185f);
									rhyme.rymUtil.QuaternionZXY(out ptcl.rot, x, 0f, 0f);
									float rand_scale = this.m_rand.GetFloatSymmetry(50f);
									// The same random offset is used on both axes, so each sprite
									// stays square, with a side between 100 and 200.
									float scale_x = 120f + 30f + rand_scale;
									float scale_y = 120f + 30f + rand_scale;
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
									// Bits 16 and 17 of this value later pick the horizontal and
									// vertical mirroring of the sprite.
									ptcl.unique = this.m_rand.GetUIntMax();
								}
							}
							this.m_emit_frame += 4f;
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
			UnityEngine.Vector2 vector = new UnityEngine.Vector2(0f, 0f);
			UnityEngine.Vector2 vector2 = new UnityEngine.Vector2(1f, 1f);
			UnityEngine.Vector2 left = default(UnityEngine.Vector2);
			UnityEngine.Vector2 right = default(UnityEngine.Vector2);
			UnityEngine.Color real_color = this.m_plug.real_color;
			UnityEngine.Color color = default(UnityEngine.Color);
			this.m_update_color = true;
			// The blue scale 0.502935 matches the tint given to InitMesh.
			color.b = real_color.b * 0.502935f;
			UnityEngine.Quaternion quaternion2 = default(UnityEngine.Quaternion);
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
							int offset = block.idx_top + (j << 2);
							float num2;
							if (flag)
							{
								if (ptcl.frame >= 0f)
								{
									float num3 = elapsed_frame;
									ptcl.frame += num3;
								}
								else
								{
									float num4 = -ptcl.frame;
									ptcl.frame = num4;
								}
								if (ptcl.frame > 20f)
								{
									base.ClearVtx(offset);
									ptcl.frame = float.MaxValue;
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
									float num5 = ptcl.frame;
									// Normalized life: 0.05 equals 1/20.
									num2 = num5 * 0.05f;
								}
							}
							else
							{
								float num5 = ptcl.frame;
								num2 = num5 * 0.05f;
							}
							quaternion2 = ptcl.rot;
							float num6 = 1f;
							float num7 = 1f;
							float num8 = num2;
							if (num8 < 0.5f)
							{
								num8 *= 2f;
								// Size grows from 80% to 100% by mid-life, then shrinks to 50% at
								// death.
								num6 = 0.8f + 0.2f * num8;
								num7 = 0.8f + 0.2f * num8;
							}
							else
							{
								num8 = (num8 - 0.5f) * 2f;
								num6 = 1f + -0.5f * num8;
								num7 = 1f + -0.5f * num8;
							}
							scale.x = ptcl.scale_x * num6;
							scale.y = ptcl.scale_y * num7;
							float num9 = 0f;
							float num10 = 0f;
							float num11 = num2;
							// Red and green ease from 0.753425 and 0.706458 both down to 0.502935
							// at the end, meeting the blue tint.
							num11 = -num11 * (num11 - 2f);
							num9 = 0.753425f + -0.25049f * num11;
							num10 = 0.706458f + -0.203523f * num11;
							color.r = real_color.r * num9;
							color.g = real_color.g * num10;
							float a = 1f;
							float num12 = num2;
							num12 *= num12;
							// Alpha is 1 - t²: 0.75 at mid-life and 0 at frame 20.
							a = 1f - num12;
							color.a = real_color.a * a;
							// Swapping the UV corners mirrors the sprite. Each axis depends on its
							// own bit of unique.
							if ((ptcl.unique & 65536u) == 0u)
							{
								left.x = vector2.x;
								right.x = vector.x;
							}
							else
							{
								left.x = vector.x;
								right.x = vector2.x;
							}
							if ((ptcl.unique & 131072u) == 0u)
							{
								left.y = vector2.y;
								right.y = vector.y;
							}
							else
							{
								left.y = vector.y;
								right.y = vector2.y;
							}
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
							cam_pos.x += emit_pos.x;
							cam_pos.y += emit_pos.y;
							cam_pos.z += emit_pos.z;
							// The quad axes come from the particle's own random Z rotation.
							base.Rot2VecBB(out axis_x, out axis_y, ref quaternion2);
							cam_pos.x -= emit_pos.x;
							cam_pos.y -= emit_pos.y;
							cam_pos.z -= emit_pos.z;
							float num13 = scale.x * emit_scale.x;
							float num14 = scale.y * emit_scale.y;
							axis_x.x *= num13;
							axis_x.y *= num13;
							axis_x.z *= num13;
							axis_y.x *= num14;
							axis_y.y *= num14;
							axis_y.z *= num14;
							base.SetVtxPos(offset, ref cam_pos, ref axis_x, ref axis_y);
							rhyme.rymFXParticle2Base.SetVtxUV(array, offset, ref left, ref right);
							rhyme.rymFXParticle2Base.SetVtxColor(colors, offset, ref color);
							if (--num == 0)
							{
								break;
							}
						}
					}
				}
			}
		}
	}
}
