using UnityEngine;
using rhyme;

namespace eel
{
    /// <summary>
    /// Burst emitter: a single camera-facing quad lasting 15 frames that grows from a thin line to
    /// 2.5 units.
    /// </summary>
    internal class EeL_btl_shot_fire_01p2 : rymFXParticle2Base
    {
        private class Ptcl
        {
            public float frame = 3.40282347E+38f;

            public Vector3 pos;

            public Vector3 init_pos;

            public rymMatrix3x3 init_rot;

            public uint unique;
        }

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

        private Block[] m_blocks = new Block[1];

        public EeL_btl_shot_fire_01p2()
            : base(2)
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 1u;
            Vector2[] array = new Vector2[4];
            base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, array);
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

        private void E(float ep, float cur_frame, bool enable_skip)
        {
            bool flag = m_plug.IsEnable(cur_frame);
            if (flag && CanEmit())
            {
                m_emit_frame -= ep;
                if (m_emit_frame <= 0f)
                {
                    Vector3 position = m_plug.transform.position;
                    Quaternion rotation = m_plug.transform.rotation;
                    rymMatrix3x3 init_rot = new rymMatrix3x3();
                    init_rot.FromQuaternion(ref rotation);
                    while (m_emit_frame <= 0f)
                    {
                        float num4 = 0f - m_emit_frame;
                        // The burst lives 15 frames; a spawn due longer ago than that would
                        // already be dead.
                        if (!(num4 > 15f))
                        {
                            Ptcl ptcl = null;
                            int num5 = m_find_x;
                            int num6 = m_find_y;
                            for (int i = 16; i > 0;)
                            {
                                Block block = m_blocks[num6];
                                while (num5 < 16)
                                {
                                    if (block.ptcls[num5].frame == float.MaxValue)
                                    {
                                        ptcl = block.ptcls[num5];
                                        block.use_count++;
                                        m_active_num++;
                                        m_find_x = num5 + 1;
                                        m_find_y = num6;
                                        i = 0;
                                        break;
                                    }
                                    num5++;
                                    i--;
                                }
                                num5 = 0;
                                if (++num6 >= 1)
                                {
                                    num6 = 0;
                                }
                            }
                            m_find_x = num5;
                            m_find_y = num6;
                            if (ptcl != null)
                            {
                                ptcl.frame = 0f - num4;
                                ptcl.init_pos = position;
                                ptcl.init_rot = init_rot;
                                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                                ptcl.unique = m_rand.GetUIntMax();
                            }
                        }
                        // 100-frame spawn interval, longer than the 15-frame life, so at most one
                        // burst is alive.
                        m_emit_frame += 100f;
                    }
                }
            }
            P(ep);
        }

        private void P(float elapsed_frame)
        {
            bool trs = GetTRS(out var p, out var _, out var s, out var init_rot, out var vector, out var v, out var v2);
            bool num = elapsed_frame > 0f;
            Vector2 v3 = new Vector2(0f, 0f);
            Vector2 v4 = new Vector2(1f, 1f);
            Vector2 v5 = default(Vector2);
            Vector2 v6 = default(Vector2);
            Color color = m_plug.real_color;
            Color cola = default(Color);
            m_update_color = true;
            cola.a = color.a;
            Vector3 src_vec;
            Vector3 src_vec2;
            Quaternion rot = rymFXObject._cam_rot * new Quaternion(0f, 0f, 0f, 1f);
            Rot2Vec(out src_vec, out src_vec2, ref rot);
            Vector3 s2 = new Vector3(1f, 1f, 1f);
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
                int num2 = block.use_count;
                for (int num3 = 15; num3 >= 0; num3--)
                {
                    Ptcl ptcl = block.ptcls[num3];
                    if (ptcl.frame == float.MaxValue)
                    {
                        continue;
                    }
                    int vi = block.idx_top + (num3 << 2);
                    float num4;
                    if (num)
                    {
                        if (ptcl.frame >= 0f)
                        {
                            float num5 = elapsed_frame;
                            ptcl.frame += num5;
                        }
                        else
                        {
                            float num6 = 0f - ptcl.frame;
                            ptcl.frame = num6;
                        }
                        if (ptcl.frame > 15f)
                        {
                            ClearVtx(vi);
                            ptcl.frame = float.MaxValue;
                            block.use_count--;
                            m_active_num--;
                            if (--num2 == 0)
                            {
                                break;
                            }
                            continue;
                        }
                        float num7 = ptcl.frame;
                        // 0.066667 is 1/15, so t runs 0 to 1 over the life.
                        num4 = num7 * 0.066667f;
                    }
                    else
                    {
                        float num8 = ptcl.frame;
                        num4 = num8 * 0.066667f;
                    }
                    v = src_vec;
                    v2 = src_vec2;
                    float num9 = num4;
                    // Width runs 0.25 to 2.5 and height 0 to 2.5; at t = 0.5 the quad is 1.375 by
                    // 1.25.
                    float num10 = 0.1f + 0.9f * num9;
                    float num11 = num9;
                    s2.x = 2.5f * num10;
                    s2.y = 2.5f * num11;
                    float num12;
                    float num13;
                    float num14;
                    float num15 = num4;
                    // Colour runs white, then yellow-red by 0.2, then red by 0.5, then fades to
                    // black at the end.
                    if (num15 < 0.2f)
                    {
                        num15 *= 5f;
                        num12 = 1f;
                        num13 = 1f + -0.246575f * num15;
                        num14 = 1f - num15;
                    }
                    else if (num15 < 0.5f)
                    {
                        num15 = (num15 - 0.2f) * 3.333333f;
                        num12 = 1f + -0.497065f * num15;
                        num13 = 0.753425f + -0.753425f * num15;
                        num14 = 0f;
                    }
                    else
                    {
                        num15 = (num15 - 0.5f) * 2f;
                        num12 = 0.502935f + -0.502935f * num15;
                        num13 = 0f;
                        num14 = 0f;
                    }
                    cola.r = color.r * num12;
                    cola.g = color.g * num13;
                    cola.b = color.b * num14;
                    if ((ptcl.unique & 0x10000u) == 0)
                    {
                        v5.x = v4.x;
                        v6.x = v3.x;
                    }
                    else
                    {
                        v5.x = v3.x;
                        v6.x = v4.x;
                    }
                    if ((ptcl.unique & 0x20000u) == 0)
                    {
                        v5.y = v4.y;
                        v6.y = v3.y;
                    }
                    else
                    {
                        v5.y = v3.y;
                        v6.y = v4.y;
                    }
                    if (trs)
                    {
                        vector.x = ptcl.pos.x * s.x;
                        vector.y = ptcl.pos.y * s.y;
                        vector.z = ptcl.pos.z * s.z;
                    }
                    else
                    {
                        vector = ptcl.pos;
                    }
                    ptcl.init_rot.GetRotate(out vector, ref vector);
                    // Unlike the flash, the burst stays at the spawn position even if the emitter
                    // moves afterward.
                    vector.x += ptcl.init_pos.x;
                    vector.y += ptcl.init_pos.y;
                    vector.z += ptcl.init_pos.z;
                    vector.x -= p.x;
                    vector.y -= p.y;
                    vector.z -= p.z;
                    float num16 = s2.x * s.x;
                    float num17 = s2.y * s.y;
                    v.x *= num16;
                    v.y *= num16;
                    v.z *= num16;
                    v2.x *= num17;
                    v2.y *= num17;
                    v2.z *= num17;
                    SetVtxPos(vi, ref vector, ref v, ref v2);
                    SetVtxUV(uvs, vi, ref v5, ref v6);
                    SetVtxColor(colors, vi, ref cola);
                    if (--num2 == 0)
                    {
                        break;
                    }
                }
            }
        }
    }
}
