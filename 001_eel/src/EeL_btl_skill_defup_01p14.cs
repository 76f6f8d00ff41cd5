/*
 * Draws a single camera-facing quad that appears once, at a fixed point on the unit circle. The
 * private Update handles emission: m_emit_frame is counted down while the plug is enabled, and one
 * free slot is claimed at most, capped by m_emit_count. UpdateVtx_Ptcl ages that slot, reshapes
 * and fades its quad over 30 frames and frees it afterwards. The public Update calls both and then
 * hands m_verts to the mesh.
 */
using rhyme;
using UnityEngine;

namespace eel {
	class EeL_btl_skill_defup_01p14 : rymFXParticle2Base {
	  const int PtclBlockSize = 16;
	  const int PtclBlockNum = 1;
	  const float EmitInterval = 120f;

	  Block[] m_blocks = new Block[1];
	  public EeL_btl_skill_defup_01p14() : base(14) { }

	  class Ptcl {
	    public Vector3 pos, init_pos;
	    /// <summary>
	    /// float.MaxValue means the slot is free. A negative value means the particle has been
	    /// spawned but not yet aged. Otherwise the value is its age in frames.
	    /// </summary>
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
			m_max_ptcl_num = 1;

			Vector2[] uvs = {
					new Vector2(0f, 0f),
					new Vector2(1f, 0f),
					new Vector2(0f, 1f),
					new Vector2(1f, 1f),
			};
			InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);

			for (int i = 0; i < PtclBlockNum; i++) {
				// Block i's vertices begin at i * 16 * 4, because each slot uses four.
				m_blocks[i] = new Block(i * PtclBlockSize * 4);
			}
		}

		public override void Update(Camera camera, float elapsed_frame) {
			Update(elapsed_frame, m_fx.GetCurFrame());

			// m_verts is rewritten in place each frame, so it is assigned to the mesh after the
			// vertex pass.
			m_mesh.vertices = m_verts;
		}

	  void Update(float elapsed_frame, float cur_frame, bool enable_skip = true) {
	    float lapse_frame = cur_frame - m_plug.start;
	    bool e = m_plug.IsEnable(cur_frame);
	    if (e) {
	      if (CanEmit()) {
	        m_emit_frame -= elapsed_frame;
	        if (m_emit_frame <= 0f) {
	          Vector3 init_pos = m_plug.transform.position;
	          // Each pass adds the 120-frame interval, so overdue emissions from a long frame are
	          // worked through in one call.
	          for (; m_emit_frame <= 0f; m_emit_frame += EmitInterval) {
	            float emit_frame = lapse_frame;
	            float emit_frame_rate = emit_frame / m_plug.frame_num;
	            // Lateness of this emission: an m_emit_frame of -7 gives 7. An emission more than
	            // 30 frames late would already be dead, so it is skipped.
	            float elapsed = -m_emit_frame;
	            if (elapsed <= 30f) {
	              if (m_emit_count < 1) {
	                m_emit_count++;

	                Ptcl ptcl = null;
	                int find_x = m_find_x;
	                int find_y = m_find_y;
	                int loop = PtclBlockSize;
	                // Looks for a slot whose frame is float.MaxValue, starting at the saved cursor
	                // and checking at most 16 slots. Because there is only one block, the cursor
	                // always ends at slot 0 of block 0.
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

        	      // The negative lateness becomes the particle's starting age on its first aging
        	      // step.
        	      ptcl.frame = -elapsed;
        	      ptcl.init_pos = init_pos;
        	      // The point is fixed at 40 degrees, with x the sine and y the cosine, giving
        	      // about (0.643, 0.766, 0).
        	      const float PIXACT = (40f) * Mathf.Deg2Rad;
							  ptcl.pos.x = rymSinCos.Sin(PIXACT);
							  ptcl.pos.y = rymSinCos.Cos(PIXACT);
							  ptcl.pos.z = 0f;
								}
							}
						}
					}
				}
			}

			UpdateVtx_Ptcl(elapsed_frame);
		}

		void UpdateVtx_Ptcl(float elapsed_frame) {
			Vector3 scl, tmp, pos, vx, vy, small_vx;
			Quaternion root_rot;
			rymMatrix3x3 root_rot_rot;
			bool has_root_tfm = GetTRS(out pos, out root_rot, out scl, out root_rot_rot, out tmp, out vx, out vy);
			bool not_spawn = elapsed_frame > 0f;

			Color vtx_color, p_color;
			vtx_color = m_plug.real_color;
			// Forcing this flag true makes the full colour path below run every frame.
			m_update_color = true;
			p_color.r = vtx_color.r;
			p_color.g = vtx_color.g;
			p_color.b = vtx_color.b;
			bool plug_update_color = m_plug.update_color || m_update_color;

			Vector3 small_vz;
	    {
	      // The axes of the camera-facing quad come from the camera rotation times the identity
	      // quaternion.
	      Quaternion rotation = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
	      Rot2Vec(out small_vx, out small_vz, ref rotation);
	    }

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
				// Slots are walked from last to first. block_use ends the walk once every live
				// slot has been handled.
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
						// After 30 frames the slot's vertices are cleared and it returns to the
						// free pool.
						if (ptcl.frame > 30f) {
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
						t = lapse_frame * (1f / 30f);
					}
					else {
						lapse_frame = ptcl.frame;
						t = lapse_frame * (1f / 30f);
					}

		      Vector3 vec_x = small_vx, vec_y = small_vz;
		      {
						float a = t * t;

						const float SCALE_BEGIN = 0.25f;
						// With a = t², the width goes from 0.25 down to 0.05 and the height from
						// 0.25 up to 1.25. At t = 0.5 the quad is 0.2 by 0.5.
						float scale_large = SCALE_BEGIN * (1f + -0.8f * a);
						float scale_small = SCALE_BEGIN * (1f + 4f * a);
						packet_scale.x = scale_large;
						packet_scale.y = scale_small;
		      }
		      float alpha;
		      {
			      float a = t * t;

			      const float A0 = 1f;
			      const float A1 = 0f;
			      // Alpha is 1 - t², fading to 0 at age 30. At t = 0.5 it is 0.75.
			      alpha = A0 + (A1 - A0) * a;
		      }
		      p_color.a = vtx_color.a * alpha;

					Vector3 wk_pos;
		      if (has_root_tfm) {
		        wk_pos.x = ptcl.pos.x * scl.x;
		        wk_pos.y = ptcl.pos.y * scl.y;
		        wk_pos.z = ptcl.pos.z * scl.z;
		      }
		      else {
		        wk_pos = ptcl.pos;
		      }
		      root_rot_rot.GetRotate(out wk_pos, ref wk_pos);

          // The add and the following subtract of pos cancel out, which keeps wk_pos relative to
          // the root position.
          wk_pos.x += pos.x;
          wk_pos.y += pos.y;
          wk_pos.z += pos.z;

					wk_pos.x -= pos.x;
					wk_pos.y -= pos.y;
					wk_pos.z -= pos.z;

					float x1 = packet_scale.x * scl.x;
					float y1 = packet_scale.y * scl.y;
					// Moves the quad's centre along the camera's second axis by 0.8 of its scaled
					// height, so the offset grows with the quad.
					float z1 = (1f - 0.2f) * y1;
					wk_pos.x += vec_y.x * z1;
					wk_pos.y += vec_y.y * z1;
					wk_pos.z += vec_y.z * z1;

					vec_x.x *= x1;
			    vec_x.y *= x1;
			    vec_x.z *= x1;
					vec_y.x *= y1;
			    vec_y.y *= y1;
			    vec_y.z *= y1;

		      SetVtxPos(idx, ref wk_pos, ref vec_x, ref vec_y);
					if (plug_update_color) {
						SetVtxColor(raw_colors, idx, ref p_color);
					}
		      else {
		        SetVtxAlpha(raw_colors, idx, ref p_color);
		      }

					if (--block_use == 0) {
						break;
					}
				}
			}
		}
	}
}
