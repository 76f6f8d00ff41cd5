/*
 * Every 20 frames, Update0 claims a slot for a shape with a fixed 30-frame life, positioned at the
 * local origin. Update1 ages the shape and shrinks its width while its height stays 250. It also
 * ramps the color from black up to white and back down to black. Update runs both steps, then
 * assigns m_verts and m_uvs to m_mesh.
 */
using rhyme;
using UnityEngine;

namespace eel {
  internal class EeL_garage_setting_01p2 : rymFXParticle2Base {
    public EeL_garage_setting_01p2() : base(2) {}

    /// <summary>
    /// Only position, age and a random key are kept; size and color follow from frame alone.
    /// </summary>
    class Ptcl {
      public Vector3 pos;
      public Vector3 init_pos;
      public float   frame = float.MaxValue;
      public uint unique;
    }

    /// <summary>
    /// Sixteen slots whose four vertices each start at idx_top + 4*i; use_count lets Update1 skip
    /// an empty block.
    /// </summary>
    class Block {
      public int use_count;
      public int idx_top;
      public Ptcl[] ptcls = new Ptcl[16];

      public Block(int idx) {
        idx_top = idx;

        for (int i = 0;i < 16;i++) {
          ptcls[i] = new Ptcl();
        }
      }
    }
    /// <summary>
    /// One block of 16 slots; m_max_ptcl_num is set to 1.
    /// </summary>
    Block[] m_blocks = new Block[1];

    public override void Init() {
      m_max_ptcl_num = 1;

      var uvs = new Vector2[] {
        new Vector2(),
        new Vector2(),
        new Vector2(),
        new Vector2(),
      };
      // 64/4 = 16 matches the slot count; SetVtxUV in Update1 replaces the zero UVs.
      base.InitMesh(64/4, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);

      for (int i = 0;i < 1;i++) {
        m_blocks[i] = new Block(i * 64);
      }
    }

    public override void Update(Camera camera, float elapsed_frame) {
      Update0(elapsed_frame, m_fx.GetCurFrame(), true);

      m_mesh.vertices = m_verts;
      m_mesh.uv       = m_uvs;
    }

    void Update0(float elapsed_frame, float cur_frame, bool enable_skip) {
      float elapsed_from_start = cur_frame - m_plug.start;

      bool enable = m_plug.IsEnable(cur_frame);


      if (enable) {
        if (CanEmit()) {
          m_emit_frame -= elapsed_frame;

          if (m_emit_frame <= 0) {
            Vector3 emit_pos = m_plug.transform.position;

            // Births are 20 frames apart. Example: m_emit_frame 5 and a step of 30 give -25, so
            // particles are emitted with lags 25 and 5, and the countdown ends at 15.
            for (;m_emit_frame <= 0;m_emit_frame += 20) {
              float fstep = elapsed_from_start;
              var t = fstep / m_plug.frame_num;

              float f = -m_emit_frame;
              // A birth whose lag is more than the 30-frame life is skipped.
              if (f <= 30) {
                Ptcl C = null;

                int find_x = m_find_x;
                int find_y = m_find_y;
                // Tries all 16 slots from the stored cursor for a free one; if none is free, C
                // stays null and the birth is dropped.
                for (int j = 16;j > 0;) {
                  Block B = m_blocks[find_y];

                  for (;find_x < 16;find_x++) {
                    if (B.ptcls[find_x].frame == float.MaxValue) {
                      C = B.ptcls[find_x];
                      B.use_count++; m_active_num++;
                      m_find_x = find_x + 1;
                      m_find_y = find_y;
                      j = 0;
                      break;
                    }

                    j--;
                  }
                  find_x = 0;
                  if (++find_y >= 1) find_y = 0;
                }
                m_find_x = find_x;
                m_find_y = find_y;

                if (C != null) {
                  C.frame = -f; // 初期化値の設定

                  C.init_pos = emit_pos;
                  // Position is zeroed, so in Update1 scaling and rotating it leave it at the
                  // local origin.
                  C.pos.x = C.pos.y = C.pos.z = 0;

                  // Bits 0x10000 and 0x20000 of unique later choose UV mirroring in x and y.
                  C.unique = m_rand.GetUIntMax();
                }
              }
            }
          }
        }
      }

      Update1(elapsed_frame);
    }

    void Update1(float elapsed_frame) {
      Vector3 pos;
      Vector3 scale;
      Vector3 addpos;
      Quaternion add_rot;
      rymMatrix3x3 addmat;
      Vector3 fv0;
      Vector3 fv1;
      bool enable1 = GetTRS(out addpos, out add_rot, out scale, out addmat, out pos, out fv0, out fv1);

      bool enable_proc = elapsed_frame > 0;

      var fv0_zero = new Vector2(0, 0);
      var fv1_one  = new Vector2(1, 1);

      var uv0   = new Vector2();
      var uv1   = new Vector2();
      var color = m_plug.real_color;
      var C     = new Color();
      m_update_color = true;
      C.a = color.a;

      // Unit x and y axes are the base edge vectors; each particle rotates its own copy with
      // addmat through Rot2Vec.
      fv0 = new Vector3(1, 0, 0);
      fv1 = new Vector3(0, 1, 0);

      var mag_va = new Vector3(1, 1, 1);

      var mesh_uvs    = m_uvs;
      var mesh_colors = m_colors;
      foreach (var B in m_blocks) {
        if (B == null) break;
        if (B.use_count <= 0) continue;

        var rem = B.use_count;
        for (int i = 15;i >= 0;i--) {
          var S = B.ptcls[i];
          if (S.frame == float.MaxValue) continue;
            
          int vtx_idx = B.idx_top + (i << 2);

          float f;
          float t;
          if (enable_proc) {
            float ftime0;
            // A negative frame is the birth lag of a fresh particle and becomes its age; otherwise
            // the step is added.
            if (S.frame >= 0) {
              ftime0   = elapsed_frame;
              S.frame += ftime0;
            } else {
              ftime0   = -S.frame;
              S.frame  = ftime0;
            }
              
            // Lifetime is a constant 30 frames, the same limit Update0 uses to skip stale births.
            if (S.frame > 30) {
              ClearVtx(vtx_idx);

              S.frame = float.MaxValue; B.use_count--; m_active_num--;
              if (--rem == 0) break;
              continue;
            }

            f = S.frame;
            // 0.033333 is about 1/30, so t runs from 0 at birth to 1 at the 30-frame end.
            t = f * 0.033333f;
          } else {
            f = S.frame;
            t = f * 0.033333f;
          }

          //  頂点
          {
            Vector3 cur_fv0 = fv0;
            Vector3 cur_fv1 = fv1;
            {
              float offs_x;
              {
                var t1 = t;
                t1 = -t1*(t1-2);
                
                // The width factor eases from 1 to 0.1, so the x size goes from 250 to 25. At t
                // 0.5, 2t - t*t is 0.75 and the x size is 250*(1 - 0.675) = 81.25.
                offs_x = 1f + -0.9f * t1;
              }

              mag_va.x = 250 * offs_x;
              mag_va.y = 250;
            }

            // 色
            {
              float r, g, b;
              {
                float t1;
                // Brightness ramps evenly from black to white by t 0.2. Blue then drops to 0 and
                // green to about 0.503 by t 0.5, and every channel reaches 0 at t 1.
                if (t < 0.2f) {
                  t1 = t * 5f;
                  
                  r = t1;
                  g = t1;
                  b = t1;
                } else if (t < 0.5f) {
                  t1 = (t-0.2f) * 3.33333333f;
                  
                  r = 1;
                  g = 1 + -0.497065f * t1;
                  b = 1 - t1;
                } else {
                  t1 = (t-0.5f) * 2f;
                  
                  r = 1 - t1;
                  g = 0.502935f + -0.502935f * t1;
                  b = 0;
                }
              }
              C.r = color.r * r;
              C.g = color.g * g;
              C.b = color.b * b;
            }

            //  UV
            if ((S.unique & 0x10000) == 0) {
              uv0.x = fv1_one.x;
              uv1.x = fv0_zero.x;
            } else {
              uv0.x = fv0_zero.x;
              uv1.x = fv1_one.x;
            }
            if ((S.unique & 0x20000) == 0) {
              uv0.y = fv1_one.y;
              uv1.y = fv0_zero.y;
            } else {
              uv0.y = fv0_zero.y;
              uv1.y = fv1_one.y;
            }

            //  位置
            if (enable1) {
              pos.x = S.pos.x * scale.x;
              pos.y = S.pos.y * scale.y;
              pos.z = S.pos.z * scale.z;
            } else {
              pos = S.pos;
            }

            addmat.GetRotate(out pos, ref pos);
            Rot2Vec(ref cur_fv0, ref cur_fv1, ref addmat);

            // Adding and then subtracting addpos leaves pos unchanged, so SetVtxPos receives the
            // scaled, rotated particle position.
            pos.x += addpos.x;
            pos.y += addpos.y;
            pos.z += addpos.z;

            pos.x -= addpos.x;
            pos.y -= addpos.y;
            pos.z -= addpos.z;


            // The rotated edge vectors are scaled by the width and height times the GetTRS scale.
            float fsx = mag_va.x * scale.x;
            float fsy = mag_va.y * scale.y;

            cur_fv0.x *= fsx; cur_fv0.y *= fsx; cur_fv0.z *= fsx;
            cur_fv1.x *= fsy; cur_fv1.y *= fsy; cur_fv1.z *= fsy;

            SetVtxPos(vtx_idx, ref pos, ref cur_fv0, ref cur_fv1);
          }

          SetVtxUV(mesh_uvs, vtx_idx, ref uv0, ref uv1);
          SetVtxColor(mesh_colors, vtx_idx, ref C);

          // rem reaching zero means no live slot remains below, so the scan of this block ends.
          if (--rem == 0) break;
        }
      }
    }
  }
}
