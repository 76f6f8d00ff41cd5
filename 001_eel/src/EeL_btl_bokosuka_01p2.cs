/*
 * Runs a 16-slot billboard particle layer. Update calls E, which spawns particles while the plug
 * is enabled and then calls UpdatePtcl; Update then copies the vertex and UV arrays into the mesh.
 * A particle spawns every 4 frames at a random point in a disc of radius 100 and lives 15 frames.
 * It grows from 0.8 to full size over the first half of its life and shrinks to half by the end,
 * while red and green ease toward the fixed blue factor of about 0.503. Slot ownership is shared
 * through Ptcl.frame, Block.use_count and m_active_num, which are changed together on every claim
 * and retirement.
 */
using System;
using UnityEngine;
using rhyme;

// FX CtrL: EeL_btl_bokosuka_01p2
//   btl_bokosuka_01
namespace eel
{
  class EeL_btl_bokosuka_01p2 : rymFXParticle2Base
  {
    /// <summary>
    /// Ptcl.frame holds this value while a slot is free; otherwise it is an age in frames, negative
    /// only until the first update that advances time.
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
      /// Random bits drawn at spawn; bit 16 and bit 17 choose horizontal and vertical texture
      /// mirroring in UpdatePtcl.
      /// </summary>
      public uint      unique;
    }

    class Block
    {
      public int       use_count;
      /// <summary>
      /// First vertex index of the block; slot j owns four vertices from idx_top + j*4, so the
      /// block at 0 spans vertices 0 to 63.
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
    /// A single block caps this layer at 16 live particles; spawns that find no free slot are
    /// dropped.
    /// </summary>
    private Block[]    m_blocks = new Block[1];

    public EeL_btl_bokosuka_01p2():base( 3 )
    {
    }

    public override void Init()
    {
      m_max_ptcl_num = 3;

      Vector2[] uvs = new Vector2[]{
    new Vector2( 0.0f, 0.0f ),new Vector2( 0.0f, 0.0f ),
    new Vector2( 0.0f, 0.0f ),new Vector2( 0.0f, 0.0f ),
      };

      SetTwoColors( new Color( 0.2524463f, 0.1272017f, 0.0f, 0.0f ), 0.0f, 2.0f );

      InitMesh( 16, new Color( 1f, 1f, 0.5029345f, 1f ) * m_plug.real_color, uvs );

      // プチクル初期化
      for ( int i = 0; i < 1; i++ )
      {
    m_blocks[i] = new Block( i * 64 );
      }
    }

    public override void Update( Camera camera, float elapsed_frame )
    {
      // Emission and particle ageing both advance by elapsed_frame inside E before the mesh arrays
      // are refreshed.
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
    // The emission timer counts down by the elapsed time; zero or below means at least one
    // particle is owed.
    m_emit_frame -= elapsed_frame;

    if ( m_emit_frame <= 0.0f )
    {
      Vector3    trans = m_plug.transform.position;

      // Each pass adds the 4-frame interval back. With the timer at 1 and elapsed_frame 10 it
      // reaches -9, so this loop spawns three particles owed 9, 5 and 1 frames ago and stops with
      // the timer at 3.
      for ( ; m_emit_frame <= 0.0f;m_emit_frame += 4.0f )
      {
    float    total    = frame;
    float    local    = total / m_plug.frame_num;

    float    generation = -m_emit_frame;

            // Anything owed more than the 15-frame lifetime ago would already be dead, so no slot
            // is claimed for it.
            if ( generation <= 15.0f )
            {
              Ptcl ptcl = null;

              {
            // The slot search starts at the m_find_x, m_find_y cursor; ctr drops once per slot
            // checked, and a hit forces it to 0 to leave the outer loop.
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

              // There is only one block, so the row index wraps back to 0 at once.
              if ( ++idx_y >= 1 )
              {
                idx_y = 0;
              }
            }

            // With one block both indices are 0 here, found or not, so the next search begins at
            // slot 0.
            m_find_x = idx_x;
            m_find_y = idx_y;
              }

              // No free slot: this emission is skipped and the timer moves to the next interval.
              if ( ptcl == null )
              {
                continue;
              }

              // A negative age tells the first advancing UpdatePtcl to jump straight to
              // generation, so a late spawn starts at the age it would have reached.
              ptcl.frame    = -generation;
              ptcl.init_pos = trans;

              float    rot  = m_rand.GetFloat( (float)(Math.PI * 2.0) );
              // The square root of a 0..1 draw gives an even spread over the disc area; the radius
              // is then scaled to at most 100.
              float    dist = rymUtil.FastSqrt( m_rand.GetFloat() );

              ptcl.pos.x    = dist * rymSinCos.Sin( rot ) * 100.0f;
              ptcl.pos.y    = dist * rymSinCos.Cos( rot ) * 100.0f;
              ptcl.pos.z    = 0.0f;

              float    ang = m_rand.GetFloatSymmetry( (float)(Math.PI * 2.0) );

              rymUtil.QuaternionZXY( out ptcl.rot, ang, 0.0f, 0.0f );

              // One shared offset keeps scale_x equal to scale_y around a base of 250.
              float    ofs = m_rand.GetFloatSymmetry( 75.0f );
              float    sx  = 250.0f + ofs;
              float    sy  = 250.0f + ofs;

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

      // GetTRS fills the transform pieces; enable_trs decides below whether g_base_scl scales
      // positions.
      bool          enable_trs = GetTRS( out g_base_rot, out g_rot_bb, out g_base_scl, out g_mtx_rot, out trans, out up, out right );

      // With no elapsed time, particles are neither aged nor retired; the quads are redrawn from
      // their stored frames.
      bool          is_exec  = elapsed_frame > 0.0f;
      Vector2       uv0      = new Vector2( 0.0f, 0.0f );
      Vector2       uv1      = new Vector2( 1.0f, 1.0f );
      Vector2       wk_upper = new Vector2();
      Vector2       wk_lower = new Vector2();
      Color          base_color = m_plug.real_color;
      Color         fx_color = new Color();

      // すべての色を常に更新する
      m_update_color = true;

      // Blue and alpha are fixed for the whole call; red and green change per particle below.
      fx_color.b = base_color.b * 0.5029345f;
      fx_color.a = base_color.a * 1.0f;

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
          // Counts the live particles left to visit, so the backward scan ends once use_count of
          // them are done.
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
                  // First update after spawn: the catch-up value becomes the age.
                  frame       = -ptcl.frame;
                  ptcl.frame  = frame;
                }

                // 消滅ﾁｪｯｸ
                if ( ptcl.frame > 15.0f )
                {
                  // Past 15 frames, the quad is cleared and the slot freed, reversing the counter
                  // increments made by the claim in E.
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
                weight = weight * (1.0f / 15.0f);    // 0.0f..1.0f
              }
              else
              {
                weight = ptcl.frame;            // 0.0f..total_frame
                weight = weight * (1.0f / 15.0f);    // 0.0f..1.0f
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

                // Size rises linearly from 0.8 to 1.0 over the first half of life, then falls
                // linearly to 0.5. At weight 0.75, t is 0.5 and s1 is 0.75, so a scale of 250
                // draws at 187.5.
                if ( t < 0.5f )
                {
                  t *= 2.0f;
                  s1 = 0.8f + 0.2f * t;
                  s2 = 0.8f + 0.2f * t;
                }
                else
                {
                  t = (t - 0.5f) * 2.0f;
                  s1 = 1.0f + -0.5f * t;
                  s2 = 1.0f + -0.5f * t;
                }
              }
              size0.x = ptcl.scale_x * s1;
              size0.y = ptcl.scale_y * s2;
              ///////////

              /////////////
              float    r1;
              float    g1;
              {

                float    t = weight;
                     // The ease-out 2t - t² drives red down from 0.7534247 and green from
                     // 0.7064584, both ending near the 0.5029 blue factor. At weight 0.5, t is
                     // 0.75 and r1 is about 0.5656.
                     t = -t * (t - 2.0f);

                r1 = 0.7534247f + -0.2504896f * t;
                g1 = 0.7064584f + -0.2035233f * t;
              }
              fx_color.r = base_color.r * r1;
              fx_color.g = base_color.g * g1;
              /////////////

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
              // matrix in place.
              g_mtx_rot.GetRotate( out trans, ref trans );

              // world space
              trans.x = trans.x + g_base_rot.x;
              // This offset is removed again after Rot2VecBB, so SetVtxPos receives trans relative
              // to g_base_rot.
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
