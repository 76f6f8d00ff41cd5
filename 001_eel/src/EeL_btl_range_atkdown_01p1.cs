namespace eel {
    using UnityEngine;
    using rhyme;

    /// <summary>
    /// Emitter 1 of the effect: same spawn, motion and size as emitter 0, with a different colour
    /// curve.
    /// </summary>
    internal class EeL_btl_range_atkdown_01p1 : rymFXParticle2Base {
        /// <summary>
        /// One block only, so the slot search below wraps back to block 0 every time.
        /// </summary>
        private EeL_btl_range_atkdown_01p1.Block[] m_blocks = new EeL_btl_range_atkdown_01p1.Block[1];

        public EeL_btl_range_atkdown_01p1() : base(1) {
        }
        public override void Init() {
            // Caps live particles at 2; one spawn every 8 frames with a 16-frame life keeps about
            // two alive at once.
            this.m_max_ptcl_num = 2;
            Vector2[] uvs = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            base.InitMesh(0x10, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
            for (int i = 0; i < 1; i++) {
                // Each block's first vertex is its index times 64, which is 16 quads of 4
                // vertices.
                this.m_blocks[i] = new EeL_btl_range_atkdown_01p1.Block(i * 0x40);
            }
        }

        public override void Update(Camera camera, float elapsed_frame) {
            // Particles are updated before the vertex array is copied into the mesh.
            this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
            this.m_mesh.vertices = this.m_verts;
        }

        private void E(float elapsed_frame, float cur_frame, bool enable_skip) {
            float num = cur_frame - this.m_plug.start;
            bool isActive = this.m_plug.IsEnable(cur_frame);
            if (isActive && base.CanEmit()) {
                // The emit timer runs down by the elapsed time; zero or below means a spawn is
                // due.
                this.m_emit_frame -= elapsed_frame;
                if (this.m_emit_frame <= 0f) {
                    Vector3 position = this.m_plug.transform.position;
                    // Catches up on every missed spawn; each pass adds 8 so the loop always ends.
                    while (this.m_emit_frame <= 0f) {
                        float num3 = num;
                        float num4 = num3 / this.m_plug.frame_num;
                        float num5 = -this.m_emit_frame;
                        // Spawns more than 16 frames late would already be dead, so they are
                        // skipped while the timer still moves on.
                        if (num5 <= 16f) {
                            Ptcl ptcl = null;
                            int index = this.m_find_x;
                            int num9 = this.m_find_y;
                            // At most 16 slots are tried; if all are in use, no particle spawns.
                            int num10 = 0x10;
                            while (num10 > 0) {
                                Block block2 = this.m_blocks[num9];
                                while (index < 0x10) {
                                    if (block2.ptcls[index].frame == float.MaxValue) {
                                        ptcl = block2.ptcls[index];
                                        block2.use_count++;
                                        this.m_active_num++;
                                        this.m_find_x = index + 1;
                                        this.m_find_y = num9;
                                        num10 = 0;
                                        break;
                                    }
                                    index++;
                                    num10--;
                                }
                                index = 0;
                                if (++num9 >= 1) {
                                    num9 = 0;
                                }
                            }
                            // Saves the search position; this overwrites the index+1 saved inside
                            // the loop.
                            this.m_find_x = index;
                            this.m_find_y = num9;
                            if (ptcl != null) {
                                // A negative frame holds the lateness; P turns it into the
                                // starting age on the first update.
                                ptcl.frame = -num5;
                                ptcl.init_pos = position;
                                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                                ptcl.speed.x = 0f;
                                ptcl.speed.y = 0f;
                                ptcl.speed.z = -1f;
                                // One random value in [-1, 1] sets both axes, keeping the quad's
                                // shape at a size of 5 to 7.
                                float num11 = this.m_rand.GetFloatSymmetry(1f);
                                float num12 = 6f + num11;
                                float num13 = 6f + num11;
                                ptcl.scale_x = num12;
                                ptcl.scale_y = num13;
                            }
                        }
                        this.m_emit_frame += 8f;
                    }
                }
            }
            this.P(elapsed_frame);
        }
        /// <summary>
        /// Ages, moves and retires particles, then writes quad vertices and colours.
        /// </summary>
        private void P(float elapsed_frame) {
            Quaternion quaternion;
            Vector3 vector;
            Vector3 vector3;
            Vector3 vector4;
            Vector3 vector5;
            Vector3 vector6;
            rymMatrix3x3 matrixx;
            bool flag = base.GetTRS(out vector, out quaternion, out vector3, out matrixx, out vector4, out vector5, out vector6);
            // With zero elapsed time particles are drawn again without ageing.
            bool flag2 = elapsed_frame > 0f;
            Color real_color = this.m_plug.real_color;
            Color color2 = new Color();
            this.m_update_color = true;
            color2.a = real_color.a;
            Vector3 one = new Vector3(1f, 0f, 0f);
            Vector3 forward = new Vector3(0f, 0f, 1f);
            Vector3 zero = new Vector3(1f, 1f, 1f);
            Vector2[] m_uvs = this.m_uvs;
            Color[] m_colors = this.m_colors;
            foreach (EeL_btl_range_atkdown_01p1.Block block3 in this.m_blocks) {
                if (block3 == null) {
                    break;
                }
                if (block3.use_count > 0) {
                    int num8 = block3.use_count;
                    // Walks slots from the top down and stops after use_count live particles.
                    for (int i = 15; i >= 0; i--) {
                        EeL_btl_range_atkdown_01p1.Ptcl ptcl = block3.ptcls[i];
                        if (ptcl.frame != float.MaxValue) {
                            int num10 = block3.idx_top + (i << 2);
                            float num3;
                            if (flag2) {
                                float frame;
                                if (ptcl.frame >= 0f) {
                                    frame = elapsed_frame;
                                    ptcl.frame += frame;
                                }
                                else {
                                    frame = -ptcl.frame;
                                    ptcl.frame = frame;
                                }
                                // Particles older than 16 frames free their slot and have their
                                // quad cleared.
                                if (ptcl.frame > 16f) {
                                    base.ClearVtx(num10);
                                    ptcl.frame = float.MaxValue;
                                    block3.use_count--;
                                    this.m_active_num--;
                                    if (--num8 == 0) {
                                        break;
                                    }
                                    continue;
                                }
                                float num12 = ptcl.frame;
                                num3 = num12 * 0.0625f;
                                // Speed is 2t² with t = frame/16, so motion starts from rest and
                                // speeds up.
                                float num13 = (2f * num3) * num3;
                                frame *= num13;
                                ptcl.pos.x += ptcl.speed.x * frame;
                                ptcl.pos.y += ptcl.speed.y * frame;
                                ptcl.pos.z += ptcl.speed.z * frame;
                            }
                            else {
                                float num14 = ptcl.frame;
                                num3 = num14 * 0.0625f;
                            }
                            vector5 = one;
                            vector6 = forward;
                            float num15 = num3;
                            num15 *= num15;
                            // Width shrinks to 0.1x and height grows to 2x as t² goes to 1.
                            float x = 1f + (-0.9f * num15);
                            float y = 0.5f + (1.5f * num15);
                            zero.x = ptcl.scale_x * x;
                            zero.y = ptcl.scale_y * y;
                            float num18 = num3;
                            float vc;
                            // Green and blue rise to 1 by t = 0.2, fall to 0.753425 by 0.5 and to
                            // 0 by 1; red peaks at 0.127202 and is 0 from t = 0.5.
                            if (num18 < 0.2f) {
                                num18 *= 5f;
                                vc = 0.127202f * num18;
                                color2.g = num18;
                                color2.b = num18;
                            }
                            else if (num18 < 0.5f) {
                                num18 = (num18 - 0.2f) * 3.333333f;
                                vc = 0.127202f + (-0.127202f * num18);
                                color2.g = 1f + (-0.246575f * num18);
                                color2.b = 1f + (-0.246575f * num18);
                            }
                            else {
                                num18 = (num18 - 0.5f) * 2f;
                                vc = 0f;
                                color2.g = 0.753425f + (-0.753425f * num18);
                                color2.b = 0.753425f + (-0.753425f * num18);
                            }
                            // Curve values are tinted by the plug colour; alpha stays at the
                            // plug's alpha.
                            color2.r = real_color.r * vc;
                            color2.g = real_color.g * color2.g;
                            color2.b = real_color.b * color2.b;
                            if (flag) {
                                vector4.x = ptcl.pos.x * vector3.x;
                                vector4.y = ptcl.pos.y * vector3.y;
                                vector4.z = ptcl.pos.z * vector3.z;
                            }
                            else {
                                vector4 = ptcl.pos;
                            }
                            matrixx.GetRotate(out vector4, ref vector4);
                            base.Rot2Vec(ref vector5, ref vector6, ref matrixx);
                            // The translation is added and then taken out again, so vertices stay
                            // relative to the mesh transform.
                            vector4.x += vector.x;
                            vector4.y += vector.y;
                            vector4.z += vector.z;
                            vector4.x -= vector.x;
                            vector4.y -= vector.y;
                            vector4.z -= vector.z;
                            float num19 = zero.x * vector3.x;
                            float num20 = zero.y * vector3.y;
                            vector5.x *= num19;
                            vector5.y *= num19;
                            vector5.z *= num19;
                            vector6.x *= num20;
                            vector6.y *= num20;
                            vector6.z *= num20;
                            base.SetVtxPos(num10, ref vector4, ref vector5, ref vector6);
                            rymFXParticle2Base.SetVtxColor(m_colors, num10, ref color2);
                            if (--num8 == 0) {
                                break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A fixed group of 16 particle slots sharing one stretch of the vertex array.
        /// </summary>
        private class Block {
            public EeL_btl_range_atkdown_01p1.Ptcl[] ptcls = new EeL_btl_range_atkdown_01p1.Ptcl[0x10];
            public int idx_top;
            public int use_count;

            public Block(int idx) {
                this.idx_top = idx;
                for (int i = 0; i < 0x10; i++) {
                    this.ptcls[i] = new EeL_btl_range_atkdown_01p1.Ptcl();
                }
            }
        }

        private class Ptcl {
            /// <summary>
            /// float.MaxValue marks a free slot.
            /// </summary>
            public float frame = float.MaxValue;
            public Vector3 init_pos;
            public Vector3 pos;
            public float scale_x;
            public float scale_y;
            public Vector3 speed;
        }
    }
}
