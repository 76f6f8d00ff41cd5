/*
 * Draws a single 90-unit textured quad that spawns every 200 frames, lives 60 frames, shifts
 * colour, holds full alpha for a quarter of its life and then fades. Update calls E, which counts
 * the timer down and claims a free slot from the shared m_find_x/m_find_y cursor. E always ends
 * with P, which ages live slots, frees expired ones and writes vertices and colours. The quad's
 * axes are identical for every slot, so P rotates and scales them once per call. A slot is free
 * exactly when its frame is rymFXBase3.INF.
 */
using UnityEngine;
using rhyme;

namespace eel {
  class EeL_btl_start_01p8 : rymFXParticle2Base {
    const int MAX_PART = 16;   // slots per block
    const int K_BLOCK_NUM = 1; // blocks
    /// <summary>
    /// One quad's state: frame is its age, with INF meaning free and a negative value meaning a
    /// fresh spawn owed that many frames; pos stays at the zero offset set at spawn.
    /// </summary>
    class Ptcl {
      public float frame = rymFXBase3.INF;
      public Vector3 pos;
      public Vector3 init_pos;
    }
    /// <summary>
    /// Holds MAX_PART slots; use_count lets P skip the block when nothing is live and stop after
    /// the last live slot.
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
    public EeL_btl_start_01p8() : base( 8 ) {
    }
    public override void Init() {
      {		// プラグイン由来のパラメータ
        m_max_ptcl_num = 1;
      }
      // Texture corners: u spans 0 to 0.25 and v spans 0.25 to 0.5.
      Vector2[] uvs = {
        new Vector2( 0, 0.25f ),
        new Vector2( 0.25f, 0.25f ),
        new Vector2( 0, 0.5f ),
        new Vector2( 0.25f, 0.5f )
      };
      SetTwoColors( new Color( 1f, 1f, 0.502935f, 0f ), 1f,2f );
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
        // Passes are 200 frames apart, so only one of them can have w between 0 and 60, and each
        // call spawns at most one quad. Example: timer 5 and elapsed 30 give w = 25, and the timer
        // ends at 175.
        m_emit_frame -= elapsed_frame;
        if ( m_emit_frame <= 0 ) {
          Vector3 pos = m_plug.transform.position;
          for ( ; m_emit_frame <= 0; m_emit_frame += 200.0f ) {
						float sum_e = particle_time;
						float t = sum_e / m_plug.frame_num;
            float w = -m_emit_frame;
            // A spawn overdue by more than the 60-frame life is skipped, with the timer still
            // advancing.
            if ( w > 60.0f ) {
              continue;
            }
            Ptcl p = null;
            int find_x = m_find_x;
            int find_y = m_find_y;
            int count = MAX_PART * K_BLOCK_NUM;
            // At most MAX_PART * K_BLOCK_NUM checks are made with wrap-around; count falls only on
            // occupied slots, and a hit zeroes it to end the outer loop.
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
            m_find_x = find_x;
            m_find_y = find_y;

            // With no free slot the spawn is dropped.
            if ( null == p ) {
              continue;
            }

            // P's first pass turns the negative age into the overdue age, so w = 25 gives age 25.
            p.frame = -w;
            p.init_pos = pos;
            p.pos.x = p.pos.y = p.pos.z = 0;
          }
        }
      }
      P( elapsed_frame );
    }
    void P( float elapsed_frame ) {
      Vector3 trans, scale, center_pos, axis_x, axis_y;
      Quaternion quat;
      rymMatrix3x3 rot_mat;
      bool is_trs = GetTRS( out trans, out quat, out scale, out rot_mat, out center_pos, out axis_x, out axis_y );
      bool is_update = ( elapsed_frame > 0 );
      var color_orig = m_plug.real_color;
      var color = new Color();
      m_update_color = true;
      // Axes are the same for every quad, so they are scaled and rotated once here instead of per
      // slot.
      var w_scale_base = new Vector3( 90, 0, 0 );
      var h_scale_base = new Vector3( 0, 90, 0 );
      w_scale_base *= scale.x;
      h_scale_base *= scale.y;
      rot_mat.GetRotate( out w_scale_base, ref w_scale_base );
      rot_mat.GetRotate( out h_scale_base, ref h_scale_base );
      var w_axis = w_scale_base;
      var h_axis = h_scale_base;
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
          int idx = b.idx_top + ( j << 2 );
          float t;
          float elapsed;
          if ( is_update ) {
						if ( p.frame >= 0 ) {
              elapsed = elapsed_frame;
							p.frame += elapsed;
						} else {
							elapsed = -p.frame;
							p.frame = elapsed;
						}
            // Past 60 frames the vertices are cleared and the slot is freed, undoing the spawn's
            // counters.
            if ( p.frame > 60 ) {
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
						// t is about frame / 60, from 0 at birth to 1 at expiry.
						t = f * 0.016667f;
          } else {
            float f = p.frame;
            t = f * 0.016667f;
          }

          var pos = center_pos;
          {
						float k = t;
						float ease_r, ease_g, ease_b;
						// The first tenth of life, k = t * 10, takes green from 0.252446 to
						// 0.502935 and blue from 0 to 0.502935 with red at 1. The rest, k = (t -
						// 0.1) / 0.9, takes red to 0, green back to 0.252446 and blue to 1.
						if ( k < 0.1f ) {
							k *= 10;
							ease_r = 1;	// 赤
							ease_g = 0.252446f + 0.250489f * k;	// 緑
							ease_b = 0.502935f * k;	// 青
						} else {
							k = ( k - 0.1f ) * 1.111111f;
							ease_r = 1 - k;	// 赤
							ease_g = 0.502935f - 0.250489f * k;	// 緑
							ease_b = 0.502935f + 0.497065f * k;	// 青
						}

						color.r = color_orig.r * ease_r;
						color.g = color_orig.g * ease_g;
						color.b = color_orig.b * ease_b;
						float alpha;
						k = t;
						// Alpha stays at 1 until t = 0.25, then falls linearly to 0 at t = 1; at t
						// = 0.625, k = 0.5 and alpha is 0.5.
						if ( k < 0.25f ) {
							k *= 4;
							alpha = 1;
						} else {
							k = ( k - 0.25f ) * 1.333333f;
							alpha = 1 - k;
						}
						color.a = color_orig.a * alpha;
          }
          // pos is never moved in this class, so the offset drawn is always the zero set at spawn,
          // scaled and rotated.
          if ( is_trs ) {
            pos.x = p.pos.x * scale.x;
            pos.y = p.pos.y * scale.y;
            pos.z = p.pos.z * scale.z;
          } else {
            pos = p.pos;
          }
          rot_mat.GetRotate( out pos, ref pos );
          pos.x += trans.x;
          pos.y += trans.y;
          pos.z += trans.z;
          pos.x -= trans.x;
          pos.y -= trans.y;
          pos.z -= trans.z;

          // Writes the four vertices from idx with the precomputed axes and this quad's colour.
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
