using UnityEngine;

namespace eel
{
/// <summary>
/// Sprite-particle layer that emits one stretched, randomly spun quad per frame; each lives 10
/// frames while it widens, lengthens and fades from red through green to blue.
/// </summary>
internal class EeL_gacha_omen_02p3 : rhyme.rymFXParticle2Base
{
	 /// <summary>
	 /// One block of 16 slots; the emit search wraps its block index at 1, so adding blocks also
	 /// means changing that wrap.
	 /// </summary>
	 private EeL_gacha_omen_02p3.Block[] m_blocks = new EeL_gacha_omen_02p3.Block[1];

	 public EeL_gacha_omen_02p3() : base(3)
	 {
	 }

	 public override void Init()
	 {
			m_max_ptcl_num = 10;
			Vector2[] m_tex_uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, m_tex_uvs);
			for (int i = 0; i < 1; i++)
			{
				// Each block owns 64 vertices, 4 per slot, starting at idx_top.
				m_blocks[i] = new EeL_gacha_omen_02p3.Block(i * 64);
			}
	 }

	 public override void Update(Camera camera, float elapsed_frame)
	 {
			this.E(elapsed_frame, m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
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
							// How far this emission lags behind the current frame; it is stored
							// negated so the first update of the particle can pick it up as its
							// starting age.
							float frame = -this.m_emit_frame;
							// Emissions that lag by more than the 10-frame lifetime would already
							// be dead, so they are skipped rather than spawned.
							if (frame <= 10f)
							{
								EeL_gacha_omen_02p3.Ptcl ptcl = null;
								int num3 = 16;
								int i = this.m_find_x;
								int j = this.m_find_y;
								// Scans at most 16 slots, starting just after the last one taken;
								// float.MaxValue marks a free slot. When every slot is busy
								// nothing is spawned and the emission is dropped.
								while (num3 > 0)
								{
									EeL_gacha_omen_02p3.Block block = this.m_blocks[j];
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
									float floatSymmetry = this.m_rand.GetFloatSymmetry(6.28318548f);
									// Random spin about Z within ±2π, so each quad faces a
									// different way.
									rhyme.rymUtil.QuaternionZXY(out ptcl.rot, floatSymmetry, 0f, 0f);
									float num4 = 0.75f + this.m_rand.GetFloatSymmetry(0.25f);
									float num5 = 2.5f + this.m_rand.GetFloatSymmetry(0.5f);
									ptcl.scale_x = num4;
									ptcl.scale_y = num5;
									ptcl.unique = this.m_rand.GetUIntMax();
								}
							}
							// Emits one particle per frame; a large elapsed_frame runs this loop
							// once for each frame that was missed.
							this.m_emit_frame += 1f;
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
			Vector2 vector = new Vector2(0f, 0f);
			Vector2 vector2 = new Vector2(1f, 1f);
			Vector2 v3 = new Vector2();
			Vector2 v4 = new Vector2();
			Color real_color = this.m_plug.real_color;
			Color color = new Color();
			color.a = real_color.a;
			Quaternion quaternion;
			Vector3 vector3 = new Vector3(1f, 1f, 1f);
			this.m_update_color = true;
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_gacha_omen_02p3.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_gacha_omen_02p3.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int j = block.use_count;
					for (int k = 15; k >= 0; k--)
					{
						EeL_gacha_omen_02p3.Ptcl ptcl = block.ptcls[k];
						if (ptcl.frame != 3.40282347E+38f)
						{
							// Four vertices per quad, so slot k starts at idx_top + 4k.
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
									// A negative frame means the particle was born this update;
									// flipping the sign gives it its spawn lag as its age instead
									// of adding elapsed_frame.
									frame = -ptcl.frame;
									ptcl.frame = frame;
								}
								// Past the 10-frame life the quad is cleared and the slot freed. j
								// counts the live particles left to visit, so the loop stops early
								// once none remain.
								if (ptcl.frame > 10f)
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
									// Normalised life t = frame/10 in the range 0..1.
									float num5 = time * 0.1f;
									num2 = num5;
								}
							}
							else
							{
								time = ptcl.frame;
								float num5 = time * 0.1f;
								num2 = num5;
							}
							quaternion = ptcl.rot;
							float num6 = num2;
							float num7 = num6 * num6;
							// Width goes 0.2→1.0 and height 1→2 times the base scale, both with
							// t²; at t=0.5 that is 0.4 and 1.25.
							float num8 = 0.2f + 0.8f * num7;
							float num9 = 1f + num7;
							vector3.x = ptcl.scale_x * num8;
							vector3.y = ptcl.scale_y * num9;
							float num10 = num2;
							float num11;
							float num12;
							float num13;
							// Three colour keys: red holds at 1 and then fades to 0 by t=0.75;
							// green rises to about 0.75 at t=0.25 and falls to 0 at t=1; blue dips
							// to about 0.88 and ends at 0.
							if (num10 < 0.25f)
							{
								num10 *= 4f;
								num11 = 1f;
								num12 = 0.753425f * num10;
								num13 = 1f + -0.121331f * num10;
							}
							else if (num10 < 0.75f)
							{
								num10 = (num10 - 0.25f) * 2f;
								num11 = 1f - num10;
								num12 = 0.753425f + -0.500979f * num10;
								num13 = 0.878669f + 0.121331f * num10;
							}
							else
							{
								num10 = (num10 - 0.75f) * 4f;
								num11 = 0f;
								num12 = 0.252446f + -0.252446f * num10;
								num13 = 1f - num10;
							}
							color.r = real_color.r * num11;
							color.g = real_color.g * num12;
							color.b = real_color.b * num13;
							// Bit 16 of the per-particle random value mirrors the texture
							// horizontally.
							if ((ptcl.unique & 65536u) == 0u)
							{
								v3.x = vector2.x;
								v4.x = vector.x;
							}
							else
							{
								v3.x = vector.x;
								v4.x = vector2.x;
							}
							v3.y = vector.y;
							v4.y = vector2.y;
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
							rhyme.rymUtil.QuaternionMul(ref quaternion, ref q);
							pos.x += init_pos.x;
							pos.y += init_pos.y;
							pos.z += init_pos.z;
							base.Rot2Vec(out v, out v2, ref quaternion);
							pos.x -= init_pos.x;
							pos.y -= init_pos.y;
							pos.z -= init_pos.z;
							float d = vector3.x * init_scale.x;
							float num14 = vector3.y * init_scale.y;
							float d2 = num14;
							// Moves the quad by its scaled up vector, so it grows out from the
							// emitter along its own axis rather than from its centre.
							pos.x += v2.x * d2;
							pos.y += v2.y * d2;
							pos.z += v2.z * d2;
							v.x *= d;
							v.y *= d;
							v.z *= d;
							v2.x *= num14;
							v2.y *= num14;
							v2.z *= num14;
							base.SetVtxPos(num, ref pos, ref v, ref v2);
							rhyme.rymFXParticle2Base.SetVtxUV(uvs, num, ref v3, ref v4);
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

			public Quaternion rot;

			public float scale_x;

			public float scale_y;

			public uint unique;
	 }

	 private class Block
	 {
			public int use_count;

			public int idx_top;

			public EeL_gacha_omen_02p3.Ptcl[] ptcls = new EeL_gacha_omen_02p3.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_gacha_omen_02p3.Ptcl();
				}
			}
	 }
}
}
