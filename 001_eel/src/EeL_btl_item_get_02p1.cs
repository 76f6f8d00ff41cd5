/*
 * Emits quads that fly outward from the plug's world position. Each quad gets a random direction
 * on a small sphere, a random roll, a lifetime of 20 to 30 frames and a speed factor that drops to
 * zero, while it shrinks and shifts colour. Update passes the effect's current frame to
 * UpdateCore, which claims free slots from one block of 16 while the plug is enabled. It then
 * calls Part to age, move, expire and draw every live slot. Each slot owns four fixed vertices in
 * this object's mesh, cleared on expiry, and Update pushes m_verts to the mesh afterwards.
 */
namespace eel
{
    internal class EeL_btl_item_get_02p1 : rhyme.rymFXParticle2Base
    {
        /// <summary>
        /// A frame equal to float.MaxValue is free, a negative frame is a newborn's backlog, and
        /// otherwise it is the age in frames; pos is the offset from init_pos, the world point
        /// where the particle was emitted.
        /// </summary>
        private class Ptcl
        {
            public float frame = float.MaxValue;

            public UnityEngine.Vector3 pos;

            public UnityEngine.Vector3 init_pos;

            /// <summary>
            /// Lifetime in frames, 25 with a random spread of up to 5 either way.
            /// </summary>
            public float life;

            // v = dir / |dir|
            public UnityEngine.Vector3 speed;

            /// <summary>
            /// Roll only, used to build the billboard axes.
            /// </summary>
            public UnityEngine.Quaternion rot;

            // 減速度の値。0~1
            public float w0;

            // 減速度の減量率。[終速度/初速度]だと考えてよい。0~1
            public float w1;
        }

        private class Block
        {
            public int use_count = 0;

            /// <summary>
            /// First vertex index of the block; slot t writes the four vertices starting at idx_top
            /// + t * 4.
            /// </summary>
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

        public EeL_btl_item_get_02p1() : base(1) { }
        //--------

        public override void Init()
        {
            // Sets the particle cap to 10; the single block holds 16 slots.
            m_max_ptcl_num = 10;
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
                m_blocks[i] = new Block(i * 64);
            }
        }

        //--------

        public override void Update(UnityEngine.Camera camera, float elapsed_frame)
        {
            // 既存manager流用で作成
            UpdateCore(elapsed_frame, m_fx.GetCurFrame(), true);

            // Part writes into m_verts; this assignment makes the mesh show the new positions.
            m_mesh.vertices = m_verts;  // update mesh
        }

        private void UpdateCore(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            // Warning!:cur_frameをそのままms単位にしようとしないこと。
            float ptcl_cur_frame = cur_frame - m_plug.start;
            // Emission runs only while the plug is enabled at this frame.
            bool is_active = (m_plug.IsEnable(cur_frame));

            // aggregate発生
            if (is_active && CanEmit())
            {
                // まだ出現するなら
                m_emit_frame -= elapsed_frame;
                // Each 2 frames of timer deficit emits one particle, with cur_frame0 equal to how
                // far back it was due. A timer of -3.5 emits at 3.5 and 1.5, then ends at 0.5.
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
                        float max_frame0 = 25.0f + m_rand.GetFloatSymmetry(5.0f);
                        // A backlog beyond the rolled lifetime would mean the particle is dead on
                        // arrival, so no slot is taken and that rolled lifetime is discarded.
                        if (cur_frame0 <= max_frame0)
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

                            // With all slots busy the particle is dropped, and the loop's
                            // increment still pays back 2 frames of timer.
                            if (p == null)
                            {
                                // 既に全部発動中なら見捨てる
                                continue;
                            }

                            p.life = max_frame0;
                            // The negated backlog becomes the starting age on Part's first pass.
                            p.frame = -cur_frame0;

                            // Storing the emission point means later plug movement does not carry
                            // the particle along.
                            p.init_pos = init_pos;

                            // 放射状の点(p)から方向ベクトルを作る
                            // 始点(p1) = 原点
                            // p1とpの距離(対象がそれらしく見えるよう調整した値)
                            const float PTCL_ARC_LENGTH = 0.025f;
                            float sin_yaw, cos_yaw;
                            // A uniform yaw plus a polar angle from a square-root mapped symmetric
                            // random value gives a direction that can point anywhere on the
                            // sphere.
                            rhyme.rymSinCos.Get(m_rand.GetFloat(rhyme.rymConst.M_2PI), out sin_yaw, out cos_yaw);
                            float arccos_z = m_rand.GetFloatSymmetry();
                            if (arccos_z >= 0.0f)
                            {
                                // (0.0f <= fz < 1.0f) -> (PI/2 < z_radian <= 0)
                                arccos_z = rhyme.rymUtil.FastSqrt(arccos_z) * rhyme.rymConst.M_PI_2;
                            }
                            else
                            {
                                // (-1.0f <= fz < 0.0f) -> (PI > z_radian >= PI/2)
                                arccos_z = rhyme.rymConst.M_PI - rhyme.rymUtil.FastSqrt(-arccos_z) * rhyme.rymConst.M_PI_2;
                            }
                            float sin_zz, cos_zz;
                            rhyme.rymSinCos.Get(arccos_z, out sin_zz, out cos_zz);
                            // The start offset lies 0.025 from the origin along that direction.
                            p.pos.x = PTCL_ARC_LENGTH * sin_yaw * sin_zz;
                            p.pos.y = PTCL_ARC_LENGTH * cos_yaw * sin_zz;
                            p.pos.z = PTCL_ARC_LENGTH * cos_zz;

                            float rot_radian = m_rand.GetFloatSymmetry(rhyme.rymConst.M_2PI);
                            rhyme.rymUtil.QuaternionZXY(out p.rot, rot_radian, 0, 0);

                            // Speed is the unit outward direction; its size per frame comes from
                            // rate in Part.
                            p.speed = p.pos;
                            p.speed.Normalize();

                            // 加速するなら初減速度dはマイナス値を、r2の値を1より大きくする
                            p.w0 = 0.02f + m_rand.GetFloatSymmetry(0.01f);
                            // w0 is 0.02 with a random spread of up to 0.01 and w1 is 0, so the
                            // speed factor falls from w0 to 0 over the life.
                            p.w1 = 0.0f;
                        }
                    }
                }
            }

            // Part runs on every Update to age and redraw live slots, even when nothing is
            // emitted.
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
            // GetTRS supplies the mesh position, plug scale, rotation matrix m3 and whether
            // offsets take the scale.
            is_scaled = GetTRS(out mesh_pos, out rot, out scale, out m3, out pos, out v_bb_x, out v_bb_y);

            // update_frameのときだけ処理する???
            bool target_update_frame = (elapsed_frame > 0);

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
                    // schedule counts the live slots left; scanning from slot 15 down stops once
                    // all of them have been handled.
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
                                // ptcl_cur_frameはむっちゃ使いまわされる(パーティクルの寿命以外に、速度計算で使う)
                                if (p.frame >= 0)
                                {
                                    ptcl_cur_frame = elapsed_frame;
                                    p.frame += ptcl_cur_frame;
                                }
                                else
                                {
                                    // A newborn's backlog becomes both its age and its first
                                    // movement step.
                                    ptcl_cur_frame = -p.frame;
                                    p.frame = ptcl_cur_frame;
                                }

                                // An expired slot has its vertices cleared and is freed before any
                                // movement.
                                if (p.frame > p.life)
                                {
                                    ClearVtx(vtx_i);  // ここで無効化
                                    p.frame = float.MaxValue;  // ここでも無効化
                                    --block.use_count; --m_active_num;
                                    // 大抵の場合、最後の一個は最大寿命を持つので、これがとても有効になる
                                    if (--schedule == 0) break;
                                    continue;
                                }

                                total_cur_frame = p.frame;

                                frame_ratio = total_cur_frame / p.life;

                                // 現在フレームでの加速率を求める
                                float rate;
                                float t1 = frame_ratio;
                                t1 *= t1;
                                // rate = w0 + (w1 - w0) * ratio squared. With w0 at 0.02 and ratio
                                // 0.5 it is 0.015, so a 2-frame step moves 0.03 along speed.
                                rate = p.w0 + (p.w1 - p.w0) * t1;

                                // 現在加速を加味して移動を行う
                                ptcl_cur_frame *= rate;
                                p.pos.x += p.speed.x * ptcl_cur_frame;
                                p.pos.y += p.speed.y * ptcl_cur_frame;
                                p.pos.z += p.speed.z * ptcl_cur_frame;
                            }
                            else
                            {
                                // パーティクルをそのフレームに進める
                                total_cur_frame = p.frame;
                                frame_ratio = total_cur_frame / p.life;
                            }

                            ptcl_rot = p.rot;

                            float s0, s1;
                            float t2 = frame_ratio;
                            t2 *= t2;
                            // Both axes shrink with ratio squared from 1 to 0.2, so the quad goes
                            // from 0.5 to 0.1 before the plug scale.
                            s0 = 1.0f + -0.8f * t2;
                            s1 = 1.0f + -0.8f * t2;

                            size.x = .5f * s0;
                            size.y = .5f * s1;

                            float t3 = frame_ratio;
                            // Green fades from about 0.879 to 0.753 of the plug green, and blue
                            // from about 0.503 to 0.252 of the plug blue.
                            float factor_g = 0.878669f + -0.125244f * t3;
                            float factor_b = 0.502935f + -0.250489f * t3;
                            vtx_color.g = color.g * factor_g;
                            vtx_color.b = color.b * factor_b;

                            // With is_scaled the offset takes the plug scale before m3 rotates it.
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

                            // Adding the emission point gives a world position; subtracting
                            // mesh_pos below makes it relative to the mesh origin.
                            pos.x += p.init_pos.x;
                            pos.y += p.init_pos.y;
                            pos.z += p.init_pos.z;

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

                            // Writes the slot's own four vertices, then sets their colour.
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
