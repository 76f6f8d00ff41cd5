/*
 * Animates one camera-facing quad drawn from a 16-slot particle pool. Each Update, ctrl_elapsed
 * advances the 30-frame emit timer and claims a free slot, then update_ptcl ages the live
 * particles and rewrites their vertices, UVs and colour, after which the vertex and UV arrays are
 * pushed to the mesh. A slot is free while its frame equals float.MaxValue, and a fresh particle
 * carries a negative frame until its first update. Each particle lives 12 frames: it swells to
 * double size and shrinks back, flashing white before turning orange-red and fading out.
 */
using UnityEngine;

namespace eel
{
  class EeL_btl_skill_defup_02p2 : rhyme.rymFXParticle2Base
  {
    /// <summary>
    /// Per-slot state; frame is the age in frames, the float.MaxValue sentinel when the slot is
    /// free, or negative right after emission.
    /// </summary>
    private class Ptcl
    {
      public Vector3 pos;
      public Vector3 init_pos;
      public uint unique;
      public float frame = 3.402823E+38f;
    }

    /// <summary>
    /// Groups 16 slots over one vertex range; use_count lets update_ptcl stop after the last live
    /// slot.
    /// </summary>
    private class Block
    {
      public int use_count;
      public int idx_top;
      public Ptcl[] ptcls = new Ptcl[16];

      public Block(int idx)
      {
        // Slot i uses vertices idx_top + i*4; with 16 slots a block spans the 64 vertices given by
        // the i*64 below.
        idx_top = idx;

        for (int i = 0; i != 16; ++i)
          ptcls[i] = new Ptcl();
      }
    }

    private Block[] m_blocks = new Block[1];
    public EeL_btl_skill_defup_02p2() : base(2) { }

    public override void Init()
    {
      m_max_ptcl_num = 1;
      Vector2[] uvs = new Vector2[4] { new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0) };
      // Creates 16 quads with a white tint times the plug colour; the zero UVs are replaced per
      // particle later.
      InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);

      for (int i = 0; i != 1; ++i)
        m_blocks[i] = new Block(i * 64);
    }

    public override void Update(Camera camera, float elapsed_frame)
    {
      // The arrays are reassigned after the update so that the new vertices and UVs reach the
      // Unity mesh.
      ctrl_elapsed(elapsed_frame, m_fx.GetCurFrame(), true);

      // 反映.
      m_mesh.vertices = m_verts;
      m_mesh.uv = m_uvs;
    }

    private void ctrl_elapsed(float elapsed_frame, float cur_frame, bool enable_skip)
    {
      float time = cur_frame - m_plug.start;

      bool enable;
      {
        enable = m_plug.IsEnable(cur_frame);
      }

      // emit control.
      if (enable && CanEmit())
      {
        // The timer counts down; at or below zero one or more emit points are due.
        m_emit_frame -= elapsed_frame;

        if (m_emit_frame <= 0)
        {
          Vector3 pos = m_plug.transform.position;
          // One pass per 30-frame interval elapsed; e.g. a timer at -5 gives elapsed 5, then 25
          // ends the loop.
          for (; m_emit_frame <= 0; m_emit_frame += 30)
          {
            float emit_time = time;
            float n = emit_time / m_plug.frame_num;
            float elapsed = -m_emit_frame;
            // An emit point older than the 12-frame lifetime would already be dead, so it is
            // skipped.
            if (elapsed > 12)
              continue;

            // Once one particle has been emitted, later passes only move the timer.
            if (m_emit_count >= 1)
              continue;
            ++m_emit_count;

            Ptcl ptcl = null;

            int find_x = m_find_x;
            int find_y = m_find_y;

            // rest is the number of slots left to test; a hit sets it to 0, and a full pool leaves
            // ptcl null.
            for (int rest = 16; rest > 0; )
            {
              Block block = m_blocks[find_y];
              for (; find_x < 16; ++find_x, --rest)
              {
                if (block.ptcls[find_x].frame != 3.402823E+38f) continue;

                // found.
                ptcl = block.ptcls[find_x];
                ++block.use_count;
                ++m_active_num;
                m_find_x = find_x + 1;
                m_find_y = find_y;
                rest = 0;
                break;
              }

              find_x = 0;
              if (++find_y >= 1) find_y = 0;
            }

            m_find_x = find_x;
            m_find_y = find_y;

            if (ptcl == null) continue;
            // The negative lateness becomes the particle's age on its first update_ptcl pass.
            ptcl.frame = -elapsed;
            ptcl.init_pos = pos;

            ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;

            // Random bits; bits 16 and 17 mirror the texture horizontally and vertically.
            ptcl.unique = m_rand.GetUIntMax();
          }
        }
      }

      update_ptcl(elapsed_frame);
    }

    private void update_ptcl(float elapsed_frame)
    {
      Vector3 parent_pos;
      Vector3 parent_scale;
      rhyme.rymMatrix3x3 mat;

      Vector3 right;
      Vector3 outer;
      Vector3 work_pos;
      Quaternion work;

      // Gets the parent position, scale and rotation matrix; the result decides whether the
      // particle offset is multiplied by the parent scale.
      bool local_mode = GetTRS(out parent_pos, out work, out parent_scale, out mat, out work_pos, out right, out outer);
      // If time did not advance, ages are kept but the quads are still redrawn.
      bool update_frame = elapsed_frame > 0;

      Vector2 uv0 = new Vector2(0f, 0f);
      Vector2 uv1 = new Vector2(1f, 1f);
      Vector2 uv = new Vector2();
      Vector2 tmp_uv = new Vector2();

      Color color = m_plug.real_color;
      Color col = new Color();

      m_update_color = true;
      col.a = color.a;

      Vector3 right_unscaled;
      Vector3 outer_unscaled;
      {
        Quaternion qcam = rhyme.rymFXObject._cam_rot * new Quaternion(0, 0, 0, 1);
        // Uses the camera rotation for the quad axes, so the quad always faces the camera.
        Rot2Vec(out right_unscaled, out outer_unscaled, ref qcam);
      }

      Vector3 work_scale = new Vector3(1, 1, 1);

      Vector2[] uvs = m_uvs;
      Color[] tcols = m_colors;

      foreach (Block block in m_blocks)
      {
        if( block == null ) break;
        if (block.use_count <= 0) continue;

        int loop = block.use_count;
        for (int i = 15; i >= 0; --i)
        {
          Ptcl ptcl = block.ptcls[i];
          if (ptcl.frame == 3.402823E+38f) continue;
          int vtx_idx = block.idx_top + (i << 2);

          float n;
          float frame;
          // Lifecycle update
          if (update_frame)
          {
            // Life update.
            if (ptcl.frame >= 0)
            {
              frame = elapsed_frame;
              ptcl.frame += frame;
            }
            else
            {
              // A new particle starts at its lateness rather than adding elapsed_frame on top.
              frame = -ptcl.frame;
              ptcl.frame = frame;
            }
            // Beyond 12 frames the quad is hidden and the slot and counters are released.
            if (ptcl.frame > 12)
            {
              ClearVtx(vtx_idx);
              ptcl.frame = 3.402823E+38f;
              --block.use_count;
              --m_active_num;
              if (--loop == 0) break;
              continue;
            }
            n = ptcl.frame;
            // Normalises the age to 0..1; e.g. age 3 gives 0.25.
            frame = n * (1f / 12f); // 0 ～ 1.
          }
          else
          {
            n = ptcl.frame;
            frame = n * (1f / 12f); // 0 ～ 1.
          }

          right = right_unscaled;
          outer = outer_unscaled;

          float fx;
          float fy;
          {
            float t;
            t = frame;
            // Over the first quarter of life the size eases out from 1 to 2 using -t(t-2); e.g. t
            // 0.125 gives 0.75, so the size is 1.75. The size then falls quadratically back to 1
            // by t 1, and both branches give 2 at t 0.25.
            if (t < 0.25f)
            {
              t = t * 4f;
              t = (-t) * (t - 2f);
              fx = 1f + t;
              fy = 1f + t;
            }
            else
            {
              t = (t - 0.25f) * (1f / 0.75f);
              t *= t;
              fx = 2f - t;
              fy = 2f - t;
            }
          }
          work_scale.x = fx;
          work_scale.y = fy;

          float r;
          float g;
          float b;
          {
            float t;
            t = frame;
            // 0 to 10%: all channels ramp linearly to white. 10% to 40%: green falls quadratically
            // to 0.252446 and blue to 0. After 40%: red and green fall linearly to 0. Each
            // boundary joins with no jump.
            if (t < 0.1f)
            {
              t = t * 10f;
              r = t;
              g = t;
              b = t;
            }
            else if (t < 0.4f)
            {
              t = (t - 0.1f) * (1f / 0.3f);
              t *= t;
              r = 1f;
              g = 1f + (-0.747554f) * t;
              b = 1f + (-1f) * t;
            }
            else
            {
              t = (t - 0.4f) * (1f / 0.6f);
              r = 1f + (-1f) * t;
              g = 0.252446f + (-0.252446f) * t;
              b = 0f;
            }
          }
          col.r = color.r * r;
          col.g = color.g * g;
          col.b = color.b * b;

          // uv.
          {
            // A clear bit maps u from 1 to 0, and a set bit from 0 to 1; bit 17 does the same for
            // v.
            if ((ptcl.unique & (1 << 16)) == 0)
            {
              uv.x = uv1.x; tmp_uv.x = uv0.x;
            }
            else
            {
              uv.x = uv0.x; tmp_uv.x = uv1.x;
            }

            if ((ptcl.unique & (1 << 17)) == 0)
            {
              uv.y = uv1.y; tmp_uv.y = uv0.y;
            }
            else
            {
              uv.y = uv0.y; tmp_uv.y = uv1.y;
            }
          }

          // work_pos.
          if (local_mode)
          {
            work_pos.x = ptcl.pos.x * parent_scale.x;
            work_pos.y = ptcl.pos.y * parent_scale.y;
            work_pos.z = ptcl.pos.z * parent_scale.z;
          }
          else
          {
            work_pos = ptcl.pos;
          }

          // Applies the parent rotation to the particle offset.
          mat.GetRotate(out work_pos, ref work_pos);

          work_pos.x += parent_pos.x;
          work_pos.y += parent_pos.y;
          work_pos.z += parent_pos.z;
          work_pos.x -= parent_pos.x;
          work_pos.y -= parent_pos.y;
          work_pos.z -= parent_pos.z;

          // Set vtx.
          {
            float zx;
            float zy;
            // Scales the quad's half-axes by size times the parent x and y scale only.
            zx = work_scale.x * parent_scale.x;
            zy = work_scale.y * parent_scale.y;

            right.x = right.x * zx;
            right.y = right.y * zx;
            right.z = right.z * zx;

            outer.x = outer.x * zy;
            outer.y = outer.y * zy;
            outer.z = outer.z * zy;
          }
          SetVtxPos(vtx_idx, ref work_pos, ref right, ref outer);

          SetVtxUV(uvs, vtx_idx, ref uv, ref tmp_uv);
          SetVtxColor(tcols, vtx_idx, ref col);

          // Ends the block scan once all of its live particles are handled.
          if (--loop == 0) break;
        }
      }
    }
  }

}
