/*
 * Drives a pooled billboard particle burst. While the plug is enabled and emission is allowed,
 * Update_Local spawns four particles every two frames into a pool of four blocks of 16 slots.
 * Update_Ptcl then ages, moves, resizes and fades each live particle and writes its quad into the
 * shared vertex, UV and color arrays. A slot is free while its frame holds float.MaxValue, and
 * Block.use_count and m_active_num must rise and fall together on every spawn and death.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_crumble01_km03_a05p0 : rymFXParticle2Base
	{
		private EeL_btl_crumble01_km03_a05p0.Block[] m_blocks = new EeL_btl_crumble01_km03_a05p0.Block[4];

		public EeL_btl_crumble01_km03_a05p0() : base(0)
		{
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 60U;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(64, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 4; i++)
			{
				// Each block starts at vertex i*64 because it holds 16 quads of four vertices
				// each, indexed as idx_top + j*4.
				this.m_blocks[i] = new EeL_btl_crumble01_km03_a05p0.Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			this.Update_Local(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}

		private void Update_Local(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - this.m_plug.start;
			bool enable = this.m_plug.IsEnable(cur_frame);
			if (enable && base.CanEmit())
			{
				// m_emit_frame counts down to the next burst, and the loop below emits one burst
				// for each 2 frames owed, so a long frame catches up. Example: m_emit_frame 1 and
				// elapsed 5 give -4, which yields bursts with overshoot 4, 2 and 0 and leaves
				// m_emit_frame at 2.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					while (this.m_emit_frame <= 0f)
					{
						float t = frame / this.m_plug.frame_num;
						int count = 4;
						// overshoot is how many frames ago this burst was due. It becomes the
						// particle's negative start frame, so late particles are aged forward on
						// their first update.
						float overshoot = -this.m_emit_frame;
						for (; count > 0; count--)
						{
							float life = 45f + this.m_rand.GetFloatSymmetry(15f);
							// A particle whose life is shorter than its overshoot would already be
							// dead, so it is not spawned.
							if (overshoot <= life)
							{
								EeL_btl_crumble01_km03_a05p0.Ptcl ptcl = null;
								// Search for a free slot from the saved cursor, visiting at most
								// 64 slots and wrapping from the last block back to the first.
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								int rest = 64;
								while (rest > 0)
								{
									EeL_btl_crumble01_km03_a05p0.Block block = this.m_blocks[find_y];
									while (find_x < 16)
									{
										if (block.ptcls[find_x].frame == 3.402823E+38f)
										{
											ptcl = block.ptcls[find_x];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = find_x + 1;
											this.m_find_y = find_y;
											rest = 0;
											break;
										}
										find_x++;
										rest--;
									}
									find_x = 0;
									find_y++;
									if (find_y >= 4)
									{
										find_y = 0;
									}
								}
								// These writes are the ones kept, because the outer loop still
								// advances to the next block before it sees rest == 0. The next
								// search therefore starts at slot 0 of the block after the last
								// one examined.
								this.m_find_x = find_x;
								this.m_find_y = find_y;
								if (ptcl == null)
								{
									// When all 64 slots are busy, the particle is dropped and the
									// burst's count still goes down.
									continue;
								}
								ptcl.life = life;
								ptcl.frame = -overshoot;
								ptcl.init_pos = position;
								float sin;
								float cos;
								rymSinCos.Get(this.m_rand.GetFloat(rymUtil.PI), out sin, out cos);
								// The square root of a uniform value spreads points evenly over a
								// disc's area instead of bunching them at the centre. Shrinking x
								// to a tenth turns the disc into a tall, narrow ellipse.
								float r = rymUtil.FastSqrt(this.m_rand.GetFloat());
								ptcl.pos.x = 0.1f * r * sin;
								ptcl.pos.y = r * cos;
								r *= rymUtil.PI_2;
								float sin_r;
								float cos_r;
								rymSinCos.Get(r, out sin_r, out cos_r);
								// The sign of this symmetric random value is kept while its
								// magnitude becomes 1 - r². For example, 0.5 gives 0.75 and -0.5
								// gives -0.75, so depth values lean away from zero before being
								// scaled by 4 and the square root of cos_r.
								r = this.m_rand.GetFloatSymmetry();
								if (r >= 0f)
								{
									r = 1f - r * r;
								}
								else
								{
									r = -1f + r * r;
								}
								ptcl.pos.z = 4f * r * rymUtil.FastSqrt(cos_r);
								float rz = rymUtil.PI_2 + this.m_rand.GetFloatSymmetry(4.712389f);
								rymUtil.QuaternionZXY(out ptcl.rot, rz, 0f, 0f);
								// The travel direction points outward from the emitter centre and
								// is then tilted by a small random rotation about each axis. Unity
								// normalizes a zero vector to zero, so a particle at the exact
								// centre would not drift.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S));
								float scale_x;
								float scale_y;
								float size = this.m_rand.GetFloatSymmetry(0.5f);
								scale_x = 2f + size;
								scale_y = 2f + size;
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								// Bits 16 and 17 of this random value later choose horizontal and
								// vertical UV mirroring.
								ptcl.unique = this.m_rand.GetUIntMax();
							}
						}
						this.m_emit_frame += 2f;
					}
				}
			}
			this.Update_Ptcl(elapsed_frame);
		}

		private void Update_Ptcl(float elapsed_frame)
		{
			Vector3 emit_pos;
			Vector3 emit_scale;
			Vector3 pos;
			Vector3 right;
			Vector3 up;
			Quaternion emit_rot;
			rymMatrix3x3 rot_mat;
			bool scaled = base.GetTRS(out emit_pos, out emit_rot, out emit_scale, out rot_mat, out pos, out right, out up);
			// With zero elapsed time, particles are only redrawn, not aged or moved.
			bool update = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv_a = new Vector2();
			Vector2 uv_b = new Vector2();
			Color real_color = this.m_plug.real_color;
			Color color = new Color();
			this.m_update_color = true;
			color.r = real_color.r * 0.502935f;
			color.g = real_color.g * 0.502935f;
			color.b = real_color.b * 0.491194f;
			bool update_color = this.m_plug.update_color || this.m_update_color;
			Quaternion q = new Quaternion();
			Vector3 scale = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble01_km03_a05p0.Block[] blocks = this.m_blocks;
			int i = 0;
			while (i < blocks.Length)
			{
				EeL_btl_crumble01_km03_a05p0.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					// remain lets the slot scan stop as soon as every live particle in the block
					// has been handled.
					int remain = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km03_a05p0.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.402823E+38f)
						{
							int idx_vert = block.idx_top + (j << 2);
							float rate;
							float step;
							if (update)
							{
								// A negative frame marks a late spawn: it jumps straight to its
								// overshoot and moves by that amount. For example, frame -3
								// becomes 3 with step 3.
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
								// An expired particle has its quad cleared and its slot freed,
								// keeping use_count and m_active_num in step.
								if (ptcl.frame > ptcl.life)
								{
									base.ClearVtx(idx_vert);
									ptcl.frame = 3.402823E+38f;
									block.use_count--;
									this.m_active_num--;
									remain--;
									if (remain == 0)
									{
										break;
									}
									continue;
								}
								rate = ptcl.frame / ptcl.life;
								// ease = rate(2 - rate) rises from 0 to 1, so the per-frame speed
								// factor falls from 0.04 to 0. At rate 0.5, ease is 0.75 and the
								// factor is 0.01.
								float ease = rate;
								ease = -ease * (ease - 2f);
								ease = 0.04f + -0.04f * ease;
								step = ease * step;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
							}
							else
							{
								rate = ptcl.frame / ptcl.life;
							}
							q = ptcl.rot;
							float scl_x;
							float scl_y;
							float scale_t = rate;
							// Size dips from full to half over the first tenth of life, then grows
							// back to full by the end, using 1.11111116 = 1/0.9. At rate 0.55,
							// scale_t is 0.5 and the factor is 0.75.
							if (scale_t < 0.1f)
							{
								scale_t *= 10f;
								float kx = 1f + -0.5f * scale_t;
								float ky = 1f + -0.5f * scale_t;
								scl_x = kx;
								scl_y = ky;
							}
							else
							{
								scale_t = (scale_t - 0.1f) * 1.11111116f;
								float kx = 0.5f + 0.5f * scale_t;
								float ky = 0.5f + 0.5f * scale_t;
								scl_x = kx;
								scl_y = ky;
							}
							scale.x = ptcl.scale_x * scl_x;
							scale.y = ptcl.scale_y * scl_y;
							float alpha;
							float alpha_t = rate;
							// Alpha fades in over the first fifth of life, then falls linearly to
							// zero at the end. At rate 0.6, alpha is 0.5.
							if (alpha_t < 0.2f)
							{
								alpha_t *= 5f;
								alpha = alpha_t;
							}
							else
							{
								alpha_t = (alpha_t - 0.2f) * 1.25f;
								alpha = 1f - alpha_t;
							}
							color.a = real_color.a * alpha;
							if ((ptcl.unique & 65536U) == 0U)
							{
								uv_a.x = uv_max.x;
								uv_b.x = uv_min.x;
							}
							else
							{
								uv_a.x = uv_min.x;
								uv_b.x = uv_max.x;
							}
							if ((ptcl.unique & 131072U) == 0U)
							{
								uv_a.y = uv_max.y;
								uv_b.y = uv_min.y;
							}
							else
							{
								uv_a.y = uv_min.y;
								uv_b.y = uv_max.y;
							}
							// The local offset is scaled by the emitter scale and rotated. The
							// emit_pos added for Rot2VecBB is removed again, so SetVtxPos receives
							// the position relative to the emitter.
							if (scaled)
							{
								pos.x = ptcl.pos.x * emit_scale.x;
								pos.y = ptcl.pos.y * emit_scale.y;
								pos.z = ptcl.pos.z * emit_scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							rot_mat.GetRotate(out pos, ref pos);
							pos.x = pos.x + emit_pos.x;
							pos.y = pos.y + emit_pos.y;
							pos.z = pos.z + emit_pos.z;
							base.Rot2VecBB(out right, out up, ref q);
							pos.x = pos.x - emit_pos.x;
							pos.y = pos.y - emit_pos.y;
							pos.z = pos.z - emit_pos.z;
							// The billboard edge vectors from the particle's z-rotation are
							// stretched to the quad's width and height, including the emitter's x
							// and y scale.
							float size_x = scale.x * emit_scale.x;
							float size_y = scale.y * emit_scale.y;
							right.x = right.x * size_x;
							right.y = right.y * size_x;
							right.z = right.z * size_x;
							up.x = up.x * size_y;
							up.y = up.y * size_y;
							up.z = up.z * size_y;
							base.SetVtxPos(idx_vert, ref pos, ref right, ref up);
							rymFXParticle2Base.SetVtxUV(uvs, idx_vert, ref uv_a, ref uv_b);
							if (update_color)
							{
								rymFXParticle2Base.SetVtxColor(colors, idx_vert, ref color);
							}
							else
							{
								rymFXParticle2Base.SetVtxAlpha(colors, idx_vert, ref color);
							}
							remain--;
							if (remain == 0)
							{
								break;
							}
						}
					}
				}
				i++;
			}
		}

		private class Block
		{
			public int use_count;

			public int idx_top;

			public EeL_btl_crumble01_km03_a05p0.Ptcl[] ptcls = new EeL_btl_crumble01_km03_a05p0.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble01_km03_a05p0.Ptcl();
				}
			}
		}

		private class Ptcl
		{
			public Vector3 pos;

			public Vector3 init_pos;

			public float life;

			public Vector3 speed;

			public Quaternion rot;

			public float scale_x;

			public float scale_y;

			public uint unique;

			public float frame = 3.402823E+38f;
		}
	}
}
