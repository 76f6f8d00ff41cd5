/*
 * Shows one camera-facing quad at the effect's transform that swells and settles over its first 12
 * frames, wobbles slightly and disappears after 60 frames. _Update spends the m_emit_frame
 * countdown in 10-frame steps and spawns into the single 16-slot block only while m_emit_count is
 * below 1. _UpdatePtcls ages, sizes and places the particle and writes its vertices and colour,
 * and Update copies only the vertices into the mesh because the UVs set in Init never change.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	class EeL_gacha_omen_01p8 : rymFXParticle2Base
	{
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// float.MaxValue marks a free slot; a negative value is an age still owed from the
			/// spawning tick.
			/// </summary>
			public float frame = float.MaxValue;
		};

		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;

				for (int i = 0; i < 16; ++i)
				{
					ptcls[i] = new Ptcl();
				}
			}
		};

		/// <summary>
		/// A single block of 16 slots with vertex base 0.
		/// </summary>
		Block[] m_blocks = { null };

		public EeL_gacha_omen_01p8() : base(8)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 6;

			// Fixed UVs covering u 0 to 0.35 and the full v range; nothing rewrites them.
			Vector2[] uvs = { new Vector2(0.0f, 0.0f), new Vector2(0.35f, 0.0f), new Vector2(0.0f, 1.0f), new Vector2(0.35f, 1.0f), };
			SetTwoColors(new Color(1.0f, 0.0f, 0.0f, 0.0f), 1.0f, 1.0f);
			InitMesh(16, new Color(1.0f, 1.0f, 0.0f, 1.0f) * m_plug.real_color, uvs);

			for (int i = 0; i < 1; ++i)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			_Update(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
		}

		private void _Update(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;

			bool is_enable = m_plug.IsEnable(cur_frame);

			if (is_enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0.0f)
				{
					Vector3 init_pos = m_plug.transform.position;

					while (m_emit_frame <= 0.0f)
					{
						float cur_frame_ = frame;
						float local_frame = cur_frame_ / m_plug.frame_num;

						// パーティクル生成
						float particle_frame = -m_emit_frame;
						// The overdue time must lie within the 60-frame life, and m_emit_count
						// below 1; after the first spawn the countdown keeps stepping without
						// spawning.
						if (particle_frame <= 60 && m_emit_count < 1)
						{
							m_emit_count++;
							Ptcl ptcl = null;
							int stx = m_find_x;
							int sty = m_find_y;
							for (int n = 1 * 16; n > 0; )
							{
								Block block = m_blocks[sty];
								for (; stx < 16; ++stx, --n)
								{
									if (block.ptcls[stx].frame == float.MaxValue)
									{
										ptcl = block.ptcls[stx];
										block.use_count++;
										m_active_num++;
										m_find_x = stx + 1;
										m_find_y = sty;
										n = 0;
										break;
									}
								}
								stx = 0;
								if (++sty >= 1) sty = 0;
							}
							m_find_x = stx;
							m_find_y = sty;
							if (ptcl != null)
							{
								ptcl.frame = -particle_frame;
								ptcl.init_pos = init_pos;
								// Local offset is zero, so the quad sits at the effect's
								// translation plus the wobble.
								ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
							}
						}
						// ここまでパーティクル生成
						m_emit_frame += 10;
					}
				}
			}

			// 更新
			_UpdatePtcls(elapsed_frame);
		}

		private void _UpdatePtcls(float elapsed_frame)
		{
			Vector3 tr, scl, pos, billboard_right, dir;
			Quaternion rot;
			rymMatrix3x3 mat;
			bool tv = GetTRS(out tr, out rot, out scl, out mat, out pos, out billboard_right, out dir);

			bool update = (elapsed_frame > 0.0f) ? true : false;

			// Blue is forced to zero; colours are written only when the plug or this effect flags
			// a colour change.
			Color color = new Color(m_plug.real_color.r, m_plug.real_color.g, 0.0f, m_plug.real_color.a);
			bool update_color = m_plug.update_color | m_update_color;

			Vector3 cam_right, cam_up;
			// Camera rotation combined with a fixed rotation about its local z axis gives tilted
			// right and up axes shared by the quad.
			Quaternion rot2 = _cam_rot * new Quaternion(0.0f, 0.0f, -0.130526f, 0.991445f);
			Rot2Vec(out cam_right, out cam_up, ref rot2);

			Vector3 vtx = new Vector3(1.0f, 1.0f, 1.0f);
			Vector2[] uv = m_uvs;
			Color[] col_table = m_colors;

			Ptcl ptcl;
			foreach (Block block in m_blocks)
			{
				if (block == null) break;
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					for (int j = 15; j >= 0; --j)
					{
						ptcl = block.ptcls[j];
						if (ptcl.frame != float.MaxValue)
						{
							int vtx_base_idx = block.idx_top + (j << 2);
							float frame, elapsed;
							if (update)
							{
								if (ptcl.frame >= 0.0f)
								{
									elapsed = elapsed_frame;
									ptcl.frame += elapsed;
								}
								else
								{
									elapsed = -ptcl.frame;
									ptcl.frame = elapsed;
								}

								// Life is a fixed 60 frames.
								if (ptcl.frame > 60.0f)
								{
									base.ClearVtx(vtx_base_idx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									if (--use_count == 0) break;
									continue;
								}
								frame = ptcl.frame;
							}
							else
							{
								frame = ptcl.frame;
							}

							billboard_right = cam_right;
							dir = cam_up;

							// wf = age / 60. Scale grows from 1 to 4 while wf < 0.05 (first 3
							// frames), falls back to 1 by wf = 0.2 (frame 12), then stays 1; e.g.
							// frame 1.5 gives wf 0.025, xx 0.5, scale 2.5.
							var wf = frame * (1.0f / 60.0f);

							float wscale, hscale;
							var xx = wf;
							if (xx < 0.05f)
							{
								xx *= 20.0f;
								wscale = 1.0f + 3.0f * xx;
								hscale = 1.0f + 3.0f * xx;
							}
							else if (xx < 0.20f)
							{
								xx = (xx - 0.05f) * (1.0f / 0.15f);
								wscale = 4.0f - 3.0f * xx;
								hscale = 4.0f - 3.0f * xx;
							}
							else
							{
								xx = (xx - 0.20f) * (1.0f / 0.80f);
								wscale = 1.0f;
								hscale = 1.0f;
							}
							// Base size is 0.175 wide by 0.5 high.
							vtx.x = 0.175f * wscale;
							vtx.y = 0.50f * hscale;

							if (tv)
							{
								pos.x = ptcl.pos.x * scl.x;
								pos.y = ptcl.pos.y * scl.y;
								pos.z = ptcl.pos.z * scl.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							// Rotating the zero offset by mat and adding tr puts the quad at the
							// effect's origin.
							mat.GetRotate(out pos, ref pos);
							pos.x += tr.x;
							pos.y += tr.y;
							pos.z += tr.z;

							var frame2 = ptcl.frame;
							// Wobble of 0.02 times sin(frame * pi/2) on all three axes repeats
							// every 4 frames.
							var yy = (rymSinCos.Sin((frame2) * (Mathf.PI * 0.5f)));
							pos.x += yy * 0.02f;
							pos.y += yy * 0.02f;
							pos.z += yy * 0.02f;

							pos.x -= tr.x;
							pos.y -= tr.y;
							pos.z -= tr.z;

							var w = vtx.x * scl.x;
							var h = vtx.y * scl.y;
							// The centre is moved along the tilted up axis by the height h before
							// dir is scaled by h.
							var vtx_x = h;
							pos.x += dir.x * vtx_x;
							pos.y += dir.y * vtx_x;
							pos.z += dir.z * vtx_x;
							billboard_right.x *= w;
							billboard_right.y *= w;
							billboard_right.z *= w;
							dir.x *= h;
							dir.y *= h;
							dir.z *= h;
							SetVtxPos(vtx_base_idx, ref pos, ref billboard_right, ref dir);
							if (update_color) SetVtxColor(col_table, vtx_base_idx, ref color);
							if (--use_count == 0) break;
						}
					}
				}
			}
		}
	};

} // namespace eel
