/*
 * Runs a particle effect from a pool of three 16-slot blocks (48 slots), each slot drawn as a
 * four-vertex quad. Each Update calls Emit, which spawns particles on a timer and then calls
 * UpdateParticles to age, move, size and fade every live one and write its vertices; Update then
 * copies the vertex and UV arrays into the mesh. A slot is free while its frame is float.MaxValue,
 * and use_count and m_active_num rise on each spawn and fall on each expiry, so they must stay in
 * step with the slots. Init must run first, since it creates the blocks and the mesh.
 */
using rhyme;
using UnityEngine;
namespace eel
{
	internal class EeL_btl_crumble02_km01_a05p1 : rymFXParticle2Base
	{
		/// <summary>
		/// One pooled particle: frame is its age in frames, float.MaxValue marks the slot free, and
		/// a negative value means it was spawned part way through the current step and has not yet
		/// been aged.
		/// </summary>
		private class Ptcl
		{
			public float frame = float.MaxValue;

			public Vector3 pos;

			public Vector3 init_pos;

			public float life;

			public Vector3 speed;

			public Quaternion rot;

			public float scale_x;

			public float scale_y;

			/// <summary>
			/// Random bits; bits 16 and 17 decide whether the quad's UVs are mirrored on x and on
			/// y.
			/// </summary>
			public uint unique;
		}

		/// <summary>
		/// Sixteen slots whose quads start at vertex idx_top; use_count lets UpdateParticles skip
		/// empty blocks and stop early in busy ones.
		/// </summary>
		private class Block
		{
			public int use_count;

			public int idx_top;

			public EeL_btl_crumble02_km01_a05p1.Ptcl[] ptcls = new EeL_btl_crumble02_km01_a05p1.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble02_km01_a05p1.Ptcl();
				}
			}
		}

		/// <summary>
		/// Filled by Init; until then every entry is null and UpdateParticles stops at the first
		/// one.
		/// </summary>
		private EeL_btl_crumble02_km01_a05p1.Block[] m_blocks = new EeL_btl_crumble02_km01_a05p1.Block[3];

		public EeL_btl_crumble02_km01_a05p1() : base(1)
		{
		}

		public override void Init()
		{
			// The pool itself holds 3 × 16 = 48 slots, more than this limit of 45.
			this.m_max_ptcl_num = 45u;
			Vector2[] uv = new Vector2[]
			{
			default(Vector2),
			default(Vector2),
			default(Vector2),
			default(Vector2)
			};
			base.InitMesh(48, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * this.m_plug.real_color, uv);
			for (int i = 0; i < 3; i++)
			{
				// Block i starts at vertex i × 64 because each of its 16 slots takes 4 vertices.
				this.m_blocks[i] = new EeL_btl_crumble02_km01_a05p1.Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			// Emit also ages the particles, so the vertex arrays are current before they reach the
			// mesh.
			this.Emit(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}

		private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float local_frame = cur_frame - this.m_plug.start;
			bool enable = this.m_plug.IsEnable(cur_frame);
			if (enable && base.CanEmit())
			{
				// The spawn timer only counts down while the plug is enabled and CanEmit allows
				// it, so otherwise it pauses.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					// Each pass spawns a batch of three and pushes the timer 2 frames later, so a
					// large step catches up: from 0 with elapsed_frame 5 the timer drops to -5,
					// passes run with over = 5, 3 and 1, and it ends at +1 after nine spawns.
					while (this.m_emit_frame <= 0f)
					{
						float frame = local_frame;
						float rate = frame / this.m_plug.frame_num;
						int count = 3;
						float over = -this.m_emit_frame;
						while (count > 0)
						{
							float life = 45f + this.m_rand.GetFloatSymmetry(15f);
							// A particle whose whole life would already be over within this step
							// is not spawned.
							if (over <= life)
							{
								EeL_btl_crumble02_km01_a05p1.Ptcl ptcl = null;
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								// Scan at most all 48 slots from the saved cursor, wrapping across
								// blocks; if none is free ptcl stays null and this particle is
								// dropped.
								int rest = 48;
								while (rest > 0)
								{
									EeL_btl_crumble02_km01_a05p1.Block block = this.m_blocks[find_y];
									while (find_x < 16)
									{
										if (block.ptcls[find_x].frame == float.MaxValue)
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
									if (++find_y >= 3)
									{
										find_y = 0;
									}
								}
								// The loop has already reset find_x to 0 and moved find_y on, so
								// the next search starts at the first slot of the block after the
								// last one visited.
								this.m_find_x = find_x;
								this.m_find_y = find_y;
								if (ptcl != null)
								{
									ptcl.life = life;
									// The negative start age equal to over is turned positive by
									// UpdateParticles, which moves the particle that far on its
									// first update.
									ptcl.frame = -over;
									ptcl.init_pos = position;
									float sin;
									float cos;
									rymSinCos.Get(this.m_rand.GetFloat(6.28318548f / 2f), out sin, out cos);
									// x and y come from a random angle and the square root of a
									// random radius, scaled by 0.1 and 0.75.
									float radius = rymUtil.FastSqrt(this.m_rand.GetFloat());
									ptcl.pos.x = 0.1f * radius * sin;
									ptcl.pos.y = 0.75f * radius * cos;
									radius *= 6.28318548f / 4f;
									float sin2;
									float cos2;
									rymSinCos.Get(radius, out sin2, out cos2);
									// depth keeps its sign while its size becomes 1 - d², and z is
									// scaled by sqrt(cos(radius × π/2)), so z reaches ±4 near the
									// centre and falls to 0 where radius reaches 1.
									float depth = this.m_rand.GetFloatSymmetry();
									if (depth >= 0f)
									{
										depth = 1f - depth * depth;
									}
									else
									{
										depth = -1f + depth * depth;
									}
									ptcl.pos.z = 4f * depth * rymUtil.FastSqrt(cos2);
									float angle = 6.28318548f / 4f + this.m_rand.GetFloatSymmetry(6.28318548f * 3f / 4f);
									rymUtil.QuaternionZXY(out ptcl.rot, angle, 0f, 0f);
									// Particles fly outward along their own start offset, tilted
									// by small random angles about each axis; Unity normalizes a
									// zero offset to a zero vector, so such a particle stays
									// still.
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.523599f), this.m_rand.GetFloatSymmetry(0.523599f), this.m_rand.GetFloatSymmetry(0.523599f));
									// One random value feeds both axes, so the quad keeps its
									// proportions.
									float scale_rand = this.m_rand.GetFloatSymmetry(0.25f);
									float scale_x = 2f + scale_rand;
									float scale_y = 2f + scale_rand;
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
									ptcl.unique = this.m_rand.GetUIntMax();
								}
							}
							count--;
						}
						this.m_emit_frame += 2f;
					}
				}
			}
			this.UpdateParticles(elapsed_frame);
		}

		/// <summary>
		/// Visits live slots in each block from index 15 down and stops once remain reaches zero;
		/// when time advances it ages and moves them, frees expired ones, and writes position,
		/// size, UVs and colour into the quad at idx.
		/// </summary>
		private void UpdateParticles(float elapsed_frame)
		{
			Vector3 offset;
			Vector3 scale;
			Vector3 pos;
			Vector3 left;
			Vector3 up;
			Quaternion rotation;
			rymMatrix3x3 matrix;
			bool trs = base.GetTRS(out offset, out rotation, out scale, out matrix, out pos, out left, out up);
			// With a zero or negative step no particle is aged, moved or expired; quads are
			// rebuilt from stored state.
			bool advance = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color real_color = this.m_plug.real_color;
			Color color = new Color();
			// Set on every call, so update_color below is always true and the full colour,
			// including the fading alpha, is written for each live particle.
			this.m_update_color = true;
			color.r = real_color.r * 0.502935f;
			color.g = real_color.g * 0.502935f;
			color.b = real_color.b * 0.491194f;
			bool update_color = this.m_plug.update_color || this.m_update_color;
			Quaternion rot = new Quaternion();
			Vector3 size = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			foreach (EeL_btl_crumble02_km01_a05p1.Block block in this.m_blocks)
			{
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int remain = block.use_count;
					for (int k = 15; k >= 0; k--)
					{
						EeL_btl_crumble02_km01_a05p1.Ptcl ptcl = block.ptcls[k];
						if (ptcl.frame == float.MaxValue)
						{
							continue;
						}
						int idx = block.idx_top + (k << 2);
						float rate;
						float step;
						float frame;
						if (advance)
						{
							// A negative frame marks a particle spawned inside this step: frame -3
							// becomes age 3 and the particle moves 3 frames' worth.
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
							// Expired slots get their vertices cleared and return to the pool; the
							// counters drop with use_count so later searches and the early exit
							// stay correct.
							if (ptcl.frame > ptcl.life)
							{
								base.ClearVtx(idx);
								ptcl.frame = float.MaxValue;
								block.use_count--;
								this.m_active_num--;
								if (--remain == 0)
								{
									break;
								}
								continue;
							}
							frame = ptcl.frame;
							rate = frame / ptcl.life;
							float t = rate;
							// Ease-out: t becomes t(2 - t) and velocity 0.04(1 - t), falling from
							// 0.04 at birth to 0 at death; at half life t is 0.75 and velocity
							// 0.01.
							t = -t * (t - 2f);
							float velocity = 0.04f + -0.04f * t;
							step = velocity * step;
							ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
							ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
							ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
						}
						else
						{
							frame = ptcl.frame;
							rate = frame / ptcl.life;
						}
						rot = ptcl.rot;
						float scale_t = rate;
						float size_x;
						float size_y;
						// Size shrinks from 1 to 0.5 over the first tenth of life, then grows back
						// to 1 by death; 1.11111116 is 1/0.9.
						if (scale_t < 0.1f)
						{
							scale_t *= 10f;
							size_x = 1f + -0.5f * scale_t;
							size_y = 1f + -0.5f * scale_t;
						}
						else
						{
							scale_t = (scale_t - 0.1f) * 1.11111116f;
							size_x = 0.5f + 0.5f * scale_t;
							size_y = 0.5f + 0.5f * scale_t;
						}
						size.x = ptcl.scale_x * size_x;
						size.y = ptcl.scale_y * size_y;
						float alpha_t = rate;
						float a;
						// Alpha rises from 0 to 1 over the first 20% of life and then falls to 0;
						// at rate 0.6 it is 1 - 0.4 × 1.25 = 0.5.
						if (alpha_t < 0.2f)
						{
							alpha_t *= 5f;
							a = alpha_t;
						}
						else
						{
							alpha_t = (alpha_t - 0.2f) * 1.25f;
							a = 1f - alpha_t;
						}
						color.a = real_color.a * a;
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
						// When GetTRS returns true, the local offset is scaled per axis before the
						// matrix rotates it.
						if (trs)
						{
							pos.x = ptcl.pos.x * scale.x;
							pos.y = ptcl.pos.y * scale.y;
							pos.z = ptcl.pos.z * scale.z;
						}
						else
						{
							pos = ptcl.pos;
						}
						matrix.GetRotate(out pos, ref pos);
						pos.x = pos.x + offset.x;
						pos.y = pos.y + offset.y;
						pos.z = pos.z + offset.z;
						base.Rot2VecBB(out left, out up, ref rot);
						pos.x = pos.x - offset.x;
						pos.y = pos.y - offset.y;
						pos.z = pos.z - offset.z;
						// The left and up vectors from Rot2VecBB are stretched by particle size
						// times effect scale.
						float width = size.x * scale.x;
						float height = size.y * scale.y;
						left.x = left.x * width;
						left.y = left.y * width;
						left.z = left.z * width;
						up.x = up.x * height;
						up.y = up.y * height;
						up.z = up.z * height;
						base.SetVtxPos(idx, ref pos, ref left, ref up);
						rymFXParticle2Base.SetVtxUV(uvs, idx, ref uv0, ref uv1);
						if (update_color)
						{
							rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
						}
						else
						{
							rymFXParticle2Base.SetVtxAlpha(colors, idx, ref color);
						}
						// Stop once every particle counted in use_count has been visited, skipping
						// the remaining lower slots.
						if (--remain == 0)
						{
							break;
						}
					}
				}
			}
		}
	}
}
