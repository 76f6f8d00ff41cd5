/*
 * Runs a single pulsing camera-facing quad. E spawns one particle every 12 frames, the same as its
 * lifetime, and then calls P, which ages, retires and redraws it. Each particle gets a random size
 * near 6, used for both sides. Over its life red falls with the square of t and alpha rises to a
 * peak halfway before falling back, while green is held at zero and blue at a fixed fraction of
 * the plug color.
 */
using UnityEngine;

namespace eel
{
internal class EeL_gacha_omen_02p5 : rhyme.rymFXParticle2Base
{
	 private EeL_gacha_omen_02p5.Block[] m_blocks = new EeL_gacha_omen_02p5.Block[1];

	 public EeL_gacha_omen_02p5() : base(5)
	 {
	 }

	 public override void Init()
	 {
			m_max_ptcl_num = 1;
			// These corners are passed once to InitMesh, and P never writes UVs here, so they stay
			// as given.
			Vector2[] uvs = new Vector2[]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 0f),
				new Vector2(0f, 1f),
				new Vector2(1f, 1f)
			};
			Color color = new Color(0.502935f, 0.127202f, 0.753425f, 1f);
			float start = 1f;
			float frame_num = 2f;
			base.SetTwoColors(color, start, frame_num);
			base.InitMesh(16, new Color(1f, 0f, 0.502935f, 1f) * m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new EeL_gacha_omen_02p5.Block(i * 64);
			}
	 }

	 public override void Update(Camera camera, float elapsed_frame)
	 {
			this.E(elapsed_frame, m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			// Only vertices are copied, because the UVs do not change after Init.
			return;
	 }

	 private void E(float elapsed_frame, float cur_frame, bool enable_skip)
	 {
			float time = cur_frame - this.m_plug.start;
			bool is_enable = this.m_plug.IsEnable(cur_frame);
			if (is_enable)
			{
				if (this.CanEmit())
				{
					// From 0 with elapsed_frame 1 the counter reaches -1, which spawns one
					// particle aged 1, and adding the 12-frame interval brings the counter back to
					// 11.
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 position = this.m_plug.transform.position;
						while (this.m_emit_frame <= 0f)
						{
							float abs_frame = time;
							float t = abs_frame / this.m_plug.frame_num;
							float frame = -this.m_emit_frame;
							// A birth that is more than 12 frames overdue is skipped, but its
							// interval is still added.
							if (frame <= 12f)
							{
								EeL_gacha_omen_02p5.Ptcl ptcl = null;
								// The search checks at most 16 slots; with no free slot, ptcl
								// stays null and the birth is lost.
								int find_max = 16;
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								while (find_max > 0)
								{
									EeL_gacha_omen_02p5.Block block = this.m_blocks[find_y];
									while (find_x < 16)
									{
										if (block.ptcls[find_x].frame == float.MaxValue)
										{
											ptcl = block.ptcls[find_x];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = find_x + 1;
											this.m_find_y = find_y;
											find_max = 0;
											break;
										}
										find_x++;
										find_max--;
									}
									find_x = 0;
									if (++find_y >= 1)
									{
										find_y = 0;
									}
								}
								this.m_find_x = find_x;
								this.m_find_y = find_y;
								if (ptcl != null)
								{
									// The negative frame marks a newborn, and P turns it into the
									// starting age on its next update.
									ptcl.frame = -frame;
									ptcl.init_pos = position;
									ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
									// The same random offset goes into both scales, so the quad
									// stays square.
									float size_offset = this.m_rand.GetFloatSymmetry(2f);
									float scale_x = 6f + size_offset;
									float scale_y = 6f + size_offset;
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
								}
							}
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
			Vector3 emit_pos, emit_scale, pos, vx, vy;
			Quaternion emit_rot;
			rhyme.rymMatrix3x3 emit_mtx;
			bool is_scaled = base.GetTRS(out emit_pos, out emit_rot, out emit_scale, out emit_mtx, out pos, out vx, out vy);
			bool is_update = elapsed_frame > 0f;
			Color real_color = this.m_plug.real_color;
			Color color = new Color();
			// Green and blue do not depend on age, so they are set once before the loop; only red
			// and alpha change per particle.
			color.g = 0f;
			color.b = real_color.b * 0.502935f;
			// The camera rotation gives right and up once per pass, and every quad uses them to
			// face the camera.
			Quaternion cam_rot = rhyme.rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
			Vector3 right;
			Vector3 up;
			base.Rot2Vec(out right, out up, ref cam_rot);
			Vector3 size = new Vector3(1f, 1f, 1f);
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
					int count = block.use_count;
					for (int k = 15; k >= 0; k--)
					{
						EeL_gacha_omen_02p5.Ptcl ptcl = block.ptcls[k];
						if (ptcl.frame != float.MaxValue)
						{
							int vtx = block.idx_top + (k << 2);
							float frame;
							float t;
							float time;
							if (is_update)
							{
								if (ptcl.frame >= 0f)
								{
									frame = ptcl.frame + elapsed_frame;
									ptcl.frame = frame;
								}
								else
								{
									frame = -ptcl.frame;
									ptcl.frame = frame;
								}
								if (ptcl.frame > 12f)
								{
									base.ClearVtx(vtx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									count--;
									if (count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									time = ptcl.frame;
									// t is age divided by 12; an age of 6 gives t = 0.5.
									t = time * 0.0833333358f;
								}
							}
							else
							{
								time = ptcl.frame;
								t = time * 0.0833333358f;
							}
							vx = right;
							vy = up;
							size.x = ptcl.scale_x;
							size.y = ptcl.scale_y;
							float t_sq = t;
							t_sq *= t_sq;
							// Red fades as 1 − t²: 0.75 at t = 0.5 and 0 at the end of life.
							float r = 1f - t_sq;
							color.r = real_color.r * r;
							float u = t;
							float a;
							// Alpha rises linearly to 0.502935 at t = 0.5 and returns to 0 at t =
							// 1; at t = 0.25 it is 0.2514675.
							if (u < 0.5f)
							{
								u *= 2f;
								a = 0.502935f * u;
							}
							else
							{
								u = (u - 0.5f) * 2f;
								a = 0.502935f + -0.502935f * u;
							}
							color.a = real_color.a * a;
							if (is_scaled)
							{
								pos.x = ptcl.pos.x * emit_scale.x;
								pos.y = ptcl.pos.y * emit_scale.y;
								pos.z = ptcl.pos.z * emit_scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							// The offset is turned by the current emitter matrix; particles here
							// carry no rotation of their own.
							emit_mtx.GetRotate(out pos, ref pos);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							float width = size.x * emit_scale.x;
							float height = size.y * emit_scale.y;
							vx.x *= width;
							vx.y *= width;
							vx.z *= width;
							vy.x *= height;
							vy.y *= height;
							vy.z *= height;
							base.SetVtxPos(vtx, ref pos, ref vx, ref vy);
							// Only positions and color are written per quad, since the UVs set at
							// Init are kept.
							rhyme.rymFXParticle2Base.SetVtxColor(colors, vtx, ref color);
							count--;
							if (count == 0)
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
			public float frame = float.MaxValue;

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
