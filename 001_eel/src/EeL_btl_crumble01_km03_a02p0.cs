namespace eel {
    using rhyme;
    using System;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    /// <summary>
    /// Smoke puff layer: three blocks of 16 slots, each slot owning four vertices of the shared
    /// mesh.
    /// </summary>
    internal class EeL_btl_crumble01_km03_a02p0 : rymFXParticle2Base
    {
        private EeL_btl_crumble01_km03_a02p0.Block[] m_blocks;

        public EeL_btl_crumble01_km03_a02p0() : base(0)
        {
            // Three blocks of 16 give 48 slots, matching the 48 quads passed to InitMesh.
            this.m_blocks = new EeL_btl_crumble01_km03_a02p0.Block[3];
        }

        public override void Init()
        {
            this.m_max_ptcl_num = 0x2d;
            Vector2[] uvs = new Vector2[4];
            uvs[0] = new Vector2(0f, 0f);
            uvs[1] = new Vector2(0f, 0f);
            uvs[2] = new Vector2(0f, 0f);
            uvs[3] = new Vector2(0f, 0f);
            base.InitMesh(0x30, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * base.m_plug.real_color, uvs);
            for (int i = 0; i < 3; i++)
            {
                // Block i starts at vertex i * 64: 16 quads of four vertices each.
                this.m_blocks[i] = new EeL_btl_crumble01_km03_a02p0.Block(i * 0x40);
            }
        }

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
                base.m_emit_frame -= elapsed_frame;
                if (base.m_emit_frame <= 0f)
                {
                    Vector3 position = base.m_plug.transform.position;
                    while (base.m_emit_frame <= 0f)
                    {
                        float num2 = num;
                        float b = num2 / base.m_plug.frame_num;
                        // Each burst tries to spawn 3 particles, and a burst fires every 2 frames.
                        int num5 = 3;
                        float num6 = -base.m_emit_frame;
                        for (; num5 > 0; num5--)
                        {
                            float num4 = 45f + base.m_rand.GetFloatSymmetry(15f);
                            if (num6 <= num4)
                            {
                                Ptcl e = null;
                                int find_x = base.m_find_x;
                                int find_y = base.m_find_y;
                                // Bounded circular search over all 48 slots. When the pool is
                                // full, the particle is dropped.
                                int num8 = 0x30;
                                while (num8 > 0)
                                {
                                    Block block = this.m_blocks[find_y];
                                    while (find_x < 0x10)
                                    {
                                        if (block.ptcls[find_x].frame == 3.402823E+38f)
                                        {
                                            e = block.ptcls[find_x];
                                            block.use_count += 1;
                                            base.m_active_num += 1;
                                            base.m_find_x = find_x + 1;
                                            base.m_find_y = find_y;
                                            num8 = 0;
                                            break;
                                        }
                                        find_x += 1;
                                        num8 -= 1;
                                    }
                                    find_x = 0;
                                    if ((find_y += 1) >= 3)
                                    {
                                        find_y = 0;
                                    }
                                }
                                // The cursor is left at the start of the next block, overriding
                                // the resume point set on a hit.
                                base.m_find_x = find_x;
                                base.m_find_y = find_y;
                                if (e != null)
                                {
                                    e.life = num4;
                                    // A negative frame back-dates a particle from a catch-up burst
                                    // by how overdue that burst was.
                                    e.frame = -num6;
                                    e.init_pos = position;
                                    float cos;
                                    float f;
                                    // The spawn disc is flattened: a sqrt-distributed radius fills
                                    // it evenly, with X spread 0.1 and Y spread 0.75, over a
                                    // half-circle angle.
                                    rymSinCos.Get(base.m_rand.GetFloat(3.141593f), out cos, out f);
                                    float d = rymUtil.FastSqrt(base.m_rand.GetFloat());
                                    e.pos.x = (0.1f * d) * cos;
                                    e.pos.y = (0.75f * d) * f;
                                    d *= 1.570796f;
                                    float num13;
                                    float num14;
                                    rymSinCos.Get(d, out num13, out num14);
                                    d = base.m_rand.GetFloatSymmetry();
                                    if (d >= 0f)
                                    {
                                        d = 1f - (d * d);
                                    }
                                    else
                                    {
                                        d = -1f + (d * d);
                                    }
                                    // Depth range narrows with radius: the sqrt of the cosine of
                                    // radius * pi/2 tapers to zero at the rim, and the 1 - d^2
                                    // shaping pushes samples toward ±2.5.
                                    e.pos.z = (2.5f * d) * rymUtil.FastSqrt(num14);
                                    float c = 1.570796f + base.m_rand.GetFloatSymmetry(4.712389f);
                                    rymUtil.QuaternionZXY(out e.rot, c, 0f, 0f);
                                    e.speed = e.pos;
                                    e.speed.Normalize();
                                    rymUtil.RotateZXY(ref e.speed, base.m_rand.GetFloatSymmetry(0.523599f), base.m_rand.GetFloatSymmetry(0.523599f), base.m_rand.GetFloatSymmetry(0.523599f));
                                    // One random value feeds both axes, so puffs stay square,
                                    // sized from 0.75 to 1.25.
                                    float num10 = base.m_rand.GetFloatSymmetry(0.25f);
                                    float num11 = 1f + num10;
                                    float num12 = 1f + num10;
                                    e.scale_x = num11;
                                    e.scale_y = num12;
                                    e.unique = base.m_rand.GetUIntMax();
                                }
                            }
                        }
                        base.m_emit_frame += 2f;
                    }
                }
            }
            this.UpdateVertex(elapsed_frame);
        }

        private void UpdateVertex(float elapsed_frame)
        {
            Vector3 c;
            Quaternion rotation;
            Vector3 vector3;
            Vector3 result;
            Vector3 vin;
            Vector3 vout;
            rymMatrix3x3 m_matrix;
            bool is_m = base.GetTRS(out vector3, out rotation, out c, out m_matrix, out vin, out result, out vout);
            bool is_update = elapsed_frame > 0f;
            Vector2 vector = new Vector2(0f, 0f);
            Vector2 vector2 = new Vector2(1f, 1f);
            Vector2 vector4 = new Vector2();
            Vector2 vector5 = new Vector2();
            Color wt_cullcolor = base.m_plug.real_color;
            Color c2 = new Color();
            // Setting the flag on every call forces the full colour path; the alpha-only branch
            // below is never reached while it is set.
            base.m_update_color = true;
            // The grey tint matches the one given to InitMesh, so the vertex colour keeps the same
            // hue while alpha animates.
            c2.r = wt_cullcolor.r * 0.502935f;
            c2.g = wt_cullcolor.g * 0.502935f;
            c2.b = wt_cullcolor.b * 0.491194f;
            bool update_color = base.m_plug.update_color || base.m_update_color;
            Quaternion q = new Quaternion();
            Vector3 scale = new Vector3(1f, 1f, 1f);
            Vector2[] uvs = base.m_uvs;
            Color[] colors = base.m_colors;
            foreach (Block block in this.m_blocks)
            {
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    int num2 = block.use_count;
                    for (int num = 15; num >= 0; num--)
                    {
                        float num1;
                        Ptcl ptcl = block.ptcls[num];
                        // float.MaxValue in frame marks a free slot. Live particles are visited
                        // from high index to low until num2 reaches zero.
                        if (ptcl.frame != 3.402823E+38f)
                        {
                            int idx = block.idx_top + (num << 2);
                            float y;
                            float num13;
                            if (!is_update)
                            {
                                num13 = ptcl.frame;
                                y = num13 / ptcl.life;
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
                                    // A back-dated particle catches up by its overdue time on its
                                    // first update.
                                    num1 = -ptcl.frame;
                                    ptcl.frame = num1;
                                }
                                if (ptcl.frame > ptcl.life)
                                {
                                    base.ClearVtx(idx);
                                    ptcl.frame = 3.402823E+38f;
                                    block.use_count -= 1;
                                    base.m_active_num -= 1;
                                    num2 -= 1;
                                    if (num2 == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                num13 = ptcl.frame;
                                y = num13 / ptcl.life;
                                float num16;
                                float num15 = y;
                                // Ease-out: speed falls from 0.04 per frame at birth to zero at
                                // the end of life. Example: at half life the factor is 0.75, so
                                // speed is 0.01.
                                num15 = -num15 * (num15 - 2f);
                                num16 = 0.04f + (-0.04f * num15);
                                num1 *= num16;
                                ptcl.pos.x += ptcl.speed.x * num1;
                                ptcl.pos.y += ptcl.speed.y * num1;
                                ptcl.pos.z += ptcl.speed.z * num1;
                            }
                            q = ptcl.rot;
                            float num17;
                            float num18;
                            float num6 = y;
                            // Size drops from 100% to 50% over the first 10% of life, then grows
                            // back to 100% by the end. Example: at y 0.55 the factor is 0.75.
                            if (num6 < 0.1f)
                            {
                                num6 *= 10f;
                                num17 = 1f + (-0.5f * num6);
                                num18 = 1f + (-0.5f * num6);
                            }
                            else
                            {
                                num6 = (num6 - 0.1f) * 1.111111f;
                                num17 = 0.5f + (0.5f * num6);
                                num18 = 0.5f + (0.5f * num6);
                            }
                            scale.x = ptcl.scale_x * num17;
                            scale.y = ptcl.scale_y * num18;
                            float a;
                            float num7 = y;
                            // Alpha fades in linearly over the first 20% of life, then fades out
                            // linearly to zero at the end. Example: at y 0.6 alpha is 0.5.
                            if (num7 < 0.2f)
                            {
                                num7 *= 5f;
                                a = num7;
                            }
                            else
                            {
                                num7 = (num7 - 0.2f) * 1.25f;
                                a = 1f - num7;
                            }
                            c2.a = wt_cullcolor.a * a;
                            // Bits 16 and 17 of the random unique value mirror the whole texture
                            // in U and V, so puffs vary without extra atlas cells.
                            if ((ptcl.unique & 0x10000) == 0)
                            {
                                vector4.x = vector2.x;
                                vector5.x = vector.x;
                            }
                            else
                            {
                                vector4.x = vector.x;
                                vector5.x = vector2.x;
                            }
                            if ((ptcl.unique & 0x20000) == 0)
                            {
                                vector4.y = vector2.y;
                                vector5.y = vector.y;
                            }
                            else
                            {
                                vector4.y = vector.y;
                                vector5.y = vector2.y;
                            }
                            if (is_m)
                            {
                                vin.x = ptcl.pos.x * c.x;
                                vin.y = ptcl.pos.y * c.y;
                                vin.z = ptcl.pos.z * c.z;
                            }
                            else
                            {
                                vin = ptcl.pos;
                            }
                            m_matrix.GetRotate(out vin, ref vin);
                            vin.x += vector3.x;
                            vin.y += vector3.y;
                            vin.z += vector3.z;
                            base.Rot2VecBB(out result, out vout, ref q);
                            vin.x -= vector3.x;
                            vin.y -= vector3.y;
                            vin.z -= vector3.z;
                            float num10 = scale.x * c.x;
                            float num11 = scale.y * c.y;
                            result.x *= num10;
                            result.y *= num10;
                            result.z *= num10;
                            vout.x *= num11;
                            vout.y *= num11;
                            vout.z *= num11;
                            base.SetVtxPos(idx, ref vin, ref result, ref vout);
                            SetVtxUV(uvs, idx, ref vector4, ref vector5);
                            if (update_color)
                            {
                                SetVtxColor(colors, idx, ref c2);
                            }
                            else
                            {
                                SetVtxAlpha(colors, idx, ref c2);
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
        }
    }
}
