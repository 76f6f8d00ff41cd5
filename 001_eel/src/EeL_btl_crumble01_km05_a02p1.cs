/*
 * Spawns particles inside an elliptical region and draws each as a quad that drifts along its
 * launch direction, dips and regrows in size, and fades in then out. Each Update calls E, which
 * counts down the emission timer and claims free slots, marked by a frame of float.MaxValue,
 * through the m_find_x/m_find_y cursor. P then ages live particles, frees expired ones and
 * rewrites vertices, UVs and colors, after which Update hands vertices and UVs to the mesh. Init
 * must run first to build the mesh and the two blocks.
 */
using System;
using rhyme;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_crumble01_km05_a02p1 : rymFXParticle2Base
	{
		private EeL_btl_crumble01_km05_a02p1.Block[] m_blocks = new EeL_btl_crumble01_km05_a02p1.Block[2];

		public EeL_btl_crumble01_km05_a02p1() : base(1)
		{
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 30U;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 2; i++)
			{
				this.m_blocks[i] = new EeL_btl_crumble01_km05_a02p1.Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}

		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - this.m_plug.start;
			bool enable = this.m_plug.IsEnable(cur_frame);
			if (enable && base.CanEmit())
			{
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					// Each pass spawns two particles and adds 2 frames. For example, a timer of 1
					// minus 5 elapsed is -4, which gives passes with overshoot 4, 2 and 0 before
					// the timer reaches 2.
					while (this.m_emit_frame <= 0f)
					{
						float t = frame / this.m_plug.frame_num;
						int count = 2;
						float overshoot = -this.m_emit_frame;
						for (; count > 0; count--)
						{
							float life = 45f + this.m_rand.GetFloatSymmetry(15f);
							// A particle whose life is shorter than the overshoot would already be
							// dead and is skipped; spawned ones start at frame -overshoot.
							if (overshoot <= life)
							{
								EeL_btl_crumble01_km05_a02p1.Ptcl ptcl = null;
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								// The scan walks at most 32 slots from the saved cursor, wrapping
								// from block 1 to block 0. With no free slot, ptcl stays null and
								// the particle is dropped.
								int rest = 32;
								while (rest > 0)
								{
									EeL_btl_crumble01_km05_a02p1.Block block = this.m_blocks[find_y];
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
									if (++find_y >= 2)
									{
										find_y = 0;
									}
								}
								this.m_find_x = find_x;
								this.m_find_y = find_y;
								if (ptcl != null)
								{
									ptcl.life = life;
									ptcl.frame = -overshoot;
									ptcl.init_pos = position;
									float sin;
									float cos;
									rymSinCos.Get(this.m_rand.GetFloat(rymUtil.PI), out sin, out cos);
									// If GetFloat() is uniform on 0 to 1, its square root spreads
									// points evenly over the area instead of bunching them at the
									// center. The radii 0.1 and 0.75 then stretch that disk into
									// an ellipse.
									float r = rymUtil.FastSqrt(this.m_rand.GetFloat());
									ptcl.pos.x = 0.1f * r * sin;
									ptcl.pos.y = 0.75f * r * cos;
									r = rymUtil.PI_2 * r;
									float sin_r;
									float cos_r;
									rymSinCos.Get(r, out sin_r, out cos_r);
									// Folding by the square keeps the sign but pushes values
									// toward plus or minus one: 0.5 becomes 0.75 and -0.5 becomes
									// -0.75.
									r = this.m_rand.GetFloatSymmetry();
									if (r >= 0f)
									{
										r = 1f - r * r;
									}
									else
									{
										r = -1f + r * r;
									}
									// Depth shrinks toward the ellipse rim because cos_r falls as
									// r approaches one.
									ptcl.pos.z = 2f * r * rymUtil.FastSqrt(cos_r);
									float rz = rymUtil.PI_2 + this.m_rand.GetFloatSymmetry(4.71238899f);
									rymUtil.QuaternionZXY(out ptcl.rot, rz, 0f, 0f);
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S));
									// One random offset feeds both axes, so each quad keeps its
									// proportions while its size varies.
									float size = this.m_rand.GetFloatSymmetry(0.25f);
									float scale_x = 1f + size;
									float scale_y = 1f + size;
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
									ptcl.unique = this.m_rand.GetUIntMax();
								}
							}
						}
						this.m_emit_frame += 2f;
					}
				}
			}
			this.P(elapsed_frame);
		}

		private void P(float elapsed_frame)
		{
			Vector3 emit_pos;
			Vector3 local_scale;
			Quaternion self_rot;
			rymMatrix3x3 rot_mat;
			Vector3 pos;
			Vector3 right;
			Vector3 up;
			bool scaled = base.GetTRS(out emit_pos, out self_rot, out local_scale, out rot_mat, out pos, out right, out up);
			bool update = elapsed_frame > 0f;
			var zero = new Vector2(0f, 0f);
			var one = new Vector2(1f, 1f);
			var uv_b = new Vector2();
			var uv_a = new Vector2();
			var real_color = this.m_plug.real_color;
			var color = new Color();
			// Setting the base flag on every call makes update_color true, so full colors carrying
			// the per-particle alpha are written each frame.
			base.m_update_color = true;
			color.r = real_color.r * 0.502935f;
			color.g = real_color.g * 0.502935f;
			color.b = real_color.b * 0.491194f;
			bool update_color = this.m_plug.update_color || base.m_update_color;
			Quaternion particle_quaternion;
			Vector3 ptcl_scale = new Vector3(1f, 1f, 1f);
			var uvs = this.m_uvs;
			var colors = this.m_colors;
			EeL_btl_crumble01_km05_a02p1.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_crumble01_km05_a02p1.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					var remain = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km05_a02p1.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							// Each slot gets four vertices, counted from the block's idx_top.
							int idx = block.idx_top + (j << 2);
							float rate;
							float step;
							if (update)
							{
								if (ptcl.frame >= 0f)
								{
									step = elapsed_frame;
									ptcl.frame += step;
								}
								else
								{
									// A new particle's -overshoot becomes both its age and its
									// first move.
									step = -ptcl.frame;
									ptcl.frame = step;
								}
								if (ptcl.frame > ptcl.life)
								{
									// Freeing the slot restores the float.MaxValue marker for E
									// and lowers both live counts.
									base.ClearVtx(idx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									this.m_active_num--;
									remain -= 1;
									if (remain == 0)
									{
										break;
									}
									continue;
								}
								else
								{
									rate = ptcl.frame;
									rate = rate / ptcl.life;
									float move_rate;
									{
										var ease = rate;
										// ease is 2r - r², rising from 0 to 1 and flattening out,
										// so move_rate is 0.04 at birth, 0.01 at half life and 0
										// at death.
										ease = -ease * (ease - 2f);
										move_rate = 0.04f + -0.04f * ease;
									}
									step = move_rate * step;
									var ptcl_pos = ptcl.pos;
									ptcl_pos.x += ptcl.speed.x * step;
									ptcl_pos.y += ptcl.speed.y * step;
									ptcl_pos.z += ptcl.speed.z * step;
									ptcl.pos = ptcl_pos;
								}
							}
							else
							{
								rate = ptcl.frame;
								rate /= ptcl.life;
							}
							particle_quaternion = ptcl.rot;
							float scl_x;
							float scl_y;
							{
								var scale_t = rate;
								// Size falls from 1 to 0.5 over the first tenth of life. The
								// remaining 0.9 is then stretched to 0..1 by 1.11111116, and size
								// climbs back to 1; at rate 0.55 it is 0.75.
								if (scale_t < 0.1f)
								{
									scale_t *= 10f;
									scl_x = 1f + -0.5f * scale_t;
									scl_y = 1f + -0.5f * scale_t;
								}
								else
								{
									scale_t = (scale_t - 0.1f) * 1.11111116f;
									scl_x = 0.5f + 0.5f * scale_t;
									scl_y = 0.5f + 0.5f * scale_t;
								}
							}
							ptcl_scale.x = ptcl.scale_x * scl_x;
							ptcl_scale.y = ptcl.scale_y * scl_y;
							float alpha;
							{
								var alpha_t = rate;
								// Alpha rises from 0 to 1 over the first fifth of life, then falls
								// back to 0 by the end; at rate 0.6 it is 0.5.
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
							}
							color.a = real_color.a * alpha;
							if ((ptcl.unique & 65536U) == 0U)
							{
								uv_a.x = one.x;
								uv_b.x = zero.x;
							}
							else
							{
								uv_a.x = zero.x;
								uv_b.x = one.x;
							}
							if ((ptcl.unique & 131072U) == 0U)
							{
								uv_a.y = one.y;
								uv_b.y = zero.y;
							}
							else
							{
								uv_a.y = zero.y;
								uv_b.y = one.y;
							}
							if (scaled)
							{
								pos.x = ptcl.pos.x * local_scale.x;
								pos.y = ptcl.pos.y * local_scale.y;
								pos.z = ptcl.pos.z * local_scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							// Position is just the rotated and scaled offset, with no velocity
							// terms. The emitter position is added and then subtracted again, so
							// it cancels.
							rot_mat.GetRotate(out pos, ref pos);
							{
								var vtx_pos = pos;
								vtx_pos.x += emit_pos.x;
								vtx_pos.y += emit_pos.y;
								vtx_pos.z += emit_pos.z;
								base.Rot2VecBB(out right, out up, ref particle_quaternion);
								vtx_pos.x -= emit_pos.x;
								vtx_pos.y -= emit_pos.y;
								vtx_pos.z -= emit_pos.z;
								float size_x = ptcl_scale.x * local_scale.x;
								float size_y = ptcl_scale.y * local_scale.y;
								right.x *= size_x;
								right.y *= size_x;
								right.z *= size_x;
								up.x *= size_y;
								up.y *= size_y;
								up.z *= size_y;
								base.SetVtxPos(idx, ref vtx_pos, ref right, ref up);
							}
							rymFXParticle2Base.SetVtxUV(uvs, idx, ref uv_a, ref uv_b);
							if (update_color)
							{
								rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
							}
							else
							{
								rymFXParticle2Base.SetVtxAlpha(colors, idx, ref color);
							}
							remain -= 1;
							if (remain == 0)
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
			/// <summary>
			/// float.MaxValue marks a free slot, and a negative value means the particle was
			/// spawned but not yet advanced by P.
			/// </summary>
			public float frame = float.MaxValue;

			public Vector3 pos;

			public Vector3 init_pos;

			public float life;

			public Vector3 speed;

			public Quaternion rot;

			public float scale_x;

			public float scale_y;

			public uint unique;
		}

		private class Block
		{
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble01_km05_a02p1.Ptcl();
				}
			}

			public int use_count;

			public int idx_top;

			public EeL_btl_crumble01_km05_a02p1.Ptcl[] ptcls = new EeL_btl_crumble01_km05_a02p1.Ptcl[16];
		}
	}
}
