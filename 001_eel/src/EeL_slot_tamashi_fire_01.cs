namespace eel
{
	// BAMAAzEABAADAAIxAAI1AAIxAAI1AAdlZl9zbG90X2ZpcmVfYQAHZWZfc2xvdF9maXJlX2IAB2VmX3Nsb3RfdGFtYXNoaV9hAAdlZl9zbG90X3RhbWFzaGlfYgA8AAAAHgAAADwAAAABAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8BAAAAAAAAAPgqAQBcKwAAAAClQwAAIEIAAAAAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgMAXCsAAAAAIEEAACBCAAAAANQrAAADAAAAAAAAAM3MzD4AAIA/AACAQAAAgEAAAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/3isAAAMAAAAAAAAAAAAAPwAAgD8AAIA/AACAPwAAgD8AAAAAAACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD/gLgEAqC8AAAAAAAAQJwAAn6qqPgAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAIMIAAAAA4C4BAKgvAQAAAAAAFk4AABZOAAAQJwEAAACAPgAAgD8AAAAAAAAAAPgqAwDAKwAAAwAAAAAAAAAAAIA+AACAPwAAAAAAAAzCAAAWwwAAAAAAAAzCAAAAAAAAAAAAAAzCAAAAANQrAAAEAAAAAAAAAAAAgD4zMzM/AACAPwAAoEEAAKBBAACAPwAAgD8AAIA/AACAP83MjD+amZk/AACAPwAAgD8AAIA/AACAP94rAAADAAAAAAAAAM3MzD0AAIA/AACAPwAAgD8AAIA/AAAAAAAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/4C4BAEQvAAACAAAAAAAAAAEBAAAAABZDAAAWQwAAAAAAAAAAAAAAAJqZGT8AAAAAAAAAAAAAgD8AAIA/ECcAAJ+qqj4AAIA/AAAAAAAAAADgLgEAqC8CAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==
	[UnityEngine.AddComponentMenu("EeL/EeL_slot_tamashi_fire_01")]
	public class EeL_slot_tamashi_fire_01 : rhyme.rymFXScript
	{
		protected override void IS()
		{
			base._init("BAMAAzEABAADAAIxAAI1AAIxAAI1AAdlZl9zbG90X2ZpcmVfYQAHZWZfc2xvdF9maXJlX2IAB2VmX3Nsb3RfdGFtYXNoaV9hAAdlZl9zbG90X3RhbWFzaGlfYgA8AAAAHgAAADwAAAABAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8BAAAAAAAAAPgqAQBcKwAAAAClQwAAIEIAAAAAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgMAXCsAAAAAIEEAACBCAAAAANQrAAADAAAAAAAAAM3MzD4AAIA/AACAQAAAgEAAAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/3isAAAMAAAAAAAAAAAAAPwAAgD8AAIA/AACAPwAAgD8AAAAAAACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD/gLgEAqC8AAAAAAAAQJwAAn6qqPgAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAIMIAAAAA4C4BAKgvAQAAAAAAFk4AABZOAAAQJwEAAACAPgAAgD8AAAAAAAAAAPgqAwDAKwAAAwAAAAAAAAAAAIA+AACAPwAAAAAAAAzCAAAWwwAAAAAAAAzCAAAAAAAAAAAAAAzCAAAAANQrAAAEAAAAAAAAAAAAgD4zMzM/AACAPwAAoEEAAKBBAACAPwAAgD8AAIA/AACAP83MjD+amZk/AACAPwAAgD8AAIA/AACAP94rAAADAAAAAAAAAM3MzD0AAIA/AACAPwAAgD8AAIA/AAAAAAAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/4C4BAEQvAAACAAAAAAAAAAEBAAAAABZDAAAWQwAAAAAAAAAAAAAAAJqZGT8AAAAAAAAAAAAAgD8AAIA/ECcAAJ+qqj4AAIA/AAAAAAAAAADgLgEAqC8CAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==");
		}

		/// <summary>
		/// Factory for the layers named in the definition; an index outside 0 to 2 yields null.
		/// </summary>
		protected override rhyme.rymFXObject O(int idx, object[] args)
		{
			if (idx == 0)
			{
				return new EeL_slot_tamashi_fire_01p0();
			}
			if (idx == 1)
			{
				return new EeL_slot_tamashi_fire_01p1();
			}
			if (idx == 2)
			{
				return new EeL_slot_tamashi_fire_01p2();
			}
			return null;
		}

		public override uint GetStamp()
		{
			return 2014071712u;
		}

		public override string GetName()
		{
			return "EeL_slot_tamashi_fire_01";
		}
	}

	/// <summary>
	/// Single billboard that turns a full revolution, pulses in height and rotates its UVs, over a
	/// fixed 30-frame life.
	/// </summary>
	internal class EeL_slot_tamashi_fire_01p0 : rhyme.rymFXParticle2Base
	{
		private class Ptcl
		{
			public float frame = 3.40282346638528E+38f;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
		}

		private class Block
		{
			public int use_count;
			public int idx_top;

			public EeL_slot_tamashi_fire_01p0.Ptcl[] ptcls = new EeL_slot_tamashi_fire_01p0.Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new EeL_slot_tamashi_fire_01p0.Ptcl();
				}
			}
		}

		private EeL_slot_tamashi_fire_01p0.Block[] m_blocks = new EeL_slot_tamashi_fire_01p0.Block[1];

		public EeL_slot_tamashi_fire_01p0() : base(0)
		{
		}

		public override void Init()
		{
			// One live particle at a time, re-emitted every 30 frames, so each one dies just as
			// the next starts.
			m_max_ptcl_num = 1u;
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
			{
				new UnityEngine.Vector2(0f, 0f),
				new UnityEngine.Vector2(0f, 0f),
				new UnityEngine.Vector2(0f, 0f),
				new UnityEngine.Vector2(0f, 0f)
			};
			InitMesh(16, UnityEngine.Color.white * m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new EeL_slot_tamashi_fire_01p0.Block(i * 64);
			}
		}

		public override void Update(UnityEngine.Camera camera, float elapsed_frame)
		{
			ProcEmit(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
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
					// Emission period and lifetime are both 30 frames, so the spinning quad loops
					// seamlessly.
					for (; m_emit_frame <= 0f; m_emit_frame += 30f)
					{
						float frame = num;
						float num2 = frame / m_plug.frame_num;
						float num3 = -m_emit_frame;
						if (num3 <= 30f)
						{
							EeL_slot_tamashi_fire_01p0.Ptcl ptcl = null;
							int num4 = m_find_x;
							int num5 = m_find_y;
							int num6 = 16;
							while (num6 > 0)
							{
								EeL_slot_tamashi_fire_01p0.Block block = m_blocks[num5];
								while (num4 < 16)
								{
									if (block.ptcls[num4].frame == 3.40282346638528E+38f)
									{
										ptcl = block.ptcls[num4];
										block.use_count++;
										m_active_num += 1;
										m_find_x = num4 + 1;
										m_find_y = num5;
										num6 = 0;
										break;
									}
									num4++;
									num6--;
								}
								num4 = 0;
								num5++;
								if (num5 >= 1)
								{
									num5 = 0;
								}
							}
							m_find_x = num4;
							m_find_y = num5;
							if (ptcl != null)
							{
								ptcl.frame = -num3;
								ptcl.init_pos = vector;
								ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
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
			UnityEngine.Vector2 left = new UnityEngine.Vector2(0f, 0f);
			UnityEngine.Vector2 right = new UnityEngine.Vector2(1f, 1f);
			UnityEngine.Vector2 left2 = new UnityEngine.Vector2();
			UnityEngine.Vector2 right2 = new UnityEngine.Vector2();
			UnityEngine.Color colora = new UnityEngine.Color(m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a);
			bool flag2 = m_plug.update_color || m_update_color;
			UnityEngine.Quaternion quaternion = new UnityEngine.Quaternion();
			UnityEngine.Vector3 scale2 = new UnityEngine.Vector3(1f, 1f, 1f);
			UnityEngine.Vector2[] uvs = m_uvs;
			UnityEngine.Color[] colors = m_colors;
			foreach (EeL_slot_tamashi_fire_01p0.Block block in m_blocks)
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
						EeL_slot_tamashi_fire_01p0.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.40282346638528E+38f)
						{
							int num2 = block.idx_top + (j << 2);
							float frame;
							float num3;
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
								if (ptcl.frame > 30f)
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
									float frame2 = ptcl.frame;
									// 0.033333 is 1/30, turning age in frames into a 0 to 1 life
									// fraction.
									num3 = frame2 * 0.033333f;
								}
							}
							else
							{
								float frame2 = ptcl.frame;
								num3 = frame2 * 0.033333f;
							}
							float num4 = num3;
							float z = 6.28318548f * num4;
							rhyme.rymUtil.QuaternionZXY(out quaternion, z, 0f, 0f);
							float num5;
							float num6 = num3;
							// Height keyframes: rises from 1 to 1.5 over the first fifth, falls to
							// 0.8 by t = 0.8, then returns to 1 at the end.
							if (num6 < 0.2f)
							{
								num6 *= 5f;
								num5 = 1f + 0.5f * num6;
							}
							else if (num6 < 0.8f)
							{
								num6 = (num6 - 0.2f) * 1.66666675f;
								num5 = 1.5f + -0.7f * num6;
							}
							else
							{
								num6 = (num6 - 0.8f) * 5f;
								num5 = 0.8f + 0.2f * num6;
							}
							scale2.x = 128f;
							scale2.y = 128f * num5;
							left2.x = left.x;
							right2.x = right.x;
							left2.y = left.y;
							right2.y = right.y;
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
							rm.GetRotate(out vector, ref vector);
							vector.x += target.x;
							vector.y += target.y;
							vector.z += target.z;
							Rot2VecBB(out vector2, out vector3, ref quaternion);
							vector.x -= target.x;
							vector.y -= target.y;
							vector.z -= target.z;
							float num7 = scale2.x * scale.x;
							float num8 = scale2.y * scale.y;
							// Shifts the quad down along its up axis by 4% of its scaled height.
							float num9 = -0.04f * num8;
							vector.x += vector3.x * num9;
							vector.y += vector3.y * num9;
							vector.z += vector3.z * num9;
							vector2.x *= num7;
							vector2.y *= num7;
							vector2.z *= num7;
							vector3.x *= num8;
							vector3.y *= num8;
							vector3.z *= num8;
							SetVtxPos(num2, ref vector, ref vector2, ref vector3);
							float num10;
							float num11 = num3;
							// UVs turn through one full revolution, matching the quad spin, so the
							// texture turns at twice that rate on screen.
							num10 = -6.28318548f * num11;
							rhyme.rymFXParticle2Base.SetVtxUVRot(uvs, num2, -num10, ref left2, ref right2);
							if (flag2)
							{
								rhyme.rymFXParticle2Base.SetVtxColor(colors, num2, ref colora);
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

	/// <summary>
	/// Flame tongues emitted every 15 frames, drifting up and slightly sideways, with green and
	/// blue fading on their own curves.
	/// </summary>
	internal class EeL_slot_tamashi_fire_01p1 : rhyme.rymFXParticle2Base
	{
		private class Ptcl
		{
			public float frame = 3.40282346638528E+38f;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			public UnityEngine.Vector3 speed;
			public UnityEngine.Quaternion rot;
			public float scale_x;
			public float scale_y;
			public float w0;
			public float w1;
			public float w2;
			public float w3;
			public float w4;
			public float w5;
		}

		private class Block
		{
			public int use_count;
			public int idx_top;

			public EeL_slot_tamashi_fire_01p1.Ptcl[] ptcls = new EeL_slot_tamashi_fire_01p1.Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new EeL_slot_tamashi_fire_01p1.Ptcl();
				}
			}
		}

		private EeL_slot_tamashi_fire_01p1.Block[] m_blocks = new EeL_slot_tamashi_fire_01p1.Block[1];

		public EeL_slot_tamashi_fire_01p1() : base(1)
		{
		}

		public override void Init()
		{
			// Life 30 and period 15 mean at most two tongues overlap.
			m_max_ptcl_num = 2u;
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
				m_blocks[i] = new EeL_slot_tamashi_fire_01p1.Block(i * 64);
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
					for (; m_emit_frame <= 0f; m_emit_frame += 15f)
					{
						float frame = num;
						float num2 = frame / m_plug.frame_num;
						float num3 = -m_emit_frame;
						if (num3 <= 30f)
						{
							EeL_slot_tamashi_fire_01p1.Ptcl ptcl = null;
							int num4 = m_find_x;
							int num5 = m_find_y;
							int num6 = 16;
							while (num6 > 0)
							{
								EeL_slot_tamashi_fire_01p1.Block block = m_blocks[num5];
								while (num4 < 16)
								{
									if (block.ptcls[num4].frame == 3.40282346638528E+38f)
									{
										ptcl = block.ptcls[num4];
										block.use_count++;
										m_active_num += 1;
										m_find_x = num4 + 1;
										m_find_y = num5;
										num6 = 0;
										break;
									}
									num4++;
									num6--;
								}
								num4 = 0;
								num5++;
								if (num5 >= 1)
								{
									num5 = 0;
								}
							}
							m_find_x = num4;
							m_find_y = num5;
							if (ptcl != null)
							{
								ptcl.frame = -num3;
								ptcl.init_pos = vector;
								ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
								float floatSymmetry = m_rand.GetFloatSymmetry(0.174533f);
								// Tilt centred at -0.087 rad (about -5 degrees) with a spread of
								// plus or minus 10 degrees.
								rhyme.rymUtil.QuaternionZXY(out ptcl.rot, -0.087266f + floatSymmetry, 0f, 0f);
								// Unit vector about 15 degrees from vertical (sin and cos of 15
								// degrees), then jittered by up to 15 degrees on each axis.
								ptcl.speed.x = 0.258819f;
								ptcl.speed.y = 0.965926f;
								ptcl.speed.z = 0f;
								rhyme.rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.261799f), m_rand.GetFloatSymmetry(0.261799f), m_rand.GetFloatSymmetry(0.261799f));
								float floatSymmetry2 = m_rand.GetFloatSymmetry(32f);
								float scale_x = 128f + floatSymmetry2;
								float scale_y = 128f + floatSymmetry2;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								// Green keys w0, w1, w2 and blue keys w3, w4, w5; each nonzero key
								// is scaled by a random factor, w0 for example to between 0.36 and
								// 1 of its base.
								ptcl.w0 = 0.753425f * (1f - m_rand.GetFloat(0.64f));
								ptcl.w1 = 0.377691f * (1f - m_rand.GetFloat(0.64f));
								ptcl.w2 = 0f;
								ptcl.w3 = 0.252446f * (1f - m_rand.GetFloat(0.32f));
								ptcl.w4 = 0f;
								ptcl.w5 = 0f;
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
			// Red is copied once outside the loop; green, blue and alpha are rewritten for every
			// particle before use.
			m_update_color = true;
			colora.r = real_color.r;
			UnityEngine.Quaternion quaternion = new UnityEngine.Quaternion();
			UnityEngine.Vector3 scale2 = new UnityEngine.Vector3(1f, 1f, 1f);
			UnityEngine.Vector2[] uvs = m_uvs;
			UnityEngine.Color[] colors = m_colors;
			foreach (EeL_slot_tamashi_fire_01p1.Block block in m_blocks)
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
						EeL_slot_tamashi_fire_01p1.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.40282346638528E+38f)
						{
							int num2 = block.idx_top + (j << 2);
							float frame;
							float num3;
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
								if (ptcl.frame > 30f)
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
									float frame2 = ptcl.frame;
									num3 = frame2 * 0.033333f;
									// Moves 4 units per elapsed frame along the speed direction.
									frame *= 4f;
									ptcl.pos.x += ptcl.speed.x * frame;
									ptcl.pos.y += ptcl.speed.y * frame;
									ptcl.pos.z += ptcl.speed.z * frame;
								}
							}
							else
							{
								float frame2 = ptcl.frame;
								num3 = frame2 * 0.033333f;
							}
							quaternion = ptcl.rot;
							float num6;
							float num7 = num3;
							num6 = 1f + 0.5f * num7;
							float num8 = 1f + num7;
							scale2.x = ptcl.scale_x * num6;
							scale2.y = ptcl.scale_y * num8;
							float num9;
							float num10;
							float num11 = num3;
							// Two colour segments: key 0 to 1 over the first 20% of life, then key
							// 1 to 2 over the remaining 80% (1.25 = 1 / 0.8).
							if (num11 < 0.2f)
							{
								num11 *= 5f;
								num9 = ptcl.w0 + (ptcl.w1 - ptcl.w0) * num11;
								num10 = ptcl.w3 + (ptcl.w4 - ptcl.w3) * num11;
							}
							else
							{
								num11 = (num11 - 0.2f) * 1.25f;
								num9 = ptcl.w1 + (ptcl.w2 - ptcl.w1) * num11;
								num10 = ptcl.w4 + (ptcl.w5 - ptcl.w4) * num11;
							}
							colora.g = real_color.g * num9;
							colora.b = real_color.b * num10;
							float num12;
							float num13 = num3;
							// Alpha rises to full at t = 0.2 and falls linearly to zero at death.
							if (num13 < 0.2f)
							{
								num13 *= 5f;
								num12 = num13;
							}
							else
							{
								num13 = (num13 - 0.2f) * 1.25f;
								num12 = 1f - num13;
							}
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
							// Shifts the quad up by a fifth of its scaled height, so it grows
							// upward from its origin.
							float num16 = 0.2f * num15;
							vector.x += vector3.x * num16;
							vector.y += vector3.y * num16;
							vector.z += vector3.z * num16;
							vector2.x *= num14;
							vector2.y *= num14;
							vector2.z *= num14;
							vector3.x *= num15;
							vector3.y *= num15;
							vector3.z *= num15;
							SetVtxPos(num2, ref vector, ref vector2, ref vector3);
							rhyme.rymFXParticle2Base.SetVtxColor(colors, num2, ref colora);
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
