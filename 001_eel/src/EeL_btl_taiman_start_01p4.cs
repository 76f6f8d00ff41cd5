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
    /// The single flash quad; slot and frame rules are the same as in the burst layer.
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

    private EeL_btl_taiman_start_01p4.Block[] m_blocks = new EeL_btl_taiman_start_01p4.Block[1];

    public EeL_btl_taiman_start_01p4() : base(8)
    {
    }

    public override void Init()
    {
      // One particle: it lives 10 frames and is emitted every 8 frames.
      this.m_max_ptcl_num = 1;
      UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
      {
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2),
        default(UnityEngine.Vector2)
      };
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
      float num = cur_frame - this.m_plug.start;
      bool flag = this.m_plug.IsEnable(cur_frame);
      if (flag && base.CanEmit())
      {
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0f)
        {
          UnityEngine.Vector3 position = this.m_plug.transform.position;
          while (this.m_emit_frame <= 0f)
          {
            float num2 = num / this.m_plug.frame_num;
            float num3 = -this.m_emit_frame;
            // An emission more than 10 frames late is skipped, because its life would already be
            // over.
            bool flag2 = num3 > 10f;
            if (!flag2)
            {
              EeL_btl_taiman_start_01p4.Ptcl ptcl = null;
              int num4 = this.m_find_x;
              int i = this.m_find_y;
              int j = 16;
              while (j > 0)
              {
                EeL_btl_taiman_start_01p4.Block block = this.m_blocks[i];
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
                ptcl.frame = -num3;
                ptcl.init_pos = position;
                float radian = this.m_rand.GetFloat(6.283185f);
                double num5 = (double)rhyme.rymUtil.FastSqrt(this.m_rand.GetFloat());
                // The start point is spread evenly over a disc of radius 12.5.
                ptcl.pos.x = (float)num5 * rhyme.rymSinCos.Sin(radian) * 12.5f;
                ptcl.pos.y = (float)num5 * rhyme.rymSinCos.Cos(radian) * 12.5f;
                ptcl.pos.z = 0f;
                float symmetry_value = this.m_rand.GetFloatSymmetry(6.283185f);
                rhyme.rymUtil.QuaternionZXY(out ptcl.rot, symmetry_value, 0f, 0f);
                // The size is 75 to 125 and the same on both axes.
                float num6 = this.m_rand.GetFloatSymmetry(25f);
                float num7 = 100f + num6;
                float scale_y = 100f + num6;
                ptcl.scale_x = num7;
                ptcl.scale_y = scale_y;
                ptcl.unique = this.m_rand.GetUIntMax();
              }
            }
            this.m_emit_frame += 8f;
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
      this.m_update_color = true;
      color.r = real_color.r;
      UnityEngine.Quaternion quaternion;
      UnityEngine.Vector3 vscale2 = new UnityEngine.Vector3(1f, 1f, 1f);
      UnityEngine.Vector2[] uvs = this.m_uvs;
      UnityEngine.Color[] colors = this.m_colors;
      int k = 0;
      int num = this.m_blocks.Length;
      while (k < num)
      {
        EeL_btl_taiman_start_01p4.Block block = this.m_blocks[k];
        bool flag = block == null;
        if (flag)
        {
          break;
        }
        bool flag2 = block.use_count > 0;
        if (flag2)
        {
          int use_count = block.use_count;
          for (int i = 15; i >= 0; i--)
          {
            EeL_btl_taiman_start_01p4.Ptcl ptcl = block.ptcls[i];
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
                bool flag5 = ptcl.frame > 10f;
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
                // t runs from 0 to 1 over the 10 frames.
                t = ptcl.frame * 0.1f;
              }
              else
              {
                t = ptcl.frame * 0.1f;
              }
              quaternion = ptcl.rot;
              float num4;
              float num5;
              float t2 = t;
              // Ease-out growth from half size to full size.
              t2 = -t2 * (t2 - 2f);
              num4 = 0.5f + 0.5f * t2;
              num5 = 0.5f + 0.5f * t2;
              vscale2.x = ptcl.scale_x * num4;
              vscale2.y = ptcl.scale_y * num5;
              float num6;
              float num7;
              float t3 = t;
              t3 = -t3 * (t3 - 2f);
              // Green goes from 0.879 to 0.503 and blue from 1 to 0.252 of the plug colour.
              num6 = 0.878669f + -0.375734f * t3;
              num7 = 1f + -0.747554f * t3;
              color.g = real_color.g * num6;
              color.b = real_color.b * num7;
              float num8;
              float t4 = t;
              // Alpha rises from 0 to 1 over t 0 to 0.2, holds at 1 until 0.5, then falls to 0 at
              // 1.
              bool flag7 = t4 < 0.2f;
              if (flag7)
              {
                t4 *= 5f;
                num8 = t4;
              }
              else
              {
                bool flag8 = t4 < 0.5f;
                if (flag8)
                {
                  t4 = (t4 - 0.2f) * 3.333333f;
                  num8 = 1f;
                }
                else
                {
                  t4 = (t4 - 0.5f) * 2f;
                  num8 = 1f - t4;
                }
              }
              color.a = real_color.a * num8;
              // UV mirroring is taken from bits 16 and 17 of the random value, as in the burst
              // layer.
              bool flag9 = (ptcl.unique & 65536u) == 0u;
              if (flag9)
              {
                rt.x = vector.x;
                lb2.x = lb.x;
              }
              else
              {
                rt.x = lb.x;
                lb2.x = vector.x;
              }
              bool flag10 = (ptcl.unique & 131072u) == 0u;
              if (flag10)
              {
                rt.y = vector.y;
                lb2.y = lb.y;
              }
              else
              {
                rt.y = lb.y;
                lb2.y = vector.y;
              }
              bool flag11 = has_scale;
              UnityEngine.Vector3 pos = (!flag11) ? ptcl.pos : new UnityEngine.Vector3(ptcl.pos.x * vscale.x, ptcl.pos.y * vscale.y, ptcl.pos.z * vscale.z);
              mtx.GetRotate(out p, ref pos);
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
              bool flag12 = use_count == 0;
              if (flag12)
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
