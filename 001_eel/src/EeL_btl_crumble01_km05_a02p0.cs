/*
 * Simulates a pool of particles, each drawn as a quad in a shared mesh. Each Update calls E, which
 * counts down an emission timer and claims free slots through the m_find_x/m_find_y cursor. It
 * then calls P, which ages live particles, frees expired ones and rebuilds their vertices, UVs and
 * optional colors, and Update hands the vertices and UVs to the mesh. A slot is free while its
 * frame is float.MaxValue, and Init must run first because it builds the mesh and the blocks.
 */
using System;
using rhyme;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_crumble01_km05_a02p0 : rymFXParticle2Base
	{
		private EeL_btl_crumble01_km05_a02p0.Block[] m_blocks = new EeL_btl_crumble01_km05_a02p0.Block[4];

		public EeL_btl_crumble01_km05_a02p0() : base(0)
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
			base.InitMesh(64, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 4; i++)
			{
				// Each block owns a run of 64 vertex indices, four per slot, so block 2 starts at
				// vertex 128.
				this.m_blocks[i] = new EeL_btl_crumble01_km05_a02p0.Block(i * 64);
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
				// Each pass of the loop below spawns a burst of four and adds 2 frames. For
				// example, a timer of 0.5 minus 3 elapsed gives -2.5 and a burst with overshoot
				// 2.5, then -0.5 and a burst with overshoot 0.5, and at 1.5 the loop ends.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					Quaternion rotation = this.m_plug.transform.rotation;
					var rot_mat = new rymMatrix3x3();
					rot_mat.FromQuaternion(ref rotation);
					Vector3 lossyScale = this.m_plug.transform.lossyScale;
					// A lossy scale within 1e-6 of one on every axis is flagged by setting x to
					// float.MaxValue, which the spawn code tests to skip scaling the launch
					// vectors.
					if (Mathf.Abs(1f - lossyScale.x) < 1E-06f && Mathf.Abs(1f - lossyScale.y) < 1E-06f && Mathf.Abs(1f - lossyScale.z) < 1E-06f)
					{
						lossyScale.x = float.MaxValue;
					}
					while (this.m_emit_frame <= 0f)
					{
						float t = frame / this.m_plug.frame_num;
						int count = 4;
						// Overshoot is how far the timer ran past zero. A particle whose life is
						// shorter than that would already be dead, so it is not spawned, and a
						// spawned one starts at frame -overshoot so P can catch it up.
						float overshoot = -this.m_emit_frame;
						for (; count > 0; count--)
						{
							float life = 45f + this.m_rand.GetFloatSymmetry(15f);
							if (overshoot <= life)
							{
								EeL_btl_crumble01_km05_a02p0.Ptcl ptcl = null;
								// The scan starts at the saved cursor and walks slots, then
								// blocks, wrapping from block 3 to block 0, over at most 64 slots.
								// If none is free, ptcl stays null and this particle is dropped.
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								int rest = 64;
								while (rest > 0)
								{
									EeL_btl_crumble01_km05_a02p0.Block block = this.m_blocks[find_y];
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
									// However the inner loop ends, the scan moves to the start of
									// the next block, and that position is what gets saved as the
									// cursor below.
									find_x = 0;
									if (++find_y >= 4)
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
									// fv0 and fv1 are a fixed per-frame velocity and acceleration
									// turned into the emitter's rotation at spawn, so later
									// emitter turns do not change a particle already in flight.
									rot_mat.GetRotate(out ptcl.fv0, 0f, 0.04f, -0.04f);
									if (lossyScale.x != float.MaxValue)
									{
										var fv = ptcl.fv0;
										fv.x *= lossyScale.x;
										fv.y *= lossyScale.y;
										fv.z *= lossyScale.z;
										ptcl.fv0 = fv;
									}
									rot_mat.GetRotate(out ptcl.fv1, 0f, -0.002f, 0f);
									if (lossyScale.x != float.MaxValue)
									{
										var fv = ptcl.fv1;
										fv.x *= lossyScale.x;
										fv.y *= lossyScale.y;
										fv.z *= lossyScale.z;
										ptcl.fv1 = fv;
									}
									ptcl.pos.x = this.m_rand.GetFloatSymmetry(2f);
									ptcl.pos.y = this.m_rand.GetFloatSymmetry(0.8f);
									ptcl.pos.z = 0f;
									float rz = this.m_rand.GetFloatSymmetry(rymUtil.PI2);
									rymUtil.QuaternionZXY(out ptcl.rot, rz, 0f, 0f);
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S), this.m_rand.GetFloatSymmetry(rymUtil.PI_OF_6S));
									float scale_x = 0.2f + this.m_rand.GetFloatSymmetry(0.125f);
									float scale_y = 0.2f + this.m_rand.GetFloatSymmetry(0.125f);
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
			var color = new Color(this.m_plug.real_color.r * 0.502935f, this.m_plug.real_color.g * 0.502935f, this.m_plug.real_color.b * 0.502935f, this.m_plug.real_color.a);
			bool update_color = this.m_plug.update_color || this.m_update_color;
			Quaternion particle_quaternion;
			Vector3 ptcl_scale = new Vector3(1f, 1f, 1f);
			var uvs = this.m_uvs;
			var colors = this.m_colors;
			EeL_btl_crumble01_km05_a02p0.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_crumble01_km05_a02p0.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					var remain = block.use_count;
					// remain starts at the block's live count and drops for each live slot
					// handled, so the walk stops once every live particle in the block is done.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km05_a02p0.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							// Slot 5 of the block starting at 64 writes vertices 84 to 87.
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
									// A freshly spawned particle holds -overshoot, so this sets
									// its age to the overshoot and moves it that far; frame -2.5
									// becomes 2.5.
									step = -ptcl.frame;
									ptcl.frame = step;
								}
								if (ptcl.frame > ptcl.life)
								{
									// Clearing the quad and restoring the float.MaxValue marker
									// frees the slot for E, and both counts drop so they stay
									// equal to the live slots.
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
									step = 0.04f * step;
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
								var rate_sq = rate;
								// Size falls with the square of normalized age: the factor is 1 at
								// birth, 0.8 at half life and 0.2 at death, times the particle's
								// own base size.
								rate_sq *= rate_sq;
								scl_x = 1f + -0.8f * rate_sq;
								scl_y = 1f + -0.8f * rate_sq;
							}
							ptcl_scale.x = ptcl.scale_x * scl_x;
							ptcl_scale.y = ptcl.scale_y * scl_y;
							// With the bit clear the UV is unflipped; with it set, uv_a 0 and
							// uv_b 1 flip that axis.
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
							// The offset is turned into the emitter's current orientation, while
							// fv0 and fv1 below are added unrotated since they were rotated at
							// spawn.
							rot_mat.GetRotate(out pos, ref pos);
							{
								var vtx_pos = pos;
								vtx_pos.x += emit_pos.x;
								vtx_pos.y += emit_pos.y;
								vtx_pos.z += emit_pos.z;
								{
									var ptcl_frame = ptcl.frame;
									vtx_pos.x += ptcl_frame * ptcl.fv0.x;
									vtx_pos.y += ptcl_frame * ptcl.fv0.y;
									vtx_pos.z += ptcl_frame * ptcl.fv0.z;
								}
								{
									var ptcl_frame = ptcl.frame;
									// f(f+1)/2 equals 1+2+...+f, so fv1 builds up as a per-frame
									// acceleration: at frame 10 it adds 55 times fv1, while fv0
									// adds 10 times fv0.
									var accel = ptcl_frame * 0.5f * (ptcl_frame + 1f);
									vtx_pos.x += accel * ptcl.fv1.x;
									vtx_pos.y += accel * ptcl.fv1.y;
									vtx_pos.z += accel * ptcl.fv1.z;
								}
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
							// Vertex colors are rewritten only when the plug or base flag asks for
							// it; otherwise this loop leaves them as they are.
							if (update_color)
							{
								rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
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

			public Vector3 fv0;

			public Vector3 fv1;
		}

		private class Block
		{
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble01_km05_a02p0.Ptcl();
				}
			}

			public int use_count;

			public int idx_top;

			public EeL_btl_crumble01_km05_a02p0.Ptcl[] ptcls = new EeL_btl_crumble01_km05_a02p0.Ptcl[16];
		}
	}
}
