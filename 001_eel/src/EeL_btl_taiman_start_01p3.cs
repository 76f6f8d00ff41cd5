/*
 * Emits bursts of streak particles that start on a 50-unit circle around the emitter, fly outward
 * and sag along a direction fixed at emission. Each is drawn as a quad stretched along its motion
 * and turned toward the camera. Update calls Emit, which every 2 frames tries to place 4 particles
 * into free slots of two 16-slot blocks and then calls Execute. Execute moves each live particle,
 * frees those past their own life and writes positions and colors; Update pushes only vertices to
 * the mesh, so UVs stay as set in Init. float.MaxValue marks a free slot in frame, and in
 * prev_pos.x and move_dir.x it means no history yet.
 */
namespace eel
{
	// EeL_btl_taiman_start : 0.0.0p3
	// NumberOfParticleEmit = 30
	// $(paramNumberOfParticleEmit) = 30
	// $(argb_ToolColor) = 0xffffffff
	// $(argb_UserColor) = 0xffffffff
  internal class EeL_btl_taiman_start_01p3 : rhyme.rymFXParticle2Base
  {
    /// <summary>
    /// life is a per-particle lifetime of 15 to 25 frames, and speed is the outward direction times
    /// 1 to 2. fv0 is the sag vector fixed at emission. w0/w1 are the start and end width factors
    /// and w2/w3 the start and end length factors. prev_pos and move_dir hold the last recorded
    /// position and unit travel direction.
    /// </summary>
    private class Ptcl
    {
      public UnityEngine.Vector3 pos;
      public UnityEngine.Vector3 init_pos;
      public float frame = 3.402823E+38f;
      public float life;
      public UnityEngine.Vector3 speed;
      public UnityEngine.Vector3 prev_pos;
      public UnityEngine.Vector3 move_dir;
      public UnityEngine.Vector3 fv0;
      public float w0;
      public float w1;
      public float w2;
      public float w3;

      public Ptcl()
      {
      }
    }

    /// <summary>
    /// 16 slots whose quads start at vertex idx_top, four vertices each. use_count must match the
    /// number of live slots for Execute's early exit.
    /// </summary>
    private class Block
    {
      public int use_count;
      public int idx_top;

      public EeL_btl_taiman_start_01p3.Ptcl[] ptcls = new EeL_btl_taiman_start_01p3.Ptcl[16];

      public Block(int idx)
      {
        this.idx_top = idx;
        for (int i = 0; i < 16; i ++)
        {
          this.ptcls[i] = new EeL_btl_taiman_start_01p3.Ptcl();
        }
      }
    }

    /// <summary>
    /// Two blocks give 32 slots for up to 30 particles.
    /// </summary>
    private EeL_btl_taiman_start_01p3.Block[] m_blocks = new EeL_btl_taiman_start_01p3.Block[2];

    public EeL_btl_taiman_start_01p3() : base(7)
    {
    }

    public override void Init()
    {
      this.m_max_ptcl_num = 30;
      UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
      {
        new UnityEngine.Vector2(0f, 0f),
        new UnityEngine.Vector2(1f, 0f),
        new UnityEngine.Vector2(0f, 1f),
        new UnityEngine.Vector2(1f, 1f)
      };
      // 32 matches the 2×16 slots. These fixed UVs are never rewritten, which is why Update does
      // not upload m_uvs.
      this.InitMesh(32, new UnityEngine.Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
      for (int i = 0; i < 2; i ++)
      {
        // Block 1 starts at vertex 64, right after block 0's 16 quads of four vertices each.
        this.m_blocks[i] = new EeL_btl_taiman_start_01p3.Block(i * 64);
      }
    }

    public override void Update(UnityEngine.Camera camera, float elapsed_frame)
    {
      float cur_frame = this.m_fx.GetCurFrame();
      this.Emit(elapsed_frame, cur_frame, true);
      this.m_mesh.vertices = this.m_verts;
    }

    private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
    {
      float frame = cur_frame - this.m_plug.start;
      bool is_enable = this.m_plug.IsEnable(cur_frame);
      if (is_enable && base.CanEmit())
      {
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0f)
        {
          UnityEngine.Vector3 emit_pos = this.m_plug.transform.position;
          // The emitter's rotation and lossy scale are read once per call and shared by every
          // particle emitted in it.
          UnityEngine.Quaternion rotation = this.m_plug.transform.rotation;
          rhyme.rymMatrix3x3 rot_mtx = new rhyme.rymMatrix3x3();
          rot_mtx.FromQuaternion(ref rotation);
          UnityEngine.Vector3 lossyScale = this.m_plug.transform.lossyScale;
          // A scale within 1e-6 of 1 on every axis is flagged by storing float.MaxValue in
          // lossyScale.x. The emission below then skips scaling fv0.
          bool unit_scale = UnityEngine.Mathf.Abs(1f - lossyScale.x) < 1E-06f && UnityEngine.Mathf.Abs(1f - lossyScale.y) < 1E-06f && UnityEngine.Mathf.Abs(1f - lossyScale.z) < 1E-06f;
          if (unit_scale)
          {
            lossyScale.x = 3.402823E+38f;
          }
          while (this.m_emit_frame <= 0f)
          {
            float t = frame / this.m_plug.frame_num;
            // Four particles per 2-frame interval. Each draws its own life, so a late pass can
            // keep some particles and drop others: 22 frames late keeps only those whose life came
            // out at least 22.
            int emit_num = 4;
            float frame_span = -this.m_emit_frame;
            while (emit_num > 0)
            {
              float life = 20f + this.m_rand.GetFloatSymmetry(5f);
              if (frame_span <= life)
              {
                EeL_btl_taiman_start_01p3.Ptcl ptcl = null;
                int cur_x = this.m_find_x;
                int cur_y = this.m_find_y;
                // Checks up to 32 slots from the cursor, wrapping from block 1 back to block 0. A
                // null result drops only this one particle.
                int j = 32;
                while (j > 0)
                {
                  EeL_btl_taiman_start_01p3.Block block = this.m_blocks[cur_y];
                  while (cur_x < 16)
                  {
                    if (block.ptcls[cur_x].frame == 3.402823E+38f)
                    {
                      ptcl = block.ptcls[cur_x];
                      block.use_count++;
                      this.m_active_num++;
                      this.m_find_x = cur_x + 1;
                      this.m_find_y = cur_y;
                      j = 0;
                      break;
                    }
                    cur_x++;
                    j--;
                  }
                  cur_x = 0;
                  cur_y++;
                  if (cur_y >= 2)
                  {
                    cur_y = 0;
                  }
                }
                this.m_find_x = cur_x;
                this.m_find_y = cur_y;
                if (ptcl != null)
                {
                  ptcl.life = life;
                  ptcl.frame = -frame_span;
                  ptcl.init_pos = emit_pos;
                  // The sag vector is (0, -0.5, 0) rotated by the emitter's rotation at emission
                  // time. It is also scaled by the lossy scale unless that scale was unit.
                  rot_mtx.GetRotate(out ptcl.fv0, 0f, -0.5f, 0f);
                  if (lossyScale.x != 3.402823E+38f)
                  {
                    ptcl.fv0.x *= lossyScale.x;
                    ptcl.fv0.y *= lossyScale.y;
                    ptcl.fv0.z *= lossyScale.z;
                  }
                  // The angle runs from 0.349066 to 5.934119 radians. With x = sin and y = cos,
                  // this leaves a gap of 0.349066 radians on each side of +y.
                  float radian = this.m_rand.GetFloat(5.585053f) + 0.349066f;
                  ptcl.pos.x = rhyme.rymSinCos.Sin(radian) * 50f;
                  ptcl.pos.y = rhyme.rymSinCos.Cos(radian) * 50f;
                  ptcl.pos.z = 0f;
                  // Speed points outward from the centre along the start offset, with length 1 to
                  // 2.
                  ptcl.speed = ptcl.pos;
                  ptcl.speed.Normalize();
                  float speed_scale = 1.5f + this.m_rand.GetFloatSymmetry(0.5f);
                  ptcl.speed.x = ptcl.speed.x * speed_scale;
                  ptcl.speed.y = ptcl.speed.y * speed_scale;
                  ptcl.speed.z = ptcl.speed.z * speed_scale;
                  // The width factor falls from 1 to 0.1, and the length factor from w2 (0.5 to
                  // 1.5) to 0.1.
                  ptcl.w0 = 1f;
                  ptcl.w1 = 0.1f;
                  ptcl.w2 = 1f + this.m_rand.GetFloatSymmetry(0.5f);
                  ptcl.w3 = 0.1f;
                  // These sentinels tell Execute that no position or direction has been recorded
                  // yet.
                  ptcl.prev_pos.x = 3.402823E+38f;
                  ptcl.move_dir.x = 3.402823E+38f;
                }
              }
              emit_num--;
            }
            // The interval advances by 2 frames no matter how many of the 4 particles found slots.
            this.m_emit_frame += 2f;
          }
        }
      }
      this.Execute(elapsed_frame);
    }

    /// <summary>
    /// Ages and moves each live particle and frees those older than their own life. It then orients
    /// and writes each quad from the particle's world movement since its last recorded position.
    /// </summary>
    private void Execute(float elapsed_frame)
    {
      UnityEngine.Vector3 pos_offset;
      UnityEngine.Quaternion rotation;
      UnityEngine.Vector3 vscale;
      rhyme.rymMatrix3x3 mtx;
      UnityEngine.Vector3 p;
      UnityEngine.Vector3 right;
      UnityEngine.Vector3 dir;
      bool has_scale = base.GetTRS(out pos_offset, out rotation, out vscale, out mtx, out p, out right, out dir);
      bool has_dt = elapsed_frame > 0f;
      UnityEngine.Color real_color = this.m_plug.real_color;
      UnityEngine.Color color = new UnityEngine.Color();
      this.m_update_color = true;
      // Red and alpha come straight from the plug color; only green and blue change with age.
      color.r = real_color.r;
      color.a = real_color.a;
      UnityEngine.Vector3 size = new UnityEngine.Vector3(1f, 1f, 1f);
      UnityEngine.Vector2[] uvs = this.m_uvs;
      UnityEngine.Color[] colors = this.m_colors;
      int k = 0;
      int block_num = this.m_blocks.Length;
      while (k < block_num)
      {
        EeL_btl_taiman_start_01p3.Block block = this.m_blocks[k];
        if (block == null)
        {
          break;
        }
        if (block.use_count > 0)
        {
          int use_count = block.use_count;
          for (int i = 15; i >= 0; i--)
          {
            EeL_btl_taiman_start_01p3.Ptcl ptcl = block.ptcls[i];
            if (ptcl.frame != 3.402823E+38f)
            {
              int idx_vtx = block.idx_top + (i << 2);
              float true_frame;
              float t;
              if (has_dt)
              {
                float step;
                if (ptcl.frame >= 0f)
                {
                  step = elapsed_frame;
                  ptcl.frame += step;
                }
                else
                {
                  // On the first step, the stored lateness becomes both the new age and the
                  // distance step. A late particle is therefore moved as if it had already flown
                  // for that long.
                  step = (ptcl.frame = -ptcl.frame);
                }
                if (ptcl.frame > ptcl.life)
                {
                  base.ClearVtx(idx_vtx);
                  ptcl.frame = 3.402823E+38f;
                  block.use_count--;
                  this.m_active_num--;
                  use_count--;
                  if (use_count == 0)
                  {
                    break;
                  }
                  continue;
                }
                true_frame = ptcl.frame;
                // t runs from 0 to 1 over this particle's own life.
                t = true_frame / ptcl.life;
                float speed_rate;
                float speed_u = t;
                // The speed rate eases from 20 at birth to 10 at death through t(2 - t). At t =
                // 0.5 the ease is 0.75 and the rate 12.5, so one frame moves the particle 12.5
                // times its speed vector.
                speed_u = -speed_u * (speed_u - 2f);
                speed_rate = 20f + -10f * speed_u;
                step *= speed_rate;
                ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * step;
                ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * step;
                ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * step;
              }
              else
              {
                true_frame = ptcl.frame;
                t = true_frame / ptcl.life;
              }
              // Width 2.5·(1 - 0.9t²) goes from 2.5 to 0.25, and length 50·(w2 + (0.1 - w2)t²)
              // goes from 50·w2 to 5. At t = 0.5 with w2 = 1, width is 1.9375 and length 38.75.
              float t_sq = t * t;
              float scale_x = ptcl.w0 + (ptcl.w1 - ptcl.w0) * t_sq;
              float scale_y = ptcl.w2 + (ptcl.w3 - ptcl.w2) * t_sq;
              size.x = 2.5f * scale_x;
              size.y = 50f * scale_y;
              float green;
              float blue;
              float color_u = t;
              // Green eases from 0.753425 to 0.127202 of the plug color, and blue from 0.502935 to
              // 0.
              color_u = -color_u * (color_u - 2f);
              green = 0.753425f + -0.626223f * color_u;
              blue = 0.502935f + -0.502935f * color_u;
              color.g = real_color.g * green;
              color.b = real_color.b * blue;
              UnityEngine.Vector3 pos = (!has_scale) ? ptcl.pos : new UnityEngine.Vector3(ptcl.pos.x * vscale.x, ptcl.pos.y * vscale.y, ptcl.pos.z * vscale.z);
              mtx.GetRotate(out p, ref pos);
              p.x += pos_offset.x;
              p.y += pos_offset.y;
              p.z += pos_offset.z;
              // The sag grows with the triangular number d(d+1)/2 of the age, so it accelerates:
              // at age 10 it is 55 times fv0. It is added after the mtx rotation, so later turns
              // of the transform do not bend it.
              float d = ptcl.frame;
              float drop = d * 0.5f * (d + 1f);
              p.x += drop * ptcl.fv0.x;
              p.y += drop * ptcl.fv0.y;
              p.z += drop * ptcl.fv0.z;
              // The first drawn frame only records the position, minus pos_offset, and writes no
              // vertices, because there is no movement yet to orient the streak.
              if (ptcl.prev_pos.x == 3.402823E+38f)
              {
                ptcl.prev_pos = p - pos_offset;
                use_count--;
                if (use_count == 0)
                {
                  break;
                }
              }
              else
              {
                // Movement since the recorded position; pos_offset is taken out so both ends are
                // measured the same way.
                dir.x = p.x - pos_offset.x - ptcl.prev_pos.x;
                dir.y = p.y - pos_offset.y - ptcl.prev_pos.y;
                dir.z = p.z - pos_offset.z - ptcl.prev_pos.z;
                float tmp = dir.x * dir.x + dir.y * dir.y + dir.z * dir.z;
                // Only a move longer than 0.01 units (0.0001 squared) updates the direction and
                // the recorded position. Shorter moves reuse move_dir and keep accumulating
                // against the old position until they pass the threshold.
                if (tmp > 0.0001f)
                {
                  tmp = 1f / UnityEngine.Mathf.Sqrt(tmp);
                  dir.x *= tmp;
                  dir.y *= tmp;
                  dir.z *= tmp;
                  ptcl.move_dir = dir;
                  ptcl.prev_pos = p - pos_offset;
                }
                else
                {
                  // With no direction ever recorded, drawing is skipped this frame, but the
                  // particle still counts toward the block's early exit.
                  if (ptcl.move_dir.x == 3.402823E+38f)
                  {
                    use_count--;
                    if (use_count == 0)
                    {
                      break;
                    }
                    continue;
                  }
                  else
                  {
                    dir = ptcl.move_dir;
                  }
                }
                // A zero direction falls back to the camera's right vector.
                if (dir.x == 0f && dir.y == 0f && dir.z == 0f)
                {
                  right = rhyme.rymFXObject._cam_right;
                }
                else
                {
                  // right = dir × (camera position - p), normalised, lies across the motion and
                  // faces the viewer, so the streak shows its width. p still includes pos_offset
                  // here; it is removed just below, before SetVtxPos.
                  float x = rhyme.rymFXObject._cam_pos.x - p.x;
                  float y = rhyme.rymFXObject._cam_pos.y - p.y;
                  float z = rhyme.rymFXObject._cam_pos.z - p.z;
                  right.x = dir.y * z - y * dir.z;
                  right.y = dir.z * x - z * dir.x;
                  right.z = dir.x * y - x * dir.y;
                  right.Normalize();
                }
                p.x -= pos_offset.x;
                p.y -= pos_offset.y;
                p.z -= pos_offset.z;
                // right is scaled to the width and dir to the length, both times the transform
                // scale, so the quad stretches along the direction of travel.
                float width = size.x * vscale.x;
                float height = size.y * vscale.y;
                right.x *= width;
                right.y *= width;
                right.z *= width;
                dir.x *= height;
                dir.y *= height;
                dir.z *= height;
                base.SetVtxPos(idx_vtx, ref p, ref right, ref dir);
                rhyme.rymFXParticle2Base.SetVtxColor(colors, idx_vtx, ref color);
                // Stops once every live slot of this block has been handled.
                use_count--;
                if (use_count == 0)
                {
                  break;
                }
              }
            }
          }
        }
        k++;
      }
    }
  }
}
