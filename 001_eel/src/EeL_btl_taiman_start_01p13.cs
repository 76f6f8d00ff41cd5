using rhyme;
using UnityEngine;

namespace eel
{
    /// <summary>
    /// Single flash quad lasting 30 frames whose width stretches while height collapses and colour
    /// shifts from the tint toward red.
    /// </summary>
    internal class EeL_btl_taiman_start_01p13 : rymFXParticle2Base
    {
        private class Ptcl
        {
            public Vector3 pos;

            public Vector3 init_pos;

            public float frame = 3.40282347E+38f;
        }

        private class Block
        {
            public int use_count;

            public int idx_top;

            public EeL_btl_taiman_start_01p13.Ptcl[] ptcls = new EeL_btl_taiman_start_01p13.Ptcl[16];

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 16; i++)
                {
                    this.ptcls[i] = new EeL_btl_taiman_start_01p13.Ptcl();
                }
            }
        }

        private EeL_btl_taiman_start_01p13.Block[] m_blocks = new EeL_btl_taiman_start_01p13.Block[1];

        public EeL_btl_taiman_start_01p13() : base(18)
        {
        }

        public override void Init()
        {
            // Only one particle is ever emitted (m_emit_count is capped at 1), so this cap is not
            // reached.
            this.m_max_ptcl_num = 3u;
            Vector2[] uvs = new Vector2[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f)
            };
            base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
            for (int i = 0; i < 1; i++)
            {
                this.m_blocks[i] = new EeL_btl_taiman_start_01p13.Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
            this.m_mesh.vertices = this.m_verts;
        }

        private void E(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float frame = cur_frame - this.m_plug.start;
            bool flag = this.m_plug.IsEnable(cur_frame);
            if (flag)
            {
                if (base.CanEmit())
                {
                    this.m_emit_frame -= elapsed_frame;
                    if (this.m_emit_frame <= 0f)
                    {
                        Vector3 init_pos = this.m_plug.transform.position;
                        while (this.m_emit_frame <= 0f)
                        {
                            float num = frame;
                            float t = num / this.m_plug.frame_num;
                            float num2 = -this.m_emit_frame;
                            // The particle lives 30 frames, so emissions more than 30 frames
                            // overdue are skipped; only one emission is allowed in total.
                            if (num2 <= 30f && this.m_emit_count < 1)
                            {
                                this.m_emit_count++;
                                EeL_btl_taiman_start_01p13.Ptcl ptcl = null;
                                int num3 = this.m_find_x;
                                int num4 = this.m_find_y;
                                // The search scans at most 16 slots starting after the last hit; a
                                // full pool leaves ptcl null.
                                int i = 16;
                                while (i > 0)
                                {
                                    EeL_btl_taiman_start_01p13.Block block = this.m_blocks[num4];
                                    while (num3 < 16)
                                    {
                                        if (block.ptcls[num3].frame == 3.40282347E+38f)
                                        {
                                            ptcl = block.ptcls[num3];
                                            block.use_count++;
                                            this.m_active_num++;
                                            this.m_find_x = num3 + 1;
                                            this.m_find_y = num4;
                                            i = 0;
                                            break;
                                        }
                                        num3++;
                                        i--;
                                    }
                                    num3 = 0;
                                    if (++num4 >= 1)
                                    {
                                        num4 = 0;
                                    }
                                }
                                // This resets the search position to slot 0 of block 0 after every
                                // search, since the loop always exits with num3 at 0.
                                this.m_find_x = num3;
                                this.m_find_y = num4;
                                if (ptcl != null)
                                {
                                    // Negative overshoot marks the particle as new so its first
                                    // update sets the age directly.
                                    ptcl.frame = -num2;
                                    ptcl.init_pos = init_pos;
                                    ptcl.pos.x = 0f;
                                    ptcl.pos.y = 0f;
                                    ptcl.pos.z = 0f;
                                }
                            }
                            // The countdown always advances by 10 so the emit loop terminates even
                            // when no slot is taken.
                            this.m_emit_frame += 10f;
                        }
                    }
                }
            }
            this.P(elapsed_frame);
        }

        private void P(float elapsed_frame)
        {
            Vector3 vector;
            Vector3 vector2;
            Quaternion quaternion;
            rymMatrix3x3 rotator;
            Vector3 vector3;
            Vector3 vector4;
            Vector3 vector5;
            bool tRS = base.GetTRS(out vector, out quaternion, out vector2, out rotator, out vector3, out vector4, out vector5);
            bool flag = elapsed_frame > 0f;
            Color real_color = this.m_plug.real_color;
            Color color;
            color.r = 0f;
            color.g = 0f;
            color.b = 0f;
            // RGB is filled per particle below; only alpha is taken unchanged from the plug
            // colour.
            color.a = real_color.a;
            this.m_update_color = true;
            Vector3 up;
            Vector3 right;
            Quaternion rhs = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
            base.Rot2Vec(out up, out right, ref rhs);
            Vector3 vector6;
            vector6.x = 1f;
            vector6.y = 1f;
            vector6.z = 1f;
            Vector2[] uvs = this.m_uvs;
            Color[] colors = this.m_colors;
            for (int i = 0; i < this.m_blocks.Length; i++)
            {
                EeL_btl_taiman_start_01p13.Block block = this.m_blocks[i];
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    int num = block.use_count;
                    for (int j = 15; j >= 0; j--)
                    {
                        EeL_btl_taiman_start_01p13.Ptcl ptcl = block.ptcls[j];
                        if (ptcl.frame != 3.40282347E+38f)
                        {
                            int num2 = block.idx_top + (j << 2);
                            float num3;
                            if (flag)
                            {
                                float frame;
                                if (ptcl.frame >= 0f)
                                {
                                    frame = elapsed_frame;
                                    ptcl.frame += frame;
                                }
                                else
                                {
                                    // A fresh particle's first age equals its emission overshoot
                                    // rather than elapsed_frame.
                                    frame = -ptcl.frame;
                                    ptcl.frame = frame;
                                }
                                // After 30 frames the quad is cleared and the slot freed, keeping
                                // both counters consistent.
                                if (ptcl.frame > 30f)
                                {
                                    base.ClearVtx(num2);
                                    ptcl.frame = 3.40282347E+38f;
                                    block.use_count--;
                                    this.m_active_num--;
                                    if (--num == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                else
                                {
                                    float num4 = ptcl.frame;
                                    // 0.033333 is 1/30, giving normalised life t; e.g. age 15
                                    // gives t of 0.5.
                                    num3 = num4 * 0.033333f;
                                }
                            }
                            else
                            {
                                float num5 = ptcl.frame;
                                num3 = num5 * 0.033333f;
                            }
                            Vector3 vector8 = up;
                            Vector3 vector7 = right;
                            float num13;
                            float num14;
                            float num6;
                            // Up to t=0.3 width scale grows 0.5 to 10 and height 2 to 0.1;
                            // afterwards width goes 10 to 12 and height 0.1 to 0.05, so both are
                            // continuous at t=0.3.
                            if (num3 < 0.3f)
                            {
                                num6 = num3 * 3.333333f;
                                num14 = 0.5f + 9.5f * num6;
                                num13 = 2f + -1.9f * num6;
                            }
                            else
                            {
                                num6 = (num3 - 0.3f) * 1.428571f;
                                num14 = 10f + 2f * num6;
                                num13 = 0.1f + -0.05f * num6;
                            }
                            // Base size 100 units; at t=0 the quad is 50 by 200, at t=0.3 it is
                            // 1000 by 10.
                            vector6.x = 100f * num14;
                            vector6.y = 100f * num13;
                            float num17;
                            float num16;
                            float num15;
                            float num11 = num3;
                            // First half: red stays full, green drops to about 0.256, blue to 0.
                            // Second half: red and green fade to 0, so the quad ends black.
                            if (num11 < 0.5f)
                            {
                                num11 *= 2f;
                                num15 = 1f;
                                num16 = 1f + -0.74364f * num11;
                                num17 = 1f - num11;
                            }
                            else
                            {
                                num11 = (num11 - 0.5f) * 2f;
                                num15 = 1f - num11;
                                num16 = 0.25636f + -0.25636f * num11;
                                num17 = 0f;
                            }
                            color.r = real_color.r * num15;
                            color.g = real_color.g * num16;
                            color.b = real_color.b * num17;
                            if (tRS)
                            {
                                vector3.x = ptcl.pos.x * vector2.x;
                                vector3.y = ptcl.pos.y * vector2.y;
                                vector3.z = ptcl.pos.z * vector2.z;
                            }
                            else
                            {
                                vector3 = ptcl.pos;
                            }
                            // Only the emitter rotation and scale affect the offset; the
                            // translation is added and removed again.
                            rotator.GetRotate(out vector3, ref vector3);
                            vector3.x += vector.x;
                            vector3.y += vector.y;
                            vector3.z += vector.z;
                            vector3.x -= vector.x;
                            vector3.y -= vector.y;
                            vector3.z -= vector.z;
                            float num18 = vector6.x * vector2.x;
                            float num19 = vector6.y * vector2.y;
                            vector8.x *= num18;
                            vector8.y *= num18;
                            vector8.z *= num18;
                            vector7.x *= num19;
                            vector7.y *= num19;
                            vector7.z *= num19;
                            base.SetVtxPos(num2, ref vector3, ref vector8, ref vector7);
                            // Full colour is written every frame because RGB changes with age
                            // here.
                            rymFXParticle2Base.SetVtxColor(colors, num2, ref color);
                            if (--num == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
