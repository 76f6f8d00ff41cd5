/*
 * Runs a pooled particle effect in two steps that Update calls in order before pushing m_verts and
 * m_uvs to m_mesh. Update0 emits particles from the plug's transform while the plug is enabled and
 * CanEmit allows, claiming free slots from m_blocks. Update1 then ages, moves and shades every
 * live particle and writes its four vertices, UVs and color. Particles start on an ellipse and
 * move straight outward with a speed that fades to zero over their life, and drift along a
 * per-particle vector by an amount that grows with the square of their age. They also grow in size
 * and darken from (1, 0.75, 0.5) times the plug color down to black while fading out.
 */
using rhyme;
using UnityEngine;

namespace eel {
  internal class EeL_garage_setting_01p0 : rymFXParticle2Base {
    public EeL_garage_setting_01p0() : base(0) {}

    /// <summary>
    /// One pooled particle. A frame equal to float.MaxValue marks the slot free, and a negative
    /// frame marks a particle emitted this step whose birth lag has not been applied yet. Otherwise
    /// frame is the particle's age, measured against life.
    /// </summary>
    class Ptcl {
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
    /// Sixteen particle slots sharing a vertex range that starts at idx_top; slot i uses the four
    /// vertices from idx_top + 4*i, so a block spans 64 vertices. use_count tracks live slots so
    /// Update1 can skip empty blocks and stop early.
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
    /// A single block, so the pool holds 16 slots.
    /// </summary>
    Block[] m_blocks = new Block[1];

    public override void Init() {
      // m_max_ptcl_num is 10, while the pool below has room for 16 slots.
      m_max_ptcl_num = 10;

      var uvs = new Vector2[] {
        new Vector2(),
        new Vector2(),
        new Vector2(),
        new Vector2(),
      };
      // The first argument, 64/4 = 16, equals the pool's slot count; the zero UVs are overwritten
      // per particle by SetVtxUV in Update1.
      base.InitMesh(64/4, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);

      for (int i = 0;i < 1;i++) {
        // Block i starts at vertex i * 64, after the 16 slots of four vertices in each earlier
        // block.
        m_blocks[i] = new Block(i * 64);
      }
    }

    public override void Update(Camera camera, float elapsed_frame) {
      // Emission and simulation run first, so the arrays assigned below already hold this frame's
      // positions and UVs.
      Update0(elapsed_frame, m_fx.GetCurFrame(), true);

      m_mesh.vertices = m_verts;
      m_mesh.uv       = m_uvs;
    }

    void Update0(float elapsed_frame, float cur_frame, bool enable_skip) {
      float elapsed_from_start = cur_frame - m_plug.start;

      bool enable = m_plug.IsEnable(cur_frame);


      if (enable) {
        if (CanEmit()) {
          // m_emit_frame is a countdown; subtracting the step and emitting while it is at or below
          // zero spreads births over every frame a long step covered.
          m_emit_frame -= elapsed_frame;

          if (m_emit_frame <= 0) {
            Vector3 emit_pos = m_plug.transform.position;

            Quaternion emit_rot = m_plug.transform.rotation;
            var cmat = new rymMatrix3x3();
            cmat.FromQuaternion(ref emit_rot);

            // 座標経由スケール
            Vector3 scale = m_plug.transform.lossyScale;
            // When lossyScale is within 1e-6 of 1 on every axis, scale.x becomes float.MaxValue as
            // a marker and the drift vector is left unscaled; otherwise all three axes scale it.
            scale.x = Mathf.Abs(1.0f - scale.x) < 0.000001f &&
                      Mathf.Abs(1.0f - scale.y) < 0.000001f && 
                      Mathf.Abs(1.0f - scale.z) < 0.000001f ? 
              float.MaxValue : // キャンセル
              scale.x;

            // One birth per whole frame of backlog. Example: m_emit_frame 1 with a step of 2.5
            // gives -1.5, so particles are emitted at -1.5 and -0.5, and the loop stops at 0.5,
            // leaving half a frame until the next birth.
            for (;m_emit_frame <= 0;m_emit_frame++) {
              float fstep = elapsed_from_start;
              var t = fstep / m_plug.frame_num;

              float f = -m_emit_frame;
              // Lifetime is 30 give or take up to 20; a birth lying further in the past than its
              // own lifetime (f > len) is skipped, since it would already be over.
              float len = 30 + m_rand.GetFloatSymmetry(20);
              if (f <= len) {
                Ptcl C = null;

                int find_x = m_find_x;
                int find_y = m_find_y;
                // Scans up to 16 slots from the m_find_x/m_find_y cursor, wrapping across blocks,
                // for a slot whose frame is float.MaxValue. j counts the tries left and is set to
                // 0 on a hit to end the outer loop. When every slot is busy, C stays null and the
                // birth is dropped.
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
                  C.life = len;
                  // On its first pass, Update1 turns this negative value into an age of f; for
                  // example, a particle born 1.5 frames ago starts at frame 1.5.
                  C.frame = -f; // 初期化値の設定

                  C.init_pos = emit_pos;
                  // fv0 comes from cmat, built from the emitter rotation, via GetRotate with (0,
                  // 0.001, 0). Update1 offsets the particle along fv0 by frame*(frame+1)/2, so it
                  // behaves like a constant per-frame acceleration.
                  cmat.GetRotate(out C.fv0, 0, 0.001f, 0);
                  // スケールも
                  if (scale.x != float.MaxValue) {
                    C.fv0.x *= scale.x;
                    C.fv0.y *= scale.y;
                    C.fv0.z *= scale.z;
                  }

                  // The start point lies on an ellipse with radius 12.5 in x and 100 in y; its
                  // normalized direction becomes speed, so each particle travels straight away
                  // from the center.
                  float r = m_rand.GetFloat(Mathf.PI * 2);
                  C.pos.x = rymSinCos.Sin(r) * 12.5f;
                  C.pos.y = rymSinCos.Cos(r) * 100;
                  C.pos.z = 0;

                  float angle = m_rand.GetFloatSymmetry(Mathf.PI * 2);
                  rymUtil.QuaternionZXY(out C.rot, angle, 0, 0);

                  C.speed = C.pos;
                  C.speed.Normalize();

                  float scale_x, scale_y;
                  {
                    // One random offset feeds both axes, keeping each particle square at a base
                    // size between 65 and 85.
                    var rnd = m_rand.GetFloatSymmetry(10);
                    scale_x = 75 + rnd;
                    scale_y = 75 + rnd;
                  }
                  C.scale_x = scale_x;
                  C.scale_y = scale_y;

                  // Bits 0x10000 and 0x20000 of unique later decide whether the UVs are mirrored
                  // in x and y.
                  C.unique = m_rand.GetUIntMax();

                  // パーティクル固有の変化量
                  C.w0 = 4 + m_rand.GetFloatSymmetry(2);
                  // With w1 at 0, the speed weight falls from w0 (2 to 6) to zero at the end of
                  // life.
                  C.w1 = 0;
                }
              }
            }
          }
        }
      }

      // Update1 also runs while the plug is disabled, so live particles keep aging and retire
      // normally.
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
      // GetTRS fills the transform used below; enable1 decides whether particle positions are
      // multiplied by scale.
      bool enable1 = GetTRS(out addpos, out add_rot, out scale, out addmat, out pos, out fv0, out fv1);

      // With a zero or negative step nothing ages or moves; only t is recomputed, and the vertices
      // are rewritten from the stored state.
      bool enable_proc = elapsed_frame > 0;

      var fv0_zero = new Vector2(0, 0);
      var fv1_one  = new Vector2(1, 1);

      var uv0   = new Vector2();
      var uv1   = new Vector2();
      var color = m_plug.real_color;
      var C     = new Color();
      m_update_color = true;

      var rot    = new Quaternion();
      var mag_va = new Vector3(1, 1, 1);

      var mesh_uvs    = m_uvs;
      var mesh_colors = m_colors;
      foreach (var B in m_blocks) {
        if (B == null) break;
        if (B.use_count <= 0) continue;

        // rem counts the live slots still to visit, so the loop can break once the last live
        // particle in this block is handled.
        var rem = B.use_count;
        for (int i = 15;i >= 0;i--) {
          var S = B.ptcls[i];
          if (S.frame == float.MaxValue) continue;
            
          int vtx_idx = B.idx_top + (i << 2);

          float t;
          float ftime1;
          if (enable_proc) {
            float? ftime0;
            // A negative frame means the particle was just emitted: its lag becomes both the step
            // and the new age, instead of adding elapsed_frame.
            if (S.frame >= 0) {
              ftime0 = elapsed_frame;
              S.frame += ftime0.Value;
            } else {
              ftime0   = -S.frame;
              S.frame  = ftime0.Value;
            }
              
            // Once a particle passes its life, its vertices go through ClearVtx and the slot
            // returns to the pool by resetting frame to float.MaxValue.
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
                // The speed weight eases from w0 to w1 with t squared. Example: w0 4, w1 0 and t
                // 0.5 give 4 - 4*0.25 = 3, so the particle moves 3 units per frame along speed.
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
                // -t(t-2) = 2t - t*t eases out from 0 at t 0 to 1 at t 1, so the size grows from
                // its base to 1.5 times it, fastest just after birth.
                t1 = -t1*(t1-2);
                
                scale_x = 1 + 0.5f * t1;
                scale_y = 1 + 0.5f * t1;
              }
              mag_va.x = S.scale_x * scale_x;
              mag_va.y = S.scale_y * scale_y;
            }

            // 色
            {
              float r, g, b;
              {
                float t1 = t;
                // Three linear segments that meet at t 0.2 and 0.4: from (1, 0.753, 0.503) to (1,
                // 0.378, 0.252), then to an even 0.252 grey, then down to black at t 1.
                if (t1 < 0.2f) {
                  t1 *= 5f;

                  r = 1;
                  g = 0.753425f + -0.375734f * t1;
                  b = 0.502935f + -0.250489f * t1;
                } else if (t1 < 0.4f) {
                  t1 = (t1-0.2f) * 5f;

                  r = 1 + -0.747554f * t1;
                  g = 0.377691f + -0.125245f * t1;
                  b = 0.252446f;
                } else {
                  t1 = (t1-0.4f) * 1.66666667f;

                  r = 0.252446f + -0.252446f * t1;
                  g = 0.252446f + -0.252446f * t1;
                  b = 0.252446f + -0.252446f * t1;
                }
              }

              C.r = color.r * r;
              C.g = color.g * g;
              C.b = color.b * b;
            }
            
            {
              float alpha_a;
              {
                float t1 = t;
                // Alpha stays 1 until t 0.25, then falls linearly to 0 at t 1; at t 0.625 it is
                // 0.5.
                if (t1 < 0.1f) {
                  t1 *= 10f;
                  alpha_a = 1;
                } else if (t1 < 0.25f) {
                  t1 = (t1-0.1f) * 6.66666667f;
                  alpha_a = 1;
                } else {
                  t1 = (t1-0.25f) * 1.33333333f;
                  alpha_a = 1 - t1;
                }
              }

              C.a = color.a * alpha_a;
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

            // addpos is added before the drift and removed after it, so the point given to
            // SetVtxPos is the rotated position plus the drift, without addpos.
            addmat.GetRotate(out pos, ref pos);
            pos.x += addpos.x;
            pos.y += addpos.y;
            pos.z += addpos.z;

            {
              float n_frame = S.frame;
              // Growth follows triangular numbers: at frame 10 the offset is 10*0.5*11 = 55 times
              // fv0, which is 0.055 units when fv0 is unscaled.
              var impact = n_frame * 0.5f * (n_frame + 1);

              pos.x += impact * S.fv0.x;
              pos.y += impact * S.fv0.y;
              pos.z += impact * S.fv0.z;
            }

            Rot2VecBB(out fv0, out fv1, ref rot);

            pos.x -= addpos.x;
            pos.y -= addpos.y;
            pos.z -= addpos.z;


            // The edge vectors from Rot2VecBB are scaled on each axis by the particle's current
            // size times the GetTRS scale.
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
