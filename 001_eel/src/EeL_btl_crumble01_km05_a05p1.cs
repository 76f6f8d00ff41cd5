/*
 * Drives a pooled billboard particle effect. Each Update runs Emitter, which spawns particles on a
 * fixed two-frame cadence while the plug is enabled, then calls Move, which ages, moves, fades and
 * writes every live particle into the shared mesh arrays; Update then pushes vertices and UVs to
 * m_mesh. Particles live in two Block objects of sixteen Ptcl slots each. A slot is free when its
 * frame is float.MaxValue, and each block's use_count together with m_active_num counts occupied
 * slots. The m_find_x/m_find_y cursor is kept between calls so each slot search starts from the
 * stored position, and Init must run before Update because it creates the blocks and the mesh.
 */
using System;
using UnityEngine;

using rhyme;

namespace eel
{
    class EeL_btl_crumble01_km05_a05p1 : rymFXParticle2Base
    {
        /// <summary>
        /// Per-particle state: pos is the local offset that Move integrates, speed is a direction
        /// scaled by an eased factor each frame, scale_x/scale_y are the birth scale, and bits of
        /// unique pick the UV flip.
        /// </summary>
        class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            public float life;
            public Vector3 speed;
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            public uint unique;
            /// <summary>
            /// float.MaxValue is the free-slot marker that both the slot search and Move test
            /// against; a negative value means freshly emitted and not yet aged.
            /// </summary>
            public float frame = float.MaxValue;
        };
        /// <summary>
        /// A fixed group of sixteen particle slots whose quads occupy a contiguous vertex range
        /// starting at idx_top, four vertices per particle.
        /// </summary>
        class Block
        {
            /// <summary>
            /// Number of occupied slots in this block; Move skips the block when it is zero and
            /// stops scanning once it has visited this many live particles.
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
        /// Two blocks give 32 slots, matching the 32 passed to InitMesh and the loop_counter bound
        /// in Emitter.
        /// </summary>
        Block[] m_blocks = new Block[2];


        public EeL_btl_crumble01_km05_a05p1()
            :   base(1)
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 30;

            Vector2[] uvs =
            {
                new Vector2(),
                new Vector2(),
                new Vector2(),
                new Vector2()
            };

            // The tint multiplies the plug's real_color, and Move recomputes the same tint per
            // frame, so both stay consistent.
            InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color, uvs);

            for (int i = 0; i < 2; i++)
            {
                // Block i starts at vertex i*64, which is 16 particles times 4 vertices, so block
                // 1 begins at vertex 64.
                m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            Emitter(elapsed_frame, m_fx.GetCurFrame(), true);

            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        private void Emitter(float elapsed_frame, float cur_frame, bool unused_skip)
        {
            bool enable = m_plug.IsEnable(cur_frame);

            if (enable && CanEmit())
            {
                // m_emit_frame is a countdown carried between calls; the elapsed time is
                // subtracted first so that large steps trigger several emission rounds below.
                m_emit_frame -= elapsed_frame;

                if (m_emit_frame <= 0)
                {
                    Vector3 bpos = m_plug.transform.position;

                    int emit_num;

                    // Each round emits two particles and adds 2 frames to the countdown. Example:
                    // m_emit_frame 0.5 and elapsed 3 give -2.5; round one (ce 2.5) emits and
                    // leaves -0.5, round two (ce 0.5) emits and leaves 1.5, so four particles
                    // spawn.
                    while (m_emit_frame <= 0)
                    {
                        emit_num = 2;

                        // ce is how many frames ago this round should have fired, so late
                        // particles can be aged to match.
                        float ce = -m_emit_frame;

                        while (--emit_num >= 0)
                        {

                            float life = 45f + m_rand.GetFloatSymmetry(15);

                            // A particle whose life is already shorter than its lateness would be
                            // dead on arrival, so it is not spawned.
                            if (ce <= life)
                            {
                                Ptcl ptcl = null;
                                int find_x = m_find_x, find_y = m_find_y;
                                // Bounds the search to 32 slot checks, one per slot across both
                                // blocks, so a full pool ends the search instead of looping
                                // forever.
                                int loop_counter = 32;

                                //空きブロックループ
                                for (; loop_counter > 0; )
                                {
                                    Block block = m_blocks[find_y];

                                    //空き検索
                                    for (; find_x < 16; find_x++)
                                    {
                                        // On success the slot is claimed, both counters rise, and
                                        // loop_counter is zeroed so the outer loop ends after this
                                        // pass.
                                        if (block.ptcls[find_x].frame == float.MaxValue)
                                        {
                                            ptcl = block.ptcls[find_x];
                                            block.use_count += 1;

                                            m_active_num += 1;

                                            m_find_x = find_x + 1;
                                            m_find_y = find_y;
                                            loop_counter = 0;

                                            break;
                                        }

                                        // Only checked slots count against the limit; the outer
                                        // loop then wraps find_y back to block 0 after block 1.
                                        --loop_counter;
                                    }
                                    find_x = 0;

                                    find_y += 1;
                                    if (find_y >= 2)
                                        find_y = 0;
                                }
                                m_find_x = find_x;
                                m_find_y = find_y;

                                // With no free slot the particle is dropped and the next one in
                                // this round is tried.
                                if (ptcl == null)
                                    continue;

                                ptcl.life = life;
                                // A negative frame tells Move to set the age to ce on its next
                                // pass. When ce is 0 this stores -0f, which compares as >= 0, so
                                // that particle advances by the full elapsed_frame instead.
                                ptcl.frame = -ce;

                                ptcl.init_pos = bpos;

                                //--
                                float sin, cos;
                                rymSinCos.Get(m_rand.GetFloat(Mathf.PI), out sin, out cos);
                                // Taking the square root of the random radius spreads points
                                // evenly over the area rather than bunching them at the centre; x
                                // and y then stretch this into a narrow ellipse, 0.1 wide by 0.75
                                // tall.
                                float len = rymUtil.FastSqrt(m_rand.GetFloat());
                                ptcl.pos.x = 0.1f * len * sin;
                                ptcl.pos.y = 0.75f * len * cos;

                                float a = len * (Mathf.PI * 0.5f);
                                rymSinCos.Get(a, out sin, out cos);
                                // The symmetric random value a is mapped to 1-a² keeping its sign,
                                // pushing depth toward ±1. The depth is then scaled by
                                // sqrt(cos(len*π/2)): at len 0 the factor is 1, so z is 0.75*a,
                                // and at len 1 the factor is 0, so z is 0.
                                a = m_rand.GetFloatSymmetry();
                                if (a >= 0)
                                {
                                    a = 1f - a * a;
                                }
                                else
                                {
                                    a = -1f + a * a;
                                }
                                ptcl.pos.z = 0.75f * a * rymUtil.FastSqrt(cos);

                                //--
                                float rad = Mathf.PI * 0.5f + m_rand.GetFloatSymmetry(Mathf.PI * 1.5f);
                                rymUtil.QuaternionZXY(out ptcl.rot, rad,0f,0f);

                                // Particles fly outward along their spawn offset; a zero offset
                                // normalizes to a zero vector and that particle does not move.
                                ptcl.speed = ptcl.pos;
                                ptcl.speed.Normalize();
                                // The outward direction is jittered by a random angle on each
                                // axis, each drawn from GetFloatSymmetry(π/6).
                                rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(Mathf.PI / 6), m_rand.GetFloatSymmetry(Mathf.PI / 6), m_rand.GetFloatSymmetry(Mathf.PI / 6));

                                //--
                                float sx, sy;
                                float scale = m_rand.GetFloatSymmetry(0.25f);
                                // The same random value feeds both axes, so each particle keeps a
                                // uniform aspect ratio.
                                sx = 1 + scale;
                                sy = 1 + scale;
                                ptcl.scale_x = sx;
                                ptcl.scale_y = sy;

                                // Move reads bits 16 and 17 of this value to choose horizontal and
                                // vertical UV flips.
                                ptcl.unique = m_rand.GetUIntMax();
                            }
                        }

                        m_emit_frame += 2f;
                    }
                }
            }

            // Move runs every frame even when the plug is disabled, so live particles keep aging
            // and expire normally.
            Move(elapsed_frame);
        }

        private void Move(float elapsed_frame)
        {
            Vector3 mpos, mscale, ipos, mu, mv;
            Quaternion mrot;
            rymMatrix3x3 mr;

            // useMat decides whether particle offsets are multiplied by mscale before rotation; mr
            // rotates them and mu/mv are recomputed per particle below.
            bool useMat = GetTRS(out mpos, out mrot, out mscale, out mr, out ipos, out mu, out mv);

            bool advance = elapsed_frame > 0;

            Vector2 uv0 = new Vector2(0, 0);
            Vector2 uv1 = new Vector2(1, 1);
            Vector2 uv = new Vector2();
            Vector2 uv_flip = new Vector2();

            Color color = m_plug.real_color;
            Color col = new Color();
            {//

                m_update_color = true;
                
                col.r = color.r * 0.502935f;
                col.g = color.g * 0.502935f;
                col.b = color.b * 0.491194f;
            }
            bool update_color = (m_plug.update_color || m_update_color);


            Quaternion rot = new Quaternion();
            Vector3 vscale = new Vector3(1f, 1f, 1f);

            Vector2[] uvs = m_uvs;
            Color[] colors = m_colors;

            // Only blocks with live particles are processed, and within a block the descending
            // scan breaks once every live particle has been visited.
            foreach (Block block in m_blocks)
            {
                if (block == null)
                    break;

                if (block.use_count > 0)
                {
                    int use_count = block.use_count;

                    for (int idx = 15; idx >= 0; --idx)
                    {
                        Ptcl ptcl = block.ptcls[idx];

                        if (ptcl.frame == float.MaxValue)
                            continue;

                        // Quad vertex base: for example, slot 3 of block 1 is 64 + 3*4 = 76.
                        int ii = block.idx_top + (idx << 2);

                        float frame, elapsed;

                        if (advance)
                        {
                            if (ptcl.frame >= 0f)
                            {
                                elapsed = elapsed_frame;
                                ptcl.frame += elapsed;
                            }
                            else
                            {
                                // A new particle's age jumps to its lateness ce, and that same ce
                                // is used as this step's integration time.
                                elapsed = -ptcl.frame;
                                ptcl.frame = elapsed;
                            }

                            // Expired particles clear their quad and return their slot; the local
                            // use_count still drops so the scan can stop early.
                            if (ptcl.frame > ptcl.life)
                            {
                                ClearVtx(ii);
                                {//
                                    ptcl.frame = float.MaxValue;
                                }
                                block.use_count -= 1;
                                m_active_num -= 1;

                                // 最初の1個のみでok.
                                if (--use_count == 0)
                                    break;

                                continue;
                            }

                            frame = ptcl.frame;
                            float t = frame / ptcl.life;
                            {
                                //     return 0.04+(0-0.04)*(-(t-2)*t)
                                float speed = -t * (t - 2);
                                // This simplifies to 0.04*(1-t)²: speed is 0.04 at birth, 0.01 at
                                // half life and 0 at death.
                                speed = 0.04f + (0f - 0.04f) * speed;

                                float dt = speed * elapsed;
                                ptcl.pos.x += ptcl.speed.x * dt;
                                ptcl.pos.y += ptcl.speed.y * dt;
                                ptcl.pos.z += ptcl.speed.z * dt;
                            }
                        }
                        else
                        {
                            frame = ptcl.frame;
                        }
                        {
                            rot = ptcl.rot;
                        }

                        float scale_x, scale_y;
                        {
                            float t = frame / ptcl.life;
                            // The size shrinks from 1 to 0.5 over the first tenth of life, then
                            // grows back to 1. Example: t 0.05 gives 0.75, and t 0.55 gives
                            // (0.45/0.9)=0.5, so also 0.75.
                            if (t < 0.1f)
                            {
                                t *= 1f / 0.1f;
                                scale_x = 1f + (0.5f - 1) * t;
                                scale_y = 1f + (0.5f - 1) * t;
                            }
                            else
                            {
                                t = (t - 0.1f) * (1f / (1f - 0.1f));
                                scale_x = 0.5f + (1 - 0.5f) * t;
                                scale_y = 0.5f + (1 - 0.5f) * t;
                            }
                        }

                        vscale.x = ptcl.scale_x * scale_x;
                        vscale.y = ptcl.scale_y * scale_y;

                        float normalized_frame = frame / ptcl.life;

                        {
                            float t = normalized_frame;
                            float v;
                            // Alpha ramps up over the first 20% of life and then fades linearly.
                            // Example: t 0.1 gives v 0.5, and t 0.6 gives 1-(0.4/0.8)=0.5.
                            if (t < 0.2f)
                            {
                                t *= 1f / 0.2f;
                                v = t;
                            }
                            else
                            {
                                t = (t - 0.2f) * (1f / (1f - 0.2f));
                                v = 1 - t;
                            }

                            col.a = color.a * v;
                        }
                        {//inline
                            // Bit 16 swaps uv and uv_flip in x, and bit 17 does the same in y,
                            // giving each particle one of four texture orientations.
                            if ((ptcl.unique & 0x00010000) == 0)
                            {
                                uv.x = uv1.x;
                                uv_flip.x = uv0.x;
                            }
                            else
                            {
                                uv.x = uv0.x;
                                uv_flip.x = uv1.x;
                            }

                            if ((ptcl.unique & 0x00020000) == 0)
                            {
                                uv.y = uv1.y;
                                uv_flip.y = uv0.y;
                            }
                            else
                            {
                                uv.y = uv0.y;
                                uv_flip.y = uv1.y;
                            }
                        }
                        {
                            // ipos is the rotated local offset; mpos is added and then taken back
                            // out, so only the rotation and scale reach SetVtxPos.
                            if (useMat)
                            {
                                ipos.x = ptcl.pos.x * mscale.x;
                                ipos.y = ptcl.pos.y * mscale.y;
                                ipos.z = ptcl.pos.z * mscale.z;
                            }
                            else
                            {
                                ipos = ptcl.pos;
                            }
                            mr.GetRotate(out ipos, ref ipos);
                            ipos.x += mpos.x;
                            ipos.y += mpos.y;
                            ipos.z += mpos.z;

                            Rot2VecBB(out mu, out mv, ref rot);

                            ipos.x -= mpos.x;
                            ipos.y -= mpos.y;
                            ipos.z -= mpos.z;


                            // The billboard axes carry the per-particle scale times mscale, so the
                            // quad's size follows the transform's scale.
                            float a = vscale.x * mscale.x;
                            float b = vscale.y * mscale.y;
                            mu.x *= a;
                            mu.y *= a;
                            mu.z *= a;
                            mv.x *= b;
                            mv.y *= b;
                            mv.z *= b;
                        }
                        SetVtxPos(ii, ref ipos, ref mu, ref mv);

                        {
                            SetVtxUV(uvs, ii, ref uv, ref uv_flip);

                            if (update_color)
                            {
                                SetVtxColor(colors, ii, ref col);
                            }
                            else
                            {
                                SetVtxAlpha(colors, ii, ref col);
                            }
                        }

                        // Once every live particle in this block has been written, the rest of the
                        // block is skipped.
                        if (--use_count == 0)
                            break;
                    }
                }
            }
        }
   }
}
