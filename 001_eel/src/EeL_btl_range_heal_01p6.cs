/*
 * Emits batches of four stretched quads from the plug's position and rotation. Each quad drifts
 * outward from a small ring while it rises, falls back and narrows over a randomized life. Update
 * runs E, which only claims slots from a pool of three blocks of sixteen and stores the elapsed
 * frames in m_elapsed_frame. CA reads that stored time, resets it to zero, ages and moves every
 * live particle, and appends its quad to the shared sample mesh at sample.m_child_pi. A slot is
 * free while its frame equals float.MaxValue, and Block.use_count and m_active_num count the
 * claimed ones.
 */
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
			/// <summary>
			/// float.MaxValue marks a free slot. A negative value is a particle spawned late that
			/// is waiting for its first advance; any other value is the age in frames.
			/// </summary>
			public float frame = float.MaxValue;
			public float life;
			public Vector3 speed;
			public float scale_x;
			public float scale_y;
			/// <summary>
			/// Position at the last direction update; an x of float.MaxValue means none has been
			/// recorded yet.
			/// </summary>
			public Vector3 prev_pos;
			/// <summary>
			/// Last normalized motion direction, reused when the particle barely moves; an x of
			/// float.MaxValue means none yet.
			/// </summary>
			public Vector3 move_dir;
			/// <summary>
			/// Multiplier on each frame step for the outward drift along speed.
			/// </summary>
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

		/// <summary>
		/// Three blocks of sixteen slots give 48, which is also the search limit used in E.
		/// </summary>
		private EeL_btl_range_heal_01p6.Block[] m_blocks;

		/// <summary>
		/// Elapsed frames handed from E to CA. CA clears it after reading, so a second CA call with
		/// no E in between draws without aging anything.
		/// </summary>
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
			base.InitMesh(num * 40, new Color(1f, 1f, 1f, 1f) * this.m_p2child_work.root.m_plug.real_color, uvs);
		}

		public override void Init()
		{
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

		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float fx_cur_frame = cur_frame;
			// Emission stops once the current frame passes the plug's end, but live particles
			// still age because m_elapsed_frame is stored below either way.
			bool enable = cur_frame <= this.m_p2child_plug.end;
			if (enable && base.CanEmit())
			{
				// m_emit_frame counts down to the next batch, and each pass of the loop below
				// emits one batch and adds 2. For example, with 0.5 left and 5 elapsed it reaches
				// -4.5, and three batches follow with lateness 4.5, 2.5 and 0.5, ending at 1.5.
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 pos = this.m_p2child_plug.pos;
					Quaternion rot = this.m_p2child_plug.rot;
					// The rotation is built once and shared by every particle spawned in this
					// call.
					rymMatrix3x3 initrot = new rymMatrix3x3();
					initrot.FromQuaternion(ref rot);
					while (this.m_emit_frame <= 0f)
					{
						float rate = fx_cur_frame / this.m_p2child_plug.end;
						int i = 4;
						// late_frame is how far past its due time this batch is. It becomes a negative
						// start frame so late particles are aged to match.
						float late_frame = -this.m_emit_frame;
						while (i > 0)
						{
							float life = 30f + this.m_rand.GetFloatSymmetry(10f);
							// A particle late by more than its own life would already have
							// expired, so it is not spawned, though its random life was still
							// drawn.
							if (late_frame <= life)
							{
								EeL_btl_range_heal_01p6.Ptcl ptcl = null;
								int find_x = this.m_find_x;
								int find_y = this.m_find_y;
								// Scans for a free slot from the saved cursor, wrapping over the
								// blocks. tries caps the scan at the 48 slots of the pool, so a
								// full pool leaves ptcl null and the particle is dropped.
								int tries = 48;
								for (;;)
								{
									EeL_btl_range_heal_01p6.Block block = this.m_blocks[find_y];
									while (find_x < 16)
									{
										if (block.ptcls[find_x].frame == float.MaxValue)
										{
											ptcl = block.ptcls[find_x];
											block.use_count++;
											this.m_active_num++;
											this.m_find_x = find_x + 1;
											this.m_find_y = find_y;
											tries = 0;
											break;
										}
										find_x++;
										tries--;
									}
									find_x = 0;
									if (++find_y >= 3)
									{
										find_y = 0;
									}
									if (tries <= 0)
									{
										break;
									}
								}
								// This overwrites the cursor set on a hit, so the next search
								// starts at slot 0 of the block after the last one visited.
								this.m_find_x = find_x;
								this.m_find_y = find_y;
								bool not_found = ptcl == null;
								if (!not_found)
								{
									ptcl.life = life;
									ptcl.frame = -late_frame;
									ptcl.init_pos = pos;
									ptcl.init_rot = initrot;
									// Starts on a ring of radius 0.25 in the local XY plane at a
									// random angle; speed becomes the unit outward direction from
									// the centre.
									float radian = this.m_rand.GetFloat(6.283185f);
									ptcl.pos.x = rymSinCos.Sin(radian) * 0.25f;
									ptcl.pos.y = rymSinCos.Cos(radian) * 0.25f;
									ptcl.pos.z = 0f;
									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									float scale_x = 0.125f + this.m_rand.GetFloatSymmetry(0.05f);
									float scale_y = 0.25f + this.m_rand.GetFloatSymmetry(0.1f);
									ptcl.scale_x = scale_x;
									ptcl.scale_y = scale_y;
									ptcl.w0 = 0.1f + this.m_rand.GetFloatSymmetry(0.05f);
									// Marks both as unset, so CA only records a position for this
									// particle the first time and draws no quad.
									ptcl.prev_pos.x = float.MaxValue;
									ptcl.move_dir.x = float.MaxValue;
								}
							}
							i--;
						}
						this.m_emit_frame += 2f;
					}
				}
			}
			// Stored even when nothing is emitted, so existing particles keep aging in CA.
			this.m_elapsed_frame = elapsed_frame;
		}

		public override void CA()
		{
			float elapsed_frame = this.m_elapsed_frame;
			this.m_elapsed_frame = 0f;
			Vector3 trans;
			Vector3 origin;
			Quaternion rot;
			Vector3 scale;
			rymMatrix3x3 rot_mtx;
			Vector3 pos;
			Vector3 right;
			Vector3 up;
			bool trs_C = base.GetTRS_C(out trans, out origin, out rot, out scale, out rot_mtx, out pos, out right, out up);
			bool advance = elapsed_frame > 0f;
			Color color = new Color(this.m_p2child_plug.color.r, this.m_p2child_plug.color.g, this.m_p2child_plug.color.b, this.m_p2child_plug.color.a);
			bool update_color = this.m_update_color;
			Vector3 size = new Vector3(1f, 1f, 1f);
			rymFXObject sample = this.m_p2child_work.sample;
			// Write cursor into the shared sample vertex arrays. Each drawn quad takes four
			// entries, and the final value is written back at the end.
			int child_pi = sample.m_child_pi;
			Vector2[] uvs = sample.m_uvs;
			Color[] colors = sample.m_colors;
			EeL_btl_range_heal_01p6.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_range_heal_01p6.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					// The copy of use_count lets the scan stop as soon as every claimed slot of
					// the block has been handled.
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_range_heal_01p6.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							float step;
							float age;
							float t;
							if (advance)
							{
								if (ptcl.frame >= 0f)
								{
									step = elapsed_frame;
									ptcl.frame += step;
								}
								else
								{
									// A late particle's first advance sets its age to its lateness
									// instead of adding the elapsed time, and uses that lateness
									// as its step. For example, -4.5 becomes 4.5.
									age = ptcl.frame;
									step = age * -1f;
									ptcl.frame = step;
								}
								// Past its life the slot is freed and counted off in both
								// counters.
								if (ptcl.frame > ptcl.life)
								{
									ptcl.frame = float.MaxValue;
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
									age = ptcl.frame;
									t = age / ptcl.life;
									// Drift per step is step × w0 along speed; with w0 = 0.1, one
									// frame moves the particle 0.1 units outward.
									step *= ptcl.w0;
									ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
									ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
									ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
								}
							}
							else
							{
								// Without advance, t comes from the stored frame as it is, so a
								// late particle not yet advanced gets a negative t.
								age = ptcl.frame;
								t = age / ptcl.life;
							}
							float ease = t;
							// Quadratic ease-out: t = 0.5 gives ease 0.75, so width is 0.25 of
							// scale_x and height 0.4 of scale_y. At t = 1 width is 0 and height is
							// 0.2.
							ease = -ease * (ease - 2f);
							float width_rate = 1f - ease;
							float height_rate = 1f + -0.8f * ease;
							size.x = ptcl.scale_x * width_rate;
							size.y = ptcl.scale_y * height_rate;
							if (trs_C)
							{
								pos.x = ptcl.pos.x * scale.x;
								pos.y = ptcl.pos.y * scale.y;
								pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							// The rotation and position captured at spawn are used, so particles
							// stay where they were emitted even if the plug moves.
							ptcl.init_rot.GetRotate(out pos, ref pos);
							pos.x = pos.x + ptcl.init_pos.x;
							pos.y = pos.y + ptcl.init_pos.y;
							pos.z = pos.z + ptcl.init_pos.z;
							// Rises 0.1 per frame while a fall of 0.004 × frame × (frame + 1) / 2
							// pulls it back; at frame 30 that is +3 against -1.86.
							pos.y = pos.y + ptcl.frame * 0.1f;
							float fall_age = ptcl.frame;
							float fall = fall_age * 0.5f * (fall_age + 1f);
							pos.y = pos.y + fall * -0.004f;
							// The first pass only records the position; no quad is drawn yet
							// because there is no motion direction.
							if (ptcl.prev_pos.x == float.MaxValue)
							{
								ptcl.prev_pos = pos;
								if (--use_count == 0)
								{
									break;
								}
							}
							else
							{
								up.x = pos.x - ptcl.prev_pos.x;
								up.y = pos.y - ptcl.prev_pos.y;
								up.z = pos.z - ptcl.prev_pos.z;
								// A squared length over 0.0001 means a move of more than 0.01, and
								// only then are the direction and prev_pos refreshed. Otherwise
								// the last direction is reused, and if there is none the particle
								// is not drawn this time.
								float len = up.x * up.x + up.y * up.y + up.z * up.z;
								if (len > 0.0001f)
								{
									len = 1f / Mathf.Sqrt(len);
									up.x = up.x * len;
									up.y = up.y * len;
									up.z = up.z * len;
									ptcl.move_dir = up;
									ptcl.prev_pos = pos;
								}
								else
								{
									if (ptcl.move_dir.x != float.MaxValue)
									{
										up = ptcl.move_dir;
									}
									else
									{
										if (--use_count == 0)
										{
											break;
										}
										continue;
									}
								}
								if (up.x == 0f && up.y == 0f && up.z == 0f)
								{
									right = rymFXObject._cam_right;
								}
								else
								{
									// right is up crossed with the vector toward the camera, so
									// the quad lies along its motion and faces the camera.
									float to_cam_x = rymFXObject._cam_pos.x - pos.x;
									float to_cam_y = rymFXObject._cam_pos.y - pos.y;
									float to_cam_z = rymFXObject._cam_pos.z - pos.z;
									right.x = up.y * to_cam_z - to_cam_y * up.z;
									right.y = up.z * to_cam_x - to_cam_z * up.x;
									right.z = up.x * to_cam_y - to_cam_x * up.y;
									right.Normalize();
								}
								// Vertices are written relative to origin from GetTRS_C. Width and
								// height take scale.x and scale.y whether or not trs_C is set.
								pos.x = pos.x - origin.x;
								pos.y = pos.y - origin.y;
								pos.z = pos.z - origin.z;
								float width = size.x * scale.x;
								float height = size.y * scale.y;
								right.x = right.x * width;
								right.y = right.y * width;
								right.z = right.z * width;
								up.x = up.x * height;
								up.y = up.y * height;
								up.z = up.z * height;
								base.SetVtxPos_C(child_pi, ref pos, ref right, ref up, ref uvs, ref colors);
								rymFXParticle2Base.SetVtxColor(colors, child_pi, ref color);
								child_pi += 4;
								if (--use_count == 0)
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
