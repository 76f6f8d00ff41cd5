/*
 * Runs a particle layer in which one quad is emitted every 10 frames while the plug is enabled,
 * living 45 frames. Over that life it turns through a random angle, grows with an ease-out curve,
 * and brightens to a fixed colour and fades out. E runs the countdown, claims slots from one block
 * of 16 and calls P. P ages live particles, frees expired ones and rewrites positions and colours.
 * Each particle's starting size depends on how far the plug has played when it is emitted. Update
 * copies only vertices, so UVs stay the corners given to InitMesh.
 */
namespace eel
{
	using UnityEngine;
	using rhyme;

	internal class EeL_btl_range_heal_01p1 : rymFXParticle2Base
	{
		public EeL_btl_range_heal_01p1() : base(1)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 4;

			// These are the only UVs; P never writes UVs, so every quad shows the full 0–1 texture
			// range.
			var uv = new Vector2[] {
				new Vector2(0, 0),
				new Vector2(1, 0),
				new Vector2(0, 1),
				new Vector2(1, 1),
			};
			base.InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uv);

			for (int ii = 0; ii < 1; ii++)
			{
				m_blocks[ii] = new Block(ii * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			E(elapsed_frame, m_fx.GetCurFrame(), true);

			m_mesh.vertices = m_verts;
		}

		private Block[] m_blocks = new Block[1];

		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float cur_play_frame = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable(cur_frame);

			// 放出.
			if (is_enable && base.CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					var e_pos = m_plug.transform.position;

					// One emission per 10 frames: from a countdown of 0, a 25-frame tick emits
					// particles aged 25, 15 and 5, leaving 5.
					for (; m_emit_frame <= 0; m_emit_frame += 10)
					{
						float e_play_frame = cur_play_frame;
						float e_t = e_play_frame / m_plug.frame_num;
						float elapsed = -m_emit_frame;

						// An emission due more than 45 frames ago would already be expired, so it
						// takes no slot.
						if (elapsed <= 45)
						{
							// 空きエントリを探す.
							{
							Ptcl p = null;
							int x, y;

							x = m_find_x;
							y = m_find_y;
							// The 16-slot scan starts at the saved position and wraps once to slot
							// 0.
							for (int __jj = 16; __jj > 0; )
							{
								Block b = m_blocks[y];
								for (; x < 16; x++, __jj--)
								{
									if (b.ptcls[x].frame == float.MaxValue)
									{
										p = b.ptcls[x];
										b.use_count++;
										m_active_num++;
										m_find_x = x + 1;
										m_find_y = y;
										__jj = 0;
										break;
									}
								}
								x = 0;
								y = (y + 1 >= 1) ? 0 : y + 1;
							}
							m_find_x = x;
							m_find_y = y;

							// A full block drops the emission while the countdown still advances.
							if (p == null) continue;

							// Negative frame stores the catch-up age, which P resolves on its
							// first update.
							p.frame = -elapsed;
							p.init_pos = e_pos;
							p.pos.x = p.pos.y = p.pos.z = 0f;


							float rz = m_rand.GetFloatSymmetry((float)(System.Math.PI * 2.0));
							rymUtil.QuaternionZXY(out p.rot, rz, (float)(System.Math.PI * 0.5), 0f);
							float t2 = e_t;
							// e_t is the played fraction of frame_num: base size goes from 5 to 1
							// and the random spread argument from 1 to 0.1, so e_t 0.5 gives base
							// 3 and spread 0.55.
							float speed_base = 5 + (1 - 5)*t2;
							float speed_rnd = m_rand.GetFloatSymmetry(1f + -0.9f * t2);
							// X and Y share one value, so quads stay square before emitter scale.
							p.scale_x = speed_base + speed_rnd;
							p.scale_y = speed_base + speed_rnd;


							// Spin interpolates from w0 to w1 over the life; w1 is random with π/2
							// as its spread argument.
							p.w0 = 0;
							p.w1 = m_rand.GetFloatSymmetry((float)(System.Math.PI * 0.5f));
							}
						}
					}
				}
			}

			P(elapsed_frame);
		}

		private void P(float elapsed_frame)
		{
			Vector3 translate, scale, pos, right, up;
			Quaternion rotate;
			rymMatrix3x3 rot3X3;
			bool is_local = base.GetTRS(out translate, out rotate, out scale, out rot3X3, out pos, out right, out up);
			bool update = elapsed_frame > 0;

			var color = m_plug.real_color;
			var color_item = new Color();
			m_update_color = true;
			color_item.a = color.a;
			var rot = new Quaternion();
			var size_v = new Vector3(1,1,1);

			var uvs = m_uvs;
			var colors = m_colors;

			foreach (var block in m_blocks)
			{
				if (block == null) break;

				if (block.use_count > 0)
				{
					// The scan from slot 15 stops once count live particles are visited.
					int count = block.use_count;

					for (int ii = 15; ii >= 0; ii--)
					{
						var p = block.ptcls[ii];
						if (p.frame != float.MaxValue)
						{
							int idx = block.idx_top + (ii << 2);

							float frame, t;
							if (update)
							{
								if (p.frame >= 0)
								{
									frame = elapsed_frame;
									p.frame += frame;
								}
								else
								{
									frame = -p.frame;
									p.frame = frame;
								}

								// Past 45 frames the quad is cleared and the slot freed.
								if (p.frame > 45)
								{
									base.ClearVtx(idx);

									p.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;

									if (--count == 0) break;
									continue;
								}

								t = p.frame / 45;
							}
							else
							{
								t = p.frame / 45;
							}


							float rz = p.w0 + (p.w1-p.w0) * t;
							rymUtil.QuaternionZXY(out rot, rz, 0, 0);
							rymUtil.QuaternionMul(ref rot, ref p.rot);

							float val = 1;
							float flush_t = t;
							// 2t−t² eases 0 to 1, so val goes 0.1 to 1; t 0.5 gives 0.75 and val
							// 0.775.
							flush_t = -flush_t*(flush_t-2);
							val = 0.1f + 0.9f*flush_t;
							size_v.x = p.scale_x* val;
							size_v.y = p.scale_y* val;

							float r, g, b;
							float color_t = t;
							// Linear rise from black to the peak over the first quarter, then the
							// same ease-out back to black; t 0.625 gives u 0.5, eased 0.75,
							// leaving a quarter of the peak.
							if (color_t < 0.25f) {
								color_t *= 4;
								r = (0.502935f)*color_t;
								g = (0.377691f)*color_t;
								b = 0.2524465f*color_t;
							}
							else {
								color_t = (color_t-0.25f)*(1/0.75f);
								color_t = -color_t*(color_t-2);
								r = 0.502935f + (-0.502935f)*color_t;
								g = 0.377691f + (-0.377691f)*color_t;
								b = 0.2524465f + (-0.2524465f)*color_t;
							}
							color_item.r = color.r * r;
							color_item.g = color.g * g;
							color_item.b = color.b * b;


							// p.pos stays zero, so the quad sits on the emitter's origin before
							// translate.
							pos = is_local ? new Vector3(p.pos.x*scale.x, p.pos.y*scale.y, p.pos.z*scale.z) : p.pos;

							rot3X3.GetRotate(out pos, ref pos);
							rymUtil.QuaternionMul(ref rot, ref rotate);

							// translate is present only during Rot2Vec; SetVtxPos receives the
							// untranslated position.
							pos.x += translate.x;
							pos.y += translate.y;
							pos.z += translate.z;
							base.Rot2Vec(out right, out up, ref rot);
							pos.x -= translate.x;
							pos.y -= translate.y;
							pos.z -= translate.z;

							float sc_x = size_v.x * scale.x;
							float sc_y = size_v.y * scale.y;

							right.x *= sc_x;	up.x *= sc_y;
							right.y *= sc_x;	up.y *= sc_y;
							right.z *= sc_x;	up.z *= sc_y;

							base.SetVtxPos(idx, ref pos, ref right, ref up);
							// Only positions and colours are written per tick.
							SetVtxColor(colors, idx, ref color_item);

							if (--count == 0) break;
						}
					}
				}
			}
		}

		//===================================================================.
		class Ptcl
		{
			/// <summary>
			/// MaxValue is free, negative is newly emitted, otherwise age in frames.
			/// </summary>
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public float w0;
			public float w1;
		}

		class Block
		{
			public int use_count;
			/// <summary>
			/// First vertex index of this block in the mesh arrays.
			/// </summary>
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx) { idx_top = idx; for (int ii = 0; ii < 16; ii++) { ptcls[ii] = new Ptcl(); } }
		}
	}
}
