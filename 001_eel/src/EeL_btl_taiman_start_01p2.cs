/*
 * Emits and animates a small effect of quads spread over a disc around the emitter. Update reads
 * the effect's current frame and calls Emit, which spawns particles on a fixed interval into free
 * slots of a block pool and then calls Execute. Execute ages every live particle, frees expired
 * ones and writes each quad's positions, UVs and colors into the shared vertex, UV and color
 * arrays. Update then pushes vertices and UVs to the mesh. A slot is free when its frame holds
 * float.MaxValue, and Init must run before Update because it creates the blocks and the mesh.
 */
namespace eel
{
	// EeL_btl_taiman_start : 0.0.0p2
	// NumberOfParticleEmit = 5
	// $(paramNumberOfParticleEmit) = 5
	// $(argb_ToolColor) = 0xffffff80
	// $(argb_UserColor) = 0xffffffff
  internal class EeL_btl_taiman_start_01p2 : rhyme.rymFXParticle2Base
  {
    /// <summary>
    /// One particle slot. frame is its age in frames: float.MaxValue marks the slot free, and a
    /// negative value marks a particle just emitted whose first Execute step has not run yet. pos
    /// is a disc offset in emitter space, rot its in-plane spin, and bits 16 and 17 of unique pick
    /// UV mirroring.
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
    /// Group of 16 slots. Slot i uses the four vertices starting at idx_top + 4*i. use_count must
    /// equal the number of slots whose frame is not float.MaxValue, because Execute stops scanning
    /// a block once it has visited that many.
    /// </summary>
    private class Block
    {
      public int use_count;
      public int idx_top;

      public EeL_btl_taiman_start_01p2.Ptcl[] ptcls = new EeL_btl_taiman_start_01p2.Ptcl[16];

      public Block(int idx)
      {
        this.idx_top = idx;
        for (int i = 0; i < 16; i ++)
        {
          this.ptcls[i] = new EeL_btl_taiman_start_01p2.Ptcl();
        }
      }
    }

    /// <summary>
    /// One block, so 16 slots; Init sets m_max_ptcl_num to 5.
    /// </summary>
    private EeL_btl_taiman_start_01p2.Block[] m_blocks = new EeL_btl_taiman_start_01p2.Block[1];

    public EeL_btl_taiman_start_01p2() : base(6)
    {
    }

    public override void Init()
    {
      this.m_max_ptcl_num = 5;
      UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
      {
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2)
      };
      // The first argument matches the 1×16 slots, and the tint is multiplied by the plug's
      // real_color. The all-zero UVs are overwritten per particle by Execute, which is why Update
      // uploads m_uvs every frame.
      this.InitMesh(16, new UnityEngine.Color(1f, 1f, 0.502935f, 1f) * this.m_plug.real_color, uvs);
      for (int i = 0; i < 1; i ++)
      {
        // Each block of 16 quads spans 64 vertices, so block i starts at vertex i*64; with one
        // block this is 0.
        this.m_blocks[i] = new EeL_btl_taiman_start_01p2.Block(i * 64);
      }
    }

    public override void Update(UnityEngine.Camera camera, float elapsed_frame)
    {
      float cur_frame = this.m_fx.GetCurFrame();
      // Emit calls Execute whether or not it emits, so particles keep aging and expiring while the
      // plug is disabled or emission is blocked.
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
        // m_emit_frame is a countdown kept across calls. Each emission adds the 4-frame interval,
        // so a large elapsed_frame can give several passes. Example: countdown 1 and elapsed 6
        // give -5, which emits 5 frames late; adding 4 gives -1, which emits 1 frame late; adding
        // 4 again gives 3, and the loop stops.
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0f)
        {
          UnityEngine.Vector3 emit_pos = this.m_plug.transform.position;
          while (this.m_emit_frame <= 0f)
          {
            float t = frame / this.m_plug.frame_num;
            float frame_span = -this.m_emit_frame;
            // frame_span is how far past its due time this emission is; one more than 20 frames
            // late would already be past its life, so it is skipped but the interval still
            // advances.
            bool too_late = frame_span > 20f;
            if (!too_late)
            {
              // Checks at most 16 slots starting from the search cursor, wrapping back to block 0,
              // and claims the first slot whose frame is float.MaxValue. If none is free, ptcl
              // stays null and this emission is dropped while the interval still advances.
              EeL_btl_taiman_start_01p2.Ptcl ptcl = null;
              int cur_x = this.m_find_x;
              int cur_y = this.m_find_y;
              int j = 16;
              while (j > 0)
              {
                EeL_btl_taiman_start_01p2.Block block = this.m_blocks[cur_y];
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
                // The negative age records how late the emission is. Execute's first step turns it
                // positive, so the particle starts already aged: 1.5 frames late gives -1.5, then
                // 1.5.
                ptcl.frame = -frame_span;
                ptcl.init_pos = emit_pos;
                float radian = this.m_rand.GetFloat(6.283185f);
                // The square root of the random fraction spreads points evenly over the disc's
                // area instead of bunching them at the centre; the radius then scales to 50 units.
                float radius = rhyme.rymUtil.FastSqrt(this.m_rand.GetFloat());
                ptcl.pos.x = radius * rhyme.rymSinCos.Sin(radian) * 50f;
                ptcl.pos.y = radius * rhyme.rymSinCos.Cos(radian) * 50f;
                ptcl.pos.z = 0f;
                float rot_z = this.m_rand.GetFloatSymmetry(6.283185f);
                rhyme.rymUtil.QuaternionZXY(out ptcl.rot, rot_z, 0f, 0f);
                // One offset for both axes keeps the quad square, with a base size from 100 to 200
                // units.
                float size_ofs = this.m_rand.GetFloatSymmetry(50f);
                ptcl.scale_x = 150f + size_ofs;
                ptcl.scale_y = 150f + size_ofs;
                ptcl.unique = this.m_rand.GetUIntMax();
              }
            }
            this.m_emit_frame += 4f;
          }
        }
      }
      this.Execute(elapsed_frame);
    }

    /// <summary>
    /// Ages each live particle, frees any older than 20 frames and writes the rest as quads. The
    /// transform and the blue channel are the same for every particle, so they are set up once
    /// before the block loop.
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
      // When elapsed_frame is not positive, ages stay unchanged and nothing expires; quads are
      // only rewritten from the current state.
      bool has_dt = elapsed_frame > 0f;
      UnityEngine.Vector2 uv_lb = new UnityEngine.Vector2(0f, 0f);
      UnityEngine.Vector2 uv_rt = new UnityEngine.Vector2(1f, 1f);
      UnityEngine.Vector2 rt = new UnityEngine.Vector2();
      UnityEngine.Vector2 lb = new UnityEngine.Vector2();
      UnityEngine.Color real_color = this.m_plug.real_color;
      UnityEngine.Color color = new UnityEngine.Color();
      this.m_update_color = true;
      // Blue is fixed for every particle; red, green and alpha are set per particle below.
      color.b = real_color.b * 0.502935f;
      UnityEngine.Quaternion ptcl_rot;
      UnityEngine.Vector3 size = new UnityEngine.Vector3(1f, 1f, 1f);
      UnityEngine.Vector2[] uvs = this.m_uvs;
      UnityEngine.Color[] colors = this.m_colors;
      int k = 0;
      int block_num = this.m_blocks.Length;
      while (k < block_num)
      {
        EeL_btl_taiman_start_01p2.Block block = this.m_blocks[k];
        if (block == null)
        {
          break;
        }
        if (block.use_count > 0)
        {
          int use_count = block.use_count;
          // Walks the slots from 15 down and stops once use_count live slots have been handled, so
          // trailing empty slots are not scanned.
          for (int i = 15; i >= 0; i--)
          {
            EeL_btl_taiman_start_01p2.Ptcl ptcl = block.ptcls[i];
            if (ptcl.frame != 3.402823E+38f)
            {
              // Four vertices per slot: slot 3 of block 0 starts at vertex 12.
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
                  // On a new particle's first step, the stored negative lateness becomes its age
                  // instead of adding elapsed_frame.
                  add_frame = (ptcl.frame = -ptcl.frame);
                }
                // An expired particle has its quad cleared and its slot marked free. Both
                // block.use_count and the local count drop, keeping the block invariant and the
                // early exit correct.
                if (ptcl.frame > 20f)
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
                // t runs from 0 to 1 over the 20-frame life.
                t = ptcl.frame * 0.05f;
              }
              else
              {
                t = ptcl.frame * 0.05f;
              }
              ptcl_rot = ptcl.rot;
              float scale_x;
              float scale_y;
              float scale_u = t;
              // Scale grows from 0.8 to 1 over the first half of life and shrinks from 1 to 0.5
              // over the second. At t = 0.75, scale_u is 0.5 and the factor is 0.75.
              if (scale_u < 0.5f)
              {
                scale_u *= 2f;
                scale_x = 0.8f + 0.2f * scale_u;
                scale_y = 0.8f + 0.2f * scale_u;
              }
              else
              {
                scale_u = (scale_u - 0.5f) * 2f;
                scale_x = 1f + -0.5f * scale_u;
                scale_y = 1f + -0.5f * scale_u;
              }
              size.x = ptcl.scale_x * scale_x;
              size.y = ptcl.scale_y * scale_y;
              float red;
              float green;
              float color_u = t;
              // t(2 - t) eases out from 0 to 1, so red goes from 0.753425 to 0.502935 and green
              // from 0.706458 to 0.502935 of the plug color. At t = 0.5 the ease is 0.75.
              color_u = -color_u * (color_u - 2f);
              red = 0.753425f + -0.25049f * color_u;
              green = 0.706458f + -0.203523f * color_u;
              color.r = real_color.r * red;
              color.g = real_color.g * green;
              float alpha;
              float alpha_u = t;
              // Alpha falls as 1 - t²: 0.75 at t = 0.5 and 0 at the end of life.
              alpha_u *= alpha_u;
              alpha = 1f - alpha_u;
              color.a = real_color.a * alpha;
              // Bit 16 of the random word mirrors U by swapping the left and right UV, and bit 17
              // mirrors V. The bits are fixed at emission, so each particle keeps its choice for
              // its whole life.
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
              // The disc offset is scaled by the transform scale when there is one, rotated by mtx
              // and moved by pos_offset. The offset is removed again after Rot2VecBB, so SetVtxPos
              // gets the rotated position without it.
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
              // Stops the slot walk once every live slot of this block has been written.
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
