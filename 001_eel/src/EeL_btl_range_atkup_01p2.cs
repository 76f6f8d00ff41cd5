/*
 * Runs a particle layer that emits two sparks per frame into 64 slots spread over four blocks.
 * Each spark lives 32 frames, rises along its local z and falls with a quadratic drop. Sparks are
 * drawn as quads stretched along their frame-to-frame motion and turned toward the camera, with
 * frames from a 4x4 sprite sheet and random mirroring. EffectMain claims free slots, whose frame
 * is float.MaxValue, and seeds them with random arc positions, speed and fall vector. Main ages
 * the sparks, frees expired ones, tracks each spark's previous position to get its direction and
 * writes vertices, UVs and colours. Update uploads both vertices and UVs because the sprite frame
 * changes every update.
 */
using System;
using UnityEngine;
using rhyme;
namespace eel
{
internal class EeL_btl_range_atkup_01p2 : rymFXParticle2Base
{
	private Block[] m_blocks = new Block[4];

	public EeL_btl_range_atkup_01p2() : base(2)
	{
	}

	public override void Init()
	{
		// Sixty-four slots: four blocks of 16, with 64 quads created to match.
		this.m_max_ptcl_num = 64u;
		Vector2[] uvs = new Vector2[]
		{
			new Vector2(),
			new Vector2(),
			new Vector2(),
			new Vector2()
		};
		// The UVs start empty because Main writes each quad's sprite cell every update.
		base.InitMesh(64, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
		for (int i = 0; i < 4; i++)
		{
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
		float local_frame = cur_frame - this.m_plug.start;
		bool enable = this.m_plug.IsEnable(cur_frame);
		if (enable && this.CanEmit())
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
				// When the emitter scale is 1 on all axes within 1e-6, lossyScale.x is set to
				// float.MaxValue as a marker, so the fall vector is not rescaled.
				if (Mathf.Abs(1f - lossyScale.x) < 1E-06f && Mathf.Abs(1f - lossyScale.y) < 1E-06f && Mathf.Abs(1f - lossyScale.z) < 1E-06f)
				{
					lossyScale.x = 3.402823E+38f;
				}
				while (this.m_emit_frame <= 0f)
				{
					float rate = local_frame / this.m_plug.frame_num;
					int count = 2;
					float late_frame = -this.m_emit_frame;
					// Lifetime here is 32 frames, so an emission owed longer ago than that is
					// dropped without taking slots.
					if (late_frame <= (float)32)
					{
						while (count > 0)
						{
							Ptcl ptcl = null;
							int x = this.m_find_x;
							int y = this.m_find_y;
							// The scan covers all 64 slots across the four blocks, wrapping y back
							// to 0 after block 3.
							int tries = 64;
							while (tries > 0)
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
										tries = 0;
										break;
									}
									x++;
									tries--;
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
								ptcl.frame = -late_frame;
								ptcl.init_pos = position;
								// fv0 is the per-frame fall step: (0, -0.005, 0) rotated into the
								// emitter's orientation and scaled by the emitter scale when that
								// is not unit.
								rot_mtx.GetRotate(out ptcl.fv0, 0f, -0.005f, 0f);
								if (lossyScale.x != 3.402823E+38f)
								{
									ptcl.fv0.x = ptcl.fv0.x * lossyScale.x;
									ptcl.fv0.y = ptcl.fv0.y * lossyScale.y;
									ptcl.fv0.z = ptcl.fv0.z * lossyScale.z;
								}
								// Subtracting half the span centres the random angle on zero. The
								// spark starts on a 2.5-radius arc in the local XY plane, with sin
								// giving x and cos giving y.
								float radian = this.m_rand.GetFloat(4.18879f) - 2.09439516f;
								ptcl.pos.x = rymSinCos.Sin(radian) * 2.5f;
								ptcl.pos.y = rymSinCos.Cos(radian) * 2.5f;
								ptcl.pos.z = 0f;
								ptcl.speed.x = 0f;
								ptcl.speed.y = 0f;
								ptcl.speed.z = 1f;
								float size_var = this.m_rand.GetFloatSymmetry(0.1f);
								float scale_x = 0.25f + size_var;
								float scale_y = 0.5f + size_var;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								// Bits 16 and 17 of this random value later choose horizontal and
								// vertical UV mirroring.
								ptcl.unique = this.m_rand.GetUIntMax();
								// Rise rate per frame along speed (0, 0, 1): about 0.02, varied by
								// up to 0.01 each way.
								ptcl.w0 = 0.02f + this.m_rand.GetFloatSymmetry(0.01f);
								// The float.MaxValue markers mean no previous position and no
								// direction yet. Main needs one update to record prev_pos before a
								// direction can be taken.
								ptcl.prev_pos.x = 3.402823E+38f;
								ptcl.move_dir.x = 3.402823E+38f;
							}
							count--;
						}
					}
					// One emission step per frame owed, and each step spawns two sparks.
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
		Quaternion rot;
		rymMatrix3x3 rot_mtx;
		bool trs = base.GetTRS(out base_pos, out rot, out lossyScale, out rot_mtx, out position, out position, out dir);
		bool advance = elapsed_frame > 0f;
		Vector2 uv_min = new Vector2(0f, 0f);
		Vector2 uv_max = new Vector2(1f, 1f);
		Vector2 uv0;
		uv0 = new Vector2();
		Vector2 uv1;
		uv1 = new Vector2();
		Color real_color = this.m_plug.real_color;
		Color c = new Color();
		this.m_update_color = true;
		c.r = real_color.r;
		c.a = real_color.a;
		Vector3 size = new Vector3(1f, 1f, 1f);
		Vector2[] uvs = this.m_uvs;
		Color[] colors = this.m_colors;
		Block[] blocks = this.m_blocks;
		for (int i = 0; i < blocks.Length; i++)
		{
			Block block = blocks[i];
			if (block == null)
			{
				break;
			}
			if (block.use_count > 0)
			{
				int left_num = block.use_count;
				for (int slot = 15; slot >= 0; slot--)
				{
					Ptcl ptcl = block.ptcls[slot];
					if (ptcl.frame != 3.402823E+38f)
					{
						int vtx_idx = block.idx_top + (slot << 2);
						float t;
						if (advance)
						{
							float step;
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
							// At age 32 the slot is cleared and released.
							if (ptcl.frame > (float)32)
							{
								base.ClearVtx(vtx_idx);
								ptcl.frame = 3.402823E+38f;
								block.use_count--;
								this.m_active_num--;
								left_num--;
								if (left_num == 0)
								{
									break;
								}
								continue;
							}
							else
							{
								t = ptcl.frame * 0.03125f;
								// The distance moved this update is w0 times the frames just
								// elapsed. For a late spawn that is the whole catch-up age.
								step = ptcl.w0 * step;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
							}
						}
						else
						{
							t = ptcl.frame * 0.03125f;
						}
						size.x = ptcl.scale_x;
						size.y = ptcl.scale_y;
						float green;
						float blue;
						float seg_t = t;
						// Green and blue fade linearly from their start values to zero over the
						// life; red stays at the layer colour.
						green = 0.753425f + -0.753425f * seg_t;
						blue = 0.127202f + -0.127202f * seg_t;
						c.g = real_color.g * green;
						c.b = real_color.b * blue;
						if ((ptcl.unique & 65536u) == 0u)
						{
							uv0.x = uv_max.x;
							uv1.x = uv_min.x;
						}
						else
						{
							uv0.x = uv_min.x;
							uv1.x = uv_max.x;
						}
						if ((ptcl.unique & 131072u) == 0u)
						{
							uv0.y = uv_max.y;
							uv1.y = uv_min.y;
						}
						else
						{
							uv0.y = uv_min.y;
							uv1.y = uv_max.y;
						}
						// 15.999 keeps t = 1 on cell 15. For example, t 0.5 gives 7.9995, which is
						// cell 7, and ms_uvs[7] is (0.75, 0.5), so the unmirrored x range is 0.75
						// to 1.0.
						uint cell = (uint)(15.999f * t);
						if ((ptcl.unique & 65536u) == 0u)
						{
							// Flipped case: the cell is mirrored so that uv0 and uv1 still
							// span one 0.25-wide cell in reverse.
							uv0.x = uv0.x - (1f - ms_uvs[(int)cell].x) + 0.25f;
							uv1.x = uv0.x - 0.25f;
						}
						else
						{
							uv0.x = uv0.x + ms_uvs[(int)cell].x;
							uv1.x = uv0.x + 0.25f;
						}
						if ((ptcl.unique & 131072u) == 0u)
						{
							uv0.y = uv0.y - (1f - ms_uvs[(int)cell].y) + 0.25f;
							uv1.y = uv0.y - 0.25f;
						}
						else
						{
							uv0.y = uv0.y + ms_uvs[(int)cell].y;
							uv1.y = uv0.y + 0.25f;
						}
						if (trs)
						{
							position.x = ptcl.pos.x * lossyScale.x;
							position.y = ptcl.pos.y * lossyScale.y;
							position.z = ptcl.pos.z * lossyScale.z;
						}
						else
						{
							position = ptcl.pos;
						}
						rot_mtx.GetRotate(out position, ref position);
						position.x = position.x + base_pos.x;
						position.y = position.y + base_pos.y;
						position.z = position.z + base_pos.z;
						float age = ptcl.frame;
						// fall is the triangular number age*(age+1)/2, a stepped constant
						// acceleration. At age 32 it is 528, which times 0.005 drops the spark
						// 2.64 along the rotated -y.
						float fall = age * 0.5f * (age + 1f);
						position.x = position.x + fall * ptcl.fv0.x;
						position.y = position.y + fall * ptcl.fv0.y;
						position.z = position.z + fall * ptcl.fv0.z;
						// The first draw only records the position relative to the emitter and
						// leaves the quad untouched, because no motion direction exists yet.
						if (ptcl.prev_pos.x == 3.402823E+38f)
						{
							ptcl.prev_pos = position - base_pos;
							left_num--;
							if (left_num == 0)
							{
								break;
							}
						}
						else
						{
							dir.x = position.x - base_pos.x - ptcl.prev_pos.x;
							dir.y = position.y - base_pos.y - ptcl.prev_pos.y;
							dir.z = position.z - base_pos.z - ptcl.prev_pos.z;
							float len = dir.x * dir.x + dir.y * dir.y + dir.z * dir.z;
							// Movement shorter than 0.01 keeps prev_pos and reuses the last
							// direction. If no direction has been stored yet, the spark is skipped
							// this update.
							if (len > 0.0001f)
							{
								len = 1f / Mathf.Sqrt(len);
								dir.x = dir.x * len;
								dir.y = dir.y * len;
								dir.z = dir.z * len;
								ptcl.move_dir = dir;
								ptcl.prev_pos = position - base_pos;
							}
							else
							{
								bool has_dir = ptcl.move_dir.x != 3.402823E+38f;
								if (!has_dir)
								{
									left_num--;
									if (left_num == 0)
									{
										break;
									}
									continue;
								}
								dir = ptcl.move_dir;
							}
							bool zero_dir = dir.x == 0f && dir.y == 0f && dir.z == 0f;
							Vector3 right;
							if (zero_dir)
							{
								right = rymFXObject._cam_right;
							}
							else
							{
								float to_cam_x = rymFXObject._cam_pos.x - position.x;
								float to_cam_y = rymFXObject._cam_pos.y - position.y;
								float to_cam_z = rymFXObject._cam_pos.z - position.z;
								// right = dir × (camera - position), normalised, so the quad stays
								// stretched along its motion while its width faces the camera.
								right.x = dir.y * to_cam_z - to_cam_y * dir.z;
								right.y = dir.z * to_cam_x - to_cam_z * dir.x;
								right.z = dir.x * to_cam_y - to_cam_x * dir.y;
								right.Normalize();
							}
							position.x = position.x - base_pos.x;
							position.y = position.y - base_pos.y;
							position.z = position.z - base_pos.z;
							float width = size.x * lossyScale.x;
							float height = size.y * lossyScale.y;
							right.x = right.x * width;
							right.y = right.y * width;
							right.z = right.z * width;
							// The quad's long axis is the motion direction scaled by the spark's
							// height.
							dir.x = dir.x * height;
							dir.y = dir.y * height;
							dir.z = dir.z * height;
							base.SetVtxPos(vtx_idx, ref position, ref right, ref dir);
							rymFXParticle2Base.SetVtxUV(uvs, vtx_idx, ref uv0, ref uv1);
							rymFXParticle2Base.SetVtxColor(colors, vtx_idx, ref c);
							left_num--;
							if (left_num == 0)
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
	/// A 4x4 sheet of 0.25-wide cells, listed row by row from the top row (y 0.75) to the bottom (y
	/// 0). Each entry is a cell's lower-left corner.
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

	/// <summary>
	/// prev_pos and move_dir use float.MaxValue in x as "not yet set"; frame uses it for a free
	/// slot.
	/// </summary>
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

	/// <summary>
	/// Holds 16 slots; idx_top is the block's first vertex (block i starts at i*64).
	/// </summary>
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
