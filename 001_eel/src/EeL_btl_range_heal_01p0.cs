/*
 * Animates a particle layer. While the plug is enabled, one quad is emitted every 120 frames and
 * lives 90 frames. Over that life it spins three turns, swells and shrinks, and its colour factor
 * goes from white toward blue and then to black. E runs the emission countdown, claims free slots
 * from one block of 16 and then calls P. P ages each live particle, frees expired ones and
 * rewrites that quad's vertices, UVs and colours. Update then copies m_verts and m_uvs into the
 * mesh.
 */
namespace eel
{
	using UnityEngine;
	using rhyme;

	internal class EeL_btl_range_heal_01p0 : rymFXParticle2Base
	{
		public EeL_btl_range_heal_01p0() : base(0)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 1;

			// All corners passed to InitMesh are zero here, because P writes each particle's UVs
			// every tick and Update copies them to the mesh.
			var uv = new Vector2[] {
				new Vector2(0, 0),
				new Vector2(0, 0),
				new Vector2(0, 0),
				new Vector2(0, 0),
			};
			base.InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uv);

			for (int ii = 0; ii < 1; ii++)
			{
				// The block's vertex range starts at ii*64, four vertices for each of its 16
				// slots, matching the idx computed in P; with one block it starts at 0.
				m_blocks[ii] = new Block(ii * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			E(elapsed_frame, m_fx.GetCurFrame(), true);

			// Vertices and UVs are pushed after E, since P inside E rewrites m_verts and m_uvs in
			// place.
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private Block[] m_blocks = new Block[1];

		private void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float cur_play_frame = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable(cur_frame);

			// 放出.
			if (is_enable && base.CanEmit())
			{
				// m_emit_frame is a countdown: each tick subtracts the elapsed frames, and each
				// time it is at or below zero one particle is due and 120 is added back, so a long
				// tick can emit several catch-up particles.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0)
				{
					var e_pos = m_plug.transform.position;

					for (; m_emit_frame <= 0; m_emit_frame += 120)
					{
						float e_play_frame = cur_play_frame;
						float e_t = e_play_frame / m_plug.frame_num;
						// elapsed is how many frames ago this emission was due; a countdown of 1
						// hit by a 2-frame tick becomes -1, so elapsed is 1.
						float elapsed = -m_emit_frame;

						// A particle due more than 90 frames ago would already be past its life,
						// so no slot is taken for it.
						if (elapsed <= 90)
						{
							// 空きエントリを探す.
							{
							Ptcl p = null;
							int x, y;

							x = m_find_x;
							y = m_find_y;
							// __jj counts slots examined: the scan runs from the saved position to
							// slot 15, then wraps to slot 0 of the single block, so all 16 slots
							// are checked once before giving up.
							for (int __jj = 16; __jj > 0; )
							{
								Block b = m_blocks[y];
								for (; x < 16; x++, __jj--)
								{
									// float.MaxValue in frame marks a free slot; use_count and
									// m_active_num rise together here and fall together in P.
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

							// With every slot live the due emission is dropped, though the
							// countdown still advances by 120.
							if (p == null) continue;

							// A negative frame holds the catch-up age; P's first update makes it
							// positive without also adding that tick's elapsed_frame, so the
							// example particle starts at age 1.
							p.frame = -elapsed;
							p.init_pos = e_pos;
							p.pos.x = p.pos.y = p.pos.z = 0f;

							// A random Z angle with a fixed quarter turn about X is the base
							// orientation that P combines with the spin.
							float rz = m_rand.GetFloatSymmetry((float)(System.Math.PI * 2.0));
							rymUtil.QuaternionZXY(out p.rot, rz, (float)(System.Math.PI * 0.5), 0f);

							// Bits 0x10000 and 0x20000 of this value choose the UV orientation in
							// P.
							p.unique = m_rand.GetUIntMax();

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
			// With elapsed_frame zero or negative, nothing ages or expires; t comes from the
			// stored frame.
			bool update = elapsed_frame > 0;

			var uv0 = new Vector2(0,0);
			var uv_du = new Vector2(1,1);
			var uv = new Vector2();
			var uv_dv = new Vector2();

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
					int count = block.use_count;

					// count starts at the block's live total and the scan from slot 15 downward
					// stops once that many live slots are visited.
					for (int ii = 15; ii >= 0; ii--)
					{
						var p = block.ptcls[ii];
						if (p.frame != float.MaxValue)
						{
							// Slot 3 of a block whose idx_top is 0 starts at vertex 12.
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

								// Past 90 frames the quad is cleared and the slot freed; count
								// still drops so the early stop stays right.
								if (p.frame > 90)
								{
									base.ClearVtx(idx);

									p.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;

									if (--count == 0) break;
									continue;
								}

								t = p.frame / 90;
							}
							else
							{
								t = p.frame / 90;
							}


							// 6π·t gives three full turns as t goes from 0 to 1.
							float rz = (float)System.Math.PI*6f * t;
							rymUtil.QuaternionZXY(out rot, rz, 0, 0);
							rymUtil.QuaternionMul(ref rot, ref p.rot);

							float val = 1;
							float flush_t = t;
							// Size rises linearly from 0.2 to 1 at mid-life, then falls back to
							// 0.2; t=0.25 gives flush_t 0.5, val 0.6, size 3.
							if (flush_t < 0.5f) {
								flush_t *= 2;
								val = 0.2f + 0.8f * flush_t;
							}
							else {
								flush_t = (flush_t-0.5f) * 2;
								val = 1.0f + (0.2f-1.0f) * flush_t;
							}
							size_v.x = 5f * val;
							size_v.y = 5f * val;

							float r, g, b;
							float color_t = t;
							// The factor is white for the first half, red and green fall to
							// 0.2524465 by t=0.8 while blue holds 1, then all reach 0 at t=1; it
							// is multiplied by real_color, with alpha kept from the plug.
							if (color_t < 0.5f) {
								color_t *= 2;
								r = 1f;
								g = 1f;
								b = 1f;
							}
							else if (color_t < 0.8f) {
								color_t = (color_t-0.5f)*(1/0.3f);
								r = 1f - (1-0.2524465f)*color_t;
								g = 1f - (1-0.2524465f)*color_t;
								b = 1f;
							}
							else {
								color_t = (color_t-0.8f)*(1/0.2f);
								r = 0.2524465f - (0.2524465f)*color_t;
								g = 0.2524465f - (0.2524465f)*color_t;
								b = 1-color_t;
							}
							color_item.r = color.r * r;
							color_item.g = color.g * g;
							color_item.b = color.b * b;

							// Each bit swaps which end of the 0–1 range goes into uv and into
							// uv_dv for one axis, fixed per particle by its random unique.
							if ((p.unique & 0x00010000) == 0) {
								uv.x = uv_du.x;
								uv_dv.x = uv0.x;
							}
							else {
								uv.x = uv0.x;
								uv_dv.x = uv_du.x;
							}
							if ((p.unique & 0x00020000) == 0) {
								uv.y = uv_du.y;
								uv_dv.y = uv0.y;
							}
							else {
								uv.y = uv0.y;
								uv_dv.y = uv_du.y;
							}

							// p.pos is zeroed at emission and not changed here; local mode scales
							// it by the emitter scale before the rotation.
							pos = is_local ? new Vector3(p.pos.x*scale.x, p.pos.y*scale.y, p.pos.z*scale.z) : p.pos;

							rot3X3.GetRotate(out pos, ref pos);
							rymUtil.QuaternionMul(ref rot, ref rotate);

							// translate is added only around Rot2Vec and removed after, so
							// SetVtxPos gets the untranslated position.
							pos.x += translate.x;
							pos.y += translate.y;
							pos.z += translate.z;
							base.Rot2Vec(out right, out up, ref rot);
							pos.x -= translate.x;
							pos.y -= translate.y;
							pos.z -= translate.z;

							// right and up span the quad, so they carry both particle size and
							// emitter scale.
							float sc_x = size_v.x * scale.x;
							float sc_y = size_v.y * scale.y;

							right.x *= sc_x;	up.x *= sc_y;
							right.y *= sc_x;	up.y *= sc_y;
							right.z *= sc_x;	up.z *= sc_y;

							base.SetVtxPos(idx, ref pos, ref right, ref up);
							SetVtxUV(uvs, idx, ref uv, ref uv_dv);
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
			/// float.MaxValue means free, a negative value means emitted this tick and not yet
			/// aged, otherwise it is the age in frames.
			/// </summary>
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public Quaternion rot;
			public uint unique;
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
