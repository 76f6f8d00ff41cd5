/*
 * Runs a particle effect of up to 48 particles held in three fixed blocks of sixteen slots, and
 * each slot owns four consecutive mesh vertices. Update calls easy_update, which spawns batches of
 * eight particles every two frames into free slots found by a search cursor. It does so only while
 * the plug is enabled and CanEmit allows. It then hands over to easy_update2, which ages each live
 * particle, frees expired ones and writes a camera-facing quad stretched along the particle's
 * direction of travel. Only after both steps does Update copy the vertex and UV arrays into the
 * mesh.
 */
using UnityEngine;
namespace eel {
  class EeL_btl_crumble02_km04_a04p5 : rhyme.rymFXParticle2Base {
    /// <summary>
    /// Three blocks of 16 slots match the 16*3 passed to InitMesh, and a slot counts as free while
    /// its frame equals float.MaxValue.
    /// </summary>
    Block[] m_blocks = new Block[3];

    public EeL_btl_crumble02_km04_a04p5() : base(5) {
    }

    public override void Init() {
      m_max_ptcl_num = 40;

      base.InitMesh(16*3, new Color(1,1,1,1)*m_plug.real_color,
                    new Vector2[]{new Vector2(0,0),new Vector2(0,0),
                                  new Vector2(0,0),new Vector2(0,0)} );

      for (int i=0; i < 3; i++) {
        // Each slot uses four vertices, so block i begins at vertex i*64, giving 0, 64 and 128.
        m_blocks[i] = new Block(i*(16*4));
      }
    }

    public override void Update(Camera camera,
                                float elapsed_frame) {
      easy_update(elapsed_frame, m_fx.GetCurFrame(), true);
      
      m_mesh.vertices = m_verts;
      m_mesh.uv       = m_uvs;
    }


    void easy_update(float elapsed_frame, float cur_frame,
                     bool enable_skip) {
      
      //----

      float  loc_frame = cur_frame - m_plug.start;
      bool   is_enable = m_plug.IsEnable(cur_frame);

      if (is_enable && CanEmit()) {
        // m_emit_frame counts down in frames, and once it reaches zero or below one or more
        // emission passes are owed.
        m_emit_frame -=  elapsed_frame;

        if (m_emit_frame <= 0) {
          //----

          Vector3 init_pos = m_plug.transform.position;
          Quaternion rot   = m_plug.transform.rotation;
          rhyme.rymMatrix3x3 mtx3x3 = new rhyme.rymMatrix3x3();
          mtx3x3.FromQuaternion(ref rot);
          Vector3 scale = m_plug.transform.lossyScale;
          // A lossy scale within 0.000001 of (1,1,1) is marked by setting scale.x to
          // float.MaxValue, and that marker later skips multiplying the drift vector by the scale.
          if (Mathf.Abs(1-scale.x) < 0.000001f &&
              Mathf.Abs(1-scale.y) < 0.000001f &&
              Mathf.Abs(1-scale.z) < 0.000001f) {
            scale.x = float.MaxValue;
          }

          // Each pass emits a batch and adds 2, so a large elapsed_frame runs several passes in
          // one call; for example, m_emit_frame at -3 runs passes at -3 and -1 and stops at 1.
          while (m_emit_frame <= 0) {
            //----

            float loop_frame = loc_frame;
            float rate = loop_frame/m_plug.frame_num;

            //----
            
            int  emit_num = 8;
            
            // This is how late the pass is, in frames, and all eight particles of the batch share
            // it.
            float elpsd = -m_emit_frame;
            if (emit_num > 0) {
              //----
              
              for (; emit_num > 0; --emit_num) {
                float life;
                life  = 20 + m_rand.GetFloatSymmetry(10);

                // A particle that would already have died during the backlog is never spawned.
                if (elpsd <= life) {
                  //----

                  Ptcl ptcl = null;

                  // The free-slot search starts at the m_find_x/m_find_y cursor and walks slots,
                  // wrapping from block 2 back to block 0. The counter starts at 48, drops by one
                  // per occupied slot checked, and is forced to zero when a slot is taken, which
                  // ends the loop.
                  int init_x = m_find_x;
                  int init_y = m_find_y;

                  int ptcls_x_yraku = 16*3;

                  while (ptcls_x_yraku > 0) {
                    Block block = m_blocks[init_y];
                    
                    for (int i=init_x; i < 16; i++) {
                      //----

                      if (block.ptcls[i].frame == float.MaxValue) {
                        ptcl            = block.ptcls[i];
                        block.use_count ++;
                        m_active_num    ++;

                        m_find_x      = i+1;
                        m_find_y      = init_y;

                        ptcls_x_yraku = 0;
                        break;
                      }
                      ptcls_x_yraku --;
                    }

                    init_x = 0;
                    init_y ++;
                    if (init_y >= 3) {
                      init_y = 0;
                    }
                  }

                  // The cursor is left at slot 0 of the block after the last one visited, and the
                  // next emission searches from there.
                  m_find_x      = init_x;
                  m_find_y      = init_y;

                  // When no free slot is found, this particle is dropped and the batch carries on.
                  if (ptcl == null) continue;

                  //----

                  ptcl.life     = life;
                  // A negative frame records the spawn backlog, and on the first update
                  // easy_update2 turns it positive instead of adding elapsed_frame.
                  ptcl.frame    = -elpsd;
                  ptcl.init_pos = init_pos;

                  // fv0 is the drift per frame of age, built from (0, 0.05, -0.05) passed through
                  // the rotation matrix made from the emitter's rotation.
                  mtx3x3.GetRotate(out ptcl.fv0,
                                   0
                                   ,
                                   0.05f
                                   ,
                                   -0.05f
                                   );
                  
                  if (scale.x != float.MaxValue) {
                    ptcl.fv0.x *= scale.x;
                    ptcl.fv0.y *= scale.y;
                    ptcl.fv0.z *= scale.z;
                  }
                  
                  // The start offset lies in a thin strip along local x and is flat in z.
                  ptcl.pos.x = m_rand.GetFloatSymmetry(1.75f);
                  ptcl.pos.y = m_rand.GetFloatSymmetry(0.1f);
                  ptcl.pos.z = 0;

                  // The speed points outward along the start offset and is then turned by three
                  // random angles passed to RotateZXY.
                  ptcl.speed      = ptcl.pos;
                  ptcl.speed.Normalize();
                  rhyme.rymUtil.RotateZXY(ref ptcl.speed,
                                          m_rand.GetFloatSymmetry(0.523599f),
                                          m_rand.GetFloatSymmetry(0.523599f),
                                          m_rand.GetFloatSymmetry(0.523599f)
                                          );

                  // Random bits 0x10000 and 0x20000 of unique later decide whether the texture is
                  // mirrored horizontally and vertically.
                  ptcl.unique = m_rand.GetUIntMax();

                  // float.MaxValue in x marks prev_pos and move_dir as not yet known, because
                  // easy_update2 needs two positions before it can orient the quad.
                  ptcl.prev_pos.x = float.MaxValue;
                  ptcl.move_dir.x = float.MaxValue;
                }
              }
            }

            m_emit_frame += 2;
          }
        }
      }

      //----

      easy_update2(elapsed_frame);
    }

    
    /// <summary>
    /// The local copy of use_count counts down as live particles are handled, so a block's scan
    /// stops as soon as all of them have been seen.
    /// </summary>
    void easy_update2(float elapsed_frame) {
      
      //----

      Vector3 pos;
      Quaternion rot;
      Vector3 scale;

      rhyme.rymMatrix3x3 mtx_rot;

      Vector3 cam_pos, cam_right, cam_up;
      // cam_pos is added to and later removed from each position, mtx_rot rotates the local
      // offsets, and trs_enable decides whether those offsets are multiplied by scale.
      bool trs_enable = GetTRS(out cam_pos,
                               out rot, out scale, out mtx_rot,
                               out pos, out cam_right, out cam_up);

      //----

      bool  update_ptcl = (elapsed_frame>0);

      Vector2  uv_lt = new Vector2(0,0);
      Vector2  uv_rb = new Vector2(1,1);

      Vector2 uv0 = new Vector2();
      Vector2 uv1 = new Vector2();

      Color color = m_plug.real_color;
      Color tmp_color = new Color();
      {
        // Red and alpha stay at the plug colour for every particle, while green and blue are set
        // per particle below.
        m_update_color = true;

        tmp_color.r = color.r;
        tmp_color.a = color.a;
      }


      Vector3 v_scale = new Vector3(1,1,1);

      var uvs    = this.m_uvs;
      var colors = this.m_colors;

      foreach (var block in m_blocks) {
        if (block == null) break; //----

        var use_count = block.use_count;
        if (use_count > 0) {
          for (int i=15; i >= 0; i--) {
            var ptcl = block.ptcls[i];
            if (ptcl.frame != float.MaxValue) {
              // This is the first vertex of the slot's quad; for example, block 1 slot 3 gives 64
              // + 12 = 76.
              int b00 = block.idx_top + (i<<2);

              //----

              float t,frame;

              if (update_ptcl) {
                // A non-negative frame ages by elapsed_frame. A negative one, from a late spawn,
                // becomes its backlog, which also serves as this step's movement; for example,
                // -1.5 becomes 1.5.
                if (ptcl.frame >= 0) {
                  frame = elapsed_frame;

                  ptcl.frame += frame;
                }
                else {
                  frame = -ptcl.frame;

                  ptcl.frame = frame;
                }

                // On expiry the vertices are cleared, the slot is marked free and both live
                // counters drop, so emission can reuse the slot.
                if (ptcl.frame > ptcl.life) {
                  ClearVtx(b00);

                  ptcl.frame   = float.MaxValue;
                  block.use_count  --;
                  m_active_num    --;

                  use_count --;
                  if (use_count == 0) break; //----

                  continue;
                }

                // t is the age normalised by life, running from 0 to 1.
                t = ptcl.frame;

                t /= ptcl.life;

                frame *= 0.1f; // 実行Frameレートが違うのでここで調整
                
                ptcl.pos.x += ptcl.speed.x*frame;
                ptcl.pos.y += ptcl.speed.y*frame;
                ptcl.pos.z += ptcl.speed.z*frame;

              }
              else {
                // With no time passing, nothing moves or ages, and t is only recomputed for
                // drawing.
                frame = ptcl.frame;
                t = frame/ptcl.life;
              }
              
              
              //----

              float w0,w1;
              {
                // Width and length shrink fast over the first quarter of life and slowly after it.
                // For example, t=0.125 gives w0=0.54 and w1=0.9, while t=0.625 gives w0=0.05 and
                // w1=0.5.
                float s = t;
                if (s < 0.25f) {
                  s *= 4;
                  w0 = 1 + ((0.08f-1)*s);
                  w1 = 1 + ((0.8f-1)*s);
                }
                else {
                  s = (s-0.25f)*(1/0.75f);
                  w0 = 0.08f + ((0.02f-0.08f)*s);
                  w1 = 0.8f + ((0.2f-0.8f)*s);
                }
              }

              v_scale.x = 0.5f*w0;
              v_scale.y = 0.5f*w1;

              //////{
              float w2,w3;
              {
                float s = t;
                // s = t(2 - t) eases out from 0 to 1, fading green from about 0.50 to 0.25 of the
                // plug colour and blue from about 0.75 to 0; at t=0.5, s is 0.75.
                s = -s*(s-2);
                w2 = 0.502935f + ((0.252446f-0.502935f)*s);
                w3 = 0.753425f + ((0-0.753425f)*s);
              }

              tmp_color.g = color.g*w2;
              tmp_color.b = color.b*w3;
              //////}
              
              //----

              if ((ptcl.unique & 0x10000) == 0) {
                // With the bit clear the UV range runs from 1 to 0, which mirrors the texture on
                // that axis.
                uv0.x = uv_rb.x;
                uv1.x = uv_lt.x;
              } else {
                uv0.x = uv_lt.x;
                uv1.x = uv_rb.x;
              }
              if ((ptcl.unique & 0x20000) == 0) {
                uv0.y = uv_rb.y;
                uv1.y = uv_lt.y;
              } else {
                uv0.y = uv_lt.y;
                uv1.y = uv_rb.y;
              }

              //----

              if (trs_enable) {
                // The local offset is scaled when trs_enable is set, rotated by mtx_rot and then
                // moved by cam_pos.
                pos.x = ptcl.pos.x*scale.x;
                pos.y = ptcl.pos.y*scale.y;
                pos.z = ptcl.pos.z*scale.z;
              }
              else {
                pos = ptcl.pos;
              }
              mtx_rot.GetRotate(out pos/*out new_pos*/, ref pos);
              pos.x += cam_pos.x;
              pos.y += cam_pos.y;
              pos.z += cam_pos.z;

              // Drift grows linearly with the unscaled age f, and the fall term subtracts 0.002 *
              // f(f+1)/2, so at f=10 the particle has dropped 0.11.
              var t01 = ptcl.frame;
              pos.x += t01 * ptcl.fv0.x;
              pos.y += t01 * ptcl.fv0.y;
              pos.z += t01 * ptcl.fv0.z;

              float tmp_w;
              tmp_w = t01 * 0.5f * (t01+1);
              pos.y += tmp_w * (-0.004f/2);

              //----

              if (ptcl.prev_pos.x == float.MaxValue) {
	// On the first drawn frame only the position is stored and no quad is written, but the
	// countdown still counts this particle.
	ptcl.prev_pos = pos - cam_pos;

                --use_count;
                if (use_count == 0) break; //----
              }
              else {
                // This is the direction of travel since the stored position, with both positions
                // taken relative to cam_pos.
                var tmp_dir = new Vector3(pos.x - cam_pos.x - ptcl.prev_pos.x,
						pos.y - cam_pos.y - ptcl.prev_pos.y,
						pos.z - cam_pos.z - ptcl.prev_pos.z
						);
                 float tmp_len2 = tmp_dir.x*tmp_dir.x + tmp_dir.y*tmp_dir.y + tmp_dir.z*tmp_dir.z;
                // Only a move longer than 0.01 (squared 0.0001) updates the direction and
                // prev_pos, so small steps accumulate until they pass the threshold. Below it the
                // last direction is reused, and a particle with none yet is skipped this frame.
                if (tmp_len2 > 0.0001f) {
                  float normalizer = (1 / Mathf.Sqrt(tmp_len2));
                  tmp_dir.x *= normalizer;
                  tmp_dir.y *= normalizer;
                  tmp_dir.z *= normalizer;

                  ptcl.move_dir = tmp_dir;

                  ptcl.prev_pos = pos - cam_pos;
                }
                else if (ptcl.move_dir.x != float.MaxValue) {
                  tmp_dir = ptcl.move_dir;
                }
                else {
                  --use_count;
                  if (use_count==0) break;  //----

                  continue;
                }

                Vector3 right;
                if (tmp_dir.x == 0 && tmp_dir.y == 0 && tmp_dir.z == 0) {
                  right = rhyme.rymFXObject._cam_right;
                }
                else {
                  var to_cam = new Vector3(rhyme.rymFXObject._cam_pos.x - pos.x,
						rhyme.rymFXObject._cam_pos.y - pos.y,
						rhyme.rymFXObject._cam_pos.z - pos.z
						);
                  // right is cross(direction, to_cam), normalised, so it is perpendicular to both
                  // travel and the view toward rhyme.rymFXObject._cam_pos. The quad therefore
                  // stretches along its path while facing that point.
                  right.x = tmp_dir.y*to_cam.z - to_cam.y*tmp_dir.z;
                  right.y = tmp_dir.z*to_cam.x - to_cam.z*tmp_dir.x;
                  right.z = tmp_dir.x*to_cam.y - to_cam.x*tmp_dir.y;
                  right.Normalize();
                }

                // The quad centre is handed to SetVtxPos relative to cam_pos.
                pos.x -= cam_pos.x;
                pos.y -= cam_pos.y;
                pos.z -= cam_pos.z;
                
                // Width goes along right and length along the direction, each multiplied by the
                // GetTRS scale.
                var tmp_w_X = v_scale.x * scale.x;
                var tmp_w_Y = v_scale.y * scale.y;
                right.x = right.x*tmp_w_X;
                right.y = right.y*tmp_w_X;
                right.z = right.z*tmp_w_X;
                
                tmp_dir.x = tmp_dir.x*tmp_w_Y;
                tmp_dir.y = tmp_dir.y*tmp_w_Y;
                tmp_dir.z = tmp_dir.z*tmp_w_Y;

                SetVtxPos(b00, ref pos, ref right, ref tmp_dir);
                rhyme.rymFXParticle2Base.SetVtxUV(uvs,
                            b00,
                            ref uv0,
                            ref uv1);
                rhyme.rymFXParticle2Base.SetVtxColor(colors,
                              b00,
                              ref tmp_color);

                --use_count;
                if (use_count == 0) break; //----
              }
            }
          }
        }
      }
    }

    
    
    /// <summary>
    /// A fixed group of 16 slots, where use_count is the number of live slots and idx_top is the
    /// first vertex index of slot 0.
    /// </summary>
    class Block {
      public int use_count;

      public int idx_top;

      public Ptcl[] ptcls = new Ptcl[16];

      public Block(int idx) {
        idx_top = idx;

        for (int i=0; i < 16; i++) {
          ptcls[i] = new Ptcl();
        }
      }

    }
    
    /// <summary>
    /// Holds one particle's state. A frame of float.MaxValue marks a free slot and a negative frame
    /// a spawn still owing its backlog, while fv0 is the drift per frame of age fixed at spawn.
    /// </summary>
    class Ptcl {
      public Vector3 pos;
      public Vector3 init_pos;

      public float life;
      public float frame = float.MaxValue;

      public Vector3 speed;
      public uint unique;

      public Vector3 prev_pos;
      public Vector3 move_dir;

      public Vector3 fv0;
    }
  }
}
