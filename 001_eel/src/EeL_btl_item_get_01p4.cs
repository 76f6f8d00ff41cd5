/*
 * Emits small billboard quads that fly outward from the plug position, drift along a curved path,
 * shrink and shift colour, and writes them into the mesh of m_p2child_work.sample. UpdateCore,
 * reached from Update, spends the frame time against an emission timer. It claims free slots in
 * one block of 16 particles and gives each a random outward direction, lifetime and roll, then
 * stores the elapsed time. CA reads that stored time to age and move each live particle, free
 * expired ones and pack four vertices per live particle from the sample's child vertex cursor. CA
 * relies on Update having run first, since the stored time is the only value passed between them.
 */
namespace eel
{
    internal class EeL_btl_item_get_01p4 : rhyme.rymFXParticle2Base
    {
        /// <summary>
        /// One particle slot. A frame equal to float.MaxValue marks the slot free, a negative frame
        /// marks a particle emitted during the last step that has not yet been aged, and any other
        /// value is its age in frames.
        /// </summary>
        private class Ptcl
        {
            public float frame = float.MaxValue;

            public UnityEngine.Vector3 pos;

            public UnityEngine.Vector3 init_pos;

            /// <summary>
            /// Lifetime in frames, 25 with a random spread of up to 5 either way, compared against
            /// frame in CA.
            /// </summary>
            public float life;

            // v = dir / |dir|
            public UnityEngine.Vector3 speed;

            /// <summary>
            /// Roll of the quad about its own Z axis, turned into billboard axes by Rot2VecBB in
            /// CA.
            /// </summary>
            public UnityEngine.Quaternion rot;

            /// <summary>
            /// Drift vector that CA multiplies by the quadratic f0 term, giving an offset that
            /// grows faster over time.
            /// </summary>
            public UnityEngine.Vector3 fv0;

            // 減速度の値。0~1
            public float w0;

            // 減速度の減量率。[終速度/初速度]だと考えてよい。0~1
            public float w1;
        }

        /// <summary>
        /// Fixed pool of 16 particle slots; use_count tracks how many are live, so CA can stop
        /// scanning once it has seen them all.
        /// </summary>
        private class Block
        {
            public int use_count = 0;

            public Ptcl[] ptcls = new Ptcl[16];

            public Block()
            {
                for (int i = 0; i < 16; ++i)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }

        //--------

        private Block[] m_blocks;
        /// <summary>
        /// Frame time handed from UpdateCore to CA; CA zeroes it after reading, so a repeated CA
        /// with no new Update does not advance particles twice.
        /// </summary>
        private float m_elapsed_frame;

        //--------

        public EeL_btl_item_get_01p4() : base(4) { }

        //--------

        public override void CSI(int num)
        {
            // Sets the particle cap to 10, and the mesh is sized for num times that count.
            m_max_ptcl_num = 10;

            UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[4]{
				new UnityEngine.Vector2( 0, 0 ),
				new UnityEngine.Vector2( 1, 0 ),
				new UnityEngine.Vector2( 0, 1 ),
				new UnityEngine.Vector2( 1, 1 ),
			};

            InitMesh(num * 10, UnityEngine.Color.white * m_p2child_work.root.m_plug.real_color, uvs);
        }

        public override void Init()
        {
            // Only one block of 16 slots exists, so the find_y wrap in UpdateCore always returns
            // to block 0.
            m_blocks = new Block[1];
            for (int i = 0; i < 1; ++i)
            {
                m_blocks[i] = new Block();
            }
        }

        //--------

        public override void Update(UnityEngine.Camera camera, float elapsed_frame)
        {
            // Update only emits and stores the time; movement and vertex writing happen later in
            // CA.
            UpdateCore(elapsed_frame, m_fx_cur_frame, true);
        }

        private void UpdateCore(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float ptcl_cur_frame = cur_frame;
            // Emission stops once the current effect frame passes the plug's end frame, but
            // existing particles keep living in CA.
            bool is_active = (cur_frame <= m_p2child_plug.end);

            // aggregate発生
            if (is_active && CanEmit())
            {
                // まだ出現するなら
                m_emit_frame -= elapsed_frame;
                // The timer counts down by frame time, and a particle is due each time it reaches
                // zero or below.
                if (m_emit_frame <= 0.0f)
                {
                    UnityEngine.Vector3 init_pos = m_p2child_plug.pos;

                    UnityEngine.Quaternion rot = m_p2child_plug.rot;
                    rhyme.rymMatrix3x3 m = new rhyme.rymMatrix3x3();
                    m.FromQuaternion(ref rot);

                    UnityEngine.Vector3 scale = m_p2child_plug.scale;
                    // A scale within 1e-06 of 1 on every axis is marked by setting scale.x to
                    // float.MaxValue, which later skips multiplying fv0; any other scale is
                    // applied to fv0.
                    if (UnityEngine.Mathf.Abs(1.0f - scale.x) < 1e-06f &&
                        UnityEngine.Mathf.Abs(1.0f - scale.y) < 1e-06f &&
                        UnityEngine.Mathf.Abs(1.0f - scale.z) < 1e-06f)
                    {
                        scale.x = float.MaxValue;
                    }

                    // よくよく考えると、放射状に出す場合は1フレームで複数出してよい(ランダム方向なので)
                    for (; m_emit_frame <= 0; m_emit_frame += 2.0f)
                    {
                        // Each pass emits one particle and pays back 2 frames of timer, so a long
                        // step emits several. Example: timer 0.5 and elapsed 3 give -2.5; the
                        // first particle gets cur_frame0 2.5, the timer moves to -0.5, the second
                        // gets 0.5, and the timer ends at 1.5.
                        float total_cur_frame = ptcl_cur_frame;
                        float frame_ratio = total_cur_frame / m_p2child_plug.end;

                        // 出し始め 〜 出し終わりまで
                        float cur_frame0 = -m_emit_frame;
                        float max_frame0 = 25.0f + m_rand.GetFloatSymmetry(5.0f);
                        // cur_frame0 is how many frames back in this step the particle was due; if
                        // that already exceeds its lifetime it would be dead on arrival, so no
                        // slot is taken.
                        if (cur_frame0 <= max_frame0)
                        {
                            // 空きを探す
                            Ptcl p = null;
                            // Scans at most 16 slots from the saved search position, wrapping to
                            // the next block (always block 0 here), and claims the first free one.
                            int find_x = m_find_x;
                            int find_y = m_find_y;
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

                            // When every slot is busy the particle is dropped, but the loop's
                            // increment still adds 2 to the timer, so the emission is not retried.
                            if (p == null)
                            {
                                // 既に全部発動中なら見捨てる
                                continue;
                            }

                            p.life = max_frame0;
                            // Storing the negated backlog lets CA's first aging step turn it into
                            // the age, so a particle due 2.5 frames ago starts 2.5 frames old.
                            p.frame = -cur_frame0;
                            p.init_pos = init_pos;

                            // fv0 is taken from the plug rotation matrix m with the components (0,
                            // 0.001, 0), then multiplied by the plug scale per axis unless the
                            // scale was marked as one.
                            m.GetRotate(out p.fv0, 0, 0.001f, 0);
                            if (scale.x != float.MaxValue)
                            {
                                p.fv0.x *= scale.x;
                                p.fv0.y *= scale.y;
                                p.fv0.z *= scale.z;
                            }

                            // 放射状の点(p)から方向ベクトルを作る
                            // 始点(p1) = 原点
                            // p1とpの距離(対象がそれらしく見えるよう調整した値)
                            float sin_yaw, cos_yaw;
                            // Yaw is uniform over a full circle; the polar angle comes from a
                            // symmetric random value mapped through a square root onto 0 to PI, so
                            // both halves along z are equally likely.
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
                            // The start offset lies on a sphere of radius 0.025 around the origin,
                            // in the direction just chosen.
                            p.pos.x = 0.025f * sin_yaw * sin_zz;
                            p.pos.y = 0.025f * cos_yaw * sin_zz;
                            p.pos.z = 0.025f * cos_zz;

                            float rot_radian = m_rand.GetFloatSymmetry(rhyme.rymConst.M_2PI);
                            // Only a random roll about Z is set; the other two angles are zero.
                            rhyme.rymUtil.QuaternionZXY(out p.rot, rot_radian, 0, 0);

                            // Speed is the unit outward direction; the distance covered per frame
                            // comes from w0 and w1 in CA.
                            p.speed = p.pos;
                            p.speed.Normalize();

                            // 加速するなら初減速度dはマイナス値を、r2の値を1より大きくする
                            p.w0 = 3.0f / 100 + m_rand.GetFloatSymmetry(1.0f / 100);
                            // w0 is 0.03 with a random spread of up to 0.01 and w1 is 0, so the
                            // speed factor falls from w0 at birth to 0 at the end of life.
                            p.w1 = 0.0f;
                        }
                    }
                }
            }

            m_elapsed_frame = elapsed_frame;
        }

        //--------

        public override void CA()
        {
            // Reading and then zeroing the stored time makes particles advance once per Update,
            // however often CA runs.
            float elapsed_frame = m_elapsed_frame;
            m_elapsed_frame = 0.0f;  // 0フレーム進んだこととする

            UnityEngine.Vector3 mesh_pos;

            UnityEngine.Vector3 pos;
            UnityEngine.Vector3 scale;
            UnityEngine.Quaternion mesh_rot;
            rhyme.rymMatrix3x3 m3;

            UnityEngine.Vector3 parent_pos;
            UnityEngine.Vector3 v_bb_x;
            UnityEngine.Vector3 v_bb_y;

            bool is_scaled;
            // is_scaled chooses whether particle offsets are scaled by the plug scale before
            // rotation.
            is_scaled = GetTRS_C(out parent_pos, out mesh_pos, out mesh_rot, out scale, out m3, out pos, out v_bb_x, out v_bb_y);

            // update_frameのときだけ処理する???
            bool target_update_frame = (elapsed_frame > 0);

            // Red and alpha come straight from the plug colour; green and blue are scaled per
            // particle below.
            UnityEngine.Color color = m_p2child_plug.color;
            UnityEngine.Color vtx_color = new UnityEngine.Color();
            m_update_color = true;

            vtx_color.r = color.r;
            vtx_color.a = color.a;

            UnityEngine.Quaternion ptcl_rot = new UnityEngine.Quaternion();

            UnityEngine.Vector3 size = new UnityEngine.Vector3(1.0f, 1.0f, 1.0f);

            rhyme.rymFXObject sample = m_p2child_work.sample;
            // vtx_pi is a cursor into the shared sample mesh; live quads are packed one after
            // another from it.
            int vtx_pi = sample.m_child_pi;

            UnityEngine.Vector2[] uvs = sample.m_uvs;
            UnityEngine.Color[] colors = sample.m_colors;
            foreach (Block block in m_blocks)
            {
                if (block == null) break;

                if (block.use_count > 0)
                {
                    // Walking slots from 15 down and stopping when schedule reaches zero ends the
                    // scan as soon as every live particle in the block has been handled.
                    int schedule = block.use_count;
                    for (int t = 16 - 1; t >= 0; --t)
                    {
                        Ptcl p = block.ptcls[t];

                        if (p.frame != float.MaxValue)
                        {
                            // パーティクル情報更新
                            float frame_ratio, ptcl_cur_frame, total_cur_frame;
                            if (target_update_frame)
                            {
                                // A non-negative frame is aged by this step's time; a negative one
                                // belongs to a newborn, whose backlog becomes both its age and its
                                // first movement step.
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

                                // Expired particles are freed here; they write no vertices and do
                                // not advance vtx_pi.
                                if (p.frame > p.life)
                                {
                                    p.frame = float.MaxValue;  // ここで無効化
                                    --block.use_count; --m_active_num;
                                    // 大抵の場合、最後の一個は最大寿命を持つので、これがとても有効になる
                                    if (--schedule == 0) break;
                                    continue;
                                }

                                total_cur_frame = p.frame;
                                frame_ratio = total_cur_frame / p.life;

                                // 現在フレームでの加速率を求める
                                float rate;
                                // rate = w0 + (w1 - w0) * ratio squared. With w1 at 0 and w0 at
                                // 0.03, ratio 0.5 gives 0.0225, so a 1-frame step moves 0.0225
                                // along speed.
                                float t1 = frame_ratio;
                                t1 *= t1;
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
                            // Both axes shrink with ratio squared, s going from 1 at birth to 0.2
                            // at end of life, so the quad goes from 0.25 to 0.05 before the plug
                            // scale.
                            s0 = 1.0f + ((0.2f - 1.0f) / 1.0f) * t2;
                            s1 = 1.0f + ((0.2f - 1.0f) / 1.0f) * t2;

                            size.x = 0.25f * s0;
                            size.y = 0.25f * s1;

                            float t3 = frame_ratio;
                            // Green falls from about 0.879 to 0.753 of the plug green, and blue
                            // from about 0.503 to 0.252 of the plug blue, as ratio goes from 0 to
                            // 1.
                            float factor_g = 0.878669f + -0.125244f * t3;
                            float factor_b = 0.502935f + -0.250489f * t3;
                            vtx_color.g = color.g * factor_g;
                            vtx_color.b = color.b * factor_b;

                            // With is_scaled the local offset takes the plug scale before m3
                            // rotates it; otherwise it is rotated unscaled.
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

                            // Adding the position captured at emission keeps each particle where
                            // it was born even if the plug moves later.
                            pos.x += p.init_pos.x;
                            pos.y += p.init_pos.y;
                            pos.z += p.init_pos.z;

                            // 放物線的な動き
                            float ptcl_cur_frame0 = p.frame;
                            // f0 = 0.5 * frame * (frame + 1) grows quadratically; at frame 10 it
                            // is 55, giving 55 times fv0 with each axis multiplied by scale.
                            float f0 = 0.5f * ptcl_cur_frame0 * (ptcl_cur_frame0 + 1);
                            pos.x += f0 * p.fv0.x * scale.x;
                            pos.y += f0 * p.fv0.y * scale.y;
                            pos.z += f0 * p.fv0.z * scale.z;

                            Rot2VecBB(out v_bb_x, out v_bb_y, ref ptcl_rot);
                            //. mesh partを原点にするには、view_mtx適用分(カメラの移動分)
                            pos.x -= mesh_pos.x;
                            pos.y -= mesh_pos.y;
                            pos.z -= mesh_pos.z;

                            // Billboard axes take the particle size times the plug scale, so the
                            // quad's extent follows both.
                            float sx = size.x * scale.x;
                            float sy = size.y * scale.y;
                            v_bb_x.x *= sx;
                            v_bb_x.y *= sx;
                            v_bb_x.z *= sx;
                            v_bb_y.x *= sy;
                            v_bb_y.y *= sy;
                            v_bb_y.z *= sy;

                            // Writes four vertices for this particle at vtx_pi, then sets their
                            // colour.
                            SetVtxPos_C(vtx_pi, ref pos, ref v_bb_x, ref v_bb_y, ref uvs, ref colors);
                            rhyme.rymFXParticle2Base.SetVtxColor(colors, vtx_pi, ref vtx_color);

                            vtx_pi += 4;

                            if (--schedule == 0) break;
                        }
                    }
                }
            }
            // Saving the cursor lets the next writer to the shared mesh append after these quads.
            sample.m_child_pi = vtx_pi;
        }

        public override rhyme.rymFXObject CI(float ptcl_life)
        {
            // Makes a fresh instance of this class and passes it, with the lifetime, through the
            // base initialiser.
            return P2ChildObject_Script_Instantiate_Init(
                        new EeL_btl_item_get_01p4(),
                        ptcl_life);
        }
    }
}
