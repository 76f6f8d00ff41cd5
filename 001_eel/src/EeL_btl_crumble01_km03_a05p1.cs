/*
 * Drives a second pooled billboard particle layer. Update_Local spawns six particles every two
 * frames into six blocks of 16 slots, and Update_Ptcl ages, moves and shrinks the live ones and
 * writes their quads. Particles start on a flat rectangle and drift outward at a constant rate.
 * They also follow a per-frame velocity fv0 and a constant acceleration fv1, both fixed in world
 * orientation at spawn time. As in the first layer, float.MaxValue in frame marks a free slot, and
 * use_count and m_active_num rise and fall together.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_crumble01_km03_a05p1 : rymFXParticle2Base
	{
		private EeL_btl_crumble01_km03_a05p1.Block[] m_blocks = new EeL_btl_crumble01_km03_a05p1.Block[6];

		public EeL_btl_crumble01_km03_a05p1() : base(1)
		{
		}

		public override void Init()
		{
			this.m_max_ptcl_num = 90U;
			Vector2[] uvs = new Vector2[]
			{
				default(Vector2),
				default(Vector2),
				default(Vector2),
				default(Vector2)
			};
			base.InitMesh(96, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 6; i++)
			{
				// Each block still starts at vertex i*64, since it holds 16 quads of four
				// vertices.
				this.m_blocks[i] = new EeL_btl_crumble01_km03_a05p1.Block(i * 64);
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
				// Bursts are due every 2 frames. The while loop emits every burst owed this frame,
				// each carrying its own overshoot.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					// The emitter's rotation and world scale are read once per emitting update and
					// baked into each new particle's fv0 and fv1.
					Quaternion rotation = this.m_plug.transform.rotation;
					rymMatrix3x3 rot_mat = new rymMatrix3x3();
					rot_mat.FromQuaternion(ref rotation);
					Vector3 lossyScale = this.m_plug.transform.lossyScale;
					// A scale within 1e-6 of one on every axis is flagged by storing
					// float.MaxValue in x, which tells the spawn code to skip the multiply.
					if (Mathf.Abs(1f - lossyScale.x) < 1E-06f && Mathf.Abs(1f - lossyScale.y) < 1E-06f && Mathf.Abs(1f - lossyScale.z) < 1E-06f)
					{
						lossyScale.x = 3.402823E+38f;
					}
					while (this.m_emit_frame <= 0f)
					{
						float t = frame / this.m_plug.frame_num;
						int count = 6;
						float overshoot = -this.m_emit_frame;
						for (; count > 0; count--)
						{
							float life = 45f + this.m_rand.GetFloatSymmetry(15f);
							// Particles whose life would end before their overshoot are not
							// spawned.
							if (overshoot <= life)
							{
								EeL_btl_crumble01_km03_a05p1.Ptcl ptcl = null;
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								int rest = 96;
								// Search for a free slot from the saved cursor, wrapping over the
								// six blocks. The cursor kept afterwards is slot 0 of the block
								// after the last one examined.
								while (rest > 0)
								{
									EeL_btl_crumble01_km03_a05p1.Block block = this.m_blocks[find_y];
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
									if (find_y >= 6)
									{
										find_y = 0;
									}
								}
								this.m_find_x = find_x;
								this.m_find_y = find_y;
								if (ptcl == null)
								{
									// If all 96 slots are busy, the particle is dropped.
									continue;
								}
								ptcl.life = life;
								ptcl.frame = -overshoot;
								ptcl.init_pos = position;
								// fv0 is a per-frame velocity of +0.04 in y and -0.04 in z, and
								// fv1 a per-frame change of -0.002 in y, both in the emitter's
								// frame. They are rotated and scaled now, so later turns of the
								// emitter do not affect them.
								rot_mat.GetRotate(out ptcl.fv0, 0f, 0.04f, -0.04f);
								if (lossyScale.x != 3.402823E+38f)
								{
									ptcl.fv0.x = ptcl.fv0.x * lossyScale.x;
									ptcl.fv0.y = ptcl.fv0.y * lossyScale.y;
									ptcl.fv0.z = ptcl.fv0.z * lossyScale.z;
								}
								rot_mat.GetRotate(out ptcl.fv1, 0f, -0.002f, 0f);
								if (lossyScale.x != 3.402823E+38f)
								{
									ptcl.fv1.x = ptcl.fv1.x * lossyScale.x;
									ptcl.fv1.y = ptcl.fv1.y * lossyScale.y;
									ptcl.fv1.z = ptcl.fv1.z * lossyScale.z;
								}
								// Particles start on the z = 0 plane, spread wider in x than in y.
								// Each gets a random rotation about z, and its travel direction
								// points outward from the centre with a small random tilt.
								ptcl.pos.x = this.m_rand.GetFloatSymmetry(3.75f);
								ptcl.pos.y = this.m_rand.GetFloatSymmetry(1f);
								ptcl.pos.z = 0f;
								float rz = this.m_rand.GetFloatSymmetry(rymUtil.PI2);
								rymUtil.QuaternionZXY(out ptcl.rot, rz, 0f, 0f);
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S));
								// Width and height are drawn separately, so quads are generally
								// not square.
								float scale_x = 0.25f + this.m_rand.GetFloatSymmetry(0.125f);
								float scale_y = 0.25f + this.m_rand.GetFloatSymmetry(0.125f);
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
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
			// With zero elapsed time, particles are redrawn without being aged or moved.
			bool update = elapsed_frame > 0f;
			Vector2 uv_min = new Vector2(0f, 0f);
			Vector2 uv_max = new Vector2(1f, 1f);
			Vector2 uv_a = new Vector2();
			Vector2 uv_b = new Vector2();
			Color color = new Color(this.m_plug.real_color.r * 0.502935f, this.m_plug.real_color.g * 0.502935f, this.m_plug.real_color.b * 0.502935f, this.m_plug.real_color.a);
			bool update_color = this.m_plug.update_color || this.m_update_color;
			Quaternion q = new Quaternion();
			Vector3 scale = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble01_km03_a05p1.Block[] blocks = this.m_blocks;
			int i = 0;
			while (i < blocks.Length)
			{
				EeL_btl_crumble01_km03_a05p1.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int remain = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km03_a05p1.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.402823E+38f)
						{
							int idx_vert = block.idx_top + (j << 2);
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
									// A late-spawned particle with a negative frame jumps to its
									// overshoot in one step.
									step = -ptcl.frame;
									ptcl.frame = step;
								}
								// An expired particle clears its quad and frees its slot, updating
								// both counters.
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
								// Outward drift is a constant 0.04 per frame, with no easing.
								float dist = 0.04f * step;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * dist;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * dist;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * dist;
							}
							else
							{
								rate = ptcl.frame / ptcl.life;
							}
							q = ptcl.rot;
							float rate_sq = rate;
							rate_sq *= rate_sq;
							// Size shrinks with the square of rate, from 1 down to 0.2 at the end.
							// At rate 0.5, the factor is 0.8.
							float scl_x = 1f + -0.8f * rate_sq;
							float scl_y = 1f + -0.8f * rate_sq;
							scale.x = ptcl.scale_x * scl_x;
							scale.y = ptcl.scale_y * scl_y;
							// Bits 16 and 17 of the random unique value mirror the texture
							// horizontally and vertically.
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
							// fv0 and fv1 are added after the rotation, so they keep the
							// orientation fixed at spawn.
							pos.x = pos.x + ptcl.frame * ptcl.fv0.x;
							pos.y = pos.y + ptcl.frame * ptcl.fv0.y;
							pos.z = pos.z + ptcl.frame * ptcl.fv0.z;
							// frame(frame+1)/2 is the sum 1+2+…+frame, the displacement from
							// adding fv1 to the velocity every frame. At frame 10 it is 55, so fv1
							// moves the particle 55 × 0.002 = 0.11 along its direction.
							float accel = ptcl.frame * 0.5f * (ptcl.frame + 1f);
							pos.x = pos.x + accel * ptcl.fv1.x;
							pos.y = pos.y + accel * ptcl.fv1.y;
							pos.z = pos.z + accel * ptcl.fv1.z;
							base.Rot2VecBB(out right, out up, ref q);
							// Subtracting emit_pos hands SetVtxPos the offset from the emitter,
							// now including the fv0 and fv1 motion.
							pos.x = pos.x - emit_pos.x;
							pos.y = pos.y - emit_pos.y;
							pos.z = pos.z - emit_pos.z;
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
							// Colors are written only when the plug or this layer asks for it.
							// Alpha is the plug's own, with no fade over life.
							if (update_color)
							{
								rymFXParticle2Base.SetVtxColor(colors, idx_vert, ref color);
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

			public EeL_btl_crumble01_km03_a05p1.Ptcl[] ptcls = new EeL_btl_crumble01_km03_a05p1.Ptcl[16];

			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble01_km03_a05p1.Ptcl();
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

			public Vector3 fv0;

			public Vector3 fv1;

			public float frame = 3.402823E+38f;
		}
	}
}
