/*
 * Shows a single camera-facing flash above the emitter that grows from 1 to 5 units over 15
 * frames. It fades from white through yellow-orange and dark red to black. EmitParticles counts
 * m_emit_frame down and fires at most once per 100 frames into a 16-slot Block, where a slot is
 * free while its frame is float.MaxValue. UpdateParticles then ages the particle, derives its size
 * and color from normalized age, and writes its quad. The billboard axes come from the camera
 * rotation once per update, so every particle shares the same orientation, and two random bits
 * decide whether the texture is mirrored on each axis.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_hit_atkup_01p3 : rymFXParticle2Base {

		private Block[] m_blocks = new Block[1];

		public EeL_btl_hit_atkup_01p3()
			: base(3)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 1;

			Vector2[] uvs = new Vector2[4] {
				new Vector2(),
				new Vector2(),
				new Vector2(),
				new Vector2()
			};

			InitMesh(16 * 1, Color.white * m_plug.real_color, uvs);
			for (int i = 0; i < 1; i++)
			{
				m_blocks[i] = new Block(i * (16 * 4));
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			EmitParticles(
				elapsed_frame,
				m_fx.GetCurFrame(),
				true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void EmitParticles(
			float elapsed_frame,
			float cur_frame,
			bool enable_skip
		)
		{
			// ptcl
			{
				float diff_frame = cur_frame - m_plug.start;
				bool emit = m_plug.IsEnable(cur_frame);
				if (emit && CanEmit())
				{
					m_emit_frame -= elapsed_frame;
					if (m_emit_frame <= 0.0f)
					{
						Vector3 pos = m_plug.transform.position;

						// After firing, the countdown is pushed 100 frames ahead, longer than the
						// 15-frame life, so each flash has expired before the next one is due.
						for (; m_emit_frame <= 0.0f; m_emit_frame += 100)
						{
							var diff = diff_frame;
							{
								float v = diff / m_plug.frame_num;
							}
							var ef = -m_emit_frame;

							// An emission more than 15 frames late would already be past its life,
							// so it is skipped.
							if (ef <= 15)
							{
								// １フレームに複数追加されている事がある；フレームレートの為など
								{
									// Scan up to 16 slots from the saved cursor for one whose
									// frame is float.MaxValue; with none free, this emission is
									// dropped.
									Ptcl out_p = null;
									int i = m_find_x;
									int b = m_find_y;
									for (int c = 16; c > 0; )
									{
										Block out_b = m_blocks[b];
										for (; i < 16; i++, c--)
										{
											if (out_b.ptcls[i].frame == float.MaxValue)
											{
												out_p = out_b.ptcls[i];
												out_b.use_count++;
												m_active_num++;
												m_find_x = i + 1;
												m_find_y = b;
												c = 0;
												break;
											}
										}
										i = 0;
										if (++b >= 1)
										{
											b = 0;
										}
									}
									m_find_x = i;
									m_find_y = b;
									if (out_p == null)
									{
										continue;
									}

									out_p.frame = -ef;
									out_p.init_pos = pos;
									{
										// With theta fixed at 0 the offset is (0, 0.75, 0), so the
										// flash sits 0.75 above the emitter in its local frame
										// before rotation by ast.
										float theta = 0;
										out_p.pos.x = rymSinCos.Sin(theta) * 0.75f;
										out_p.pos.y = rymSinCos.Cos(theta) * 0.75f;
										out_p.pos.z = 0;
									}

									// Random bits 16 and 17 are read in update to choose the
									// texture flips.
									out_p.unique = m_rand.GetUIntMax();
								}
							}
						}
					}
				}
			}
			UpdateParticles(elapsed_frame);
		}

		private void UpdateParticles(
			float elapsed_frame
		)
		{
			Vector3 parent_pos, parent_lossy_scale, mpos, right, up;
			Quaternion parent_rot;
			rymMatrix3x3 ast;
			bool is_scaled = GetTRS(
				out parent_pos,
				out parent_rot,
				out parent_lossy_scale,
				out ast,
				out mpos,
				out right,
				out up);

			bool update_frame = (elapsed_frame > 0);

			var scale = new Vector3(1, 1, 1);
			Vector2 vv_left = new Vector2(0, 0);
			Vector2 vv_right = new Vector2(1, 1);
			Vector2 uv_left = new Vector2();
			Vector2 uv_right = new Vector2();

			Color real_color = m_plug.real_color;
			Color col = new Color();
			m_update_color = true;
			col.a = real_color.a;

			Vector3 rt_bb2_right, rt_bb2_up;
			{
				// Multiplying by the identity quaternion leaves the camera rotation, whose right
				// and up axes are shared by all particles in this pass.
				Quaternion rt_bb2 = rymFXObject._cam_rot * new Quaternion(0, 0, 0, 1);
				Rot2Vec(out rt_bb2_right, out rt_bb2_up, ref rt_bb2);
			}

			// uv
			Vector2[] verts_uv = m_uvs;
			// col
			Color[] verts_col = m_colors;
			foreach (var block in m_blocks)
			{
				if (block == null)
				{
					break;
				}
				var use_count = block.use_count;
				if (use_count <= 0)
				{
					continue;
				}
				for (int j = 15; j >= 0; j--)
				{
					var p = block.ptcls[j];
					if (p.frame == float.MaxValue)
					{
						continue;
					}
					var vi = block.idx_top + (j * 4);
					float t;
					if (update_frame)
					{
						float elapsed_frame2;
						if (p.frame >= 0)
						{
							elapsed_frame2 = elapsed_frame;
							p.frame += elapsed_frame;
						}
						else
						{
							// A negative frame is the lateness of a just-emitted particle, and it
							// becomes the particle's age directly.
							elapsed_frame2 = -p.frame;
							p.frame = elapsed_frame2;
						}
						// Past 15 frames the slot is freed and its quad cleared.
						if (p.frame > 15)
						{
							ClearVtx(vi);
							p.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if (--use_count == 0)
							{
								break;
							}
							continue;
						}

						var frame = p.frame;
						// 0.066667 is about 1/15, so t runs from 0 to 1 over the life.
						t = frame * 0.066667f;
					}
					else
					{
						var frame = p.frame;
						t = frame * 0.066667f;
					}
					// billboard
					var rt_bb_right = rt_bb2_right;
					var rt_bb_up = rt_bb2_up;
					Vector2 abc = new Vector2();
					// Size grows linearly: 5 * (0.2 + 0.8t) is 1 at t = 0, 3 at t = 0.5 and 5 at t
					// = 1, before the parent scale.
					abc.x = 0.2f + 0.8f * t;
					abc.y = 0.2f + 0.8f * t;
					const float FAR_SCALE = 5;
					scale.x = FAR_SCALE * abc.x;
					scale.y = FAR_SCALE * abc.y;

					// start => red
					{
						float r, g, b;
						float lt = t;
						// Segments split at 0.2 and 0.5: white to (1, 0.753, 0), then to dark red
						// (0.503, 0, 0), then to black. At t = 0.35, lt is 0.5 and the color is
						// about (0.751, 0.377, 0).
						if (lt < 0.2f)
						{
							lt *= 5.0f;
							r = 1;
							g = 1 - 0.246575f * lt;
							b = 1 - lt;
						}
						else if (lt < 0.5f)
						{
							lt = (lt - 0.2f) * 3.333333f;
							r = 1 + -0.497065f * lt;
							g = 0.753425f + -0.753425f * lt;
							b = 0;
						}
						else
						{
							lt = (lt - 0.5f) / (1 - 0.5f);
							r = 0.502935f + -0.502935f * lt;
							g = 0;
							b = 0;
						}
						col.r = real_color.r * r;
						col.g = real_color.g * g;
						col.b = real_color.b * b;
					}

					// uv
					{
						// A clear bit reverses that axis (left 1, right 0) and mirrors the whole
						// texture; there is no atlas here, so the full 0 to 1 range is used.
						if ((p.unique & (1 << 16)) == 0)
						{
							uv_left.x = vv_right.x;
							uv_right.x = vv_left.x;
						}
						else
						{
							uv_left.x = vv_left.x;
							uv_right.x = vv_right.x;
						}
						if ((p.unique & (1 << 17)) == 0)
						{
							uv_left.y = vv_right.y;
							uv_right.y = vv_left.y;
						}
						else
						{
							uv_left.y = vv_left.y;
							uv_right.y = vv_right.y;
						}
					}

					if (is_scaled)
					{
						mpos.x = p.pos.x * parent_lossy_scale.x;
						mpos.y = p.pos.y * parent_lossy_scale.y;
						mpos.z = p.pos.z * parent_lossy_scale.z;
					}
					else
					{
						mpos = p.pos;
					}

					// The local offset is scaled by the parent's lossy scale when is_scaled is
					// true, then rotated by ast.
					ast.GetRotate(out mpos, ref mpos);

					mpos.x += parent_pos.x;
					mpos.y += parent_pos.y;
					mpos.z += parent_pos.z;
					mpos.x -= parent_pos.x;
					mpos.y -= parent_pos.y;
					mpos.z -= parent_pos.z;

					// Width and height both follow the same growth factor, each times the matching
					// axis of the parent scale.
					var var_scale = scale.x * parent_lossy_scale.x;
					var var_scale_y = scale.y * parent_lossy_scale.y;
					rt_bb_right.x *= var_scale;
					rt_bb_right.y *= var_scale;
					rt_bb_right.z *= var_scale;
					rt_bb_up.x *= var_scale_y;
					rt_bb_up.y *= var_scale_y;
					rt_bb_up.z *= var_scale_y;
					SetVtxPos(vi, ref mpos, ref rt_bb_right, ref rt_bb_up);

					SetVtxUV(verts_uv, vi, ref uv_left, ref uv_right);

					SetVtxColor(verts_col, vi, ref col);
					if (--use_count == 0)
					{
						break;
					}
				}
			}
		}

		private class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot, and a negative value marks a late emission that
			/// has not been aged yet.
			/// </summary>
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public uint unique;
		}

		private class Block
		{
			public int use_count;
			public int idx_top;
			/// <summary>
			/// 16 slots; idx_top is the first vertex index, with four vertices per slot.
			/// </summary>
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
	}
}
