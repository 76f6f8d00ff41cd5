using UnityEngine;
using rhyme;

namespace eel
{
    /// <summary>
    /// Flash emitter: one camera-facing quad living 12 frames, tinted from dark to white, then
    /// through orange to black.
    /// </summary>
    internal class EeL_btl_shot_fire_01p1 : rymFXParticle2Base
    {
        private class Ptcl
        {
            public float frame = 3.40282347E+38f;

            public Vector3 pos;

            public Vector3 init_pos;

            public rymMatrix3x3 init_rot;

            public float scale_x;

            public float scale_y;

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

        public EeL_btl_shot_fire_01p1()
            : base(1)
        {
        }

        public override void Init()
        {
            // Only one flash particle is ever spawned or counted at a time, though the mesh holds
            // 16 quads.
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

        private void E(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            bool flag = m_plug.IsEnable(cur_frame);
            if (flag && CanEmit())
            {
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0f)
                {
                    Vector3 position = m_plug.transform.position;
                    Quaternion rotation = m_plug.transform.rotation;
                    rymMatrix3x3 init_rot = new rymMatrix3x3();
                    init_rot.FromQuaternion(ref rotation);
                    while (m_emit_frame <= 0f)
                    {
                        float num4 = 0f - m_emit_frame;
                        // The flash lives 12 frames; a spawn due longer ago than that would
                        // already be dead.
                        if (!(num4 > 12f))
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
                                float floatSymmetry = m_rand.GetFloatSymmetry(0.25f);
                                // Width and length share one offset, so the flash stays square;
                                // size 0.5 to 1.0.
                                float num7 = 0.75f + floatSymmetry;
                                float num8 = 0.75f + floatSymmetry;
                                ptcl.scale_x = num7;
                                ptcl.scale_y = num8;
                                ptcl.unique = m_rand.GetUIntMax();
                            }
                        }
                        // Next spawn is due 8 frames later, while the flash lasts 12.
                        m_emit_frame += 8f;
                    }
                }
            }
            P(elapsed_frame);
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
            // Multiplying by the identity quaternion leaves the camera rotation as is; the quad
            // axes are taken from the camera so it always faces it.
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
                        if (ptcl.frame > 12f)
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
                        // 0.083333 is 1/12, so t runs 0 to 1 across the 12-frame life.
                        num4 = num7 * 0.083333f;
                    }
                    else
                    {
                        float num8 = ptcl.frame;
                        num4 = num8 * 0.083333f;
                    }
                    v = src_vec;
                    v2 = src_vec2;
                    s2.x = ptcl.scale_x;
                    s2.y = ptcl.scale_y;
                    float num11;
                    float num12;
                    float num13;
                    // 0 to 0.2: all channels rise together from black; 0.2 to 0.5: blue falls to 0
                    // and green to about 0.5; after 0.5: red and green fade to 0.
                    if (num4 < 0.2f)
                    {
                        num11 = num12 = num13 = num4 * 5f;
                    }
                    else if (num4 < 0.5f)
                    {
                        num4 = (num4 - 0.2f) * 3.333333f;
                        num11 = 1f;
                        num12 = 1f + -0.497065f * num4;
                        num13 = 1f - num4;
                    }
                    else
                    {
                        num4 = (num4 - 0.5f) * 2f;
                        num11 = 1f - num4;
                        num12 = 0.502935f + -0.502935f * num4;
                        num13 = 0f;
                    }
                    cola.r = color.r * num11;
                    cola.g = color.g * num12;
                    cola.b = color.b * num13;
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
                    // Adds and then removes the emitter position, so the flash is drawn at the
                    // emitter regardless of where it was spawned.
                    vector.x += p.x;
                    vector.y += p.y;
                    vector.z += p.z;
                    vector.x -= p.x;
                    vector.y -= p.y;
                    vector.z -= p.z;
                    float num15 = s2.x * s.x;
                    float num16 = s2.y * s.y;
                    v.x *= num15;
                    v.y *= num15;
                    v.z *= num15;
                    v2.x *= num16;
                    v2.y *= num16;
                    v2.z *= num16;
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
