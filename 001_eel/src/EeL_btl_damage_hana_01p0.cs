/*
 * Emits one spinning billboard particle at most once every 120 frames while the plug is enabled,
 * and moves two child objects with it. Update refreshes the samples, runs Emit, and then copies
 * m_verts into the mesh. Emit always ends by calling Process, which ages each particle, moves it,
 * spins it, writes its quad and child transforms, and frees it after 20 frames. Draw renders the
 * base mesh and then the samples.
 */
using System;
using UnityEngine;
using rhyme;
namespace eel
{
	internal class EeL_btl_damage_hana_01p0 : rymFXParticle2Base
	{
		private class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public Vector3 speed;
			public float frame = float.MaxValue;
			/// <summary>
			/// Two child objects follow each particle and are freed together with it in Process.
			/// </summary>
			public rymFXObjectBase[] child_objects = new rymFXObjectBase[2];
			public Ptcl()
			{
			}
		}
		private class Block
		{
			public int use_count;
			/// <summary>
			/// First vertex index of this block; a particle's quad starts at idx_top + j × 4, and
			/// blocks are spaced 64 = 16 × 4 vertices apart.
			/// </summary>
			public int idx_top;
			public EeL_btl_damage_hana_01p0.Ptcl[] ptcls = new EeL_btl_damage_hana_01p0.Ptcl[16];
			public Block(int idx)
			{
				this.idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					this.ptcls[i] = new EeL_btl_damage_hana_01p0.Ptcl();
				}
			}
		}
		private EeL_btl_damage_hana_01p0.Block[] m_blocks = new EeL_btl_damage_hana_01p0.Block[1];
		public EeL_btl_damage_hana_01p0(object[] child_objects) : base(0)
		{
			base.P2ChildObject_Script_InitChildSamples(child_objects);
			base.P2ChildObject_Script_InitChildSamples(this);
		}
		public override void Init()
		{
			this.m_max_ptcl_num = 1u;
			Vector2[] uvs = new Vector2[]
			{
				new Vector2(0f, 0f),
				new Vector2(1f, 0f),
				new Vector2(0f, 1f),
				new Vector2(1f, 1f)
			};
			base.InitMesh(16, new Color(1f, 0.502935f, 0.753425f, 1f) * this.m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				this.m_blocks[i] = new EeL_btl_damage_hana_01p0.Block(i * 64);
			}
			base.InitSamples();
		}
		public override void Update(Camera camera, float elapsed_frame)
		{
			base.UpdateSamples();
			this.Emit(elapsed_frame, this.m_fx.GetCurFrame(), true);
			this.m_mesh.vertices = this.m_verts;
		}
		private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			// The frame is counted from the plug start.
			float frame = cur_frame - this.m_plug.start;
			bool enable = this.m_plug.IsEnable(cur_frame);
			if (enable && base.CanEmit())
			{
				this.m_emit_frame -= elapsed_frame;
				if (this.m_emit_frame <= 0f)
				{
					Vector3 position = this.m_plug.transform.position;
					while (this.m_emit_frame <= 0f)
					{
						float cur = frame;
						float rate = cur / this.m_plug.frame_num;
						float over_frame = -this.m_emit_frame;
						// A particle more than 20 frames late would already be past its life, so
						// it is not created.
						if (over_frame <= 20f)
						{
							EeL_btl_damage_hana_01p0.Ptcl ptcl = null;
							int find_x = this.m_find_x;
							int find_y = this.m_find_y;
							// There is a single block, so 16 covers every slot.
							int search_num = 16;
							while (search_num > 0)
							{
								EeL_btl_damage_hana_01p0.Block block = this.m_blocks[find_y];
								while (find_x < 16)
								{
									if (block.ptcls[find_x].frame == float.MaxValue)
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										this.m_active_num++;
										this.m_find_x = find_x + 1;
										this.m_find_y = find_y;
										search_num = 0;
										break;
									}
									find_x++;
									search_num--;
								}
								find_x = 0;
								if (++find_y >= 1)
								{
									find_y = 0;
								}
							}
							this.m_find_x = find_x;
							this.m_find_y = find_y;
							if (ptcl != null)
							{
								ptcl.frame = -over_frame;
								ptcl.init_pos = position;
								float sin_a;
								float cos_a;
								rymSinCos.Get(this.m_rand.GetFloat(6.28318548f), out sin_a, out cos_a);
								float theta = this.m_rand.GetFloatSymmetry();
								if (theta >= 0f)
								{
									theta = rymUtil.FastSqrt(theta) * 1.57079637f;
								}
								else
								{
									theta = 3.14159274f - rymUtil.FastSqrt(-theta) * 1.57079637f;
								}
								float sin_t;
								float cos_t;
								rymSinCos.Get(theta, out sin_t, out cos_t);
								// The start point lies on a sphere of radius 2, and speed is its
								// unit direction.
								ptcl.pos.x = 2f * sin_a * sin_t;
								ptcl.pos.y = 2f * cos_a * sin_t;
								ptcl.pos.z = 2f * cos_t;
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
							}
						}
						// The next emission comes 120 frames later, and the loop fires any that
						// were missed.
						this.m_emit_frame += 120f;
					}
				}
			}
			this.Process(elapsed_frame);
		}
		private void Process(float elapsed_frame)
		{
			Vector3 trans;
			Vector3 scale;
			Quaternion rot;
			Vector3 right;
			rymMatrix3x3 rot_mtx;
			Vector3 front;
			Vector3 up;
			Quaternion spin_rot;
			bool treated_as_RoundScaleType = base.GetTRS(out trans, out rot, out scale, out rot_mtx, out right, out front, out up);
			bool is_updating = elapsed_frame > 0f;
			rymFXParticle2Base.P2ChildObject_Script_ChildProcInfo child_info = new rymFXParticle2Base.P2ChildObject_Script_ChildProcInfo(elapsed_frame, this.m_child_samples);
			// Children get the same 20-frame life, scaled by the plug scale.
			child_info.life = 20f;
			child_info.scale.x = 1f * scale.x;
			child_info.scale.y = 1f * scale.y;
			child_info.scale.z = 1f * scale.z;
			rymFXParticle2Base.P2ChildObject_Script_Proc(this.m_child_objs, elapsed_frame);
			Color color = new Color(this.m_plug.real_color.r, this.m_plug.real_color.g * 0.502935f, this.m_plug.real_color.b * 0.753425f, this.m_plug.real_color.a);
			// Vertex colours are rewritten only when the plug or this object flags a colour
			// change.
			bool update_color = this.m_plug.update_color || this.m_update_color;
			child_info.color = color;
			spin_rot = default(Quaternion);
			Vector3 size = new Vector3(0.75f, 0.75f, 1f);
			size.x = size.x * scale.x;
			size.y = size.y * scale.y;
			size.z = size.z * scale.z;
			Vector3 vtx_pos;
			vtx_pos = default(Vector3);
			Vector3 rel_pos;
			rel_pos = default(Vector3);
			Vector3 rotated;
			rotated = default(Vector3);
			Vector2[] m_uvs = this.m_uvs;
			Color[] m_colors = this.m_colors;
			EeL_btl_damage_hana_01p0.Block[] blocks = this.m_blocks;
			for (int i = 0; i < blocks.Length; i++)
			{
				EeL_btl_damage_hana_01p0.Block block = blocks[i];
				if (block == null)
				{
					break;
				}
				if (block.use_count > 0)
				{
					int remaining = block.use_count;
					for (int j = 15; j >= 0; j--)
					{
						EeL_btl_damage_hana_01p0.Ptcl ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int vtx_idx = block.idx_top + (j << 2);
							float t;
							float step;
							float frame;
							bool alive;
							if (is_updating)
							{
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
								if (ptcl.frame > 20f)
								{
									// An overrun is clipped so the last move stops exactly at
									// frame 20; the particle is then marked dead with t = 1.
									step -= ptcl.frame - 20f;
									ptcl.frame = 20f;
									alive = false;
									frame = 20f;
									t = 1f;
								}
								else
								{
									alive = true;
									frame = ptcl.frame;
									t = frame * 0.05f;
								}
								// The step is negative, so the particle moves inward along its
								// start direction: 20 frames × 0.2 = 4 units takes it from radius
								// 2 through the centre to the opposite point.
								step = -0.2f * step;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
							}
							else
							{
								alive = true;
								frame = ptcl.frame;
								t = frame * 0.05f;
							}
							float rot_z;
							float rot_t = t;
							// 18.849556 = 6π, so the billboard turns three full times in the plane
							// over its life.
							rot_z = 18.849556f * rot_t;
							rymUtil.QuaternionZXY(out rot, rot_z, 0f, 0f);
							if (treated_as_RoundScaleType)
							{
								vtx_pos.x = ptcl.pos.x * scale.x;
								vtx_pos.y = ptcl.pos.y * scale.y;
								vtx_pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								vtx_pos = ptcl.pos;
							}
							rot_mtx.GetRotate(out vtx_pos, ref vtx_pos);
							vtx_pos.x = vtx_pos.x + trans.x;
							vtx_pos.y = vtx_pos.y + trans.y;
							vtx_pos.z = vtx_pos.z + trans.z;
							float life_frame = ptcl.frame;
							// As a quaternion with z = sin(a) and w = cos(a), this turns 2a about
							// the z axis: 0.05236 rad per frame, or 60° after 20 frames. The
							// particle's offset from its emit point is turned by this amount.
							float spin_angle = 0.02618f * life_frame;
							float spin_sin = rymSinCos.Sin(spin_angle);
							spin_rot.x = 0f;
							spin_rot.y = 0f;
							spin_rot.z = spin_sin;
							spin_rot.w = rymSinCos.Cos(spin_angle);
							rel_pos.x = vtx_pos.x - ptcl.init_pos.x;
							rel_pos.y = vtx_pos.y - ptcl.init_pos.y;
							rel_pos.z = vtx_pos.z - ptcl.init_pos.z;
							rymUtil.QuaternionRotate(out rotated, ref rel_pos, ref spin_rot);
							vtx_pos.x = vtx_pos.x + rotated.x - rel_pos.x;
							vtx_pos.y = vtx_pos.y + rotated.y - rel_pos.y;
							vtx_pos.z = vtx_pos.z + rotated.z - rel_pos.z;
							base.Rot2VecBB(out right, out up, ref rot);
							// Children take the world position before trans is removed to make the
							// vertex position local.
							child_info.pos = vtx_pos;
							vtx_pos.x = vtx_pos.x - trans.x;
							vtx_pos.y = vtx_pos.y - trans.y;
							vtx_pos.z = vtx_pos.z - trans.z;
							right.x = right.x * size.x;
							right.y = right.y * size.x;
							right.z = right.z * size.x;
							up.x = up.x * size.y;
							up.y = up.y * size.y;
							up.z = up.z * size.y;
							// A dead particle gets no new quad, but its children still receive the
							// final t = 1 update below before they are freed.
							if (alive)
							{
								base.SetVtxPos(vtx_idx, ref vtx_pos, ref right, ref up);
								if (update_color)
								{
									rymFXParticle2Base.SetVtxColor(m_colors, vtx_idx, ref color);
								}
							}
							child_info.rot = rot;
							rymFXParticle2Base.P2ChildObject_Script_Proc(ref child_info, ptcl.child_objects, t);
							if (!alive)
							{
								// Clears the quad, frees the children, and returns the slot to the
								// pool.
								base.ClearVtx(vtx_idx);
								base.FreeChild(ptcl.child_objects);
								ptcl.frame = float.MaxValue;
								block.use_count--;
								this.m_active_num--;
							}
							if (--remaining == 0)
							{
								break;
							}
						}
					}
				}
			}
		}
		public override void Draw(Camera camera)
		{
			base.Draw(camera);
			base.DrawSamples();
		}
	}
}
