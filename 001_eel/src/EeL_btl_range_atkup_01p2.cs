using System;
using UnityEngine;
using rhyme;
namespace eel
{
/// <summary>
/// Spark layer: two sparks per frame, each living 32 frames, in 4 blocks of 16 slots (64 total).
/// </summary>
internal class EeL_btl_range_atkup_01p2 : rymFXParticle2Base
{
	private Block[] m_blocks = new Block[4];

	public EeL_btl_range_atkup_01p2() : base(2)
	{
	}

	public override void Init()
	{
		this.m_max_ptcl_num = 64u;
		Vector2[] uvs = new Vector2[]
		{
			new Vector2(),
			new Vector2(),
			new Vector2(),
			new Vector2()
		};
		base.InitMesh(64, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
		for (int i = 0; i < 4; i++)
		{
			// Blocks start 64 vertices apart, one block's worth of 16 quads times 4.
			this.m_blocks[i] = new Block(i * 64);
		}
	}

	public override void Update(Camera camera, float elapsed_frame)
	{
		float cur_frame = this.m_fx.GetCurFrame();
		this.EffectMain(elapsed_frame, cur_frame, true);
		this.m_mesh.vertices = this.m_verts;
		this.m_mesh.uv = this.m_uvs;
	}
	private void EffectMain(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float num = cur_frame - this.m_plug.start;
		bool flag = this.m_plug.IsEnable(cur_frame);
		if (flag && this.CanEmit())
		{
			this.m_emit_frame -= elapsed_frame;
			if (this.m_emit_frame <= 0f)
			{
				Vector3 position = this.m_plug.transform.position;
				Quaternion rotation = this.m_plug.transform.rotation;
				rymMatrix3x3 rot_mtx;
				rot_mtx = new rymMatrix3x3();
				rot_mtx.FromQuaternion(ref rotation);
				Vector3 lossyScale = this.m_plug.transform.lossyScale;
				// A scale of 1 on all axes is flagged by setting x to float.MaxValue, so fv0 is
				// left unscaled.
				bool flag2 = Mathf.Abs(1f - lossyScale.x) < 1E-06f && Mathf.Abs(1f - lossyScale.y) < 1E-06f && Mathf.Abs(1f - lossyScale.z) < 1E-06f;
				if (flag2)
				{
					lossyScale.x = 3.402823E+38f;
				}
				while (this.m_emit_frame <= 0f)
				{
					float num2 = num;
					float num3 = num2 / this.m_plug.frame_num;
					int num4 = 2;
					float num5 = -this.m_emit_frame;
					// Spawns overdue by more than the 32-frame life are dropped, yet the timer
					// still advances.
					if (num5 <= (float)32)
					{
						while (num4 > 0)
						{
							Ptcl ptcl = null;
							int x = this.m_find_x;
							int y = this.m_find_y;
							// Scans up to 64 slots across all blocks, wrapping at 4, so a full
							// pool gives up rather than spinning.
							int num6 = 64;
							while (num6 > 0)
							{
								Block block = this.m_blocks[y];
								while (x < 16)
								{
									if (block.ptcls[x].frame == 3.402823E+38f)
									{
										ptcl = block.ptcls[x];
										block.use_count++;
										this.m_active_num++;
										this.m_find_x = x + 1;
										this.m_find_y = y;
										num6 = 0;
										break;
									}
									x++;
									num6--;
								}
								x = 0;
								y++;
								if (y >= 4)
								{
									y = 0;
								}
							}
							this.m_find_x = x;
							this.m_find_y = y;
							if (ptcl != null)
							{
								ptcl.frame = -num5;
								ptcl.init_pos = position;
								// fv0 is a small downward acceleration in the emitter's rotation,
								// applied through the quadratic term in Main.
								rot_mtx.GetRotate(out ptcl.fv0, 0f, -0.005f, 0f);
								bool flag3 = lossyScale.x != 3.402823E+38f;
								if (flag3)
								{
									ptcl.fv0.x = ptcl.fv0.x * lossyScale.x;
									ptcl.fv0.y = ptcl.fv0.y * lossyScale.y;
									ptcl.fv0.z = ptcl.fv0.z * lossyScale.z;
								}
								// Random angle in about ±120 degrees (4.18879 ≈ 240 degrees),
								// placed on a circle of radius 2.5.
								float radian = this.m_rand.GetFloat(4.18879f) - 2.09439516f;
								ptcl.pos.x = rymSinCos.Sin(radian) * 2.5f;
								ptcl.pos.y = rymSinCos.Cos(radian) * 2.5f;
								ptcl.pos.z = 0f;
								ptcl.speed.x = 0f;
								ptcl.speed.y = 0f;
								ptcl.speed.z = 1f;
								float num7 = this.m_rand.GetFloatSymmetry(0.1f);
								float num8 = 0.25f + num7;
								float num9 = 0.5f + num7;
								ptcl.scale_x = num8;
								ptcl.scale_y = num9;
								// Bits 16 and 17 of this random value pick per-particle UV
								// mirroring in x and y.
								ptcl.unique = this.m_rand.GetUIntMax();
								ptcl.w0 = 0.02f + this.m_rand.GetFloatSymmetry(0.01f);
								// float.MaxValue sentinels mean no previous position or direction
								// yet; the first frame only records prev_pos and draws nothing.
								ptcl.prev_pos.x = 3.402823E+38f;
								ptcl.move_dir.x = 3.402823E+38f;
							}
							num4--;
						}
					}
					// Emits once per frame, two particles each time.
					this.m_emit_frame += 1f;
				}
			}
		}
		this.Main(elapsed_frame);
	}

	private void Main(float elapsed_frame)
	{
		Vector3 position;
		Vector3 lossyScale;
		Vector3 base_pos;
		Vector3 dir;
		Quaternion quaternion;
		rymMatrix3x3 locW2LTM;
		// dir is a throwaway out target here; it is overwritten before use.
		bool trs = base.GetTRS(out base_pos, out quaternion, out lossyScale, out locW2LTM, out position, out position, out dir);
		bool flag = elapsed_frame > 0f;
		Vector2 vector = new Vector2(0f, 0f);
		Vector2 vector2 = new Vector2(1f, 1f);
		Vector2 vector3;
		vector3 = new Vector2();
		Vector2 other;
		other = new Vector2();
		Color real_color = this.m_plug.real_color;
		Color c = new Color();
		this.m_update_color = true;
		c.r = real_color.r;
		c.a = real_color.a;
		Vector3 v = new Vector3(1f, 1f, 1f);
		Vector2[] uvs = this.m_uvs;
		Color[] colors = this.m_colors;
		Block[] blocks = this.m_blocks;
		for (int i = 0; i < blocks.Length; i++)
		{
			Block block = blocks[i];
			bool flag2 = block == null;
			if (flag2)
			{
				break;
			}
			bool flag3 = block.use_count > 0;
			if (flag3)
			{
				int j = block.use_count;
				for (int num = 15; num >= 0; num--)
				{
					Ptcl ptcl = block.ptcls[num];
					if (ptcl.frame != 3.402823E+38f)
					{
						int num2 = block.idx_top + (num << 2);
						float num4;
						if (flag)
						{
							float step;
							bool flag4 = ptcl.frame >= 0f;
							if (flag4)
							{
								step = elapsed_frame;
								ptcl.frame += step;
							}
							else
							{
								step = -ptcl.frame;
								ptcl.frame = step;
							}
							bool flag5 = ptcl.frame > (float)32;
							// At 32 frames the particle dies.
							if (flag5)
							{
								base.ClearVtx(num2);
								ptcl.frame = 3.402823E+38f;
								block.use_count--;
								this.m_active_num--;
								j--;
								bool flag6 = j == 0;
								if (flag6)
								{
									break;
								}
								continue;
							}
							else
							{
								float frame = ptcl.frame;
								// Normalised age over 32 frames (0.03125 = 1/32).
								num4 = frame * 0.03125f;
								float w = ptcl.w0;
								// Drift along speed (+z) scales with w0, 0.01 to 0.03 per frame.
								step = w * step;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
							}
						}
						else
						{
							float frame = ptcl.frame;
							num4 = frame * 0.03125f;
						}
						v.x = ptcl.scale_x;
						v.y = ptcl.scale_y;
						float num5;
						float num6;
						float num7 = num4;
						num5 = 0.753425f + -0.753425f * num7;
						num6 = 0.127202f + -0.127202f * num7;
						c.g = real_color.g * num5;
						c.b = real_color.b * num6;
						bool flag7 = (ptcl.unique & 65536u) == 0u;
						if (flag7)
						{
							vector3.x = vector2.x;
							other.x = vector.x;
						}
						else
						{
							vector3.x = vector.x;
							other.x = vector2.x;
						}
						bool flag8 = (ptcl.unique & 131072u) == 0u;
						if (flag8)
						{
							vector3.y = vector2.y;
							other.y = vector.y;
						}
						else
						{
							vector3.y = vector.y;
							other.y = vector2.y;
						}
						// Flipbook frame 0 to 15; 15.999 keeps t = 1 from indexing past the
						// 16-entry table.
						uint num8 = (uint)(15.999f * num4);
						bool flag9 = (ptcl.unique & 65536u) == 0u;
						if (flag9)
						{
							// Flipped case: the cell is mirrored so that vector3 and other still
							// span one 0.25-wide cell in reverse.
							vector3.x = vector3.x - (1f - ms_uvs[(int)num8].x) + 0.25f;
							other.x = vector3.x - 0.25f;
						}
						else
						{
							vector3.x = vector3.x + ms_uvs[(int)num8].x;
							other.x = vector3.x + 0.25f;
						}
						bool flag10 = (ptcl.unique & 131072u) == 0u;
						if (flag10)
						{
							vector3.y = vector3.y - (1f - ms_uvs[(int)num8].y) + 0.25f;
							other.y = vector3.y - 0.25f;
						}
						else
						{
							vector3.y = vector3.y + ms_uvs[(int)num8].y;
							other.y = vector3.y + 0.25f;
						}
						bool flag11 = trs;
						if (flag11)
						{
							position.x = ptcl.pos.x * lossyScale.x;
							position.y = ptcl.pos.y * lossyScale.y;
							position.z = ptcl.pos.z * lossyScale.z;
						}
						else
						{
							position = ptcl.pos;
						}
						locW2LTM.GetRotate(out position, ref position);
						position.x = position.x + base_pos.x;
						position.y = position.y + base_pos.y;
						position.z = position.z + base_pos.z;
						float num9 = ptcl.frame;
						// frame*(frame+1)/2 adds fv0 cumulatively each frame; at frame 10 that is
						// 55 times fv0.
						float num10 = num9 * 0.5f * (num9 + 1f);
						position.x = position.x + num10 * ptcl.fv0.x;
						position.y = position.y + num10 * ptcl.fv0.y;
						position.z = position.z + num10 * ptcl.fv0.z;
						bool flag12 = ptcl.prev_pos.x == 3.402823E+38f;
						if (flag12)
						{
							ptcl.prev_pos = position - base_pos;
							j--;
							bool flag13 = j == 0;
							if (flag13)
							{
								break;
							}
						}
						else
						{
							dir.x = position.x - base_pos.x - ptcl.prev_pos.x;
							dir.y = position.y - base_pos.y - ptcl.prev_pos.y;
							dir.z = position.z - base_pos.z - ptcl.prev_pos.z;
							float num11 = dir.x * dir.x + dir.y * dir.y + dir.z * dir.z;
							// Tiny moves keep the last direction so a stalled spark doesn't
							// jitter; with no direction yet it is skipped.
							bool flag14 = num11 > 0.0001f;
							if (flag14)
							{
								num11 = 1f / Mathf.Sqrt(num11);
								dir.x = dir.x * num11;
								dir.y = dir.y * num11;
								dir.z = dir.z * num11;
								ptcl.move_dir = dir;
								ptcl.prev_pos = position - base_pos;
							}
							else
							{
								bool flag15 = ptcl.move_dir.x != 3.402823E+38f;
								if (!flag15)
								{
									j--;
									bool flag16 = j == 0;
									if (flag16)
									{
										break;
									}
									continue;
								}
								dir = ptcl.move_dir;
							}
							// A zero direction falls back to the camera's right vector, avoiding a
							// degenerate cross product.
							bool flag17 = dir.x == 0f && dir.y == 0f && dir.z == 0f;
							Vector3 right;
							if (flag17)
							{
								right = rymFXObject._cam_right;
							}
							else
							{
								float num12 = rymFXObject._cam_pos.x - position.x;
								float num13 = rymFXObject._cam_pos.y - position.y;
								float num14 = rymFXObject._cam_pos.z - position.z;
								// Cross of the motion direction with the vector to the camera
								// gives a width axis that faces the camera while stretching along
								// the motion.
								right.x = dir.y * num14 - num13 * dir.z;
								right.y = dir.z * num12 - num14 * dir.x;
								right.z = dir.x * num13 - num12 * dir.y;
								right.Normalize();
							}
							position.x = position.x - base_pos.x;
							position.y = position.y - base_pos.y;
							position.z = position.z - base_pos.z;
							float num15 = v.x * lossyScale.x;
							float num16 = v.y * lossyScale.y;
							right.x = right.x * num15;
							right.y = right.y * num15;
							right.z = right.z * num15;
							dir.x = dir.x * num16;
							dir.y = dir.y * num16;
							dir.z = dir.z * num16;
							// The quad's height runs along dir, so the spark stretches along its
							// travel.
							base.SetVtxPos(num2, ref position, ref right, ref dir);
							rymFXParticle2Base.SetVtxUV(uvs, num2, ref vector3, ref other);
							rymFXParticle2Base.SetVtxColor(colors, num2, ref c);
							j--;
							bool flag18 = j == 0;
							if (flag18)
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
	/// 4x4 flipbook cells, each 0.25 wide, indexed in row order from the top row down.
	/// </summary>
	private static Vector2[] ms_uvs = new Vector2[]
	{
		new Vector2(0f, 0.75f),
		new Vector2(0.25f, 0.75f),
		new Vector2(0.5f, 0.75f),
		new Vector2(0.75f, 0.75f),
		new Vector2(0f, 0.5f),
		new Vector2(0.25f, 0.5f),
		new Vector2(0.5f, 0.5f),
		new Vector2(0.75f, 0.5f),
		new Vector2(0f, 0.25f),
		new Vector2(0.25f, 0.25f),
		new Vector2(0.5f, 0.25f),
		new Vector2(0.75f, 0.25f),
		new Vector2(0f, 0f),
		new Vector2(0.25f, 0f),
		new Vector2(0.5f, 0f),
		new Vector2(0.75f, 0f)
	};

	private class Ptcl
	{
		public Vector3 pos;
		public Vector3 init_pos;
		public Vector3 speed;
		public float scale_x;
		public float scale_y;
		public uint unique;
		public Vector3 prev_pos;
		public Vector3 move_dir;
		public Vector3 fv0;
		public float w0;
		public float frame = 3.402823E+38f;
	}

	private class Block
	{
		public int use_count;
		public int idx_top;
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
}
}
