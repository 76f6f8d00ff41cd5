/*
 * Emits one quad every 10 frames at the plug's position and shows each one for 15 frames at a
 * fixed size, animating only its colour: a quick rise to white, a slide toward a warm tint, then a
 * fade to black. UpdateEntry runs the m_emit_frame countdown and claims free slots in m_blocks,
 * then Calc ages and expires slots and writes their vertices and colours. Update assigns m_verts
 * to the mesh afterwards. Unlike the other defdown particles, nothing moves, so every quad sits at
 * the local origin, and the quad axes are computed once per Calc and shared by all particles. A
 * frame of float.MaxValue marks a free slot.
 */
using rhyme;
using UnityEngine;

namespace eel;

internal class EeL_btl_range_defdown_01p9 : rymFXParticle2Base
{
    /// <summary>
    /// pos stays at zero after emission and frame is the age, float.MaxValue when free and negative
    /// right after a late emission.
    /// </summary>
    private class Ptcl
    {
        public Vector3 pos;
        public Vector3 init_pos;
        public float frame = float.MaxValue;
    }

    /// <summary>
    /// Sixteen slots, each owning four vertices from idx_top + slot * 4.
    /// </summary>
    private class Block
    {
        public Ptcl[] ptcls = new Ptcl[16];

        /// <summary>
        /// Live slot count, used to skip an empty block and stop the slot walk early.
        /// </summary>
        public int use_count;

        public int idx_top;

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

    public EeL_btl_range_defdown_01p9() : base(9)
    {
    }

    /// <summary>
    /// Sets up 16 quads with corner UVs and the plug colour, and creates the single block at vertex
    /// 0.
    /// </summary>
    public override void Init()
    {
        m_max_ptcl_num = 1u;
        Vector2[] uvs = new Vector2[4]
        {
        new Vector2(0f, 0f),
        new Vector2(1f, 0f),
        new Vector2(0f, 1f),
        new Vector2(1f, 1f)
        };
        InitMesh(16, new Color(1f, 1f, 1f, 1f) * m_plug.real_color, uvs);
        for (int i = 0; i < 1; i++)
        {
            m_blocks[i] = new Block(i * 64);
        }
    }

    public override void Update(Camera camera, float elapsed_frame)
    {
        UpdateEntry(elapsed_frame, m_fx.GetCurFrame(), enable_skip: true);
        m_mesh.vertices = m_verts;
    }

    private void UpdateEntry(float elapsed_frame, float cur_frame, bool enable_skip)
    {
        bool enable = m_plug.IsEnable(cur_frame);
        // Emission needs the plug enabled and CanEmit, but Calc always runs so live quads finish
        // their 15 frames.
        if (enable && CanEmit())
        {
            m_emit_frame -= elapsed_frame;
            if (m_emit_frame <= 0f)
            {
                Vector3 position = m_plug.transform.position;
                // Each due particle adds 10 to the countdown, and one more than 15 frames overdue
                // is skipped; for example, -22 gives late 22 (skipped), then -12 gives late 12
                // (spawned), then -2 gives late 2 (spawned), ending at 8.
                while (m_emit_frame <= 0f)
                {
                    float late = 0f - m_emit_frame;
                    if (late <= 15f)
                    {
                        // Takes the first free slot among at most 16 from the stored search
                        // position, wrapping over the one block; with none free, nothing is
                        // emitted.
                        Ptcl ptcl = null;
                        int i = m_find_x;
                        int j = m_find_y;
                        int count = 16;
                        while (count > 0)
                        {
                            Block block = m_blocks[j];
                            while (i < 16)
                            {
                                if (block.ptcls[i].frame == float.MaxValue)
                                {
                                    ptcl = block.ptcls[i];
                                    block.use_count++;
                                    m_active_num++;
                                    m_find_x = i + 1;
                                    m_find_y = j;
                                    count = 0;
                                    break;
                                }
                                i++;
                                count--;
                            }
                            i = 0;
                            if (++j >= 1)
                            {
                                j = 0;
                            }
                        }
                        m_find_x = i;
                        m_find_y = j;
                        if (ptcl != null)
                        {
                            // The negative age makes Calc start this particle at its lateness on
                            // the next advance.
                            ptcl.frame = 0f - late;
                            ptcl.init_pos = position;
                            ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
                        }
                    }
                    m_emit_frame += 10f;
                }
            }
        }
        Calc(elapsed_frame);
    }

    private void Calc(float elapsed_frame)
    {
        bool scaled = GetTRS(out var t, out var r, out var s, out var mtx, out var vertex, out var right, out var up);
        // With no positive elapsed time, ages stay put and nothing expires, but vertices are still
        // written.
        bool advance = elapsed_frame > 0f;
        Color real_color = m_plug.real_color;
        Color color = default(Color);
        m_update_color = true;
        color.a = real_color.a;
        // Fixed 5 by 5 quad axes, scaled by s.x and s.y and rotated by mtx once, then used for
        // every particle this call.
        Vector3 axis_x = new Vector3(5f, 0f, 0f);
        Vector3 axis_y = new Vector3(0f, 5f, 0f);
        axis_x *= s.x;
        axis_y *= s.y;
        mtx.GetRotate(out axis_x, ref axis_x);
        mtx.GetRotate(out axis_y, ref axis_y);
        right = axis_x;
        up = axis_y;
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
            // remain ends the walk from slot 15 down once every live slot has been handled.
            int remain = block.use_count;
            for (int k = 15; k >= 0; k--)
            {
                Ptcl ptcl = block.ptcls[k];
                if (!(ptcl.frame == float.MaxValue))
                {
                    int idx = block.idx_top + (k << 2);
                    float rate;
                    float step;
                    float frame;
                    if (advance)
                    {
                        if (ptcl.frame >= 0f)
                        {
                            step = elapsed_frame;
                            ptcl.frame += step;
                        }
                        else
                        {
                            // A late particle's age becomes its lateness, so a frame of -3 becomes
                            // 3.
                            step = 0f - ptcl.frame;
                            ptcl.frame = step;
                        }
                        // The life is 15 frames; past that the quad's vertices are cleared and the
                        // slot is freed.
                        if (ptcl.frame > 15f)
                        {
                            ClearVtx(idx);
                            ptcl.frame = float.MaxValue;
                            block.use_count--;
                            m_active_num--;
                            if (--remain == 0)
                            {
                                break;
                            }
                            continue;
                        }
                        frame = ptcl.frame;
                        // rate is roughly age divided by 15, running from 0 to 1 over the life.
                        rate = frame * 0.066667f;
                    }
                    else
                    {
                        frame = ptcl.frame;
                        rate = frame * 0.066667f;
                    }
                    float red;
                    float green;
                    float blue;
                    float fade = rate;
                    // Three phases: from rate 0 to 0.2 all channels rise to white; until 0.5 blue
                    // alone drops to 0.753425 (0.8767 at rate 0.35); then all fade to black by
                    // expiry, every channel multiplied into real_color.
                    if (fade < 0.2f)
                    {
                        fade *= 5f;
                        red = fade;
                        green = fade;
                        blue = fade;
                    }
                    else if (fade < 0.5f)
                    {
                        fade = (fade - 0.2f) * 3.333333f;
                        red = 1f;
                        green = 1f;
                        blue = 1f + -0.246575f * fade;
                    }
                    else
                    {
                        fade = (fade - 0.5f) * 2f;
                        red = 1f - fade;
                        green = 1f - fade;
                        blue = 0.753425f + -0.753425f * fade;
                    }
                    color.r = real_color.r * red;
                    color.g = real_color.g * green;
                    color.b = real_color.b * blue;
                    // pos is always zero here, so scaling and rotating keep the quad at the local
                    // origin.
                    if (scaled)
                    {
                        vertex.x = ptcl.pos.x * s.x;
                        vertex.y = ptcl.pos.y * s.y;
                        vertex.z = ptcl.pos.z * s.z;
                    }
                    else
                    {
                        vertex = ptcl.pos;
                    }
                    mtx.GetRotate(out vertex, ref vertex);
                    vertex.x += t.x;
                    vertex.y += t.y;
                    vertex.z += t.z;
                    vertex.x -= t.x;
                    vertex.y -= t.y;
                    vertex.z -= t.z;
                    SetVtxPos(idx, ref vertex, ref right, ref up);
                    rymFXParticle2Base.SetVtxColor(colors, idx, ref color);
                    if (--remain == 0)
                    {
                        break;
                    }
                }
            }
        }
    }
}
