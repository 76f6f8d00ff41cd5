/*
 * Shows one textured quad at the emitter origin, using the texture cell from (0.25,0) to
 * (0.5,0.25). Every 200 frames, while the plugin is enabled and CanEmit allows it, Exec puts a
 * particle with a zero position into a 16-slot pool. Update_PTCL ages the particle for 150 frames.
 * It draws the particle in the emitter's rotated XY plane, shrinking from 20 to 1 times a 72-unit
 * side and fading in over the first tenth of its life. The UVs never change after Init, so Update
 * pushes only vertex positions to the mesh.
 */
using rhyme;
using UnityEngine;

namespace eel
{

    class EeL_btl_taiman_start_01p7 : rymFXParticle2Base
    {
        /// <summary>
        /// A slot is free while frame equals float.MaxValue, and the frame is negative from spawn
        /// until the first update. pos is set to zero at spawn and never moved.
        /// </summary>
        class Ptcl
        {
            public float   frame = float.MaxValue;
            public Vector3 pos;
            public Vector3 init_pos;
        }

        /// <summary>
        /// Holds 16 slots with four vertices each, starting at idx_top. use_count tracks how many
        /// slots in the block are live.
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

        Block[] m_blocks = new Block[1];

        public EeL_btl_taiman_start_01p7() : base(11)
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 1;
            // The quad samples the texture rectangle from (0.25,0) to (0.5,0.25), which sits right
            // of the (0,0)-(0.25,0.25) range.
            Vector2[] base_uvs = new Vector2[4]{
                new Vector2((float)0.25, 0),
                new Vector2((float)0.5 , 0),
                new Vector2((float)0.25, (float)0.25),
                new Vector2((float)0.5 , (float)0.25)
            };

            InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, base_uvs);
            for (int i = 0; i < 1; ++i) m_blocks[i] = new Block(i * 16 * 4);
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            Exec(elapsed_frame, m_fx.GetCurFrame(), true);
            // Vertex positions are the only mesh data refreshed each frame.
            m_mesh.vertices = m_verts;
        }

        void Exec(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float local_frame = cur_frame - m_plug.start;
            bool  enable      = m_plug.IsEnable(cur_frame);

            if (enable)
            {
                if (CanEmit())
                {
                    m_emit_frame -= elapsed_frame;
                    if (m_emit_frame <= 0f)
                    {
                        var emit_pos = m_plug.transform.position;

                        // Each pass moves the next emission 200 frames later, so one update emits
                        // more than once only when its step exceeds 200 frames.
                        while (m_emit_frame <= 0f)
                        {
                            // next emit process time
                            m_emit_frame += (float)200;

                            {
                                float total = local_frame;

                                float num = total / m_plug.frame_num;
                                // remain is how many frames late the emission is. For example,
                                // m_emit_frame at -10 becomes 190 and remain is 10, so the
                                // particle begins 10 frames old. Anything more than 150 frames
                                // late is skipped, since that particle would already be past its
                                // lifetime.
                                float remain = 200f - m_emit_frame;
                                if (remain <= 150f)
                                {
                                    Ptcl dest_ptcl = null;
                                    {
                                        // Scans up to 16 slots, wrapping over the single block,
                                        // for a free one. Taking a slot increments use_count and
                                        // m_active_num, which are decremented on expiry.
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
                                    // A full pool drops this emission without stopping the
                                    // countdown loop.
                                    if (dest_ptcl == null) continue;

                                    // A negative frame marks a particle not yet updated. Its first
                                    // update turns the frame into that age.
                                    dest_ptcl.frame = -remain; // cur local frame
                                    dest_ptcl.init_pos = emit_pos;
                                    {
                                        dest_ptcl.pos.x = dest_ptcl.pos.y = dest_ptcl.pos.z = 0f;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            {
                // Called regardless of emission, so live particles keep aging until they expire.
                Update_PTCL(elapsed_frame);
            }
        }

        void Update_PTCL(float elapsed_frame)
        {
            Vector3 w_trans, w_scale, w_offset, lr, face;
            Quaternion w_rot;
            rymMatrix3x3   w_mat;
            bool is_enable_trs = GetTRS(out w_trans, out w_rot, out w_scale, out w_mat, out w_offset, out lr, out face);


            // When the step is not positive, ages stay as they are while quads are redrawn.
            bool enable_move = 0f < elapsed_frame;
            Color base_color = m_plug.real_color, tmp_color;

            m_update_color = true;
            tmp_color.r = base_color.r;
            tmp_color.g = base_color.g;
            tmp_color.b = base_color.b;

            bool update_color = (m_plug.update_color || m_update_color);
            Vector3 vec_right = new Vector3(1f, 0f, 0f);
            Vector3 vec_face = new Vector3(0f, 1f, 0f);
            Vector3 vec_size = new Vector3(1f, 1f, 1f);
            Vector2[] wk_uvs = m_uvs;
            Color[] wk_cls = m_colors;

            for (int cb = 0, cb_end = m_blocks.Length; cb < cb_end; ++cb)
            {
                Block wk_cb = m_blocks[cb];
                if (wk_cb == null) break;
                if (wk_cb.use_count > 0)
                {
                    int wk_ccnt = wk_cb.use_count;
                    for (int cptc = (16 - 1); cptc >= 0; --cptc)
                    {
                        Ptcl wk_cptc = wk_cb.ptcls[cptc];
                        if (wk_cptc.frame != float.MaxValue)
                        {
                            // Each slot writes four consecutive vertices starting at idx_top + 4 ×
                            // slot.
                            int wk_idx = wk_cb.idx_top + (cptc << 2);
                            float time, work, local_time;

                            if (enable_move)
                            {
                                // A non-negative frame gains the step. A negative frame is
                                // replaced by its magnitude as the starting age.
                                if (wk_cptc.frame >= 0f) { time = elapsed_frame; wk_cptc.frame += time; }
                                else { local_time = -wk_cptc.frame; time = local_time; wk_cptc.frame = local_time; }
                                // Past 150 frames the vertices are cleared and the slot is
                                // returned, reversing the spawn counts.
                                if (wk_cptc.frame > 150f)
                                {
                                    ClearVtx(wk_idx);
                                    wk_cptc.frame = float.MaxValue;

                                    wk_cb.use_count--;
                                    m_active_num--;

                                    if (--wk_ccnt == 0) break;
                                    continue;
                                }
                                local_time = wk_cptc.frame;
                                // The factor is about 1/150, so work covers 0..1 across the
                                // lifetime.
                                work = local_time * (float)0.006667;
                            }
                            else
                            {
                                local_time = wk_cptc.frame;
                                work = local_time * (float)0.006667;
                            }

                            // lr and face are reset to the local X and Y axes for each particle,
                            // because they are rotated and scaled in place below.
                            lr   = vec_right;
                            face = vec_face;
                            {
                                float sx, sy, a;
                                {
                                    float st = work;

                                    // In the first 10% of life (about 15 frames) the size factor
                                    // drops linearly from 20 to 1, then stays 1. For example, at
                                    // frame 3, work is 0.02, st is 0.2 and the factor is 16.2, a
                                    // side of about 1166.
                                    if (st < (float)1.0 / 10)
                                    {
                                        st *= 10;

                                        sx = 20 + -19     * st;
                                        sy = 20 + -19     * st;
                                        a  = 1  + -1      * st;
                                    }
                                    else
                                    {
                                        st = (st - (float)1.0 / 10) * (float)((float)10 / 9);

                                        sx = 1;
                                        sy = 1;
                                        a  = 0;
                                    }
                                }
                                vec_size.x = 72 * sx;
                                vec_size.y = 72 * sy;
                            }
                            {
                                float salp;
                                {
                                    float stt = work;
                                    // Alpha grows from 0 to full over the same opening tenth, then
                                    // holds. With base alpha 1, frame 3 gives 0.2.
                                    if (stt < (float)1.0 / 10)
                                    {
                                        stt *= 10;

                                        salp = stt;
                                    }
                                    else
                                    {
                                        stt = (stt - (float)1.0 / 10) * (float)((float)10 / 9);

                                        salp = 1;
                                    }
                                }
                                tmp_color.a = base_color.a * salp;
                            }

                            if (is_enable_trs)
                            {
                                w_offset.x = wk_cptc.pos.x * w_scale.x;
                                w_offset.y = wk_cptc.pos.y * w_scale.y;
                                w_offset.z = wk_cptc.pos.z * w_scale.z;
                            }
                            else
                            {
                                w_offset = wk_cptc.pos;
                            }
                            w_mat.GetRotate(out w_offset, ref w_offset);
                            // w_mat turns the axes, so the quad lies in the emitter's rotated XY
                            // plane rather than facing the camera.
                            Rot2Vec(ref lr, ref face, ref w_mat);

                            w_offset.x = w_offset.x + w_trans.x;
                            w_offset.y = w_offset.y + w_trans.y;
                            w_offset.z = w_offset.z + w_trans.z;
                            w_offset.x = w_offset.x - w_trans.x;
                            w_offset.y = w_offset.y - w_trans.y;
                            w_offset.z = w_offset.z - w_trans.z;

                            // Only the x and y of w_scale affect the quad. lr becomes the width
                            // vector and face the height vector for SetVtxPos.
                            float new_vec_x = vec_size.x * w_scale.x;
                            float new_vec_y = vec_size.y * w_scale.y;

                            lr.x = lr.x * new_vec_x;
                            lr.y = lr.y * new_vec_x;
                            lr.z = lr.z * new_vec_x;
                            face.x = face.x * new_vec_y;
                            face.y = face.y * new_vec_y;
                            face.z = face.z * new_vec_y;

                            SetVtxPos(wk_idx, ref w_offset, ref lr, ref face);
                            if (update_color) SetVtxColor(wk_cls, wk_idx, ref tmp_color);
                            else SetVtxAlpha(wk_cls, wk_idx, ref tmp_color);

                            if (--wk_ccnt == 0) break;
                        }
                    }
                }
            }
        }
    }
}
