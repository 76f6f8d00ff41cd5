/*
 * Emits animated sprites from a ring around the emitter and flies them outward. Each sprite also
 * drifts under a constant per-frame push and plays a 16-cell flipbook over a life of PTCL_LIFE
 * plus a random offset. Update calls the emitting Set with the current frame. While the plug is
 * enabled, that Set spawns particles into two 16-slot blocks, and the spawn interval lengthens
 * from 1 to 3 frames over the first half of the plug's span. The drawing Set then ages and moves
 * each live particle, frees it when its age passes its life, and writes its quad's position,
 * flipbook UVs and colour.
 */
using rhyme;
using UnityEngine;

namespace eel {
  class EeL_btl_bakuso_start_01p9 : rymFXParticle2Base {
    enum m_plug_type { EEL_BTL_BAKUSO_START_01_P9 = 13 } // object index
    private const int BLOCK_NUM = 2;
    private const int BLOCK_POINT = 16;
    /// <summary>
    /// Two blocks of 16 slots give 32 quads of four vertices each.
    /// </summary>
    private const int BLOCK_PTCL_NUM = BLOCK_POINT;
    /// <summary>
    /// Flipbook cell count; frameRate times 15.999 picks a cell from 0 to 15.
    /// </summary>
    private const int PTCL_POINT = 16;
    private const int PTCL_LIFE = 32;
    private const float PTCL_SCALE0 = 1.2f;
    private const float PTCL_SCALE_OFFS = -0.2f;
    private const float PTCL_COLOR_OFFS1 = -0.747554f;
    /// <summary>
    /// Lower-left corner of each 0.25-wide atlas cell, row by row from the top row at v 0.75 down
    /// to v 0.
    /// </summary>
    private static Vector2[] ms_uvs = {
    new Vector2(0.0f, 0.75f),
    new Vector2(0.25f, 0.75f),
    new Vector2(0.5f, 0.75f),
    new Vector2(0.75f, 0.75f),
    new Vector2(0.0f, 0.5f),
    new Vector2(0.25f, 0.5f),
    new Vector2(0.5f, 0.5f),
    new Vector2(0.75f, 0.5f),
    new Vector2(0.0f, 0.25f),
    new Vector2(0.25f, 0.25f),
    new Vector2(0.5f, 0.25f),
    new Vector2(0.75f, 0.25f),
    new Vector2(0.0f, 0.0f),
    new Vector2(0.25f, 0.0f),
    new Vector2(0.5f, 0.0f),
    new Vector2(0.75f, 0.0f) };

    private class Ptcl {
      public float frame = float.MaxValue;
      public Vector3 pos;
      public Vector3 init_pos;
      public rymMatrix3x3 init_rot;
      /// <summary>
      /// Age at which the slot is freed.
      /// </summary>
      public float life;
      /// <summary>
      /// Per-frame local velocity, weighted at draw time by a factor running from w0 to w1.
      /// </summary>
      public Vector3 speed;
      public Quaternion rot;
      public float scale_x;
      public float scale_y;
      public uint unique;
      /// <summary>
      /// World-space vector added once per elapsed frame as an accumulating displacement.
      /// </summary>
      public Vector3 fv0;
      public float w0, w1;
    }
    private class Block {
      public int use_count;
      public int idx_top;

      public Ptcl[] ptcls = new Ptcl[BLOCK_PTCL_NUM];

      public Block(int idx) {
        idx_top = idx;
        for(int i = 0; i < BLOCK_PTCL_NUM; i++) {
          ptcls[i] = new Ptcl();
        }
      }
    }
    private Block[] m_blocks = new Block[BLOCK_NUM];

    public EeL_btl_bakuso_start_01p9() : base((int)m_plug_type.EEL_BTL_BAKUSO_START_01_P9) {
    }
    public override void Init() {
      m_max_ptcl_num = 24;

      Vector2[] tex = { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
      InitMesh(BLOCK_NUM * BLOCK_PTCL_NUM, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, tex);

      for(int i = 0; i < BLOCK_NUM; i++) {
        m_blocks[i] = new Block(i * BLOCK_PTCL_NUM * 4);
      }
    }
    public override void Update(Camera camera, float elapsed_frame) {
      Set(elapsed_frame, m_fx.GetCurFrame(), true);

      m_mesh.vertices = m_verts;
      m_mesh.uv = m_uvs;
    }

    private void Set(float elapsed_frame, float cur_frame, bool enable_skip) {
      float time = cur_frame - m_plug.start;
      bool enable_emit = m_plug.IsEnable(cur_frame);
      if(enable_emit && CanEmit()) {
        m_emit_frame -= elapsed_frame;
        if(m_emit_frame <= 0.0f) {

          Vector3 emit_pos = m_plug.transform.position;
          Quaternion emit_rot = m_plug.transform.rotation;
          var emit_matrix = new rymMatrix3x3();
          emit_matrix.FromQuaternion(ref emit_rot);
          Vector3 emit_scl = m_plug.transform.lossyScale;
          // If the scale is within 1e-6 of 1 on every axis, x is set to float.MaxValue as a
          // marker, and fv0 is left unscaled below.
          if(Mathf.Abs(1.0f - emit_scl.x) < 1e-6f
          && Mathf.Abs(1.0f - emit_scl.y) < 1e-6f
          && Mathf.Abs(1.0f - emit_scl.z) < 1e-6f) {
            emit_scl.x = float.MaxValue;
          }

          // Each pass spawns at most one particle, then moves m_emit_frame on by the interval
          // computed at the bottom. The move happens even when no slot was free, so the loop
          // always ends.
          while(m_emit_frame <= 0.0f) {
            float lt = time;
            // Fraction of the plug's frame_num elapsed since its start; it drives launch speed and
            // spawn interval.
            float timeLv = lt / m_plug.frame_num;

            // Life is rolled before the check, so a late spawn is compared against its own life.
            float life = PTCL_LIFE + m_rand.GetFloatSymmetry(8f);
            float nowFrame = -m_emit_frame;
            if(nowFrame <= life) {
              Ptcl ptcl = null;

              int find_x = m_find_x, find_y = m_find_y;
              // A count of 32 lets the search visit every slot in both blocks once.
              for(int count = BLOCK_POINT * 2; count > 0; ) {
                var block = m_blocks[find_y];

                for(; find_x < BLOCK_PTCL_NUM; find_x++) {
                  if(block.ptcls[find_x].frame == float.MaxValue) {
                    ptcl = block.ptcls[find_x];
                    block.use_count++;
                    m_active_num++;
                    m_find_x = (find_x + 1);
                    m_find_y = find_y;
                    count = 0;
                    break;
                  }
                  count--;
                }
                find_x = 0;
                if(++find_y >= BLOCK_NUM) find_y = 0;
              }
              m_find_x = find_x;
              m_find_y = find_y;

              if(ptcl != null) {
                ptcl.life = life;
                ptcl.frame = -nowFrame;
                ptcl.init_pos = emit_pos;
                ptcl.init_rot = emit_matrix;
                // fv0 is the emission rotation applied to (0.3, 0.2, 0).
                ptcl.init_rot.GetRotate(out ptcl.fv0, 0.3f, 0.2f, 0.0f);
                if(emit_scl.x != float.MaxValue) {
                  ptcl.fv0.x *= emit_scl.x;
                  ptcl.fv0.y *= emit_scl.y;
                  ptcl.fv0.z *= emit_scl.z;
                }
                {
                  float ang = m_rand.GetFloat(6.28318531f);
                  // The start point lies on a circle of radius 25 in the local XY plane, and speed
                  // points radially outward from the centre.
                  ptcl.pos.x = 25f * rymSinCos.Sin(ang);
                  ptcl.pos.y = 25f * rymSinCos.Cos(ang);
                  ptcl.pos.z = 0.0f;

                  float angz = m_rand.GetFloatSymmetry(6.28318531f);
                  // A random spin built by QuaternionZXY; drawing turns it into the quad's edge
                  // vectors.
                  rymUtil.QuaternionZXY(out ptcl.rot, angz, 0, 0);

                  ptcl.speed = ptcl.pos;
                  ptcl.speed.Normalize();

                  float spd;
                  float u0 = timeLv;
                  // Launch speed falls linearly from 2 to 0.2 over the first half of the span,
                  // then stays 0.2. At timeLv 0.25, u0 is 0.5 and spd is 1.1.
                  if(u0 < 0.5f) { u0 *= 2.0f; spd = 2.0f + -1.8f * u0; } else { u0 = (u0 - 0.5f) * 2.0f; spd = 0.2f; }
                  ptcl.speed.x *= spd;
                  ptcl.speed.y *= spd;
                  ptcl.speed.z *= spd;
                }
                {
                  float offs = m_rand.GetFloatSymmetry(10.0f);
                  // The same offs goes to both axes, so the height stays 10 more than the width.
                  float x = 40f + offs;
                  float y = 50f + offs;
                  ptcl.scale_x = x;
                  ptcl.scale_y = y;
                }
                ptcl.unique = m_rand.GetUIntMax();
                // The speed factor starts near 5 and falls to w1 = 0 as the particle ages, so it
                // slows to rest.
                ptcl.w0 = 5.0f + m_rand.GetFloatSymmetry(2.0f);
                ptcl.w1 = 0.0f;
              }
            }

            {
              float spd;
              float u0 = timeLv;
              // The interval grows quadratically from 1 to 3 frames over the first half of the
              // span, then stays 3. At timeLv 0.25, u0 is 0.25 and spd is 1.5. The guard keeps the
              // interval at least 1 frame.
              if(u0 < 0.5f) { u0 *= 2.0f; u0 *= u0; spd = 1.0f + 2.0f * u0; } else { u0 = (u0 - 0.5f) * 2.0f; spd = 1.0f + 2.0f; }
              m_emit_frame += spd < 1.0f ? 1.0f : spd;
            }
          }
        }
      }

      Set(elapsed_frame);
    }
    private void Set(float elapsed_frame) {
      // The first output, wk_base_scl, is subtracted from the final position; init_scl multiplies
      // the local position and the quad size.
      Vector3 wk_base_scl, init_scl; bool flg_scl = GetTRS(out wk_base_scl, out _, out init_scl, out _, out _, out _, out _);
      bool flg_plus = elapsed_frame > 0.0f;

      var uv_u_min = new Vector2(0.0f, 0.0f);
      var uv_u_max = new Vector2(1.0f, 1.0f);
      var uv_u0 = new Vector2();
      var uv_u1 = new Vector2();

      var param_col = m_plug.real_color;
      var wk_col = new Color();
      m_update_color = true;
      // Red stays at the plug's value; only green and blue change with age.
      wk_col.r = param_col.r;
      wk_col.a = param_col.a;

      var wk_rot = new Quaternion();

      var wk_scl = new Vector3(1.0f, 1.0f, 1.0f);
      Vector2[] draw_uvs = m_uvs;
      Color[] draw_cols = m_colors;

      foreach(var block in m_blocks) {
        if(block == null)
          break;
        if(block.use_count <= 0)
          continue;

        int t = block.use_count;
        for(int i = BLOCK_POINT - 1; i >= 0; --i) {
          var ptcl = block.ptcls[i];
          if(ptcl.frame == float.MaxValue)
            continue;

          int idx = block.idx_top + i * 4;

          float frameRate;
          if(flg_plus) {
            float frame;
            if(ptcl.frame >= 0.0f) {
              frame = elapsed_frame;
              ptcl.frame += frame;

            } else {
              frame = -ptcl.frame;
              ptcl.frame = frame;
            }

            // Frees the slot once the age passes this particle's own life.
            if(ptcl.frame > ptcl.life) {
              ClearVtx(idx);
              ptcl.frame = float.MaxValue; block.use_count--; m_active_num--;
              if(--t == 0)
                break;
              continue;
            }

            float wkFrame = ptcl.frame;
            frameRate = wkFrame / ptcl.life;

            {
              float spdRate;
              float u0 = frameRate;
              u0 *= u0;
              // The factor runs from w0 to w1 by frameRate squared and scales this step's
              // distance; for a fresh spawn, the step is its whole catch-up age. With w0 5 at
              // frameRate 0.5, it is 3.75.
              spdRate = ptcl.w0 + (ptcl.w1 - ptcl.w0) * u0;

              frame *= spdRate;
              ptcl.pos.x += ptcl.speed.x * frame;
              ptcl.pos.y += ptcl.speed.y * frame;
              ptcl.pos.z += ptcl.speed.z * frame;
            }
          } else {
            float wkFrame = ptcl.frame;
            frameRate = wkFrame / ptcl.life;
          }
          wk_rot = ptcl.rot;

          {
            float scaleX, scaleY;
            {
              float u0 = frameRate;
              u0 = -u0 * (u0 - 2);
              // Same ease-out u0 = 2u - u², so size goes from 1.2 times the base at birth to 1.0
              // at expiry.
              scaleX = PTCL_SCALE0 + PTCL_SCALE_OFFS * u0;
              scaleY = PTCL_SCALE0 + PTCL_SCALE_OFFS * u0;
            }
            wk_scl.x = ptcl.scale_x * scaleX;
            wk_scl.y = ptcl.scale_y * scaleY;
          }
          {
            float g, b;
            float u0 = frameRate;
            u0 = -u0 * (u0 - 2f);
            // Green falls to 0.252446 and blue to 0, shifting the tint toward red.
            g = 1.0f + PTCL_COLOR_OFFS1 * u0;
            b = 1.0f - u0;
            wk_col.g = param_col.g * g;
            wk_col.b = param_col.b * b;
          }

          if((ptcl.unique & (1 << 16)) == 0) {
            uv_u0.x = uv_u_max.x;
            uv_u1.x = uv_u_min.x;
          } else {
            uv_u0.x = uv_u_min.x;
            uv_u1.x = uv_u_max.x;
          }
          if((ptcl.unique & (1 << 17)) == 0) {
            uv_u0.y = uv_u_max.y;
            uv_u1.y = uv_u_min.y;
          } else {
            uv_u0.y = uv_u_min.y;
            uv_u1.y = uv_u_max.y;
          }
          // frameRate is at most 1 after the expiry check, and the 15.999 factor keeps the cell
          // index at most 15.
          uint frameOffsY = (uint)((float)(PTCL_POINT - 0.001f) * frameRate);
          // Adds the cell offset to the mirrored base. A clear bit gives u0 = cell.x + 0.25 and u1
          // = cell.x; a set bit gives cell.x to cell.x + 0.25. For cell 5 (0.25, 0.5) with both
          // bits clear, u runs 0.5 to 0.25 and v runs 0.75 to 0.5.
          if((ptcl.unique & (1 << 16)) == 0) {
            uv_u0.x += -(1f - ms_uvs[frameOffsY].x) + 0.25f;
            uv_u1.x = uv_u0.x - 0.25f;
          } else {
            uv_u0.x += ms_uvs[frameOffsY].x;
            uv_u1.x = uv_u0.x + 0.25f;
          }
          if((ptcl.unique & (1 << 17)) == 0) {
            uv_u0.y += -(1f - ms_uvs[frameOffsY].y) + 0.25f;
            uv_u1.y = uv_u0.y - 0.25f;
          } else {
            uv_u0.y += ms_uvs[frameOffsY].y;
            uv_u1.y = uv_u0.y + 0.25f;
          }

          Vector3 pos, wk_dir0, wk_dir1;
          if(flg_scl) {
            pos.x = ptcl.pos.x * init_scl.x;
            pos.y = ptcl.pos.y * init_scl.y;
            pos.z = ptcl.pos.z * init_scl.z;
          } else
            pos = ptcl.pos;
          // Rotates the scaled local position by the emission rotation and places it at the
          // emission point.
          ptcl.init_rot.GetRotate(out pos, ref pos);
          pos.x += ptcl.init_pos.x;
          pos.y += ptcl.init_pos.y;
          pos.z += ptcl.init_pos.z;

          {
            float frame = ptcl.frame;
            if(frame >= 1.0f) {
              frame--;
              // (f - 1) * f / 2 totals fv0 added once per frame after the first; at frame 5 the
              // push is 10 * fv0.
              float add = (frame) * 0.5f * (frame + 1);
              pos.x += add * ptcl.fv0.x;
              pos.y += add * ptcl.fv0.y;
              pos.z += add * ptcl.fv0.z;
            }
          }

          // Edge vectors come from the particle's own rotation, not the camera.
          Rot2Vec(out wk_dir0, out wk_dir1, ref wk_rot);
          pos.x -= wk_base_scl.x;
          pos.y -= wk_base_scl.y;
          pos.z -= wk_base_scl.z;

          {
            // Edge vectors grow with the quad size times init_scl.
            float wkx = wk_scl.x * init_scl.x;
            float wky = wk_scl.y * init_scl.y;
            wk_dir0.x *= wkx;
            wk_dir0.y *= wkx;
            wk_dir0.z *= wkx;
            wk_dir1.x *= wky;
            wk_dir1.y *= wky;
            wk_dir1.z *= wky;
          }
          SetVtxPos(idx, ref pos, ref wk_dir0, ref wk_dir1);

          SetVtxUV(draw_uvs, idx, ref uv_u0, ref uv_u1);
          SetVtxColor(draw_cols, idx, ref wk_col);

          if(--t == 0)
            break;
        }
      }
    }
  }
}
