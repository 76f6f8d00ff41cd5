using rhyme;
using System;
using UnityEngine;

namespace eel
{
	/// <summary>
	/// Debris-chip emitter: up to 60 particles in four blocks of 16, each drawn as a quad with a
	/// spinning, shrinking flip-book frame from a 4x4 texture sheet.
	/// </summary>
	internal class EeL_btl_crumble01_km02_a04p5 : rymFXParticle2Base
	{
		private EeL_btl_crumble01_km02_a04p5.Block[] m_blocks = new EeL_btl_crumble01_km02_a04p5.Block[4];

		/// <summary>
		/// Lower-left UV corner of each cell of a 4x4 sheet, row by row from the top; each cell is
		/// 0.25 wide and tall, and a particle's age picks the index 0..15.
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
			// The mesh holds 64 quads, one per slot in the four blocks, even though at most 60 are
			// active.
			base.InitMesh(64, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 4; i++)
			{
				// Each block starts at a vertex index of i * 64, four vertices for each of its 16
				// particles.
				this.m_blocks[i] = new EeL_btl_crumble01_km02_a04p5.Block(i * 64);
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
			float num = cur_frame - this.m_plug.start;
			bool flag = this.m_plug.IsEnable(cur_frame);
			if (flag && base.CanEmit())
			{
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					Quaternion rotation = this.m_plug.transform.rotation;
					rymMatrix3x3 rymMatrix3x = default(rymMatrix3x3);
					rymMatrix3x.FromQuaternion(ref rotation);
					Vector3 lossyScale = this.m_plug.transform.lossyScale;
					// A scale within 1e-6 of one is flagged by setting x to float.MaxValue, so the
					// per-axis multiply on fv0 and fv1 is skipped for every particle of this
					// emission.
					if (Mathf.Abs(1f - lossyScale.x) < 1E-06f && Mathf.Abs(1f - lossyScale.y) < 1E-06f && Mathf.Abs(1f - lossyScale.z) < 1E-06f)
					{
						lossyScale.x = float.MaxValue;
					}
					// Catch-up loop: one burst per 2 frames of deficit, so a long frame emits
					// several bursts with staggered start ages.
					while (this.m_emit_frame <= 0f)
					{
						float num2 = num;
						float num3 = num2 / (float)this.m_plug.frame_num;
						int num4 = 4;
						// How far this burst lies in the past; a burst older than a particle's
						// life is not spawned.
						float num5 = -this.m_emit_frame;
						for (; num4 > 0; num4--)
						{
							float num6 = 45f + this.m_rand.GetFloatSymmetry(15f);
							if (num5 <= num6)
							{
								EeL_btl_crumble01_km02_a04p5.Ptcl newPtcl = null;
								int num7 = this.m_find_x;
								int num8 = this.m_find_y;
								int num9 = 64;
								// Scans at most 64 slots, starting after the last hit and wrapping
								// across blocks, so a full pool ends the search with no particle
								// instead of looping.
								while (num9 > 0)
								{
									EeL_btl_crumble01_km02_a04p5.Block block = this.m_blocks[num8];
									while (num7 < 16)
									{
										// float.MaxValue in frame marks a free slot.
										if (block.ptcls[num7].frame == 3.40282347E+38f)
										{
											newPtcl = block.ptcls[num7];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = num7 + 1;
											this.m_find_y = num8;
											num9 = 0;
											break;
										}
										num7++;
										num9--;
									}
									num7 = 0;
									num8++;
									if (num8 >= 4)
									{
										num8 = 0;
									}
								}
								this.m_find_x = num7;
								this.m_find_y = num8;
								if (newPtcl != null)
								{
									newPtcl.life = num6;
									// A negative frame records the burst's age; the first update
									// turns it positive so late bursts start partly aged.
									newPtcl.frame = -num5;
									newPtcl.init_pos = position;
									// fv0 is a per-frame drift and fv1 a per-frame acceleration,
									// both rotated into the emitter's orientation at spawn.
									rymMatrix3x.GetRotate(out newPtcl.fv0, 0f, 0.04f, -0.04f);
									if (lossyScale.x != 3.40282347E+38f)
									{
										newPtcl.fv0.x = newPtcl.fv0.x * lossyScale.x;
										newPtcl.fv0.y = newPtcl.fv0.y * lossyScale.y;
										newPtcl.fv0.z = newPtcl.fv0.z * lossyScale.z;
									}
									rymMatrix3x.GetRotate(out newPtcl.fv1, 0f, -0.002f, 0f);
									if (lossyScale.x != 3.40282347E+38f)
									{
										newPtcl.fv1.x = newPtcl.fv1.x * lossyScale.x;
										newPtcl.fv1.y = newPtcl.fv1.y * lossyScale.y;
										newPtcl.fv1.z = newPtcl.fv1.z * lossyScale.z;
									}
									newPtcl.pos.x = this.m_rand.GetFloatSymmetry(0.6f);
									newPtcl.pos.y = this.m_rand.GetFloatSymmetry(0.6f);
									newPtcl.pos.z = 0f;
									float floatSymmetry = this.m_rand.GetFloatSymmetry(6.28318548f);
									rymUtil.QuaternionZXY(out newPtcl.rot, floatSymmetry, 0f, 0f);
									// Launch direction points outward from the random start
									// offset, then is jittered by up to 30 degrees on each axis. A
									// zero offset would leave nothing to normalise.
									newPtcl.speed = newPtcl.pos;
									newPtcl.speed.Normalize();
									rymUtil.RotateZXY(ref newPtcl.speed, this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f), this.m_rand.GetFloatSymmetry(0.5235988f));
									float num10 = 0.2f + this.m_rand.GetFloatSymmetry(0.125f);
									float num11 = 0.2f + this.m_rand.GetFloatSymmetry(0.125f);
									newPtcl.scale_x = num10;
									newPtcl.scale_y = num11;
									// Bits 16 and 17 of this random value decide the horizontal
									// and vertical texture flip.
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

		private void P(float elapsed_frame)
		{
			Vector3 vector;
			Vector3 vector2;
			Vector3 vector3;
			Vector3 vector6;
			Vector3 vector7;
			Quaternion identity;
			rymMatrix3x3 rymMatrix3x;
			bool trs = base.GetTRS(out vector, out identity, out vector2, out rymMatrix3x, out vector3, out vector6, out vector7);
			bool flag = elapsed_frame > 0f;
			Vector2 value = new Vector2(0f, 0f);
			Vector2 value2 = new Vector2(1f, 1f);
			Vector2 vector4 = new Vector2();
			Vector2 vector5 = new Vector2();
			Color value3 = new Color(this.m_plug.real_color.r, this.m_plug.real_color.g, this.m_plug.real_color.b, this.m_plug.real_color.a);
			bool flag2 = this.m_plug.update_color || this.m_update_color;
			Quaternion identity2 = Quaternion.identity;
			Vector3 one = Vector3.one;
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
					int i2 = block.use_count;
					// Walks slots from high to low and stops once use_count live particles are
					// handled, so a sparse block skips its tail.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_crumble01_km02_a04p5.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != 3.40282347E+38f)
						{
							int num = block.idx_top + (j << 2);
							float num2;
							float num3;
							// With no elapsed time, nothing moves or ages; the quad is rebuilt
							// from the stored state.
							if (!flag)
							{
								float frame = ptcl.frame;
								num3 = frame / ptcl.life;
							}
							else
							{
								if (ptcl.frame >= 0f)
								{
									num2 = elapsed_frame;
									ptcl.frame += num2;
								}
								else
								{
									num2 = -ptcl.frame;
									ptcl.frame = num2;
								}
								// An expired particle clears its quad and frees its slot.
								if (ptcl.frame > ptcl.life)
								{
									base.ClearVtx(num);
									ptcl.frame = 3.40282347E+38f;
									block.use_count--;
									this.m_active_num--;
									i2--;
									if (i2 == 0)
									{
										break;
									}
									continue;
								}
								num3 = ptcl.frame;
								num3 /= ptcl.life;
								num2 *= 0.04f;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * num2;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * num2;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * num2;
							}
							identity2 = ptcl.rot;
							float num5 = num3;
							// Squared age gives a shrink that speeds up near the end, from full
							// size to 20% at life end.
							num5 *= num5;
							float num6 = 1f - 0.8f * num5;
							float num7 = 1f - 0.8f * num5;
							one.x = ptcl.scale_x * num6;
							one.y = ptcl.scale_y * num7;
							if ((ptcl.unique & 65536u) == 0u)
							{
								vector4.x = value2.x;
								vector5.x = value.x;
							}
							else
							{
								vector4.x = value.x;
								vector5.x = value2.x;
							}
							if ((ptcl.unique & 131072u) == 0u)
							{
								vector4.y = value2.y;
								vector5.y = value.y;
							}
							else
							{
								vector4.y = value.y;
								vector5.y = value2.y;
							}
							// The flip-book advances one cell every 16 frames and wraps each 256
							// frames; 15.999 keeps the index at or below 15. For example, frame 40
							// gives 0.625, cell 9.
							float num10 = ptcl.frame * 0.0625f;
							if (num10 > 1f)
							{
								num10 %= 1f;
							}
							uint num11 = (uint)(15.999f * num10);
							if ((ptcl.unique & 65536u) == 0u)
							{
								// On a flipped axis the UVs run high to low, so the cell's bounds
								// are mirrored from the 0..1 base.
								vector4.x = vector4.x - (1f - EeL_btl_crumble01_km02_a04p5.ms_uvs[num11].x) + 0.25f;
								vector5.x = vector4.x - 0.25f;
							}
							else
							{
								vector4.x = vector4.x + EeL_btl_crumble01_km02_a04p5.ms_uvs[num11].x;
								vector5.x = vector4.x + 0.25f;
							}
							if ((ptcl.unique & 131072u) == 0u)
							{
								vector4.y = vector4.y - (1f - EeL_btl_crumble01_km02_a04p5.ms_uvs[num11].y) + 0.25f;
								vector5.y = vector4.y - 0.25f;
							}
							else
							{
								vector4.y = vector4.y + EeL_btl_crumble01_km02_a04p5.ms_uvs[num11].y;
								vector5.y = vector4.y + 0.25f;
							}
							if (trs)
							{
								vector3.x = ptcl.pos.x * vector2.x;
								vector3.y = ptcl.pos.y * vector2.y;
								vector3.z = ptcl.pos.z * vector2.z;
							}
							else
							{
								vector3 = ptcl.pos;
							}
							rymMatrix3x.GetRotate(out vector3, ref vector3);
							vector3.x = vector3.x + vector.x;
							vector3.y = vector3.y + vector.y;
							vector3.z = vector3.z + vector.z;
							float frame2 = ptcl.frame;
							vector3.x = vector3.x + frame2 * ptcl.fv0.x;
							vector3.y = vector3.y + frame2 * ptcl.fv0.y;
							vector3.z = vector3.z + frame2 * ptcl.fv0.z;
							frame2 = ptcl.frame;
							// Accumulated acceleration as t(t+1)/2 matches summing fv1 once per
							// whole frame; at t=10 this is 55 times fv1.
							float num12 = frame2 * 0.5f * (frame2 + 1f);
							vector3.x = vector3.x + num12 * ptcl.fv1.x;
							vector3.y = vector3.y + num12 * ptcl.fv1.y;
							vector3.z = vector3.z + num12 * ptcl.fv1.z;
							base.Rot2VecBB(out vector6, out vector7, ref identity2);
							// The origin is added before the drift and then taken off, so the
							// vertex position stays relative to the emitter.
							vector3.x = vector3.x - vector.x;
							vector3.y = vector3.y - vector.y;
							vector3.z = vector3.z - vector.z;
							float num13 = one.x * vector2.x;
							float num14 = one.y * vector2.y;
							vector6.x = vector6.x * num13;
							vector6.y = vector6.y * num13;
							vector6.z = vector6.z * num13;
							vector7.x = vector7.x * num14;
							vector7.y = vector7.y * num14;
							vector7.z = vector7.z * num14;
							base.SetVtxPos(num, ref vector3, ref vector6, ref vector7);
							rymFXParticle2Base.SetVtxUV(uvs, num, ref vector4, ref vector5);
							if (flag2)
							{
								rymFXParticle2Base.SetVtxColor(colors, num, ref value3);
							}
							i2--;
							if (i2 == 0)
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

			public float frame = 3.40282347E+38f;
		}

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
