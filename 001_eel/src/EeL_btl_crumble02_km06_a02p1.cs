/*
 * Drives a second particle layer of the same crumble effect, spawning two particles every two
 * frames into two blocks of sixteen slots. It then ages, moves and writes each live particle into
 * the quad mesh. Spawn offsets fill a narrow half-ellipse in x and y with a random depth that
 * thins toward the rim. Each particle drifts outward along its offset direction with an ease-out
 * speed that reaches zero at end of life. Size dips to half in the first tenth of life and
 * recovers; alpha fades in over the first fifth and out afterward. Slot freeing, vertex layout and
 * late-burst catch-up work as in the four-block layer.
 */
using UnityEngine;
using System;
using rhyme;

namespace eel
{
internal class EeL_btl_crumble02_km06_a02p1 : rymFXParticle2Base
{
    public EeL_btl_crumble02_km06_a02p1(): base(1)
    {
    }

    public override void Init()
    {
        // Cap of 30 against a pool of 2 × 16 = 32 slots.
        m_max_ptcl_num = 30;
        Vector2[] uvs = {new Vector2(0.0f,0.0f),new Vector2(0.0f,0.0f),new Vector2(0.0f,0.0f),new Vector2(0.0f,0.0f)};
        // Room for 32 quads; the blue channel uses 0.491194 instead of 0.502935, the same tint
        // UpdatePtcls applies.
        InitMesh(32,new Color(0.502935f,0.502935f,0.491194f,1.0f)*m_plug.real_color,uvs);

        for (int i = 0;i < 2;i++)
        {
            // Block 1 starts at vertex 64, so its last quad ends at 64 + 60 + 3 = 127, the last of
            // the 32 × 4 vertices.
            m_blocks[i] = new Block(i*64);
        }
    }

    public override void Update(Camera camera,float elapsed_frame)
    {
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
            // Same two-frame burst clock as the other layer, but two particles per burst and no
            // rotation or scale taken from the transform.
            m_emit_frame -= elapsed_frame;
            if (m_emit_frame <= 0.0f)
            {
                Vector3 wpos = m_plug.transform.position;
                
                while (m_emit_frame <= 0.0f)
                {
                    float cycle_frame = duration;
                    float cycle = cycle_frame/m_plug.frame_num;

                    int emit_num = 2;
                    float neg_emit_frame = -m_emit_frame;
                    for (;emit_num > 0;emit_num--)
                    {
                        float b_life = 45.0f+m_rand.GetFloatSymmetry(15.0f);
                        
                        // Particles whose life is shorter than the burst's lateness are skipped
                        // rather than spawned already dead.
                        if (neg_emit_frame <= b_life)
                        {
                            Ptcl find_b = null;

                            int f_x = m_find_x;
                            int f_y = m_find_y;
                            // Scans at most 32 slots across both blocks, wrapping f_y back to
                            // block 0 after block 1.
                            int f_count = 32;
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
                                f_x = 0;
                                f_y += 1;
                                if (f_y >= 2)
                                {
                                    f_y = 0;
                                }
                                continue;
                            }
                            // After a hit, the saved cursor lands at slot 0 of the next block, as
                            // in the other layer.
                            m_find_x = f_x;
                            m_find_y = f_y;
                            
                            if (find_b == null)
                            {
                                continue;
                            }

                            find_b.life = b_life;
                            // Negative frame marks a fresh particle whose lateness becomes its
                            // first-update age.
                            find_b.frame = -neg_emit_frame;
                            find_b.init_pos = wpos;
                            float sin,cos;
                            // The random angle feeds sin to x and cos to y, and the radius is the
                            // square root of m_rand.GetFloat(), pushing points away from the
                            // center; x is scaled by 0.1 and y by 0.75, giving a tall, narrow
                            // spread.
                            rymSinCos.Get(m_rand.GetFloat(3.141593f),out sin,out cos); // 射出方向
                            float plot_len = rymUtil.FastSqrt(m_rand.GetFloat());
                            find_b.pos.x = 0.1f*plot_len*sin; // X 
                            find_b.pos.y = 0.75f*plot_len*cos; // Y 
                            // plot_len·π/2 feeds a cosine, so cos_p runs from 1 at the center to 0
                            // at the rim and its square root scales z; with plot_len 0 and a
                            // random 0.5, the bent value is 1 - 0.25 = 0.75 and z = 1.5, while at
                            // plot_len 1 z is 0.
                            float plot_rand_rad = plot_len*1.570796f;
                            float sin_p,cos_p;
                            rymSinCos.Get(plot_rand_rad,out sin_p,out cos_p);
                            plot_rand_rad = m_rand.GetFloatSymmetry();
                            // Maps r to 1 - r² when r >= 0 and -1 + r² otherwise, keeping the sign
                            // and pushing the depth factor toward ±1.
                            if (plot_rand_rad >= 0.0f)
                            {
                                plot_rand_rad = 1.0f - ((plot_rand_rad)*(plot_rand_rad));
                            }
                            else
                            {
                                plot_rand_rad = -1.0f + ((plot_rand_rad)*(plot_rand_rad));
                            }
                            find_b.pos.z = 2.0f*plot_rand_rad*rymUtil.FastSqrt(cos_p); // Z 
                            // Roll is π/2 plus up to 3π/2 either way.
                            float r = 1.570796f+m_rand.GetFloatSymmetry(4.712389f);
                            rymUtil.QuaternionZXY(out find_b.rot,r,0.0f,0.0f);
                            find_b.speed = find_b.pos;
                            find_b.speed.Normalize();
                            rymUtil.RotateZXY(ref find_b.speed,m_rand.GetFloatSymmetry(0.523599f),m_rand.GetFloatSymmetry(0.523599f),m_rand.GetFloatSymmetry(0.523599f));

                            float scale_x;
                            float scale_y;

                            {
                                float sx = 1.0f;
                                float sy = 1.0f;

                                // One shared random offset of up to 0.25 goes to both axes, so
                                // quads stay square, sized from 0.75 to 1.25.
                                float local_scale = m_rand.GetFloatSymmetry(0.25f);
            
                                sx += local_scale;
                                sy += local_scale;
            
                                scale_x = sx;
                                scale_y = sy;
                            }
                            find_b.scale_x = scale_x;
                            find_b.scale_y = scale_y;

                            find_b.unique = m_rand.GetUIntMax();

                            continue;
                        }
                    }
                    m_emit_frame += 2.0f;
                }
            }
        }
        UpdatePtcls(elapsed_frame);
    }
    private void UpdatePtcls(float elapsed_frame)
    {
        Vector3 ppos,pscl,pos,front,rite;
        rymMatrix3x3 pmat;
        Quaternion prot;
        
        bool is_scl_enable = GetTRS(out ppos,out prot,out pscl,out pmat,out pos,out front,out rite);

        bool is_elapsed_enable = elapsed_frame > 0.0f;
        Vector2 uv1 = new Vector2(0.0f,0.0f);
        Vector2 uv2 = new Vector2(1.0f,1.0f);
        Vector2 uvt = new Vector2();
        Vector2 uvb = new Vector2();

        Color c = m_plug.real_color;
        Color c2 = new Color();
        // Setting m_update_color makes is_c_enable true, so SetVtxColor writes c2, including its
        // per-particle alpha, for every drawn particle.
        m_update_color = true;
        c2.r = c.r*0.502935f;
        c2.g = c.g*0.502935f;
        c2.b = c.b*0.491194f;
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
            int count = block.use_count;
            
            for (int loop = (16-1);loop >= 0;loop--)
            {
                Ptcl b = block.ptcls[loop];

                if (b.frame == float.MaxValue)
                {
                    continue;
                }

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
                        b.frame = -b.frame;
                        local_elapsed_frame = b.frame;
                    }
            
                    // Past its life the quad is cleared, the slot freed and both counters
                    // decremented.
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

                    {
                        float speed;

                        {
                            // The factor -(c(c-2)) = 2c - c² rises from 0 to 1 over life, so speed
                            // = 0.04·(1 - factor) falls from 0.04 to 0; at half life it is
                            // 0.04·0.25 = 0.01.
                            float scale = cycle;
                            scale = -(scale*(scale-2.0f));
                            speed = 0.04f+(0.0f-0.04f)*scale;
                        }
                        local_elapsed_frame *= speed; // 移動速度
                    }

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
                        // The size factor falls linearly from 1 to 0.5 over the first tenth of
                        // life, then rises back to 1 by death; 1.111111 rescales the remaining 0.9
                        // to 0..1, so cycle 0.55 gives 0.5 + 0.5·0.5 = 0.75.
                        if (scale < 0.1f)
                        {
                            scale *= 10.0f;
                            scale_xy = 1.0f+(0.5f-1.0f)*scale;
                            scale_zw = 1.0f+(0.5f-1.0f)*scale;
                        }
                        else
                        {
                            scale = (scale-0.1f)*1.111111f;
                            scale_xy = 0.5f+(1.0f-0.5f)*scale;
                            scale_zw = 0.5f+(1.0f-0.5f)*scale;
                        }
                    }

                    local_scl.x = b.scale_x*scale_xy;
                    local_scl.y = b.scale_y*scale_zw;
                }
                {
                    float alpha;
                    
                    {
                        float scale = cycle;
                        // Alpha ramps from 0 to 1 over the first fifth (×5), then back to 0 over
                        // the remaining four fifths (×1.25); cycle 0.6 gives 1 - 0.4·1.25 = 0.5.
                        if (scale < 0.2f)
                        {
                            scale *= 5.0f;
                            alpha = (1.0f-0.0f)*scale;
                            alpha = 0.0f+alpha;
                        }
                        else
                        {
                            scale = (scale-0.2f)*1.25f;
                            alpha = (0.0f-1.0f)*scale;
                            alpha = 1.0f+alpha;
                        }
                    }
                    // c2 is shared by all particles, so its alpha is set again for each one before
                    // its vertices are colored.
                    c2.a = c.a*alpha;
                }

                {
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
                // There is no parabola term here; the offset is just the drifted local position
                // turned by the parent matrix.
                pmat.GetRotate(out pos,ref pos);

                // エフェクトを行列で回して出された座標 + エフェクト発生座標
                pos.x += ppos.x;
                pos.y += ppos.y;
                pos.z += ppos.z;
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
                    SetVtxColor(cols,idx0,ref c2);
                }
                else
                {
                    SetVtxAlpha(cols,idx0,ref c2);
                }

                // Breaking after the last live particle skips the remaining free slots.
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
        public Vector3 speed;

        public Quaternion rot;
        public float frame = float.MaxValue;
        public float scale_x;
        public float scale_y;
        public uint unique; // 反転とか
    };
    /// <summary>
    /// use_count must equal the number of occupied slots, since UpdatePtcls uses it to skip empty
    /// blocks and stop early.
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
    /// Init fills both entries; UpdatePtcls stops at the first null block.
    /// </summary>
    Block[] m_blocks = new Block[2];
};

}
