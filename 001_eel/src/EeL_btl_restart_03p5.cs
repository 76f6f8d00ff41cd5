/*
 * Plays a repeating effect that emits a quad every 15 frames and gives each quad a 45-frame life.
 * Up to three quads overlap, and each grows to double size, turns once and fades out. Each
 * particle gets random red and green factors at birth, while blue stays at zero. Update runs the
 * emit pass, which claims free slots from the single 16-slot block. The per-frame pass then ages,
 * expires and redraws each slot into the shared vertex, UV and color arrays. Only after both
 * passes are vertices and UVs copied to m_mesh.
 */
using rhyme;
using UnityEngine;

namespace eel {
    class EeL_btl_restart_03p5 : rymFXParticle2Base {
        /// <summary>
        /// π as a float constant, used for the spin and UV rotation.
        /// </summary>
        static class MathU { public const float PI = 3.14159265f; }
        public EeL_btl_restart_03p5() : base(5) {
        }

        public override void Init() {
            // パーティクルの数
            m_max_ptcl_num = 3;

            var color = new Color(0.0f, 0.0f, 0.064579f, 0.0f);
            var uvArray = new Vector2[4];
            SetTwoColors(color, 0.0f, 1.0f);

            // The blue channel of the base tint is zeroed before it is multiplied by real_color.
            InitMesh(16, new Color(1.0f, 1.0f, 0.0f, 1.0f) * m_plug.real_color, uvArray);

            // Creates the single block at vertex offset 0.
            for (int i = 0; i < 1; i++)
                m_blocks[i] = new Block(i * 64); // EMIT_MAX分のブロック数
        }

        /// <summary>
        /// Vertices and UVs are assigned to m_mesh after the passes have rewritten them.
        /// </summary>
        public override void Update(Camera camera, float elapsed_frame) {
            UpdateInstance(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        private void UpdateInstance(float elapsed_frame, float cur_frame, bool enable_skip) {
            var st_frame = cur_frame - m_plug.start;
            var is_enabled = m_plug.IsEnable(cur_frame);
            if (is_enabled && CanEmit()) {
                // m_emit_frame counts down by the elapsed frames. Each time it reaches zero or
                // below, one emission slot is handled.
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0.0f) {
                    // 移動元座標を基準に出す
                    var source_transform_pos = m_plug.transform.position;

                    // Every 15-frame slot emits, with no count limit. A 45-frame lifetime means
                    // about three particles are alive at once.
                    for (; m_emit_frame <= 0.0f; m_emit_frame += 15.0f) {
                        float ratio = st_frame / m_plug.frame_num;

                        var ptcl_cur_frame = -m_emit_frame;
                        // An emission overdue by more than 45 frames would already be dead, so it
                        // is skipped.
                        if (ptcl_cur_frame > 45.0f) // 再生時間外
                            continue;

                        Ptcl ptcl = null;

                        // 空きパーティクルを探す
                        var ofs_x = m_find_x;
                        var block_y = m_find_y;
                        // The search may check at most 16 slots, one block, wrapping from the
                        // stored cursor.
                        var block_find_num = 16 * 1; // 16=1ブロック当たりのパーティクルの数

                        // 全ブロック検索
                        while (block_find_num > 0) {
                            var block_cur = m_blocks[block_y];
                            // 1ブロックの中を検索
                            while (ofs_x < 16) {
                                // 空きがあった場合
                                if (block_cur.ptcls[ofs_x].frame == float.MaxValue) {
                                    // Claiming a slot raises both live counts. The update pass
                                    // lowers them on expiry.
                                    ptcl = block_cur.ptcls[ofs_x];
                                    block_cur.use_count++;
                                    m_active_num++;
                                    m_find_x = ofs_x + 1;
                                    m_find_y = block_y;
                                    block_find_num = 0;
                                    break;
                                }

                                ofs_x++;
                                block_find_num--;
                            }

                            // Moves to the next block's first slot. With one block this wraps to
                            // 0.
                            ofs_x = 0;
                            block_y++;
                            if (block_y >= 1)
                                block_y = 0;
                        }

                        m_find_x = ofs_x;
                        m_find_y = block_y;

                        // 空きがなければここで終了
                        if (ptcl == null)
                            continue;

                        // The age is stored negated, so the first update flips it to the overdue
                        // age instead of adding elapsed time.
                        ptcl.frame = -ptcl_cur_frame;
                        ptcl.init_pos = source_transform_pos;
                        ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
                        // Red factor: 1 minus a random amount from m_rand.GetFloat(0.2f), fixed
                        // for the particle's life.
                        ptcl.w0 = 1.0f - m_rand.GetFloat(0.2f);
                        // Green factor: 0.252446 scaled by 1 minus m_rand.GetFloat(0.5f), also
                        // fixed per particle.
                        ptcl.w1 = 0.252446f * (1.0f - m_rand.GetFloat(0.5f));
                    }
                }
            }

            // Aging and expiry run even when emission is off.
            UpdateInstance(elapsed_frame);
        }

        /// <summary>
        /// Fetches the parent transform once per call, then ages, expires or redraws each live
        /// slot. When elapsed_frame is 0 or less, ages stay unchanged.
        /// </summary>
        private void UpdateInstance(float elapsed_frame) {
            var use_scale = GetTRS(out var world_pos, out var world_rot, out var world_scale, out var mat33, out var pos, out var axis_x, out var axis_y);
            var is_move = elapsed_frame > 0.0f;

            var ltChg = new Vector2(-0.125f, -0.125f);
            var rbChg = new Vector2(1.125f, 1.125f);
            var lt = new Vector2();
            var rb = new Vector2();
            var real_color = m_plug.real_color;
            var color = new Color();
            m_update_color = true;

            // Blue is set to 0 once and never rewritten, so every particle has no blue.
            color.b = 0.0f;

            Quaternion rot = new Quaternion();
            Vector3 scaleChg = new Vector3(1.0f, 1.0f, 1.0f);

            var m_uvs = this.m_uvs;
            var m_colors = this.m_colors;

            foreach (var block_cur in m_blocks) {
                // nullに遭遇したらその先は無い
                if (block_cur == null)
                    break;
                if (block_cur.use_count <= 0)
                    continue;

                // Counts the live slots still to visit. The loop breaks at 0.
                var use_cnt = block_cur.use_count;
                for (var j = 15; j >= 0; j--) {
                    var ptcl = block_cur.ptcls[j];
                    if (ptcl.frame == float.MaxValue)
                        continue;
                    // Each particle owns four vertices, so slot j starts at idx_top + 4·j.
                    var ofs = block_cur.idx_top + (j << 2);

                    float t;
                    if (is_move) {
                        t = ptcl.frame;
                        if (ptcl.frame >= 0.0f)
                            t = (ptcl.frame += elapsed_frame);
                        else {
                            t = -ptcl.frame;
                            ptcl.frame = t;
                        }

                        // Past 45 frames, the quad is cleared and the slot is freed. Both live
                        // counts drop to match.
                        if (ptcl.frame > 45.0f) // プレーン寿命
                        {
                            // 追加前に死んだらここで終わり
                            ClearVtx(ofs);

                            ptcl.frame = float.MaxValue;
                            block_cur.use_count--;
                            m_active_num--;
                            if (--use_cnt == 0)
                                break;
                            continue;
                        }
                    } else {
                        t = ptcl.frame;
                    }

                    // Normalized age. For example, t = 22.5 gives ratio 0.5.
                    float ratio = t * 1.0f / 45.0f;

                    // 拡縮
                    {
                        float rot_deg = ratio * MathU.PI * 2;
                        // The angle is negated, so the spin runs from 0 to -2π over the lifetime.
                        rymUtil.QuaternionZXY(out rot, -rot_deg, 0, 0); // 回転

                        // Size grows linearly to double. Ratio 0.5 gives 1.5, a quad of 168 by 156
                        // before world scale.
                        float scx = 1.0f + ratio;
                        float scy = 1.0f + ratio;
                        scaleChg.x = 112.0f * (scx);
                        scaleChg.y = 104.0f * (scy);
                    }

                    // カラー
                    {
                        // Red and green use the particle's random factors and do not change with
                        // age. Alpha falls linearly from full at birth to 0 at 45 frames.
                        var cr = ptcl.w0;
                        var g = ptcl.w1;
                        color.r = real_color.r * cr;
                        color.g = real_color.g * g;

                        // アルファ
                        float alpha = 1.0f - ratio;
                        color.a = real_color.a * alpha;
                    }

                    // UV
                    lt.x = ltChg.x;
                    rb.x = rbChg.x;
                    lt.y = ltChg.y;
                    rb.y = rbChg.y;

                    // 頂点調整
                    if (use_scale) {
                        // The offset is scaled by world scale only when GetTRS reports it in use,
                        // then rotated by the parent matrix.
                        pos.x = ptcl.pos.x * world_scale.x;
                        pos.y = ptcl.pos.y * world_scale.y;
                        pos.z = ptcl.pos.z * world_scale.z;
                    } else
                        pos = ptcl.pos;

                    mat33.GetRotate(out pos, ref pos); // 親行列で回転
                    // Combines the spin with the world rotation before Rot2Vec derives the quad's
                    // edge axes.
                    rymUtil.QuaternionMul(ref rot, ref world_rot);
                    pos.x += world_pos.x;
                    pos.y += world_pos.y;
                    pos.z += world_pos.z;
                    Rot2Vec(out axis_x, out axis_y, ref rot);
                    pos.x -= world_pos.x;
                    pos.y -= world_pos.y;
                    pos.z -= world_pos.z;

                    // Edge axes are stretched by the animated size times world scale.
                    var sc_x = scaleChg.x * world_scale.x;
                    var sc_y = scaleChg.y * world_scale.y;
                    axis_x.x *= sc_x;
                    axis_x.y *= sc_x;
                    axis_x.z *= sc_x;
                    axis_y.x *= sc_y;
                    axis_y.y *= sc_y;
                    axis_y.z *= sc_y;
                    SetVtxPos(ofs, ref pos, ref axis_x, ref axis_y);

                    // UV回転
                    {
                        var rot_deg = ratio * MathU.PI * 2;
                        // -rot_deg is passed, so the UV rotation value runs from 0 to -2π, the
                        // same as the spin.
                        SetVtxUVRot(m_uvs, ofs, -rot_deg, ref lt, ref rb);
                        SetVtxColor(m_colors, ofs, ref color);
                    }

                    if (--use_cnt == 0)
                        break;
                }
            }
        }

        private class Ptcl {
            public Vector3 pos;
            public Vector3 init_pos;
            /// <summary>
            /// Random color factors set at emission and read every frame.
            /// </summary>
            public float w0, w1;
            /// <summary>
            /// float.MaxValue marks a free slot. A negative value marks a particle emitted but not
            /// yet aged.
            /// </summary>
            public float frame = float.MaxValue;
        }

        // パーティクルはブロック単位で管理する
        private class Block {
            /// <summary>
            /// Live slots in this block. The update pass skips the block at 0.
            /// </summary>
            public int use_count;
            /// <summary>
            /// First vertex index of this block in the shared arrays.
            /// </summary>
            public int idx_top;
            public Ptcl[] ptcls = new Ptcl[16];

            public Block(int idx) {
                idx_top = idx;
                for (int i = 0; i < 16; i++)
                    ptcls[i] = new Ptcl();
            }
        }

        /// <summary>
        /// One block of 16 slots makes up the whole pool.
        /// </summary>
        private Block[] m_blocks = new Block[1];
    }
}
