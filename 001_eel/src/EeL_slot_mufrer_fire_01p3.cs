    /*
     * Renders a brief camera-facing flash. While the plug is enabled, UpdateCommon spawns a
     * particle every 6 frames with the plug's rotation at that moment. Proc then ages each one,
     * frees its slot once it is older than 12 frames, and fills its quad in m_verts, m_uvs and
     * m_colors. The 16 pooled slots sit in one Block, and a frame equal to 3.402823e+38f marks a
     * slot as unused. The saved cursor m_find_x/m_find_y resumes the free-slot search on the next
     * emission, and Update hands the buffers to m_mesh once Proc has written them.
     */
    using UnityEngine;
    using rhyme;
    namespace eel{
    class EeL_slot_mufrer_fire_01p3 : rymFXParticle2Base
    {
    private EeL_slot_mufrer_fire_01p3.Block[] m_blocks;
    public EeL_slot_mufrer_fire_01p3():base(3){
        // A single block is created here but filled only by Init. Proc breaks at a null entry, so
        // nothing is drawn before Init runs.
        m_blocks = new EeL_slot_mufrer_fire_01p3.Block[1];
    }
    public override void Init(){
        m_max_ptcl_num = 2;

        Vector2[] uv_ofs = {new Vector2(),new Vector2(),new Vector2(),new Vector2()};
        // The count 16 is the single block's slot count. The white factor leaves real_color as it
        // is.
        base.InitMesh(16,new Color(1f,1f,1f,1f) * m_plug.real_color,uv_ofs);
        for(int i = 0;i < 1;i++){
            // Each block starts 64 vertices after the previous one (16 slots of 4 vertices), so
            // block 0 begins at vertex 0.
            m_blocks[i] = new EeL_slot_mufrer_fire_01p3.Block(i * 64);
        }
    }
    public override void Update(Camera camera,float elapsed_frame){
        // The mesh copies must follow this call, because Proc, at its end, is what fills m_verts
        // and m_uvs.
        UpdateCommon(elapsed_frame,m_fx.GetCurFrame(),true);
        m_mesh.vertices = m_verts;
        m_mesh.uv = m_uvs;
    }
    private void UpdateCommon(float elapsed_frame,float cur_frame,bool enable_skip){
        // Plug-local time. Divided by frame_num, it gives the progress fraction that sizes each
        // new particle.
        float rel_start = cur_frame - m_plug.start;
        bool enable = m_plug.IsEnable(cur_frame);
        if (enable && CanEmit())
        {
            // The countdown survives between calls. Every emission adds 6 back, so a large
            // elapsed_frame emits a run of particles.
            m_emit_frame -= elapsed_frame;
            if (m_emit_frame <= 0)
            {
                Vector3 plug_pos = m_plug.transform.position;
                Quaternion plug_rot = m_plug.transform.rotation;
                rhyme.rymMatrix3x3 plug_mtx = (new rhyme.rymMatrix3x3());
                plug_mtx.FromQuaternion(ref plug_rot);
                for(;m_emit_frame <= 0;m_emit_frame += 6)
                {
                    float rel_frame = rel_start;
                    float ratio = rel_frame / m_plug.frame_num;
                    // How far past due this emission is. Example: a countdown of 1 with elapsed 7
                    // gives -6, so the first particle is emitted 6 frames late and the next, at 0,
                    // on time.
                    float frame = -m_emit_frame;
                    // Emissions late by more than the 12-frame life would already have expired, so
                    // they claim no slot.
                    if ((frame <= 12))
                    {
                        EeL_slot_mufrer_fire_01p3.Ptcl ptcl = null;
                        int find_x = m_find_x;
                        int find_y = m_find_y;
                        // The search starts at the saved cursor, and find_y wraps to 0 because
                        // there is one block. When every slot is busy, ptcl stays null and the
                        // emission is lost.
                        int num = 16;
                        while(num > 0)
                        {
                            EeL_slot_mufrer_fire_01p3.Block block = m_blocks[find_y];
                            for(;find_x < 16;find_x++,num--)
                            {
                                // The sentinel marks a free slot. Taking it increments the block's
                                // use_count and the effect's m_active_num.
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
                            // The negated age tells Proc, on its next pass, to take the lateness
                            // as the age instead of adding elapsed_frame.
                            ptcl.frame = -frame;
                            ptcl.init_pos = plug_pos;
                            // The rotation is frozen as a matrix at spawn, and Proc applies it to
                            // the particle's local offset each pass.
                            ptcl.init_rot = plug_mtx;
                            // No code in this effect moves a particle, so its offset stays zero.
                            ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
                            float scx;
                            float scy;
                            float v = ratio;
                            // Size falls linearly over the first half of the plug's run, then
                            // stays at 80 plus jitter. Example: ratio 0.1 gives v 0.2, a base of
                            // 176 and a jitter range of 24. At ratio 0.5 the base is 80,
                            // continuous with the else branch.
                            if (v < 0.5f)
                            {
                                v *= 2;
                                // One jitter value feeds both axes, keeping the quad square.
                                float e = this.m_rand.GetFloatSymmetry((25f + (-5f * v)));
                                scx = (((200f + (-120f * v)) + e));
                                scy = (((200f + (-120f * v)) + e));
                            }
                            else
                            {
                                float e = this.m_rand.GetFloatSymmetry(20f);
                                scx = ((80f + e));
                                scy = ((80f + e));
                            }
                            ptcl.scale_x = scx;
                            ptcl.scale_y = scy;
                            // The random bits 16 and 17 of unique later decide U and V mirroring.
                            ptcl.unique = m_rand.GetUIntMax();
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
        // A zero or negative step redraws particles without advancing or retiring them.
        bool do_calc = elapsed_frame > 0;
        Vector2 pos_uv0 = new Vector2(0,0);
        Vector2 pos_uv1 = new Vector2(1,1);
        Vector2 uv0 = new Vector2();
        Vector2 uv1 = new Vector2();
        Color base_color = m_plug.real_color;
        Color color = new Color();
        m_update_color = true;
        color.a = base_color.a;
        Vector3 cam_rot_quat_z,cam_rot_quat_x;
        Quaternion cam_rot = rhyme.rymFXObject._cam_rot * new Quaternion(0,0,0,1);
        // The two quad axes are derived once from the camera rotation and reused for all
        // particles.
        Rot2Vec(out cam_rot_quat_z,out cam_rot_quat_x,ref cam_rot);
        Vector3 sc = new Vector3(1,1,1);
        Vector2[] uvs = m_uvs;
        Color[] colors = m_colors;
        foreach(EeL_slot_mufrer_fire_01p3.Block block in m_blocks)
        {
            if (block == null)
            {
                break;
            }
            if (block.use_count > 0)
            {
                // Visiting stops when cnt reaches zero, i.e. after the last live particle of the
                // block, rather than after all 16 slots.
                int cnt = block.use_count;
                for(int i=15;i >= 0;i--)
                {
                    EeL_slot_mufrer_fire_01p3.Ptcl ptcl = block.ptcls[i];
                    if (ptcl.frame != 3.402823e+38f)
                    {
                        // Four vertices per slot: slot 5 of block 0 maps to vertices 20 to 23.
                        int idx = block.idx_top + (i << 2);
                        float f;
                        if (do_calc)
                        {
                            if (ptcl.frame >= 0)
                            {
                                float elap = elapsed_frame;
                                ptcl.frame = ptcl.frame + elap;
                            }
                            else
                            {
                                // A negative frame means the particle was spawned this update. Its
                                // lateness becomes its age.
                                float elap = -ptcl.frame;
                                ptcl.frame = elap;
                            }
                            // Older than 12 frames: the quad is cleared and the sentinel returns
                            // the slot to the free pool.
                            if (ptcl.frame > 12)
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
                            // Multiplying by 0.083333 (1/12) turns the age into a 0 to 1 life
                            // fraction.
                            f = rel_frame * 0.083333f;
                        }
                        else
                        {
                            float rel_frame = ptcl.frame;
                            f = rel_frame * 0.083333f;
                        }
                        up = cam_rot_quat_z;
                        right = cam_rot_quat_x;
                        sc.x = ptcl.scale_x;
                        sc.y = ptcl.scale_y;
                        float colr=0;
                        float colg=0;
                        float colb=0;
                        float t = f;
                        // Brightens from black to white in the first fifth of life, then cools
                        // through orange and red to black. Example: f 0.1 gives 0.5 grey. f 0.3
                        // gives a = 1/3, so r 1, g about 0.83, b about 0.67.
                        if ((t < 0.2f))
                        {
                            t *= 5f;
                            colr = t;
                            colg = t;
                            colb = t;
                        }
                        else
                        {
                            if ((t < 0.5f))
                            {
                                var a = ((t - 0.2f) * 3.333333f);
                                colr = 1;
                                colg = (1f + (-0.497065f * a));
                                colb = (1f - a);
                            }
                            else
                            {
                                var a = ((t - 0.5f) * 2f);
                                colr = ((1f - a));
                                colg = ((0.502935f + (-0.502935f * a)));
                                colb = ((0));
                            }
                        }
                        color.r = (base_color.r * colr);
                        color.g = (base_color.g * colg);
                        color.b = (base_color.b * colb);
                        // A clear bit 16 makes U run 1 to 0, mirroring the image. A clear bit 17
                        // mirrors V the same way.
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
                        if (trs_valid)
                        {
                            // The offset is scaled only when GetTRS returns true, then rotated by
                            // the spawn matrix.
                            pos.x = ptcl.pos.x * trs_scale.x;
                            pos.y = ptcl.pos.y * trs_scale.y;
                            pos.z = ptcl.pos.z * trs_scale.z;
                        }
                        else
                        {
                            pos = ptcl.pos;
                        }
                        ptcl.init_rot.GetRotate(out pos,ref pos);
                        pos.x = pos.x + trs_trans.x;
                        pos.y = pos.y + trs_trans.y;
                        pos.z = pos.z + trs_trans.z;
                        pos.x = pos.x - trs_trans.x;
                        pos.y = pos.y - trs_trans.y;
                        pos.z = pos.z - trs_trans.z;
                        // Each extent combines the particle scale with the transform scale. up
                        // uses the x product and right the y product.
                        float sc_x = sc.x * trs_scale.x;
                        float sc_y = sc.y * trs_scale.y;
                        up.x = up.x * sc_x;
                        up.y = up.y * sc_x;
                        up.z = up.z * sc_x;
                        right.x = right.x * sc_y;
                        right.y = right.y * sc_y;
                        right.z = right.z * sc_y;
                        // Positions, UVs and color are written for the same four vertices starting
                        // at idx.
                        SetVtxPos(idx,ref pos,ref up,ref right);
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
    private class Ptcl
    {
        public Vector3 pos;
        public Vector3 init_pos;
        public rhyme.rymMatrix3x3 init_rot;
        public float scale_x;
        public float scale_y;
        public uint unique;
        public float frame = 3.402823e+38f;
    }
    private class Block
    {
        public int use_count;
        public int idx_top;
        public EeL_slot_mufrer_fire_01p3.Ptcl[] ptcls = new EeL_slot_mufrer_fire_01p3.Ptcl[16];
        public Block(int idx)
        {
            idx_top = idx;
            for(int i = 0;i < 16;i++)
            {
                ptcls[i] = new EeL_slot_mufrer_fire_01p3.Ptcl();
            }
        }
    }
    }
}
