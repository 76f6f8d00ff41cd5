namespace eel {
    using rhyme;
    using UnityEngine;

    /// <summary>
    /// Emitter 0 of the effect: a single block of 16 quads, each living 16 frames, moving along
    /// local -Z and stretching vertically while narrowing.
    /// </summary>
    internal class EeL_btl_range_atkdown_01p0 : rymFXParticle2Base {
        /// <summary>
        /// One block only, so the slot search below wraps back to block 0 every time.
        /// </summary>
        private EeL_btl_range_atkdown_01p0.Block[] m_blocks = new EeL_btl_range_atkdown_01p0.Block[1];

        public EeL_btl_range_atkdown_01p0() : base(0) {
        }

        public override void Init() {
            // Caps live particles at 2; one spawn every 8 frames with a 16-frame life keeps about
            // two alive at once.
            this.m_max_ptcl_num = 2;
            Vector2[] uvs = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            // The mesh holds 16 quads; the vertex colour is white tinted by the plug's colour.
            base.InitMesh(0x10, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
            for (int i = 0; i < 1; i++) {
                // Each block's first vertex is its index times 64, which is 16 quads of 4
                // vertices.
                this.m_blocks[i] = new EeL_btl_range_atkdown_01p0.Block(i * 0x40);
            }
        }

        public override void Update(Camera camera, float elapsed_frame) {
            // Particles are spawned and advanced first, so the vertex array already holds this
            // frame's positions when it is pushed to the mesh.
            this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
            this.m_mesh.vertices = this.m_verts;
        }

        private void E(float elapsed_frame, float cur_frame, bool enable_skip) {
            // Frames elapsed since the plug's start.
            float num = cur_frame - this.m_plug.start;
            bool isActive = this.m_plug.IsEnable(cur_frame);
            if (isActive && base.CanEmit()) {
                // The emit timer runs down by the elapsed time; each time it reaches zero or
                // below, one particle is due.
                this.m_emit_frame -= elapsed_frame;
                if (this.m_emit_frame <= 0f) {
                    Vector3 position = this.m_plug.transform.position;
                    // Catches up on every spawn missed in a long frame; each pass adds 8 so the
                    // loop always ends.
                    while (this.m_emit_frame <= 0f) {
                        float num3 = num;
                        float num4 = num3 / this.m_plug.frame_num;
                        // How far past its due time this spawn is, in frames; 0 when it fell
                        // exactly on this frame.
                        float num5 = -this.m_emit_frame;
                        // A spawn more than 16 frames late would already be past its lifetime, so
                        // it is skipped, but the timer still moves on.
                        if (num5 <= 16f) {
                            Ptcl ptcl = null;
                            int index = this.m_find_x;
                            int num9 = this.m_find_y;
                            // Visits at most 16 slots, one full block, so a full pool ends the
                            // search with no particle.
                            int num10 = 0x10;
                            // Round-robin search from the last position; a free slot has frame
                            // equal to float.MaxValue.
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
                                // With one block the block index always returns to 0.
                                if (++num9 >= 1) {
                                    num9 = 0;
                                }
                            }
                            // Saves the search position for the next spawn; this overwrites the
                            // index+1 saved above with the post-loop reset values.
                            this.m_find_x = index;
                            this.m_find_y = num9;
                            if (ptcl != null) {
                                // A negative frame marks a new particle; P turns it into the
                                // positive lateness on its first update, so a spawn 3 frames late
                                // starts at age 3.
                                ptcl.frame = -num5;
                                ptcl.init_pos = position;
                                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                                ptcl.speed.x = 0f;
                                ptcl.speed.y = 0f;
                                ptcl.speed.z = -1f;
                                // One random value in [-1, 1] sets both axes, so the quad keeps
                                // its shape with a base size of 5 to 7.
                                float num11 = this.m_rand.GetFloatSymmetry(1f);
                                float num12 = 6f + num11;
                                float num13 = 6f + num11;
                                ptcl.scale_x = num12;
                                ptcl.scale_y = num13;
                            }
                        }
                        // The next spawn is due 8 frames later.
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
            // flag is true when the transform carries a scale; vector3 is then the scale applied
            // per axis below.
            bool flag = base.GetTRS(out vector, out quaternion, out vector3, out matrixx, out vector4, out vector5, out vector6);
            // With zero elapsed time particles are only redrawn, neither aged nor moved.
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
            foreach (EeL_btl_range_atkdown_01p0.Block block3 in this.m_blocks) {
                if (block3 == null) {
                    break;
                }
                if (block3.use_count > 0) {
                    int num8 = block3.use_count;
                    // Walks slots from the top down and stops once it has seen use_count live
                    // particles.
                    for (int i = 15; i >= 0; i--) {
                        EeL_btl_range_atkdown_01p0.Ptcl ptcl = block3.ptcls[i];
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
                                    // First update after spawn: the age becomes the spawn lateness
                                    // and the particle moves by that amount.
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
                                // Normalised age t = frame/16; at frame 8, t = 0.5.
                                num3 = num12 * 0.0625f;
                                // Speed grows as 2t², so movement starts at rest and speeds up; at
                                // t = 0.5 a 1-frame step moves 0.5 units.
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
                            // Width falls from 1x to 0.1x and height rises from 0.5x to 2x over
                            // t²; at t = 0.5, 0.775x and 0.875x.
                            float x = 1f + (-0.9f * num15);
                            float y = 0.5f + (1.5f * num15);
                            zero.x = ptcl.scale_x * x;
                            zero.y = ptcl.scale_y * y;
                            float num18 = num3;
                            float vc;
                            // Colour curve in three pieces with joins at t = 0.2 and 0.5; each
                            // piece rescales its part of t to 0..1.
                            if (num18 < 0.2f) {
                                num18 *= 5f;
                                // Red climbs to 0.502935 by t = 0.2, falls to 0.252446 by 0.5 and
                                // to 0 by 1.
                                vc = 0.502935f * num18;
                                color2.g = 0.127202f * num18;
                                color2.b = 0.127202f * num18;
                            }
                            else if (num18 < 0.5f) {
                                num18 = (num18 - 0.2f) * 3.333333f;
                                vc = 0.502935f + (-0.250489f * num18);
                                color2.g = 0.127202f;
                                color2.b = 0.127202f + (-0.127202f * num18);
                            }
                            else {
                                num18 = (num18 - 0.5f) * 2f;
                                vc = 0.252446f + (-0.252446f * num18);
                                color2.g = 0.127202f + (-0.127202f * num18);
                                color2.b = 0f;
                            }

                            // The curve values are scaled by the plug's colour; alpha stays at the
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
                            // Rotates the local offset into world space; Rot2Vec turns the quad's
                            // width and height axes the same way.
                            matrixx.GetRotate(out vector4, ref vector4);
                            base.Rot2Vec(ref vector5, ref vector6, ref matrixx);
                            // The translation is added and then taken out again, so vertices stay
                            // relative to the mesh's own transform.
                            vector4.x += vector.x;
                            vector4.y += vector.y;
                            vector4.z += vector.z;
                            vector4.x -= vector.x;
                            vector4.y -= vector.y;
                            vector4.z -= vector.z;
                            // Width and height are scaled by the transform's x and y scale.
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
            public EeL_btl_range_atkdown_01p0.Ptcl[] ptcls = new EeL_btl_range_atkdown_01p0.Ptcl[0x10];
            public int idx_top;
            public int use_count;

            public Block(int idx) {
                this.idx_top = idx;
                for (int i = 0; i < 0x10; i++) {
                    this.ptcls[i] = new EeL_btl_range_atkdown_01p0.Ptcl();
                }
            }
        }

        private class Ptcl {
            /// <summary>
            /// float.MaxValue marks a free slot; all slots start free.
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
