/*
 * Emits one quad particle from the plug's position every 60 frames and animates each one for 60
 * frames. Each quad drifts along a fixed direction while slowing to a stop, grows to 6.5 by 4.5
 * over the first half of its life, and has its colour rise to a warm tint and then fade to black.
 * Update drives the whole flow. UpdateEntry advances the shared m_emit_frame countdown and claims
 * free slots in m_blocks, then Calc ages, moves and writes every live slot into the base class's
 * vertex and colour arrays. Update finally assigns m_verts to the mesh. A slot is free when its
 * frame is float.MaxValue, and Block.use_count and m_active_num count the slots that are not free.
 */
using rhyme;
using UnityEngine;

namespace eel;

internal class EeL_btl_range_defdown_01p6 : rymFXParticle2Base
{
    /// <summary>
    /// One particle slot: pos is its local position, later scaled by s and rotated by mtx in Calc;
    /// speed is its fixed drift direction; frame is its age in frames, where float.MaxValue means
    /// the slot is free and a negative value means it was just emitted that many frames late.
    /// </summary>
    private class Ptcl
    {
        public Vector3 pos;
        public Vector3 init_pos;
        public Vector3 speed;

        public float frame = float.MaxValue;
    }

    /// <summary>
    /// Holds 16 slots; each slot owns four consecutive vertices starting at idx_top + slot * 4, so
    /// one block spans 64 vertices.
    /// </summary>
    private class Block
    {
        /// <summary>
        /// Number of slots in this block whose frame is not float.MaxValue; Calc skips blocks where
        /// this is zero and stops scanning once it has visited this many live slots.
        /// </summary>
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
    /// With a single block, the emission search's block index always wraps back to 0.
    /// </summary>
    private Block[] m_blocks = new Block[1];

    public EeL_btl_range_defdown_01p6()
        : base(6)
    {
    }

    /// <summary>
    /// Calls InitMesh with 16 slots, the four corner UVs of a quad and the plug colour, then
    /// creates each block with a vertex offset of 64 per block, which is only offset 0 here.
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

    /// <summary>
    /// Emission and simulation run first, so m_verts already holds this frame's quads when it is
    /// assigned to the mesh.
    /// </summary>
    public override void Update(Camera camera, float elapsed_frame)
    {
        UpdateEntry(elapsed_frame, m_fx.GetCurFrame(), enable_skip: true);
        m_mesh.vertices = m_verts;
    }

    /// <summary>
    /// The emission countdown only runs while the plug is enabled at cur_frame and CanEmit allows
    /// it, but Calc always runs, so live particles keep animating and expiring after emission
    /// stops.
    /// </summary>
    private void UpdateEntry(float elapsed_frame, float cur_frame, bool enable_skip)
    {
        bool enable = m_plug.IsEnable(cur_frame);
        if (enable && CanEmit())
        {
            // Each time the countdown reaches zero or below, one particle is due and 60 is added,
            // giving one particle per 60 frames; for example, 5 minus an elapsed 70 gives -65,
            // late 65 is over 60 so it is dropped, +60 gives -5, late 5 spawns one, and +60 leaves
            // 55.
            m_emit_frame -= elapsed_frame;
            if (m_emit_frame <= 0f)
            {
                Vector3 position = m_plug.transform.position;
                while (m_emit_frame <= 0f)
                {
                    float late = 0f - m_emit_frame;
                    if (late <= 60f)
                    {
                        // Scans at most 16 slots starting at m_find_x in block m_find_y, wrapping
                        // to the first block, and takes the first slot whose frame is
                        // float.MaxValue; if all 16 are live, ptcl stays null and this emission is
                        // skipped while the countdown still advances.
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
                            // A negative frame marks the particle as new: on its first advance
                            // Calc sets its age to late and moves it by late frames instead of
                            // elapsed_frame.
                            ptcl.frame = 0f - late;
                            ptcl.init_pos = position;
                            ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
                            // The drift direction is a unit vector equal to the negation of
                            // base_up in Calc, so the quad slides against its own up axis.
                            ptcl.speed.x = 0.40558f;
                            ptcl.speed.y = -0.819152f;
                            ptcl.speed.z = -0.40558f;
                        }
                    }
                    m_emit_frame += 60f;
                }
            }
        }
        Calc(elapsed_frame);
    }

    private void Calc(float elapsed_frame)
    {
        // GetTRS supplies translation t, scale s and matrix mtx, and its result decides whether
        // positions are multiplied by s; vertex, right and up are reused as scratch for every
        // particle.
        bool scaled = GetTRS(out var t, out var r, out var s, out var mtx, out var vertex, out var right, out var up);
        // With no elapsed time, ages and positions are kept and nothing expires, but the quads are
        // still rebuilt from the current state.
        bool flag = elapsed_frame > 0f;
        Color real_color = m_plug.real_color;
        Color col = default(Color);
        m_update_color = true;
        col.a = real_color.a;
        // base_right and base_up are perpendicular unit axes of the quad, which each particle
        // scales by half its width and height.
        Vector3 base_right = new Vector3(-0.707106f, 0f, -0.707107f);
        Vector3 base_up = new Vector3(-0.40558f, 0.819152f, 0.405579f);
        Vector3 size = new Vector3(1f, 1f, 1f);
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
            int remain = block.use_count;
            // Slots are walked from 15 down, and remain counts the live slots not yet visited so
            // the loop stops at the last one.
            for (int k = 15; k >= 0; k--)
            {
                Ptcl ptcl = block.ptcls[k];
                if (!(ptcl.frame == float.MaxValue))
                {
                    // Four vertices per slot, so slot 3 starts at vertex idx_top + 12.
                    int idx = block.idx_top + (k << 2);
                    float rate;
                    float step;
                    float frame;
                    if (flag)
                    {
                        if (ptcl.frame >= 0f)
                        {
                            step = elapsed_frame;
                            ptcl.frame += step;
                        }
                        else
                        {
                            step = 0f - ptcl.frame;
                            ptcl.frame = step;
                        }
                        // Past 60 frames the quad's vertices go through ClearVtx and the slot is
                        // marked free, keeping use_count and m_active_num matched to the live
                        // slots.
                        if (ptcl.frame > 60f)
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
                        // rate is the age divided by the 60-frame life, about 0 at birth and 1 at
                        // expiry.
                        rate = frame * 0.016667f;
                        float speed_rate;
                        float move = rate;
                        // Ease-out: with m = 2 * rate, m * (2 - m) rises from 0 to 1 over the
                        // first half, so speed_rate falls from 0.22 to 0 and then stays 0; at rate
                        // 0.25, m = 0.5 gives 0.75 and a speed_rate of 0.055.
                        if (move < 0.5f)
                        {
                            move *= 2f;
                            move = (0f - move) * (move - 2f);
                            speed_rate = 0.22f + -0.22f * move;
                        }
                        else
                        {
                            speed_rate = 0f;
                        }
                        // The distance moved is speed_rate times the frames advanced, so a late
                        // particle's first move covers its lateness.
                        step = speed_rate * step;
                        ptcl.pos.x += ptcl.speed.x * step;
                        ptcl.pos.y += ptcl.speed.y * step;
                        ptcl.pos.z += ptcl.speed.z * step;
                    }
                    else
                    {
                        frame = ptcl.frame;
                        rate = frame * 0.016667f;
                    }
                    right = base_right;
                    up = base_up;
                    float width;
                    float height;
                    float grow = rate;
                    // Same ease-out as the speed: at rate 0.25 the factor 0.75 gives 4.875 by
                    // 3.375, and from half life on the quad stays 6.5 by 4.5; size keeps half of
                    // each.
                    if (grow < 0.5f)
                    {
                        grow *= 2f;
                        grow = (0f - grow) * (grow - 2f);
                        width = 6.5f * grow;
                        height = 4.5f * grow;
                    }
                    else
                    {
                        width = 6.5f;
                        height = 4.5f;
                    }
                    size.x = 0.5f * width;
                    size.y = 0.5f * height;
                    float red;
                    float green;
                    float blue;
                    float fade = rate;
                    // Brightness ramps linearly to the tint (1, 0.753425, 0.377691) at half life
                    // and back to 0 at expiry; at rate 0.75, fade 0.5 gives (0.5, 0.3767, 0.1888),
                    // which is multiplied per channel into real_color while alpha stays
                    // real_color.a.
                    if (fade < 0.5f)
                    {
                        fade *= 2f;
                        red = fade;
                        green = 0.753425f * fade;
                        blue = 0.377691f * fade;
                    }
                    else
                    {
                        fade = (fade - 0.5f) * 2f;
                        red = 1f - fade;
                        green = 0.753425f + -0.753425f * fade;
                        blue = 0.377691f + -0.377691f * fade;
                    }
                    col.r = real_color.r * red;
                    col.g = real_color.g * green;
                    col.b = real_color.b * blue;
                    // When GetTRS reports scaling, the local position is multiplied per axis by s
                    // before mtx rotates it.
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
                    // The quad axes go through Rot2Vec with the same matrix, then right is scaled
                    // by half width times s.x and up by half height times s.y.
                    Rot2Vec(ref right, ref up, ref mtx);
                    vertex.x += t.x;
                    vertex.y += t.y;
                    vertex.z += t.z;
                    vertex.x -= t.x;
                    vertex.y -= t.y;
                    vertex.z -= t.z;
                    float scale_x = size.x * s.x;
                    float scale_y = size.y * s.y;
                    right.x *= scale_x;
                    right.y *= scale_x;
                    right.z *= scale_x;
                    up.x *= scale_y;
                    up.y *= scale_y;
                    up.z *= scale_y;
                    SetVtxPos(idx, ref vertex, ref right, ref up);
                    rymFXParticle2Base.SetVtxColor(colors, idx, ref col);
                    if (--remain == 0)
                    {
                        break;
                    }
                }
            }
        }
    }
}
