/*
 * Emits a stream of stretched quads every 8 frames from a 16-slot pool. Their orientation comes
 * from a fixed quaternion and the parent position through Rot2VecBBY, not from the camera
 * rotation. ctrl_elapsed gives each new particle a random size, and update_ptcl then ages it over
 * 16 frames, narrowing it while it lengthens and fading a warm colour in and out. A slot is free
 * while its frame is float.MaxValue, and a negative frame carries the emit lateness into the first
 * update. Update pushes only vertices to the mesh, so the corner UVs set in Init stay fixed.
 */
using UnityEngine;

namespace eel
{
  class EeL_btl_skill_heal_01p0 : rhyme.rymFXParticle2Base
  {
    /// <summary>
    /// Per-slot state; scale_x and scale_y hold the random base size chosen at emission.
    /// </summary>
    private class Ptcl
    {
      public Vector3 pos;
      public Vector3 init_pos;
      public float frame = 3.402823E+38f;
      public float scale_x;
      public float scale_y;
    }

    private class Block
    {
      public int use_count;
      public int idx_top;
      public Ptcl[] ptcls = new Ptcl[16];

      /// <summary>
      /// Slot i draws at vertices idx_top + i*4, so one block covers 64 vertices.
      /// </summary>
      public Block(int idx)
      {
        idx_top = idx;

        for (int i = 0; i != 16; ++i)
          ptcls[i] = new Ptcl();
      }
    }

    private Block[] m_blocks = new Block[1];
    public EeL_btl_skill_heal_01p0() : base(0) { }

    public override void Init()
    {
      m_max_ptcl_num = 2;
      // Fixed corner UVs covering the whole texture; they are never rewritten afterwards.
      Vector2[] uvs = new Vector2[4] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
      InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);

      for (int i = 0; i != 1; ++i)
        m_blocks[i] = new Block(i * 64);
    }

    public override void Update(Camera camera, float elapsed_frame)
    {
      ctrl_elapsed(elapsed_frame, m_fx.GetCurFrame(), true);

      // 反映.
      m_mesh.vertices = m_verts;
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
          // Runs once per elapsed 8-frame interval; e.g. a timer at -10 gives passes with elapsed
          // 10 and 2, and the timer ends at 6.
          for (; m_emit_frame <= 0; m_emit_frame += 8)
          {
            float emit_time = time;
            float n = emit_time / m_plug.frame_num;
            float elapsed = -m_emit_frame;
            // Emit points older than the 16-frame lifetime are skipped. There is no emit-count
            // check here, so emission repeats while the plug is enabled.
            if (elapsed > 16)
              continue;


            Ptcl ptcl = null;

            int find_x = m_find_x;
            int find_y = m_find_y;

            // rest is the number of slots still to test; a hit forces it to 0, and a full pool
            // drops the emission.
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
            // Negative lateness, converted to age on the first update.
            ptcl.frame = -elapsed;
            ptcl.init_pos = pos;

            ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;

            float scale_x, scale_y;
            {
              // The same random offset is added to both axes, so the base width stays near 2 and
              // the base height near 6.
              float work = m_rand.GetFloatSymmetry(0.1f);
              scale_x = 2f + work;
              scale_y = 6f + work;
            }

            ptcl.scale_x = scale_x;
            ptcl.scale_y = scale_y;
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

      bool local_mode = GetTRS(out parent_pos, out work, out parent_scale, out mat, out work_pos, out right, out outer);
      bool update_frame = elapsed_frame > 0;

      Color color = m_plug.real_color;
      Color col = new Color();

      m_update_color = true;
      col.a = color.a;

      Vector3 right_unscaled;
      Vector3 outer_unscaled;
      {
        // A fixed quaternion stands in for the camera rotation; Rot2VecBBY also takes the parent
        // position.
        Quaternion qcam = new Quaternion(1, 0, 0, -0f); // カメラベクトルを使用しない

        Rot2VecBBY(out right_unscaled, out outer_unscaled, ref qcam, ref parent_pos);
      }

      Vector3 work_scale = new Vector3(1, 1, 1);

      Vector2[] uvs = m_uvs;
      Color[] tcols = m_colors;

      foreach (Block block in m_blocks)
      {
        if( block == null ) break;
        if (block.use_count <= 0) continue;

        int loop = block.use_count;
        // Scans slots from 15 down to 0, counting live ones so it can stop early.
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
              // A newly emitted particle starts at its lateness instead of also adding
              // elapsed_frame.
              frame = -ptcl.frame;
              ptcl.frame = frame;
            }
            // After 16 frames the quad is cleared and the slot is returned.
            if (ptcl.frame > 16)
            {
              ClearVtx(vtx_idx);
              ptcl.frame = 3.402823E+38f;
              --block.use_count;
              --m_active_num;
              if (--loop == 0) break;
              continue;
            }
            n = ptcl.frame;
            frame = n * (1f / 16f); // 0 ～ 1.
          }
          else
          {
            n = ptcl.frame;
            frame = n * (1f / 16f); // 0 ～ 1.
          }

          right = right_unscaled;
          outer = outer_unscaled;

          float fx;
          float fy;
          {
            float t;
            t = frame;
            // Width falls from 1 to 0.1 and height grows from 0.5 to 2, both along t squared; e.g.
            // t 0.5 gives 0.775 and 0.875, so a base of 2 by 6 becomes 1.55 by 5.25.
            t = t * t;
            fx = 1f + (-0.9f) * t;
            fy = 0.5f + 1.5f * t;
          }
          work_scale.x = ptcl.scale_x * fx;
          work_scale.y = ptcl.scale_y * fy;

          float r;
          float g;
          float b;
          {
            float t;
            t = frame;
            // 0 to 20%: ramp up to (0.502935, 0.252446, 0.127202). 20% to 50%: linear fall to
            // about half of that, with blue reaching 0. After that: linear fall to black.
            if (t < 0.2f)
            {
              t = t * 5f;
              r = 0.502935f * t;
              g = 0.252446f * t;
              b = 0.127202f * t;
            }
            else if (t < 0.5f)
            {
              t = (t - 0.2f) * (1f / 0.3f);
              r = 0.502935f + (-0.250489f) * t;
              g = 0.252446f + (-0.125244f) * t;
              b = 0.127202f + (-0.127202f) * t;
            }
            else
            {
              t = (t - 0.5f) * (1f / 0.5f);
              r = 0.252446f + (-0.252446f) * t;
              g = 0.127202f + (-0.127202f) * t;
              b = 0f;
            }
          }
          col.r = color.r * r;
          col.g = color.g * g;
          col.b = color.b * b;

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

          mat.GetRotate(out work_pos, ref work_pos);

          // Rotates the quad's axes by the parent matrix as well as the offset.
          Rot2Vec(ref right, ref outer, ref mat);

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
            zx = work_scale.x * parent_scale.x;
            zy = work_scale.y * parent_scale.y;

            {
              // Shifts the centre back along the up axis by 0.6 times the height; e.g. a height of
              // 5.25 moves it 3.15 units.
              float zl = (-0.6f) * zy;

              work_pos.x += outer.x * zl;
              work_pos.y += outer.y * zl;
              work_pos.z += outer.z * zl;
            }

            right.x = right.x * zx;
            right.y = right.y * zx;
            right.z = right.z * zx;

            outer.x = outer.x * zy;
            outer.y = outer.y * zy;
            outer.z = outer.z * zy;
          }
          SetVtxPos(vtx_idx, ref work_pos, ref right, ref outer);

          SetVtxColor(tcols, vtx_idx, ref col);

          // Stops after the last live particle in the block.
          if (--loop == 0) break;
        }
      }
    }
  }

}
