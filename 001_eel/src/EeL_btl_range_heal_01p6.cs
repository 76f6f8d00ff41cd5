using System;
using rhyme;
using UnityEngine;

namespace eel
{
	internal class EeL_btl_range_heal_01p6 : rymFXParticle2Base
	{
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			public float frame = 3.40282347E+38f;
			public float life;
			public Vector3 speed;
			public float scale_x;
			public float scale_y;
			public Vector3 prev_pos;
			public Vector3 move_dir;
			public float w0;
		}

		private class Block
		{
			public int use_count;
			public EeL_btl_range_heal_01p6.Ptcl[] ptcls = new EeL_btl_range_heal_01p6.Ptcl[16];

			public Block()
			{
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_range_heal_01p6.Ptcl();
				}
			}
		}

		private EeL_btl_range_heal_01p6.Block[] m_blocks;

		private float m_elapsed_frame;

		public EeL_btl_range_heal_01p6() : base(6)
		{
		}

		public override void CSI(int num)
		{
			this.m_max_ptcl_num = 40u;
			Vector2[] uvs = new Vector2[]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 0f),
				new Vector2(0f, 1f),
				new Vector2(1f, 1f)
			};
			// Each instance gets room for 40 quads, matching m_max_ptcl_num, so the mesh holds num
			// * 40 particles.
			base.InitMesh(num * 40, new Color(1f, 1f, 1f, 1f) * ((rymFXObject)this.m_p2child_work.root).m_plug.real_color, uvs);
		}

		public override void Init()
		{
			// Three blocks of 16 slots give 48 slots, more than the 40-particle cap.
			this.m_blocks = new EeL_btl_range_heal_01p6.Block[3];
			for (int i = 0; i < 3; i++)
			{
				this.m_blocks[i] = new EeL_btl_range_heal_01p6.Block();
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			this.E(elapsed_frame, this.m_fx_cur_frame, true);
		}

		/// <summary>
		/// Emits a batch of four particles every 2 frames while the current frame is at or before
		/// the plug's end.
		/// </summary>
		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float fx_cur_frame = cur_frame;
			bool flag = cur_frame <= this.m_p2child_plug.end;
			if (flag && base.CanEmit())
			{
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 pos = this.m_p2child_plug.pos;
					Quaternion rot = this.m_p2child_plug.rot;
					rymMatrix3x3 initrot = new rymMatrix3x3();
					initrot.FromQuaternion(ref rot);
					// Loops until the emit timer is positive again, so a long elapsed_frame emits
					// every batch it skipped.
					while (this.m_emit_frame <= 0f)
					{
						float cur = fx_cur_frame;
						float num = cur / this.m_p2child_plug.end;
						int i = 4;
						// num2 is how far past its due time this batch is. It becomes a negative
						// start frame so late particles are aged to match.
						float num2 = -this.m_emit_frame;
						while (i > 0)
						{
							float num3 = 30f + this.m_rand.GetFloatSymmetry(10f);
							// A batch later than the particle's own life (20 to 40 frames) would
							// already be dead, so it is skipped.
							bool flag2 = num2 <= num3;
							if (flag2)
							{
								EeL_btl_range_heal_01p6.Ptcl ptcl = null;
								int j = this.m_find_x;
								int num4 = this.m_find_y;
								// 48 is the total slot count across the three blocks, so at most
								// one full pass is made before giving up.
								int num5 = 48;
								// Round-robin search that resumes after the last slot taken. A
								// slot is free while its frame holds float.MaxValue.
								for (;;)
								{
									EeL_btl_range_heal_01p6.Block block = this.m_blocks[num4];
									while (j < 16)
									{
										bool flag3 = block.ptcls[j].frame == 3.40282347E+38f;
										if (flag3)
										{
											ptcl = block.ptcls[j];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = j + 1;
											this.m_find_y = num4;
											num5 = 0;
											break;
										}
										j++;
										num5--;
									}
									j = 0;
									bool flag4 = ++num4 >= 3;
									if (flag4)
									{
										num4 = 0;
									}
									if (num5 <= 0)
									{
										break;
									}
								}
								this.m_find_x = j;
								this.m_find_y = num4;
								// When every slot is busy the particle is dropped and emission
								// carries on.
								bool flag5 = ptcl == null;
								if (!flag5)
								{
									ptcl.life = num3;
									ptcl.frame = -num2;
									ptcl.init_pos = pos;
									ptcl.init_rot = initrot;
									float floatMax = this.m_rand.GetFloat(6.283185f);
									// Starts on a circle of radius 0.25. Its outward direction
									// becomes the unit drift direction.
									ptcl.pos.x = rymSinCos.Sin(floatMax) * 0.25f;
									ptcl.pos.y = rymSinCos.Cos(floatMax) * 0.25f;
									ptcl.pos.z = 0f;
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									float num6 = 0.125f + this.m_rand.GetFloatSymmetry(0.05f);
									float num7 = 0.25f + this.m_rand.GetFloatSymmetry(0.1f);
									ptcl.scale_x = num6;
									ptcl.scale_y = num7;
									ptcl.w0 = 0.1f + this.m_rand.GetFloatSymmetry(0.05f);
									// float.MaxValue marks "no previous position" and "no
									// direction yet" for the facing logic in CA.
									ptcl.prev_pos.x = 3.40282347E+38f;
									ptcl.move_dir.x = 3.40282347E+38f;
								}
							}
							i--;
						}
						this.m_emit_frame += 2f;
					}
				}
			}
			this.m_elapsed_frame = elapsed_frame;
		}

		/// <summary>
		/// Ages, moves and writes the quads of every live particle, using the elapsed time stored
		/// by E.
		/// </summary>
		public override void CA()
		{
			float elapsed_frame = this.m_elapsed_frame;
			// Elapsed time is consumed once, so a second call without a new Update draws without
			// aging.
			this.m_elapsed_frame = 0f;
			Vector3 vector6;
			Vector3 vector2;
			Quaternion rotation;
			Vector3 vector3;
			rymMatrix3x3 rymMatrix3x;
			Vector3 vector7;
			Vector3 vector;
			Vector3 vector4;
			bool trs_C = base.GetTRS_C(out vector6, out vector2, out rotation, out vector3, out rymMatrix3x, out vector7, out vector, out vector4);
			bool flag = elapsed_frame > 0f;
			Color color = new Color(this.m_p2child_plug.color.r, this.m_p2child_plug.color.g, this.m_p2child_plug.color.b, this.m_p2child_plug.color.a);
			bool update_color = this.m_update_color;
			Vector3 vector5 = new Vector3(1f, 1f, 1f);
			rymFXObject sample = this.m_p2child_work.sample;
			int child_pi = sample.m_child_pi;
			Vector2[] uvs = sample.m_uvs;
			Color[] colors = sample.m_colors;
			EeL_btl_range_heal_01p6.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_range_heal_01p6.Block block = blocks[i];
				bool flag2 = block == null;
				if (flag2)
				{
					break;
				}
				bool flag3 = block.use_count > 0;
				if (flag3)
				{
					int use_count = block.use_count;
					// Walks the slots backwards and stops as soon as every used slot in the block
					// has been seen.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_range_heal_01p6.Ptcl ptcl = block.ptcls[j];
						bool flag4 = ptcl.frame != 3.40282347E+38f;
						if (flag4)
						{
							float num;
							float num2;
							float num3;
							if (flag)
							{
								// A negative frame is a newly emitted particle. Negating it
								// applies its missed time once instead of adding this step's
								// elapsed time.
								bool flag5 = ptcl.frame >= 0f;
								if (flag5)
								{
									num = elapsed_frame;
									ptcl.frame += num;
								}
								else
								{
									num2 = ptcl.frame;
									num = num2 * -1f;
									ptcl.frame = num;
								}
								// Past its life the slot is freed by restoring the float.MaxValue
								// marker.
								bool flag6 = ptcl.frame > ptcl.life;
								if (flag6)
								{
									ptcl.frame = 3.40282347E+38f;
									block.use_count--;
									this.m_active_num--;
									bool flag7 = --use_count == 0;
									if (flag7)
									{
										break;
									}
									continue;
								}
								else
								{
									num2 = ptcl.frame;
									num3 = num2 / ptcl.life;
									float num4 = ptcl.w0;
									// Drift speed is scaled per particle by w0 (0.05 to 0.15 per
									// frame).
									num *= num4;
									ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * num;
									ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * num;
									ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * num;
								}
							}
							else
							{
								num2 = ptcl.frame;
								num3 = num2 / ptcl.life;
							}
							float num5 = num3;
							// Ease-out curve: t=0.5 gives 0.75. Width shrinks to 0 and height to
							// 0.2 of its start by end of life.
							num5 = -num5 * (num5 - 2f);
							float num6 = 1f - num5;
							float num7 = 1f + -0.8f * num5;
							vector5.x = ptcl.scale_x * num6;
							vector5.y = ptcl.scale_y * num7;
							bool flag8 = trs_C;
							if (flag8)
							{
								vector7.x = ptcl.pos.x * vector3.x;
								vector7.y = ptcl.pos.y * vector3.y;
								vector7.z = ptcl.pos.z * vector3.z;
							}
							else
							{
								vector7 = ptcl.pos;
							}
							ptcl.init_rot.GetRotate(out vector7, ref vector7);
							vector7.x = vector7.x + ptcl.init_pos.x;
							vector7.y = vector7.y + ptcl.init_pos.y;
							vector7.z = vector7.z + ptcl.init_pos.z;
							float frame = ptcl.frame;
							// Rises 0.1 per frame minus a falling term. At frame 20 that is 2 -
							// 0.004*210 = 1.16.
							vector7.y = vector7.y + frame * 0.1f;
							float frame2 = ptcl.frame;
							float num8 = frame2 * 0.5f * (frame2 + 1f);
							vector7.y = vector7.y + num8 * -0.004f;
							// The first drawn frame only records the position. No quad is written
							// because there is no motion direction yet.
							bool flag9 = ptcl.prev_pos.x == 3.40282347E+38f;
							if (flag9)
							{
								ptcl.prev_pos = vector7;
								bool flag10 = --use_count == 0;
								if (flag10)
								{
									break;
								}
							}
							else
							{
								vector4.x = vector7.x - ptcl.prev_pos.x;
								vector4.y = vector7.y - ptcl.prev_pos.y;
								vector4.z = vector7.z - ptcl.prev_pos.z;
								float num9 = vector4.x * vector4.x + vector4.y * vector4.y + vector4.z * vector4.z;
								// Moves shorter than 0.01 reuse the last direction so the quad
								// does not flip on tiny steps.
								bool flag11 = num9 > 0.0001f;
								if (flag11)
								{
									num9 = 1f / Mathf.Sqrt(num9);
									vector4.x = vector4.x * num9;
									vector4.y = vector4.y * num9;
									vector4.z = vector4.z * num9;
									ptcl.move_dir = vector4;
									ptcl.prev_pos = vector7;
								}
								else
								{
									bool flag12 = ptcl.move_dir.x != 3.40282347E+38f;
									if (flag12)
									{
										vector4 = ptcl.move_dir;
									}
									else
									{
										// With no direction ever recorded the particle stays
										// undrawn this frame.
										bool flag13 = --use_count == 0;
										if (flag13)
										{
											break;
										}
										continue;
									}
								}
								bool flag14 = vector4.x == 0f && vector4.y == 0f && vector4.z == 0f;
								if (flag14)
								{
									vector = rymFXObject._cam_right;
								}
								else
								{
									// Width axis is perpendicular to both the motion and the view
									// ray, so the quad stretches along its path and faces the
									// camera.
									float num10 = rymFXObject._cam_pos.x - vector7.x;
									float num11 = rymFXObject._cam_pos.y - vector7.y;
									float num12 = rymFXObject._cam_pos.z - vector7.z;
									vector.x = vector4.y * num12 - num11 * vector4.z;
									vector.y = vector4.z * num10 - num12 * vector4.x;
									vector.z = vector4.x * num11 - num10 * vector4.y;
									vector.Normalize();
								}
								vector7.x = vector7.x - vector2.x;
								vector7.y = vector7.y - vector2.y;
								vector7.z = vector7.z - vector2.z;
								float num13 = vector5.x * vector3.x;
								float num14 = vector5.y * vector3.y;
								vector.x = vector.x * num13;
								vector.y = vector.y * num13;
								vector.z = vector.z * num13;
								vector4.x = vector4.x * num14;
								vector4.y = vector4.y * num14;
								vector4.z = vector4.z * num14;
								base.SetVtxPos_C(child_pi, ref vector7, ref vector, ref vector4, ref uvs, ref colors);
								rymFXParticle2Base.SetVtxColor(colors, child_pi, ref color);
								// Quads are packed after the shared sample's current index, which
								// is stored back for the next child.
								child_pi += 4;
								bool flag15 = --use_count == 0;
								if (flag15)
								{
									break;
								}
							}
						}
					}
				}
			}
			sample.m_child_pi = child_pi;
		}

		public override rymFXObject CI(float ptcl_life)
		{
			return base.P2ChildObject_Script_Instantiate_Init(new EeL_btl_range_heal_01p6(), ptcl_life);
		}
	}
}
