/*
 * Emits particles from the plug's transform into a pool of two blocks of sixteen slots, and each
 * slot owns four consecutive mesh vertices and one child object. Update first refreshes the child
 * samples. UpdateMain then counts down the emit timer, claims a free slot and seeds it. ChildProc
 * ages every live slot over a 180-frame life, computes its size, tint and sway, writes its quad
 * and hands the same pose to its child objects. A slot is free exactly when its frame is
 * float.MaxValue, and use_count and m_active_num must change together with that marker.
 */
using rhyme;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace eel
{
    internal class EeL_gacha_start_01p1 : rymFXParticle2Base
    {
        /// <summary>
        /// Slots per block; together with BLOCK_LEN this bounds the pool at 32 particles.
        /// </summary>
        private const int PTCL_ARRAY_LEN = 16;
        private const int BLOCK_LEN = 2;
        private const int NODE_VTX_NUM = 32;
        private const float MAKE_SPAN = 10f;

        /// <summary>
        /// One pooled particle. frame is float.MaxValue while the slot is free. It is negative
        /// while the particle waits to start, and its magnitude is how late it was emitted.
        /// Otherwise it is the age in frames. fv0 is the sway vector, fixed at emission.
        /// </summary>
        private class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            public float frame = float.MaxValue;
            public rymFXObjectBase[] child_objects = new rymFXObjectBase[1];
            public Vector3 fv0;
        }

        /// <summary>
        /// A group of slots. idx_top is the group's first mesh vertex, and slot j uses vertices
        /// idx_top + 4*j through idx_top + 4*j + 3.
        /// </summary>
        private class Block
        {
            public int use_count;
            public int idx_top;
            public Ptcl[] ptcls = new Ptcl[PTCL_ARRAY_LEN];

            public Block(int idx)
            {
                idx_top = idx;
                for (int i = 0; i < PTCL_ARRAY_LEN; ++i)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }

        private Block[] m_blocks = new Block[BLOCK_LEN];

        public EeL_gacha_start_01p1(object[] child_objects)
            :base(1)
        {
            // ChildSampleが持つChildObjects
            P2ChildObject_Script_InitChildSamples(child_objects);

            // 自分が持つ
            P2ChildObject_Script_InitChildSamples(this);
        }

        public override void Init()
        {
            m_max_ptcl_num = 18u;
            // The four corners select the texture region from u 0 to 0.25 and v 0.75 to 1.
            var uvs = new Vector2[]
            {
                new Vector2(0f, 0.75f),
                new Vector2(0.25f, 0.75f),
                new Vector2(0f, 1f),
                new Vector2(0.25f, 1f),
            };
            InitMesh(NODE_VTX_NUM, m_plug.real_color * new Color(1f, 1f, 1f), uvs);

            for (int i = 0; i < BLOCK_LEN; ++i)
            {
                // Each block's 16 slots take 4 vertices apiece, so block 0 starts at vertex 0 and
                // block 1 at vertex 64.
                m_blocks[i] = new Block(i * (PTCL_ARRAY_LEN * 4));
            }
            InitSamples();
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            // The order matters. Samples are refreshed first, then particles are emitted and
            // advanced, and only then is m_verts copied into the mesh, so this frame's quad
            // positions are shown.
            UpdateSamples();
            UpdateMain(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
        }

        private void UpdateMain(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            // frame is the time since the plug started. fx_update restricts emission to frames
            // where the plug is enabled. ChildProc still runs on every update, so existing
            // particles keep aging after emission stops.
            float frame = cur_frame - m_plug.start;
            bool fx_update = m_plug.IsEnable(cur_frame);

            if (fx_update && CanEmit())
            {
                // m_emit_frame is a countdown, and every MAKE_SPAN of overshoot past zero gives
                // one emission attempt. Example: countdown 3 and elapsed 25 give -22, so attempts
                // run at lateness 22, 12 and 2, and the countdown ends at 8.
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0f)
                {
                    var pos = m_plug.transform.position;

                    var rot = m_plug.transform.rotation;
                    var rot_44 = new rymMatrix3x3();
                    rot_44.FromQuaternion(ref rot);

                    var lossyScale = m_plug.transform.lossyScale;
                    // When the world scale is 1 on every axis within 1e-6, lossyScale.x is set to
                    // float.MaxValue as a marker, so the sway vector below is left unscaled.
                    if (Mathf.Abs(1f - lossyScale.x) < 1e-06f
                        && Mathf.Abs(1f - lossyScale.y) < 1e-06f
                        && Mathf.Abs(1f - lossyScale.z) < 1e-06f)
                    {
                        lossyScale.x = float.MaxValue;
                    }

                    for (; m_emit_frame <= 0f; m_emit_frame += MAKE_SPAN)
                    {
                        float emit_frame = frame;
                        float emit_progress = emit_frame / m_plug.frame_num;

                        // child_life is how many frames ago this attempt was due. An attempt more
                        // than 180 frames late, a whole life, is skipped. Only an attempt made
                        // while m_emit_count is below 1 emits, and it raises the counter.
                        float child_life = -m_emit_frame;
                        if (child_life <= 180.0f && m_emit_count < 1)
                        {
                            ++m_emit_count;
                            Ptcl ptcl = null;
                            // Looks for a free slot, starting at the saved cursor. It goes through
                            // the rest of that block, then the following blocks, wrapping from the
                            // last block to the first. l counts down the slots still to check.
                            int f_i = m_find_x, f_j = m_find_y;
                            for (int l = PTCL_ARRAY_LEN * BLOCK_LEN; l > 0;)
                            {
                                Block block = m_blocks[f_j];
                                for (; f_i < PTCL_ARRAY_LEN; ++f_i, --l)
                                {
                                    if (block.ptcls[f_i].frame == float.MaxValue)
                                    {
                                        ptcl = block.ptcls[f_i];
                                        ++block.use_count;
                                        ++m_active_num;
                                        m_find_x = f_i + 1;
                                        m_find_y = f_j;
                                        l = 0;
                                        break;
                                    }
                                }
                                f_i = 0;
                                if (++f_j >= BLOCK_LEN)
                                {
                                    f_j = 0;
                                }
                            }
                            // After the search, the cursor is left at slot 0 of the block after
                            // the last one scanned, and the next search starts there. If no slot
                            // was free, the attempt is dropped.
                            m_find_x = f_i;
                            m_find_y = f_j;
                            if (ptcl == null)
                            {
                                continue;
                            }
                            // Storing the lateness as a negative frame lets ChildProc turn it into
                            // the starting age. With child_life 22, the particle enters its first
                            // ChildProc at age 22 rather than 0.
                            ptcl.frame = -child_life;
                            ptcl.init_pos = pos;

                            // fv0 is taken from the emitter's current rotation through GetRotate
                            // with the values 4, 8 and 0. It is scaled per axis unless the marker
                            // above says the scale is 1, and the particle keeps it for its whole
                            // life.
                            rot_44.GetRotate(out ptcl.fv0, 4f, 4f * 2, 0f);
                            if (lossyScale.x != float.MaxValue)
                            {
                                ptcl.fv0.x *= lossyScale.x;
                                ptcl.fv0.y *= lossyScale.y;
                                ptcl.fv0.z *= lossyScale.z;
                            }
                            // pos stays at zero, so every particle sits on the effect's centre
                            // until the sway is added in ChildProc.
                            ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                        }
                    }
                }
            }
            ChildProc(elapsed_frame);
        }

        /// <summary>
        /// Advances every live particle and derives its normalized age, size and tint. It writes
        /// each quad into the shared vertex and colour arrays and drives the particle's children
        /// with the same position, rotation, scale and colour. A particle past 180 frames gets a
        /// last child update and then has its slot returned.
        /// </summary>
        private void ChildProc(float elapsed_frame)
        {
            Vector3 center_pos, scale, target_pos, p0, p1;
            Quaternion quat;
            rymMatrix3x3 inv_mat;
            // GetTRS supplies the effect's centre, rotation, scale and inverse matrix.
            // is_mul_scale tells whether particle offsets must be multiplied by the scale.
            var is_mul_scale = GetTRS(out center_pos, out quat, out scale, out inv_mat, out target_pos, out p0, out p1);

            bool elapsed_gt0 = elapsed_frame > 0f;
            // cpinfo is one record reused for every particle. life and scale.z are set once here.
            // Position, scale x and y, rotation and colour are overwritten per particle before the
            // record is handed to that particle's children. The effect's own children are
            // processed once, before the loop.
            P2ChildObject_Script_ChildProcInfo cpinfo = new P2ChildObject_Script_ChildProcInfo(elapsed_frame, m_child_samples);
            cpinfo.life = 3f * 60; // 3sec
            cpinfo.scale.z = 1f * scale.z;
            P2ChildObject_Script_Proc(m_child_objs, elapsed_frame);

            Color color = m_plug.real_color;
            var temp_color = new Color { a = color.a };
            m_update_color = true;

            Vector3 X = new Vector3(1f, 0f, 0f), Y = new Vector3(0f, 1f, 0f);
            Quaternion r = quat, base_r = r;
            Vector3 v = new Vector3(1f, 1f, 1f);
            var uvs = m_uvs;
            var colors = m_colors;
            foreach (var block in m_blocks)
            {
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    int rest_num = block.use_count;
                    // Scans the slots from last to first. It stops once rest_num live slots of
                    // this block have been visited, so free slots below the lowest live one are
                    // not checked.
                    for (int j = (PTCL_ARRAY_LEN - 1); j >= 0; --j)
                    {
                        var ptcl = block.ptcls[j];
                        if (ptcl.frame != float.MaxValue)
                        {
                            int i = block.idx_top + (j << 2);

                            float ptcl_frame, elapsed_tmp;
                            bool update;
                            if (elapsed_gt0)
                            {
                                // A running particle adds the elapsed frames. A waiting one, whose
                                // frame is negative, jumps to its lateness, which becomes its age
                                // in this update.
                                if (ptcl.frame >= 0f)
                                {
                                    elapsed_tmp = elapsed_frame;
                                    ptcl.frame += elapsed_tmp;
                                }
                                else // 発生待ち
                                {
                                    elapsed_tmp = -ptcl.frame;
                                    ptcl.frame = elapsed_tmp;
                                }
                                // Once the age passes 180, it is clamped, progress is forced to 1
                                // and update is cleared. The particle then gets one last child
                                // update at full progress and is freed below without its quad
                                // being written.
                                if (ptcl.frame > 180f)
                                {
                                    elapsed_tmp -= ptcl.frame - 180f;
                                    ptcl.frame = 180f;
                                    ptcl_frame = 180f;
                                    elapsed_tmp = 1f;
                                    update = false;
                                }
                                else
                                {
                                    // Otherwise elapsed_tmp becomes normalized progress, age /
                                    // 180; for example, age 90 gives 0.5.
                                    ptcl_frame = ptcl.frame;
                                    elapsed_tmp = ptcl_frame * (1f / 180f);
                                    update = true;
                                }
                            }
                            else
                            {
                                ptcl_frame = ptcl.frame;
                                elapsed_tmp = ptcl_frame * (1f / 180f);
                                update = true;
                            }
                            {
                                r = base_r;
                                p0 = X;
                                p1 = Y;

                                float x, y;
                                float t = elapsed_tmp;
                                // The size factor has three stages. It shrinks from 10 to 0.1 over
                                // the first 10% of life, grows linearly to 0.8 by 15%, then rises
                                // quadratically to 1.5 at the end. At progress 0.5, (0.35/0.85)^2
                                // ≈ 0.17, so x ≈ 0.92 and v.x ≈ 88.
                                if (t < 0.1f)
                                {
                                    t *= 10f;
                                    x = 10f + -9.9f * t;
                                    y = 10f + -9.9f * t;
                                }
                                else if (t < 0.15f)
                                {
                                    t = (t - 0.1f) * (1f / 0.05f);
                                    x = 0.1f + 0.7f * t;
                                    y = 0.1f + 0.7f * t;
                                }
                                else
                                {
                                    t = (t - 0.15f) * (1f / 0.85f);
                                    t *= t;
                                    x = 0.8f + 0.7f * t;
                                    y = 0.8f + 0.7f * t;
                                }
                                v.x = 96f * x;
                                v.y = 96f * y;
                                cpinfo.scale.x = x * scale.x;
                                cpinfo.scale.y = y * scale.y;

                                float cr, cg, cb;
                                // Red, green and blue multipliers start at 1, about 0.75 and about
                                // 0.50, and fall to the shared value 0.252446 at 18% of life. They
                                // then all rise together to about 0.503 at the end. They scale the
                                // plug's colour, while alpha keeps the plug's alpha.
                                t = elapsed_tmp;

                                // color
                                if (t < 0.18f)
                                {
                                    t *= 1f / 0.18f;
                                    cr = 1f + -0.747554f * t;
                                    cg = 0.753425f + -0.500979f * t;
                                    cb = 0.502935f + -0.250489f * t;
                                }
                                else
                                {
                                    t = (t - 0.18f) * (1f / (1f - 0.18f));
                                    cr = 0.252446f + 0.250489f * t;
                                    cg = 0.252446f + 0.250489f * t;
                                    cb = 0.252446f + 0.250489f * t;
                                }

                                temp_color.r = color.r * cr;
                                temp_color.g = color.g * cg;
                                temp_color.b = color.b * cb;

                                // The particle offset is scaled if needed, rotated by inv_mat and
                                // moved to the effect's centre. The unit quad axes p0 and p1 get
                                // the same rotation through Rot2Vec.
                                if (is_mul_scale)
                                {
                                    target_pos.x = ptcl.pos.x * scale.x;
                                    target_pos.y = ptcl.pos.y * scale.y;
                                    target_pos.z = ptcl.pos.z * scale.z;
                                }
                                else
                                {
                                    target_pos = ptcl.pos;
                                }
                                inv_mat.GetRotate(out target_pos, ref target_pos);
                                Rot2Vec(ref p0, ref p1, ref inv_mat);
                                target_pos.x += center_pos.x;
                                target_pos.y += center_pos.y;
                                target_pos.z += center_pos.z;

                                // move
                                float ptcl_frame_tmp = ptcl.frame;
                                // From age 60 on, the particle is displaced along fv0 by
                                // rymSinCos.Sin of (age - 60) * 1.22173, so it swings back and
                                // forth around the centre. Before age 60 it stays put.
                                if (60f <= ptcl_frame_tmp)
                                {
                                    ptcl_frame_tmp -= 60f;
                                    float l = rymSinCos.Sin(ptcl_frame_tmp * 1.22173f);

                                    target_pos.x += l * ptcl.fv0.x;
                                    target_pos.y += l * ptcl.fv0.y;
                                    target_pos.z += l * ptcl.fv0.z;
                                }

                                // Children receive the absolute position, but the quad is written
                                // relative to the centre, so the centre is subtracted again before
                                // SetVtxPos.
                                cpinfo.pos = target_pos;
                                target_pos.x -= center_pos.x;
                                target_pos.y -= center_pos.y;
                                target_pos.z -= center_pos.z;

                                // The quad axes are stretched by the size v times the effect
                                // scale. At size factor 1 and scale 1, each axis vector has length
                                // 96.
                                float vx = v.x * scale.x;
                                float vy = v.y * scale.y;
                                p0.x *= vx;
                                p0.y *= vx;
                                p0.z *= vx;
                                p1.x *= vy;
                                p1.y *= vy;
                                p1.z *= vy;

                                if (update)
                                {
                                    SetVtxPos(i, ref target_pos, ref p0, ref p1);
                                    SetVtxColor(colors, i, ref temp_color);
                                }
                                cpinfo.rot = r;
                                cpinfo.color = temp_color;
                            }
                            // Children are driven with the normalized progress as their time
                            // argument, not with the frame delta.
                            P2ChildObject_Script_Proc(ref cpinfo, ptcl.child_objects, elapsed_tmp);

                            // Freeing clears the quad's vertices, releases the children, resets
                            // the slot marker and lowers use_count and m_active_num together, so
                            // later searches can claim the slot again.
                            if (!update)
                            {
                                ClearVtx(i);
                                FreeChild(ptcl.child_objects);
                                ptcl.frame = float.MaxValue;
                                --block.use_count;
                                --m_active_num;
                            }

                            if (--rest_num == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The base class draws the particle mesh first, then the registered child samples are
        /// drawn.
        /// </summary>
        public override void Draw(Camera camera)
        {
            base.Draw(camera);
            DrawSamples();
        }
    }
}
