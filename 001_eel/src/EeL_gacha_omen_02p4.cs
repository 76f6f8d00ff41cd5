using UnityEngine;

namespace eel
{
/// <summary>
/// Camera-facing sprite layer that emits every 4 frames; each particle lives 30 frames while it
/// shrinks and shifts from white through red/blue to black.
/// </summary>
internal class EeL_gacha_omen_02p4 : rhyme.rymFXParticle2Base
{
	 private EeL_gacha_omen_02p4.Block[] m_blocks = new EeL_gacha_omen_02p4.Block[1];

	 public EeL_gacha_omen_02p4() : base(4)
	 {
	 }

	 public override void Init()
	 {
			m_max_ptcl_num = 7;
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
				m_blocks[i] = new EeL_gacha_omen_02p4.Block(i * 64);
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
						// The emitter's rotation is captured at spawn and kept per particle, so
						// later turns of the emitter do not move particles already alive.
						Quaternion rotation = this.m_plug.transform.rotation;
						rhyme.rymMatrix3x3 rymMatrix3x = new rhyme.rymMatrix3x3();
						rymMatrix3x.FromQuaternion(ref rotation);
						while (this.m_emit_frame <= 0f)
						{
							float num = p;
							float num2 = num / this.m_plug.frame_num;
							float frame = -this.m_emit_frame;
							// Lag beyond the 30-frame lifetime means the particle would already be
							// dead, so it is not spawned.
							if (frame <= 30f)
							{
								EeL_gacha_omen_02p4.Ptcl ptcl = null;
								// Same bounded 16-slot search as the other layers; when every slot
								// is taken the emission is dropped.
								int num3 = 16;
								int i = this.m_find_x;
								int j = this.m_find_y;
								while (num3 > 0)
								{
									EeL_gacha_omen_02p4.Block block = this.m_blocks[j];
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
									ptcl.init_rot = rymMatrix3x;
									ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
									ptcl.unique = this.m_rand.GetUIntMax();
								}
							}
							// One emission every 4 frames. Leftover negative time carries over, so
							// the rate holds even when frames vary.
							this.m_emit_frame += 4f;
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
			// Camera-facing basis, computed once per update and shared by every particle.
			Quaternion quaternion = rhyme.rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
			Vector3 right;
			Vector3 up;
			base.Rot2Vec(out right, out up, ref quaternion);
			Vector3 vector3 = new Vector3(1f, 1f, 1f);
			this.m_update_color = true;
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_gacha_omen_02p4.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_gacha_omen_02p4.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int j = block.use_count;
					for (int k = 15; k >= 0; k--)
					{
						EeL_gacha_omen_02p4.Ptcl ptcl = block.ptcls[k];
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
								// Lifetime is 30 frames; the multiplier below is 1/30, mapping age
								// to t in 0..1.
								if (ptcl.frame > 30f)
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
									float num5 = time * 0.0333333351f;
									num2 = num5;
								}
							}
							else
							{
								time = ptcl.frame;
								float num5 = time * 0.0333333351f;
								num2 = num5;
							}
							v = right;
							v2 = up;
							float num6 = num2;
							// Ease-out: 2t−t² reaches 1 at t=1, so the size drops quickly from 2.5
							// to 0.25; at t=0.5 the ease is 0.75 and the size about 0.81.
							num6 = -num6 * (num6 - 2f);
							float num7 = 1f + -0.9f * num6;
							float num8 = 1f + -0.9f * num6;
							vector3.x = 2.5f * num7;
							vector3.y = 2.5f * num8;
							float num9 = num2;
							float num10;
							float num11;
							float num12;
							// Fades in to white over the first 20% of life, turns magenta with
							// green dropping by t=0.5, then red and blue fall to 0 by t=1.
							if (num9 < 0.200000018f)
							{
								num9 *= 5f;
								num10 = num9;
								num11 = num9;
								num12 = num9;
							}
							else if (num9 < 0.5f)
							{
								num9 = (num9 - 0.200000018f) * 3.333333f;
								num10 = 1f + -0.497065f * num9;
								num11 = 1f - num9;
								num12 = 1f;
							}
							else
							{
								num9 = (num9 - 0.5f) * 2f;
								num10 = 0.502935f + -0.502935f * num9;
								num11 = 0f;
								num12 = 1f - num9;
							}
							color.r = real_color.r * num10;
							color.g = real_color.g * num11;
							color.b = real_color.b * num12;
							// Bits 16 and 17 of the random value flip U and V independently,
							// giving four mirrored variants.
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
							if ((ptcl.unique & 131072u) == 0u)
							{
								v3.y = vector2.y;
								v4.y = vector.y;
							}
							else
							{
								v3.y = vector.y;
								v4.y = vector2.y;
							}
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
							// Uses the rotation captured at spawn, not the current emitter
							// transform.
							ptcl.init_rot.GetRotate(out pos, ref pos);
							pos.x += init_pos.x;
							pos.y += init_pos.y;
							pos.z += init_pos.z;
							pos.x -= init_pos.x;
							pos.y -= init_pos.y;
							pos.z -= init_pos.z;
							float d = vector3.x * init_scale.x;
							float num13 = vector3.y * init_scale.y;
							v.x *= d;
							v.y *= d;
							v.z *= d;
							v2.x *= num13;
							v2.y *= num13;
							v2.z *= num13;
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

			public rhyme.rymMatrix3x3 init_rot;

			public uint unique;
	 }

	 private class Block
	 {
			public int use_count;

			public int idx_top;

			public EeL_gacha_omen_02p4.Ptcl[] ptcls = new EeL_gacha_omen_02p4.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_gacha_omen_02p4.Ptcl();
				}
			}
	 }
}
}
