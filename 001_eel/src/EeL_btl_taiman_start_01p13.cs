/*
 * Animates a single camera-facing quad that stretches wide and flattens while its colour runs from
 * white to black over a 30-frame life. Update passes the effect's current frame to E, which counts
 * down m_emit_frame while the plug is enabled and the base allows emission. E spawns a particle
 * only while m_emit_count is below 1, then always calls P. P ages each live particle, frees it
 * once older than 30 frames and rewrites its quad vertices and colour, after which Update copies
 * m_verts into the Unity mesh. A slot is free exactly when its frame equals float.MaxValue, and
 * P's scan relies on Block.use_count matching the live slots.
 */
using rhyme;
using UnityEngine;

namespace eel
{
    internal class EeL_btl_taiman_start_01p13 : rymFXParticle2Base
    {
        /// <summary>
        /// frame is the age in frames and also the allocation flag: float.MaxValue means unused,
        /// and a negative value marks a particle emitted during the current update.
        /// </summary>
        private class Ptcl
        {
            public Vector3 pos;

            public Vector3 init_pos;

            public float frame = float.MaxValue;
        }

        /// <summary>
        /// A block owns 16 particles and the 64 vertices starting at idx_top, four per particle.
        /// </summary>
        private class Block
        {
            /// <summary>
            /// Live slots in this block, kept in step by E on allocation and by P on expiry.
            /// </summary>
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

        /// <summary>
        /// A single block, so every block index in the search wraps back to 0.
        /// </summary>
        private EeL_btl_taiman_start_01p13.Block[] m_blocks = new EeL_btl_taiman_start_01p13.Block[1];

        public EeL_btl_taiman_start_01p13() : base(18)
        {
        }

        public override void Init()
        {
            this.m_max_ptcl_num = 3u;
            // Texture coordinates for the four corners of each quad, given to InitMesh with a
            // white tint times the plug colour.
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
                // Block i starts at vertex i * 64, which is vertex 0 for the only block.
                this.m_blocks[i] = new EeL_btl_taiman_start_01p13.Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            // Ages and quads are updated before m_verts is assigned, so the mesh receives this
            // frame's positions.
            this.E(elapsed_frame, this.m_fx.GetCurFrame(), true);
            this.m_mesh.vertices = this.m_verts;
        }

        private void E(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float frame = cur_frame - this.m_plug.start;
            bool is_enable = this.m_plug.IsEnable(cur_frame);
            if (is_enable)
            {
                if (base.CanEmit())
                {
                    this.m_emit_frame -= elapsed_frame;
                    if (this.m_emit_frame <= 0f)
                    {
                        Vector3 init_pos = this.m_plug.transform.position;
                        // Each pass handles one due emission and adds 10 frames to the timer.
                        // Example: a timer at 2 with elapsed 15 drops to -13, giving overshoot 13,
                        // then -3, giving overshoot 3, and ends at 7. The second pass spawns
                        // nothing once m_emit_count is 1, but still advances the timer.
                        while (this.m_emit_frame <= 0f)
                        {
                            float t = frame / this.m_plug.frame_num;
                            float frame_span = -this.m_emit_frame;
                            // An overshoot beyond 30 frames means the particle would already have
                            // expired, so no slot is taken for it.
                            if (frame_span <= 30f && this.m_emit_count < 1)
                            {
                                this.m_emit_count++;
                                EeL_btl_taiman_start_01p13.Ptcl ptcl = null;
                                int cur_x = this.m_find_x;
                                int cur_y = this.m_find_y;
                                // Up to 16 checks cover the pool once; if none finds a free slot,
                                // ptcl stays null and the emission still counts toward
                                // m_emit_count.
                                int i = 16;
                                while (i > 0)
                                {
                                    EeL_btl_taiman_start_01p13.Block block = this.m_blocks[cur_y];
                                    while (cur_x < 16)
                                    {
                                        if (block.ptcls[cur_x].frame == float.MaxValue)
                                        {
                                            ptcl = block.ptcls[cur_x];
                                            block.use_count++;
                                            this.m_active_num++;
                                            this.m_find_x = cur_x + 1;
                                            this.m_find_y = cur_y;
                                            i = 0;
                                            break;
                                        }
                                        cur_x++;
                                        i--;
                                    }
                                    cur_x = 0;
                                    if (++cur_y >= 1)
                                    {
                                        cur_y = 0;
                                    }
                                }
                                // This resets the search position to slot 0 of block 0 after every
                                // search, since the loop always exits with cur_x at 0.
                                this.m_find_x = cur_x;
                                this.m_find_y = cur_y;
                                if (ptcl != null)
                                {
                                    // Storing the overshoot as a negative age lets P start the
                                    // particle at that age on its next call. pos starts at zero
                                    // and init_pos keeps the plug position at emission.
                                    ptcl.frame = -frame_span;
                                    ptcl.init_pos = init_pos;
                                    ptcl.pos.x = 0f;
                                    ptcl.pos.y = 0f;
                                    ptcl.pos.z = 0f;
                                }
                            }
                            this.m_emit_frame += 10f;
                        }
                    }
                }
            }
            // P runs whether or not the plug is enabled, so live particles keep aging and expiring
            // after emission stops.
            this.P(elapsed_frame);
        }

        private void P(float elapsed_frame)
        {
            Vector3 emit_pos;
            Vector3 scale;
            Quaternion rot;
            rymMatrix3x3 rotator;
            Vector3 pos;
            Vector3 w1;
            Vector3 w2;
            // GetTRS supplies the emitter position, scale and rotation matrix; trs decides below
            // whether the offset is scaled.
            bool trs = base.GetTRS(out emit_pos, out rot, out scale, out rotator, out pos, out w1, out w2);
            // With elapsed_frame at zero or below, ages are frozen and only the vertices are
            // rebuilt.
            bool frame_progress = elapsed_frame > 0f;
            Color real_color = this.m_plug.real_color;
            Color color;
            // RGB is filled per particle from the colour ramp below; alpha stays at the plug's
            // alpha for the whole life.
            color.r = 0f;
            color.g = 0f;
            color.b = 0f;
            color.a = real_color.a;
            this.m_update_color = true;
            Vector3 cam_right;
            Vector3 cam_up;
            // Multiplying by the identity quaternion leaves the camera rotation unchanged, so the
            // quads face the camera without a roll.
            Quaternion quad_rot = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
            base.Rot2Vec(out cam_right, out cam_up, ref quad_rot);
            Vector3 size;
            size.x = 1f;
            size.y = 1f;
            size.z = 1f;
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
                    int use_count = block.use_count;
                    // Slots run from 15 down to 0, and the local use_count stops the loop after
                    // the last live particle in the block.
                    for (int j = 15; j >= 0; j--)
                    {
                        EeL_btl_taiman_start_01p13.Ptcl ptcl = block.ptcls[j];
                        if (ptcl.frame != float.MaxValue)
                        {
                            int idx_vtx = block.idx_top + (j << 2);
                            float t;
                            if (frame_progress)
                            {
                                float add_frame;
                                // A non-negative age grows by elapsed_frame. A negative age, from
                                // an emission this update, is replaced by its overshoot rather
                                // than increased.
                                if (ptcl.frame >= 0f)
                                {
                                    add_frame = elapsed_frame;
                                    ptcl.frame += add_frame;
                                }
                                else
                                {
                                    add_frame = -ptcl.frame;
                                    ptcl.frame = add_frame;
                                }
                                // Older than 30 frames: the quad's vertices are cleared, the slot
                                // returns to float.MaxValue and both counters drop.
                                if (ptcl.frame > 30f)
                                {
                                    base.ClearVtx(idx_vtx);
                                    ptcl.frame = float.MaxValue;
                                    block.use_count--;
                                    this.m_active_num--;
                                    if (--use_count == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                else
                                {
                                    // 0.033333 is about 1/30, so t spans 0 to 1 over the life; age
                                    // 15 gives t = 0.5.
                                    t = ptcl.frame * 0.033333f;
                                }
                            }
                            else
                            {
                                t = ptcl.frame * 0.033333f;
                            }
                            Vector3 right = cam_right;
                            Vector3 up = cam_up;
                            float scale_y;
                            float scale_x;
                            float scale_u;
                            // Two linear segments split at t = 0.3: width goes from 0.5 to 10,
                            // then to 12, while height goes from 2 to 0.1, then to 0.05. At t =
                            // 0.15, scale_u is 0.5, so the quad is 525 by 105 before the emitter
                            // scale.
                            if (t < 0.3f)
                            {
                                scale_u = t * 3.333333f;
                                scale_x = 0.5f + 9.5f * scale_u;
                                scale_y = 2f + -1.9f * scale_u;
                            }
                            else
                            {
                                scale_u = (t - 0.3f) * 1.428571f;
                                scale_x = 10f + 2f * scale_u;
                                scale_y = 0.1f + -0.05f * scale_u;
                            }
                            size.x = 100f * scale_x;
                            size.y = 100f * scale_y;
                            float blue;
                            float green;
                            float red;
                            float color_u = t;
                            // The ramp is split at t = 0.5: white fades to (1, 0.25636, 0) in the
                            // first half, then down to black. At t = 0.75, color_u is 0.5, giving
                            // red 0.5, green 0.12818 and blue 0.
                            if (color_u < 0.5f)
                            {
                                color_u *= 2f;
                                red = 1f;
                                green = 1f + -0.74364f * color_u;
                                blue = 1f - color_u;
                            }
                            else
                            {
                                color_u = (color_u - 0.5f) * 2f;
                                red = 1f - color_u;
                                green = 0.25636f + -0.25636f * color_u;
                                blue = 0f;
                            }
                            color.r = real_color.r * red;
                            color.g = real_color.g * green;
                            color.b = real_color.b * blue;
                            // Only with a transform is the offset multiplied per axis by the
                            // emitter scale; it is rotated in both cases.
                            if (trs)
                            {
                                pos.x = ptcl.pos.x * scale.x;
                                pos.y = ptcl.pos.y * scale.y;
                                pos.z = ptcl.pos.z * scale.z;
                            }
                            else
                            {
                                pos = ptcl.pos;
                            }
                            rotator.GetRotate(out pos, ref pos);
                            pos.x += emit_pos.x;
                            pos.y += emit_pos.y;
                            pos.z += emit_pos.z;
                            pos.x -= emit_pos.x;
                            pos.y -= emit_pos.y;
                            pos.z -= emit_pos.z;
                            // Quad width and height combine the curve size with the emitter's x
                            // and y scale and are laid along the camera right and up vectors.
                            float width = size.x * scale.x;
                            float height = size.y * scale.y;
                            right.x *= width;
                            right.y *= width;
                            right.z *= width;
                            up.x *= height;
                            up.y *= height;
                            up.z *= height;
                            base.SetVtxPos(idx_vtx, ref pos, ref right, ref up);
                            // Full colour is written for every live particle, since its RGB
                            // changes over its life.
                            rymFXParticle2Base.SetVtxColor(colors, idx_vtx, ref color);
                            if (--use_count == 0)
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
