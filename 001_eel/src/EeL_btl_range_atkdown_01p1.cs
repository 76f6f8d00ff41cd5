/*
 * Runs a particle effect in which Update calls E to spawn particles on an 8-frame timer, and E
 * finishes by calling P to advance and draw every live particle. The slots sit in a single 16-slot
 * Block; a slot is free when its frame is float.MaxValue, and use_count and m_active_num follow
 * the live count. Each particle starts at the local origin, accelerates along -z, stretches from
 * wide to tall, and runs through a colour curve in which red fades early while green and blue stay
 * equal. Init has to run first, because it creates the mesh and the block.
 */
namespace eel {
    using UnityEngine;
    using rhyme;

    internal class EeL_btl_range_atkdown_01p1 : rymFXParticle2Base {
        /// <summary>
        /// A single block is allocated, and the slot search wraps find_y back to 0 whenever it
        /// reaches 1, so only this block is ever searched.
        /// </summary>
        private EeL_btl_range_atkdown_01p1.Block[] m_blocks = new EeL_btl_range_atkdown_01p1.Block[1];

        public EeL_btl_range_atkdown_01p1() : base(1) {
        }
        public override void Init() {
            // Two, which fits one spawn every 8 frames against a 16-frame life.
            this.m_max_ptcl_num = 2;
            // These corner UVs are written only here. P leaves UVs alone and Update uploads only
            // vertices, so each quad keeps the full texture.
            Vector2[] uvs = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            base.InitMesh(0x10, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
            for (int i = 0; i < 1; i++) {
                // Each slot owns four consecutive vertices starting at idx_top + 4i, so 16 slots
                // need 64 (0x40) vertices per block.
                this.m_blocks[i] = new EeL_btl_range_atkdown_01p1.Block(i * 0x40);
            }
        }

        /// <summary>
        /// E does both spawning and simulation. The vertex array is then reassigned to the mesh so
        /// that the positions written this frame take effect.
        /// </summary>
        public override void Update(Camera camera, float elapsed_frame) {
            this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
            this.m_mesh.vertices = this.m_verts;
        }

        private void E(float elapsed_frame, float cur_frame, bool enable_skip) {
            float local_frame = cur_frame - this.m_plug.start;
            bool isActive = this.m_plug.IsEnable(cur_frame);
            if (isActive && base.CanEmit()) {
                // Countdown to the next spawn. A value at or below zero means a spawn is due, and
                // its magnitude is the lateness in frames.
                this.m_emit_frame -= elapsed_frame;
                if (this.m_emit_frame <= 0f) {
                    Vector3 position = this.m_plug.transform.position;
                    // Adds 8 per pass so that a long step spawns every particle it skipped.
                    // Example: starting at 2 with elapsed 20 gives -18; the first pass is skipped
                    // as more than 16 late, the second spawns at lateness 10, and then -2 + 8 = 6
                    // stops the loop.
                    while (this.m_emit_frame <= 0f) {
                        float rate = local_frame / this.m_plug.frame_num;
                        float late_frame = -this.m_emit_frame;
                        // Spawns later than the 16-frame lifetime are dropped, because they would
                        // already be expired.
                        if (late_frame <= 16f) {
                            Ptcl ptcl = null;
                            int find_x = this.m_find_x;
                            int find_y = this.m_find_y;
                            // The scan covers up to 16 slots once each: from find_x to slot 15,
                            // then from slot 0 with the remaining tries. Finding nothing leaves
                            // ptcl null, and the spawn is lost.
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
                                // A negative frame tells P that this particle is new. P replaces
                                // it with the positive lateness and moves the particle by that
                                // amount on the first pass.
                                ptcl.frame = -late_frame;
                                ptcl.init_pos = position;
                                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                                ptcl.speed.x = 0f;
                                ptcl.speed.y = 0f;
                                ptcl.speed.z = -1f;
                                // Both axes share one random offset, so the base size is square
                                // around 6 before P's shape curve applies.
                                float size_var = this.m_rand.GetFloatSymmetry(1f);
                                float scale_x = 6f + size_var;
                                float scale_y = 6f + size_var;
                                ptcl.scale_x = scale_x;
                                ptcl.scale_y = scale_y;
                            }
                        }
                        this.m_emit_frame += 8f;
                    }
                }
            }
            // P runs whether or not spawning is enabled, so existing particles keep animating
            // until they expire.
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
            bool scaled = base.GetTRS(out trans, out rot, out scale, out rot_mtx, out pos, out right, out up);
            // A non-positive step freezes ages and positions, and the quads are only redrawn.
            bool advance = elapsed_frame > 0f;
            Color real_color = this.m_plug.real_color;
            Color col = new Color();
            this.m_update_color = true;
            col.a = real_color.a;
            Vector3 base_right = new Vector3(1f, 0f, 0f);
            Vector3 forward = new Vector3(0f, 0f, 1f);
            Vector3 size = new Vector3(1f, 1f, 1f);
            Vector2[] uvs = this.m_uvs;
            Color[] colors = this.m_colors;
            foreach (EeL_btl_range_atkdown_01p1.Block block in this.m_blocks) {
                if (block == null) {
                    break;
                }
                if (block.use_count > 0) {
                    // The downward scan stops once left_num, the count of live particles not yet
                    // visited, reaches 0.
                    int left_num = block.use_count;
                    for (int i = 15; i >= 0; i--) {
                        EeL_btl_range_atkdown_01p1.Ptcl ptcl = block.ptcls[i];
                        if (ptcl.frame != float.MaxValue) {
                            int vtx_idx = block.idx_top + (i << 2);
                            float t;
                            if (advance) {
                                float frame;
                                // Running particles age by elapsed_frame. A fresh one, whose frame
                                // is negative, takes its lateness as both its age and its movement
                                // step. One spawned on time has frame 0 and ages by elapsed_frame
                                // right away.
                                if (ptcl.frame >= 0f) {
                                    frame = elapsed_frame;
                                    ptcl.frame += frame;
                                }
                                else {
                                    frame = -ptcl.frame;
                                    ptcl.frame = frame;
                                }
                                // After 16 frames the quad is cleared, the slot is marked free
                                // with float.MaxValue, and both counters are decremented so they
                                // keep matching the live slots.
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
                                // t is the age as a fraction of the 16-frame life: 0.0625 is 1/16,
                                // so age 8 gives 0.5.
                                t = ptcl.frame * 0.0625f;
                                // Speed rises with 2t². At age 4 (t = 0.25) a 1-frame step moves
                                // 0.125 units along -z.
                                float speed_rate = (2f * t) * t;
                                frame *= speed_rate;
                                ptcl.pos.x += ptcl.speed.x * frame;
                                ptcl.pos.y += ptcl.speed.y * frame;
                                ptcl.pos.z += ptcl.speed.z * frame;
                            }
                            else {
                                t = ptcl.frame * 0.0625f;
                            }
                            // Right is x and up is z, so the quad lies in the x–z plane,
                            // lengthwise along its motion.
                            right = base_right;
                            up = forward;
                            float t_sq = t;
                            t_sq *= t_sq;
                            // Width factor goes from 1 to 0.1 and height factor from 0.5 to 2. At
                            // t = 0.25 they are 0.94375 and 0.59375.
                            float x = 1f + (-0.9f * t_sq);
                            float y = 0.5f + (1.5f * t_sq);
                            size.x = ptcl.scale_x * x;
                            size.y = ptcl.scale_y * y;
                            float seg_t = t;
                            float vc;
                            // The curve has joins at t = 0.2 and 0.5, with seg_t rescaled to 0–1
                            // in each segment. Red rises to 0.127202 and falls back to 0 by the
                            // second join. Green and blue stay equal: they rise to 1, ease to
                            // 0.753425, then fall to 0. Example: t = 0.35 gives seg_t 0.5, red
                            // 0.063601 and green/blue 0.876713.
                            if (seg_t < 0.2f) {
                                seg_t *= 5f;
                                vc = 0.127202f * seg_t;
                                col.g = seg_t;
                                col.b = seg_t;
                            }
                            else if (seg_t < 0.5f) {
                                seg_t = (seg_t - 0.2f) * 3.333333f;
                                vc = 0.127202f + (-0.127202f * seg_t);
                                col.g = 1f + (-0.246575f * seg_t);
                                col.b = 1f + (-0.246575f * seg_t);
                            }
                            else {
                                seg_t = (seg_t - 0.5f) * 2f;
                                vc = 0f;
                                col.g = 0.753425f + (-0.753425f * seg_t);
                                col.b = 0.753425f + (-0.753425f * seg_t);
                            }
                            // Curve values are multiplied by the plug colour, and alpha keeps the
                            // plug alpha for the whole life.
                            col.r = real_color.r * vc;
                            col.g = real_color.g * col.g;
                            col.b = real_color.b * col.b;
                            // The local offset takes the transform scale only when GetTRS reports
                            // one, and is then turned by the transform's rotation matrix.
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
                            pos.x -= trans.x;
                            pos.y -= trans.y;
                            pos.z -= trans.z;
                            // Quad width and height also take the transform scale, and become the
                            // lengths of right and up that SetVtxPos uses to place the corners.
                            float width = size.x * scale.x;
                            float height = size.y * scale.y;
                            right.x *= width;
                            right.y *= width;
                            right.z *= width;
                            up.x *= height;
                            up.y *= height;
                            up.z *= height;
                            base.SetVtxPos(vtx_idx, ref pos, ref right, ref up);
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
        /// A pool of 16 particles with its first vertex index. use_count rises in E on each spawn
        /// and falls in P on each expiry.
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
            /// float.MaxValue means free, a negative value means just spawned, and 0–16 is the age
            /// in frames.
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
