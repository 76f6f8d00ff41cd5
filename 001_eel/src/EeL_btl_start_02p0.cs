/*
 * Spawns, ages and draws a small pool of textured quads for a timed particle effect. Update calls
 * E, which pays off spawns at a 200-frame interval into 16 slots, then Update_ptcl ages every live
 * slot, writes its quad's vertices and colour, and frees it once it passes 150 frames. Ptcl.frame
 * carries slot state between the two: float.MaxValue means free, and a negative value means
 * spawned this tick but not yet aged. Over its life each quad shrinks from 20 times to 1 times its
 * resting size and fades in, while its colour ramps through two keyed values. The quads sample the
 * 0–0.25 by 0–0.25 UV cell.
 */
using UnityEngine;

namespace eel {

// EeL_btl_start_02
class EeL_btl_start_02p0 : rhyme.rymFXParticle2Base {

    class Ptcl {
        public Vector3 pos;
        public Vector3 init_pos;
        /// <summary>
        /// float.MaxValue marks a free slot; E stores a negated overdue age here on spawn, and
        /// Update_ptcl turns it positive on its first aging pass.
        /// </summary>
        public float frame = float.MaxValue;
    }

    /// <summary>
    /// Groups 16 slots whose quads start at vertex idx_top, four vertices per slot; use_count lets
    /// Update_ptcl skip an empty block and stop early.
    /// </summary>
    class Block {
        public int use_count;
        public int idx_top;
        public Ptcl[] ptcls = new Ptcl[16];

        public Block(int idx) {
            idx_top = idx;
            for(int i = 0; i < 16; ++i) ptcls[i] = new Ptcl();
        }
    }

    /// <summary>
    /// A single block, so at most 16 particles live at once and the block cursor always wraps back
    /// to 0.
    /// </summary>
    Block[] m_blocks = new Block[1];

    public EeL_btl_start_02p0()
    :base(0) {
    }

    public override void Init() {
        m_max_ptcl_num = 1;

        // Corner UVs shared by every quad: u 0 to 0.25, v 0 to 0.25.
        Vector2[] uv_tbl = new Vector2[4] {
            new Vector2(0.0f,0.000000f),
            new Vector2(0.25f,0.000000f),
            new Vector2(0.0f,0.25f),
            new Vector2(0.25f,0.25f),
        };
        InitMesh(16, new Color(1,1,1,1) * m_plug.real_color, uv_tbl);
        
        for(int i = 0; i < 1; ++i) {
            // Block 0 owns vertices from index 0 upward.
            m_blocks[i] = new Block(i * 64);
        }
    }

    public override void Update(Camera camera, float elapsed_frame) {
        // E runs before the vertex array is assigned so the mesh receives the positions written
        // this tick.
        E(elapsed_frame, m_fx.GetCurFrame(),true);
        m_mesh.vertices = m_verts;
    }

    void E(float elapsed_frame, float cur_frame, bool enable_skip) {
        float cur_life = cur_frame - m_plug.start;

        bool play_flag = m_plug.IsEnable(cur_frame);
        if(play_flag && CanEmit()) {
            // The spawn timer carries across calls, so a large elapsed_frame can owe several
            // spawns at once.
            m_emit_frame -= elapsed_frame;
            if(m_emit_frame<=0) {
                Vector3 cur_pos = m_plug.transform.position;

                // Each pass pays off one spawn and moves the timer 200 frames later. Example:
                // timer 10 with elapsed 30 gives -20, so one spawn 20 frames overdue, after which
                // the timer is 180.
                for(; m_emit_frame<=0; m_emit_frame += 200f) {
                    float ptcl_frame = cur_life;
                    float life_rate = ptcl_frame / m_plug.frame_num;
                    float life_frame = -m_emit_frame;

                    // A spawn overdue by more than the 150-frame lifetime would already be dead,
                    // so no slot is taken, though the timer still advances.
                    if(life_frame<=150 ) {
                        Ptcl new_ptcl = null;
                        int x = m_find_x;
                        int y = m_find_y;
                        // Scans at most 16 slots from the stored cursor, wrapping from slot 15 to
                        // 0, and takes the first whose frame is float.MaxValue, raising the block
                        // and global live counts.
                        for(int step=16; step>0; )
                        {
                            Block block = m_blocks[ y ];
                            while(x < 16) {
                                if(block.ptcls[x].frame==float.MaxValue) {
                                    new_ptcl = block.ptcls[x];
                                    block.use_count++;
                                    m_active_num++;
                                    m_find_x = x+1;
                                    m_find_y = y;
                                    step = 0;
                                    break;
                                }
                                x++;
                                step--;
                            }
                            x = 0;
                            if(++y>=1) y = 0;
                        }
                        m_find_x = x;
                        m_find_y = y;

                        // Pool full: this spawn is dropped and the loop still adds 200 to the
                        // timer.
                        if(new_ptcl==null) continue;

                        // Stored negated so Update_ptcl can tell a fresh particle from an aging
                        // one; an on-time spawn stores 0 and is aged normally.
                        new_ptcl.frame = -life_frame;
                        new_ptcl.init_pos = cur_pos;
                        new_ptcl.pos.x = new_ptcl.pos.y = new_ptcl.pos.z = 0f;
                    }
                }
            }
        }

        Update_ptcl(elapsed_frame);
    }

    void Update_ptcl(float elapsed_frame) {

        Vector3 center = new Vector3();
        Vector3 scale = new Vector3();
        Vector3 pos;
        Vector3 to_x;
        Vector3 to_y;
        Quaternion quat;
        rhyme.rymMatrix3x3 proc_mtx;
        // The returned flag decides whether the offset is multiplied by scale; the matrix and
        // scale are reused for every particle below.
        bool trs_flag = GetTRS(out center, out quat, out scale, out proc_mtx, out pos, out to_x, out to_y);

        // When elapsed_frame is 0 or less, ages are read but not advanced and negative ages stay
        // negative.
        bool force_flag = elapsed_frame > 0.0f;
        Color col0 = m_plug.real_color;
        Color temp_color = new Color();

        m_update_color = true;

        Vector3 base_x = new Vector3(1,0,0);
        Vector3 base_y = new Vector3(0,1,0);
        Vector3 work_scale = new Vector3(1,1,1);

        Vector2[] uvs = m_uvs;
        Color[] colors = m_colors;
        foreach(Block block in m_blocks) {
            if(block==null) break;
            if(block.use_count==0) continue;

            int count = block.use_count;
            // Walks slots from high to low; count ends the walk once all use_count live slots are
            // handled.
            for(int i=15; i>=0; --i)
            {
                Ptcl ptcl = block.ptcls[i];
                if(ptcl.frame==float.MaxValue) continue;

                // Four vertices per slot: slot 3 starts at vertex 12.
                int idx = block.idx_top + (i << 2);

                // フレーム更新
                float rate,cur_frame;
                if(force_flag) {
                    // An aging particle gains elapsed_frame; a fresh one instead takes its overdue
                    // age as is, so stored -20 becomes 20.
                    cur_frame = ptcl.frame >= 0 ? ptcl.frame += elapsed_frame : ptcl.frame = -ptcl.frame;
                } else {
                    cur_frame = ptcl.frame;
                }

                // 終了？
                if(ptcl.frame > 150) {
                    // Past 150 frames the quad is cleared and the slot returned to the pool, so
                    // the next search in E can reuse it.
                    ClearVtx(idx);
                    ptcl.frame = float.MaxValue;
                    block.use_count--;
                    m_active_num--;
                    if(--count == 0) break;
                    continue;
                }

                rate = cur_frame * (1f/150f);

                // 姿勢を作って回転
                to_x = base_x;
                to_y = base_y;
                float rate_x;
                float rate_y;
                float work;
                // Over the first 10% of life (frames 0 to 15) the size multiplier drops linearly
                // from 20 to 1; frame 7.5 gives 0.5 after the ×10, so 20 − 9.5 = 10.5 and an axis
                // factor of 945.
                if(rate < 0.1f) {
                    rate *= 10.0f;
                    rate_x = 20.000000f +  -19.000000f * rate;
                    rate_y = 20.000000f +  -19.000000f * rate;
                    work = 1f - rate;
                }
                else {
                    rate = (rate - 0.1f) * 1.111111f;
                    rate_x = 1.000000f;
                    rate_y = 1.000000f;
                    work = 0f;
                }
                work_scale.x = 90f * rate_x;
                work_scale.y = 90f * rate_y;

                // 色計算
                float r;
                float g;
                float b;
                rate = cur_frame * (1f/150);
                // Colour keys: black at frame 0, (0.252, 0, 0.503) at frame 15, (0.503, 0.190,
                // 1.0) from frame 37.5; frame 30 sits at (0.2 − 0.1) × 6.667 ≈ 0.667 of the middle
                // segment, giving about (0.419, 0.127, 0.834).
                if(rate < 0.1f) {
                    rate *= 10f;
                    r = 0.252446f * rate;
                    g = 0.000000f;
                    b = 0.502935f * rate;
                }
                else if(rate < 0.25f) {
                    rate = (rate - 0.1f) * 6.666667f;
                    r = 0.252446f +  0.250489f * rate;
                    g = 0.189824f * rate;
                    b = 0.502935f +  0.497065f * rate;
                }
                else {
                    rate = (rate - 0.25f) * 1.333333f;
                    r = 0.502935f;
                    g = 0.189824f;
                    b = 1.000000f;
                }
                // The keyed colour is tinted channel by channel by the plug's real_color.
                temp_color.r = r * col0.r;
                temp_color.g = g * col0.g;
                temp_color.b = b * col0.b;

                // アルファ計算         
                float a;
                rate = cur_frame * (1f/150f);
                // Alpha rises linearly over frames 0 to 15, then holds at the plug's alpha.
                if(rate < 0.1f) {
                    rate *= 10f;
                    a = rate;
                }
                else {
                    rate = (rate - 0.1f) * 1.111111f;
                    a = 1f;
                }
                temp_color.a = col0.a * a;

                if(trs_flag) {
                    pos.x = ptcl.pos.x * scale.x;
                    pos.y = ptcl.pos.y * scale.y;
                    pos.z = ptcl.pos.z * scale.z;
                }
                else {
                    pos = ptcl.pos;
                }
                proc_mtx.GetRotate( out pos, ref pos );
                // The unit axes go through the same matrix before being sized, so sizing acts on
                // the rotated axes.
                Rot2Vec( ref to_x, ref to_y, ref proc_mtx );

                pos.x += center.x;
                pos.y += center.y;
                pos.z += center.z;
                pos.x -= center.x;
                pos.y -= center.y;
                pos.z -= center.z;

                float sx;float sy;
                // Axis lengths combine the age-based multiplier with the transform scale.
                sx = work_scale.x * scale.x;
                sy = work_scale.y * scale.y;
                to_x.x = to_x.x * sx;
                to_x.y = to_x.y * sx;
                to_x.z = to_x.z * sx;
                to_y.x = to_y.x * sy;
                to_y.y = to_y.y * sy;
                to_y.z = to_y.z * sy;
                SetVtxPos( idx, ref pos, ref to_x, ref to_y );
                SetVtxColor( colors, idx, ref temp_color );

                // Stops once every live slot counted at the start has been visited.
                if(--count == 0) break;

            }
        }
    }

}

}
