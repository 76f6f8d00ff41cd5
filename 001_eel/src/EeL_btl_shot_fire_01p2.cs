/*
 * Runs a pool of camera-facing quads that are spawned at most once per 100 frames of elapsed time
 * and freed once their age passes 15 frames. Update calls E, which handles emission and then calls
 * P, which ages each particle, grows its quad from a thin flat strip to a 2.5-unit square, and
 * fades its colour through three segments before the vertex and UV arrays go to the mesh. Each
 * quad stays at the world point where it was spawned and is expressed relative to the emitter's
 * current position.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    internal class EeL_btl_shot_fire_01p2 : rymFXParticle2Base
    {
        /// <summary>
        /// A frame of float.MaxValue marks a free slot; a negative frame marks a late spawn that
        /// has not been advanced yet.
        /// </summary>
        private class Ptcl
        {
            public float frame = float.MaxValue;

            public Vector3 pos;

            public Vector3 init_pos;

            public rymMatrix3x3 init_rot;

            public uint unique;
        }

        /// <summary>
        /// Sixteen slots, each owning four vertices from idx_top + i * 4.
        /// </summary>
        private class Block
        {
            public int use_count;

            public int idx_top;

            public Ptcl[] ptcls = new Ptcl[16];

            public Block(int idx)
            {
                idx_top = idx;
                for (int i = 0; i < 16; i++)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }

        /// <summary>
        /// There is a single block, so block indices below always wrap to 0.
        /// </summary>
        private Block[] m_blocks = new Block[1];

        public EeL_btl_shot_fire_01p2()
            : base(2)
        {
        }

        public override void Init()
        {
            // The pool size is 1, while the mesh and the block hold 16 quads.
            m_max_ptcl_num = 1u;
            Vector2[] uvs = new Vector2[4];
            base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
            for (int i = 0; i < 1; i++)
            {
                m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            E(elapsed_frame, m_fx.GetCurFrame(), enable_skip: true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        private void E(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            bool enable = m_plug.IsEnable(cur_frame);
            if (enable && CanEmit())
            {
                // Countdown that gains 100 frames per emission, so particles can appear at most
                // once per 100 elapsed frames.
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0f)
                {
                    Vector3 position = m_plug.transform.position;
                    Quaternion rotation = m_plug.transform.rotation;
                    rymMatrix3x3 init_rot = new rymMatrix3x3();
                    init_rot.FromQuaternion(ref rotation);
                    while (m_emit_frame <= 0f)
                    {
                        float late_frame = 0f - m_emit_frame;
                        // A particle late by more than its 15-frame life is not spawned.
                        if (!(late_frame > 15f))
                        {
                            // Claims the first free slot from the saved cursor. If none is free,
                            // ptcl stays null and nothing is spawned.
                            Ptcl ptcl = null;
                            int find_x = m_find_x;
                            int find_y = m_find_y;
                            for (int i = 16; i > 0;)
                            {
                                Block block = m_blocks[find_y];
                                while (find_x < 16)
                                {
                                    if (block.ptcls[find_x].frame == float.MaxValue)
                                    {
                                        ptcl = block.ptcls[find_x];
                                        block.use_count++;
                                        m_active_num++;
                                        m_find_x = find_x + 1;
                                        m_find_y = find_y;
                                        i = 0;
                                        break;
                                    }
                                    find_x++;
                                    i--;
                                }
                                find_x = 0;
                                if (++find_y >= 1)
                                {
                                    find_y = 0;
                                }
                            }
                            m_find_x = find_x;
                            m_find_y = find_y;
                            if (ptcl != null)
                            {
                                // Negated lateness lets P's first advance set the right age in one
                                // step.
                                ptcl.frame = 0f - late_frame;
                                ptcl.init_pos = position;
                                ptcl.init_rot = init_rot;
                                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                                ptcl.unique = m_rand.GetUIntMax();
                            }
                        }
                        // The next emission is due 100 frames after this one.
                        m_emit_frame += 100f;
                    }
                }
            }
            P(elapsed_frame);
        }

        private void P(float elapsed_frame)
        {
            bool trs = GetTRS(out var trans, out var _, out var scale, out var rot_mtx, out var pos, out var right, out var up);
            bool advance = elapsed_frame > 0f;
            Vector2 uv_min = new Vector2(0f, 0f);
            Vector2 uv_max = new Vector2(1f, 1f);
            Vector2 uv0 = default(Vector2);
            Vector2 uv1 = default(Vector2);
            Color color = m_plug.real_color;
            Color col = default(Color);
            m_update_color = true;
            col.a = color.a;
            Vector3 base_right;
            Vector3 base_up;
            Quaternion rot = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
            Rot2Vec(out base_right, out base_up, ref rot);
            Vector3 size = new Vector3(1f, 1f, 1f);
            Vector2[] uvs = m_uvs;
            Color[] colors = m_colors;
            Block[] blocks = m_blocks;
            foreach (Block block in blocks)
            {
                if (block == null)
                {
                    break;
                }
                if (block.use_count <= 0)
                {
                    continue;
                }
                int left_num = block.use_count;
                // Scans backwards and stops once use_count live slots have been handled.
                for (int i = 15; i >= 0; i--)
                {
                    Ptcl ptcl = block.ptcls[i];
                    if (ptcl.frame == float.MaxValue)
                    {
                        continue;
                    }
                    int vi = block.idx_top + (i << 2);
                    float t;
                    if (advance)
                    {
                        // A fresh particle's lateness becomes its age; every other particle adds
                        // elapsed_frame.
                        if (ptcl.frame >= 0f)
                        {
                            ptcl.frame += elapsed_frame;
                        }
                        else
                        {
                            ptcl.frame = 0f - ptcl.frame;
                        }
                        // Expiry after 15 frames frees the slot and clears its vertices.
                        if (ptcl.frame > 15f)
                        {
                            ClearVtx(vi);
                            ptcl.frame = float.MaxValue;
                            block.use_count--;
                            m_active_num--;
                            if (--left_num == 0)
                            {
                                break;
                            }
                            continue;
                        }
                        // 0.066667 is about 1/15, so t runs from 0 to 1 over the life.
                        t = ptcl.frame * 0.066667f;
                    }
                    else
                    {
                        t = ptcl.frame * 0.066667f;
                    }
                    right = base_right;
                    up = base_up;
                    float size_t = t;
                    // Width grows from 0.1 to 1 of 2.5 and height from 0 to 1 of 2.5. At t = 0 the
                    // quad is 0.25 wide and flat; at t = 0.5 it is 1.375 by 1.25; at t = 1 it is
                    // 2.5 square.
                    float width_rate = 0.1f + 0.9f * size_t;
                    float height_rate = size_t;
                    size.x = 2.5f * width_rate;
                    size.y = 2.5f * height_rate;
                    float red;
                    float green;
                    float blue;
                    float seg_t = t;
                    // Colour fades in three segments. Up to t = 0.2, blue falls to 0 and green to
                    // 0.753425. Up to 0.5, green falls to 0 and red to 0.502935. Red then falls to
                    // 0. At t = 0.35, the segment t is 0.5, giving red 0.7515 and green 0.3767.
                    if (seg_t < 0.2f)
                    {
                        seg_t *= 5f;
                        red = 1f;
                        green = 1f + -0.246575f * seg_t;
                        blue = 1f - seg_t;
                    }
                    else if (seg_t < 0.5f)
                    {
                        seg_t = (seg_t - 0.2f) * 3.333333f;
                        red = 1f + -0.497065f * seg_t;
                        green = 0.753425f + -0.753425f * seg_t;
                        blue = 0f;
                    }
                    else
                    {
                        seg_t = (seg_t - 0.5f) * 2f;
                        red = 0.502935f + -0.502935f * seg_t;
                        green = 0f;
                        blue = 0f;
                    }
                    col.r = color.r * red;
                    col.g = color.g * green;
                    col.b = color.b * blue;
                    // The whole texture is used; bits of unique choose the direction in which U
                    // and V run.
                    if ((ptcl.unique & 0x10000u) == 0)
                    {
                        uv0.x = uv_max.x;
                        uv1.x = uv_min.x;
                    }
                    else
                    {
                        uv0.x = uv_min.x;
                        uv1.x = uv_max.x;
                    }
                    if ((ptcl.unique & 0x20000u) == 0)
                    {
                        uv0.y = uv_max.y;
                        uv1.y = uv_min.y;
                    }
                    else
                    {
                        uv0.y = uv_min.y;
                        uv1.y = uv_max.y;
                    }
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
                    ptcl.init_rot.GetRotate(out pos, ref pos);
                    // The birth position is added and the current emitter position removed. The
                    // quad therefore stays where it was spawned even if the emitter moves.
                    pos.x += ptcl.init_pos.x;
                    pos.y += ptcl.init_pos.y;
                    pos.z += ptcl.init_pos.z;
                    pos.x -= trans.x;
                    pos.y -= trans.y;
                    pos.z -= trans.z;
                    // The camera vectors are scaled by the growing size times the emitter scale.
                    float width = size.x * scale.x;
                    float height = size.y * scale.y;
                    right.x *= width;
                    right.y *= width;
                    right.z *= width;
                    up.x *= height;
                    up.y *= height;
                    up.z *= height;
                    SetVtxPos(vi, ref pos, ref right, ref up);
                    SetVtxUV(uvs, vi, ref uv0, ref uv1);
                    SetVtxColor(colors, vi, ref col);
                    if (--left_num == 0)
                    {
                        break;
                    }
                }
            }
        }
    }
}
