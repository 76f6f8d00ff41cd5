/*
 * Drives one spark particle layer of up to 16 quads, with one emission attempt per frame. Each
 * spark starts on a small ellipse around the emitter with a random direction, speed, size, tilt
 * and spin, and lives a randomised number of frames. Update reads the current frame from the
 * plug's effect, _update fills free pool slots, and updatePtcls ages each live particle. That pass
 * slows, grows, fades and rotates each spark before writing its four vertices, which Update then
 * copies to the mesh. A slot is free when its frame is float.MaxValue.
 */
using rhyme;
using UnityEngine;

namespace eel
{
    class EeL_slot_spark_01p0 : rymFXParticle2Base
    {
        /// <summary>
        /// Pool size: with BLOCK at 1 the mesh holds 16 quads.
        /// </summary>
        const int PARTICLE_NUM_PER_BLOCK = 16;          //1ブロックの粒子数
        const int BLOCK = 1;                            //ブロック数
        /// <summary>
        /// One birth per frame; an m_emit_frame of -2 gives births 2, 1 and 0 frames ago before the
        /// counter ends at 1.
        /// </summary>
        const float EFFECT_CYCLE = 1f;                  //発生間隔
        const float LIFE = 30f;                         //寿命
        /// <summary>
        /// Each life is LIFE plus a random offset from GetFloatSymmetry with this value, kept per
        /// particle in Ptcl.life.
        /// </summary>
        const float LIFE_RANDOM = 15f;                  //寿命のばらつき
        /// <summary>
        /// Bound for the random end angle w1 a spark spins to over its life.
        /// </summary>
        const float CLASH_RANGE = Mathf.PI / 4;         //回転の幅

        //particlesを作る
        class Ptcl
        {
            //以下は計算用なのでObject Poolの対象にしない
            public Vector3 pos;
            public Vector3 init_pos;
            /// <summary>
            /// Also the divisor that turns frame into the 0-1 phase t.
            /// </summary>
            public float life; //パーティクルの個体ごとの表示時間
            public Vector3 speed;
            /// <summary>
            /// Base tilt built from a random first angle of QuaternionZXY, combined each update
            /// with the current spin.
            /// </summary>
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            /// <summary>
            /// Spin angles at birth and death; the current angle is interpolated linearly between
            /// them by t.
            /// </summary>
            public float w0;
            public float w1;

            /// <summary>
            /// Age in frames; float.MaxValue marks a free slot, and a negative value is a birth
            /// offset turned into the real age on the next update.
            /// </summary>
            public float frame = float.MaxValue;
        }

        //1ブロック(ここでは16粒子)分のCPU管理情報などを格納
        //子クラスをclassにしてnewを避ける方法も可能かもしれない
        class Block
        {
            public int use_count = 0;
            /// <summary>
            /// Slot i uses the four vertices starting at idx_top + i*4.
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
        Block[] m_blocks = new Block[1];

        //コンストラクタ
        public EeL_slot_spark_01p0()
                : base(0)
        {
            //eel_slot_spark 01 パーティクル
        }
        //初期化
        public override void Init()
        {
            m_max_ptcl_num = 15;

            Vector2[] uvs = new Vector2[4]{
						new Vector2( 0, 0 ),
						new Vector2( 1, 0 ),
						new Vector2( 0, 1 ),
						new Vector2( 1, 1 )
					};
            // One quad per pool slot, mapped to the full texture and tinted by the plug's real
            // colour.
            InitMesh(PARTICLE_NUM_PER_BLOCK, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);

            for (var i = 0; i < BLOCK; ++i)
            {
                // Block i begins at vertex i*64: 16 particles of four vertices each.
                m_blocks[i] = new Block(i * (PARTICLE_NUM_PER_BLOCK << 2));
            }
        }
        //更新
        public override void Update(Camera camera, float elapsed_frame)
        {
            // The vertices reach the mesh only after every particle is written.
            _update(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;

        }
        void _update(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            var local_frame = cur_frame - m_plug.start;
            var is_enable = m_plug.IsEnable(cur_frame);

            if (is_enable && CanEmit())
            {
                // m_emit_frame counts down by elapsed frames, and each EFFECT_CYCLE passed at or
                // below 0 yields one birth.
                m_emit_frame -= elapsed_frame;

                if (m_emit_frame <= 0)
                {
                    Vector3 mother = m_plug.transform.position;

                    for (; m_emit_frame <= 0; m_emit_frame += EFFECT_CYCLE)
                    {
                        var lc_f = local_frame;
                        var t = lc_f / m_plug.frame_num;

                        //発生タイミングを計算
                        var gne_frame = -m_emit_frame;
                        // Life is drawn before the age check, so a random value is taken for every
                        // due birth, even one discarded as already dead.
                        var lifeFrame = LIFE + m_rand.GetFloatSymmetry(LIFE_RANDOM);

                        if (gne_frame > lifeFrame) continue;	//指定フレーム数終了している

                        //空き領域検索
                        Ptcl ptcl = null;
                        var xx = m_find_x;
                        var yy = m_find_y;
                        // Scans up to all 16 slots from the cursor; with BLOCK at 1 yy stays 0,
                        // and setting i to 0 ends the scan at the first free slot.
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
                        m_find_x = xx;
                        m_find_y = yy;

                        // A full pool drops this birth.
                        if (ptcl == null) continue;

                        ptcl.life = lifeFrame;
                        // Negative so the next update jumps the spark straight to age gne_frame.
                        ptcl.frame = -gne_frame;

                        ptcl.init_pos = mother;

                        var a = m_rand.GetFloat(Mathf.PI * 2);
                        // Start point on an ellipse 20 wide and 5 tall; an a of pi/2 gives (20, 0,
                        // 0).
                        ptcl.pos.x = rymSinCos.Sin(a) * 20;
                        ptcl.pos.y = rymSinCos.Cos(a) * 5;
                        ptcl.pos.z = 0;

                        var ra = m_rand.GetFloatSymmetry(Mathf.PI * 2);
                        rymUtil.QuaternionZXY(out ptcl.rot, ra, 0, 0);

                        ptcl.speed.x = 0; ptcl.speed.y = 1; ptcl.speed.z = 0;
                        // Upward unit speed is turned by three random angles from GetFloatSymmetry
                        // with pi/2, then scaled by sad.
                        rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(1.57079637f), m_rand.GetFloatSymmetry(1.57079637f), m_rand.GetFloatSymmetry(1.57079637f));
                        // One plus a symmetric random value, so speeds vary in length around 1.
                        var sad = 1 + m_rand.GetFloatSymmetry(1f);
                        ptcl.speed.x = ptcl.speed.x * sad; ptcl.speed.y = ptcl.speed.y * sad; ptcl.speed.z = ptcl.speed.z * sad;

                        float scx, scy;
                        var sa = m_rand.GetFloatSymmetry(12.5f);
                        // The same offset goes to both axes, so each spark is square at birth.
                        scx = 50 + sa; scy = 50 + sa;
                        ptcl.scale_x = scx;
                        ptcl.scale_y = scy;
                        ptcl.w0 = 0;
                        // With w0 at 0 the spin starts at the base tilt and reaches w1 at death.
                        ptcl.w1 = m_rand.GetFloatSymmetry(CLASH_RANGE);
                    }

                }
            }

            updatePtcls(elapsed_frame);
        }
        //粒子の制御
        void updatePtcls(float elapsed_frame)
        {
            Vector3 mother_pos, t_scale, scale, linear_pos, speed, gravity_dir;
            Quaternion mother_rot;
            rymMatrix3x3 m;

            var valid_TRS = GetTRS(out mother_pos, out mother_rot, out t_scale, out m,
                    out linear_pos, out speed, out gravity_dir);

            // With zero elapsed frames nothing moves or ages; only vertices are rebuilt.
            var apply_frame = (elapsed_frame > 0) ? true : false;
            var mother_color = m_plug.real_color;
            m_update_color = true;
            Color color; color.r = mother_color.r; color.g = mother_color.g; color.b = mother_color.b;
            var vc_udpate = (m_plug.update_color || m_update_color) ? true : false;

            var angle = new Quaternion();
            var vec3_zero = new Vector3(1, 1, 1); //vec3の省メモリ化の為にグローバルにする為の変数

            var uvs = m_uvs;
            var colors = m_colors;

            //全部のブロックについて処理
            foreach (var block in m_blocks)
            {
                if (block == null) break;

                if (block.use_count <= 0) continue;

                var num = block.use_count;	//実際に使用しているパーティクル数
                // Walks slots last to first; num lets the loop stop once every live particle is
                // handled.
                for (var i = PARTICLE_NUM_PER_BLOCK - 1; i >= 0; --i)
                {
                    var ptcl = block.ptcls[i];

                    if (ptcl.frame == float.MaxValue) continue;

                    //頂点情報のインデックス
                    var idx = block.idx_top + (i << 2);

                    //粒子の更新
                    float _t, t;
                    if (apply_frame) //elapsed_frame can be 0
                    {
                        if (ptcl.frame >= 0)
                        {
                            _t = elapsed_frame;
                            ptcl.frame = ptcl.frame + _t;
                        }
                        else
                        {
                            // A fresh spark's negative frame is its birth offset, so it moves that
                            // many frames at once.
                            _t = -ptcl.frame;
                            ptcl.frame = _t;
                        }

                        // Retired by its own life: vertices cleared, slot freed and both counts
                        // lowered.
                        if (ptcl.frame > ptcl.life)
                        {
                            ClearVtx(idx);
                            ptcl.frame = float.MaxValue;
                            --block.use_count;
                            --m_active_num;
                            if (--num == 0) break;	//早期終了
                            continue;
                        }

                        t = ptcl.frame; t = t / ptcl.life;

                        //速度.
                        var kv = t;
                        // k0 = 2 - t(2-t) eases from 2 at birth to 1 at death; at t 0.5 it is
                        // 1.25, so sparks slow as they age.
                        kv = -kv * (kv - 2);
                        var k0 = 2 - kv;

                        _t = k0 * _t;

                        //粒子制御
                        ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * _t;
                        ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * _t;
                        ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * _t;

                    }
                    else
                    {
                        t = ptcl.frame; t = t / ptcl.life;
                    }


                    var k = 0f;

                    // At t 0.5 a spark with w1 0.4 has turned 0.2 radians from its base tilt.
                    var w = ptcl.w0 + (( ptcl.w1 - ptcl.w0 ) * t);//回転の係数

                    //回転軸の作成
                    rymUtil.QuaternionZXY(out angle,w, 0, 0);
                    // The spin is combined with the base tilt, and below with the parent rotation,
                    // to orient the quad.
                    rymUtil.QuaternionMul(ref angle, ref ptcl.rot);

                    //描画情報の作成

                    //サイズの変化には大きく分けて３種類
                    //小さくなかったのが大きなサイズになって消える
                    //小さくなかったのが大きくなるのは変わらないで消える
                    //小さかったのが大き　なって小さくなる
                    //min→消えるときのminサイズ max→最大のサイズ t→0-1

                    var k1 = 0f; var k2 = 0f; var k3 = 0f;

                    k = t;
                    // Size eases from 1x to 2.5x; at t 0.5 k is 0.75, so both factors are 2.125
                    // and a 50-unit spark is 106.25 across.
                    k = -k * (k - 2);
                    k1 = 1 + 1.5f * k;
                    k2 = 1 + 1.5f * k;

                    k3 = 1 + 1.5f * k;

                    var vx = ptcl.scale_x * k1;
                    scale.x = vx;
                    var vy = ptcl.scale_y * k2;
                    scale.y = vy;

                    //透明度の計算
                    k = t;
                    // Alpha is 1 - t squared: 0.75 at t 0.5 and 0 at death.
                    k *= k;
                    k = 1 - k;
                    color.a = mother_color.a * k;


                    //位置の移動
                    var pos = (valid_TRS == true) ? Vector3.Scale(ptcl.pos, t_scale) : (ptcl.pos);
                    m.GetRotate( out pos, ref pos );//回転させる

                    // angle now also carries the parent rotation, so the quad axes follow the
                    // emitter.
                    rymUtil.QuaternionMul(ref angle, ref mother_rot);

                    //位置の移動から回転成分を相殺
                    pos.x = pos.x + mother_pos.x; pos.y = pos.y + mother_pos.y; pos.z = pos.z + mother_pos.z;
                    Vector3 rot, up;
                    // Rot2Vec turns the combined rotation into the quad's two edge directions.
                    Rot2Vec(out rot, out up, ref angle);
                    pos.x = pos.x - mother_pos.x; pos.y = pos.y - mother_pos.y; pos.z = pos.z - mother_pos.z;

                    // Edge lengths are the animated size times the transform scale.
                    var xx = vx * t_scale.x; var yy = vy * t_scale.y;
                    rot.x = rot.x * xx; rot.y = rot.y * xx; rot.z = rot.z * xx;
                    up.x = up.x * yy; up.y = up.y * yy; up.z = up.z * yy;

                    SetVtxPos(idx, ref pos, ref rot, ref up);

                    // When vc_udpate is true the full colour is written; otherwise only alpha.
                    if (vc_udpate)
                        SetVtxColor(colors, idx, ref color);
                    else
                        SetVtxAlpha(colors, idx, ref color);

                    if (--num == 0) break;	//早期終了

                }
            }
        }
    }
}
