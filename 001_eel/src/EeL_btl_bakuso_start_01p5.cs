/*
 * Drives a pooled burst of up to 16 camera-facing quads that start on a radius-40 ring around the
 * emitter and fly outward while slowing, growing and fading. Update calls Frame, which emits one
 * particle per elapsed frame while the plug is enabled and CanEmit allows it. Frame then calls
 * Binary, which ages every live particle, frees the expired ones and writes four vertices per
 * quad. Update then pushes the vertex and UV arrays into the mesh. Slots with frame ==
 * float.MaxValue are free, and each block's use_count tracks how many of its slots are live.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    class EeL_btl_bakuso_start_01p5 : rymFXParticle2Base
	{

		public EeL_btl_bakuso_start_01p5()
            : base(9)
		{
		}

		
		public override void Init()
		{
            // Integer division, so the cap is 10.
            m_max_ptcl_num = (106 / 10);


			Vector2[] uvs =
			{
				new Vector2 (0f, 0f),
				new Vector2 (0f, 0f),
				new Vector2 (0f, 0f),
				new Vector2 (0f, 0f)
			};


            // Every UV entry is zero here; Binary writes the real per-particle UVs each frame.
            InitMesh(16, (new Color(1f, 1f, 1f, 1f) * m_plug.real_color), uvs);


            for (int i = 0; i < 1; i++)
			{
				// One block starting at vertex 0; each particle j owns vertices 4j to 4j+3.
				m_blocks[i] = new Block (i * 64);
			}


		}

		/// <summary>
		/// Frame must run before the assignments so the mesh gets this frame's vertices. Colors are
		/// not assigned here; Binary only sets m_update_color.
		/// </summary>
		public override void Update(Camera camera, float elapsed_frame)
		{
			Frame(elapsed_frame, m_fx.GetCurFrame(), true);
				
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;

		}


		/// <summary>
		/// A negative frame means the particle was born that many frames into the past within the
		/// current step.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float frame = float.MaxValue;

			public float life;
			public Vector3 speed;
            public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;

			public Vector3 fv0;
			public float w0;
			public float w1;
		}

		/// <summary>
		/// A fixed 16-slot pool; idx_top is the first vertex index of the block.
		/// </summary>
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
				// Debt accumulator: elapsed time is subtracted, and the loop below pays it back
				// one frame per emitted particle.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0f)
				{
                    Vector3 emit_pos = m_plug.transform.position;
                    Quaternion q = m_plug.transform.rotation;
                    rymMatrix3x3 m = new rymMatrix3x3();
					m.FromQuaternion (ref q);
					Vector3 scale2 = m_plug.transform.lossyScale;
					// An all-but-exactly-1 lossy scale is flagged by storing float.MaxValue in
					// scale2.x, so emission can skip scaling fv0.
					if (Mathf.Abs (1f - scale2.x) < 1e-6f &&
					    Mathf.Abs (1f - scale2.y) < 1e-6f &&
					    Mathf.Abs (1f - scale2.z) < 1e-6f) {
						scale2.x = float.MaxValue;
					}


					// Example: m_emit_frame 0.5 and elapsed 2.5 gives -2, so the loop emits at lt
					// = 2, 1 and 0, then stops at 1.
					for (; m_emit_frame <= 0f; m_emit_frame += 1f)
					{

						{
							float t = frame;
							float x = t / m_plug.frame_num;
							// How many frames ago within this step the particle would have been
							// born.
							float lt = -m_emit_frame;

							float lf;
							{
								{
									// Life centred on 30 frames with a random symmetric offset.
									lf = 30f + m_rand.GetFloatSymmetry (20f);
								}

								// A particle whose lag already exceeds its life would be dead at
								// once, so it is not spawned.
								if (lt <= lf) {
									Ptcl p = null;

									{
										int x0 = m_find_x;
										int y0 = m_find_y;

										// Scans at most 16 slots. If all are live, p stays null
										// and nothing is emitted.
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
										float r;
										Vector3 emit_v = emit_pos;



										p.life = lf;
										// Stored negative so Binary's first pass advances it by
										// exactly the lag.
										p.frame = -lt;
										p.init_pos = emit_v;



										// Rotates the tiny (0, 0.001, 0) by the emitter rotation,
										// giving a drift direction that Binary scales by a growing
										// factor.
										m.GetRotate (out p.fv0, 0f, 0.001f, 0f);
										if (scale2.x != float.MaxValue) {
											p.fv0.x *= scale2.x;
											p.fv0.y *= scale2.y;
											p.fv0.z *= scale2.z;
										}


										{
											// Random angle around the circle; pos lies on a
											// radius-40 ring in the local XY plane.
											r = m_rand.GetFloat (rymMathUtil.M_2PI);
											p.pos.x = rymSinCos.Sin(r) * 40f;
											p.pos.y = rymSinCos.Cos(r) * 40f;
											p.pos.z = 0f;
										}
										{
											float dr = m_rand.GetFloatSymmetry (rymMathUtil.M_2PI);
											rymUtil.QuaternionZXY (out p.rot, dr, 0f, 0f);
										}



										// Direction of motion is straight outward from the ring
										// centre.
										p.speed = p.pos;
										p.speed.Normalize ();


										{
											float scale, asr_scale_y;
											// One shared offset keeps each quad square, at 75 plus
											// or minus the offset.
											float sr = m_rand.GetFloatSymmetry(10f);
											scale = 75f + sr;
											asr_scale_y = 75f + sr;

											p.scale_x = scale;
											p.scale_y = asr_scale_y;

										}

										// Bits 16 and 17 later pick horizontal and vertical UV
										// mirroring.
										p.unique = m_rand.GetUIntMax ();


										// Speed starts at w0 and eases to w1 (zero) as f squared
										// grows.
										p.w0 = 4f + m_rand.GetFloatSymmetry (2f);
										p.w1 = 0f;
									}
								}
							}
						}
					}
				}
			}







            Binary(elapsed_frame);
		}

		/// <summary>
		/// Ages, moves and builds quads for every live particle, using the emitter transform
		/// fetched once by GetTRS.
		/// </summary>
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

			// With zero or negative elapsed time, particles keep their age and position and only
			// their quads are rebuilt.
			bool move_enable = elapsed_frame > 0f;

			Vector2 tmp_uv0;
			Vector2 tmp_uv1;
			Color c = m_plug.real_color;
			Color tmp_color;
			m_update_color = true;
			Quaternion rot;

			Vector3 tmp_scale = new Vector3(1f, 1f, 1f);

			// cached
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;


			// bulk
			foreach (Block block in m_blocks)
			{
				// A null entry ends the walk over blocks.
				if (block == null) {
					break;
				}
				if (block.use_count > 0)
				{
					// A local countdown lets the slot loop stop as soon as every live particle in
					// the block has been visited.
					int use_count = block.use_count;

					for (int j = (block.ptcls.Length - 1); j >= 0; j--) {
						Ptcl p = block.ptcls [j];

						if (p.frame != float.MaxValue) {
							// Shifting left by 2 gives four vertices per particle.
							int idx0 = block.idx_top + (j << 2);


							float tt;


							float f;

							if (move_enable) {
								if (p.frame >= 0f) {
									tt = elapsed_frame;
									p.frame = p.frame + tt;
								} else {
									// First update after emission: the lag becomes both the age
									// and the move time.
									tt = -p.frame;
									p.frame = tt;
								}

								// Expired: its vertices are cleared and the slot is returned to
								// the pool.
								if (p.frame > p.life) {

									ClearVtx ( idx0);
									p.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;

									if (--use_count == 0)
										break;
									continue;
								}



								tmp_cur_frame = p.frame;

                                f = tmp_cur_frame / p.life;

                                float speed;

                                float spt = f;
                                spt *= spt;
                                // Example: w0 = 4 at f = 0.5 gives 4 × (1 − 0.25) = 3 units per
                                // frame.
                                speed = p.w0 + (p.w1 - p.w0) * spt;

                                tt = speed * tt;


                                p.pos.x = p.pos.x + p.speed.x * tt;
                                p.pos.y = p.pos.y + p.speed.y * tt;
                                p.pos.z = p.pos.z + p.speed.z * tt;


                            } else {
								tmp_cur_frame = p.frame;
								f = tmp_cur_frame / p.life;
							}



							{
                                rot = p.rot; // fetch

								// scale
								{
									float scale_r, scale_g;
									float lr = f;
									// Ease-out 2f − f², rising from 0 to 1. At f = 0.5 it is 0.75,
									// so the quad is 1.375 times its base size, reaching 1.5 at
									// death.
									lr = -lr * (lr - 2f);
									scale_r = 1f + 0.5f * lr;
									scale_g = 1f + (0.5f) * lr;


									tmp_scale.x = p.scale_x * scale_r;
									tmp_scale.y = p.scale_y * scale_g;

								}


								// color
								{
									float r, g, b;
									float lr = f;

									// Three linear segments split at f = 0.2 and 0.4. Each remaps
									// lr to 0..1 within its span, and the last ends at black when
									// f = 1.
									if (lr < 0.2f) {
										lr *= 5f;
										r = 1f;
										g = 0.753425f + (-0.375734f) * lr;
										b = 0.502935f + (-0.250489f) * lr;
									}
									else if (lr < 0.4f) {
										lr = (lr - 0.2f) * 5f;
										r = 1f + (-0.747554f) * lr;
										g = 0.377691f + (-0.125245f) * lr;
										b = 0.252446f;
									} else {
										lr = (lr - 0.4f) * (5f / 3f);
										r = 0.252446f + (-0.252446f) * lr;
										g = 0.252446f + (-0.252446f) * lr;
										b = 0.252446f + (-0.252446f) * lr;
									}


									// The ramp is tinted by the plug's colour.
									tmp_color.r = c.r * r;
									tmp_color.g = c.g * g;
									tmp_color.b = c.b * b;
								}

								// alpha
								{
									float a;
									float lr = f;
									// Alpha stays 1 up to f = 0.25, then falls linearly to 0 at f
									// = 1. For example, f = 0.625 gives 0.5.
									if (lr < 0.1f) {
										lr *= 10f;
										a = 1f;
									}
									else if (lr < 0.25f) {
										lr = (lr - 0.1f) * (2f / 0.3f);
										a = 1f;
									} else {
										lr = (lr - 0.25f) * (4f / 3f);
										a = 1f + (-1f) * lr;
									}
									tmp_color.a = c.a * a;
								}
							}







							// uv
							if ((p.unique & 65536) == 0) {
								// Bit 16 clear: u runs from 1 to 0, mirroring the texture
								// horizontally.
								tmp_uv0.x = vuv1.x;
								tmp_uv1.x = vuv0.x;
							} else {
								tmp_uv0.x = vuv0.x;
								tmp_uv1.x = vuv1.x;
							}
							// Bit 17 does the same for v.
							if ((p.unique & 131072) == 0) {
								tmp_uv0.y = vuv1.y;
								tmp_uv1.y = vuv0.y;
							} else {
								tmp_uv0.y = vuv0.y;
								tmp_uv1.y = vuv1.y;
							}





							// GetTRS's result decides whether the emitter scale is applied per
							// axis.
							if (scale_enable) {
								emit_target_v.x = p.pos.x * emit_target_scale_v.x;
								emit_target_v.y = p.pos.y * emit_target_scale_v.y;
								emit_target_v.z = p.pos.z * emit_target_scale_v.z;
							} else {
								emit_target_v = p.pos;
							}


							// Local offset is rotated by the emitter matrix, so the ring follows
							// the emitter's orientation.
							emit_mat.GetRotate (out emit_target_v, ref emit_target_v);

							emit_target_v.x = emit_target_v.x + emit_v.x;
							emit_target_v.y = emit_target_v.y + emit_v.y;
							emit_target_v.z = emit_target_v.z + emit_v.z;



							{	
								// lt·(lt+1)/2 grows quadratically. At lt = 10 the drift is 55 ×
								// fv0.
								float lt = p.frame;
								float vel = lt * 0.5f * (lt + 1f);

								emit_target_v.x = emit_target_v.x + vel * p.fv0.x;
								emit_target_v.y = emit_target_v.y + vel * p.fv0.y;
								emit_target_v.z = emit_target_v.z + vel * p.fv0.z;

							}



                            Rot2VecBB(out lr_vec, out bb_vec, ref rot);


							// Removing emit_v leaves the vertex relative to the emitter position
							// while keeping the added drift.
							emit_target_v.x = emit_target_v.x - emit_v.x;
							emit_target_v.y = emit_target_v.y - emit_v.y;
							emit_target_v.z = emit_target_v.z - emit_v.z;



							// Billboard axes from Rot2VecBB are stretched by the particle size
							// times emitter scale.
							float scale_x = tmp_scale.x * emit_target_scale_v.x;
							float scale_y = tmp_scale.y * emit_target_scale_v.y;

							lr_vec.x = lr_vec.x * scale_x;
							lr_vec.y = lr_vec.y * scale_x;
							lr_vec.z = lr_vec.z * scale_x;

							bb_vec.x = bb_vec.x * scale_y;
							bb_vec.y = bb_vec.y * scale_y;
							bb_vec.z = bb_vec.z * scale_y;




							SetVtxPos ( idx0, ref emit_target_v, ref lr_vec, ref bb_vec);
							SetVtxUV ( uvs, idx0, ref tmp_uv0, ref tmp_uv1);
							SetVtxColor ( colors, idx0, ref tmp_color);

							// Last live particle done, so the remaining slots are skipped.
							if (--use_count == 0)
								break;
						}
					}
				}
			}
		}


		/// <summary>
		/// Only block 0 is ever created.
		/// </summary>
		Block[] m_blocks = new Block[1];
	}





}
