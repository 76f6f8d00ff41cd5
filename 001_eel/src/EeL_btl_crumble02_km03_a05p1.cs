/*
 * Runs a billboard particle emitter. Each Update call first runs Emit, which spawns batches of
 * particles from the plug's transform while the plug is enabled. It then runs UpdateParticles,
 * which ages, moves and retires particles and writes their quads into the shared vertex, UV and
 * color arrays. Update then pushes the vertices and UVs to the mesh. Particles live in six fixed
 * blocks of sixteen reusable slots, where a frame of float.MaxValue marks a free slot and each
 * block's use_count lets the scan stop early. Emit must run before UpdateParticles in the same
 * call, because new particles carry a negative frame that the update turns into catch-up age.
 */
namespace eel
{
    using System;
    using UnityEngine;
    using rhyme;

    internal class EeL_btl_crumble02_km03_a05p1 : rymFXParticle2Base
    {
        public EeL_btl_crumble02_km03_a05p1() : base(1)
        {
        }

        /// <summary>
        /// Applies a flat tint of 0.502935 per RGB channel times the plug's real_color and creates
        /// the six slot blocks. Block i starts at vertex i * 64 because each of its 16 slots owns
        /// four consecutive vertices, so block 5 covers vertices 320 to 383.
        /// </summary>
        public override void Init()
        {
            this.m_max_ptcl_num = 90u;
            // Four all-zero UV entries; per-particle UVs are rewritten on every update by
            // SetVtxUV.
            Vector2[] uvs = new[]
                                {
                                    default(Vector2),
                                    new Vector2(0f, 0f),
                                    new Vector2(0f, 0f),
                                    new Vector2(0f, 0f)
                                };
            base.InitMesh(96, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * this.m_plug.real_color, uvs);
            for (int i = 0; i < 6; i++)
            {
                this.m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            this.Emit(elapsed_frame, this.m_fx.GetCurFrame());
            this.m_mesh.vertices = this.m_verts;
            this.m_mesh.uv = this.m_uvs;
        }

        /// <summary>
        /// Spawns on a fixed 2-frame cadence only while the plug is enabled and CanEmit allows it.
        /// UpdateParticles at the end runs on every call, so existing particles keep aging after
        /// emission stops.
        /// </summary>
        private void Emit(float elapsed_frame, float cur_frame)
        {
            float local_frame = cur_frame - this.m_plug.start;
            bool enable = this.m_plug.IsEnable(cur_frame);
            if (enable && this.CanEmit())
            {
                // m_emit_frame is a countdown carried across calls; once it goes negative, its
                // magnitude is how many frames late the next batch is.
                this.m_emit_frame -= elapsed_frame;
                
                if (m_emit_frame <= 0f)
                {
                    // Position, rotation and lossy scale are read once per call and shared by
                    // every particle spawned in it.
                    var pos = m_plug.transform.position;

                    {
                        var rot = m_plug.transform.rotation;

                        var rotmat = new rymMatrix3x3();
                        rotmat.FromQuaternion(ref rot);

                        var scale = m_plug.transform.lossyScale;
                        // A lossy scale within 0.000001 of 1 on all three axes is flagged by
                        // setting scale.x to float.MaxValue. The spawn code reads that flag to
                        // skip multiplying the drift vectors; any other scale multiplies them per
                        // axis.
                        if (Mathf.Abs(1f - scale.x) < 0.000001f && Mathf.Abs(1f - scale.y) < 0.000001f && Mathf.Abs(1f - scale.z) < 0.000001f)
                        {
                            scale.x = float.MaxValue;
                        }


                        // One batch per 2-frame step until the countdown is positive again.
                        // Example: a countdown of 0 and elapsed_frame 5 gives -5, so batches spawn
                        // with over 5, 3 and 1, and the countdown ends at 1.
                        while (m_emit_frame <= 0f)
                        {
                            float rate = local_frame / m_plug.frame_num;

                            // Each batch tries to place six particles, and every one draws its own
                            // life of 45 ± 15 frames.
                            for (int i = 6; i > 0; --i)
                            {
                                float life = (45f + m_rand.GetFloatSymmetry(15f));
                                float over = -m_emit_frame;
                                // A particle whose lateness already exceeds its life would be born
                                // expired, so it is skipped without taking a slot.
                                if (over <= life)
                                {
                                    Ptcl particle = null;
                                    int find_x = m_find_x;
                                    int find_y = m_find_y;
                                    // Ring search from the stored cursor across blocks, wrapping
                                    // from block 5 to 0. It stops at the first free slot or once
                                    // at least 96 slots have been checked, in which case particle
                                    // stays null and this spawn is dropped.
                                    int max_loop = 96;
                                    do
                                    {
                                        var block = this.m_blocks[find_y];
                                        for (; find_x < 16; find_x++)
                                        {
                                            // float.MaxValue is both the Ptcl default and the
                                            // value written on retirement, so it marks a free
                                            // slot.
                                            if (block.ptcls[find_x].frame == float.MaxValue)
                                            {
                                                particle = block.ptcls[find_x];
                                                block.use_count++;
                                                this.m_active_num++;
                                                this.m_find_x = find_x + 1;
                                                this.m_find_y = find_y;
                                                max_loop = 0;
                                                break;
                                            }
                                            --max_loop;
                                        }
                                        find_x = 0;
                                        if (++find_y >= 6)
                                        {
                                            find_y = 0;
                                        }
                                    }
                                    while (max_loop > 0);
                                    // These run after every search, hit or miss, and replace the
                                    // cursor set at the hit. The inner loop has already reset
                                    // find_x to 0 and moved find_y on, so the next search begins
                                    // at slot 0 of the following block.
                                    this.m_find_x = find_x;
                                    this.m_find_y = find_y;
                                    if (particle != null)
                                    {
                                        particle.life = life;
                                        // A negative frame records how many frames ago the
                                        // particle should have been born. Example: over 3 gives
                                        // frame -3, which UpdateParticles turns into age 3 in this
                                        // same call.
                                        particle.frame = -over;
                                        particle.init_pos = pos;
                                        // fv0 is a per-frame drift of (0, 0.04, -0.04) taken
                                        // through the emitter rotation, then scaled per axis
                                        // unless the unit-scale flag is set.
                                        rotmat.GetRotate(out particle.fv0, 0f, 0.04f, -0.04f);
                                        if (scale.x != float.MaxValue)
                                        {
                                            particle.fv0.x *= scale.x;
                                            particle.fv0.y *= scale.y;
                                            particle.fv0.z *= scale.z;
                                        }
                                        // fv1 is (0, -0.002, 0) through the same rotation and
                                        // scale; UpdateParticles applies it as a velocity that
                                        // grows by fv1 every frame.
                                        rotmat.GetRotate(out particle.fv1, 0f, -0.002f, 0f);
                                        if (scale.x != float.MaxValue) {
                                            particle.fv1.x *= scale.x;
                                            particle.fv1.y *= scale.y;
                                            particle.fv1.z *= scale.z;
                                        }
                                        // The local start point lies in x ±1 and y ±0.25 on the z
                                        // = 0 plane.
                                        particle.pos.x = m_rand.GetFloatSymmetry(1f);
                                        particle.pos.y = m_rand.GetFloatSymmetry(0.25f);
                                        particle.pos.z = 0f;
                                        {
                                            var rotz = m_rand.GetFloatSymmetry(6.283185f);
                                            rymUtil.QuaternionZXY(out particle.rot, rotz, 0f, 0f);
                                        }
                                        // The outward direction is the normalized start point,
                                        // jittered by random rotations of up to ±0.523599 on each
                                        // axis. Unity's Normalize gives zero for a near-zero
                                        // vector, so such a particle gets no outward travel.
                                        particle.speed = particle.pos;
                                        particle.speed.Normalize();
                                        rymUtil.RotateZXY(ref particle.speed,
                                            m_rand.GetFloatSymmetry(0.523599f),
                                            m_rand.GetFloatSymmetry(0.523599f),
                                            m_rand.GetFloatSymmetry(0.523599f));
                                        {
                                            // Width and height are drawn separately, each 0.2 ±
                                            // 0.125, so quads need not be square.
                                            var scale_x = 0.2f + m_rand.GetFloatSymmetry(0.125f);
                                            var scale_y = 0.2f + m_rand.GetFloatSymmetry(0.125f);
                                            particle.scale_x = scale_x;
                                            particle.scale_y = scale_y;
                                        }
                                        // The random bits tested against 0x10000 and 0x20000 fix
                                        // this particle's UV mirroring for its whole life.
                                        particle.unique = m_rand.GetUIntMax();
                                    }
                                }
                            }
                            m_emit_frame += 2f;
                        }
                    }
                }
            }
            this.UpdateParticles(elapsed_frame);
        }

        /// <summary>
        /// Ages, moves and retires every live particle and rewrites its quad. With elapsed_frame
        /// &lt;= 0, nothing ages or moves, but the quads are still rebuilt from the stored state.
        /// </summary>
        private void UpdateParticles(float elapsed_frame)
        {
            Vector3 trs_t;
            Vector3 trs_s;
            Quaternion trs_r;
            rymMatrix3x3 trs_m;
            Vector3 right;
            Vector3 up;
            Vector3 trs_obj_b;
            // GetTRS supplies the translation, scale and rotation matrix used for every particle
            // below. Its bool result only decides whether local positions are multiplied by trs_s.
            bool get_trs = base.GetTRS(out trs_t, out trs_r, out trs_s, out trs_m, out right, out up, out trs_obj_b);
            bool advance = elapsed_frame > 0f;
            Vector2 uv_min = new Vector2(0f, 0f);
            Vector2 uv_max = new Vector2(1f, 1f);
            Vector2 uv0 = new Vector2();
            Vector2 uv1 = new Vector2();
            // The tint keeps the plug's alpha and is written only when the plug or this instance
            // asks for color updates.
            Color color = new Color(this.m_plug.real_color.r * 0.502935f, this.m_plug.real_color.g * 0.502935f, this.m_plug.real_color.b * 0.502935f, this.m_plug.real_color.a);
            bool update_color = this.m_plug.update_color || this.m_update_color;
            Quaternion rot = new Quaternion();
            Vector3 scale = new Vector3(1f, 1f, 1f);
            Vector2[] uvs = this.m_uvs;
            Color[] colors = this.m_colors;

            // Init fills blocks in order, so the first null entry ends the walk.
            foreach (Block block in this.m_blocks)
            {
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    // use_counter counts the live slots still to visit, so the reverse scan breaks
                    // as soon as the last one in the block is handled.
                    int use_counter = block.use_count;
                    for (int i = 15; i >= 0; i--)
                    {
                        Ptcl ptcl = block.ptcls[i];
                        if (ptcl.frame != float.MaxValue)
                        {
                            // Example: block 2, slot 5 gives 128 + 20 = 148.
                            int idx = block.idx_top + (i << 2);
                            float n;
                            float rate;
                            if (advance)
                            {
                                // A non-negative frame ages by elapsed_frame. A negative frame
                                // comes from this call's Emit and jumps straight to its lateness,
                                // so n is the step length used for movement.
                                if (ptcl.frame >= 0f)
                                {
                                    n = elapsed_frame;
                                    ptcl.frame += n;
                                }
                                else
                                {
                                    n = -ptcl.frame;
                                    ptcl.frame = n;
                                }
                                // An expired particle clears its quad and frees its slot.
                                // use_counter still drops so the early break stays correct.
                                if (ptcl.frame > ptcl.life)
                                {
                                    base.ClearVtx(idx);
                                    ptcl.frame = float.MaxValue;
                                    block.use_count--;
                                    this.m_active_num--;
                                    if (--use_counter == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                else
                                {
                                    float cur = ptcl.frame;
                                    rate = cur / ptcl.life;
                                    // Outward travel is 0.04 local units per frame along speed,
                                    // before scaling and rotation.
                                    float dist = 0.04f * n;

                                    ptcl.pos.x += ptcl.speed.x * dist;
                                    ptcl.pos.y += ptcl.speed.y * dist;
                                    ptcl.pos.z += ptcl.speed.z * dist;
                                }
                            }
                            else
                            {
                                n = ptcl.frame;
                                rate = n / ptcl.life;
                            }

                            {
                                rot = ptcl.rot;

                                float scale_x;
                                float scale_y;
                                {
                                    // Size shrinks by 0.8·rate². At rate 0.5 the factor is 0.8,
                                    // and at the end of life it is 0.2, so a 0.2-wide quad ends
                                    // near 0.04.
                                    float t = rate;
                                    t *= t;
                                    scale_x = 1f + -0.8f * t;
                                    scale_y = 1f + -0.8f * t;
                                    scale.x = ptcl.scale_x * scale_x;
                                    scale.y= ptcl.scale_y * scale_y;
                                }

                                // Swapping uv0 and uv1 mirrors the texture on that axis.
                                if ((ptcl.unique & 0x10000) == 0)
                                {
                                    uv0.x = uv_max.x;
                                    uv1.x = uv_min.x;
                                }
                                else
                                {
                                    uv0.x = uv_min.x;
                                    uv1.x = uv_max.x;
                                }
                                if ((ptcl.unique & 0x20000) == 0)
                                {
                                    uv0.y = uv_max.y;
                                    uv1.y = uv_min.y;
                                }
                                else
                                {
                                    uv0.y = uv_min.y;
                                    uv1.y = uv_max.y;
                                }

                                // The local point is scaled (only when get_trs is true), rotated
                                // by trs_m and then translated by trs_t.
                                Vector3 pos;
                                if (get_trs)
                                {
                                    pos.x = ptcl.pos.x * trs_s.x;
                                    pos.y = ptcl.pos.y * trs_s.y;
                                    pos.z = ptcl.pos.z * trs_s.z;
                                }
                                else
                                {
                                    pos = ptcl.pos;
                                }
                                trs_m.GetRotate(out pos, ref pos);

                                pos.x += trs_t.x;
                                pos.y += trs_t.y;
                                pos.z += trs_t.z;

                                {
                                    // Drift is added after the TRS, so fv0 and fv1 keep the
                                    // emitter rotation baked in at spawn and are not transformed
                                    // again.
                                    var age = ptcl.frame;
                                    pos.x += age * ptcl.fv0.x;
                                    pos.y += age * ptcl.fv0.y;
                                    pos.z += age * ptcl.fv0.z;
                                }

                                {
                                    var age = ptcl.frame;
                                    // age·(age+1)/2 equals 1 + 2 + … + age, the total offset of a
                                    // velocity that grows by fv1 each frame. Example: age 10 gives
                                    // 55, so an unrotated fv1 adds -0.11 on y.
                                    float delta_v = age * 0.5f * (age + 1f);
                                    pos.x += delta_v * ptcl.fv1.x;
                                    pos.y += delta_v * ptcl.fv1.y;
                                    pos.z += delta_v * ptcl.fv1.z;
                                }

                                base.Rot2VecBB(out right, out up, ref rot);

                                // Removing the translation leaves the written position relative to
                                // trs_t while keeping the rotation, scale and drift.
                                pos.x -= trs_t.x;
                                pos.y -= trs_t.y;
                                pos.z -= trs_t.z;

                                {
                                    // Quad edges are the particle's scale times trs_s.x and
                                    // trs_s.y.
                                    float width = scale.x * trs_s.x;
                                    float height = scale.y * trs_s.y;
                                    right.x *= width;
                                    right.y *= width;
                                    right.z *= width;
                                    up.x *= height;
                                    up.y *= height;
                                    up.z *= height;
                                }
                                base.SetVtxPos(idx, ref pos, ref right, ref up);
                                SetVtxUV(uvs, idx, ref uv0, ref uv1);

                                if (update_color)
                                {
                                    SetVtxColor(colors, idx, ref color);
                                }
                                if (--use_counter == 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Filled by Init; order matters because the update walk stops at the first null.
        /// </summary>
        private Block[] m_blocks = new Block[6];

        /// <summary>
        /// Reusable slot whose frame is float.MaxValue when free and otherwise is its age in
        /// frames. The frame is negative only between spawn and the first update.
        /// </summary>
        private class Ptcl
        {

            public Ptcl()
            {
            }

            /// <summary>
            /// Offset from the emitter in local space, before the TRS.
            /// </summary>
            public Vector3 pos;
            public Vector3 init_pos;
            public float life;
            public Vector3 speed;
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            public uint unique;

            /// <summary>
            /// Drift and per-frame pull, both already in emitter orientation and scale.
            /// </summary>
            public Vector3 fv0;
            public Vector3 fv1;
            public float frame = float.MaxValue;
        }

        /// <summary>
        /// Sixteen slots that share one vertex base; use_count lets empty blocks be skipped.
        /// </summary>
        private class Block
        {

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 16; i++)
                {
                    this.ptcls[i] = new Ptcl();
                }
            }

            public int use_count;

            /// <summary>
            /// First vertex of the block, set to i * 64 by Init.
            /// </summary>
            public int idx_top;

            public Ptcl[] ptcls = new Ptcl[16];
        }
    }
}
