/*
 * Drives a particle layer that spawns a quad every 4 frames while its plugin is enabled. Each quad
 * gets a random base rotation and independent x and y sizes, lives 12 frames, turns through a
 * random angle, pulses in size between 0.8 and 1, and ramps its color up to the full plugin color,
 * then down through a dim blue to zero. Update calls UpdatePos, which fills free slots of a single
 * 16-slot Block and then runs PtclUpdate to age, expire and redraw each live particle, after which
 * Update assigns vertices and UVs to the mesh. Each Ptcl's frame is float.MaxValue when free,
 * negative right after emission and its age otherwise.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    class EeL_btl_hit_heal_01p7 : rymFXParticle2Base
    {
        Block[] m_blocks = new Block[1];

        public EeL_btl_hit_heal_01p7()
            : base(7)
        {
        }
        public override void Init()
        {
            m_max_ptcl_num = 3;

            Vector2[] posbb = new Vector2[4]{
				new Vector2(0, 0),        new Vector2(0, 0),
				new Vector2(0, 0),        new Vector2(0, 0)
			};

            // The opaque white times the plugin color is only the starting color, because
            // PtclUpdate rewrites every live particle's color each call.
            this.InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, posbb);

            for (int i = 0; i < 1; ++i)
            {
                m_blocks[i] = new Block(i << 6);
            }
        }
        public override void Update(Camera camera, float elapsed_frame)
        {
            UpdatePos(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        void UpdatePos(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float actual_frame = cur_frame - m_plug.start;
            bool is_fx_active = m_plug.IsEnable(cur_frame);

            // Emission requires the plugin to be enabled at cur_frame and CanEmit to allow it;
            // PtclUpdate still runs afterwards, so particles already out keep aging.
            if (is_fx_active && CanEmit())
            {
                // The countdown gains 4 per spawn. From 1 with elapsed 10 it drops to -9, then
                // spawns with lt 9, 5 and 1 before stopping at 3.
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0.0f)
                {
                    Vector3 emit_pos = m_plug.transform.position;
                    while (m_emit_frame <= 0)
                    {
                        float time = actual_frame;
                        float instance_count = time / m_plug.frame_num;

                        float lt = -m_emit_frame;
                        // particle initilize
                        {
                            // Spawns more than 12 frames overdue would already be past their life,
                            // so they are skipped while the countdown still advances.
                            if (lt <= 12)
                            {
                                Ptcl p = null;
                                {
                                    // Looks for a slot whose frame is float.MaxValue, starting at
                                    // m_find_x and m_find_y and examining at most 16 slots; y
                                    // wraps to 0 since there is a single block.
                                    int x = m_find_x;
                                    int y = m_find_y;
                                    for (int n = 16; n > 0; --n)
                                    {
                                        Block b = m_blocks[y];
                                        while (x < 16)
                                        {
                                            if (b.ptcls[x].frame == float.MaxValue)
                                            {
                                                p = b.ptcls[x];
                                                ++b.use_count;
                                                ++m_active_num;
                                                m_find_x = x + 1;
                                                m_find_y = y;
                                                n = 0;
                                                break;
                                            }
                                            ++x;
                                            --n;
                                        }
                                        x = 0;
                                        if (++y >= 1)
                                        {
                                            y = 0;
                                        }
                                    }
                                    m_find_x = x;
                                    m_find_y = y;
                                }
                                // No free slot: this spawn is dropped, and the countdown still
                                // moves by 4 so that the loop ends.
                                if (p == null)
                                {
                                    m_emit_frame += 4;
                                    continue;
                                }

                                // The negative frame stores how overdue the spawn is; PtclUpdate
                                // turns it into the starting age on its first pass.
                                p.frame = -lt;
                                p.init_pos = emit_pos;
                                p.pos.x = p.pos.y = p.pos.z = 0;
                                {
                                    // Random base angle within ±2π; it stays fixed for the
                                    // particle's life and is combined with the per-frame spin in
                                    // PtclUpdate.
                                    float dir = m_rand.GetFloatSymmetry(6.283185f);
                                    rymUtil.QuaternionZXY(out p.rot, dir, 0, 0);
                                }
                                {
                                    // Two separate draws give x and y sizes, each within 1 ± 0.2,
                                    // so quads can be non-square.
                                    float x0 = 1.0f + m_rand.GetFloatSymmetry(0.2f);
                                    float y0 = 1.0f + m_rand.GetFloatSymmetry(0.2f);
                                    p.scale_x = x0;
                                    p.scale_y = y0;
                                }
                                p.unique = m_rand.GetUIntMax();
                                {
                                    // The spin runs linearly from w0, which is 0, at birth to w1,
                                    // a random angle within ±π, at the end of life.
                                    p.w0 = 0;
                                    p.w1 = m_rand.GetFloatSymmetry(3.141593f);
                                }
                            }
                        }
                        m_emit_frame += 4;
                    }
                }
            }

            PtclUpdate(elapsed_frame);
        }
        void PtclUpdate(float elapsed_frame)
        {
            bool is_world_mode;
            Vector3 local_pos, local_scale;
            Quaternion rot;
            rymMatrix3x3 mat;
            Vector3 world_pos, vx, vy;

            is_world_mode = GetTRS(out world_pos, out rot, out local_scale, out mat, out local_pos, out vx, out vy);
            bool is_proc_pos = elapsed_frame > 0;
            Vector2 invalid_uv = new Vector2(0, 0);
            Vector2 valid_uv = new Vector2(1, 1);
            Vector2 uv0;
            Vector2 uv1;
            Color plug_color = m_plug.real_color;
            // Alpha comes from the plugin once per call, while r, g and b are recomputed for each
            // particle below.
            Color color = new Color();
            m_update_color = true;
            color.a = plug_color.a;

            Quaternion qdir;
            Vector3 scale = new Vector3(1, 1, 1);

            Vector2[] uvs = m_uvs;
            Color[] colors = m_colors;

            foreach (Block _b in m_blocks)
            {
                if (_b == null) break;
                if (_b.use_count <= 0) continue;

                // surplus counts the live particles not yet visited, letting the loop exit once
                // the last one is done.
                int surplus = _b.use_count;
                for (int i = 15; i >= 0; --i)
                {
                    Ptcl p = _b.ptcls[i];
                    if (p.frame == float.MaxValue) continue;

                    // Four vertices per slot, offset from the block's first vertex index; slot 15
                    // starts at 60.
                    int top = _b.idx_top + (i << 2);
                    float lt, r, f;
                    // Ages advance only when time moves forward; with elapsed_frame of zero or
                    // less, particles are redrawn unchanged and none expire.
                    if (is_proc_pos)
                    {
                        if (p.frame >= 0)
                        {
                            r = elapsed_frame;
                            p.frame += r;
                        }
                        else
                        {
                            // First pass after emission: the overdue amount becomes the age
                            // instead of elapsed_frame being added.
                            r = -p.frame;
                            p.frame = r;
                        }

                        // After 12 frames the quad is cleared, the slot is freed and both counters
                        // drop; breaking when surplus reaches zero skips the rest of the block.
                        if (p.frame > 12.0f)
                        {
                            ClearVtx(top);
                            p.frame = float.MaxValue;
                            --_b.use_count;
                            --m_active_num;

                            if (--surplus == 0) break;

                            continue;
                        }

                        f = p.frame;
                        // 0.083333 is about 1/12, mapping ages 0 to 12 onto lt 0 to 1.
                        lt = f * 0.083333f;
                    }
                    else
                    {
                        f = p.frame;
                        lt = f * 0.083333f;
                    }
                    {
                        float angle;
                        float lt0 = lt;
                        // Linear spin: at lt 0.5 a particle with w1 of 2 is turned by 1, and that
                        // turn is combined with its base rotation p.rot through QuaternionMul.
                        angle = p.w0 + (p.w1 - p.w0) * lt0;
                        rymUtil.QuaternionZXY(out qdir, angle, 0, 0);
                        rymUtil.QuaternionMul(ref qdir, ref p.rot);
                    }
                    {
                        float rt, ft;
                        float lt1 = lt;
                        // Size rises from 0.8 to 1 over the first half of life and falls back to
                        // 0.8 over the second; at lt 0.25, rt is 0.9.
                        if (lt1 < 0.5f)
                        {
                            lt1 *= 2.0f;
                            rt = 0.8f + 0.2f * lt1;
                            ft = 0.8f + 0.2f * lt1;
                        }
                        else
                        {
                            lt1 = (lt1 - 0.5f) * 2.0f;
                            rt = 1.0f + -0.2f * lt1;
                            ft = 1.0f + -0.2f * lt1;
                        }
                        scale.x = p.scale_x * rt;
                        scale.y = p.scale_y * ft;
                    }
                    {
                        float r0, g0, b0;
                        float lt1 = lt;
                        // Three-segment curve: all channels rise from 0 to 1 by lt 0.2. By lt 0.5,
                        // r and g fall to 0 while b falls only to 0.252446, and b then fades to 0.
                        // At lt 0.35, lt1 is 0.5, giving r and g of 0.5 and b of about 0.626.
                        if (lt1 < 0.2f)
                        {
                            lt1 *= 5.0f;
                            r0 = lt1;
                            g0 = lt1;
                            b0 = lt1;
                        }
                        else if (lt1 < 0.5f)
                        {
                            lt1 = (lt1 - 0.2f) * 3.333333f;
                            r0 = 1f + -1f * lt1;
                            g0 = 1f + -1f * lt1;
                            b0 = 1f + -0.747554f * lt1;
                        }
                        else
                        {
                            lt1 = (lt1 - 0.5f) * 2.0f;
                            r0 = 0.0f;
                            g0 = 0.0f;
                            b0 = 0.252446f + -0.252446f * lt1;
                        }
                        // The curve values scale the plugin's own r, g and b, so the plugin color
                        // tints the whole ramp.
                        color.r = plug_color.r * r0;
                        color.g = plug_color.g * g0;
                        color.b = plug_color.b * b0;
                    }
                    // Bits 16 and 17 of the random unique value each swap uv0 and uv1 on one axis,
                    // picking one of four UV orientations for the particle.
                    if ((p.unique & 0x10000) == 0)
                    {
                        uv0.x = valid_uv.x;
                        uv1.x = invalid_uv.x;
                    }
                    else
                    {
                        uv0.x = invalid_uv.x;
                        uv1.x = valid_uv.x;
                    }
                    if ((p.unique & 0x20000) == 0)
                    {
                        uv0.y = valid_uv.y;
                        uv1.y = invalid_uv.y;
                    }
                    else
                    {
                        uv0.y = invalid_uv.y;
                        uv1.y = valid_uv.y;
                    }
                    // world -> local
                    if (is_world_mode)
                    {
                        // In world mode the particle offset is scaled by the transform's local
                        // scale before mat rotates it.
                        local_pos.x = p.pos.x * local_scale.x;
                        local_pos.y = p.pos.y * local_scale.y;
                        local_pos.z = p.pos.z * local_scale.z;
                    }
                    else
                    {
                        local_pos = p.pos;
                    }
                    // 回す
                    mat.GetRotate(out local_pos, ref local_pos);
                    local_pos.x += world_pos.x;
                    local_pos.y += world_pos.y;
                    local_pos.z += world_pos.z;

                    // local -> register
                    Rot2VecBB(out vx, out vy, ref qdir);
                    local_pos.x -= world_pos.x;
                    local_pos.y -= world_pos.y;
                    local_pos.z -= world_pos.z;
                    // The spun axes from Rot2VecBB are stretched by the pulsing size and the
                    // transform's local scale.
                    float scale_x = scale.x * local_scale.x;
                    float scale_y = scale.y * local_scale.y;
                    vx.x *= scale_x;
                    vx.y *= scale_x;
                    vx.z *= scale_x;
                    vy.x *= scale_y;
                    vy.y *= scale_y;
                    vy.z *= scale_y;

                    SetVtxPos(top, ref local_pos, ref vx, ref vy);
                    SetVtxUV(uvs, top, ref uv0, ref uv1);
                    // Color is written unconditionally, since the curve changes it on every call.
                    SetVtxColor(colors, top, ref color);

                    if (--surplus == 0) break;
                }
            }
        }

        /// <summary>
        /// Per-slot particle state, allocated once by Block and reused; w0 and w1 are the start and
        /// end of the spin angle.
        /// </summary>
        class Ptcl
        {
            /// <summary>
            /// float.MaxValue means the slot is free, and new instances start that way.
            /// </summary>
            public float frame = float.MaxValue;

            public Vector3 pos;
            public Vector3 init_pos;

            public Quaternion rot;

            public float scale_x;
            public float scale_y;

            public uint unique;

            public float w0;
            public float w1;
        }
        /// <summary>
        /// Group of 16 reusable particles with their live count and the first vertex index of their
        /// slots.
        /// </summary>
        class Block
        {
            public int use_count;
            /// <summary>
            /// First vertex index of slot 0; slot i uses the four vertices from idx_top + 4 * i.
            /// </summary>
            public int idx_top;

            public Ptcl[] ptcls = new Ptcl[16];

            public Block(int idx)
            {
                idx_top = idx;
                for (int i = 0; i < 16; ++i)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }
    }
}
