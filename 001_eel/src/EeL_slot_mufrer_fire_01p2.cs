    /*
     * Draws a flame trail. While the plug is enabled, UpdateCommon emits a particle every 2
     * frames, each with a random lifetime around 24 frames, a randomly tilted velocity and a size
     * set by the plug's progress. Proc then ages, moves, colors and orients every live particle
     * and writes its quad into the shared mesh buffers. Each quad is stretched along the
     * particle's direction of travel, turned toward the camera, and stepped through a 4x4 flipbook
     * over its life. Slots live in one 16-entry Block. The sentinel 3.402823e+38f marks a free
     * slot, and in prev_pos and move_dir a value not yet known.
     */
    using UnityEngine;
    using rhyme;
    namespace eel{
    class EeL_slot_mufrer_fire_01p2 : rymFXParticle2Base
    {
    private EeL_slot_mufrer_fire_01p2.Block[] m_blocks;
    public EeL_slot_mufrer_fire_01p2():base(2){
        m_blocks = new EeL_slot_mufrer_fire_01p2.Block[1];
    }
    /// <summary>
    /// A 4x4 flipbook atlas: 16 cell corners in 0.25 steps, left to right within a row, from the
    /// top row (v 0.75) down to the bottom row (v 0).
    /// </summary>
    private static UnityEngine.Vector2[] ms_uvs=new UnityEngine.Vector2[]{new Vector2(0f,0.75f),new Vector2(0.25f,0.75f),new Vector2(0.5f,0.75f),new Vector2(0.75f,0.75f),new Vector2(0f,0.5f),new Vector2(0.25f,0.5f),new Vector2(0.5f,0.5f),new Vector2(0.75f,0.5f),new Vector2(0f,0.25f),new Vector2(0.25f,0.25f),new Vector2(0.5f,0.25f),new Vector2(0.75f,0.25f),new Vector2(0f,0f),new Vector2(0.25f,0f),new Vector2(0.5f,0f),new Vector2(0.75f,0f)};
    public override void Init(){
        m_max_ptcl_num = 8;

        Vector2[] uv_ofs = {new Vector2(),new Vector2(),new Vector2(),new Vector2()};
        // The first argument, 16, matches the number of slots in the single block, whose idx_top
        // stride of 64 is 16 slots times 4 vertices.
        base.InitMesh(16,new Color(1f,1f,1f,1f) * m_plug.real_color,uv_ofs);
        for(int i = 0;i < 1;i++){
            m_blocks[i] = new EeL_slot_mufrer_fire_01p2.Block(i * 64);
        }
    }
    public override void Update(Camera camera,float elapsed_frame){
        // Proc, called at the end of UpdateCommon, fills m_verts and m_uvs, so the mesh copies
        // must come after it.
        UpdateCommon(elapsed_frame,m_fx.GetCurFrame(),true);
        m_mesh.vertices = m_verts;
        m_mesh.uv = m_uvs;
    }
    private void UpdateCommon(float elapsed_frame,float cur_frame,bool enable_skip){
        float rel_start = cur_frame - m_plug.start;
        bool enable = m_plug.IsEnable(cur_frame);
        if (enable && CanEmit())
        {
            m_emit_frame -= elapsed_frame;
            if (m_emit_frame <= 0)
            {
                Vector3 plug_pos = m_plug.transform.position;
                Quaternion plug_rot = m_plug.transform.rotation;
                rhyme.rymMatrix3x3 plug_mtx = (new rhyme.rymMatrix3x3());
                plug_mtx.FromQuaternion(ref plug_rot);
                // Emits every 2 frames. The countdown carries over between calls, so one long step
                // can emit several particles.
                for(;m_emit_frame <= 0;m_emit_frame += 2)
                {
                    float rel_frame = rel_start;
                    float ratio = rel_frame / m_plug.frame_num;
                    // frame is how long ago this emission was due, measured from the countdown
                    // that has dropped below zero.
                    float frame = -m_emit_frame;
                    // Each particle draws its own lifetime. An emission already overdue beyond
                    // that lifetime is skipped without claiming a slot.
                    float life=24f+m_rand.GetFloatSymmetry(8f);
                    if ((frame <= life))
                    {
                        EeL_slot_mufrer_fire_01p2.Ptcl ptcl = null;
                        int find_x = m_find_x;
                        int find_y = m_find_y;
                        // Searches from the saved cursor. With one block, find_y wraps to 0 on
                        // each pass. If no slot is free, ptcl stays null and the emission is lost.
                        int num = 16;
                        while(num > 0)
                        {
                            EeL_slot_mufrer_fire_01p2.Block block = m_blocks[find_y];
                            for(;find_x < 16;find_x++,num--)
                            {
                                if (block.ptcls[find_x].frame == 3.402823e+38f)
                                {
                                    ptcl = block.ptcls[find_x];
                                    block.use_count++;
                                    m_active_num++;
                                    m_find_x = find_x + 1;
                                    m_find_y = find_y;
                                    num = 0;
                                    break;
                                }
                            }
                            find_x = 0;
                            if ((find_y = find_y + 1) >= 1)
                            {
                                find_y = 0;
                            }
                        }
                        m_find_x = find_x;
                        m_find_y = find_y;
                        if (ptcl != null)
                        {
                            ptcl.life = life;
                            // The age is stored negated, so Proc's next pass sets it to the
                            // overdue time instead of adding elapsed_frame.
                            ptcl.frame = -frame;
                            ptcl.init_pos = plug_pos;
                            ptcl.init_rot = plug_mtx;
                            ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
                            // (-0.5, 0.866025) is a unit vector 120 degrees from +x in the XY
                            // plane. It is then tilted by three random angles drawn with a
                            // 0.523599-radian (30-degree) range.
                            ptcl.speed.x = -0.5f;
                            ptcl.speed.y = 0.866025f;
                            ptcl.speed.z = 0;
                            rhyme.rymUtil.RotateZXY(ref ptcl.speed,m_rand.GetFloatSymmetry(0.523599f),m_rand.GetFloatSymmetry(0.523599f),m_rand.GetFloatSymmetry(0.523599f));
                            float scx;
                            float scy;
                            // Size falls quadratically over the first quarter of the plug's run
                            // and then holds. Example: ratio 0.125 gives v 0.5 and v2 0.25, so
                            // bases of 165 by 168.75 with a jitter range of 42.5. At ratio 0.25
                            // the bases reach 60 and 75, matching the else branch.
                            float v = ratio;
                            if (v < 0.25f)
                            {
                                v *= 4;
                                float v2 = v * v;
                                float e = m_rand.GetFloatSymmetry((50f + (-30f * v2)));
                                scx = (((200f + (-140f * v2)) + e));
                                scy = (((200f + (-125f * v2)) + e));
                            }
                            else
                            {
                                float e = m_rand.GetFloatSymmetry(20f);
                                scx = ((60f + e));
                                scy = ((75f + e));
                            }
                            ptcl.scale_x = scx;
                            ptcl.scale_y = scy;
                            ptcl.unique = m_rand.GetUIntMax();
                            // w0 and w1 are the speed multipliers at birth and at the end of life,
                            // drawn around 10 and 2. Proc eases between them.
                            ptcl.w0 = 10f + m_rand.GetFloatSymmetry(5f);
                            ptcl.w1 = 2f + m_rand.GetFloatSymmetry(1f);
                            // The sentinel says no position has been recorded and no direction is
                            // known yet. Proc uses these to delay drawing until the particle has
                            // actually moved.
                            ptcl.prev_pos.x = 3.402823e+38f;
                            ptcl.move_dir.x = 3.402823e+38f;
                        }
                    }
                }
            }
        }
        Proc(elapsed_frame);
    }
    private void Proc(float elapsed_frame){
        Vector3 trs_trans,trs_scale,pos,up,right;
        Quaternion trs_rot_quat;
        rhyme.rymMatrix3x3 trs_rot;
        bool trs_valid = GetTRS(out trs_trans,out trs_rot_quat,out trs_scale,out trs_rot,out pos,out up,out right);
        bool do_calc = elapsed_frame > 0;
        Vector2 pos_uv0 = new Vector2(0,0);
        Vector2 pos_uv1 = new Vector2(1,1);
        Vector2 uv0 = new Vector2();
        Vector2 uv1 = new Vector2();
        Color base_color = m_plug.real_color;
        Color color = new Color();
        m_update_color = true;
        // Red is the plug's red for every particle. Only green and blue change with age.
        color.r = base_color.r;
        color.a = base_color.a;
        Vector3 sc = new Vector3(1,1,1);
        Vector2[] uvs = m_uvs;
        Color[] colors = m_colors;
        foreach(EeL_slot_mufrer_fire_01p2.Block block in m_blocks)
        {
            if (block == null)
            {
                break;
            }
            if (block.use_count > 0)
            {
                int cnt = block.use_count;
                for(int i=15;i >= 0;i--)
                {
                    EeL_slot_mufrer_fire_01p2.Ptcl ptcl = block.ptcls[i];
                    if (ptcl.frame != 3.402823e+38f)
                    {
                        int idx = block.idx_top + (i << 2);
                        float f;
                        if (do_calc)
                        {
                            float elap;
                            if (ptcl.frame >= 0)
                            {
                                elap = elapsed_frame;
                                ptcl.frame = ptcl.frame + elap;
                            }
                            else
                            {
                                // For a particle spawned this update, elap becomes the overdue
                                // time, so its first move covers the frames it has already
                                // existed.
                                elap = -ptcl.frame;
                                ptcl.frame = elap;
                            }
                            // Past its own lifetime the quad is cleared and the slot is marked
                            // free with the sentinel.
                            if (ptcl.frame > ptcl.life)
                            {
                                ClearVtx(idx);
                                ptcl.frame = 3.402823e+38f;
                                block.use_count--;
                                m_active_num--;
                                if ((--cnt) == 0)
                                {
                                    break;
                                }
                                continue;
                            }
                            float rel_frame = ptcl.frame;
                            f = rel_frame / ptcl.life;
                            float a;
                            float wt = f;
                            // wt = f(2 - f) is an ease-out curve: 0 at birth, 0.75 at half life
                            // and 1 at the end. With w0 10 and w1 2, half life gives 10 + (2 - 10)
                            // * 0.75 = 4, so the particle slows as it ages.
                            wt = (-wt * (wt - 2));
                            a = ptcl.w0 + (ptcl.w1 - ptcl.w0) * wt;
                            elap = a * elap;
                            // Position advances along the fixed spawn velocity, scaled by the
                            // eased multiplier and by the frames elapsed.
                            ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * elap;
                            ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * elap;
                            ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * elap;
                        }
                        else
                        {
                            float rel_frame = ptcl.frame;
                            f = rel_frame / ptcl.life;
                        }
                        sc.x = ptcl.scale_x;
                        sc.y = ptcl.scale_y;
                        float colg;
                        float colb;
                        float t = f;
                        // Green and blue fall linearly to zero over the life, so by the end only
                        // the red channel remains.
                        colg = 0.753425f + -0.753425f * t;
                        colb = 0.127202f + -0.127202f * t;
                        color.g = (base_color.g * colg);
                        color.b = (base_color.b * colb);
                        if ((ptcl.unique & 65536) == 0)
                        {
                            uv0.x = pos_uv1.x;
                            uv1.x = pos_uv0.x;
                        }
                        else
                        {
                            uv0.x = pos_uv0.x;
                            uv1.x = pos_uv1.x;
                        }
                        if ((ptcl.unique & 131072) == 0)
                        {
                            uv0.y = pos_uv1.y;
                            uv1.y = pos_uv0.y;
                        }
                        else
                        {
                            uv0.y = pos_uv0.y;
                            uv1.y = pos_uv1.y;
                        }
                        // Picks the flipbook cell from the life fraction. Scaling by 15.999 keeps
                        // f = 1 at cell 15. Example: f 0.5 gives cell 7, corner (0.75, 0.5).
                        uint idx2 = ((uint)(15.999f * f));
                        // Narrows the quad to one 0.25 cell while keeping the mirroring chosen
                        // above. Unmirrored, U runs from cell.x to cell.x + 0.25. Mirrored, uv0.x
                        // starts at 1, and 1 - (1 - cell.x) + 0.25 = cell.x + 0.25, so the same
                        // cell is read right to left.
                        if ((ptcl.unique & 65536) == 0)
                        {
                            uv0.x = (uv0.x - (1.0f - ms_uvs[idx2].x) + 0.25f);
                            uv1.x = (uv0.x - 0.25f);
                        }
                        else
                        {
                            uv0.x = (uv0.x + ms_uvs[idx2].x);
                            uv1.x = (uv0.x + 0.25f);
                        }
                        if ((ptcl.unique & 131072) == 0)
                        {
                            uv0.y = (uv0.y - (1.0f - ms_uvs[idx2].y) + 0.25f);
                            uv1.y = (uv0.y - 0.25f);
                        }
                        else
                        {
                            uv0.y = (uv0.y + ms_uvs[idx2].y);
                            uv1.y = (uv0.y + 0.25f);
                        }
                        if (trs_valid)
                        {
                            pos.x = ptcl.pos.x * trs_scale.x;
                            pos.y = ptcl.pos.y * trs_scale.y;
                            pos.z = ptcl.pos.z * trs_scale.z;
                        }
                        else
                        {
                            pos = ptcl.pos;
                        }
                        ptcl.init_rot.GetRotate(out pos,ref pos);
                        // init_pos places the particle at the emitter position captured at spawn,
                        // so later plug movement does not drag it.
                        pos.x = pos.x + ptcl.init_pos.x;
                        pos.y = pos.y + ptcl.init_pos.y;
                        pos.z = pos.z + ptcl.init_pos.z;
                        float tf = ptcl.frame;
                        // The particle also rises by the triangular number tf(tf + 1)/2 times
                        // 0.002. At age 10 that is 55, a lift of 0.11.
                        float mov_y = tf * 0.5f * (tf + 1.0f);
                        pos.y = pos.y + mov_y * 0.002f;
                        // On the first drawn pass only the position is recorded. The quad's
                        // vertices are not written until a direction exists.
                        if (ptcl.prev_pos.x == 3.402823e+38f)
                        {
                            ptcl.prev_pos = pos;
                            if ((--cnt) == 0)
                            {
                                break;
                            }
                            continue;
                        }
                        else
                        {
                            Vector3 dir;
                            dir.x = pos.x - ptcl.prev_pos.x;
                            dir.y = pos.y - ptcl.prev_pos.y;
                            dir.z = pos.z - ptcl.prev_pos.z;
                            float len = dir.x * dir.x + dir.y * dir.y + dir.z * dir.z;
                            // The direction is recomputed only after a move longer than 0.01
                            // (squared length 0.0001). Smaller steps reuse the last stored
                            // direction, and with none stored the quad is skipped this pass.
                            if ((len > 0.0001f))
                            {
                                len = 1 / Mathf.Sqrt(len);
                                dir.x = dir.x * len;
                                dir.y = dir.y * len;
                                dir.z = dir.z * len;
                                ptcl.move_dir = dir;
                                // prev_pos advances only on a real move, so tiny steps accumulate
                                // until they pass the threshold.
                                ptcl.prev_pos = pos;
                            }
                            else if (ptcl.move_dir.x != 3.402823e+38f)
                            {
                                dir = ptcl.move_dir;
                            }
                            else
                            {
                                if ((--cnt) == 0)
                                {
                                    break;
                                }
                                continue;
                            }
                            if (((dir.x == 0f) && (dir.y == 0f)) && (dir.z == 0))
                            {
                                up = rhyme.rymFXObject._cam_right;
                            }
                            else
                            {
                                float cam_vec_x = (rhyme.rymFXObject._cam_pos.x - pos.x);
                                float cam_vec_y = (rhyme.rymFXObject._cam_pos.y - pos.y);
                                float cam_vec_z = (rhyme.rymFXObject._cam_pos.z - pos.z);
                                // up is the cross product of the travel direction and the vector
                                // to the camera. This lays the quad's width across the motion and
                                // turns its face toward the viewer.
                                up.x = dir.y * cam_vec_z - cam_vec_y * dir.z;
                                up.y = dir.z * cam_vec_x - cam_vec_z * dir.x;
                                up.z = dir.x * cam_vec_y - cam_vec_x * dir.y;
                                up.Normalize();
                            }
                            pos.x = pos.x - trs_trans.x;
                            pos.y = pos.y - trs_trans.y;
                            pos.z = pos.z - trs_trans.z;
                            float sc_x = sc.x * trs_scale.x;
                            float sc_y = sc.y * trs_scale.y;
                            // The center is pulled back along the motion by 0.2 times the scaled y
                            // size, so the quad trails the particle.
                            float down = -0.2f * sc_y;
                            pos.x = pos.x + dir.x * down;
                            pos.y = pos.y + dir.y * down;
                            pos.z = pos.z + dir.z * down;
                            up.x = up.x * sc_x;
                            up.y = up.y * sc_x;
                            up.z = up.z * sc_x;
                            dir.x = dir.x * sc_y;
                            dir.y = dir.y * sc_y;
                            dir.z = dir.z * sc_y;
                            // dir, scaled by the y size, is passed as the second axis, so the
                            // quad's length follows the travel direction.
                            SetVtxPos(idx,ref pos,ref up,ref dir);
                            SetVtxUV(uvs,idx,ref uv0,ref uv1);
                            SetVtxColor(colors,idx,ref color);
                            if ((--cnt) == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
    private class Ptcl
    {
        public Vector3 pos;
        public Vector3 init_pos;
        public rhyme.rymMatrix3x3 init_rot;
        public float life;
        public Vector3 speed;
        public float scale_x;
        public float scale_y;
        public uint unique;
        public Vector3 prev_pos;
        public Vector3 move_dir;
        public float w0;
        public float w1;
        public float frame = 3.402823e+38f;
    }
    private class Block
    {
        public int use_count;
        public int idx_top;
        public EeL_slot_mufrer_fire_01p2.Ptcl[] ptcls = new EeL_slot_mufrer_fire_01p2.Ptcl[16];
        public Block(int idx)
        {
            idx_top = idx;
            for(int i = 0;i < 16;i++)
            {
                ptcls[i] = new EeL_slot_mufrer_fire_01p2.Ptcl();
            }
        }
    }
    }
}
