/*
 * Drives a larger, animated particle burst. Init prepares a mesh for 64 particles in four blocks
 * of 16, and Update runs Calc, then copies the vertices and UVs to the mesh. Calc spawns four
 * particles per two frames while the plug is enabled. It gives each one a wide start offset and
 * two drift vectors fixed at spawn from the plug's world rotation, and from its lossy scale unless
 * that scale is (1,1,1). Action ages, moves, shrinks and retires particles, and steps each one
 * through a 4×4 texture atlas every 16 frames with random mirroring inside the cell. Slots are
 * free when their frame holds float.MaxValue.
 */
namespace eel
{
  // Ptcl:
  internal class EeL_btl_crumble01_km07_a04p0 : rhyme.rymFXParticle2Base
  {
    // class:
    #region EeL_btl_crumble01_km07_a04p0

private Block[]           m_blocks = new Block[4];
    #endregion

    #region public
public EeL_btl_crumble01_km07_a04p0() : base(0)
    {
    }
    #endregion

    #region private instance
    // uv algorithm:
    private static UnityEngine.Vector2[] ms_uvs =
    {
      new UnityEngine.Vector2(0.000000f, 0.750000f),
      new UnityEngine.Vector2(0.250000f, 0.750000f),
      new UnityEngine.Vector2(0.500000f, 0.750000f),
      new UnityEngine.Vector2(0.750000f, 0.750000f),

      new UnityEngine.Vector2(0.000000f, 0.500000f),
      new UnityEngine.Vector2(0.250000f, 0.500000f),
      new UnityEngine.Vector2(0.500000f, 0.500000f),
      new UnityEngine.Vector2(0.750000f, 0.500000f),

      new UnityEngine.Vector2(0.000000f, 0.250000f),
      new UnityEngine.Vector2(0.250000f, 0.250000f),
      new UnityEngine.Vector2(0.500000f, 0.250000f),
      new UnityEngine.Vector2(0.750000f, 0.250000f),

      new UnityEngine.Vector2(0.000000f, 0.000000f),
      new UnityEngine.Vector2(0.250000f, 0.000000f),
      new UnityEngine.Vector2(0.500000f, 0.000000f),
      new UnityEngine.Vector2(0.750000f, 0.000000f),
    };
    #endregion

    #region public
public override void Init()
    {
      // Sets the live-particle limit held in the base to 60, while the four blocks provide 64
      // slots.
      m_max_ptcl_num = 60U;
      UnityEngine.Vector2[] lo_uvs = new UnityEngine.Vector2[4];
      const int c_ptcl_max = 64;
      // The mesh is sized for 64 particles and tinted with the plug colour unchanged, since the
      // factor is 1 on every channel.
      this.InitMesh(c_ptcl_max, new UnityEngine.Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, lo_uvs);
      for (int i = 0; i < 4; i++)
      {
        // Block i starts at vertex i·64 (0, 64, 128, 192), giving 256 vertices in all.
        m_blocks[i] = new Block(i * 64);
      }
    }

public override void Update(UnityEngine.Camera camera, float elapsed_frame)
    {
      this.Calc(elapsed_frame, m_fx.GetCurFrame(), true);
      m_mesh.vertices = m_verts;
      m_mesh.uv = m_uvs;
    }
    #endregion

    #region private
void Calc(float elapsed_frame, float cur_frame, bool enable_skip)
    {
      float lo_fx_frame      = cur_frame - m_plug.start;                 // fx frame:
      bool lo_is_plug_active = m_plug.IsEnable(cur_frame);

      // Spawning needs the plug enabled and CanEmit; live particles keep moving through Action
      // regardless.
      if (lo_is_plug_active && this.CanEmit())
      {
        // Countdown in frames with 2 added per round. Example: from 0 with elapsed_frame 3 it
        // reaches -3, rounds run at -3 and -1, eight particles spawn, and it ends at 1.
        m_emit_frame -= elapsed_frame;
        if (m_emit_frame <= 0)
        {
          // position:
          UnityEngine.Vector3  lo_pos              = m_plug.transform.position;
          UnityEngine.Quaternion lo_plug_rot       = m_plug.transform.rotation;
          rhyme.rymMatrix3x3 lo_mtx_obj2cam = new rhyme.rymMatrix3x3();
          // The plug's world rotation is captured as a matrix at spawn time, so rotating the plug
          // later does not change the drift of particles already alive.
          lo_mtx_obj2cam.FromQuaternion(ref lo_plug_rot);

          // size:
          UnityEngine.Vector3 lo_size = m_plug.transform.lossyScale;
          // A lossy scale within 1e-6 of 1 on every axis is flagged by setting x to
          // float.MaxValue, which makes the spawn code skip the scale multiply; any other scale is
          // applied per axis.
          if (UnityEngine.Mathf.Abs(1.0f - lo_size.x) < 1e-06f)
          if (UnityEngine.Mathf.Abs(1.0f - lo_size.y) < 1e-06f)
          if (UnityEngine.Mathf.Abs(1.0f - lo_size.z) < 1e-06f)
          {
            lo_size.x = float.MaxValue;
          }

          while (m_emit_frame <= 0)
          {
            // time:
            float lo_time = lo_fx_frame;

            // normalized time:
            float lo_normalized_time = lo_time / m_plug.frame_num;

            // for emit:
            for (int i = (int)(2 * 2); i > 0; i--)
            {
              // publish hanging time:
              float lo_frame = (45.000000f) + m_rand.GetFloatSymmetry((15.000000f));

              // dead of emit overrun:
              float lo_next_frame = -m_emit_frame;
              // If the overrun already exceeds the particle's life (30 to 60 frames), it would be
              // dead on arrival, so it is skipped.
              if (lo_next_frame > lo_frame)
              {
                continue;
              }

              // search free particle:
              Ptcl lo_ptcl = null;
              // Checks at most 64 slots from the saved cursor, wrapping across the four blocks and
              // back to block 0, so each slot is tried once.
              int li_x = m_find_x;
              int li_y = m_find_y;
              for (int li_loop = 64; li_loop > 0; )
              {
                Block lo_block = m_blocks[li_y];
                for (; li_x < 16;)
                {
                  // float.MaxValue in frame marks a free slot; claiming one raises the counts that
                  // Action lowers on retirement.
                  if (lo_block.ptcls[li_x].frame == 3.402823e+38f)
                  {
                    lo_ptcl = lo_block.ptcls[li_x];
                    lo_block.use_count++;
                    m_active_num++;
                    m_find_x      = li_x + 1;
                    m_find_y      = li_y;
                    li_loop       = 0;
                    break;
                  }
                  li_x++;
                  li_loop--;
                }
                li_x = 0;
                li_y++;
                if (li_y >= 4)
                {
                  li_y = 0;
                }
              }
              // After the inner break the block advance still runs, so the cursor saved here is
              // slot 0 of the block after the last one visited.
              m_find_x = li_x;
              m_find_y = li_y;

              // couldn't emit:
              if (lo_ptcl == null)
              {
                // With no free slot the particle is dropped, but the round still counts toward
                // m_emit_frame.
                continue;
              }

              // emit:
              lo_ptcl.life       = lo_frame;
              // A negative frame stores the overrun, which Action's first pass turns into the
              // starting age; a round due 3 frames ago starts at age 3.
              lo_ptcl.frame      = - lo_next_frame;
              lo_ptcl.init_pos   = lo_pos;

              UnityEngine.Vector3 lo_fv0;
              // fv0 is a per-frame velocity (0, 0.04, -0.04) in plug space, rotated and optionally
              // scaled; Action multiplies it by age.
              lo_mtx_obj2cam.GetRotate(out lo_fv0, 0.000000f, 0.040000f, -0.040000f);
              if (lo_size.x != float.MaxValue)
              {
                lo_fv0.x *= lo_size.x;
                lo_fv0.y *= lo_size.y;
                lo_fv0.z *= lo_size.z;
              }
              lo_ptcl.fv0        = lo_fv0;
              UnityEngine.Vector3 lo_fv1;
              // fv1 is a per-frame acceleration (0, -0.002, 0), handled the same way; Action
              // multiplies it by age·(age+1)/2.
              lo_mtx_obj2cam.GetRotate(out lo_fv1, 0.000000f, -0.002000f, 0.000000f);
              if (lo_size.x != float.MaxValue)
              {
                lo_fv1.x *= lo_size.x;
                lo_fv1.y *= lo_size.y;
                lo_fv1.z *= lo_size.z;
              }
              lo_ptcl.fv1        = lo_fv1;
              // The start offset spans ±1 on x and ±0.5 on y, with z at zero.
              lo_ptcl.pos.x      = m_rand.GetFloatSymmetry(1.000000f);
              lo_ptcl.pos.y      = m_rand.GetFloatSymmetry(0.500000f);
              lo_ptcl.pos.z      = 0.000000f;
              float lo_rot       = m_rand.GetFloatSymmetry(6.283185f);
              rhyme.rymUtil.QuaternionZXY(out lo_ptcl.rot, lo_rot, 0.000000f, 0.000000f);

              // The velocity points outward along the start offset, then is tilted by up to ±π/6
              // radians per axis.
              lo_ptcl.speed      = lo_ptcl.pos;
              lo_ptcl.speed.Normalize();
              rhyme.rymUtil.RotateZXY(
                ref lo_ptcl.speed,
                m_rand.GetFloatSymmetry(0.523599f),
                m_rand.GetFloatSymmetry(0.523599f),
                m_rand.GetFloatSymmetry(0.523599f)
              );

              // The size per axis is 0.2 ± 0.125, so from 0.075 to 0.325 before aging.
              float      lo_scale_x   = (0.200000f) + m_rand.GetFloatSymmetry((0.125000f));
              float      lo_scale_y   = (0.200000f) + m_rand.GetFloatSymmetry((0.125000f));
              lo_ptcl.scale_x         = lo_scale_x;
              lo_ptcl.scale_y         = lo_scale_y;
              lo_ptcl.unique          = m_rand.GetUIntMax();
            }

            // Four particles every two frames gives about two per frame.
            m_emit_frame += 2.000000f;
          }
        }
      }

      // execute particle:
      this.Action(elapsed_frame);
    }

/// <summary>
/// Ages, moves and draws every live particle, and clears and frees the slots of those past their
/// life.
/// </summary>
void Action(float elapsed_frame)
    {
      UnityEngine.Vector3 lo_plug_up, lo_plug_scale, nv_pos, nv_nrm, nv_tan;
      UnityEngine.Quaternion lo_plug_rotation;
      rhyme.rymMatrix3x3 lo_matrix3x3;
      bool li_with_trs = this.GetTRS(
        out lo_plug_up,
        out lo_plug_rotation,
        out lo_plug_scale,
        out lo_matrix3x3,
        out nv_pos,
        out nv_nrm,
        out nv_tan
      );

      // With no positive elapsed time, particles are only redrawn at their stored age.
      bool   li_advance = (elapsed_frame > 0.000000f);
      UnityEngine.Vector2 lo_uv00    = new UnityEngine.Vector2(0.000000f, 0.000000f);
      UnityEngine.Vector2 lo_uv11    = new UnityEngine.Vector2(1.000000f, 1.000000f);
      UnityEngine.Vector2 nv_uv0 = new UnityEngine.Vector2();
      UnityEngine.Vector2 nv_uv1 = new UnityEngine.Vector2();
      UnityEngine.Color      lo_plug_color = new UnityEngine.Color(m_plug.real_color.r * 1.000000f, m_plug.real_color.g * 1.000000f, m_plug.real_color.b * 1.000000f, m_plug.real_color.a);
      bool   li_update_color = (m_plug.update_color || m_update_color);

      UnityEngine.Quaternion nv_rot;
      UnityEngine.Vector3  lo_scale = new UnityEngine.Vector3(1.000000f, 1.000000f, 1.000000f);

      UnityEngine.Vector2[] lo_uvs    = m_uvs;
      UnityEngine.Color[]   lo_colors = m_colors;
      // A null block ends the walk, and blocks without live particles are skipped.
      foreach (Block lo_block in m_blocks)
      {
        // for terminator:
        if (lo_block == null)
        {
          break;
        }

        // no use this block:
        if (lo_block.use_count <= 0)
        {
          continue;
        }

        // check all:
        int li_use_count = lo_block.use_count;
        // Counts down the live particles still to visit, so the slot loop can stop early.
        for (int li_y = (int)(16 - 1); li_y >= 0; li_y--)
        {
          Ptcl lo_ptcl = lo_block.ptcls[li_y];
          if (lo_ptcl.frame == 3.402823e+38f)
          {
            continue;
          }

          // index of particle:
          int li_vtx = lo_block.idx_top + ((int)(li_y) << (int)(2));

          // time controll:
          float lo_normalized_time;
          if (li_advance)
          {
            // increment frame:
            float lv_time;
            // Spawned particles carry a negative frame and take the else branch to jump to their
            // overrun age.
            if (lo_ptcl.frame >= 0.000000f)
            {
              lv_time = (float)elapsed_frame;
              lo_ptcl.frame += lv_time;
            }
            else
            {
              lv_time       = (float)-lo_ptcl.frame;
              lo_ptcl.frame = (float)lv_time;
            }

            // check disappearance:
            if (lo_ptcl.frame > lo_ptcl.life)
            {
              // A particle that passes its life this frame is cleared rather than drawn.
              this.ClearVtx(li_vtx);
              lo_ptcl.frame = 3.402823e+38f;
              lo_block.use_count--;
              m_active_num--;
              if ((--li_use_count) == 0)
              {
                break;
              }
              continue;
            }

            // normalized time:
            float lo_time     = (float)lo_ptcl.frame;
            lo_normalized_time = (float)(lo_time / lo_ptcl.life);

            // simulation:
            lv_time            = 0.040000f * lv_time;
            // Drift along speed at 0.04 units per frame of age.
            lo_ptcl.pos.x += lo_ptcl.speed.x * lv_time;
            lo_ptcl.pos.y += lo_ptcl.speed.y * lv_time;
            lo_ptcl.pos.z += lo_ptcl.speed.z * lv_time;
          }
          else
          {
            // normalized time:
            float lo_time      = (float)lo_ptcl.frame;
            lo_normalized_time = (float)(lo_time / lo_ptcl.life);
          }

          // rotation:
          nv_rot = lo_ptcl.rot;

          // scale:
          float lv_sx;
          float lv_sy;
          {
            // The size factor 1 - 0.8·(age/life)² falls from 1.0 at birth to 0.8 at half life and
            // 0.2 at death.
            float lv_n      = lo_normalized_time;
            lv_n *= lv_n;
            lv_sx = (float)(1.000000f + (-0.800000f) * lv_n);
            lv_sy = (float)(1.000000f + (-0.800000f) * lv_n);
          }
          lo_scale.x = lo_ptcl.scale_x * lv_sx;
          lo_scale.y = lo_ptcl.scale_y * lv_sy;

          // uv:
          if ((lo_ptcl.unique & 65536U) == 0U)
          {
            // These full-texture U and V pairs are only starting values, which the atlas step
            // below turns into a single cell.
            nv_uv0.x = lo_uv11.x;
            nv_uv1.x = lo_uv00.x;
          }
          else
          {
            nv_uv0.x = lo_uv00.x;
            nv_uv1.x = lo_uv11.x;
          }
          if ((lo_ptcl.unique & 131072U) == 0U)
          {
            nv_uv0.y = lo_uv11.y;
            nv_uv1.y = lo_uv00.y;
          }
          else
          {
            nv_uv0.y = lo_uv00.y;
            nv_uv1.y = lo_uv11.y;
          }
          // Atlas step: age/16, wrapped into (0, 1] once above 1, then scaled by 15.999 and
          // truncated to 0..15, so the animation cycles every 16 frames. Age 8 gives 0.5 and index
          // 7, the cell at (0.75, 0.5); age 20 gives 0.25 and index 3; age 16 stays at 1 and gives
          // index 15.
          float      lo_step = (float)lo_ptcl.frame * (float)(1.000000f / 16.000000f);
          if (lo_step > 1.000000f)
          {
            lo_step %= 1.000000f;
          }
          uint            lo_index  = (uint)((float)(4.000000f * 4.000000f - 0.001000f) * lo_step);
          // With bit 16 clear, uv0.x = 1 - (1 - cell.x) + 0.25 = cell.x + 0.25 and uv1.x = cell.x,
          // a mirrored copy of the cell; with it set, uv0.x = cell.x and uv1.x = cell.x + 0.25.
          // For cell x 0.75 the mirrored pair is 1.0 and 0.75, and V follows the same rule with
          // bit 17.
          if ((lo_ptcl.unique & 65536U) == 0U)
          {
            nv_uv0.x = nv_uv0.x - (1.000000f - ms_uvs[lo_index].x) + 0.250000f;
            nv_uv1.x = nv_uv0.x - 0.250000f;
          }
          else
          {
            nv_uv0.x = nv_uv0.x + ms_uvs[lo_index].x;
            nv_uv1.x = nv_uv0.x + 0.250000f;
          }
          if ((lo_ptcl.unique & 131072U) == 0U)
          {
            nv_uv0.y = nv_uv0.y - (1.000000f - ms_uvs[lo_index].y) + 0.250000f;
            nv_uv1.y = nv_uv0.y - 0.250000f;
          }
          else
          {
            nv_uv0.y = nv_uv0.y + ms_uvs[lo_index].y;
            nv_uv1.y = nv_uv0.y + 0.250000f;
          }

          // position:
          if (li_with_trs)
          {
            // The local offset is scaled by the plug scale only when GetTRS reported it.
            nv_pos.x = (float)(lo_ptcl.pos.x * lo_plug_scale.x);
            nv_pos.y = (float)(lo_ptcl.pos.y * lo_plug_scale.y);
            nv_pos.z = (float)(lo_ptcl.pos.z * lo_plug_scale.z);
          }
          else
          {
            nv_pos = lo_ptcl.pos;
          }
          // The plug rotation from GetTRS orients the local offset.
          lo_matrix3x3.GetRotate(out nv_pos, ref nv_pos);
          nv_pos.x += lo_plug_up.x;
          nv_pos.y += lo_plug_up.y;
          nv_pos.z += lo_plug_up.z;
          {
            // Adds age·fv0 plus age·(age+1)/2·fv1. For an unrotated, unscaled plug that is y =
            // 0.04·age - 0.001·age·(age+1) and z = -0.04·age, so age 20 gives y = 0.8 - 0.42 =
            // 0.38 and z = -0.8.
            float      lo_frame = (float)lo_ptcl.frame;
            nv_pos.x += (float)lo_frame * lo_ptcl.fv0.x;
            nv_pos.y += (float)lo_frame * lo_ptcl.fv0.y;
            nv_pos.z += (float)lo_frame * lo_ptcl.fv0.z;
          }
          {
            float      lo_frame = (float)lo_ptcl.frame;
            float      lo_inc   = 0.500000f * lo_frame * (lo_frame + 1.000000f);
            nv_pos.x += (float)lo_inc * lo_ptcl.fv1.x;
            nv_pos.y += (float)lo_inc * lo_ptcl.fv1.y;
            nv_pos.z += (float)lo_inc * lo_ptcl.fv1.z;
          }

          // to vertex:
          base.Rot2VecBB(out nv_nrm, out nv_tan, ref nv_rot);

          // The plug_up added earlier is removed again, while the drift offsets remain.
          nv_pos.x -= lo_plug_up.x;
          nv_pos.y -= lo_plug_up.y;
          nv_pos.z -= lo_plug_up.z;

          // The billboard axes are stretched by the aged size times the plug scale, the x size on
          // nv_nrm and the y size on nv_tan.
          float      lo_scale_x = (float)lo_scale.x * lo_plug_scale.x;
          float      lo_scale_y = (float)lo_scale.y * lo_plug_scale.y;
          nv_nrm.x *= (float)lo_scale_x;
          nv_nrm.y *= (float)lo_scale_x;
          nv_nrm.z *= (float)lo_scale_x;
          nv_tan.x *= (float)lo_scale_y;
          nv_tan.y *= (float)lo_scale_y;
          nv_tan.z *= (float)lo_scale_y;

          // substitute, uv, color:
          base.SetVtxPos(li_vtx, ref nv_pos, ref nv_nrm, ref nv_tan);
          rhyme.rymFXParticle2Base.SetVtxUV(lo_uvs, li_vtx, ref nv_uv0, ref nv_uv1);
          // Colours are rewritten only when the plug or this emitter requests it.
          if (li_update_color)
          {
            rhyme.rymFXParticle2Base.SetVtxColor(lo_colors, li_vtx, ref lo_plug_color);
          }

          // for premature termination:
          if ((--li_use_count) == 0)
          {
            // Stop once every live particle in this block has been handled.
            break;
          }
        }
      }
    }
    #endregion

    #region class
/// <summary>
/// One particle slot, which starts free because its frame is float.MaxValue. fv0 and fv1 hold drift
/// fixed at spawn from the plug's rotation and scale.
/// </summary>
private class Ptcl
    {
      public UnityEngine.Vector3    pos;
      public UnityEngine.Vector3    init_pos;
      public float                  life;
      public UnityEngine.Vector3    speed;
      public UnityEngine.Quaternion rot;
      public float                  scale_x;
      public float                  scale_y;
      public uint                   unique;
      public UnityEngine.Vector3    fv0;
      public UnityEngine.Vector3    fv1;
      public float                  frame = 3.402823e+38f;
    }

/// <summary>
/// A fixed group of 16 slots, with a live count for early exit and idx_top as the group's first
/// vertex.
/// </summary>
private class Block
    {
      public int    use_count;
      public int    idx_top;
      public Ptcl[] ptcls = new Ptcl[16];

      public Block(int idx)
      {
        idx_top = idx;
        for (int i = 0; i < 16; i++)
        {
          ptcls[i] = new Ptcl();
        }
      }
    }
    #endregion

  } // class
} // namespace
