using System;
using UnityEngine;
using rhyme;
namespace eel
{
	/// <summary>
	/// Particle layer of the crumble effect: up to 32 billboard quads in two blocks of 16, each
	/// quad four vertices of a shared mesh.
	/// </summary>
	internal class EeL_btl_crumble02_km01_a02p1 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km01_a02p1()
			: base(1)
		{
		}
		public override void Init()
		{
			this.m_max_ptcl_num = 30u;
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
				// Each block owns 16 quads of 4 vertices, so block 0 starts at vertex 0 and block
				// 1 at vertex 64.
				this.m_blocks[i] = new EeL_btl_crumble02_km01_a02p1.Block(i * 16 << 2);
			}
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			// The enable flag passed to Emit is unused; emission and ageing both happen inside
			// Emit.
			this.Emit(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
			this.m_mesh.uv = this.m_uvs;
		}
		private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float num = cur_frame - this.m_plug.start;
			bool flag = this.m_plug.IsEnable(cur_frame);
			if (flag)
			{
				if (base.CanEmit())
				{
					// m_emit_frame counts down; each pass of the loop below adds 2, so after a
					// long frame several batches are emitted to catch up.
					this.m_emit_frame -= elapsed_frame;
					if (this.m_emit_frame <= 0f)
					{
						Vector3 position = this.m_plug.transform.position;
						while (this.m_emit_frame <= 0f)
						{
							float frame_num = num;
							float num2 = frame_num / this.m_plug.frame_num;
							// Two particles per batch, each with its own lifetime of 30 to 60
							// frames.
							for (int i = 2; i > 0; i--)
							{
								// How far this batch lags behind the current frame; a particle
								// that would already be dead (lag beyond its life) is skipped.
								float num3 = -this.m_emit_frame;
								float num4 = 45f + this.m_rand.GetFloatSymmetry(15f);
								if (num3 <= num4)
								{
									EeL_btl_crumble02_km01_a02p1.Ptcl ptcl = null;
									int num5 = this.m_find_x;
									int num6 = this.m_find_y;
									// Round-robin search for a free slot (frame equal to
									// float.MaxValue), starting where the last search stopped;
									// gives up after 32 checks, so a full pool drops the particle.
									for (int j = 32; j > 0; )
									{
										EeL_btl_crumble02_km01_a02p1.Block block = this.m_blocks[num6];
										while (num5 < 16)
										{
											if (block.ptcls[num5].frame == 3.40282347E+38f)
											{
												ptcl = block.ptcls[num5];
												block.use_count++;
												this.m_active_num++;
												this.m_find_x = num5 + 1;
												this.m_find_y = num6;
												j = 0;
												break;
											}
											else
											{
												num5++;
												j--;
											}
										}
										num5 = 0;
										if (++num6 >= 2)
										{
											num6 = 0;
										}
									}
									this.m_find_x = num5;
									this.m_find_y = num6;
									if (ptcl != null)
									{
										ptcl.life = num4;
										// A negative frame marks a newborn; UpdatePtcl turns it
										// into the lag, so late-spawned particles start already
										// aged.
										ptcl.frame = -num3;
										ptcl.init_pos = position;
										float num7 = this.m_rand.GetFloat(3.14159274f);
										float num8;
										float num9;
										rymSinCos.Get(num7, out num8, out num9);
										// The square root of a uniform value spreads points evenly
										// over the flattened disc (0.1 wide, 0.75 tall) instead of
										// bunching them at the centre.
										float num10 = rymUtil.FastSqrt(this.m_rand.GetFloat());
										ptcl.pos.x = 0.1f * num10 * num8;
										ptcl.pos.y = 0.75f * num10 * num9;
										num10 *= 1.57079637f;
										float num11;
										float num12;
										rymSinCos.Get(num10, out num11, out num12);
										num10 = this.m_rand.GetFloatSymmetry();
										if (num10 >= 0f)
										{
											num10 = 1f - num10 * num10;
										}
										else
										{
											num10 = -1f + num10 * num10;
										}
										// z shrinks toward the rim through the cosine of r times a
										// quarter turn, and the 1 - v*v shaping pushes it toward
										// plus or minus 2.
										ptcl.pos.z = 2f * num10 * rymUtil.FastSqrt(num12);
										float z = 1.57079637f + this.m_rand.GetFloatSymmetry(4.712389f);
										rymUtil.QuaternionZXY(out ptcl.rot, z, 0f, 0f);
										// Flies outward along its start offset, tilted by up to 30
										// degrees per axis; a particle born exactly at the origin
										// gets a zero direction.
										ptcl.speed = ptcl.pos;
										ptcl.speed.Normalize();
										rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f));
										float num13 = this.m_rand.GetFloatSymmetry(0.25f);
										// The same random offset feeds both axes, so the quad
										// keeps its aspect while varying 0.75 to 1.25.
										float num14 = 1f + num13;
										float num15 = 1f + num13;
										ptcl.scale_x = num14;
										ptcl.scale_y = num15;
										ptcl.unique = this.m_rand.GetUIntMax();
									}
								}
							}
							this.m_emit_frame += 2f;
						}
					}
				}
			}
			this.UpdatePtcl(elapsed_frame);
		}
		/// <summary>
		/// Ages every live particle, frees expired ones and rewrites their four vertices; with
		/// elapsed_frame 0 it only redraws without moving.
		/// </summary>
		private void UpdatePtcl(float elapsed_frame)
		{
			Vector3 vector;
			Vector3 vector2;
			Vector3 lhs;
			Vector3 vector4;
			Vector3 vector5;
			Quaternion quaternion2;
			rymMatrix3x3 rymMatrix3x;
			bool trs = base.GetTRS(out vector, out quaternion2, out vector2, out rymMatrix3x, out lhs, out vector4, out vector5);
			bool flag = elapsed_frame > 0f;
			Vector2 a = new Vector2(0f, 0f);
			Vector2 a2 = new Vector2(1f, 1f);
			Vector2 rhs = default(Vector2);
			Vector2 vector3 = default(Vector2);
			Color color = this.m_plug.real_color;
			Color color2 = default(Color);
			this.m_update_color = true;
			color2.r = color.r * 0.502935f;
			color2.g = color.g * 0.502935f;
			color2.b = color.b * 0.491194f;
			bool flag2 = this.m_plug.update_color || this.m_update_color;
			Quaternion rot2VecBB = default(Quaternion);
			Vector3 scale = new Vector3(1f, 1f, 1f);
			Vector2[] uvs = this.m_uvs;
			Color[] colors = this.m_colors;
			EeL_btl_crumble02_km01_a02p1.Block[] array = this.m_blocks;
			for (int i = 0; i < array.Length; i++)
			{
				EeL_btl_crumble02_km01_a02p1.Block block = array[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					// use_count lets the scan stop as soon as every live particle in the block has
					// been visited.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble02_km01_a02p1.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.40282347E+38f)
						{
							int num = block.idx_top + (j << 2);
							float num2;
							float num3;
							float frame;
							if (flag)
							{
								if (ptcl.frame >= 0f)
								{
									num3 = elapsed_frame;
									ptcl.frame += num3;
								}
								else
								{
									num3 = -ptcl.frame;
									ptcl.frame = num3;
								}
								if (ptcl.frame > ptcl.life)
								{
									// Clearing the quad's vertices hides it; the slot becomes free
									// again by restoring the float.MaxValue sentinel.
									base.ClearVtx(num);
									ptcl.frame = 3.40282347E+38f;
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
									frame = ptcl.frame;
									num2 = frame / ptcl.life;
									float num4 = num2;
									// Ease-out 1 - (1-t)^2; speed falls from 0.04 to 0 per frame,
									// e.g. t = 0.5 gives 0.75 and speed 0.01.
									num4 = -num4 * (num4 - 2f);
									float num5 = 0.04f + -0.04f * num4;
									num3 = num5 * num3;
									ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * num3;
									ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * num3;
									ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * num3;
								}
							}
							else
							{
								frame = ptcl.frame;
								num2 = frame / ptcl.life;
							}
							rot2VecBB = ptcl.rot;
							float num6 = num2;
							float num7;
							float num8;
							// Scale shrinks to half over the first 10% of life, then grows back to
							// full by the end (1.111 is 1/0.9).
							if (num6 < 0.1f)
							{
								num6 *= 10f;
								num8 = 1f + -0.5f * num6;
								num7 = 1f + -0.5f * num6;
							}
							else
							{
								num6 = (num6 - 0.1f) * 1.11111116f;
								num8 = 0.5f + 0.5f * num6;
								num7 = 0.5f + 0.5f * num6;
							}
							scale.x = ptcl.scale_x * num8;
							scale.y = ptcl.scale_y * num7;
							float num9;
							float num10 = num2;
							// Alpha rises linearly over the first 20% of life and falls to 0 at
							// its end (1.25 is 1/0.8).
							if (num10 < 0.2f)
							{
								num10 *= 5f;
								num9 = num10;
							}
							else
							{
								num10 = (num10 - 0.2f) * 1.25f;
								num9 = 1f - num10;
							}
							color2.a = color.a * num9;
							// Two random bits pick horizontal and vertical texture mirroring per
							// particle.
							if ((ptcl.unique & 65536u) == 0u)
							{
								rhs.x = a2.x;
								vector3.x = a.x;
							}
							else
							{
								rhs.x = a.x;
								vector3.x = a2.x;
							}
							if ((ptcl.unique & 131072u) == 0u)
							{
								rhs.y = a2.y;
								vector3.y = a.y;
							}
							else
							{
								rhs.y = a.y;
								vector3.y = a2.y;
							}
							if (trs)
							{
								lhs.x = ptcl.pos.x * vector2.x;
								lhs.y = ptcl.pos.y * vector2.y;
								lhs.z = ptcl.pos.z * vector2.z;
							}
							else
							{
								lhs = ptcl.pos;
							}
							// Rotating the position but adding then removing the translation
							// leaves vertices local to the object.
							rymMatrix3x.GetRotate(out lhs, ref lhs);
							lhs.x += vector.x;
							lhs.y += vector.y;
							lhs.z += vector.z;
							base.Rot2VecBB(out vector4, out vector5, ref rot2VecBB);
							lhs.x -= vector.x;
							lhs.y -= vector.y;
							lhs.z -= vector.z;
							float num11 = scale.x * vector2.x;
							float num12 = scale.y * vector2.y;
							vector4.x *= num11;
							vector4.y *= num11;
							vector4.z *= num11;
							vector5.x *= num12;
							vector5.y *= num12;
							vector5.z *= num12;
							base.SetVtxPos(num, ref lhs, ref vector4, ref vector5);
							rymFXParticle2Base.SetVtxUV(uvs, num, ref rhs, ref vector3);
							if (flag2)
							{
								rymFXParticle2Base.SetVtxColor(colors, num, ref color2);
							}
							else
							{
								rymFXParticle2Base.SetVtxAlpha(colors, num, ref color2);
							}
							if (--use_count == 0)
							{
								break;
							}
						}
					}
				}
			}
		}
		private EeL_btl_crumble02_km01_a02p1.Block[] m_blocks = new EeL_btl_crumble02_km01_a02p1.Block[2];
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
			public float frame = 3.40282347E+38f;
		}
		private class Block
		{
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_crumble02_km01_a02p1.Ptcl();
				}
			}
			public int use_count;
			public int idx_top;
			public EeL_btl_crumble02_km01_a02p1.Ptcl[] ptcls = new EeL_btl_crumble02_km01_a02p1.Ptcl[16];
		}
	}
}
