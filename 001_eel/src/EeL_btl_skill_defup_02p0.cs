/*
 * Emits bursts of two particles every 2 frames, stopping after 8 bursts. Each particle flies out
 * from the plug position along a random direction, slows down, falls under a gravity term, shrinks
 * and flips through a 4x4 sprite sheet over its 32-frame life. run_MainBEntry handles emission and
 * calls _propagateS, which ages, moves and draws every live slot, and Update then pushes vertices
 * and UVs to m_mesh. The two blocks of 16 slots, the m_find_x/m_find_y cursor and m_emit_count are
 * the state shared across calls.
 */
using UnityEngine;

namespace eel
{
    class EeL_btl_skill_defup_02p0 : rhyme.rymFXParticle2Base
    {
        static readonly float ms_common_inactive_frame = float.MaxValue; // frame of a free slot
        /// <summary>
        /// Two blocks give 32 slots, enough for all 8 bursts of 2.
        /// </summary>
        private Block[] m_blocks = new Block[2];

        public EeL_btl_skill_defup_02p0()
            : base(0)
        {
        }
        
        /// <summary>
        /// The top-left corners of the 16 cells of a 4x4 sheet, stepping by 0.25 in u and v; the
        /// rows run from v 0.75 down to 0.
        /// </summary>
        static Vector2[] ms_uvs= new Vector2[16]{new Vector2(0.000000f, 0.750000f), new Vector2(0.250000f, 0.750000f), new Vector2(0.500000f, 0.750000f), new Vector2(0.750000f, 0.750000f), new Vector2(0.000000f, 0.500000f), new Vector2(0.250000f, 0.500000f), new Vector2(0.500000f, 0.500000f), new Vector2(0.750000f, 0.500000f), new Vector2(0.000000f, 0.250000f), new Vector2(0.250000f, 0.250000f), new Vector2(0.500000f, 0.250000f), new Vector2(0.750000f, 0.250000f), new Vector2(0.000000f, 0.000000f), new Vector2(0.250000f, 0.000000f), new Vector2(0.500000f, 0.000000f), new Vector2(0.750000f, 0.000000f)};

        public override void Init()
        {
            m_max_ptcl_num = 32;

            // UVs
            var uvs = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
            // The tint's green and blue factors match the ones color_tex_rate applies in
            // _propagateS.
            base.InitMesh(32, new Color(1.000000f, 0.502935f, 0.252446f, 1.000000f) * m_plug.real_color, uvs);

            for (int i = 0; i < 2; i++)
            {
                // Block 1 starts at vertex 64, after the 16 quads of block 0.
                m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            run_MainBEntry(elapsed_frame, m_fx.GetCurFrame(), true);

            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        private void run_MainBEntry(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float local_frame = cur_frame - m_plug.start;

            bool plug_enable = m_plug.IsEnable(cur_frame);

            if (plug_enable && CanEmit())
            {
                m_emit_frame -= elapsed_frame;

                if (m_emit_frame <= 0)
                {
                    Vector3 plug_pos = m_plug.transform.position;
                    Quaternion plug_rot = m_plug.transform.rotation;

rhyme.rymMatrix3x3 plug_rot33 = new rhyme.rymMatrix3x3();

// The plug rotation is captured as a matrix at emission, so each particle keeps the orientation
// its burst had.
plug_rot33.FromQuaternion(ref plug_rot);

                    // Unlike the single-block emitters, this loop adds 2 on every pass whether or
                    // not it emitted, so the timer always climbs back above 0.
                    while (m_emit_frame <= 0)
                    {
                        float emit_frame = local_frame;
                        float emit_ratio = emit_frame / m_plug.frame_num;
                        
                        // Emit
int emit_num = 2;
float d = -m_emit_frame;
                        // A burst is made only when it is at most 32 frames overdue, which is
                        // within the life, and only while fewer than 8 bursts have happened.
                        if (d <= 32.0f && m_emit_count < 8)
                        {
                            m_emit_count++;

                            // When no slot is found, the continue below moves on to the next
                            // count, so the burst just has one particle fewer.
                            for (; emit_num > 0; emit_num--)
{

        Ptcl target = null;
        int i, j;

        i = m_find_x;
        j = m_find_y;

        for (int k = 32; k > 0; )
        {
            Block block = m_blocks[j];

            for (; i < 16; i++, k--)
            {
                if (block.ptcls[i].frame == ms_common_inactive_frame)
                {
                    target = block.ptcls[i];

                    block.use_count++;
                    m_active_num++;

                    m_find_x = i + 1;
                    m_find_y = j;

                    k = 0;
                    break;
                }
            }

            i = 0;

            // The block index wraps over both blocks.
            if (++j >= 2) j = 0;
        }

        m_find_x = i;
        m_find_y = j;

        if (target == null) continue;

        target.frame = -d;
        target.init_pos = plug_pos;
        target.init_rot = plug_rot33;

float a, s;
// Two random angles shape the start offset. The first comes from GetFloat(3.141592f) shifted by
// -π/2. The second maps a symmetric random t through a square root: t 0.25 gives 0.785, and t
// -0.25 gives π - 0.785, about 2.356. pos takes the form (a·sinf, s·sinf, cosf).
rhyme.rymSinCos.Get((m_rand.GetFloat(3.141592f) - 1.570796f), out a, out s);
float t =m_rand.GetFloatSymmetry();
if (t >= 0.0f)  t = rhyme.rymUtil.FastSqrt(    t) * 1.570796f;
else            t = 3.141593f - rhyme.rymUtil.FastSqrt(-t) * 1.570796f;
float sinf, cosf;
rhyme.rymSinCos.Get(t, out sinf, out cosf);

target.pos.x = a * sinf;
target.pos.y = s * sinf;
target.pos.z = cosf;
float randf = m_rand.GetFloatSymmetry(6.283185f);
// The random angle goes into the first argument of QuaternionZXY, with the other two set to 0.
rhyme.rymUtil.QuaternionZXY(out target.rot, randf, 0.000000f, 0.000000f);

// Speed points along the start offset and has length 0.3 plus GetFloatSymmetry(0.15).
target.speed = target.pos;
target.speed.Normalize();

{
    float length = 0.300000f + m_rand.GetFloatSymmetry(0.150000f);
    target.speed.x *= length;
    target.speed.y *= length;
    target.speed.z *= length;
}
{
    float scale0;
    float scale1;

    {
        // The same random term feeds both axes, so each particle's base width equals its base
        // height.
        float rand_scale = m_rand.GetFloatSymmetry(0.200000f);
        scale0 = 0.400000f + rand_scale;
        scale1 = 0.400000f + rand_scale;
    }

    target.scale_x = scale0;
    target.scale_y = scale1;
}

target.unique = m_rand.GetUIntMax();
}

                        }
                        // The next emission falls 2 frames later.
                        m_emit_frame += 2;
                    }
                }
            }

            _propagateS(elapsed_frame);
        }

        private void _propagateS(float elapsed_frame)
        {
            Vector3 init_scale, trans, pos, right, up;
            Quaternion init_rot;
            rhyme.rymMatrix3x3 init_rot33;

            bool scale_enable = GetTRS(out trans, out init_rot, out init_scale, out init_rot33, out pos, out right, out up);
            bool frame_enable = elapsed_frame > 0.0f;

            // UV
Vector2 uv_s        = new Vector2(0.000000f, 0.000000f);
Vector2 uv_t        = new Vector2(1.000000f, 1.000000f);
Vector2 uv_ss    = new Vector2();
Vector2 uv_st    = new Vector2();

// カラー
Color color_tex_rate    = new Color(m_plug.real_color.r , m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.252446f, m_plug.real_color.a );
// Vertex colors are only rewritten when the plug or this emitter flags a color update.
bool update_color_default  = m_plug.update_color || m_update_color;

Quaternion trans_rot       ;

Vector3 tmp3v   = new Vector3(1.000000f, 1.000000f, 1.000000f);

Vector2[] uvs    = m_uvs;
Color[] colors  = m_colors;

foreach (Block block in m_blocks)
{
    if (block == null)  break;
    
    if (block.use_count > 0)
    {
        int _re_c = block.use_count;
        
        for (int i = 15; i >= 0; i--)
        {
            Ptcl ptcl = block.ptcls[i];
            
            if (ptcl.frame != ms_common_inactive_frame)
            {
                int vtx_idx = block.idx_top + (i << 2);

                float elapsed, frame, life_ratio;

                if (frame_enable)
                {
                    if (ptcl.frame >= 0.0f)
                    {
                        elapsed = elapsed_frame;
                        ptcl.frame += elapsed;
                    }
                    else
                    {
                        elapsed = -ptcl.frame;
                        ptcl.frame = elapsed;
                    }

                    if (ptcl.frame > 32.000000f)
                    {
                        ClearVtx(vtx_idx);

                        ptcl.frame  = ms_common_inactive_frame;
                        block.use_count--;
                        m_active_num--;

                        if (--_re_c == 0)   break;

                        continue;
                    }

                    frame = ptcl.frame;
                    // 0.03125 is 1/32, so life_ratio runs from 0 to 1 across the 32-frame life.
                    life_ratio = frame * 0.031250f ;

// ブロック：TParam
{
    float x = life_ratio;
    x *= x;
    // Motion slows as the square of the age: ratio 0.5 gives 0.775 of the step, and the end of
    // life gives 0.1. A fresh particle's step is its backlog age.
    float scale = 1.000000f + -0.900000f * x;
    elapsed *= scale;

    ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * elapsed;
    ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * elapsed;
    ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * elapsed;
}
                }
                else
                {
                    frame = ptcl.frame;
                    life_ratio = frame * 0.031250f ;
                }

trans_rot = ptcl.rot;

{
    float x = life_ratio;
    // Size falls linearly from 1 to 0.1 of the particle's base scale.
    float size = 1.000000f + -0.900000f * x ;

    tmp3v.x = ( ptcl.scale_x * size );
    tmp3v.y = ( ptcl.scale_y * size );
}

// 反転
if ((ptcl.unique & 0x00010000) == 0x0) {
    uv_ss.x = uv_t.x;
    uv_st.x = uv_s.x;
}
else {
    uv_ss.x = uv_s.x;
    uv_st.x = uv_t.x;
}

if ((ptcl.unique & 0x00020000) == 0x0) {
    uv_ss.y = uv_t.y;
    uv_st.y = uv_s.y;
}
else {
    uv_ss.y = uv_s.y;
    uv_st.y = uv_t.y;
}

// UV座標セット
{
    // One sheet cell per frame: the 16 cells cycle every 16 frames, with the value wrapped once it
    // passes 1. Frame 8 gives x 0.5 and ix 7, and frame 24 wraps to the same cell. Exactly frame
    // 16 is not wrapped and gives ix 15.
    float x = frame * 0.062500f ;

    if (x > 1.0f)
    {
        x %= 1.0f;
    }

    uint ix = (uint) (15.999f * x);

    // 反転
    if ((ptcl.unique & 0x00010000) == 0x0) {
        // Bit 16 clear gave uv_ss.x 1 earlier, so this yields uv_ss.x = u + 0.25 and uv_st.x = u.
        // For cell 7, with u 0.75, that is 1.0 and 0.75, so the cell is mirrored in u.
        uv_ss.x = uv_ss.x - (1 - ms_uvs[ix].x) + 0.25f;
        uv_st.x = uv_ss.x - 0.25f;
    }
    else {
        // Bit set: uv_ss.x started at 0, so the cell is read from u to u + 0.25 without mirroring.
        uv_ss.x = uv_ss.x + ms_uvs[ix].x;
        uv_st.x = uv_ss.x + 0.25f;
    }

    if ((ptcl.unique & 0x00020000) == 0x0) {
        uv_ss.y = uv_ss.y - (1 - ms_uvs[ix].y) + 0.25f;
        uv_st.y = uv_ss.y - 0.25f;
    }
    else {
        uv_ss.y = uv_ss.y + ms_uvs[ix].y;
        uv_st.y = uv_ss.y + 0.25f;
    }
}

// 変形行列計算
if (scale_enable) {
    pos.x = ptcl.pos.x * init_scale.x;
    pos.y = ptcl.pos.y * init_scale.y;
    pos.z = ptcl.pos.z * init_scale.z;
}
else {
    pos = ptcl.pos;
}
// The offset is rotated by the plug rotation and moved to the plug position captured at emission,
// so a particle stays where it was emitted even if the plug later moves.
ptcl.init_rot.GetRotate(out pos,  ref pos);
pos.x += ptcl.init_pos.x;
pos.y += ptcl.init_pos.y;
pos.z += ptcl.init_pos.z;

{
    // frame(frame+1)/2 grows quadratically: frame 10 drops the particle by 0.275 and frame 32 by
    // 2.64.
    float frameH = ptcl.frame * 0.500000f * (ptcl.frame + 1.000000f) ;  // 重力加速
    pos.y += frameH* -0.005000f;
}

// 回転行列生成
base.Rot2VecBB(out right, out up, ref trans_rot);

// 座標　trans
pos.x -= trans.x;
// The GetTRS translation is subtracted, so the vertex positions are relative to it.
pos.y -= trans.y;
pos.z -= trans.z;

// スケール合成
float     r0 = tmp3v.x * init_scale.x;
// The life-scaled size is combined with the effect's x and y scale and applied to the billboard
// axes from Rot2VecBB.
float     r1 = tmp3v.y * init_scale.y;
right.x *= r0;
right.y *= r0;
right.z *= r0;
up.x *= r1;
up.y *= r1;
up.z *= r1;

// 座標　s
{
    base.SetVtxPos(vtx_idx, ref pos, ref right, ref up);
}

// テクスチャUV座標セット
SetVtxUV(uvs, vtx_idx, ref uv_ss, ref uv_st);

// カラーセット
if (update_color_default)
{
    // テクスチャ用カラーセット
    SetVtxColor(colors, vtx_idx, ref color_tex_rate);
}

// 全部アクティブだったら抜ける
if (--_re_c == 0)   break;
            }
        }
    }
}
        }

        // プリミティブ
        class Ptcl
        {
            public float frame = ms_common_inactive_frame;
            public Vector3 pos;
            public Vector3 init_pos;
            /// <summary>
            /// The plug rotation matrix at emission, used when placing this particle.
            /// </summary>
            public rhyme.rymMatrix3x3 init_rot;
            public Vector3 speed;
            /// <summary>
            /// The random spin set at emission and read each frame as the billboard rotation.
            /// </summary>
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            
            public uint unique;

            public Ptcl() { }
        }

        class Block
        {
            public int use_count = 0;
            public int idx_top = 0;

            public Ptcl[] ptcls = new Ptcl[16];

            public Block(int idx)
            {
                idx_top = idx;
                for (int i = 0; i < 16; i++)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }
    }
}
