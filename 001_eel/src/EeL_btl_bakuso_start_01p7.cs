/*
 * Emits one thin, tall quad per frame at the emitter, each with a random spin and a fixed 10-frame
 * life. Over that life each quad widens from 0.2 to 1 times its base width and doubles in length,
 * while its colour runs from near white through yellow and red to black. Frame handles emission
 * into a 16-slot pool, then calls Binary to age particles, release expired slots and write
 * vertices. Update then uploads the vertices and UVs to the mesh. The quad is offset along its own
 * long axis by its length, so it extends outward from the emitter rather than centring on it.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    class EeL_btl_bakuso_start_01p7 : rymFXParticle2Base
	{

		public EeL_btl_bakuso_start_01p7()
            : base(11)
		{
		}

		
		public override void Init()
		{
            // Integer division gives 10.
            m_max_ptcl_num = (100 / 10);


			Vector2[] uvs =
			{
				new Vector2 (0f, 0f),
				new Vector2 (0f, 0f),
				new Vector2 (0f, 0f),
				new Vector2 (0f, 0f)
			};


            InitMesh(16, (new Color(1f, 1f, 1f, 1f) * m_plug.real_color), uvs);


            for (int i = 0; i < 1; i++)
			{
				// One block whose vertices start at 0.
				m_blocks[i] = new Block (i * 64);
			}


		}

		public override void Update(Camera camera, float elapsed_frame)
		{
			Frame(elapsed_frame, m_fx.GetCurFrame(), true);
				
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;

		}


		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public float frame = float.MaxValue;
		}

		class Block
		{
			public int use_count = 0;
			public Ptcl[] ptcls = new Ptcl[16];
			public int idx_top;


			public Block(int idx)
			{
				idx_top = idx;
				for (int j = 0; j < 16; j++)
				{
					ptcls[j] = new Ptcl();
				}
			}

		}


		void Frame(float elapsed_frame, float cur_frame, bool enable_skip)
		{

			float frame = cur_frame - m_plug.start;
			bool emit_enable = m_plug.IsEnable(cur_frame);
			if (emit_enable && CanEmit())
			{
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
                    Vector3 emit_pos = m_plug.transform.position;


					// One particle per frame of accumulated emission debt.
					for (; m_emit_frame <= 0f; m_emit_frame += 1f)
					{

						{
							float t = frame;
							float x = t / m_plug.frame_num;
							float lt = -m_emit_frame;

							float lf;

							{
								// Fixed 10-frame life.
								lf = 0f + 10f;
							}

								// A lag greater than the life would mean the particle had already
								// died, so it is skipped.
								if (lt <= lf) {
									Ptcl p = null;

									{
										int x0 = m_find_x;
										int y0 = m_find_y;

										// Checks up to 16 slots for a free one (frame ==
										// float.MaxValue). With none free, this emission is lost.
										int loop = 16;

										while (loop > 0) {
											Block block = m_blocks [y0];
											while (x0 < 16) {
												if (block.ptcls [x0].frame == float.MaxValue) {
													p = block.ptcls [x0];
													block.use_count++;
													m_active_num++;

													m_find_x = x0 + 1;
													m_find_y = y0;

													loop = 0;
													break;
												}

												x0++;
												loop--;
											}

											x0 = 0;

											y0++;
											if (y0 >= 1) {
												y0 = 0;
											}
										}

										m_find_x = x0;
										m_find_y = y0;
									}


									if (p != null) {
										Vector3 emit_v = emit_pos;



										// A negative age carries the sub-step lag into Binary's
										// first update.
										p.frame = -lt;
										p.init_pos = emit_v;



										// Every particle starts at the emitter origin and does not
										// move.
										p.pos.x = p.pos.y = p.pos.z = 0f;
										{
											// A random value becomes the first angle argument,
											// giving each quad its own spin.
											float r0 = m_rand.GetFloatSymmetry (rymMathUtil.M_2PI);
											rymUtil.QuaternionZXY (out p.rot, r0, 0f, 0f);
										}
										{
											float scale, asr_scale_y;
											float sr = m_rand.GetFloatSymmetry(10f);
											// Width is 40 plus a symmetric random offset of up to
											// 10.
											scale = 0f + 40f+ sr;
											// Length is 150 before its own random offset.
											asr_scale_y = 100f + 50f;

											// A fresh offset, so length varies independently of
											// width.
											sr = m_rand.GetFloatSymmetry(40f);
											asr_scale_y += sr;

											p.scale_x = scale;
											p.scale_y = asr_scale_y;

										}

										// Only bit 16 is read later, for horizontal mirroring.
										p.unique = m_rand.GetUIntMax ();
									}
								}
							}
					}
				}
			}







            // Emission must come first so new particles are aged and drawn in the same step.
            Binary(elapsed_frame);
		}

		void Binary(float elapsed_frame)
		{
			// indiv
			Vector2 vuv0 = new Vector2(0f, 0f);
			Vector2 vuv1 = new Vector2(1f, 1f);
            float tmp_cur_frame;
            Vector3 emit_target_v;
            Vector3 emit_target_scale_v;
            Vector3 lr_vec;
            Vector3 bb_vec;
            Vector3 emit_v;
            Quaternion emit_rot;
            rymMatrix3x3 emit_mat;
            bool scale_enable = GetTRS(out emit_v, out emit_rot, out emit_target_scale_v,
                out emit_mat, out emit_target_v, out lr_vec, out bb_vec);

			bool move_enable = elapsed_frame > 0f;

			Vector2 tmp_uv0;
			Vector2 tmp_uv1;
			Color c = m_plug.real_color;
			Color tmp_color;
			m_update_color = true;
			// Alpha is fixed to the plug's alpha, and only r, g and b vary over life.
			tmp_color.a = c.a;
			Quaternion rot;

			Vector3 tmp_scale = new Vector3(1f, 1f, 1f);

			// cached
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;


			// bulk
			foreach (Block block in m_blocks)
			{
				if (block == null) {
					break;
				}
				if (block.use_count > 0)
				{
					int use_count = block.use_count;

					// Backward walk that stops once every live particle in the block has been
					// visited.
					for (int j = (block.ptcls.Length - 1); j >= 0; j--) {
						Ptcl p = block.ptcls [j];

						if (p.frame != float.MaxValue) {
							int idx0 = block.idx_top + (j << 2);


							float tt;


							float f;

							if (move_enable) {
								if (p.frame >= 0f) {
									tt = elapsed_frame;
									p.frame = p.frame + tt;
								} else {
									tt = -p.frame;
									p.frame = tt;
								}

								// Frees the slot after 10 frames.
								if (p.frame > 10f) {

									ClearVtx ( idx0);
									p.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;

									if (--use_count == 0)
										break;
									continue;
								}



								tmp_cur_frame = p.frame;

                                // The 0.1 factor maps the 10-frame life to f in 0..1.
                                f = tmp_cur_frame * 0.1f;

							} else {
								tmp_cur_frame = p.frame;
								f = tmp_cur_frame * 0.1f;
							}



							{
                                rot = p.rot; // fetch

								// scale
								{
									float scale_r, scale_g;
									float lr = f;
									// Squared, so growth starts slowly. At f = 0.5 lr is 0.25,
									// giving width factor 0.4 and length factor 1.25.
									lr *= lr;
									scale_r = 0.2f + 0.8f * lr;
									scale_g = 1f + 1f * lr;


									tmp_scale.x = p.scale_x * scale_r;
									tmp_scale.y = p.scale_y * scale_g;

								}


								// color
								{
									float r, g, b;
									float lr = f;

									// Segments split at f = 0.25 and 0.75. Blue rises then falls,
									// green falls, and red drops to 0 only in the last quarter,
									// ending black.
									if (lr < 0.25f) {
										lr *= 4f;
										r = 1f;
										g = 1f + (-0.121331f) * lr;
										b = 0.753425f * lr;
									} else if (lr < 0.75f) {
										lr = (lr - 0.25f) * 2f;
										r = 1f;
										g = 0.878669f + (-0.626223f) * lr;
										b = 0.753425f + (-0.753425f) * lr;
									} else {
										lr = (lr - 0.75f) * 4f;
										r = 1f + (-1f) * lr;
										g = 0.252446f + (-0.252446f) * lr;
										b = 0f;
									}


									tmp_color.r = c.r * r;
									tmp_color.g = c.g * g;
									tmp_color.b = c.b * b;
								}
							}







							// uv
							if ((p.unique & 65536) == 0) {
								// Bit 16 clear reverses u.
								tmp_uv0.x = vuv1.x;
								tmp_uv1.x = vuv0.x;
							} else {
								tmp_uv0.x = vuv0.x;
								tmp_uv1.x = vuv1.x;
							}
							// v is never mirrored.
							tmp_uv0.y = vuv0.y;
							tmp_uv1.y = vuv1.y;





							if (scale_enable) {
								emit_target_v.x = p.pos.x * emit_target_scale_v.x;
								emit_target_v.y = p.pos.y * emit_target_scale_v.y;
								emit_target_v.z = p.pos.z * emit_target_scale_v.z;
							} else {
								emit_target_v = p.pos;
							}


							// pos is always zero, so this yields a zero offset.
							emit_mat.GetRotate (out emit_target_v, ref emit_target_v);

							// Combines the particle spin with the emitter rotation in place, so
							// the quad turns with the emitter.
							rymUtil.QuaternionMul (ref rot, ref emit_rot);


							emit_target_v.x = emit_target_v.x + emit_v.x;
							emit_target_v.y = emit_target_v.y + emit_v.y;
							emit_target_v.z = emit_target_v.z + emit_v.z;



                            // Derives the two quad axes from the combined rotation.
                            Rot2Vec(out lr_vec, out bb_vec, ref rot);


							emit_target_v.x = emit_target_v.x - emit_v.x;
							emit_target_v.y = emit_target_v.y - emit_v.y;
							emit_target_v.z = emit_target_v.z - emit_v.z;



							// Size is multiplied by the emitter scale from GetTRS.
							float scale_x = tmp_scale.x * emit_target_scale_v.x;
							float scale_y = tmp_scale.y * emit_target_scale_v.y;



							// Shifts the centre along the unscaled bb_vec by scale_y, the same
							// length bb_vec gets below, so the offset grows as the quad lengthens.
							float alpha_z = scale_y;

							emit_target_v.x = emit_target_v.x + bb_vec.x * alpha_z;
							emit_target_v.y = emit_target_v.y + bb_vec.y * alpha_z;
							emit_target_v.z = emit_target_v.z + bb_vec.z * alpha_z;
							// Width axis scaled after the shift; the length axis follows.
							lr_vec.x = lr_vec.x * scale_x;
							lr_vec.y = lr_vec.y * scale_x;
							lr_vec.z = lr_vec.z * scale_x;

							bb_vec.x = bb_vec.x * scale_y;
							bb_vec.y = bb_vec.y * scale_y;
							bb_vec.z = bb_vec.z * scale_y;





							SetVtxPos ( idx0, ref emit_target_v, ref lr_vec, ref bb_vec);
							SetVtxUV ( uvs, idx0, ref tmp_uv0, ref tmp_uv1);
							SetVtxColor ( colors, idx0, ref tmp_color);

							// All live particles in this block are done.
							if (--use_count == 0)
								break;
						}
					}
				}
			}
		}


		/// <summary>
		/// A single block; Init fills index 0.
		/// </summary>
		Block[] m_blocks = new Block[1];
	}





}
