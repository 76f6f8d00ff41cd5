/*
 * Draws short flashes. Each particle is a randomly rolled, randomly sized quad centred on the mesh
 * origin that grows by half and shifts colour over exactly 6 frames, then vanishes. Update runs
 * UpdateCore each frame with the effect's current frame. UpdateCore claims free slots from one
 * block of 16 while the plug is enabled, then calls Part to age every live slot and write its four
 * vertices. Each slot owns a fixed group of four vertices, so freed slots are cleared with
 * ClearVtx rather than packed, and Update finally pushes m_verts to the mesh.
 */
using UnityEngine;

namespace eel
{
    internal class EeL_btl_item_get_02p0 : rhyme.rymFXParticle2Base
    //ブロックの一小片(パーティクル)
    {
        /// <summary>
        /// Slot state: a frame equal to float.MaxValue is free, a negative frame marks a newborn
        /// not yet aged, and anything else is the age in frames; scale_x and scale_y are the quad's
        /// base size.
        /// </summary>
        private class Ptcl
        {
            public float frame = float.MaxValue;

            public UnityEngine.Vector3 pos;

            public UnityEngine.Vector3 init_pos;

            public UnityEngine.Quaternion rot;

            public float scale_x;
            public float scale_y;
        }

        /// <summary>
        /// idx_top is the block's first vertex index, and slot t uses the four vertices starting at
        /// idx_top + t * 4.
        /// </summary>
        private class Block
        {
            public int use_count = 0;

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

        //--------

        private Block[] m_blocks = new Block[1];

        //--------

        public EeL_btl_item_get_02p0() : base(0) { }

        //--------

        public override void Init()
        {
            // Sets the particle cap to 3; the block still holds 16 slots.
            m_max_ptcl_num = 3;
            UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[4]{
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 1, 0 ),
				new UnityEngine.Vector2( 0, 1 ),
				new UnityEngine.Vector2( 1, 1 ),
			};
            InitMesh(16, UnityEngine.Color.white * m_plug.real_color, uvs);

            // 大きな四角を分割
            for (int i = 0; i < 1; ++i)
            {
                // The single block starts at vertex 0 because i is 0.
                m_blocks[i] = new Block(i * 64);
            }
        }

        //--------

        public override void Update(UnityEngine.Camera camera, float elapsed_frame)
        {
            // 既存manager流用で作成
            UpdateCore(elapsed_frame, m_fx.GetCurFrame(), true);

            // Part writes vertex positions into m_verts; assigning the array back is what makes
            // the mesh show them.
            m_mesh.vertices = m_verts;  // update mesh
        }

        private void UpdateCore(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            // Warning!:cur_frameをそのままms単位にしようとしないこと。
            float ptcl_cur_frame = cur_frame - m_plug.start;
            // Emission happens only while the plug reports itself enabled at this frame.
            bool is_active = (m_plug.IsEnable(cur_frame));

            // aggregate発生
            if (is_active && CanEmit())
            {
                // まだ出現するなら
                m_emit_frame -= elapsed_frame;
                // One particle is emitted per 2 frames of timer deficit, so a long step emits
                // several, each with cur_frame0 set to how far back it was due.
                if (m_emit_frame <= 0.0f)
                {
                    UnityEngine.Vector3 init_pos = m_plug.transform.position;
                    // よくよく考えると、放射状に出す場合は1フレームで複数出してよい(ランダム方向なので)
                    for (; m_emit_frame <= 0.0f; m_emit_frame += 2.0f)
                    {
                        float total_cur_frame = ptcl_cur_frame;
                        float frame_ratio = total_cur_frame / m_plug.frame_num;

                        // 出し始め 〜 出し終わりまで
                        float cur_frame0 = -m_emit_frame;
                        // A backlog over the 6-frame lifetime means the particle would already be
                        // gone, so no slot is claimed.
                        if (cur_frame0 <= 6.0f)
                        {
                            // 空きを探す
                            Ptcl p = null;
                            int find_x = m_find_x;
                            int find_y = m_find_y;
                            // Up to 16 slots are scanned from the saved search position, wrapping
                            // back to block 0.
                            for (int schedule = 16; schedule > 0; )
                            {
                                Block block = m_blocks[find_y];

                                for (; find_x < 16; ++find_x)
                                {
                                    if (block.ptcls[find_x].frame == float.MaxValue)
                                    {
                                        p = block.ptcls[find_x];
                                        ++block.use_count;
                                        ++m_active_num;
                                        m_find_x = find_x + 1; m_find_y = find_y;
                                        schedule = 0;
                                        break;
                                    }
                                    --schedule;
                                }

                                find_x = 0;
                                if (++find_y >= 1) find_y = 0;
                            }
                            m_find_x = find_x;
                            m_find_y = find_y;

                            // With all slots busy the particle is dropped; the loop's increment
                            // still pays back 2 frames of timer.
                            if (p == null)
                            {
                                // 既に全部発動中なら見捨てる
                                continue;
                            }

                            // The negated backlog is turned into the starting age on the first
                            // Part pass.
                            p.frame = -cur_frame0;

                            p.init_pos = init_pos;

                            // The position stays zero for the particle's whole life because Part
                            // never moves it, so every quad sits at the mesh origin.
                            p.pos.x = p.pos.y = p.pos.z = 0.0f;

                            float rot_radian = m_rand.GetFloatSymmetry(rhyme.rymConst.M_2PI);
                            rhyme.rymUtil.QuaternionZXY(out p.rot, rot_radian, 0, 0);

                            // Base width and height are each 0.5 with a random spread of up to
                            // 0.2, chosen independently, so quads are usually not square.
                            float rx = 0.5f + m_rand.GetFloatSymmetry(0.2f);
                            float ry = 0.5f + m_rand.GetFloatSymmetry(0.2f);
                            p.scale_x = rx;
                            p.scale_y = ry;
                        }
                    }
                }
            }

            // Part runs on every Update, even with no emission, to age and redraw existing slots.
            Part(elapsed_frame);
        }

        void Part(float elapsed_frame)
        {
            UnityEngine.Vector3 mesh_pos;

            UnityEngine.Vector3 pos;
            UnityEngine.Vector3 scale;
            UnityEngine.Quaternion rot;
            rhyme.rymMatrix3x3 m3;

            UnityEngine.Vector3 v_bb_x;
            UnityEngine.Vector3 v_bb_y;

            bool is_scaled;
            // GetTRS supplies the mesh position, scale, rotation matrix m3 and whether offsets
            // take the scale.
            is_scaled = GetTRS(out mesh_pos, out rot, out scale, out m3, out pos, out v_bb_x, out v_bb_y);

            // update_frameのときだけ処理する???
            bool target_update_frame = (elapsed_frame > 0);

            // Red and alpha follow the plug's real colour; green and blue change per particle.
            UnityEngine.Color color = m_plug.real_color;
            UnityEngine.Color vtx_color = new UnityEngine.Color();
            m_update_color = true;

            vtx_color.r = color.r;
            vtx_color.a = color.a;

            UnityEngine.Quaternion ptcl_rot = new UnityEngine.Quaternion();
            UnityEngine.Vector3 size = new UnityEngine.Vector3(1.0f, 1.0f, 1.0f);

            UnityEngine.Vector2[] uvs = m_uvs;
            UnityEngine.Color[] colors = m_colors;
            foreach (Block block in m_blocks)
            {
                if (block == null) break;

                if (block.use_count > 0)
                {
                    // schedule counts the live slots left, so the scan from slot 15 down stops
                    // once all of them have been handled.
                    int schedule = block.use_count;
                    for (int t = 16 - 1; t >= 0; --t)
                    {
                        Ptcl p = block.ptcls[t];

                        if (p.frame != float.MaxValue)
                        {
                            int vtx_i = block.idx_top + t * 4;

                            // パーティクル情報更新
							float frame_ratio, ptcl_cur_frame, total_cur_frame;
                            if (target_update_frame)
                            {
                                // A live particle is aged by the step time; a newborn is instead
                                // set to its backlog from UpdateCore.
                                if (p.frame >= 0)
                                {
                                    ptcl_cur_frame = elapsed_frame;
                                    p.frame += ptcl_cur_frame;
                                }
                                else
                                {
                                    ptcl_cur_frame = -p.frame;
                                    p.frame = ptcl_cur_frame;
                                }

                                // Past 6 frames the slot's four vertices are cleared and the slot
                                // is freed.
                                if (p.frame > 6.0f)
                                {
                                    ClearVtx(vtx_i);  // ここで無効化
                                    p.frame = float.MaxValue;  // ここでも無効化
                                    --block.use_count; --m_active_num;
                                    // 大抵の場合、最後の一個は最大寿命を持つので、これがとても有効になる
                                    if (--schedule == 0) break;
                                    continue;
                                }

                                total_cur_frame = p.frame;
                                // 0.166667 is one sixth, mapping the 0 to 6 frame life onto a 0 to
                                // 1 ratio; frame 3 gives 0.5.
                                frame_ratio = total_cur_frame * 0.166667f;  // 6分の1で0.0f~1.0fになる
                            }
                            else
                            {
                                // パーティクルをそのフレームに進める
                                total_cur_frame = p.frame;
                                frame_ratio = total_cur_frame * 0.166667f;  // 6分の1で0.0f~1.0fになる
                            }

                            ptcl_rot = p.rot;

                            // Size grows linearly to 1.5 times the base; a base of 0.5 at ratio
                            // 0.5 gives 0.625.
                            float s0 = 1.0f + 0.5f * frame_ratio;
                            float s1 = 1.0f + 0.5f * frame_ratio;
                            size.x = p.scale_x * s0;
                            size.y = p.scale_y * s1;

                            float fg, fb;
                            float f = frame_ratio;
                            // Green goes from about 0.879 to 0.753 of the plug green, and blue
                            // from about 0.503 to 0.252 of the plug blue, over the life.
                            fg = 0.878669f + -0.125244f * f;
                            fb = 0.502935f + -0.250489f * f;
                            vtx_color.g = color.g * fg;
                            vtx_color.b = color.b * fb;

                            if (is_scaled)
                            {
                                pos.x = p.pos.x * scale.x;
                                pos.y = p.pos.y * scale.y;
                                pos.z = p.pos.z * scale.z;
                            }
                            else
                            {
                                pos = p.pos;
                            }

                            m3.GetRotate(out pos, ref pos);

                            // Adding mesh_pos and then subtracting it again below leaves pos as
                            // the rotated offset around the mesh position.
                            pos.x += mesh_pos.x;
                            pos.y += mesh_pos.y;
                            pos.z += mesh_pos.z;

                            Rot2VecBB(out v_bb_x, out v_bb_y, ref ptcl_rot);
                            //. mesh partを原点にするには、view_mtx適用分(カメラの移動分)
                            pos.x -= mesh_pos.x;
                            pos.y -= mesh_pos.y;
                            pos.z -= mesh_pos.z;

                            // Billboard axes take the particle size times the plug scale.
                            float sx = size.x * scale.x;
                            float sy = size.y * scale.y;
                            v_bb_x.x *= sx;
                            v_bb_x.y *= sx;
                            v_bb_x.z *= sx;
                            v_bb_y.x *= sy;
                            v_bb_y.y *= sy;
                            v_bb_y.z *= sy;

                            // Vertices go into this slot's fixed four-vertex group, so their place
                            // follows the slot index.
                            SetVtxPos(vtx_i, ref pos, ref v_bb_x, ref v_bb_y);

                            SetVtxColor(colors, vtx_i, ref vtx_color);

                            if (--schedule == 0) break;
                        }
                    }
                }
            }
        }
    }
}
