/*
 * Runs the emitter for particle index 1 of the a03 effect: 32 quads in two blocks of 16, with two
 * particles emitted every two frames while the plug is enabled. Particles start at random x and y
 * offsets drawn with bounds 0.25 and 2.5, with z at 0. They drift outward from the center, spin at
 * a random Z angle and shrink with the square of their age. Update_Inner adds a
 * rising-then-falling arc computed from each particle's age, rewrites quad positions and UVs each
 * tick, and rewrites colors only when a change is flagged. _Update and Update_Inner must keep the
 * block use counts, m_active_num and the free markers in frame consistent.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    /// <summary>
    /// Keeps 32 slots in two Blocks; each slot always writes the same quad, given by its block and
    /// index.
    /// </summary>
    class EeL_btl_crumble02_km07_a03p1 : rymFXParticle2Base
    {
        //メンバ変数//
        Block[] m_blocks = new Block[2];

        /**
        　コンストラクタ
        */
        public EeL_btl_crumble02_km07_a03p1()
            : base(1)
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
            // Mesh for 32 quads, tinted by the plug color at about half strength per channel.
            InitMesh(32, new Color(0.502935f, 0.502935f, 0.502935f, 1.0f) * m_plug.real_color, uvs);
            for (int i = 0; i < 2; i++)
            {
                // Blocks start at vertices 0 and 64: 16 slots of 4 vertices each.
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
            // Emission and aging finish before the arrays are copied, so the mesh gets this tick's
            // quads; Mesh.vertices and Mesh.uv copy on assignment.
            _Update(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }


        private void _Update(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float disp_frame = cur_frame - m_plug.start;

            //発生チェック
            bool is_enable = m_plug.IsEnable(cur_frame);
            // No emission while disabled, though live particles keep aging and being drawn below.
            if (is_enable)
            {
                if (CanEmit())
                {
                    // Countdown to the next batch. Example: at 0.5 with elapsed_frame 3 it reaches
                    // -2.5, so batches are emitted 2.5 and 0.5 frames late, after which +2 gives
                    // 1.5 and the loop ends.
                    m_emit_frame -= elapsed_frame;
                    if (m_emit_frame <= 0)
                    {
                        Vector3 init_pos = m_plug.transform.position;
                        while (m_emit_frame <= 0.0f)
                        {
                            float rhythm = disp_frame / m_plug.frame_num;
                            int num = 2;
                            // Lateness of this batch in frames; its negation becomes the start
                            // frame, which Update_Inner turns into the first tick's age.
                            float elapsed = -m_emit_frame;
                            for (; num > 0; num--)
                            {
                                float life = 45.0f + m_rand.GetFloatSymmetry(15);
                                // A particle already past its life at birth is skipped, which
                                // shrinks a very late batch.
                                if (elapsed <= life) {
                                    //パーティクル構造体を取得する
                                    Ptcl ptcl = null;
                                    int find_x = m_find_x;
                                    int find_y = m_find_y;
                                    // 32 is the whole pool: once every slot has been checked with
                                    // none free, the scan gives up.
                                    int find_num = 32;
                                    while (find_num > 0)
                                    {
                                        Block tmp_block = m_blocks[find_y];
                                        while (find_x < 16)
                                        {
                                            // A free slot is one whose frame is float.MaxValue,
                                            // which is also where every Ptcl starts.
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
                                    // After a hit or a miss the scan already sits at slot 0 of the
                                    // next block, and that is saved as the start of the next
                                    // search.
                                    m_find_x = find_x;
                                    m_find_y = find_y;
                                    // No free slot: this particle is dropped and the loop moves
                                    // on.
                                    if (ptcl == null) continue;

                                    //寿命と発生フレームを設定
                                    ptcl.life = life;
                                    ptcl.frame = -elapsed;
                                    ptcl.init_pos = init_pos;

                                    //座標設定
                                    ptcl.pos.x = m_rand.GetFloatSymmetry(0.25f);
                                    // The y offset is drawn ten times wider than x and z is 0, so
                                    // particles start along a tall flat strip in the emitter's XY
                                    // plane.
                                    ptcl.pos.y = m_rand.GetFloatSymmetry(2.5f);
                                    ptcl.pos.z = 0;

                                    //向きの設定
                                    float init_rz = m_rand.GetFloatSymmetry(rymUtil.PI2);
                                    rymUtil.QuaternionZXY(out ptcl.rot, init_rz, 0, 0);

                                    //速度の設定
                                    ptcl.speed = ptcl.pos;
                                    // The unit-length start offset is the direction, so particles
                                    // move away from the center and mostly along y; a zero offset
                                    // normalizes to zero and leaves no drift.
                                    ptcl.speed.Normalize();
                                    // Random tilts with a 30-degree bound about each axis add a z
                                    // component.
                                    rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(30 * rymUtil.DEG2RAD), m_rand.GetFloatSymmetry(30 * rymUtil.DEG2RAD), m_rand.GetFloatSymmetry(30 * rymUtil.DEG2RAD));

                                    //拡縮の設定
                                    float init_scale_x = 0.125f + m_rand.GetFloatSymmetry(0.05f);
                                    // Width and height come from separate draws, so quads are
                                    // slightly non-square.
                                    float init_scale_y = 0.125f + m_rand.GetFloatSymmetry(0.05f);
                                    ptcl.scale_x = init_scale_x;
                                    ptcl.scale_y = init_scale_y;

                                    // Bits 16 and 17 choose the UV mirroring in Update_Inner;
                                    // keeping the value fixes the mirroring for the whole life.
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
            // GetTRS gives a translation, scale and rotation matrix; its result decides whether
            // offsets are scaled by it below.
            bool is_pos_local = GetTRS(out pos, out rot, out scale, out rotmat, out tmp_pos, out axis_x, out axis_y);

            // At a step of zero or less nothing ages or moves, but quads are still rebuilt from
            // the stored state.
            bool is_moved = elapsed_frame > 0;
            //UVの設定
            Vector2 uv_internal_l = new Vector2(0, 0);
            Vector2 uv_internal_r = new Vector2(1, 1);
            Vector2 uv_l = new Vector2();
            Vector2 uv_r = new Vector2();

            //カラーの設定
            Color color = new Color(m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a);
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
                    // Counts down the block's live slots so the loop can stop at the last one.
                    int tmp_use_count = b.use_count;
                    for (int i = 15; i >= 0; i--)
                    {
                        Ptcl p = b.ptcls[i];
                        if (p.frame != float.MaxValue)
                        {
                            // Four vertices per slot: slot 7 of block 1 starts at 64 + 28 = 92.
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
                                    // First moving tick: the age becomes the emission delay, and
                                    // the move below uses that delay instead of elapsed_frame.
                                    frame = -p.frame;
                                    p.frame = frame;
                                }
                                // Expired: the quad is cleared and the slot freed; the block count
                                // and the total count drop together.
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
                                // The squared rate makes the shrink slow at first and fast near
                                // the end: factor 1 at birth, 0.8 at rate 0.5 and 0.2 at rate 1.
                                ratio *= ratio;

                                cur_scale_x = 1 + (-0.8f) * ratio;
                                cur_scale_y = 1 + (-0.8f) * ratio;
                            }
                            size.x = p.scale_x * cur_scale_x;
                            size.y = p.scale_y * cur_scale_y;

                            // Bit 16 clear puts U 1 on the left and 0 on the right, a horizontal
                            // mirror; bit 17 below does the same for V.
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
                            // The arc is recomputed from the age every tick rather than stored: up
                            // 0.04 per frame, down 0.002 times f(f+1)/2. Age 10 gives 0.4 - 0.11 =
                            // +0.29 and age 30 gives 1.2 - 0.93 = +0.27, with the peak near age
                            // 19.5.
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
                            // Taking the translation off again hands SetVtxPos the rotated offset
                            // plus the arc, relative to that translation.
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

                            // Colors are rewritten only when the plug or this instance flags a
                            // change; otherwise m_colors keeps its values.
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
            /// <summary>
            /// Offset from the emitter, moved by speed; the arc is added only when drawing.
            /// </summary>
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
            /// Live slots in this block, raised at emission and lowered at expiry.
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
