/*
 * Runs a pooled quad effect in one 16-slot Block that spawns once every 8 frames of accumulated
 * time and gives every particle a fixed 15-frame life. Update calls E, which claims a free slot
 * per spawn and freezes the emitter's position and rotation at that moment. It then calls P, which
 * ages each live particle and writes its quad into the shared vertex, UV and colour arrays before
 * Update assigns them to m_mesh. Because pos stays zero, each quad sits where the emitter was at
 * spawn and only grows and changes colour. Its random tilt and spin are fixed at spawn, and a
 * frame of float.MaxValue marks a free slot.
 */
using rhyme;
using UnityEngine;

//////////////////////////
namespace eel {
    /** デブリbase */
    internal class EeL_btl_bakuso_start_01p16 : rymFXParticle2Base {
        /** ブロック */
        private Block[] m_blocks = new Block[1];

        /** コンストラクタ */
        public EeL_btl_bakuso_start_01p16() : base(25 /*P16*/) {}

        /** 初期化 */
        public override void Init() {
            m_max_ptcl_num = 1;
            var uvs = new Vector2[] {new Vector2(), new Vector2(), new Vector2(), new Vector2()};
            InitMesh(16 * 1, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);
            for(int i = 0; i < 1; ++i) {
                // Block 0's quads start at vertex 0, with four vertices per slot.
                m_blocks[i] = new Block(i*64);
            }
        } //func

        /** 更新 */
        public override void Update(Camera camera, float elapsed_frame) {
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
                // Spawns are 8 frames apart. Example: m_emit_frame 0.5 with elapsed_frame 2
                // becomes -1.5, giving one spawn at lateness 1.5 and leaving 6.5 frames until the
                // next.
                m_emit_frame -= elapsed_frame;
                if(m_emit_frame <= 0.0f) {
                    Vector3 pos = m_plug.transform.position;
                    Quaternion rot = m_plug.transform.rotation;
                    var m = new rymMatrix3x3();
                    // m is the emitter's rotation at spawn. It is stored per particle, so later
                    // emitter rotation does not turn quads that already exist.
                    m.FromQuaternion(ref rot);

                    for(; m_emit_frame <= 0.0f; m_emit_frame += 8.0f) {
                        float f0 = play_frame;
                        float t = f0 / m_plug.frame_num;

                        float frame = -m_emit_frame;
                        // A spawn later than the fixed 15-frame life would already be dead, so it
                        // is skipped.
                        if(frame > 15) {
                            continue;
                        }

                        //ptcl use
                        Ptcl ptcl = null;
                        {
                            // Claims a slot whose frame is float.MaxValue, searching from the
                            // m_find_x/m_find_y cursor for up to 16 tries. If none is free, the
                            // spawn is dropped.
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
                        ptcl.frame = -frame;
                        // frame was stored negated as the lateness. init_pos and init_rot freeze
                        // the emitter transform, so the quad stays at its spawn point.
                        ptcl.init_pos = pos;
                        ptcl.init_rot = m;
                        ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
                        // ax centres the tilt on π/2 with a random offset, and ry and rz add
                        // random spins. All three are combined into rot once, at spawn.
                        float ax = 3.14159265f * 0.5f + m_rand.GetFloatSymmetry(3.14159265f * 0.25f);
                        float rz = m_rand.GetFloatSymmetry(3.14159265f * 2.0f);
                        float ry = m_rand.GetFloatSymmetry(3.14159265f * 2.0f);
                        rymUtil.QuaternionZXY(out ptcl.rot, ry, ax, rz);
                        ptcl.unique = m_rand.GetUIntMax();
                    } //for
                } //if
            } //if

            // P runs even when spawning is off, so existing quads still finish.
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
            bool is_trs = GetTRS(out cam_pos, out cam_rot, out cam_scale, out cam_m, out pos_cs, out aa, out ba);
            bool do_update = (elapsed_frame > 0.0f);

            Vector2 uv0 = new Vector2(0, 0);
            Vector2 uv1 = new Vector2(1, 1);
            Vector2 uva;
            Vector2 uvb;
            Color real_color = m_plug.real_color;
            Color color = new Color();
            m_update_color = true;
            // Alpha is set once from real_color, so every quad shares it and only RGB varies over
            // life.
            color.a = real_color.a;
            Quaternion work_q = new Quaternion();
            Vector3 work_v3 = new Vector3(1.0f, 1.0f, 1.0f);

            Vector2[] uvs = this.m_uvs;
            Color[] colors = this.m_colors;
            // Every particle lives exactly 15 frames, so t = frame / 15.
            const float life = 15.0f;

            //ブロック更新（逆回しで）
            foreach(Block block in m_blocks) {
                if(block == null) {
                    break;
                }
                if(block.use_count <= 0) {
                    continue;
                }
                int n = block.use_count;
                // Slots go from 15 down to 0, and n ends the scan once every live particle has
                // been seen.
                for(int j = 16 - 1; j >= 0; --j) {
                    Ptcl ptcl = block.ptcls[j];
                    if(ptcl.frame == float.MaxValue) {
                        continue;
                    }
                    int k = block.idx_top + (j << 2);

                    //ptcl update
                    float t;
                    float frame;
                    if(do_update) {
                        // A negative frame is a fresh spawn's lateness. It becomes the age instead
                        // of elapsed_frame being added.
                        if(ptcl.frame >= 0.0f) {
                            frame = elapsed_frame;
                            ptcl.frame += frame;
                        } else {
                            frame = -ptcl.frame;
                            ptcl.frame = frame;
                        }
                        // Past 15 frames the quad is cleared and the slot is freed by setting
                        // frame back to float.MaxValue.
                        if(ptcl.frame > life) {
                            ClearVtx(k);
                            ptcl.frame = float.MaxValue;
                            --block.use_count;
                            --m_active_num;
                            if(--n == 0) { break; }
                            continue;
                        }
                        frame = ptcl.frame;
                        t = frame / life;
                    } else {
                        // Without updating, t is read from the stored frame and no aging happens.
                        frame = ptcl.frame;
                        t = frame / life;
                    }

                    work_q = ptcl.rot;

                    float x_rate;
                    float y_rate;
                    {
                        float r = t;
                        // Size grows linearly from 10% to 100% of 600. At t 0.5 the quad is 600 ×
                        // 0.55 = 330.
                        x_rate = 0.1f + 0.9f * r;
                        y_rate = 0.1f + 0.9f * r;
                    }
                    work_v3.x = 600.0f * x_rate;
                    work_v3.y = 600.0f * y_rate;

                    //カラー
                    {
                        float rr;
                        float rg;
                        float rb;
                        // RGB fades piecewise over the spans 0–0.2, 0.2–0.5 and 0.5–1, each
                        // remapped to 0–1, and the spans meet. Red at t 0.5 is 1 - 0.497065 =
                        // 0.502935, where the last span starts, and every channel reaches 0 at t
                        // 1.
                        float r = t;
                        if(r < 1.0f / 5.0f) {
                            r *= 5.0f;
                            rr = 1.0f;
                            rg = 1.0f - 0.246575f * r;
                            rb = 1.0f - r;
                        } else if(r < 1.0f / 2.0f) {
                            r = (r - 1.0f / 5.0f) * (10.0f / 3.0f);
                            rr = 1.0f - 0.497065f * r;
                            rg = 0.753425f - 0.753425f * r;
                            rb = 0.0f;
                        } else {
                            r = (r - 1.0f / 2.0f) * 2.0f;
                            rr = 0.502935f - 0.502935f * r;
                            rg = 0.0f;
                            rb = 0.0f;
                        }
                        color.r = real_color.r * rr;
                        color.g = real_color.g * rg;
                        color.b = real_color.b * rb;
                    }

                    //uv
                    {
                        // Bits 0x10000 and 0x20000 of unique mirror U and V.
                        if((ptcl.unique & 0x10000) == 0) {
                            uva.x = uv1.x; uvb.x = uv0.x;
                        } else { uva.x = uv0.x; uvb.x = uv1.x; }
                        if((ptcl.unique & 0x20000) == 0) {
                            uva.y = uv1.y; uvb.y = uv0.y;
                        } else { uva.y = uv0.y; uvb.y = uv1.y; }
                    }

                    //start TRS
                    if(is_trs) {
                        // pos is zero for every particle here, so the scaled and rotated offset is
                        // zero. The centre therefore ends up at init_pos - cam_pos.
                        pos_cs.x = ptcl.pos.x * cam_scale.x;
                        pos_cs.y = ptcl.pos.y * cam_scale.y;
                        pos_cs.z = ptcl.pos.z * cam_scale.z;
                    } else {
                        pos_cs = ptcl.pos;
                    }

                    // The spawn-time rotation and position are used, not the emitter's current
                    // transform.
                    ptcl.init_rot.GetRotate(out pos_cs, ref pos_cs);
                    pos_cs.x += ptcl.init_pos.x;
                    pos_cs.y += ptcl.init_pos.y;
                    pos_cs.z += ptcl.init_pos.z;

                    // Rot2VecBB turns the fixed per-particle rotation into the quad's two axis
                    // vectors, which are then scaled by size times cam_scale.
                    Rot2VecBB(out aa, out ba, ref work_q);

                    //非スケール
                    pos_cs.x -= cam_pos.x;
                    pos_cs.y -= cam_pos.y;
                    pos_cs.z -= cam_pos.z;

                    float sx = work_v3.x * cam_scale.x;
                    float sy = work_v3.y * cam_scale.y;
                    aa.x *= sx;
                    aa.y *= sx;
                    aa.z *= sx;
                    ba.x *= sy;
                    ba.y *= sy;
                    ba.z *= sy;

                    // Position, UV and colour are all written at k, so they address the same four
                    // vertices.
                    SetVtxPos(k, ref pos_cs, ref aa, ref ba);
                    SetVtxUV(uvs, k, ref uva, ref uvb);
                    SetVtxColor(colors, k, ref color);

                    if(--n == 0) { break; }
                } //for
            } //foreach
        } //func

        /** Ptcl */
        private class Ptcl {
            /// <summary>
            /// There are no life, speed or size fields here: life is the constant 15 and size
            /// depends only on t.
            /// </summary>
            public Vector3 pos;
            public Vector3 init_pos;
            public rymMatrix3x3 init_rot;
            public Quaternion rot;
            public uint unique;
            /// <summary>
            /// float.MaxValue means free, a negative value is a fresh spawn's lateness, and any
            /// other value is the age.
            /// </summary>
            public float frame = float.MaxValue;
        } //class

        /** ブロック */
        private class Block {
            public int use_count;
            /// <summary>
            /// Sixteen slots are allocated once and reused, and use_count counts the live ones.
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
