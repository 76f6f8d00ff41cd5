/*
 * Runs a pool of 32 tinted billboard particles. They spawn inside an elliptical region around the
 * emitter with a random depth, move outward while slowing with an easing curve, and dip in size
 * and then regrow while fading in and out. Update calls E, which spawns two particles per batch on
 * a two-frame beat and then calls P to age, expire and redraw them. Update then copies the vertex
 * and UV arrays into the mesh. Slots sit in two Blocks of sixteen and are free while frame is
 * float.MaxValue. Init has to run first, because it creates the mesh and the blocks.
 */
using rhyme;
using System;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_crumble01_km02_a05p0 : rymFXParticle2Base
	{
		/// <summary>
		/// Two blocks of sixteen slots; each slot owns four vertex indices, so the blocks start at
		/// vertices 0 and 64.
		/// </summary>
		private EeL_btl_crumble01_km02_a05p0.Block[] m_blocks = new EeL_btl_crumble01_km02_a05p0.Block[2];

		public EeL_btl_crumble01_km02_a05p0() : base(0)
		{
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 30;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			// The base tint scales the plug color when the mesh is created; P reapplies the same
			// factors on every call.
			base.InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 2; i++)
			{
				this.m_blocks[i] = new EeL_btl_crumble01_km02_a05p0.Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			// E spawns and simulates before the rebuilt arrays are handed to the mesh.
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
				// This countdown loses the elapsed time here, and each batch adds 2 frames, so one
				// long frame can release several batches whose overshoot is carried to P.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					while (this.m_emit_frame <= 0f)
					{
						float t = frame / this.m_plug.frame_num;
						int count = 2;
						float overshoot = -this.m_emit_frame;
						for (; count > 0; count--)
						{
							// Life is 45 plus a symmetric random offset of up to 15; a particle
							// already past its life at its due time is not spawned.
							float life = 45f + this.m_rand.GetFloatSymmetry(15f);
							if (overshoot <= life)
							{
								EeL_btl_crumble01_km02_a05p0.Ptcl newPtcl = null;
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								// Scans up to all 32 slots from the saved cursor, wrapping from
								// the second block to the first; when no slot is free nothing
								// spawns.
								int rest = 32;
								while (rest > 0)
								{
									EeL_btl_crumble01_km02_a05p0.Block block = this.m_blocks[find_y];
									while (find_x < 16)
									{
										if (block.ptcls[find_x].frame == float.MaxValue)
										{
											newPtcl = block.ptcls[find_x];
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
									if (find_y >= 2)
									{
										find_y = 0;
									}
								}
								this.m_find_x = find_x;
								this.m_find_y = find_y;
								if (newPtcl != null)
								{
									newPtcl.life = life;
									// The negative frame holds the overshoot, and P turns it into
									// the starting age.
									newPtcl.frame = -overshoot;
									newPtcl.init_pos = position;
									float sin;
									float cos;
									rymSinCos.Get(this.m_rand.GetFloat(rymUtil.PI), out sin, out cos);
									// The square root of a value between 0 and 1 is never smaller
									// than that value, which moves samples away from the centre of
									// the ellipse built below, with half-widths 0.1 in x and 0.75
									// in y.
									float r = rymUtil.FastSqrt(this.m_rand.GetFloat());
									newPtcl.pos.x = 0.1f * r * sin;
									newPtcl.pos.y = 0.75f * r * cos;
									r *= rymUtil.PI_2;
									float sin_r;
									float cos_r;
									rymSinCos.Get(r, out sin_r, out cos_r);
									// The symmetric random value is folded to a magnitude of 1 -
									// r² with its sign kept; for |r| up to 1 this makes depths
									// lean toward the ±3 extremes, and sqrt(cos_r) then scales the
									// depth by a factor taken from the radius.
									r = this.m_rand.GetFloatSymmetry();
									if (r >= 0f)
									{
										r = 1f - r * r;
									}
									else
									{
										r = -1f + r * r;
									}
									newPtcl.pos.z = 3f * r * rymUtil.FastSqrt(cos_r);
									float rz = rymUtil.PI_2 + this.m_rand.GetFloatSymmetry(4.71238899f);
									rymUtil.QuaternionZXY(out newPtcl.rot, rz, 0f, 0f);
									// The direction points away from the emitter centre with a
									// small random tilt on each axis; because the offset has
									// depth, the movement does too.
									newPtcl.speed = newPtcl.pos;
									newPtcl.speed.Normalize();
									rymUtil.RotateZXY(ref newPtcl.speed, this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S));
									float scale_x;
									float scale_y;
									// One random size feeds both axes, so scale_x and scale_y
									// start out equal.
									float size = this.m_rand.GetFloatSymmetry(0.25f);
									scale_x = 1.25f + size;
									scale_y = 1.25f + size;
									newPtcl.scale_x = scale_x;
									newPtcl.scale_y = scale_y;
									// Bits 16 and 17 later choose which edges the texture
									// coordinates take horizontally and vertically.
									newPtcl.unique = this.m_rand.GetUIntMax();
								}
							}
						}
						this.m_emit_frame += 2f;
					}
				}
			}
			this.P(elapsed_frame);
		}

		/// <summary>
		/// Ages, expires and redraws every live particle, using eased movement, a scale dip and an
		/// alpha envelope. No flipbook is used, so each quad shows the whole texture. When
		/// elapsed_frame is not positive nothing ages, and the quads are rebuilt from the stored
		/// state.
		/// </summary>
		private void P(float elapsed_frame)
		{
			Vector3 emit_pos;
			Vector3 emit_scale;
			Vector3 pos;
			Vector3 right;
			Vector3 up;
			Quaternion emit_rot;
			rymMatrix3x3 rot_mat;
			bool scaled = base.GetTRS(out emit_pos, out emit_rot, out emit_scale, out rot_mat, out pos, out right, out up);
			bool update = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv_a = new Vector2();
			Vector2 uv_b = new Vector2();
			Color real_color = this.m_plug.real_color;
			Color color = new Color();
			// Setting m_update_color makes update_color true, so the tinted color with the
			// per-particle alpha computed below is written to each quad's vertices.
			this.m_update_color = true;
			color.r = real_color.r * 0.502935f;
			color.g = real_color.g * 0.502935f;
			color.b = real_color.b * 0.491194f;
			bool update_color = this.m_plug.update_color || this.m_update_color;
			Quaternion ptcl_rot = Quaternion.identity;
			Vector3 ptcl_scale = Vector3.one;
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble01_km02_a05p0.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_crumble01_km02_a05p0.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int remain = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km02_a05p0.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							// Slot j starts at vertex idx_top + 4j.
							int idx = block.idx_top + (j << 2);
							float step;
							float rate;
							if (!update)
							{
								rate = ptcl.frame / ptcl.life;
							}
							else
							{
								if (ptcl.frame >= 0f)
								{
									step = elapsed_frame;
									ptcl.frame += step;
								}
								else
								{
									// A newly spawned particle starts at its overshoot age instead
									// of advancing by elapsed_frame.
									step = -ptcl.frame;
									ptcl.frame = step;
								}
								// Expired slots are cleared and returned to the pool with the
								// block and total counts kept in step; remain ends the block scan
								// once every live slot has been seen.
								if (ptcl.frame > ptcl.life)
								{
									base.ClearVtx(idx);
									ptcl.frame = float.MaxValue;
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
								float ease = rate;
								// ease = rate(2 - rate) rises from 0 to 1 and flattens near the
								// end, so the speed falls from 0.04 per frame to zero. Example: at
								// half life ease is 0.75 and the particle moves 0.01 per frame.
								ease = -ease * (ease - 2f);
								step *= 0.04f + -0.04f * ease;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
							}
							ptcl_rot = ptcl.rot;
							float k;
							float k2;
							float scale_t;
							// Scale drops from 1 to 0.5 over the first tenth of life and then
							// climbs back to 1; 1.11111116 maps the remaining 0.1 to 1 range onto
							// 0 to 1. Example: rate 0.55 gives a factor of 0.75.
							if ((scale_t = rate) < 0.1f)
							{
								scale_t *= 10f;
								k = 1f + -0.5f * scale_t;
								k2 = 1f + -0.5f * scale_t;
							}
							else
							{
								scale_t = (scale_t - 0.1f) * 1.11111116f;
								k = 0.5f + 0.5f * scale_t;
								k2 = 0.5f + 0.5f * scale_t;
							}
							ptcl_scale.x = ptcl.scale_x * k;
							ptcl_scale.y = ptcl.scale_y * k2;
							float alpha_t;
							// Alpha fades in over the first fifth of life and fades out linearly
							// over the rest. Example: rate 0.6 gives 1 - 0.4 × 1.25 = 0.5, half
							// the plug alpha.
							if ((alpha_t = rate) < 0.2f)
							{
								alpha_t *= 5f;
								k = alpha_t;
							}
							else
							{
								alpha_t = (alpha_t - 0.2f) * 1.25f;
								k = 1f - alpha_t;
							}
							color.a = real_color.a * k;
							// The flip bits decide which texture edge uv_a and uv_b sit on; the
							// full 0 to 1 range is always used.
							if ((ptcl.unique & 65536u) == 0u)
							{
								uv_a.x = uv_max.x;
								uv_b.x = uv_min.x;
							}
							else
							{
								uv_a.x = uv_min.x;
								uv_b.x = uv_max.x;
							}
							if ((ptcl.unique & 131072u) == 0u)
							{
								uv_a.y = uv_max.y;
								uv_b.y = uv_min.y;
							}
							else
							{
								uv_a.y = uv_min.y;
								uv_b.y = uv_max.y;
							}
							// The local offset is scaled and rotated by the emitter's current
							// transform; adding and then subtracting the emitter position leaves
							// the vertices relative to it.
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
							base.Rot2VecBB(out right, out up, ref ptcl_rot);
							pos.x = pos.x - emit_pos.x;
							pos.y = pos.y - emit_pos.y;
							pos.z = pos.z - emit_pos.z;
							// Billboard axes from the particle's roll are stretched by its size
							// times the emitter scale.
							float size_x = ptcl_scale.x * emit_scale.x;
							float size_y = ptcl_scale.y * emit_scale.y;
							right.x = right.x * size_x;
							right.y = right.y * size_x;
							right.z = right.z * size_x;
							up.x = up.x * size_y;
							up.y = up.y * size_y;
							up.z = up.z * size_y;
							base.SetVtxPos(idx, ref pos, ref right, ref up);
							rymFXParticle2Base.SetVtxUV(uvs, idx, ref uv_a, ref uv_b);
							if (update_color)
							{
								rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
							}
							else
							{
								rymFXParticle2Base.SetVtxAlpha(colors, idx, ref color);
							}
							remain--;
							if (remain == 0)
							{
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Per-slot particle state; frame is float.MaxValue while the slot is free.
		/// </summary>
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

			public float frame = float.MaxValue;
		}

		/// <summary>
		/// Sixteen slots sharing the vertex range that starts at idx_top; use_count tracks how many
		/// of them are live.
		/// </summary>
		private class Block
		{
			public int use_count;

			public int idx_top;

			public EeL_btl_crumble01_km02_a05p0.Ptcl[] ptcls = new EeL_btl_crumble01_km02_a05p0.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble01_km02_a05p0.Ptcl();
				}
			}
		}
	}
}
