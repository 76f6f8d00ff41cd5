/*
 * Emits a particle from the plug's position into one block of sixteen slots and draws it as a quad
 * in this object's own mesh for 30 frames. UpdateMain counts down the emit timer and claims a slot
 * while m_emit_count is below 1. ChildProc then ages the particle, shrinks its quad from 10 times
 * to 1 times a base size of 89, raises its alpha from 0 to the plug's alpha and writes the
 * vertices and colours. Update finally pushes m_verts to the mesh. A slot is free when its frame
 * is float.MaxValue, and use_count and m_active_num change together with that marker.
 */
using rhyme;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace eel
{
    internal class EeL_gacha_start_01p3 : rymFXParticle2Base
    {
        private const int PTCL_ARRAY_LEN = 16;
        private const int BLOCK_LEN = 1;
        private const int NODE_VTX_NUM = 16;
        private const float MAKE_SPAN = 10f;

        /// <summary>
        /// frame is float.MaxValue for a free slot and negative while the particle waits, holding
        /// its lateness. Otherwise it is the age in frames.
        /// </summary>
        private class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            public float frame = float.MaxValue;
        }

        private class Block
        {
            public int use_count;
            /// <summary>
            /// idx_top is the block's first mesh vertex, and slot j uses the four vertices starting
            /// at idx_top + 4*j.
            /// </summary>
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

        public EeL_gacha_start_01p3()
            : base(3)
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 3u;
            var uvs = new Vector2[]
            {
                new Vector2(0.75f, 0.375f),
                new Vector2(0.875f, 0.375f),
                new Vector2(0.75f, 0.5f),
                new Vector2(0.875f, 0.5f),
            };
            InitMesh(NODE_VTX_NUM, m_plug.real_color * new Color(1, 0.502935f, 0f, 1f), uvs);

            for (int i = 0; i < BLOCK_LEN; ++i)
            {
                // With a single block, idx_top is 0.
                m_blocks[i] = new Block(i * (PTCL_ARRAY_LEN*4));
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            // Emission and ChildProc both finish before m_verts is copied to the mesh, so this
            // frame's quad positions are shown.
            UpdateMain(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
        }

        private void UpdateMain(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float frame = cur_frame - m_plug.start;
            // Emission runs only while the plug is enabled. ChildProc runs on every update, so a
            // live particle finishes its life either way.
            bool fx_update = m_plug.IsEnable(cur_frame);

            if (fx_update && CanEmit())
            {
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0f)
                {
                    var pos = m_plug.transform.position;
                    for (; m_emit_frame <= 0f; m_emit_frame += MAKE_SPAN)
                    {
                        float emit_frame = frame;
                        float emit_progress = emit_frame / m_plug.frame_num;

                        float child_life = -m_emit_frame;
                        // Emits only when the attempt is at most 30 frames late, a whole life, and
                        // m_emit_count is below 1.
                        if (child_life <= 30 && m_emit_count < 1)
                        {
                            ++m_emit_count;
                            Ptcl ptcl = null;
                            // Same wrap-around free-slot search; with one block, it rescans block
                            // 0 from the cursor.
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
                            m_find_x = f_i;
                            m_find_y = f_j;
                            if (ptcl == null)
                            {
                                continue;
                            }
                            // The negative lateness becomes the starting age in ChildProc;
                            // lateness 4 gives a first age of 4.
                            ptcl.frame = -child_life;
                            ptcl.init_pos = pos;
                            ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                        }
                    }
                }
            }
            ChildProc(elapsed_frame);
        }

        private void ChildProc(float elapsed_frame)
        {
            Vector3 center_pos, scale, target_pos, p0, p1;
            Quaternion quat;
            rymMatrix3x3 inv_mat;
            var is_mul_scale = GetTRS(out center_pos, out quat, out scale, out inv_mat, out target_pos, out p0, out p1);

            bool elapsed_gt0 = elapsed_frame > 0f;

            Color color = m_plug.real_color;
            m_update_color = true;
            // Red is kept, green is scaled by 0.502935 and blue is 0; alpha is set per particle.
            Color temp_color = new Color { r=color.r, g = color.g * 0.502935f, b=0f};
            // Chooses between writing the whole colour and writing only the alpha further down.
            bool update_vtx_color = m_plug.update_color || m_update_color;

            Vector3 X = new Vector3(1f, 0f, 0f), Y = new Vector3(0f, 1f, 0f);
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
                    for (int j = (PTCL_ARRAY_LEN-1); j >= 0; --j)
                    {
                        var ptcl = block.ptcls[j];
                        if (ptcl.frame != float.MaxValue)
                        {
                            // i is the first of this slot's four vertices.
                            int i = block.idx_top + (j << 2);

                            float ptcl_frame, elapsed_tmp;
                            if (elapsed_gt0)
                            {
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
                                // Past 30 frames, the quad is cleared and the slot freed before
                                // anything is drawn for it.
                                if (ptcl.frame > 30)
                                {
                                    ClearVtx(i);
                                    ptcl.frame = float.MaxValue;
                                    --block.use_count;
                                    --m_active_num;

                                    if (--rest_num == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                ptcl_frame = ptcl.frame;
                                // Normalized progress is age / 30.
                                elapsed_tmp = ptcl_frame* (1f/30);
                            }
                            else
                            {
                                ptcl_frame = ptcl.frame;
                                elapsed_tmp = ptcl_frame * (1f / 30); 
                            }

                            p0 = X;
                            p1 = Y;

                            float x, y;
                            float t = elapsed_tmp;

                            // The size factor falls linearly from 10 at birth to 1 at age 30. At
                            // age 15, x = 5.5 and v.x = 489.5.
                            x = 10f + -9f * t;
                            y = 10f + -9f * t;

                            v.x = 89f * x;
                            v.y = 89f * y;

                            float a;

                            t = elapsed_tmp;
                            // Alpha equals progress, so the quad fades in; age 15 gives half the
                            // plug's alpha.
                            a = t;

                            temp_color.a = color.a * a;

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
                            // The centre is added and then removed again, so the vertex position
                            // ends up as the rotated offset relative to the effect's centre.
                            target_pos.x += center_pos.x;
                            target_pos.y += center_pos.y;
                            target_pos.z += center_pos.z;

                            {
                                target_pos.x -= center_pos.x;
                                target_pos.y -= center_pos.y;
                                target_pos.z -= center_pos.z;

                                // The axes are stretched by size times scale. At age 30 with scale
                                // 1, each axis vector has length 89.
                                float vx = v.x * scale.x;
                                float vy = v.y * scale.y;
                                p0.x *= vx;
                                p0.y *= vx;
                                p0.z *= vx;
                                p1.x *= vy;
                                p1.y *= vy;
                                p1.z *= vy;
                            }

                            SetVtxPos(i, ref target_pos, ref p0, ref p1);
                            if (update_vtx_color)
                            {
                                SetVtxColor(colors, i, ref temp_color);
                            }
                            else
                            {
                                SetVtxAlpha(colors, i, ref temp_color);
                            }

                            // Stops once every live slot of the block has been visited.
                            if (--rest_num == 0)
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
