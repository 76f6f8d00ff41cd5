/*
 * Drives a pool of up to 48 grey-tinted quads spawned over an elliptical patch with depth around
 * the emitter. They drift outward at a slowing rate, dip to half size and grow back, and fade in
 * and out. Update calls Emit, which spawns three particles every two frames into free slots of
 * three 16-slot blocks while the plug is enabled and CanEmit allows. Emit then always calls
 * UpdateVertex, which ages, moves or retires each live particle and writes its quad; Update then
 * copies the vertex and UV arrays to the mesh. A slot is free when its frame holds float.MaxValue,
 * and the block's use_count and the base m_active_num change together on each claim and release.
 * Each quad shows the whole texture, mirrored per particle by two random bits, and Init must run
 * before Update.
 */
namespace eel {
    using rhyme;
    using System;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    internal class EeL_btl_crumble01_km03_a02p0 : rymFXParticle2Base
    {
        /// <summary>
        /// Three blocks of 16 slots, 48 in all. Block b owns the 64 vertices starting at 64 * b.
        /// </summary>
        private EeL_btl_crumble01_km03_a02p0.Block[] m_blocks;

        /// <summary>
        /// Only the array is allocated; the blocks themselves are created in Init.
        /// </summary>
        public EeL_btl_crumble01_km03_a02p0() : base(0)
        {
            this.m_blocks = new EeL_btl_crumble01_km03_a02p0.Block[3];
        }

        public override void Init()
        {
            this.m_max_ptcl_num = 0x2d;
            // Template UVs are all zero. UpdateVertex writes the real ones each frame.
            Vector2[] uvs = new Vector2[4];
            uvs[0] = new Vector2(0f, 0f);
            uvs[1] = new Vector2(0f, 0f);
            uvs[2] = new Vector2(0f, 0f);
            uvs[3] = new Vector2(0f, 0f);
            // 48 matches three blocks of 16 slots. The mesh colour is a grey tint times the plug's
            // real_color, the same tint UpdateVertex applies again each frame.
            base.InitMesh(0x30, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * base.m_plug.real_color, uvs);
            for (int i = 0; i < 3; i++)
            {
                // Block i starts at vertex 64 * i: 0, 64 and 128.
                this.m_blocks[i] = new EeL_btl_crumble01_km03_a02p0.Block(i * 0x40);
            }
        }

        /// <summary>
        /// Vertex and UV arrays are assigned only after Emit has rebuilt them.
        /// </summary>
        public override void Update(Camera camera, float elapsed_frame)
        {
            this.Emit(elapsed_frame, base.m_fx.GetCurFrame(), true);
            base.m_mesh.vertices = base.m_verts;
            base.m_mesh.uv = base.m_uvs;
        }

        private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float frame = cur_frame - base.m_plug.start;
            bool enable = base.m_plug.IsEnable(cur_frame);
            if (enable && base.CanEmit())
            {
                // Countdown kept across calls. Elapsed frames are subtracted and each burst adds
                // 2, so a burst of three is due every 2 frames, and a long frame runs several
                // back-dated bursts.
                base.m_emit_frame -= elapsed_frame;
                if (base.m_emit_frame <= 0f)
                {
                    // Only the emitter position is read at spawn. Rotation and scale are applied
                    // at draw time in UpdateVertex.
                    Vector3 position = base.m_plug.transform.position;
                    while (base.m_emit_frame <= 0f)
                    {
                        float t = frame / base.m_plug.frame_num;
                        int count = 3;
                        // How far overdue this burst is. Each particle starts at minus this age
                        // and is skipped if that age already exceeds its lifetime.
                        float overshoot = -base.m_emit_frame;
                        for (; count > 0; count--)
                        {
                            // Lifetime is 45 frames plus GetFloatSymmetry(15).
                            float life = 45f + base.m_rand.GetFloatSymmetry(15f);
                            if (overshoot <= life)
                            {
                                Ptcl ptcl = null;
                                int find_x = base.m_find_x;
                                int find_y = base.m_find_y;
                                // Scans up to all 48 slots across the three blocks. When all are
                                // live, ptcl stays null and the particle is dropped.
                                int rest = 0x30;
                                while (rest > 0)
                                {
                                    Block block = this.m_blocks[find_y];
                                    while (find_x < 0x10)
                                    {
                                        // float.MaxValue marks a free slot. Claiming one raises
                                        // both the block's use_count and the shared m_active_num,
                                        // which UpdateVertex lowers again on retirement.
                                        if (block.ptcls[find_x].frame == 3.402823E+38f)
                                        {
                                            ptcl = block.ptcls[find_x];
                                            block.use_count += 1;
                                            base.m_active_num += 1;
                                            base.m_find_x = find_x + 1;
                                            base.m_find_y = find_y;
                                            rest = 0;
                                            break;
                                        }
                                        find_x += 1;
                                        rest -= 1;
                                    }
                                    find_x = 0;
                                    // Wraps the block index from 2 back to 0.
                                    if ((find_y += 1) >= 3)
                                    {
                                        find_y = 0;
                                    }
                                }
                                base.m_find_x = find_x;
                                base.m_find_y = find_y;
                                if (ptcl != null)
                                {
                                    ptcl.life = life;
                                    ptcl.frame = -overshoot;
                                    ptcl.init_pos = position;
                                    float sin;
                                    float cos;
                                    // The angle comes from GetFloat(pi). Taking the square root of
                                    // the radius draw favours larger radii, which balances the
                                    // larger area near the rim.
                                    rymSinCos.Get(base.m_rand.GetFloat(3.141593f), out sin, out cos);
                                    float r = rymUtil.FastSqrt(base.m_rand.GetFloat());
                                    // Elliptical offset: x reaches at most 0.1 * r and y at most
                                    // 0.75 * r.
                                    ptcl.pos.x = (0.1f * r) * sin;
                                    ptcl.pos.y = (0.75f * r) * cos;
                                    r *= 1.570796f;
                                    float sin_r;
                                    float cos_r;
                                    rymSinCos.Get(r, out sin_r, out cos_r);
                                    // Signed depth factor whose magnitude is shaped as 1 - r^2.
                                    // Example: a draw of 0.5 gives 0.75, -0.5 gives -0.75, and 0
                                    // gives +1.
                                    r = base.m_rand.GetFloatSymmetry();
                                    if (r >= 0f)
                                    {
                                        r = 1f - (r * r);
                                    }
                                    else
                                    {
                                        r = -1f + (r * r);
                                    }
                                    // Depth range narrows with radius: the sqrt of the cosine of
                                    // radius * pi/2 tapers to zero at the rim, and the 1 - r^2
                                    // shaping pushes samples toward ±2.5.
                                    ptcl.pos.z = (2.5f * r) * rymUtil.FastSqrt(cos_r);
                                    // Spin about z is drawn around pi/2 with a spread of 3*pi/2
                                    // either way.
                                    float rz = 1.570796f + base.m_rand.GetFloatSymmetry(4.712389f);
                                    rymUtil.QuaternionZXY(out ptcl.rot, rz, 0f, 0f);
                                    // The drift direction points out along the start offset and
                                    // then gets up to pi/6 of random turn per axis. A zero offset
                                    // leaves a zero direction, as Unity's Normalize does for tiny
                                    // vectors.
                                    ptcl.speed = ptcl.pos;
                                    ptcl.speed.Normalize();
                                    rymUtil.RotateZXY(ref ptcl.speed, base.m_rand.GetFloatSymmetry(0.523599f), base.m_rand.GetFloatSymmetry(0.523599f), base.m_rand.GetFloatSymmetry(0.523599f));
                                    // One offset feeds both axes, so each quad keeps equal width
                                    // and height, around 1.
                                    float size = base.m_rand.GetFloatSymmetry(0.25f);
                                    float scale_x = 1f + size;
                                    float scale_y = 1f + size;
                                    ptcl.scale_x = scale_x;
                                    ptcl.scale_y = scale_y;
                                    // Random bits; bits 16 and 17 later pick horizontal and
                                    // vertical mirroring.
                                    ptcl.unique = base.m_rand.GetUIntMax();
                                }
                            }
                        }
                        // Schedules the next burst 2 frames later.
                        base.m_emit_frame += 2f;
                    }
                }
            }
            // Runs on every call, so particles keep aging and retiring after emission stops.
            this.UpdateVertex(elapsed_frame);
        }

        /// <summary>
        /// Ages and moves each live particle and retires those past their lifetime. It writes quad
        /// positions, full-texture UVs, and the tinted colour with an age-based alpha.
        /// </summary>
        private void UpdateVertex(float elapsed_frame)
        {
            Vector3 emit_scale;
            Quaternion rotation;
            Vector3 emit_pos;
            Vector3 right;
            Vector3 pos;
            Vector3 up;
            rymMatrix3x3 rot_mat;
            // GetTRS gives the emitter's position, scale and rotation matrix. pos, right and up
            // are reused as per-particle scratch.
            bool scaled = base.GetTRS(out emit_pos, out rotation, out emit_scale, out rot_mat, out pos, out right, out up);
            // When elapsed_frame is 0 or less, nothing ages or moves and quads are rebuilt from
            // stored state.
            bool is_update = elapsed_frame > 0f;
            Vector2 uv_min = new Vector2(0f, 0f);
            Vector2 uv_max = new Vector2(1f, 1f);
            Vector2 uv_a = new Vector2();
            Vector2 uv_b = new Vector2();
            Color real_color = base.m_plug.real_color;
            Color color = new Color();
            // Setting m_update_color makes update_color true below. Every live quad therefore gets
            // its full colour, including its per-particle alpha, on each call.
            base.m_update_color = true;
            // Grey tint matching the one used in Init.
            color.r = real_color.r * 0.502935f;
            color.g = real_color.g * 0.502935f;
            color.b = real_color.b * 0.491194f;
            bool update_color = base.m_plug.update_color || base.m_update_color;
            Quaternion q = new Quaternion();
            Vector3 scale = new Vector3(1f, 1f, 1f);
            Vector2[] uvs = base.m_uvs;
            Color[] colors = base.m_colors;
            foreach (Block block in this.m_blocks)
            {
                // Null only before Init.
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    int remain = block.use_count;
                    for (int i = 15; i >= 0; i--)
                    {
                        float step;
                        Ptcl ptcl = block.ptcls[i];
                        // float.MaxValue in frame marks a free slot. Live particles are visited
                        // from high index to low until remain reaches zero.
                        if (ptcl.frame != 3.402823E+38f)
                        {
                            // First of this slot's four vertices. Example: block 2, slot 5 gives
                            // 128 + 20 = 148.
                            int idx = block.idx_top + (i << 2);
                            float rate;
                            if (!is_update)
                            {
                                rate = ptcl.frame / ptcl.life;
                            }
                            else
                            {
                                // A particle at frame 0 or later ages by elapsed_frame. A
                                // back-dated one (negative frame) jumps to its overdue age, which
                                // is also its first movement step.
                                if (ptcl.frame >= 0f)
                                {
                                    step = elapsed_frame;
                                    ptcl.frame += step;
                                }
                                else
                                {
                                    step = -ptcl.frame;
                                    ptcl.frame = step;
                                }
                                // Past its lifetime, the quad is cleared and the slot marked free.
                                // Both counters drop, and remain counts it as visited.
                                if (ptcl.frame > ptcl.life)
                                {
                                    base.ClearVtx(idx);
                                    ptcl.frame = 3.402823E+38f;
                                    block.use_count -= 1;
                                    base.m_active_num -= 1;
                                    remain -= 1;
                                    if (remain == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                rate = ptcl.frame / ptcl.life;
                                float move_rate;
                                // Ease-out: ease = rate * (2 - rate), so move_rate = 0.04 * (1 -
                                // rate)^2 and drift slows to a stop at end of life. Example: at
                                // rate 0.5 ease is 0.75 and the step is 0.01 per frame.
                                float ease = rate;
                                ease = -ease * (ease - 2f);
                                move_rate = 0.04f + (-0.04f * ease);
                                step *= move_rate;
                                ptcl.pos.x += ptcl.speed.x * step;
                                ptcl.pos.y += ptcl.speed.y * step;
                                ptcl.pos.z += ptcl.speed.z * step;
                            }
                            q = ptcl.rot;
                            float scl_x;
                            float scl_y;
                            float scale_t = rate;
                            // Size drops from 100% to 50% over the first 10% of life, then grows
                            // back to 100% by the end. Example: at rate 0.55 the factor is 0.75.
                            if (scale_t < 0.1f)
                            {
                                scale_t *= 10f;
                                scl_x = 1f + (-0.5f * scale_t);
                                scl_y = 1f + (-0.5f * scale_t);
                            }
                            else
                            {
                                // 1.111111 is 1 / 0.9, remapping rates 0.1 to 1 onto 0 to 1.
                                scale_t = (scale_t - 0.1f) * 1.111111f;
                                scl_x = 0.5f + (0.5f * scale_t);
                                scl_y = 0.5f + (0.5f * scale_t);
                            }
                            scale.x = ptcl.scale_x * scl_x;
                            scale.y = ptcl.scale_y * scl_y;
                            float alpha;
                            float alpha_t = rate;
                            // Alpha fades in linearly over the first 20% of life, then fades out
                            // linearly to zero at the end. Example: at rate 0.6 alpha is 0.5.
                            if (alpha_t < 0.2f)
                            {
                                alpha_t *= 5f;
                                alpha = alpha_t;
                            }
                            else
                            {
                                // 1.25 is 1 / 0.8, remapping rates 0.2 to 1 onto 0 to 1.
                                alpha_t = (alpha_t - 0.2f) * 1.25f;
                                alpha = 1f - alpha_t;
                            }
                            // Alpha scales the plug's own alpha; rgb stays at the tinted value.
                            color.a = real_color.a * alpha;
                            // Each quad shows the full 0 to 1 texture. A clear bit 16 or 17 puts
                            // the high coordinate in uv_a, which mirrors that axis.
                            if ((ptcl.unique & 0x10000) == 0)
                            {
                                uv_a.x = uv_max.x;
                                uv_b.x = uv_min.x;
                            }
                            else
                            {
                                uv_a.x = uv_min.x;
                                uv_b.x = uv_max.x;
                            }
                            if ((ptcl.unique & 0x20000) == 0)
                            {
                                uv_a.y = uv_max.y;
                                uv_b.y = uv_min.y;
                            }
                            else
                            {
                                uv_a.y = uv_min.y;
                                uv_b.y = uv_max.y;
                            }
                            // When GetTRS reports scaling, the local offset is scaled by
                            // emit_scale before rotation.
                            if (scaled)
                            {
                                pos.x = ptcl.pos.x * emit_scale.x;
                                pos.y = ptcl.pos.y * emit_scale.y;
                                pos.z = ptcl.pos.z * emit_scale.z;
                            }
                            else
                            {
                                pos = ptcl.pos;
                            }
                            // The current emitter rotation is applied, so the pattern turns with
                            // the emitter. There is no separate velocity term; all motion is the
                            // drift already added to pos.
                            rot_mat.GetRotate(out pos, ref pos);
                            pos.x += emit_pos.x;
                            pos.y += emit_pos.y;
                            pos.z += emit_pos.z;
                            // right and up come from the particle's spin quaternion. Adding and
                            // then removing emit_pos leaves pos as the rotated local offset.
                            base.Rot2VecBB(out right, out up, ref q);
                            pos.x -= emit_pos.x;
                            pos.y -= emit_pos.y;
                            pos.z -= emit_pos.z;
                            // Quad size is the aged particle size times the emitter scale per
                            // axis.
                            float size_x = scale.x * emit_scale.x;
                            float size_y = scale.y * emit_scale.y;
                            right.x *= size_x;
                            right.y *= size_x;
                            right.z *= size_x;
                            up.x *= size_y;
                            up.y *= size_y;
                            up.z *= size_y;
                            // Writes the quad's corners, UVs and colour at idx.
                            base.SetVtxPos(idx, ref pos, ref right, ref up);
                            SetVtxUV(uvs, idx, ref uv_a, ref uv_b);
                            if (update_color)
                            {
                                SetVtxColor(colors, idx, ref color);
                            }
                            else
                            {
                                SetVtxAlpha(colors, idx, ref color);
                            }
                            remain -= 1;
                            if (remain == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A fixed group of 16 particle slots sharing one contiguous run of 64 mesh vertices.
        /// </summary>
        private class Block
        {
            /// <summary>
            /// Count of slots whose frame is not float.MaxValue. The block is skipped when it is
            /// zero.
            /// </summary>
            public int use_count = 0;
            /// <summary>
            /// First vertex of slot 0; slot i starts at idx_top + 4 * i.
            /// </summary>
            public int idx_top;
            public EeL_btl_crumble01_km03_a02p0.Ptcl[] ptcls = new EeL_btl_crumble01_km03_a02p0.Ptcl[0x10];

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 0x10; i++)
                {
                    this.ptcls[i] = new EeL_btl_crumble01_km03_a02p0.Ptcl();
                }
            }
        }

        /// <summary>
        /// Per-slot state, reused across spawns.
        /// </summary>
        private class Ptcl
        {
            /// <summary>
            /// Age in frames. float.MaxValue marks a free slot, and a negative value is a pending
            /// back-dated age set by Emit.
            /// </summary>
            public float frame = 3.402823E+38f;
            /// <summary>
            /// Local offset from the emitter, moved each update by the drift step.
            /// </summary>
            public Vector3 pos;
            public Vector3 init_pos;
            public float life;
            /// <summary>
            /// Unit drift direction fixed at spawn.
            /// </summary>
            public Vector3 speed;
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            public uint unique;
        }
    }
}
