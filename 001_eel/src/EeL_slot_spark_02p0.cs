namespace eel
{
	/// <summary>
	/// Spark burst layer that emits one quad per frame with random direction, size and spin, and
	/// eases each one out over a life of 15 to 45 frames.
	/// </summary>
	internal class EeL_slot_spark_02p0 : rhyme.rymFXParticle2Base
	{
		private class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot; the emitter and animator both test for this exact
			/// value, so any other sentinel must be changed everywhere together.
			/// </summary>
			public float frame = 3.40282346638528E+38f;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			public float life;
			public UnityEngine.Vector3 speed;
			public UnityEngine.Quaternion rot;
			public float scale_x;
			public float scale_y;
			public float w0;
			public float w1;
		}

		private class Block
		{
			public int use_count;
			public int idx_top;

			/// <summary>
			/// Sixteen slots per block, each owning four consecutive vertices starting at idx_top +
			/// slot * 4.
			/// </summary>
			public EeL_slot_spark_02p0.Ptcl[] ptcls = new EeL_slot_spark_02p0.Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new EeL_slot_spark_02p0.Ptcl();
				}
			}
		}

		private EeL_slot_spark_02p0.Block[] m_blocks = new EeL_slot_spark_02p0.Block[1];

		public EeL_slot_spark_02p0() : base(0)
		{
		}

		public override void Init()
		{
			// Only 15 of the 16 slots are meant to be live at once; the cap itself is enforced by
			// CanEmit in the base class.
			m_max_ptcl_num = 15u;
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
			{
				new UnityEngine.Vector2(0f, 0f),
				new UnityEngine.Vector2(1f, 0f),
				new UnityEngine.Vector2(0f, 1f),
				new UnityEngine.Vector2(1f, 1f)
			};
			InitMesh(16, UnityEngine.Color.white * m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				// Blocks start 64 vertices apart, which is 16 slots times 4 vertices, so a second
				// block would begin at vertex 64.
				m_blocks[i] = new EeL_slot_spark_02p0.Block(i * 64);
			}
		}

		public override void Update(UnityEngine.Camera camera, float elapsed_frame)
		{
			ProcEmit(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
		}

		private void ProcEmit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float num = cur_frame - m_plug.start;
			bool flag = m_plug.IsEnable(cur_frame);
			if (flag && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					UnityEngine.Vector3 vector = m_plug.transform.position;
					// Emits one particle per elapsed frame; a 3-frame step leaves m_emit_frame
					// near -2 and runs the loop three times, once for each frame that was missed.
					for (; m_emit_frame <= 0f; m_emit_frame += 1f)
					{
						float frame = num;
						float num2 = frame / m_plug.frame_num;
						// How far in the past this emission falls, so a particle spawned late in a
						// long step starts already aged.
						float num3 = -m_emit_frame;
						float num4 = 30f + m_rand.GetFloatSymmetry(15f);
						// A particle that would already be past its life at spawn is skipped
						// instead of being allocated.
						if (num3 <= num4)
						{
							EeL_slot_spark_02p0.Ptcl ptcl = null;
							int num5 = m_find_x;
							int num6 = m_find_y;
							int num7 = 16;
							// Scans at most 16 slots, wrapping from the last free-slot hint, so a
							// full pool leaves ptcl null and nothing is emitted.
							while (num7 > 0)
							{
								EeL_slot_spark_02p0.Block block = m_blocks[num6];
								while (num5 < 16)
								{
									if (block.ptcls[num5].frame == 3.40282346638528E+38f)
									{
										ptcl = block.ptcls[num5];
										block.use_count++;
										m_active_num += 1;
										m_find_x = num5 + 1;
										m_find_y = num6;
										num7 = 0;
										break;
									}
									num5++;
									num7--;
								}
								num5 = 0;
								num6++;
								if (num6 >= 1)
								{
									num6 = 0;
								}
							}
							m_find_x = num5;
							m_find_y = num6;
							if (ptcl != null)
							{
								ptcl.life = num4;
								// A negative frame means a pending catch-up age; ProcAnim advances
								// such a particle by exactly that amount on its first frame.
								ptcl.frame = -num3;
								ptcl.init_pos = vector;
								float angle = m_rand.GetFloat(6.28318548f);
								ptcl.pos.x = rhyme.rymSinCos.Sin(angle) * 20f;
								ptcl.pos.y = rhyme.rymSinCos.Cos(angle) * 5f;
								ptcl.pos.z = 0f;
								rhyme.rymUtil.QuaternionZXY(out ptcl.rot, m_rand.GetFloatSymmetry(6.28318548f), 0f, 0f);
								ptcl.speed.x = 0f;
								ptcl.speed.y = 1f;
								ptcl.speed.z = 0f;
								rhyme.rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(1.57079637f), m_rand.GetFloatSymmetry(1.57079637f), m_rand.GetFloatSymmetry(1.57079637f));
								float num8 = 1f + m_rand.GetFloatSymmetry(1f);
								ptcl.speed.x *= num8;
								ptcl.speed.y *= num8;
								ptcl.speed.z *= num8;
								float num9 = m_rand.GetFloatSymmetry(12.5f);
								// Base size 50 plus or minus 12.5, so the side length lies between
								// 37.5 and 62.5.
								float scale_x = 25f * 2f + num9;
								float scale_y = 25f * 2f + num9;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								ptcl.w0 = 0f;
								ptcl.w1 = m_rand.GetFloatSymmetry(0.785398f);
							}
						}
					}
				}
			}
			ProcAnim(elapsed_frame);
		}

		private void ProcAnim(float elapsed_frame)
		{
			UnityEngine.Vector3 target;
			UnityEngine.Vector3 scale;
			UnityEngine.Quaternion rot_ptcl;
			rhyme.rymMatrix3x3 rm;
			UnityEngine.Vector3 vector;
			UnityEngine.Vector3 vector2;
			UnityEngine.Vector3 vector3;
			bool tRS = GetTRS(out target, out rot_ptcl, out scale, out rm, out vector, out vector2, out vector3);
			bool flag = elapsed_frame > 0f;
			UnityEngine.Color real_color = m_plug.real_color;
			UnityEngine.Color colora = new UnityEngine.Color();
			m_update_color = true;
			colora.r = real_color.r;
			colora.g = real_color.g;
			colora.b = real_color.b;
			bool flag2 = m_plug.update_color || m_update_color;
			UnityEngine.Quaternion quaternion = new UnityEngine.Quaternion();
			UnityEngine.Vector3 scale2 = new UnityEngine.Vector3(1f, 1f, 1f);
			UnityEngine.Vector2[] uvs = m_uvs;
			UnityEngine.Color[] colors = m_colors;
			foreach (EeL_slot_spark_02p0.Block block in m_blocks)
			{
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int num = block.use_count;
					// Walks slots downwards and stops once use_count live slots have been visited,
					// so trailing free slots are not touched.
					for (int j = 15; j >= 0; j--)
					{
						EeL_slot_spark_02p0.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.40282346638528E+38f)
						{
							int num2 = block.idx_top + (j << 2);
							float frame;
							float num3;
							float num4;
							if (flag)
							{
								if (ptcl.frame >= 0f)
								{
									frame = elapsed_frame;
									ptcl.frame += frame;
								}
								else
								{
									frame = -ptcl.frame;
									ptcl.frame = frame;
								}
								if (ptcl.frame > ptcl.life)
								{
									ClearVtx(num2);
									ptcl.frame = 3.40282346638528E+38f;
									block.use_count--;
									m_active_num--;
									num--;
									if (num == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									num4 = ptcl.frame;
									num3 = num4 / ptcl.life;
									float num5 = num3;
									float num6 = num5;
									// Ease-out curve t(2-t); the step multiplier 2 - ease falls
									// from 2 at birth to 1 at end of life, so sparks slow down as
									// they age.
									num5 = -num5 * (num5 - 2f);
									num6 = 2f - num5;
									frame *= num6;
									ptcl.pos.x += ptcl.speed.x * frame;
									ptcl.pos.y += ptcl.speed.y * frame;
									ptcl.pos.z += ptcl.speed.z * frame;
								}
							}
							else
							{
								num4 = ptcl.frame;
								num3 = num4 / ptcl.life;
							}
							float num7 = num3;
							// Spin angle is interpolated from w0 to w1 over the life and applied
							// on top of the random initial rotation.
							float z = ptcl.w0 + (ptcl.w1 - ptcl.w0) * num7;
							rhyme.rymUtil.QuaternionZXY(out quaternion, z, 0f, 0f);
							rhyme.rymUtil.QuaternionMul(ref quaternion, ref ptcl.rot);
							float num8 = num3;
							num8 = -num8 * (num8 - 2f);
							// Size grows up to 2.5 times along the same ease-out curve, reaching
							// it at t = 1.
							float num9 = 1f + 1.5f * num8;
							float num10 = 1f + 1.5f * num8;
							float num11 = 1f + 1.5f * num8;
							scale2.x = ptcl.scale_x * num9;
							scale2.y = ptcl.scale_y * num10;
							float num12;
							float num13 = num3;
							num13 *= num13;
							// Alpha fades as 1 - t squared, so it is 0.75 at half life and 0 at
							// death.
							num12 = 1f - num13;
							colora.a = real_color.a * num12;
							if (tRS)
							{
								vector.x = ptcl.pos.x * scale.x;
								vector.y = ptcl.pos.y * scale.y;
								vector.z = ptcl.pos.z * scale.z;
							}
							else
							{
								vector = ptcl.pos;
							}
							// Offsets the position by target, builds the axes and then removes
							// target again, so only the rotation is taken about the effect origin.
							rm.GetRotate(out vector, ref vector);
							rhyme.rymUtil.QuaternionMul(ref quaternion, ref rot_ptcl);
							vector.x += target.x;
							vector.y += target.y;
							vector.z += target.z;
							Rot2Vec(out vector2, out vector3, ref quaternion);
							vector.x -= target.x;
							vector.y -= target.y;
							vector.z -= target.z;
							float num14 = scale2.x * scale.x;
							float num15 = scale2.y * scale.y;
							vector2.x *= num14;
							vector2.y *= num14;
							vector2.z *= num14;
							vector3.x *= num15;
							vector3.y *= num15;
							vector3.z *= num15;
							SetVtxPos(num2, ref vector, ref vector2, ref vector3);
							// When the colour needs refreshing the full RGBA is written; otherwise
							// only alpha is updated.
							if (flag2)
							{
								rhyme.rymFXParticle2Base.SetVtxColor(colors, num2, ref colora);
							}
							else
							{
								rhyme.rymFXParticle2Base.SetVtxAlpha(colors, num2, ref colora);
							}
							num--;
							if (num == 0)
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
