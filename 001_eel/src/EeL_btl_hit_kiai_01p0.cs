/*
 * Drives a particle layer that spawns a tall quad every 8 frames while its plugin is enabled. Over
 * a 16-frame life each quad narrows and stretches vertically, and its color fades in and out
 * through a blue tint. Update calls UpdatePos, which emits into free slots of a single 16-slot
 * Block and then calls PtclUpdate to age, expire and rebuild each live quad; Update then assigns
 * the vertex array to the mesh. Instead of per-particle rotation, every quad starts from one pair
 * of axes computed once per PtclUpdate call from a fixed quaternion.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    class EeL_btl_hit_kiai_01p0 : rymFXParticle2Base
    {
        Block[] m_blocks = new Block[1];

        public EeL_btl_hit_kiai_01p0()
            : base(0)
        {
        }
		public override void Init()
        {
			m_max_ptcl_num = 2;

			// Quad corner layout passed to InitMesh, spanning (0,0) to (1,1).
			Vector2[] posbb = new Vector2[4]{
				new Vector2(0, 0),        new Vector2(1, 0),
				new Vector2(0, 1),        new Vector2(1, 1)
			};

            this.InitMesh(4*4, new Color(1, 1, 1, 1) * m_plug.real_color, posbb);

            for (int i = 0; i < 1; ++i)
            {
                m_blocks[i] = new Block(i << 6);
            }
        }
        public override void Update(Camera camera, float elapsed_frame)
        {
            UpdatePos(elapsed_frame, m_fx.GetCurFrame(), true);
            // Runs after UpdatePos so that the vertex positions written this frame reach the mesh.
            m_mesh.vertices = m_verts;
        }
        void UpdatePos(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float actual_frame = cur_frame - m_plug.start;
            bool is_fx_active = m_plug.IsEnable(cur_frame);

            // Emission requires the plugin to be enabled at cur_frame and CanEmit to allow it;
            // PtclUpdate still runs afterwards, so particles already out finish their life.
            if (is_fx_active && CanEmit())
            {
                // Countdown to the next spawn, refilled by 8 per spawn. From 3 with elapsed 20 it
                // reaches -17; lt 17 exceeds 16, so that spawn is skipped. It then spawns at -9
                // with lt 9 and at -1 with lt 1, ending at 7.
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
                            if (lt <= 16)
                            {
                                Ptcl p = null;
                                {
                                    // Looks for a slot whose frame is float.MaxValue from the
                                    // stored cursor, checking at most 16 slots and wrapping y to 0
                                    // for the single block.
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
                                // No free slot: the spawn is dropped, and the countdown still
                                // moves by 8 so that the loop ends.
                                if (p == null)
                                {
                                    m_emit_frame += 8;
                                    continue;
                                }

                                // The negative frame stores how overdue the spawn is; on its first
                                // pass PtclUpdate makes that the age.
                                p.frame = -lt;
                                p.init_pos = emit_pos;
                                p.pos.x = p.pos.y = p.pos.z = 0;
                                {
                                    // One shared offset within ±0.1 is added to base sizes 2 and
                                    // 6, so the height stays 4 more than the width and the quad is
                                    // roughly three times taller than wide.
                                    float z0 = m_rand.GetFloatSymmetry(0.1f);
                                    float x0 = 2.0f + z0;
                                    float y0 = 6.0f + z0;
                                    p.scale_x = x0;
                                    p.scale_y = y0;
                                }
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
            // With elapsed_frame zero or negative, ages stay put and nothing expires; the quads
            // are only redrawn.
            bool is_proc_pos = elapsed_frame > 0;
            Color plug_color = m_plug.real_color;
            Color color = new Color();
            m_update_color = true;
            // Alpha is taken from the plugin once per call; r, g and b come from the per-particle
            // curve below.
            color.a = plug_color.a;

            Vector3 nvx, nvy;
            {
                // Unity quaternion with x and w of about 0.7071, a quarter turn about the x axis;
                // Rot2VecBBY derives the shared axes nvx and nvy from it and world_pos.
                Quaternion qns = new Quaternion(0.7071069f, 0, 0, 0.7071068f);
                Rot2VecBBY(out nvx, out nvy, ref qns, ref world_pos);
            }
            Vector3 scale = new Vector3(1, 1, 1);

            Vector2[] uvs = m_uvs;
            Color[] colors = m_colors;

            foreach (Block _b in m_blocks)
            {
                if (_b == null) break;
                if (_b.use_count <= 0) continue;

                // surplus counts the live particles left to visit, so the loop exits right after
                // the last one.
                int surplus = _b.use_count;
                for (int i = 15; i >= 0; --i)
                {
                    Ptcl p = _b.ptcls[i];
                    if (p.frame == float.MaxValue) continue;

                    // Four vertices per slot from the block's first index; slot 2 uses 8 to 11.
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

                        // After 16 frames the quad is cleared, the slot is freed and both counters
                        // drop, keeping use_count in step with the slot states.
                        if (p.frame > 16.000000)
                        {
                            ClearVtx(top);
                            p.frame = float.MaxValue;
                            --_b.use_count;
                            --m_active_num;

                            if (--surplus == 0) break;

                            continue;
                        }

                        f = p.frame;
                        // 0.0625 is exactly 1/16, so lt goes from 0 at birth to 1 at expiry.
                        lt = f * 0.0625f;
                    }
                    else
                    {
                        f = p.frame;
                        lt = f * 0.0625f;
                    }
                    // Each particle starts from a fresh copy of the shared axes, because Rot2Vec
                    // below rewrites vx and vy in place.
                    vx = nvx;
                    vy = nvy;
                    {
                        float x, y;
                        float lt0 = lt;
                        // The squared lt keeps changes slow early and fast late: the width factor
                        // goes from 1 to 0.1 and the height factor from 0.5 to 2. At lt 0.5, lt0
                        // is 0.25, giving 0.775 and 0.875.
                        lt0 *= lt0;
                        x = 1f + -0.9f * lt0;
                        y = 0.5f + 1.5f * lt0;
                        scale.x = p.scale_x * x;
                        scale.y = p.scale_y * y;
                    }
                    {
                        float r0, g0, b0;
                        float lt1 = lt;
                        // The color peaks at lt 0.2 with about (0.127, 0.252, 0.503). By lt 0.5 it
                        // is roughly halved with r at 0, and g and b then fade to 0 at expiry; at
                        // lt 0.1 every channel is half its peak.
                        if (lt1 < 0.2f)
                        {
                            lt1 *= 5.0f;
                            r0 = 0.1272019f * lt1;
                            g0 = 0.252446f * lt1;
                            b0 = 0.50293505f * lt1;
                        }
                        else if (lt1 < 0.5f)
                        {
                            lt1 = (lt1 - 0.2f) * 3.333333f;
                            r0 = 0.1272019f + -0.1272019f * lt1;
                            g0 = 0.252446f + -0.12524402f * lt1;
                            b0 = 0.50293505f + -0.25048903f * lt1;
                        }
                        else
                        {
                            lt1 = (lt1 - 0.5f) * 2.0f;
                            r0 = 0.0f;
                            g0 = 0.1272019f + -0.1272019f * lt1;
                            b0 = 0.252446f + -0.252446f * lt1;
                        }
                        // The curve values scale the plugin's r, g and b, so the plugin color
                        // tints the whole fade.
                        color.r = plug_color.r * r0;
                        color.g = plug_color.g * g0;
                        color.b = plug_color.b * b0;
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

                    // vecBB
                    Rot2Vec(ref vx, ref vy, ref mat);
                    local_pos.x += world_pos.x;
                    local_pos.y += world_pos.y;
                    local_pos.z += world_pos.z;

                    // local -> register
                    local_pos.x -= world_pos.x;
                    local_pos.y -= world_pos.y;
                    local_pos.z -= world_pos.z;
                    float scale_x = scale.x * local_scale.x;
                    float scale_y = scale.y * local_scale.y;
                    {
                        // Moves the quad back along vy by 0.8 of its scaled height, using vy
                        // before it is scaled. At birth with z0 of 0 and unit transform scale,
                        // scale_y is 6 * 0.5 = 3, so the shift is 2.4 times vy.
                        float noise_y = -0.8f * scale_y;
                        local_pos.x += vy.x * noise_y;
                        local_pos.y += vy.y * noise_y;
                        local_pos.z += vy.z * noise_y;
                    }
                    vx.x *= scale_x;
                    vx.y *= scale_x;
                    vx.z *= scale_x;
                    vy.x *= scale_y;
                    vy.y *= scale_y;
                    vy.z *= scale_y;

                    // Writes the quad from the offset position and scaled axes, then its color;
                    // this layer writes no UVs.
                    SetVtxPos(top, ref local_pos, ref vx, ref vy);
                    SetVtxColor(colors, top, ref color);

                    if (--surplus == 0) break;
                }
            }
        }

        /// <summary>
        /// Per-slot state with no rotation or random bits, since every quad uses the shared axes.
        /// </summary>
        class Ptcl
        {
            /// <summary>
            /// float.MaxValue marks a free slot, and every new instance starts free.
            /// </summary>
            public float frame = float.MaxValue;

            public Vector3 pos;
            public Vector3 init_pos;

            public float scale_x;
            public float scale_y;
        }
        /// <summary>
        /// Group of 16 reusable particles with their live count and the first vertex index of their
        /// slots.
        /// </summary>
        class Block
        {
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
