/*
 * Drives one particle layer of a crumble effect. While the plug is enabled and the base allows
 * emission, UpdateEmit spawns a burst of four quads every two frames. UpdatePtcls then ages, moves
 * and writes every live particle into a shared quad mesh, and Update reassigns the mesh's vertices
 * and uvs afterward. Particles sit in four blocks of sixteen slots; a slot is free when its frame
 * is float.MaxValue, and each block owns a contiguous run of 64 vertices. At spawn each particle
 * gets a velocity and gravity already turned into the plug's orientation, and each update combines
 * that parabola with an outward drift, shrinking over life and random UV flips.
 */
using UnityEngine;
using System;
using rhyme;

namespace eel
{
internal class EeL_btl_crumble02_km06_a02p0 : rymFXParticle2Base
{
    public EeL_btl_crumble02_km06_a02p0(): base(0)
    {
    }

    public override void Init()
    {
        // m_max_ptcl_num is set to 60 while the slot pool holds 4 × 16 = 64 particles.
        m_max_ptcl_num = 60;
        Vector2[] uvs = {new Vector2(0.0f,0.0f),new Vector2(0.0f,0.0f),new Vector2(0.0f,0.0f),new Vector2(0.0f,0.0f)};
        // InitMesh gets room for 64 quads tinted by the constant grey times the plug color;
        // UpdatePtcls uses the same 0.502935 factor when it rewrites vertex colors.
        InitMesh(64,new Color(0.502935f,0.502935f,0.502935f,1.0f)*m_plug.real_color,uvs);
        for (int i = 0;i < 4;i++)
        {
            // Block i starts at vertex i*64, so its 16 quads of 4 vertices fill i*64 to i*64+63,
            // and block 3 ends at vertex 255.
            m_blocks[i] = new Block(i*64);
        }
    }

    public override void Update(Camera camera,float elapsed_frame)
    {
        // Emission and the particle update both finish before the mesh arrays are reassigned, so
        // the mesh shows this frame's vertex and UV data.
        UpdateEmit(elapsed_frame,m_fx.GetCurFrame(),true);
        m_mesh.vertices = m_verts;
        m_mesh.uv = m_uvs;
    }
    private void UpdateEmit(float elapsed_frame,float cur_frame,bool enable_skip)
    {
        float duration = cur_frame-m_plug.start;
        bool enable = m_plug.IsEnable(cur_frame);
        if (enable && CanEmit())
        {
            // m_emit_frame counts down by elapsed frames and each burst adds 2, giving one burst
            // every two frames; starting at 0 with elapsed 5 it drops to -5, bursts at -5, -3 and
            // -1, and stops at 1.
            m_emit_frame -= elapsed_frame;
            if (m_emit_frame <= 0.0f)
            {
                Vector3 wpos = m_plug.transform.position;
                Quaternion rot_q = m_plug.transform.rotation;
                rymMatrix3x3 mat_rot = new rymMatrix3x3();
                mat_rot.FromQuaternion(ref rot_q);
                Vector3 scale_v = m_plug.transform.lossyScale;

                // A lossy scale within 0.000001 of 1 on every axis is marked by setting scale_v.x
                // to float.MaxValue, which the spawn code reads as a signal to leave fv0 and fv1
                // unscaled.
                if (Mathf.Abs(1.0f-scale_v.x) < 0.000001f &&
                    Mathf.Abs(1.0f-scale_v.y) < 0.000001f &&
                    Mathf.Abs(1.0f-scale_v.z) < 0.000001f)
                {
                    scale_v.x = float.MaxValue;
                }
                
                while (m_emit_frame <= 0.0f)
                {
                    float cycle_frame = duration;
                    float cycle = cycle_frame/m_plug.frame_num;

                    int emit_num = 4;
                    // neg_emit_frame is how many frames late this burst is; a particle whose life
                    // is shorter than that lateness would already be dead, so it is not spawned.
                    float neg_emit_frame = -m_emit_frame;
                    for (;emit_num > 0;emit_num--)
                    {
                        // Life is 45 plus m_rand.GetFloatSymmetry(15), so it varies around 45
                        // frames by up to 15 either way.
                        float b_life = 45.0f+m_rand.GetFloatSymmetry(15.0f);
                        
                        if (neg_emit_frame <= b_life)
                        {
                            Ptcl find_b = null;

                            // The free-slot search starts at the saved block and slot and wraps
                            // through the blocks; f_count caps it at 64 scanned slots, so a full
                            // pool ends the search with find_b still null.
                            int f_x = m_find_x;
                            int f_y = m_find_y;
                            int f_count = 64;
                            while (f_count > 0)
                            {
                                Block block = m_blocks[f_y];
                                while (f_x < 16)
                                {
                                    if (block.ptcls[f_x].frame == float.MaxValue)
                                    {
                                        find_b = block.ptcls[f_x];
                                        block.use_count++;
                                        m_active_num++;

                                        m_find_x = f_x+1;
                                        m_find_y = f_y;
                                        f_count = 0;
                                        break;
                                    }
                                    f_x += 1;
                                    f_count -= 1;
                                }
                                // After a hit, control still falls through here, so the saved
                                // cursor ends at slot 0 of the block after the one just used,
                                // replacing the f_x+1 stored above.
                                f_x = 0;
                                f_y += 1;
                                if (f_y >= 4)
                                {
                                    f_y = 0;
                                }
                                continue;
                            }
                            m_find_x = f_x;
                            m_find_y = f_y;
                            
                            // With every slot taken, this particle is dropped and the loop moves
                            // on to the next one in the burst.
                            if (find_b == null)
                            {
                                continue;
                            }

                            find_b.life = b_life;
                            // A negative frame marks a fresh particle; on its first UpdatePtcls
                            // pass it is flipped positive and used as the catch-up age for the
                            // burst's lateness.
                            find_b.frame = -neg_emit_frame;
                            find_b.init_pos = wpos;
                            // fv0 is the start velocity (0, 0.04, -0.04) turned into the plug's
                            // orientation, and fv1 below is a per-frame gravity of -0.002 on local
                            // y; both are fixed at spawn and multiplied by the lossy scale unless
                            // it was about 1.
                            mat_rot.GetRotate(out find_b.fv0,0.0f,0.04f,-0.04f); // 移動速度定数（加速度）

                            if (scale_v.x != float.MaxValue)
                            {
                                find_b.fv0.x *= scale_v.x;
                                find_b.fv0.y *= scale_v.y;
                                find_b.fv0.z *= scale_v.z;
                            }
                            mat_rot.GetRotate(out find_b.fv1,0.0f,-0.002f,0.0f); // 重力加速度
                            if (scale_v.x != float.MaxValue)
                            {
                                find_b.fv1.x *= scale_v.x;
                                find_b.fv1.y *= scale_v.y;
                                find_b.fv1.z *= scale_v.z;
                            }
                            
                            // The spawn offset is random within ±2 on x and ±0.8 on y in a flat
                            // z=0 sheet; normalizing it gives the outward drift direction, which
                            // is then tilted by up to about 30 degrees (0.523599 rad) on each
                            // axis.
                            find_b.pos.x = m_rand.GetFloatSymmetry(2.0f);
                            find_b.pos.y = m_rand.GetFloatSymmetry(0.8f);
                            find_b.pos.z = 0.0f;
                            // The quad's roll is a random angle within ±2π.
                            float r = m_rand.GetFloatSymmetry(6.283185f);
                            rymUtil.QuaternionZXY(out find_b.rot,r,0.0f,0.0f);
                            find_b.speed = find_b.pos;
                            find_b.speed.Normalize();
                            rymUtil.RotateZXY(ref find_b.speed,m_rand.GetFloatSymmetry(0.523599f),m_rand.GetFloatSymmetry(0.523599f),m_rand.GetFloatSymmetry(0.523599f));

                            float scale_x;
                            float scale_y;
                            // Width and height are drawn independently as 0.2 plus up to 0.125
                            // either way, so pieces are generally not square.
                            scale_x = 0.2f+m_rand.GetFloatSymmetry(0.125f);
                            scale_y = 0.2f+m_rand.GetFloatSymmetry(0.125f);
                            find_b.scale_x = scale_x;
                            find_b.scale_y = scale_y;

                            // Bits 16 and 17 of this random value later choose the UV flips.
                            find_b.unique = m_rand.GetUIntMax();

                            continue;
                        }
                    }
                    m_emit_frame += 2.0f;
                }
            }
        }
        // Particles update even when emission is off, so existing pieces finish their lives after
        // the plug disables.
        UpdatePtcls(elapsed_frame);
    }
    private void UpdatePtcls(float elapsed_frame)
    {
        Vector3 ppos,pscl,pos,front,rite;
        rymMatrix3x3 pmat;
        Quaternion prot;
        
        // GetTRS supplies the parent position, scale and rotation matrix; its result decides
        // whether the parent scale is applied to particle offsets.
        bool is_scl_enable = GetTRS(out ppos,out prot,out pscl,out pmat,out pos,out front,out rite);

        // With zero or negative elapsed time, ages and drift stay as they are and particles are
        // only redrawn.
        bool is_elapsed_enable = elapsed_frame > 0.0f;
        Vector2 uv1 = new Vector2(0.0f,0.0f);
        Vector2 uv2 = new Vector2(1.0f,1.0f);
        Vector2 uvt = new Vector2();
        Vector2 uvb = new Vector2();

        // RGB is scaled by 0.502935 to match InitMesh and alpha passes through; it is only written
        // when the plug or this object flags a color update.
        Color c = new Color(m_plug.real_color.r*0.502935f,m_plug.real_color.g*0.502935f,m_plug.real_color.b*0.502935f,m_plug.real_color.a);
        bool is_c_enable = m_plug.update_color || m_update_color;

        Quaternion rot = new Quaternion();
        Vector3 local_scl = new Vector3(1.0f,1.0f,1.0f);
        
        Vector2[] uvs = m_uvs;
        Color[] cols = m_colors;
        
        foreach (Block block in m_blocks)
        {
            if (block == null)
            {
                break;
            }
            if (block.use_count == 0)
            {
                continue;
            }
            // count starts at the live total so the backward walk over slots can stop once every
            // live particle in the block has been handled.
            int count = block.use_count;
            
            for (int loop = (16-1);loop >= 0;loop--)
            {
                Ptcl b = block.ptcls[loop];

                if (b.frame == float.MaxValue)
                {
                    continue;
                }

                // Each slot owns four consecutive vertices; slot 5 of block 2 starts at 128 + 20 =
                // 148.
                int idx0 = block.idx_top+(loop<<2);

                float frame,cycle;
                float local_elapsed_frame;

                if (is_elapsed_enable)
                {
                    if (b.frame >= 0.0f)
                    {
                        local_elapsed_frame = elapsed_frame;
                        b.frame += local_elapsed_frame;
                    }
                    else
                    {
                        // A burst 1.5 frames late stored -1.5, so the particle starts at age 1.5
                        // and drifts 1.5 frames' worth; an on-time burst stores -0.0, which passes
                        // the >= 0 test and just advances by elapsed_frame.
                        b.frame = -b.frame;
                        local_elapsed_frame = b.frame;
                    }
            
                    // Past its life the quad is cleared, the slot is freed by restoring
                    // float.MaxValue, and both the block and total counters drop.
                    if (b.frame > b.life)
                    {
                        ClearVtx(idx0);
                        b.frame = float.MaxValue;
                        block.use_count--;
                        m_active_num--;
                        count -= 1;
                        if (count == 0)
                        {
                            break;
                        }
                        continue;
                    }

                    frame = b.frame;
                    cycle = frame/b.life;

                    // Drift is 0.04 units per frame along the unit speed vector, so 30 frames
                    // carry a piece 1.2 units outward before the parabola is added.
                    local_elapsed_frame *= 0.04f; // 移動速度定数をかける

                    b.pos.x += b.speed.x*local_elapsed_frame;
                    b.pos.y += b.speed.y*local_elapsed_frame;
                    b.pos.z += b.speed.z*local_elapsed_frame;
                }
                else
                {
                    frame = b.frame;
                    cycle = frame/b.life;
                }

                rot = b.rot;
                // スケールだけ固有
                {
                    float scale_xy;
                    float scale_zw;

                    {
                        float scale = cycle;

                        // The size factor is 1 - 0.8·cycle², so 0.8 at half life and 0.2 at death.
                        scale *= scale;
                        scale_xy = 1.0f+(0.0f-0.8f)*scale;
                        scale_zw = 1.0f+(0.0f-0.8f)*scale;
                    }
                    
                    local_scl.x = b.scale_x*scale_xy;
                    local_scl.y = b.scale_y*scale_zw;
                }

                {
                    // With a bit clear the top corner takes coordinate 1 and the bottom 0; with it
                    // set they swap, mirroring the quad on that axis.
                    if ((b.unique&0x00010000) == 0)
                    {
                        uvt.x = uv2.x;
                        uvb.x = uv1.x;
                    }
                    else
                    {
                        uvt.x = uv1.x;
                        uvb.x = uv2.x;
                    }
                    if ((b.unique&0x00020000) == 0)
                    {
                        uvt.y = uv2.y;
                        uvb.y = uv1.y;
                    }
                    else
                    {
                        uvt.y = uv1.y;
                        uvb.y = uv2.y;
                    }
                }

                if (is_scl_enable)
                {
                    pos.x = b.pos.x*pscl.x;
                    pos.y = b.pos.y*pscl.y;
                    pos.z = b.pos.z*pscl.z;
                }
                else
                {
                    pos = b.pos;
                }
                // The local offset, scaled when GetTRS allows, is turned by the parent matrix.
                pmat.GetRotate(out pos,ref pos);

                // エフェクトを行列で回して出された座標 + エフェクト発生座標
                pos.x += ppos.x;
                pos.y += ppos.y;
                pos.z += ppos.z;
                // 放物線を描く現在位置 
                {
                    // Adds frame·fv0 plus frame·(frame+1)/2·fv1, the running sum of a constant
                    // per-frame acceleration; at frame 10 the local y part is 0.4 from fv0 and
                    // 55·(-0.002) = -0.11 from fv1, net 0.29.
                    float elapsed_frame0 = b.frame;
                    pos.x += elapsed_frame0*b.fv0.x;
                    pos.y += elapsed_frame0*b.fv0.y;
                    pos.z += elapsed_frame0*b.fv0.z;
                    float elapsed_frame2 = elapsed_frame0*0.5f*(elapsed_frame0+1.0f);
                    pos.x += elapsed_frame2*b.fv1.x;
                    pos.y += elapsed_frame2*b.fv1.y;
                    pos.z += elapsed_frame2*b.fv1.z;
                }
                Rot2VecBB(out front,out rite,ref rot);
                // 移動分戻して
                pos.x -= ppos.x;
                pos.y -= ppos.y;
                pos.z -= ppos.z;
            
                // スケール
                float scale_front = local_scl.x*pscl.x;
                float scale_rite = local_scl.y*pscl.y;
            
                front.x *= scale_front;
                front.y *= scale_front;
                front.z *= scale_front;
            
                rite.x *= scale_rite;
                rite.y *= scale_rite;
                rite.z *= scale_rite;

                SetVtxPos(idx0,ref pos,ref front,ref rite);
                SetVtxUV(uvs,idx0,ref uvt,ref uvb);
                if (is_c_enable)
                {
                    SetVtxColor(cols,idx0,ref c);
                }

                // Breaking after the last live particle skips walking the remaining free slots.
                count -= 1;
                if (count == 0)
                {
                    break;
                }
            }
        }
    }
    /// <summary>
    /// Slot state: frame equal to float.MaxValue means free, negative means just spawned, otherwise
    /// it is the age in frames compared against life.
    /// </summary>
    private class Ptcl
    {
        public Vector3 pos;
        public Vector3 init_pos;
        public float life;
        public Vector3 fv0,fv1;
        public Vector3 speed;

        public Quaternion rot;
        public float frame = float.MaxValue;
        public float scale_x;
        public float scale_y;
        public uint unique; // 反転とか
    };
    /// <summary>
    /// use_count must equal the number of slots whose frame is not float.MaxValue, since
    /// UpdatePtcls uses it to skip empty blocks and stop early.
    /// </summary>
    private class Block
    {
        public Ptcl[] ptcls = new Ptcl[16];
        public int use_count; // 現在表示中の数
        public int idx_top;

        public Block(int idx)
        {
            idx_top = idx;
            for (int i = 0;i < 16;i++)
            {
                ptcls[i] = new Ptcl();
            }
        }
    };

    /// <summary>
    /// Init fills all four entries; UpdatePtcls stops at the first null block.
    /// </summary>
    Block[] m_blocks = new Block[4];
};

}
