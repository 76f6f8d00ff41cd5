/*
 * Draws up to 16 textured quads that spawn on a 12-frame timer, with at most two spawns while
 * m_emit_count stays below two. Each quad slides along +X at 5 units per frame, grows from 90 to
 * 360, changes colour and fades out over a 40-frame life. Update calls E, which counts the timer
 * down and claims free slots by scanning from the shared m_find_x/m_find_y cursor. E always ends
 * with P, which ages every live slot, frees expired ones and writes vertex positions and colours.
 * A slot is free exactly when its frame is rymFXBase3.INF. Update copies m_verts to the mesh only
 * after P has written them.
 */
using UnityEngine;
using rhyme;

namespace eel {
  class EeL_btl_start_01p6 : rymFXParticle2Base {
    const int MAX_PART = 16;   // slots per block
    const int K_BLOCK_NUM = 1; // blocks
    /// <summary>
    /// One quad's state: frame is its age in frames, where INF means free and a negative value
    /// means a fresh spawn still owed that many frames; pos is the offset that P moves and draws.
    /// </summary>
    class Ptcl {
      public float frame = rymFXBase3.INF;
      public Vector3 pos;
      public Vector3 init_pos;
      public Vector3 speed;
    }
    /// <summary>
    /// Holds MAX_PART slots with their live count, which P uses to skip empty blocks and stop
    /// early; idx_top is the block's first vertex.
    /// </summary>
    class Block {
      public int use_count;
      public int idx_top;
      public Ptcl[] ptcls = new Ptcl[MAX_PART];
      public Block( int idx ) {
        idx_top = idx;
        for ( int i = 0; i < MAX_PART; ++i ) {
          ptcls[i] = new Ptcl();
        }
      }
    }
    Block[] m_blocks = new Block[K_BLOCK_NUM];
    public EeL_btl_start_01p6() : base( 6 ) {
    }
    public override void Init() {
      {		// プラグイン由来のパラメータ
        m_max_ptcl_num = 3;
      }
      // Texture corners shared by every quad: u spans 0.5 to 0.75 and v spans 0.25 to 0.5.
      Vector2[] uvs = {
        new Vector2( 0.5f, 0.25f ),
        new Vector2( 0.75f, 0.25f ),
        new Vector2( 0.5f, 0.5f ),
        new Vector2( 0.75f, 0.5f )
      };
      InitMesh( (int)( MAX_PART * K_BLOCK_NUM ), new Color( 1f, 1f, 1f, 1f ) * m_plug.real_color, uvs );
      for ( int i = 0; i < K_BLOCK_NUM; ++i ) {
        // Four vertices per slot, so block i starts at vertex i * 64.
        m_blocks[i] = new Block( i * MAX_PART * 4 ); 
      }
    }
    public override void Update( Camera camera, float elapsed_frame ) {
      E( elapsed_frame, m_fx.GetCurFrame(), true );
      m_mesh.vertices = m_verts;
    }
    void E( float elapsed_frame, float cur_frame, bool enable_skip ) {
      float particle_time = cur_frame - m_plug.start;
      bool is_play = m_plug.IsEnable( cur_frame );
			if ( is_play && CanEmit() ) {
        // Each loop pass pays one 12-frame interval. Example: timer 4 and elapsed 20 give -16,
        // then passes with w = 16 and 4, and the timer ends at 8.
        m_emit_frame -= elapsed_frame;
        if ( m_emit_frame <= 0 ) {
          Vector3 pos = m_plug.transform.position;
          for ( ; m_emit_frame <= 0; m_emit_frame += 12.0f ) {
						float sum_e = particle_time;
						float t = sum_e / m_plug.frame_num;
            float w = -m_emit_frame;
            // A spawn overdue by more than its 40-frame life is skipped, but the timer still
            // advances.
            if ( w > 40.0f ) {
              continue;
            }
            // After two counted spawns, later passes only advance the timer.
            if ( m_emit_count >= 2 ) {
              continue;
            }
            ++m_emit_count;
            Ptcl p = null;
            int find_x = m_find_x;
            int find_y = m_find_y;
            int count = MAX_PART * K_BLOCK_NUM;
            // At most MAX_PART * K_BLOCK_NUM checks are made, wrapping across blocks; count falls
            // only on occupied slots, and a hit zeroes it to end the outer loop.
            while ( count > 0 ) {
              Block b = m_blocks[find_y];
              while ( find_x < MAX_PART ) {
                if ( b.ptcls[find_x].frame == rymFXBase3.INF ) {
                  p = b.ptcls[find_x];
                  ++b.use_count;
                  ++m_active_num;
                  m_find_x = find_x + 1;
                  m_find_y = find_y;
                  count = 0;
                  break;
                }
                ++find_x;
                --count;
              }
              find_x = 0;
              if ( ++find_y >= K_BLOCK_NUM ) {
                find_y = 0;
              }
            }
            // The break is followed by the reset of find_x to 0 and the advance of find_y, and the
            // cursor keeps those values.
            m_find_x = find_x;
            m_find_y = find_y;

            // With every slot live the spawn is dropped, though m_emit_count already rose.
            if ( null == p ) {
              continue;
            }

            // The negative age carries the overdue time into P, whose first pass sets age and
            // movement from it: w = 4 gives age 4 and an X offset of +20.
            p.frame = -w;
            p.init_pos = pos;
            p.pos.x = p.pos.y = p.pos.z = 0;
            p.speed.x = 1;
            p.speed.y = 0;
            p.speed.z = 0;
          }
        }
      }
      P( elapsed_frame );
    }
    void P( float elapsed_frame ) {
      Vector3 trans, scale, center_pos, axis_x, axis_y;
      Quaternion quat;
      rymMatrix3x3 rot_mat;
      // Rotation, scale and translation are fetched once for every particle in this pass.
      bool is_trs = GetTRS( out trans, out quat, out scale, out rot_mat, out center_pos, out axis_x, out axis_y );
      // Without positive elapsed time, quads are redrawn as they are, with no ageing, movement or
      // expiry.
      bool is_update = ( elapsed_frame > 0 );
      var color_orig = m_plug.real_color;
      var color = new Color();
      m_update_color = true;
      var w_scale_base = new Vector3( 1, 0, 0 );
      var h_scale_base = new Vector3( 0, 1, 0 );
      var scale_base = new Vector3( 1, 1, 1 );
      var uvs = m_uvs;
      var cols = m_colors;

      foreach ( Block b in m_blocks ) {
        if ( null == b ) {
          break;
        }
        if ( 0 >= b.use_count ) {
          continue;
        }
        int count = b.use_count;
        // Slots are walked last to first; count drops for each live slot, drawn or freed, so the
        // loop stops after the last live one.
        for ( int j = MAX_PART - 1; j >= 0; --j ) {
          Ptcl p = b.ptcls[j];
          if ( p.frame == rymFXBase3.INF ) {
            continue;
          }
          // Slot j starts at vertex idx_top + 4 * j.
          int idx = b.idx_top + ( j << 2 );
          float t;
					float elapsed;
          if ( is_update ) {
						// A negative age marks a fresh spawn; its first step uses the overdue time
						// instead of elapsed_frame.
						if ( p.frame >= 0 ) {
              elapsed = elapsed_frame;
							p.frame += elapsed;
						} else {
							elapsed = -p.frame;
							p.frame = elapsed;
						}
            // Past 40 frames the vertices are cleared and the slot is freed, undoing the counters
            // raised at spawn.
            if ( p.frame > 40 ) {
              ClearVtx( idx );
              p.frame = rymFXBase3.INF;
              --b.use_count;
              --m_active_num;
              if ( 0 == --count ) {
                break;
              }
              continue;
            }
						float f = p.frame;
						// t = frame / 40, so 0 at birth and 1 at expiry.
						t = f * 0.025f;
						// Movement is 5 units per frame along the unit speed.
						float addition = 5 * elapsed;
						p.pos.x += p.speed.x * addition;
						p.pos.y += p.speed.y * addition;
						p.pos.z += p.speed.z * addition;
          } else {
            float f = p.frame;
            t = f * 0.025f;
          }

          var pos = center_pos;
          var w_axis = w_scale_base;
          var h_axis = h_scale_base;
          {
						float w_scale;		// 横の拡大
						float h_scale;		// 縦の拡大
						// Size grows linearly with t: 90 at birth, 180 at t = 1/3, 360 at expiry.
						w_scale = 1 + 3 * t;
						h_scale = 1 + 3 * t;
						scale_base.x = 90 * w_scale;
						scale_base.y = 90 * h_scale;
          }
          {
						float k = t;
						float ease_r, ease_g, ease_b;
						// The first tenth of life, k = t * 10, takes green to 0.252446 and blue to
						// 0.127202. The rest, k = (t - 0.1) / 0.9, takes red to 0, green to
						// 0.127202 and blue back to 1. The two segments meet at t = 0.1.
						if ( k < 0.1f ) {
							k *= 10;
							ease_r = 1;	// 赤
							ease_g = 1 - 0.747554f * k;	// 緑
							ease_b = 1 - 0.872798f * k;	// 青
						} else {
							k = ( k - 0.1f ) * 1.111111f;
							ease_r = 1 - k;	// 赤
							ease_g = 0.252446f - 0.125244f * k;	// 緑
							ease_b = 0.127202f + 0.872798f * k;	// 青
						}

						color.r = color_orig.r * ease_r;
						color.g = color_orig.g * ease_g;
						color.b = color_orig.b * ease_b;
						// Alpha falls linearly to zero at expiry; at t = 0.25 it keeps three
						// quarters of the plugin alpha.
						float alpha = 1 - t;
						color.a = color_orig.a * alpha;
          }
          // Both branches replace pos, so center_pos is never kept.
          if ( is_trs ) {
            pos.x = p.pos.x * scale.x;
            pos.y = p.pos.y * scale.y;
            pos.z = p.pos.z * scale.z;
          } else {
            pos = p.pos;
          }
          // The offset and both axes share the same rotation, so the quad turns with the effect.
          rot_mat.GetRotate( out pos, ref pos );
          Rot2Vec( ref w_axis, ref h_axis, ref rot_mat );
          pos.x += trans.x;
          pos.y += trans.y;
          pos.z += trans.z;
          pos.x -= trans.x;
          pos.y -= trans.y;
          pos.z -= trans.z;
          // Axis lengths multiply the particle size by the effect scale regardless of is_trs.
          float w_val = scale_base.x * scale.x;
          float h_val = scale_base.y * scale.y;
          w_axis.x *= w_val;
          w_axis.y *= w_val;
          w_axis.z *= w_val;
          h_axis.x *= h_val;
          h_axis.y *= h_val;
          h_axis.z *= h_val;

          SetVtxPos( idx, ref pos, ref w_axis, ref h_axis );
          SetVtxColor( cols, idx, ref color );
          if ( 0 == --count ) {
            break;
          }
        }
      }
    }
  }
}
