/*
 * Defines four particle parts, numbered 8 to 11 through their base constructors, that differ only
 * in the texture cell their quads sample in Init. Each Update first runs Emit. Emit counts down a
 * 200-frame timer and places particles into a 16-slot pool held in one Block. It then calls
 * UpdateParticles, which ages every live particle, retires it after 60 frames, and writes its quad
 * and a color that shifts through a fixed ramp while fading. Both methods depend on the
 * float.MaxValue sentinel in Ptcl.frame and on the block and base live counters, so these must
 * stay in step. Init must run before Update, since it fills the Block array that UpdateParticles
 * reads.
 */
using rhyme;
using UnityEngine;
namespace eel {
  /// <summary>
  /// Part 8: base(8) passes the part number, and the UV cell chosen in Init is the only other
  /// difference from parts 9 to 11.
  /// </summary>
  internal class EeL_btl_restart_01p8 : rymFXParticle2Base {
    /// <summary>
    /// One Block of 16 slots is the whole pool; UpdateParticles stops at the first null entry, so
    /// Init must fill this array before any Update.
    /// </summary>
    private Block[] m_blocks = new Block[1];
    public EeL_btl_restart_01p8() : base(8) {}
    public override void Init() {
      this.m_max_ptcl_num = 1;
      // The corners are listed as (u0,v0), (u1,v0), (u0,v1), (u1,v1) and select the cell u 0–0.25,
      // v 0.25–0.5, a quarter of the texture's width and height.
      Vector2[] corners = new Vector2[4];
      corners[0] = new Vector2(0f, 0.25f);
      corners[1] = new Vector2(0.25f, 0.25f);
      corners[2] = new Vector2(0f, 0.5f);
      corners[3] = new Vector2(0.25f, 0.5f);
      Vector2[] uvs = corners;
      this.SetTwoColors(new Color(1f, 1f, 0.502935f, 0f), 1f, 2f);
      // The 16 passed here equals the number of slots in one Block.
      this.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
      for (int index = 0; index < 1; ++index) {
        // idx_top = index * 64 gives each Block its own run of 16 slots times 4 vertices; with a
        // single Block it is 0.
        this.m_blocks[index] = new Block(index * 64);
      }
    }
    public override void Update(Camera camera, float elapsed_frame) {
      // Emit also runs UpdateParticles, so emission, aging and vertex writes all finish before the
      // vertex array is handed back to the mesh.
      this.Emit(elapsed_frame, this.m_fx.GetCurFrame());
      // Assigning the array back is what makes Unity take up the positions written by SetVtxPos
      // and ClearVtx; editing m_verts alone does not change the mesh.
      this.m_mesh.vertices = this.m_verts;
    }
    private void Emit(float elapsed_frame, float cur_frame) {
      // The timer only counts down while the plug is enabled at the effect's current frame and the
      // base allows emission; otherwise it holds its value.
      if (this.m_plug.IsEnable(cur_frame) && this.CanEmit()) {
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0f) {
          Vector3 position = this.m_plug.transform.position;
          // Each pass emits one particle and schedules the next one 200 frames later, so a large
          // elapsed_frame can trigger several passes. Example: timer 5, elapsed 10 gives -5, one
          // particle of age 5, then the timer becomes 195 and the loop ends.
          for (; this.m_emit_frame <= 0f; this.m_emit_frame += 200f) {
            float age = -this.m_emit_frame;
            // An emission already older than the 60-frame lifetime is skipped, since it would be
            // retired on its first update.
            if (age <= 60f) {
              Ptcl found = null;
              int slot = this.m_find_x;
              int block = this.m_find_y;
              // remaining limits the scan to 16 slots, one full pass over the pool.
              int remaining = 16;
              while (remaining > 0) {
                Block m_block = this.m_blocks[block];
                for (; slot < 16; ++slot, --remaining) {
                  // float.MaxValue in frame marks a free slot.
                  if (m_block.ptcls[slot].frame == float.MaxValue) {
                    found = m_block.ptcls[slot];
                    // Both the block and the base counters go up, so the countdown in
                    // UpdateParticles knows how many live slots to visit.
                    ++m_block.use_count;
                    ++this.m_active_num;
                    this.m_find_x = slot + 1;
                    this.m_find_y = block;
                    remaining = 0;
                    break;
                  }
                }
                slot = 0;
                // Wraps straight back to block 0 because there is only one Block.
                if (++block >= 1)
                  block = 0;
              }
              // After the loop slot has been reset to 0 and block wrapped to 0, and these
              // assignments replace the slot + 1 stored at the find, so the next search starts
              // from slot 0 of block 0.
              this.m_find_x = slot;
              this.m_find_y = block;
              // With all 16 slots busy this emission is dropped, but the timer still advances by
              // 200.
              if (found == null)
                continue;
              // A negative frame carries the age the particle already had at emission;
              // UpdateParticles flips it to positive on its first pass instead of adding
              // elapsed_frame, so that time is not counted twice. An age of exactly 0 stores -0,
              // which compares >= 0 and gets elapsed_frame added instead.
              found.frame = -age;
              found.init_pos = position;
              found.pos.x = found.pos.y = found.pos.z = 0.0f;
            }
          }
        }
      }
      // Runs even when emission is disabled, so live particles keep aging and are retired.
      this.UpdateParticles(elapsed_frame);
    }
    private void UpdateParticles(float elapsed_frame) {
      rymMatrix3x3 matrix;
      Vector3 trans;
      Quaternion rot;
      Vector3 scale;
      Vector3 pos;
      Vector3 up;
      Vector3 right;
      // GetTRS reports whether a scale must be applied; the pos, up and right it returns are
      // overwritten further down.
      bool scaled = this.GetTRS(out trans, out rot, out scale, out matrix, out pos, out up, out right);
      // step is 0 when no time passed (elapsed_frame <= 0); particles are then recolored and
      // redrawn without aging or retiring.
      float step = elapsed_frame <= 0.0f ? 0.0f : 1f;
      this.m_update_color = true;
      Color[] colors = this.m_colors;
      // up and right are the X and Y axes at length 90 times the transform scale, rotated by the
      // matrix; every particle in this call shares them.
      Vector3 upAxis = new Vector3(90f, 0.0f, 0.0f) * scale.x;
      Vector3 rightAxis = new Vector3(0.0f, 90f, 0.0f) * scale.y;
      Color real_color = this.m_plug.real_color;
      Color color = new Color();
      matrix.GetRotate(out upAxis, ref upAxis);
      matrix.GetRotate(out rightAxis, ref rightAxis);
      up = upAxis;
      right = rightAxis;
      // With one Block this loop runs once; a null entry means Init has not filled the array.
      foreach (Block m_block in this.m_blocks) {
        if (m_block == null)
          break;
        if (m_block.use_count > 0) {
          // This local copy counts down the live particles still to visit, so the backward scan
          // can stop before index 0 once all have been handled.
          int use_count = m_block.use_count;
          for (int index = 15; index >= 0; --index) {
            Ptcl ptcl = m_block.ptcls[index];
            if (ptcl.frame != float.MaxValue) {
              // Four vertices per slot: slot 3 of the first block gives vtx 12.
              int vtx = m_block.idx_top + (index << 2);
              float rate;
              if (step > 0.0f) {
                if (ptcl.frame >= 0.0f)
                  ptcl.frame += elapsed_frame;
                else
                  ptcl.frame = -ptcl.frame;
                // Lifetime is 60 frames. An expired particle has its quad cleared and its slot
                // returned to the pool by restoring the sentinel, and both counters drop to stay
                // in step with Emit.
                if (ptcl.frame > 60.0f) {
                  this.ClearVtx(vtx);
                  ptcl.frame = float.MaxValue;
                  --m_block.use_count;
                  --this.m_active_num;
                  if (--use_count == 0)
                    break;
                  continue;
                }
                // rate is the normalized age: 0 at birth and 1 at 60 frames, e.g. frame 30 gives
                // 0.5.
                rate = ptcl.frame * (1f / 60f);
              } else {
                // With no time step the stored frame is used as it is, without aging.
                rate = ptcl.frame * (1f / 60f);
              }
              float red;
              float green;
              float blue;
              // Ramp: for the first 10% of life red stays 1 while green rises from 0.252446 to
              // 0.502935 and blue from 0 to 0.502935. After that red falls to 0, green returns to
              // 0.252446 and blue climbs to 1.0 at rate 1, with 1.111111 (about 1/0.9) stretching
              // the remaining 90% to t from 0 to 1.
              if (rate < 0.1f) {
                float t = rate * 10f;
                red = 1f;
                green = 0.252446f + 0.250489f * t;
                blue = 0.502935f * t;
              } else {
                float t = (rate - 0.1f) * 1.111111f;
                red = 1f - t;
                green = 0.502935f + -0.250489f * t;
                blue = 0.502935f + 0.497065f * t;
              }
              // Example at frame 30: rate 0.5 and t ≈ 0.444 give roughly (0.556, 0.392, 0.724),
              // each times the plug's color channel.
              color.r = real_color.r * red;
              color.g = real_color.g * green;
              color.b = real_color.b * blue;
              float alpha;
              // Alpha stays full for the first quarter of life, then falls linearly to 0 at rate 1
              // (1.333333 is about 1/0.75); at rate 0.5 alpha is about 0.667.
              if (rate < 0.25f) {
                alpha = 1f;
              } else {
                float t = (rate - 0.25f) * 1.333333f;
                alpha = 1f - t;
              }
              color.a = real_color.a * alpha;
              pos = ptcl.pos;
              // Scale is applied per axis only when GetTRS reported one, and the offset is then
              // rotated by the transform's matrix.
              if (scaled) {
                pos.x = ptcl.pos.x * scale.x;
                pos.y = ptcl.pos.y * scale.y;
                pos.z = ptcl.pos.z * scale.z;
              }
              matrix.GetRotate(out pos, ref pos);
              pos.x = pos.x + trans.x;
              pos.y = pos.y + trans.y;
              pos.z = pos.z + trans.z;
              pos.x = pos.x - trans.x;
              pos.y = pos.y - trans.y;
              pos.z = pos.z - trans.z;
              // The quad is built from the offset and the shared up and right axes, and its color
              // is written into the colors array taken from m_colors.
              this.SetVtxPos(vtx, ref pos, ref up, ref right);
              SetVtxColor(colors, vtx, ref color);
              // Leaves the block once every live particle in it has been drawn.
              if (--use_count == 0)
                break;
            }
          }
        }
      }
    }
    /// <summary>
    /// frame is float.MaxValue when the slot is free, the negated birth age right after Emit, and
    /// otherwise the age in frames.
    /// </summary>
    private class Ptcl {
      public Vector3 pos;
      public Vector3 init_pos;
      public float frame = float.MaxValue;
    }
    /// <summary>
    /// Groups 16 particle slots with a count of the live ones and the first vertex index of their
    /// quads.
    /// </summary>
    private class Block {
      public int use_count;
      public int idx_top;
      public Ptcl[] ptcls = new Ptcl[16];
      /// <summary>
      /// idx is the vertex offset of this block's first quad, 0 for the only Block created by Init.
      /// </summary>
      public Block(int idx) {
        this.idx_top = idx;
        for (int index = 0; index < 16; ++index)
          this.ptcls[index] = new Ptcl();
      }
    }
  }
  /// <summary>
  /// Part 9: identical to part 8 apart from base(9) and its UV cell.
  /// </summary>
  internal class EeL_btl_restart_01p9 : rymFXParticle2Base {
    private Block[] m_blocks = new Block[1];
    public EeL_btl_restart_01p9() : base(9) {}
    public override void Init() {
      this.m_max_ptcl_num = 1;
      Vector2[] corners = new Vector2[4];
      // Selects the cell u 0.25–0.5, v 0.25–0.5, to the right of part 8's cell.
      corners[0] = new Vector2(0.25f, 0.25f);
      corners[1] = new Vector2(0.5f, 0.25f);
      corners[2] = new Vector2(0.25f, 0.5f);
      corners[3] = new Vector2(0.5f, 0.5f);
      Vector2[] uvs = corners;
      this.SetTwoColors(new Color(1f, 1f, 0.502935f, 0f), 1f, 2f);
      this.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
      for (int index = 0; index < 1; ++index) {
        this.m_blocks[index] = new Block(index * 64);
      }
    }
    public override void Update(Camera camera, float elapsed_frame) {
      this.Emit(elapsed_frame, this.m_fx.GetCurFrame());
      this.m_mesh.vertices = this.m_verts;
    }
    private void Emit(float elapsed_frame, float cur_frame) {
      if (this.m_plug.IsEnable(cur_frame) && this.CanEmit()) {
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0f) {
          Vector3 position = this.m_plug.transform.position;
          // Same 200-frame emission spacing and 60-frame cap on the catch-up age as part 8.
          for (; this.m_emit_frame <= 0f; this.m_emit_frame += 200f) {
            float age = -this.m_emit_frame;
            if (age <= 60f) {
              Ptcl found = null;
              int slot = this.m_find_x;
              int block = this.m_find_y;
              int remaining = 16;
              while (remaining > 0) {
                Block m_block = this.m_blocks[block];
                for (; slot < 16; ++slot, --remaining) {
                  if (m_block.ptcls[slot].frame == float.MaxValue) {
                    found = m_block.ptcls[slot];
                    ++m_block.use_count;
                    ++this.m_active_num;
                    this.m_find_x = slot + 1;
                    this.m_find_y = block;
                    remaining = 0;
                    break;
                  }
                }
                slot = 0;
                if (++block >= 1)
                  block = 0;
              }
              this.m_find_x = slot;
              this.m_find_y = block;
              // A full pool drops this emission while the timer still advances.
              if (found == null)
                continue;
              found.frame = -age;
              found.init_pos = position;
              found.pos.x = found.pos.y = found.pos.z = 0.0f;
            }
          }
        }
      }
      this.UpdateParticles(elapsed_frame);
    }
    private void UpdateParticles(float elapsed_frame) {
      rymMatrix3x3 matrix;
      Vector3 trans;
      Quaternion rot;
      Vector3 scale;
      Vector3 pos;
      Vector3 up;
      Vector3 right;
      bool scaled = this.GetTRS(out trans, out rot, out scale, out matrix, out pos, out up, out right);
      float step = elapsed_frame <= 0.0f ? 0.0f : 1f;
      this.m_update_color = true;
      Color[] colors = this.m_colors;
      Vector3 upAxis = new Vector3(90f, 0.0f, 0.0f) * scale.x;
      Vector3 rightAxis = new Vector3(0.0f, 90f, 0.0f) * scale.y;
      Color real_color = this.m_plug.real_color;
      Color color = new Color();
      matrix.GetRotate(out upAxis, ref upAxis);
      matrix.GetRotate(out rightAxis, ref rightAxis);
      up = upAxis;
      right = rightAxis;
      foreach (Block m_block in this.m_blocks) {
        if (m_block == null)
          break;
        if (m_block.use_count > 0) {
          int use_count = m_block.use_count;
          for (int index = 15; index >= 0; --index) {
            Ptcl ptcl = m_block.ptcls[index];
            if (ptcl.frame != float.MaxValue) {
              int vtx = m_block.idx_top + (index << 2);
              float rate;
              if (step > 0.0f) {
                if (ptcl.frame >= 0.0f)
                  ptcl.frame += elapsed_frame;
                else
                  ptcl.frame = -ptcl.frame;
                // Expiry restores the free-slot sentinel and lowers both counters, as in part 8.
                if (ptcl.frame > 60.0f) {
                  this.ClearVtx(vtx);
                  ptcl.frame = float.MaxValue;
                  --m_block.use_count;
                  --this.m_active_num;
                  if (--use_count == 0)
                    break;
                  continue;
                }
                rate = ptcl.frame * (1f / 60f);
              } else {
                rate = ptcl.frame * (1f / 60f);
              }
              float red;
              float green;
              float blue;
              // Same color ramp and alpha fade as part 8, so parts 8 to 11 look alike apart from
              // their texture cell.
              if (rate < 0.1f) {
                float t = rate * 10f;
                red = 1f;
                green = 0.252446f + 0.250489f * t;
                blue = 0.502935f * t;
              } else {
                float t = (rate - 0.1f) * 1.111111f;
                red = 1f - t;
                green = 0.502935f + -0.250489f * t;
                blue = 0.502935f + 0.497065f * t;
              }
              color.r = real_color.r * red;
              color.g = real_color.g * green;
              color.b = real_color.b * blue;
              float alpha;
              if (rate < 0.25f) {
                alpha = 1f;
              } else {
                float t = (rate - 0.25f) * 1.333333f;
                alpha = 1f - t;
              }
              color.a = real_color.a * alpha;
              pos = ptcl.pos;
              if (scaled) {
                pos.x = ptcl.pos.x * scale.x;
                pos.y = ptcl.pos.y * scale.y;
                pos.z = ptcl.pos.z * scale.z;
              }
              matrix.GetRotate(out pos, ref pos);
              pos.x = pos.x + trans.x;
              pos.y = pos.y + trans.y;
              pos.z = pos.z + trans.z;
              pos.x = pos.x - trans.x;
              pos.y = pos.y - trans.y;
              pos.z = pos.z - trans.z;
              this.SetVtxPos(vtx, ref pos, ref up, ref right);
              SetVtxColor(colors, vtx, ref color);
              if (--use_count == 0)
                break;
            }
          }
        }
      }
    }
    private class Ptcl {
      public Vector3 pos;
      public Vector3 init_pos;
      public float frame = float.MaxValue;
    }
    private class Block {
      public int use_count;
      public int idx_top;
      public Ptcl[] ptcls = new Ptcl[16];
      public Block(int idx) {
        this.idx_top = idx;
        for (int index = 0; index < 16; ++index)
          this.ptcls[index] = new Ptcl();
      }
    }
  }
  /// <summary>
  /// Part 10: identical to part 8 apart from base(10) and its UV cell.
  /// </summary>
  internal class EeL_btl_restart_01p10 : rymFXParticle2Base {
    private Block[] m_blocks = new Block[1];
    public EeL_btl_restart_01p10() : base(10) {}
    public override void Init() {
      this.m_max_ptcl_num = 1;
      Vector2[] corners = new Vector2[4];
      // Selects the cell u 0.25–0.5, v 0.5–0.75.
      corners[0] = new Vector2(0.25f, 0.5f);
      corners[1] = new Vector2(0.5f, 0.5f);
      corners[2] = new Vector2(0.25f, 0.75f);
      corners[3] = new Vector2(0.5f, 0.75f);
      Vector2[] uvs = corners;
      this.SetTwoColors(new Color(1f, 1f, 0.502935f, 0f), 1f, 2f);
      this.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
      for (int index = 0; index < 1; ++index) {
        this.m_blocks[index] = new Block(index * 64);
      }
    }
    public override void Update(Camera camera, float elapsed_frame) {
      this.Emit(elapsed_frame, this.m_fx.GetCurFrame());
      this.m_mesh.vertices = this.m_verts;
    }
    private void Emit(float elapsed_frame, float cur_frame) {
      if (this.m_plug.IsEnable(cur_frame) && this.CanEmit()) {
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0f) {
          Vector3 position = this.m_plug.transform.position;
          // Each pass emits at most one particle and adds 200 frames to the timer.
          for (; this.m_emit_frame <= 0f; this.m_emit_frame += 200f) {
            float age = -this.m_emit_frame;
            if (age <= 60f) {
              Ptcl found = null;
              int slot = this.m_find_x;
              int block = this.m_find_y;
              int remaining = 16;
              while (remaining > 0) {
                Block m_block = this.m_blocks[block];
                for (; slot < 16; ++slot, --remaining) {
                  if (m_block.ptcls[slot].frame == float.MaxValue) {
                    found = m_block.ptcls[slot];
                    ++m_block.use_count;
                    ++this.m_active_num;
                    this.m_find_x = slot + 1;
                    this.m_find_y = block;
                    remaining = 0;
                    break;
                  }
                }
                slot = 0;
                if (++block >= 1)
                  block = 0;
              }
              this.m_find_x = slot;
              this.m_find_y = block;
              if (found == null)
                continue;
              found.frame = -age;
              found.init_pos = position;
              found.pos.x = found.pos.y = found.pos.z = 0.0f;
            }
          }
        }
      }
      this.UpdateParticles(elapsed_frame);
    }
    private void UpdateParticles(float elapsed_frame) {
      rymMatrix3x3 matrix;
      Vector3 trans;
      Quaternion rot;
      Vector3 scale;
      Vector3 pos;
      Vector3 up;
      Vector3 right;
      bool scaled = this.GetTRS(out trans, out rot, out scale, out matrix, out pos, out up, out right);
      float step = elapsed_frame <= 0.0f ? 0.0f : 1f;
      this.m_update_color = true;
      Color[] colors = this.m_colors;
      Vector3 upAxis = new Vector3(90f, 0.0f, 0.0f) * scale.x;
      Vector3 rightAxis = new Vector3(0.0f, 90f, 0.0f) * scale.y;
      Color real_color = this.m_plug.real_color;
      Color color = new Color();
      matrix.GetRotate(out upAxis, ref upAxis);
      matrix.GetRotate(out rightAxis, ref rightAxis);
      up = upAxis;
      right = rightAxis;
      foreach (Block m_block in this.m_blocks) {
        if (m_block == null)
          break;
        if (m_block.use_count > 0) {
          int use_count = m_block.use_count;
          for (int index = 15; index >= 0; --index) {
            Ptcl ptcl = m_block.ptcls[index];
            if (ptcl.frame != float.MaxValue) {
              // Vertex offset is four per slot, starting at the block's idx_top.
              int vtx = m_block.idx_top + (index << 2);
              float rate;
              if (step > 0.0f) {
                if (ptcl.frame >= 0.0f)
                  ptcl.frame += elapsed_frame;
                else
                  ptcl.frame = -ptcl.frame;
                if (ptcl.frame > 60.0f) {
                  this.ClearVtx(vtx);
                  ptcl.frame = float.MaxValue;
                  --m_block.use_count;
                  --this.m_active_num;
                  if (--use_count == 0)
                    break;
                  continue;
                }
                rate = ptcl.frame * (1f / 60f);
              } else {
                rate = ptcl.frame * (1f / 60f);
              }
              float red;
              float green;
              float blue;
              // Color changes over life follow the same two segments as part 8, split at rate 0.1.
              if (rate < 0.1f) {
                float t = rate * 10f;
                red = 1f;
                green = 0.252446f + 0.250489f * t;
                blue = 0.502935f * t;
              } else {
                float t = (rate - 0.1f) * 1.111111f;
                red = 1f - t;
                green = 0.502935f + -0.250489f * t;
                blue = 0.502935f + 0.497065f * t;
              }
              color.r = real_color.r * red;
              color.g = real_color.g * green;
              color.b = real_color.b * blue;
              float alpha;
              if (rate < 0.25f) {
                alpha = 1f;
              } else {
                float t = (rate - 0.25f) * 1.333333f;
                alpha = 1f - t;
              }
              color.a = real_color.a * alpha;
              pos = ptcl.pos;
              if (scaled) {
                pos.x = ptcl.pos.x * scale.x;
                pos.y = ptcl.pos.y * scale.y;
                pos.z = ptcl.pos.z * scale.z;
              }
              matrix.GetRotate(out pos, ref pos);
              pos.x = pos.x + trans.x;
              pos.y = pos.y + trans.y;
              pos.z = pos.z + trans.z;
              pos.x = pos.x - trans.x;
              pos.y = pos.y - trans.y;
              pos.z = pos.z - trans.z;
              this.SetVtxPos(vtx, ref pos, ref up, ref right);
              SetVtxColor(colors, vtx, ref color);
              if (--use_count == 0)
                break;
            }
          }
        }
      }
    }
    private class Ptcl {
      public Vector3 pos;
      public Vector3 init_pos;
      public float frame = float.MaxValue;
    }
    private class Block {
      public int use_count;
      public int idx_top;
      public Ptcl[] ptcls = new Ptcl[16];
      public Block(int idx) {
        this.idx_top = idx;
        for (int index = 0; index < 16; ++index)
          this.ptcls[index] = new Ptcl();
      }
    }
  }
  /// <summary>
  /// Part 11: identical to part 8 apart from base(11) and its UV cell.
  /// </summary>
  internal class EeL_btl_restart_01p11 : rymFXParticle2Base {
    private Block[] m_blocks = new Block[1];
    public EeL_btl_restart_01p11() : base(11) {}
    public override void Init() {
      this.m_max_ptcl_num = 1;
      Vector2[] corners = new Vector2[4];
      // Selects the cell u 0–0.25, v 0.75–1, the bottom row of the quarter grid.
      corners[0] = new Vector2(0f, 0.75f);
      corners[1] = new Vector2(0.25f, 0.75f);
      corners[2] = new Vector2(0f, 1f);
      corners[3] = new Vector2(0.25f, 1f);
      Vector2[] uvs = corners;
      this.SetTwoColors(new Color(1f, 1f, 0.502935f, 0f), 1f, 2f);
      this.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
      for (int index = 0; index < 1; ++index) {
        this.m_blocks[index] = new Block(index * 64);
      }
    }
    public override void Update(Camera camera, float elapsed_frame) {
      this.Emit(elapsed_frame, this.m_fx.GetCurFrame());
      this.m_mesh.vertices = this.m_verts;
    }
    private void Emit(float elapsed_frame, float cur_frame) {
      if (this.m_plug.IsEnable(cur_frame) && this.CanEmit()) {
        this.m_emit_frame -= elapsed_frame;
        if (this.m_emit_frame <= 0f) {
          Vector3 position = this.m_plug.transform.position;
          for (; this.m_emit_frame <= 0f; this.m_emit_frame += 200f) {
            float age = -this.m_emit_frame;
            if (age <= 60f) {
              Ptcl found = null;
              int slot = this.m_find_x;
              int block = this.m_find_y;
              int remaining = 16;
              while (remaining > 0) {
                Block m_block = this.m_blocks[block];
                for (; slot < 16; ++slot, --remaining) {
                  if (m_block.ptcls[slot].frame == float.MaxValue) {
                    found = m_block.ptcls[slot];
                    ++m_block.use_count;
                    ++this.m_active_num;
                    this.m_find_x = slot + 1;
                    this.m_find_y = block;
                    remaining = 0;
                    break;
                  }
                }
                slot = 0;
                if (++block >= 1)
                  block = 0;
              }
              this.m_find_x = slot;
              this.m_find_y = block;
              // A full pool drops this emission while the timer still advances.
              if (found == null)
                continue;
              found.frame = -age;
              found.init_pos = position;
              found.pos.x = found.pos.y = found.pos.z = 0.0f;
            }
          }
        }
      }
      this.UpdateParticles(elapsed_frame);
    }
    private void UpdateParticles(float elapsed_frame) {
      rymMatrix3x3 matrix;
      Vector3 trans;
      Quaternion rot;
      Vector3 scale;
      Vector3 pos;
      Vector3 up;
      Vector3 right;
      bool scaled = this.GetTRS(out trans, out rot, out scale, out matrix, out pos, out up, out right);
      float step = elapsed_frame <= 0.0f ? 0.0f : 1f;
      this.m_update_color = true;
      Color[] colors = this.m_colors;
      Vector3 upAxis = new Vector3(90f, 0.0f, 0.0f) * scale.x;
      Vector3 rightAxis = new Vector3(0.0f, 90f, 0.0f) * scale.y;
      Color real_color = this.m_plug.real_color;
      Color color = new Color();
      matrix.GetRotate(out upAxis, ref upAxis);
      matrix.GetRotate(out rightAxis, ref rightAxis);
      up = upAxis;
      right = rightAxis;
      foreach (Block m_block in this.m_blocks) {
        if (m_block == null)
          break;
        if (m_block.use_count > 0) {
          int use_count = m_block.use_count;
          for (int index = 15; index >= 0; --index) {
            Ptcl ptcl = m_block.ptcls[index];
            if (ptcl.frame != float.MaxValue) {
              int vtx = m_block.idx_top + (index << 2);
              float rate;
              if (step > 0.0f) {
                if (ptcl.frame >= 0.0f)
                  ptcl.frame += elapsed_frame;
                else
                  ptcl.frame = -ptcl.frame;
                // Past 60 frames the quad is cleared and the slot freed for Emit to reuse.
                if (ptcl.frame > 60.0f) {
                  this.ClearVtx(vtx);
                  ptcl.frame = float.MaxValue;
                  --m_block.use_count;
                  --this.m_active_num;
                  if (--use_count == 0)
                    break;
                  continue;
                }
                rate = ptcl.frame * (1f / 60f);
              } else {
                rate = ptcl.frame * (1f / 60f);
              }
              float red;
              float green;
              float blue;
              if (rate < 0.1f) {
                float t = rate * 10f;
                red = 1f;
                green = 0.252446f + 0.250489f * t;
                blue = 0.502935f * t;
              } else {
                float t = (rate - 0.1f) * 1.111111f;
                red = 1f - t;
                green = 0.502935f + -0.250489f * t;
                blue = 0.502935f + 0.497065f * t;
              }
              color.r = real_color.r * red;
              color.g = real_color.g * green;
              color.b = real_color.b * blue;
              float alpha;
              // Alpha holds at 1 until rate 0.25, then fades linearly to 0 at the end of life.
              if (rate < 0.25f) {
                alpha = 1f;
              } else {
                float t = (rate - 0.25f) * 1.333333f;
                alpha = 1f - t;
              }
              color.a = real_color.a * alpha;
              pos = ptcl.pos;
              if (scaled) {
                pos.x = ptcl.pos.x * scale.x;
                pos.y = ptcl.pos.y * scale.y;
                pos.z = ptcl.pos.z * scale.z;
              }
              matrix.GetRotate(out pos, ref pos);
              pos.x = pos.x + trans.x;
              pos.y = pos.y + trans.y;
              pos.z = pos.z + trans.z;
              pos.x = pos.x - trans.x;
              pos.y = pos.y - trans.y;
              pos.z = pos.z - trans.z;
              this.SetVtxPos(vtx, ref pos, ref up, ref right);
              SetVtxColor(colors, vtx, ref color);
              if (--use_count == 0)
                break;
            }
          }
        }
      }
    }
    private class Ptcl {
      public Vector3 pos;
      public Vector3 init_pos;
      public float frame = float.MaxValue;
    }
    private class Block {
      public int use_count;
      public int idx_top;
      public Ptcl[] ptcls = new Ptcl[16];
      public Block(int idx) {
        this.idx_top = idx;
        for (int index = 0; index < 16; ++index)
          this.ptcls[index] = new Ptcl();
      }
    }
  }
}
