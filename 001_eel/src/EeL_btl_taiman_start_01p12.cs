using rhyme;
using UnityEngine;

namespace eel
{
    internal class EeL_btl_taiman_start_01p12 : rymFXParticle2Base
    {
        /// <summary>
        /// Per-particle state; frame holds float.MaxValue while the slot is free, a negative value
        /// for one frame right after emission, and the age in frames while live.
        /// </summary>
        private class Ptcl
        {
            public Vector3 pos;

            public Vector3 init_pos;

            /// <summary>
            /// float.MaxValue marks the slot as free; both the emitter and the updater test for
            /// exactly this value.
            /// </summary>
            public float frame = 3.40282347E+38f;
        }

        /// <summary>
        /// A fixed group of 16 particle slots whose quads start at vertex idx_top, four vertices
        /// per slot.
        /// </summary>
        private class Block
        {
            public int use_count;

            public int idx_top;

            public EeL_btl_taiman_start_01p12.Ptcl[] ptcls = new EeL_btl_taiman_start_01p12.Ptcl[16];

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 16; i++)
                {
                    this.ptcls[i] = new EeL_btl_taiman_start_01p12.Ptcl();
                }
            }
        }

        private EeL_btl_taiman_start_01p12.Block[] m_blocks = new EeL_btl_taiman_start_01p12.Block[1];

        public EeL_btl_taiman_start_01p12() : base(17)
        {
        }

        public override void Init()
        {
            this.m_max_ptcl_num = 11u;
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
                // Only one block exists, so idx_top is always 0 and slot j uses vertices 4*j to
                // 4*j+3, which fit the 16 quads from InitMesh.
                this.m_blocks[i] = new EeL_btl_taiman_start_01p12.Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            // E emits and then advances all particles; the vertex array is pushed to the mesh only
            // afterwards so the frame's positions are uploaded together.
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
                    // m_emit_frame is a countdown; each emission adds 10, so a large elapsed_frame
                    // can trigger several passes of the loop below.
                    this.m_emit_frame -= elapsed_frame;
                    if (this.m_emit_frame <= 0f)
                    {
                        Vector3 init_pos = this.m_plug.transform.position;
                        while (this.m_emit_frame <= 0f)
                        {
                            float num = frame;
                            float t = num / this.m_plug.frame_num;
                            // num2 is how far past the due time this emission is; it is stored
                            // negated so the first update can age the particle by exactly that
                            // overshoot.
                            float num2 = -this.m_emit_frame;
                            // Particles more than 110 frames overdue would already be dead, so
                            // they are skipped; m_emit_count caps this emitter at one particle in
                            // total.
                            if (num2 <= 110f && this.m_emit_count < 1)
                            {
                                this.m_emit_count++;
                                EeL_btl_taiman_start_01p12.Ptcl ptcl = null;
                                int num3 = this.m_find_x;
                                int num4 = this.m_find_y;
                                // The search wraps over all 16 slots at most once, starting from
                                // the slot after the last one found; if every slot is busy ptcl
                                // stays null and nothing is emitted.
                                int i = 16;
                                while (i > 0)
                                {
                                    EeL_btl_taiman_start_01p12.Block block = this.m_blocks[num4];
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
                                    // With a single block the block index always wraps back to 0.
                                    if (++num4 >= 1)
                                    {
                                        num4 = 0;
                                    }
                                }
                                // This overwrites the m_find_x set on success with the post-loop
                                // value 0, so the next search restarts at slot 0.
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
                            // The countdown is always advanced even when no particle was taken,
                            // otherwise the loop would never end.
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
            // With zero or negative elapsed time particles are redrawn at their current age
            // without ageing or expiring.
            bool flag = elapsed_frame > 0f;
            Color real_color = this.m_plug.real_color;
            Color color;
            color.r = real_color.r;
            color.g = real_color.g;
            color.b = real_color.b;
            // m_update_color is forced true, so flag2 is always true and full colour is written
            // every frame; the alpha-only branch is never taken.
            this.m_update_color = true;
            bool flag2 = this.m_plug.update_color || this.m_update_color;
            Vector3 up;
            Vector3 right;
            // The camera rotation is combined with a fixed roll quaternion (sin/cos of about 2.5
            // degrees) so the quad faces the camera slightly tilted.
            Quaternion rhs = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0.043619f, 0.999048f);
            base.Rot2Vec(out up, out right, ref rhs);
            Vector3 vector6;
            vector6.x = 1f;
            vector6.y = 1f;
            vector6.z = 1f;
            Vector2[] uvs = this.m_uvs;
            Color[] colors = this.m_colors;
            for (int i = 0; i < this.m_blocks.Length; i++)
            {
                EeL_btl_taiman_start_01p12.Block block = this.m_blocks[i];
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    int num = block.use_count;
                    // Slots are walked from high to low, stopping once use_count live particles
                    // have been visited so empty tail slots are not scanned.
                    for (int j = 15; j >= 0; j--)
                    {
                        EeL_btl_taiman_start_01p12.Ptcl ptcl = block.ptcls[j];
                        if (ptcl.frame != 3.40282347E+38f)
                        {
                            int num2 = block.idx_top + (j << 2);
                            float num3;
                            if (flag)
                            {
                                float frame;
                                // A negative frame is a fresh particle; its first update sets the
                                // age to the emission overshoot instead of adding elapsed_frame.
                                if (ptcl.frame >= 0f)
                                {
                                    frame = elapsed_frame;
                                    ptcl.frame += frame;
                                }
                                else
                                {
                                    frame = -ptcl.frame;
                                    ptcl.frame = frame;
                                }
                                // Past 110 frames the quad is collapsed and the slot returned to
                                // the free state, keeping use_count and m_active_num in step.
                                if (ptcl.frame > 110f)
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
                                    // 0.009091 is 1/110, turning age into normalised life t in
                                    // [0,1]; e.g. age 55 gives t of about 0.5.
                                    num3 = num4 * 0.009091f;
                                }
                            }
                            else
                            {
                                float num5 = ptcl.frame;
                                num3 = num5 * 0.009091f;
                            }
                            Vector3 vector8 = up;
                            Vector3 vector7 = right;
                            float num11;
                            float num12;
                            float num13;
                            float num6;
                            // Over the first 10% of life the scale shrinks linearly from 7 to 1
                            // (t=0.05 gives 4), then holds at 1.
                            if (num3 < 0.1f)
                            {
                                num6 = num3 * 10f;
                                num12 = 7f + -6f * num6;
                                num13 = 7f + -6f * num6;
                                num11 = 7f + -6f * num6;
                            }
                            else
                            {
                                num6 = (num3 - 0.1f) * 1.111111f;
                                num12 = 1f;
                                num13 = 1f;
                                num11 = 1f;
                            }
                            // Base quad size 256 by 64 units, multiplied by the animated scale;
                            // e.g. at t=0 it is 1792 by 448.
                            vector6.x = 256f * num12;
                            vector6.y = 64f * num13;
                            float num14;
                            float num15 = num3;
                            // Alpha ramps in over the first 10% of life, holds until 90%, then
                            // fades to zero by the end of life.
                            if (num15 < 0.1f)
                            {
                                num15 *= 10f;
                                num14 = num15;
                            }
                            else if (num15 < 0.9f)
                            {
                                num15 = (num15 - 0.1f) * 1.25f;
                                num14 = 1f;
                            }
                            else
                            {
                                num15 = (num15 - 0.9f) * 9.999998f;
                                num14 = 1f - num15;
                            }
                            color.a = real_color.a * num14;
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
                            // The local offset is rotated by the emitter rotation; adding and then
                            // subtracting the translation leaves it unchanged, so only rotation
                            // and scale apply.
                            rotator.GetRotate(out vector3, ref vector3);
                            vector3.x += vector.x;
                            vector3.y += vector.y;
                            vector3.z += vector.z;
                            vector3.x -= vector.x;
                            vector3.y -= vector.y;
                            vector3.z -= vector.z;
                            // Quad width and height are scaled by the emitter's x and y scale and
                            // applied along the camera up and right vectors.
                            float num16 = vector6.x * vector2.x;
                            float num17 = vector6.y * vector2.y;
                            vector8.x *= num16;
                            vector8.y *= num16;
                            vector8.z *= num16;
                            vector7.x *= num17;
                            vector7.y *= num17;
                            vector7.z *= num17;
                            base.SetVtxPos(num2, ref vector3, ref vector8, ref vector7);
                            if (flag2)
                            {
                                rymFXParticle2Base.SetVtxColor(colors, num2, ref color);
                            }
                            else
                            {
                                rymFXParticle2Base.SetVtxAlpha(colors, num2, ref color);
                            }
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
