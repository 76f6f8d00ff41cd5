/*
 * Emits and animates a pool of 32 particles that step through a 4x4 texture sheet. Update0 spawns
 * particles at the plug's transform; as the plug's own timeline advances, it spaces births further
 * apart and cuts their outward speed. Update1 ages each particle, picks its sheet cell from life
 * progress, and writes its vertices, UVs and color. Each particle keeps the emitter position and
 * rotation it was born with, so live particles stay where they were emitted. Update runs both
 * steps and then assigns m_verts and m_uvs to m_mesh.
 */
using rhyme;
using UnityEngine;

namespace eel {
  internal class EeL_garage_setting_01p1 : rymFXParticle2Base {
    public EeL_garage_setting_01p1() : base(1) {}

    /// <summary>
    /// init_pos and init_rot freeze the emitter's position and rotation at birth; Update1 places
    /// the particle with them rather than with the current transform.
    /// </summary>
    class Ptcl {
      public Vector3 pos;
      public Vector3 init_pos;
      public rymMatrix3x3 init_rot;
      /// <summary>
      /// float.MaxValue marks a free slot, a negative value is a birth lag still to be applied, and
      /// otherwise this is the age counted against life.
      /// </summary>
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
    /// Sixteen slots whose vertices start at idx_top, four per slot; use_count lets Update1 skip
    /// empty blocks and stop early.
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
    /// Two blocks of 16 give 32 slots, matching InitMesh's 64/2 and the 32-slot search in Update0,
    /// while m_max_ptcl_num is 24.
    /// </summary>
    Block[] m_blocks = new Block[2];

    public override void Init() {
      m_max_ptcl_num = 24;

      var uvs = new Vector2[] {
        new Vector2(),
        new Vector2(),
        new Vector2(),
        new Vector2(),
      };
      base.InitMesh(64/2, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);

      for (int i = 0;i < 2;i++) {
        // Block 1 starts at vertex 64, right after block 0's 16 slots of four vertices.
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

            Quaternion emit_rot = m_plug.transform.rotation;
            var cmat = new rymMatrix3x3();
            cmat.FromQuaternion(ref emit_rot);

            // 座標経由スケール
            Vector3 scale = m_plug.transform.lossyScale;
            // A lossyScale within 1e-6 of 1 on all axes sets scale.x to float.MaxValue, which
            // tells emission to leave fv0 unscaled.
            scale.x = Mathf.Abs(1.0f - scale.x) < 0.000001f &&
                      Mathf.Abs(1.0f - scale.y) < 0.000001f && 
                      Mathf.Abs(1.0f - scale.z) < 0.000001f ? 
              float.MaxValue : // キャンセル
              scale.x;

            // Each pass emits at most one particle, then adds an interval of 1 to 2 frames,
            // computed from t at the end of the loop body.
            while (m_emit_frame <= 0) {
              float fstep = elapsed_from_start;
              // t is the plug's progress: frames since m_plug.start divided by frame_num. It
              // drives both the speed factor and the birth spacing.
              var t = fstep / m_plug.frame_num;

              float f = -m_emit_frame;
              // Lifetime is 32 give or take up to 8; births further in the past than that are
              // skipped, but they still advance m_emit_frame.
              float len = 32 + m_rand.GetFloatSymmetry(8);
              if (f <= len) {
                Ptcl C = null;

                int find_x = m_find_x;
                int find_y = m_find_y;
                // Up to 32 slots are tried across both blocks, starting at the stored cursor; a
                // full pool leaves C null and drops this birth.
                for (int j = 32;j > 0;) {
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
                  if (++find_y >= 2) find_y = 0;
                }
                m_find_x = find_x;
                m_find_y = find_y;

                if (C != null) {
                  C.life = len;
                  C.frame = -f; // 初期化値の設定

                  C.init_pos = emit_pos;
                  // The birth rotation is copied into the particle. Applied to (0, 0.4, 0), it
                  // gives fv0, which Update1 multiplies by a triangular frame count.
                  C.init_rot = cmat;
                  C.init_rot.GetRotate(out C.fv0, 0, 0.4f, 0);
                  // スケールも
                  if (scale.x != float.MaxValue) {
                    C.fv0.x *= scale.x;
                    C.fv0.y *= scale.y;
                    C.fv0.z *= scale.z;
                  }

                  // The start point lies on an ellipse with radius 10 in x and 100 in y;
                  // normalized, it becomes the outward direction of travel.
                  float r = m_rand.GetFloat(Mathf.PI * 2);
                  C.pos.x = rymSinCos.Sin(r) * 10;
                  C.pos.y = rymSinCos.Cos(r) * 100;
                  C.pos.z = 0;

                  float angle = m_rand.GetFloatSymmetry(Mathf.PI * 2);
                  rymUtil.QuaternionZXY(out C.rot, angle, 0, 0);

                  C.speed = C.pos;
                  C.speed.Normalize();

                  // 上に行くほど
                  {
                    float mul;
                    {
                      float t1 = t;
                      // The speed factor drops linearly from 1 at t 0 to 0.1 at t 0.5 and stays at
                      // 0.1 afterwards; at t 0.25 it is 0.55.
                      if (t1 < 0.5f) {
                        t1 *= 2f;
                        mul = 1 + -0.9f * t1;
                      } else {
                        t1 = (t1-0.5f) * 2f;
                        mul = 0.1f;
                      }
                    }

                    C.speed.x *= mul;
                    C.speed.y *= mul;
                    C.speed.z *= mul;
                  }

                  float scale_x, scale_y;
                  {
                    // One random offset feeds both axes, so the base size is square and lies
                    // between 40 and 60.
                    var rnd = m_rand.GetFloatSymmetry(10);
                    scale_x = 50 + rnd;
                    scale_y = 50 + rnd;
                  }
                  C.scale_x = scale_x;
                  C.scale_y = scale_y;

                  // Bits 0x10000 and 0x20000 of unique pick UV mirroring in x and y.
                  C.unique = m_rand.GetUIntMax();

                  // パーティクル固有の変化量
                  C.w0 = 4 + m_rand.GetFloatSymmetry(2);
                  // With w1 at 0, the speed weight falls from w0 (2 to 6) to zero over life.
                  C.w1 = 0;
                }
              }

              // 下部の方が個数が増える
              {
                float mul;
                {
                  // The interval between births grows as 1 + (2t)^2 up to t 0.5 and is 2
                  // afterwards. Example: t 0.25 gives 1 + 0.25 = 1.25 frames, so births are
                  // densest early in the plug's timeline.
                  if (t < 0.5f) {
                    mul = 2 * t;
                    mul = mul * mul;
                    mul = 1 + mul;
                  } else {
                    t = (t-0.5f) * 2;
                    mul = 2;
                  }
                }

                // Adding at least 1 ensures the countdown climbs above zero and the while loop
                // ends.
                m_emit_frame += mul >= 1 ? mul : 1;
              }
            }
          }
        }
      }

      // Update1 runs whether or not the plug is enabled, so live particles keep aging and retire.
      Update1(elapsed_frame);
    }

    /// <summary>
    /// Top-left corners of the 16 cells of a 4x4 sheet, each cell 0.25 wide. The first row sits at
    /// y 0.75 and later rows step down to y 0, ordered left to right within a row.
    /// </summary>
    static Vector2[] ms_uvs = new Vector2[] {
      new Vector2(0 * 0.25f, 3 * 0.25f),
      new Vector2(1 * 0.25f, 3 * 0.25f),
      new Vector2(2 * 0.25f, 3 * 0.25f),
      new Vector2(3 * 0.25f, 3 * 0.25f),

      new Vector2(0 * 0.25f, 2 * 0.25f),
      new Vector2(1 * 0.25f, 2 * 0.25f),
      new Vector2(2 * 0.25f, 2 * 0.25f),
      new Vector2(3 * 0.25f, 2 * 0.25f),

      new Vector2(0 * 0.25f, 1 * 0.25f),
      new Vector2(1 * 0.25f, 1 * 0.25f),
      new Vector2(2 * 0.25f, 1 * 0.25f),
      new Vector2(3 * 0.25f, 1 * 0.25f),
      
      new Vector2(0 * 0.25f, 0 * 0.25f),
      new Vector2(1 * 0.25f, 0 * 0.25f),
      new Vector2(2 * 0.25f, 0 * 0.25f),
      new Vector2(3 * 0.25f, 0 * 0.25f),
    };

    void Update1(float elapsed_frame) {
      Vector3 pos;
      Vector3 scale;
      Vector3 addpos;
      Quaternion add_rot;
      rymMatrix3x3 addmat;
      Vector3 fv0;
      Vector3 fv1;
      // GetTRS supplies addpos and scale for the steps below; enable1 decides whether particle
      // positions are scaled.
      bool enable1 = GetTRS(out addpos, out add_rot, out scale, out addmat, out pos, out fv0, out fv1);

      // A zero or negative step leaves every particle's age and position untouched; only t is
      // recomputed.
      bool enable_proc = elapsed_frame > 0;

      var fv0_zero = new Vector2(0, 0);
      var fv1_one  = new Vector2(1, 1);

      var uv0   = new Vector2();
      var uv1   = new Vector2();
      var color = m_plug.real_color;
      var C     = new Color();
      m_update_color = true;
      // Red and alpha come straight from the plug color for every particle; only green and blue
      // change with age.
      C.r = color.r;
      C.a = color.a;

      var rot    = new Quaternion();
      var mag_va = new Vector3(1, 1, 1);

      var mesh_uvs    = m_uvs;
      var mesh_colors = m_colors;
      foreach (var B in m_blocks) {
        if (B == null) break;
        if (B.use_count <= 0) continue;

        // rem counts the live slots left in this block, so the scan stops after the last live one.
        var rem = B.use_count;
        for (int i = 15;i >= 0;i--) {
          var S = B.ptcls[i];
          if (S.frame == float.MaxValue) continue;
            
          int vtx_idx = B.idx_top + (i << 2);

          float t;
          float ftime1;
          if (enable_proc) {
            float? ftime0;
            // A negative frame is a fresh particle's birth lag; it becomes both this step's time
            // and the particle's age.
            if (S.frame >= 0) {
              ftime0   = elapsed_frame;
              S.frame += ftime0.Value;
            } else {
              ftime0   = -S.frame;
              S.frame  = ftime0.Value;
            }
              
            // An expired particle has its vertices cleared and its slot freed by resetting frame
            // to float.MaxValue.
            if (S.frame > S.life) {
              ClearVtx(vtx_idx);

              S.frame = float.MaxValue; B.use_count--; m_active_num--;
              if (--rem == 0) break;
              continue;
            }

            {
              float f     = S.frame;
              float life  = S.life;
              t          = f / life;

              float weight;
              {
                float t2 = t;
                t2   *= t2;
                // The speed weight is w0 + (w1 - w0) * t^2. For example, w0 5 and t 0.8 give 5 -
                // 5*0.64 = 1.8 units per frame.
                weight = S.w0 + (S.w1 - S.w0) * t2;
              }

              ftime1 = weight * ftime0.Value;
            }
            
            S.pos.x += S.speed.x * ftime1;
            S.pos.y += S.speed.y * ftime1;
            S.pos.z += S.speed.z * ftime1;
          } else {
            float f     = S.frame;
            float life  = S.life;
            t          = f / life;
          }

          //  頂点
          {
            rot = S.rot;

            {
              float scale_x, scale_y;
              {
                var t1 = t;
                t1 = -t1*(t1-2);
                
                // The size factor falls from 1.2 at birth to 1.0 at end of life, following the
                // ease-out 2t - t*t.
                scale_x = 1.2f + -0.2f * t1;
                scale_y = 1.2f + -0.2f * t1;
              }
              mag_va.x = S.scale_x * scale_x;
              mag_va.y = S.scale_y * scale_y;
            }

            // 色
            {
              float g, b;
              {
                var t1 = t;
                t1 = -t1*(t1-2);

                // At the end of life, green is 1 - 0.747554 = 0.252446 of the plug's green and
                // blue is 0, both easing out.
                g = 1 + -0.747554f * t1;
                b = 1 - t1;
              }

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
            
            {
              // The cell index grows with life: t 0.5 gives (uint)7.9995 = 7, the cell at (0.75,
              // 0.5). Using 15.999 keeps t 1 on index 15.
              uint uv_idx = (uint)(15.999f*t);
              
              if ((S.unique & 0x10000) == 0) {
                // When the bit is clear, uv0.x starts at 1, so uv0.x becomes cell.x + 0.25 and
                // uv1.x becomes cell.x. Otherwise uv0.x is cell.x and uv1.x is cell.x + 0.25. Both
                // cover the same 0.25-wide cell, with the ends swapped.
                uv0.x  = uv0.x - (1-ms_uvs[uv_idx].x) + 0.25f;
                uv1.x = uv0.x - 0.25f;
              } else {
                uv0.x  = uv0.x + ms_uvs[uv_idx].x;
                uv1.x = uv0.x + 0.25f;
              }
              if ((S.unique & 0x20000) == 0) {
                uv0.y  = uv0.y - (1-ms_uvs[uv_idx].y) + 0.25f;
                uv1.y = uv0.y - 0.25f;
              } else {
                uv0.y  = uv0.y + ms_uvs[uv_idx].y;
                uv1.y = uv0.y + 0.25f;
              }
            }

            //  位置
            if (enable1) {
              pos.x = S.pos.x * scale.x;
              pos.y = S.pos.y * scale.y;
              pos.z = S.pos.z * scale.z;
            } else {
              pos = S.pos;
            }

            // The particle is placed with its own birth rotation and birth position, not with
            // addmat.
            S.init_rot.GetRotate(out pos, ref pos);
            pos.x += S.init_pos.x;
            pos.y += S.init_pos.y;
            pos.z += S.init_pos.z;

            {
              float n_frame = S.frame;
              // Drift starts only after the first frame because n is frame - 1. Frame 11 gives
              // 10*0.5*11 = 55 times fv0, which is 22 units when fv0 is unscaled.
              if (n_frame >= 1) {
                n_frame--;
                
                var impact = n_frame * 0.5f * (n_frame + 1);

                pos.x += impact * S.fv0.x;
                pos.y += impact * S.fv0.y;
                pos.z += impact * S.fv0.z;
              }
            }

            Rot2Vec(out fv0, out fv1, ref rot);

            // Subtracting addpos from GetTRS makes the point handed to SetVtxPos relative to
            // addpos.
            pos.x -= addpos.x;
            pos.y -= addpos.y;
            pos.z -= addpos.z;


            // The edge vectors from Rot2Vec are scaled by the particle's size times the GetTRS
            // scale on each axis.
            float fsx = mag_va.x * scale.x;
            float fsy = mag_va.y * scale.y;

            fv0.x *= fsx; fv0.y *= fsx; fv0.z *= fsx;
            fv1.x *= fsy; fv1.y *= fsy; fv1.z *= fsy;

            SetVtxPos(vtx_idx, ref pos, ref fv0, ref fv1);
          }

          SetVtxUV(mesh_uvs, vtx_idx, ref uv0, ref uv1);
          SetVtxColor(mesh_colors, vtx_idx, ref C);

          if (--rem == 0) break;
        }
      }
    }
  }
}
