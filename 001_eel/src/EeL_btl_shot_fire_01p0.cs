/*
 * Runs a pool of up to 16 particles, each drawn as a quad stretched along its own direction of
 * travel and textured from a 4x4 animation atlas. Update calls E, which spends elapsed time on
 * emission and claims free slots, and E ends by calling P, which ages, moves, colours and writes
 * the vertices of every live particle. Update then hands the vertex and UV arrays to the mesh. E
 * and P share the Ptcl slots, each Block's use_count and m_active_num; the counters must match the
 * number of slots whose frame is not float.MaxValue, because P stops scanning once it has seen
 * use_count live slots.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    internal class EeL_btl_shot_fire_01p0 : rymFXParticle2Base
    {
        /// <summary>
        /// Per-slot particle state. A frame of float.MaxValue marks a free slot. A negative frame
        /// marks a particle that was spawned late within the current step and has not been advanced
        /// yet.
        /// </summary>
        private class Ptcl
        {
            public float frame = float.MaxValue;

            public Vector3 pos;

            public Vector3 init_pos;

            public rymMatrix3x3 init_rot;

            public float life;

            public Vector3 speed;

            public float scale_x;

            public float scale_y;

            public uint unique;

            /// <summary>
            /// prev_pos and move_dir use x == float.MaxValue to mean "not known yet". P skips
            /// drawing until it has a previous position and at least one usable direction.
            /// </summary>
            public Vector3 prev_pos;

            public Vector3 move_dir;

            /// <summary>
            /// w0 is the speed rate at birth and w1 the rate at the end of life; P eases between
            /// them over the particle's life.
            /// </summary>
            public float w0;

            public float w1;
        }

        /// <summary>
        /// Sixteen slots that share one vertex range. Slot i owns the four vertices starting at
        /// idx_top + i * 4, so block 0 covers vertices 0 to 63.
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
        /// There is a single block, so every block index computed below wraps back to 0.
        /// </summary>
        private Block[] m_blocks = new Block[1];

        /// <summary>
        /// Lower-left corner of each 0.25-wide cell of a 4x4 atlas, read left to right with the top
        /// row first. P picks a cell by life fraction: t = 0.5 gives (uint)(15.999 * 0.5) = 7, the
        /// cell at (0.75, 0.5).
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

        /// <summary>
        /// Sets the pool size to 16 and builds a 16-quad mesh tinted by the plug colour. The blocks
        /// are allocated after the mesh, and their vertex ranges must fall inside it.
        /// </summary>
        public override void Init()
        {
            m_max_ptcl_num = 16u;
            Vector2[] uvs = new Vector2[4];
            base.InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
            for (int i = 0; i < 1; i++)
            {
                m_blocks[i] = new Block(i * 64);
            }
        }

        /// <summary>
        /// E runs before the mesh assignments so that m_verts and m_uvs already hold this frame's
        /// particles when the mesh receives them.
        /// </summary>
        public override void Update(Camera camera, float elapsed_frame)
        {
            E(elapsed_frame, m_fx.GetCurFrame(), enable_skip: true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        /// <summary>
        /// enable_skip is not read here.
        /// </summary>
        private void E(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            bool enable = m_plug.IsEnable(cur_frame);
            if (enable && CanEmit())
            {
                // m_emit_frame acts as a countdown, and each emission adds 1 frame back, so the
                // loop spawns one particle per elapsed frame. With m_emit_frame at 0.5 and
                // elapsed_frame 3, it drops to -2.5; particles are then spawned with late_frame
                // 2.5, 1.5 and 0.5 before it climbs back to 0.5.
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0f)
                {
                    // The emitter position and rotation are read once and copied into every
                    // particle spawned in this call. The particles keep their birth frame of
                    // reference and do not follow the emitter afterwards.
                    Vector3 position = m_plug.transform.position;
                    Quaternion rotation = m_plug.transform.rotation;
                    rymMatrix3x3 init_rot = new rymMatrix3x3();
                    init_rot.FromQuaternion(ref rotation);
                    while (m_emit_frame <= 0f)
                    {
                        float late_frame = 0f - m_emit_frame;
                        // Life is chosen before the slot search because it decides whether the
                        // particle would already be dead by the current time.
                        float life = 24f + m_rand.GetFloatSymmetry(8f);
                        // A particle whose lateness exceeds its life would expire before its first
                        // draw, so no slot is claimed for it. The countdown still advances.
                        if (!(late_frame > life))
                        {
                            // Looks for a slot whose frame is float.MaxValue, starting at the
                            // saved cursor. When every slot is busy, ptcl stays null and this
                            // emission is dropped.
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
                                        // Claiming a slot raises both counters. P lowers them
                                        // again when the particle expires.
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
                                ptcl.life = life;
                                // Stored negated so P can recognise a fresh particle. Its first
                                // advance flips the sign and moves it by the whole lateness in a
                                // single step.
                                ptcl.frame = 0f - late_frame;
                                ptcl.init_pos = position;
                                ptcl.init_rot = init_rot;
                                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                                // A random direction normalised to unit length. The distance
                                // covered per frame comes from w0 and w1 in P.
                                ptcl.speed.x = m_rand.GetFloatSymmetry();
                                ptcl.speed.y = m_rand.GetFloatSymmetry();
                                ptcl.speed.z = m_rand.GetFloatSymmetry();
                                ptcl.speed.Normalize();
                                // Both axes share one random offset, so the quad's width and
                                // height are equal: 0.3 plus the GetFloatSymmetry(0.1f) value.
                                float size_var = m_rand.GetFloatSymmetry(0.1f);
                                float scale_x = 0.3f + size_var;
                                float scale_y = 0.3f + size_var;
                                ptcl.scale_x = scale_x;
                                ptcl.scale_y = scale_y;
                                // Bits 0x10000 and 0x20000 of this random value later decide
                                // whether the quad's UVs are mirrored horizontally and vertically.
                                ptcl.unique = m_rand.GetUIntMax();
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
            // Only trans and scale carry values used here. pos, right and dir serve as scratch
            // vectors that are rebuilt for each particle.
            bool trs = GetTRS(out var trans, out var _, out var scale, out var _, out var pos, out var right, out var dir);
            // With zero or negative elapsed time, particles are neither aged nor moved, but their
            // quads are still rebuilt from their stored frame.
            bool advance = elapsed_frame > 0f;
            Vector2 uv_min = new Vector2(0f, 0f);
            Vector2 uv_max = new Vector2(1f, 1f);
            Vector2 uv0 = default(Vector2);
            Vector2 uv1 = default(Vector2);
            Color color = m_plug.real_color;
            Color c = default(Color);
            // Set on every call because each drawn particle's colour is rewritten below. Red and
            // alpha are taken straight from the plug colour.
            m_update_color = true;
            c.r = color.r;
            c.a = color.a;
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
                // Walks the slots backwards and stops as soon as left_num live particles have been
                // handled.
                for (int i = 15; i >= 0; i--)
                {
                    Ptcl ptcl = block.ptcls[i];
                    if (ptcl.frame == float.MaxValue)
                    {
                        continue;
                    }
                    // Four vertices per slot; for example, slot 3 of block 0 starts at vertex 12.
                    int vi = block.idx_top + (i << 2);
                    float t;
                    float frame;
                    if (advance)
                    {
                        // A fresh particle (negative frame) takes its lateness as both its new age
                        // and this step's length. Every other particle adds elapsed_frame.
                        if (ptcl.frame >= 0f)
                        {
                            frame = elapsed_frame;
                            ptcl.frame += frame;
                        }
                        else
                        {
                            frame = (ptcl.frame = 0f - ptcl.frame);
                        }
                        // An expired particle clears its quad and frees its slot. It still counts
                        // against left_num because it was live when the pass began.
                        if (ptcl.frame > ptcl.life)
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
                        t = ptcl.frame / ptcl.life;
                        float ease = t;
                        // Quadratic ease-out: ease = 2t - t², rising from 0 at birth to 1 at the
                        // end of life. speed_rate moves from w0 towards w1 = 0. With w0 = 0.04 and
                        // t = 0.5, ease is 0.75 and the rate is 0.01.
                        ease = 0f - ease * (ease - 2f);
                        float speed_rate = ptcl.w0 + (ptcl.w1 - ptcl.w0) * ease;
                        // The distance moved this step is the step length times the eased rate,
                        // along the unit speed direction.
                        frame *= speed_rate;
                        ptcl.pos.x += ptcl.speed.x * frame;
                        ptcl.pos.y += ptcl.speed.y * frame;
                        ptcl.pos.z += ptcl.speed.z * frame;
                    }
                    else
                    {
                        // Without advancing, t comes from the stored age unchanged.
                        frame = ptcl.frame;
                        t = frame / ptcl.life;
                    }
                    size.x = ptcl.scale_x;
                    size.y = ptcl.scale_y;
                    float col_t = t;
                    // Green fades linearly from 0.753425 to 0 and blue from 0.127202 to 0 over the
                    // particle's life. At t = 0.5, green is 0.3767 times the plug green.
                    float green = 0.753425f + -0.753425f * col_t;
                    float blue = 0.127202f + -0.127202f * col_t;
                    c.g = color.g * green;
                    c.b = color.b * blue;
                    // With the bit clear, U runs from 1 down to 0, which mirrors the quad; with it
                    // set, U runs from 0 to 1. Bit 0x20000 does the same for V below.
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
                    // t stays within 0 to 1 while advancing, because expired particles are culled
                    // first. Scaling by 15.999 keeps t = 1 on cell 15 rather than an out-of-range
                    // 16.
                    uint cell = (uint)(15.999f * t);
                    if ((ptcl.unique & 0x10000u) == 0)
                    {
                        // Narrows the mirrored or unmirrored range to the chosen 0.25 cell. For
                        // cell 7 at (0.75, 0.5) with the bit clear, uv0.x = 1 - 0.25 + 0.25 = 1.0
                        // and uv1.x = 0.75. With the bit set, uv0.x = 0.75 and uv1.x = 1.0.
                        uv0.x = uv0.x - (1f - ms_uvs[cell].x) + 0.25f;
                        uv1.x = uv0.x - 0.25f;
                    }
                    else
                    {
                        uv0.x = uv0.x + ms_uvs[cell].x;
                        uv1.x = uv0.x + 0.25f;
                    }
                    if ((ptcl.unique & 0x20000u) == 0)
                    {
                        uv0.y = uv0.y - (1f - ms_uvs[cell].y) + 0.25f;
                        uv1.y = uv0.y - 0.25f;
                    }
                    else
                    {
                        uv0.y = uv0.y + ms_uvs[cell].y;
                        uv1.y = uv0.y + 0.25f;
                    }
                    // trs decides whether the emitter scale applies to the particle's local
                    // offset.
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
                    // The local offset is rotated by the birth rotation and then placed at the
                    // birth position.
                    ptcl.init_rot.GetRotate(out pos, ref pos);
                    pos.x += ptcl.init_pos.x;
                    pos.y += ptcl.init_pos.y;
                    pos.z += ptcl.init_pos.z;
                    float age = ptcl.frame;
                    // age * (age + 1) / 2 grows quadratically and is added to y with a factor of
                    // 0.002. At age 10 this is 55 * 0.002 = 0.11.
                    float fall = age * 0.5f * (age + 1f);
                    pos.y += fall * 0.002f;
                    // The first draw only records the position, since the quad has no direction
                    // yet.
                    if (ptcl.prev_pos.x == float.MaxValue)
                    {
                        ptcl.prev_pos = pos;
                        if (--left_num == 0)
                        {
                            break;
                        }
                        continue;
                    }
                    dir.x = pos.x - ptcl.prev_pos.x;
                    dir.y = pos.y - ptcl.prev_pos.y;
                    dir.z = pos.z - ptcl.prev_pos.z;
                    // Squared distance since the last accepted position; a threshold of 0.0001
                    // corresponds to 0.01 units. prev_pos only moves forward once the particle has
                    // travelled farther than that, so slow motion accumulates until it clears the
                    // threshold.
                    float len = dir.x * dir.x + dir.y * dir.y + dir.z * dir.z;
                    if (len > 0.0001f)
                    {
                        len = 1f / Mathf.Sqrt(len);
                        dir.x *= len;
                        dir.y *= len;
                        dir.z *= len;
                        ptcl.move_dir = dir;
                        ptcl.prev_pos = pos;
                    }
                    else
                    {
                        // There is no motion yet and no earlier direction, so nothing is drawn
                        // this frame.
                        if (ptcl.move_dir.x == float.MaxValue)
                        {
                            if (--left_num == 0)
                            {
                                break;
                            }
                            continue;
                        }
                        dir = ptcl.move_dir;
                    }
                    // Falls back to the camera right vector for a zero direction. Otherwise right
                    // is the normalised cross product of dir and the vector to the camera,
                    // perpendicular to both the motion and the line of sight, so the quad lies
                    // along its path while facing the camera.
                    if (dir.x == 0f && dir.y == 0f && dir.z == 0f)
                    {
                        right = rymFXObject._cam_right;
                    }
                    else
                    {
                        float to_cam_x = rymFXObject._cam_pos.x - pos.x;
                        float to_cam_y = rymFXObject._cam_pos.y - pos.y;
                        float to_cam_z = rymFXObject._cam_pos.z - pos.z;
                        right.x = dir.y * to_cam_z - to_cam_y * dir.z;
                        right.y = dir.z * to_cam_x - to_cam_z * dir.x;
                        right.z = dir.x * to_cam_y - to_cam_x * dir.y;
                        right.Normalize();
                    }
                    // Vertices are stored relative to the emitter position trans.
                    pos.x -= trans.x;
                    pos.y -= trans.y;
                    pos.z -= trans.z;
                    // Width is applied to right and height to the motion direction, each
                    // multiplied by the emitter scale.
                    float width = size.x * scale.x;
                    float height = size.y * scale.y;
                    right.x *= width;
                    right.y *= width;
                    right.z *= width;
                    dir.x *= height;
                    dir.y *= height;
                    dir.z *= height;
                    SetVtxPos(vi, ref pos, ref right, ref dir);
                    SetVtxUV(uvs, vi, ref uv0, ref uv1);
                    SetVtxColor(colors, vi, ref c);
                    if (--left_num == 0)
                    {
                        break;
                    }
                }
            }
        }
    }
}
