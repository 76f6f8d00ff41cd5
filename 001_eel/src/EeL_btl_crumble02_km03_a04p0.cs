/*
 * Runs a pooled billboard particle effect in which each emitted quad bursts outward from a thin,
 * lens-shaped volume, slows down, pulses in size and fades in and out. While the plug is enabled
 * and CanEmit allows, UpdateAll spends accumulated time in steps of two frames and emits two
 * particles per step, then hands off to _Update, which ages every live particle, moves it and
 * writes its quad into the shared vertex, UV and color arrays. The pool is two blocks of sixteen
 * slots, and a slot is free when its frame equals float.MaxValue. The emitter, the per-block
 * use_count and m_active_num must change together whenever a slot is taken or released. Init must
 * run before Update because it builds the mesh and the blocks that both passes index.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel {
    /**
     *  btl_crumble02_km03_a04p0
     */
    class EeL_btl_crumble02_km03_a04p0 : rymFXParticle2Base {
        /* メンバ */
        private class Ptcl {
            /// <summary>
            /// float.MaxValue marks the slot as free; the emitter looks for it and _Update skips
            /// it. A zero or negative value is a spawn lag: it is how far the emission ran behind
            /// its scheduled time, and the particle is aged by that amount on its first pass.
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
        }

        /// <summary>
        /// A fixed group of sixteen slots. use_count holds the number of live slots so _Update can
        /// skip empty blocks and stop early, and idx_top is the first vertex index of the block's
        /// quads.
        /// </summary>
        private class Block {
            public int use_count;
            public int idx_top;
            public Ptcl[] ptcls = new Ptcl[16];
        
            /* 明示的な初期化 */
            public Block(int idx) {
                // Each slot owns four vertices, so a block spans 16 × 4 = 64 vertices; Init passes
                // i*64, which places block i directly after block i−1.
                idx_top = idx;
                for(int i=0; i<16; i++) {
                    ptcls[i] = new Ptcl();
                }
            }
        }

        /// <summary>
        /// Two blocks give 32 slots, which matches the 32 quads requested from InitMesh.
        /// </summary>
        private Block[] m_blocks = new Block[2];

        /* 明示的な初期化 */
        public EeL_btl_crumble02_km03_a04p0() : base(0) {}

        /* override: 初期化 */
        public override void Init() {
            m_max_ptcl_num = 30;
            Vector2[] uvs = new Vector2[4] {default(Vector2),default(Vector2),default(Vector2),default(Vector2)};
            // The four default UVs only seed the mesh; _Update writes real UVs for each live
            // particle through SetVtxUV.
            base.InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1.000000f) * m_plug.real_color, uvs);
            for(int i=0; i<2; i++) {
                m_blocks[i] = new Block(i*64);
            }
        }

        /* override: 更新 */
        public override void Update(Camera camera, float elapsed_frame) {
            // Emission and simulation both finish inside UpdateAll before the refreshed vertex and
            // UV arrays are assigned back to the mesh.
            UpdateAll(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        /* 発動関数 */
        private void UpdateAll(float elapsed_frame, float cur_frame, bool enable_skip) {
            float rel_frame = cur_frame - m_plug.start;
            bool enable_emit = m_plug.IsEnable(cur_frame);
            if(enable_emit && CanEmit()) {
                // m_emit_frame is a countdown kept across calls: it falls by the elapsed time and
                // each batch adds 2 back, so a long update emits several batches to catch up.
                // Example: starting at 0.5 with elapsed 3, it drops to −2.5, batches go out at
                // −2.5 and −0.5, and it ends at 1.5.
                m_emit_frame -= elapsed_frame;
                if(m_emit_frame <= 0) {
                    // Read once per update and shared by every particle emitted in it.
                    var pos = m_plug.transform.position; // 位置追尾
                    while(m_emit_frame <= 0) {
                        /* パーティクルが譲渡する情報の計算 */
                        float emit_frame = rel_frame;
                        float emit_frmrat = emit_frame / m_plug.frame_num;
                        // Two particles per batch, each drawing its own lifetime of 45 offset by
                        // GetFloatSymmetry(15).
                        for(int v=2; v>0; v--) {
                            float _life = 45.000000f + m_rand.GetFloatSymmetry(15);
                            /* 漏れ分の時間が寿命より長いなら無視 */
                            if(-m_emit_frame > _life) {
                                continue;
                            }
                            /* 空きパーティクルを検索 */
                            Ptcl ptcl = null;
                            int find_x = m_find_x, find_y = m_find_y;
                            // Scans at most 32 slots from the stored cursor and moves to slot 0 of
                            // the next block, wrapping to block 0, when a block runs out. Taking a
                            // slot raises its block's use_count and m_active_num; _Update lowers
                            // both on release.
                            for(int j=32, bi; j>0; find_x=0, find_y=(find_y+1==2)?0:find_y+1) {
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
                            // By the time the loop exits, the outer step has already run, so
                            // find_x is 0 and find_y points at the block after the last one
                            // scanned; that is the cursor stored for the next search.
                            m_find_x = find_x;
                            m_find_y = find_y;
                            /* 空きが見つかったら生成処理 */
                            if(ptcl != null) {
                                ptcl.life = _life;
                                // Stores the current lag, which is zero or negative, as the
                                // starting frame; _Update turns it into a positive age on the
                                // first pass.
                                ptcl.frame = -(float)-m_emit_frame;
                                ptcl.init_pos = pos;
                                float cos_1, sin_1;
                                // A random angle combined with the square-rooted radius below
                                // gives a point on a disc, stretched to 0.1 in x and 2 in y. The
                                // square root keeps points from crowding the centre.
                                rymSinCos.Get(m_rand.GetFloat(Mathf.PI), out sin_1, out cos_1);
                                // 平方根の逆数 * 距離 = 平方根で単位円内点群距離(円判定)
                                float sin_cos_r2_rand = rymUtil.FastSqrt(m_rand.GetFloat());
                                ptcl.pos.x = 0.100000f * sin_cos_r2_rand * sin_1;
                                ptcl.pos.y = 2.000000f * sin_cos_r2_rand * cos_1;
                                // The same radius, mapped onto 0 to 90 degrees, limits depth.
                                // sqrt(cos) is 1 at the centre and 0 at the rim, so the volume
                                // tapers like a lens. Example: radius 0.5 gives 45 degrees, cos ≈
                                // 0.707 and a depth factor ≈ 0.84.
                                sin_cos_r2_rand *= 90*rymSinCos.ONE_DEG2RAD;
                                float sin_0, cos_0;
                                rymSinCos.Get(sin_cos_r2_rand, out sin_0, out cos_0);
                                // The sign of t is kept, but the magnitude becomes 1 − t², which
                                // pushes most points toward the front or back surface. Example: t
                                // = 0.5 gives 0.75 and t = −0.5 gives −0.75.
                                float z_rand = m_rand.GetFloatSymmetry();
                                if(z_rand >= 0) {
                                    z_rand = 1-z_rand*z_rand;
                                } else {
                                    z_rand = -1+z_rand*z_rand;
                                }
                                ptcl.pos.z = z_rand * rymUtil.FastSqrt(cos_0); // 平方根で円判定
                                // In-plane spin of 90 degrees plus GetFloatSymmetry(270 degrees),
                                // in radians.
                                float dir_z = 90.000000f * rymSinCos.ONE_DEG2RAD + m_rand.GetFloatSymmetry(270*rymSinCos.ONE_DEG2RAD);
                                rymUtil.QuaternionZXY(out ptcl.rot, dir_z, 0.000000f, 0.000000f);
                                // The velocity starts as the unit direction from the origin to the
                                // spawn point, so particles fly outward. Each axis is then turned
                                // by GetFloatSymmetry(30 degrees). A point at the origin gives a
                                // zero direction, because Vector3.Normalize leaves a near-zero
                                // vector as zero.
                                ptcl.speed = ptcl.pos;
                                ptcl.speed.Normalize();
                                rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(30*rymSinCos.ONE_DEG2RAD), m_rand.GetFloatSymmetry(30*rymSinCos.ONE_DEG2RAD), m_rand.GetFloatSymmetry(30*rymSinCos.ONE_DEG2RAD));
                                // A single offset feeds both axes, so every quad stays square at 2
                                // plus that offset.
                                float rand_scale = m_rand.GetFloatSymmetry(0.5f);
                                float scale_x, scale_y;
                                scale_x = 2.000000f + rand_scale;
                                scale_y = 2.000000f + rand_scale;
                                ptcl.scale_x = scale_x;
                                ptcl.scale_y = scale_y;
                                // Random bits; bits 16 and 17 later choose the texture
                                // orientation.
                                ptcl.unique = m_rand.GetUIntMax();
                            }
                        }
                        // Moves the countdown forward by one emission interval, and the while loop
                        // repeats until it is positive.
                        m_emit_frame += 2.000000f;
                    }
                }
            }
            // Runs even when emission is off, so live particles keep aging and expire after the
            // plug stops.
            _Update(elapsed_frame);
        }

        private void _Update(float elapsed_frame) {
            Vector3 base_pos, base_scale, tdists, vec_x_0, vec_y_0;
            Quaternion base_rot;
            rymMatrix3x3 orthodir;
            // GetTRS supplies the plug's world position, scale and rotation matrix, and its result
            // decides whether local offsets are multiplied by base_scale.
            bool gtrs = GetTRS(out base_pos, out base_rot, out base_scale, out orthodir, out tdists, out vec_x_0, out vec_y_0);
            // A zero or negative step leaves every age and position unchanged and only rebuilds
            // the quads.
            bool can_update = elapsed_frame > 0;
            Vector2 dflt_u = new Vector2(0.000000f, 0.000000f);
            Vector2 dflt_v = new Vector2(1.000000f, 1.000000f);
            Vector2 curr_u = new Vector2(), curr_v = new Vector2();
            var realcol = m_plug.real_color;
            Color curr_color = new Color();
            this.m_update_color = true; // 常時計算に変更
            curr_color.r = realcol.r * 0.502935f;
            curr_color.g = realcol.g * 0.502935f;
            curr_color.b = realcol.b * 0.491194f;
            // m_update_color has just been set, so upd_col is true and the full color is written
            // for each quad.
            bool upd_col = m_plug.update_color || this.m_update_color;
            Quaternion curr_rot = new Quaternion();
            Vector3 scale_3d = new Vector3(1,1,1);
            Vector2[] uvs = m_uvs;
            Color[] colors = m_colors;
            foreach(var block in m_blocks) {
                // Blocks are created in Init, and a null entry ends the walk.
                if(block == null) break;
                if(block.use_count > 0) { // 使用中の場合更新
                    // u counts the live slots still to visit, so the scan of a block stops as soon
                    // as its last live particle is handled.
                    int u = block.use_count;
                    for(int i=15, ii; i>=0; i--) { // 古い順
                        ii = i;
                        Ptcl ptcl = block.ptcls[ii];
                        if(ptcl.frame != float.MaxValue) {
                            // First of the slot's four vertices. Example: block 1, slot 3 gives 64
                            // + 12 = 76.
                            int koinv = block.idx_top + (ii << 2);
                            float fmr;
                            if(can_update) {
                                float add_f;
                                // A non-negative frame just advances by the step. A negative frame
                                // belongs to a new particle: its lag becomes both its age and its
                                // step, so particles emitted earlier in the same update start
                                // further along. Example: −2.5 becomes an age of 2.5 and a step of
                                // 2.5.
                                if(ptcl.frame >= 0) {
                                    ptcl.frame += elapsed_frame;
                                    add_f = elapsed_frame;
                                } else {
                                    add_f = -ptcl.frame;
                                    ptcl.frame = add_f;
                                }
                                // An expired particle clears its quad, gets the free marker back
                                // and lowers both counters that the emitter raised.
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
                                // 減速
                                float _fmrm = fmr; // 2次曲線
                                // 2f − f² eases from 0 to 1, so the step factor falls from 0.04 at
                                // birth to 0 at end of life. Example: f = 0.5 gives 0.75 and a
                                // factor of 0.01.
                                _fmrm = -_fmrm * (_fmrm - 2.000000f);
                                float ivry = 0.040000f+(0.000000f-0.040000f)*_fmrm;
                                add_f *= ivry;
                                ptcl.pos.x += ptcl.speed.x*add_f;
                                ptcl.pos.y += ptcl.speed.y*add_f;
                                ptcl.pos.z += ptcl.speed.z*add_f;
                            } else {
                                float _f = ptcl.frame;
                                fmr = _f/ptcl.life; // 存続時間比
                            }
                            curr_rot = ptcl.rot;
                            float scale_ca, scale_cb;
                            float _fmr_sq = fmr;
                            if(_fmr_sq < 0.100000f) {
                                _fmr_sq*=10; // 0.0f～0.1fで1.0f～0.5fに縮小する
                                scale_ca = 1.000000f + (0.500000f-1.000000f)*_fmr_sq;
                                scale_cb = 1.000000f + (0.500000f-1.000000f)*_fmr_sq;
                            } else {
                                // 0.1f以降は1.0fに戻る
                                _fmr_sq = (_fmr_sq-0.100000f)*(1.0f/0.900000f);
                                // Example: a ratio of 0.55 maps to (0.45 / 0.9) = 0.5 here, giving
                                // a size factor of 0.75.
                                scale_ca = 0.500000f + (1.000000f-0.500000f)*_fmr_sq;
                                scale_cb = 0.500000f + (1.000000f-0.500000f)*_fmr_sq;
                            }
                            scale_3d.x = ptcl.scale_x * scale_ca;
                            scale_3d.y = ptcl.scale_y * scale_cb;
                            // 透明度変動1
                            float _at;
                            float _fmr_5 = fmr;
                            // Alpha rises linearly to full at 20 percent of life, then falls to 0
                            // at the end. Example: a ratio of 0.6 gives (0.4 / 0.8) = 0.5, so
                            // alpha is half.
                            if(_fmr_5 < 0.200000f) {
                                _fmr_5 *= (1.0f/0.200000f);
                                _at = _fmr_5;
                            } else {
                                _fmr_5 = (_fmr_5-0.200000f)*(1.0f/(1.0f-0.200000f));
                                _at = 1.000000f - _fmr_5;
                            }
                            curr_color.a = realcol.a * _at;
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
                                // When a TRS is available, the local offset is scaled per axis
                                // before it is rotated into world orientation.
                                tdists.x = ptcl.pos.x * base_scale.x;
                                tdists.y = ptcl.pos.y * base_scale.y;
                                tdists.z = ptcl.pos.z * base_scale.z;
                            } else {
                                tdists = ptcl.pos;
                            }
                            // Rotates the offset into world orientation and moves it to the plug
                            // position.
                            orthodir.GetRotate(out tdists, ref tdists);
                            tdists.x += base_pos.x;
                            tdists.y += base_pos.y;
                            tdists.z += base_pos.z;
                            // 回転処理
                            base.Rot2VecBB(out vec_x_0, out vec_y_0, ref curr_rot);
                            // The plug position added above is taken out again after Rot2VecBB, so
                            // SetVtxPos receives the rotated, scaled offset without base_pos.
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
                            // The else branch would write only alpha and leave the RGB already in
                            // the array.
                            if(upd_col)
                                rymFXParticle2Base.SetVtxColor(colors, koinv, ref curr_color);
                            else
                                rymFXParticle2Base.SetVtxAlpha(colors, koinv, ref curr_color);
                            // Counts this live particle; once all use_count particles in the block
                            // are drawn, the remaining slots are skipped.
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
