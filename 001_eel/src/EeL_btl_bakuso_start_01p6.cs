/*
 * Spawns a single-slot-capped sequence of large flat quads, emitted once every 8 frames, that grow
 * from 60 to 600 units over a fixed 15-frame life while shifting from white through orange to
 * black. Unlike a quad that follows the emitter, each particle saves the emitter's position and
 * rotation at birth. Binary places the quad from those saved values, so it stays where it was
 * spawned while the emitter moves. Update calls Frame, which emits and then calls Binary to age
 * the particles, free them and write vertices, and Update then uploads them to the mesh.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    class EeL_btl_bakuso_start_01p6 : rymFXParticle2Base
	{

		public EeL_btl_bakuso_start_01p6()
            : base(10)
		{
		}

		
		public override void Init()
		{
            // Evaluates to 1, though the block still holds 16 slots.
            m_max_ptcl_num = (16 / 16);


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
			/// <summary>
			/// Birth-time emitter rotation; together with init_pos it pins the quad in world space.
			/// </summary>
			public rymMatrix3x3 init_rot;
			public Quaternion rot;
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
                    Quaternion q = m_plug.transform.rotation;
                    rymMatrix3x3 m = new rymMatrix3x3();
					m.FromQuaternion (ref q);


					// One emission per 8 frames of accumulated debt.
					for (; m_emit_frame <= 0f; m_emit_frame += 8f)
					{

						{
							float t = frame;
							float x = t / m_plug.frame_num;
							float lt = -m_emit_frame;

							// Life is a fixed 15 frames; a lag beyond that would spawn an
							// already-dead particle.
							if (lt <= 15f) {
								Ptcl p = null;

								{
									int x0 = m_find_x;
									int y0 = m_find_y;

									// Scans up to 16 slots; if none has frame == float.MaxValue
									// the emission is dropped.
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




									p.frame = -lt;
									p.init_pos = emit_v;
									// The matrix built from the current emitter rotation is stored
									// per particle.
									p.init_rot = m;



									// Particles sit at the origin of their saved frame and never
									// move.
									p.pos.x = p.pos.y = p.pos.z = 0f;
									{
										// The middle angle is 1.570796 plus a symmetric random
										// spread of up to 0.785398, and the other two are fully
										// random.
										float p1 = 1.570796f + m_rand.GetFloatSymmetry (0.785398f);
										float y1 = m_rand.GetFloatSymmetry (rymMathUtil.M_2PI);
										float r1 = m_rand.GetFloatSymmetry (rymMathUtil.M_2PI);

										rymUtil.QuaternionZXY (out p.rot, r1, p1, y1);
									}

									// Bits 16 and 17 later choose UV mirroring.
									p.unique = m_rand.GetUIntMax ();
								}
							}
						}
					}
				}
			}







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

			// Without positive elapsed time, age stays fixed and only the vertices are rewritten.
			bool move_enable = elapsed_frame > 0f;

			Vector2 tmp_uv0;
			Vector2 tmp_uv1;
			Color c = m_plug.real_color;
			Color tmp_color;
			m_update_color = true;
			// Alpha is the plug's alpha for every particle and never changes over life.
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

					// Walks the slots backwards and stops once use_count live particles have been
					// handled.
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

								// Frees the slot once the age passes the fixed 15-frame life.
								if (p.frame > 15f) {

									ClearVtx ( idx0);
									p.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;

									if (--use_count == 0)
										break;
									continue;
								}



								tmp_cur_frame = p.frame;

                                // 0.066667 is about 1/15, so f runs 0 to 1 over the life.
                                f = tmp_cur_frame * 0.066667f;

							} else {
								tmp_cur_frame = p.frame;
								f = tmp_cur_frame * 0.066667f;
							}



							{
                                rot = p.rot; // fetch

								// scale
								{
									float scale_r, scale_g;
									float lx = f;

									// Linear growth from 0.1 to 1. At f = 0.5 the side is 600 ×
									// 0.55 = 330.
									scale_r = 0.1f + 0.9f * lx;
									scale_g = 0.1f + 0.9f * lx;


									tmp_scale.x = 600f * scale_r;
									tmp_scale.y = 600f * scale_g;

								}


								// color
								{
									float r, g, b;
									float lr = f;

									// Segments split at f = 0.2 and 0.5. Blue drops first, then
									// green, then red, reaching black at f = 1.
									if (lr < 0.2f) {
										lr *= 5f;
										r = 1f;
										g = 1f + (-0.246575f) * lr;
										b = 1f - lr;
									} else if (lr < 0.5f) {
										lr = (lr - 0.2f) * (10f / 3f);
										r = 1f + (-0.497065f) * lr;
										g = 0.753425f + (-0.753425f) * lr;
										b = 0f;
									} else {
										lr = (lr - 0.5f) * 2f;
										r = 0.502935f + (-0.502935f) * lr;
										g = 0f;
										b = 0f;
									}


									tmp_color.r = c.r * r;
									tmp_color.g = c.g * g;
									tmp_color.b = c.b * b;
								}
							}







							// uv
							if ((p.unique & 65536) == 0) {
								// Bit 16 clear: u is reversed. Bit 17 below does the same for v.
								tmp_uv0.x = vuv1.x;
								tmp_uv1.x = vuv0.x;
							} else {
								tmp_uv0.x = vuv0.x;
								tmp_uv1.x = vuv1.x;
							}
							if ((p.unique & 131072) == 0) {
								tmp_uv0.y = vuv1.y;
								tmp_uv1.y = vuv0.y;
							} else {
								tmp_uv0.y = vuv0.y;
								tmp_uv1.y = vuv1.y;
							}





							// pos is always zero here, so scaling and rotating it leaves zero.
							if (scale_enable) {
								emit_target_v.x = p.pos.x * emit_target_scale_v.x;
								emit_target_v.y = p.pos.y * emit_target_scale_v.y;
								emit_target_v.z = p.pos.z * emit_target_scale_v.z;
							} else {
								emit_target_v = p.pos;
							}


							// Uses the saved birth rotation instead of the emitter's current
							// matrix.
							p.init_rot.GetRotate (out emit_target_v, ref emit_target_v);

							// World position at birth.
							emit_target_v.x = emit_target_v.x + p.init_pos.x;
							emit_target_v.y = emit_target_v.y + p.init_pos.y;
							emit_target_v.z = emit_target_v.z + p.init_pos.z;



                            Rot2VecBB(out lr_vec, out bb_vec, ref rot);


							// Expressed relative to the current emitter position, so a moving
							// emitter leaves the quad behind.
							emit_target_v.x = emit_target_v.x - emit_v.x;
							emit_target_v.y = emit_target_v.y - emit_v.y;
							emit_target_v.z = emit_target_v.z - emit_v.z;



							// Quad size also follows the emitter's current scale.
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

							if (--use_count == 0)
								break;
						}
					}
				}
			}
		}


		/// <summary>
		/// Only block 0 exists.
		/// </summary>
		Block[] m_blocks = new Block[1];
	}





}
