/*
 * Draws a camera-facing quad 22 units wide over a 60-frame life. Its height grows and then
 * shrinks, and its green and blue drop away until only the plug's red remains. UVs cover only a
 * thin vertical strip of the texture. UpdateEffect checks every 10 frames while enabled but stops
 * spawning once m_emit_count reaches 1. UpdateBlocks ages the particle, frees it after 60 frames,
 * derives its height and colour from the life fraction and writes its quad, and Update copies only
 * vertices into the mesh.
 */
namespace eel {
    using rhyme;
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.Rendering;

    class EeL_btl_slot_double_01p1 : rymFXParticle2Base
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

        public EeL_btl_slot_double_01p1()
            : base(1)
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 6;

            // U spans only 0.5 to 0.51, so the quad shows a thin vertical slice of the texture
            // stretched across its width; these UVs are never rewritten.
            var uvs = new Vector2[]
            {
                new Vector2((float)0.5, 0),
                new Vector2((float)0.51, 0),
                new Vector2((float)0.5, 1),
                new Vector2((float)0.51, 1),
            };

            InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);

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

                        float rndval0 = -m_emit_frame;
                        {
                            // Spawns only while m_emit_count is below 1 and the emission is no
                            // more than 60 frames late, which is the particle's full life.
                            if (rndval0 <= 60 && m_emit_count < 1)
                            {
                                ++m_emit_count;
                                // Finds a free slot from the saved cursor; if none is free, the
                                // particle is dropped after m_emit_count has counted it.
                                Ptcl ptcl = null;
                                var find_x = m_find_x;
                                var find_y = m_find_y;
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

                                    ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
                                }
                            }
                        }

                        // Checks recur every 10 frames, but after the first spawn the count check
                        // blocks any more.
                        m_emit_frame += 10;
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

            m_color.r = base_color.r;
            // Red and alpha follow the plug colour unchanged; green and blue vary per particle.
            m_color.a = base_color.a;

            Vector3 _right;
            Vector3 _up;
            {
                // Camera right and up axes, unscaled. Each particle copies them into h and w
                // before scaling, because the scaling below changes h and w in place.
                Quaternion cam_rot = _cam_rot * new Quaternion(0, 0, 0, 1);
                Rot2Vec(out _right, out _up, ref cam_rot);
            }

            var scl = new Vector3(1, 1, 1);

            Vector2[] uvs = m_uvs;
            Color[] cols = m_colors;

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
                            // Lifetime is fixed at 60 frames; past it, the vertices are cleared
                            // and the slot is freed.
                            if (ptcl.frame > 60)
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
                            // l0 is the fraction of life used; frame 30 gives 0.5.
                            l0 = frame * (1.0f / 60);
                        }
                        else
                        {
                            var frame = ptcl.frame;
                            l0 = frame * (1.0f / 60);
                        }

                        h = _right;
                        w = _up;

                        {
                            // The height factor rises from 0.5 to 1.2 in the first 10% of life,
                            // falls to 0.4 by 25%, then falls to 0 at the end, while the width
                            // stays 22. For example, l0 = 0.175 gives x = 0.5 and scale_y = 0.8, a
                            // height of 17.6 before the emitter scale.
                            var x = l0;
                            float scale_y;
                            if (x < 0.1f)
                            {
                                x *= 10.0f;
                                scale_y = 0.5f + 0.7f * x;
                            }
                            else if (x < 0.25f)
                            {
                                x = (x - 0.1f) * 6.666667f;
                                scale_y = 1.2f + (-0.8f) * x;
                            }
                            else
                            {
                                x = (x - 0.25f) * 1.333333f;
                                scale_y = 0.4f + (-0.4f) * x;
                            }
                            scl.x = 22;
                            scl.y = 22 * scale_y;
                        }

                        {
                            // Colour stays white for the first 20% of life. By 40%, green falls to
                            // 0.252446 and blue to 0, and green then reaches 0 at the end. For
                            // example, l0 = 0.3 gives x = 0.5, green about 0.626 and blue 0.5.
                            var x = l0;
                            float g, bc;
                            if (x < 0.2f)
                            {
                                x *= 5.0f;
                                g = 1.0f;
                                bc = 1.0f;
                            }
                            else if (x < 0.4f)
                            {
                                x = (x - 0.2f) * 5.0f;
                                g = 1.0f + (-0.747554f) * x;
                                bc = 1.0f - x;
                            }
                            else
                            {
                                x = (x - 0.4f) * 1.666667f;
                                g = 0.252446f + (-0.252446f) * x;
                                bc = 0.0f;
                            }
                            m_color.g = base_color.g * g;
                            m_color.b = base_color.b * bc;
                        }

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
                        // The emitter scale multiplies the quad size; a base_vscl.y of 2 doubles
                        // the height.
                        var scl_x = scl.x * base_vscl.x;
                        var scl_y = scl.y * base_vscl.y;
                        h.x *= scl_x;
                        h.y *= scl_x;
                        h.z *= scl_x;
                        w.x *= scl_y;
                        w.y *= scl_y;
                        w.z *= scl_y;
                        // h and w now carry the quad's width and height into SetVtxPos.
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
