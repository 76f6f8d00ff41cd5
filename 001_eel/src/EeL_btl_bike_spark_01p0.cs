/*
 * Simulates and draws motion-stretched sparks for one part of the effect. Update calls Emit, which
 * claims free slots from three 16-slot blocks for bursts of sparks. UpdateParticles then ages and
 * moves each live particle and writes its quad into the vertex and color arrays, and Update
 * finally pushes the vertices to the mesh. A slot is free while its frame equals float.MaxValue.
 * The emit timer, slot cursor and live count are inherited fields kept between calls.
 */
namespace eel
{
    using rhyme;
    using System;
    using UnityEngine;

    internal class EeL_btl_bike_spark_01p0 : rymFXParticle2Base
    {
        private Block[] m_blocks = new Block[3];
        public EeL_btl_bike_spark_01p0() : base(0)
        {
        }

        public override void Init()
        {
            // Init must run before Update: it creates the 48-quad mesh and the blocks that Emit
            // and UpdateParticles index.
            this.m_max_ptcl_num = 40;
            UnityEngine.Vector2[] tex_rects = new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            base.InitMesh(3 * 16, new Color(1f, 1f, 1f, 1f) * this.m_plug.real_color, tex_rects);
            for (int i = 0; i < 3; i++)
            {
                // Each quad has 4 vertices, so block i's 16 quads start at vertex i * 64.
                this.m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(UnityEngine.Camera camera, float elapsed_frame)
        {
            this.Emit(elapsed_frame, this.m_fx.GetCurFrame(), true);
            // UpdateParticles edits m_verts in place; reassigning it is what makes the mesh show
            // the new positions.
            this.m_mesh.vertices = this.m_verts;
        }

        private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            // Only emission depends on the plug being enabled; UpdateParticles still runs at the
            // end for sparks already alive.
            bool enable = this.m_plug.IsEnable(cur_frame);
            if (enable && base.CanEmit())
            {
                // Countdown to the next burst, with bursts 2 frames apart. Example: from 0 with
                // elapsed_frame 5 it drops to -5, and passes at -5, -3 and -1 emit three bursts
                // before it settles at 1.
                this.m_emit_frame -= elapsed_frame;
                if (this.m_emit_frame <= 0f)
                {
                    UnityEngine.Vector3 emit_pos = this.m_plug.transform.position;
                    while (this.m_emit_frame <= 0f)
                    {
                        int emit_num = 5;
                        float over_frame = -this.m_emit_frame;
                        // Bursts stop once m_emit_count reaches 6, so a run of 6 bursts of 5 emits
                        // at most 30 sparks into the 48 slots; a burst counts even if every spark
                        // in it is skipped.
                        if (this.m_emit_count < 6)
                        {
                            this.m_emit_count++;
                            for (; emit_num > 0; emit_num--)
                            {
                                // Life is 24 plus GetFloatSymmetry(8) frames; a spark later than
                                // its own life would be dead at once, so it is not created.
                                float life = 24f + this.m_rand.GetFloatSymmetry(8f);
                                if (over_frame <= life)
                                {
                                    Ptcl ptcl = null;
                                    // Scan for a free slot from the saved block and slot cursor,
                                    // wrapping over the blocks; rest caps the scan at 48 slots, so
                                    // a full pool leaves ptcl null and emits nothing.
                                    int index = this.m_find_x;
                                    int block_index = this.m_find_y;
                                    int rest = 3 * 16;
                                    while (rest > 0)
                                    {
                                        Block block = this.m_blocks[block_index];
                                        while (index < 0x10)
                                        {
                                            if (block.ptcls[index].frame == 3.402823E+38f)
                                            {
                                                ptcl = block.ptcls[index];
                                                block.use_count++;
                                                this.m_active_num++;
                                                this.m_find_x = index + 1;
                                                this.m_find_y = block_index;
                                                rest = 0;
                                                break;
                                            }
                                            index++;
                                            rest--;
                                        }
                                        index = 0;
                                        if (++block_index >= 3)
                                        {
                                            block_index = 0;
                                        }
                                    }
                                    this.m_find_x = index;
                                    this.m_find_y = block_index;
                                    if (ptcl != null)
                                    {
                                        ptcl.life = life;
                                        // Starting at -over_frame lets the first update catch the
                                        // spark up by the time it was emitted late; pos is its
                                        // offset from the emitter.
                                        ptcl.frame = -over_frame;
                                        ptcl.init_pos = emit_pos;
                                        ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                                        ptcl.speed.x = 0f;
                                        // This is the unit direction halfway between +Y and +Z. It
                                        // is turned by three angles from
                                        // GetFloatSymmetry(0.523599), where 0.523599 is pi/6, and
                                        // then scaled to 0.15 per frame.
                                        ptcl.speed.y = 0.707107f;
                                        ptcl.speed.z = 0.707107f;
                                        rymUtil.RotateZXY(ref ptcl.speed, this.m_rand.GetFloatSymmetry(0.523599f), this.m_rand.GetFloatSymmetry(0.523599f), this.m_rand.GetFloatSymmetry(0.523599f));
                                        ptcl.speed.x *= 0.15f;
                                        ptcl.speed.y *= 0.15f;
                                        ptcl.speed.z *= 0.15f;
                                        // The width factor goes from w0 1 to w1 0.5, and the
                                        // height factor from w2 (1 plus GetFloatSymmetry(0.5)) to
                                        // w3 0.5.
                                        ptcl.w0 = 1f;
                                        ptcl.w1 = 0.5f;
                                        ptcl.w2 = 1f + this.m_rand.GetFloatSymmetry(0.5f);
                                        ptcl.w3 = 0.5f;
                                        // float.MaxValue here means no recorded position or
                                        // direction yet.
                                        ptcl.prev_pos.x = 3.402823E+38f;
                                        ptcl.move_dir.x = 3.402823E+38f;
                                    }
                                }
                            }
                        }
                        this.m_emit_frame += 2f;
                    }
                }
            }
            this.UpdateParticles(elapsed_frame);
        }

        /// <summary>
        /// Ages, moves and redraws each live spark; with elapsed_frame 0 or less nothing ages or
        /// moves, and sparks are only redrawn.
        /// </summary>
        private void UpdateParticles(float elapsed_frame)
        {
            Vector3 position;
            Vector3 scale;
            Vector3 pos;
            Vector3 side;
            Vector3 dir;
            Quaternion rotation;
            rymMatrix3x3 matrix;
            bool use_scale = base.GetTRS(out position, out rotation, out scale, out matrix, out pos, out side, out dir);
            bool advance = elapsed_frame > 0f;
            Color clr = this.m_plug.real_color;
            Color color = new Color();
            this.m_update_color = true;
            color.r = clr.r;
            color.a = clr.a;
            Vector3 size = new Vector3(1f, 1f, 1f);
            Color[] colors = this.m_colors;
            foreach (Block block in this.m_blocks)
            {
                if (block == null)
                {
                    break;
                }
                // Empty blocks are skipped; rest counts the live sparks left, so the slot loop can
                // stop early.
                if (block.use_count <= 0)
                {
                    continue;
                }
                int rest = block.use_count;
                for (int i = 15; i >= 0; i--)
                {
                    float rate;
                    float delta;
                    Ptcl ptcl = block.ptcls[i];
                    if (ptcl.frame == 3.402823E+38f)
                    {
                        continue;
                    }
                    // Slot i's 4 vertices start at idx_top + i * 4.
                    int idx_top = block.idx_top + (i << 2);
                    if (advance)
                    {
                        // A negative frame is a late spark's first step: it jumps to frame
                        // over_frame and moves that far instead of by elapsed_frame. Example: -3
                        // becomes 3, with delta 3.
                        if (ptcl.frame >= 0f)
                        {
                            delta = elapsed_frame;
                            ptcl.frame += delta;
                        }
                        else
                        {
                            delta = -ptcl.frame;
                            ptcl.frame = delta;
                        }
                        // Expired: clear the quad, free the slot and undo the counts added when it
                        // was claimed.
                        if (ptcl.frame > ptcl.life)
                        {
                            base.ClearVtx(idx_top);
                            ptcl.frame = 3.402823E+38f;
                            block.use_count--;
                            this.m_active_num--;
                            if (--rest == 0)
                            {
                                break;
                            }
                            continue;
                        }
                        rate = ptcl.frame / ptcl.life;
                        ptcl.pos.x += ptcl.speed.x * delta;
                        ptcl.pos.y += ptcl.speed.y * delta;
                        ptcl.pos.z += ptcl.speed.z * delta;
                    }
                    else
                    {
                        rate = ptcl.frame / ptcl.life;
                    }
                    // Size shrinks with rate squared. Example: rate 0.5 gives w 0.25 and width 1 -
                    // 0.5 * 0.25 = 0.875, so size.x = 0.025 * 0.875 = 0.021875.
                    float w = rate;
                    w *= w;
                    float width = ptcl.w0 + ((ptcl.w1 - ptcl.w0) * w);
                    float height = ptcl.w2 + ((ptcl.w3 - ptcl.w2) * w);
                    size.x = 0.025f * width;
                    size.y = 0.25f * height;
                    float ease = rate;
                    // ease = rate * (2 - rate) moves green from 0.753425 to 0.502935 and blue from
                    // 0.502935 to 0; at rate 0.5, ease 0.75 gives green 0.565558 and blue
                    // 0.125734.
                    ease = -ease * (ease - 2f);
                    float green = 0.753425f + (-0.25049f * ease);
                    float blue = 0.502935f + (-0.502935f * ease);
                    color.g = clr.g * green;
                    color.b = clr.b * blue;
                    if (use_scale)
                    {
                        pos.x = ptcl.pos.x * scale.x;
                        pos.y = ptcl.pos.y * scale.y;
                        pos.z = ptcl.pos.z * scale.z;
                    }
                    else
                    {
                        pos = ptcl.pos;
                    }
                    matrix.GetRotate(out pos, ref pos);
                    pos.x += position.x;
                    pos.y += position.y;
                    pos.z += position.z;
                    float frame = ptcl.frame;
                    // Fall is derived from age, not stored: frame * (frame + 1) / 2 steps of
                    // 0.004. Example: frame 10 gives 55, a drop of 0.22.
                    float fall = (frame * 0.5f) * (frame + 1f);
                    pos.y += fall * -0.004f;
                    // The first draw only records the position relative to the emitter; no
                    // vertices are written until a direction exists.
                    if (ptcl.prev_pos.x == 3.402823E+38f)
                    {
                        ptcl.prev_pos = pos - position;
                        if (--rest == 0)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // This is the movement since prev_pos, with both measured relative to the
                        // emitter position, so translating the emitter alone does not turn the
                        // streak.
                        dir.x = (pos.x - position.x) - ptcl.prev_pos.x;
                        dir.y = (pos.y - position.y) - ptcl.prev_pos.y;
                        dir.z = (pos.z - position.z) - ptcl.prev_pos.z;
                        float len = (dir.x * dir.x) + (dir.y * dir.y) + (dir.z * dir.z);
                        // A squared length of 0.0001 is a move of 0.01. Below it prev_pos is kept,
                        // so small moves add up, and the last direction is reused; if there is
                        // none yet, nothing is drawn.
                        if (len > 0.0001f)
                        {
                            len = 1f / Mathf.Sqrt(len);
                            dir.x *= len;
                            dir.y *= len;
                            dir.z *= len;
                            ptcl.move_dir = dir;
                            ptcl.prev_pos = pos - position;
                        }
                        else if (ptcl.move_dir.x != 3.402823E+38f)
                        {
                            dir = ptcl.move_dir;
                        }
                        else
                        {
                            if (--rest == 0)
                            {
                                break;
                            }
                            continue;
                        }
                        // side = cross(dir, to camera), normalized, lies across both the motion
                        // and the view line, so the streak faces the camera along its path.
                        if ((dir.x == 0f) && ((dir.y == 0f) && (dir.z == 0f)))
                        {
                            side = rymFXObject._cam_right;
                        }
                        else
                        {
                            float to_cam_x = rymFXObject._cam_pos.x - pos.x;
                            float to_cam_y = rymFXObject._cam_pos.y - pos.y;
                            float to_cam_z = rymFXObject._cam_pos.z - pos.z;
                            side.x = (dir.y * to_cam_z) - (to_cam_y * dir.z);
                            side.y = (dir.z * to_cam_x) - (to_cam_z * dir.x);
                            side.z = (dir.x * to_cam_y) - (to_cam_x * dir.y);
                            side.Normalize();
                        }
                        pos.x -= position.x;
                        pos.y -= position.y;
                        pos.z -= position.z;
                        float side_len = size.x * scale.x;
                        float dir_len = size.y * scale.y;
                        // The quad is shifted 0.4 * dir_len along dir and is passed relative to
                        // the emitter position. Example: height factor 1 and scale 1 give dir_len
                        // 0.25 and offset 0.1.
                        float offset = 0.4f * dir_len;
                        pos.x += dir.x * offset;
                        pos.y += dir.y * offset;
                        pos.z += dir.z * offset;
                        side.x *= side_len;
                        side.y *= side_len;
                        side.z *= side_len;
                        dir.x *= dir_len;
                        dir.y *= dir_len;
                        dir.z *= dir_len;
                        base.SetVtxPos(idx_top, ref pos, ref side, ref dir);
                        rymFXParticle2Base.SetVtxColor(colors, idx_top, ref color);
                        // Stop once the block's last live spark is handled.
                        if (--rest == 0)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds 16 slots; idx_top is the first vertex index, and use_count is the number of slots
        /// whose frame is not float.MaxValue.
        /// </summary>
        private class Block
        {
            public int idx_top;
            public EeL_btl_bike_spark_01p0.Ptcl[] ptcls = new EeL_btl_bike_spark_01p0.Ptcl[0x10];
            public int use_count;

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 0x10; i++)
                {
                    this.ptcls[i] = new EeL_btl_bike_spark_01p0.Ptcl();
                }
            }
        }

        private class Ptcl
        {
            /// <summary>
            /// Age in frames; float.MaxValue marks a free slot, and a negative value marks a spark
            /// not stepped yet.
            /// </summary>
            public float frame = 3.402823E+38f;
            public Vector3 init_pos;
            public float life;
            public Vector3 move_dir;
            public Vector3 pos;
            public Vector3 prev_pos;
            public Vector3 speed;
            public float w0;
            public float w1;
            public float w2;
            public float w3;

            public Ptcl()
            {
            }
        }
    }
}
