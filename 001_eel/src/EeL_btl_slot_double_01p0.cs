/*
 * Shows a camera-facing quad at the emitter's origin, 27 units times the emitter scale, whose
 * green fades away and alpha drops over a 30-frame life. UpdateEffect spawns a particle every 30
 * frames while enabled, until m_emit_count reaches 4. UpdateBlocks ages each live particle, frees
 * it after 30 frames, sets its colour and writes its quad. Update copies only vertices into the
 * mesh, so the UVs set in Init stay as they are.
 */
namespace eel {
    using rhyme;
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.Rendering;

    class EeL_btl_slot_double_01p0 : rymFXParticle2Base
    {
        /// <summary>
        /// A frame of FLOAT_MAX marks a free slot.
        /// </summary>
        static class Consts { public const float FLOAT_MAX = float.MaxValue; }
        class Ptcl
        {
            public Vector3 pos = new Vector3();
            public Vector3 init_pos = new Vector3();
            public float frame = Consts.FLOAT_MAX;
        }

        /// <summary>
        /// 16 slots; slot i owns the 4 vertices from idx_top + 4 * i, and use_count counts occupied
        /// slots.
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

        private Block[] m_blocks = new Block[1];

        public EeL_btl_slot_double_01p0()
            : base(0)
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 1;

            // Full-texture corners; nothing rewrites the mesh UVs later.
            var uvs = new Vector2[]
            {
                new Vector2(0, 0),
                new Vector2(1, 0),
                new Vector2(0, 1),
                new Vector2(1, 1),
            };

            SetTwoColors(new Color(1, 0, 0, 0), 0, 2);

            // The starting vertex colour is yellow times the plug colour; UpdateBlocks overwrites
            // colours per particle.
            InitMesh(16, new Color(1, 1, 0, 1) * m_plug.real_color, uvs);
            for (var i = 0; i < 1; ++i)
            {
                m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(
            Camera camera,
            float elapsed_frame
            )
        {
            UpdateEffect(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
        }

        private void UpdateEffect(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            var prg_frame = cur_frame - m_plug.start;
            bool is_enable = m_plug.IsEnable(cur_frame);

            if (is_enable && CanEmit())
            {
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0)
                {
                    var base_pos = m_plug.transform.position;

                    while (m_emit_frame <= 0)
                    {
                        var emit_frame = prg_frame;
                        var emit_phase = emit_frame / m_plug.frame_num;

                        // rndval0 is how late this emission is in frames. An emission more than 30
                        // frames late would already be past the particle's life, so it is skipped,
                        // and so is any emission once four have been counted.
                        float rndval0 = -m_emit_frame;
                        {
                            if (rndval0 <= 30 && m_emit_count < 4)
                            {
                                ++m_emit_count;
                                Ptcl ptcl = null;
                                var find_x = m_find_x;
                                var find_y = m_find_y;
                                // Finds a free slot from the saved cursor; if none is free, the
                                // particle is dropped even though m_emit_count has already counted
                                // it.
                                for(var l = 16; l> 0;)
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
                                    // A negative frame records the spawn lateness; the first
                                    // update flips it positive and uses it as the age.
                                    ptcl.frame = -rndval0;
                                    ptcl.init_pos = base_pos;

                                    // Every particle sits at the emitter's local origin.
                                    ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
                                }
                            }
                        }

                        // Emission interval is 30 frames; the loop repeats while the countdown is
                        // still overdue.
                        m_emit_frame += 30;
                    }
                }
            }

            UpdateBlocks(elapsed_frame);
        }

        private void UpdateBlocks(float elapsed_frame)
        {
            Vector3 base_pos, base_vscl, pos, h, w;
            Quaternion base_rot;
            rymMatrix3x3 base_rotmat;
            // GetTRS supplies the emitter's world position, rotation matrix and scale; when it
            // returns true, the local position is multiplied by base_vscl.
            bool s1 = GetTRS(out base_pos, out base_rot, out base_vscl, out base_rotmat, out pos, out h, out w);

            bool has_elapsed_frame = elapsed_frame > 0;

            Color base_color = m_plug.real_color;
            Color m_color = new Color();
            m_update_color = true;

            // Red follows the plug colour and blue is always 0; green and alpha are set per
            // particle below.
            m_color.r = base_color.r;
            m_color.b = 0;

            Vector3 _right;
            Vector3 _up;
            {
                // The quad's axes come from the camera rotation, so it faces the camera. They are
                // scaled once to 27 times the emitter's x and y scale and shared by every
                // particle.
                Quaternion cam_rot = _cam_rot * new Quaternion(0, 0, 0, 1);
                Rot2Vec(out _right, out _up, ref cam_rot);
                var sclx = base_vscl.x * 27;
                var scly = base_vscl.y * 27;
                _right *= sclx;
                _up *= scly;
            }

            Vector2[] uvs = m_uvs;
            Color[] cols = m_colors;

            h = _right;
            w = _up;

            foreach (var b in m_blocks)
            {
                if (b == null)
                    break;

                if (b.use_count > 0)
                {
                    var c_max = b.use_count;

                    for (var i = 15; i >= 0; --i)
                    {
                        var ptcl = b.ptcls[i];
                        if (ptcl.frame == Consts.FLOAT_MAX)
                            continue;
                        var offset = b.idx_top + (i << 2);
                        float l0;
                        if (has_elapsed_frame)
                        {
                            if (ptcl.frame >= 0)
                            {
                                ptcl.frame += elapsed_frame;
                            }
                            else
                            {
                                ptcl.frame = -ptcl.frame;
                            }
                            // Lifetime is fixed at 30 frames; past it, the vertices are cleared
                            // and the slot is freed.
                            if (ptcl.frame > 30)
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
                            // l0 is the fraction of life used; frame 15 gives 0.5.
                            l0 = frame * (1.0f / 30);
                        }
                        else
                        {
                            var frame = ptcl.frame;
                            l0 = frame * (1.0f / 30);
                        }

                        var x = l0;
                        //y = -x(x - 2)
                        // x^2
                        x = -x * (x - 2);
                        // Green fades from 0.502935 to 0 along the ease-out curve, while alpha
                        // falls as 1 - l0 squared. At l0 = 0.5 the curve gives 0.75, so green is
                        // about 0.126 of the plug's and alpha 0.75 of it.
                        m_color.g = base_color.g * (0.502935f + (-0.502935f) * x);
                        var x2 = l0;
                        x2 *= x2;
                        m_color.a = base_color.a * (1 - x2);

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

                        // Adding and then removing base_pos leaves the rotated local offset, which
                        // is zero here.
                        pos.x += base_pos.x;
                        pos.y += base_pos.y;
                        pos.z += base_pos.z;

                        pos.x -= base_pos.x;
                        pos.y -= base_pos.y;
                        pos.z -= base_pos.z;
                        // h and w are the shared camera axes set before the loop.
                        SetVtxPos(offset, ref pos, ref h, ref w);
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
