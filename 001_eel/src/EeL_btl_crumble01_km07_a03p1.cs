/*
 * Simulates a small burst of billboard particles tied to a plug. Init builds a mesh for 32
 * particles in two blocks of 16, and Update runs Calc and then copies the vertex and UV arrays to
 * the mesh. Calc spawns two particles for every two frames of elapsed time while the plug is
 * enabled and CanEmit allows it, putting each one in a free slot found by a wrapping search.
 * Action then ages each live particle and retires those past their life. It writes four vertices
 * for every particle that remains, from its drifting position, a rise-and-fall height offset, a
 * shrinking size and a random UV mirror. A slot counts as free when its frame holds
 * float.MaxValue, a marker shared by Ptcl's initializer, the search and the retirement step.
 */
namespace eel
{
  // Ptcl:
  internal class EeL_btl_crumble01_km07_a03p1 : rhyme.rymFXParticle2Base
  {
    // class:
    #region EeL_btl_crumble01_km07_a03p1
private Block[]           m_blocks = new Block[2];
    #endregion

    #region public
public EeL_btl_crumble01_km07_a03p1() : base(1)
    {
    }

public override void Init()
    {
      // Sets the live-particle limit held in the base to 30, while the two blocks provide 32
      // slots.
      m_max_ptcl_num = 30U;
      UnityEngine.Vector2[] lo_uvs = new UnityEngine.Vector2[4];
      const int c_ptcl_max = 32;
      // The mesh is sized for 32 particles and tinted with the plug colour, its RGB scaled by
      // 0.502935 and its alpha kept; Action reapplies the same factor when colours are refreshed.
      this.InitMesh(c_ptcl_max, new UnityEngine.Color(0.5029350f, 0.5029350f, 0.5029350f, 1.0f) * m_plug.real_color, lo_uvs);
      for (int i = 0; i < 2; i++)
      {
        // Each block owns 64 vertices (16 particles times 4 corners), so block 0 starts at vertex
        // 0 and block 1 at 64.
        m_blocks[i] = new Block(i * 64);
      }
    }

public override void Update(UnityEngine.Camera camera, float elapsed_frame)
    {
      // Calc both spawns and advances particles, so the vertex and UV arrays are complete before
      // they are copied to the mesh below.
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

      // Spawning needs the plug enabled at this frame and CanEmit; particles already alive keep
      // moving through Action either way.
      if (lo_is_plug_active && this.CanEmit())
      {
        // m_emit_frame is a countdown in frames, and each spawn round adds 2 back. Example:
        // starting from 0 with elapsed_frame 5 it drops to -5, rounds run at -5, -3 and -1, six
        // particles spawn, and it ends at 1.
        m_emit_frame -= elapsed_frame;
        if (m_emit_frame <= 0)
        {
          // position:
          UnityEngine.Vector3 lo_pos = m_plug.transform.position;

          while (m_emit_frame <= 0)
          {
            // time:
            float lo_time = lo_fx_frame;

            // normalized time:
            float lo_normalized_time = lo_time / m_plug.frame_num;

            // for emit:
            for (int i = (int)(2 * 1); i > 0; i--)
            {
              // publish hanging time:
              float lo_frame = (45.000000f) + m_rand.GetFloatSymmetry((15.000000f));

              // dead of emit overrun:
              float lo_next_frame = -m_emit_frame;
              // The overrun is how many frames ago this round was due. If it already exceeds the
              // particle's life (30 to 60 frames), the particle would be dead on arrival, so it is
              // skipped.
              if (lo_next_frame > lo_frame)
              {
                continue;
              }

              // search free particle:
              Ptcl lo_ptcl = null;
              // The search resumes from the saved cursor and checks at most 32 slots. It wraps
              // from slot 15 to the next block and from the last block back to block 0, so each
              // slot is tried once before giving up.
              int li_x = m_find_x;
              int li_y = m_find_y;
              for (int li_loop = 32; li_loop > 0; )
              {
                Block lo_block = m_blocks[li_y];
                for (; li_x < 16;)
                {
                  // float.MaxValue in frame marks a free slot; claiming one raises the block and
                  // emitter counts, which Action lowers on retirement.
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
                if (li_y >= 2)
                {
                  li_y = 0;
                }
              }
              // After the inner break the block advance still runs, so the cursor saved here is
              // slot 0 of the block after the last one visited, whether or not a slot was found.
              m_find_x = li_x;
              m_find_y = li_y;

              // couldn't emit:
              if (lo_ptcl == null)
              {
                // With all slots busy the particle is dropped, but the round still adds its 2
                // frames to m_emit_frame.
                continue;
              }

              // emit:
              lo_ptcl.life       = lo_frame;
              // A negative frame stores the overrun. On its first Action pass the particle jumps
              // to that age instead of adding elapsed_frame, so particles from late rounds start
              // older. Example: a round due 3 frames ago gives frame -3, which Action turns into
              // age 3 with 3 frames of motion.
              lo_ptcl.frame      = - lo_next_frame;
              lo_ptcl.init_pos   = lo_pos;

              // The start offset is random within ±0.1 on x and y, with z at zero.
              lo_ptcl.pos.x      = m_rand.GetFloatSymmetry(0.100000f);
              lo_ptcl.pos.y      = m_rand.GetFloatSymmetry(0.100000f);
              lo_ptcl.pos.z      = 0.000000f;
              // Random spin about Z over a full turn (±2π), with the X and Y angles left at zero.
              float lo_rot       = m_rand.GetFloatSymmetry(6.283185f);
              rhyme.rymUtil.QuaternionZXY(out lo_ptcl.rot, lo_rot, 0.000000f, 0.000000f);

              // The velocity points outward along the start offset, then is tilted by up to ±π/6
              // radians on each axis so the spray is not purely radial.
              lo_ptcl.speed      = lo_ptcl.pos;
              lo_ptcl.speed.Normalize();
              rhyme.rymUtil.RotateZXY(
                ref lo_ptcl.speed,
                m_rand.GetFloatSymmetry(0.523599f),
                m_rand.GetFloatSymmetry(0.523599f),
                m_rand.GetFloatSymmetry(0.523599f)
              );

              // The base size is 0.125 ± 0.05, drawn separately for each axis; Action shrinks it
              // further with age.
              float      lo_scale_x   = (0.125000f) + m_rand.GetFloatSymmetry((0.050000f));
              float      lo_scale_y   = (0.125000f) + m_rand.GetFloatSymmetry((0.050000f));
              lo_ptcl.scale_x         = lo_scale_x;
              lo_ptcl.scale_y         = lo_scale_y;
              // Bits 16 and 17 of unique later decide whether the texture is mirrored in U and in
              // V.
              lo_ptcl.unique          = m_rand.GetUIntMax();
            }

            // Two particles per two-frame round gives about one particle per frame.
            m_emit_frame += 2.000000f;
          }
        }
      }

      // execute particle:
      this.Action(elapsed_frame);
    }

/// <summary>
/// Ages, moves and draws every live particle, clearing the vertices of those that expire and
/// returning their slots to the pool.
/// </summary>
void Action(float elapsed_frame)
    {
      UnityEngine.Vector3 lo_plug_up, lo_plug_scale, nv_pos, nv_nrm, nv_tan;
      UnityEngine.Quaternion lo_plug_rotation;
      rhyme.rymMatrix3x3 lo_matrix3x3;
      // li_with_trs decides below whether offsets are multiplied by the plug scale; the matrix and
      // up vector from GetTRS are used for every drawn particle.
      bool li_with_trs = this.GetTRS(
        out lo_plug_up,
        out lo_plug_rotation,
        out lo_plug_scale,
        out lo_matrix3x3,
        out nv_pos,
        out nv_nrm,
        out nv_tan
      );

      // With zero or negative elapsed time, particles are redrawn at their stored age without
      // aging, moving or being retired.
      bool   li_advance = (elapsed_frame > 0.000000f);
      UnityEngine.Vector2 lo_uv00    = new UnityEngine.Vector2(0.000000f, 0.000000f);
      UnityEngine.Vector2 lo_uv11    = new UnityEngine.Vector2(1.000000f, 1.000000f);
      UnityEngine.Vector2 nv_uv0 = new UnityEngine.Vector2();
      UnityEngine.Vector2 nv_uv1 = new UnityEngine.Vector2();
      // The vertex colour is the plug colour with RGB scaled by 0.502935 and alpha unchanged,
      // matching the tint given to InitMesh.
      UnityEngine.Color      lo_plug_color = new UnityEngine.Color(m_plug.real_color.r * 0.5029350f, m_plug.real_color.g * 0.5029350f, m_plug.real_color.b * 0.5029350f, m_plug.real_color.a);
      bool   li_update_color = (m_plug.update_color || m_update_color);

      UnityEngine.Quaternion nv_rot;
      UnityEngine.Vector3  lo_scale = new UnityEngine.Vector3(1.000000f, 1.000000f, 1.000000f);

      UnityEngine.Vector2[] lo_uvs    = m_uvs;
      UnityEngine.Color[]   lo_colors = m_colors;
      // A null block ends the walk, and blocks with no live particles are skipped without touching
      // their vertices.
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
        // li_use_count counts down the live particles still to visit, so the slot loop can stop
        // once all of them have been handled.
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
            // Freshly spawned particles carry a negative frame from Calc and take the else branch.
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
            // The position drifts along speed at 0.04 units per frame of age; a unit speed over 5
            // frames moves 0.2.
            lo_ptcl.pos.x = (float)(lo_ptcl.pos.x + lo_ptcl.speed.x * lv_time);
            lo_ptcl.pos.y = (float)(lo_ptcl.pos.y + lo_ptcl.speed.y * lv_time);
            lo_ptcl.pos.z = (float)(lo_ptcl.pos.z + lo_ptcl.speed.z * lv_time);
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
            // The size factor is 1 - 0.8·t², where t is age divided by life: 1.0 at birth, 0.8 at
            // half life and 0.2 at death.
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
            // When bit 16 is clear, U is swapped (uv0 = 1, uv1 = 0) and the quad is mirrored
            // horizontally; bit 17 does the same for V.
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
          // The plug rotation from GetTRS turns the local offset into the orientation used for the
          // vertices.
          lo_matrix3x3.GetRotate(out nv_pos, ref nv_pos);
          nv_pos.x += lo_plug_up.x;
          nv_pos.y += lo_plug_up.y;
          nv_pos.z += lo_plug_up.z;
          {
            // Rise and fall: y gains 0.04 per frame of age, minus 0.002 times age·(age+1)/2. Age
            // 20 gives 0.8 - 0.42 = 0.38, and age 40 gives 1.6 - 1.64 = -0.04; the peak is near
            // age 19.5.
            float      lo_frame = (float)lo_ptcl.frame;
            nv_pos.y += (float)lo_frame * (0.040000f);
          }
          {
            float      lo_frame = (float)lo_ptcl.frame;
            float      lo_inc   = 0.500000f * lo_frame * (lo_frame + 1.000000f);
            nv_pos.y += (float)lo_inc * (-0.002000f);
          }

          // to vertex:
          base.Rot2VecBB(out nv_nrm, out nv_tan, ref nv_rot);

          // The plug_up added earlier is taken out again, while the two age-based offsets stay in
          // nv_pos.
          nv_pos.x -= lo_plug_up.x;
          nv_pos.y -= lo_plug_up.y;
          nv_pos.z -= lo_plug_up.z;

          // The billboard axes from Rot2VecBB are stretched by the aged size times the plug scale,
          // the x size on nv_nrm and the y size on nv_tan.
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
          // Colours are written only when the plug or this emitter asks for an update; otherwise
          // the existing vertex colours stay.
          if (li_update_color)
          {
            rhyme.rymFXParticle2Base.SetVtxColor(lo_colors, li_vtx, ref lo_plug_color);
          }

          // for premature termination:
          if ((--li_use_count) == 0)
          {
            // Stop scanning once every live particle in this block has been drawn or retired.
            break;
          }
        }
      }
    }
    #endregion

    #region class
/// <summary>
/// One particle slot. Its frame starts at float.MaxValue so new slots begin free; life, pos, speed,
/// rot, the scales and unique are set on each spawn.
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
