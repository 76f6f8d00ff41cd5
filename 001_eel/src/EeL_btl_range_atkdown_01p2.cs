/*
 * Spawns one particle for each frame of elapsed time onto an arc of radius 2.5 in the local x–y
 * plane. Each particle drifts slowly outward while falling along a direction fixed at spawn from
 * the emitter's rotation and scale. E takes a free slot from a single 16-slot block and stores the
 * start position, an outward unit speed, a random size, random bits for flipping the texture and a
 * per-particle speed w0. P then ages each live particle, moves it, derives width, colour, alpha
 * and UV orientation from its age, and writes its quad. Slots free up once a particle's age passes
 * 16 frames.
 */
namespace eel {
    using System;
    using UnityEngine;
    using rhyme;

    internal class EeL_btl_range_atkdown_01p2 : rymFXParticle2Base {
        /// <summary>
        /// One block only. The slot search wraps find_y to 0 as soon as it reaches 1.
        /// </summary>
        private EeL_btl_range_atkdown_01p2.Block[] m_blocks = new EeL_btl_range_atkdown_01p2.Block[1];

        public EeL_btl_range_atkdown_01p2() : base(2) {
        }

        public override void Init() {
            // Sixteen, which fits one spawn per frame over a 16-frame life.
            this.m_max_ptcl_num = 0x10;
            // The UV array passed here is all zero. Real UVs are written per particle in P and
            // uploaded by Update.
            base.InitMesh(0x10, new Color(1f, 1f, 0f, 1f) * m_plug.real_color, new Vector2[4]);
            for (int i = 0; i < 1; i++) {
                this.m_blocks[i] = new EeL_btl_range_atkdown_01p2.Block(i * 0x40);
            }
        }

        public override void Update(Camera camera, float elapsed_frame) {
            this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
            this.m_mesh.vertices = this.m_verts;
            // UVs change per particle through the flip bits, so the uv array is uploaded every
            // frame along with the vertices.
            this.m_mesh.uv = this.m_uvs;
        }

        private void E(float elapsed_frame, float cur_frame, bool enable_skip) {
            float local_frame = cur_frame - this.m_plug.start;
            bool isActive = this.m_plug.IsEnable(cur_frame);
            if (isActive && base.CanEmit()) {
                this.m_emit_frame -= elapsed_frame;
                if (this.m_emit_frame <= 0f) {
                    Vector3 position = this.m_plug.transform.position;
                    // The emitter rotation is read once per spawn batch and turned into a matrix,
                    // which is used here only to orient the fall vector.
                    Quaternion rotation = this.m_plug.transform.rotation;
                    rymMatrix3x3 rot_mtx = new rymMatrix3x3();
                    rot_mtx.FromQuaternion(ref rotation);
                    Vector3 lossyScale = this.m_plug.transform.lossyScale;
                    // When all three scale axes are within 1e-6 of 1, lossyScale.x is set to
                    // float.MaxValue as a flag that makes the spawn code skip scaling fv0. Scale
                    // (1,1,1) skips it, while (2,1,1) doubles fv0.x.
                    if ((Mathf.Abs(1f - lossyScale.x) < 1E-06f) && (Mathf.Abs(1f - lossyScale.y) < 1E-06f) && (Mathf.Abs(1f - lossyScale.z) < 1E-06f)) {
                        lossyScale.x = float.MaxValue;
                    }
                    while (this.m_emit_frame <= 0f) {
                        float rate = local_frame / this.m_plug.frame_num;
                        // How far behind schedule this spawn is. Spawns more than 16 frames late
                        // are dropped, because their life would already be over.
                        float late_frame = -this.m_emit_frame;
                        if (late_frame <= 16f) {
                            Ptcl ptcl = null;
                            int find_x = this.m_find_x;
                            int find_y = this.m_find_y;
                            // Checks up to 16 slots, scanning from the saved position to slot 15
                            // and then from slot 0. If none is free, this spawn is lost.
                            int tries = 0x10;
                            while (tries > 0) {
                                Block block = this.m_blocks[find_y];
                                while (find_x < 0x10) {
                                    if (block.ptcls[find_x].frame == float.MaxValue) {
                                        ptcl = block.ptcls[find_x];
                                        block.use_count++;
                                        this.m_active_num++;
                                        this.m_find_x = find_x + 1;
                                        this.m_find_y = find_y;
                                        tries = 0;
                                        break;
                                    }
                                    find_x++;
                                    tries--;
                                }
                                find_x = 0;
                                if (++find_y >= 1) {
                                    find_y = 0;
                                }
                            }
                            // Saves the search position; this overwrites the find_x+1 saved inside
                            // the loop.
                            this.m_find_x = find_x;
                            this.m_find_y = find_y;
                            if (ptcl != null) {
                                // A negative frame marks the particle as new, and P turns it into
                                // an age equal to the lateness on the first pass.
                                ptcl.frame = -late_frame;
                                ptcl.init_pos = position;
                                // fv0 is the vector (0, -0.02, 0) turned by the emitter rotation
                                // at spawn. It is stored already oriented and is not turned again
                                // in P, so later rotation of the emitter does not change a
                                // particle's fall direction.
                                rot_mtx.GetRotate(out ptcl.fv0, 0f, -0.02f, 0f);
                                if (lossyScale.x != float.MaxValue) {
                                    ptcl.fv0.x *= lossyScale.x;
                                    ptcl.fv0.y *= lossyScale.y;
                                    ptcl.fv0.z *= lossyScale.z;
                                }
                                // The angle is the random draw shifted down by 2.094395: a draw of
                                // 0 gives -2.094395 and a draw of 4.18879 gives +2.094395. Since x
                                // uses sine and y uses cosine, angle 0 points along +y.
                                float radian = this.m_rand.GetFloat(4.18879f) - 2.094395f;
                                // Start point on a circle of radius 2.5; angle 0 gives (0, 2.5,
                                // 0).
                                ptcl.pos.x = rymSinCos.Sin(radian) * 2.5f;
                                ptcl.pos.y = rymSinCos.Cos(radian) * 2.5f;
                                ptcl.pos.z = 0f;
                                // Speed is the start position scaled to unit length, so each
                                // particle moves straight out from the centre.
                                ptcl.speed = ptcl.pos;
                                ptcl.speed.Normalize();
                                float size_var = this.m_rand.GetFloatSymmetry(0.1f);
                                float scale_x = 1f + size_var;
                                float scale_y = 1f + size_var;
                                ptcl.scale_x = scale_x;
                                ptcl.scale_y = scale_y;
                                // Only bits 16 and 17 of this value are read, in P, to choose the
                                // UV flips; they are fixed for the particle's life.
                                ptcl.unique = this.m_rand.GetUIntMax();
                                // Outward speed per frame: 0.02 plus a random offset scaled by
                                // 0.01.
                                ptcl.w0 = 0.02f + this.m_rand.GetFloatSymmetry(0.01f);
                            }
                        }
                        // One spawn per frame of debt. Example: m_emit_frame 1 with elapsed 3
                        // gives -2; spawns follow at lateness 2, 1 and 0, and then the counter
                        // reaches 1 and the loop stops.
                        this.m_emit_frame++;
                    }
                }
            }
            this.P(elapsed_frame);
        }

        private void P(float elapsed_frame) {
            Quaternion rot;
            Vector3 trans;
            Vector3 scale;
            Vector3 pos;
            Vector3 right;
            Vector3 up;
            rymMatrix3x3 rot_mtx;
            // scaled and scale come from the current transform and are applied per frame,
            // separately from the spawn-time scaling of fv0.
            bool scaled = base.GetTRS(out trans, out rot, out scale, out rot_mtx, out pos, out right, out up);
            bool advance = elapsed_frame > 0f;
            Vector2 uv_min = new Vector2(0f, 0f);
            Vector2 uv_max = new Vector2(1f, 1f);
            Vector2 uv0 = new Vector2();
            Vector2 uv1 = new Vector2();
            Color real_color = this.m_plug.real_color;
            Color col = new Color();
            this.m_update_color = true;
            // Blue is set to 0 once here and never changed, so every quad has no blue.
            col.b = 0f;
            Vector3 base_right = new Vector3(1f, 0f, 0f);
            Vector3 base_up = new Vector3(0f, 1f, 0f);
            Vector3 size = new Vector3(1f, 1f, 1f);
            Vector2[] uvs = this.m_uvs;
            Color[] colors = this.m_colors;
            foreach (EeL_btl_range_atkdown_01p2.Block block in this.m_blocks) {
                if (block == null) {
                    break;
                }
                if (block.use_count > 0) {
                    // Counts the live particles still to visit; the backward loop ends when this
                    // reaches 0.
                    int left_num = block.use_count;
                    for (int i = 15; i >= 0; i--) {
                        EeL_btl_range_atkdown_01p2.Ptcl ptcl = block.ptcls[i];
                        if (ptcl.frame != float.MaxValue) {
                            int vtx_idx = block.idx_top + (i << 2);
                            float t;
                            if (advance) {
                                float frame;
                                // Running particles age by elapsed_frame, while a new one takes
                                // its lateness as both its age and its movement step.
                                if (ptcl.frame >= 0f) {
                                    frame = elapsed_frame;
                                    ptcl.frame += frame;
                                }
                                else {
                                    frame = -ptcl.frame;
                                    ptcl.frame = frame;
                                }
                                // Beyond 16 frames the quad is cleared and the slot freed, and
                                // both counters drop.
                                if (ptcl.frame > 16f) {
                                    base.ClearVtx(vtx_idx);
                                    ptcl.frame = float.MaxValue;
                                    block.use_count--;
                                    this.m_active_num--;
                                    if (--left_num == 0) {
                                        break;
                                    }
                                    continue;
                                }
                                t = ptcl.frame * 0.0625f;
                                // The outward step is the frame step times w0, which is linear in
                                // time. With w0 = 0.02, a full 16-frame life adds 0.32 to the
                                // radius of 2.5.
                                frame *= ptcl.w0;
                                ptcl.pos.x += ptcl.speed.x * frame;
                                ptcl.pos.y += ptcl.speed.y * frame;
                                ptcl.pos.z += ptcl.speed.z * frame;
                            }
                            else {
                                t = ptcl.frame * 0.0625f;
                            }
                            // Right is x and up is y, so the quad lies in the x–y plane of the
                            // arc.
                            right = base_right;
                            up = base_up;
                            float t_sq = t;
                            t_sq *= t_sq;
                            // Width shrinks from 1 to 0.1 of scale_x over the life, while height
                            // stays at scale_y.
                            float width_rate = 1f + (-0.9f * t_sq);
                            size.x = ptcl.scale_x * width_rate;
                            size.y = ptcl.scale_y;
                            float seg_t = t;
                            float vd;
                            // Red rises to 0.502935 by t = 0.2, holds until 0.5, then falls to 0.
                            // Green peaks at 0.252446 at t = 0.2 and reaches 0 by t = 0.5. Each
                            // segment rescales seg_t to 0–1, and values match at the joins.
                            if (seg_t < 0.2f) {
                                seg_t *= 5f;
                                vd = 0.502935f * seg_t;
                                col.g = 0.252446f * seg_t;
                            }
                            else if (seg_t < 0.5f) {
                                seg_t = (seg_t - 0.2f) * 3.333333f;
                                vd = 0.502935f;
                                col.g = 0.252446f + (-0.252446f * seg_t);
                            }
                            else {
                                seg_t = (seg_t - 0.5f) * 2f;
                                vd = 0.502935f + (-0.502935f * seg_t);
                                col.g = 0f;
                            }
                            col.r = real_color.r * vd;
                            col.g = real_color.g * col.g;
                            float alpha_t = t;
                            float ve;
                            // Alpha rises from 0 to full by t = 0.2, holds until 0.5, then fades
                            // linearly to 0. At t = 0.75 it is 0.5, times the plug alpha.
                            if (alpha_t < 0.2f) {
                                alpha_t *= 5f;
                                ve = alpha_t;
                            }
                            else if (alpha_t < 0.5f) {
                                alpha_t = (alpha_t - 0.2f) * 3.333333f;
                                ve = 1f;
                            }
                            else {
                                alpha_t = (alpha_t - 0.5f) * 2f;
                                ve = 1f - alpha_t;
                            }
                            col.a = real_color.a * ve;
                            // A clear bit swaps the min and max UV along that axis, while a set
                            // bit keeps them in order. The two independent bits give each particle
                            // one of four flip combinations.
                            if ((ptcl.unique & 0x10000) == 0) {
                                uv0.x = uv_max.x;
                                uv1.x = uv_min.x;
                            }
                            else {
                                uv0.x = uv_min.x;
                                uv1.x = uv_max.x;
                            }
                            if ((ptcl.unique & 0x20000) == 0) {
                                uv0.y = uv_max.y;
                                uv1.y = uv_min.y;
                            }
                            else {
                                uv0.y = uv_min.y;
                                uv1.y = uv_max.y;
                            }
                            // The local position takes the transform scale only when GetTRS
                            // reports one, and is then turned by the rotation matrix.
                            if (scaled) {
                                pos.x = ptcl.pos.x * scale.x;
                                pos.y = ptcl.pos.y * scale.y;
                                pos.z = ptcl.pos.z * scale.z;
                            }
                            else {
                                pos = ptcl.pos;
                            }
                            rot_mtx.GetRotate(out pos, ref pos);
                            base.Rot2Vec(ref right, ref up, ref rot_mtx);
                            pos.x += trans.x;
                            pos.y += trans.y;
                            pos.z += trans.z;
                            // fall = age(age+1)/2, the sum 1+2+…+age, so the drop grows roughly
                            // with the square of age: age 4 gives 10 and age 16 gives 136. At age
                            // 16 that is 2.72 units when fv0 has length 0.02. The drop is
                            // recomputed from total age each frame rather than accumulated, and it
                            // is added after rotation.
                            float age = ptcl.frame;
                            float fall = (age * 0.5f) * (age + 1f);
                            pos.x += fall * ptcl.fv0.x;
                            pos.y += fall * ptcl.fv0.y;
                            pos.z += fall * ptcl.fv0.z;
                            pos.x -= trans.x;
                            pos.y -= trans.y;
                            pos.z -= trans.z;
                            // The quad extents also take the transform scale and become the
                            // lengths of right and up for SetVtxPos.
                            float width = size.x * scale.x;
                            float height = size.y * scale.y;
                            right.x *= width;
                            right.y *= width;
                            right.z *= width;
                            up.x *= height;
                            up.y *= height;
                            up.z *= height;
                            base.SetVtxPos(vtx_idx, ref pos, ref right, ref up);
                            rymFXParticle2Base.SetVtxUV(uvs, vtx_idx, ref uv0, ref uv1);
                            rymFXParticle2Base.SetVtxColor(colors, vtx_idx, ref col);
                            if (--left_num == 0) {
                                break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A fixed pool of 16 particles with its first vertex index. Slot i draws vertices idx_top
        /// + 4i, so a block covers 64 (0x40) vertices.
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
            /// float.MaxValue means free, a negative value means just spawned, and 0–16 is the age.
            /// </summary>
            public float frame = float.MaxValue;
            /// <summary>
            /// Fall vector in oriented world terms, scaled by the emitter scale unless that scale
            /// was 1.
            /// </summary>
            public Vector3 fv0;
            public Vector3 init_pos;
            public Vector3 pos;
            public float scale_x;
            public float scale_y;
            public Vector3 speed;
            /// <summary>
            /// Random bits that choose the UV flips.
            /// </summary>
            public uint unique;
            /// <summary>
            /// Outward speed per frame, used by P as the movement multiplier.
            /// </summary>
            public float w0;
        }
    }
}
