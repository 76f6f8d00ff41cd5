/*
 * Drives a pool of up to 32 textured quads that spread outward from the emitter, drift, fall under
 * a constant pull, and shrink while cycling through a 4×4 texture atlas. Update calls Emit. While
 * the plug is enabled and CanEmit allows, Emit spawns two particles every two frames into free
 * slots of two 16-slot blocks. It then always calls UpdateVertex, which ages, moves or retires
 * each live particle and writes its quad. Update finally copies the vertex and UV arrays to the
 * mesh. A slot is free when its frame holds float.MaxValue, and each block's use_count and the
 * base m_active_num change together on every claim and release; Init must run before Update, since
 * Emit searches the blocks it creates.
 */
namespace eel
{
    using rhyme;
    using System;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    internal class EeL_btl_crumble01_km02_a06p3 : rymFXParticle2Base
    {
        /// <summary>
        /// Two blocks of 16 particle slots, 32 in all. Block b owns the 64 mesh vertices starting
        /// at 64 * b, four per slot.
        /// </summary>
        private EeL_btl_crumble01_km02_a06p3.Block[] m_blocks;

        /// <summary>
        /// Only the array is allocated here. The Block objects are created in Init, and until then
        /// UpdateVertex stops at the first null entry.
        /// </summary>
        public EeL_btl_crumble01_km02_a06p3() : base(3)
        {
            this.m_blocks = new EeL_btl_crumble01_km02_a06p3.Block[2];
        }

        public override void Init()
        {
            this.m_max_ptcl_num = 30;
            // All four template UVs are zero. The real atlas coordinates of each quad are written
            // per particle in UpdateVertex.
            Vector2[] uvs = new Vector2[4];
            uvs[0] = new Vector2(0f, 0f);
            uvs[1] = new Vector2(0f, 0f);
            uvs[2] = new Vector2(0f, 0f);
            uvs[3] = new Vector2(0f, 0f);
            // The 32 passed in matches the two blocks of 16 slots. The base colour is white
            // multiplied by the plug's real_color.
            base.InitMesh(0x20, new Color(1f, 1f, 1f, 1f) * base.m_plug.real_color, uvs);
            for (int i = 0; i < 2; i++)
            {
                // idx_top gives each block its first vertex: 0 for block 0 and 64 for block 1,
                // since 16 slots use 4 vertices each.
                this.m_blocks[i] = new EeL_btl_crumble01_km02_a06p3.Block(i * 0x40);
            }
        }

        /// <summary>
        /// Origins of the 16 cells of a 4×4 atlas, each cell 0.25 wide and tall. Cells run left to
        /// right along a row, and rows run from the top (y 0.75) to the bottom (y 0). UpdateVertex
        /// picks one by particle age.
        /// </summary>
        private static Vector2[] ms_uvs = new Vector2[] { new Vector2(0f, 0.75f), new Vector2(0.25f, 0.75f), new Vector2(0.5f, 0.75f), new Vector2(0.75f, 0.75f), new Vector2(0f, 0.5f), new Vector2(0.25f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.75f, 0.5f), new Vector2(0f, 0.25f), new Vector2(0.25f, 0.25f), new Vector2(0.5f, 0.25f), new Vector2(0.75f, 0.25f), new Vector2(0f, 0f), new Vector2(0.25f, 0f), new Vector2(0.5f, 0f), new Vector2(0.75f, 0f) };
        
        /// <summary>
        /// Emit both spawns particles and rebuilds the vertex data, so the vertex and UV arrays are
        /// copied to the mesh only after it returns.
        /// </summary>
        public override void Update(Camera camera, float elapsed_frame)
        {
            this.Emit(elapsed_frame, base.m_fx.GetCurFrame(), true);
            base.m_mesh.vertices = base.m_verts;
            base.m_mesh.uv = base.m_uvs;
        }

        /// <summary>
        /// The spawn step runs only while the plug is enabled at cur_frame and CanEmit agrees. The
        /// vertex update at the end runs on every call, so live particles keep aging and dying
        /// after emission stops.
        /// </summary>
        private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float frame = cur_frame - base.m_plug.start;
            bool enable = base.m_plug.IsEnable(cur_frame);
            if (enable && base.CanEmit())
            {
                // m_emit_frame is a countdown kept across calls. It drops by the elapsed frames
                // and each burst adds 2 back, so one burst is due every 2 frames.
                base.m_emit_frame -= elapsed_frame;
                if (base.m_emit_frame <= 0f)
                {
                    // The emitter's position, rotation and scale are read once and shared by every
                    // burst of this call's catch-up loop.
                    Vector3 position = base.m_plug.transform.position;
                    Quaternion rotation = base.m_plug.transform.rotation;
                    rymMatrix3x3 rot_mat = new rymMatrix3x3();
                    rot_mat.FromQuaternion(ref rotation);
                    Vector3 lossyScale = base.m_plug.transform.lossyScale;
                    // When the world scale is 1 on all three axes within 1e-6, x is overwritten
                    // with float.MaxValue as a marker. That skips the per-axis scaling of fv0 and
                    // fv1 below.
                    if ((Mathf.Abs(1f - lossyScale.x) < 1E-06f) && ((Mathf.Abs(1f - lossyScale.y) < 1E-06f) && (Mathf.Abs(1f - lossyScale.z) < 1E-06f)))
                    {
                        lossyScale.x = 3.402823E+38f;
                    }
                    // One burst per pass. Example: with m_emit_frame at 1 and elapsed_frame 5, it
                    // becomes -4. Bursts then run with overshoot 4, 2 and 0 before the counter
                    // reaches 2 and the loop ends.
                    while (base.m_emit_frame <= 0f)
                    {
                        float t = frame / base.m_plug.frame_num;
                        int count = 2;
                        // overshoot is how far overdue this burst is. Particles are back-dated by it so
                        // bursts from a catch-up loop stay spread out in time.
                        float overshoot = -base.m_emit_frame;
                        for (; count > 0; count--)
                        {
                            // Lifetime is 45 frames plus GetFloatSymmetry(15). It is drawn before
                            // the overshoot test, so a skipped particle still consumes a random
                            // draw.
                            float life = 45f + base.m_rand.GetFloatSymmetry(15f);
                            // A particle whose overshoot already exceeds its lifetime would be
                            // dead on arrival, so it is not spawned.
                            if (overshoot <= life)
                            {
                                Ptcl ptcl = null;
                                int find_x = base.m_find_x;
                                int find_y = base.m_find_y;
                                // Circular slot search that resumes at the last hit and checks at
                                // most all 32 slots. If every slot is live, ptcl stays null and the
                                // particle is dropped.
                                int rest = 0x20;
                                while (rest > 0)
                                {
                                    Block block = this.m_blocks[find_y];
                                    while (find_x < 0x10)
                                    {
                                        // Claiming a slot raises both the block's use_count and
                                        // the shared m_active_num. UpdateVertex lowers both again
                                        // when the particle retires.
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
                                    // The block index wraps from 1 back to 0.
                                    if ((find_y += 1) >= 2)
                                    {
                                        find_y = 0;
                                    }
                                }
                                base.m_find_x = find_x;
                                base.m_find_y = find_y;
                                if (ptcl != null)
                                {
                                    ptcl.life = life;
                                    // A negative frame records the back-dating. On its first
                                    // update UpdateVertex flips it to the positive overshoot, so a
                                    // particle 4 frames overdue jumps straight to age 4.
                                    ptcl.frame = -overshoot;
                                    ptcl.init_pos = position;
                                    // fv0 is a per-frame velocity of (0, 0.04, -0.04), turned by
                                    // the emitter rotation at spawn. Unless the scale marker is
                                    // set, it is also scaled per axis by the world scale.
                                    rot_mat.GetRotate(out ptcl.fv0, 0f, 0.04f, -0.04f);
                                    if (lossyScale.x != 3.402823E+38f)
                                    {
                                        ptcl.fv0.x *= lossyScale.x;
                                        ptcl.fv0.y *= lossyScale.y;
                                        ptcl.fv0.z *= lossyScale.z;
                                    }
                                    // fv1 is a per-frame acceleration of 0.002 along the emitter's
                                    // rotated negative Y, scaled the same way.
                                    rot_mat.GetRotate(out ptcl.fv1, 0f, -0.002f, 0f);
                                    if (lossyScale.x != 3.402823E+38f)
                                    {
                                        ptcl.fv1.x *= lossyScale.x;
                                        ptcl.fv1.y *= lossyScale.y;
                                        ptcl.fv1.z *= lossyScale.z;
                                    }
                                    // Local start offset, drawn by GetFloatSymmetry up to 1.5 in x
                                    // and 0.8 in y, and flat in z. UpdateVertex later scales,
                                    // rotates and moves it by the emitter's current transform.
                                    ptcl.pos.x = base.m_rand.GetFloatSymmetry(1.5f);
                                    ptcl.pos.y = base.m_rand.GetFloatSymmetry(0.8f);
                                    ptcl.pos.z = 0f;
                                    // Random spin about z over the full circle. The quad keeps
                                    // this orientation for its whole life.
                                    float rz = base.m_rand.GetFloatSymmetry(6.283185f);
                                    rymUtil.QuaternionZXY(out ptcl.rot, rz, 0f, 0f);
                                    // The drift direction points away from the emitter centre
                                    // along the start offset. If the offset is exactly zero,
                                    // Unity's Normalize leaves a zero vector and the particle does
                                    // not drift.
                                    ptcl.speed = ptcl.pos;
                                    ptcl.speed.Normalize();
                                    // Each axis gets a random turn from
                                    // GetFloatSymmetry(0.523599), that is pi/6, so directions fan
                                    // out around the outward one.
                                    rymUtil.RotateZXY(ref ptcl.speed, base.m_rand.GetFloatSymmetry(0.523599f), base.m_rand.GetFloatSymmetry(0.523599f), base.m_rand.GetFloatSymmetry(0.523599f));
                                    // Width and height are drawn separately around 0.2, so quads
                                    // can be non-square.
                                    float scale_x = 0.2f + base.m_rand.GetFloatSymmetry(0.125f);
                                    float scale_y = 0.2f + base.m_rand.GetFloatSymmetry(0.125f);
                                    ptcl.scale_x = scale_x;
                                    ptcl.scale_y = scale_y;
                                    // Random bits. UpdateVertex reads bit 16 to mirror the quad
                                    // horizontally and bit 17 to mirror it vertically.
                                    ptcl.unique = base.m_rand.GetUIntMax();
                                }
                            }
                        }
                        // Schedules the next burst 2 frames later. Particles that could not be
                        // placed are not retried.
                        base.m_emit_frame += 2f;
                    }
                }
            }
            this.UpdateVertex(elapsed_frame);
        }

        /// <summary>
        /// Ages each live particle by elapsed_frame and retires those past their lifetime. For each
        /// remaining particle it writes the quad position, the atlas UVs and, when a colour update
        /// is flagged, the colour into the base arrays.
        /// </summary>
        private void UpdateVertex(float elapsed_frame)
        {
            Vector3 emit_pos;
            Quaternion rotation;
            Vector3 emit_scale;
            Vector3 right;
            Vector3 pos;
            Vector3 up;
            rymMatrix3x3 rot_mat;
            // GetTRS yields the emitter's position, scale and rotation matrix. pos, right and up
            // are then reused as scratch for each particle, and when GetTRS returns true, local
            // offsets are scaled per axis by emit_scale.
            bool scaled = base.GetTRS(out emit_pos, out rotation, out emit_scale, out rot_mat, out pos, out right, out up);
            // With zero or negative elapsed_frame nothing moves or ages; quads are only rebuilt
            // from the stored state.
            bool is_update = elapsed_frame > 0f;
            Vector2 uv_min = new Vector2(0f, 0f);
            Vector2 uv_max = new Vector2(1f, 1f);
            Vector2 uv_a = new Vector2();
            Vector2 uv_b = new Vector2();
            // One colour serves every particle: the plug's real_color. It is written only when the
            // plug or this object flags a colour update.
            Color color = new Color(base.m_plug.real_color.r, base.m_plug.real_color.g, base.m_plug.real_color.b, base.m_plug.real_color.a);
            bool update_color = base.m_plug.update_color || base.m_update_color;
            Quaternion q = new Quaternion();
            Vector3 scale = new Vector3(1f, 1f, 1f);
            Vector2[] uvs = base.m_uvs;
            Color[] colors = base.m_colors;
            foreach (Block block in this.m_blocks)
            {
                // Blocks are null only before Init, when there is nothing to draw.
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    int remain = block.use_count;
                    // Slots are walked from high to low. remain counts the live particles left so
                    // the loop can stop early once all have been visited.
                    for (int i = 15; i >= 0; i--)
                    {
                        float step;
                        Ptcl ptcl = block.ptcls[i];
                        if (ptcl.frame != 3.402823E+38f)
                        {
                            // First of the four vertices of this slot's quad. Example: block 1
                            // (idx_top 64), slot 3 gives 64 + 12 = 76.
                            int idx = block.idx_top + (i << 2);
                            float rate;
                            if (!is_update)
                            {
                                rate = ptcl.frame / ptcl.life;
                            }
                            else
                            {
                                // A particle at frame 0 or later ages by elapsed_frame and moves
                                // by the same step.
                                if (ptcl.frame >= 0f)
                                {
                                    step = elapsed_frame;
                                    ptcl.frame += step;
                                }
                                else
                                {
                                    // A back-dated particle (negative frame) instead jumps to its
                                    // overdue age, and that age is also its first movement step.
                                    step = -ptcl.frame;
                                    ptcl.frame = step;
                                }
                                // Past its lifetime, the quad is cleared and the slot marked free.
                                // Both counters drop, and remain counts the particle as visited.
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
                                // Drift is 0.04 units per frame along speed. Example: a 2-frame
                                // step moves 0.08.
                                step *= 0.04f;
                                ptcl.pos.x += ptcl.speed.x * step;
                                ptcl.pos.y += ptcl.speed.y * step;
                                ptcl.pos.z += ptcl.speed.z * step;
                            }
                            q = ptcl.rot;
                            float rate_sq = rate * rate;
                            // Size shrinks quadratically with age to 20% at end of life. Example:
                            // at rate 0.5 the factor is 1 - 0.8 * 0.25 = 0.8.
                            float scl_x = 1f + (-0.8f * rate_sq);
                            float scl_y = 1f + (-0.8f * rate_sq);
                            scale.x = ptcl.scale_x * scl_x;
                            scale.y = ptcl.scale_y * scl_y;
                            // Bits 16 and 17 of unique choose the corner order. A clear bit puts
                            // the high coordinate in uv_a, which mirrors the quad on that axis.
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
                            // The atlas animation runs at 16 frames per cycle and wraps once age
                            // passes 16. Example: frame 20 gives 1.25, wrapped to 0.25, so cell 3.
                            // Exactly 16 gives 1.0, which is not wrapped, and the factor 15.999
                            // keeps that at cell 15.
                            float anim = ptcl.frame * 0.0625f;
                            if (anim > 1f)
                            {
                                anim %= 1f;
                            }
                            uint cell = (uint) (15.999f * anim);
                            if ((ptcl.unique & 0x10000) == 0)
                            {
                                // Both branches cover the same 0.25 cell, only in opposite order.
                                // Example: cell 7 has origin x 0.75. Unmirrored gives uv_a.x = 1 -
                                // 0.25 + 0.25 = 1.0 and uv_b.x = 0.75; mirrored gives 0.75 and
                                // 1.0.
                                uv_a.x = (uv_a.x - (1f - ms_uvs[cell].x)) + 0.25f;
                                uv_b.x = uv_a.x - 0.25f;
                            }
                            else
                            {
                                uv_a.x = uv_a.x + ms_uvs[cell].x;
                                uv_b.x = uv_a.x + 0.25f;
                            }
                            if ((ptcl.unique & 0x20000) == 0)
                            {
                                uv_a.y = (uv_a.y - (1f - ms_uvs[cell].y)) + 0.25f;
                                uv_b.y = uv_a.y - 0.25f;
                            }
                            else
                            {
                                uv_a.y = uv_a.y + ms_uvs[cell].y;
                                uv_b.y = uv_a.y + 0.25f;
                            }
                            // The local offset is scaled before rotation, so the emitter's scale
                            // stretches the spawn pattern along its own axes.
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
                            // The current emitter rotation is applied in place, so the whole
                            // pattern turns with the emitter.
                            rot_mat.GetRotate(out pos, ref pos);
                            pos.x += emit_pos.x;
                            pos.y += emit_pos.y;
                            pos.z += emit_pos.z;
                            float t = ptcl.frame;
                            // Linear travel: fv0 times the particle's age in frames.
                            pos.x += t * ptcl.fv0.x;
                            pos.y += t * ptcl.fv0.y;
                            pos.z += t * ptcl.fv0.z;
                            float t2 = ptcl.frame;
                            // Age times (age + 1) / 2 is the sum 1 + 2 + ... + age, the distance
                            // gained when fv1 is added to the velocity once per frame. Example: at
                            // age 10 the factor is 55, giving 0.11 units of pull for an unscaled
                            // emitter.
                            float accel = (t2 * 0.5f) * (t2 + 1f);
                            pos.x += accel * ptcl.fv1.x;
                            pos.y += accel * ptcl.fv1.y;
                            pos.z += accel * ptcl.fv1.z;
                            // right and up span the quad and are taken from the particle's spin
                            // quaternion.
                            base.Rot2VecBB(out right, out up, ref q);
                            // The base translation emit_pos is removed after the offsets are applied, so
                            // the vertices stay in the emitter's space.
                            pos.x -= emit_pos.x;
                            pos.y -= emit_pos.y;
                            pos.z -= emit_pos.z;
                            // Quad size is the particle's aged size times the emitter scale on the
                            // matching axis.
                            float size_x = scale.x * emit_scale.x;
                            float size_y = scale.y * emit_scale.y;
                            right.x *= size_x;
                            right.y *= size_x;
                            right.z *= size_x;
                            up.x *= size_y;
                            up.y *= size_y;
                            up.z *= size_y;
                            // Writes the four corners at idx from the centre and the scaled right
                            // and up vectors.
                            base.SetVtxPos(idx, ref pos, ref right, ref up);
                            SetVtxUV(uvs, idx, ref uv_a, ref uv_b);
                            if (update_color)
                            {
                                SetVtxColor(colors, idx, ref color);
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
        /// A fixed group of 16 particle slots that share one contiguous run of 64 mesh vertices.
        /// </summary>
        private class Block
        {
            /// <summary>
            /// Number of slots whose frame is not float.MaxValue. UpdateVertex skips the block when
            /// it is zero.
            /// </summary>
            public int use_count = 0;
            /// <summary>
            /// First mesh vertex of slot 0; slot i starts at idx_top + 4 * i.
            /// </summary>
            public int idx_top;
            public EeL_btl_crumble01_km02_a06p3.Ptcl[] ptcls = new EeL_btl_crumble01_km02_a06p3.Ptcl[0x10];

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 0x10; i++)
                {
                    this.ptcls[i] = new EeL_btl_crumble01_km02_a06p3.Ptcl();
                }
            }
        }

        /// <summary>
        /// Per-slot state, reused across spawns rather than reallocated.
        /// </summary>
        private class Ptcl
        {
            /// <summary>
            /// Age in frames. float.MaxValue means the slot is free, so every new Ptcl starts free.
            /// A negative value is a pending back-dated age set by Emit.
            /// </summary>
            public float frame = 3.402823E+38f;
            /// <summary>
            /// Local offset from the emitter, before scale, rotation and the fv0 and fv1 travel.
            /// </summary>
            public Vector3 pos;
            /// <summary>
            /// The emitter's world position at spawn.
            /// </summary>
            public Vector3 init_pos;
            public float life;
            public Vector3 speed;
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            public uint unique;
            /// <summary>
            /// Per-frame velocity, already turned by the emitter rotation at spawn time.
            /// </summary>
            public Vector3 fv0;
            /// <summary>
            /// Per-frame acceleration, turned the same way.
            /// </summary>
            public Vector3 fv1;
        }
    }
}
