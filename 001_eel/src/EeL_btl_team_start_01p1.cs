namespace eel
{
    /// <summary>
    /// A second streak layer with the same timing, motion, size and fade as the first layer. Only
    /// the base constructor argument differs.
    /// </summary>
    internal class EeL_btl_team_start_01p1 : rhyme.rymFXParticle2Base
    {
        private class Ptcl
        {
            public UnityEngine.Vector3 pos = default(UnityEngine.Vector3);
            public UnityEngine.Vector3 init_pos = default(UnityEngine.Vector3);
            public UnityEngine.Vector3 speed = default(UnityEngine.Vector3);
            public float frame = float.MaxValue;
        }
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
        private Block[] m_blocks = new Block[1];
        public EeL_btl_team_start_01p1() : base(5)
        {
        }
        public override void Init()
        {
            this.m_is_skip_calc_now = true;
            // Lifetime 40 divided by the emit interval 8 gives 5 live particles at most.
            this.m_max_ptcl_num = 5u;
            UnityEngine.Vector2[] array = new UnityEngine.Vector2[]
            {
                new UnityEngine.Vector2(-0f, 1f),
                new UnityEngine.Vector2(0f, -0f),
                new UnityEngine.Vector2(1f, 1f),
                new UnityEngine.Vector2(1f, 0f)
            };
            // The quad UVs are set once here and never rewritten, so every streak shows the whole
            // texture.
            base.InitMesh(16, new UnityEngine.Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, array);
            for (int i = 0; i < 1; i++)
            {
                this.m_blocks[i] = new Block(i * 64);
            }
        }
        public override void Update(UnityEngine.Camera camera, float elapsed_frame)
        {
            CalcEmit(elapsed_frame,
            this.m_fx.GetCurFrame(),
            true);
            this.m_mesh.vertices = this.m_verts;
        }
        private void CalcEmit(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float num = cur_frame - this.m_plug.start;
            bool flag = this.m_plug.IsEnable(cur_frame);
            // This catch-up runs only on the first pass, outside looping, while the plug is
            // enabled, and only when time actually moved.
            if (enable_skip && !this.m_looped && flag && elapsed_frame > 0f)
            {
                // num2 is the previous update time. Both ends are put on the same stretched
                // timeline, where the first plug frame counts as 40 frames.
                float num2 = num - elapsed_frame;
                if (num2 >= 0f)
                {
                    if (num2 < 1f)
                    {
                        // For example, a previous time of 0.25 maps to 10. A time of 3 maps to 42.
                        num2 = 40f * (num2 / 1f);
                    }
                    else
                    {
                        num2 = (num2 - 1f) + 40f;
                    }
                }
                float num3;
                if (num < 1f)
                {
                    // Inside the first plug frame, the elapsed time is scaled by 40. This lets a
                    // whole particle lifetime play out within that one frame.
                    num3 = 40f * (num / 1f);
                }
                else
                {
                    // Past the first plug frame, the layer is ready to draw and the mapping is a
                    // plain offset of 39.
                    this.m_is_skip_calc_now = false;
                    num3 = (num - 1f) + 40f;
                }
                // The recursive call passes enable_skip as false, so the stretched span is
                // simulated only once per update.
                CalcEmit(num3 - num2, this.m_plug.start + num3, false);
                return;
            }
            if (flag && base.CanEmit())
            {
                // The emit timer counts down. Each time it drops to 0 or below, one particle is
                // due, and 8 frames are added per emission.
                this.m_emit_frame -= elapsed_frame;
                if (this.m_emit_frame <= 0f)
                {
                    UnityEngine.Vector3 position = this.m_plug.transform.position;
                    // This loop emits every particle that fell due in a large step. For example, a
                    // 20-frame step from a timer of 4 gives emissions at lateness 16, 8 and 0.
                    while (this.m_emit_frame <= 0f)
                    {
                        float num4 = num % this.m_plug.frame_num;
                        float num5 = num4 / this.m_plug.frame_num;
                        float num6 = -this.m_emit_frame;
                        // An emission more than 40 frames late is past its lifetime and is
                        // skipped. The timer still advances, so the loop ends.
                        if (num6 <= 40f)
                        {
                            Ptcl ptcl = null;
                            int num7 = this.m_find_x;
                            int num8 = this.m_find_y;
                            // The free-slot search is a round robin across the single 16-slot
                            // block, starting where the last search stopped. It gives up after 16
                            // slots.
                            int i = 16;
                            while (i > 0)
                            {
                                Block block = this.m_blocks[num8];
                                while (num7 < 16)
                                {
                                    if (block.ptcls[num7].frame == float.MaxValue)
                                    {
                                        Ptcl ptcl2 = block.ptcls[num7];
                                        block.use_count++;
                                        this.m_active_num++;
                                        // The cursor resumes after the slot just taken, so the
                                        // next search does not retest it first.
                                        this.m_find_x = num7 + 1;
                                        this.m_find_y = num8;
                                        ptcl = ptcl2;
                                        i = 0;
                                        break;
                                    }
                                    num7++;
                                    i--;
                                }
                                num7 = 0;
                                if (++num8 >= 1)
                                {
                                    num8 = 0;
                                }
                            }
                            // After a failed search, the cursor wraps back to slot 0 of block 0.
                            this.m_find_x = num7;
                            this.m_find_y = num8;
                            if (ptcl != null)
                            {
                                // Storing the lateness as a negative frame lets the first update
                                // age the particle by exactly that amount.
                                ptcl.frame = -num6;
                                ptcl.init_pos = position;
                                // Position is local to the emitter and starts at its origin. The
                                // particle moves along +X only.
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
        private void CalcPtcl(float elapsed_frame)
        {
            UnityEngine.Vector3 emit_pos = default(UnityEngine.Vector3);
            UnityEngine.Vector3 cam_pos = default(UnityEngine.Vector3);
            UnityEngine.Vector3 emit_scale = default(UnityEngine.Vector3);
            UnityEngine.Vector3 axis_x = default(UnityEngine.Vector3);
            UnityEngine.Vector3 axis_y = default(UnityEngine.Vector3);
            UnityEngine.Quaternion quaternion = default(UnityEngine.Quaternion);
            rhyme.rymMatrix3x3 rymMatrix3x;
            bool tRS = this.GetTRS(out emit_pos, out quaternion, out emit_scale, out rymMatrix3x, out cam_pos, out axis_x, out axis_y);
            bool flag = elapsed_frame > 0f;
            UnityEngine.Color real_color = this.m_plug.real_color;
            UnityEngine.Color color = default(UnityEngine.Color);
            this.m_update_color = true;
            color.r = real_color.r;
            color.g = real_color.g;
            color.b = real_color.b;
            bool flag2 = this.m_plug.update_color || this.m_update_color;
            UnityEngine.Vector3 a = new UnityEngine.Vector3(1f, 0f, 0f);
            UnityEngine.Vector3 a2 = new UnityEngine.Vector3(0f, 1f, 0f);
            UnityEngine.Vector3 scale = new UnityEngine.Vector3(1f, 1f, 1f);
            UnityEngine.Vector2[] array = this.m_uvs;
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
                    int num = block.use_count;
                    for (int j = 15; j >= 0; j--)
                    {
                        Ptcl ptcl = block.ptcls[j];
                        if (ptcl.frame != float.MaxValue)
                        {
                            int offset = block.idx_top + (j << 2);
                            float num4;
                            float num3;
                            float num9;
                            if (flag)
                            {
                                // A newly born particle takes its stored lateness as its age. All
                                // others age by elapsed_frame.
                                if (ptcl.frame >= 0f)
                                {
                                    num4 = elapsed_frame;
                                    ptcl.frame += num4;
                                }
                                else
                                {
                                    num4 = -ptcl.frame;
                                    ptcl.frame = num4;
                                }
                                // Past frame 40 the particle dies. Its quad is cleared and its
                                // slot is freed for reuse by emission.
                                if (ptcl.frame > 40f)
                                {
                                    base.ClearVtx(offset);
                                    ptcl.frame = float.MaxValue;
                                    block.use_count--;
                                    this.m_active_num--;
                                    if (--num == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                else
                                {
                                    num9 = ptcl.frame;
                                    // Normalized life: 0.025 equals 1/40, so frame 40 maps to 1.
                                    num3 = num9 * 0.025f;
                                    float num5 = 0f;
                                    float num6 = num3;
                                    if (num6 < 0.6f)
                                    {
                                        num6 *= 1.666667f;
                                        num5 = 15f;
                                    }
                                    else
                                    {
                                        // After 60% of life, speed falls from 15 to 1. At
                                        // normalized life 0.8, the value is 15 - 14*0.25, which is
                                        // 11.5.
                                        num6 = (num6 - 0.6f) * 2.5f;
                                        num6 *= num6;
                                        num5 = 15f + -14f * num6;
                                    }
                                    // Distance equals speed times the frames just aged. That is
                                    // why a late-born particle has already moved on its first
                                    // update.
                                    num4 = num5 * num4;
                                    ptcl.pos.x += ptcl.speed.x * num4;
                                    ptcl.pos.y += ptcl.speed.y * num4;
                                    ptcl.pos.z += ptcl.speed.z * num4;
                                }
                            }
                            else
                            {
                                // When no time has passed, the particle is only redrawn at its
                                // current state, with no motion and no death check.
                                num9 = ptcl.frame;
                                num3 = num9 * 0.025f;
                            }
                            UnityEngine.Vector3 vec = a;
                            UnityEngine.Vector3 vec2 = a2;
                            float num10 = 0f;
                            float num7 = num3;
                            if (num7 < 0.6f)
                            {
                                num7 *= 1.666667f;
                                num10 = 1f + 0f * num7;
                            }
                            else
                            {
                                num7 = (num7 - 0.6f) * 2.5f;
                                num7 *= num7;
                                // Width factor falls from 1 to 0.05. At normalized life 0.8, it is
                                // 1 - 0.95*0.25, which is 0.7625, giving a width of about 45.75.
                                num10 = 1f + -0.95f * num7;
                            }
                            scale.x = 60f * num10;
                            scale.y = 45f;
                            float a3 = 0f;
                            float num8 = num3;
                            if (num8 < 0.7f)
                            {
                                num8 *= 1.428571f;
                                num8 *= num8;
                                a3 = 0.753425f + 0f * num8;
                            }
                            else
                            {
                                num8 = (num8 - 0.7f) * 3.333333f;
                                // Ease-out fade: at normalized life 0.85, t is 0.5 and the curve
                                // gives 0.75, so alpha is 0.753425*0.25.
                                num8 = -num8 * (num8 - 2f);
                                a3 = 0.753425f + -0.753425f * num8;
                            }
                            color.a = real_color.a * a3;
                            if (tRS)
                            {
                                cam_pos.x = ptcl.pos.x * emit_scale.x;
                                cam_pos.y = ptcl.pos.y * emit_scale.y;
                                cam_pos.z = ptcl.pos.z * emit_scale.z;
                            }
                            else
                            {
                                cam_pos = ptcl.pos;
                            }
                            // Position is rotated into the emitter's orientation, scaled first
                            // when GetTRS reports a scale.
                            rymMatrix3x.GetRotate(out cam_pos, ref cam_pos);
                            base.Rot2Vec(ref vec, ref vec2, ref rymMatrix3x);
                            cam_pos.x += emit_pos.x;
                            cam_pos.y += emit_pos.y;
                            cam_pos.z += emit_pos.z;
                            // The emitter position is added and then removed again, so the vertex
                            // stays emitter-relative.
                            cam_pos.x -= emit_pos.x;
                            cam_pos.y -= emit_pos.y;
                            cam_pos.z -= emit_pos.z;
                            float num11 = scale.x * emit_scale.x;
                            float num12 = scale.y * emit_scale.y;
                            vec.x *= num11;
                            vec.y *= num11;
                            vec.z *= num11;
                            vec2.x *= num12;
                            vec2.y *= num12;
                            vec2.z *= num12;
                            base.SetVtxPos(offset, ref cam_pos, ref vec, ref vec2);
                            // m_update_color is set true just above, so the full color is always
                            // written.
                            if (flag2)
                            {
                                rhyme.rymFXParticle2Base.SetVtxColor(colors, offset, ref color);
                            }
                            else
                            {
                                rhyme.rymFXParticle2Base.SetVtxAlpha(colors, offset, ref color);
                            }
                            if (--num == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
        public override void Draw(UnityEngine.Camera camera)
        {
            if (!this.m_looped)
            {
                // While the first-frame catch-up has not finished, Draw returns without drawing.
                if (this.m_is_skip_calc_now)
                {
                    return;
                }
            }
            base.Draw(camera);
        }
    }
}
