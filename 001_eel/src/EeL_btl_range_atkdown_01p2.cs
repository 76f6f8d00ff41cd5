namespace eel {
    using System;
    using UnityEngine;
    using rhyme;

    /// <summary>
    /// Emitter 2 of the effect: up to 16 quads spawned on an arc, drifting outward and falling
    /// under a transform-relative pull, with random UV flips and fading alpha.
    /// </summary>
    internal class EeL_btl_range_atkdown_01p2 : rymFXParticle2Base {
        private EeL_btl_range_atkdown_01p2.Block[] m_blocks = new EeL_btl_range_atkdown_01p2.Block[1];

        public EeL_btl_range_atkdown_01p2() : base(2) {
        }

        public override void Init() {
            // One spawn per frame with a 16-frame life keeps up to 16 alive, filling the block.
            this.m_max_ptcl_num = 0x10;
            // UVs start empty because P writes them per particle; the base colour is yellow times
            // the plug colour.
            base.InitMesh(0x10, new Color(1f, 1f, 0f, 1f) * m_plug.real_color, new Vector2[4]);
            for (int i = 0; i < 1; i++) {
                this.m_blocks[i] = new EeL_btl_range_atkdown_01p2.Block(i * 0x40);
            }
        }

        public override void Update(Camera camera, float elapsed_frame) {
            this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
            this.m_mesh.vertices = this.m_verts;
            // UVs must be uploaded each frame because each particle's flip is written into them.
            this.m_mesh.uv = this.m_uvs;
        }

        private void E(float elapsed_frame, float cur_frame, bool enable_skip) {
            float num = cur_frame - this.m_plug.start;
            bool isActive = this.m_plug.IsEnable(cur_frame);
            if (isActive && base.CanEmit()) {
                this.m_emit_frame -= elapsed_frame;
                if (this.m_emit_frame <= 0f) {
                    Vector3 position = this.m_plug.transform.position;
                    // The downward step is built in the transform's rotation when the particle
                    // spawns and then stays fixed with the particle.
                    Quaternion rotation = this.m_plug.transform.rotation;
                    rymMatrix3x3 matrixx = new rymMatrix3x3();
                    matrixx.FromQuaternion(ref rotation);
                    Vector3 lossyScale = this.m_plug.transform.lossyScale;
                    // Unit scale is marked with float.MaxValue in x so the scaling step below is
                    // skipped.
                    if ((Mathf.Abs(1f - lossyScale.x) < 1E-06f) && (Mathf.Abs(1f - lossyScale.y) < 1E-06f) && (Mathf.Abs(1f - lossyScale.z) < 1E-06f)) {
                        lossyScale.x = float.MaxValue;
                    }
                    while (this.m_emit_frame <= 0f) {
                        float num4 = num;
                        float num5 = num4 / this.m_plug.frame_num;
                        float num6 = -this.m_emit_frame;
                        // Spawns more than 16 frames late would already be dead and are skipped.
                        if (num6 <= 16f) {
                            Ptcl ptcl = null;
                            int index = this.m_find_x;
                            int num11 = this.m_find_y;
                            // At most 16 slots are tried; a full pool drops the spawn.
                            int num12 = 0x10;
                            while (num12 > 0) {
                                Block block2 = this.m_blocks[num11];
                                while (index < 0x10) {
                                    if (block2.ptcls[index].frame == float.MaxValue) {
                                        ptcl = block2.ptcls[index];
                                        block2.use_count++;
                                        this.m_active_num++;
                                        this.m_find_x = index + 1;
                                        this.m_find_y = num11;
                                        num12 = 0;
                                        break;
                                    }
                                    index++;
                                    num12--;
                                }
                                index = 0;
                                if (++num11 >= 1) {
                                    num11 = 0;
                                }
                            }
                            // Saves the search position; this overwrites the index+1 saved inside
                            // the loop.
                            this.m_find_x = index;
                            this.m_find_y = num11;
                            if (ptcl != null) {
                                // A negative frame holds the lateness; P turns it into the
                                // starting age on the first update.
                                ptcl.frame = -num6;
                                ptcl.init_pos = position;
                                // Per-frame pull of 0.02 units along the rotated local -Y, scaled
                                // by the transform's scale if not unit.
                                matrixx.GetRotate(out ptcl.fv0, 0f, -0.02f, 0f);
                                if (lossyScale.x != float.MaxValue) {
                                    ptcl.fv0.x *= lossyScale.x;
                                    ptcl.fv0.y *= lossyScale.y;
                                    ptcl.fv0.z *= lossyScale.z;
                                }
                                // Angle in [-2π/3, 2π/3] around local up; the start point is 2.5
                                // units from the centre on that arc.
                                float num13 = this.m_rand.GetFloat(4.18879f) - 2.094395f;
                                ptcl.pos.x = rymSinCos.Sin(num13) * 2.5f;
                                ptcl.pos.y = rymSinCos.Cos(num13) * 2.5f;
                                ptcl.pos.z = 0f;
                                // Moves straight out from the centre along a unit direction.
                                ptcl.speed = ptcl.pos;
                                ptcl.speed.Normalize();
                                // Size varies between 0.9 and 1.1, the same on both axes.
                                float num14 = this.m_rand.GetFloatSymmetry(0.1f);
                                float num15 = 1f + num14;
                                float num16 = 1f + num14;
                                ptcl.scale_x = num15;
                                ptcl.scale_y = num16;
                                // Random bits chosen once at spawn; bits 16 and 17 pick the U and
                                // V flip.
                                ptcl.unique = this.m_rand.GetUIntMax();
                                // Outward speed of 0.01 to 0.03 units per frame.
                                ptcl.w0 = 0.02f + this.m_rand.GetFloatSymmetry(0.01f);
                            }
                        }
                        // Next spawn is due one frame later.
                        this.m_emit_frame++;
                    }
                }
            }
            this.P(elapsed_frame);
        }

        private void P(float elapsed_frame) {
            Quaternion quaternion;
            Vector3 vector;
            Vector3 vector3;
            Vector3 vector4;
            Vector3 vector5;
            Vector3 vector6;
            rymMatrix3x3 matrixx;
            bool flag = base.GetTRS(out vector, out quaternion, out vector3, out matrixx, out vector4, out vector5, out vector6);
            bool flag2 = elapsed_frame > 0f;
            Vector2 vector7 = new Vector2(0f, 0f);
            Vector2 vector8 = new Vector2(1f, 1f);
            Vector2 vector10 = new Vector2();
            Vector2 vector11 = new Vector2();
            Color real_color = this.m_plug.real_color;
            Color color3 = new Color();
            this.m_update_color = true;
            color3.b = 0f;
            Vector3 one = new Vector3(1f, 0f, 0f);
            Vector3 up = new Vector3(0f, 1f, 0f);
            Vector3 zero = new Vector3(1f, 1f, 1f);
            Vector2[] m_uvs = this.m_uvs;
            Color[] m_colors = this.m_colors;
            foreach (EeL_btl_range_atkdown_01p2.Block block3 in this.m_blocks) {
                if (block3 == null) {
                    break;
                }
                if (block3.use_count > 0) {
                    int num10 = block3.use_count;
                    for (int i = 15; i >= 0; i--) {
                        EeL_btl_range_atkdown_01p2.Ptcl ptcl = block3.ptcls[i];
                        if (ptcl.frame != float.MaxValue) {
                            int num12 = block3.idx_top + (i << 2);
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
                                if (ptcl.frame > 16f) {
                                    base.ClearVtx(num12);
                                    ptcl.frame = float.MaxValue;
                                    block3.use_count--;
                                    this.m_active_num--;
                                    if (--num10 == 0) {
                                        break;
                                    }
                                    continue;
                                }
                                float num14 = ptcl.frame;
                                num3 = num14 * 0.0625f;
                                float w0 = ptcl.w0;
                                // Moves at a steady rate w0 per frame, unlike the accelerating
                                // emitters 0 and 1.
                                frame *= w0;
                                ptcl.pos.x += ptcl.speed.x * frame;
                                ptcl.pos.y += ptcl.speed.y * frame;
                                ptcl.pos.z += ptcl.speed.z * frame;
                            }
                            else {
                                float num15 = ptcl.frame;
                                num3 = num15 * 0.0625f;
                            }
                            vector5 = one;
                            vector6 = up;
                            float num16 = num3;
                            num16 *= num16;
                            // Width shrinks to 0.1x over t²; height keeps the spawn size.
                            float num17 = 1f + (-0.9f * num16);
                            zero.x = ptcl.scale_x * num17;
                            zero.y = ptcl.scale_y;
                            float num18 = num3;
                            float vd;
                            // Red rises to 0.502935 by t = 0.2, holds until 0.5, then falls to 0;
                            // green peaks at 0.252446 at t = 0.2 and is 0 by 0.5; blue is always
                            // 0.
                            if (num18 < 0.2f) {
                                num18 *= 5f;
                                vd = 0.502935f * num18;
                                color3.g = 0.252446f * num18;
                            }
                            else if (num18 < 0.5f) {
                                num18 = (num18 - 0.2f) * 3.333333f;
                                vd = 0.502935f;
                                color3.g = 0.252446f + (-0.252446f * num18);
                            }
                            else {
                                num18 = (num18 - 0.5f) * 2f;
                                vd = 0.502935f + (-0.502935f * num18);
                                color3.g = 0f;
                            }
                            color3.r = real_color.r * vd;
                            color3.g = real_color.g * color3.g;
                            float num23 = num3;
                            float ve;
                            // Alpha fades in to 1 by t = 0.2, holds, and fades out to 0 from t =
                            // 0.5 to 1.
                            if (num23 < 0.2f) {
                                num23 *= 5f;
                                ve = num23;
                            }
                            else if (num23 < 0.5f) {
                                num23 = (num23 - 0.2f) * 3.333333f;
                                ve = 1f;
                            }
                            else {
                                num23 = (num23 - 0.5f) * 2f;
                                ve = 1f - num23;
                            }
                            color3.a = real_color.a * ve;
                            // Swaps the UV corners to mirror the texture per particle.
                            if ((ptcl.unique & 0x10000) == 0) {
                                vector10.x = vector8.x;
                                vector11.x = vector7.x;
                            }
                            else {
                                vector10.x = vector7.x;
                                vector11.x = vector8.x;
                            }
                            if ((ptcl.unique & 0x20000) == 0) {
                                vector10.y = vector8.y;
                                vector11.y = vector7.y;
                            }
                            else {
                                vector10.y = vector7.y;
                                vector11.y = vector8.y;
                            }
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
                            vector4.x += vector.x;
                            vector4.y += vector.y;
                            vector4.z += vector.z;
                            float num19 = ptcl.frame;
                            // Falling distance f(f+1)/2 times the per-frame step, so each frame
                            // falls one more step than the last; at frame 4 that is 10 steps, 0.2
                            // units.
                            float num20 = (num19 * 0.5f) * (num19 + 1f);
                            vector4.x += num20 * ptcl.fv0.x;
                            vector4.y += num20 * ptcl.fv0.y;
                            vector4.z += num20 * ptcl.fv0.z;
                            // Removes the translation so vertices stay relative to the mesh
                            // transform.
                            vector4.x -= vector.x;
                            vector4.y -= vector.y;
                            vector4.z -= vector.z;
                            float num21 = zero.x * vector3.x;
                            float num22 = zero.y * vector3.y;
                            vector5.x *= num21;
                            vector5.y *= num21;
                            vector5.z *= num21;
                            vector6.x *= num22;
                            vector6.y *= num22;
                            vector6.z *= num22;
                            base.SetVtxPos(num12, ref vector4, ref vector5, ref vector6);
                            rymFXParticle2Base.SetVtxUV(m_uvs, num12, ref vector10, ref vector11);
                            rymFXParticle2Base.SetVtxColor(m_colors, num12, ref color3);
                            if (--num10 == 0) {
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
            public EeL_btl_range_atkdown_01p2.Ptcl[] ptcls = new EeL_btl_range_atkdown_01p2.Ptcl[0x10];
            public int idx_top;
            public int use_count;
            public Block(int idx) {
                this.idx_top = idx;
                for (int i = 0; i < 0x10; i++) {
                    this.ptcls[i] = new EeL_btl_range_atkdown_01p2.Ptcl();
                }
            }
        }

        private class Ptcl {
            /// <summary>
            /// float.MaxValue marks a free slot.
            /// </summary>
            public float frame = float.MaxValue;
            public Vector3 fv0;
            public Vector3 init_pos;
            public Vector3 pos;
            public float scale_x;
            public float scale_y;
            public Vector3 speed;
            public uint unique;
            public float w0;
        }
    }
}
