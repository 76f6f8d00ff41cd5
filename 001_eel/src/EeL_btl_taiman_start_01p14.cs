using rhyme;
using UnityEngine;

namespace eel
{
    /// <summary>
    /// Single quad lasting 30 frames that widens and flattens while its tint fades from the plug
    /// colour to black.
    /// </summary>
    internal class EeL_btl_taiman_start_01p14 : rymFXParticle2Base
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

            public EeL_btl_taiman_start_01p14.Ptcl[] ptcls = new EeL_btl_taiman_start_01p14.Ptcl[16];

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 16; i++)
                {
                    this.ptcls[i] = new EeL_btl_taiman_start_01p14.Ptcl();
                }
            }
        }

        private EeL_btl_taiman_start_01p14.Block[] m_blocks = new EeL_btl_taiman_start_01p14.Block[1];

        public EeL_btl_taiman_start_01p14() : base(19)
        {
        }

        public override void Init()
        {
            // The emit counter allows only one particle, so this limit is not the binding one.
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
                this.m_blocks[i] = new EeL_btl_taiman_start_01p14.Block(i * 64);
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
                            // Emissions over 30 frames overdue are skipped; m_emit_count permits a
                            // single emission overall.
                            if (num2 <= 30f && this.m_emit_count < 1)
                            {
                                this.m_emit_count++;
                                EeL_btl_taiman_start_01p14.Ptcl ptcl = null;
                                int num3 = this.m_find_x;
                                int num4 = this.m_find_y;
                                // At most one pass over the 16 slots; a full pool leaves ptcl null
                                // and skips the particle.
                                int i = 16;
                                while (i > 0)
                                {
                                    EeL_btl_taiman_start_01p14.Block block = this.m_blocks[num4];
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
                                // The search always restarts at slot 0 because the loop leaves
                                // num3 at 0.
                                this.m_find_x = num3;
                                this.m_find_y = num4;
                                if (ptcl != null)
                                {
                                    ptcl.frame = -num2;
                                    ptcl.init_pos = init_pos;
                                    ptcl.pos.x = 0f;
                                    ptcl.pos.y = 0f;
                                    ptcl.pos.z = 0f;
                                }
                            }
                            // Advancing the countdown every pass keeps the emit loop finite.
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
                EeL_btl_taiman_start_01p14.Block block = this.m_blocks[i];
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    int num = block.use_count;
                    for (int j = 15; j >= 0; j--)
                    {
                        EeL_btl_taiman_start_01p14.Ptcl ptcl = block.ptcls[j];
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
                                    // A new particle's first age is its overshoot rather than the
                                    // frame delta.
                                    frame = -ptcl.frame;
                                    ptcl.frame = frame;
                                }
                                // Past 30 frames the quad is cleared and the slot returned to the
                                // pool.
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
                                    // Age times 1/30 gives normalised life t in [0,1].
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
                            float num11;
                            float num12;
                            float num6 = num3;
                            // Width scale grows linearly 1 to 4 and height shrinks 1 to 0.6; at
                            // t=0.5 the quad is 250 by 80 units.
                            num11 = 1f + 3f * num6;
                            num12 = 1f + -0.4f * num6;
                            vector6.x = 100f * num11;
                            vector6.y = 100f * num12;
                            float num14;
                            float num15;
                            float num13;
                            float num9 = num3;
                            // In the first 10% blue drops to 0 and green to about 0.256 with red
                            // full; then red and green fade out to black by the end.
                            if (num9 < 0.1f)
                            {
                                num9 *= 10f;
                                num13 = 1f;
                                num14 = 1f + -0.74364f * num9;
                                num15 = 1f - num9;
                            }
                            else
                            {
                                num9 = (num9 - 0.1f) * 1.111111f;
                                num13 = 1f - num9;
                                num14 = 0.25636f + -0.25636f * num9;
                                num15 = 0f;
                            }
                            color.r = real_color.r * num13;
                            color.g = real_color.g * num14;
                            color.b = real_color.b * num15;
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
                            // The translation is added and subtracted back, so the offset carries
                            // only rotation and scale.
                            rotator.GetRotate(out vector3, ref vector3);
                            vector3.x += vector.x;
                            vector3.y += vector.y;
                            vector3.z += vector.z;
                            vector3.x -= vector.x;
                            vector3.y -= vector.y;
                            vector3.z -= vector.z;
                            float num16 = vector6.x * vector2.x;
                            float num17 = vector6.y * vector2.y;
                            vector8.x *= num16;
                            vector8.y *= num16;
                            vector8.z *= num16;
                            vector7.x *= num17;
                            vector7.y *= num17;
                            vector7.z *= num17;
                            base.SetVtxPos(num2, ref vector3, ref vector8, ref vector7);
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
