/*
 * Drives one particle layer of a slot-reel effect. It keeps a pool of 16 quads, emits one every 8
 * frames, and moves each one downward in local space for 40 frames while its speed, height and
 * alpha rise and fall over its life. Update reads the current frame from the plug's effect.
 * _update may first compress a late start into a single warm-up pass, then fills free pool slots.
 * updatePtcls ages every live particle and rewrites its four vertices, after which Update copies
 * them to the mesh. A slot is free when its frame is float.MaxValue, and use_count and
 * m_active_num count the occupied slots.
 */
using rhyme;
using UnityEngine;

namespace eel
{
    class EeL_slot_reel_rool_01p0 : rymFXParticle2Base
    {
        /// <summary>
        /// The mesh is sized from this value and each block holds this many slots; with BLOCK at 1
        /// the whole pool is 16 particles.
        /// </summary>
        const int PARTICLE_NUM_PER_BLOCK = 16;  //1ブロックの粒子数
        const int BLOCK = 1;                    //ブロック数
        /// <summary>
        /// In frames: m_emit_frame gains this after each emission, so one particle is due every 8
        /// frames.
        /// </summary>
        const float EFFECT_CYCLE = 8f;          //発生間隔
        /// <summary>
        /// A particle is retired once its frame exceeds this, and its age divided by this gives the
        /// 0-1 phase t used by every curve below.
        /// </summary>
        const float MAX_LIFE = 40f;             //寿命
        const float SPEED_START = 1f;           //速度の開始/終了倍率
        const float SPEED_MAX = 12f;            //速度の最大倍率
        /// <summary>
        /// The height factor k2 starts here, reaches 1 in mid-life and falls to EXPAND_END, scaling
        /// a fixed quad height of 50.
        /// </summary>
        const float EXPAND_START = 0.02f;       //縦サイズの開始倍率
        const float EXPAND_END = 0.02f;         //縦サイズの終了倍率

        //particlesを作る
        class Ptcl
        {
            //以下は計算用なのでObject Poolの対象にしない
            public Vector3 pos;
            public Vector3 init_pos;

            public Vector3 speed;

            /// <summary>
            /// Age in frames; float.MaxValue marks a free slot, and a negative value holds a birth
            /// offset that the next update turns into the real age.
            /// </summary>
            public float frame = float.MaxValue;
        }

        //1ブロック(ここでは16粒子)分のCPU管理情報などを格納
        //子クラスをclassにしてnewを避ける方法も可能かもしれない
        class Block
        {
            /// <summary>
            /// Count of occupied slots; updatePtcls skips the block at 0 and stops scanning once it
            /// has met this many live particles.
            /// </summary>
            public int use_count = 0;
            /// <summary>
            /// First vertex of the block; slot i owns the four vertices starting at idx_top + i*4.
            /// </summary>
            public int idx_top;
            public Ptcl[] ptcls = new Ptcl[PARTICLE_NUM_PER_BLOCK];

            public Block(int idx)
            {
                idx_top = idx;
                for (int i = 0; i < PARTICLE_NUM_PER_BLOCK; ++i)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }
        /// <summary>
        /// Sized for exactly BLOCK blocks; Init fills it and updatePtcls stops at the first null
        /// entry.
        /// </summary>
        Block[] m_blocks = new Block[1];

        //コンストラクタ
        public EeL_slot_reel_rool_01p0()
                : base(0)
        {
            //eel_slot_reel 01 パーティクル
        }
        //初期化
        public override void Init()
        {
            // Stays true until the warm-up path in _update reaches local frame 1, and Draw returns
            // early while it is set on a non-looping run.
            m_is_skip_calc_now = true;

            m_max_ptcl_num = 5;

            Vector2[] uvs = new Vector2[4]{
						new Vector2( 0, 0 ),
						new Vector2( 1, 0 ),
						new Vector2( 0, 1 ),
						new Vector2( 1, 1 )
					};
            // One quad per pool slot, each mapped to the full texture through the four corner UVs
            // and tinted by the plug's real colour.
            InitMesh(PARTICLE_NUM_PER_BLOCK, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);

            for (var i = 0; i < BLOCK; ++i)
            {
                // Block i starts at vertex i*64, since 16 particles of four vertices each fill 64
                // vertices.
                m_blocks[i] = new Block(i * (PARTICLE_NUM_PER_BLOCK << 2));
            }
        }
        //更新
        public override void Update(Camera camera, float elapsed_frame)
        {
            // enable_skip is true only here, so only the outer call may take the warm-up path; the
            // vertices reach the mesh after every particle is written.
            _update(elapsed_frame, m_fx.GetCurFrame(), true);	//あえて
            m_mesh.vertices = m_verts;

        }
        void _update(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            var local_frame = cur_frame - m_plug.start;
            // is_enable gates both the warm-up path and emission.
            var is_enable = m_plug.IsEnable(cur_frame);

            //しくみ
            //MAX_LIFE以上の時間が立った場合に
            //ローカルフレーム0-MAX_LIFE だけ再生してもらうと間の再生をスキップできる
            if (enable_skip
                    && m_looped == false
                    && is_enable
                    && elapsed_frame > 0
            )
            {
                //前処理
                var pre_f = local_frame - elapsed_frame;

                //0以上の時は立ち上げもスキップされているので
                //0-MAX_LIFEになるように調整
                if (pre_f >= 0)
                {
                    // Local frames 0-1 are stretched onto 0-MAX_LIFE and later frames shifted by
                    // MAX_LIFE-1, so the first local frame replays a whole lifetime; local_frame 5
                    // with elapsed_frame 1 gives pre_f 4, mapped to 43.
                    if (pre_f < 1) pre_f = MAX_LIFE * (pre_f / 1);
                    else pre_f = pre_f - 1 + MAX_LIFE;
                }

                var cur_f = local_frame;
                // At local_frame 0.5 cur_f is 20, so a first step from pre_f 0 simulates 20 frames
                // at once; at local_frame 5 cur_f is 44, keeping the step at 1.
                if (local_frame < 1) cur_f = MAX_LIFE * (local_frame / 1);
                else
                {
                    // Reaching local frame 1 lets Draw start rendering.
                    m_is_skip_calc_now = false;
                    cur_f = local_frame - 1 + MAX_LIFE;
                }

                // Re-enters with enable_skip false so the remapped span runs once through normal
                // emission and update; a negative pre_f stays unmapped and lengthens the step.
                _update(cur_f - pre_f, m_plug.start + cur_f, false);
                return;
            }

            if (is_enable && CanEmit())
            {
                // m_emit_frame counts down by elapsed frames, and each EFFECT_CYCLE it has passed
                // at or below 0 yields one birth.
                m_emit_frame -= elapsed_frame;

                if (m_emit_frame <= 0)
                {
                    Vector3 mother = m_plug.transform.position;

                    // An m_emit_frame of -17 gives births 17, 9 and 1 frames ago before the
                    // counter ends at 7.
                    for (; m_emit_frame <= 0; m_emit_frame += EFFECT_CYCLE)
                    {
                        var lc_f = local_frame % m_plug.frame_num;
                        var t = lc_f / m_plug.frame_num;

                        //発生タイミングを計算
                        var gne_frame = -m_emit_frame;
                        // A birth older than MAX_LIFE would already be dead, so it takes no slot.
                        if (gne_frame > MAX_LIFE) continue;	//指定フレーム数終了している

                        //空き領域検索
                        Ptcl ptcl = null;
                        var xx = m_find_x;
                        var yy = m_find_y;
                        // Scans up to all 16 slots from the cursor m_find_x/m_find_y, wrapping
                        // blocks; with BLOCK at 1 yy stays 0, and setting i to 0 ends the scan at
                        // the first free slot.
                        for (var i = PARTICLE_NUM_PER_BLOCK * BLOCK; i > 0; )
                        {
                            var block = m_blocks[yy];
                            for (; xx < PARTICLE_NUM_PER_BLOCK; ++xx, --i)
                            {
                                if (block.ptcls[xx].frame == float.MaxValue)
                                {
                                    //発見したので登録
                                    ptcl = block.ptcls[xx];
                                    ++block.use_count;
                                    ++m_active_num;
                                    m_find_x = xx + 1;
                                    m_find_y = yy;
                                    i = 0;
                                    break;
                                }
                            }
                            xx = 0;
                            if (++yy >= BLOCK) yy = 0;
                        }
                        // The cursor is written back from xx and yy as they stand after the scan.
                        m_find_x = xx;
                        m_find_y = yy;

                        // A full pool drops this birth instead of reusing a live particle.
                        if (ptcl == null) continue;

                        // Stored negative so updatePtcls jumps the particle straight to age
                        // gne_frame, placing late births at their proper point in life.
                        ptcl.frame = -gne_frame;

                        ptcl.init_pos = mother;	//この子の登録時のワールド座標

                        ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;

                        // Unit speed down the local Y axis; the distance per frame comes from the
                        // speed curve in updatePtcls.
                        ptcl.speed.x = 0; ptcl.speed.y = -1; ptcl.speed.z = -0;

                    }

                }
            }

            // Runs even when nothing is emitted so existing particles keep ageing and their
            // vertices stay current.
            updatePtcls(elapsed_frame);
        }
        //粒子の制御
        void updatePtcls(float elapsed_frame)
        {
            Vector3 mother_pos, t_scale, scale, linear_pos, speed, gravity_dir;
            Quaternion mother_rot;
            rymMatrix3x3 m;

            // valid_TRS decides whether t_scale is applied to offsets; m orients both position and
            // quad axes.
            var valid_TRS = GetTRS(out mother_pos, out mother_rot, out t_scale, out m, out linear_pos, out speed, out gravity_dir);

            var apply_frame = (elapsed_frame > 0) ? true : false;
            var mother_color = m_plug.real_color;
            m_update_color = true;
            Color color; color.r = mother_color.r; color.g = mother_color.g; color.b = mother_color.b;
            var vc_udpate = (m_plug.update_color || m_update_color) ? true : false;

            var vec3_forward = new Vector3(1, 0, 0);
            var vec3_up = new Vector3(0, 1, 0);
            var vec3_zero = new Vector3(1, 1, 1); //vec3の省メモリ化の為にグローバルにする為の変数

            var uvs = m_uvs;
            var colors = m_colors;

            //全部のブロックについて処理
            foreach (var block in m_blocks)
            {
                if (block == null) break;

                if (block.use_count <= 0) continue;

                var num = block.use_count;	//実際に使用しているパーティクル数
                // Walks slots last to first; num counts down live particles so the loop stops once
                // every occupied slot is handled.
                for (var i = PARTICLE_NUM_PER_BLOCK - 1; i >= 0; --i)
                {
                    var ptcl = block.ptcls[i];

                    if (ptcl.frame == float.MaxValue) continue;

                    //頂点情報のインデックス
                    var idx = block.idx_top + (i << 2);

                    //粒子の更新
                    float _t, t;
                    // With zero elapsed frames particles neither move nor age, and only their
                    // vertices are rebuilt from the stored frame.
                    if (apply_frame) //elapsed_frame can be 0
                    {
                        if (ptcl.frame >= 0)
                        {
                            _t = elapsed_frame;
                            ptcl.frame = ptcl.frame + _t;
                        }
                        else
                        {
                            // A fresh particle's negative frame is its birth offset, so it moves
                            // that many frames at once and its frame becomes that age.
                            _t = -ptcl.frame;
                            ptcl.frame = _t;
                        }

                        // Retiring clears the quad's vertices and returns the slot to the free
                        // state for the emission search.
                        if (ptcl.frame > MAX_LIFE)
                        {
                            ClearVtx(idx);
                            ptcl.frame = float.MaxValue;
                            --block.use_count;
                            --m_active_num;
                            if (--num == 0) break;	//早期終了
                            continue;
                        }

                        t = ptcl.frame; t = t * (1 / MAX_LIFE);

                        //速度.
                        var k1 = 0f;
                        var kv = t;

                        // Ease-out from SPEED_START to SPEED_MAX over the first 40% of life, held
                        // to 60%, then eased back with a square; at t 0.2 kv becomes 0.75 and k1
                        // 9.25.
                        if (kv < 0.4f)
                        {
                            kv *= 2.5f;
                            kv = -kv * (kv - 2);
                            k1 = SPEED_START + (SPEED_MAX - SPEED_START) * kv;
                        }
                        else if (kv < 0.6f)
                        {
                            kv = (kv - 0.4f) * (1 / 0.2f);
                            k1 = SPEED_MAX;
                        }
                        else
                        {
                            kv = (kv - 0.6f) * (1 / 0.4f);
                            kv *= kv;
                            k1 = SPEED_MAX + (SPEED_START - SPEED_MAX) * kv;
                        }

                        // The displacement this update is speed times elapsed frames times k1.
                        _t = k1 * _t;

                        //粒子制御
                        ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * _t;
                        ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * _t;
                        ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * _t;

                    }
                    else
                    {
                        t = ptcl.frame; t = t * (1 / MAX_LIFE);
                    }

                    //縦方向の伸縮
                    var k2 = 0f;
                    var ks = t;

                    // Same three-phase shape applied to height: at t 0.2 k2 is 0.02 + 0.98*0.75 =
                    // 0.755, giving a quad 50 wide and 37.75 tall.
                    if (ks < 0.4f)
                    {
                        ks *= 2.5f;
                        ks = -ks * (ks - 2);
                        k2 = EXPAND_START + (1.0f - EXPAND_START) * ks;
                    }
                    else if (ks < 0.6f)
                    {
                        ks = (ks - 0.4f) * (1 / 0.2f);
                        k2 = 1f;
                    }
                    else
                    {
                        ks = (ks - 0.6f) * (1 / 0.4f);
                        ks *= ks;
                        k2 = 1f + (EXPAND_END - 1.0f) * ks;
                    }

                    // Width stays 50; only the height follows k2.
                    scale = vec3_zero; scale.x = 50;
                    scale.y = 50 * k2;

                    //描画情報の作成

                    //サイズの変化には大きく分けて３種類
                    //小さくなかったのが大きなサイズになって消える
                    //小さくなかったのが大きくなるのは変わらないで消える
                    //小さかったのが大き　なって小さくなる
                    //min→消えるときのminサイズ max→最大のサイズ t→0-1

                    var ft = 0f;		    //透明度を求めるのに使用
                    // Alpha fades in with a square to full at 30% of life, holds to 70%, then
                    // eases out; at t 0.85 the ease gives 0.75, so ft is 0.25.
                    if (t < 0.3f)
                    {//0.3 is THSH
                        t *= (1 / 0.3f);
                        t *= t;
                        ft = t;
                    }
                    else if (t < 0.7f)
                    {//0.7
                        t = (t - 0.3f) * (1 / 0.4f);
                        ft = 1.0f;
                    }
                    else
                    {
                        t = (t - 0.7f) * (1 / 0.3f);
                        t = -t * (t - 2);
                        ft = 1.0f - t;
                    }

                    // Only alpha follows the curve; RGB stay the plug's real colour.
                    color.a = mother_color.a * ft;

                    // The local offset is scaled by the transform scale when valid_TRS is true,
                    // then rotated by m.
                    var pos = (valid_TRS == true) ? Vector3.Scale(ptcl.pos, t_scale) : (ptcl.pos);
                    m.GetRotate(out pos, ref pos);//回転させる


                    var rot = vec3_forward; var up = vec3_up;
                    // Quad axes start as unit X and Y and are turned by the same matrix, so the
                    // strip keeps the emitter's orientation.
                    Rot2Vec(ref rot, ref up, ref m);	

                    //位置の移動から回転成分を相殺
                    pos.x = pos.x + mother_pos.x; pos.y = pos.y + mother_pos.y; pos.z = pos.z + mother_pos.z;
                    pos.x = pos.x - mother_pos.x; pos.y = pos.y - mother_pos.y; pos.z = pos.z - mother_pos.z;

                    // Width and height are folded into the axis vectors with the transform scale
                    // before SetVtxPos builds the quad.
                    var xx = scale.x * t_scale.x; var yy = scale.y * t_scale.y;
                    rot.x = rot.x * xx; rot.y = rot.y * xx; rot.z = rot.z * xx;
                    up.x = up.x * yy; up.y = up.y * yy; up.z = up.z * yy;

                    SetVtxPos(idx, ref pos, ref rot, ref up);

                    // When vc_udpate is true the full colour is written to the four vertices;
                    // otherwise only their alpha.
                    if (vc_udpate)
                        SetVtxColor(colors, idx, ref color);
                    else
                        SetVtxAlpha(colors, idx, ref color);

                    if (--num == 0) break;	//早期終了

                }
            }
        }

        public override void Draw(Camera camera)
        {
            // Draws nothing while the warm-up flag is still set on a non-looping run.
            if (m_looped == false && m_is_skip_calc_now) // [log:パフォーマンス悪いのでこの位置で判断]
                return;

            base.Draw(camera);
        }
    }
}
