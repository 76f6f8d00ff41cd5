/*
 * Draws a single camera-facing glow that grows, shifts color and fades over 15 frames. Emit claims
 * the one slot of a one-block pool while m_emit_count is below 1. Once per call, UpdateParticles
 * takes the camera's right and up axes and builds the quad from them, so it faces the camera, then
 * sets its size, color and alpha from age. Update pushes only vertices, since UVs are not
 * rewritten here.
 */
namespace eel
{
    using rhyme;
    using UnityEngine;

    internal class EeL_btl_bike_spark_01p2 : rymFXParticle2Base
    {
        private Block[] m_blocks = new Block[1];
        public EeL_btl_bike_spark_01p2() : base(2)
        {
        }

        public override void Init()
        {
            // One particle, but the mesh still has 16 quads for the single block.
            this.m_max_ptcl_num = 1;
            UnityEngine.Vector2[] tex_rects = new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            base.InitMesh(1 * 16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, tex_rects);
            for (int i = 0; i < 1; i++)
            {
                this.m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(UnityEngine.Camera camera, float elapsed_frame)
        {
            this.Emit(elapsed_frame, this.m_fx.GetCurFrame(), true);
            this.m_mesh.vertices = this.m_verts;
        }

        private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            bool enable = this.m_plug.IsEnable(cur_frame);
            if (enable && base.CanEmit())
            {
                // Countdown to the next emission, 10 frames apart.
                this.m_emit_frame -= elapsed_frame;
                if (this.m_emit_frame <= 0f)
                {
                    UnityEngine.Vector3 emit_pos = this.m_plug.transform.position;
                    while (this.m_emit_frame <= 0f)
                    {
                        float over_frame = -this.m_emit_frame;
                        // At most one particle (m_emit_count below 1), and only if it is no more
                        // than 15 frames late, its full life.
                        if ((over_frame <= 15f) && (this.m_emit_count < 1))
                        {
                            this.m_emit_count++;
                            Ptcl ptcl = null;
                            int index = this.m_find_x;
                            int block_index = this.m_find_y;
                            // Scan the 16 slots from the saved cursor for one whose frame is
                            // float.MaxValue; if none is free, ptcl stays null.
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
                                // frame -over_frame makes the first update catch up; pos stays
                                // zero, so the glow sits at the emitter.
                                ptcl.frame = -over_frame;
                                ptcl.init_pos = emit_pos;
                                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                            }
                        }
                        this.m_emit_frame += 10f;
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
            // With elapsed_frame 0 or less, the glow keeps its age and is only redrawn.
            bool advance = elapsed_frame > 0f;
            Color clr = this.m_plug.real_color;
            Color color = new Color();
            // Red comes straight from the plug color; green, blue and alpha follow age.
            this.m_update_color = true;
            color.r = clr.r;
            Vector3 cam_right;
            Vector3 cam_up;
            // The camera rotation times the identity quaternion is turned by Rot2Vec into right
            // and up axes shared by every particle in this call.
            Quaternion cam_rot = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
            base.Rot2Vec(out cam_right, out cam_up, ref cam_rot);
            Vector3 size = new Vector3(1f, 1f, 1f);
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
                    // Slot i's 4 vertices start at idx_top + i * 4; these are the corners
                    // SetVtxPos writes.
                    int idx_top = block.idx_top + (i << 2);
                    if (advance)
                    {
                        // A negative frame (late emission) jumps to over_frame on its first step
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
                        // After 15 frames the quad is cleared and the slot freed; 0.066667 is
                        // 1/15, so rate runs from 0 to 1.
                        if (ptcl.frame > 15f)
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
                        rate = ptcl.frame * 0.066667f;
                    }
                    else
                    {
                        rate = ptcl.frame * 0.066667f;
                    }
                    right = cam_right;
                    up = cam_up;
                    // Size grows linearly from 0.05 to 1, times 1.25. Example: rate 0.5 gives
                    // 0.525 and size 0.65625.
                    float width = 0.05f + (0.95f * rate);
                    float height = 0.05f + (0.95f * rate);
                    size.x = 1.25f * width;
                    size.y = 1.25f * height;
                    // Green falls linearly from 1 to 0.252446, and blue from 1 to 0.502935.
                    float green = 1f + (-0.747554f * rate);
                    float blue = 1f + (-0.497065f * rate);
                    color.g = clr.g * green;
                    color.b = clr.b * blue;
                    float alpha = rate;
                    // Alpha is 1 - rate squared, fading slowly and then fast. Example: rate 0.5
                    // gives 0.75, and rate 0.9 gives 0.19.
                    alpha = 1f - (alpha * alpha);
                    color.a = clr.a * alpha;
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
                    // Adding and then subtracting position leaves pos as the emitter-relative
                    // offset that SetVtxPos receives.
                    matrix.GetRotate(out pos, ref pos);
                    pos.x += position.x;
                    pos.y += position.y;
                    pos.z += position.z;
                    pos.x -= position.x;
                    pos.y -= position.y;
                    pos.z -= position.z;
                    // The camera axes are scaled by the glow size and the emitter scale to give
                    // the quad's extents.
                    float right_len = size.x * scale.x;
                    float up_len = size.y * scale.y;
                    right.x *= right_len;
                    right.y *= right_len;
                    right.z *= right_len;
                    up.x *= up_len;
                    up.y *= up_len;
                    up.z *= up_len;
                    base.SetVtxPos(idx_top, ref pos, ref right, ref up);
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
            public EeL_btl_bike_spark_01p2.Ptcl[] ptcls = new EeL_btl_bike_spark_01p2.Ptcl[0x10];
            public int use_count;

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 0x10; i++)
                {
                    this.ptcls[i] = new EeL_btl_bike_spark_01p2.Ptcl();
                }
            }
        }

        private class Ptcl
        {
            /// <summary>
            /// Age in frames; float.MaxValue marks a free slot, and a negative value marks a glow
            /// not stepped yet.
            /// </summary>
            public float frame = 3.402823E+38f;
            public Vector3 init_pos;
            public Vector3 pos;

            public Ptcl()
            {
            }
        }
    }
}
