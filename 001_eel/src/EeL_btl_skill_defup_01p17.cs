/*
 * Drives camera-facing quads that live 15 frames, following the same path as the other
 * single-block emitters. Update calls run_BMSet, which claims a slot from m_blocks when the
 * 100-frame emission timer runs out and then calls _propagateS, which ages, expires and writes
 * each live slot into m_verts, m_uvs and m_colors. The quad swells from 1.5 to 3 times its base
 * size in the first quarter of its life and shrinks back to 1.5 by the end. Its color fades in,
 * shifts from full rate to a red-weighted mix, and fades to black.
 */
using UnityEngine;

namespace eel
{
    class EeL_btl_skill_defup_01p17 : rhyme.rymFXParticle2Base
    {
        static readonly float ms_common_inactive_frame = float.MaxValue; // frame of a free slot
        /// <summary>
        /// One block of 16 slots; Init fills it, and the slot search wraps its block index back to
        /// 0.
        /// </summary>
        private Block[] m_blocks = new Block[1];

        public EeL_btl_skill_defup_01p17()
            : base(17)
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 1;

            // UVs
            var uvs = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
            // The tint here is white, so the mesh takes the plug's real_color unchanged until
            // per-particle colors are written.
            base.InitMesh(16, new Color(1.000000f, 1.000000f, 1.000000f, 1.000000f) * m_plug.real_color, uvs);

            for (int i = 0; i < 1; i++)
            {
                m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            // Emission, then propagation, then the mesh upload; a slot claimed this frame is
            // already positioned before m_verts reaches the mesh.
            run_BMSet(elapsed_frame, m_fx.GetCurFrame(), true);

            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        private void run_BMSet(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float local_frame = cur_frame - m_plug.start;

            bool plug_enable = m_plug.IsEnable(cur_frame);

            if (plug_enable && CanEmit())
            {
                // The timer falls by the frames that passed; a large elapsed_frame can run it past
                // several due emissions in a single call.
                m_emit_frame -= elapsed_frame;

                if (m_emit_frame <= 0)
                {
                    Vector3 plug_pos = m_plug.transform.position;

                    for (; m_emit_frame <= 0; m_emit_frame += 100)
                    {
                        float emit_frame = local_frame;
                        float emit_ratio = emit_frame / m_plug.frame_num;
                        
// Emissions more than 15 frames overdue are skipped, since their particle would already be dead.
// For example, a timer at -120 gives d 120, which is skipped; the timer then becomes -20, which
// gives d 20, also skipped; it then becomes 80.
float d = -m_emit_frame;
                        if (d <= 15.0f)
                        {
{

        Ptcl target = null;
        int i, j;

        i = m_find_x;
        j = m_find_y;

        // At most 16 slots are tested before the search gives up with target null.
        for (int k = 16; k > 0; )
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

            if (++j >= 1) j = 0;
        }

        // This leaves the cursor at slot 0 of block 0 whatever the scan found, because the block
        // count is 1.
        m_find_x = i;
        m_find_y = j;

        if (target == null) continue;

        // The negated backlog is read by _propagateS as a starting age.
        target.frame = -d;
        target.init_pos = plug_pos;

        target.pos.x = target.pos.y = target.pos.z = 0;
        target.unique = m_rand.GetUIntMax();
}
                        }
                    }
                }
            }

            // Called on every Update, enabled or not, so existing particles keep aging and expire
            // normally.
            _propagateS(elapsed_frame);
        }

        private void _propagateS(float elapsed_frame)
        {
            Vector3 init_scale, trans, pos, right, up;
            Quaternion init_rot;
            rhyme.rymMatrix3x3 init_rot33;

            // GetTRS supplies the translation, rotation and scale applied to every particle below,
            // and its return value says whether init_scale is applied to positions.
            bool scale_enable = GetTRS(out trans, out init_rot, out init_scale, out init_rot33, out pos, out right, out up);
            bool frame_enable = elapsed_frame > 0.0f;

            // UV
Vector2 uv_s        = new Vector2(0.000000f, 0.000000f);
Vector2 uv_t        = new Vector2(1.000000f, 1.000000f);
Vector2 uv_ss    = new Vector2();
Vector2 uv_st    = new Vector2();

// カラー
Color color_tex_rate    = m_plug.real_color;
Color color_s           = new Color();
m_update_color = true;

color_s.a = color_tex_rate.a;

Vector3 quad_right, quad_up;
// Multiplying by the identity quaternion keeps the camera rotation, so all quads face the camera
// with the same right and up axes.
Quaternion    cam_rot = rhyme.rymFXObject._cam_rot * new Quaternion(0.000000f, 0.000000f, 0.000000f, 1.000000f);
base.Rot2Vec(out quad_right, out quad_up, ref cam_rot);

Vector3 tmp3v   = new Vector3(1.000000f, 1.000000f, 1.000000f);

Vector2[] uvs    = m_uvs;
Color[] colors  = m_colors;

foreach (Block block in m_blocks)
{
    if (block == null)  break;
    
    if (block.use_count > 0)
    {
        int _re_c = block.use_count;
        
        // Slots are visited from 15 down, and _re_c lets the loop leave after the last live one.
        for (int i = 15; i >= 0; i--)
        {
            Ptcl ptcl = block.ptcls[i];
            
            if (ptcl.frame != ms_common_inactive_frame)
            {
                // Four vertices per slot.
                int vtx_idx = block.idx_top + (i << 2);

                float elapsed, frame, life_ratio;

                if (frame_enable)
                {
                    // A negative frame is a fresh particle's backlog and becomes its age;
                    // otherwise the age grows by elapsed_frame.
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

                    // Past 15 frames the quad is cleared and the slot freed.
                    if (ptcl.frame > 15.000000f)
                    {
                        ClearVtx(vtx_idx);

                        ptcl.frame  = ms_common_inactive_frame;
                        block.use_count--;
                        m_active_num--;

                        if (--_re_c == 0)   break;

                        continue;
                    }

                    frame = ptcl.frame;
                    // About 1/15, so life_ratio goes from 0 to 1 across the life.
                    life_ratio = frame * 0.066667f;
                }
                else
                {
                    frame = ptcl.frame;
                    life_ratio = frame * 0.066667f;
                }

                // Rot
right   = quad_right;
up      = quad_up;

float     r0, r1; // スケール
{
    float x = life_ratio;

    if (x < 0.250000f)
    {
        x *= 4.000000f;
        // With x scaled to 0..1, -x(x-2) is an ease-out curve that rises fast and flattens at 1.
        // Ratio 0.125 gives x 0.5 and a curve value of 0.75, so r is 1.75.
        x = -x * (x - 2.000000f);
        
        r0 = 1.000000f + 1.000000f * x;
        r1 = 1.000000f + 1.000000f * x;
    }
    else
    {
        // The last three quarters map to 0..1 and are squared, so r falls slowly from 2 and
        // reaches 1 at the end of life.
        x = (x - 0.250000f) * 1.333333f;
        x *= x;

        r0 = 2.000000f - 1.000000f * x;
        r1 = 2.000000f - 1.000000f * x;
    }
}
// The 1.5 factor turns the 1..2..1 curve into 1.5..3..1.5; ratio 0.125 gives 2.625.
tmp3v.x = 1.500000f * r0;
tmp3v.y = 1.500000f * r1;

{
    float x = life_ratio;

    // For the first tenth of life all three channels rise linearly from 0 to the plug rate.
    if (x < 0.100000f)
    {
        x *= 10.000000f;
        color_s.r    = color_tex_rate.r * 1.000000f * (x);
        color_s.g  = color_tex_rate.g * 1.000000f * (x);
        color_s.b  = color_tex_rate.b * 1.000000f * (x);
    }
    else if (x < 0.400000f)
    {
        // From ratio 0.1 to 0.4, red stays at the rate while green falls quadratically from 1 to
        // 0.252446 and blue falls from 1 to 0. At ratio 0.4 green equals the starting value of the
        // next stage.
        x = (x - 0.100000f) * 3.333333f;
        x *= x;

        color_s.r    = color_tex_rate.r * 1.000000f * (1.000000f);
        color_s.g  = color_tex_rate.g * 1.000000f * (1.000000f + -0.747554f * x);
        color_s.b  = color_tex_rate.b * 1.000000f * (1.0f - x);
    }
    else
    {
        // From ratio 0.4 to the end, red and green fall linearly to 0 and blue stays at 0. Ratio
        // 0.7 gives x 0.5, red 0.5 and green about 0.126 of the rate.
        x = (x - 0.400000f) * 1.666667f;

        color_s.r    = color_tex_rate.r * 1.000000f * (1.0f - x);
        color_s.g  = color_tex_rate.g * 1.000000f * (0.252446f + -0.252446f * x);
        color_s.b  = color_tex_rate.b * 1.000000f * (0.000000f);
    }
}

// 反転
if ((ptcl.unique & 0x00010000) == 0x0) {
    // Bit 16 of the random unique chooses whether u runs 1 to 0 or 0 to 1; bit 17 does the same
    // for v.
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

// 変形行列計算
if (scale_enable) {
    // The particle offset is scaled by the effect scale only when GetTRS reports one.
    pos.x = ptcl.pos.x * init_scale.x;
    pos.y = ptcl.pos.y * init_scale.y;
    pos.z = ptcl.pos.z * init_scale.z;
}
else {
    pos = ptcl.pos;
}
init_rot33.GetRotate(out pos,  ref pos);
pos.x += trans.x;
pos.y += trans.y;
pos.z += trans.z;

pos.x -= trans.x;
pos.y -= trans.y;
pos.z -= trans.z;
// The life-curve factors are combined with the effect's x and y scale to size each quad's width
// and height.
r0 = tmp3v.x * init_scale.x;
r1 = tmp3v.y * init_scale.y;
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
// テクスチャ用カラーセット
SetVtxColor(colors, vtx_idx, ref color_s);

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
            /// <summary>
            /// A free slot until emission writes the negated backlog here.
            /// </summary>
            public float frame = ms_common_inactive_frame;
            public Vector3 pos;

            public Vector3 init_pos;
            public uint unique;

            public Ptcl() { }
        }

        class Block
        {
            /// <summary>
            /// Live-slot count, raised by the emitter and lowered on expiry.
            /// </summary>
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
