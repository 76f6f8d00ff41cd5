/*
 * Scatters sprites over a disk of radius 50 around the emitter. CalcEmit spawns one every 4 frames
 * while the plug is enabled. CalcPtcl ages each of the 16 slots over a 20-frame life: it grows
 * then shrinks the quad, shifts red and green toward the blue level, fades it out, and writes
 * positions, UVs and colors. Unlike the two strip layers there is no first-frame catch-up and no
 * Draw override. Each particle keeps the random position, spin, size and UV flip it got at
 * emission.
 */
namespace eel
{
	internal class EeL_btl_team_start_01p2 : rhyme.rymFXParticle2Base
	{
        private class Ptcl
		{
			public UnityEngine.Vector3 pos = default(UnityEngine.Vector3);
			public UnityEngine.Vector3 init_pos = default(UnityEngine.Vector3);
			public UnityEngine.Quaternion rot = default(UnityEngine.Quaternion);
			public float scale_x = 0f;
			public float scale_y = 0f;
			public uint unique = 0u;
			/// <summary>
			/// frame is the age, float.MaxValue marks a free slot, and negative values hold
			/// emission lateness. unique holds random bits that pick the UV flips.
			/// </summary>
			public float frame = float.MaxValue;
		}
        private class Block
		{
			public int use_count = 0;
			public int idx_top = 0;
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
		private Block[] m_blocks = new Block[1];
		public EeL_btl_team_start_01p2() : base(6)
		{
		}
		public override void Init()
		{
			// Sets no skip flag, so this layer draws from the start. The mesh tint keeps blue at
			// 0.502935 of the plug color.
			this.m_max_ptcl_num = 5u;
			UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
			{
				default(UnityEngine.Vector2),
				default(UnityEngine.Vector2),
				default(UnityEngine.Vector2),
				default(UnityEngine.Vector2)
			};
            base.InitMesh(16,
			new UnityEngine.Color(1f, 1f, 0.502935f, 1f) *
			this.m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				this.m_blocks[i] = new Block(i * 64);
			}
		}
		public override void Update(UnityEngine.Camera camera, float elapsed_frame)
		{
			float cur_frame = this.m_fx.GetCurFrame();
			CalcEmit(elapsed_frame, cur_frame, true);
			this.m_mesh.vertices = this.m_verts;
			// CalcPtcl rewrites the UVs per particle, so they are pushed to the mesh along with
			// the vertices on each update.
			this.m_mesh.uv = this.m_uvs;
		}
		private void CalcEmit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - this.m_plug.start;
			bool is_enable = this.m_plug.IsEnable(cur_frame);
			if (is_enable)
			{
				if (base.CanEmit())
				{
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						UnityEngine.Vector3 emit_pos = this.m_plug.transform.position;
						while (this.m_emit_frame <= 0f)
						{
							float t = frame / this.m_plug.frame_num;
							float frame_span = -this.m_emit_frame;
							// A spawn more than 20 frames late would already have outlived its
							// life, so it takes no slot.
							if (frame_span <= 20f)
							{
								Ptcl ptcl = null;
								int cur_x = this.m_find_x;
								int cur_y = this.m_find_y;
								int i = 16;
								while (i > 0)
								{
									Block block = this.m_blocks[cur_y];
									while (cur_x < 16)
									{
										if (block.ptcls[cur_x].frame == float.MaxValue)
										{
											Ptcl slot = block.ptcls[cur_x];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = cur_x + 1;
											this.m_find_y = cur_y;
											ptcl = slot;
											i = 0;
											break;
										}
										cur_x++;
										i--;
									}
									cur_x = 0;
									if (++cur_y >= 1)
									{
										cur_y = 0;
									}
								}
								this.m_find_x = cur_x;
								this.m_find_y = cur_y;
								if (ptcl != null)
								{
									ptcl.frame = -frame_span;
									ptcl.init_pos = emit_pos;
									float radian = this.m_rand.GetFloat(6.283185f);
									// radius is the square root of a random value, scaled by 50
									// below. A square-root radius spreads points evenly over the
									// disk's area instead of bunching them at the centre.
									float radius = rhyme.rymUtil.FastSqrt(this.m_rand.GetFloat());
									ptcl.pos.x = radius * rhyme.rymSinCos.Sin(radian) * 50f;
									ptcl.pos.y = radius * rhyme.rymSinCos.Cos(radian) * 50f;
									ptcl.pos.z = 0f;
									// The spin is a random z rotation stored as a quaternion and
									// kept for the particle's whole life.
									float rot_z = this.m_rand.GetFloatSymmetry(6.283185f);
									rhyme.rymUtil.QuaternionZXY(out ptcl.rot, rot_z, 0f, 0f);
									float rand_scale = this.m_rand.GetFloatSymmetry(50f);
									// The base size is 150 plus one random offset shared by both
									// axes, which keeps the quad square.
									ptcl.scale_x = 120f + 30f + rand_scale;
									ptcl.scale_y = 120f + 30f + rand_scale;
									// Bits 16 and 17 of unique later pick the horizontal and
									// vertical UV flips.
									ptcl.unique = this.m_rand.GetUIntMax();
								}
							}
							// Example: countdown 2 and elapsed 10 give -8, which spawns at
							// lateness 8, then 4, then 0, and the loop stops at 4.
							this.m_emit_frame += 4f;
						}
					}
				}
			}
			this.CalcPtcl(elapsed_frame);
		}
		private void CalcPtcl(float elapsed_frame)
		{
			UnityEngine.Vector3 emit_pos = default(UnityEngine.Vector3);
			UnityEngine.Vector3 pos = default(UnityEngine.Vector3);
			UnityEngine.Vector3 emit_scale = default(UnityEngine.Vector3);
			UnityEngine.Vector3 axis_x = default(UnityEngine.Vector3);
			UnityEngine.Vector3 axis_y = default(UnityEngine.Vector3);
			UnityEngine.Quaternion rot = default(UnityEngine.Quaternion);
			rhyme.rymMatrix3x3 rot_mtx;
			bool trs = this.GetTRS(out emit_pos, out rot, out emit_scale, out rot_mtx, out pos, out axis_x, out axis_y);
			bool frame_progress = elapsed_frame > 0f;
			UnityEngine.Vector2 uv_lb = new UnityEngine.Vector2(0f, 0f);
			UnityEngine.Vector2 uv_rt = new UnityEngine.Vector2(1f, 1f);
			UnityEngine.Vector2 left = default(UnityEngine.Vector2);
			UnityEngine.Vector2 right = default(UnityEngine.Vector2);
			UnityEngine.Color real_color = this.m_plug.real_color;
			UnityEngine.Color color = default(UnityEngine.Color);
			this.m_update_color = true;
			color.b = real_color.b * 0.502935f;
			UnityEngine.Quaternion ptcl_rot = default(UnityEngine.Quaternion);
			UnityEngine.Vector3 size = new UnityEngine.Vector3(1f, 1f, 1f);
			UnityEngine.Vector2[] uvs = this.m_uvs;
			UnityEngine.Color[] colors = this.m_colors;
			Block[] blocks = this.m_blocks;
			foreach (Block block in blocks)
			{
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int offset = block.idx_top + (j << 2);
							float t;
							if (frame_progress)
							{
								if (ptcl.frame >= 0f)
								{
									ptcl.frame += elapsed_frame;
								}
								else
								{
									// A pending particle takes its lateness as its age.
									ptcl.frame = -ptcl.frame;
								}
								if (ptcl.frame > 20f)
								{
									base.ClearVtx(offset);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									if (--use_count == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									// t is the age over the 20-frame life.
									t = ptcl.frame * 0.05f;
								}
							}
							else
							{
								t = ptcl.frame * 0.05f;
							}
							ptcl_rot = ptcl.rot;
							float scale_x = 1f;
							float scale_y = 1f;
							float scale_u = t;
							if (scale_u < 0.5f)
							{
								scale_u *= 2f;
								scale_x = 0.8f + 0.2f * scale_u;
								scale_y = 0.8f + 0.2f * scale_u;
							}
							else
							{
								// Scale rises from 0.8 to 1 over the first half of life, then
								// falls linearly to 0.5 by the end. At t 0.75 it is 0.75.
								scale_u = (scale_u - 0.5f) * 2f;
								scale_x = 1f + -0.5f * scale_u;
								scale_y = 1f + -0.5f * scale_u;
							}
							size.x = ptcl.scale_x * scale_x;
							size.y = ptcl.scale_y * scale_y;
							float red = 0f;
							float green = 0f;
							float color_u = t;
							// The ease-out u = t(2 - t) moves red from 0.753425 and green from
							// 0.706458 both to 0.502935 at t 1, matching the fixed blue factor.
							color_u = -color_u * (color_u - 2f);
							red = 0.753425f + -0.25049f * color_u;
							green = 0.706458f + -0.203523f * color_u;
							color.r = real_color.r * red;
							color.g = real_color.g * green;
							float alpha = 1f;
							float alpha_u = t;
							alpha_u *= alpha_u;
							// Alpha is 1 minus t squared: 0.75 at t 0.5 and 0 at the end.
							alpha = 1f - alpha_u;
							color.a = real_color.a * alpha;
							// A clear bit 16 swaps the two U values, mirroring the texture
							// horizontally. Bit 17 does the same for V.
							if ((ptcl.unique & 65536u) == 0u)
							{
								left.x = uv_rt.x;
								right.x = uv_lb.x;
							}
							else
							{
								left.x = uv_lb.x;
								right.x = uv_rt.x;
							}
							if ((ptcl.unique & 131072u) == 0u)
							{
								left.y = uv_rt.y;
								right.y = uv_lb.y;
							}
							else
							{
								left.y = uv_lb.y;
								right.y = uv_rt.y;
							}
							if (trs)
							{
								pos.x = ptcl.pos.x * emit_scale.x;
								pos.y = ptcl.pos.y * emit_scale.y;
								pos.z = ptcl.pos.z * emit_scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							rot_mtx.GetRotate(out pos, ref pos);
							pos.x += emit_pos.x;
							pos.y += emit_pos.y;
							pos.z += emit_pos.z;
							// The side and up vectors come from the particle's own rotation, not
							// from the emitter matrix.
							base.Rot2VecBB(out axis_x, out axis_y, ref ptcl_rot);
							pos.x -= emit_pos.x;
							pos.y -= emit_pos.y;
							pos.z -= emit_pos.z;
							float width = size.x * emit_scale.x;
							float height = size.y * emit_scale.y;
							axis_x.x *= width;
							axis_x.y *= width;
							axis_x.z *= width;
							axis_y.x *= height;
							axis_y.y *= height;
							axis_y.z *= height;
							base.SetVtxPos(offset, ref pos, ref axis_x, ref axis_y);
							rhyme.rymFXParticle2Base.SetVtxUV(uvs, offset, ref left, ref right);
							rhyme.rymFXParticle2Base.SetVtxColor(colors, offset, ref color);
							if (--use_count == 0)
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
