/*
 * Shows a single camera-facing quad at the emitter whose color factors rise from zero to full,
 * then drop green and blue, then fade red, over a 12-frame life. updateFrame spawns a particle in
 * a round only when the m_emit_frame budget reaches zero, and each round adds 100 frames back. The
 * particle goes into a block of sixteen slots. proc ages each live particle, releases it past
 * frame 12, and writes its fixed-size quad and ramped color into the shared arrays. Update runs
 * updateFrame before copying vertices and UVs into the mesh.
 */
using UnityEngine;

namespace eel {
  class EeL_btl_hit_defdown_03p5 : rhyme.rymFXParticle2Base
  {
    static class cFrame { public const float cF32_MAX = float.MaxValue; } // free-slot mark

    /// <summary>
    /// Age, a zeroed offset and random bits; a frame equal to cF32_MAX marks the slot free.
    /// </summary>
    class Ptcl
    {
      public float frame = cFrame.cF32_MAX;
      public Vector3 pos, init_pos;
      public uint unique;
    }
    class Block
    {
      public int use_count, idx_top;
      public Ptcl[] ptcls = new Ptcl[16];
      public Block(int idx)
      {
        idx_top = idx;
        for(int i=0; i<16; ++i) ptcls[i] = new Ptcl();
      }
    }

    /// <summary>
    /// One block with idx_top 0, covering vertices 0 to 63.
    /// </summary>
    Block[] m_blocks = new Block[1];


    public EeL_btl_hit_defdown_03p5() : base(5)
    {

    }
    


    //==============================================
    // override
    //==============================================
    public override void Init()
    {
      m_max_ptcl_num = 1;//NUMは固定で1
      Vector2[] base_uvs = new Vector2[] {
        new Vector2(), new Vector2(), new Vector2(), new Vector2(), 
      };
      // White times real_color. proc overwrites the colors on every call.
      InitMesh(16, new Color(1.0f, 1.0f, 1.0f, 1) * m_plug.real_color, base_uvs);
      for(int bl = 0; bl < 1; ++bl ) m_blocks[bl] = new Block(bl*64);
    }

    public override void Update(Camera camera, float elapsed_frame)
    {
      updateFrame(elapsed_frame, m_fx.GetCurFrame(), true);

      m_mesh.vertices = m_verts;
      m_mesh.uv = m_uvs;
    }


    //======================================================================
    // updateFrame
    //======================================================================
    void updateFrame(float elapsed_frame, float cur_frame, bool enable_skip)
    {
      float rel_frame = cur_frame - m_plug.start;
      bool  emit      = m_plug.IsEnable(cur_frame);
      // Particle lifetime in frames, and also the cutoff for overdue spawn rounds.
      const int EMIT_FRAME = 12;
      // addpar 発生
      if(emit && CanEmit())
      {
        // The budget is lowered by the elapsed time, and each round adds 100 back, so spawns come
        // 100 frames apart.
        m_emit_frame -= elapsed_frame;
        if(m_emit_frame <= 0)
        {
          Vector3      em_pos  = m_plug.transform.position;

          // ptcl の発生と、値の設定
          for(; m_emit_frame <= 0; m_emit_frame += 100)
          {
            float time   = rel_frame;
            float rate   = time / m_plug.frame_num; // 進行率

            {
              float remain_num = -m_emit_frame;
              // A round overdue by more than EMIT_FRAME would spawn an already expired particle.
              if(remain_num > EMIT_FRAME) continue; // 終了

              // 空きを探す
              Ptcl ptcl = null;
              {
                int bl_x = m_find_x;
                int bl_y = m_find_y;
                // Scans from the cursor slot to the end of the only block, then resets the cursor
                // to slot 0. If no slot is free, the spawn is dropped.
                for(int i=1; i>0; --i)
                {
                  Block bl = m_blocks[bl_y];
                  for(int p=bl_x; p<16; ++p)
                  {
                    if(bl.ptcls[p].frame == cFrame.cF32_MAX)
                    {
                      ptcl = bl.ptcls[p];
                      ++bl.use_count;
                      ++m_active_num;
                      m_find_x = p+1;
                      m_find_y = bl_y;
                      i = 1;
                      break;
                    }
                  }
                  bl_x = 0;
                  ++bl_y;
                  if(bl_y >= 1) bl_y = 0;
                }
                m_find_x = bl_x;
                m_find_y = bl_y;
              }

              // ptcl 初期化
              if(ptcl != null)
              {
                // This negative age is the overdue time that proc adds on the first step.
                ptcl.frame    = -remain_num;

                ptcl.init_pos = em_pos;
                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;

                ptcl.unique    = m_rand.GetUIntMax();
              }
            }
          }
        }
      }

      proc(elapsed_frame);
    }
    
    
    //======================================================================
    // proc
    //======================================================================
    void proc(float elapsed_frame)
    {
      Vector3 pos;     // 座標値
      Vector3 em_pos;
      Vector3 v_scale;
      Vector3 r, rt;
      Quaternion com_rot;
      rhyme.rymMatrix3x3 rm;
      bool local;

      // 動的ならスケール取得
      local = GetTRS(out em_pos, out com_rot, out v_scale, out rm,
                     out pos, out r, out rt);

      // 動かすかどうか
      bool move = (elapsed_frame > 0);

      Vector2 default_uv1 = new Vector2(0.0f, 0.0f);
      Vector2 default_uv2 = new Vector2(1.0f, 1.0f);
      Vector2 uv1, uv2;
      uv1 = new Vector2();
      uv2 = new Vector2();
      Color    c = m_plug.real_color;
      Color PC;
      PC = new Color();
      // 固定で毎回アルファ値を変動させる
      m_update_color = true;
      // Alpha follows real_color; RGB are set per particle below.
      PC.a = c.a;

      Vector3 vec_x, vec_y;
      Quaternion rot = rhyme.rymFXObject._cam_rot * new Quaternion(0,0,0,1);
      Rot2Vec(out vec_x, out vec_y, ref rot);

      // Quad size is fixed at 1.5 times the emitter's X and Y scale and does not grow over the
      // particle's life.
      float len = v_scale.x*1.5f;//横
      float len2 = v_scale.y*1.5f;//縦

      vec_x *= len;
      vec_y *= len2;
      // Set once, outside the loop, since nothing below modifies r or rt.
      r = vec_x;
      rt = vec_y;

      Vector2[] uvs     = m_uvs;
      Color[] colors  = m_colors;

      foreach(Block bl in m_blocks)
      {
        if(bl == null) break;
        if(bl.use_count <= 0) continue;

        int count = bl.use_count;
        for(int i=16-1; i>=0; --i)
        {
          Ptcl pt = bl.ptcls[i];
          if(pt.frame == cFrame.cF32_MAX) continue;

          int vtx = bl.idx_top + (i << 2);
          float elapsed;
          float frame_rate;
          float animated_frame;

          // 動かす場合
          if(move)
          {
            // 消えるまで
            if(pt.frame >= 0)
            {
              elapsed = elapsed_frame;
              pt.frame += elapsed;
            }
            else
            {
              elapsed = -pt.frame;
              pt.frame = elapsed;
            }
            // Past this age the quad is cleared and the slot returns to the pool.
            if(pt.frame > 12)//12まで表示
            {
              ClearVtx(vtx);
              pt.frame = cFrame.cF32_MAX;
              --bl.use_count;
              --m_active_num;
              if(--count == 0) break;
              continue;
            }
            
            animated_frame = pt.frame;
            frame_rate = animated_frame *(1f/12f); // 12なら0.0833
            
          }
          else
          {
            animated_frame = pt.frame; // 生存中フレーム
            frame_rate = animated_frame *(1f/12f); // 12なら0.0833
          }

          float rate_r, rate_g, rate_b;
          // Three phases. Up to frame 1.2, all channels rise linearly from 0 to 1. Up to frame
          // 4.8, red holds at 1 while green falls to 0.252446 and blue to 0 with the square of
          // progress. After that, red falls from 1 to 0 and green from 0.252446 to 0 linearly,
          // reaching 0 at frame 12. At frame 3, progress is 0.5 and its square 0.25, giving green
          // 0.813 and blue 0.75.
          if(frame_rate < 0.1f)
          {
            float temp_frate = frame_rate*10;
            rate_r = temp_frate;
            rate_g = temp_frate;
            rate_b = temp_frate;
          }
          else if(frame_rate < 0.4f)
          {
            float temp_frate = (frame_rate-0.1f)*3.333333f;//1で1
            temp_frate *= temp_frate;
            rate_r = 1;
            // Reaches 0.252446 at frame_rate 0.4, matching the start of the next phase.
            rate_g = 1 - 0.747554f*temp_frate;
            rate_b = 1 - temp_frate;
          }
          else
          {
            float temp_frate = (frame_rate-0.4f)*(1.66666666666f);
            rate_r = 1 - temp_frate;
            rate_g = 0.252446f - (0.252446f* temp_frate);//緑と青はビビットに合わせる
            rate_b = 0;
          }
          PC.r = c.r * rate_r;
          PC.g = c.g * rate_g;
          PC.b = c.b * rate_b;
          // UV取得
          if((pt.unique & 0x10000) == 0) { uv1.x = default_uv2.x; uv2.x = default_uv1.x; }
          else { uv1.x = default_uv1.x; uv2.x = default_uv2.x; }
          if((pt.unique & 0x20000) == 0) { uv1.y = default_uv2.y; uv2.y = default_uv1.y; }
          else { uv1.y = default_uv1.y; uv2.y = default_uv2.y; }
          
          
          // パーティクル座標値
          if(local)
          {
            pos.x = pt.pos.x * v_scale.x;
            pos.y = pt.pos.y * v_scale.y;
            pos.z = pt.pos.z * v_scale.z;
          }
          else pos = pt.pos;
          // エミッタの向きだけ回転。
          rm.GetRotate(out pos, ref pos);
          pos.x += em_pos.x;
          pos.y += em_pos.y;
          pos.z += em_pos.z;

          pos.x = pos.x - em_pos.x;//ローカル削除　原点に戻す
          pos.y = pos.y - em_pos.y;
          pos.z = pos.z - em_pos.z;

          // 計算結果を格納
          SetVtxPos(vtx, ref pos, ref r, ref rt);
          SetVtxUV(uvs, vtx, ref uv1, ref uv2);
          // Written on every call because the ramp changes each frame.
          SetVtxColor(colors, vtx, ref PC);

          if(--count == 0) break;
        }
      }
    }
  }
}
