/*
 * Draws up to 16 square flash quads. Each quad stays at the world point where it was emitted and
 * shrinks from 250 to 25 units over a 30-frame life, while its colour ramps up from black to
 * white, turns orange and fades back to black. Update calls the emitting Set with the effect's
 * current frame. While the plug is enabled, that Set fills free Ptcl slots, one for every 4 frames
 * of accumulated debt. It then calls the drawing Set, which ages each live particle, frees expired
 * ones and writes four vertices of position, UV and colour per particle into the shared mesh
 * arrays.
 */
using rhyme;
using UnityEngine;

namespace eel {
  class EeL_btl_bakuso_start_01p8 : rymFXParticle2Base {
    private const int BLOCK_NUM = 1;
    /// <summary>
    /// Each slot owns four consecutive vertices, one quad.
    /// </summary>
    private const int BLOCK_PTCL_NUM = 16;
    /// <summary>
    /// Number of slots one free-slot search inspects; with a single 16-slot block, a search covers
    /// every slot.
    /// </summary>
    private const int PTCL_HEADS = 16;
    enum m_plug_type { EEL_BTL_BAKUSO_START_01_P8 = 12 } // object index
    private const int PTCL_FRAME = 30;
    /// <summary>
    /// Multiplying a particle's age by 1/30 gives frameRate, running from 0 at birth to 1 at
    /// expiry.
    /// </summary>
    private const float PTCL_VELT = 1.0f / (float)PTCL_FRAME;
    private const float PTCL_SQUARE_SIZE = 250.0f;
    private const float PTCL_SCALE0 = 1.0f;
    /// <summary>
    /// Scale runs from 1 at birth to 1 - 0.9 = 0.1 at expiry.
    /// </summary>
    private const float PTCL_SCALE_OFFS = -0.9f;
    private const float PTCL_COLOR_OFFS1 = -0.497065f;
    /// <summary>
    /// Equals 1 + PTCL_COLOR_OFFS1, the green value where the middle colour phase ends, so the last
    /// phase starts from the same colour.
    /// </summary>
    private const float PTCL_COLOR_G1 = 0.502935f;

    private class Ptcl {
      /// <summary>
      /// float.MaxValue marks a free slot; a negative value marks a fresh spawn and holds minus its
      /// catch-up age.
      /// </summary>
      public float frame = float.MaxValue;
      public Vector3 pos;
      public Vector3 init_pos;
      public rymMatrix3x3 init_rot;
      public uint unique;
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

    public EeL_btl_bakuso_start_01p8() : base((int)m_plug_type.EEL_BTL_BAKUSO_START_01_P8) {
    }
    public override void Init() {
      m_max_ptcl_num = 7;

      Vector2[] tex = { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
      // One quad per slot, coloured white times the plug's colour, with four zero UVs as the
      // starting texture coordinates.
      InitMesh(BLOCK_NUM * BLOCK_PTCL_NUM, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, tex);

      for(int i = 0; i < BLOCK_NUM; i++) {
        // Block i starts at vertex i * 16 * 4 because each slot uses four vertices.
        m_blocks[i] = new Block(i * BLOCK_PTCL_NUM * 4);
      }
    }
    public override void Update(Camera camera, float elapsed_frame) {
      Set(elapsed_frame, m_fx.GetCurFrame(), true);

      // Set has refilled m_verts and m_uvs, so they are handed back to the mesh; colours are not
      // assigned here.
      m_mesh.vertices = m_verts;
      m_mesh.uv = m_uvs;
    }

    private void Set(float elapsed_frame, float cur_frame, bool enable_skip) {
      float time = cur_frame - m_plug.start;
      bool enable_emit = m_plug.IsEnable(cur_frame);
      if(enable_emit && CanEmit()) {
        // m_emit_frame is a countdown: elapsed frames are subtracted and each spawn adds 4.
        // Starting from 0 with elapsed_frame 10, spawns fall due at debts 10, 6 and 2, leaving
        // m_emit_frame at 2.
        m_emit_frame -= elapsed_frame;
        if(m_emit_frame <= 0.0f) {

          Vector3 emit_pos = m_plug.transform.position;
          Quaternion emit_rot = m_plug.transform.rotation;
          var emit_matrix = new rymMatrix3x3();
          emit_matrix.FromQuaternion(ref emit_rot);

          for(; m_emit_frame <= 0.0f; m_emit_frame += 4.0f) {
            float lt = time;
            float timeLv = lt / m_plug.frame_num;

            float nowFrame = -m_emit_frame;
            // A spawn due more than 30 frames ago would already be dead, so it is skipped while
            // the counter still advances.
            if(nowFrame <= 30.0f) {
              Ptcl ptcl = null;

              int find_x = m_find_x, find_y = m_find_y;
              // Scans from the saved cursor, wrapping across blocks, until a free slot is found or
              // PTCL_HEADS slots have been checked; if none is free, ptcl stays null and the spawn
              // is dropped.
              for(int count = PTCL_HEADS; count > 0; ) {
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
                if(++find_y >= BLOCK_NUM)
                  find_y = 0;
              }
              m_find_x = find_x;
              m_find_y = find_y;

              if(ptcl == null)
                continue;

              // The negative age makes the next advancing draw pass set the age to nowFrame
              // instead of adding elapsed_frame, so late spawns catch up.
              ptcl.frame = -nowFrame;
              ptcl.init_pos = emit_pos;
              ptcl.init_rot = emit_matrix;
              // The local offset stays zero, so the quad sits at init_pos.
              ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
              // Bits 16 and 17 of this value later choose horizontal and vertical UV mirroring.
              ptcl.unique = m_rand.GetUIntMax();
            }
          }
        }
      }

      // Runs on every update, even with emission off, so live particles keep aging out.
      Set(elapsed_frame);
    }
    private void Set(float elapsed_frame) {
      Vector3 emit_pos, emit_scl; bool flg_scl = GetTRS(out emit_pos, out _, out emit_scl, out _, out _, out _, out _);
      bool flg_plus = elapsed_frame > 0.0f;

      var uv_u_min = new Vector2(0.0f, 0.0f);
      var uv_u_max = new Vector2(1.0f, 1.0f);
      var uv_u0 = new Vector2();
      var uv_u1 = new Vector2();

      var param_col = m_plug.real_color;
      var wk_col = new Color();
      m_update_color = true;
      wk_col.a = param_col.a;

      Vector3 wk_base_dir0, wk_base_dir1;
      // Both edge vectors come from the camera rotation and are shared by every particle.
      var wk_rot0 = rymFXObject._cam_rot * new Quaternion(0.0f, 0.0f, 0.0f, 1.0f);
      Rot2Vec(out wk_base_dir0, out wk_base_dir1, ref wk_rot0);

      var wk_scl = new Vector3(1.0f, 1.0f, 1.0f);
      Vector2[] draw_uvs = m_uvs;
      Color[] draw_cols = m_colors;

      foreach(var block in m_blocks) {
        if(block == null)
          break;
        if(block.use_count <= 0)
          continue;

        // t counts the block's live particles still to visit, so the loop stops after the last
        // one.
        int t = block.use_count;
        for(int i = PTCL_HEADS - 1; i >= 0; --i) {
          var ptcl = block.ptcls[i];
          if(ptcl.frame == float.MaxValue)
            continue;

          int idx = block.idx_top + i * 4;

          float frameRate;
          // Only an advancing pass ages and frees particles; with elapsed_frame <= 0 they are
          // redrawn at their current age.
          if(flg_plus) {
            float frame;
            if(ptcl.frame >= 0.0f) {
              frame = elapsed_frame;
              ptcl.frame += frame;

            } else {
              frame = -ptcl.frame;
              ptcl.frame = frame;
            }

            if(ptcl.frame > PTCL_FRAME) {
              ClearVtx(idx);
              ptcl.frame = float.MaxValue; block.use_count--; m_active_num--;
              if(--t == 0)
                break;
              continue;
            }

            float wkFrame = ptcl.frame;
            frameRate = wkFrame * PTCL_VELT;

          } else {
            float wkFrame = ptcl.frame;
            frameRate = wkFrame * PTCL_VELT;
          }

          var wk_dir0 = wk_base_dir0;
          var wk_dir1 = wk_base_dir1;

          float scaleX, scaleY;
          {
            float u0 = frameRate;
            // u0 = 2u - u² eases out from 0 to 1. At frameRate 0.5, u0 is 0.75, the scale is 1 -
            // 0.9 * 0.75 = 0.325 and the side is 81.25.
            u0 = -u0 * (u0 - 2.0f);
            scaleX = PTCL_SCALE0 + PTCL_SCALE_OFFS * u0;
            scaleY = PTCL_SCALE0 + PTCL_SCALE_OFFS * u0;
          }
          wk_scl.x = PTCL_SQUARE_SIZE * scaleX;
          wk_scl.y = PTCL_SQUARE_SIZE * scaleY;

          float r, g, b;
          {
            float u0 = frameRate;
            // The first fifth of life ramps from black to white. Up to 0.5, blue drops to 0 and
            // green to 0.502935. The last half fades red and green to 0. At 0.35, u0 is 0.5, so g
            // is about 0.7515 and b is 0.5.
            if(u0 < 0.2f) {
              u0 *= 5.0f;
              r = u0;
              g = u0;
              b = u0;
            } else if(u0 < 0.5f) {
              u0 = (u0 - 0.2f) * (1.0f / 0.3f);
              r = 1;
              g = 1.0f + PTCL_COLOR_OFFS1 * u0;
              b = 1.0f - u0;
            } else {
              u0 = (u0 - 0.5f) * 2f;
              r = 1.0f - u0;
              g = PTCL_COLOR_G1 - PTCL_COLOR_G1 * u0;
              b = 0;
            }
          }
          wk_col.r = param_col.r * r;
          wk_col.g = param_col.g * g;
          wk_col.b = param_col.b * b;

          // A clear bit runs u from 1 to 0, mirroring the texture; bit 17 does the same for v.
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

          Vector3 pos;
          if(flg_scl) {
            pos.x = ptcl.pos.x * emit_scl.x;
            pos.y = ptcl.pos.y * emit_scl.y;
            pos.z = ptcl.pos.z * emit_scl.z;
          } else
            pos = ptcl.pos;
          // Rotates the scaled local offset by the emission rotation, adds the emission position,
          // then subtracts the current emit_pos.
          ptcl.init_rot.GetRotate(out pos, ref pos);
          pos.x += ptcl.init_pos.x;
          pos.y += ptcl.init_pos.y;
          pos.z += ptcl.init_pos.z;
          pos.x -= emit_pos.x;
          pos.y -= emit_pos.y;
          pos.z -= emit_pos.z;

          {
            // Edge vectors grow with the quad size times emit_scl.
            float wkx = wk_scl.x * emit_scl.x;
            float wky = wk_scl.y * emit_scl.y;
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
