/*
 * Plays a repeating effect that tries to emit a quad every 15 frames. Each quad lives 15 frames
 * while it makes one turn, swells and shifts its green and blue. Update first runs the emit pass,
 * which claims free slots from the single 16-slot block while the plug is enabled and CanEmit
 * allows. The per-frame pass then ages and expires slots and writes each quad's vertices, UVs and
 * color into the shared arrays. Update copies vertices and UVs to m_mesh only after both passes. A
 * slot is free when Ptcl.frame holds float.MaxValue.
 */
using rhyme;
using UnityEngine;

namespace eel {
    class EeL_btl_restart_03p4 : rymFXParticle2Base {
        /// <summary>
        /// π as a float constant, used for the one-turn spin and UV rotation.
        /// </summary>
        static class MathU { public const float PI = 3.14159265f; }
        public EeL_btl_restart_03p4() : base(4) {
        }

        /// <summary>
        /// Sets up the mesh, tinted by the plug's real_color, and the one particle block.
        /// </summary>
        public override void Init() {
            // パーティクルの数
            m_max_ptcl_num = 1;

            var color = new Color(0.189824f, 0f, 0f, 0.0f);
            var uvArray = new Vector2[4];
            SetTwoColors(color, 0.0f, 2.0f);

            InitMesh(16, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvArray);

            // Creates one block at vertex offset 0, filling m_blocks.
            for (int i = 0; i < 1; i++)
                m_blocks[i] = new Block(i * 64); // EMIT_MAX分のブロック数
        }

        /// <summary>
        /// Vertices and UVs are rewritten in place by the passes, so they are handed to m_mesh
        /// afterwards.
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

                    // No emit-count limit applies here, so every 15-frame slot emits while
                    // enabled. Lifetime also equals 15, so a new quad appears about when the
                    // previous one expires.
                    for (; m_emit_frame <= 0.0f; m_emit_frame += 15.0f) {
                        float ratio = st_frame / m_plug.frame_num;

                        var ptcl_cur_frame = -m_emit_frame;
                        // An emission overdue by more than the 15-frame lifetime would already be
                        // dead, so it is skipped while the timer still advances.
                        if (ptcl_cur_frame > 15.0f) // 再生時間外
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
                                    // Claiming a slot raises both live counts. They drop again
                                    // when the particle expires in the update pass.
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

                        // The age is stored negated as a just-emitted marker. The update pass
                        // flips it to the overdue age without adding elapsed time. For example,
                        // m_emit_frame -4 starts the particle at frame 4.
                        ptcl.frame = -ptcl_cur_frame;
                        ptcl.init_pos = source_transform_pos;
                        ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
                    }
                }
            }

            // Aging and expiry run even when emission is off.
            UpdateInstance(elapsed_frame);
        }

        /// <summary>
        /// Fetches the parent transform once per call, then ages, expires or redraws each live
        /// slot. When elapsed_frame is 0 or less, ages are left unchanged.
        /// </summary>
        private void UpdateInstance(float elapsed_frame) {
            var use_scale = GetTRS(out var world_pos, out var world_rot, out var world_scale, out var mat33, out var pos, out var axis_x, out var axis_y);
            var is_move = elapsed_frame > 0.0f;

            // The UV rectangle spans -0.125 to 1.125, wider than 0..1. SetVtxUVRot rotates the
            // texture within it.
            var ltChg = new Vector2(-0.125f, -0.125f);
            var rbChg = new Vector2(1.125f, 1.125f);
            var lt = new Vector2();
            var rb = new Vector2();
            var real_color = m_plug.real_color;
            var color = new Color();
            m_update_color = true;

            // Red and alpha do not depend on age, so they are set once for all particles. Only
            // green and blue are rewritten in the loop.
            color.r = real_color.r;
            color.a = real_color.a;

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

                        // Past the 15-frame lifetime, the quad is cleared and the slot is freed.
                        // Both live counts drop to match the emit pass.
                        if (ptcl.frame > 15.0f) // プレーン寿命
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

                    // Normalized age. For example, t = 6 gives ratio 0.4.
                    float ratio = t * 1.0f / 15.0f;

                    // 拡縮
                    {
                        // Spin grows linearly to 2π, one full turn over the lifetime.
                        float rot_deg = ratio * MathU.PI * 2;
                        rymUtil.QuaternionZXY(out rot, rot_deg, 0, 0); // 回転

                        float scx, scy;
                        // Scale rises from 1.0 to 1.15 at mid-life, then returns to 1.0. Ratio 0.4
                        // gives subt 0.8 and scale 1.12, so the quad is 125.44 by 116.48 before
                        // world scale.
                        if (ratio < 0.5f) {
                            var subt = ratio;
                            subt *= 2.0f;
                            scx = 1.0f + 0.15f * subt;
                            scy = 1.0f + 0.15f * subt;
                        } else {
                            var subt = ratio;
                            subt = (subt - 0.5f) * 2.0f;
                            scx = 1.15f + (-0.15f * subt);
                            scy = 1.15f + (-0.15f * subt);
                        }
                        scaleChg.x = 112.0f * scx;
                        scaleChg.y = 104.0f * scy;
                    }

                    // カラー
                    {
                        float gr, b;
                        // Up to ratio 0.3, green rises 0.252446→0.753425 and blue
                        // 0.127202→0.502935; both then fall to 0. Both branches meet at 0.3. Ratio
                        // 0.15 gives 0.5029355 and 0.3150685.
                        if (ratio < 0.3f) {
                            var subt = ratio;
                            subt *= 1.0f / 0.3f;
                            gr = 0.252446f + 0.500979f * subt;
                            b = 0.127202f + 0.375733f * subt;
                        } else {
                            var subt = ratio;
                            subt = (subt - 0.3f) * (1.0f / 0.7f);
                            gr = 0.753425f + (-0.753425f * subt);
                            b = 0.502935f + (-0.502935f * subt);
                        }
                        color.g = real_color.g * gr;
                        color.b = real_color.b * b;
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

                    // Edge axes are stretched by the animated size times world scale to give the
                    // quad's final extents.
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
                        // Negated again on the next call, so SetVtxUVRot receives 2π·ratio,
                        // matching the spin.
                        var rot_deg = -ratio * MathU.PI * 2;
                        SetVtxUVRot(m_uvs, ofs, -rot_deg, ref lt, ref rb);
                        SetVtxColor(m_colors, ofs, ref color);
                    }

                    if (--use_cnt == 0)
                        break;
                }
            }
        }

        /// <summary>
        /// Holds one slot's state. frame is float.MaxValue when the slot is free and negative just
        /// after emission.
        /// </summary>
        private class Ptcl {
            public Vector3 pos;
            public Vector3 init_pos;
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
