/*
 * Runs a pooled particle effect of 16 quads in one Block. Update calls E, which spawns particles
 * on a one-per-frame schedule held in m_emit_frame, then P, which ages every live particle and
 * writes its quad into the shared vertex, UV and colour arrays before Update assigns them to
 * m_mesh. Each particle starts on a 40-unit ring, moves outward at a speed easing to zero, drifts
 * along fv0 (a small vector taken from the emitter's rotation), grows and changes colour. A slot
 * is free while its frame is float.MaxValue: E claims slots and P releases them, and both keep
 * use_count and m_active_num in step.
 */
using rhyme;
using UnityEngine;

//////////////////////////
namespace eel {
    /** デブリbase */
    internal class EeL_btl_bakuso_start_01p15 : rymFXParticle2Base {
        /** ブロック */
        private Block[] m_blocks = new Block[1];

        /** コンストラクタ */
        public EeL_btl_bakuso_start_01p15() : base(24 /*P15*/) {}

        /** 初期化 */
        public override void Init() {
            m_max_ptcl_num = 10;
            var uvs = new Vector2[] {new Vector2(), new Vector2(), new Vector2(), new Vector2()};
            // The mesh is sized for 16 particles, one per slot of the single Block, and tinted by
            // real_color.
            InitMesh(16 * 1, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);
            for(int i = 0; i < 1; ++i) {
                // idx_top is the first vertex of the block's quads. Each slot owns 4 vertices, so
                // block i starts at i*64 (16 slots × 4), which is 0 for the only block.
                m_blocks[i] = new Block(i*64);
            }
        } //func

        /** 更新 */
        public override void Update(Camera camera, float elapsed_frame) {
            // E both spawns and updates, and only then are the filled arrays pushed to m_mesh, so
            // quads written this call show in the same frame.
            this.E(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        } //func

        /** エミット&更新 */
        private void E(float elapsed_frame, float cur_frame, bool enable_skip) {
            float play_frame = cur_frame - m_plug.start;
            bool is_enable = m_plug.IsEnable(cur_frame);

            //エミット
            if(is_enable && this.CanEmit()) {
                // m_emit_frame counts down to the next spawn. Once it reaches zero or below, the
                // loop below spawns until it is positive again.
                m_emit_frame -= elapsed_frame;
                if(m_emit_frame <= 0.0f) {
                    Vector3 pos = m_plug.transform.position;
                    Quaternion rot = m_plug.transform.rotation;
                    var m = new rymMatrix3x3();
                    m.FromQuaternion(ref rot);
                    Vector3 scale = m_plug.transform.lossyScale;
                    // A lossyScale of 1 on every axis (within 1e-6) is flagged by setting scale.x
                    // to float.MaxValue, which makes the fv0 scaling further down be skipped.
                    if(Mathf.Abs(1.0f - scale.x) < 0.000001f &&
                       Mathf.Abs(1.0f - scale.y) < 0.000001f &&
                       Mathf.Abs(1.0f - scale.z) < 0.000001f) {
                        scale.x = float.MaxValue;
                    }

                    // One particle is spawned per frame of time owed. Example: m_emit_frame at 0.3
                    // with elapsed_frame 2 becomes -1.7, so spawns happen at lateness 1.7 and 0.7,
                    // and the loop stops at 0.3.
                    for(; m_emit_frame <= 0.0f; m_emit_frame += 1.0f) {
                        float f0 = play_frame;
                        float t = f0 / m_plug.frame_num;

                        // frame is how many frames late this spawn is. A particle later than its
                        // own random life would already be dead, so it is skipped.
                        float frame = -m_emit_frame;
                        float life = 30 + m_rand.GetFloatSymmetry(20.0f);
                        if(frame > life) {
                            continue;
                        }

                        //ptcl use
                        Ptcl ptcl = null;
                        {
                            // Scans up to 16 slots, starting from the m_find_x/m_find_y cursor,
                            // for one whose frame is float.MaxValue, and claims it by counting it
                            // in use_count and m_active_num. If no slot is free, ptcl stays null
                            // and this spawn is dropped.
                            int x = m_find_x;
                            int y = m_find_y;
                            int max = 16 * 1;
                            while(max > 0) {
                                Block block = m_blocks[y];
                                for(; x < 16; ++x, --max) {
                                    if(block.ptcls[x].frame == float.MaxValue) {
                                        ptcl = block.ptcls[x];
                                        ++block.use_count;
                                        ++m_active_num;
                                        m_find_x = x + 1;
                                        m_find_y = y;
                                        max = 0;
                                        break;
                                    }
                                }
                                x = 0;
                                if(++y >= 1) { y = 0; }
                            }
                            m_find_x = x;
                            m_find_y = y;
                        }
                        if(ptcl == null) { continue; }

                        //ptcl init
                        ptcl.life = life;
                        // frame is stored negated so that it holds the lateness. P's first pass
                        // turns it positive and ages the particle by that amount instead of by
                        // elapsed_frame.
                        ptcl.frame = -frame;
                        ptcl.init_pos = pos;
                        // fv0 is the per-frame acceleration along the rotated Y axis. It is scaled
                        // by lossyScale unless the unit-scale flag is set, and P applies it as
                        // frame*(frame+1)/2.
                        m.GetRotate(out ptcl.fv0, 0.0f, 0.001f, 0.0f);
                        if(scale.x != float.MaxValue) {
                            ptcl.fv0.x *= scale.x;
                            ptcl.fv0.y *= scale.y;
                            ptcl.fv0.z *= scale.z;
                        }
                        // The start offset lies on a radius-40 circle in the XY plane at a random
                        // angle. speed is that offset normalized, so each particle moves straight
                        // out from the centre.
                        float angle = m_rand.GetFloat(3.14159265f * 2.0f);
                        ptcl.pos.x = rymSinCos.Sin(angle) * 40.0f;
                        ptcl.pos.y = rymSinCos.Cos(angle) * 40.0f;
                        ptcl.pos.z = 0.0f;
                        float v_angle = m_rand.GetFloatSymmetry(3.14159265f * 2.0f);
                        rymUtil.QuaternionZXY(out ptcl.rot, v_angle, 0.0f, 0.0f);
                        ptcl.speed = ptcl.pos;
                        ptcl.speed.Normalize();
                        // One random offset is shared by width and height, so each quad stays
                        // square at 75 plus that offset.
                        float scale_rand = m_rand.GetFloatSymmetry(10.0f);
                        float scale_x = 75 + scale_rand;
                        float scale_y = 75 + scale_rand;
                        ptcl.scale_x = scale_x;
                        ptcl.scale_y = scale_y;
                        // Bits 0x10000 and 0x20000 of unique later decide whether the texture is
                        // mirrored in U and in V.
                        ptcl.unique = m_rand.GetUIntMax();
                        // w0 is the starting pace and w1 the final one. P blends them by t
                        // squared, so the pace falls to 0 at the end of life.
                        ptcl.w0 = 4 + m_rand.GetFloatSymmetry(2.0f);
                        ptcl.w1 = 0.0f;
                    } //for
                } //if
            } //if

            // P runs even when spawning is off, so live particles still finish their lives.
            this.P(elapsed_frame);
        } //func

        /** Pts */
        private void P(float elapsed_frame) {
            //更新に必要な行列を作成
            Vector3 cam_pos;
            Quaternion cam_rot;
            Vector3 cam_scale;
            rymMatrix3x3 cam_m;
            Vector3 pos_cs;
            Vector3 aa;
            Vector3 ba;
            // GetTRS fills the cam_* values used to place each quad. is_trs decides whether
            // cam_scale also scales particle offsets.
            bool is_trs = GetTRS(out cam_pos, out cam_rot, out cam_scale, out cam_m, out pos_cs, out aa, out ba);
            // When elapsed_frame is zero or less, particles are neither aged nor moved; they are
            // only rewritten from their stored state.
            bool do_update = (elapsed_frame > 0.0f);

            Vector2 uv0 = new Vector2(0, 0);
            Vector2 uv1 = new Vector2(1, 1);
            Vector2 uva;
            Vector2 uvb;
            Color real_color = m_plug.real_color;
            Color color = new Color();
            m_update_color = true;
            Quaternion work_q = new Quaternion();
            Vector3 work_v3 = new Vector3(1.0f, 1.0f, 1.0f);

            Vector2[] uvs = this.m_uvs;
            Color[] colors = this.m_colors;

            //ブロック更新（逆回しで）
            foreach(Block block in m_blocks) {
                if(block == null) {
                    break;
                }
                if(block.use_count <= 0) {
                    continue;
                }
                int n = block.use_count;
                // Slots are visited from 15 down to 0. n counts the live particles still to
                // handle, so the scan stops once all use_count of them are done.
                for(int j = 16 - 1; j >= 0; --j) {
                    Ptcl ptcl = block.ptcls[j];
                    if(ptcl.frame == float.MaxValue) {
                        continue;
                    }
                    // k is the first of this slot's four vertices in the shared arrays.
                    int k = block.idx_top + (j << 2);

                    //ptcl update
                    float t;
                    float frame;
                    if(do_update) {
                        // A negative frame marks a fresh spawn. Its lateness becomes both its age
                        // and this step's frame count.
                        if(ptcl.frame >= 0.0f) {
                            frame = elapsed_frame;
                            ptcl.frame += frame;
                        } else {
                            frame = -ptcl.frame;
                            ptcl.frame = frame;
                        }
                        // An expired particle clears its quad and frees its slot by putting frame
                        // back to float.MaxValue.
                        if(ptcl.frame > ptcl.life) {
                            ClearVtx(k);
                            ptcl.frame = float.MaxValue;
                            --block.use_count;
                            --m_active_num;
                            if(--n == 0) { break; }
                            continue;
                        }
                        t = ptcl.frame / ptcl.life;

                        // The pace eases from w0 to w1 by t squared and turns this step's frames
                        // into distance. Example: w0 4 at t 0.5 gives a pace of 3, so a one-frame
                        // step moves 3 units along speed.
                        float ss = t;
                        ss *= ss;
                        float speed = ptcl.w0 + (ptcl.w1 - ptcl.w0) * ss;
                        frame *= speed;
                        ptcl.pos.x += ptcl.speed.x * frame;
                        ptcl.pos.y += ptcl.speed.y * frame;
                        ptcl.pos.z += ptcl.speed.z * frame;
                    } else {
                        frame = ptcl.frame;
                        t = frame / ptcl.life;
                    }

                    work_q = ptcl.rot;

                    float x_rate;
                    float y_rate;
                    {
                        // r = t(2 - t) eases out from 0 to 1, so size grows from 1x to 1.5x. At t
                        // 0.5, r is 0.75 and a quad of 75 becomes 103.125.
                        float r = t;
                        r = -r * (r - 2.0f);
                        x_rate = 1.0f + 0.5f * r;
                        y_rate = 1.0f + 0.5f * r;
                    }
                    work_v3.x = ptcl.scale_x * x_rate;
                    work_v3.y = ptcl.scale_y * y_rate;

                    //カラー
                    {
                        float rr;
                        float rg;
                        float rb;
                        // RGB is piecewise linear over three spans of t (0–0.2, 0.2–0.4, 0.4–1),
                        // each remapped to 0–1, and the spans meet. Green at t 0.2 is 0.753425 -
                        // 0.375734 = 0.377691, which is where the next span starts; all channels
                        // reach 0 at t 1.
                        float r = t;
                        if(r < 1.0f / 5.0f) {
                            r *= 5.0f;
                            rr = 1.0f;
                            rg = 0.753425f - 0.375734f * r;
                            rb = 0.502935f - 0.250489f * r;
                        } else if(r < 2.0f / 5.0f) {
                            r = (r - 1.0f / 5.0f) * 5.0f;
                            rr = 1.0f - 0.747554f * r;
                            rg = 0.377691f - 0.125245f * r;
                            rb = 0.252446f;
                        } else {
                            r = (r - 2.0f / 5.0f) * (5.0f / 3.0f);
                            rr = 0.252446f - 0.252446f * r;
                            rg = 0.252446f - 0.252446f * r;
                            rb = 0.252446f - 0.252446f * r;
                        }
                        color.r = real_color.r * rr;
                        color.g = real_color.g * rg;
                        color.b = real_color.b * rb;
                        float a;
                        // Alpha holds at 1 until t 0.25, then falls linearly to 0 at t 1. For
                        // example, t 0.625 gives ta 0.5 and alpha 0.5.
                        float ta = t;
                        if(ta < 1.0f / 10.0f) {
                            ta *= 10.0f;
                            a = 1.0f;
                        }else if(ta < 1.0f / 4.0f) {
                            ta = (ta - 1.0f / 10.0f) * (20.0f / 3.0f);
                            a = 1.0f;
                        } else {
                            ta = (ta - 1.0f / 4.0f) * (4.0f / 3.0f);
                            a = 1.0f - ta;
                        }
                        color.a = real_color.a * a;
                    }

                    //uv
                    {
                        // Bit 0x10000 flips U and bit 0x20000 flips V, which gives each particle
                        // one of four mirrorings.
                        if((ptcl.unique & 0x10000) == 0) {
                            uva.x = uv1.x; uvb.x = uv0.x;
                        } else { uva.x = uv0.x; uvb.x = uv1.x; }
                        if((ptcl.unique & 0x20000) == 0) {
                            uva.y = uv1.y; uvb.y = uv0.y;
                        } else { uva.y = uv0.y; uvb.y = uv1.y; }
                    }

                    //start TRS
                    if(is_trs) {
                        // The local offset is scaled by cam_scale when is_trs is set, then rotated
                        // by cam_m and moved to cam_pos.
                        pos_cs.x = ptcl.pos.x * cam_scale.x;
                        pos_cs.y = ptcl.pos.y * cam_scale.y;
                        pos_cs.z = ptcl.pos.z * cam_scale.z;
                    } else {
                        pos_cs = ptcl.pos;
                    }

                    cam_m.GetRotate(out pos_cs, ref pos_cs);
                    pos_cs.x += cam_pos.x;
                    pos_cs.y += cam_pos.y;
                    pos_cs.z += cam_pos.z;

                    // acc = frame(frame+1)/2 is the sum 1+2+…+frame, a constant-acceleration
                    // drift. At frame 10 it is 55, which moves the quad 55 × 0.001 = 0.055 along
                    // the rotated Y axis.
                    frame = ptcl.frame;
                    var acc = frame * 0.5f * (frame + 1.0f);
                    pos_cs.x += acc * ptcl.fv0.x;
                    pos_cs.y += acc * ptcl.fv0.y;
                    pos_cs.z += acc * ptcl.fv0.z;

                    Rot2VecBB(out aa, out ba, ref work_q);

                    //非スケール
                    pos_cs.x -= cam_pos.x;
                    // Taking cam_pos away again cancels the earlier addition, so the centre is
                    // left relative to cam_pos as the rotated offset plus the drift.
                    pos_cs.y -= cam_pos.y;
                    pos_cs.z -= cam_pos.z;

                    // The axis vectors from Rot2VecBB are stretched by the particle's size times
                    // cam_scale.
                    float sx = work_v3.x * cam_scale.x;
                    float sy = work_v3.y * cam_scale.y;
                    aa.x *= sx;
                    aa.y *= sx;
                    aa.z *= sx;
                    ba.x *= sy;
                    ba.y *= sy;
                    ba.z *= sy;

                    // All three writes use the same k, so position, UV and colour land on the same
                    // four vertices.
                    SetVtxPos(k, ref pos_cs, ref aa, ref ba);
                    SetVtxUV(uvs, k, ref uva, ref uvb);
                    SetVtxColor(colors, k, ref color);

                    if(--n == 0) { break; }
                } //for
            } //foreach
        } //func

        /** Ptcl */
        private class Ptcl {
            public Vector3 pos;
            public Vector3 init_pos;
            /// <summary>
            /// float.MaxValue marks a free slot and a negative value marks a fresh spawn holding
            /// its lateness; any other value is the age in frames.
            /// </summary>
            public float frame = float.MaxValue;
            public float life;
            /// <summary>
            /// speed is only a unit direction; the pace comes from w0 and w1.
            /// </summary>
            public Vector3 speed;
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            public uint unique;
            public Vector3 fv0;
            public float w0;
            public float w1;
        } //class

        /** ブロック */
        private class Block {
            public int use_count;
            /// <summary>
            /// Sixteen slots are allocated once and reused for the whole effect, and use_count
            /// tracks how many of them are live.
            /// </summary>
            public Ptcl[] ptcls = new Ptcl[16];
            public int idx_top;

            public Block(int idx) {
                this.idx_top = idx;
                for(int i = 0; i < 16; ++i) {
                    this.ptcls[i] = new Ptcl();
                }
            }
        } //class
    } //class
} //namespace
