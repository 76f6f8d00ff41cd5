/*
 * Runs a pooled billboard particle effect in which small flat fragments spread out, drift and sag
 * under a steady pull. While the plug is enabled and CanEmit allows, UpdateAll emits six particles
 * for every two frames of time. Each particle is placed on a random flat rectangle and gets two
 * world-space vectors, fv0 and fv1, built from the plug's rotation and scale at that moment.
 * _Update then ages each particle, moves it at constant speed, adds a drift of frame·fv0 plus a
 * growing pull of frame(frame+1)/2·fv1, shrinks it toward a fifth of its size and writes its quad
 * into the shared mesh arrays. Both passes share the slot bookkeeping: float.MaxValue as free,
 * use_count, m_active_num and the m_find cursor.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel {
    /**
     *  btl_crumble02_km03_a04p1
     */
    class EeL_btl_crumble02_km03_a04p1 : rymFXParticle2Base {
        /* メンバ */
        private class Ptcl {
            /// <summary>
            /// float.MaxValue marks a free slot. A zero or negative value is the spawn lag, which
            /// the first _Update pass converts into the particle's starting age.
            /// </summary>
            public float frame = float.MaxValue; // 生存フレーム
            public Vector3 pos; // 位置
            public Vector3 init_pos; // 初期位置
            public float life; // アニメーション時間
            public Vector3 speed; // 位置更新用
            public Quaternion rot; // 回転
            public float scale_x; // スケール倍率
            public float scale_y;
            public uint unique; // 汎用データ
            /// <summary>
            /// Per-frame drift, fixed at spawn from the plug's rotation and, when it is not 1, its
            /// scale. Later changes to the plug do not alter it.
            /// </summary>
            public Vector3 fv0; // 動き用
            /// <summary>
            /// Per-frame increase in velocity along the plug's local −y; _Update applies it as a
            /// running sum.
            /// </summary>
            public Vector3 fv1;
        }

        /// <summary>
        /// Sixteen slots with their live count and the index of their first vertex.
        /// </summary>
        private class Block {
            public int use_count;
            public int idx_top;
            public Ptcl[] ptcls = new Ptcl[16];
        
            /* 明示的な初期化 */
            public Block(int idx) {
                // Each slot owns four vertices, so a block needs 64 and block i starts at i*64.
                idx_top = idx;
                for(int i=0; i<16; i++) {
                    ptcls[i] = new Ptcl();
                }
            }
        }

        /// <summary>
        /// Six blocks of sixteen give 96 slots, which matches InitMesh(96).
        /// </summary>
        private Block[] m_blocks = new Block[6];

        /* 明示的な初期化 */
        public EeL_btl_crumble02_km03_a04p1() : base(1) {}

        /* override: 初期化 */
        public override void Init() {
            m_max_ptcl_num = 90;
            Vector2[] uvs = new Vector2[4] {default(Vector2),default(Vector2),default(Vector2),default(Vector2)};
            // The default UVs only seed the mesh; per-particle UVs are written in _Update.
            base.InitMesh(96, new Color(0.502935f, 0.502935f, 0.502935f, 1.000000f) * m_plug.real_color, uvs);
            for(int i=0; i<6; i++) {
                m_blocks[i] = new Block(i*64);
            }
        }

        /* override: 更新 */
        public override void Update(Camera camera, float elapsed_frame) {
            // Vertices and UVs are pushed to the mesh only after both emission and simulation have
            // run.
            UpdateAll(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        /* 発動関数 */
        private void UpdateAll(float elapsed_frame, float cur_frame, bool enable_skip) {
            float rel_frame = cur_frame - m_plug.start;
            bool enable_emit = m_plug.IsEnable(cur_frame);
            if(enable_emit && CanEmit()) {
                // A countdown kept across calls. Each two frames of elapsed time release one
                // batch, and several batches are released if the update was long.
                m_emit_frame -= elapsed_frame;
                if(m_emit_frame <= 0) {
                    var pos = m_plug.transform.position; // 位置追尾
                    // The rotation is turned into a matrix once per update, so every particle
                    // emitted now takes its drift vectors from the plug's current orientation.
                    var quat = m_plug.transform.rotation; // 回転
                    var _orthodir = new rymMatrix3x3();
                    _orthodir.FromQuaternion(ref quat);
                    var base_scale = m_plug.transform.lossyScale;
                    // A scale within 1e-6 of 1 on all axes is flagged by setting base_scale.x to
                    // float.MaxValue, and the per-particle multiplications below then skip it.
                    if(Mathf.Abs(1 - base_scale.x) < 0.000001f && Mathf.Abs(1 - base_scale.y) < 0.000001f && Mathf.Abs(1 - base_scale.z) < 0.000001f)
                        base_scale.x = float.MaxValue;
                    while(m_emit_frame <= 0) {
                        /* パーティクルが譲渡する情報の計算 */
                        float emit_frame = rel_frame;
                        float emit_frmrat = emit_frame / m_plug.frame_num;
                        // Six particles per batch, each with its own lifetime of 45 offset by
                        // GetFloatSymmetry(15). A particle whose lag already exceeds that lifetime
                        // takes no slot.
                        for(int v=6; v>0; v--) {
                            float _life = 45.000000f + m_rand.GetFloatSymmetry(15);
                            /* 漏れ分の時間が寿命より長いなら無視 */
                            if(-m_emit_frame > _life) {
                                continue;
                            }
                            /* 空きパーティクルを検索 */
                            Ptcl ptcl = null;
                            int find_x = m_find_x, find_y = m_find_y;
                            // Scans up to 96 slots from the cursor, moving to slot 0 of the next
                            // block and wrapping after block 5. A taken slot raises use_count and
                            // m_active_num.
                            for(int j=96, bi; j>0; find_x=0, find_y=(find_y+1==6)?0:find_y+1) {
                                Block block = m_blocks[find_y];
                                for(bi=find_x; bi<16; bi++, j--) {
                                    if(block.ptcls[bi].frame == float.MaxValue) {
                                        ptcl = block.ptcls[bi];
                                        block.use_count++;
                                        ++m_active_num;
                                        m_find_x = bi+1;
                                        m_find_y = find_y;
                                        j = 0;
                                        break;
                                    }
                                }
                            }
                            // The outer step has already run when the loop ends, so the stored
                            // cursor is slot 0 of the block after the last one scanned.
                            m_find_x = find_x;
                            m_find_y = find_y;
                            /* 空きが見つかったら生成処理 */
                            if(ptcl != null) {
                                ptcl.life = _life;
                                // The lag, which is zero or negative, becomes the starting frame.
                                ptcl.frame = -(float)-m_emit_frame;
                                ptcl.init_pos = pos;
                                // (0, 0.04, −0.04) in the plug's local axes, turned into world
                                // orientation and scaled only when the flag above is clear.
                                _orthodir.GetRotate(out ptcl.fv0, 0.000000f, 0.040000f, -0.040000f);
                                if(base_scale.x != float.MaxValue) {
                                    ptcl.fv0.x *= base_scale.x;
                                    ptcl.fv0.y *= base_scale.y;
                                    ptcl.fv0.z *= base_scale.z;
                                }
                                // (0, −0.002, 0) rotated and scaled the same way, so the pull
                                // always points along the plug's local −y at spawn.
                                _orthodir.GetRotate(out ptcl.fv1, 0.000000f, -0.002000f, 0.000000f);
                                if(base_scale.x != float.MaxValue) {
                                    ptcl.fv1.x *= base_scale.x;
                                    ptcl.fv1.y *= base_scale.y;
                                    ptcl.fv1.z *= base_scale.z;
                                }
                                // Spawn points lie on a flat rectangle in the local x-y plane,
                                // from GetFloatSymmetry(1) and GetFloatSymmetry(0.25), with z
                                // fixed at 0.
                                ptcl.pos.x = m_rand.GetFloatSymmetry(1.000000f);
                                ptcl.pos.y = m_rand.GetFloatSymmetry(0.250000f);
                                ptcl.pos.z = 0.000000f;
                                // Any in-plane spin from GetFloatSymmetry(360 degrees).
                                float dir_z = m_rand.GetFloatSymmetry(360*rymSinCos.ONE_DEG2RAD);
                                rymUtil.QuaternionZXY(out ptcl.rot, dir_z, 0.000000f, 0.000000f);
                                // Moves outward from the origin, with each axis turned by
                                // GetFloatSymmetry(30 degrees). Vector3.Normalize leaves a zero
                                // vector for a point at the origin.
                                ptcl.speed = ptcl.pos;
                                ptcl.speed.Normalize();
                                rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(30*rymSinCos.ONE_DEG2RAD), m_rand.GetFloatSymmetry(30*rymSinCos.ONE_DEG2RAD), m_rand.GetFloatSymmetry(30*rymSinCos.ONE_DEG2RAD));
                                float scale_x, scale_y;
                                // Width and height draw separate offsets around 0.2, so quads are
                                // generally not square.
                                scale_x = 0.200000f + m_rand.GetFloatSymmetry(0.125f);
                                scale_y = 0.200000f + m_rand.GetFloatSymmetry(0.125f);
                                ptcl.scale_x = scale_x;
                                ptcl.scale_y = scale_y;
                                // Bits 16 and 17 later set the texture orientation.
                                ptcl.unique = m_rand.GetUIntMax();
                            }
                        }
                        // One emission interval; the while loop continues until the countdown is
                        // positive.
                        m_emit_frame += 2.000000f;
                    }
                }
            }
            // Simulation runs even when emission is disabled, so existing particles finish their
            // lives.
            _Update(elapsed_frame);
        }

        private void _Update(float elapsed_frame) {
            Vector3 base_pos, base_scale, tdists, vec_x_0, vec_y_0;
            Quaternion base_rot;
            rymMatrix3x3 orthodir;
            // Supplies plug position, scale and rotation matrix; the result decides whether
            // offsets are scaled.
            bool gtrs = GetTRS(out base_pos, out base_rot, out base_scale, out orthodir, out tdists, out vec_x_0, out vec_y_0);
            bool can_update = elapsed_frame > 0;
            Vector2 dflt_u = new Vector2(0.000000f, 0.000000f);
            Vector2 dflt_v = new Vector2(1.000000f, 1.000000f);
            Vector2 curr_u = new Vector2(), curr_v = new Vector2();
            var realcol = m_plug.real_color;
            // RGB is tinted by a constant, but alpha is taken straight from the plug, so these
            // particles do not fade over their life.
            Color curr_color = new Color(realcol.r * 0.502935f, realcol.g * 0.502935f, realcol.b * 0.502935f, realcol.a); // 透明度を自由にする
            // When upd_col is false, no color is written for any quad, and the color array keeps
            // its earlier contents.
            bool upd_col = m_plug.update_color || this.m_update_color;
            Quaternion curr_rot = new Quaternion();
            Vector3 scale_3d = new Vector3(1,1,1);
            Vector2[] uvs = m_uvs;
            Color[] colors = m_colors;
            foreach(var block in m_blocks) {
                if(block == null) break;
                if(block.use_count > 0) { // 使用中の場合更新
                    // Live slots still to visit in this block, used to stop the scan early.
                    int u = block.use_count;
                    for(int i=15, ii; i>=0; i--) { // 古い順
                        ii = i;
                        Ptcl ptcl = block.ptcls[ii];
                        if(ptcl.frame != float.MaxValue) {
                            // Example: block 5, slot 15 gives 320 + 60 = 380.
                            int koinv = block.idx_top + (ii << 2);
                            float fmr;
                            if(can_update) {
                                float add_f;
                                // A new particle's negative lag becomes both its age and its first
                                // step; otherwise the age advances by the elapsed time.
                                if(ptcl.frame >= 0) {
                                    ptcl.frame += elapsed_frame;
                                    add_f = elapsed_frame;
                                } else {
                                    add_f = -ptcl.frame;
                                    ptcl.frame = add_f;
                                }
                                // On expiry the quad is cleared, the slot is marked free, and both
                                // live counters are decremented.
                                if(ptcl.frame > ptcl.life) {
                                    // 生存フレーム決過で解放
                                    base.ClearVtx(koinv);
                                    ptcl.frame = float.MaxValue;
                                    block.use_count--;
                                    --m_active_num;
                                    if(--u==0) {
                                        break;
                                    }
                                    continue;
                                }
                                float _f = ptcl.frame;
                                fmr = _f/ptcl.life; // 存続時間比
                                // Example: after 30 frames the particle has moved 1.2 units along
                                // its jittered direction, with no easing.
                                add_f *= 0.040000f; // 等速
                                ptcl.pos.x += ptcl.speed.x*add_f;
                                ptcl.pos.y += ptcl.speed.y*add_f;
                                ptcl.pos.z += ptcl.speed.z*add_f;
                            } else {
                                float _f = ptcl.frame;
                                fmr = _f/ptcl.life; // 存続時間比
                            }
                            curr_rot = ptcl.rot;
                            float scale_ca, scale_cb;
                            // The squared life ratio moves the size factor from 1 down to 0.2,
                            // slowly at first. Example: a ratio of 0.5 gives 0.25 and a factor of
                            // 0.8.
                            float _fmr_sq = fmr; // 2乗曲線
                            _fmr_sq *= _fmr_sq;
                            scale_ca = 1.000000f + (0.200000f-1.000000f)*_fmr_sq;
                            scale_cb = 1.000000f + (0.200000f-1.000000f)*_fmr_sq;
                            scale_3d.x = ptcl.scale_x * scale_ca;
                            scale_3d.y = ptcl.scale_y * scale_cb;
                            // unique
                            if((ptcl.unique&(1<<16)) == 0) {
                                curr_u.x = dflt_v.x;
                                curr_v.x = dflt_u.x;
                            } else {
                                curr_u.x = dflt_u.x;
                                curr_v.x = dflt_v.x;
                            }
                            if((ptcl.unique&(1<<17)) == 0) {
                                curr_u.y = dflt_v.y;
                                curr_v.y = dflt_u.y;
                            } else {
                                curr_u.y = dflt_u.y;
                                curr_v.y = dflt_v.y;
                            }
                            // 位置処理
                            if(gtrs) {
                                // Scales the local offset per axis only when GetTRS returned true.
                                tdists.x = ptcl.pos.x * base_scale.x;
                                tdists.y = ptcl.pos.y * base_scale.y;
                                tdists.z = ptcl.pos.z * base_scale.z;
                            } else {
                                tdists = ptcl.pos;
                            }
                            // Rotates the offset into world orientation and places it at the plug.
                            orthodir.GetRotate(out tdists, ref tdists);
                            tdists.x += base_pos.x;
                            tdists.y += base_pos.y;
                            tdists.z += base_pos.z;
                            // 直線移動
                            float fc = ptcl.frame;
                            tdists.x += fc*ptcl.fv0.x;
                            tdists.y += fc*ptcl.fv0.y;
                            tdists.z += fc*ptcl.fv0.z;
                            fc = ptcl.frame;
                            float fv = fc * 0.5f * (fc + 1);
                            tdists.x += fv*ptcl.fv1.x;
                            tdists.y += fv*ptcl.fv1.y;
                            tdists.z += fv*ptcl.fv1.z;
                            // 回転処理
                            base.Rot2VecBB(out vec_x_0, out vec_y_0, ref curr_rot);
                            // Only base_pos is removed again after Rot2VecBB, so the drift and
                            // pull stay in the position passed to SetVtxPos.
                            tdists.x -= base_pos.x;
                            tdists.y -= base_pos.y;
                            tdists.z -= base_pos.z;
                            // スケール
                            float scale_x = scale_3d.x * base_scale.x;
                            float scale_y = scale_3d.y * base_scale.y;
                            vec_x_0.x *= scale_x;
                            vec_x_0.y *= scale_x;
                            vec_x_0.z *= scale_x;
                            vec_y_0.x *= scale_y;
                            vec_y_0.y *= scale_y;
                            vec_y_0.z *= scale_y;
                            // 登録
                            base.SetVtxPos(koinv, ref tdists, ref vec_x_0, ref vec_y_0);
                            rymFXParticle2Base.SetVtxUV(uvs, koinv, ref curr_u, ref curr_v);
                            // There is no alpha-only fallback here; without upd_col the colors are
                            // left untouched.
                            if(upd_col)
                                rymFXParticle2Base.SetVtxColor(colors, koinv, ref curr_color);
                            // Counts this live particle and stops once the block has none left to
                            // draw.
                            if(--u==0) {
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
