/*
 * Shows a single growing camera-facing flash at the emitter. updateFrame spawns a particle in a
 * round only when the m_emit_frame budget reaches zero, and each round adds 100 frames back. proc
 * ages each particle for 15 frames, grows its quad from 1 to 5 times size, and fades its red and
 * green channels up and then down. The particle's offset is zero, so its quad stays centred on the
 * emitter after rotation and scaling. Slots live in one block of sixteen and are freed by setting
 * frame back to cF32_MAX. Update runs updateFrame before copying vertices and UVs into the mesh.
 */
using UnityEngine;

namespace eel {
  class EeL_btl_hit_defdown_03p4 : rhyme.rymFXParticle2Base
  {
    static class cFrame { public const float cF32_MAX = float.MaxValue; } // free-slot mark

    /// <summary>
    /// Only age, offset and random bits are kept; the offset is zeroed at every spawn.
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
        for(var i=0; i<16; ++i) ptcls[i] = new Ptcl();
      }
    }

    /// <summary>
    /// One block with idx_top 0, covering vertices 0 to 63.
    /// </summary>
    Block[] m_blocks = new Block[1];


    public EeL_btl_hit_defdown_03p4() : base(4)
    {

    }
    


    //==============================================
    // override
    //==============================================
    public override void Init()
    {
      m_max_ptcl_num = 1;
      Vector2[] base_uvs = new Vector2[] {
        new Vector2(), new Vector2(), new Vector2(), new Vector2(), 
      };
      // Yellow tint times real_color. proc overwrites the colors on every call with its own ramp.
      InitMesh(16, new Color(1.0f, 1.0f, 0, 1) * m_plug.real_color, base_uvs);
      for(var bl = 0; bl < 1; ++bl ) m_blocks[bl] = new Block(bl*64);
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
      var rel_frame = cur_frame - m_plug.start;
      var  emit      = m_plug.IsEnable(cur_frame);

      // addpar 発生
      if(emit && CanEmit())
      {
        // Each spawn round adds 100 back to the budget, so after firing the emitter waits 100
        // frames before the next round.
        m_emit_frame -= elapsed_frame;
        if(m_emit_frame <= 0)
        {
          Vector3      em_pos  = m_plug.transform.position;

          // ptcl の発生と、値の設定
          for(; m_emit_frame <= 0; m_emit_frame += 100)
          {
            var time   = rel_frame;
            var rate   = time / m_plug.frame_num; // 進行率

            {
              var remain_num = -m_emit_frame;
              // A round more than 15 frames overdue would already be past the particle's life, so
              // it spawns nothing.
              if(remain_num > 15) continue;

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
                // Negative age lets proc catch the particle up by the overdue time on its first
                // step.
                ptcl.frame    = -remain_num;

                ptcl.init_pos = em_pos;
                // The quad stays centred on the emitter; only its size and color change.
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
      // Blue stays 0 and alpha follows real_color; red and green are set per particle below.
      PC.b = 0;
      PC.a = c.a;

      Vector3 vec_x, vec_y;
      // Camera rotation supplies the billboard axes, so the quad faces the view.
      Quaternion rot = rhyme.rymFXObject._cam_rot * new Quaternion(0,0,0,1);
      Rot2Vec(out vec_x, out vec_y, ref rot);

      Vector3 s;
      s = new Vector3(1,1,1);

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
            if(pt.frame > 15)
            {
              ClearVtx(vtx);
              pt.frame = cFrame.cF32_MAX;
              --bl.use_count;
              --m_active_num;
              if(--count == 0) break;
              continue;
            }
            
            animated_frame = pt.frame;
            frame_rate = animated_frame * (1f/15f);
          }
          else
          {
            animated_frame = pt.frame; // 生存中フレーム
            frame_rate = animated_frame *(1f/15f); // アニメーションに対してのフレーム
          }

          // 回転
          r = vec_x;
          // Reloaded for each particle because r and rt are scaled in place further down.
          rt = vec_y;

          // スケール
          {
           // Grows linearly: 1 at spawn, 3 at frame 7.5 and 5 at frame 15.
           float spd_rate = 1 + (4.0f)*(frame_rate);
          s.x = spd_rate ;
          s.y = spd_rate;
          }
          // UV取得
          if((pt.unique & 0x10000) == 0) { uv1.x = default_uv2.x; uv2.x = default_uv1.x; }
          else { uv1.x = default_uv1.x; uv2.x = default_uv2.x; }
          if((pt.unique & 0x20000) == 0) { uv1.y = default_uv2.y; uv2.y = default_uv1.y; }
          else { uv1.y = default_uv1.y; uv2.y = default_uv2.y; }

          float rate_r, rate_g;
          // Red and green rise with the square of age to 0.628180 and 0.252446 at frame_rate 0.1
          // (frame 1.5). Both branches give the same value there. They then fall linearly to 0 at
          // frame_rate 1. At frame 8.25, frame_rate 0.55 gives temp_f 0.5 and a red factor of
          // 0.31409.
          if(frame_rate < 0.1f)
          {
            float temp_f = (frame_rate*10)*(frame_rate*10);
            rate_r = 0.628180f * temp_f;
            rate_g = 0.252446f * temp_f;
          }
          else
          {
            float temp_f = (frame_rate-0.1f)*(1/0.9f);//1で1
            rate_r = 0.628180f - 0.628180f * temp_f;
            rate_g = 0.252446f - 0.252446f * temp_f;
          }

          PC.r = c.r * rate_r;//緑と青はビビットに合わせる
          PC.g = c.g * rate_g;
            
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

          pos.x = pos.x - em_pos.x;
          pos.y = pos.y - em_pos.y;
          pos.z = pos.z - em_pos.z;
          // Final half-extents combine the growth factor with the emitter scale.
          float nx = s.x * v_scale.x;
          float ny = s.y * v_scale.y;
          r.x *= nx;
          r.y *= nx;
          r.z *= nx;
          rt.x *= ny;
          rt.y *= ny;
          rt.z *= ny;
          // 計算結果を格納
          SetVtxPos(vtx, ref pos, ref r, ref rt);
          SetVtxUV(uvs, vtx, ref uv1, ref uv2);
          // Written on every call because the color ramp changes each frame.
          SetVtxColor(colors, vtx, ref PC);

          if(--count == 0) break;
        }
      }
    }
  }
}
