/*
 * Emits bursts of animated sprite particles from a pool of 64 slots, arranged as four blocks of
 * 16. While the plug is enabled, the private Update runs one emission pass per overdue frame and
 * claims two free slots per pass. Each new particle gets a random unit direction, an outward
 * speed, a spin, a uniform size and a random uint whose bits pick UV mirroring. UpdateVtx_Ptcl
 * ages each live slot for 32 frames, moves and shrinks it, steps it through a 4x4 texture atlas
 * and writes its vertices, UVs and colour. The public Update copies both arrays into the mesh.
 */
using rhyme;
using UnityEngine;

namespace eel {
	class EeL_btl_skill_defup_01p15 : rymFXParticle2Base {
	  const int PtclBlockSize = 16;
	  const int PtclBlockNum = 4;

	  Block[] m_blocks = new Block[4];
	  public EeL_btl_skill_defup_01p15() : base(15) { }
	  /// <summary>
	  /// These are the origins of the 16 cells of a 4x4 atlas, each 0.25 wide. They run left to
	  /// right, from the top row (y 0.75) down to the bottom row.
	  /// </summary>
	  static Vector2[] ms_uvs = {
			new Vector2(0f, 0.75f),
			new Vector2(0.25f, 0.75f),
			new Vector2(0.5f, 0.75f),
			new Vector2(0.75f, 0.75f),
			new Vector2(0f, 0.5f),
			new Vector2(0.25f, 0.5f),
			new Vector2(0.5f, 0.5f),
			new Vector2(0.75f, 0.5f),
			new Vector2(0f, 0.25f),
			new Vector2(0.25f, 0.25f),
			new Vector2(0.5f, 0.25f),
			new Vector2(0.75f, 0.25f),
			new Vector2(0f, 0f),
			new Vector2(0.25f, 0f),
			new Vector2(0.5f, 0f),
			new Vector2(0.75f, 0f),
	  };

	  class Ptcl {
	    public Vector3 pos, init_pos;
	    public rymMatrix3x3 init_rot;
	    public Vector3 speed;
	    public Quaternion rot;
	    public float scale_x, scale_y;
	    public uint unique;
	    public float frame = float.MaxValue;
	  }

	  class Block {
	    public int use_count;
	    public int idx_top;
	    public Ptcl[] ptcls = new Ptcl[PtclBlockSize];

	    public Block(int idx) {
	      idx_top = idx;
	      for (int i = 0; i < PtclBlockSize; i++) {
	        ptcls[i] = new Ptcl();
	      }
	    }
	  }

	  public override void Init() {
			m_max_ptcl_num = 64;

			Vector2[] uvs = {
					new Vector2(),
					new Vector2(),
					new Vector2(),
					new Vector2(),
			};
			// The four UVs given here are zero. Each frame UpdateVtx_Ptcl writes atlas coordinates
			// into m_uvs, which Update then assigns to the mesh.
			InitMesh(64, new Color(1f, 0.502935f, 0.252446f, 1f) * m_plug.real_color, uvs);

			for (int i = 0; i < PtclBlockNum; i++) {
				m_blocks[i] = new Block(i * PtclBlockSize * 4);
			}
		}

		public override void Update(Camera camera, float elapsed_frame) {
			Update(elapsed_frame, m_fx.GetCurFrame());

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

	  void Update(float elapsed_frame, float cur_frame, bool enable_skip = true) {
	    float lapse_frame = cur_frame - m_plug.start;
	    bool e = m_plug.IsEnable(cur_frame);
	    if (e) {
	      if (CanEmit()) {
	        m_emit_frame -= elapsed_frame;
	        if (m_emit_frame <= 0f) {
	          Vector3 init_pos = m_plug.transform.position;
	          Quaternion init_rot = m_plug.transform.rotation;
	          rymMatrix3x3 init_rot_rot;
	          init_rot_rot = new rymMatrix3x3();
	          init_rot_rot.FromQuaternion(ref init_rot);
	          // The step is one frame, so n overdue frames run n passes, each emitting two
	          // particles. Passes more than 32 frames late are skipped because those particles
	          // would already have expired.
	          for (; m_emit_frame <= 0f; m_emit_frame++) {
	            float emit_frame = lapse_frame;
	            float emit_frame_rate = emit_frame / m_plug.frame_num;
	            int cnt = 2;
	            float elapsed = -m_emit_frame;
	            if (elapsed <= 32f) {
	              for (; cnt > 0; cnt--) {
	                Ptcl ptcl = null;
	                int find_x = m_find_x;
	                int find_y = m_find_y;
	                // loop allows all 64 slots to be visited, wrapping from block 3 back to block
	                // 0. If none is free, this particle is dropped.
	                int loop = PtclBlockSize * PtclBlockNum;
	                while (loop > 0) {
	                  Block block = m_blocks[find_y];
	                  for (; find_x < PtclBlockSize; find_x++, loop--) {
	                    if (block.ptcls[find_x].frame == float.MaxValue) {
	                      ptcl = block.ptcls[find_x];
	                      block.use_count++;
	                      m_active_num++;
	                      m_find_x = find_x + 1;
	                      m_find_y = find_y;
	                      loop = 0;
	                      break;
	                    }
	                  }
	                  find_x = 0;
	                  if (++find_y >= PtclBlockNum) {
	                    find_y = 0;
	                  }
	                }
	                m_find_x = find_x;
	                m_find_y = find_y;

	                if (ptcl == null) {
	                  continue;
	                }

        	      // The negative lateness lets the first aging step start the particle at its real
        	      // age.
        	      ptcl.frame = -elapsed;

        	      ptcl.init_pos = init_pos;
	                // The emitter's position and rotation are captured per particle, so later
	                // emitter motion does not carry live particles with it.
	                ptcl.init_rot = init_rot_rot;
        	      float sin, cos;
					      rymSinCos.Get(m_rand.GetFloat(3.141592f) - 1.570796f, out sin, out cos);
					      float frame_rate_add_sqrt = m_rand.GetFloatSymmetry();
					      float wk_a;
					      // Maps a symmetric random r to a second angle. r >= 0 gives sqrt(r)·π/2
					      // and r < 0 gives π - sqrt(-r)·π/2, so the sign picks the side of π/2: r
					      // = 0.25 gives π/4 and r = -0.25 gives 3π/4.
					      if (frame_rate_add_sqrt >= 0) {
					        wk_a = rymUtil.FastSqrt(frame_rate_add_sqrt) * 1.570796f;
					      }
					      else {
					        wk_a = 3.141593f - rymUtil.FastSqrt(-frame_rate_add_sqrt) * 1.570796f;
					      }
					      float sin2, cos2;
					      rymSinCos.Get(wk_a, out sin2, out cos2);
					      ptcl.pos.x = sin * sin2;
					      ptcl.pos.y = cos * sin2;
					      ptcl.pos.z = cos2;

					      float rot_z = m_rand.GetFloatSymmetry(6.283185f);
					      rymUtil.QuaternionZXY(out ptcl.rot, rot_z, 0f, 0f);

					      // The speed points along that direction, with magnitude 0.3 plus a
					      // symmetric random offset of width 0.15.
					      ptcl.speed = ptcl.pos;
					      ptcl.speed.Normalize();

					      const float cut_speed = 0.3f;
					      const float cut_speed_width = 0.15f;
					      float mul = cut_speed + m_rand.GetFloatSymmetry(cut_speed_width);
					      ptcl.speed.x *= mul;
					      ptcl.speed.y *= mul;
					      ptcl.speed.z *= mul;

					      const float Y_SCALE_WIDTH = 0.25f;
							  float scale_x, scale_y;
							  const float scale = 0.5f;
							  float wk = m_rand.GetFloatSymmetry(Y_SCALE_WIDTH);
							  // The same offset is added to both axes, so each sprite starts with
							  // equal width and height.
							  scale_x = scale + wk;
							  scale_y = scale + wk;
							  ptcl.scale_x = scale_x;
							  ptcl.scale_y = scale_y;

						    uint unique = m_rand.GetUIntMax();
						    // Later code reads only bits 16 and 17 of this value, to mirror the
						    // sprite's UVs.
						    ptcl.unique = unique;
								}
							}
						}
					}
				}
			}

			UpdateVtx_Ptcl(elapsed_frame);
		}

		void UpdateVtx_Ptcl(float elapsed_frame) {
			Vector3 scl, tmp, pos, vx, vy;
			Quaternion root_rot;
			rymMatrix3x3 root_rot_rot;
			bool has_root_tfm = GetTRS(out pos, out root_rot, out scl, out root_rot_rot, out tmp, out vx, out vy);
			bool not_spawn = elapsed_frame > 0f;

			Vector2 uv00 = new Vector2(0f, 0f), uv11 = new Vector2(1f, 1f), uv0 = new Vector2(), uv1 = new Vector2();
			Color c0 = new Color(m_plug.real_color.r, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.252446f, m_plug.real_color.a);
			bool plug_update_color = m_plug.update_color || m_update_color;

			Quaternion xqua = new Quaternion();
			Vector3 packet_scale = new Vector3(1f, 1f, 1f);

	    Vector2[] raw_uvs = m_uvs;
			Color[] raw_colors = m_colors;
			int block_count = m_blocks.Length;
			for (int b = 0; b < block_count; b++) {
				Block block = m_blocks[b];
				if (block == null) {
					break;
				}
				if (block.use_count <= 0) {
					continue;
				}

				int block_use = block.use_count;
				for (int i = PtclBlockSize - 1; i >= 0; i--) {
					Ptcl ptcl = block.ptcls[i];
					if (ptcl.frame == float.MaxValue) {
						continue;
					}

					int idx = block.idx_top + (i << 2);

					float lapse_frame, t;
					if (not_spawn) {
						float inc_frame;
						if (ptcl.frame >= 0f) {
							inc_frame = elapsed_frame;
							ptcl.frame += inc_frame;
						}
						else {
							inc_frame = -ptcl.frame;
							ptcl.frame = inc_frame;
						}
						if (ptcl.frame > 32f) {
							ClearVtx(idx);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if (--block_use == 0) {
								break;
							}
							continue;
						}
						lapse_frame = ptcl.frame;
						t = lapse_frame * (1f / 32f);
						{
				      float a = t * t;
              float value = 1f + -0.9f * a;
              // The step is scaled by 1 - 0.9t², so motion slows to 10% by the end of life. At t =
              // 0.5 the factor is 0.775. On a particle's first step the step is its lateness, so
              // it catches up on the movement it missed.
              inc_frame = value * inc_frame;
              ptcl.pos.x += ptcl.speed.x * inc_frame;
              ptcl.pos.y += ptcl.speed.y * inc_frame;
              ptcl.pos.z += ptcl.speed.z * inc_frame;
						}
					}
					else {
						lapse_frame = ptcl.frame;
						t = lapse_frame * (1f / 32f);
					}

		      {
						float m1;
						m1 = t;
						// Size falls linearly to 10% of the particle's own scale. At t = 0.5 it is
						// 0.55 times that scale.
						float scale_x = 1f + -0.9f * m1;
						float scale_y = 1f + -0.9f * m1;
						packet_scale.x = ptcl.scale_x * scale_x;
						packet_scale.y = ptcl.scale_y * scale_y;
		      }

					xqua = ptcl.rot;

					// A clear bit 16 swaps the X ends of the UV rectangle, mirroring the cell
					// horizontally. Bit 17 does the same vertically.
					if ((ptcl.unique & (1u << 16)) == 0) {
						uv0.x = uv11.x;
						uv1.x = uv00.x;
					}
					else {
						uv0.x = uv00.x;
						uv1.x = uv11.x;
					}
					if ((ptcl.unique & (1u << 17)) == 0) {
						uv0.y = uv11.y;
						uv1.y = uv00.y;
					}
					else {
						uv0.y = uv00.y;
						uv1.y = uv11.y;
					}
					// Cycles through the 16 cells every 16 frames. Frame 8 gives 0.5 and cell 7,
					// and frame 20 wraps to 0.25 and cell 3. The 0.001 margin keeps frame 16
					// (exactly 1.0) at cell 15.
					float wk_frame = ptcl.frame * (1f / 16f);
					if (wk_frame > 1f) {
						wk_frame %= 1f;
					}
					uint ix = (uint)(wk_frame * (16f - 0.001f));
					if ((ptcl.unique & (1u << 16)) == 0) {
						// In the mirrored case uv0.x starts at 1, so it becomes cell.x + 0.25 and
						// uv1.x becomes cell.x. For example, cell 5 at x 0.25 spans 0.5 to 0.25
						// instead of 0.25 to 0.5.
						uv0.x = uv0.x - (1f - ms_uvs[ix].x) + 0.25f;
						uv1.x = uv0.x - 0.25f;
					}
					else {
						uv0.x = uv0.x + ms_uvs[ix].x;
						uv1.x = uv0.x + 0.25f;
					}
					if ((ptcl.unique & (1u << 17)) == 0) {
						uv0.y = uv0.y - (1f - ms_uvs[ix].y) + 0.25f;
						uv1.y = uv0.y - 0.25f;
					}
					else {
						uv0.y = uv0.y + ms_uvs[ix].y;
						uv1.y = uv0.y + 0.25f;
					}

					Vector3 wk_pos;
		      if (has_root_tfm) {
		        wk_pos.x = ptcl.pos.x * scl.x;
		        wk_pos.y = ptcl.pos.y * scl.y;
		        wk_pos.z = ptcl.pos.z * scl.z;
		      }
		      else {
		        wk_pos = ptcl.pos;
		      }
		      ptcl.init_rot.GetRotate(out wk_pos, ref wk_pos);

          // Positions are built in world space from the captured emitter position, then made
          // relative to the root further down.
          wk_pos.x += ptcl.init_pos.x;
          wk_pos.y += ptcl.init_pos.y;
          wk_pos.z += ptcl.init_pos.z;

					{
						float a = ptcl.frame;
						// Adds a downward drift of 0.005·f(f+1)/2 for age f, which grows
						// quadratically. At age 10 the drift is -0.275.
						float y_add = a * 0.5f * (a + 1f) * -0.005f;
						wk_pos.y += y_add;
					}

					// The quad's axes come from the particle's own spin rather than from the
					// camera.
					Rot2VecBB(out vx, out vy, ref xqua);

					wk_pos.x -= pos.x;
					wk_pos.y -= pos.y;
					wk_pos.z -= pos.z;

					vx.x *= packet_scale.x * scl.x;
					vx.y *= packet_scale.x * scl.x;
					vx.z *= packet_scale.x * scl.x;

					vy.x *= packet_scale.y * scl.y;
					vy.y *= packet_scale.y * scl.y;
					vy.z *= packet_scale.y * scl.y;

		      SetVtxPos(idx, ref wk_pos, ref vx, ref vy);
		      SetVtxUV(raw_uvs, idx, ref uv0, ref uv1);
					// Colour is written only when the plug or m_update_color asks for it. c0
					// applies the same tint to real_color that Init uses.
					if (plug_update_color) {
						SetVtxColor(raw_colors, idx, ref c0);
					}

					if (--block_use == 0) {
						break;
					}
				}
			}
		}
	}
}
