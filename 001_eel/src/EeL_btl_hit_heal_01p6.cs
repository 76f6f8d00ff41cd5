/*
 * Drives a particle layer that spawns one randomly rotated, uniformly sized quad every 8 frames
 * while its plugin is enabled. Each quad grows and then shrinks over a 15-frame life. Update calls
 * UpdatePos, which emits into free slots of a single 16-slot Block and then calls PtclUpdate.
 * PtclUpdate ages every live particle, frees expired ones and writes their vertices, UVs and, on
 * request, colors, after which Update assigns the arrays to the mesh. A Ptcl's frame field holds
 * its state: float.MaxValue for a free slot, a negative value right after emission, and otherwise
 * its age in frames.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    class EeL_btl_hit_heal_01p6 : rymFXParticle2Base
    {
        /// <summary>
        /// One block of 16 particle slots; the slot search in UpdatePos wraps y back to 0 after
        /// block 0, and PtclUpdate iterates over this array.
        /// </summary>
        Block[] m_blocks = new Block[1];

        public EeL_btl_hit_heal_01p6()
            : base(6)
        {
        }
        public override void Init()
        {
            m_max_ptcl_num = 1;

            Vector2[] posbb = new Vector2[4]{
				new Vector2(0, 0),        new Vector2(0, 0),
				new Vector2(0, 0),        new Vector2(0, 0)
			};

            // Multiplying opaque white by the plugin color leaves the plugin color itself as the
            // starting vertex color.
            this.InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, posbb);

            for (int i = 0; i < 1; ++i)
            {
                // Each block's first vertex index is i * 64, that is 16 slots times 4 vertices;
                // with one block the offset is 0.
                m_blocks[i] = new Block(i << 6);
            }
        }
        public override void Update(Camera camera, float elapsed_frame)
        {
            // UpdatePos has to run before the assignments so that the mesh receives this frame's
            // positions and UVs.
            UpdatePos(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        void UpdatePos(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float actual_frame = cur_frame - m_plug.start;
            bool is_fx_active = m_plug.IsEnable(cur_frame);

            // Emission only happens while the plugin is enabled at the current frame and CanEmit
            // allows it; PtclUpdate runs either way, so existing particles still age out.
            if (is_fx_active && CanEmit())
            {
                // m_emit_frame counts down to the next spawn, and each spawn adds the 8-frame
                // interval back, so one long step can emit several particles. Example: from 2 with
                // elapsed 13 it falls to -11, spawns with lt 11, rises to -3, spawns with lt 3,
                // then stops at 5.
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0.0f)
                {
                    Vector3 emit_pos = m_plug.transform.position;
                    while (m_emit_frame <= 0)
                    {
                        float time = actual_frame;
                        float instance_count = time / m_plug.frame_num;

                        // lt is how many frames ago this spawn was due; a spawn more than 15
                        // frames overdue would already be past its life, so it is skipped, but the
                        // interval is still added.
                        float lt = -m_emit_frame;
                        // particle initilize
                        {
                            if (lt <= 15)
                            {
                                Ptcl p = null;
                                {
                                    // Scans from the stored cursor for a slot whose frame is
                                    // float.MaxValue, examining at most 16 slots; y wraps to 0
                                    // because there is only one block.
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
                                // With every slot busy this emission is dropped; the interval is
                                // still added so the countdown advances and the while loop can
                                // end.
                                if (p == null)
                                {
                                    m_emit_frame += 8;
                                    continue;
                                }

                                // A negative frame tells PtclUpdate to set the age to lt on its
                                // first pass instead of adding elapsed_frame, so a particle
                                // spawned 11 frames late starts at age 11.
                                p.frame = -lt;
                                p.init_pos = emit_pos;
                                p.pos.x = p.pos.y = p.pos.z = 0;
                                {
                                    // Random angle symmetric around zero within 2π, passed as the
                                    // first angle of QuaternionZXY with the other two at zero.
                                    float dir = m_rand.GetFloatSymmetry(6.283185f);
                                    rymUtil.QuaternionZXY(out p.rot, dir, 0, 0);
                                }
                                {
                                    // One shared offset keeps scale_x equal to scale_y, so each
                                    // particle is uniformly sized within 1 ± 0.25.
                                    float z0 = m_rand.GetFloatSymmetry(0.25f);
                                    float x0 = 1.0f + z0;
                                    float y0 = 1.0f + z0;
                                    p.scale_x = x0;
                                    p.scale_y = y0;
                                }
                                // Random bits; PtclUpdate reads bits 16 and 17 to choose the UV
                                // orientation.
                                p.unique = m_rand.GetUIntMax();
                            }
                        }
                        m_emit_frame += 8;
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
            // When elapsed_frame is zero or negative, ages stay unchanged and nothing expires; the
            // quads are only rebuilt from their current ages.
            bool is_proc_pos = elapsed_frame > 0;
            Vector2 invalid_uv = new Vector2(0, 0);
            Vector2 valid_uv = new Vector2(1, 1);
            Vector2 uv0;
            Vector2 uv1;
            Color plug_color = m_plug.real_color;
            Color color = new Color(plug_color.r, plug_color.g, plug_color.b, plug_color.a);
            // Vertex colors are written only when the plugin or this layer requests it; otherwise
            // this method leaves the color array alone.
            bool enable_color_update = m_plug.update_color || m_update_color;

            Quaternion qrot;
            Vector3 scale = new Vector3(1, 1, 1);

            Vector2[] uvs = m_uvs;
            Color[] colors = m_colors;

            foreach (Block _b in m_blocks)
            {
                if (_b == null) break;
                if (_b.use_count <= 0) continue;

                // surplus counts the live particles still to visit, so the slot loop stops right
                // after the last one instead of scanning all 16 slots.
                int surplus = _b.use_count;
                for (int i = 15; i >= 0; --i)
                {
                    Ptcl p = _b.ptcls[i];
                    if (p.frame == float.MaxValue) continue;

                    // Each slot owns four consecutive vertices from the block's first index; slot
                    // 3 of block 0 uses 12 to 15.
                    int top = _b.idx_top + (i << 2);
                    float lt, r, f;
                    if (is_proc_pos)
                    {
                        if (p.frame >= 0)
                        {
                            r = elapsed_frame;
                            p.frame += r;
                        }
                        else
                        {
                            r = -p.frame;
                            p.frame = r;
                        }

                        // Past the 15-frame life the quad is cleared and the slot marked free, and
                        // both live counters drop so that use_count and m_active_num match the
                        // slot states.
                        if (p.frame > 15.0f)
                        {
                            ClearVtx(top);
                            p.frame = float.MaxValue;
                            --_b.use_count;
                            --m_active_num;

                            if (--surplus == 0) break;

                            continue;
                        }

                        f = p.frame;
                        // 0.066667 is about 1/15, so lt runs from 0 at birth to 1 at expiry.
                        lt = f * 0.066667f;
                    }
                    else
                    {
                        f = p.frame;
                        lt = f * 0.066667f;
                    }
                    qrot = p.rot;
                    {
                        float rt;
                        float lt1 = lt;
                        // Triangle ramp: the size grows from 0 to full at mid-life and shrinks
                        // back to 0; at age 3.75, lt is 0.25 and rt is 0.5.
                        if (lt1 < 0.5f)
                        {
                            lt1 *= 2.0f;
                            rt = lt1;
                        }
                        else
                        {
                            lt1 = (lt1 - 0.5f) * 2.0f;
                            rt = 1.0f + -1.0f * lt1;
                        }
                        scale.x = p.scale_x * rt;
                        scale.y = p.scale_y * rt;
                    }
                    // Bit 16 of unique swaps which of uv0 and uv1 gets the 1 on x, and bit 17 does
                    // the same on y, giving four UV orientations.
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
                        // scale; otherwise it is used unscaled.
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
                    Rot2VecBB(out vx, out vy, ref qrot);
                    local_pos.x -= world_pos.x;
                    local_pos.y -= world_pos.y;
                    local_pos.z -= world_pos.z;
                    // The quad axes that Rot2VecBB derived from the particle's rotation are
                    // stretched by its life-driven size times the transform scale.
                    float scale_x = scale.x * local_scale.x;
                    float scale_y = scale.y * local_scale.y;
                    vx.x *= scale_x;
                    vx.y *= scale_x;
                    vx.z *= scale_x;
                    vy.x *= scale_y;
                    vy.y *= scale_y;
                    vy.z *= scale_y;

                    // Writes this slot's four vertices from local_pos and the scaled axes vx and
                    // vy.
                    SetVtxPos(top, ref local_pos, ref vx, ref vy);
                    SetVtxUV(uvs, top, ref uv0, ref uv1);
                    if (enable_color_update)
                    {
                        SetVtxColor(colors, top, ref color);
                    }

                    if (--surplus == 0) break;
                }
            }
        }

        /// <summary>
        /// Per-slot particle state, allocated once by Block and reused across spawns.
        /// </summary>
        class Ptcl
        {
            /// <summary>
            /// float.MaxValue marks a free slot, so every new instance starts free.
            /// </summary>
            public float frame = float.MaxValue;

            public Vector3 pos;
            public Vector3 init_pos;

            public Quaternion rot;

            public float scale_x;
            public float scale_y;

            public uint unique;
        }
        /// <summary>
        /// Fixed group of 16 particles together with their live count and the first vertex index of
        /// their slots.
        /// </summary>
        class Block
        {
            /// <summary>
            /// Number of slots whose frame is not float.MaxValue; raised on spawn and lowered on
            /// expiry.
            /// </summary>
            public int use_count;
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
