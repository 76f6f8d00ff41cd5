/*
 * Runs a 16-slot particle layer of sprites thrown outward from a ring. Update calls E, which
 * spawns particles while the plug is enabled and then calls UpdatePtcl; Update then sends the
 * vertex and UV arrays to the mesh. A particle spawns every 4 frames on a circle of radius 125
 * with a random tilt within π/4 either way. It moves outward during the first half of its 10-frame
 * life, then stops, and fades in without fading out. Each particle picks one of three half-by-half
 * texture cells from ms_uvs through the low bits of unique.
 */
using System;
using UnityEngine;
using rhyme;

// FX CtrL: EeL_btl_bokosuka_01p3
//   btl_bokosuka_01
namespace eel
{
  class EeL_btl_bokosuka_01p3 : rymFXParticle2Base
  {
    const float FRAME_NONE = float.MaxValue; // free-slot mark

    class Ptcl
    {
      public float     frame   = FRAME_NONE; // begin...0...end

      public Vector3   pos;
      public Vector3   init_pos;
      /// <summary>
      /// Outward velocity per frame, set once at spawn and applied only while the particle is in
      /// the first half of its life.
      /// </summary>
      public Vector3   speed;
      public Quaternion rot;

      /// <summary>
      /// The upper 16 bits are random; at spawn the lower 16 bits are forced into 0..2 to index
      /// ms_uvs.
      /// </summary>
      public uint      unique;
    }

    class Block
    {
      public int       use_count;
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
    /// A single block limits the layer to 16 live particles; a spawn that finds none free is
    /// dropped.
    /// </summary>
    private Block[]    m_blocks = new Block[1];

    public EeL_btl_bokosuka_01p3():base( 4 )
    {
    }

    /// <summary>
    /// Top-left corners of three 0.5 by 0.5 texture cells; the cell at (0.5, 0) is not among them.
    /// </summary>
    static Vector2[]   ms_uvs = new Vector2[]{
      new Vector2( 0.0f, 0.5f ),
      new Vector2( 0.5f, 0.5f ),
      new Vector2( 0.0f, 0.0f )
    };

    public override void Init()
    {
      m_max_ptcl_num = 2;

      Vector2[] uvs = new Vector2[]{
    new Vector2( 0.0f, 0.0f ),new Vector2( 0.0f, 0.0f ),
    new Vector2( 0.0f, 0.0f ),new Vector2( 0.0f, 0.0f ),
      };

      InitMesh( 16, new Color( 1f, 1f, 1f, 1f ) * m_plug.real_color, uvs );

      // プチクル初期化
      for ( int i = 0; i < 1; i++ )
      {
    m_blocks[i] = new Block( i * 64 );
      }
    }

    public override void Update( Camera camera, float elapsed_frame )
    {
      // Spawning, movement and ageing all advance by elapsed_frame inside E before the mesh arrays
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
    // The emission timer counts down by the elapsed time; at zero or below, particles are owed.
    m_emit_frame -= elapsed_frame;

    if ( m_emit_frame <= 0.0f )
    {
      Vector3    trans = m_plug.transform.position;

      // Each pass adds 4 frames back. With the timer at 2 and elapsed_frame 9 it reaches -7, so
      // particles owed 7 and 3 frames ago spawn and the timer stops at 1.
      for ( ; m_emit_frame <= 0.0f;m_emit_frame += 4.0f )
      {
    float    total    = frame;
    float    local    = total / m_plug.frame_num;

    float    generation = -m_emit_frame;

            // A particle owed more than its 10-frame lifetime ago would already be gone, so no
            // slot is claimed for it.
            if ( generation <= 10.0f )
            {
              Ptcl ptcl = null;

              {
            // Free-slot search from the m_find_x, m_find_y cursor; ctr drops per slot checked, and
            // a hit forces it to 0.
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

              if ( ++idx_y >= 1 )
              {
                idx_y = 0;
              }
            }

            // With one block both indices are 0 here, so the next search begins at slot 0.
            m_find_x = idx_x;
            m_find_y = idx_y;
              }

              // No free slot: this emission is skipped.
              if ( ptcl == null )
              {
                continue;
              }

              // A negative age is turned into the catch-up age and step on the first advancing
              // update.
              ptcl.frame    = -generation;
              ptcl.init_pos = trans;

              float    rot  = m_rand.GetFloat( (float)(Math.PI * 2.0) );

              // No random radius is used, so each particle starts on the circle of radius 125.
              ptcl.pos.x    = rymSinCos.Sin( rot ) * 125.0f;
              ptcl.pos.y    = rymSinCos.Cos( rot ) * 125.0f;
              ptcl.pos.z    = 0.0f;

              float    ang = m_rand.GetFloatSymmetry( (float)(Math.PI * 0.25) );

              rymUtil.QuaternionZXY( out ptcl.rot, ang, 0.0f, 0.0f );

              // ---------------------------

              ptcl.speed = ptcl.pos;
              ptcl.speed.Normalize();

              // 移動速度
              float    speed = 10 + m_rand.GetFloatSymmetry( 5.0f );

              // tuneup
              ptcl.speed.x = ptcl.speed.x * speed;
              ptcl.speed.y = ptcl.speed.y * speed;
              ptcl.speed.z = ptcl.speed.z * speed;

              ptcl.unique = m_rand.GetUIntMax();
              // Keeps the upper 16 random bits and replaces the lower 16 with their value modulo
              // 3, so UpdatePtcl can index ms_uvs with 0, 1 or 2.
              ptcl.unique = ( ptcl.unique & 0xFFFF0000 ) | ( ( ptcl.unique & 0xFFFF ) % 3 );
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
      Vector3       right;
      Vector3       up;
      Quaternion    g_rot_bb;
      rymMatrix3x3  g_mtx_rot;

      bool          enable_trs = GetTRS( out g_base_rot, out g_rot_bb, out g_base_scl, out g_mtx_rot, out trans, out right, out up );

      // With no elapsed time, particles are not aged, moved or retired; they are only redrawn.
      bool          is_exec  = elapsed_frame > 0.0f;
      Vector2       uv0      = new Vector2( 0.0f, 0.0f );
      Vector2       uv1      = new Vector2( 1.0f, 1.0f );
      Vector2       wk_upper = new Vector2();
      Vector2       wk_lower = new Vector2();
      Color          base_color = m_plug.real_color;
      Color         fx_color = new Color();

      // すべての色を常に更新する
      m_update_color = true;

      // RGB is the plug colour for every particle; only alpha varies per particle.
      fx_color.r = base_color.r * 1.0f;
      fx_color.g = base_color.g * 1.0f;
      fx_color.b = base_color.b * 1.0f;

    // カラー更新スイッチ設定
    bool enable_color = m_plug.update_color || m_update_color;

      Quaternion    ptcl_rot = new Quaternion();

      // 頂点～ローカルなサイズ情報
      Vector3    size0 = new Vector3( 64.0f, 64.0f, 1.0f );

      // Size is 64 by 64, scaled once per call by g_base_scl, so every quad in this layer is the
      // same size.
      size0.x = size0.x * g_base_scl.x;
      size0.y = size0.y * g_base_scl.y;
      size0.z = size0.z * g_base_scl.z;

      Vector2[] uvs = m_uvs;
      Color[]   colors = m_colors;

      // ブロック数分繰り返し
      foreach ( Block block in m_blocks )
      {
        if ( block == null )
            break;

        if ( block.use_count > 0 )
        {
          // The number of live particles still to visit; the backward scan ends when it reaches
          // zero.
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
                  // First update after spawn: the catch-up value becomes both the age and the
                  // movement step below, so a late spawn has already travelled.
                  frame       = -ptcl.frame;
                  ptcl.frame  = frame;
                }

                // 消滅ﾁｪｯｸ
                if ( ptcl.frame > 10.0f )
                {
                  // Past 10 frames, the quad is cleared and the slot freed, reversing the counter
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
                weight = weight * (1.0f / 10.0f);    // 0.0f..1.0f

                // 移動更新
                float    time;
                  {
                    float    local;

                    // local is 1 before half life and 0 after, so the particle moves speed times
                    // frame only while weight is under 0.5. At elapsed_frame 1 and speed 10, it
                    // moves on the updates that bring its age to 1, 2, 3 and 4, 40 units in all.
                    if ( weight < 0.5f )
                    {
                      local = 1.0f;
                    }
                    else
                    {
                      local = (weight - 0.5f) * 2.0f;

                      local = 0.0f;
                    }

                    time = local * frame;
                  }

                ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * time;
                ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * time;
                ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * time;
              }
              else
              {
                weight = ptcl.frame;            // 0.0f..total_frame
                weight = weight * (1.0f / 10.0f);    // 0.0f..1.0f
              }

              // アニメーション
              ptcl_rot.x = ptcl.rot.x;
              ptcl_rot.y = ptcl.rot.y;
              ptcl_rot.z = ptcl.rot.z;
              ptcl_rot.w = ptcl.rot.w;

              ///////////
              float    a;
              {

                float    t = weight;

                // Alpha rises from 0 to 1 over the first half of life, then stays at 1 until the
                // particle is retired past age 10; at weight 0.25 it is 0.5.
                if ( t < 0.5f )
                {
                  t = t * 2.0f;
                  a = t;
                }
                else
                {
                  t = (t - 0.5f) * 2.0f;
                  a = 1.0f;
                }
              }
              fx_color.a = base_color.a * a;
              ///////////

              // UV
              wk_upper.x = uv0.x;
              wk_lower.x = uv1.x;
              wk_upper.y = uv0.y;
              wk_lower.y = uv1.y;
              {
                // The upper corner is uv0 plus the chosen ms_uvs entry, and the lower corner is
                // 0.5 further on each axis; for offset 1 the cell runs from (0.5, 0.5) to (1, 1).
                uint    offset = ptcl.unique & 0xFFFF;

                wk_upper.x = wk_upper.x + ms_uvs[offset].x;
                wk_lower.x = wk_upper.x + 0.5f;
                wk_upper.y = wk_upper.y + ms_uvs[offset].y;
                wk_lower.y = wk_upper.y + 0.5f;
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

              // Combines the particle's tilt with g_rot_bb from GetTRS, in place, before the axes
              // are taken from it.
              rymUtil.QuaternionMul( ref ptcl_rot, ref g_rot_bb );

              // world space
              trans.x = trans.x + g_base_rot.x;
              // This offset is taken off again after Rot2Vec, so SetVtxPos receives trans relative
              // to g_base_rot.
              trans.y = trans.y + g_base_rot.y;
              trans.z = trans.z + g_base_rot.z;

              // Billboard
              Rot2Vec( out right, out up, ref ptcl_rot );

            trans.x = trans.x - g_base_rot.x;
            trans.y = trans.y - g_base_rot.y;
            trans.z = trans.z - g_base_rot.z;

              // Y位置補正
              //  X回転の都合上、必要。
      float    ofs_y = size0.y;
              trans.x = trans.x + up.x * ofs_y;
              trans.y = trans.y + up.y * ofs_y;
              trans.z = trans.z + up.z * ofs_y;

              // size適用
              right.x = right.x * size0.x;
              right.y = right.y * size0.x;
              right.z = right.z * size0.x;

              up.x = up.x * size0.y;
              up.y = up.y * size0.y;
              up.z = up.z * size0.y;

              // 頂点散布情報セット
              SetVtxPos( idx, ref trans, ref right, ref up );

              // UV値をセット
              SetVtxUV( uvs, idx, ref wk_upper, ref wk_lower );

              // カラーセット
              if ( enable_color != false )
              {
                // RGBAをセット
                SetVtxColor( colors, idx, ref fx_color );
              }
              else
              {
                // ALPHAだけをセット
                SetVtxAlpha( colors, idx, ref fx_color );
              }

              if ( --ctr == 0 )
                break;
            }
          }
        }
      }
    }
  };
}
