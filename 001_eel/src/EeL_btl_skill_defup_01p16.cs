/*
 * Animates camera-facing quads that live 15 frames each. Update first calls run_BMSet, which
 * counts the emission timer down and claims a free slot in m_blocks. run_BMSet then calls
 * _propagateS, which ages every live slot and writes its vertex positions, UVs and colors. Update
 * then copies the vertices and UVs into m_mesh. Slot state is shared through m_blocks, where a
 * frame equal to ms_common_inactive_frame marks a free slot, and through the m_find_x/m_find_y
 * search cursor, which carries over between emissions. Each quad grows from 1 to 5 times its base
 * size while its red and green fade in fast and then fade out linearly.
 */
using UnityEngine;

namespace eel
{
    class EeL_btl_skill_defup_01p16 : rhyme.rymFXParticle2Base
    {
        static readonly float ms_common_inactive_frame = float.MaxValue; // frame of a free slot
        /// <summary>
        /// One block of 16 slots; Init must fill it before the first Update, and _propagateS stops
        /// at the first null entry.
        /// </summary>
        private Block[] m_blocks = new Block[1];

        public EeL_btl_skill_defup_01p16()
            : base(16)
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 1;

            // UVs
            var uvs = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
            // The mesh tint is (1, 1, 0, 1) multiplied by the plug's real_color; the per-particle
            // colors written later replace it vertex by vertex.
            base.InitMesh(16, new Color(1.000000f, 1.000000f, 0.000000f, 1.000000f) * m_plug.real_color, uvs);

            for (int i = 0; i < 1; i++)
            {
                // Each block covers 16 quads of 4 vertices, so its vertices start at block index
                // times 64 and slot i uses idx_top + i*4.
                m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            // Emission runs before propagation, so a particle created this frame is already aged
            // and written into the vertex arrays before they are assigned below.
            run_BMSet(elapsed_frame, m_fx.GetCurFrame(), true);

            // Only vertices and UVs are assigned to the mesh here; colors go into m_colors, and
            // _propagateS sets m_update_color for them.
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        private void run_BMSet(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float local_frame = cur_frame - m_plug.start;

            bool plug_enable = m_plug.IsEnable(cur_frame);

            if (plug_enable && CanEmit())
            {
                m_emit_frame -= elapsed_frame;

                if (m_emit_frame <= 0)
                {
                    Vector3 plug_pos = m_plug.transform.position;

                    // Each pass schedules the next emission 100 frames later. For example, with
                    // m_emit_frame at 0 and elapsed_frame 2, the timer drops to -2, one particle
                    // is placed, and the timer ends at 98.
                    for (; m_emit_frame <= 0; m_emit_frame += 100)
                    {
                        float emit_frame = local_frame;
                        float emit_ratio = emit_frame / m_plug.frame_num;
                        
// d is how many frames late this emission is. A particle more than 15 frames late would already
// have outlived its life, so none is created.
float d = -m_emit_frame;
                        if (d <= 15.0f)
                        {
{

        Ptcl target = null;
        int i, j;

        i = m_find_x;
        j = m_find_y;

        // k caps the scan at the 16 slots in all, starting from the cursor and wrapping across
        // blocks.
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

        // After the scan i is 0 and j is the block after the last one visited, so with one block
        // the next search starts at slot 0 of block 0.
        m_find_x = i;
        m_find_y = j;

        // When no slot is free this emission is dropped, and the outer loop still adds its 100
        // frames.
        if (target == null) continue;

        // A negative frame stands for a backlog that _propagateS turns into an age: d 2 gives
        // frame -2 and then an age of 2. When d is 0 the frame is 0, which takes the >= 0 path and
        // advances by elapsed_frame.
        target.frame = -d;
        target.init_pos = plug_pos;

        target.pos.x = target.pos.y = target.pos.z = 0;
        // Bits 16 and 17 of this random value later choose the UV mirroring.
        target.unique = m_rand.GetUIntMax();
}
                        }
                    }
                }
            }

            // Propagation runs even while the plug is disabled, so live particles finish their
            // life.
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
Color color_tex_rate    = m_plug.real_color;
Color color_s           = new Color();
m_update_color = true;

color_s.b = 0.000000f;
color_s.a = color_tex_rate.a;

Vector3 quad_right, quad_up;
// The multiplier (0,0,0,1) is the identity quaternion, so Rot2Vec receives the camera rotation as
// it is and derives the axis pair that every quad in this pass shares.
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
        // _re_c counts the live slots still to visit, so the loop can stop once the last one is
        // handled rather than scanning the empty slots.
        int _re_c = block.use_count;
        
        for (int i = 15; i >= 0; i--)
        {
            Ptcl ptcl = block.ptcls[i];
            
            if (ptcl.frame != ms_common_inactive_frame)
            {
                int vtx_idx = block.idx_top + (i << 2);

                float elapsed, frame, life_ratio;

                // With no elapsed time, ages stay as they are and no particle can expire; it is
                // only redrawn.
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

                    // A slot past 15 frames has its quad cleared and is returned to the pool, and
                    // both counters drop.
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
                    // 0.066667 is about 1/15, so life_ratio runs from 0 to 1 over the 15-frame
                    // life.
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
    // This is a linear growth: life_ratio 0.5 gives a factor of 3, and the end of life gives 5.
    r0 = 1.000000f + 4.000000f * x;
    r1 = 1.000000f + 4.000000f * x;
}
tmp3v.x = r0;
tmp3v.y = r1;

{
    float x = life_ratio;

    // Red and green rise as the square of the ratio over the first tenth of life, then fall
    // linearly to 0. Ratio 0.05 gives x 0.25 and red 0.157 times the rate; ratio 0.55 gives x 0.5
    // and red 0.314 times the rate.
    if (x < 0.100000f)
    {
        x *= 10.000000f;
        x *= x;

        color_s.r    = color_tex_rate.r * 1.000000f * (0.000000f + 0.628180f * x);
        color_s.g  = color_tex_rate.g * 1.000000f * (0.000000f + 0.252446f * x);
    }
    else
    {
        x = (x - 0.100000f) * 1.111111f;

        color_s.r    = color_tex_rate.r * 1.000000f * (0.628180f + -0.628180f * x);
        color_s.g  = color_tex_rate.g * 1.000000f * (0.252446f + -0.252446f * x);
    }
}

// 反転
if ((ptcl.unique & 0x00010000) == 0x0) {
    // With bit 16 clear, u runs from 1 to 0 (uv_ss.x is 1 and uv_st.x is 0); with it set, u runs
    // from 0 to 1. Bit 17 does the same for v.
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
    pos.x = ptcl.pos.x * init_scale.x;
    pos.y = ptcl.pos.y * init_scale.y;
    pos.z = ptcl.pos.z * init_scale.z;
}
else {
    pos = ptcl.pos;
}
// The scaled particle offset is rotated by the rotation from GetTRS.
init_rot33.GetRotate(out pos,  ref pos);
pos.x += trans.x;
pos.y += trans.y;
pos.z += trans.z;

pos.x -= trans.x;
pos.y -= trans.y;
pos.z -= trans.z;
// The shared camera axes are stretched by the life-curve factors times the x and y of init_scale,
// which sets the quad's width and height.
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
            /// Every new slot starts free.
            /// </summary>
            public float frame = ms_common_inactive_frame;
            public Vector3 pos;

            /// <summary>
            /// Set to the plug position at emission.
            /// </summary>
            public Vector3 init_pos;
            public uint unique;

            public Ptcl() { }
        }

        class Block
        {
            /// <summary>
            /// Count of live slots; _propagateS skips the block when it is 0.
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
