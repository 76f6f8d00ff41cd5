/*
 * Registers an effect script and two particle emitters for it. The script passes an encoded data
 * string to base._init, and O returns a new emitter object for indices 0, 1 and 2. Emitter p0
 * spawns one quad every 30 frames at the emitter origin. Over its 30-frame life the quad turns
 * once around z, its height pulses and its UVs spin. Emitter p1 spawns a tilted sprite every 15
 * frames. It rises along a mostly upward velocity, grows, and has its green and blue channels and
 * its alpha driven by keyframes. Both emitters use the same pattern: Update calls ProcEmit,
 * ProcEmit ends by calling ProcAnim, and Update then uploads the buffers.
 */
namespace eel
{
	// BAMAAzEABAADAAIxAAI1AAIxAAI1AAdlZl9zbG90X2ZpcmVfYQAHZWZfc2xvdF9maXJlX2IAB2VmX3Nsb3RfdGFtYXNoaV9hAAdlZl9zbG90X3RhbWFzaGlfYgA8AAAAHgAAADwAAAABAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8BAAAAAAAAAPgqAQBcKwAAAAClQwAAIEIAAAAAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgMAXCsAAAAAIEEAACBCAAAAANQrAAADAAAAAAAAAM3MzD4AAIA/AACAQAAAgEAAAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/3isAAAMAAAAAAAAAAAAAPwAAgD8AAIA/AACAPwAAgD8AAAAAAACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD/gLgEAqC8AAAAAAAAQJwAAn6qqPgAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAIMIAAAAA4C4BAKgvAQAAAAAAFk4AABZOAAAQJwEAAACAPgAAgD8AAAAAAAAAAPgqAwDAKwAAAwAAAAAAAAAAAIA+AACAPwAAAAAAAAzCAAAWwwAAAAAAAAzCAAAAAAAAAAAAAAzCAAAAANQrAAAEAAAAAAAAAAAAgD4zMzM/AACAPwAAoEEAAKBBAACAPwAAgD8AAIA/AACAP83MjD+amZk/AACAPwAAgD8AAIA/AACAP94rAAADAAAAAAAAAM3MzD0AAIA/AACAPwAAgD8AAIA/AAAAAAAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/4C4BAEQvAAACAAAAAAAAAAEBAAAAABZDAAAWQwAAAAAAAAAAAAAAAJqZGT8AAAAAAAAAAAAAgD8AAIA/ECcAAJ+qqj4AAIA/AAAAAAAAAADgLgEAqC8CAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==
	[UnityEngine.AddComponentMenu("EeL/EeL_slot_tamashi_fire_01")]
	public class EeL_slot_tamashi_fire_01 : rhyme.rymFXScript
	{
		protected override void IS()
		{
			// The base class receives the encoded string unchanged, and nothing in this class
			// reads it.
			base._init("BAMAAzEABAADAAIxAAI1AAIxAAI1AAdlZl9zbG90X2ZpcmVfYQAHZWZfc2xvdF9maXJlX2IAB2VmX3Nsb3RfdGFtYXNoaV9hAAdlZl9zbG90X3RhbWFzaGlfYgA8AAAAHgAAADwAAAABAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8BAAAAAAAAAPgqAQBcKwAAAAClQwAAIEIAAAAAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgMAXCsAAAAAIEEAACBCAAAAANQrAAADAAAAAAAAAM3MzD4AAIA/AACAQAAAgEAAAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/3isAAAMAAAAAAAAAAAAAPwAAgD8AAIA/AACAPwAAgD8AAAAAAACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD/gLgEAqC8AAAAAAAAQJwAAn6qqPgAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAIMIAAAAA4C4BAKgvAQAAAAAAFk4AABZOAAAQJwEAAACAPgAAgD8AAAAAAAAAAPgqAwDAKwAAAwAAAAAAAAAAAIA+AACAPwAAAAAAAAzCAAAWwwAAAAAAAAzCAAAAAAAAAAAAAAzCAAAAANQrAAAEAAAAAAAAAAAAgD4zMzM/AACAPwAAoEEAAKBBAACAPwAAgD8AAIA/AACAP83MjD+amZk/AACAPwAAgD8AAIA/AACAP94rAAADAAAAAAAAAM3MzD0AAIA/AACAPwAAgD8AAIA/AAAAAAAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/4C4BAEQvAAACAAAAAAAAAAEBAAAAABZDAAAWQwAAAAAAAAAAAAAAAJqZGT8AAAAAAAAAAAAAgD8AAIA/ECcAAJ+qqj4AAIA/AAAAAAAAAADgLgEAqC8CAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==");
		}

		/// <summary>
		/// Indices 0 to 2 each return a fresh emitter instance, and any other index returns null.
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

		/// <summary>
		/// This is a fixed constant, and nothing in this class uses its value.
		/// </summary>
		public override uint GetStamp()
		{
			return 2014071712u;
		}

		public override string GetName()
		{
			// This matches the last part of the AddComponentMenu path on the class.
			return "EeL_slot_tamashi_fire_01";
		}
	}

	/// <summary>
	/// Single spinning quad fixed at the emitter position. Its age is turned into t from 0 to 1
	/// over a fixed 30-frame life.
	/// </summary>
	internal class EeL_slot_tamashi_fire_01p0 : rhyme.rymFXParticle2Base
	{
		private class Ptcl
		{
			public float frame = float.MaxValue;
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
			// Only one particle is counted here, because the spawn interval below equals the
			// 30-frame life.
			m_max_ptcl_num = 1u;
			// All four UVs start at zero, because ProcAnim writes each live quad's UVs every call
			// and Update uploads m_uvs.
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
			// m_uvs has to be uploaded with the vertices, because ProcAnim changes the UVs each
			// step.
			m_mesh.uv = m_uvs;
		}

		private void ProcEmit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float time = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable(cur_frame);
			if (is_enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					UnityEngine.Vector3 emit_pos = m_plug.transform.position;
					// The loop emits once per 30 frames. An emission whose backdated age passes 30
					// frames would already be dead, so it is skipped.
					for (; m_emit_frame <= 0f; m_emit_frame += 30f)
					{
						float frame = time;
						float t = frame / m_plug.frame_num;
						float ptcl_frame = -m_emit_frame;
						if (ptcl_frame <= 30f)
						{
							EeL_slot_tamashi_fire_01p0.Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							int find_max = 16;
							while (find_max > 0)
							{
								EeL_slot_tamashi_fire_01p0.Block block = m_blocks[find_y];
								while (find_x < 16)
								{
									if (block.ptcls[find_x].frame == float.MaxValue)
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										m_active_num += 1;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										find_max = 0;
										break;
									}
									find_x++;
									find_max--;
								}
								find_x = 0;
								find_y++;
								if (find_y >= 1)
								{
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							if (ptcl != null)
							{
								ptcl.frame = -ptcl_frame;
								ptcl.init_pos = emit_pos;
								// The particle offset is zero, so after rotation and scaling the
								// quad stays on emit_pos.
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
			UnityEngine.Vector3 emit_pos;
			UnityEngine.Vector3 scale;
			UnityEngine.Quaternion emit_rot;
			rhyme.rymMatrix3x3 emit_mtx;
			UnityEngine.Vector3 pos;
			UnityEngine.Vector3 vx;
			UnityEngine.Vector3 vy;
			bool is_scaled = GetTRS(out emit_pos, out emit_rot, out scale, out emit_mtx, out pos, out vx, out vy);
			bool is_update = elapsed_frame > 0f;
			UnityEngine.Vector2 uv_min = new UnityEngine.Vector2(0f, 0f);
			UnityEngine.Vector2 uv_max = new UnityEngine.Vector2(1f, 1f);
			UnityEngine.Vector2 uv0 = new UnityEngine.Vector2();
			UnityEngine.Vector2 uv1 = new UnityEngine.Vector2();
			UnityEngine.Color color = new UnityEngine.Color(m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a);
			bool is_update_color = m_plug.update_color || m_update_color;
			UnityEngine.Quaternion rot = new UnityEngine.Quaternion();
			UnityEngine.Vector3 size = new UnityEngine.Vector3(1f, 1f, 1f);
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
					int count = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_slot_tamashi_fire_01p0.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int vtx = block.idx_top + (j << 2);
							float frame;
							float t;
							if (is_update)
							{
								// A positive age moves forward by elapsed_frame. A negative,
								// just-emitted age is made positive so that the first drawn frame
								// already includes the backdated time.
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
									ClearVtx(vtx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									count--;
									if (count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									// 0.033333 is about 1/30, so t runs from 0 to about 1 over the
									// 30-frame life.
									t = ptcl.frame * 0.033333f;
								}
							}
							else
							{
								t = ptcl.frame * 0.033333f;
							}
							// The z rotation goes from 0 to PI2 as t goes from 0 to 1, which is
							// one full turn per life.
							float angle = rhyme.rymUtil.PI2 * t;
							rhyme.rymUtil.QuaternionZXY(out rot, angle, 0f, 0f);
							float height_rate;
							float u = t;
							// height_rate follows three linear pieces: it rises from 1 to 1.5 up
							// to t = 0.2, falls to 0.8 by t = 0.8, and goes back up to 1.0 at t =
							// 1. At t = 0.5, u = 0.3 × 1.6667 = 0.5, so height_rate = 1.5 − 0.35 =
							// 1.15.
							if (u < 0.2f)
							{
								u *= 5f;
								height_rate = 1f + 0.5f * u;
							}
							else if (u < 0.8f)
							{
								u = (u - 0.2f) * 1.66666675f;
								height_rate = 1.5f + -0.7f * u;
							}
							else
							{
								u = (u - 0.8f) * 5f;
								height_rate = 0.8f + 0.2f * u;
							}
							size.x = 128f;
							size.y = 128f * height_rate;
							uv0.x = uv_min.x;
							uv1.x = uv_max.x;
							uv0.y = uv_min.y;
							uv1.y = uv_max.y;
							if (is_scaled)
							{
								pos.x = ptcl.pos.x * scale.x;
								pos.y = ptcl.pos.y * scale.y;
								pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							emit_mtx.GetRotate(out pos, ref pos);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							Rot2VecBB(out vx, out vy, ref rot);
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							float width = size.x * scale.x;
							float height = size.y * scale.y;
							// The quad is pushed backward along vy by 4% of its height. For
							// example, a 128-tall quad moves by −5.12 along vy.
							float shift = -0.04f * height;
							pos.x += vy.x * shift;
							pos.y += vy.y * shift;
							pos.z += vy.z * shift;
							vx.x *= width;
							vx.y *= width;
							vx.z *= width;
							vy.x *= height;
							vy.y *= height;
							vy.z *= height;
							SetVtxPos(vtx, ref pos, ref vx, ref vy);
							float uv_angle;
							// uv_angle is −PI2·t and is passed negated, so the UVs turn by +PI2·t
							// inside the unit UV range while the quad itself turns.
							uv_angle = -rhyme.rymUtil.PI2 * t;
							rhyme.rymFXParticle2Base.SetVtxUVRot(uvs, vtx, -uv_angle, ref uv0, ref uv1);
							// m_update_color is not set in this class, so colours are rewritten
							// only when the flags allow it. Otherwise the colour stays as set by
							// InitMesh.
							if (is_update_color)
							{
								rhyme.rymFXParticle2Base.SetVtxColor(colors, vtx, ref color);
							}
							count--;
							if (count == 0)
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
	/// Sprite emitter with two particles overlapping. Each sprite has a random tilt and size, rises
	/// over 30 frames, and changes its green, blue and alpha through keyframes.
	/// </summary>
	internal class EeL_slot_tamashi_fire_01p1 : rhyme.rymFXParticle2Base
	{
		private class Ptcl
		{
			public float frame = float.MaxValue;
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
			// The spawn interval is 15 frames and the life is 30 frames, so two particles can be
			// alive together.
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
			float time = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable(cur_frame);
			if (is_enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					UnityEngine.Vector3 emit_pos = m_plug.transform.position;
					// Spawns every 15 frames. A backdated emission older than the 30-frame life is
					// dropped.
					for (; m_emit_frame <= 0f; m_emit_frame += 15f)
					{
						float frame = time;
						float t = frame / m_plug.frame_num;
						float ptcl_frame = -m_emit_frame;
						if (ptcl_frame <= 30f)
						{
							EeL_slot_tamashi_fire_01p1.Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							int find_max = 16;
							while (find_max > 0)
							{
								EeL_slot_tamashi_fire_01p1.Block block = m_blocks[find_y];
								while (find_x < 16)
								{
									if (block.ptcls[find_x].frame == float.MaxValue)
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										m_active_num += 1;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										find_max = 0;
										break;
									}
									find_x++;
									find_max--;
								}
								find_x = 0;
								find_y++;
								if (find_y >= 1)
								{
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							if (ptcl != null)
							{
								ptcl.frame = -ptcl_frame;
								ptcl.init_pos = emit_pos;
								ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
								float tilt = m_rand.GetFloatSymmetry(0.174533f);
								// The base tilt about z, −0.087266, is shifted by
								// GetFloatSymmetry(0.174533f), so each sprite leans by a different
								// amount.
								rhyme.rymUtil.QuaternionZXY(out ptcl.rot, -0.087266f + tilt, 0f, 0f);
								// (0.258819, 0.965926) has length 1 and leans toward +x. It is
								// then turned by three small random angles.
								ptcl.speed.x = 0.258819f;
								ptcl.speed.y = 0.965926f;
								ptcl.speed.z = 0f;
								rhyme.rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.261799f), m_rand.GetFloatSymmetry(0.261799f), m_rand.GetFloatSymmetry(0.261799f));
								float size_offset = m_rand.GetFloatSymmetry(32f);
								float scale_x = 128f + size_offset;
								float scale_y = 128f + size_offset;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								// The green keyframes are w0 at t = 0, w1 at t = 0.2 and w2 = 0 at
								// t = 1. The blue keyframes are w3, then w4 = 0 and w5 = 0. Each
								// start value is multiplied by 1 minus a random value from
								// GetFloat.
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
			UnityEngine.Vector3 emit_pos;
			UnityEngine.Vector3 scale;
			UnityEngine.Quaternion emit_rot;
			rhyme.rymMatrix3x3 emit_mtx;
			UnityEngine.Vector3 pos;
			UnityEngine.Vector3 vx;
			UnityEngine.Vector3 vy;
			bool is_scaled = GetTRS(out emit_pos, out emit_rot, out scale, out emit_mtx, out pos, out vx, out vy);
			bool is_update = elapsed_frame > 0f;
			UnityEngine.Color real_color = m_plug.real_color;
			UnityEngine.Color color = new UnityEngine.Color();
			// Red is the same for every particle and is set once here. ProcAnim writes green, blue
			// and alpha per particle inside the loop.
			m_update_color = true;
			color.r = real_color.r;
			UnityEngine.Quaternion rot = new UnityEngine.Quaternion();
			UnityEngine.Vector3 size = new UnityEngine.Vector3(1f, 1f, 1f);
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
					int count = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_slot_tamashi_fire_01p1.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int vtx = block.idx_top + (j << 2);
							float frame;
							float t;
							if (is_update)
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
									ClearVtx(vtx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									count--;
									if (count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									t = ptcl.frame * 0.033333f;
									// The sprite moves 4 units along speed per elapsed frame. For
									// example, 30 frames at speed.y 0.966 give a rise of about
									// 116.
									frame *= 4f;
									ptcl.pos.x += ptcl.speed.x * frame;
									ptcl.pos.y += ptcl.speed.y * frame;
									ptcl.pos.z += ptcl.speed.z * frame;
								}
							}
							else
							{
								t = ptcl.frame * 0.033333f;
							}
							rot = ptcl.rot;
							float width_rate;
							// Over the life the width grows to 1.5 times its base and the height
							// grows to 2 times its base.
							width_rate = 1f + 0.5f * t;
							float height_rate = 1f + t;
							size.x = ptcl.scale_x * width_rate;
							size.y = ptcl.scale_y * height_rate;
							float g;
							float b;
							float color_u = t;
							// Up to t = 0.2, the green and blue values are interpolated from the
							// first key to the second. After that they go from the second key to
							// the third. For example, at t = 0.6 the second segment uses u = 0.5.
							if (color_u < 0.2f)
							{
								color_u *= 5f;
								g = ptcl.w0 + (ptcl.w1 - ptcl.w0) * color_u;
								b = ptcl.w3 + (ptcl.w4 - ptcl.w3) * color_u;
							}
							else
							{
								color_u = (color_u - 0.2f) * 1.25f;
								g = ptcl.w1 + (ptcl.w2 - ptcl.w1) * color_u;
								b = ptcl.w4 + (ptcl.w5 - ptcl.w4) * color_u;
							}
							color.g = real_color.g * g;
							color.b = real_color.b * b;
							float alpha;
							float alpha_u = t;
							// Alpha fades in linearly to 1 at t = 0.2 and then falls to 0 at t =
							// 1. At t = 0.6 the alpha is 0.5.
							if (alpha_u < 0.2f)
							{
								alpha_u *= 5f;
								alpha = alpha_u;
							}
							else
							{
								alpha_u = (alpha_u - 0.2f) * 1.25f;
								alpha = 1f - alpha_u;
							}
							color.a = real_color.a * alpha;
							if (is_scaled)
							{
								pos.x = ptcl.pos.x * scale.x;
								pos.y = ptcl.pos.y * scale.y;
								pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							emit_mtx.GetRotate(out pos, ref pos);
							rhyme.rymUtil.QuaternionMul(ref rot, ref emit_rot);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							Rot2Vec(out vx, out vy, ref rot);
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							float width = size.x * scale.x;
							float height = size.y * scale.y;
							// The quad is moved along vy by 20% of its scaled height. For example,
							// a 128-tall sprite moves 25.6 units.
							float shift = 0.2f * height;
							pos.x += vy.x * shift;
							pos.y += vy.y * shift;
							pos.z += vy.z * shift;
							vx.x *= width;
							vx.y *= width;
							vx.z *= width;
							vy.x *= height;
							vy.y *= height;
							vy.z *= height;
							SetVtxPos(vtx, ref pos, ref vx, ref vy);
							// The colour is written every call because green, blue and alpha
							// change per particle and per frame.
							rhyme.rymFXParticle2Base.SetVtxColor(colors, vtx, ref color);
							// Once every used slot has been handled, the loop stops early instead
							// of checking the remaining free slots.
							count--;
							if (count == 0)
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
