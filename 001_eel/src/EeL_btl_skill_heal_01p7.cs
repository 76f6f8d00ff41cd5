/*
 * Drives an emitter whose particles spawn on a ring of radius 0.6 around the emitter. They push
 * outward while slowing to a stop, drift along the emitter's rotated y axis, and are drawn as
 * quads stretched along their motion. Update runs UpdateEffect, which emits a batch every 2 frames
 * while the plug is enabled and CanEmit allows, and then UpdateBlocks, which ages and moves the
 * live particles and writes their quads, UVs and colours. Update then copies vertices and UVs into
 * the mesh. A slot is free when its frame is FLOAT_MAX, and the Block use counts and m_active_num
 * must change in step with those marks.
 */
namespace eel {
    using System;
    using rhyme;
    using UnityEngine;
    using UnityEngine.Rendering;

    internal class EeL_btl_skill_heal_01p7 : rymFXParticle2Base
    {
        /// <summary>
        /// FLOAT_MAX is an "unset" sentinel in four places: a free slot's frame, prev_pos.x and
        /// move_dir.x before anything is recorded, and base_scl.x when the emitter scale is 1.
        /// FLOAT_EPSILON is the tolerance for treating a scale axis as exactly 1.
        /// </summary>
        static class Consts { public const float FLOAT_MAX = float.MaxValue, FLOAT_EPSILON = 0.000001f; }
        /// <summary>
        /// Per-particle state. pos is the local position before rotation, speed is its unit outward
        /// direction, frame is the age (negative right after spawning, FLOAT_MAX when free) and
        /// life is the age at which it dies. fv0 and fv1 are drift vectors fixed at spawn, w0 and
        /// w1 are the start and end speed factors, and unique holds random bits that choose UV
        /// mirroring.
        /// </summary>
        class Ptcl
        {
            public Vector3 pos = new Vector3();
            public Vector3 init_pos = new Vector3();
            public float frame = Consts.FLOAT_MAX;
            public float life = 0;
            public Vector3 speed = new Vector3();
            public float scale_x = 0;
            public float scale_y = 0;
            public uint unique = 0;
            public Vector3 prev_pos = new Vector3();
            public Vector3 move_dir = new Vector3();

            public Vector3 fv0 = new Vector3();
            public Vector3 fv1 = new Vector3();
            public float w0 = 0;
            public float w1 = 0;
        }

        /// <summary>
        /// Fixed group of 16 slots. Slot i owns the 4 vertices starting at idx_top + 4 * i, and
        /// use_count counts occupied slots so UpdateBlocks can stop scanning early.
        /// </summary>
        class Block
        {
            public int use_count = 0;
            public int idx_top = 0;
            public Ptcl[] ptcls = new Ptcl[16];

            public Block(int idx)
            {
                idx_top = idx;
                for (var i = 0; i < 16; ++i)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        };

        /// <summary>
        /// Only one block exists, so at most 16 particles live at once; the slot search wraps
        /// find_y back to 0 at 1 to match.
        /// </summary>
        private Block[] m_blocks = new Block[1];

        public EeL_btl_skill_heal_01p7()
            : base(7)
        {
        }

        /// <summary>
        /// Must run before the first Update, since m_blocks holds null until the loop below fills
        /// it.
        /// </summary>
        public override void Init()
        {
            m_max_ptcl_num = 8;

            // All four UVs start at zero; UpdateBlocks writes per-particle UVs every frame, which
            // is why Update also copies m_mesh.uv.
            var uvs = new Vector2[]
            {
                new Vector2(),
                new Vector2(),
                new Vector2(),
                new Vector2(),
            };
            InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);

            for (var i = 0; i < 1; ++i)
            {
                // Block i starts at vertex i * 64, which is 16 slots times 4 vertices.
                m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(
            Camera camera,
            float elapsed_frame
            )
        {
            // Emission and simulation run first so that the vertex and UV arrays copied into the
            // mesh hold this frame's values.
            UpdateEffect(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        private void UpdateEffect(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            var prg_frame = cur_frame - m_plug.start;
            bool is_enable = m_plug.IsEnable(cur_frame);

            if (is_enable && CanEmit())
            {
                // m_emit_frame counts down to the next batch; once it is zero or below, its
                // negated value is how many frames late that batch is.
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0)
                {
                    var base_pos = m_plug.transform.position;
                    var base_rot = m_plug.transform.rotation;
                    var base_rotmat = new rymMatrix3x3();
                    base_rotmat.FromQuaternion(ref base_rot);
                    var base_scl = m_plug.transform.lossyScale;
                    // When the world scale is 1 on every axis within FLOAT_EPSILON, base_scl.x is
                    // set to FLOAT_MAX so the drift vectors below skip the scale multiply.
                    if (Mathf.Abs(1 - base_scl.x) < Consts.FLOAT_EPSILON &&
                        Mathf.Abs(1 - base_scl.y) < Consts.FLOAT_EPSILON &&
                        Mathf.Abs(1 - base_scl.z) < Consts.FLOAT_EPSILON
                        )
                    {
                        base_scl.x = Consts.FLOAT_MAX;
                    }

                    // Each pass emits one batch and adds the 2-frame interval, so a long
                    // elapsed_frame catches up with several batches. For example, m_emit_frame of
                    // -5 emits batches 5, 3 and 1 frames late and ends at 1.
                    while (m_emit_frame <= 0)
                    {
                        var emit_frame = prg_frame;
                        var emit_phase = emit_frame / m_plug.frame_num;

                        var rndval = 2.0f + m_rand.GetFloatSymmetry(1);
                        // The 0.1 bias before truncation decides the particle count. For example,
                        // rndval 1.95 becomes 2.05 and emits 2, while 1.85 becomes 1.95 and emits
                        // 1.
                        var emit_num = (int)(rndval + 0.1f);
                        if (emit_num > 0)
                        {
                            // Lateness of this batch in frames; every particle in it starts
                            // already aged by this amount.
                            var prev_emit_frame = -m_emit_frame;
                            while (emit_num > 0)
                            {
                                // begin_frame becomes the particle's life, so a particle whose
                                // lateness already exceeds it is never spawned.
                                var begin_frame = 24 + m_rand.GetFloatSymmetry(8);

                                if (prev_emit_frame <= begin_frame)
                                {
                                    // Searches from the saved cursor m_find_x/m_find_y for a slot
                                    // whose frame is FLOAT_MAX and counts it in use_count and
                                    // m_active_num at once. If no slot is free, ptcl stays null
                                    // and this particle is dropped while emit_num still counts
                                    // down.
                                    Ptcl ptcl = null;
                                    var find_x = m_find_x;
                                    var find_y = m_find_y;
                                    for(var l = 16; l>0;)
                                    {
                                        Block b = m_blocks[find_y];
                                        while (find_x < 16)
                                        {
                                            if (b.ptcls[find_x].frame == Consts.FLOAT_MAX)
                                            {
                                                ptcl = b.ptcls[find_x];
                                                ++b.use_count;
                                                ++m_active_num;
                                                m_find_x = find_x + 1;
                                                m_find_y = find_y;
                                                l = 0;
                                                break;
                                            }
                                            else
                                            {
                                                ++find_x;
                                                --l;
                                            }
                                        }
                                        find_x = 0;
                                        if (++find_y >= 1)
                                        {
                                            find_y = 0;
                                        }
                                    }
                                    m_find_x = find_x;
                                    m_find_y = find_y;
                                    if (ptcl != null)
                                    {
                                        ptcl.life = begin_frame;
                                        // The negated lateness marks a fresh spawn: on its first
                                        // UpdateBlocks pass the sign flips and the lateness is
                                        // used as the step instead of elapsed_frame. For example,
                                        // a batch 3 frames late starts at -3 and is simulated as 3
                                        // frames old. Zero lateness gives 0, which ages normally.
                                        ptcl.frame = -prev_emit_frame;
                                        ptcl.init_pos = base_pos;

                                        var r0 = new Vector3();
                                        // fv0 is (0, 0.005, 0) turned by the emitter rotation at
                                        // spawn time. It keeps that rotation even if the emitter
                                        // turns later, and acts as an acceleration in the frame *
                                        // (frame + 1) / 2 drift term.
                                        base_rotmat.GetRotate(out r0, 0, (float)0.005, 0);
                                        ptcl.fv0 = r0;
                                        // The emitter's world scale is applied only when it was
                                        // not flagged as unit scale above.
                                        if (base_scl.x != Consts.FLOAT_MAX)
                                        {
                                            ptcl.fv0.x *= base_scl.x;
                                            ptcl.fv0.y *= base_scl.y;
                                            ptcl.fv0.z *= base_scl.z;
                                        }

                                        var r2 = new Vector3();
                                        // fv1 is (0, 0.1, 0) rotated the same way and acts as a
                                        // constant per-frame drift velocity.
                                        base_rotmat.GetRotate(out r2, 0, (float)0.1, 0);
                                        ptcl.fv1 = r2;
                                        if (base_scl.x != Consts.FLOAT_MAX)
                                        {
                                            ptcl.fv1.x *= base_scl.x;
                                            ptcl.fv1.y *= base_scl.y;
                                            ptcl.fv1.z *= base_scl.z;
                                        }

                                        // position
                                        var rnd1 = m_rand.GetFloat(2 * Mathf.PI);
                                        // Start on a circle of radius 0.6 in the local XY plane at
                                        // a random angle; an angle of 0 gives (0, 0.6, 0).
                                        ptcl.pos.x = (rymSinCos.Sin(rnd1)) * 0.6f;
                                        ptcl.pos.y = (rymSinCos.Cos(rnd1)) * 0.6f;
                                        ptcl.pos.z = 0;

                                        // speed is the unit radial direction, so outward motion
                                        // heads straight away from the ring's center.
                                        ptcl.speed = ptcl.pos;
                                        ptcl.speed.Normalize();

                                        {
                                            // The same random offset goes to both axes, so width
                                            // and height vary together; an offset of +0.05 gives
                                            // 0.25 by 1.05.
                                            var rnd = m_rand.GetFloatSymmetry((float)0.1);
                                            ptcl.scale_x = 0.2f + rnd;
                                            ptcl.scale_y = 1.0f + rnd;
                                        }

                                        // Only bits 16 and 17 of unique are read, to mirror the
                                        // quad's U and V.
                                        ptcl.unique = m_rand.GetUIntMax();

                                        // w0 is the speed factor at birth and w1 the factor at
                                        // death; UpdateBlocks eases from one to the other along
                                        // the life.
                                        ptcl.w0 = (float)0.05 + m_rand.GetFloatSymmetry((float)0.02);
                                        ptcl.w1 = 0;

                                        // These sentinels mean no position or direction has been
                                        // recorded yet, and UpdateBlocks draws nothing for the
                                        // particle until a direction exists.
                                        ptcl.prev_pos.x = Consts.FLOAT_MAX;

                                        ptcl.move_dir.x = Consts.FLOAT_MAX;
                                    }
                                }
                                --emit_num;
                            }
                        }
                        m_emit_frame += 2;
                    }
                }
            }

            // The simulation runs even when emission is off, so live particles still finish their
            // lives.
            UpdateBlocks(elapsed_frame);
        }

        private void UpdateBlocks(float elapsed_frame)
        {
            Vector3 base_pos, base_vscl, pos, h, dir;
            Quaternion base_rot;
            rymMatrix3x3 base_rotmat;
            // GetTRS supplies the emitter's world position, rotation matrix and scale; when it
            // returns true, the local position is multiplied by base_vscl below.
            bool s1 = GetTRS(out base_pos, out base_rot, out base_vscl, out base_rotmat, out pos, out h, out dir);

            // With zero elapsed time, particles are neither aged nor moved, but their quads are
            // still rebuilt from the current state.
            bool has_elapsed_frame = elapsed_frame > 0;

            // uv_on and uv_off are the two corner values; each particle picks their order per
            // axis.
            var uv_on = new Vector2(0, 0);
            var uv_off = new Vector2(1, 1);
            var m_uv0 = new Vector2();
            var m_uv1 = new Vector2();
            Color base_color = m_plug.real_color;
            Color m_color = new Color();
            m_update_color = true;
            m_color.a = base_color.a;

            var scl = new Vector3(1, 1, 1);

            Vector2[] uvs = m_uvs;
            Color[] cols = m_colors;

            foreach (var b in m_blocks)
            {
                if (b == null)
                    break;

                if (b.use_count > 0)
                {
                    // c_max is the number of live particles still to visit in this block. Every
                    // path for a live slot decrements it, so the scan stops right after the last
                    // one instead of touching all 16 slots.
                    var c_max = b.use_count;

                    for (var i = 15; i >= 0; --i)
                    {
                        var ptcl = b.ptcls[i];
                        if (ptcl.frame == Consts.FLOAT_MAX)
                            continue;
                        // Slot i starts at vertex idx_top + 4 * i; slot 3 of block 0 uses vertices
                        // 12 to 15.
                        var offset = b.idx_top + (i << 2);
                        float l0;
                        if (has_elapsed_frame)
                        {
                            float step;
                            // A non-negative frame ages by elapsed_frame; a negative one is a
                            // fresh spawn whose lateness becomes both its age and its first step.
                            if (ptcl.frame >= 0)
                            {
                                step = elapsed_frame;
                                ptcl.frame += step;
                            }
                            else
                            {
                                step = ptcl.frame = -ptcl.frame;
                            }
                            // Past its life, the particle's vertices are cleared and its slot is
                            // freed by restoring FLOAT_MAX, with use_count and m_active_num kept
                            // in step.
                            if (ptcl.frame > ptcl.life)
                            {
                                ClearVtx(offset);
                                ptcl.frame = Consts.FLOAT_MAX;
                                --b.use_count;
                                --m_active_num;
                                if (--c_max == 0)
                                {
                                    break;
                                }
                                continue;
                            }

                            var frame = ptcl.frame;
                            // l0 is the fraction of life used; frame 12 of a 24-frame life gives
                            // 0.5.
                            l0 = frame / ptcl.life;
                            //y[0.0, 1.0] = -x(x - 2) ([0.0, 1.0] -> [0.0, 1.0])
                            var x = l0;
                            x = -x * (x - 2);
                            // Speed eases from w0 down to w1 = 0 along the curve. With w0 = 0.05
                            // and l0 = 0.5 the curve gives 0.75 and the factor is 0.0125, so a
                            // 1-frame step moves the particle 0.0125 outward.
                            var speed = ptcl.w0 + (ptcl.w1 - ptcl.w0) * x;
                            step *= speed;
                            ptcl.pos.x += ptcl.speed.x * step;
                            ptcl.pos.y += ptcl.speed.y * step;
                            ptcl.pos.z += ptcl.speed.z * step;
                        }
                        else
                        {
                            // Without elapsed time only the life fraction is needed, for size and
                            // colour.
                            var frame = ptcl.frame;
                            l0 = frame / ptcl.life;
                        }

                        {
                            var x = l0;
                            //y[0.0, 1.0] = -x(x - 2) ([0.0, 1.0] -> [0.0, 1.0])
                            x = -x * (x - 2);

                            // Both axes shrink from full size to 10% at the end of life; l0 = 0.5
                            // gives 1 - 0.9 * 0.75 = 0.325.
                            var prg_scale = 1.0f + (- 0.9f) * x;
                            var prg_scale_y = 1.0f + (-0.9f) * x;
                            scl.x = ptcl.scale_x * prg_scale;
                            scl.y = ptcl.scale_y * prg_scale_y;

                            // For the first 80% of life, x_r is rescaled to [0, 1): blue falls
                            // from 1.0 to about 0.503 while red and green stay at 0.502935. In the
                            // last 20%, all three fade from 0.502935 to 0; l0 = 0.9 gives x_r =
                            // 0.5 and each channel about 0.251.
                            var x_r = l0;
                            float r, g, bc;
                            if (x_r < 0.8f)
                            {
                                x_r *= 1.25f;
                                r = 0.502935f;
                                g = 0.502935f;
                                bc = 1.0f + (-0.5f + 0.00293545f) * x_r;
                            }
                            else
                            {
                                x_r = (x_r - 0.8f) * 5;
                                r = 0.502935f + (-0.502935f) * x_r;
                                g = 0.502935f + (-0.502935f) * x_r;
                                bc = 0.502935f + (-0.502935f) * x_r;
                            }
                            m_color.r = base_color.r * r;
                            m_color.g = base_color.g * g;
                            m_color.b = base_color.b * bc;
                        }

                        // Bit 16 swaps the U ends and bit 17 swaps the V ends, so each particle
                        // shows one of four mirrorings fixed at spawn.
                        if ((ptcl.unique & 65536) == 0)
                        {
                            m_uv0.x = uv_off.x;
                            m_uv1.x = uv_on.x;
                        }
                        else
                        {
                            m_uv0.x = uv_on.x;
                            m_uv1.x = uv_off.x;
                        }
                        if ((ptcl.unique & 131072) == 0)
                        {
                            m_uv0.y = uv_off.y;
                            m_uv1.y = uv_on.y;
                        }
                        else
                        {
                            m_uv0.y = uv_on.y;
                            m_uv1.y = uv_off.y;
                        }

                        // The local position is scaled when GetTRS asked for it, rotated by the
                        // emitter rotation, then moved to world space.
                        if (s1)
                        {
                            pos.x = ptcl.pos.x * base_vscl.x;
                            pos.y = ptcl.pos.y * base_vscl.y;
                            pos.z = ptcl.pos.z * base_vscl.z;
                        }
                        else
                        {
                            pos = ptcl.pos;
                        }

                        base_rotmat.GetRotate(out pos, ref pos);

                        pos.x += base_pos.x;
                        pos.y += base_pos.y;
                        pos.z += base_pos.z;

                        {
                            var l = ptcl.frame;
                            // Drift from fv0 grows as frame * (frame + 1) / 2. At frame 10 that is
                            // 55, giving 0.275 from fv0 plus 10 * 0.1 = 1.0 from fv1, so 1.275
                            // along the rotated y axis at unit scale.
                            var dist = l * (float)0.5 * (l + 1);
                            //y = 1. / 2x(x + 1)
                            pos.x += dist * ptcl.fv0.x;
                            pos.y += dist * ptcl.fv0.y;
                            pos.z += dist * ptcl.fv0.z;
                        }
                        {
                            var l = ptcl.frame;
                            pos.x += l * ptcl.fv1.x;
                            pos.y += l * ptcl.fv1.y;
                            pos.z += l * ptcl.fv1.z;
                        }

                        {
                            // The first computed position is only recorded, relative to base_pos
                            // so that emitter movement does not count as particle motion; nothing
                            // is drawn for this particle on this frame.
                            if (ptcl.prev_pos.x == Consts.FLOAT_MAX)
                            {
                                ptcl.prev_pos = pos - base_pos;
                                if (--c_max == 0)
                                {
                                    break;
                                }
                                continue;
                            }

                            dir.x = pos.x - base_pos.x - ptcl.prev_pos.x;
                            dir.y = pos.y - base_pos.y - ptcl.prev_pos.y;
                            dir.z = pos.z - base_pos.z - ptcl.prev_pos.z;

                            var d2 = dir.x * dir.x + dir.y * dir.y + dir.z * dir.z;
                            // Only moves longer than 0.01 (0.0001 squared) update the direction
                            // and the stored position. Shorter moves keep accumulating against the
                            // old prev_pos, and the last direction is reused meanwhile. If no
                            // direction exists yet, the particle is skipped.
                            if (d2 > (float)0.0001)
                            {
                                d2 = 1 / Mathf.Sqrt(d2);
                                dir.x *= d2;
                                dir.y *= d2;
                                dir.z *= d2;
                                ptcl.move_dir = dir;
                                ptcl.prev_pos = pos - base_pos;
                            }
                            else
                            {
                                if (ptcl.move_dir.x != Consts.FLOAT_MAX)
                                {
                                    dir = ptcl.move_dir;
                                }
                                else
                                {
                                    if (--c_max == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                            }

                            // h is the quad's side vector: the cross product of the motion
                            // direction and the vector to the camera. The quad therefore stretches
                            // along its motion while its face turns toward the camera. Zero motion
                            // falls back to the camera's right vector.
                            if (dir.x == 0 && dir.y == 0 && dir.z == 0)
                            {
                                h = _cam_right;
                            }
                            else
                            {
                                var c_dir_x = _cam_pos.x - pos.x;
                                var c_dir_y = _cam_pos.y - pos.y;
                                var c_dir_z = _cam_pos.z - pos.z;
                                h.x = (dir.y * c_dir_z - c_dir_y * dir.z);
                                h.y = (dir.z * c_dir_x - c_dir_z * dir.x);
                                h.z = (dir.x * c_dir_y - c_dir_x * dir.y);
                                h.Normalize();
                            }
                        }

                        // Vertex positions are written relative to base_pos.
                        pos.x -= base_pos.x;
                        pos.y -= base_pos.y;
                        pos.z -= base_pos.z;
                        var scl_x = scl.x * base_vscl.x;
                        var scl_y = scl.y * base_vscl.y;
                        {
                            // Moves the quad's center ahead along the motion by 0.6 of its scaled
                            // height.
                            var dy = (float)0.60 * scl_y;
                            pos.x += dir.x * dy;
                            pos.y += dir.y * dy;
                            pos.z += dir.z * dy;
                        }
                        // h is scaled by the width and dir by the height, and SetVtxPos builds the
                        // quad from them and pos.
                        h.x *= scl_x;
                        h.y *= scl_x;
                        h.z *= scl_x;
                        dir.x *= scl_y;
                        dir.y *= scl_y;
                        dir.z *= scl_y;
                        SetVtxPos(offset, ref pos, ref h, ref dir);
                        rymFXParticle2Base.SetVtxUV(uvs, offset, ref m_uv0, ref m_uv1);
                        rymFXParticle2Base.SetVtxColor(cols, offset, ref m_color);

                        if (--c_max == 0)
                        {
                            break;
                        }
                    }
                }
            }
        }
    };
}
