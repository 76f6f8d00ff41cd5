/*
 * Spawns camera-facing quads every 10 frames for as long as the plug is enabled and the base
 * allows emission. Each lives 15 frames, so consecutive particles overlap. Each particle gets a
 * randomised base size that eases down while its green and blue fade and its alpha rises and
 * falls. Update passes the current frame to E, which allocates slots and stores the per-particle
 * size, then calls P to age, expire and rebuild every live quad before Update copies m_verts into
 * the Unity mesh. A slot is free exactly when its frame is float.MaxValue, and Block.use_count
 * must match the live slots for P's early exit to be correct.
 */
using rhyme;
using UnityEngine;

namespace eel
{
    internal class EeL_btl_taiman_start_01p15 : rymFXParticle2Base
    {
        /// <summary>
        /// Besides age and offset, each particle keeps its own base width and height, set once at
        /// emission.
        /// </summary>
        private class Ptcl
        {
            public Vector3 pos;

            public Vector3 init_pos;

            public float scale_x;

            public float scale_y;

            /// <summary>
            /// float.MaxValue marks a free slot; otherwise this is the age in frames, negative only
            /// until the first P call after emission.
            /// </summary>
            public float frame = float.MaxValue;
        }

        /// <summary>
        /// Pool of 16 particles mapped to the 64 vertices from idx_top, four per slot.
        /// </summary>
        private class Block
        {
            /// <summary>
            /// Live slots in the block, raised in E and lowered in P.
            /// </summary>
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

        /// <summary>
        /// With one block, the search always wraps back to block 0.
        /// </summary>
        private EeL_btl_taiman_start_01p15.Block[] m_blocks = new EeL_btl_taiman_start_01p15.Block[1];

        public EeL_btl_taiman_start_01p15() : base(20)
        {
        }

        public override void Init()
        {
            this.m_max_ptcl_num = 1u;
            // Quad corner UVs, given to InitMesh with a white tint times the plug colour.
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
                // Block i's vertices start at i * 64, so the single block uses vertices 0 to 63.
                this.m_blocks[i] = new EeL_btl_taiman_start_01p15.Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            // E and P fill m_verts before it is assigned, so the mesh gets this frame's quads.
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
                        // One pass per due emission, each adding 10 frames. Example: a timer at 0
                        // with elapsed 25 gives overshoots 25, 15 and 5; the first is skipped and
                        // the other two spawn.
                        while (this.m_emit_frame <= 0f)
                        {
                            float t = frame / this.m_plug.frame_num;
                            float frame_span = -this.m_emit_frame;
                            // There is no emission count here; only an overshoot over the 15-frame
                            // life prevents a spawn.
                            if (frame_span <= 15f)
                            {
                                EeL_btl_taiman_start_01p15.Ptcl ptcl = null;
                                int cur_x = this.m_find_x;
                                int cur_y = this.m_find_y;
                                // A budget of 16 checks scans the pool once; when every slot is
                                // busy, ptcl stays null and the emission is dropped.
                                int i = 16;
                                while (i > 0)
                                {
                                    EeL_btl_taiman_start_01p15.Block block = this.m_blocks[cur_y];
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
                                // This sets the next search to start at slot 0, since the loop
                                // always leaves cur_x at 0.
                                this.m_find_x = cur_x;
                                this.m_find_y = cur_y;
                                if (ptcl != null)
                                {
                                    // The negative overshoot becomes the starting age on the next
                                    // P call.
                                    ptcl.frame = -frame_span;
                                    ptcl.init_pos = init_pos;
                                    ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
                                    // The same random offset goes to both axes, so the base width
                                    // and height start equal around 250; P's shrink curve then
                                    // makes them differ.
                                    float size_ofs = this.m_rand.GetFloatSymmetry(50f);
                                    ptcl.scale_x = 250f + size_ofs;
                                    ptcl.scale_y = 250f + size_ofs;
                                }
                            }
                            this.m_emit_frame += 10f;
                        }
                    }
                }
            }
            // Live particles keep aging and expiring even when the plug is disabled.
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
            // trs tells whether the emitter scale applies to the offset below.
            bool trs = base.GetTRS(out emit_pos, out rot, out scale, out rotator, out pos, out w1, out w2);
            // Without positive elapsed time, ages are left unchanged.
            bool frame_progress = elapsed_frame > 0f;
            Color real_color = this.m_plug.real_color;
            Color color;
            // Red stays at the plug's red, while green, blue and alpha are set per particle below.
            color.r = real_color.r;
            color.g = 0f;
            color.b = 0f;
            color.a = real_color.a;
            this.m_update_color = true;
            Vector3 cam_right;
            Vector3 cam_up;
            // The identity quaternion keeps the camera rotation, so the quads face the camera
            // without roll.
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
                EeL_btl_taiman_start_01p15.Block block = this.m_blocks[i];
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    int use_count = block.use_count;
                    // Slots are scanned from 15 down, and the local use_count ends the scan after
                    // the last live particle.
                    for (int j = 15; j >= 0; j--)
                    {
                        EeL_btl_taiman_start_01p15.Ptcl ptcl = block.ptcls[j];
                        if (ptcl.frame != float.MaxValue)
                        {
                            int idx_vtx = block.idx_top + (j << 2);
                            float t;
                            if (frame_progress)
                            {
                                float add_frame;
                                // An established age advances by elapsed_frame; a fresh negative
                                // one becomes its overshoot.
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
                                // After 15 frames the quad is cleared and the slot freed, with
                                // both counters lowered together.
                                if (ptcl.frame > 15f)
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
                                    // 0.066667 is about 1/15, so age 6 gives t = 0.4 and age 15
                                    // gives t = 1.
                                    t = ptcl.frame * 0.066667f;
                                }
                            }
                            else
                            {
                                t = ptcl.frame * 0.066667f;
                            }
                            Vector3 right = cam_right;
                            Vector3 up = cam_up;
                            float scale_x;
                            float scale_y;
                            float scale_u = t;
                            // The ease-out curve t * (2 - t) changes fast early and flattens at
                            // the end. Width falls to 0.5 and height to 0.25 of the base size. At
                            // t = 0.5, scale_u is 0.75, giving factors 0.625 and 0.4375.
                            scale_u = -scale_u * (scale_u - 2f);
                            scale_x = 1f + -0.5f * scale_u;
                            scale_y = 1f + -0.75f * scale_u;
                            size.x = ptcl.scale_x * scale_x;
                            size.y = ptcl.scale_y * scale_y;
                            float green;
                            float blue;
                            float color_u = t;
                            // Green falls linearly from 0.753425 to 0 and blue from 0.502935 to
                            // 0.127202, each multiplied by the plug colour.
                            green = 0.753425f + -0.753425f * color_u;
                            blue = 0.502935f + -0.375733f * color_u;
                            color.g = real_color.g * green;
                            color.b = real_color.b * blue;
                            float alpha;
                            float alpha_u = t;
                            // Alpha rises over the first quarter, holds at 1 until t = 0.4, then
                            // falls to 0 by the end of life. At t = 0.7, alpha_u is 0.5 and alpha
                            // is 0.5.
                            if (alpha_u < 0.25f)
                            {
                                alpha_u *= 4f;
                                alpha = alpha_u;
                            }
                            else if (alpha_u < 0.4f)
                            {
                                alpha_u = (alpha_u - 0.25f) * 6.666666f;
                                alpha = 1f;
                            }
                            else
                            {
                                alpha_u = (alpha_u - 0.4f) * 1.666667f;
                                alpha = 1f - alpha_u;
                            }
                            color.a = real_color.a * alpha;
                            // Only with a transform is the offset scaled per axis; it is rotated
                            // in both cases.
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
                            // The per-particle size times the emitter's x and y scale gives the
                            // quad's extent along the camera right and up vectors.
                            float width = size.x * scale.x;
                            float height = size.y * scale.y;
                            right.x *= width;
                            right.y *= width;
                            right.z *= width;
                            up.x *= height;
                            up.y *= height;
                            up.z *= height;
                            base.SetVtxPos(idx_vtx, ref pos, ref right, ref up);
                            // Full colour is written each update, since green, blue and alpha all
                            // change with t.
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
