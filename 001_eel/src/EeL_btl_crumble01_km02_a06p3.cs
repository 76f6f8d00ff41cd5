namespace eel
{
    using rhyme;
    using System;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    /// <summary>
    /// Particle layer for a burst of spinning fragments: slots live in two blocks of 16, and each
    /// slot owns four vertices of the shared mesh.
    /// </summary>
    internal class EeL_btl_crumble01_km02_a06p3 : rymFXParticle2Base
    {
        private EeL_btl_crumble01_km02_a06p3.Block[] m_blocks;

        /// <summary>
        /// The value passed to the base constructor is forwarded unchanged; its meaning is defined
        /// by rymFXParticle2Base.
        /// </summary>
        public EeL_btl_crumble01_km02_a06p3() : base(3)
        {
            // Two blocks of 16 slots give 32 particles in all, matching the 32 quads passed to
            // InitMesh.
            this.m_blocks = new EeL_btl_crumble01_km02_a06p3.Block[2];
        }

        public override void Init()
        {
            this.m_max_ptcl_num = 30;
            Vector2[] uvs = new Vector2[4];
            uvs[0] = new Vector2(0f, 0f);
            uvs[1] = new Vector2(0f, 0f);
            uvs[2] = new Vector2(0f, 0f);
            uvs[3] = new Vector2(0f, 0f);
            // All four corner UVs start at zero; UpdateVertex writes the real flipbook UVs for
            // each live particle every frame.
            base.InitMesh(0x20, new Color(1f, 1f, 1f, 1f) * base.m_plug.real_color, uvs);
            for (int i = 0; i < 2; i++)
            {
                // Each block owns 16 quads of 4 vertices each, so block i starts at vertex i * 64.
                this.m_blocks[i] = new EeL_btl_crumble01_km02_a06p3.Block(i * 0x40);
            }
        }

        /// <summary>
        /// Flipbook table for a 4x4 atlas in row-major order from the top-left cell, each cell 0.25
        /// wide and high. Indexed by frame in UpdateVertex.
        /// </summary>
        private static Vector2[] ms_uvs = new Vector2[] { new Vector2(0f, 0.75f), new Vector2(0.25f, 0.75f), new Vector2(0.5f, 0.75f), new Vector2(0.75f, 0.75f), new Vector2(0f, 0.5f), new Vector2(0.25f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.75f, 0.5f), new Vector2(0f, 0.25f), new Vector2(0.25f, 0.25f), new Vector2(0.5f, 0.25f), new Vector2(0.75f, 0.25f), new Vector2(0f, 0f), new Vector2(0.25f, 0f), new Vector2(0.5f, 0f), new Vector2(0.75f, 0f) };
        
        public override void Update(Camera camera, float elapsed_frame)
        {
            this.Emit(elapsed_frame, base.m_fx.GetCurFrame(), true);
            base.m_mesh.vertices = base.m_verts;
            base.m_mesh.uv = base.m_uvs;
        }

        private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float num = cur_frame - base.m_plug.start;
            bool flag = base.m_plug.IsEnable(cur_frame);
            if (flag && base.CanEmit())
            {
                // m_emit_frame counts down by elapsed frames; whenever it reaches zero or below,
                // one burst fires and the counter is pushed forward by 2.
                base.m_emit_frame -= elapsed_frame;
                if (base.m_emit_frame <= 0f)
                {
                    Vector3 position = base.m_plug.transform.position;
                    Quaternion rotation = base.m_plug.transform.rotation;
                    rymMatrix3x3 m_matrix_x = new rymMatrix3x3();
                    m_matrix_x.FromQuaternion(ref rotation);
                    Vector3 lossyScale = base.m_plug.transform.lossyScale;
                    // A world scale within 1e-6 of one is flagged by setting lossyScale.x to
                    // float.MaxValue, so the velocity scaling below can be skipped.
                    if ((Mathf.Abs((float) (1f - lossyScale.x)) < 1E-06f) && ((Mathf.Abs((float) (1f - lossyScale.y)) < 1E-06f) && (Mathf.Abs((float) (1f - lossyScale.z)) < 1E-06f)))
                    {
                        lossyScale.x = 3.402823E+38f;
                    }
                    // Catch-up loop: a long frame step that crosses several 2-frame intervals
                    // fires one burst per interval. Example: m_emit_frame 0.5, elapsed 5 gives
                    // -4.5, so bursts fire at -4.5, -2.5 and -0.5, and the counter ends at 1.5.
                    while (base.m_emit_frame <= 0f)
                    {
                        float num3 = num;
                        float b = num3 / base.m_plug.frame_num;
                        int num5 = 2;
                        // num6 is how far overdue this burst is. Particles are back-dated by it so
                        // bursts from a catch-up loop stay spread out in time.
                        float num6 = -base.m_emit_frame;
                        for (; num5 > 0; num5--)
                        {
                            float num4 = 45f + base.m_rand.GetFloatSymmetry(15f);
                            // A particle whose life (30 to 60 frames) is already used up by the
                            // overdue time is skipped, not spawned.
                            if (num6 <= num4)
                            {
                                Ptcl e = null;
                                int find_x = base.m_find_x;
                                int find_y = base.m_find_y;
                                // Circular slot search that resumes at the last hit and checks at
                                // most all 32 slots. If every slot is live, e stays null and the
                                // particle is dropped.
                                int num9 = 0x20;
                                while (num9 > 0)
                                {
                                    Block block = this.m_blocks[find_y];
                                    while (find_x < 0x10)
                                    {
                                        // float.MaxValue in frame marks a free slot; UpdateVertex
                                        // writes it back when a particle expires.
                                        if (block.ptcls[find_x].frame == 3.402823E+38f)
                                        {
                                            e = block.ptcls[find_x];
                                            block.use_count += 1;
                                            base.m_active_num += 1;
                                            base.m_find_x = find_x + 1;
                                            base.m_find_y = find_y;
                                            num9 = 0;
                                            break;
                                        }
                                        find_x += 1;
                                        num9 -= 1;
                                    }
                                    // After scanning one block, the search moves to the start of
                                    // the next block, wrapping from the last back to the first.
                                    find_x = 0;
                                    if ((find_y += 1) >= 2)
                                    {
                                        find_y = 0;
                                    }
                                }
                                // These assignments overwrite the resume point set on a hit, so
                                // the cursor ends at the start of the next block, not just past
                                // the slot that was taken.
                                base.m_find_x = find_x;
                                base.m_find_y = find_y;
                                if (e != null)
                                {
                                    e.life = num4;
                                    // A negative frame stores the back-dating. UpdateVertex
                                    // advances the particle by that amount on its first update
                                    // instead of by elapsed_frame.
                                    e.frame = -num6;
                                    e.init_pos = position;
                                    // fv0 is a constant per-frame drift and fv1 a per-frame
                                    // acceleration, both rotated into the emitter's orientation
                                    // when the particle spawns.
                                    m_matrix_x.GetRotate(out e.fv0, 0f, 0.04f, -0.04f);
                                    if (lossyScale.x != 3.402823E+38f)
                                    {
                                        e.fv0.x *= lossyScale.x;
                                        e.fv0.y *= lossyScale.y;
                                        e.fv0.z *= lossyScale.z;
                                    }
                                    m_matrix_x.GetRotate(out e.fv1, 0f, -0.002f, 0f);
                                    if (lossyScale.x != 3.402823E+38f)
                                    {
                                        e.fv1.x *= lossyScale.x;
                                        e.fv1.y *= lossyScale.y;
                                        e.fv1.z *= lossyScale.z;
                                    }
                                    e.pos.x = base.m_rand.GetFloatSymmetry(1.5f);
                                    e.pos.y = base.m_rand.GetFloatSymmetry(0.8f);
                                    e.pos.z = 0f;
                                    float z = base.m_rand.GetFloatSymmetry(6.283185f);
                                    rymUtil.QuaternionZXY(out e.rot, z, 0f, 0f);
                                    // Fragments fly outward along their spawn offset from the
                                    // centre, jittered up to ±30 degrees on each axis.
                                    e.speed = e.pos;
                                    e.speed.Normalize();
                                    rymUtil.RotateZXY(ref e.speed, base.m_rand.GetFloatSymmetry(0.523599f), base.m_rand.GetFloatSymmetry(0.523599f), base.m_rand.GetFloatSymmetry(0.523599f));
                                    // Quad size is 0.2 ± 0.125 on each axis, chosen independently,
                                    // so fragments are not square.
                                    float c = 0.2f + base.m_rand.GetFloatSymmetry(0.125f);
                                    float d = 0.2f + base.m_rand.GetFloatSymmetry(0.125f);
                                    e.scale_x = c;
                                    e.scale_y = d;
                                    // Random bits of unique pick mirroring: bit 16 flips U and bit
                                    // 17 flips V in UpdateVertex.
                                    e.unique = base.m_rand.GetUIntMax();
                                }
                            }
                        }
                        // Bursts fire every 2 frames, each trying to spawn up to 2 particles.
                        base.m_emit_frame += 2f;
                    }
                }
            }
            // Vertices are rebuilt every call, including when nothing is emitted.
            this.UpdateVertex(elapsed_frame);
        }

        private void UpdateVertex(float elapsed_frame)
        {
            Vector3 b;
            Quaternion rotation;
            Vector3 d;
            Vector3 result;
            Vector3 vin;
            Vector3 vout;
            rymMatrix3x3 m_matrix;
            bool is_m = base.GetTRS(out b, out rotation, out d, out m_matrix, out vin, out result, out vout);
            // A zero step only rebuilds vertices from the current state. Frames do not advance and
            // nothing expires.
            bool is_update = elapsed_frame > 0f;
            Vector2 vector = new Vector2(0f, 0f);
            Vector2 vector2 = new Vector2(1f, 1f);
            Vector2 vector3 = new Vector2();
            Vector2 vector4 = new Vector2();
            Color c = new Color(base.m_plug.real_color.r, base.m_plug.real_color.g, base.m_plug.real_color.b, base.m_plug.real_color.a);
            bool update_color = base.m_plug.update_color || base.m_update_color;
            Quaternion q = new Quaternion();
            Vector3 scale = new Vector3(1f, 1f, 1f);
            Vector2[] uvs = base.m_uvs;
            Color[] colors = base.m_colors;
            foreach (Block head in this.m_blocks)
            {
                if (head == null)
                {
                    break;
                }
                if (head.use_count > 0)
                {
                    int num2 = head.use_count;
                    // Slots are walked from high to low. num2 counts the live particles left so
                    // the loop can stop early once all have been visited.
                    for (int num = 15; num >= 0; num--)
                    {
                        float num1;
                        Ptcl ptcl = head.ptcls[num];
                        if (ptcl.frame != 3.402823E+38f)
                        {
                            // Each slot owns four consecutive vertices, starting at the block base
                            // plus slot * 4.
                            int idx = head.idx_top + (num << 2);
                            float x;
                            float num15;
                            if (!is_update)
                            {
                                num15 = ptcl.frame;
                                x = num15 / ptcl.life;
                            }
                            else
                            {
                                if (ptcl.frame >= 0f)
                                {
                                    num1 = elapsed_frame;
                                    ptcl.frame += num1;
                                }
                                else
                                {
                                    // First update of a back-dated particle: it advances by the
                                    // stored overdue time instead of the frame delta.
                                    num1 = -ptcl.frame;
                                    ptcl.frame = num1;
                                }
                                if (ptcl.frame > ptcl.life)
                                {
                                    base.ClearVtx(idx);
                                    ptcl.frame = 3.402823E+38f;
                                    head.use_count -= 1;
                                    base.m_active_num -= 1;
                                    num2 -= 1;
                                    if (num2 == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                num15 = ptcl.frame;
                                x = num15 / ptcl.life;
                                // Movement is speed * 0.04 per frame, with speed of unit length.
                                num1 *= 0.04f;
                                ptcl.pos.x += ptcl.speed.x * num1;
                                ptcl.pos.y += ptcl.speed.y * num1;
                                ptcl.pos.z += ptcl.speed.z * num1;
                            }
                            q = ptcl.rot;
                            float num6 = x;
                            float num8 = num6;
                            float num7 = num8 * num8;
                            // Quad size shrinks quadratically with age: full size at birth, 60% at
                            // mid-life, 20% at the end.
                            float num9 = 1f + (-0.8f * num7);
                            float num10 = 1f + (-0.8f * num7);
                            scale.x = ptcl.scale_x * num9;
                            scale.y = ptcl.scale_y * num10;
                            if ((ptcl.unique & 0x10000) == 0)
                            {
                                vector3.x = vector2.x;
                                vector4.x = vector.x;
                            }
                            else
                            {
                                vector3.x = vector.x;
                                vector4.x = vector2.x;
                            }
                            if ((ptcl.unique & 0x20000) == 0)
                            {
                                vector3.y = vector2.y;
                                vector4.y = vector.y;
                            }
                            else
                            {
                                vector3.y = vector.y;
                                vector4.y = vector2.y;
                            }
                            // The flipbook advances one atlas cell per frame and loops every 16
                            // frames. Example: frame 20 gives 1.25, wrapped to 0.25, which is cell
                            // 3.
                            float f = ptcl.frame * 0.0625f;
                            if (f > 1f)
                            {
                                f %= 1f;
                            }
                            uint unique = (uint) (15.999f * f);
                            if ((ptcl.unique & 0x10000) == 0)
                            {
                                // The unflipped case places the cell's top-right corner first, so
                                // this picks the same 0.25-wide cell as the flipped branch, with U
                                // reversed.
                                vector3.x = (vector3.x - (1f - ms_uvs[unique].x)) + 0.25f;
                                vector4.x = vector3.x - 0.25f;
                            }
                            else
                            {
                                vector3.x = vector3.x + ms_uvs[unique].x;
                                vector4.x = vector3.x + 0.25f;
                            }
                            if ((ptcl.unique & 0x20000) == 0)
                            {
                                vector3.y = (vector3.y - (1f - ms_uvs[unique].y)) + 0.25f;
                                vector4.y = vector3.y - 0.25f;
                            }
                            else
                            {
                                vector3.y = vector3.y + ms_uvs[unique].y;
                                vector4.y = vector3.y + 0.25f;
                            }
                            if (is_m)
                            {
                                vin.x = ptcl.pos.x * d.x;
                                vin.y = ptcl.pos.y * d.y;
                                vin.z = ptcl.pos.z * d.z;
                            }
                            else
                            {
                                vin = ptcl.pos;
                            }
                            m_matrix.GetRotate(out vin, ref vin);
                            vin.x += b.x;
                            vin.y += b.y;
                            vin.z += b.z;
                            float num11 = ptcl.frame;
                            // World displacement is frame * fv0 plus frame * (frame + 1) / 2 *
                            // fv1. This is the sum of a constant per-frame acceleration over frame
                            // steps.
                            vin.x += num11 * ptcl.fv0.x;
                            vin.y += num11 * ptcl.fv0.y;
                            vin.z += num11 * ptcl.fv0.z;
                            float num12 = ptcl.frame;
                            float num13 = (num12 * 0.5f) * (num12 + 1f);
                            vin.x += num13 * ptcl.fv1.x;
                            vin.y += num13 * ptcl.fv1.y;
                            vin.z += num13 * ptcl.fv1.z;
                            // Billboard axes come from the particle's own roll and are then
                            // stretched by the scale factor.
                            base.Rot2VecBB(out result, out vout, ref q);
                            // The base translation b is removed after the offsets are applied, so
                            // the vertices stay in the emitter's space.
                            vin.x -= b.x;
                            vin.y -= b.y;
                            vin.z -= b.z;
                            float num14 = scale.x * d.x;
                            float num17 = scale.y * d.y;
                            result.x *= num14;
                            result.y *= num14;
                            result.z *= num14;
                            vout.x *= num17;
                            vout.y *= num17;
                            vout.z *= num17;
                            base.SetVtxPos(idx, ref vin, ref result, ref vout);
                            SetVtxUV(uvs, idx, ref vector3, ref vector4);
                            if (update_color)
                            {
                                SetVtxColor(colors, idx, ref c);
                            }
                            num2 -= 1;
                            if (num2 == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        private class Block
        {
            public int use_count = 0;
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

        private class Ptcl
        {
            public float frame = 3.402823E+38f;
            public Vector3 pos;
            public Vector3 init_pos;
            public float life;
            public Vector3 speed;
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            public uint unique;
            public Vector3 fv0;
            public Vector3 fv1;
        }
    }
}
