/*
 * Runs a pool of 64 billboard particles. They spawn at random offsets in the emitter's local XY
 * plane, move outward, drift along a rotated velocity and acceleration, shrink over their life and
 * step through a 4×4 flipbook of texture cells. Update calls E, which spawns batches whenever the
 * emit countdown runs out and then calls P. P ages every live particle, frees the expired ones and
 * rewrites the quads of the rest, and Update then copies the vertex and UV arrays into the mesh.
 * Slots sit in four Blocks of sixteen, and a slot is free while its frame holds float.MaxValue.
 * Init must run before Update, because it builds the mesh and the blocks.
 */
using rhyme;
using System;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_crumble01_km02_a04p5 : rymFXParticle2Base
	{
		/// <summary>
		/// Four blocks of sixteen slots give 64 particle slots; each slot owns four consecutive
		/// vertex indices, so a block spans 64 vertices.
		/// </summary>
		private EeL_btl_crumble01_km02_a04p5.Block[] m_blocks = new EeL_btl_crumble01_km02_a04p5.Block[4];

		/// <summary>
		/// Lower-left corners of the sixteen cells of a 4×4 texture grid, read row by row from the
		/// top row down; each cell is 0.25 wide and tall.
		/// </summary>
		private static Vector2[] ms_uvs = new Vector2[]
		{
			new Vector2(0f, 0.75f),
			new Vector2(0.25f, 0.75f),
			new Vector2(0.5f, 0.75f),
			new Vector2(0.75f, 0.75f),
			new Vector2(0f, 0.5f),
			new Vector2(0.25f, 0.5f),
			new Vector2(0.5f, 0.5f),
			new Vector2(0.75f, 0.5f),
			new Vector2(0f, 0.25f),
			new Vector2(0.25f, 0.25f),
			new Vector2(0.5f, 0.25f),
			new Vector2(0.75f, 0.25f),
			new Vector2(0f, 0f),
			new Vector2(0.25f, 0f),
			new Vector2(0.5f, 0f),
			new Vector2(0.75f, 0f)
		};

		public EeL_btl_crumble01_km02_a04p5() : base(5)
		{
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 60;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			// The UVs passed here are zero because P writes the UVs of every live quad itself.
			base.InitMesh(64, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 4; i++)
			{
				// idx_top of i * 64 lays the blocks back to back; for example block 2 starts at
				// vertex 128.
				this.m_blocks[i] = new EeL_btl_crumble01_km02_a04p5.Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			// E spawns and simulates first; only then are the rebuilt vertex and UV arrays handed
			// to the mesh.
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
				// m_emit_frame is a countdown: elapsed time is subtracted here and each batch adds
				// 2 frames, so one long frame can release several batches.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					Quaternion rotation = this.m_plug.transform.rotation;
					rymMatrix3x3 rot_mat = default(rymMatrix3x3);
					rot_mat.FromQuaternion(ref rotation);
					Vector3 lossyScale = this.m_plug.transform.lossyScale;
					// A scale within 1E-06 of one on every axis is flagged by storing
					// float.MaxValue in lossyScale.x, which tells the spawn code below to skip
					// scaling the drift vectors.
					if (Mathf.Abs(1f - lossyScale.x) < 1E-06f && Mathf.Abs(1f - lossyScale.y) < 1E-06f && Mathf.Abs(1f - lossyScale.z) < 1E-06f)
					{
						lossyScale.x = float.MaxValue;
					}
					while (this.m_emit_frame <= 0f)
					{
						float t = frame / this.m_plug.frame_num;
						int count = 4;
						// overshoot is how far in the past this batch was due. Example: with the
						// timer at 1 and elapsed 5 it becomes -4, batches run with overshoot 4, 2
						// and 0, and the loop stops once the timer reaches 2.
						float overshoot = -this.m_emit_frame;
						for (; count > 0; count--)
						{
							// Life is 45 plus a symmetric random offset of up to 15; a particle
							// whose due time already lies beyond its life would be dead at once,
							// so it is not spawned.
							float life = 45f + this.m_rand.GetFloatSymmetry(15f);
							if (overshoot <= life)
							{
								EeL_btl_crumble01_km02_a04p5.Ptcl newPtcl = null;
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								// The search checks at most all 64 slots, starting at the saved
								// cursor and wrapping from the last block to the first; if every
								// slot is busy newPtcl stays null and nothing spawns.
								int rest = 64;
								while (rest > 0)
								{
									EeL_btl_crumble01_km02_a04p5.Block block = this.m_blocks[find_y];
									while (find_x < 16)
									{
										// A slot is free while frame equals float.MaxValue; P
										// stores that value when a particle expires.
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
									if (find_y >= 4)
									{
										find_y = 0;
									}
								}
								this.m_find_x = find_x;
								this.m_find_y = find_y;
								if (newPtcl != null)
								{
									newPtcl.life = life;
									// The negative frame carries the overshoot to P, which turns
									// it into the particle's starting age so that late batches
									// catch up.
									newPtcl.frame = -overshoot;
									newPtcl.init_pos = position;
									// fv0 acts as a per-frame velocity and fv1 as a per-frame
									// acceleration, both rotated into the emitter's orientation at
									// spawn time and fixed afterwards.
									rot_mat.GetRotate(out newPtcl.fv0, 0f, 0.04f, -0.04f);
									if (lossyScale.x != float.MaxValue)
									{
										newPtcl.fv0.x = newPtcl.fv0.x * lossyScale.x;
										newPtcl.fv0.y = newPtcl.fv0.y * lossyScale.y;
										newPtcl.fv0.z = newPtcl.fv0.z * lossyScale.z;
									}
									rot_mat.GetRotate(out newPtcl.fv1, 0f, -0.002f, 0f);
									if (lossyScale.x != float.MaxValue)
									{
										newPtcl.fv1.x = newPtcl.fv1.x * lossyScale.x;
										newPtcl.fv1.y = newPtcl.fv1.y * lossyScale.y;
										newPtcl.fv1.z = newPtcl.fv1.z * lossyScale.z;
									}
									// The start offset lies in the emitter's local XY plane; P
									// scales and rotates it with the emitter's transform at draw
									// time.
									newPtcl.pos.x = this.m_rand.GetFloatSymmetry(0.6f);
									newPtcl.pos.y = this.m_rand.GetFloatSymmetry(0.6f);
									newPtcl.pos.z = 0f;
									float rz = this.m_rand.GetFloatSymmetry(rymUtil.PI2);
									rymUtil.QuaternionZXY(out newPtcl.rot, rz, 0f, 0f);
									// The moving direction points away from the emitter centre and
									// then gets a small random tilt on each axis; in Unity a zero
									// offset normalizes to a zero vector, so such a particle does
									// not move outward.
									newPtcl.speed = newPtcl.pos;
									newPtcl.speed.Normalize();
									rymUtil.RotateZXY(ref newPtcl.speed, this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S));
									float scale_x = 0.2f + this.m_rand.GetFloatSymmetry(0.125f);
									float scale_y = 0.2f + this.m_rand.GetFloatSymmetry(0.125f);
									newPtcl.scale_x = scale_x;
									newPtcl.scale_y = scale_y;
									// Bits 16 and 17 of this random value later choose which edges
									// the texture coordinates take horizontally and vertically.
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
		/// Ages every live particle, frees those past their life and rewrites the quads of the
		/// rest. When elapsed_frame is not positive nothing ages or expires, and the quads are only
		/// rebuilt from the stored state.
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
			Color color = new Color(this.m_plug.real_color.r, this.m_plug.real_color.g, this.m_plug.real_color.b, this.m_plug.real_color.a);
			bool update_color = this.m_plug.update_color || this.m_update_color;
			Quaternion ptcl_rot = Quaternion.identity;
			Vector3 ptcl_scale = Vector3.one;
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble01_km02_a04p5.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_crumble01_km02_a04p5.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					// remain counts the live slots not yet visited, so the scan of a block stops
					// as soon as all of them are handled.
					int remain = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km02_a04p5.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							// Each slot uses four vertices, so slot j begins at idx_top + 4j.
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
									// A freshly spawned particle holds minus its overshoot, so its
									// age becomes that overshoot instead of advancing by
									// elapsed_frame.
									step = -ptcl.frame;
									ptcl.frame = step;
								}
								// Expiry clears the quad and returns the slot to the pool, keeping
								// the block count and the total count in step.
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
								rate = ptcl.frame;
								rate /= ptcl.life;
								// Outward movement is 0.04 units per frame along speed.
								step *= 0.04f;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
							}
							ptcl_rot = ptcl.rot;
							float rate_sq = rate;
							rate_sq *= rate_sq;
							// Size shrinks with the square of life progress: full at spawn, 0.8 at
							// half life, 0.2 at the end.
							float scl_x = 1f - 0.8f * rate_sq;
							float scl_y = 1f - 0.8f * rate_sq;
							ptcl_scale.x = ptcl.scale_x * scl_x;
							ptcl_scale.y = ptcl.scale_y * scl_y;
							// A clear bit puts uv_a on the maximum edge and uv_b on the minimum; a
							// set bit swaps them. Bit 16 does this horizontally and bit 17
							// vertically.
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
							// The flipbook advances one cell per frame over 16 frames and wraps
							// afterwards. Example: frame 5 gives anim 0.3125 and cell 4, whose
							// corner is (0, 0.5); with both bits clear uv_a becomes (0.25, 0.75)
							// and uv_b (0, 0.5). At exactly frame 16 anim stays 1, and the factor
							// 15.999 keeps the cell at 15.
							float anim = ptcl.frame * 0.0625f;
							if (anim > 1f)
							{
								anim %= 1f;
							}
							uint cell = (uint)(15.999f * anim);
							if ((ptcl.unique & 65536u) == 0u)
							{
								uv_a.x = uv_a.x - (1f - EeL_btl_crumble01_km02_a04p5.ms_uvs[cell].x) + 0.25f;
								uv_b.x = uv_a.x - 0.25f;
							}
							else
							{
								uv_a.x = uv_a.x + EeL_btl_crumble01_km02_a04p5.ms_uvs[cell].x;
								uv_b.x = uv_a.x + 0.25f;
							}
							if ((ptcl.unique & 131072u) == 0u)
							{
								uv_a.y = uv_a.y - (1f - EeL_btl_crumble01_km02_a04p5.ms_uvs[cell].y) + 0.25f;
								uv_b.y = uv_a.y - 0.25f;
							}
							else
							{
								uv_a.y = uv_a.y + EeL_btl_crumble01_km02_a04p5.ms_uvs[cell].y;
								uv_b.y = uv_a.y + 0.25f;
							}
							// The local offset is scaled and rotated by the emitter's current
							// transform and then placed at the emitter position.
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
							float t = ptcl.frame;
							pos.x = pos.x + t * ptcl.fv0.x;
							pos.y = pos.y + t * ptcl.fv0.y;
							pos.z = pos.z + t * ptcl.fv0.z;
							t = ptcl.frame;
							// The drift adds t·fv0 plus t(t+1)/2·fv1, the sum of a constant
							// acceleration applied on each of t frames. Example: at t = 10 the fv1
							// term is 55 times fv1, which is -0.11 along the rotated y axis when
							// unscaled.
							float accel = t * 0.5f * (t + 1f);
							pos.x = pos.x + accel * ptcl.fv1.x;
							pos.y = pos.y + accel * ptcl.fv1.y;
							pos.z = pos.z + accel * ptcl.fv1.z;
							// Billboard axes come from the particle's own roll and are then
							// stretched by its size times the emitter scale.
							base.Rot2VecBB(out right, out up, ref ptcl_rot);
							// Subtracting the emitter position leaves the vertex positions
							// relative to it.
							pos.x = pos.x - emit_pos.x;
							pos.y = pos.y - emit_pos.y;
							pos.z = pos.z - emit_pos.z;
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
							// Vertex colors are rewritten only when the plug or this emitter asks
							// for it; otherwise they are left as they are.
							if (update_color)
							{
								rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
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
		/// State of one particle slot; frame doubles as the free marker and holds float.MaxValue
		/// while the slot is unused.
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

			public Vector3 fv0;

			public Vector3 fv1;

			public float frame = float.MaxValue;
		}

		/// <summary>
		/// Sixteen slots sharing one vertex range that starts at idx_top; use_count is the number
		/// of live particles among them, which P uses to stop scanning early.
		/// </summary>
		private class Block
		{
			public int use_count;

			public int idx_top;

			public EeL_btl_crumble01_km02_a04p5.Ptcl[] ptcls = new EeL_btl_crumble01_km02_a04p5.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble01_km02_a04p5.Ptcl();
				}
			}
		}
	}
}
