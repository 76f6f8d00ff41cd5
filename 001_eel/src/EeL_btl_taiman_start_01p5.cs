/*
 * Draws a burst of streaks that fly outward from a center. While the plugin is enabled and CanEmit
 * allows it, Exec puts one particle into a 16-slot pool for each whole frame of countdown owed.
 * Each particle starts on a circle of radius 0.75 in the XY plane and moves outward. Update_PTCL
 * then ages, moves, tints and draws every live particle as a quad stretched along its direction of
 * travel. A slot is free while its frame holds float.MaxValue. A new particle holds a negative
 * frame so that its first update can catch up on the time since it was due. Update runs Exec
 * before it copies m_verts and m_uvs to the mesh, because Update_PTCL writes quad positions and
 * UVs into those arrays.
 */
using rhyme;
using UnityEngine;

namespace eel
{

    class EeL_btl_taiman_start_01p5 : rymFXParticle2Base
    {
        /// <summary>
        /// One pooled particle. frame is float.MaxValue while the slot is free, negative from spawn
        /// until the first update, and the age in frames after that. prev_pos.x and move_dir.x hold
        /// float.MaxValue until a first position and a first direction are recorded.
        /// </summary>
        class Ptcl
        {
            public float   frame = float.MaxValue;
            public Vector3 pos;
            public Vector3 init_pos;
            public Vector3 speed;
            public float   scale_x;
            public float   scale_y;
            public uint    unique;
            public Vector3 prev_pos;
            public Vector3 move_dir;
        }

        /// <summary>
        /// Groups 16 particle slots whose quads start at vertex idx_top, with four vertices per
        /// slot. The update loop uses use_count to skip an empty block and to stop once every live
        /// slot has been visited.
        /// </summary>
        class Block
        {
            public int    use_count;
            public int    idx_top;
            public Ptcl[] ptcls = new Ptcl[16];

            public Block(int idx)
            {
                idx_top = idx;
                for (int i = 0; i < 16; ++i) ptcls[i] = new Ptcl();
            }
        }

        /// <summary>
        /// There is a single block, so the pool has 16 slots and the free-slot search wraps sty
        /// back to 0 after every pass.
        /// </summary>
        Block[] m_blocks = new Block[1];

        public EeL_btl_taiman_start_01p5() : base(9)
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 10;
            // All four base UVs are zero here. Update_PTCL sets each quad's UVs every frame
            // through SetVtxUV.
            Vector2[] base_uvs = new Vector2[4]{new Vector2(), new Vector2(), new Vector2(), new Vector2()};

            InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, base_uvs);
            // idx_top = i * 16 * 4 gives each block its own run of 64 vertices. With one block it
            // is 0.
            for (int i = 0; i < 1; ++i) m_blocks[i] = new Block(i * 16 * 4);
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            Exec(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
            m_mesh.uv       = m_uvs;
        }

        void Exec(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float local_frame = cur_frame - m_plug.start;
            bool  enable      = m_plug.IsEnable(cur_frame);

            if (enable)
            {
                if (CanEmit())
                {
                    // m_emit_frame counts down to the next emission. A large elapsed_frame can
                    // push it several frames below zero, and the loop below then emits once for
                    // each whole frame owed.
                    m_emit_frame -= elapsed_frame;
                    if (m_emit_frame <= 0f)
                    {
                        var emit_pos = m_plug.transform.position;

                        while (m_emit_frame <= 0f)
                        {
                            // next emit process time
                            m_emit_frame++;

                            {
                                float total = local_frame;

                                float num = total / m_plug.frame_num;
                                // remain is how many frames ago this emission was due. For
                                // example, if m_emit_frame is -1.5, the first pass leaves -0.5 and
                                // remain 1.5, and the second pass leaves 0.5 and remain 0.5. Two
                                // particles are born, 1.5 and 0.5 frames old.
                                float remain = 1f - m_emit_frame;
                                // An emission due more than 10 frames ago is skipped, because its
                                // particle would already be past the 10-frame lifetime checked in
                                // Update_PTCL.
                                if (remain <= 10f)
                                {
                                    Ptcl dest_ptcl = null;
                                    {
                                        // Scans up to 16 slots for a free one, starting at the
                                        // remembered m_find_x/m_find_y and wrapping across blocks.
                                        // Taking a slot raises the block's use_count and
                                        // m_active_num, and Update_PTCL lowers both again when the
                                        // particle dies.
                                        int stx = m_find_x;
                                        int sty = m_find_y;
                                        for (int scid = 16; scid > 0; )
                                        {
                                            Block cb = m_blocks[sty];
                                            for (int sptc = stx; sptc < 16; ++sptc, --scid)
                                            {
                                                if (cb.ptcls[sptc].frame == float.MaxValue)
                                                {
                                                    dest_ptcl = cb.ptcls[sptc];
                                                    cb.use_count++;
                                                    m_active_num++;

                                                    m_find_x = sptc + 1;
                                                    m_find_y = sty;
                                                    scid     = 0;
                                                    break;
                                                }
                                            }
                                            stx = 0;
                                            if (++sty >= 1) sty = 0;
                                        }
                                        m_find_x = stx;
                                        m_find_y = sty;
                                    }
                                    // When every slot is busy this emission is dropped. The loop
                                    // still runs until m_emit_frame turns positive, so the
                                    // schedule stays in step.
                                    if (dest_ptcl == null) continue;

                                    // A negative frame marks the particle as new. Its first
                                    // Update_PTCL pass makes the frame positive and advances the
                                    // position by remain frames in one step.
                                    dest_ptcl.frame = -remain; // cur local frame
                                    dest_ptcl.init_pos = emit_pos;
                                    {
                                        // rot is drawn with a bound of 2π, and sin/cos place the
                                        // particle on the radius-0.75 circle. For example, rot 0
                                        // gives (0, 0.75, 0).
                                        float rot = m_rand.GetFloat(6.283185f);

                                        dest_ptcl.pos.x = rymSinCos.Sin(rot) * 0.75f;
                                        dest_ptcl.pos.y = rymSinCos.Cos(rot) * 0.75f;
                                        dest_ptcl.pos.z = 0f;

                                        // speed is the unit outward direction, so the particle
                                        // moves away from the center at one unit per frame.
                                        dest_ptcl.speed = dest_ptcl.pos; dest_ptcl.speed.Normalize();
                                    }
                                    {
                                        // Per-particle base width and length are 10 and 100 plus
                                        // random offsets from GetFloatSymmetry with spreads 2.5
                                        // and 50. Update_PTCL later multiplies them by factors
                                        // that depend on age.
                                        float sx = 10f  + m_rand.GetFloatSymmetry(2.5f);
                                        float sy = 100f + m_rand.GetFloatSymmetry(50f);

                                        dest_ptcl.scale_x = sx;
                                        dest_ptcl.scale_y = sy;
                                    }
                                    // Update_PTCL reads only bit 0x10000 of unique, to mirror the
                                    // texture.
                                    dest_ptcl.unique      = m_rand.GetUIntMax();
                                    dest_ptcl.prev_pos.x  = float.MaxValue;
                                    dest_ptcl.move_dir.x  = float.MaxValue;
                                }
                            }
                        }
                    }
                }
            }

            {
                // Runs even when emission is off, so existing particles keep aging and eventually
                // free their slots.
                Update_PTCL(elapsed_frame);
            }
        }

        void Update_PTCL(float elapsed_frame)
        {
            Vector3 w_trans, w_scale, w_offset, lr, face;
            Quaternion w_rot;
            rymMatrix3x3   w_mat;
            // GetTRS fills the emitter's translation, scale and rotation matrix. is_enable_trs
            // decides whether w_scale is applied to particle positions below.
            bool is_enable_trs = GetTRS(out w_trans, out w_rot, out w_scale, out w_mat, out w_offset, out lr, out face);

            // A zero or negative step freezes ages and positions. The quads are still rebuilt from
            // the stored state.
            bool enable_move = 0f < elapsed_frame;

            Vector2 V_UV_MIN = new Vector2(0, 0);
            Vector2 V_UV_MAX = new Vector2(1, 1);
            Vector2 tmp_top, tmp_bottom;
            Color base_color = m_plug.real_color, tmp_color;

            m_update_color = true;
            // Red stays at the plugin color, while green, blue and alpha are recomputed for each
            // particle.
            tmp_color.r = base_color.r;

            // vec_right is not a direction: its x holds the quad's width and its y the quad's
            // length.
            Vector3 vec_right = new Vector3(1f, 1f, 1f);
            Vector2[] wk_uvs = m_uvs;
            Color[] wk_cls = m_colors;

            for (int cb = 0, cb_end = m_blocks.Length; cb < cb_end; ++cb)
            {
                Block wk_cb = m_blocks[cb];
                if (wk_cb == null) break;
                if (wk_cb.use_count > 0)
                {
                    // wk_ccnt counts the live slots still to visit, so the backwards scan breaks
                    // as soon as the last one is handled.
                    int wk_ccnt = wk_cb.use_count;
                    for (int cptc = (16 - 1); cptc >= 0; --cptc)
                    {
                        Ptcl wk_cptc = wk_cb.ptcls[cptc];
                        if (wk_cptc.frame != float.MaxValue)
                        {
                            // Each slot owns four consecutive vertices, so slot 3 of block 0 uses
                            // vertices 12 to 15.
                            int wk_idx = wk_cb.idx_top + (cptc << 2);
                            float time, work, local_time;

                            if (enable_move)
                            {
                                // A non-negative frame is advanced by the step. A negative frame
                                // belongs to a new particle: its age becomes -frame, and its first
                                // move covers that whole span.
                                if (wk_cptc.frame >= 0f) { time = elapsed_frame; wk_cptc.frame += time; }
                                else { local_time = -wk_cptc.frame; time = local_time; wk_cptc.frame = local_time; }
                                // After 10 frames the quad is cleared and the slot is freed,
                                // undoing the counts taken at spawn.
                                if (wk_cptc.frame > 10f)
                                {
                                    ClearVtx(wk_idx);
                                    wk_cptc.frame = float.MaxValue;

                                    wk_cb.use_count--;
                                    m_active_num--;

                                    if (--wk_ccnt == 0) break;
                                    continue;
                                }
                                local_time = wk_cptc.frame;
                                // work is the fraction of life used, 0 at birth and 1 at frame 10.
                                work = local_time * 0.1f;
                                {
                                    wk_cptc.pos.x = wk_cptc.pos.x + wk_cptc.speed.x * time;
                                    wk_cptc.pos.y = wk_cptc.pos.y + wk_cptc.speed.y * time;
                                    wk_cptc.pos.z = wk_cptc.pos.z + wk_cptc.speed.z * time;
                                }
                            }
                            else
                            {
                                local_time = wk_cptc.frame;
                                work = local_time * 0.1f;
                            }

                            float scale_x, scale_y;
                            {
                                float oee = work;
                                oee *= oee;

                                // Width grows from 0.2 to 1 and length from 1 to 2 with work
                                // squared. At work 0.5 they are 0.4 and 1.25.
                                scale_x = 0.2f + 0.8f * oee;
                                scale_y = 1   + 1   * oee;
                            }

                            vec_right.x = wk_cptc.scale_x * scale_x;
                            vec_right.y = wk_cptc.scale_y * scale_y;

                            {
                                float sgg, sbb;
                                {
                                    float stt = work;

                                    // Green falls linearly from 1 to 0 and blue from about 0.5 to
                                    // 0, so the tint moves toward the red of the base color. At
                                    // work 0.5 the factors are 0.5 and about 0.251.
                                    sgg = 1 + -1            * stt;
                                    sbb = 0.502935f + -0.502935f * stt;
                                }
                                tmp_color.g = base_color.g * sgg;
                                tmp_color.b = base_color.b * sbb;
                            }
                            {
                                float salp;
                                {
                                    float sttt = work;
                                    sttt *= sttt;

                                    // Alpha falls as 1 - work², for example 0.75 at work 0.5 and 0
                                    // at the end of life.
                                    salp = 1 - sttt;
                                }
                                tmp_color.a = base_color.a * salp;
                            }

                            // The bit swaps the U of the two quad edges to mirror the texture. V
                            // runs from 0 at the top edge to 1 at the bottom.
                            if ((wk_cptc.unique & 0x10000) == 0)
                            {
                                tmp_top.x    = V_UV_MAX.x;
                                tmp_bottom.x = V_UV_MIN.x;
                            }
                            else
                            {
                                tmp_top.x    = V_UV_MIN.x;
                                tmp_bottom.x = V_UV_MAX.x;
                            }
                            tmp_top.y    = V_UV_MIN.y;
                            tmp_bottom.y = V_UV_MAX.y;

                            if (is_enable_trs)
                            {
                                // The local position is scaled per axis, then rotated by w_mat and
                                // offset by w_trans.
                                w_offset.x = wk_cptc.pos.x * w_scale.x;
                                w_offset.y = wk_cptc.pos.y * w_scale.y;
                                w_offset.z = wk_cptc.pos.z * w_scale.z;
                            }
                            else
                            {
                                w_offset = wk_cptc.pos;
                            }
                            w_mat.GetRotate(out w_offset, ref w_offset);
                            w_offset.x = w_offset.x + w_trans.x;
                            w_offset.y = w_offset.y + w_trans.y;
                            w_offset.z = w_offset.z + w_trans.z;

                            // On the first visit the position relative to w_trans is recorded and
                            // nothing is drawn, because a direction needs two samples.
                            if (wk_cptc.prev_pos.x == float.MaxValue)
                            {
                                wk_cptc.prev_pos = w_offset - w_trans;
                                if (--wk_ccnt == 0) break;
                            }
                            else
                            {
                                // The direction of travel is measured relative to w_trans, so
                                // moving the emitter does not turn the streaks.
                                face.x = w_offset.x - w_trans.x - wk_cptc.prev_pos.x;
                                face.y = w_offset.y - w_trans.y - wk_cptc.prev_pos.y;
                                face.z = w_offset.z - w_trans.z - wk_cptc.prev_pos.z;
                                float work_len = face.x * face.x + face.y * face.y + face.z * face.z;
                                // Only moves longer than 0.01 units (0.0001 squared) refresh
                                // move_dir and prev_pos, so shorter steps build up against the old
                                // prev_pos. A particle that has never moved that far is not drawn.
                                if (work_len > 0.0001f)
                                {
                                    work_len = 1f / Mathf.Sqrt(work_len);
                                    face.x = face.x * work_len; face.y = face.y * work_len; face.z = face.z * work_len;
                                    wk_cptc.move_dir = face;
                                    wk_cptc.prev_pos = w_offset - w_trans;
                                }
                                else if (wk_cptc.move_dir.x != float.MaxValue)
                                {
                                    face = wk_cptc.move_dir;
                                }
                                else
                                {
                                    if (--wk_ccnt == 0) break;
                                    continue;
                                }

                                if (face.x == 0 && face.y == 0 && face.z == 0)
                                {
                                    lr = rymFXObject._cam_right;
                                }
                                else
                                {
                                    // lr is the cross product of the travel direction and the line
                                    // to the camera. It is therefore perpendicular to both, and
                                    // the quad turns about its travel axis toward the viewer.
                                    float disx = rymFXObject._cam_pos.x - w_offset.x;
                                    float disy = rymFXObject._cam_pos.y - w_offset.y;
                                    float disz = rymFXObject._cam_pos.z - w_offset.z;
                                    lr.x = face.y * disz - disy * face.z;
                                    lr.y = face.z * disx - disz * face.x;
                                    lr.z = face.x * disy - disx * face.y;
                                    lr.Normalize();
                                }

                                // The translation is taken off again, leaving the quad center
                                // relative to w_trans when it is passed to SetVtxPos.
                                w_offset.x = w_offset.x - w_trans.x;
                                w_offset.y = w_offset.y - w_trans.y;
                                w_offset.z = w_offset.z - w_trans.z;

                                // Width and length use only the x and y of w_scale.
                                float new_vec_x = vec_right.x * w_scale.x;
                                float new_vec_y = vec_right.y * w_scale.y;
                                float new_off   = new_vec_y;

                                // The center is pushed forward along the travel direction by
                                // new_vec_y, the same length that face is scaled to below.
                                w_offset.x = w_offset.x + face.x * new_off;
                                w_offset.y = w_offset.y + face.y * new_off;
                                w_offset.z = w_offset.z + face.z * new_off;
                                lr.x = lr.x * new_vec_x;
                                lr.y = lr.y * new_vec_x;
                                lr.z = lr.z * new_vec_x;
                                face.x = face.x * new_vec_y;
                                face.y = face.y * new_vec_y;
                                face.z = face.z * new_vec_y;

                                SetVtxPos(wk_idx, ref w_offset, ref lr, ref face);
                                SetVtxUV(wk_uvs, wk_idx, ref tmp_top, ref tmp_bottom);
                                SetVtxColor(wk_cls, wk_idx, ref tmp_color);

                                if (--wk_ccnt == 0) break;
                            }
                        }
                    }
                }
            }
        }
    }
}
