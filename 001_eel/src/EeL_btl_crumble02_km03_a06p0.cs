/*
 * Runs a 16-slot billboard emitter. Each Update call runs Emit, which spawns at most one particle
 * per 2-frame step while the plug is enabled, and then UpdateParticles, which ages, moves, fades
 * and retires particles and writes their quads into the shared vertex, UV and color arrays. Update
 * then pushes the vertices and UVs to the mesh. Spawn points come from a random angle and radius,
 * with x scaled by 0.1, y by 1.25 and a depth that thins toward the rim. Emit must precede
 * UpdateParticles because new particles carry a negative frame that becomes catch-up age.
 */
namespace eel
{
    using UnityEngine;
    using rhyme;

    internal class EeL_btl_crumble02_km03_a06p0 : rymFXParticle2Base
    {
        public EeL_btl_crumble02_km03_a06p0() : base(0)
        {
        }

        /// <summary>
        /// Creates one block at vertex 0 and tints real_color by 0.502935 on red and green and by
        /// 0.491194 on blue.
        /// </summary>
        public override void Init()
        {
            this.m_max_ptcl_num = 15u;
            Vector2[] uvs = new[]
                                {
                                    default(Vector2),
                                    new Vector2(0f, 0f),
                                    new Vector2(0f, 0f),
                                    new Vector2(0f, 0f)
                                };
            base.InitMesh(16, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * this.m_plug.real_color, uvs);
            for (int i = 0; i < 1; i++)
            {
                this.m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            this.Emit(elapsed_frame, this.m_fx.GetCurFrame());
            this.m_mesh.vertices = this.m_verts;
            this.m_mesh.uv = this.m_uvs;
        }

        /// <summary>
        /// UpdateParticles at the end runs whether or not emission is allowed.
        /// </summary>
        private void Emit(float elapsed_frame, float cur_frame)
        {
            float local_frame = cur_frame - this.m_plug.start;
            bool enable = this.m_plug.IsEnable(cur_frame);
            if (enable && this.CanEmit())
            {
                this.m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0f)
                {
                    Vector3 position = this.m_plug.transform.position;
                    {
                        // Example: a countdown of 0 and elapsed_frame 4 gives -4, so particles
                        // spawn with over 4, 2 and then 0, and the countdown ends at 2.
                        while (m_emit_frame <= 0f)
                        {
                            float rate = local_frame / m_plug.frame_num;
                            float over = -m_emit_frame;
                            // Life is 45 ± 15 frames. A particle later than its life is skipped
                            // without taking a slot.
                            float life = (45f + m_rand.GetFloatSymmetry(15f));
                            if (over <= life)
                            {
                                Ptcl particle = null;
                                int find_x = m_find_x;
                                int find_y = m_find_y;
                                // Ring search over the single block's 16 slots from the cursor. If
                                // every slot is live, particle stays null and the spawn is
                                // dropped.
                                int max_loop = 16;
                                do
                                {
                                    var block = m_blocks[find_y];
                                    for (; find_x < 16; find_x++)
                                    {
                                        if (block.ptcls[find_x].frame == float.MaxValue)
                                        {
                                            particle = block.ptcls[find_x];
                                            block.use_count++;
                                            m_active_num++;
                                            m_find_x = find_x + 1;
                                            m_find_y = find_y;
                                            max_loop = 0;
                                            break;
                                        }
                                        --max_loop;
                                    }
                                    find_x = 0;
                                    if (++find_y >= 1)
                                    {
                                        find_y = 0;
                                    }
                                }
                                while (max_loop > 0);
                                // These overwrite the cursor set at a hit. With one block, find_x
                                // and find_y are both 0 here, so every search starts at slot 0.
                                m_find_x = find_x;
                                m_find_y = find_y;
                                if (particle != null)
                                {
                                    particle.life = life;
                                    // Example: over 2 gives frame -2, which becomes age 2 in this
                                    // same call.
                                    particle.frame = -over;
                                    particle.init_pos = position;

                                    {
                                        float sin;
                                        float cos;
                                        // The sine and cosine of one random angle place the point.
                                        // Taking the square root pushes radii outward: a draw of
                                        // 0.25 gives len 0.5.
                                        rymSinCos.Get(m_rand.GetFloat(3.141593f), out sin, out cos);

                                        float len = rymUtil.FastSqrt(m_rand.GetFloat());

                                        // Example: len 0.5 with an angle whose sine is 1 places
                                        // the point at x 0.05, y 0.
                                        particle.pos.x = 0.1f * len * sin;
                                        particle.pos.y = 1.25f * len * cos;

                                        {
                                            // cos(len·1.570796) falls from 1 at len 0 toward 0 at
                                            // len 1, and its square root bounds the depth.
                                            // Example: len 0.5 gives cos ≈ 0.707 and sqrt ≈ 0.841.
                                            float r = len * 1.570796f;
                                            float sin2;
                                            float cos2;
                                            rymSinCos.Get(r, out sin2, out cos2);

                                            // r = ±(1 − u²) keeps the sign of u but pushes the
                                            // magnitude toward 1. Example: u 0.5 gives 0.75, so z
                                            // ≈ 0.75 × 0.841 ≈ 0.63 in the example above.
                                            r = m_rand.GetFloatSymmetry();
                                            if (r >= 0f)
                                            {
                                                r = 1f - r * r;
                                            }
                                            else
                                            {
                                                r = -1f + r * r;
                                            }
                                            particle.pos.z = r * rymUtil.FastSqrt(cos2);
                                        }
                                    }

                                    {
                                        // The Z spin ranges from -3.141593 to 6.283185.
                                        float rotz = 1.570796f + m_rand.GetFloatSymmetry(4.712389f);
                                        rymUtil.QuaternionZXY(out particle.rot, rotz, 0f, 0f);
                                    }
                                    // Outward direction is the normalized start point with
                                    // per-axis jitter of up to ±0.523599. A near-zero start point
                                    // normalizes to zero and gets no travel.
                                    particle.speed = particle.pos;
                                    particle.speed.Normalize();
                                    rymUtil.RotateZXY(ref particle.speed, m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f));

                                    {
                                        float scale_x, scale_y;
                                        {
                                            // One random term feeds both axes, so quads stay
                                            // square at 2 ± 0.5.
                                            float scale_rand = m_rand.GetFloatSymmetry(0.5f);
                                            scale_x = 2f + scale_rand;
                                            scale_y = 2f + scale_rand;
                                        }
                                        particle.scale_x = scale_x;
                                        particle.scale_y = scale_y;
                                    }

                                    // The bits tested against 0x10000 and 0x20000 fix UV mirroring
                                    // for the particle's life.
                                    particle.unique = m_rand.GetUIntMax();
                                }
                            }
                            m_emit_frame += 2f;
                        }
                    }
                }
            }
            this.UpdateParticles(elapsed_frame);
        }

        /// <summary>
        /// Walks the slots in reverse with an early break and applies easing motion, a two-phase
        /// size curve and a fade. It then writes the position, UVs and color of each quad.
        /// </summary>
        private void UpdateParticles(float elapsed_frame)
        {
            Vector3 trs_t;
            Vector3 trs_s;
            Quaternion trs_r;
            rymMatrix3x3 trs_m;
            Vector3 right;
            Vector3 up;
            Vector3 trs_obj_b;
            bool get_trs = this.GetTRS(out trs_t, out trs_r, out trs_s, out trs_m, out right, out up, out trs_obj_b);
            bool advance = elapsed_frame > 0f;
            Vector2 uv_min = new Vector2(0f, 0f);
            Vector2 uv_max = new Vector2(1f, 1f);
            Vector2 uv0 = default(Vector2);
            Vector2 uv1 = default(Vector2);

            Color rcolor = this.m_plug.real_color;
            Color color = default(Color);
            // Setting m_update_color here makes update_color true on every call, so SetVtxColor
            // writes the full color, including each particle's alpha.
            m_update_color = true;
            {
                // RGB is computed once per call; alpha is filled per particle below.
                color.r = rcolor.r * 0.502935f;
                color.g = rcolor.g * 0.502935f;
                color.b = rcolor.b * 0.491194f;
            }
            bool update_color = this.m_plug.update_color || this.m_update_color;
            Quaternion rot = default(Quaternion);
            Vector3 scale = new Vector3(1f, 1f, 1f);
            Vector2[] uvs = this.m_uvs;
            Color[] colors = this.m_colors;

            foreach (Block block in this.m_blocks)
            {
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    int use_counter = block.use_count;
                    for (int i = 15; i >= 0; i--)
                    {
                        Ptcl ptcl = block.ptcls[i];
                        if (ptcl.frame != float.MaxValue)
                        {
                            // The only block starts at 0, so the vertex base is slot × 4: slot 7
                            // gives 28.
                            int idx = block.idx_top + (i << 2);
                            float n;
                            float rate;
                            if (advance)
                            {
                                // A negative frame is the lateness from this call's Emit, which
                                // becomes the age and the step length n.
                                if (ptcl.frame >= 0f)
                                {
                                    n = elapsed_frame;
                                    ptcl.frame += n;
                                }
                                else
                                {
                                    n = -ptcl.frame;
                                    ptcl.frame = n;
                                }

                                if (ptcl.frame > ptcl.life)
                                {
                                    // Clears the quad, frees the slot and still counts it toward
                                    // the early break.
                                    base.ClearVtx(idx);
                                    ptcl.frame = float.MaxValue;
                                    block.use_count--;
                                    this.m_active_num--;
                                    if (--use_counter == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                else
                                {
                                    float cur = ptcl.frame;
                                    rate = cur / ptcl.life;
                                    {
                                        float t = rate;
                                        // t becomes 2·rate − rate², so speed eases from 0.04 at
                                        // birth to 0 at the end of life. Example: rate 0.5 gives t
                                        // 0.75 and 0.01 per frame.
                                        t = -t * (t - 2f);
                                        float velocity = 0.04f + -0.04f*t;
                                        float add_len = velocity * n;
                                        ptcl.pos.x += ptcl.speed.x * add_len;
                                        ptcl.pos.y += ptcl.speed.y * add_len;
                                        ptcl.pos.z += ptcl.speed.z * add_len;
                                    }
                                }
                            }
                            else
                            {
                                // Without advance, the stored frame sets rate and nothing moves.
                                n = ptcl.frame;
                                rate = n / ptcl.life;
                            }
                            rot = ptcl.rot;

                            float scale_x;
                            float scale_y;
                            {
                                // Size falls linearly from 1 to 0.5 over the first 10% of life,
                                // then climbs back to 1 by the end. Example: rate 0.55 gives
                                // 0.45/0.9 = 0.5, so the factor is 0.75.
                                float scale_t = rate;
                                const float border = 0.1f;
                                if (scale_t < border)
                                {
                                    scale_t *= 1f / border;
                                    scale_x = 1f + -0.5f * scale_t;
                                    scale_y = 1f + -0.5f * scale_t;
                                }
                                else
                                {
                                    scale_t = (scale_t - border) * (1f / (1f - border));
                                    scale_x = 0.5f + 0.5f * scale_t;
                                    scale_y = 0.5f + 0.5f * scale_t;
                                }
                                scale.x = ptcl.scale_x * scale_x;
                                scale.y = ptcl.scale_y * scale_y;
                            }

                            float alpha;
                            {
                                // Alpha rises from 0 to 1 over the first 20% of life and falls
                                // back to 0 at the end. Example: rate 0.6 gives 0.4/0.8 = 0.5, so
                                // alpha is half the plug's alpha.
                                const float border = 0.2f;
                                float alpha_t = rate;
                                if (alpha_t < border)
                                {
                                    alpha_t *= 1f / border;
                                    alpha = alpha_t;
                                }
                                else
                                {
                                    alpha_t = (alpha_t - border) * (1f / (1f - border));
                                    alpha = 1f - alpha_t;
                                }
                                color.a = rcolor.a * alpha;
                            }

                            // Bits 0x10000 and 0x20000 pick horizontal and vertical mirroring, one
                            // of four combinations per particle.
                            if ((ptcl.unique & 0x10000) == 0)
                            {
                                uv0.x = uv_max.x;
                                uv1.x = uv_min.x;
                            }
                            else
                            {
                                uv0.x = uv_min.x;
                                uv1.x = uv_max.x;
                            }
                            if ((ptcl.unique & 0x20000) == 0)
                            {
                                uv0.y = uv_max.y;
                                uv1.y = uv_min.y;
                            }
                            else
                            {
                                uv0.y = uv_min.y;
                                uv1.y = uv_max.y;
                            }

                            // The local point is scaled (only when get_trs is true), rotated by
                            // trs_m and translated. No drift terms are added.
                            Vector3 position;
                            if (get_trs)
                            {
                                position.x = ptcl.pos.x * trs_s.x;
                                position.y = ptcl.pos.y * trs_s.y;
                                position.z = ptcl.pos.z * trs_s.z;
                            }
                            else
                            {
                                position = ptcl.pos;
                            }
                            trs_m.GetRotate(out position, ref position);

                            position.x += trs_t.x;
                            position.y += trs_t.y;
                            position.z += trs_t.z;

                            base.Rot2VecBB(out right, out up, ref rot);

                            // Removing the translation leaves the written position relative to
                            // trs_t.
                            position.x -= trs_t.x;
                            position.y -= trs_t.y;
                            position.z -= trs_t.z;

                            {
                                // Quad edges are the particle's scale times trs_s.x and trs_s.y.
                                float width = scale.x * trs_s.x;
                                float height = scale.y * trs_s.y;
                                right.x *= width;
                                right.y *= width;
                                right.z *= width;
                                up.x *= height;
                                up.y *= height;
                                up.z *= height;
                            }
                            base.SetVtxPos(idx, ref position, ref right, ref up);
                            SetVtxUV(uvs, idx, ref uv0, ref uv1);

                            if (update_color)
                            {
                                SetVtxColor(colors, idx, ref color);
                            }
                            else
                            {
                                SetVtxAlpha(colors, idx, ref color);
                            }
                            if (--use_counter == 0)
                            {
                                break;
                            }
                        }
                    } // for
                }
            } // for
        }

        /// <summary>
        /// The only block; the update walk stops at the first null.
        /// </summary>
        private Block[] m_blocks = new Block[1];

        /// <summary>
        /// Reusable slot whose frame is float.MaxValue when free and otherwise is its age in
        /// frames. The frame is negative only between spawn and the first update.
        /// </summary>
        private class Ptcl
        {
            public Ptcl() { }

            public Vector3 pos;
            public Vector3 init_pos;
            public float life;
            public Vector3 speed;
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            public uint unique;
            public float frame = float.MaxValue;
        }

        /// <summary>
        /// Sixteen slots sharing one vertex base; use_count lets an empty block be skipped.
        /// </summary>
        private class Block
        {

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 16; i++)
                {
                    this.ptcls[i] = new Ptcl();
                }
            }

            public int use_count;

            public int idx_top;

            public Ptcl[] ptcls = new Ptcl[16];
        }
    }
}
