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
    /// One pooled particle; frame holds float.MaxValue while the slot is free, a negative value for
    /// the first tick after emission, and the age in frames otherwise.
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

    private class Block
    {
      public int use_count;
      public int idx_top;

      /// <summary>
      /// Each block owns 16 quads of four vertices, so a slot's first vertex is idx_top + slot * 4.
      /// </summary>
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
    /// One block gives 16 slots, which covers the 5-particle cap set in Init.
    /// </summary>
    private EeL_btl_taiman_start_01p2.Block[] m_blocks = new EeL_btl_taiman_start_01p2.Block[1];

    public EeL_btl_taiman_start_01p2() : base(6)
    {
    }

    public override void Init()
    {
      // At most 5 live particles: emission every 4 frames with a 20-frame life gives 20 / 4 = 5.
      this.m_max_ptcl_num = 5;
      UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
      {
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2)
      };
      // Vertex colour is the tint (1, 1, 0.502935) times the plug colour; Execute rewrites it
      // every frame, so this is only the starting value.
      this.InitMesh(16, new UnityEngine.Color(1f, 1f, 0.502935f, 1f) * this.m_plug.real_color, uvs);
      for (int i = 0; i < 1; i ++)
      {
        this.m_blocks[i] = new EeL_btl_taiman_start_01p2.Block(i * 64);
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
      float num = cur_frame - this.m_plug.start;
      bool flag = this.m_plug.IsEnable(cur_frame);
      if (flag && base.CanEmit())
      {
        // m_emit_frame counts down by elapsed frames; each loop pass below emits once and adds 4,
        // so a long frame emits several particles to catch up.
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0f)
        {
          UnityEngine.Vector3 position = this.m_plug.transform.position;
          while (this.m_emit_frame <= 0f)
          {
            float num2 = num / this.m_plug.frame_num;
            float num3 = -this.m_emit_frame;
            // num3 is how far past its due time this emission is; one more than 20 frames late
            // would already be past its life, so it is skipped but the interval still advances.
            bool flag2 = num3 > 20f;
            if (!flag2)
            {
              EeL_btl_taiman_start_01p2.Ptcl ptcl = null;
              int num4 = this.m_find_x;
              int i = this.m_find_y;
              // Round-robin search for a free slot, starting after the last one taken and checking
              // at most 16 slots; if all are busy, ptcl stays null and nothing is emitted.
              int j = 16;
              while (j > 0)
              {
                EeL_btl_taiman_start_01p2.Block block = this.m_blocks[i];
                while (num4 < 16)
                {
                  bool flag3 = block.ptcls[num4].frame == 3.402823E+38f;
                  if (flag3)
                  {
                    ptcl = block.ptcls[num4];
                    block.use_count++;
                    this.m_active_num++;
                    this.m_find_x = num4 + 1;
                    this.m_find_y = i;
                    j = 0;
                    break;
                  }
                  num4++;
                  j--;
                }
                num4 = 0;
                i++;
                bool flag4 = i >= 1;
                if (flag4)
                {
                  i = 0;
                }
              }
              this.m_find_x = num4;
              this.m_find_y = i;
              bool flag5 = ptcl == null;
              if (!flag5)
              {
                // The negative frame carries the lateness to Execute, which flips it positive on
                // the first tick so the particle starts already aged by that amount.
                ptcl.frame = -num3;
                ptcl.init_pos = position;
                float radian = this.m_rand.GetFloat(6.283185f);
                // The square root of a uniform value spreads the start points evenly over a disc
                // of radius 50 instead of crowding the centre.
                double num5 = (double)rhyme.rymUtil.FastSqrt(this.m_rand.GetFloat());
                ptcl.pos.x = (float)num5 * rhyme.rymSinCos.Sin(radian) * 50f;
                ptcl.pos.y = (float)num5 * rhyme.rymSinCos.Cos(radian) * 50f;
                ptcl.pos.z = 0f;
                float symmetry_value = this.m_rand.GetFloatSymmetry(6.283185f);
                rhyme.rymUtil.QuaternionZXY(out ptcl.rot, symmetry_value, 0f, 0f);
                // The same random offset goes to both axes, so the sprite stays square at a size
                // of 100 to 200.
                float num6 = this.m_rand.GetFloatSymmetry(50f);
                float num7 = 150f + num6;
                float scale_y = 150f + num6;
                ptcl.scale_x = num7;
                ptcl.scale_y = scale_y;
                ptcl.unique = this.m_rand.GetUIntMax();
              }
            }
            this.m_emit_frame += 4f;
          }
        }
      }
      this.Execute(elapsed_frame);
    }

    private void Execute(float elapsed_frame)
    {
      UnityEngine.Vector3 pos_offset;
      UnityEngine.Quaternion rotation;
      UnityEngine.Vector3 vscale;
      rhyme.rymMatrix3x3 mtx;
      UnityEngine.Vector3 p;
      UnityEngine.Vector3 v;
      UnityEngine.Vector3 v2;
      bool has_scale = base.GetTRS(out pos_offset, out rotation, out vscale, out mtx, out p, out v, out v2);
      bool has_dt = elapsed_frame > 0f;
      UnityEngine.Vector2 lb = new UnityEngine.Vector2(0f, 0f);
      UnityEngine.Vector2 vector = new UnityEngine.Vector2(1f, 1f);
      UnityEngine.Vector2 rt = new UnityEngine.Vector2();
      UnityEngine.Vector2 lb2 = new UnityEngine.Vector2();
      UnityEngine.Color real_color = this.m_plug.real_color;
      UnityEngine.Color color = new UnityEngine.Color();
      // Colours are rewritten every frame; blue is fixed at half the plug blue while red, green
      // and alpha fade per particle.
      this.m_update_color = true;
      color.b = real_color.b * 0.502935f;
      UnityEngine.Quaternion quaternion;
      UnityEngine.Vector3 vscale2 = new UnityEngine.Vector3(1f, 1f, 1f);
      UnityEngine.Vector2[] uvs = this.m_uvs;
      UnityEngine.Color[] colors = this.m_colors;
      int k = 0;
      int num = this.m_blocks.Length;
      while (k < num)
      {
        EeL_btl_taiman_start_01p2.Block block = this.m_blocks[k];
        bool flag = block == null;
        if (flag)
        {
          break;
        }
        bool flag2 = block.use_count > 0;
        if (flag2)
        {
          int use_count = block.use_count;
          // Walks the slots from the top and stops once use_count live particles are done, so free
          // slots at the low end are never visited.
          for (int i = 15; i >= 0; i--)
          {
            EeL_btl_taiman_start_01p2.Ptcl ptcl = block.ptcls[i];
            bool flag3 = ptcl.frame == 3.402823E+38f;
            if (!flag3)
            {
              int num2 = block.idx_top + (i << 2);
              float t;
              if (has_dt)
              {
                bool flag4 = ptcl.frame >= 0f;
                float num3;
                if (flag4)
                {
                  num3 = elapsed_frame;
                  ptcl.frame += num3;
                }
                else
                {
                  num3 = (ptcl.frame = -ptcl.frame);
                }
                // The particle dies after 20 frames: its quad is cleared and the slot returns to
                // float.MaxValue so Emit can reuse it.
                bool flag5 = ptcl.frame > 20f;
                if (flag5)
                {
                  base.ClearVtx(num2);
                  ptcl.frame = 3.402823E+38f;
                  block.use_count--;
                  this.m_active_num--;
                  use_count--;
                  bool flag6 = use_count == 0;
                  if (flag6)
                  {
                    break;
                  }
                  continue;
                }
                // t runs from 0 to 1 over the 20-frame life, e.g. frame 10 gives t = 0.5.
                t = ptcl.frame * 0.05f;
              }
              else
              {
                t = ptcl.frame * 0.05f;
              }
              quaternion = ptcl.rot;
              float num4;
              float num5;
              float t2 = t;
              bool flag7 = t2 < 0.5f;
              // The scale grows from 0.8 to 1.0 over the first half of the life and shrinks to 0.5
              // by the end.
              if (flag7)
              {
                t2 *= 2f;
                num4 = 0.8f + 0.2f * t2;
                num5 = 0.8f + 0.2f * t2;
              }
              else
              {
                t2 = (t2 - 0.5f) * 2f;
                num4 = 1f + -0.5f * t2;
                num5 = 1f + -0.5f * t2;
              }
              vscale2.x = ptcl.scale_x * num4;
              vscale2.y = ptcl.scale_y * num5;
              float num6;
              float num7;
              float t3 = t;
              // Ease-out curve 1 - (1 - t)^2, going from 0 to 1; red goes from 0.753 to 0.503 and
              // green from 0.706 to 0.503 of the plug colour.
              t3 = -t3 * (t3 - 2f);
              num6 = 0.753425f + -0.25049f * t3;
              num7 = 0.706458f + -0.203523f * t3;
              color.r = real_color.r * num6;
              color.g = real_color.g * num7;
              float num8;
              float t4 = t;
              t4 *= t4;
              // Alpha falls as 1 - t^2, e.g. 0.75 at t = 0.5 and 0 at death.
              num8 = 1f - t4;
              color.a = real_color.a * num8;
              // Bits 16 and 17 of the random value decide whether the UVs are mirrored
              // horizontally and vertically, so each particle keeps the same flip for its whole
              // life.
              bool flag8 = (ptcl.unique & 65536u) == 0u;
              if (flag8)
              {
                rt.x = vector.x;
                lb2.x = lb.x;
              }
              else
              {
                rt.x = lb.x;
                lb2.x = vector.x;
              }
              bool flag9 = (ptcl.unique & 131072u) == 0u;
              if (flag9)
              {
                rt.y = vector.y;
                lb2.y = lb.y;
              }
              else
              {
                rt.y = lb.y;
                lb2.y = vector.y;
              }
              bool flag10 = has_scale;
              UnityEngine.Vector3 pos = (!flag10) ? ptcl.pos : new UnityEngine.Vector3(ptcl.pos.x * vscale.x, ptcl.pos.y * vscale.y, ptcl.pos.z * vscale.z);
              mtx.GetRotate(out p, ref pos);
              // The offset is added only for the billboard basis from Rot2VecBB and taken away
              // again, so vertices stay relative to the plug.
              p.x += pos_offset.x;
              p.y += pos_offset.y;
              p.z += pos_offset.z;
              base.Rot2VecBB(out v, out v2, ref quaternion);
              p.x -= pos_offset.x;
              p.y -= pos_offset.y;
              p.z -= pos_offset.z;
              float d = vscale2.x * vscale.x;
              float d2 = vscale2.y * vscale.y;
              v.x *= d;
              v.y *= d;
              v.z *= d;
              v2.x *= d2;
              v2.y *= d2;
              v2.z *= d2;
              base.SetVtxPos(num2, ref p, ref v, ref v2);
              rhyme.rymFXParticle2Base.SetVtxUV(uvs, num2, ref rt, ref lb2);
              rhyme.rymFXParticle2Base.SetVtxColor(colors, num2, ref color);
              use_count--;
              bool flag11 = use_count == 0;
              if (flag11)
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
