/*
 * Drives a pooled billboard particle emitter. Init sizes a 32-quad mesh and splits the pool into
 * two blocks of 16 slots. Update calls _Update and then copies the vertex and UV arrays into the
 * mesh. _Update emits two particles every two frames while the plug is enabled, each with a small
 * random offset, outward speed, spin, size and mirroring bits, then calls Update_Inner.
 * Update_Inner ages every live slot, frees expired ones and rewrites each quad from its drifted
 * offset, an age-based rise-and-fall arc and a shrinking size. A frame of float.MaxValue marks a
 * free slot; both methods keep the block use counts and m_active_num in step, and _Update alone
 * moves the m_find_x/m_find_y search cursor.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    class EeL_btl_crumble02_km07_a02p3 : rymFXParticle2Base
    {
        //メンバ変数//
        Block[] m_blocks = new Block[2];

        /**
        　コンストラクタ
        */
        public EeL_btl_crumble02_km07_a02p3()
            : base(3)
        {
        }

        /**
        　より具体的な初期化処理を行う
        　必ずオーバーロードすること
        */
        public override void Init()
        {
            m_max_ptcl_num = 30;
            //エミッションプラグから必要な情報を取得
            Vector2[] uvs = {
                new Vector2(),
                new Vector2(),
                new Vector2(),
                new Vector2()
            };
            // Sizes the mesh for 32 quads with a base tint of the plug color scaled by about one
            // half per channel; each quad's UVs are written later by SetVtxUV.
            InitMesh(32, new Color(0.502935f, 0.502935f, 0.502935f, 1.0f) * m_plug.real_color, uvs);
            for (int i = 0; i < 2; i++)
            {
                // Block i starts at vertex i*64 because its 16 slots take 4 vertices each, so the
                // two blocks cover vertices 0 to 127.
                m_blocks[i] = new Block(i * 64);
            }
        }

        /**
        　実際の更新処理を行う
        　必ずオーバーロードすること
          @param camera カメラ情報
          @param elapsed_frame 前回からの経過フレーム
          @note _Update()を、スクリプト側から呼させるとZ値が妙なことになるのでちょっと工夫してみました
        */
        public override void Update(Camera camera, float elapsed_frame)
        {
            _Update(elapsed_frame, m_fx.GetCurFrame(), true);
            // Assigning Mesh.vertices and Mesh.uv copies the arrays into the mesh, so edits to
            // m_verts or m_uvs are drawn only after these assignments.
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }


        private void _Update(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float disp_frame = cur_frame - m_plug.start;

            //発生チェック
            bool is_enable = m_plug.IsEnable(cur_frame);
            if (is_enable)
            {
                if (CanEmit())
                {
                    // m_emit_frame counts down to the next batch, and one tick can owe several.
                    // Example: at 1 with elapsed_frame 4 it drops to -3 and a batch is emitted 3
                    // frames late; adding 2 gives -1 and a second batch 1 frame late; the next 2
                    // gives 1 and the loop ends.
                    m_emit_frame -= elapsed_frame;
                    if (m_emit_frame <= 0)
                    {
                        Vector3 init_pos = m_plug.transform.position;
                        while (m_emit_frame <= 0.0f)
                        {
                            float rhythm = disp_frame / m_plug.frame_num;
                            int num = 2;
                            float elapsed = -m_emit_frame;
                            for (; num > 0; num--)
                            {
                                float life = 45.0f + m_rand.GetFloatSymmetry(15);
                                // A particle whose delay already exceeds its life would be dead on
                                // arrival, so it is not created and the batch comes out smaller.
                                if (elapsed <= life) {
                                    //パーティクル構造体を取得する
                                    Ptcl ptcl = null;
                                    int find_x = m_find_x;
                                    int find_y = m_find_y;
                                    int find_num = 32;
                                    while (find_num > 0)
                                    {
                                        // Scans from the cursor to the end of the current block,
                                        // then continues through the next block from slot 0,
                                        // wrapping to block 0 after the last.
                                        Block tmp_block = m_blocks[find_y];
                                        while (find_x < 16)
                                        {
                                            // A frame equal to float.MaxValue marks a free slot;
                                            // it is also Ptcl.frame's initial value, so every slot
                                            // starts free.
                                            if (tmp_block.ptcls[find_x].frame == float.MaxValue)
                                            {
                                                ptcl = tmp_block.ptcls[find_x];
                                                tmp_block.use_count++;
                                                m_active_num++;
                                                m_find_x = find_x + 1;
                                                m_find_y = find_y;
                                                find_num = 0;
                                                break;
                                            }
                                            find_x++;
                                            find_num--;
                                        }
                                        find_x = 0;
                                        find_y++;
                                        if (find_y >= 2) find_y = 0;
                                    }	//while(find_num > 0)
                                    // After a hit or a miss the search has already stepped to slot
                                    // 0 of the following block, and that position is what is saved
                                    // for the next search.
                                    m_find_x = find_x;
                                    m_find_y = find_y;
                                    if (ptcl == null) continue;

                                    //寿命と発生フレームを設定
                                    ptcl.life = life;
                                    // A negative frame marks a particle not yet aged; its first
                                    // moving tick in Update_Inner turns it into a positive age
                                    // equal to the emission delay.
                                    ptcl.frame = -elapsed;
                                    ptcl.init_pos = init_pos;

                                    //座標設定
                                    ptcl.pos.x = m_rand.GetFloatSymmetry(0.1f);
                                    ptcl.pos.y = m_rand.GetFloatSymmetry(0.1f);
                                    ptcl.pos.z = 0;

                                    //向きの設定
                                    float init_rz = m_rand.GetFloatSymmetry(rymUtil.PI2);
                                    rymUtil.QuaternionZXY(out ptcl.rot, init_rz, 0, 0);

                                    //速度の設定
                                    ptcl.speed = ptcl.pos;
                                    ptcl.speed.Normalize();
                                    rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(30 * rymUtil.DEG2RAD), m_rand.GetFloatSymmetry(30 * rymUtil.DEG2RAD), m_rand.GetFloatSymmetry(30 * rymUtil.DEG2RAD));

                                    //拡縮の設定
                                    float init_scale_x = 0.125f + m_rand.GetFloatSymmetry(0.05f);
                                    float init_scale_y = 0.125f + m_rand.GetFloatSymmetry(0.05f);
                                    ptcl.scale_x = init_scale_x;
                                    ptcl.scale_y = init_scale_y;

                                    // Random bits kept for the whole life; Update_Inner reads bits
                                    // 16 and 17 to pick the UV mirroring, so the mirroring stays
                                    // fixed between ticks.
                                    ptcl.unique = m_rand.GetUIntMax();
                                }
                            }
                            m_emit_frame += 2;
                        }
                    }
                }
            }


            //更新/破棄
            Update_Inner(elapsed_frame);

        }

        /**
        　実際に各パーティクルの更新処理を行う
          @param elapsed_frame 前回からの経過フレーム
        */
        void Update_Inner(float elapsed_frame)
        {
            Vector3 pos;
            Vector3 scale;
            Quaternion rot;
            rymMatrix3x3 rotmat;
            Vector3 tmp_pos;
            Vector3 axis_x;
            Vector3 axis_y;
            // GetTRS supplies a translation, scale and rotation matrix; its result decides below
            // whether particle offsets are first multiplied by that scale.
            bool is_pos_local = GetTRS(out pos, out rot, out scale, out rotmat, out tmp_pos, out axis_x, out axis_y);

            // With a step of zero or less, ages and offsets stay as they are, but quads are still
            // rebuilt from the stored state.
            bool is_moved = elapsed_frame > 0;
            //UVの設定
            Vector2 uv_internal_l = new Vector2(0, 0);
            Vector2 uv_internal_r = new Vector2(1, 1);
            Vector2 uv_l = new Vector2();
            Vector2 uv_r = new Vector2();

            //カラーの設定
            Color color = new Color(m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a);
            // Colors are only rewritten when the plug or this instance flags a change; otherwise
            // the values already in m_colors stay.
            bool is_update_color = m_plug.update_color || m_update_color;

            Quaternion ptcl_rot = new Quaternion();
            Vector3 size = new Vector3(1, 1, 1);

            //おまじない
            Vector2[] uvs = m_uvs;
            Color[] colors = m_colors;
            foreach (Block b in m_blocks)
            {
                if (b == null) break;
                if (b.use_count > 0)
                {
                    // Live slots left to visit in this block, so the slot loop can stop once the
                    // last live one is handled.
                    int tmp_use_count = b.use_count;
                    for (int i = 15; i >= 0; i--)
                    {
                        Ptcl p = b.ptcls[i];
                        if (p.frame != float.MaxValue)
                        {
                            // Four vertices per quad: slot 5 of block 1 uses vertices 64 + 20
                            // through 64 + 23.
                            int tmp_idx_vtx = b.idx_top + (i << 2);
                            float rate;

                            //フレームを進める
                            if (is_moved)
                            {
                                float frame;
                                if (p.frame >= 0)
                                {
                                    frame = elapsed_frame;
                                    p.frame += frame;
                                }
                                else
                                {
                                    // First moving tick after emission: the age becomes the
                                    // emission delay, and that delay, not elapsed_frame, is the
                                    // distance factor used for the move below.
                                    frame = -p.frame;
                                    p.frame = frame;
                                }
                                // Expired: the quad is cleared and the slot marked free so
                                // emission can reuse it; the block count and m_active_num drop
                                // together.
                                if (p.frame > p.life)
                                {
                                    //寿命が尽きた
                                    ClearVtx(tmp_idx_vtx);
                                    p.frame = float.MaxValue;
                                    b.use_count--;
                                    m_active_num--;
                                    tmp_use_count--;
                                    if (tmp_use_count == 0) break;
                                    continue;
                                }
                                float cur_frame = p.frame;
                                // Age as a fraction of life, from 0 at birth to 1 at expiry; it
                                // drives the size curve.
                                rate = cur_frame / p.life;

                       
                                //座標
                                frame *= 0.04f;
                                p.pos.x += p.speed.x * frame;
                                p.pos.y += p.speed.y * frame;
                                p.pos.z += p.speed.z * frame;
                            }
                            else
                            {
                                //動きが止まっているので更新はしない
                                float cur_frame = p.frame;
                                rate = cur_frame / p.life;
                            }

                            ptcl_rot = p.rot;

                            float cur_scale_x;
                            float cur_scale_y;
                            {
                                float ratio = rate;
                                // Size shrinks with the square of rate: factor 1 at birth, 0.8 at
                                // rate 0.5 and 0.2 at rate 1.
                                ratio *= ratio;

                                cur_scale_x = 1 + (-0.8f) * ratio;
                                cur_scale_y = 1 + (-0.8f) * ratio;
                            }
                            size.x = p.scale_x * cur_scale_x;
                            size.y = p.scale_y * cur_scale_y;

                            // Bit 16 clear gives U 1 on the left and 0 on the right, mirroring the
                            // texture horizontally; bit 16 set keeps 0 then 1. Bit 17 below does
                            // the same for V.
                            if ((p.unique & 0x10000) == 0)
                            {
                                uv_l.x = uv_internal_r.x;
                                uv_r.x = uv_internal_l.x;
                            }
                            else
                            {
                                uv_l.x = uv_internal_l.x;
                                uv_r.x = uv_internal_r.x;
                            }
                            if ((p.unique & 0x20000) == 0)
                            {
                                uv_l.y = uv_internal_r.y;
                                uv_r.y = uv_internal_l.y;
                            }
                            else
                            {
                                uv_l.y = uv_internal_l.y;
                                uv_r.y = uv_internal_r.y;
                            }


                            /***** 以下BB計算 *****/

                            //TRSの中のTR(拡縮はしない)をインスタンシング
                            //座標変換
                            if (is_pos_local)
                            {
                                tmp_pos.x = p.pos.x * scale.x;
                                tmp_pos.y = p.pos.y * scale.y;
                                tmp_pos.z = p.pos.z * scale.z;
                            }
                            else tmp_pos = p.pos;
                            rotmat.GetRotate(out tmp_pos, ref tmp_pos);
                            tmp_pos.x += pos.x;
                            tmp_pos.y += pos.y;
                            tmp_pos.z += pos.z;

                            //Y方向の位置を補正
                            float lift_frame;
                            // Lift and gravity come from the age alone, not from stored state, so
                            // the arc is recomputed each tick: 0.04 per frame up and 0.002 times
                            // f(f+1)/2 down. At age 20 that is 0.8 - 0.42 = +0.38; at age 40 it is
                            // 1.6 - 1.64 = -0.04, so particles rise and then sink back.
                            lift_frame = p.frame;
                            tmp_pos.y += lift_frame * 0.04f;

                            //Y方向の重力補正
                            float fall_frame;
                            fall_frame = p.frame;
                            float fall_sum = fall_frame * 0.5f * (fall_frame + 1);
                            tmp_pos.y += fall_sum * (-0.002f);//重力

                            //回転行列から各ベクトル成分を取り出す
                            Rot2VecBB(out axis_x, out axis_y, ref ptcl_rot);

                            //回転中心補正
                            tmp_pos.x -= pos.x;
                            // Taking GetTRS's translation off again leaves SetVtxPos with the
                            // rotated offset plus lift and gravity, relative to that translation.
                            tmp_pos.y -= pos.y;
                            tmp_pos.z -= pos.z;

                            //それぞれのベクト成分に拡縮値の影響を反映させる
                            float width, height;
                            width = size.x * scale.x;
                            height = size.y * scale.y;
                            axis_x.x *= width; axis_x.y *= width; axis_x.z *= width;
                            axis_y.x *= height; axis_y.y *= height; axis_y.z *= height;

                            //ベクトルを適用する
                            SetVtxPos(tmp_idx_vtx, ref tmp_pos, ref axis_x, ref axis_y);

                            //座標計算はここまで
                            //UV,カラーが変更されている時だけ再転送すれば良い
                            SetVtxUV(uvs, tmp_idx_vtx, ref uv_l, ref uv_r);

                            if (is_update_color)
                            {
                                SetVtxColor(colors, tmp_idx_vtx, ref color);
                            }


                            tmp_use_count--;
                            if (tmp_use_count == 0) break;
                        }
                    }
                }
            }
        }

        /**
          @class 個々のパーティクル情報管理構造体
        */
        class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            public float life;
            public Vector3 speed;
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            public uint unique;
            public float frame = float.MaxValue;

            public Ptcl()
            {
            }
        }

        class Block
        {
            /// <summary>
            /// Live slots in this block, raised on emission and lowered on expiry; Update_Inner
            /// relies on it to skip empty blocks or stop early.
            /// </summary>
            public int use_count;
            public int idx_top;                      //頂点配列におけるブロック開始位置インデックス
            public Ptcl[] ptcls = new Ptcl[16];

            public Block(int idx)
            {
                this.idx_top = idx;
                for (int i = 0; i < 16; i++)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }
    }
}
