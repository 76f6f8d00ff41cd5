/*
 * Plays a one-shot effect in which a single quad spins, swells and shifts color over 60 frames.
 * Update first runs the emit pass. While the plug is enabled and CanEmit allows, that pass claims
 * a free slot in the one 16-slot block and stamps the slot's birth age. The per-frame pass then
 * ages every live slot, frees any slot past 60 frames, and writes each quad's vertices, UV
 * rotation and color into the shared arrays. Only after both passes does Update copy vertices and
 * UVs to m_mesh. A slot is free when Ptcl.frame holds float.MaxValue.
 */
using rhyme;
using UnityEngine;

namespace eel {
    class EeL_btl_restart_03p3 : rymFXParticle2Base {
        /// <summary>
        /// π as a float constant, used to build the spin and UV rotation angles.
        /// </summary>
        static class MathU { public const float PI = 3.14159265f; }
        public EeL_btl_restart_03p3() : base(3) {
        }

        /// <summary>
        /// InitMesh multiplies the white base color by the plug's real_color, so the mesh tint
        /// depends on real_color at the time Init runs.
        /// </summary>
        public override void Init() {
            // パーティクルの数
            m_max_ptcl_num = 4;

            var color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            var uvArray = new Vector2[4];
            SetTwoColors(color, 1.0f, 2.0f);

            InitMesh(16, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvArray);

            // Creates one block at vertex offset 0, which fills the one-entry m_blocks array.
            for (int i = 0; i < 1; i++)
                m_blocks[i] = new Block(i * 64); // EMIT_MAX分のブロック数
        }

        /// <summary>
        /// Both passes rewrite m_verts and m_uvs in place, so the assignments to m_mesh must come
        /// after UpdateInstance to pick up this frame's data.
        /// </summary>
        public override void Update(Camera camera, float elapsed_frame) {
            UpdateInstance(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        /// <summary>
        /// m_emit_frame counts down by the elapsed frames. Each time it reaches zero or below, one
        /// emission slot is handled and 15 frames are added, so one long step can handle several
        /// slots in a single call.
        /// </summary>
        private void UpdateInstance(float elapsed_frame, float cur_frame, bool enable_skip) {
            var st_frame = cur_frame - m_plug.start;
            var is_enabled = m_plug.IsEnable(cur_frame);
            if (is_enabled && CanEmit()) {
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0.0f) {
                    // 移動元座標を基準に出す
                    var source_transform_pos = m_plug.transform.position;

                    // For example, m_emit_frame 3 with elapsed 5 gives -2. That slot is handled as
                    // 2 frames overdue, then 15 is added to reach 13 and the loop stops.
                    for (; m_emit_frame <= 0.0f; m_emit_frame += 15.0f) {
                        float ratio = st_frame / m_plug.frame_num;

                        // Frames since this slot's emission was due. A particle that old is
                        // already past the 60-frame lifetime, so it is skipped.
                        var ptcl_cur_frame = -m_emit_frame;
                        if (ptcl_cur_frame > 60.0f) // 再生時間外
                            continue;
                        // 放出
                        if (m_emit_count >= 1)
                            continue; // 最大数rate数で出し終わったら終了
                        // Together with the check above, this caps emission at one particle while
                        // m_emit_count stays at 1 or more. Later slots only advance the timer.
                        m_emit_count++;

                        Ptcl ptcl = null;

                        // 空きパーティクルを探す
                        var ofs_x = m_find_x;
                        var block_y = m_find_y;
                        // The search may check at most 16 slots, one full block. It starts at the
                        // stored cursor and wraps, so it visits each slot at most once.
                        var block_find_num = 16 * 1; // 16=1ブロック当たりのパーティクルの数

                        // 全ブロック検索
                        while (block_find_num > 0) {
                            var block_cur = m_blocks[block_y];
                            // 1ブロックの中を検索
                            while (ofs_x < 16) {
                                // 空きがあった場合
                                if (block_cur.ptcls[ofs_x].frame == float.MaxValue) {
                                    // Claiming a slot raises both the block count and the global
                                    // live count. The update pass lowers both again when the
                                    // particle expires.
                                    ptcl = block_cur.ptcls[ofs_x];
                                    block_cur.use_count++;
                                    m_active_num++;
                                    m_find_x = ofs_x + 1;
                                    m_find_y = block_y;
                                    // Setting the budget to zero ends the outer search loop once
                                    // the inner break has run.
                                    block_find_num = 0;
                                    break;
                                }

                                ofs_x++;
                                block_find_num--;
                            }

                            // Moves to the first slot of the next block. With only one block,
                            // block_y wraps straight back to 0.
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

                        // The age is stored negated as a just-emitted marker. On its first update
                        // the particle's age becomes this overdue time and no elapsed time is
                        // added, so a particle emitted 2 frames late starts at frame 2.
                        ptcl.frame = -ptcl_cur_frame;
                        ptcl.init_pos = source_transform_pos;
                        ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
                    }
                }
            }

            // Animation runs even when emission is off, so live particles keep aging and still
            // expire.
            UpdateInstance(elapsed_frame);
        }

        /// <summary>
        /// GetTRS fetches the parent transform once per call. Every live slot is then aged,
        /// expired, or redrawn. When elapsed_frame is 0 or less, ages stay as they are and quads
        /// are rebuilt from their current state.
        /// </summary>
        private void UpdateInstance(float elapsed_frame) {
            var use_scale = GetTRS(out var world_pos, out var world_rot, out var world_scale, out var mat33, out var pos, out var axis_x, out var axis_y);
            var is_move = elapsed_frame > 0.0f;

            // The UV rectangle spans -0.125 to 1.125 on both axes, wider than the 0..1 range.
            // SetVtxUVRot rotates the texture within it.
            var ltChg = new Vector2(-0.125f, -0.125f);
            var rbChg = new Vector2(1.125f, 1.125f);
            var lt = new Vector2();
            var rb = new Vector2();
            var real_color = m_plug.real_color;
            var color = new Color();
            m_update_color = true;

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

                // Counts the live slots still to visit. The loop breaks when this reaches 0, so
                // the rest of the block is never scanned.
                var use_cnt = block_cur.use_count;
                for (var j = 15; j >= 0; j--) {
                    var ptcl = block_cur.ptcls[j];
                    if (ptcl.frame == float.MaxValue)
                        continue;
                    // Each particle owns four consecutive vertices, so slot j starts at idx_top +
                    // 4·j. For example, slot 3 starts at vertex 12.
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

                        // After 60 frames the quad's vertices are cleared and the slot goes back
                        // to the free pool. Both live counts drop so they stay in step with the
                        // emit pass.
                        if (ptcl.frame > 60.0f) // プレーン寿命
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

                    // Normalized age from 0 to 1. For example, t = 15 gives ratio 0.25.
                    float ratio = t * 1.0f / 60.0f;

                    // 拡縮
                    {
                        // The spin angle grows linearly to 4π over the lifetime.
                        float rot_deg = MathU.PI * 4 * ratio;
                        rymUtil.QuaternionZXY(out rot, rot_deg, 0, 0); // 回転

                        float scx, scy;
                        // Scale rises from 1.0 to 1.15 at mid-life, then falls back to 1.0. Ratio
                        // 0.25 gives subt 0.5 and scale 1.075, so the quad is 120.4 by 111.8
                        // before world scale.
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
                        float cr, g, b;
                        // Up to ratio 0.3, green drops to 0.502935 and blue to 0.127202. After
                        // that, red and green fade to 0 while blue climbs back to 1. For example,
                        // ratio 0.65 gives subt 0.5 and factors 0.5, 0.2514675 and 0.563601.
                        if (ratio < 0.3f) {
                            var subt = ratio;
                            subt *= 1.0f / 0.3f;
                            cr = 1.0f;
                            g = 1.0f + (-0.497065f * subt);
                            b = 1.0f + (-0.872798f * subt);
                        } else {
                            var subt = ratio;
                            subt = (subt - 0.3f) * (1.0f / 0.7f);
                            cr = 1.0f - subt;
                            g = 0.502935f + (-0.502935f * subt);
                            b = 0.127202f + 0.872798f * subt;
                        }
                        color.r = real_color.r * cr;
                        color.g = real_color.g * g;
                        color.b = real_color.b * b;

                        // アルファ
                        float alpha;
                        // Alpha stays at full for the first half of life, then falls linearly to
                        // 0. Ratio 0.75 gives 0.5.
                        if (ratio < 0.5f) {
                            var subt = ratio;
                            subt *= 2.0f;
                            alpha = 1.0f;
                        } else {
                            var subt = ratio;
                            subt = (subt - 0.5f) * 2.0f;
                            alpha = 1.0f - subt;
                        }
                        color.a = real_color.a * alpha;
                    }

                    // UV
                    lt.x = ltChg.x;
                    rb.x = rbChg.x;
                    lt.y = ltChg.y;
                    rb.y = rbChg.y;

                    // 頂点調整
                    if (use_scale) {
                        // The particle offset is scaled by world scale only when GetTRS reports
                        // that scale is in use. The parent matrix then rotates it.
                        pos.x = ptcl.pos.x * world_scale.x;
                        pos.y = ptcl.pos.y * world_scale.y;
                        pos.z = ptcl.pos.z * world_scale.z;
                    } else
                        pos = ptcl.pos;

                    mat33.GetRotate(out pos, ref pos); // 親行列で回転
                    // Combines the spin with the world rotation. Rot2Vec then turns the result
                    // into the quad's two edge axes.
                    rymUtil.QuaternionMul(ref rot, ref world_rot);
                    pos.x += world_pos.x;
                    pos.y += world_pos.y;
                    pos.z += world_pos.z;
                    Rot2Vec(out axis_x, out axis_y, ref rot);
                    pos.x -= world_pos.x;
                    pos.y -= world_pos.y;
                    pos.z -= world_pos.z;

                    // Each edge axis is stretched by the animated size times world scale. These
                    // are the final quad extents passed to SetVtxPos.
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
                        // The negated value is passed on, so SetVtxUVRot receives 4π·ratio, the
                        // same angle as the spin.
                        var rot_deg = -MathU.PI * 4 * ratio;
                        SetVtxUVRot(m_uvs, ofs, -rot_deg, ref lt, ref rb);
                        SetVtxColor(m_colors, ofs, ref color);
                    }

                    if (--use_cnt == 0)
                        break;
                }
            }
        }

        /// <summary>
        /// Holds one slot's state. frame is the free flag (float.MaxValue) and, while negative, the
        /// just-emitted marker.
        /// </summary>
        private class Ptcl {
            public Vector3 pos;
            public Vector3 init_pos;
            public float frame = float.MaxValue;
        }

        // パーティクルはブロック単位で管理する
        private class Block {
            /// <summary>
            /// Live slots in this block. Both passes read it, and the update pass skips the block
            /// when it is 0.
            /// </summary>
            public int use_count;
            /// <summary>
            /// First vertex index of this block in the shared vertex arrays.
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
        /// One block of 16 slots makes up the whole particle pool.
        /// </summary>
        private Block[] m_blocks = new Block[1];
    }
}
