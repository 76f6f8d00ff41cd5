/*
 * Runs a pooled billboard particle emitter for one plugin track. Init builds two blocks of 16
 * slots and a mesh sized for 32 particles. Each Update spawns first, then ages, moves, spins,
 * shrinks and drops every live particle, and only then hands vertices and UVs to the mesh. While
 * the plugin is enabled and CanEmit allows it, a countdown spawns one particle per 2 frames, and
 * each new particle gets a catch-up age. Emission and expiry share the free marker (float.MaxValue
 * in frame), use_count, m_active_num and the search cursor, so they must change them together.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    //------------------------------------------------------------
    //attr
    //  name = EeL_btl_crumble02_km02_a03
    //------------------------------------------------------------
    internal class EeL_btl_crumble02_km02_a03p1 : rymFXParticle2Base
    {
        /// <summary>
        /// One pool slot. frame is float.MaxValue while the slot is free and negative right after a
        /// spawn, where it holds the age still owed. Otherwise it is the age in frames.
        /// </summary>
        private class Ptcl
        {
            /// <summary>
            /// Offset from the plugin origin, before plugin scale and rotation are applied; it
            /// moves each frame along speed.
            /// </summary>
            public Vector3 pos;
            public Vector3 init_pos;
            /// <summary>
            /// Lifetime in frames; the slot is freed on the first update where frame exceeds it.
            /// </summary>
            public float life;
            /// <summary>
            /// Holds a direction only; the distance covered per frame comes from w0 and w1.
            /// </summary>
            public Vector3 speed;
            /// <summary>
            /// Spawn orientation about Z. Each frame's spin is combined with it into a temporary
            /// and is never written back here.
            /// </summary>
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            /// <summary>
            /// Random bits: bit 16 mirrors U and bit 17 mirrors V.
            /// </summary>
            public uint unique;
            /// <summary>
            /// w0 and w1 are the speed at the start and end of life. w2 and w3 are the start and
            /// end spin angle in radians.
            /// </summary>
            public float w0;
            public float w1;
            public float w2;
            public float w3;
            //--
            public float frame = float.MaxValue;
        }
        /// <summary>
        /// Sixteen slots sharing one run of 64 vertices. use_count lets the update loop stop as
        /// soon as every live slot has been handled.
        /// </summary>
        private class Block
        {
            public int use_count;
            /// <summary>
            /// First vertex of this block; slot i owns the four vertices that start at idx_top + i
            /// * 4.
            /// </summary>
            public int idx_top;
            public Ptcl[] ptcls = new Ptcl[16];
            //--
            public Block(int idx)
            {
                idx_top = idx;
                for(int i=0; i<16; i++)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }

        /// <summary>
        /// Two blocks give 32 slots in all, the same count passed to InitMesh.
        /// </summary>
        private Block[] m_blocks = new Block[2];

        //========= public ==========
        //  コンストラクタ
        public EeL_btl_crumble02_km02_a03p1() : base(1) { }
        //  初期化
        public override void Init()
        {
            m_max_ptcl_num = 30;
            {
                Vector2[] uvs = new Vector2[]
                {
                    new Vector2(0.000000f, 0.000000f),
                    new Vector2(0.000000f, 0.000000f),
                    new Vector2(0.000000f, 0.000000f),
                    new Vector2(0.000000f, 0.000000f),
                };
                // Sized for 32 particles, one per slot. The starting tint is the fixed grey times
                // the plugin color, the same grey UpdatePtcls applies.
                InitMesh(32, new Color(0.502935f, 0.502935f, 0.502935f, 1.000000f) * m_plug.real_color, uvs);
            }
            for(int i=0; i<2; i++)
            {
                // Block 0 owns vertices 0 to 63 and block 1 owns 64 to 127.
                m_blocks[i] = new Block(i * 64);
            }
        }
        //  更新
        public override void Update(Camera camera, float elapsed_frame)
        {
            // UpdateMain fills m_verts and m_uvs, so they are handed to the mesh only after it
            // returns.
            UpdateMain(elapsed_frame, m_fx.GetCurFrame(), true);
            //--
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }
        //  メイン更新
        private void UpdateMain(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float local_frame = cur_frame - m_plug.start;
            bool is_enable = m_plug.IsEnable(cur_frame);
            // No spawns happen while the plugin is disabled at this frame or CanEmit refuses, but
            // live particles are still updated below.
            if(is_enable && CanEmit())
            {
                //--
                m_emit_frame -= elapsed_frame;
                // m_emit_frame counts down by elapsed frames, and spawns are due once it reaches
                // zero or less.
                if (m_emit_frame <= 0.0f)
                {
                    //--
                    Vector3 plg_pos = m_plug.transform.position;
                    // Each pass spawns at most one particle and adds 2 frames. Example:
                    // m_emit_frame 0.5 with elapsed 3 drops to -2.5. Passes then run at -2.5 and
                    // -0.5, giving ages 2.5 and 0.5, and the next value, 1.5, ends the loop.
                    for(; m_emit_frame <= 0.0f; m_emit_frame += 2.000000f)
                    {
                        //--
                        float plg_frame_r = local_frame;
                        float plg_frame_c = plg_frame_r / m_plug.frame_num;
                        //--
                        float time_now = -m_emit_frame;
                        // Lifetime is 90 plus a GetFloatSymmetry(30) offset, drawn on every pass
                        // even when the spawn is skipped.
                        float time_max = 9.0e+1f + m_rand.GetFloatSymmetry(3.0e+01f);
                        // A spawn whose catch-up age already passes its lifetime would die at
                        // once, so it takes no slot.
                        if(time_now <= time_max)
                        {
                            //--
                            Ptcl ptcl = null;
                            {
                                // Scans for a free slot from the saved cursor, running to the end
                                // of each block and then wrapping to the next. find_num caps the
                                // scan at 32 checked slots.
                                int find_x = m_find_x;
                                int find_y = m_find_y;
                                int find_num = 16 * 2;
                                while(find_num > 0)
                                {
                                    Block find_block = m_blocks[find_y];
                                    while(find_x < 16)
                                    {
                                        if(find_block.ptcls[find_x].frame == float.MaxValue)
                                        {
                                            ptcl = find_block.ptcls[find_x];
                                            find_block.use_count++;
                                            m_active_num++;
                                            m_find_x = find_x + 1;
                                            m_find_y = find_y;
                                            // Zeroing find_num ends the outer loop once the inner
                                            // break returns to it.
                                            find_num = 0;//--抜けるためのダミー
                                            break;
                                        }
                                        find_x++; find_num--;
                                    }
                                    find_x = 0;
                                    if((++find_y) >= 2)
                                    {
                                        find_y = 0;
                                    }
                                }
                                // The cursor is saved so the next search resumes here instead of
                                // at slot 0.
                                m_find_x = find_x;
                                m_find_y = find_y;
                            }
                            // With every slot busy this spawn is dropped. The for step still adds
                            // 2 to m_emit_frame, so the countdown keeps moving.
                            if(ptcl == null)
                            {
                                continue;
                            }
                            //--
                            ptcl.life = time_max;
                            // Stored negative so UpdatePtcls can recognize a fresh spawn and age
                            // it by the catch-up time rather than elapsed_frame. An age of 0
                            // stores -0, which compares as >= 0 and is aged normally.
                            ptcl.frame = -time_now;//--ctor(1)の関係でマイナスを代入
                            ptcl.init_pos = plg_pos;
                            // Spawn spread is GetFloatSymmetry(2) on x, GetFloatSymmetry(0.5) on y
                            // and zero on z, relative to the plugin origin.
                            ptcl.pos.x = m_rand.GetFloatSymmetry(2.0e+00f);
                            ptcl.pos.y = m_rand.GetFloatSymmetry(5.0e-01f);
                            ptcl.pos.z = 0.0f;
                            //--
                            float particol_rot_0 = m_rand.GetFloatSymmetry(Mathf.PI * 2.0f);
                            rymUtil.QuaternionZXY(out ptcl.rot, particol_rot_0, 0.0f, 0.0f);
                            //--
                            ptcl.speed.x = 0.000000f;
                            // (0, -0.173648, -0.984808) has length 1, so the random rotation below
                            // only turns the direction.
                            ptcl.speed.y = -0.173648f;
                            ptcl.speed.z = -0.984808f;
                            rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.174533f), m_rand.GetFloatSymmetry(0.174533f), m_rand.GetFloatSymmetry(0.174533f));
                            //--
                            float rand_scale_x = 2.5e-01f + m_rand.GetFloatSymmetry(1.0e-01f);
                            // Width and height are drawn separately, each 0.25 plus
                            // GetFloatSymmetry(0.1).
                            float rand_scale_y = 2.5e-01f + m_rand.GetFloatSymmetry(1.0e-01f);
                            ptcl.scale_x = rand_scale_x;
                            ptcl.scale_y = rand_scale_y;
                            ptcl.unique = m_rand.GetUIntMax();
                            //--
                            ptcl.w0 = 0.12f + m_rand.GetFloatSymmetry(0.03f);
                            // Speed eases from w0, about 0.12, toward this w1, about 0.04, units
                            // per frame over the lifetime.
                            ptcl.w1 = 0.04f + m_rand.GetFloatSymmetry(0.01f);
                            ptcl.w2 = 0.0f;
                            // End spin angle is within GetFloatSymmetry(π); the start angle w2 is
                            // 0.
                            ptcl.w3 = m_rand.GetFloatSymmetry(Mathf.PI);
                        }
                    }
                }
            }
            //--
            //--
            UpdatePtcls(elapsed_frame);
        }
        //  パーティクル更新
        private void UpdatePtcls(float elapsed_frame)
        {
            // GetTRS supplies the plugin position, scale and rotation matrix. Its result decides
            // whether particle offsets are multiplied by the plugin scale.
            Vector3 plg_pos, plg_scale, ptcl_pos, bb_r, bb_u;
            Quaternion plg_rot;
            rymMatrix3x3 plg_rm;
            bool plg_trs = GetTRS(out plg_pos, out plg_rot, out plg_scale, out plg_rm,
                out ptcl_pos, out bb_r, out bb_u);
            //--
            bool is_play = elapsed_frame > 0.0f;
            // uv_0 and uv_1 are the texture corners; uv_now_0 and uv_now_1 take them, swapped per
            // axis when a particle is mirrored.
            Vector2 uv_0 = new Vector2(0.0f, 0.0f);
            Vector2 uv_1 = new Vector2(1.0f, 1.0f);
            Vector2 uv_now_1 = new Vector2();
            Vector2 uv_now_0 = new Vector2();
            // The plugin color with RGB scaled by the grey used in Init and alpha unchanged.
            Color vtx_color = new Color(m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a);
            // tmp_cols is rewritten only when the plugin or the base class flags a color change.
            bool update_color = (m_plug.update_color || m_update_color);
            //
            Quaternion ptcl_rot = new Quaternion();
            Vector3 scale_now = new Vector3(1.0f, 1.0f, 1.0f);
            //
            Vector2[] tmp_uvs = m_uvs;
            Color[] tmp_cols = m_colors;
            //
            foreach(Block block in m_blocks)
            {
                // Blocks are created only in Init, so a null entry means Init has not run yet.
                if(block == null)
                {
                    break;
                }
                // set_num counts the live slots still to visit in this block.
                if(block.use_count > 0)
                {
                    int set_num = block.use_count;
                    for(int i=15; i>=0; i--)
                    {
                        Ptcl ptcl = block.ptcls[i];
                        if(ptcl.frame != float.MaxValue)
                        {
                            // Example: slot 3 of block 1 writes vertices 64 + 12 = 76 to 79.
                            int idx_vtx_top = block.idx_top + (i * 4);
                            float cur_time, rate_time, work_f;
                            if(is_play)
                            {
                                // A non-negative frame belongs to an existing particle, which ages
                                // by elapsed_frame. work_f keeps the frames advanced so the
                                // movement step can use them.
                                if(ptcl.frame >= 0.0f)
                                {
                                    work_f = elapsed_frame;
                                    ptcl.frame += work_f;
                                }
                                else
                                {
                                    // A fresh spawn jumps straight to its catch-up age and moves
                                    // by that many frames.
                                    work_f = -ptcl.frame;
                                    ptcl.frame = work_f;
                                }
                                //--
                                if(ptcl.frame > ptcl.life)
                                {
                                    // Once expired, the quad is cleared, the slot is marked free
                                    // and both counts drop, so a later search can reuse the slot.
                                    ClearVtx(idx_vtx_top);
                                    ptcl.frame = float.MaxValue;
                                    block.use_count--;
                                    m_active_num--;
                                    if((--set_num) == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                //--
                                cur_time = ptcl.frame;
                                rate_time = cur_time / ptcl.life;
                                //--
                                float speed_coef = (rate_time * rate_time);
                                // Speed eases by the square of rate_time. Example: with w0 0.12,
                                // w1 0.04 and rate_time 0.5, speed is 0.12 - 0.08 * 0.25 = 0.10,
                                // so a 2-frame step moves 0.2 along speed.
                                float speed_coef_work = ptcl.w0 + (ptcl.w1 - ptcl.w0) * speed_coef;
                                //--
                                work_f = speed_coef_work * work_f;
                                //--
                                ptcl.pos.x += (ptcl.speed.x * work_f);
                                ptcl.pos.y += (ptcl.speed.y * work_f);
                                ptcl.pos.z += (ptcl.speed.z * work_f);
                                //--
                            }
                            else
                            {
                                // With elapsed_frame of 0 or less, particles neither age, move nor
                                // expire, but their quads are still rebuilt from their current
                                // state.
                                cur_time = ptcl.frame;
                                rate_time = cur_time / ptcl.life;
                            }
                            //--
                            float rot_coef = rate_time;
                            // The spin angle runs linearly from w2 to w3 over the lifetime.
                            // Example: w3 of 2 at rate_time 0.25 gives 0.5 radians.
                            float rot_coef_work = ptcl.w2 + (ptcl.w3 - ptcl.w2) * rot_coef;
                            rymUtil.QuaternionZXY(out ptcl_rot, rot_coef_work, 0.0f, 0.0f);
                            rymUtil.QuaternionMul(ref ptcl_rot, ref ptcl.rot);
                            //--
                            float scale_coef_x, scale_coef_y;
                            float scale_coef = rate_time;
                            scale_coef *= scale_coef;
                            // Size shrinks by the square of rate_time and reaches 0.4 at the end.
                            // At rate_time 0.5 the factor is 1 - 0.6 * 0.25 = 0.85.
                            scale_coef_x = 1.000000f + -0.6f * scale_coef;
                            scale_coef_y = 1.000000f + -0.6f * scale_coef;
                            scale_now.x = ptcl.scale_x * scale_coef_x;
                            scale_now.y = ptcl.scale_y * scale_coef_y;
                            //--
                            if((ptcl.unique & (1 << 16)) == 0)
                            {
                                // With bit 16 set the U corners are swapped, mirroring the texture
                                // left to right.
                                uv_now_1.x = uv_1.x;
                                uv_now_0.x = uv_0.x;
                            }
                            else
                            {
                                uv_now_1.x = uv_0.x;
                                uv_now_0.x = uv_1.x;
                            }
                            // With bit 17 set the V corners are swapped, mirroring the texture top
                            // to bottom.
                            if((ptcl.unique & (1 << 17)) == 0)
                            {
                                uv_now_1.y = uv_1.y;
                                uv_now_0.y = uv_0.y;
                            }
                            else
                            {
                                uv_now_1.y = uv_0.y;
                                uv_now_0.y = uv_1.y;
                            }
                            //--
                            if(plg_trs)
                            {
                                // Offsets are scaled by the plugin scale only when plg_trs is
                                // true; the rotation below applies in both cases.
                                ptcl_pos.x = ptcl.pos.x * plg_scale.x;
                                ptcl_pos.y = ptcl.pos.y * plg_scale.y;
                                ptcl_pos.z = ptcl.pos.z * plg_scale.z;
                            }
                            else
                            {
                                ptcl_pos = ptcl.pos;
                            }
                            plg_rm.GetRotate(out ptcl_pos, ref ptcl_pos);
                            // The offset moves into plugin space so that the drop below runs along
                            // the unrotated Y axis. plg_pos is removed again afterwards, leaving
                            // the vertices relative to the plugin origin.
                            ptcl_pos.x += plg_pos.x;
                            ptcl_pos.y += plg_pos.y;
                            ptcl_pos.z += plg_pos.z;
                            //--
                            float frame_y = ptcl.frame;
                            // The downward drift grows with frame * (frame + 1) / 2. At frame 10
                            // that is 55 * -0.002 = -0.11.
                            float frame_coef = frame_y * 0.5f * (frame_y + 1.0f);
                            ptcl_pos.y += frame_coef * -0.002f;
                            // The billboard right and up vectors come from the combined spawn and
                            // spin rotation.
                            Rot2VecBB(out bb_r, out bb_u, ref ptcl_rot);
                            //--
                            ptcl_pos.x -= plg_pos.x;
                            ptcl_pos.y -= plg_pos.y;
                            ptcl_pos.z -= plg_pos.z;
                            //--
                            float size_x = scale_now.x * plg_scale.x;
                            // Each quad axis is stretched by the particle size times the plugin
                            // scale before SetVtxPos takes them.
                            float size_y = scale_now.y * plg_scale.y;
                            //
                            bb_r.x *= size_x;
                            bb_r.y *= size_x;
                            bb_r.z *= size_x;
                            //
                            bb_u.x *= size_y;
                            bb_u.y *= size_y;
                            bb_u.z *= size_y;
                            //--
                            SetVtxPos(idx_vtx_top, ref ptcl_pos, ref bb_r, ref bb_u);
                            SetVtxUV(tmp_uvs, idx_vtx_top, ref uv_now_0, ref uv_now_1);
                            if(update_color)
                            {
                                SetVtxColor(tmp_cols, idx_vtx_top, ref vtx_color);
                            }
                            //--ブロック終了チェック
                            if((--set_num) == 0)
                            {
                                // Once every live slot in this block has been handled, the
                                // remaining lower indices are skipped.
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
