/*
 * Drives a 16-slot billboard particle layer. Update calls E, which spawns particles while the plug
 * is enabled and then ages and redraws them through UpdatePtcl; Update then copies m_verts and
 * m_uvs into the mesh. A particle spawns every 15 frames at a random point in a disc of radius
 * 12.5 and lives 30 frames. Over that life it grows from half to full size, its green and blue
 * fall, and it fades in, holds, then fades out. E and UpdatePtcl share slot state through
 * Ptcl.frame, Block.use_count and m_active_num: each claim increments both counters and each
 * retirement decrements both.
 */
using System;
using UnityEngine;
using rhyme;

// FX CtrL: EeL_btl_bokosuka_01p1
//   btl_bokosuka_01
namespace eel
{
  class EeL_btl_bokosuka_01p1 : rymFXParticle2Base
  {
    /// <summary>
    /// Ptcl.frame holds this value while a slot is free; any other value is an age in frames,
    /// negative only between spawn and the first update that advances time.
    /// </summary>
    const float FRAME_NONE = float.MaxValue; // free-slot mark

    class Ptcl
    {
      public float     frame   = FRAME_NONE; // begin...0...end

      public Vector3   pos;
      public Vector3   init_pos;
      public Quaternion rot;

      public float        scale_x;
      public float        scale_y;

      /// <summary>
      /// Random bits drawn at spawn; UpdatePtcl reads bit 16 to mirror the texture horizontally and
      /// bit 17 to mirror it vertically.
      /// </summary>
      public uint      unique;
    }

    class Block
    {
      public int       use_count;
      /// <summary>
      /// First vertex index of this block; slot j owns the four vertices starting at idx_top + j*4,
      /// so the single block at 0 covers vertices 0 to 63.
      /// </summary>
      public int       idx_top;

      public Ptcl[]    ptcls = new Ptcl[16];

      public Block( int idx )
      {
        idx_top = idx;

        for ( int i = 0; i < 16; i++ )
        {
      ptcls[i] = new Ptcl();
        }
      }
    }

    /// <summary>
    /// Only one block, so the slot search and the update loop both work over just 16 particles, and
    /// a spawn finding all 16 busy is dropped.
    /// </summary>
    private Block[]    m_blocks = new Block[1];

    public EeL_btl_bokosuka_01p1():base( 2 )
    {
    }

    public override void Init()
    {
      m_max_ptcl_num = 2;

      Vector2[] uvs = new Vector2[]{
    new Vector2( 0.0f, 0.0f ),new Vector2( 0.0f, 0.0f ),
    new Vector2( 0.0f, 0.0f ),new Vector2( 0.0f, 0.0f ),
      };

      SetTwoColors( new Color( 1.0f, 1.0f, 1.0f, 1.0f ), 1.0f, 1.0f );

      // The mesh tint uses the same 0.5029345 red factor that UpdatePtcl applies to every particle
      // each frame.
      InitMesh( 16, new Color( 0.5029345f, 1.0f, 1.0f, 1.0f ) * m_plug.real_color, uvs );

      // プチクル初期化
      for ( int i = 0; i < 1; i++ )
      {
    m_blocks[i] = new Block( i * 64 );
      }
    }

    public override void Update( Camera camera, float elapsed_frame )
    {
      // Emission and ageing both advance by elapsed_frame inside E before the vertex and UV arrays
      // are handed to the mesh.
      E( elapsed_frame, m_fx.GetCurFrame(), true );

      m_mesh.vertices = m_verts;
      m_mesh.uv       = m_uvs;
    }

    private void E( float elapsed_frame, float cur_frame, bool enable_skip )
    {
      float    frame = cur_frame - m_plug.start;

      bool    enable = m_plug.IsEnable( cur_frame );

      // 放出
      if ( enable && CanEmit() == true )
      {
    // The emission timer counts down by the elapsed time; once it reaches zero or below, one or
    // more particles are owed.
    m_emit_frame -= elapsed_frame;

    if ( m_emit_frame <= 0.0f )
    {
      Vector3    trans = m_plug.transform.position;

      // Each pass adds the 15-frame interval back, so one long frame can spawn several particles.
      // With the timer at 5 and elapsed_frame 12 it reaches -7, one particle is owed 7 frames ago,
      // and the timer then becomes 8 and the loop ends.
      for ( ; m_emit_frame <= 0.0f;m_emit_frame += 15.0f )
      {
    float    total    = frame;
    float    local    = total / m_plug.frame_num;

    float    generation = -m_emit_frame;

            // A particle owed more than its 30-frame lifetime ago would already be dead, so no
            // slot is claimed for it, though the timer still advances.
            if ( generation <= 30.0f )
            {
              Ptcl ptcl = null;

              {
            // The free-slot search starts at the m_find_x, m_find_y cursor; ctr is charged one per
            // slot checked, and a hit sets ctr to 0 to end the outer loop.
            int         idx_x = m_find_x;
            int         idx_y = m_find_y;

            for ( int ctr = 16;ctr > 0; )
            {
              Block blocks = m_blocks[idx_y];

              for ( ;idx_x < 16; idx_x++ )
              {
                if ( blocks.ptcls[idx_x].frame == FRAME_NONE )
                {
                      ptcl = blocks.ptcls[idx_x];

                      blocks.use_count++;
                      m_active_num++;

                      m_find_x = idx_x + 1;
                      m_find_y = idx_y;

                      ctr = 0;
                      break;
                    }

                ctr--;
              }

              idx_x = 0;

              // Only one block exists, so the row index wraps straight back to 0.
              if ( ++idx_y >= 1 )
              {
                idx_y = 0;
              }
            }

            // With a single block, idx_x and idx_y are both 0 here whether or not a slot was
            // found, so the next search starts again at slot 0.
            m_find_x = idx_x;
            m_find_y = idx_y;
              }

              // Every slot is in use, so this emission is skipped and the loop moves on to the
              // next interval.
              if ( ptcl == null )
              {
                continue;
              }

              // Stored negative so the first advancing UpdatePtcl sets the age straight to
              // generation instead of adding elapsed_frame, giving a late spawn the age it would
              // already have.
              ptcl.frame    = -generation;
              ptcl.init_pos = trans;

              float    rot  = m_rand.GetFloat( (float)(Math.PI * 2.0) );
              // Taking the square root of a draw in 0..1 spreads points evenly over the disc area
              // instead of crowding the centre; the radius is then scaled to at most 12.5.
              float    dist = rymUtil.FastSqrt( m_rand.GetFloat() );

              ptcl.pos.x    = dist * rymSinCos.Sin( rot ) * 12.5f;
              ptcl.pos.y    = dist * rymSinCos.Cos( rot ) * 12.5f;
              ptcl.pos.z    = 0.0f;

              // The random angle is the only non-zero argument to QuaternionZXY, so each quad
              // keeps its own fixed orientation for life.
              float    ang = m_rand.GetFloatSymmetry( (float)(Math.PI * 2.0) );

              rymUtil.QuaternionZXY( out ptcl.rot, ang, 0.0f, 0.0f );

              // One shared offset keeps scale_x equal to scale_y, so each quad is square at 400
              // plus the offset.
              float    ofs = m_rand.GetFloatSymmetry( 50.0f );
              float    sx  = 400.0f + ofs;
              float    sy  = 400.0f + ofs;

              ptcl.scale_x = sx;
              ptcl.scale_y = sy;

              ptcl.unique = m_rand.GetUIntMax();
            }
          }
        }
      }

      // 演算
      UpdatePtcl( elapsed_frame );
    }

    private void UpdatePtcl( float elapsed_frame )
    {
      Vector3       g_base_rot;
      Vector3       g_base_scl;
      Vector3       trans;
      Vector3       up;
      Vector3       right;
      Quaternion    g_rot_bb;
      rymMatrix3x3  g_mtx_rot;

      // GetTRS fills the effect's transform pieces; enable_trs decides whether g_base_scl scales
      // particle positions below.
      bool          enable_trs = GetTRS( out g_base_rot, out g_rot_bb, out g_base_scl, out g_mtx_rot, out trans, out up, out right );

      // When no time has elapsed, ages are not advanced and nothing is retired; vertices are
      // rebuilt from the stored frames.
      bool          is_exec  = elapsed_frame > 0.0f;
      Vector2       uv0      = new Vector2( 0.0f, 0.0f );
      Vector2       uv1      = new Vector2( 1.0f, 1.0f );
      Vector2       wk_upper = new Vector2();
      Vector2       wk_lower = new Vector2();
      Color          base_color = m_plug.real_color;
      Color         fx_color = new Color();

      // すべての色を常に更新する
      m_update_color = true;

      // Red is the same for all particles; green, blue and alpha are set per particle inside the
      // loop.
      fx_color.r = base_color.r * 0.5029345f;

      Quaternion    ptcl_rot = new Quaternion();

      // 頂点～ローカルなサイズ情報
      Vector3    size0 = new Vector3( 1.0f, 1.0f, 1.0f );

      Vector2[] uvs = m_uvs;
      Color[]   colors = m_colors;

      // ブロック数分繰り返し
      foreach ( Block block in m_blocks )
      {
        if ( block == null )
            break;

        if ( block.use_count > 0 )
        {
          // ctr counts the live particles still to visit, so the backward scan stops as soon as
          // use_count of them have been handled.
          int    ctr = block.use_count;

          // チャンクの終わりから走査
          for ( int j = 15;j >= 0; j-- )
          {
            Ptcl    ptcl = block.ptcls[j];

            if ( ptcl.frame != FRAME_NONE )
            {
              int      idx = block.idx_top + ( j << 2 );    // 参照頂点

              float    weight;

        float    frame;

              if ( is_exec == true )
              {
                if ( ptcl.frame >= 0.0f )
                {
                  frame       = elapsed_frame;
                  ptcl.frame += frame;
                }
                else
                {
                  // First update after spawn: the negative catch-up value becomes the age.
                  frame       = -ptcl.frame;
                  ptcl.frame  = frame;
                }

                // 消滅ﾁｪｯｸ
                if ( ptcl.frame > 30.0f )
                {
                  // Past the 30-frame lifetime, the quad is cleared and the slot freed, undoing
                  // the counter increments made when E claimed it.
                  ClearVtx( idx );
                  ptcl.frame = FRAME_NONE;

                  block.use_count--;
                  m_active_num--;

                  if ( --ctr == 0 )
                    break;

                  continue;
                }

                // 経過率を求める
                weight = ptcl.frame;            // 0.0f..total_frame
                weight = weight * (1.0f / 30.0f);    // 0.0f..1.0f
              }
              else
              {
                weight = ptcl.frame;            // 0.0f..total_frame
                weight = weight * (1.0f / 30.0f);    // 0.0f..1.0f
              }

              // アニメーション
              ptcl_rot.x = ptcl.rot.x;
              ptcl_rot.y = ptcl.rot.y;
              ptcl_rot.z = ptcl.rot.z;
              ptcl_rot.w = ptcl.rot.w;

              ///////////
              float    s1;
              float    s2;
              {

                float    t = weight;
                     // Ease-out curve 2t - t², rising fast then flattening, so size goes from 0.5
                     // to 1.0 of scale. At weight 0.5, t is 0.75 and s1 is 0.875, so a scale of
                     // 400 draws at 350.
                     t = -t * (t - 2.0f);

                s1 = 0.5f + 0.5f * t;
                s2 = 0.5f + 0.5f * t;
              }
              size0.x = ptcl.scale_x * s1;
              size0.y = ptcl.scale_y * s2;
              ///////////

              /////////////
              float    g1;
              float    b1;
              {

                float    t = weight;
                     t = -t * (t - 2.0f);

                // Along the same ease-out, green falls from 0.377691 to 0.252446 and blue from
                // 0.252446 to 0, both times the plug colour.
                g1 = 0.377691f + -0.125245f * t;
                b1 = 0.252446f + -0.252446f * t;
              }
              fx_color.g = base_color.g * g1;
              fx_color.b = base_color.b * b1;
              /////////////

              ///////////
              float    a;
              {

                float    t = weight;

                // Alpha ramps from 0 to 1 over the first fifth of life, holds at 1 until the
                // midpoint, then falls linearly to 0; at weight 0.75 it is 0.5.
                if ( t < 0.2f )
                {
                  t *= 5.0f;
                  a = t;
                }
                else if ( t < 0.5f )
                {
                  t = (t - 0.2f) * 3.333333f;
                  a = 1.0f;
                }
                else
                {
                  t = (t - 0.5f) * 2.0f;
                  a = 1.0f - t;
                }
              }
              fx_color.a = base_color.a * a;
              ///////////

              // UV
              if ( (ptcl.unique & 65536) == 0 )
              {
                wk_upper.x = uv1.x;
                wk_lower.x = uv0.x;
              }
              else
              {
                wk_upper.x = uv0.x;
                wk_lower.x = uv1.x;
              }

              if ( (ptcl.unique & 131072) == 0 )
              {
                wk_upper.y = uv1.y;
                wk_lower.y = uv0.y;
              }
              else
              {
                wk_upper.y = uv0.y;
                wk_lower.y = uv1.y;
              }

              // local to world
              if ( enable_trs == true )
              {
                trans.x = ptcl.pos.x * g_base_scl.x;
                trans.y = ptcl.pos.y * g_base_scl.y;
                trans.z = ptcl.pos.z * g_base_scl.z;
              }
              else
              {
                trans = ptcl.pos;
              }

              // Rotates the local offset, scaled when enable_trs is set, by the effect rotation
              // matrix and writes the result back into trans.
              g_mtx_rot.GetRotate( out trans, ref trans );

              // world space
              trans.x = trans.x + g_base_rot.x;
              // g_base_rot is added here and subtracted again after Rot2VecBB, so trans reaches
              // SetVtxPos relative to g_base_rot.
              trans.y = trans.y + g_base_rot.y;
              trans.z = trans.z + g_base_rot.z;

              // Billboard
              Rot2VecBB( out up, out right, ref ptcl_rot );

            trans.x = trans.x - g_base_rot.x;
            trans.y = trans.y - g_base_rot.y;
            trans.z = trans.z - g_base_rot.z;

              // size適用
              float    sx = size0.x * g_base_scl.x;
              float    sy = size0.y * g_base_scl.y;

              up.x = up.x * sx;
              up.y = up.y * sx;
              up.z = up.z * sx;

              right.x = right.x * sy;
              right.y = right.y * sy;
              right.z = right.z * sy;

              // 頂点散布情報セット
              SetVtxPos( idx, ref trans, ref up, ref right );

              // UV値をセット
              SetVtxUV( uvs, idx, ref wk_upper, ref wk_lower );

              // RGBAをセット
              SetVtxColor( colors, idx, ref fx_color );

              if ( --ctr == 0 )
                break;
            }
          }
        }
      }
    }
  };
}
