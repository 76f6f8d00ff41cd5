using UnityEngine;
using rhyme;
namespace eel
{
/// <summary>
/// Glow-quad layer: emits one quad every 8 frames, each living 16 frames, drawn in a single block
/// of 16 slots.
/// </summary>
internal class EeL_btl_range_atkup_01p0 : rymFXParticle2Base
{
	private Block[] m_blocks = new Block[1];

	public EeL_btl_range_atkup_01p0() : base(0)
	{
	}

	public override void Init()
	{
		this.m_max_ptcl_num = 2u;
		Vector2[] array = new Vector2[]
		{
			new Vector2(0f, 0f),
			new Vector2(1f, 0f),
			new Vector2(0f, 1f),
			new Vector2(1f, 1f)
		};
		base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, array);
		for (int i = 0; i < 1; i++)
		{
			// Block base index is i * 64 vertices; with one block only index 0 is used, and slot n
			// writes vertices idx_top + n*4.
			this.m_blocks[i] = new Block(i * 64);
		}
	}

	public override void Update(Camera camera, float elapsed_frame)
	{
		float cur_frame = this.m_fx.GetCurFrame();
		this.EffectMain(elapsed_frame, cur_frame, true);
		this.m_mesh.vertices = this.m_verts;
	}


	private void EffectMain(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		// Frames elapsed since this layer's start; it feeds only the unused num3 below.
		float num = cur_frame - this.m_plug.start;
		bool flag = this.m_plug.IsEnable(cur_frame);
		if (flag && this.CanEmit())
		{
			this.m_emit_frame -= elapsed_frame;
			if (this.m_emit_frame <= 0f)
			{
				Vector3 position = this.m_plug.transform.position;
				// Catch-up loop: a long frame step can owe several emissions, so one is emitted
				// per 8 frames still owed.
				while (this.m_emit_frame <= 0f)
				{
					float num2 = num;
					float num3 = num2 / this.m_plug.frame_num;
					// How far emission is overdue; a spawn older than the 16-frame life is
					// skipped, but the timer still advances.
					float num4 = -this.m_emit_frame;
					if (num4 <= (float)16)
					{
						Ptcl ptcl = null;
						int x = this.m_find_x;
						int y = this.m_find_y;
						int num5 = 16;
						// Scans at most 16 slots starting just after the last hit, wrapping
						// around, so a full pool yields no particle instead of looping forever.
						while (num5 > 0)
						{
							Block block = this.m_blocks[y];
							while (x < 16)
							{
								// float.MaxValue in frame marks a free slot; every free/used check
								// depends on this sentinel.
								if (block.ptcls[x].frame == 3.402823E+38f)
								{
									ptcl = block.ptcls[x];
									block.use_count++;
									this.m_active_num++;
									this.m_find_x = x + 1;
									this.m_find_y = y;
									num5 = 0;
									break;
								}
								x++;
								num5--;
							}
							x = 0;
							y++;
							if (y >= 1)
							{
								y = 0;
							}
						}
						this.m_find_x = x;
						this.m_find_y = y;
						if (ptcl != null)
						{
							// A negative frame records the overdue time; Main turns it positive on
							// the next update so late spawns start partly aged.
							ptcl.frame = -num4;
							ptcl.init_pos = position;
							ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
							float num6 = this.m_rand.GetFloatSymmetry(1f);
							// Both axes share one random offset, so the quad stays square at a
							// size between 4 and 6.
							float num7 = 5f + num6;
							float num8 = 5f + num6;
							ptcl.scale_x = num7;
							ptcl.scale_y = num8;
						}
					}
					this.m_emit_frame += 8f;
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
		Quaternion quaternion;
		rymMatrix3x3 locW2LTM;
		// The last three out arguments share one variable, so it holds only the final write;
		// position is overwritten per particle before use.
		bool trs = base.GetTRS(out base_pos, out quaternion, out lossyScale, out locW2LTM, out position, out position, out position);
		bool flag = elapsed_frame > 0f;
		Color real_color = this.m_plug.real_color;
		Color c = new Color();
		this.m_update_color = true;
		c.a = real_color.a;
		Vector3 vector = new Vector3(1f, 0f, 0f);
		Vector3 vector2 = new Vector3(0f, 0f, 1f);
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
				// j counts live particles still to visit so the scan can stop once all have been
				// drawn.
				int j = block.use_count;
				for (int num = 15; num >= 0; num--)
				{
					Ptcl ptcl = block.ptcls[num];
					if (ptcl.frame != 3.402823E+38f)
					{
						int num2 = block.idx_top + (num << 2);
						float num3;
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
							// Particles older than 16 frames are cleared and their slot goes back
							// to the free sentinel.
							bool flag5 = ptcl.frame > (float)16;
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
								// Normalised age: 0.0625 = 1/16, so 0 at spawn and 1 at death,
								// e.g. frame 8 gives 0.5.
								num3 = frame * 0.0625f;
							}
						}
						else
						{
							float frame = ptcl.frame;
							num3 = frame * 0.0625f;
						}
						Vector3 right = vector;
						Vector3 up = vector2;
						float num4 = num3;
						num4 *= num4;
						// With t squared, width shrinks from 1x to 0.1x while height grows from
						// 0.5x to 2x; at t = 0.5 that is 0.775x and 0.875x.
						float num5 = 1f + -0.9f * num4;
						float num6 = 0.5f + 1.5f * num4;
						v.x = ptcl.scale_x * num5;
						v.y = ptcl.scale_y * num6;
						float num7;
						float num8;
						float num9;
						float num10 = num3;
						// Three-segment colour ramp: rise to peak by t = 0.2, fall until 0.5, then
						// fade to black at 1; the end of each segment matches the start of the
						// next.
						bool flag7 = num10 < 0.2f;
						if (flag7)
						{
							num10 *= 5f;
							num7 = 0.127202f * num10;
							num8 = 0.377691f * num10;
							num9 = 0.502935f * num10;
						}
						else
						{
							bool flag8 = num10 < 0.5f;
							if (flag8)
							{
								num10 = (num10 - 0.2f) * 3.33333325f;
								num7 = 0.127202f + -0.127202f * num10;
								num8 = 0.377691f + -0.313112f * num10;
								num9 = 0.502935f + -0.250489f * num10;
							}
							else
							{
								num10 = (num10 - 0.5f) * 2f;
								num7 = 0f;
								num8 = 0.064579f + -0.064579f * num10;
								num9 = 0.252446f + -0.252446f * num10;
							}
						}
						c.r = real_color.r * num7;
						c.g = real_color.g * num8;
						c.b = real_color.b * num9;
						bool flag9 = trs;
						if (flag9)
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
						base.Rot2Vec(ref right, ref up, ref locW2LTM);
						position.x = position.x + base_pos.x;
						position.y = position.y + base_pos.y;
						position.z = position.z + base_pos.z;
						// Undoes the addition just above, so vertices stay relative to base_pos.
						position.x = position.x - base_pos.x;
						position.y = position.y - base_pos.y;
						position.z = position.z - base_pos.z;
						float num11 = v.x * lossyScale.x;
						float num12 = v.y * lossyScale.y;
						// Shifts the quad down by 0.8 of its scaled height along up.
						float num13 = -0.8f * num12;
						position.x = position.x + up.x * num13;
						position.y = position.y + up.y * num13;
						position.z = position.z + up.z * num13;
						right.x = right.x * num11;
						right.y = right.y * num11;
						right.z = right.z * num11;
						up.x = up.x * num12;
						up.y = up.y * num12;
						up.z = up.z * num12;
						base.SetVtxPos(num2, ref position, ref right, ref up);
						rymFXParticle2Base.SetVtxColor(colors, num2, ref c);
						j--;
						bool flag10 = j == 0;
						if (flag10)
						{
							break;
						}
					}
				}
			}
		}
	}

	private class Ptcl
	{
		public Vector3 pos;
		public Vector3 init_pos;
		public float scale_x;
		public float scale_y;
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
