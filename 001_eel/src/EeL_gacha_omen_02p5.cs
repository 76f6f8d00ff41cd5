using UnityEngine;

namespace eel
{
/// <summary>
/// Single large camera-facing glow emitted every 12 frames; its lifetime is also 12 frames, so at
/// most one is alive at a time.
/// </summary>
internal class EeL_gacha_omen_02p5 : rhyme.rymFXParticle2Base
{
	 private EeL_gacha_omen_02p5.Block[] m_blocks = new EeL_gacha_omen_02p5.Block[1];

	 public EeL_gacha_omen_02p5() : base(5)
	 {
	 }

	 public override void Init()
	 {
			m_max_ptcl_num = 1;
			Vector2[] array = new Vector2[]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 0f),
				new Vector2(0f, 1f),
				new Vector2(1f, 1f)
			};
			Color color = new Color(0.502935f, 0.127202f, 0.753425f, 1f);
			float start = 1f;
			float frame_num = 2f;
			// Second colour for the mesh, applied from frame 1 over 2 frames according to its
			// arguments; it is separate from the per-vertex colour set each update.
			base.SetTwoColors(color, start, frame_num);
			base.InitMesh(16, new Color(1f, 0f, 0.502935f, 1f) * m_plug.real_color, array);
			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new EeL_gacha_omen_02p5.Block(i * 64);
			}
	 }

	 public override void Update(Camera camera, float elapsed_frame)
	 {
			this.E(elapsed_frame, m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			// UVs are fixed at Init because this layer never flips them, so only the vertices are
			// uploaded.
			return;
	 }

	 private void E(float elapsed_frame, float cur_frame, bool enable_skip)
	 {
			float p = cur_frame - this.m_plug.start;
			bool flag = this.m_plug.IsEnable(cur_frame);
			if (flag)
			{
				if (this.CanEmit())
				{
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 position = this.m_plug.transform.position;
						while (this.m_emit_frame <= 0f)
						{
							float num = p;
							float num2 = num / this.m_plug.frame_num;
							float frame = -this.m_emit_frame;
							if (frame <= 12f)
							{
								EeL_gacha_omen_02p5.Ptcl ptcl = null;
								int num3 = 16;
								int i = this.m_find_x;
								int j = this.m_find_y;
								while (num3 > 0)
								{
									EeL_gacha_omen_02p5.Block block = this.m_blocks[j];
									while (i < 16)
									{
										if (block.ptcls[i].frame == 3.40282347E+38f)
										{
											ptcl = block.ptcls[i];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = i + 1;
											this.m_find_y = j;
											num3 = 0;
											break;
										}
										i++;
										num3--;
									}
									i = 0;
									if (++j >= 1)
									{
										j = 0;
									}
								}
								this.m_find_x = i;
								this.m_find_y = j;
								if (ptcl != null)
								{
									ptcl.frame = -frame;
									ptcl.init_pos = position;
									ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
									// One random offset drives both axes, so the quad stays square
									// with a side between 4 and 8.
									float floatSymmetry = this.m_rand.GetFloatSymmetry(2f);
									float num4 = 6f + floatSymmetry;
									float num5 = 6f + floatSymmetry;
									ptcl.scale_x = num4;
									ptcl.scale_y = num5;
								}
							}
							// The emit interval equals the 12-frame lifetime, so each new glow
							// takes over just as the previous one expires.
							this.m_emit_frame += 12f;
						}
					}
				}
			}
			this.P(elapsed_frame);
			return;
	 }

	 private void P(float elapsed_frame)
	 {
			Vector3 init_pos, init_scale, pos, v, v2;
			Quaternion q;
			rhyme.rymMatrix3x3 rymMatrix3x;
			bool trs = base.GetTRS(out init_pos, out q, out init_scale, out rymMatrix3x, out pos, out v, out v2);
			bool flag = elapsed_frame > 0f;
			Color real_color = this.m_plug.real_color;
			Color color = new Color();
			// Green is always 0 and blue a fixed 0.50 share of the plug colour; only red and alpha
			// animate.
			color.g = 0f;
			color.b = real_color.b * 0.502935f;
			Quaternion quaternion = rhyme.rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
			Vector3 vector;
			Vector3 vector2;
			base.Rot2Vec(out vector, out vector2, ref quaternion);
			Vector3 vector3 = new Vector3(1f, 1f, 1f);
			this.m_update_color = true;
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_gacha_omen_02p5.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_gacha_omen_02p5.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int j = block.use_count;
					for (int k = 15; k >= 0; k--)
					{
						EeL_gacha_omen_02p5.Ptcl ptcl = block.ptcls[k];
						if (ptcl.frame != 3.40282347E+38f)
						{
							int num = block.idx_top + (k << 2);
							float frame;
							float num2;
							float time;
							if (flag)
							{
								if (ptcl.frame >= 0f)
								{
									float frame2 = ptcl.frame;
									float num3 = elapsed_frame;
									frame = frame2 + num3;
									ptcl.frame = frame;
								}
								else
								{
									frame = -ptcl.frame;
									ptcl.frame = frame;
								}
								if (ptcl.frame > 12f)
								{
									base.ClearVtx(num);
									ptcl.frame = 3.40282347E+38f;
									block.use_count--;
									this.m_active_num--;
									j--;
									if (j == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									time = ptcl.frame;
									// 1/12 maps age to t in 0..1.
									float num5 = time * 0.0833333358f;
									num2 = num5;
								}
							}
							else
							{
								time = ptcl.frame;
								float num5 = time * 0.0833333358f;
								num2 = num5;
							}
							v = vector;
							v2 = vector2;
							vector3.x = ptcl.scale_x;
							vector3.y = ptcl.scale_y;
							float num6 = num2;
							num6 *= num6;
							// Red fades as 1−t², staying bright early; at t=0.5 it is 0.75.
							float num7 = 1f - num6;
							color.r = real_color.r * num7;
							float num8 = num2;
							float num9;
							// Alpha is a triangle: it rises to about 0.5 at t=0.5 and returns to 0
							// at t=1.
							if (num8 < 0.5f)
							{
								num8 *= 2f;
								num9 = 0.502935f * num8;
							}
							else
							{
								num8 = (num8 - 0.5f) * 2f;
								num9 = 0.502935f + -0.502935f * num8;
							}
							color.a = real_color.a * num9;
							if (trs)
							{
								pos.x = ptcl.pos.x * init_scale.x;
								pos.y = ptcl.pos.y * init_scale.y;
								pos.z = ptcl.pos.z * init_scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							rymMatrix3x.GetRotate(out pos, ref pos);
							pos.x += init_pos.x;
							pos.y += init_pos.y;
							pos.z += init_pos.z;
							pos.x -= init_pos.x;
							pos.y -= init_pos.y;
							pos.z -= init_pos.z;
							float d = vector3.x * init_scale.x;
							float d2 = vector3.y * init_scale.y;
							v.x *= d;
							v.y *= d;
							v.z *= d;
							v2.x *= d2;
							v2.y *= d2;
							v2.z *= d2;
							base.SetVtxPos(num, ref pos, ref v, ref v2);
							rhyme.rymFXParticle2Base.SetVtxColor(colors, num, ref color);
							j--;
							if (j == 0)
							{
								break;
							}
						}
					}
				}
			}
			return;
	 }

	 private class Ptcl
	 {
			public float frame = 3.40282347E+38f;

			public Vector3 pos;

			public Vector3 init_pos;

			public float scale_x;

			public float scale_y;
	 }

	 private class Block
	 {
			public int use_count;

			public int idx_top;

			public EeL_gacha_omen_02p5.Ptcl[] ptcls = new EeL_gacha_omen_02p5.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_gacha_omen_02p5.Ptcl();
				}
			}
	 }
}
}
