/*
 * Draws a single flash that grows, shifts color and fades over 8 frames. Emit creates at most one
 * particle while m_emit_count is below 1, giving it a random rotation and a random uint whose bits
 * pick UV mirroring. UpdateParticles ages it, sets its size, tint and alpha, and writes its
 * rotated quad's vertices, UVs and colors. Update then pushes both vertices and UVs to the mesh.
 */
namespace eel
{
    using rhyme;
    using UnityEngine;

    internal class EeL_btl_bike_spark_01p1 : rymFXParticle2Base
    {
        private Block[] m_blocks = new Block[1];
        public EeL_btl_bike_spark_01p1() : base(1)
        {
        }

        public override void Init()
        {
            // The mesh has 16 quads for the single block even though m_max_ptcl_num is 1.
            this.m_max_ptcl_num = 1;
            // All four tex_rects are zero; UpdateParticles sets each quad's UVs itself.
            UnityEngine.Vector2[] tex_rects = new Vector2[] { new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0) };
            base.InitMesh(1 * 16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, tex_rects);
            for (int i = 0; i < 1; i++)
            {
                this.m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(UnityEngine.Camera camera, float elapsed_frame)
        {
            this.Emit(elapsed_frame, this.m_fx.GetCurFrame(), true);
            // UVs are pushed along with the vertices because UpdateParticles rewrites them for the
            // mirroring.
            this.m_mesh.vertices = this.m_verts;            this.m_mesh.uv = this.m_uvs;
        }

        private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            bool enable = this.m_plug.IsEnable(cur_frame);
            if (enable && base.CanEmit())
            {
                // Countdown to the next emission, 15 frames apart, looping while overdue.
                this.m_emit_frame -= elapsed_frame;
                if (this.m_emit_frame <= 0f)
                {
                    UnityEngine.Vector3 emit_pos = this.m_plug.transform.position;
                    while (this.m_emit_frame <= 0f)
                    {
                        float over_frame = -this.m_emit_frame;
                        // Only one particle is emitted (m_emit_count below 1), and only if it is
                        // at most 8 frames late, since 8 frames is its whole life.
                        if ((over_frame <= 8f) && (this.m_emit_count < 1))
                        {
                            this.m_emit_count++;
                            Ptcl ptcl = null;
                            int index = this.m_find_x;
                            int block_index = this.m_find_y;
                            // Scan the 16 slots from the saved cursor for one whose frame is
                            // float.MaxValue; if no slot is free, ptcl stays null and nothing is
                            // emitted.
                            int rest = 16;
                            while (rest > 0)
                            {
                                Block block = this.m_blocks[block_index];
                                while (index < 0x10)
                                {
                                    if (block.ptcls[index].frame == 3.402823E+38f)
                                    {
                                        ptcl = block.ptcls[index];
                                        block.use_count++;
                                        this.m_active_num++;
                                        this.m_find_x = index + 1;
                                        this.m_find_y = block_index;
                                        rest = 0;
                                        break;
                                    }
                                    index++;
                                    rest--;
                                }
                                index = 0;
                                if (++block_index >= 1)
                                {
                                    block_index = 0;
                                }
                            }
                            this.m_find_x = index;
                            this.m_find_y = block_index;
                            if (ptcl != null)
                            {
                                // frame -over_frame lets the first update catch up on the late
                                // start; pos stays zero, so the flash sits at the emitter.
                                ptcl.frame = -over_frame;
                                ptcl.init_pos = emit_pos;
                                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                                // A random angle from GetFloatSymmetry(6.283185), 6.283185 being 2
                                // pi, is fed as QuaternionZXY's first angle with the others zero;
                                // unique supplies the mirroring bits.
                                float x = this.m_rand.GetFloatSymmetry(6.283185f);
                                rymUtil.QuaternionZXY(out ptcl.rot, x, 0f, 0f);
                                ptcl.unique = this.m_rand.GetUIntMax();
                            }
                        }
                        this.m_emit_frame += 15f;
                    }
                }
            }
            this.UpdateParticles(elapsed_frame);
        }

        private void UpdateParticles(float elapsed_frame)
        {
            Vector3 position;
            Vector3 scale;
            Vector3 pos;
            Vector3 right;
            Vector3 up;
            Quaternion rotation;
            rymMatrix3x3 matrix;
            bool use_scale = base.GetTRS(out position, out rotation, out scale, out matrix, out pos, out right, out up);
            // With elapsed_frame 0 or less, the flash is only redrawn at its current age.
            bool advance = elapsed_frame > 0f;
            Vector2 uv_min = new Vector2(0f, 0f);
            Vector2 uv_max = new Vector2(1f, 1f);
            Vector2 topLeft = new Vector2();
            Vector2 bottomRight = new Vector2();
            Color clr = this.m_plug.real_color;
            Color color = new Color();
            this.m_update_color = true;
            // Red comes from the plug color; green, blue and alpha vary with age.
            color.r = clr.r;
            Quaternion rot = new Quaternion();
            Vector3 size = new Vector3(1f, 1f, 1f);
            Vector2[] uvs = this.m_uvs;
            Color[] colors = this.m_colors;
            foreach (Block block in this.m_blocks)
            {
                if (block == null)
                {
                    break;
                }
                if (block.use_count <= 0)
                {
                    continue;
                }
                // rest counts the live slots left, so the scan stops once each is drawn.
                int rest = block.use_count;
                for (int i = 15; i >= 0; i--)
                {
                    float rate;
                    float delta;
                    Ptcl ptcl = block.ptcls[i];
                    if (ptcl.frame == 3.402823E+38f)
                    {
                        continue;
                    }
                    int idx_top = block.idx_top + (i << 2);
                    if (advance)
                    {
                        // A negative frame (late emission) jumps to over_frame on the first step
                        // instead of adding elapsed_frame.
                        if (ptcl.frame >= 0f)
                        {
                            delta = elapsed_frame;
                            ptcl.frame += delta;
                        }
                        else
                        {
                            delta = -ptcl.frame;
                            ptcl.frame = delta;
                        }
                        // After 8 frames the quad is cleared and the slot freed; rate = frame *
                        // 0.125 maps the 8 frames to 0..1.
                        if (ptcl.frame > 8f)
                        {
                            base.ClearVtx(idx_top);
                            ptcl.frame = 3.402823E+38f;
                            block.use_count--;
                            this.m_active_num--;
                            if (--rest == 0)
                            {
                                break;
                            }
                            continue;
                        }
                        rate = ptcl.frame * 0.125f;
                    }
                    else
                    {
                        rate = ptcl.frame * 0.125f;
                    }
                    rot = ptcl.rot;
                    float size_ease = rate;
                    // ease = rate * (2 - rate), and size goes from 0.5 to 1 times 0.75. Example:
                    // rate 0.5 gives ease 0.75, factor 0.875 and size 0.65625.
                    size_ease = -size_ease * (size_ease - 2f);
                    float width = 0.5f + (0.5f * size_ease);
                    float height = 0.5f + (0.5f * size_ease);
                    size.x = 0.75f * width;
                    size.y = 0.75f * height;
                    float color_ease = rate;
                    color_ease = -color_ease * (color_ease - 2f);
                    // On the same ease, green falls from 0.878669 to 0.753425 and blue from 1 to
                    // 0.502935.
                    float green = 0.878669f + (-0.125244f * color_ease);
                    float blue = 1f + (-0.497065f * color_ease);
                    color.g = clr.g * green;
                    color.b = clr.b * blue;
                    float alpha;
                    // Alpha rises linearly to 1 by rate 0.2, holds until 0.5, then falls to 0 at
                    // rate 1. Example: rate 0.1 gives 0.5, and rate 0.75 gives 1 - 0.25 * 2 = 0.5.
                    if (rate < 0.2f)
                    {
                        alpha = rate * 5f;
                    }
                    else if (rate < 0.5f)
                    {
                        alpha = 1f;
                    }
                    else
                    {
                        alpha = 1f - ((rate - 0.5f) * 2f);
                    }
                    color.a = clr.a * alpha;
                    // Bit 0x10000 of unique picks the horizontal UV order and bit 0x20000 the
                    // vertical; a clear bit swaps min and max, mirroring the texture along that
                    // axis.
                    if ((ptcl.unique & 0x10000) == 0)
                    {
                        topLeft.x = uv_max.x;
                        bottomRight.x = uv_min.x;
                    }
                    else
                    {
                        topLeft.x = uv_min.x;
                        bottomRight.x = uv_max.x;
                    }
                    if ((ptcl.unique & 0x20000) == 0)
                    {
                        topLeft.y = uv_max.y;
                        bottomRight.y = uv_min.y;
                    }
                    else
                    {
                        topLeft.y = uv_min.y;
                        bottomRight.y = uv_max.y;
                    }
                    if (use_scale)
                    {
                        pos.x = ptcl.pos.x * scale.x;
                        pos.y = ptcl.pos.y * scale.y;
                        pos.z = ptcl.pos.z * scale.z;
                    }
                    else
                    {
                        pos = ptcl.pos;
                    }
                    // Adding and then subtracting position leaves pos as the rotated, scaled
                    // offset relative to the emitter, which is what SetVtxPos receives.
                    matrix.GetRotate(out pos, ref pos);
                    pos.x += position.x;
                    pos.y += position.y;
                    pos.z += position.z;
                    // Rot2VecBB turns the particle's rotation into the quad's right and up axes,
                    // which are then scaled by size and emitter scale.
                    base.Rot2VecBB(out right, out up, ref rot);
                    pos.x -= position.x;
                    pos.y -= position.y;
                    pos.z -= position.z;
                    float right_len = size.x * scale.x;
                    float up_len = size.y * scale.y;
                    right.x *= right_len;
                    right.y *= right_len;
                    right.z *= right_len;
                    up.x *= up_len;
                    up.y *= up_len;
                    up.z *= up_len;
                    base.SetVtxPos(idx_top, ref pos, ref right, ref up);
                    rymFXParticle2Base.SetVtxUV(uvs, idx_top, ref topLeft, ref bottomRight);
                    rymFXParticle2Base.SetVtxColor(colors, idx_top, ref color);
                    if (--rest == 0)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Holds 16 slots; idx_top is its first vertex index and use_count its live slots.
        /// </summary>
        private class Block
        {
            public int idx_top;
            public EeL_btl_bike_spark_01p1.Ptcl[] ptcls = new EeL_btl_bike_spark_01p1.Ptcl[0x10];
            public int use_count;

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 0x10; i++)
                {
                    this.ptcls[i] = new EeL_btl_bike_spark_01p1.Ptcl();
                }
            }
        }

        private class Ptcl
        {
            public float frame = 3.402823E+38f;
            public Vector3 init_pos;
            /// <summary>
            /// rot sets the quad's orientation; unique's bits 0x10000 and 0x20000 choose UV
            /// mirroring.
            /// </summary>
            public Quaternion rot;
            public uint unique;
            public Vector3 pos;

            public Ptcl()
            {
            }
        }
    }
}
