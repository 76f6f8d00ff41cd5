/*
 * Animates a single camera-facing quad for a particle effect. Each Update runs ctrl_elapsed, which
 * counts down the emit timer and claims a free slot from a 16-slot pool, then update_ptcl, which
 * ages every live particle and rewrites its vertices, UVs and colour before the vertex and UV
 * arrays are pushed to the mesh. A slot is free while its frame holds float.MaxValue
 * (3.402823E+38). A fresh particle stores a negative frame that the next update turns into its
 * age. Each particle lives 15 frames, growing from 1x to 5x size while its red and green rise and
 * then fade out.
 */
using UnityEngine;

namespace eel
{
  class EeL_btl_skill_defup_02p1 : rhyme.rymFXParticle2Base
  {
    /// <summary>
    /// Per-slot state: frame is the age in frames, the float.MaxValue sentinel while the slot is
    /// free, or negative for one update after emission.
    /// </summary>
    private class Ptcl
    {
      public Vector3 pos;
      public Vector3 init_pos;
      public uint unique;
      public float frame = 3.402823E+38f;
    }

    /// <summary>
    /// Sixteen slots that share one vertex range; use_count tracks the live slots so update_ptcl
    /// can stop scanning once it has handled them all.
    /// </summary>
    private class Block
    {
      public int use_count;
      public int idx_top;
      public Ptcl[] ptcls = new Ptcl[16];

      public Block(int idx)
      {
        // Each slot owns 4 vertices, so slot i draws at idx_top + i*4 and a block spans 64
        // vertices.
        idx_top = idx;

        for (int i = 0; i != 16; ++i)
          ptcls[i] = new Ptcl();
      }
    }

    private Block[] m_blocks = new Block[1];
    public EeL_btl_skill_defup_02p1() : base(1) { }

    public override void Init()
    {
      m_max_ptcl_num = 1;
      Vector2[] uvs = new Vector2[4] { new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0) };
      // Builds 16 quads tinted yellow (blue 0) times the plug colour; the all-zero UVs are
      // overwritten per particle in update_ptcl.
      InitMesh(16, new Color(1f, 1f, 0f, 1f) * m_plug.real_color, uvs);

      for (int i = 0; i != 1; ++i)
        m_blocks[i] = new Block(i * 64);
    }

    public override void Update(Camera camera, float elapsed_frame)
    {
      // The arrays are reassigned every frame so that edits made by update_ptcl reach the Unity
      // mesh.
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
        m_emit_frame -= elapsed_frame;

        if (m_emit_frame <= 0)
        {
          Vector3 pos = m_plug.transform.position;
          // Runs once for each 30-frame interval that has passed; e.g. a timer of -2 gives one
          // pass with elapsed 2, then becomes 28 and the loop ends.
          for (; m_emit_frame <= 0; m_emit_frame += 30)
          {
            float emit_time = time;
            float n = emit_time / m_plug.frame_num;
            float elapsed = -m_emit_frame;
            // An emit point more than 15 frames old would already be past its lifetime, so it only
            // advances the timer.
            if (elapsed > 15)
              continue;

            // Once m_emit_count reaches 1, later passes only advance the timer.
            if (m_emit_count >= 1)
              continue;
            ++m_emit_count;

            Ptcl ptcl = null;

            int find_x = m_find_x;
            int find_y = m_find_y;

            // rest counts slots left to examine; it is set to 0 on a hit, and running out without
            // a hit leaves ptcl null.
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

            // When the pool is full the emission is dropped.
            if (ptcl == null) continue;
            // A negative frame records how late this emit point is; e.g. elapsed 2 becomes age 2
            // on the next update.
            ptcl.frame = -elapsed;
            ptcl.init_pos = pos;

            ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;

            // Bits 16 and 17 of this value later choose whether the quad's texture is mirrored.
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

      // GetTRS fills the parent translation, scale and rotation; its result selects whether the
      // particle offset is scaled by the parent.
      bool local_mode = GetTRS(out parent_pos, out work, out parent_scale, out mat, out work_pos, out right, out outer);
      // With zero or negative elapsed time, ages stay put but the quads are still rebuilt.
      bool update_frame = elapsed_frame > 0;

      Vector2 uv0 = new Vector2(0f, 0f);
      Vector2 uv1 = new Vector2(1f, 1f);
      Vector2 uv = new Vector2();
      Vector2 tmp_uv = new Vector2();

      Color color = m_plug.real_color;
      Color col = new Color();

      m_update_color = true;
      col.b = 0;
      col.a = color.a;

      Vector3 right_unscaled;
      Vector3 outer_unscaled;
      {
        // Derives right and up axes from the camera rotation so that the quad faces the camera.
        Quaternion qcam = rhyme.rymFXObject._cam_rot * new Quaternion(0, 0, 0, 1);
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
              // A just-emitted particle takes its lateness as its age instead of adding
              // elapsed_frame, so its first step is not counted twice.
              frame = -ptcl.frame;
              ptcl.frame = frame;
            }
            // After 15 frames the quad is cleared and the slot goes back to the pool.
            if (ptcl.frame > 15)
            {
              ClearVtx(vtx_idx);
              ptcl.frame = 3.402823E+38f;
              --block.use_count;
              --m_active_num;
              if (--loop == 0) break;
              continue;
            }
            n = ptcl.frame;
            frame = n * (1f / 15f); // 0 ～ 1.
          }
          else
          {
            n = ptcl.frame;
            frame = n * (1f / 15f); // 0 ～ 1.
          }

          right = right_unscaled;
          outer = outer_unscaled;

          float fx;
          float fy;
          {
            float t = frame;
            // Size rises linearly from 1 to 5; e.g. age 6 gives t 0.4 and size 2.6.
            float s = 1f + (t) * 4;
            fx = s * 1.0f;
            fy = s * 1.0f;
          }
          work_scale.x = fx;
          work_scale.y = fy;

          float r;
          float g;
          {
            float t;
            t = frame;
            // Over the first 10% of life, red and green ease in quadratically to their peak; e.g.
            // t 0.05 gives a factor of 0.25 and r of about 0.157. They then fall linearly to 0 at
            // t 1.
            if (t < 0.1f)
            {
              t = t * 10f;
              t *= t;
              r = 0.62818f * t;
              g = 0.252446f * t;
            }
            else
            {
              t = (t - 0.1f) * (1f / 0.9f);
              r = 0.62818f + (-0.62818f) * t;
              g = 0.252446f + (-0.252446f) * t;
            }
          }
          col.r = color.r * r;
          col.g = color.g * g;

          // uv.
          {
            // A clear bit gives a u range of 1 to 0, and a set bit gives 0 to 1; bit 17 does the
            // same for v.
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

          // Rotates the offset by the parent rotation matrix.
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
            // The quad's half-axes take particle size times the parent x and y scale; z scale is
            // not applied to them.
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

          // Stops once every live particle in the block has been visited.
          if (--loop == 0) break;
        }
      }
    }
  }

}
