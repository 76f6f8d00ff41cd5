/*
 * Drives a pool of 16 particle quads that face the camera. Update calls Update_normal, which
 * spawns a particle every 8 frames into a free slot while the plug is enabled. Update_base then
 * ages each live particle, frees it after 15 frames and writes its quad's position, UVs and color
 * into the shared vertex arrays. Update copies vertices and UVs to the mesh afterwards. A slot is
 * free when its frame holds NOT_EMIT, and a negative frame marks a particle born part-way through
 * the last step. Each particle keeps the emitter's position and rotation from its spawn, and its
 * own random orientation.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	class EeL_item_seikou_03p2 : rymFXParticle2Base
	{
		static class ParticleDef { public const float NOT_EMIT = float.MaxValue; } // free-slot mark
		public EeL_item_seikou_03p2() : base(3) { }

		public override void Init()
		{
			m_max_ptcl_num = 1;
			Vector2[] uvs = new Vector2[4] {
				new Vector2(0f, 0f),
				new Vector2(0f, 0f),
				new Vector2(0f, 0f),
				new Vector2(0f, 0f),
			};

			// One quad per slot, 16 in all, tinted by the plug color; the four zero UVs are
			// replaced per particle in Update_base.
			InitMesh(BLOCK_NUM * BLOCK_PTCL_NUM, Color.white * m_plug.real_color, uvs);

			// A block's idx_top is its first vertex; each slot uses four vertices, so block ii
			// starts at ii * 16 * 4.
			for (int ii = 0; ii < BLOCK_NUM; ii++)
				m_blocks[ii] = new Block(ii * BLOCK_PTCL_NUM * 4);
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			Update_normal(elapsed_frame, m_fx.GetCurFrame(), true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void Update_normal(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float elapsed = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable(cur_frame);

			if (enable && CanEmit())
			{
				// m_emit_frame counts down by the frames that passed, and each pass of the loop
				// below spawns one particle and moves the next spawn 8 frames later. Example: with
				// m_emit_frame 0 and elapsed_frame 10, it becomes -10, spawns at offsets 10 and 2,
				// then stops at 6.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
					Vector3 center_pos = m_plug.transform.position;
					var rot = m_plug.transform.rotation;
					rymMatrix3x3 mat33 = new rymMatrix3x3();
					mat33.FromQuaternion(ref rot);

					for (; m_emit_frame <= 0f; m_emit_frame += 8f)
					{
						float chance = elapsed / (float)m_plug.frame_num;
						float frame_offs = -m_emit_frame;
						// A spawn older than the 15-frame lifetime would already be dead, so it is
						// skipped while the countdown still advances.
						if (frame_offs <= 15f)
						{
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// Scans at most one full lap of all slots from the saved cursor,
							// wrapping across blocks, for a slot whose frame is NOT_EMIT; if none
							// is free, ptcl stays null and this spawn is dropped.
							for (int count = BLOCK_NUM * BLOCK_PTCL_NUM; count > 0; )
							{
								var block = m_blocks[find_y];
								for (; find_x < BLOCK_PTCL_NUM; find_x++, count--)
								{
									if (block.ptcls[find_x].frame == ParticleDef.NOT_EMIT)
									{
										ptcl = block.ptcls[find_x];
										block.use_count++;
										++m_active_num;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										count = 0;
										break;
									}
								}
								find_x = 0;
								if (++find_y >= BLOCK_NUM)
									find_y = 0;
							}

							m_find_x = find_x;
							m_find_y = find_y;
							if (ptcl == null)
								continue;

							// A negative frame records how many frames ago the particle should
							// have been born; Update_base turns it into that positive age on its
							// first step instead of adding elapsed_frame.
							ptcl.frame = -frame_offs;
							ptcl.init_pos = center_pos;
							ptcl.init_rot = mat33;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;

							// A random roll near π/2 (spread π/4) and a random pitch and yaw
							// within 2π give each particle a fixed quad orientation, which
							// Rot2VecBB turns into edge vectors.
							var roll = Mathf.PI / 2f + m_rand.GetFloatSymmetry(Mathf.PI / 4f);
							var pitch = m_rand.GetFloatSymmetry(2f * Mathf.PI);
							var yaw = m_rand.GetFloatSymmetry(2f * Mathf.PI);
							rymUtil.QuaternionZXY(out ptcl.rot, yaw, roll, pitch);

							// Bits 16 and 17 of this random value choose horizontal and vertical
							// UV mirroring in Update_base.
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				}
			}

			Update_base(elapsed_frame);
		}

		void Update_base(float elapsed_frame)
		{
			Vector3 cam_pos;
			Vector3 cam_u;
			Vector3 cam_r;
			Quaternion cam_rot;
			rymMatrix3x3 cam_mat33;
			Vector3 root_pos;
			Vector3 root_u;
			Vector3 root_r;
			bool scaling = GetTRS(out cam_pos, out cam_rot, out root_r, out cam_mat33, out root_pos, out root_u, out cam_u);

			// With no elapsed time, particles are drawn without aging or expiring.
			bool update = elapsed_frame > 0f;

			Vector2 uv_topl = new Vector2(0f, 0f);
			Vector2 uv_right = new Vector2(1f, 1f);
			Vector2 uv_l = new Vector2();
			Vector2 uv_r = new Vector2();

			Color mpl_color = m_plug.real_color;
			Color color = new Color();
			m_update_color = true;
			color.a = mpl_color.a;

			Quaternion part_rot = new Quaternion();
			Vector3 part_scale = new Vector3(1f, 1f, 1f);

			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			foreach (var block in m_blocks)
			{
				if (block == null)
					break;

				if (block.use_count <= 0)
					continue;

				int use_count = block.use_count;

				// Walks slots from last to first; the local use_count ends the walk once every
				// live particle in the block is handled.
				for (int ii = BLOCK_PTCL_NUM - 1; ii >= 0; ii--)
				{
					var ptcl = block.ptcls[ii];
					if (ptcl.frame == ParticleDef.NOT_EMIT)
						continue;

					int vi = block.idx_top + (ii << 2);
					float frame, t;
					if (update)
					{
						if (ptcl.frame >= 0f)
						{
							frame = elapsed_frame;
							ptcl.frame += frame;
						}
						else
						{
							frame = -ptcl.frame;
							ptcl.frame = frame;
						}

						// Past 15 frames, the slot's quad is cleared and the slot goes back to the
						// pool.
						if (ptcl.frame > 15f)
						{
							ClearVtx(vi);

							ptcl.frame = ParticleDef.NOT_EMIT;
							block.use_count--;
							--m_active_num;
							if (--use_count == 0)
								break;

							continue;
						}

						t = ptcl.frame;
						frame = t / 15f;
					}
					else
					{
						t = ptcl.frame;
						frame = t / 15f;
					}

					part_rot = ptcl.rot;

					float scale;
					{
						float tt = frame;
						// The quad grows linearly from 0.1 to 1 of its 600-unit size: at t = 0.5
						// the scale is 0.55, so 330 units.
						scale = (0.1f + 0.9f * tt);
					}

					part_scale.x = 600f * scale;
					part_scale.y = 600f * scale;

					float r, g, b;
					do
					{
						float ff = frame;
						// Three linear color segments over normalized life, [0,0.2), [0.2,0.5) and
						// [0.5,1]; the end of each segment matches the start of the next. Example:
						// at t = 0.1, ff = 0.5, so g = 1 - 0.246575 * 0.5 ≈ 0.877 and b = 0.5; the
						// result scales the plug color.
						if (ff < 0.2f)
						{
							ff *= 5f;
							r = 1f + (1f - 1f) * ff;
							g = 1f + (0.753425f - 1f) * ff;
							b = 1f + (0f - 1f) * ff;
						}
						else if (ff < 0.5f)
						{
							ff = (ff - 0.2f) * (1f / 0.3f);
							r = 1f + (0.502935f - 1f) * ff;
							g = 0.753425f + (0f - 0.753425f) * ff;
							b = 0f + (0f - 0f) * ff;
						}
						else
						{
							ff = (ff - 0.5f) * (1f / 0.5f);
							r = 0.502935f + (0f - 0.502935f) * ff;
							g = 0f + (0f - 0f) * ff;
							b = 0f + (0f - 0f) * ff;
						}
					}
					while (false);

					color.r = mpl_color.r * r;
					color.g = mpl_color.g * g;
					color.b = mpl_color.b * b;

					if ((ptcl.unique & 0x00010000) == 0)
					{
						uv_l.x = uv_right.x;
						uv_r.x = uv_topl.x;
					}
					else
					{
						uv_l.x = uv_topl.x;
						uv_r.x = uv_right.x;
					}

					if ((ptcl.unique & 0x00020000) == 0)
					{
						uv_l.y = uv_right.y;
						uv_r.y = uv_topl.y;
					}
					else
					{
						uv_l.y = uv_topl.y;
						uv_r.y = uv_right.y;
					}

					Vector3 pos;
					if (scaling)
					{
						pos.x = ptcl.pos.x * root_r.x;
						pos.y = ptcl.pos.y * root_r.y;
						pos.z = ptcl.pos.z * root_r.z;
					}
					else
						pos = ptcl.pos;

					// The local offset is rotated by the emitter rotation saved at spawn and
					// placed at the saved emitter position, so particles ignore later emitter
					// motion; it is then made relative to the camera.
					ptcl.init_rot.GetRotate(out pos, ref pos);
					pos.x += ptcl.init_pos.x;
					pos.y += ptcl.init_pos.y;
					pos.z += ptcl.init_pos.z;

					Vector3 vec_r, vec_u;
					Rot2VecBB(out vec_r, out vec_u, ref part_rot);

					pos.x -= cam_pos.x;
					pos.y -= cam_pos.y;
					pos.z -= cam_pos.z;

					{
						float r_sc = part_scale.x * root_r.x;
						float u_sc = part_scale.y * root_r.y;
						vec_r.x *= r_sc;
						vec_r.y *= r_sc;
						vec_r.z *= r_sc;

						vec_u.x *= u_sc;
						vec_u.y *= u_sc;
						vec_u.z *= u_sc;
					}

					SetVtxPos(vi, ref pos, ref vec_r, ref vec_u);
					SetVtxUV(uvs, vi, ref uv_l, ref uv_r);
					SetVtxColor(colors, vi, ref color);

					if (--use_count == 0)
						break;
				}
			}
		}

		Block[] m_blocks = new Block[BLOCK_NUM];
		const int BLOCK_NUM = 1;
		const int BLOCK_PTCL_NUM = 16;

		class Ptcl
		{
			public float frame = ParticleDef.NOT_EMIT;
			public Vector3 pos;
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;
			public Quaternion rot;
			public uint unique;
		}

		class Block
		{
			public Block(int idx)
			{
				idx_top = idx;

				for (int ii = 0; ii < BLOCK_PTCL_NUM; ii++)
					ptcls[ii] = new Ptcl();
			}

			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[BLOCK_PTCL_NUM];
		}
	}
}
