using UnityEngine;
using rhyme;

namespace eel
{
    /// <summary>
    /// Spark emitter: each particle is a quad stretched along its own direction of travel and
    /// animated through a 4x4 frame sheet over its life.
    /// </summary>
    internal class EeL_btl_shot_fire_01p0 : rymFXParticle2Base
    {
        private class Ptcl
        {
            /// <summary>
            /// float.MaxValue marks a free slot; the emit search and the update loop both test for
            /// exactly this value.
            /// </summary>
            public float frame = 3.40282347E+38f;

            public Vector3 pos;

            public Vector3 init_pos;

            public rymMatrix3x3 init_rot;

            public float life;

            public Vector3 speed;

            public float scale_x;

            public float scale_y;

            public uint unique;

            /// <summary>
            /// Holds float.MaxValue in x until the first drawn frame records a position; the
            /// stretch direction needs two positions.
            /// </summary>
            public Vector3 prev_pos;

            /// <summary>
            /// float.MaxValue in x means no direction has been measured yet, so a particle that has
            /// not moved is not drawn.
            /// </summary>
            public Vector3 move_dir;

            public float w0;

            public float w1;
        }

        private class Block
        {
            public int use_count;

            /// <summary>
            /// First vertex index of this block; each particle owns four vertices from idx_top +
            /// slot * 4.
            /// </summary>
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

        /// <summary>
        /// Lower-left corners of the 16 cells of a 4x4 sheet, each cell 0.25 wide, read row by row
        /// from the top.
        /// </summary>
        private static Vector2[] ms_uvs = new Vector2[16]
        {
            new Vector2(0f, 0.75f),
            new Vector2(0.25f, 0.75f),
            new Vector2(0.5f, 0.75f),
            new Vector2(0.75f, 0.75f),
            new Vector2(0f, 0.5f),
            new Vector2(0.25f, 0.5f),
            new Vector2(0.5f, 0.5f),
            new Vector2(0.75f, 0.5f),
            new Vector2(0f, 0.25f),
            new Vector2(0.25f, 0.25f),
            new Vector2(0.5f, 0.25f),
            new Vector2(0.75f, 0.25f),
            new Vector2(0f, 0f),
            new Vector2(0.25f, 0f),
            new Vector2(0.5f, 0f),
            new Vector2(0.75f, 0f)
        };

        public EeL_btl_shot_fire_01p0()
            : base(0)
        {
        }

        public override void Init()
        {
            // Matches the 16 slots of the single block; the mesh is sized for 16 quads.
            m_max_ptcl_num = 16u;
            Vector2[] array = new Vector2[4];
            base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, array);
            for (int i = 0; i < 1; i++)
            {
                m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            // Emission must run before the vertex arrays are pushed to the mesh, since E also
            // updates every live particle.
            E(elapsed_frame, m_fx.GetCurFrame(), enable_skip: true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        private void E(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            bool flag = m_plug.IsEnable(cur_frame);
            if (flag && CanEmit())
            {
                // m_emit_frame counts down to the next spawn; one frame step may drop it below
                // zero by several frames.
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0f)
                {
                    Vector3 position = m_plug.transform.position;
                    Quaternion rotation = m_plug.transform.rotation;
                    rymMatrix3x3 init_rot = new rymMatrix3x3();
                    init_rot.FromQuaternion(ref rotation);
                    // Spawns one particle per frame of overshoot, so a long frame step still emits
                    // at the right rate.
                    while (m_emit_frame <= 0f)
                    {
                        // How many frames ago this spawn was due; the particle starts that far
                        // into its life.
                        float num4 = 0f - m_emit_frame;
                        // Life is 24 frames plus or minus up to 8, drawn again for every spawn.
                        float num5 = 24f + m_rand.GetFloatSymmetry(8f);
                        // A spawn due longer ago than its own life would be dead already, so it is
                        // skipped and only the counter advances.
                        if (!(num4 > num5))
                        {
                            Ptcl ptcl = null;
                            int num6 = m_find_x;
                            int num7 = m_find_y;
                            // Visits at most 16 slots starting after the last slot taken, wrapping
                            // across the single block; if none is free the spawn is dropped.
                            for (int i = 16; i > 0;)
                            {
                                Block block = m_blocks[num7];
                                while (num6 < 16)
                                {
                                    if (block.ptcls[num6].frame == float.MaxValue)
                                    {
                                        ptcl = block.ptcls[num6];
                                        block.use_count++;
                                        m_active_num++;
                                        m_find_x = num6 + 1;
                                        m_find_y = num7;
                                        i = 0;
                                        break;
                                    }
                                    num6++;
                                    i--;
                                }
                                num6 = 0;
                                if (++num7 >= 1)
                                {
                                    num7 = 0;
                                }
                            }
                            m_find_x = num6;
                            m_find_y = num7;
                            if (ptcl != null)
                            {
                                ptcl.life = num5;
                                // A negative frame signals a late spawn; P turns it positive on
                                // its first step and advances it by that catch-up amount.
                                ptcl.frame = 0f - num4;
                                ptcl.init_pos = position;
                                ptcl.init_rot = init_rot;
                                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                                ptcl.speed.x = m_rand.GetFloatSymmetry();
                                ptcl.speed.y = m_rand.GetFloatSymmetry();
                                ptcl.speed.z = m_rand.GetFloatSymmetry();
                                // Normalised, so speed is a unit direction and the travel per
                                // frame comes from w0 and w1.
                                ptcl.speed.Normalize();
                                float floatSymmetry = m_rand.GetFloatSymmetry(0.1f);
                                // Width and length share one random offset, so each quad keeps its
                                // 1:1 proportions; range 0.2 to 0.4.
                                float num8 = 0.3f + floatSymmetry;
                                float num9 = 0.3f + floatSymmetry;
                                ptcl.scale_x = num8;
                                ptcl.scale_y = num9;
                                ptcl.unique = m_rand.GetUIntMax();
                                // Speed starts near 0.04 and eases to w1 = 0 over the life, so
                                // sparks slow down to a stop.
                                ptcl.w0 = 0.04f + m_rand.GetFloatSymmetry(0.02f);
                                ptcl.w1 = 0f;
                                ptcl.prev_pos.x = float.MaxValue;
                                ptcl.move_dir.x = float.MaxValue;
                            }
                        }
                        m_emit_frame += 1f;
                    }
                }
            }
            P(elapsed_frame);
        }

        private void P(float elapsed_frame)
        {
            bool trs = GetTRS(out var p, out var _, out var s, out var _, out var vector, out var v, out var init_rot);
            // A zero or negative step draws the current state without aging or moving particles.
            bool num = elapsed_frame > 0f;
            Vector2 v3 = new Vector2(0f, 0f);
            Vector2 v4 = new Vector2(1f, 1f);
            Vector2 v5 = default(Vector2);
            Vector2 v6 = default(Vector2);
            Color color = m_plug.real_color;
            Color c = default(Color);
            // Red and alpha follow the plug colour unchanged; only green and blue fade over the
            // life.
            m_update_color = true;
            c.r = color.r;
            c.a = color.a;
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
                // Walks the slots backwards and stops as soon as num2 live particles have been
                // handled.
                for (int num3 = 15; num3 >= 0; num3--)
                {
                    Ptcl ptcl = block.ptcls[num3];
                    if (ptcl.frame == float.MaxValue)
                    {
                        continue;
                    }
                    int vi = block.idx_top + (num3 << 2);
                    float num4;
                    float num5;
                    if (num)
                    {
                        if (ptcl.frame >= 0f)
                        {
                            num5 = elapsed_frame;
                            ptcl.frame += num5;
                        }
                        else
                        {
                            // First step of a late spawn: the catch-up frames become the step
                            // length used for movement.
                            num5 = (ptcl.frame = 0f - ptcl.frame);
                        }
                        if (ptcl.frame > ptcl.life)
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
                        num4 = num7 / ptcl.life;
                        float num8 = num4;
                        // Ease-out 1-(1-t)^2 rearranged; e.g. t = 0.5 gives 0.75, so speed is
                        // mostly gone by mid-life.
                        num8 = 0f - num8 * (num8 - 2f);
                        float num9 = ptcl.w0 + (ptcl.w1 - ptcl.w0) * num8;
                        num5 *= num9;
                        ptcl.pos.x += ptcl.speed.x * num5;
                        ptcl.pos.y += ptcl.speed.y * num5;
                        ptcl.pos.z += ptcl.speed.z * num5;
                    }
                    else
                    {
                        num5 = ptcl.frame;
                        num4 = num5 / ptcl.life;
                    }
                    s2.x = ptcl.scale_x;
                    s2.y = ptcl.scale_y;
                    float num10 = num4;
                    // Green goes linearly from 0.753425 of the plug colour to 0 and blue from
                    // 0.127202 to 0, shifting the tint toward red.
                    float num11 = 0.753425f + -0.753425f * num10;
                    float num12 = 0.127202f + -0.127202f * num10;
                    c.g = color.g * num11;
                    c.b = color.b * num12;
                    // Bits 16 and 17 of the random value pick a per-particle horizontal and
                    // vertical flip of the sheet cell.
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
                    // 15.999 keeps the index at or below 15 when t reaches exactly 1; e.g. t = 0.5
                    // gives cell 7.
                    uint num13 = (uint)(15.999f * num4);
                    if ((ptcl.unique & 0x10000u) == 0)
                    {
                        v5.x = v5.x - (1f - ms_uvs[num13].x) + 0.25f;
                        v6.x = v5.x - 0.25f;
                    }
                    else
                    {
                        v5.x = v5.x + ms_uvs[num13].x;
                        v6.x = v5.x + 0.25f;
                    }
                    if ((ptcl.unique & 0x20000u) == 0)
                    {
                        v5.y = v5.y - (1f - ms_uvs[num13].y) + 0.25f;
                        v6.y = v5.y - 0.25f;
                    }
                    else
                    {
                        v5.y = v5.y + ms_uvs[num13].y;
                        v6.y = v5.y + 0.25f;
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
                    vector.x += ptcl.init_pos.x;
                    vector.y += ptcl.init_pos.y;
                    vector.z += ptcl.init_pos.z;
                    float num14 = ptcl.frame;
                    // Rising offset f(f+1)/2 * 0.002; at frame 20 this lifts the spark by 0.42.
                    float num15 = num14 * 0.5f * (num14 + 1f);
                    vector.y += num15 * 0.002f;
                    // The first frame only records a position and is not drawn; the quad stays as
                    // set by the last ClearVtx.
                    if (ptcl.prev_pos.x == float.MaxValue)
                    {
                        ptcl.prev_pos = vector;
                        if (--num2 == 0)
                        {
                            break;
                        }
                        continue;
                    }
                    init_rot.x = vector.x - ptcl.prev_pos.x;
                    init_rot.y = vector.y - ptcl.prev_pos.y;
                    init_rot.z = vector.z - ptcl.prev_pos.z;
                    float num16 = init_rot.x * init_rot.x + init_rot.y * init_rot.y + init_rot.z * init_rot.z;
                    // A movement shorter than 0.01 reuses the previous direction so a near-still
                    // spark does not spin.
                    if (num16 > 0.0001f)
                    {
                        num16 = 1f / Mathf.Sqrt(num16);
                        init_rot.x *= num16;
                        init_rot.y *= num16;
                        init_rot.z *= num16;
                        ptcl.move_dir = init_rot;
                        ptcl.prev_pos = vector;
                    }
                    else
                    {
                        if (ptcl.move_dir.x == float.MaxValue)
                        {
                            if (--num2 == 0)
                            {
                                break;
                            }
                            continue;
                        }
                        init_rot = ptcl.move_dir;
                    }
                    if (init_rot.x == 0f && init_rot.y == 0f && init_rot.z == 0f)
                    {
                        v = rymFXObject._cam_right;
                    }
                    else
                    {
                        float num17 = rymFXObject._cam_pos.x - vector.x;
                        float num18 = rymFXObject._cam_pos.y - vector.y;
                        float num19 = rymFXObject._cam_pos.z - vector.z;
                        // Cross product of travel direction and the direction to the camera gives
                        // the width axis, so the quad faces the camera while lying along its path.
                        v.x = init_rot.y * num19 - num18 * init_rot.z;
                        v.y = init_rot.z * num17 - num19 * init_rot.x;
                        v.z = init_rot.x * num18 - num17 * init_rot.y;
                        v.Normalize();
                    }
                    // Vertices are stored relative to the emitter position p.
                    vector.x -= p.x;
                    vector.y -= p.y;
                    vector.z -= p.z;
                    float num20 = s2.x * s.x;
                    float num21 = s2.y * s.y;
                    v.x *= num20;
                    v.y *= num20;
                    v.z *= num20;
                    init_rot.x *= num21;
                    init_rot.y *= num21;
                    init_rot.z *= num21;
                    SetVtxPos(vi, ref vector, ref v, ref init_rot);
                    SetVtxUV(uvs, vi, ref v5, ref v6);
                    SetVtxColor(colors, vi, ref c);
                    if (--num2 == 0)
                    {
                        break;
                    }
                }
            }
        }
    }
}
