/*
 * Emits one disc-spread quad per 8 frames and animates it over a 10-frame life with growth, a
 * color shift and a fade in, hold and fade out. Update calls Emit, which claims a free slot in a
 * single 16-slot block and then calls Execute. Execute ages each particle, frees it after 10
 * frames and writes its quad's positions, UVs and colors; Update then pushes vertices and UVs to
 * the mesh. A slot is free when frame holds float.MaxValue, and the block's use_count lets Execute
 * stop once it has seen every live slot.
 */
namespace eel
{
	// EeL_btl_taiman_start : 0.0.0p4
	// NumberOfParticleEmit = 1
	// $(paramNumberOfParticleEmit) = 1
	// $(argb_ToolColor) = 0xffffffff
	// $(argb_UserColor) = 0xffffffff
  internal class EeL_btl_taiman_start_01p4 : rhyme.rymFXParticle2Base
  {
    /// <summary>
    /// frame is the age in frames: float.MaxValue when free, and negative (the lateness) just after
    /// emission. pos is the offset on a 12.5-unit disc, rot the in-plane spin and scale_x/scale_y
    /// the base size. Bits 16 and 17 of unique choose UV mirroring.
    /// </summary>
    private class Ptcl
    {
      public UnityEngine.Vector3 pos;
      public UnityEngine.Vector3 init_pos;
      public UnityEngine.Quaternion rot;
      public float scale_x;
      public float scale_y;
      public uint unique;
      public float frame = 3.402823E+38f;

      public Ptcl()
      {
      }
    }

    /// <summary>
    /// 16 slots; slot i's quad uses the four vertices starting at idx_top + 4*i. use_count must
    /// equal the number of live slots.
    /// </summary>
    private class Block
    {
      public int use_count;
      public int idx_top;

      public EeL_btl_taiman_start_01p4.Ptcl[] ptcls = new EeL_btl_taiman_start_01p4.Ptcl[16];

      public Block(int idx)
      {
        this.idx_top = idx;
        for (int i = 0; i < 16; i ++)
        {
          this.ptcls[i] = new EeL_btl_taiman_start_01p4.Ptcl();
        }
      }
    }

    /// <summary>
    /// One block of 16 slots; Init sets m_max_ptcl_num to 1.
    /// </summary>
    private EeL_btl_taiman_start_01p4.Block[] m_blocks = new EeL_btl_taiman_start_01p4.Block[1];

    public EeL_btl_taiman_start_01p4() : base(8)
    {
    }

    public override void Init()
    {
      this.m_max_ptcl_num = 1;
      UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
      {
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2)
      };
      // 16 matches the slot count. The zero UVs are overwritten per particle in Execute, so Update
      // uploads m_uvs each frame.
      this.InitMesh(16, new UnityEngine.Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
      for (int i = 0; i < 1; i ++)
      {
        this.m_blocks[i] = new EeL_btl_taiman_start_01p4.Block(i * 64);
      }
    }

    public override void Update(UnityEngine.Camera camera, float elapsed_frame)
    {
      float cur_frame = this.m_fx.GetCurFrame();
      this.Emit(elapsed_frame, cur_frame, true);
      this.m_mesh.vertices = this.m_verts;
      this.m_mesh.uv = this.m_uvs;
    }

    private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
    {
      float frame = cur_frame - this.m_plug.start;
      bool is_enable = this.m_plug.IsEnable(cur_frame);
      if (is_enable && base.CanEmit())
      {
        // Countdown kept across calls; each pass adds 8 frames. Example: countdown 2 and elapsed
        // 20 give -18, which is too late and skipped. Then -10 is emitted 10 frames late, -2 is
        // emitted, and the loop stops at 6.
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0f)
        {
          UnityEngine.Vector3 emit_pos = this.m_plug.transform.position;
          while (this.m_emit_frame <= 0f)
          {
            float t = frame / this.m_plug.frame_num;
            float frame_span = -this.m_emit_frame;
            // A particle more than 10 frames late would start beyond its 10-frame life, so it is
            // not created.
            bool too_late = frame_span > 10f;
            if (!too_late)
            {
              EeL_btl_taiman_start_01p4.Ptcl ptcl = null;
              int cur_x = this.m_find_x;
              int cur_y = this.m_find_y;
              // Checks up to 16 slots from the cursor; if none is free, this emission is dropped.
              int j = 16;
              while (j > 0)
              {
                EeL_btl_taiman_start_01p4.Block block = this.m_blocks[cur_y];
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
                if (cur_y >= 1)
                {
                  cur_y = 0;
                }
              }
              this.m_find_x = cur_x;
              this.m_find_y = cur_y;
              if (ptcl != null)
              {
                // The negative lateness becomes the starting age on the first Execute step.
                ptcl.frame = -frame_span;
                ptcl.init_pos = emit_pos;
                float radian = this.m_rand.GetFloat(6.283185f);
                // The square root of the random fraction spreads points evenly over the disc's
                // area; the radius then scales to 12.5 units.
                float radius = rhyme.rymUtil.FastSqrt(this.m_rand.GetFloat());
                ptcl.pos.x = radius * rhyme.rymSinCos.Sin(radian) * 12.5f;
                ptcl.pos.y = radius * rhyme.rymSinCos.Cos(radian) * 12.5f;
                ptcl.pos.z = 0f;
                float rot_z = this.m_rand.GetFloatSymmetry(6.283185f);
                rhyme.rymUtil.QuaternionZXY(out ptcl.rot, rot_z, 0f, 0f);
                // The shared offset keeps the quad square, with a base size from 75 to 125 units.
                float size_ofs = this.m_rand.GetFloatSymmetry(25f);
                ptcl.scale_x = 100f + size_ofs;
                ptcl.scale_y = 100f + size_ofs;
                ptcl.unique = this.m_rand.GetUIntMax();
              }
            }
            this.m_emit_frame += 8f;
          }
        }
      }
      this.Execute(elapsed_frame);
    }

    /// <summary>
    /// Ages each live particle, frees any older than 10 frames and writes the rest; with a
    /// non-positive elapsed_frame nothing ages or expires.
    /// </summary>
    private void Execute(float elapsed_frame)
    {
      UnityEngine.Vector3 pos_offset;
      UnityEngine.Quaternion rotation;
      UnityEngine.Vector3 vscale;
      rhyme.rymMatrix3x3 mtx;
      UnityEngine.Vector3 p;
      UnityEngine.Vector3 right;
      UnityEngine.Vector3 up;
      bool has_scale = base.GetTRS(out pos_offset, out rotation, out vscale, out mtx, out p, out right, out up);
      bool has_dt = elapsed_frame > 0f;
      UnityEngine.Vector2 uv_lb = new UnityEngine.Vector2(0f, 0f);
      UnityEngine.Vector2 uv_rt = new UnityEngine.Vector2(1f, 1f);
      UnityEngine.Vector2 rt = new UnityEngine.Vector2();
      UnityEngine.Vector2 lb = new UnityEngine.Vector2();
      UnityEngine.Color real_color = this.m_plug.real_color;
      UnityEngine.Color color = new UnityEngine.Color();
      this.m_update_color = true;
      // Red comes straight from the plug color; green, blue and alpha vary with age.
      color.r = real_color.r;
      UnityEngine.Quaternion ptcl_rot;
      UnityEngine.Vector3 size = new UnityEngine.Vector3(1f, 1f, 1f);
      UnityEngine.Vector2[] uvs = this.m_uvs;
      UnityEngine.Color[] colors = this.m_colors;
      int k = 0;
      int block_num = this.m_blocks.Length;
      while (k < block_num)
      {
        EeL_btl_taiman_start_01p4.Block block = this.m_blocks[k];
        if (block == null)
        {
          break;
        }
        if (block.use_count > 0)
        {
          int use_count = block.use_count;
          for (int i = 15; i >= 0; i--)
          {
            EeL_btl_taiman_start_01p4.Ptcl ptcl = block.ptcls[i];
            if (ptcl.frame != 3.402823E+38f)
            {
              int idx_vtx = block.idx_top + (i << 2);
              float t;
              if (has_dt)
              {
                float add_frame;
                if (ptcl.frame >= 0f)
                {
                  add_frame = elapsed_frame;
                  ptcl.frame += add_frame;
                }
                else
                {
                  // On the first step, the stored lateness becomes the age.
                  add_frame = (ptcl.frame = -ptcl.frame);
                }
                if (ptcl.frame > 10f)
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
                // t runs from 0 to 1 over the 10-frame life.
                t = ptcl.frame * 0.1f;
              }
              else
              {
                t = ptcl.frame * 0.1f;
              }
              ptcl_rot = ptcl.rot;
              float scale_x;
              float scale_y;
              float scale_u = t;
              // Size eases out from half to full with factor 0.5 + 0.5·t(2 - t), which is 0.875 at
              // t = 0.5.
              scale_u = -scale_u * (scale_u - 2f);
              scale_x = 0.5f + 0.5f * scale_u;
              scale_y = 0.5f + 0.5f * scale_u;
              size.x = ptcl.scale_x * scale_x;
              size.y = ptcl.scale_y * scale_y;
              float green;
              float blue;
              float color_u = t;
              color_u = -color_u * (color_u - 2f);
              // Green eases from 0.878669 to 0.502935 of the plug color, and blue from 1 to
              // 0.252446.
              green = 0.878669f + -0.375734f * color_u;
              blue = 1f + -0.747554f * color_u;
              color.g = real_color.g * green;
              color.b = real_color.b * blue;
              float alpha;
              float alpha_u = t;
              // Alpha ramps from 0 to 1 over t 0 to 0.2, holds at 1 until 0.5, then falls linearly
              // to 0. Both t = 0.1 and t = 0.75 give 0.5.
              if (alpha_u < 0.2f)
              {
                alpha_u *= 5f;
                alpha = alpha_u;
              }
              else
              {
                if (alpha_u < 0.5f)
                {
                  alpha_u = (alpha_u - 0.2f) * 3.333333f;
                  alpha = 1f;
                }
                else
                {
                  alpha_u = (alpha_u - 0.5f) * 2f;
                  alpha = 1f - alpha_u;
                }
              }
              color.a = real_color.a * alpha;
              // Bits 16 and 17 of the random word mirror U and V by swapping the UV corners. The
              // bits are fixed for the particle's whole life.
              if ((ptcl.unique & 65536u) == 0u)
              {
                rt.x = uv_rt.x;
                lb.x = uv_lb.x;
              }
              else
              {
                rt.x = uv_lb.x;
                lb.x = uv_rt.x;
              }
              if ((ptcl.unique & 131072u) == 0u)
              {
                rt.y = uv_rt.y;
                lb.y = uv_lb.y;
              }
              else
              {
                rt.y = uv_lb.y;
                lb.y = uv_rt.y;
              }
              // The offset is scaled and rotated by mtx. pos_offset is added around Rot2VecBB and
              // removed again, so SetVtxPos gets the position without it.
              UnityEngine.Vector3 pos = (!has_scale) ? ptcl.pos : new UnityEngine.Vector3(ptcl.pos.x * vscale.x, ptcl.pos.y * vscale.y, ptcl.pos.z * vscale.z);
              mtx.GetRotate(out p, ref pos);
              p.x += pos_offset.x;
              p.y += pos_offset.y;
              p.z += pos_offset.z;
              base.Rot2VecBB(out right, out up, ref ptcl_rot);
              p.x -= pos_offset.x;
              p.y -= pos_offset.y;
              p.z -= pos_offset.z;
              // right and up are stretched to the particle's current size times the transform
              // scale.
              float width = size.x * vscale.x;
              float height = size.y * vscale.y;
              right.x *= width;
              right.y *= width;
              right.z *= width;
              up.x *= height;
              up.y *= height;
              up.z *= height;
              base.SetVtxPos(idx_vtx, ref p, ref right, ref up);
              rhyme.rymFXParticle2Base.SetVtxUV(uvs, idx_vtx, ref rt, ref lb);
              rhyme.rymFXParticle2Base.SetVtxColor(colors, idx_vtx, ref color);
              // Stops once every live slot of this block has been written.
              use_count--;
              if (use_count == 0)
              {
                break;
              }
            }
          }
        }
        k++;
      }
    }
  }
}
