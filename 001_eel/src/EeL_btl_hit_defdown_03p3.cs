/*
 * Drives a pooled burst effect. While the plug is enabled, updateFrame spends the frame budget in
 * m_emit_frame to spawn two particles per elapsed frame on a random shell around the emitter. proc
 * then ages, moves, shrinks and flipbook-animates every live particle and writes its quad into the
 * shared vertex, UV and color arrays. Particles live in four blocks of sixteen slots, and a slot
 * is free when its frame equals cF32_MAX. use_count and m_active_num rise with each claim and fall
 * with each release. Update runs updateFrame before copying m_verts and m_uvs to the mesh, so the
 * upload carries this frame's values.
 */
using UnityEngine;

namespace eel {
  class EeL_btl_hit_defdown_03p3 : rhyme.rymFXParticle2Base
  {
    static class cFrame { public const float cF32_MAX = float.MaxValue; } // free-slot mark

    /// <summary>
    /// Per-slot state. frame counts up from zero, or from a negative catch-up value set at spawn,
    /// until it passes 32, when the slot is released.
    /// </summary>
    class Ptcl
    {
      public float frame = cFrame.cF32_MAX;
      public Vector3 pos, init_pos;
      /// <summary>
      /// Emitter rotation captured at spawn, so later turns of the emitter do not swing particles
      /// already in flight.
      /// </summary>
      public rhyme.rymMatrix3x3 init_rot;
      public Vector3 speed;
      public Quaternion rot;
      public float scale_x, scale_y;
      /// <summary>
      /// Random bits drawn at spawn; bits 0x10000 and 0x20000 pick horizontal and vertical UV
      /// mirroring in proc.
      /// </summary>
      public uint unique;
    }
    /// <summary>
    /// Sixteen slots whose quads occupy vertices idx_top to idx_top+63, four per slot. use_count
    /// lets proc stop scanning once every live slot has been seen.
    /// </summary>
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
    /// Filled in Init with idx_top 0, 64, 128 and 192, giving 64 slots in all.
    /// </summary>
    Block[] m_blocks = new Block[4];


    public EeL_btl_hit_defdown_03p3() : base(3)
    {

    }
    

    //======================================================================

    static Vector2[] ms_uvs = new Vector2[] {
new Vector2(0/4f, 3/4f), new Vector2(1/4f, 3/4f), new Vector2(2/4f, 3/4f), new Vector2(3/4f,3/4f), 
new Vector2(0/4f, 2/4f), new Vector2(1/4f, 2/4f), new Vector2(2/4f, 2/4f), new Vector2(3/4f,2/4f), 
new Vector2(0/4f, 1/4f), new Vector2(1/4f, 1/4f), new Vector2(2/4f, 1/4f), new Vector2(3/4f,1/4f), 
new Vector2(0/4f, 0/4f), new Vector2(1/4f, 0/4f), new Vector2(2/4f, 0/4f), new Vector2(3/4f,0/4f), 
};
    //========================================================================



    //==============================================
    // override
    //==============================================
    public override void Init()
    {
      // Sixty-four matches the four blocks of sixteen slots built below.
      m_max_ptcl_num = 64;
      Vector2[] base_uvs = new Vector2[] {
        new Vector2(), new Vector2(), new Vector2(), new Vector2(), 
      };
      // This tint is the same one proc rebuilds per channel in c; here real_color is read once, at
      // Init.
      InitMesh(64, new Color(1.0f, 0.502935f, 0.252446f, 1) * m_plug.real_color, base_uvs);
      for(int bl = 0; bl < 4; ++bl ) m_blocks[bl] = new Block(bl*64);
    }

    public override void Update(Camera camera, float elapsed_frame)
    {
      // Spawning and simulation run before the upload below, so the mesh receives this frame's
      // positions and UVs.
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

      // addpar 発生
      if(emit && CanEmit())
      {
        // m_emit_frame carries a frame budget between calls. It is lowered by the elapsed time,
        // and each spawn round adds one back. For example, at -2.5 the loop runs at -2.5, -1.5 and
        // -0.5 and leaves 0.5 for the next call.
        m_emit_frame -= elapsed_frame;
        if(m_emit_frame <= 0)
        {
          Vector3      em_pos  = m_plug.transform.position;
          Quaternion   em_rot  = m_plug.transform.rotation;
          rhyme.rymMatrix3x3 rot_mtx;
          rot_mtx = new rhyme.rymMatrix3x3();
          rot_mtx.FromQuaternion(ref em_rot);

          // ptcl の発生と、値の設定
          for(; m_emit_frame <= 0; ++m_emit_frame)
          {
            float time   = rel_frame;
            float rate   = time / m_plug.frame_num; // 進行率

            // 発生式
            int alloc_num = 2;
            // Assigned below as a negative frame, so proc advances these particles by exactly this
            // overdue time on their first step.
            float remain_num = -m_emit_frame; // 残り何フレームか
            // A particle more than 32 frames overdue would be past its life at once, so such
            // rounds allocate nothing but still consume their budget.
            if(remain_num > 32) continue;

            for(; alloc_num > 0; --alloc_num)
            {
              // 空きを探す
              Ptcl ptcl = null;
              {
                // Search resumes at the m_find_x/m_find_y cursor and visits at most the four
                // blocks, wrapping from the last back to the first. If none has a free slot, ptcl
                // stays null and this spawn is dropped.
                int bl_x = m_find_x;
                int bl_y = m_find_y;
                for(int i=4; i>0; --i)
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
                      // Makes the outer loop finish after the bookkeeping below for this block.
                      i = 1; // break
                      break;
                    }
                  }
                  bl_x = 0;
                  ++bl_y;
                  if(bl_y >= 4) bl_y = 0;
                }
                // The cursor saved for the next search is slot 0 of the block after the last one
                // examined.
                m_find_x = bl_x;
                m_find_y = bl_y;
              }

              // ptcl 初期化
              if(ptcl != null)
              {
                ptcl.frame    = -remain_num;
                ptcl.init_pos = em_pos;
                ptcl.init_rot = rot_mtx;

                //------------------

                float  angle1, angle2, radius;
                // m_rand.GetFloat(3.141592f) minus π/2 sets the angle whose two rymSinCos outputs
                // form the x/y direction, scaled by radius below.
                rhyme.rymSinCos.Get(m_rand.GetFloat(3.141592f) - Mathf.PI/2, out angle1, out angle2);             
                float v = m_rand.GetFloatSymmetry(); // トーラス
                // Remaps the sample so non-negative v lands in [0, π/2] and negative v above π/2
                // up to π. v = 0.25 gives π/4 and v = -0.25 gives 3π/4; the two rymSinCos outputs
                // of that angle become radius and pos.z.
                if(v >= 0)
                  v = rhyme.rymUtil.FastSqrt(v) * (Mathf.PI/2);
                else
                  v = Mathf.PI - rhyme.rymUtil.FastSqrt(-v) * (Mathf.PI/2);
                rhyme.rymSinCos.Get(v,out radius,out ptcl.pos.z);

                ptcl.pos.x = angle1 * radius;
                ptcl.pos.y = angle2 * radius;
                //-------------

                float ang_z = m_rand.GetFloatSymmetry(Mathf.PI * 2);

                // Only a random roll about Z is applied; the other two angles are zero.
                rhyme.rymUtil.QuaternionZXY(out ptcl.rot, ang_z, 0, 0);

                //--------------

                ptcl.speed = ptcl.pos;
                // Particles fly straight out along their spawn offset. Unity's Normalize yields a
                // zero vector if that offset is too short to normalize.
                ptcl.speed.Normalize();
                // Speed is 0.3 plus the GetFloatSymmetry(0.15) sample, applied equally to all
                // three axes.
                float spd = 0.3f + m_rand.GetFloatSymmetry(0.15f);
                ptcl.speed.x *= spd;
                ptcl.speed.y *= spd;
                ptcl.speed.z *= spd;

                //------------------

                float scale_x, scale_y;
                {
                  // One shared sample keeps the quad's width and height equal before proc shrinks
                  // it.
                  float scale = m_rand.GetFloatSymmetry(0.25f);
                  scale_x = 0.5f + scale;
                  scale_y = 0.5f + scale;
                }
                ptcl.scale_x = scale_x;
                ptcl.scale_y = scale_y;
                // Fresh random bits per particle select its UV mirroring.
                ptcl.unique    = m_rand.GetUIntMax();
              }
            }
          }
        }
      }

      // proc runs on every call, even when emission is off, so existing particles keep ageing and
      // drawing.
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

      // Default UV corners. Each axis is swapped when the matching unique bit is clear, which
      // mirrors that axis.
      Vector2 default_uv1 = new Vector2(0.0f, 0.0f);
      Vector2 default_uv2 = new Vector2(1.0f, 1.0f);
      Vector2 uv1, uv2;
      uv1 = new Vector2();
      uv2 = new Vector2();
      // Rebuilds the Init tint from the current real_color, so color changes can be reapplied.
      Color    c = new Color(m_plug.real_color.r, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.252446f, m_plug.real_color.a);
      // Colors are rewritten only when the plug or the base class flags a change.
      bool     up_c = m_plug.update_color || m_update_color;

      Quaternion rot;
      rot = new Quaternion();
      Vector3 s;
      s = new Vector3(1,1,1);
      Vector2[] uvs     = m_uvs;
      Color[] colors  = m_colors;

      // A block is null only before Init has filled m_blocks.
      foreach(Block bl in m_blocks)
      {
        if(bl == null) break;
        if(bl.use_count <= 0) continue;

        // Counts down the live slots still to visit, so the scan can stop early.
        int count = bl.use_count;
        for(int i=16-1; i>=0; --i)
        {
          Ptcl pt = bl.ptcls[i];
          if(pt.frame == cFrame.cF32_MAX) continue;

          // Four vertices per slot: slot 5 of block 1 starts at 64 + 20 = 84.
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
              // A negative frame marks a particle spawned partway through a step. It jumps to its
              // true age and moves by that whole amount once.
              elapsed = -pt.frame;
              pt.frame = elapsed;
            }
            // After 32 frames the quad is cleared and the slot returns to the pool, with use_count
            // and m_active_num lowered to match.
            if(pt.frame > 32)
            {
              ClearVtx(vtx);
              pt.frame = cFrame.cF32_MAX;
              --bl.use_count;
              --m_active_num;
              if(--count == 0) break;
              continue;
            }

            animated_frame = pt.frame;
            frame_rate = animated_frame * (1f/32f);

            //地面速度

            float temp_fr = frame_rate*frame_rate;
            // Damps speed with the square of age: 1 at spawn, 0.775 at frame 16 and 0.1 at frame
            // 32.
            float spd_rate = 1 + (-0.9f)* (temp_fr);
            elapsed *= spd_rate;


            pt.pos.x += pt.speed.x * elapsed;//上げる
            pt.pos.y += pt.speed.y * elapsed;
            pt.pos.z += pt.speed.z * elapsed;

          }
          else
          {
            // With no elapsed time the age stays put and the particle is redrawn where it is.
            animated_frame = pt.frame; // 生存中フレーム
            frame_rate = animated_frame * (1f/32f); // アニメーションに対してのフレーム
          }

          // 回転
          rot = pt.rot;

          // スケール
          {
            // Linear shrink. At frame 16, frame_rate 0.5 gives 0.55 of the spawn scale; at frame
            // 32 only 0.1 remains.
            float spd_rate = 1 + (-0.9f)* (frame_rate);
              s.x = pt.scale_x*spd_rate;
              s.y = pt.scale_y*spd_rate;



          }
          // UV取得
          if((pt.unique & 0x10000) == 0) { uv1.x = default_uv2.x; uv2.x = default_uv1.x; }
          else { uv1.x = default_uv1.x; uv2.x = default_uv2.x; }
          if((pt.unique & 0x20000) == 0) { uv1.y = default_uv2.y; uv2.y = default_uv1.y; }
          else { uv1.y = default_uv1.y; uv2.y = default_uv2.y; }
          {
            // Flipbook over the 4x4 atlas in ms_uvs, one cell per frame and cycling every 16
            // frames; 15.999 keeps f = 1 on cell 15. At frame 8, f = 0.5 picks cell 7 at (0.75,
            // 0.5). With bit 0x10000 set, u spans 0.75 to 1.0; with it clear, u runs from 1.0 to
            // 0.75, mirroring the cell.
            float f = pt.frame*(1f/16f);
            if(f > 1) f %= 1f;
            uint idx_u = (uint)(15.999f * f);
            if((pt.unique & 0x10000) == 0) {
              uv1.x = uv1.x - (1 - ms_uvs[idx_u].x) + 0.25f;
              uv2.x = uv1.x - 0.25f;
            } else {
              uv1.x = uv1.x + ms_uvs[idx_u].x;
              uv2.x = uv1.x + 0.25f;
            }
            if((pt.unique & 0x20000) == 0) {
              uv1.y = uv1.y - (1 - ms_uvs[idx_u].y) + 0.25f;
              uv2.y = uv1.y - 0.25f;
            } else {
              uv1.y = uv1.y + ms_uvs[idx_u].y;
              uv2.y = uv1.y + 0.25f;
            }
          }

          // パーティクル座標値
          if(local)
          {
            // In local mode the stored offset is scaled by the emitter's current scale.
            pos.x = pt.pos.x * v_scale.x;
            pos.y = pt.pos.y * v_scale.y;
            pos.z = pt.pos.z * v_scale.z;
          }
          else pos = pt.pos;
          // エミッタの向きだけ回転。
          pt.init_rot.GetRotate(out pos, ref pos);

          // init_pos places the rotated offset at the spawn point. The current em_pos is then
          // subtracted, so the vertex ends up relative to the emitter's present position.
          pos.x += pt.init_pos.x;
          pos.y += pt.init_pos.y;
          pos.z += pt.init_pos.z;

          {
            float f = pt.frame;
            // The fall grows with the triangular number f(f+1)/2. At frame 10 that is 55, a drop
            // of 0.275.
            float gr = f * (f + 1)*0.5f;
            pos.y += gr * ( -0.005f);
          }
          // r and rt span the quad from its Z roll and are then scaled by both the particle scale
          // and the emitter scale.
          Rot2VecBB(out r, out rt, ref rot); // 回転軸作成
          pos.x = pos.x - em_pos.x;
          pos.y = pos.y - em_pos.y;
          pos.z = pos.z - em_pos.z;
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
          if(up_c) SetVtxColor(colors, vtx, ref c);

          // Stops once every live slot counted at entry has been visited.
          if(--count == 0) break;
        }
      }
    }
  }
}
