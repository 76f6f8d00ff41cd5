/*
 * Animates a single camera-facing quad that starts seven times oversized, shrinks to its base 256
 * by 64 size and fades in and out over a 110-frame life, writing into one 16-slot block of a
 * shared mesh. Update hands the effect's current frame to E, which counts down the emission timer
 * while the plug is enabled and the base allows emission, but stops spawning once m_emit_count
 * reaches 1. E then always calls P, which ages every live particle, frees any older than 110
 * frames and rebuilds the quads of the rest. Update finally copies m_verts into the Unity mesh. A
 * slot is free exactly when its frame is float.MaxValue, and each Block's use_count must equal its
 * live slots because P stops scanning after that many.
 */
using rhyme;
using UnityEngine;

namespace eel
{
    internal class EeL_btl_taiman_start_01p12 : rymFXParticle2Base
    {
        /// <summary>
        /// frame doubles as the allocation flag: the float.MaxValue default marks an unused slot,
        /// so every new Ptcl starts out free.
        /// </summary>
        private class Ptcl
        {
            public Vector3 pos;

            public Vector3 init_pos;

            public float frame = float.MaxValue;
        }

        /// <summary>
        /// Fixed pool of 16 particles; slot j owns the four mesh vertices starting at idx_top + j *
        /// 4, so a block spans 64 vertices.
        /// </summary>
        private class Block
        {
            /// <summary>
            /// Number of slots whose frame is not float.MaxValue; E raises it on allocation and P
            /// lowers it on expiry, and P relies on it to end its scan early.
            /// </summary>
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

        /// <summary>
        /// Only one block exists, so the search in E wraps cur_y straight back to 0 and the pool
        /// covers vertices 0 to 63.
        /// </summary>
        private EeL_btl_taiman_start_01p12.Block[] m_blocks = new EeL_btl_taiman_start_01p12.Block[1];

        public EeL_btl_taiman_start_01p12() : base(17)
        {
        }

        public override void Init()
        {
            this.m_max_ptcl_num = 11u;
            // Corner texture coordinates for one quad, passed to InitMesh along with a white tint
            // multiplied by the plug colour.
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
                // Each block's first vertex is its index times 64 (16 quads of four vertices),
                // which is vertex 0 for the single block.
                this.m_blocks[i] = new EeL_btl_taiman_start_01p12.Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            // E and P must run first so m_verts holds this frame's quads before the array is
            // assigned to the mesh.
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
                        // The loop catches up on every emission that fell inside a long update.
                        // Example: a timer at 0 and elapsed 25 gives overshoots 25, 15 and 5, then
                        // leaves 5 frames on the timer.
                        while (this.m_emit_frame <= 0f)
                        {
                            float t = frame / this.m_plug.frame_num;
                            // frame_span is how far past the due time this emission is; it is
                            // stored negated so the first update can age the particle by exactly
                            // that overshoot.
                            float frame_span = -this.m_emit_frame;
                            // An emission whose overshoot exceeds the 110-frame life would already
                            // be dead, so it is skipped. m_emit_count is raised before the search,
                            // so only one attempt is made even if no slot is free.
                            if (frame_span <= 110f && this.m_emit_count < 1)
                            {
                                this.m_emit_count++;
                                EeL_btl_taiman_start_01p12.Ptcl ptcl = null;
                                int cur_x = this.m_find_x;
                                int cur_y = this.m_find_y;
                                // i is a budget of 16 checks, one full pass over the pool. The
                                // search starts at m_find_x and wraps through the blocks, ending
                                // on the first free slot; if the budget runs out, ptcl stays null
                                // and nothing is spawned.
                                int i = 16;
                                while (i > 0)
                                {
                                    EeL_btl_taiman_start_01p12.Block block = this.m_blocks[cur_y];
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
                                // The outer loop always ends with cur_x at 0, so these overwrite
                                // the cur_x + 1 stored on success and every search restarts at
                                // slot 0 of block 0.
                                this.m_find_x = cur_x;
                                this.m_find_y = cur_y;
                                if (ptcl != null)
                                {
                                    // The offset pos starts at zero, and init_pos records where
                                    // the plug was at emission.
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
            // P runs even when the plug is disabled, so particles already alive keep aging and
            // expiring after emission stops.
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
            // whether the particle offset is multiplied by that scale.
            bool trs = base.GetTRS(out emit_pos, out rot, out scale, out rotator, out pos, out w1, out w2);
            // With elapsed_frame at zero or below, ages stay as they are and only the quads are
            // rebuilt.
            bool frame_progress = elapsed_frame > 0f;
            Color real_color = this.m_plug.real_color;
            Color color;
            color.r = real_color.r;
            color.g = real_color.g;
            color.b = real_color.b;
            // m_update_color is forced true, so update_color is always true and full colour is
            // written every frame; the alpha-only branch is never taken.
            this.m_update_color = true;
            bool update_color = this.m_plug.update_color || this.m_update_color;
            Vector3 cam_right;
            Vector3 cam_up;
            // The camera rotation is combined with a fixed rotation about the z axis, so the quads
            // face the camera but are rolled by a constant angle.
            Quaternion quad_rot = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0.043619f, 0.999048f);
            base.Rot2Vec(out cam_right, out cam_up, ref quad_rot);
            Vector3 size;
            size.x = 1f;
            size.y = 1f;
            size.z = 1f;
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
                    int use_count = block.use_count;
                    // Slots are visited from 15 down to 0, and the local use_count ends the loop
                    // once every live particle in the block has been handled.
                    for (int j = 15; j >= 0; j--)
                    {
                        EeL_btl_taiman_start_01p12.Ptcl ptcl = block.ptcls[j];
                        if (ptcl.frame != float.MaxValue)
                        {
                            int idx_vtx = block.idx_top + (j << 2);
                            float t;
                            if (frame_progress)
                            {
                                float add_frame;
                                // A non-negative age advances by elapsed_frame. A negative one
                                // belongs to a particle emitted during this update and becomes its
                                // overshoot; for example, -3 becomes 3.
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
                                // Past 110 frames, the quad's vertices are cleared and the slot is
                                // freed; both counters drop so the next search and the next P loop
                                // stay consistent.
                                if (ptcl.frame > 110f)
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
                                    // 0.009091 is about 1/110, so t runs from 0 at birth to 1 at
                                    // the end of life; age 55 gives t = 0.5.
                                    t = ptcl.frame * 0.009091f;
                                }
                            }
                            else
                            {
                                t = ptcl.frame * 0.009091f;
                            }
                            Vector3 right = cam_right;
                            Vector3 up = cam_up;
                            float scale_z;
                            float scale_x;
                            float scale_y;
                            float scale_u;
                            // The scale falls linearly from 7 to 1 over the first tenth of life
                            // and stays at 1 afterwards. At t = 0.05, scale_u is 0.5 and the scale
                            // is 4, so size becomes 1024 by 256.
                            if (t < 0.1f)
                            {
                                scale_u = t * 10f;
                                scale_x = 7f + -6f * scale_u;
                                scale_y = 7f + -6f * scale_u;
                                scale_z = 7f + -6f * scale_u;
                            }
                            else
                            {
                                scale_u = (t - 0.1f) * 1.111111f;
                                scale_x = 1f;
                                scale_y = 1f;
                                scale_z = 1f;
                            }
                            size.x = 256f * scale_x;
                            size.y = 64f * scale_y;
                            float alpha;
                            float alpha_u = t;
                            // Alpha ramps from 0 to 1 over the first tenth of life, holds at 1
                            // until t = 0.9, then falls linearly to 0. For example, t = 0.95 gives
                            // alpha 0.5.
                            if (alpha_u < 0.1f)
                            {
                                alpha_u *= 10f;
                                alpha = alpha_u;
                            }
                            else if (alpha_u < 0.9f)
                            {
                                alpha_u = (alpha_u - 0.1f) * 1.25f;
                                alpha = 1f;
                            }
                            else
                            {
                                alpha_u = (alpha_u - 0.9f) * 9.999998f;
                                alpha = 1f - alpha_u;
                            }
                            color.a = real_color.a * alpha;
                            // The offset is multiplied by the emitter scale per axis only when
                            // GetTRS reports a transform; it is rotated either way.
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
                            // Quad width and height are scaled by the emitter's x and y scale and
                            // applied along the camera right and up vectors.
                            float width = size.x * scale.x;
                            float height = size.y * scale.y;
                            right.x *= width;
                            right.y *= width;
                            right.z *= width;
                            up.x *= height;
                            up.y *= height;
                            up.z *= height;
                            // SetVtxPos writes slot j's quad at idx_vtx from pos and the scaled
                            // right and up vectors.
                            base.SetVtxPos(idx_vtx, ref pos, ref right, ref up);
                            if (update_color)
                            {
                                rymFXParticle2Base.SetVtxColor(colors, idx_vtx, ref color);
                            }
                            else
                            {
                                rymFXParticle2Base.SetVtxAlpha(colors, idx_vtx, ref color);
                            }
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
