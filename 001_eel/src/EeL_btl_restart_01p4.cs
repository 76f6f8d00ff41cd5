/*
 * Four particle emitters, each deriving from rymFXParticle2Base, spawn short-lived billboard quads
 * and write them into the base class's vertex and color arrays every frame. Update calls
 * updateMain, which counts an emit timer down in 12-frame steps and, for each due emission, claims
 * a free slot in a single block of 16 (m_emit_count allows two emissions per emitter). updateMain
 * then calls update_particle, which ages, moves, sizes, tints and places every live slot. Update
 * afterwards copies m_verts into the mesh. A slot is free while its frame holds float.MaxValue.
 * The classes differ in base constructor argument, texture cell, travel direction along x and
 * speed multiplier (15 or 5).
 */
using rhyme;
using UnityEngine;

namespace eel
{
  /// <summary>
  /// Emitter whose quads use the texture cell u 0–0.25, v 0.25–0.5 and whose particles travel
  /// toward negative x at 15 offset units per elapsed frame.
  /// </summary>
  class EeL_btl_restart_01p4 : rymFXParticle2Base
  {
    // パーティクル
    private class Ptcl
    {
      /// <summary>
      /// Age in frames. float.MaxValue (3.402823E+38F) marks a free slot, tested by exact equality
      /// everywhere, so a freed slot must be reset to exactly this literal. A negative value marks
      /// a just-emitted particle whose age is the sub-frame overshoot; update_particle flips it
      /// positive on its first forward step.
      /// </summary>
      public float frame = 3.402823E+38F;
      /// <summary>
      /// Local offset from the emitter: zeroed at emission and advanced each forward frame;
      /// update_particle scales and rotates it before it becomes the vertex position.
      /// </summary>
      public Vector3 pos;
      public Vector3 init_pos;
      /// <summary>
      /// Direction set at emission; multiplied by the scaled step, so (-1,0,0) moves the offset
      /// along negative x.
      /// </summary>
      public Vector3 speed;
    }
    // ブロック
    private class Block
    {
      /// <summary>
      /// Number of live slots in ptcls. update_particle counts a copy down to stop scanning after
      /// the last live slot, so this must equal the number of slots whose frame is not the
      /// sentinel.
      /// </summary>
      public int use_count = 0;
      /// <summary>
      /// First vertex index of the block; slot i owns the four vertices from idx_top + 4*i.
      /// </summary>
      public int idx_top = 0;
      /// <summary>
      /// Slots are created once in the constructor and reused; freeing a slot only resets its
      /// frame.
      /// </summary>
      public Ptcl[] ptcls = new Ptcl[16];
      // コンストラクタ
      public Block(int idx)
      {
        this.idx_top = idx;
        for (int i = 0; i < 16; i++) this.ptcls[i] = new Ptcl();
      }
    }
    // メンバ変数
    private Block[] m_blocks = new Block[1];
    /// コンストラクタ
    public EeL_btl_restart_01p4() : base(4)
    {
    }
    /// init
    public override void Init()
    {
      this.m_max_ptcl_num = 3;
      {
        // Corners of one quarter-by-quarter texture cell, here u 0–0.25 and v 0.25–0.5, handed to
        // InitMesh with the slot count 16.
        Vector2[] uvs = { new Vector2(0, 0.25f), new Vector2(0.25f, 0.25f), new Vector2(0, 0.5f), new Vector2(0.25f, 0.5f) };
        base.InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);
      }
      // One block starting at vertex 0; the i*64 step is 16 slots times four vertices, so any
      // further block would begin right after the previous one's vertices.
      for (int i = 0; i < 1; i++)
        this.m_blocks[i] = new Block(i * 64);
    }
    /// update
    public override void Update(Camera camera, float elapsed_frame)
    {
      // Particle state and m_verts are refreshed first and only then assigned to the mesh;
      // swapping these two lines would upload the previous frame's positions.
      updateMain(elapsed_frame, m_fx.GetCurFrame(), true);
      m_mesh.vertices = m_verts;
    }
    /// エミッタのメイン更新
    private void updateMain(float elapsed_frame, float cur_frame, bool enable_skip)
    {
      // Emitter-local time: the effect's current frame minus the plug's start frame.
      float frame = cur_frame - this.m_plug.start;
      // パーティクル生成、エミッタのフレーム更新
      bool plug_enable = this.m_plug.IsEnable(cur_frame);
      // Emission needs the plug active at this frame and CanEmit true; otherwise the timer does
      // not move and only existing particles are updated.
      if (plug_enable && this.CanEmit())
      {
        // The timer falls by the elapsed frames. Example: timer 0.5 with elapsed 1 gives -0.5, one
        // emission with frac_time 0.5, then 11.5 after the loop adds 12.
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0)
        {
          Vector3 emit_pos = this.m_plug.transform.position;
          // Each pass adds 12 until the timer is positive. From 0 with elapsed 30 the passes see
          // frac_time 30, 18 and 6, but m_emit_count lets at most two of them create particles.
          for (; this.m_emit_frame <= 0; this.m_emit_frame += 12.0f)
          {
            // パーティクルの初期化
            {
              float t = frame;
              float t_norm = (t - 0.0f) / this.m_plug.frame_num;
              float frac_time = -this.m_emit_frame;   // 1フレ未満の時間
              // frac_time is how long ago the emission fell due; emissions over 40 frames old, the
              // lifetime, are skipped. m_emit_count rises before the slot search, so an emission
              // that finds no free slot still counts toward the limit of two.
              if (frac_time <= 40 && this.m_emit_count < 2)
              {
                this.m_emit_count++;
                Ptcl new_ptcl = null;
                // どこか空いてるところを探す
                int find_x = this.m_find_x;
                int find_y = this.m_find_y;
                // c counts the slots still to examine; a hit sets it to 0 so the outer loop ends
                // right after the inner break.
                for (int c = 16; c > 0; )
                {
                  Block block = this.m_blocks[find_y];
                  for (; find_x < 16; find_x++, c--)
                  {
                    if (block.ptcls[find_x].frame == 3.402823E+38F)
                    {
                      new_ptcl = block.ptcls[find_x];
                      // Claiming a slot raises both the block's use_count and the emitter-wide
                      // m_active_num; expiry in update_particle lowers both, so the two must
                      // always change together.
                      block.use_count++;
                      this.m_active_num++;
                      this.m_find_x = find_x + 1;
                      this.m_find_y = find_y;
                      // while抜ける
                      c = 0;
                      break;
                    }
                  }
                  // This tail also runs after a hit, so on exit find_x is 0 and find_y has
                  // wrapped; these are the values stored next, replacing the cursor set in the hit
                  // branch.
                  find_x = 0;
                  if (++find_y >= 1) find_y = 0;
                }
                this.m_find_x = find_x;
                this.m_find_y = find_y;
                // With all 16 slots busy, nothing is created, but the emit count and timer have
                // already advanced.
                if (new_ptcl == null) continue;
                // Storing the overshoot as a negative age lets update_particle start the particle
                // at frac_time rather than zero, which keeps spacing steady when a step jumps past
                // the emission time.
                new_ptcl.frame = -frac_time;
                new_ptcl.init_pos = emit_pos;
                new_ptcl.pos.x = new_ptcl.pos.y = new_ptcl.pos.z = 0;
                new_ptcl.speed.x = -1; new_ptcl.speed.y = 0; new_ptcl.speed.z = 0;
              }
            }
          }
        }
      }
      // パーティクル更新
      update_particle(elapsed_frame);
    }
    /// 粒子更新
    private void update_particle(float elapsed_frame)
    {
      Vector3 trans, plug_scale, pos, tmp_x, tmp_y; Quaternion rot_quat; rymMatrix3x3 rot_mat;
      // GetTRS fills translation, scale and rotation matrix; its return value chooses between the
      // scaled (立体表示) and unscaled (平面表示) offset paths below.
      bool trans_flag = GetTRS(out trans, out rot_quat, out plug_scale, out rot_mat, out pos, out tmp_x, out tmp_y);
      // Only a positive elapsed_frame ages and moves particles; zero or negative steps rebuild
      // quads from stored state.
      bool frame_forward = elapsed_frame > 0;
      // color
      Color init_color = this.m_plug.real_color;
      Color cur_color; cur_color = new Color();
      this.m_update_color = true;
      Vector3 speed_x = new Vector3(1, 0, 0), speed_y = new Vector3(0, 1, 0), width = new Vector3(1, 1, 1);
      Vector2[] uvs = this.m_uvs;
      Color[] colors = this.m_colors;
      foreach (Block block in this.m_blocks)
      {
        // A null entry ends the scan of all later blocks; a block with no live slots is skipped.
        if (block == null) break;
        if (block.use_count <= 0) continue;
        int use_count = block.use_count;
        // The scan runs from slot 15 down; the local countdown drops for every live slot, expiring
        // ones included, so the loop stops once the last live slot is handled.
        for (int particle_index = 15; particle_index >= 0; particle_index--)
        {
          Ptcl ptcl = block.ptcls[particle_index];
          if (ptcl.frame == 3.402823E+38F) continue;
          // Slot 3 of block 0 writes vertices 12–15.
          int v_index = block.idx_top + (particle_index << 2);
          float t, t_diff, t_src;
          if (frame_forward)
          {
            // On the first forward step a negative age becomes the overshoot and also serves as
            // the movement step: frame -0.5 becomes 0.5 and the particle moves as if it had lived
            // half a frame. Later steps add elapsed_frame.
            if (ptcl.frame >= 0)
            {
              t_diff = elapsed_frame; ptcl.frame += t_diff;
            }
            else
            {
              t_diff = -ptcl.frame; ptcl.frame = t_diff;
            }
            // Past 40 frames the slot is freed: the quad is cleared, the sentinel restored, both
            // counters lowered, and the countdown still drops so the scan ends correctly.
            if (ptcl.frame > 40)
            {
              base.ClearVtx(v_index); ptcl.frame = 3.402823E+38F;
              block.use_count--;
              this.m_active_num--;
              if (--use_count == 0) break;
              continue;
            }
            t_src = ptcl.frame;
            // Normalised age, 0 at birth and 1 at 40 frames (0.025 = 1/40); frame 20 gives 0.5.
            t = t_src * 0.025f;
            // With multiplier 15 and speed (-1,0,0), a 1-frame step moves the offset 15 units
            // toward negative x, 600 units over a full life.
            t_diff = 15 * t_diff;
            ptcl.pos.x += ptcl.speed.x * t_diff;
            ptcl.pos.y += ptcl.speed.y * t_diff;
            ptcl.pos.z += ptcl.speed.z * t_diff;
          }
          else
          {
            t_src = ptcl.frame;
            t = t_src * 0.025f;
          }
          Vector3 x_vec = speed_x, y_vec = speed_y;
          float scale_x, scale_y;
          {   // hlp_2dmake.m_calc_scale_with_size
            // Width grows linearly as 90*(1+3t) on both axes: 90 at birth, 225 at t 0.5, 360 at t
            // 1.
            float t3 = t;
            scale_x = 1.0f + (3.0f * t3);
            scale_y = 1.0f + (3.0f * t3);
            width.x = 90 * scale_x; width.y = 90 * scale_y;
          }
          {   // rym_fx_plug2_comet_01.GetColorTable
            float t4 = t;
            float color_r, color_g, color_b;
            // Two-segment color ramp. Up to t 0.1 red stays 1 while green and blue fall from 1 to
            // 0.252446 and 0.127202. After that, (t-0.1)*1.111111 maps the rest of life to 0–1:
            // red falls to 0, green eases to 0.127202 and blue climbs back to 1. Because segment
            // two starts at segment one's end values, the color has no jump at t 0.1. Example: t
            // 0.05 gives green 1-0.747554*0.5 ≈ 0.626.
            if (t4 < 0.1f)
            {
              t4 = t4 * 10.0f;
              color_r = 1.0f;
              color_g = 1.0f + (-0.747554f) * t4;
              color_b = 1.0f + (-0.872798f) * t4;
            }
            else
            {
              t4 = (t4 - 0.1f) * 1.111111f;
              color_r = 1.0f - t4;
              color_g = 0.252446f + (-0.125244f) * t4;
              color_b = 0.127202f + (0.872798f) * t4;
            }
            // パーティクルのカラーを求める
            cur_color.r = init_color.r * color_r;
            cur_color.g = init_color.g * color_g;
            cur_color.b = init_color.b * color_b;
            // Alpha falls linearly from the plug's alpha at birth to 0 at 40 frames; at t 0.25 it
            // is three quarters of it.
            float alpha = t;
            cur_color.a = init_color.a * (1 - alpha);
          }
          // When GetTRS returned true, the offset is scaled per axis by the plug scale before
          // rotation; otherwise the raw offset is used.
          if (trans_flag)
          {	// 立体表示
            pos.x = ptcl.pos.x * plug_scale.x;
            pos.y = ptcl.pos.y * plug_scale.y;
            pos.z = ptcl.pos.z * plug_scale.z;
          }
          else
          {	// 平面表示
            pos = ptcl.pos;
          }
          // The offset is rotated by rot_mat, and Rot2Vec turns the quad's unit x and y axes by
          // the same matrix so the quad keeps facing the same way as the offset frame.
          rot_mat.GetRotate(out pos, ref pos);	// α付近回転
          Rot2Vec(ref x_vec, ref y_vec, ref rot_mat);	// ビルボード処理
          pos.x += trans.x; pos.y += trans.y; pos.z += trans.z;
          pos.x -= trans.x; pos.y -= trans.y; pos.z -= trans.z;
          // The quad axes are scaled by the age-based width times the plug scale; SetVtxPos writes
          // the slot's four vertices from pos and these axes, and SetVtxColor writes their color.
          float __dst_scale_x = width.x * plug_scale.x;
          float __dst_scale_y = width.y * plug_scale.y;
          x_vec.x = x_vec.x * __dst_scale_x; x_vec.y = x_vec.y * __dst_scale_x; x_vec.z = x_vec.z * __dst_scale_x;
          y_vec.x = y_vec.x * __dst_scale_y; y_vec.y = y_vec.y * __dst_scale_y; y_vec.z = y_vec.z * __dst_scale_y;
          SetVtxPos(v_index, ref pos, ref x_vec, ref y_vec);
          SetVtxColor(colors, v_index, ref cur_color);
          // A drawn particle also lowers the countdown; at zero every live slot of the block has
          // been handled.
          if (--use_count == 0) break;
        }
      }
    }
  }
  /// <summary>
  /// Emitter with texture cell u 0.25–0.5, v 0.25–0.5, moving toward negative x with multiplier 5,
  /// a third of EeL_btl_restart_01p4's rate.
  /// </summary>
  class EeL_btl_restart_01p5 : rymFXParticle2Base
  {
    // パーティクル
    private class Ptcl
    {
      /// <summary>
      /// float.MaxValue means free; any other value, negative included, counts as live.
      /// </summary>
      public float frame = 3.402823E+38F;
      public Vector3 pos;
      public Vector3 init_pos;
      public Vector3 speed;
    }
    // ブロック
    private class Block
    {
      /// <summary>
      /// Live-slot count kept in step with m_active_num; both rise on claim and fall on expiry.
      /// </summary>
      public int use_count = 0;
      public int idx_top = 0;
      public Ptcl[] ptcls = new Ptcl[16];
      // コンストラクタ
      public Block(int idx)
      {
        this.idx_top = idx;
        for (int i = 0; i < 16; i++) this.ptcls[i] = new Ptcl();
      }
    }
    // メンバ変数
    private Block[] m_blocks = new Block[1];
    /// コンストラクタ
    public EeL_btl_restart_01p5() : base(5)
    {
    }
    /// init
    public override void Init()
    {
      this.m_max_ptcl_num = 3;
      {
        Vector2[] uvs = { new Vector2(0.25f, 0.25f), new Vector2(0.5f, 0.25f), new Vector2(0.25f, 0.5f), new Vector2(0.5f, 0.5f) };
        base.InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);
      }
      for (int i = 0; i < 1; i++)
        this.m_blocks[i] = new Block(i * 64);
    }
    /// update
    public override void Update(Camera camera, float elapsed_frame)
    {
      updateMain(elapsed_frame, m_fx.GetCurFrame(), true);
      m_mesh.vertices = m_verts;
    }
    /// エミッタのメイン更新
    private void updateMain(float elapsed_frame, float cur_frame, bool enable_skip)
    {
      float frame = cur_frame - this.m_plug.start;
      // パーティクル生成、エミッタのフレーム更新
      bool plug_enable = this.m_plug.IsEnable(cur_frame);
      if (plug_enable && this.CanEmit())
      {
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0)
        {
          Vector3 emit_pos = this.m_plug.transform.position;
          // From timer 3 with elapsed 20 the timer reaches -17: passes see frac_time 17 and 5,
          // then the timer ends at 7.
          for (; this.m_emit_frame <= 0; this.m_emit_frame += 12.0f)
          {
            // パーティクルの初期化
            {
              float t = frame;
              float t_norm = (t - 0.0f) / this.m_plug.frame_num;
              float frac_time = -this.m_emit_frame;   // 1フレ未満の時間
              // The 40 here matches the lifetime check in update_particle, so no particle is born
              // already expired.
              if (frac_time <= 40 && this.m_emit_count < 2)
              {
                this.m_emit_count++;
                Ptcl new_ptcl = null;
                // どこか空いてるところを探す
                int find_x = this.m_find_x;
                int find_y = this.m_find_y;
                for (int c = 16; c > 0; )
                {
                  Block block = this.m_blocks[find_y];
                  for (; find_x < 16; find_x++, c--)
                  {
                    if (block.ptcls[find_x].frame == 3.402823E+38F)
                    {
                      new_ptcl = block.ptcls[find_x];
                      block.use_count++;
                      this.m_active_num++;
                      this.m_find_x = find_x + 1;
                      this.m_find_y = find_y;
                      // while抜ける
                      c = 0;
                      break;
                    }
                  }
                  find_x = 0;
                  if (++find_y >= 1) find_y = 0;
                }
                this.m_find_x = find_x;
                this.m_find_y = find_y;
                if (new_ptcl == null) continue;
                // Example: frac_time 5 stores -5; the first forward update sets age 5 and moves 25
                // units at multiplier 5.
                new_ptcl.frame = -frac_time;
                new_ptcl.init_pos = emit_pos;
                new_ptcl.pos.x = new_ptcl.pos.y = new_ptcl.pos.z = 0;
                new_ptcl.speed.x = -1; new_ptcl.speed.y = 0; new_ptcl.speed.z = 0;
              }
            }
          }
        }
      }
      // パーティクル更新
      update_particle(elapsed_frame);
    }
    /// 粒子更新
    private void update_particle(float elapsed_frame)
    {
      Vector3 trans, plug_scale, pos, tmp_x, tmp_y; Quaternion rot_quat; rymMatrix3x3 rot_mat;
      bool trans_flag = GetTRS(out trans, out rot_quat, out plug_scale, out rot_mat, out pos, out tmp_x, out tmp_y);
      bool frame_forward = elapsed_frame > 0;
      // color
      Color init_color = this.m_plug.real_color;
      Color cur_color; cur_color = new Color();
      this.m_update_color = true;
      Vector3 speed_x = new Vector3(1, 0, 0), speed_y = new Vector3(0, 1, 0), width = new Vector3(1, 1, 1);
      Vector2[] uvs = this.m_uvs;
      Color[] colors = this.m_colors;
      foreach (Block block in this.m_blocks)
      {
        if (block == null) break;
        if (block.use_count <= 0) continue;
        int use_count = block.use_count;
        for (int particle_index = 15; particle_index >= 0; particle_index--)
        {
          Ptcl ptcl = block.ptcls[particle_index];
          // Sentinel slots are skipped without touching the countdown, which counts only live
          // slots.
          if (ptcl.frame == 3.402823E+38F) continue;
          int v_index = block.idx_top + (particle_index << 2);
          float t, t_diff, t_src;
          if (frame_forward)
          {
            if (ptcl.frame >= 0)
            {
              t_diff = elapsed_frame; ptcl.frame += t_diff;
            }
            else
            {
              t_diff = -ptcl.frame; ptcl.frame = t_diff;
            }
            if (ptcl.frame > 40)
            {
              base.ClearVtx(v_index); ptcl.frame = 3.402823E+38F;
              block.use_count--;
              this.m_active_num--;
              if (--use_count == 0) break;
              continue;
            }
            t_src = ptcl.frame;
            t = t_src * 0.025f;
            // Multiplier 5: a 1-frame step moves 5 units toward negative x, 200 units over 40
            // frames.
            t_diff = 5 * t_diff;
            ptcl.pos.x += ptcl.speed.x * t_diff;
            ptcl.pos.y += ptcl.speed.y * t_diff;
            ptcl.pos.z += ptcl.speed.z * t_diff;
          }
          else
          {
            t_src = ptcl.frame;
            t = t_src * 0.025f;
          }
          Vector3 x_vec = speed_x, y_vec = speed_y;
          float scale_x, scale_y;
          {   // hlp_2dmake.m_calc_scale_with_size
            float t3 = t;
            // At t 0.25 both scales are 1.75, so width is 157.5.
            scale_x = 1.0f + (3.0f * t3);
            scale_y = 1.0f + (3.0f * t3);
            width.x = 90 * scale_x; width.y = 90 * scale_y;
          }
          {   // rym_fx_plug2_comet_01.GetColorTable
            float t4 = t;
            float color_r, color_g, color_b;
            if (t4 < 0.1f)
            {
              t4 = t4 * 10.0f;
              color_r = 1.0f;
              color_g = 1.0f + (-0.747554f) * t4;
              color_b = 1.0f + (-0.872798f) * t4;
            }
            else
            {
              t4 = (t4 - 0.1f) * 1.111111f;
              // Example: t 0.55 gives t4 0.5, so red 0.5, green ≈ 0.190 and blue ≈ 0.564.
              color_r = 1.0f - t4;
              color_g = 0.252446f + (-0.125244f) * t4;
              color_b = 0.127202f + (0.872798f) * t4;
            }
            // パーティクルのカラーを求める
            cur_color.r = init_color.r * color_r;
            cur_color.g = init_color.g * color_g;
            cur_color.b = init_color.b * color_b;
            float alpha = t;
            // Age 30 gives t 0.75 and alpha a quarter of the plug alpha.
            cur_color.a = init_color.a * (1 - alpha);
          }
          if (trans_flag)
          {	// 立体表示
            pos.x = ptcl.pos.x * plug_scale.x;
            pos.y = ptcl.pos.y * plug_scale.y;
            pos.z = ptcl.pos.z * plug_scale.z;
          }
          else
          {	// 平面表示
            pos = ptcl.pos;
          }
          rot_mat.GetRotate(out pos, ref pos);	// α付近回転
          Rot2Vec(ref x_vec, ref y_vec, ref rot_mat);	// ビルボード処理
          pos.x += trans.x; pos.y += trans.y; pos.z += trans.z;
          pos.x -= trans.x; pos.y -= trans.y; pos.z -= trans.z;
          float __dst_scale_x = width.x * plug_scale.x;
          float __dst_scale_y = width.y * plug_scale.y;
          x_vec.x = x_vec.x * __dst_scale_x; x_vec.y = x_vec.y * __dst_scale_x; x_vec.z = x_vec.z * __dst_scale_x;
          y_vec.x = y_vec.x * __dst_scale_y; y_vec.y = y_vec.y * __dst_scale_y; y_vec.z = y_vec.z * __dst_scale_y;
          SetVtxPos(v_index, ref pos, ref x_vec, ref y_vec);
          SetVtxColor(colors, v_index, ref cur_color);
          // After the countdown hits zero the remaining lower slots hold no live particles.
          if (--use_count == 0) break;
        }
      }
    }
  }
  /// <summary>
  /// Emitter with texture cell u 0.25–0.5, v 0.5–0.75, whose particles move toward positive x with
  /// multiplier 5.
  /// </summary>
  class EeL_btl_restart_01p6 : rymFXParticle2Base
  {
    // パーティクル
    private class Ptcl
    {
      /// <summary>
      /// Same sentinel convention: exact float.MaxValue means the slot is free.
      /// </summary>
      public float frame = 3.402823E+38F;
      public Vector3 pos;
      public Vector3 init_pos;
      public Vector3 speed;
    }
    // ブロック
    private class Block
    {
      /// <summary>
      /// Only emission and expiry change this count.
      /// </summary>
      public int use_count = 0;
      public int idx_top = 0;
      public Ptcl[] ptcls = new Ptcl[16];
      // コンストラクタ
      public Block(int idx)
      {
        this.idx_top = idx;
        for (int i = 0; i < 16; i++) this.ptcls[i] = new Ptcl();
      }
    }
    // メンバ変数
    private Block[] m_blocks = new Block[1];
    /// コンストラクタ
    public EeL_btl_restart_01p6() : base(6)
    {
    }
    /// init
    public override void Init()
    {
      this.m_max_ptcl_num = 3;
      {
        // Cell corners u 0.25–0.5, v 0.5–0.75, in the same corner order as the other emitters.
        Vector2[] uvs = { new Vector2(0.25f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.25f, 0.75f), new Vector2(0.5f, 0.75f) };
        base.InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);
      }
      for (int i = 0; i < 1; i++)
        this.m_blocks[i] = new Block(i * 64);
    }
    /// update
    public override void Update(Camera camera, float elapsed_frame)
    {
      updateMain(elapsed_frame, m_fx.GetCurFrame(), true);
      m_mesh.vertices = m_verts;
    }
    /// エミッタのメイン更新
    private void updateMain(float elapsed_frame, float cur_frame, bool enable_skip)
    {
      float frame = cur_frame - this.m_plug.start;
      // パーティクル生成、エミッタのフレーム更新
      bool plug_enable = this.m_plug.IsEnable(cur_frame);
      if (plug_enable && this.CanEmit())
      {
        // A negative elapsed_frame would raise the timer here, so no emission fires during
        // backward steps.
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0)
        {
          Vector3 emit_pos = this.m_plug.transform.position;
          for (; this.m_emit_frame <= 0; this.m_emit_frame += 12.0f)
          {
            // パーティクルの初期化
            {
              float t = frame;
              float t_norm = (t - 0.0f) / this.m_plug.frame_num;
              float frac_time = -this.m_emit_frame;   // 1フレ未満の時間
              // Once two emissions have been counted, later due emissions only advance the timer.
              if (frac_time <= 40 && this.m_emit_count < 2)
              {
                this.m_emit_count++;
                Ptcl new_ptcl = null;
                // どこか空いてるところを探す
                int find_x = this.m_find_x;
                int find_y = this.m_find_y;
                for (int c = 16; c > 0; )
                {
                  Block block = this.m_blocks[find_y];
                  for (; find_x < 16; find_x++, c--)
                  {
                    if (block.ptcls[find_x].frame == 3.402823E+38F)
                    {
                      new_ptcl = block.ptcls[find_x];
                      block.use_count++;
                      this.m_active_num++;
                      this.m_find_x = find_x + 1;
                      this.m_find_y = find_y;
                      // while抜ける
                      c = 0;
                      break;
                    }
                  }
                  find_x = 0;
                  if (++find_y >= 1) find_y = 0;
                }
                this.m_find_x = find_x;
                this.m_find_y = find_y;
                // A missing slot skips only this emission; the loop still adds 12 and may try
                // again.
                if (new_ptcl == null) continue;
                new_ptcl.frame = -frac_time;
                new_ptcl.init_pos = emit_pos;
                new_ptcl.pos.x = new_ptcl.pos.y = new_ptcl.pos.z = 0;
                // Positive x direction; with multiplier 5 the offset reaches x 50 after 10 frames
                // of 1-frame steps.
                new_ptcl.speed.x = 1; new_ptcl.speed.y = 0; new_ptcl.speed.z = 0;
              }
            }
          }
        }
      }
      // パーティクル更新
      update_particle(elapsed_frame);
    }
    /// 粒子更新
    private void update_particle(float elapsed_frame)
    {
      Vector3 trans, plug_scale, pos, tmp_x, tmp_y; Quaternion rot_quat; rymMatrix3x3 rot_mat;
      bool trans_flag = GetTRS(out trans, out rot_quat, out plug_scale, out rot_mat, out pos, out tmp_x, out tmp_y);
      // With elapsed_frame 0 the else branch keeps age and offset fixed and only redraws.
      bool frame_forward = elapsed_frame > 0;
      // color
      Color init_color = this.m_plug.real_color;
      Color cur_color; cur_color = new Color();
      this.m_update_color = true;
      Vector3 speed_x = new Vector3(1, 0, 0), speed_y = new Vector3(0, 1, 0), width = new Vector3(1, 1, 1);
      Vector2[] uvs = this.m_uvs;
      Color[] colors = this.m_colors;
      foreach (Block block in this.m_blocks)
      {
        if (block == null) break;
        if (block.use_count <= 0) continue;
        int use_count = block.use_count;
        for (int particle_index = 15; particle_index >= 0; particle_index--)
        {
          Ptcl ptcl = block.ptcls[particle_index];
          if (ptcl.frame == 3.402823E+38F) continue;
          // idx_top is 0 for the only block, so v_index is simply 4 times the slot index.
          int v_index = block.idx_top + (particle_index << 2);
          float t, t_diff, t_src;
          if (frame_forward)
          {
            if (ptcl.frame >= 0)
            {
              t_diff = elapsed_frame; ptcl.frame += t_diff;
            }
            else
            {
              t_diff = -ptcl.frame; ptcl.frame = t_diff;
            }
            // Expiry is tested right after aging, so a particle never draws with age over 40.
            if (ptcl.frame > 40)
            {
              base.ClearVtx(v_index); ptcl.frame = 3.402823E+38F;
              block.use_count--;
              this.m_active_num--;
              if (--use_count == 0) break;
              continue;
            }
            t_src = ptcl.frame;
            t = t_src * 0.025f;
            // Multiplier 5 scales both the first overshoot step and later steps.
            t_diff = 5 * t_diff;
            ptcl.pos.x += ptcl.speed.x * t_diff;
            ptcl.pos.y += ptcl.speed.y * t_diff;
            ptcl.pos.z += ptcl.speed.z * t_diff;
          }
          else
          {
            t_src = ptcl.frame;
            t = t_src * 0.025f;
          }
          Vector3 x_vec = speed_x, y_vec = speed_y;
          float scale_x, scale_y;
          {   // hlp_2dmake.m_calc_scale_with_size
            float t3 = t;
            // At birth the quad is 90 wide times the plug scale; at end of life 360.
            scale_x = 1.0f + (3.0f * t3);
            scale_y = 1.0f + (3.0f * t3);
            width.x = 90 * scale_x; width.y = 90 * scale_y;
          }
          {   // rym_fx_plug2_comet_01.GetColorTable
            float t4 = t;
            float color_r, color_g, color_b;
            if (t4 < 0.1f)
            {
              t4 = t4 * 10.0f;
              color_r = 1.0f;
              color_g = 1.0f + (-0.747554f) * t4;
              color_b = 1.0f + (-0.872798f) * t4;
            }
            else
            {
              t4 = (t4 - 0.1f) * 1.111111f;
              // Rescaling by 1.111111 makes t4 reach 1 at t 1, where red is 0 and blue is 1.
              color_r = 1.0f - t4;
              color_g = 0.252446f + (-0.125244f) * t4;
              color_b = 0.127202f + (0.872798f) * t4;
            }
            // パーティクルのカラーを求める
            cur_color.r = init_color.r * color_r;
            cur_color.g = init_color.g * color_g;
            cur_color.b = init_color.b * color_b;
            float alpha = t;
            // At the moment of expiry alpha would be 0, so the fade ends as the slot is cleared.
            cur_color.a = init_color.a * (1 - alpha);
          }
          if (trans_flag)
          {	// 立体表示
            pos.x = ptcl.pos.x * plug_scale.x;
            pos.y = ptcl.pos.y * plug_scale.y;
            pos.z = ptcl.pos.z * plug_scale.z;
          }
          else
          {	// 平面表示
            pos = ptcl.pos;
          }
          // Rotation acts on the scaled or raw offset chosen just above, not on the width.
          rot_mat.GetRotate(out pos, ref pos);	// α付近回転
          Rot2Vec(ref x_vec, ref y_vec, ref rot_mat);	// ビルボード処理
          pos.x += trans.x; pos.y += trans.y; pos.z += trans.z;
          pos.x -= trans.x; pos.y -= trans.y; pos.z -= trans.z;
          float __dst_scale_x = width.x * plug_scale.x;
          float __dst_scale_y = width.y * plug_scale.y;
          x_vec.x = x_vec.x * __dst_scale_x; x_vec.y = x_vec.y * __dst_scale_x; x_vec.z = x_vec.z * __dst_scale_x;
          y_vec.x = y_vec.x * __dst_scale_y; y_vec.y = y_vec.y * __dst_scale_y; y_vec.z = y_vec.z * __dst_scale_y;
          SetVtxPos(v_index, ref pos, ref x_vec, ref y_vec);
          SetVtxColor(colors, v_index, ref cur_color);
          // Countdown stops the scan early once every live slot is written.
          if (--use_count == 0) break;
        }
      }
    }
  }
  /// <summary>
  /// Emitter with texture cell u 0–0.25, v 0.75–1, whose particles move toward positive x with
  /// multiplier 15.
  /// </summary>
  class EeL_btl_restart_01p7 : rymFXParticle2Base
  {
    // パーティクル
    private class Ptcl
    {
      /// <summary>
      /// Negative age marks a particle emitted with a sub-frame overshoot that has not yet been
      /// stepped.
      /// </summary>
      public float frame = 3.402823E+38F;
      public Vector3 pos;
      public Vector3 init_pos;
      public Vector3 speed;
    }
    // ブロック
    private class Block
    {
      /// <summary>
      /// Copied into a local countdown by update_particle each call; the field itself changes only
      /// on claim and expiry.
      /// </summary>
      public int use_count = 0;
      public int idx_top = 0;
      public Ptcl[] ptcls = new Ptcl[16];
      // コンストラクタ
      public Block(int idx)
      {
        this.idx_top = idx;
        for (int i = 0; i < 16; i++) this.ptcls[i] = new Ptcl();
      }
    }
    // メンバ変数
    private Block[] m_blocks = new Block[1];
    /// コンストラクタ
    public EeL_btl_restart_01p7() : base(7)
    {
    }
    /// init
    public override void Init()
    {
      this.m_max_ptcl_num = 3;
      {
        // Bottom-left cell of the texture grid, v reaching 1.
        Vector2[] uvs = { new Vector2(0, 0.75f), new Vector2(0.25f, 0.75f), new Vector2(0, 1), new Vector2(0.25f, 1) };
        base.InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);
      }
      for (int i = 0; i < 1; i++)
        this.m_blocks[i] = new Block(i * 64);
    }
    /// update
    public override void Update(Camera camera, float elapsed_frame)
    {
      // Vertex positions reach the mesh only through this assignment after updateMain.
      updateMain(elapsed_frame, m_fx.GetCurFrame(), true);
      m_mesh.vertices = m_verts;
    }
    /// エミッタのメイン更新
    private void updateMain(float elapsed_frame, float cur_frame, bool enable_skip)
    {
      float frame = cur_frame - this.m_plug.start;
      // パーティクル生成、エミッタのフレーム更新
      bool plug_enable = this.m_plug.IsEnable(cur_frame);
      if (plug_enable && this.CanEmit())
      {
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0)
        {
          Vector3 emit_pos = this.m_plug.transform.position;
          // Timer keeps its leftover between calls, so emission times stay 12 frames apart
          // regardless of step size.
          for (; this.m_emit_frame <= 0; this.m_emit_frame += 12.0f)
          {
            // パーティクルの初期化
            {
              float t = frame;
              float t_norm = (t - 0.0f) / this.m_plug.frame_num;
              float frac_time = -this.m_emit_frame;   // 1フレ未満の時間
              // The emit count rises before the free-slot search and is never lowered here.
              if (frac_time <= 40 && this.m_emit_count < 2)
              {
                this.m_emit_count++;
                Ptcl new_ptcl = null;
                // どこか空いてるところを探す
                int find_x = this.m_find_x;
                int find_y = this.m_find_y;
                for (int c = 16; c > 0; )
                {
                  Block block = this.m_blocks[find_y];
                  for (; find_x < 16; find_x++, c--)
                  {
                    if (block.ptcls[find_x].frame == 3.402823E+38F)
                    {
                      // The first free slot found from the cursor is taken; slots are not
                      // otherwise ordered.
                      new_ptcl = block.ptcls[find_x];
                      block.use_count++;
                      this.m_active_num++;
                      this.m_find_x = find_x + 1;
                      this.m_find_y = find_y;
                      // while抜ける
                      c = 0;
                      break;
                    }
                  }
                  find_x = 0;
                  if (++find_y >= 1) find_y = 0;
                }
                // The cursor saved here is where the next search starts.
                this.m_find_x = find_x;
                this.m_find_y = find_y;
                if (new_ptcl == null) continue;
                new_ptcl.frame = -frac_time;
                new_ptcl.init_pos = emit_pos;
                new_ptcl.pos.x = new_ptcl.pos.y = new_ptcl.pos.z = 0;
                // Positive x with multiplier 15: after 8 one-frame steps the offset x is 120.
                new_ptcl.speed.x = 1; new_ptcl.speed.y = 0; new_ptcl.speed.z = 0;
              }
            }
          }
        }
      }
      // パーティクル更新
      update_particle(elapsed_frame);
    }
    /// 粒子更新
    private void update_particle(float elapsed_frame)
    {
      Vector3 trans, plug_scale, pos, tmp_x, tmp_y; Quaternion rot_quat; rymMatrix3x3 rot_mat;
      // GetTRS runs once per call; all particles share its translation, scale and rotation.
      bool trans_flag = GetTRS(out trans, out rot_quat, out plug_scale, out rot_mat, out pos, out tmp_x, out tmp_y);
      bool frame_forward = elapsed_frame > 0;
      // color
      Color init_color = this.m_plug.real_color;
      Color cur_color; cur_color = new Color();
      this.m_update_color = true;
      Vector3 speed_x = new Vector3(1, 0, 0), speed_y = new Vector3(0, 1, 0), width = new Vector3(1, 1, 1);
      Vector2[] uvs = this.m_uvs;
      Color[] colors = this.m_colors;
      foreach (Block block in this.m_blocks)
      {
        if (block == null) break;
        if (block.use_count <= 0) continue;
        // Countdown copy; the block field itself is lowered only when a particle expires.
        int use_count = block.use_count;
        for (int particle_index = 15; particle_index >= 0; particle_index--)
        {
          Ptcl ptcl = block.ptcls[particle_index];
          if (ptcl.frame == 3.402823E+38F) continue;
          int v_index = block.idx_top + (particle_index << 2);
          float t, t_diff, t_src;
          if (frame_forward)
          {
            if (ptcl.frame >= 0)
            {
              t_diff = elapsed_frame; ptcl.frame += t_diff;
            }
            else
            {
              // First forward step: age jumps from -frac_time to frac_time and moves by that much.
              t_diff = -ptcl.frame; ptcl.frame = t_diff;
            }
            if (ptcl.frame > 40)
            {
              base.ClearVtx(v_index); ptcl.frame = 3.402823E+38F;
              block.use_count--;
              this.m_active_num--;
              if (--use_count == 0) break;
              continue;
            }
            t_src = ptcl.frame;
            t = t_src * 0.025f;
            // Multiplier 15 applies to the whole step, so a 2-frame step moves 30 units.
            t_diff = 15 * t_diff;
            ptcl.pos.x += ptcl.speed.x * t_diff;
            ptcl.pos.y += ptcl.speed.y * t_diff;
            ptcl.pos.z += ptcl.speed.z * t_diff;
          }
          else
          {
            t_src = ptcl.frame;
            t = t_src * 0.025f;
          }
          Vector3 x_vec = speed_x, y_vec = speed_y;
          float scale_x, scale_y;
          {   // hlp_2dmake.m_calc_scale_with_size
            float t3 = t;
            // Width depends only on age, not on position or speed.
            scale_x = 1.0f + (3.0f * t3);
            scale_y = 1.0f + (3.0f * t3);
            width.x = 90 * scale_x; width.y = 90 * scale_y;
          }
          {   // rym_fx_plug2_comet_01.GetColorTable
            float t4 = t;
            float color_r, color_g, color_b;
            if (t4 < 0.1f)
            {
              t4 = t4 * 10.0f;
              color_r = 1.0f;
              color_g = 1.0f + (-0.747554f) * t4;
              color_b = 1.0f + (-0.872798f) * t4;
            }
            else
            {
              // Example: t 1 gives t4 ≈ 1, red 0, green ≈ 0.127 and blue ≈ 1.
              t4 = (t4 - 0.1f) * 1.111111f;
              color_r = 1.0f - t4;
              color_g = 0.252446f + (-0.125244f) * t4;
              color_b = 0.127202f + (0.872798f) * t4;
            }
            // パーティクルのカラーを求める
            cur_color.r = init_color.r * color_r;
            cur_color.g = init_color.g * color_g;
            cur_color.b = init_color.b * color_b;
            float alpha = t;
            // Alpha and width both follow t, so quads grow as they fade.
            cur_color.a = init_color.a * (1 - alpha);
          }
          if (trans_flag)
          {	// 立体表示
            pos.x = ptcl.pos.x * plug_scale.x;
            pos.y = ptcl.pos.y * plug_scale.y;
            pos.z = ptcl.pos.z * plug_scale.z;
          }
          else
          {	// 平面表示
            pos = ptcl.pos;
          }
          // Rot2Vec uses the same rot_mat as the offset rotation, so quad axes and offset stay
          // aligned.
          rot_mat.GetRotate(out pos, ref pos);	// α付近回転
          Rot2Vec(ref x_vec, ref y_vec, ref rot_mat);	// ビルボード処理
          pos.x += trans.x; pos.y += trans.y; pos.z += trans.z;
          pos.x -= trans.x; pos.y -= trans.y; pos.z -= trans.z;
          float __dst_scale_x = width.x * plug_scale.x;
          float __dst_scale_y = width.y * plug_scale.y;
          x_vec.x = x_vec.x * __dst_scale_x; x_vec.y = x_vec.y * __dst_scale_x; x_vec.z = x_vec.z * __dst_scale_x;
          y_vec.x = y_vec.x * __dst_scale_y; y_vec.y = y_vec.y * __dst_scale_y; y_vec.z = y_vec.z * __dst_scale_y;
          SetVtxPos(v_index, ref pos, ref x_vec, ref y_vec);
          SetVtxColor(colors, v_index, ref cur_color);
          // Ends the block scan when no live slots remain below this one.
          if (--use_count == 0) break;
        }
      }
    }
  }
}
