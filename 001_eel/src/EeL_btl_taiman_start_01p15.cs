using rhyme;
using UnityEngine;

namespace eel
{
    /// <summary>
    /// Single quad lasting 15 frames with a random size that shrinks on an ease-out curve and fades
    /// its tint in and out.
    /// </summary>
    internal class EeL_btl_taiman_start_01p15 : rymFXParticle2Base
    {
        private class Ptcl
        {
            public Vector3 pos;

            public Vector3 init_pos;

            /// <summary>
            /// Per-particle base size set at emission, so each burst can differ in size.
            /// </summary>
            public float scale_x;

            public float scale_y;

            public float frame = 3.40282347E+38f;
        }

        private class Block
        {
            public int use_count;

            public int idx_top;

            public EeL_btl_taiman_start_01p15.Ptcl[] ptcls = new EeL_btl_taiman_start_01p15.Ptcl[16];

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 16; i++)
                {
                    this.ptcls[i] = new EeL_btl_taiman_start_01p15.Ptcl();
                }
            }
        }

        private EeL_btl_taiman_start_01p15.Block[] m_blocks = new EeL_btl_taiman_start_01p15.Block[1];

        public EeL_btl_taiman_start_01p15() : base(20)
        {
        }

        public override void Init()
        {
            // One slot per emission suffices since each particle dies after 15 frames and
            // emissions are 10 frames apart.
            this.m_max_ptcl_num = 1u;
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
                this.m_blocks[i] = new EeL_btl_taiman_start_01p15.Block(i * 64);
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
                            // Unlike the other emitters there is no emission count limit, so a
                            // particle is emitted every 10 frames while the plug is enabled,
                            // skipped only if over 15 frames overdue.
                            if (num2 <= 15f)
                            {
                                EeL_btl_taiman_start_01p15.Ptcl ptcl = null;
                                int num3 = this.m_find_x;
                                int num4 = this.m_find_y;
                                // A full pool leaves ptcl null after one pass over the 16 slots,
                                // and the particle is dropped.
                                int i = 16;
                                while (i > 0)
                                {
                                    EeL_btl_taiman_start_01p15.Block block = this.m_blocks[num4];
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
                                // This sets the next search to start at slot 0, since the loop
                                // always leaves num3 at 0.
                                this.m_find_x = num3;
                                this.m_find_y = num4;
                                if (ptcl != null)
                                {
                                    ptcl.frame = -num2;
                                    ptcl.init_pos = init_pos;
                                    ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
                                    // One shared random offset in [-50,50] keeps the quad square:
                                    // both sides start between 200 and 300.
                                    float num5 = this.m_rand.GetFloatSymmetry(50f);
                                    float num6 = 250f + num5;
                                    float num7 = 250f + num5;
                                    ptcl.scale_x = num6;
                                    ptcl.scale_y = num7;
                                }
                            }
                            // The countdown always advances by 10 so repeated emissions in one
                            // frame stay spaced and the loop ends.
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
            color.r = real_color.r;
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
                EeL_btl_taiman_start_01p15.Block block = this.m_blocks[i];
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    int num = block.use_count;
                    for (int j = 15; j >= 0; j--)
                    {
                        EeL_btl_taiman_start_01p15.Ptcl ptcl = block.ptcls[j];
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
                                    // A fresh particle's first age is its overshoot, not
                                    // elapsed_frame.
                                    frame = -ptcl.frame;
                                    ptcl.frame = frame;
                                }
                                // After 15 frames the quad is cleared and the slot freed.
                                if (ptcl.frame > 15f)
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
                                    // 0.066667 is 1/15; e.g. age 6 gives t of 0.4.
                                    num3 = num4 * 0.066667f;
                                }
                            }
                            else
                            {
                                float num5 = ptcl.frame;
                                num3 = num5 * 0.066667f;
                            }
                            Vector3 vector8 = up;
                            Vector3 vector7 = right;
                            float num9;
                            float num10;
                            float num6 = num3;
                            // Ease-out curve t*(2-t): 0 at start, 1 at end, steepest early; t=0.5
                            // gives 0.75.
                            num6 = -num6 * (num6 - 2f);
                            // Width shrinks to half and height to a quarter of the base size by
                            // the end, so a 250 quad ends 125 by 62.5.
                            num9 = 1f + -0.5f * num6;
                            num10 = 1f + -0.75f * num6;
                            vector6.x = ptcl.scale_x * num9;
                            vector6.y = ptcl.scale_y * num10;
                            float num14;
                            float num15;
                            float num11 = num3;
                            // Green falls linearly from about 0.753 to 0 and blue from about 0.503
                            // to 0.127 of the plug colour, while red stays full.
                            num14 = 0.753425f + -0.753425f * num11;
                            num15 = 0.502935f + -0.375733f * num11;
                            color.g = real_color.g * num14;
                            color.b = real_color.b * num15;
                            float num16;
                            float num12 = num3;
                            // Alpha ramps in over the first 25% of life, holds until 40%, then
                            // fades linearly to 0 at the end.
                            if (num12 < 0.25f)
                            {
                                num12 *= 4f;
                                num16 = num12;
                            }
                            else if (num12 < 0.4f)
                            {
                                num12 = (num12 - 0.25f) * 6.666666f;
                                num16 = 1f;
                            }
                            else
                            {
                                num12 = (num12 - 0.4f) * 1.666667f;
                                num16 = 1f - num12;
                            }
                            color.a = real_color.a * num16;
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
                            // The translation cancels out, so the offset is only rotated and
                            // scaled.
                            rotator.GetRotate(out vector3, ref vector3);
                            vector3.x += vector.x;
                            vector3.y += vector.y;
                            vector3.z += vector.z;
                            vector3.x -= vector.x;
                            vector3.y -= vector.y;
                            vector3.z -= vector.z;
                            float num17 = vector6.x * vector2.x;
                            float num18 = vector6.y * vector2.y;
                            vector8.x *= num17;
                            vector8.y *= num17;
                            vector8.z *= num17;
                            vector7.x *= num18;
                            vector7.y *= num18;
                            vector7.z *= num18;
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
