/*
 * Runs a pooled billboard particle emitter for one plugin track. For each 2 frames of countdown it
 * tries to spawn two large particles. Each particle starts fast and slows to a stop, never spins,
 * pinches to half size early and then regrows, and fades in and then out. Init sets up two blocks
 * of 16 slots and a mesh sized for 32. Each Update spawns first, then ages, moves and rebuilds
 * every live quad, and finally hands vertices and UVs to the mesh. Spawning and expiry share the
 * free marker float.MaxValue, the search cursor, use_count and m_active_num.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    //------------------------------------------------------------
    //attr
    //  name = EeL_btl_crumble02_km02_a04
    //------------------------------------------------------------
    internal class EeL_btl_crumble02_km02_a04p0 : rymFXParticle2Base
    {
        /// <summary>
        /// One pool slot. frame is float.MaxValue while free, negative just after a spawn (holding
        /// the age still owed), and otherwise the age in frames.
        /// </summary>
        private class Ptcl
        {
            /// <summary>
            /// Offset from the plugin origin before plugin scale and rotation, moved each frame
            /// along speed.
            /// </summary>
            public Vector3 pos;
            public Vector3 init_pos;
            /// <summary>
            /// Lifetime in frames; the slot frees on the first update where frame exceeds it.
            /// </summary>
            public float life;
            /// <summary>
            /// Holds a direction only; the distance covered per frame comes from w0 and w1.
            /// </summary>
            public Vector3 speed;
            /// <summary>
            /// Fixed orientation about Z, used unchanged for every frame of the particle's life.
            /// </summary>
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            /// <summary>
            /// Random bits: bit 16 mirrors U and bit 17 mirrors V.
            /// </summary>
            public uint unique;
            /// <summary>
            /// Speed at the start of life; w1 is the speed at the end.
            /// </summary>
            public float w0;
            public float w1;
            //--
            public float frame = float.MaxValue;
        }
        /// <summary>
        /// Sixteen slots sharing one run of 64 vertices. use_count lets the update loop stop once
        /// every live slot is handled.
        /// </summary>
        private class Block
        {
            public int use_count;
            /// <summary>
            /// First vertex of this block; slot i owns the four vertices from idx_top + i * 4.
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
        /// Two blocks hold 32 slots, the same count passed to InitMesh.
        /// </summary>
        private Block[] m_blocks = new Block[2];

        //========= public ==========
        //  コンストラクタ
        public EeL_btl_crumble02_km02_a04p0() : base(0) { }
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
                // The starting tint uses a slightly lower blue factor, and UpdatePtcls applies the
                // same factors.
                InitMesh(32, new Color(0.502935f, 0.502935f, 0.491194f, 1.000000f) * m_plug.real_color, uvs);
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
            // UpdateMain writes m_verts and m_uvs, so the mesh takes them only after it returns.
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
            // live particles still update below.
            if(is_enable && CanEmit())
            {
                //--
                m_emit_frame -= elapsed_frame;
                // m_emit_frame counts down by elapsed frames, and spawns are due at zero or below.
                if (m_emit_frame <= 0.0f)
                {
                    //--
                    Vector3 plg_pos = m_plug.transform.position;
                    // Each pass makes two spawn attempts and then adds 2 frames. Example:
                    // m_emit_frame 1 with elapsed 2 drops to -1, so one pass runs and the value
                    // returns to 1.
                    while(m_emit_frame <= 0.0f)
                    {
                        //--
                        float plg_frame_r = local_frame;
                        float plg_frame_c = plg_frame_r / m_plug.frame_num;
                        //--
                        int emit_num = 2;
                        // Both attempts in a pass share this catch-up age. In the example above
                        // both particles start at age 1.
                        float time_now = -m_emit_frame;
                        for(; emit_num > 0; emit_num--)
                        {
                            //--
                            float time_max = 4.5e+1f + m_rand.GetFloatSymmetry(1.5e+01f);
                            // Lifetime is 45 plus GetFloatSymmetry(15), drawn per attempt. An
                            // attempt whose catch-up age already passes it would die at once, so
                            // it takes no slot.
                            if(time_now <= time_max)
                            {
                                //--
                                Ptcl ptcl = null;
                                {
                                    // Scans for a free slot from the saved cursor, running to the
                                    // end of each block and wrapping to the next. find_num caps
                                    // the scan at 32 checked slots.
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
                                                // Zeroing find_num ends the outer loop once the
                                                // inner break returns to it.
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
                                    // The cursor is saved so the next search resumes here instead
                                    // of at slot 0.
                                    m_find_x = find_x;
                                    m_find_y = find_y;
                                }
                                // With every slot busy only this attempt is dropped; the other
                                // attempt in the pass still searches.
                                if(ptcl == null)
                                {
                                    continue;
                                }
                                //--
                                ptcl.life = time_max;
                                // Negative marks a fresh spawn, so UpdatePtcls ages it by the
                                // catch-up time. An age of 0 stores -0, which compares as >= 0 and
                                // ages normally.
                                ptcl.frame = -time_now;//--ctor(0)の関係でマイナスを代入
                                ptcl.init_pos = plg_pos;
                                // Spawn spread is GetFloatSymmetry(3) on x, GetFloatSymmetry(1) on
                                // y and zero on z, around the plugin origin.
                                ptcl.pos.x = m_rand.GetFloatSymmetry(3.0e+00f);
                                ptcl.pos.y = m_rand.GetFloatSymmetry(1.0e+00f);
                                ptcl.pos.z = 0.0f;
                                //--
                                float particol_rot_0 = 1.570796f + m_rand.GetFloatSymmetry(Mathf.PI * 1.5f);
                                // The angle about Z is 1.570796 plus GetFloatSymmetry(1.5π); X and
                                // Y stay 0.
                                rymUtil.QuaternionZXY(out ptcl.rot, particol_rot_0, 0.0f, 0.0f);
                                //--
                                ptcl.speed.x = 0.000000f;
                                // (0, -0.5, -0.866026) has length 1, so the random rotation below
                                // only turns the direction.
                                ptcl.speed.y = -0.5f;
                                ptcl.speed.z = -0.866026f;
                                rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.261799f), m_rand.GetFloatSymmetry(0.261799f), m_rand.GetFloatSymmetry(0.261799f));
                                //--
                                float rand_scale = 2.0e+00f + m_rand.GetFloatSymmetry(2.5e-01f);
                                // One draw of 2 plus GetFloatSymmetry(0.25) sets both axes, so
                                // quads start square.
                                ptcl.scale_x = ptcl.scale_y = rand_scale;
                                // Only bits 16 and 17 are read, for UV mirroring.
                                ptcl.unique = m_rand.GetUIntMax();
                                //--
                                ptcl.w0 = 0.1f + m_rand.GetFloatSymmetry(0.05f);
                                // An end speed of 0 brings every particle to a stop at the end of
                                // its life.
                                ptcl.w1 = 0.0f;
                            }
                        }
                        // The 2-frame step is added once per pass, after both attempts.
                        m_emit_frame += 2.000000f;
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
            Vector3 plg_pos, plg_scale, ptcl_pos, bb_r, bb_u;
            Quaternion plg_rot;
            rymMatrix3x3 plg_rm;
            // GetTRS supplies the plugin position, scale and rotation matrix. Its result decides
            // whether particle offsets are multiplied by the plugin scale.
            bool plg_trs = GetTRS(out plg_pos, out plg_rot, out plg_scale, out plg_rm,
                out ptcl_pos, out bb_r, out bb_u);
            //--
            bool is_play = elapsed_frame > 0.0f;
            // uv_0 and uv_1 are the texture corners; uv_now_0 and uv_now_1 take them, swapped per
            // axis for mirrored particles.
            Vector2 uv_0 = new Vector2(0.0f, 0.0f);
            Vector2 uv_1 = new Vector2(1.0f, 1.0f);
            Vector2 uv_now_1 = new Vector2();
            Vector2 uv_now_0 = new Vector2();
            Color vtx_color;
            Color vtx_color_base = m_plug.real_color;
            {
                vtx_color = new Color();
                //--
                m_update_color = true;
                // m_update_color was just set to true, so update_color below is true on every call
                // and SetVtxColor writes the per-particle alpha with the color.
                vtx_color.r = vtx_color_base.r * 0.502935f;
                vtx_color.g = vtx_color_base.g * 0.502935f;
                // Blue uses the same lower factor as the Init tint.
                vtx_color.b = vtx_color_base.b * 0.491194f;
            }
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
                // Blocks are created only in Init, so a null entry means Init has not run.
                if(block == null)
                {
                    break;
                }
                if(block.use_count > 0)
                {
                    // set_num counts live slots still to visit, so the loop can end at the last
                    // one.
                    int set_num = block.use_count;
                    for(int i=15; i>=0; i--)
                    {
                        Ptcl ptcl = block.ptcls[i];
                        if(ptcl.frame != float.MaxValue)
                        {
                            // Example: slot 5 of block 0 writes vertices 20 to 23.
                            int idx_vtx_top = block.idx_top + (i * 4);
                            float cur_time, rate_time, work_f;
                            if(is_play)
                            {
                                // An existing particle ages by elapsed_frame. work_f keeps the
                                // frames advanced so the movement step can use them.
                                if(ptcl.frame >= 0.0f)
                                {
                                    work_f = elapsed_frame;
                                    ptcl.frame += work_f;
                                }
                                else
                                {
                                    // A fresh spawn jumps to its catch-up age and moves by that
                                    // many frames.
                                    work_f = -ptcl.frame;
                                    ptcl.frame = work_f;
                                }
                                //--
                                if(ptcl.frame > ptcl.life)
                                {
                                    // Once expired, the quad is cleared, the slot is marked free
                                    // and both counts drop, so a later search can reuse it.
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
                                float speed_coef;
                                float speed_coef_work;
                                {
                                    float work_f0 = rate_time;
                                    // Ease-out curve 2r - r²: 0 at spawn, 0.75 at r = 0.5 and 1 at
                                    // the end.
                                    work_f0 = -work_f0 * (work_f0 - 2.000000f);
                                    speed_coef = work_f0;
                                }
                                // Because w1 is 0, speed is w0 * (1 - speed_coef). Example: w0 0.1
                                // at rate_time 0.5 gives 0.025 per frame.
                                speed_coef_work = ptcl.w0 + (ptcl.w1 - ptcl.w0) * speed_coef;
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
                                // expire, but their quads are rebuilt.
                                cur_time = ptcl.frame;
                                rate_time = cur_time / ptcl.life;
                            }
                            //--
                            ptcl_rot = ptcl.rot;
                            //--
                            float scale_coef_x, scale_coef_y;
                            {
                                float work_f0;
                                float scale_coef = rate_time;
                                // Over the first tenth of life size falls from 1 to 0.5. Example:
                                // rate_time 0.05 maps to 0.5 and gives 0.75.
                                if(scale_coef < 0.100000f)
                                {
                                    work_f0 = scale_coef;
                                    work_f0 *= 1.000000f / 0.100000f;
                                    scale_coef = work_f0;
                                    scale_coef_x = 1.000000f + -0.5f * scale_coef;
                                    scale_coef_y = 1.000000f + -0.5f * scale_coef;
                                }
                                else
                                {
                                    // Over the rest of life size climbs from 0.5 back to 1.
                                    // Example: rate_time 0.55 maps to 0.5 and gives 0.75.
                                    work_f0 = scale_coef - 0.100000f;
                                    work_f0 *= 1.000000f / (1.000000f - 0.100000f);
                                    scale_coef = work_f0;
                                    scale_coef_x = 0.500000f + 0.5f * scale_coef;
                                    scale_coef_y = 0.500000f + 0.5f * scale_coef;
                                }
                            }
                            scale_now.x = ptcl.scale_x * scale_coef_x;
                            scale_now.y = ptcl.scale_y * scale_coef_y;
                            //--
                            float vtx_alpha;
                            {
                                //0-0.2fまでの補間率はT0B(t2.T0B)
                                //0.2-1.0fまでの補間率はB0T(t2.B0T)
                                float work_f0;
                                float alpha_coef = rate_time;
                                // Alpha climbs from 0 to 1 over the first fifth of life. Example:
                                // rate_time 0.1 gives 0.5.
                                if(alpha_coef < 0.200000f)
                                {
                                    work_f0 = alpha_coef;
                                    work_f0 *= 1.000000f / 0.200000f;
                                    //--0-1の確定値まで来たのでT0B(t2.T0B)を適用
                                    vtx_alpha = work_f0;
                                }
                                else
                                {
                                    // Alpha then falls from 1 to 0 by the end. Example: rate_time
                                    // 0.6 maps to 0.5 and gives 0.5.
                                    work_f0 = alpha_coef - 0.200000f;
                                    work_f0 *= 1.000000f / (1.000000f - 0.200000f);
                                    //--0-1の確定値まで来たのでB0T(t2.B0T)を適用
                                    vtx_alpha = 1.0f - work_f0;
                                }
                            }
                            // The fade scales the plugin's own alpha, so a half-transparent plugin
                            // peaks at 0.5.
                            vtx_color.a = vtx_color_base.a * vtx_alpha;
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
                                // true; the rotation applies in both cases.
                                ptcl_pos.x = ptcl.pos.x * plg_scale.x;
                                ptcl_pos.y = ptcl.pos.y * plg_scale.y;
                                ptcl_pos.z = ptcl.pos.z * plg_scale.z;
                            }
                            else
                            {
                                ptcl_pos = ptcl.pos;
                            }
                            plg_rm.GetRotate(out ptcl_pos, ref ptcl_pos);
                            // Adding plg_pos here and removing it below cancels out, since nothing
                            // is added in between. The vertices stay relative to the plugin
                            // origin.
                            ptcl_pos.x += plg_pos.x;
                            ptcl_pos.y += plg_pos.y;
                            ptcl_pos.z += plg_pos.z;
                            //--
                            //--
                            Rot2VecBB(out bb_r, out bb_u, ref ptcl_rot);
                            //--
                            ptcl_pos.x -= plg_pos.x;
                            ptcl_pos.y -= plg_pos.y;
                            ptcl_pos.z -= plg_pos.z;
                            //--
                            float size_x = scale_now.x * plg_scale.x;
                            // Each quad axis is stretched by the animated particle size times the
                            // plugin scale before SetVtxPos takes them.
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
                                // The full color, including the per-particle alpha computed above,
                                // goes to this quad's vertices.
                                SetVtxColor(tmp_cols, idx_vtx_top, ref vtx_color);
                            }
                            else
                            {
                                SetVtxAlpha(tmp_cols, idx_vtx_top, ref vtx_color);
                            }
                            //--ブロック終了チェック
                            if((--set_num) == 0)
                            {
                                // Once every live slot in this block is handled, the remaining
                                // lower indices are skipped.
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
