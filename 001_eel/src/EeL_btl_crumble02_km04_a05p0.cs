/*
 * Runs a sprite particle effect with one block of sixteen slots, and each slot owns four mesh
 * vertices. Update first calls easy_update, which spawns a batch of about eight particles at
 * random intervals while the plug is enabled and CanEmit allows. It then calls easy_update2, which
 * ages particles, frees expired ones and writes their quads, and the mesh vertex and UV arrays are
 * copied afterwards. Particles never change their stored offset after spawning; instead they grow,
 * darken in red and green, and step through four cells of a 2x2 texture sheet.
 */
using UnityEngine;
namespace eel {
  class EeL_btl_crumble02_km04_a05p0 : rhyme.rymFXParticle2Base {
    Block[] m_blocks = new Block[1];

    public EeL_btl_crumble02_km04_a05p0() : base(0) {
    }

    //----
   
    //  0.0      0.5     1.0
    static Vector2[] ms_uvs    = new Vector2[]{
                                 new Vector2(   0, 0.5f), new Vector2(0.5f, 0.5f), 
                                 new Vector2(   0,    0), new Vector2(0.5f,   0)};

    public override void Init() {
      m_max_ptcl_num = 4;

      base.InitMesh(16*1, new Color(1,1,1,1)*m_plug.real_color,
                    new Vector2[]{new Vector2(0,0),new Vector2(0,0),
                                  new Vector2(0,0),new Vector2(0,0)}
                    );

        m_blocks[0] = new Block(0*64);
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

      float loc_frame = cur_frame - m_plug.start;
      bool  is_enable = m_plug.IsEnable(cur_frame);

      if (is_enable && CanEmit()) {
        m_emit_frame -=  elapsed_frame;

        if (m_emit_frame <= 0) {
          //----
          
          Vector3 init_pos = m_plug.transform.position;
  
          while (m_emit_frame <= 0) {
            //----

            float loop_frame = loc_frame;
            
            float rate = loop_frame/m_plug.frame_num;

            //----
            
            float _emit_num = 8 + m_rand.GetFloatSymmetry(4);

            // Adding 0.1 before truncating rounds up values within 0.1 below a whole number, so
            // 7.95 gives 8 while 7.85 gives 7.
            int  emit_num   = (int)(_emit_num+0.1f);
            if (emit_num > 0) {
              //----
              
              for (; emit_num > 0; --emit_num) {
                //----
                
                float elpsd = -m_emit_frame;

                float life;
                {
                  life  = 12 + m_rand.GetFloatSymmetry(8);
                }

                if (elpsd <= life) {
                  //----

                  Ptcl ptcl = null;

                  // With one block, init_y always wraps back to 0, so after any search both
                  // cursors are 0 and the next search scans from slot 0.
                  int init_x = m_find_x;
                  int init_y = m_find_y;

                  int ptcls_x_yraku = 16*1;
                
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
                    if (init_y >= 1) {
                      init_y = 0;
                    }
                  }

                  m_find_x      = init_x;
                  m_find_y      = init_y;

                  // When all 16 slots are busy, the particle is dropped.
                  if (ptcl == null) continue;

                  //----

                  ptcl.life     = life;
                  // A negative frame holds the spawn backlog, and easy_update2 flips it positive
                  // on the first update.
                  ptcl.frame    = -elpsd;

                  ptcl.init_pos = init_pos;

                  ptcl.pos.x = m_rand.GetFloatSymmetry(1.75f);
                  ptcl.pos.y = m_rand.GetFloatSymmetry(0.1f);
                  ptcl.pos.z = 0;

                  // A random angle is passed as the first argument to QuaternionZXY, fixing the
                  // particle's orientation for its whole life.
                  float z = m_rand.GetFloatSymmetry(6.283185f);

                  rhyme.rymUtil.QuaternionZXY(out ptcl.rot, z, 0, 0);
                  
                  float tmp_x, tmp_y;
                  // The base size is about 0.375 per axis, randomised separately for x and y.
                  tmp_x = 0.375f + m_rand.GetFloatSymmetry(0.125f);
                  tmp_y = 0.375f + m_rand.GetFloatSymmetry(0.125f);
                  ptcl.scale_x = tmp_x;
                  ptcl.scale_y = tmp_y;

                  ptcl.unique = m_rand.GetUIntMax();

                  //----

                  {
                    // These are start/end pairs for growth: (w0,w1) and (w2,w3) go from 1 to
                    // 1.2+tmp_d, and (w4,w5) from 1 to 1+tmp_d. Because one tmp_d is shared, x and
                    // y grow by the same amount.
                    float tmp_d = m_rand.GetFloatSymmetry(0.2f);
                    ptcl.w0 = 1;
                    ptcl.w1 = 1.2f+tmp_d;
                    ptcl.w2 = 1;
                    ptcl.w3 = 1.2f+tmp_d;
                    ptcl.w4 = 1;
                    ptcl.w5 = 1+tmp_d;
                  }

                }
              }
            }

            //----
            
            float rr = 30 + m_rand.GetFloatSymmetry(20);
            // The gap to the next batch is 30 plus a random amount, clamped to at least 1, so
            // m_emit_frame always rises and the while loop ends.
            if (rr < 1) rr = 1;
            m_emit_frame += rr;
          }
        }
      }

      //----

      easy_update2(elapsed_frame);
    }

    
    void easy_update2(float elapsed_frame) {
      
      //----

      Vector3 pos;
      Quaternion rot;
      Vector3 scale;

      rhyme.rymMatrix3x3 mtx_rot;

      Vector3 cam_pos, cam_right, cam_up;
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
        m_update_color = true;

        tmp_color.b = color.b;
        tmp_color.a = color.a;
      }

      Quaternion q_rot = new Quaternion();

      Vector3 v_scale = new Vector3(1,1,1);

      //----
      
      var uvs    = this.m_uvs;
      var colors = this.m_colors;

      foreach (var block in m_blocks) {
        if (block == null) break; //----

        // A local countdown of live particles lets the scan leave the block once all of them have
        // been drawn.
        var use_count = block.use_count;
        if (use_count > 0) {
          for (int i=15; i >= 0; i--) {
            var ptcl = block.ptcls[i];
            if (ptcl.frame != float.MaxValue) {
              int b00 = block.idx_top + (i<<2);

              //----

              float t,frame;

              if (update_ptcl) {
                // Non-negative frames age by elapsed_frame, while a negative frame from a late
                // spawn becomes its backlog instead.
                if (ptcl.frame >= 0) {
                  frame = elapsed_frame;

                  ptcl.frame += frame;
                }
                else {
                  frame = -ptcl.frame;

                  ptcl.frame = frame;
                }
                // On expiry the vertices are cleared, the slot is freed and both live counters
                // drop.
                if (ptcl.frame > ptcl.life) {
                  ClearVtx(b00);

                  ptcl.frame      = float.MaxValue;
                  block.use_count --;
                  m_active_num    --;

                  use_count --;
                  if (use_count == 0) break; //----
                  continue;
                }

                t = ptcl.frame;

                t /= ptcl.life;
                
              }
              else {
                frame = ptcl.frame;
                t = frame/ptcl.life;
              }
              
              //----


              q_rot = ptcl.rot;

              //////{
              float w0,w1,w2;
              {
                // Growth follows t squared. At t=0.5 each factor is a quarter of the way to its
                // end value, so with tmp_d at 0 the x factor is 1 + 0.2*0.25 = 1.05.
                float s = t;
                s *= s;
                w0 = ptcl.w0 + (ptcl.w1-ptcl.w0)*s;
                w1 = ptcl.w2 + (ptcl.w3-ptcl.w2)*s;
                w2 = ptcl.w4 + (ptcl.w5-ptcl.w4)*s;
              }

              v_scale.x = ptcl.scale_x*w0;
              v_scale.y = ptcl.scale_y*w1;
              //////}

              {
                float b,g;
                // Red and green fall as 1 - t squared, reaching 0.75 at t=0.5 and 0 at the end of
                // life, while blue and alpha keep the plug colour.
                float s = t;
                s *= s;
                {
                  //----
                  
                  b = 1 - s;
                  
                  //----
                  
                  g = 1 - s;
                }

                tmp_color.r = color.r*b;
                tmp_color.g = color.g*g;
              }

              //----

              if ((ptcl.unique & 0x10000) == 0) {
                // A clear bit mirrors that axis by starting the UV range at 1.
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

              // This picks cell 0 to 3 of ms_uvs from the age, and 3.999 keeps t=1 in cell 3; for
              // example, t=0.6 gives 2.3994, so cell 2.
              uint n = (uint)(3.999f*t);

                if ((ptcl.unique & 0x10000) == 0) {
                  // In the mirrored case uv0.x becomes cell x + 0.5 and uv1.x becomes cell x, so
                  // the half-width cell is covered right to left; cell x 0.5 gives a range from 1
                  // to 0.5.
                  uv0.x += -(1-ms_uvs[n].x) + 0.5f;
                  uv1.x = uv0.x - 0.5f;
                }
                else {
                  // In the unmirrored case the range runs from cell x to cell x + 0.5.
                  uv0.x += ms_uvs[n].x;
                  uv1.x = uv0.x + 0.5f;
                }

                if ((ptcl.unique & 0x20000) == 0) {
                  uv0.y += -(1-ms_uvs[n].y) + 0.5f;
                  uv1.y = uv0.y - 0.5f;
                }
                else {
                  uv0.y += ms_uvs[n].y;
                  uv1.y = uv0.y + 0.5f;
                }

              //----
              
              if (trs_enable) {
                // This is the start offset, scaled when trs_enable is set and then rotated, and
                // only the current transform changes where the particle appears.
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

              //----

              Vector3 right, up;
              // Rot2VecBB fills right and up from the particle's stored rotation, and after
              // scaling these become the quad's axes.
              Rot2VecBB(out right, out up, ref q_rot);

              // cam_pos was added above and is removed here, so SetVtxPos receives the position
              // relative to cam_pos.
              pos.x -= cam_pos.x;
              pos.y -= cam_pos.y;
              pos.z -= cam_pos.z;
              
              var tmp_w_X = v_scale.x * scale.x;
              var tmp_w_Y = v_scale.y * scale.y;
              right.x = right.x*tmp_w_X;
              right.y = right.y*tmp_w_X;
              right.z = right.z*tmp_w_X;
                
              up.x = up.x*tmp_w_Y;
              up.y = up.y*tmp_w_Y;
              up.z = up.z*tmp_w_Y;

              SetVtxPos(b00, ref pos, ref right, ref up);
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
    
    /// <summary>
    /// A group of 16 slots, where use_count is the live count and idx_top is the first vertex
    /// index.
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
    /// Holds one particle's state, where a frame of float.MaxValue marks a free slot. rot and
    /// scale_x/scale_y are fixed at spawn, and w0 to w5 hold the start/end growth values.
    /// </summary>
    class Ptcl {
      public Vector3 pos;
      public Vector3 init_pos;

      public float life;
      public float frame = float.MaxValue;

      public Quaternion rot;

      public float scale_x;
      public float scale_y;

      public uint unique;

      public float w0;
      public float w1;
      public float w2;
      public float w3;
      public float w4;
      public float w5;
    }
  }
}
