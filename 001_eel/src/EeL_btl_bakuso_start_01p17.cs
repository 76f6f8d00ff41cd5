/*
 * Runs a pooled effect of up to 16 stretched quads in one Block, spawning one per frame of
 * accumulated time and giving each a fixed 10-frame life. Update calls E, which claims a free slot
 * per spawn and sets a random spin, width and length. It then calls P, which ages each particle,
 * widens and lengthens it, fades its RGB, and writes it into the shared vertex, UV and colour
 * arrays before Update assigns them to m_mesh. In P the spin is combined with cam_rot, and the
 * quad is pushed out along ba by one full ba length. A frame of float.MaxValue marks a free slot.
 */
using rhyme;
using UnityEngine;

//////////////////////////
namespace eel {
    /** デブリbase */
    internal class EeL_btl_bakuso_start_01p17 : rymFXParticle2Base {
        /** ブロック */
        private Block[] m_blocks = new Block[1];

        /** コンストラクタ */
        public EeL_btl_bakuso_start_01p17() : base(26 /*P17*/) {}

        /** 初期化 */
        public override void Init() {
            m_max_ptcl_num = 10;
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
                // One spawn per frame of time owed. Example: m_emit_frame 0.2 with elapsed_frame 3
                // becomes -2.8, giving spawns at lateness 2.8, 1.8 and 0.8.
                m_emit_frame -= elapsed_frame;
                if(m_emit_frame <= 0.0f) {
                    Vector3 pos = m_plug.transform.position;

                    for(; m_emit_frame <= 0.0f; m_emit_frame += 1.0f) {
                        float f0 = play_frame;
                        float t = f0 / m_plug.frame_num;

                        float frame = -m_emit_frame;
                        // A spawn later than the 10-frame life would already be dead, so it is
                        // skipped.
                        if(frame > 10) {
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
                        // frame was stored negated as the lateness for P's first pass. pos is
                        // zero, so placement in P comes only from rotation and the ba offset.
                        ptcl.init_pos = pos;
                        ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
                        // v_angle is the only random rotation, so quads differ only by spin. Width
                        // is 40 and length is 150, each plus its own random offset.
                        float v_angle = m_rand.GetFloatSymmetry(3.14159265f * 2.0f);
                        rymUtil.QuaternionZXY(out ptcl.rot, v_angle, 0.0f, 0.0f);
                        float scale_x = 40 + m_rand.GetFloatSymmetry(10.0f);
                        float scale_y = 150 + m_rand.GetFloatSymmetry(40.0f);
                        ptcl.scale_x = scale_x;
                        ptcl.scale_y = scale_y;
                        // Only bit 0x10000 of unique is read later, to mirror U.
                        ptcl.unique = m_rand.GetUIntMax();
                    } //for
                } //if
            } //if

            // P runs even when spawning is off, so live quads still finish.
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
            // Alpha is taken once from real_color and shared by every quad; only RGB changes.
            color.a = real_color.a;
            Quaternion work_q = new Quaternion();
            Vector3 work_v3 = new Vector3(1.0f, 1.0f, 1.0f);

            Vector2[] uvs = this.m_uvs;
            Color[] colors = this.m_colors;
            // Every particle lives exactly 10 frames, so t = frame / 10.
            const float life = 10.0f;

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
                // been handled.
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
                        // A negative frame is a fresh spawn's lateness and becomes its age
                        // directly.
                        if(ptcl.frame >= 0.0f) {
                            frame = elapsed_frame;
                            ptcl.frame += frame;
                        } else {
                            frame = -ptcl.frame;
                            ptcl.frame = frame;
                        }
                        // Past 10 frames the quad is cleared and the slot is freed by setting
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
                        frame = ptcl.frame;
                        t = frame / life;
                    }

                    work_q = ptcl.rot;

                    float x_rate;
                    float y_rate;
                    {
                        // r is t squared, so growth starts slowly. Width runs from 20% to 100% of
                        // scale_x and length from 100% to 200% of scale_y. At t 0.5, r is 0.25,
                        // which gives rates of 0.4 and 1.25, so a 40 × 150 quad becomes 16 ×
                        // 187.5.
                        float r = t;
                        r *= r;
                        x_rate = 0.2f + 0.8f * r;
                        y_rate = 1.0f + r;
                    }
                    work_v3.x = ptcl.scale_x * x_rate;
                    work_v3.y = ptcl.scale_y * y_rate;

                    //カラー
                    {
                        float rr;
                        float rg;
                        float rb;
                        // RGB is piecewise over the spans 0–0.25, 0.25–0.75 and 0.75–1, each
                        // remapped to 0–1, and the spans meet. Green at t 0.25 is 1 - 0.121331 =
                        // 0.878669, the next span's start. Blue rises to 0.753425 and then falls
                        // to 0 by t 0.75, and red drops from 1 to 0 over the last span.
                        float r = t;
                        if(r < 1.0f / 4.0f) {
                            r *= 4.0f;
                            rr = 1.0f;
                            rg = 1.0f - 0.121331f * r;
                            rb = 0.753425f * r;
                        } else if(r < 3.0f / 4.0f) {
                            r = (r - 1.0f / 4.0f) * (4.0f / 2.0f);
                            rr = 1.0f;
                            rg = 0.878669f - 0.626223f * r;
                            rb = 0.753425f - 0.753425f * r;
                        } else {
                            r = (r - 3.0f / 4.0f) * 4.0f;
                            rr = 1.0f - r;
                            rg = 0.252446f - 0.252446f * r;
                            rb = 0.0f;
                        }
                        color.r = real_color.r * rr;
                        color.g = real_color.g * rg;
                        color.b = real_color.b * rb;
                    }

                    //uv
                    {
                        // U is mirrored by bit 0x10000, while V always runs from uv0 to uv1, so
                        // the texture is never flipped along the quad's length.
                        if((ptcl.unique & 0x10000) == 0) {
                            uva.x = uv1.x; uvb.x = uv0.x;
                        } else { uva.x = uv0.x; uvb.x = uv1.x; }
                        uva.y = uv0.y; uvb.y = uv1.y;
                    }

                    //start TRS
                    if(is_trs) {
                        pos_cs.x = ptcl.pos.x * cam_scale.x;
                        pos_cs.y = ptcl.pos.y * cam_scale.y;
                        pos_cs.z = ptcl.pos.z * cam_scale.z;
                    } else {
                        pos_cs = ptcl.pos;
                    }

                    // pos is zero, so the rotated offset is zero. The rotation that matters is
                    // work_q, which QuaternionMul combines with cam_rot.
                    cam_m.GetRotate(out pos_cs, ref pos_cs);
                    rymUtil.QuaternionMul(ref work_q, ref cam_rot);

                    // This addition and the subtraction below cancel, leaving the centre at the
                    // origin of cam_pos before the ba offset.
                    pos_cs.x += cam_pos.x;
                    pos_cs.y += cam_pos.y;
                    pos_cs.z += cam_pos.z;

                    Rot2Vec(out aa, out ba, ref work_q);

                    //非スケール
                    pos_cs.x -= cam_pos.x;
                    pos_cs.y -= cam_pos.y;
                    pos_cs.z -= cam_pos.z;

                    float sx = work_v3.x * cam_scale.x;
                    float sy = work_v3.y * cam_scale.y;
                    // The centre moves along ba by sy, which equals the final ba after the scaling
                    // below, so the quad is shifted by one full ba vector. Example: scale_y 150 at
                    // t 0 with cam_scale 1 shifts it 150 along ba.
                    float offset = sy;
                    pos_cs.x += ba.x * offset;
                    pos_cs.y += ba.y * offset;
                    pos_cs.z += ba.z * offset;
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
            public Vector3 pos;
            public Vector3 init_pos;
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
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
