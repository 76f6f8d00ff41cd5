/*
 * Runs a camera-facing particle effect with the same 16-slot pool. Each Update calls E, which
 * spawns one particle every 4 frames and then calls P to age, retire and rebuild every live quad;
 * Update then copies the vertex and UV arrays into the mesh. Each particle keeps the emitter
 * rotation matrix taken at its birth, while its quad is turned toward the current camera. Over a
 * 30-frame life the quad shrinks on an ease-out curve and its color rises from black through three
 * segments, and two random bits mirror its UVs on each axis.
 */
using UnityEngine;

namespace eel
{
internal class EeL_gacha_omen_02p4 : rhyme.rymFXParticle2Base
{
	 private EeL_gacha_omen_02p4.Block[] m_blocks = new EeL_gacha_omen_02p4.Block[1];

	 public EeL_gacha_omen_02p4() : base(4)
	 {
	 }

	 public override void Init()
	 {
			m_max_ptcl_num = 7;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			// The UV entries can stay zero because P writes every live quad's UVs itself.
			base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				// Block 0 starts at vertex 0; each slot uses four vertices, so the 16 slots fill
				// vertices 0 to 63.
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
			float time = cur_frame - this.m_plug.start;
			bool is_enable = this.m_plug.IsEnable(cur_frame);
			if (is_enable)
			{
				if (this.CanEmit())
				{
					// The interval is 4 frames. From 1 with elapsed_frame 6 the counter becomes
					// -5, which spawns a particle aged 5, then one aged 1, and the loop ends at 3.
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 position = this.m_plug.transform.position;
						// The rotation is read once per emitting frame, and its matrix is copied
						// into every particle born in that frame.
						Quaternion rotation = this.m_plug.transform.rotation;
						rhyme.rymMatrix3x3 rot_mtx = new rhyme.rymMatrix3x3();
						rot_mtx.FromQuaternion(ref rotation);
						while (this.m_emit_frame <= 0f)
						{
							float abs_frame = time;
							float t = abs_frame / this.m_plug.frame_num;
							float frame = -this.m_emit_frame;
							// Births already past the 30-frame life are skipped but still use up
							// their interval.
							if (frame <= 30f)
							{
								EeL_gacha_omen_02p4.Ptcl ptcl = null;
								// The search checks at most 16 slots; when all are busy, ptcl
								// stays null and this birth is lost.
								int find_max = 16;
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								while (find_max > 0)
								{
									EeL_gacha_omen_02p4.Block block = this.m_blocks[find_y];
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
									// A negative frame marks a newborn whose sign P flips into its
									// starting age on the next update.
									ptcl.frame = -frame;
									ptcl.init_pos = position;
									ptcl.init_rot = rot_mtx;
									ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
									ptcl.unique = this.m_rand.GetUIntMax();
								}
							}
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
			Vector3 emit_pos, emit_scale, pos, vx, vy;
			Quaternion emit_rot;
			rhyme.rymMatrix3x3 emit_mtx;
			bool is_scaled = base.GetTRS(out emit_pos, out emit_rot, out emit_scale, out emit_mtx, out pos, out vx, out vy);
			bool is_update = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color real_color = this.m_plug.real_color;
			Color color = new Color();
			color.a = real_color.a;
			// Multiplying by the identity quaternion leaves _cam_rot unchanged. Right and up are
			// computed once per pass and copied for each quad, so every particle faces the camera.
			Quaternion cam_rot = rhyme.rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
			Vector3 right;
			Vector3 up;
			base.Rot2Vec(out right, out up, ref cam_rot);
			Vector3 size = new Vector3(1f, 1f, 1f);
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
					int count = block.use_count;
					for (int k = 15; k >= 0; k--)
					{
						EeL_gacha_omen_02p4.Ptcl ptcl = block.ptcls[k];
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
								if (ptcl.frame > 30f)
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
									// t is age divided by the 30-frame life; an age of 15 gives t
									// = 0.5.
									t = time * 0.0333333351f;
								}
							}
							else
							{
								time = ptcl.frame;
								t = time * 0.0333333351f;
							}
							vx = right;
							vy = up;
							float ease = t;
							// ease = 2t − t², which rises quickly at first and then levels off. At
							// t = 0.5, ease is 0.75, the scale is 1 − 0.675 = 0.325 and the side
							// length is 2.5 × 0.325 = 0.8125; at t = 1 the side length is 0.25.
							ease = -ease * (ease - 2f);
							float scale_x = 1f + -0.9f * ease;
							float scale_y = 1f + -0.9f * ease;
							size.x = 2.5f * scale_x;
							size.y = 2.5f * scale_y;
							float u = t;
							float r;
							float g;
							float b;
							// Over the first 0.2 of life (6 frames) all channels rise from black
							// to white. Up to t = 0.5, red falls to 0.502935 and green to 0 while
							// blue stays at 1, and the rest of the life fades to black.
							if (u < 0.200000018f)
							{
								u *= 5f;
								r = u;
								g = u;
								b = u;
							}
							else if (u < 0.5f)
							{
								u = (u - 0.200000018f) * 3.333333f;
								r = 1f + -0.497065f * u;
								g = 1f - u;
								b = 1f;
							}
							else
							{
								u = (u - 0.5f) * 2f;
								r = 0.502935f + -0.502935f * u;
								g = 0f;
								b = 1f - u;
							}
							color.r = real_color.r * r;
							color.g = real_color.g * g;
							color.b = real_color.b * b;
							// Bits 16 and 17 of unique flip U and V independently, giving each
							// particle one of four mirrorings.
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
							// The birth matrix init_rot rotates the offset, not the current
							// emitter matrix, so the offset keeps the orientation the emitter had
							// when the particle was spawned.
							ptcl.init_rot.GetRotate(out pos, ref pos);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							float width = size.x * emit_scale.x;
							float height = size.y * emit_scale.y;
							// vx and vy are fresh copies of right and up, so scaling them here
							// leaves the camera vectors intact for the next particle.
							vx.x *= width;
							vx.y *= width;
							vx.z *= width;
							vy.x *= height;
							vy.y *= height;
							vy.z *= height;
							base.SetVtxPos(vtx, ref pos, ref vx, ref vy);
							rhyme.rymFXParticle2Base.SetVtxUV(uvs, vtx, ref uv0, ref uv1);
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
