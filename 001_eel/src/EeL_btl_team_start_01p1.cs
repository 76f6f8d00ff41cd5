/*
 * Runs the same strip-of-quads effect as the first layer, through the same Update, CalcEmit and
 * CalcPtcl chain over one block of 16 slots, with the catch-up guard folded into a single
 * condition. Update reads the current effect frame. CalcEmit either replays the elapsed span
 * through one recursive call or spawns quads on an 8-frame interval. CalcPtcl then ages every live
 * quad and writes its vertices and colors. CalcEmit and Draw share m_is_skip_calc_now: Init raises
 * it, CalcEmit lowers it once the plug passes its first frame, and Draw renders nothing while it
 * is raised and the effect has not looped.
 */
namespace eel
{
    internal class EeL_btl_team_start_01p1 : rhyme.rymFXParticle2Base
    {
        private class Ptcl
        {
            public UnityEngine.Vector3 pos = default(UnityEngine.Vector3);
            public UnityEngine.Vector3 init_pos = default(UnityEngine.Vector3);
            public UnityEngine.Vector3 speed = default(UnityEngine.Vector3);
            /// <summary>
            /// frame is the age in frames, and float.MaxValue means the slot is free. A negative
            /// value is lateness left over from emission, which the next CalcPtcl applies.
            /// </summary>
            public float frame = float.MaxValue;
        }
        /// <summary>
        /// A fixed group of 16 slots. use_count tracks how many slots have a frame other than
        /// float.MaxValue, and idx_top is the first of the vertices it owns, four per slot.
        /// </summary>
        private class Block
        {
            public int use_count = 0;
            public int idx_top = 0;
            public Ptcl[] ptcls = new Ptcl[16];
            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 16; i++)
                {
                    this.ptcls[i] = new Ptcl();
                }
            }
        }
        /// <summary>
        /// There is a single block, so emission and the vertex loop only touch slots 0 to 15 and
        /// vertices 0 to 63.
        /// </summary>
        private Block[] m_blocks = new Block[1];
        public EeL_btl_team_start_01p1() : base(5)
        {
        }
        public override void Init()
        {
            // Raised here so the first plug frame, which is spent on catch-up, is not drawn.
            // CalcEmit lowers it.
            this.m_is_skip_calc_now = true;
            this.m_max_ptcl_num = 5u;
            UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[]
            {
                new UnityEngine.Vector2(-0f, 1f),
                new UnityEngine.Vector2(0f, -0f),
                new UnityEngine.Vector2(1f, 1f),
                new UnityEngine.Vector2(1f, 0f)
            };
            base.InitMesh(16, new UnityEngine.Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, uvs);
            for (int i = 0; i < 1; i++)
            {
                // Block i owns vertices from i * 64, which is 16 slots of four vertices each. With
                // one block, that start is 0.
                this.m_blocks[i] = new Block(i * 64);
            }
        }
        public override void Update(UnityEngine.Camera camera, float elapsed_frame)
        {
            CalcEmit(elapsed_frame,
            this.m_fx.GetCurFrame(),
            true);
            // CalcPtcl writes m_verts in place, so the array is handed back to the mesh after each
            // update for the changes to show.
            this.m_mesh.vertices = this.m_verts;
        }
        private void CalcEmit(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float frame = cur_frame - this.m_plug.start;
            bool is_enable = this.m_plug.IsEnable(cur_frame);
            // Only the outer call from Update may replay. The recursive call passes false, so the
            // replay runs at most once per update and the inner call takes plain emission.
            if (enable_skip && !this.m_looped && is_enable && elapsed_frame > 0f)
            {
                // span_start is the previous update time. Both ends are put on the same
                // stretched timeline, where the first plug frame counts as 40 frames.
                float span_start = frame - elapsed_frame;
                // Example: frame 0.25 after an elapsed 0.25 gives span_start 0 and span_end 10, so
                // 10 frames are simulated. Frame 1.5 after an elapsed 1 gives span_start 0.5,
                // mapped to 20, and span_end 40.5: a 20.5-frame step that ends the catch-up.
                if (span_start >= 0f)
                {
                    if (span_start < 1f)
                    {
                        span_start = 40f * (span_start / 1f);
                    }
                    else
                    {
                        span_start = (span_start - 1f) + 40f;
                    }
                }
                float span_end;
                if (frame < 1f)
                {
                    span_end = 40f * (frame / 1f);
                }
                else
                {
                    // From here on Draw renders, because the stretched clock has already covered
                    // one full 40-frame particle life.
                    this.m_is_skip_calc_now = false;
                    span_end = (frame - 1f) + 40f;
                }
                // cur_frame is rebuilt as start plus span_end, so frame inside the inner call
                // equals the stretched time.
                CalcEmit(span_end - span_start, this.m_plug.start + span_end, false);
                return;
            }
            if (is_enable && base.CanEmit())
            {
                // m_emit_frame is the countdown to the next spawn and carries over between
                // updates. Once it reaches zero or below, the loop spawns once per 8-frame
                // interval crossed. Example: countdown 5 and elapsed 12 give -7, which spawns a
                // particle 7 frames late, then 1, where the loop stops.
                this.m_emit_frame -= elapsed_frame;
                if (this.m_emit_frame <= 0f)
                {
                    UnityEngine.Vector3 emit_pos = this.m_plug.transform.position;
                    while (this.m_emit_frame <= 0f)
                    {
                        float true_frame = frame % this.m_plug.frame_num;
                        float t = true_frame / this.m_plug.frame_num;
                        float frame_span = -this.m_emit_frame;
                        // frame_span is how far past its due time this spawn is. A spawn more than
                        // 40 frames late would be dead already, so it takes no slot, though the
                        // countdown still moves on.
                        if (frame_span <= 40f)
                        {
                            Ptcl ptcl = null;
                            int cur_x = this.m_find_x;
                            int cur_y = this.m_find_y;
                            // The probe budget of 16 equals the slot count, so a full block ends
                            // the search with ptcl null and no spawn.
                            int i = 16;
                            while (i > 0)
                            {
                                Block block = this.m_blocks[cur_y];
                                while (cur_x < 16)
                                {
                                    if (block.ptcls[cur_x].frame == float.MaxValue)
                                    {
                                        Ptcl slot = block.ptcls[cur_x];
                                        block.use_count++;
                                        this.m_active_num++;
                                        this.m_find_x = cur_x + 1;
                                        this.m_find_y = cur_y;
                                        ptcl = slot;
                                        i = 0;
                                        break;
                                    }
                                    cur_x++;
                                    i--;
                                }
                                cur_x = 0;
                                if (++cur_y >= 1)
                                {
                                    cur_y = 0;
                                }
                            }
                            // The inner loop leaves cur_x at 0, and cur_y wraps to 0 with one
                            // block. These lines therefore overwrite the cur_x + 1 stored on a
                            // hit, and the next search begins at slot 0.
                            this.m_find_x = cur_x;
                            this.m_find_y = cur_y;
                            if (ptcl != null)
                            {
                                // Every quad starts at the emitter's local origin heading along
                                // +x. init_pos keeps the world position at spawn.
                                ptcl.frame = -frame_span;
                                ptcl.init_pos = emit_pos;
                                ptcl.pos.x = (ptcl.pos.y = (ptcl.pos.z = 0f));
                                ptcl.speed.x = 1f;
                                ptcl.speed.y = 0f;
                                ptcl.speed.z = 0f;
                            }
                        }
                        this.m_emit_frame += 8f;
                    }
                }
            }
            CalcPtcl(elapsed_frame);
        }
        /// <summary>
        /// Visits every live slot from 15 down. Each particle is aged, then either freed with its
        /// quad cleared after 40 frames, or moved with its width, alpha and four vertices
        /// recomputed. When elapsed_frame is 0 or less, it only rebuilds each quad at its current
        /// age.
        /// </summary>
        private void CalcPtcl(float elapsed_frame)
        {
            UnityEngine.Vector3 emit_pos = default(UnityEngine.Vector3);
            UnityEngine.Vector3 pos = default(UnityEngine.Vector3);
            UnityEngine.Vector3 emit_scale = default(UnityEngine.Vector3);
            UnityEngine.Vector3 w1 = default(UnityEngine.Vector3);
            UnityEngine.Vector3 w2 = default(UnityEngine.Vector3);
            UnityEngine.Quaternion rot = default(UnityEngine.Quaternion);
            rhyme.rymMatrix3x3 rot_mtx;
            bool trs = this.GetTRS(out emit_pos, out rot, out emit_scale, out rot_mtx, out pos, out w1, out w2);
            bool frame_progress = elapsed_frame > 0f;
            UnityEngine.Color real_color = this.m_plug.real_color;
            UnityEngine.Color color = default(UnityEngine.Color);
            this.m_update_color = true;
            color.r = real_color.r;
            color.g = real_color.g;
            color.b = real_color.b;
            // m_update_color was just set true, so update_color is always true and the SetVtxColor
            // branch below is the one taken.
            bool update_color = this.m_plug.update_color || this.m_update_color;
            UnityEngine.Vector3 axis_x = new UnityEngine.Vector3(1f, 0f, 0f);
            UnityEngine.Vector3 axis_y = new UnityEngine.Vector3(0f, 1f, 0f);
            UnityEngine.Vector3 size = new UnityEngine.Vector3(1f, 1f, 1f);
            UnityEngine.Vector2[] uvs = this.m_uvs;
            UnityEngine.Color[] colors = this.m_colors;
            Block[] blocks = this.m_blocks;
            foreach (Block block in blocks)
            {
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    // A local copy of the live count lets the loop stop as soon as the last live
                    // slot is handled.
                    int use_count = block.use_count;
                    for (int j = 15; j >= 0; j--)
                    {
                        Ptcl ptcl = block.ptcls[j];
                        if (ptcl.frame != float.MaxValue)
                        {
                            // Slot j owns vertices idx_top + 4j through idx_top + 4j + 3.
                            int offset = block.idx_top + (j << 2);
                            float step;
                            float t;
                            float true_frame;
                            if (frame_progress)
                            {
                                if (ptcl.frame >= 0f)
                                {
                                    step = elapsed_frame;
                                    ptcl.frame += step;
                                }
                                else
                                {
                                    // A pending particle moves by its lateness, not by
                                    // elapsed_frame. A spawn 7 frames late therefore sits where a
                                    // particle 7 frames old would.
                                    step = -ptcl.frame;
                                    ptcl.frame = step;
                                }
                                // Past 40 frames the particle is freed and its quad cleared. The
                                // block count and m_active_num drop together.
                                if (ptcl.frame > 40f)
                                {
                                    base.ClearVtx(offset);
                                    ptcl.frame = float.MaxValue;
                                    block.use_count--;
                                    this.m_active_num--;
                                    if (--use_count == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                else
                                {
                                    true_frame = ptcl.frame;
                                    // t is the age as a fraction of the 40-frame life, running
                                    // from 0 to 1.
                                    t = true_frame * 0.025f;
                                    float speed = 0f;
                                    float speed_u = t;
                                    if (speed_u < 0.6f)
                                    {
                                        speed_u *= 1.666667f;
                                        speed = 15f;
                                    }
                                    else
                                    {
                                        speed_u = (speed_u - 0.6f) * 2.5f;
                                        speed_u *= speed_u;
                                        // Past t 0.6, speed is 15 minus 14 times u squared, with u
                                        // = (t - 0.6) * 2.5. At age 36, t is 0.9, u is 0.75 and
                                        // speed is about 7.1.
                                        speed = 15f + -14f * speed_u;
                                    }
                                    // step becomes the distance for this update: speed times the
                                    // frames advanced.
                                    step = speed * step;
                                    ptcl.pos.x += ptcl.speed.x * step;
                                    ptcl.pos.y += ptcl.speed.y * step;
                                    ptcl.pos.z += ptcl.speed.z * step;
                                }
                            }
                            else
                            {
                                true_frame = ptcl.frame;
                                t = true_frame * 0.025f;
                            }
                            UnityEngine.Vector3 right = axis_x;
                            UnityEngine.Vector3 up = axis_y;
                            float scale_x = 0f;
                            float scale_u = t;
                            if (scale_u < 0.6f)
                            {
                                scale_u *= 1.666667f;
                                scale_x = 1f + 0f * scale_u;
                            }
                            else
                            {
                                scale_u = (scale_u - 0.6f) * 2.5f;
                                scale_u *= scale_u;
                                // The width factor stays 1 until t 0.6, then falls as 1 - 0.95 u
                                // squared. At t 0.8 it is 0.7625, giving a width of 45.75 before
                                // emitter scale.
                                scale_x = 1f + -0.95f * scale_u;
                            }
                            size.x = 60f * scale_x;
                            size.y = 45f;
                            float alpha = 0f;
                            float alpha_u = t;
                            if (alpha_u < 0.7f)
                            {
                                alpha_u *= 1.428571f;
                                alpha_u *= alpha_u;
                                alpha = 0.753425f + 0f * alpha_u;
                            }
                            else
                            {
                                alpha_u = (alpha_u - 0.7f) * 3.333333f;
                                alpha_u = -alpha_u * (alpha_u - 2f);
                                // At t 0.85, u is 0.5, the ease-out value is 0.75 and alpha is
                                // about 0.188. Alpha reaches 0 at t 1.
                                alpha = 0.753425f + -0.753425f * alpha_u;
                            }
                            color.a = real_color.a * alpha;
                            if (trs)
                            {
                                // When GetTRS returns true, the local offset is scaled per axis by
                                // the emitter scale before rotation.
                                pos.x = ptcl.pos.x * emit_scale.x;
                                pos.y = ptcl.pos.y * emit_scale.y;
                                pos.z = ptcl.pos.z * emit_scale.z;
                            }
                            else
                            {
                                pos = ptcl.pos;
                            }
                            // The offset goes through the emitter rotation matrix, and Rot2Vec is
                            // given right and up with the same matrix.
                            rot_mtx.GetRotate(out pos, ref pos);
                            base.Rot2Vec(ref right, ref up, ref rot_mtx);
                            pos.x += emit_pos.x;
                            pos.y += emit_pos.y;
                            pos.z += emit_pos.z;
                            pos.x -= emit_pos.x;
                            pos.y -= emit_pos.y;
                            pos.z -= emit_pos.z;
                            // Quad size is scaled by the emitter's x and y scale and baked into
                            // the edge vectors passed to SetVtxPos.
                            float width = size.x * emit_scale.x;
                            float height = size.y * emit_scale.y;
                            right.x *= width;
                            right.y *= width;
                            right.z *= width;
                            up.x *= height;
                            up.y *= height;
                            up.z *= height;
                            base.SetVtxPos(offset, ref pos, ref right, ref up);
                            if (update_color)
                            {
                                rhyme.rymFXParticle2Base.SetVtxColor(colors, offset, ref color);
                            }
                            else
                            {
                                rhyme.rymFXParticle2Base.SetVtxAlpha(colors, offset, ref color);
                            }
                            if (--use_count == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Hides the layer while the skip flag is raised before the first loop. Once looped, it
        /// always draws.
        /// </summary>
        public override void Draw(UnityEngine.Camera camera)
        {
            if (!this.m_looped)
            {
                if (this.m_is_skip_calc_now)
                {
                    return;
                }
            }
            base.Draw(camera);
        }
    }
}
