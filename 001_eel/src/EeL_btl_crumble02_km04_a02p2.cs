/*
 * Runs a child particle emitter that sprays short-lived streaks from a point and draws them into a
 * shared sample mesh. Update only calls E, which spawns batches into free Block slots while the
 * current frame is not past the plug's end and saves the elapsed time in m_elapsed_frame. CA later
 * takes and zeroes that time, ages and moves every live Ptcl, and writes one camera-facing quad
 * per particle at the sample's vertex cursor. CSI sizes that mesh for num particles, and CI
 * creates and initialises a fresh instance for a given particle life. A streak needs two positions
 * before it has a direction, so its first visible pass only records prev_pos.
 */
using UnityEngine;
using rhyme;
using rhyme.gfl;

namespace eel
{
    internal class EeL_btl_crumble02_km04_a02p2 : rymFXParticle2Base
    {
        /// <summary>
        /// frame is float.MaxValue when the slot is free, negative while a catch-up offset is
        /// pending, and the age otherwise. prev_pos and move_dir use float.MaxValue in x to mean
        /// not yet set.
        /// </summary>
        class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            public float frame = float.MaxValue;
            public float life;
            public Vector3 speed;

            public Vector3 prev_pos;

            public Vector3 move_dir;
        }
        /// <summary>
        /// Sixteen pooled particle slots; use_count is how many are live.
        /// </summary>
        class Block
        {
            public int use_count;
            public Ptcl[] ptcls = new Ptcl[16];

            public Block()
            {
                for (int i = 0; i < 16; i++)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }

        Block[] m_blocks;
        float m_elapsed_frame;

	    public EeL_btl_crumble02_km04_a02p2()
            : base(2)
	{
    }

    //处理顶点的生成
	public override void CSI(int num)
    {
        // Four vertices per particle for num particles, tinted by the root object's plug color,
        // with UVs spanning the whole texture.
        m_max_ptcl_num = 4;

        Vector2[] uvs = new Vector2[]
            {
                new Vector2(0, 0)
                ,new Vector2(1, 0)
                ,new Vector2(0, 1)
                ,new Vector2(1, 1)
            };
        InitMesh(num * 4, new Color(1, 1, 1, 1) * ((rymFXObject)m_p2child_work.root).m_plug.real_color, uvs);
    }

    public override void Init()
    {
        // A single block, so at most 16 particles live at once; E and CA both index m_blocks
        // without a null check on the array.
        m_blocks = new Block[1];
        for (int i = 0; i < 1; i++)
        {
            m_blocks[i] = new Block();
        }
    }

    public override void Update(Camera camera, float elapsed_frame)
    {
        E(elapsed_frame, m_fx_cur_frame, true);
    }
    void E(float elapsed_frame, float cur_frame, bool enable_skip)
    {
        // Emission continues up to and including the plug's end frame.
        bool enable = cur_frame <= m_p2child_plug.end;

        if (enable && CanEmit())
        {
            m_emit_frame -= elapsed_frame;
            if (m_emit_frame <= 0)
            {
                // Captured once per update and stored as each spawned particle's init_pos.
                Vector3 init_pos = m_p2child_plug.pos;

                while (m_emit_frame <= 0)
                {
                    float src_frame = cur_frame;
                    float alpha = src_frame / m_p2child_plug.end;

                    // e lies in [4, 12], so after the +0.1 truncation a batch holds 4 to 12
                    // particles.
                    float e = 8 + m_rand.GetFloatSymmetry(4);
                    int emit_num = (int)(e + 0.1f);
                    if (emit_num > 0)
                    {
                        float emit_offset = -m_emit_frame;

                        while (emit_num-- > 0)
                        {
                            // Life is 10 to 20 frames; a particle whose life is shorter than the
                            // catch-up offset would be dead already and is skipped.
                            float life = 15 + m_rand.GetFloatSymmetry(5);
                            if (emit_offset <= life)
                            {
                                Ptcl skp = null;

                                {// skp
                                    // Bounded scan for a slot whose frame is float.MaxValue, at
                                    // most 16 checks. Taking a slot raises the block and emitter
                                    // counts, and the particle is dropped if none is free.
                                    int x = m_find_x;
                                    int y = m_find_y;
                                    {
                                        int _y = 16;
                                        while(_y>0){
                                            Block block = m_blocks[y];
                                            while(x<16)
                                            {
                                                if (block.ptcls[x].frame == float.MaxValue)
                                                {
                                                    skp = block.ptcls[x];
                                                    block.use_count++;
                                                    m_active_num++;
                                                    m_find_x = x + 1;
                                                    m_find_y = y;
                                                    _y=0;
                                                    break;
                                                }
                                                x++;
                                                _y--;
                                            }
                                            x=0;
                                            if (++y >= 1)
                                            {
                                                y = 0;
                                            }
                                        }
                                    }
                                    m_find_x = x;
                                    m_find_y = y;
                                    if(skp==null){continue;}
                                }

                                skp.life = life;
                                // The negated offset marks a fresh spawn; CA turns it into the
                                // first age and movement step.
                                skp.frame = -emit_offset;
                                skp.init_pos = init_pos;

                                float axz, ayz;

                                // A random angle supplies the weights of the x and y components,
                                // while theta below sets the z component and the share left for x
                                // and y.
                                rymSinCos.Get(m_rand.GetFloat(Mathf.PI), out axz, out ayz);

                                // Taking the square root pushes theta toward π/2. For example,
                                // powed 0.25 gives theta π/4, and -0.25 gives 3π/4.
                                float powed = m_rand.GetFloatSymmetry();
                                float theta;
                                if (powed >= 0)
                                {
                                    theta = rymUtil.FastSqrt(powed) * (Mathf.PI * 0.5f);
                                }
                                else
                                {
                                    theta = Mathf.PI - rymUtil.FastSqrt(-powed) * (Mathf.PI * 0.5f);
                                }
                                float ys, yc;
                                rymSinCos.Get(theta, out ys, out yc);

                                // The start point lies 0.05 along these direction components.
                                skp.pos.x = 0.05f*axz * ys;
                                skp.pos.y = 0.05f*ayz * ys;
                                skp.pos.z = 0.05f*yc;

                                // Velocity points outward along the start offset, with a random
                                // magnitude of 1 ± 0.8.
                                skp.speed = skp.pos;
                                skp.speed.Normalize();

                                float e1 = 1f + m_rand.GetFloatSymmetry(0.8f);

                                skp.speed.x = skp.speed.x * e1;
                                skp.speed.y = skp.speed.y * e1;
                                skp.speed.z = skp.speed.z * e1;

                                // Marks both as unset, so CA waits for a second position before
                                // orienting the quad.
                                skp.prev_pos.x = float.MaxValue;
                                skp.move_dir.x = float.MaxValue;
                            }
                        }
                    }

                    // Fixed 30-frame interval between batches.
                    float sec = 30;
                    m_emit_frame += sec;
                }
            }
        }

        // Saved for CA, which does the simulation. CA zeroes it after use, so a second CA without
        // a new Update moves nothing.
        m_elapsed_frame = elapsed_frame;
    }

    //顶点计算
    public override void CA()
    {
        // Takes and clears the time saved by E, so each elapsed interval is simulated at most
        // once.
        float elapsed_frame = m_elapsed_frame;
        m_elapsed_frame = 0;

        Vector3 pos, ofs, scale, vtx_pos, vec_right, vec_dir;
        Quaternion quaternion;
        rymMatrix3x3 rot_matrix;
        bool do_mul = GetTRS_C(out pos, out ofs, out quaternion, out scale, out rot_matrix, out vtx_pos, out vec_right, out vec_dir);
        bool do_calc_frame = elapsed_frame > 0;

        // Red and alpha come straight from the plug color; green and blue are faded per particle
        // below.
        Color color_alpha = m_p2child_plug.color;
        Color color_src = new Color();
        m_update_color = true;
        color_src.r = color_alpha.r;
        color_src.a = color_alpha.a;

        Vector3 scale_work = new Vector3(1, 1, 1);

        // Quads go into the sample's shared arrays starting at its cursor m_child_pi. The cursor
        // is written back at the end so later writers append after these quads.
        rymFXObject sample = m_p2child_work.sample;
        int pi = sample.m_child_pi;
        Vector2[] uvs = sample.m_uvs;
        Color[] colors = sample.m_colors;
        foreach (Block block in m_blocks)
        {
            if (block == null) break;
            if (block.use_count > 0)
            {
                int work = block.use_count;
                for (int i = 15; i >= 0; i--)
                {
                    Ptcl p = block.ptcls[i];

                    if (p.frame == float.MaxValue)
                    {
                        continue;
                    }

                    float seek_frame;
                    float frame;
                    float alpha;
                    if (do_calc_frame == true)
                    {
                        if (p.frame >= 0)
                        {
                            seek_frame = elapsed_frame;
                            p.frame += seek_frame;
                        }
                        else
                        {
                            seek_frame = -p.frame;
                            p.frame = seek_frame;
                        }

                        // Expired particles are freed at once, with no final draw.
                        if (p.frame > p.life)
                        {
                            p.frame = float.MaxValue;
                            block.use_count--;
                            m_active_num--;
                            if(--work == 0){break;}
                            continue;
                        }

                        frame = p.frame;
                        alpha = frame / p.life;

                        float speed;
                        // The velocity factor falls from 0.1 to 0 as alpha goes from 0 to 1; alpha
                        // 0.5 gives 0.075.
                        speed = 0.1f + -0.1f*(alpha*alpha);
                        seek_frame = speed*seek_frame;
                        p.pos.x = p.pos.x + p.speed.x * seek_frame;
                        p.pos.y = p.pos.y + p.speed.y * seek_frame;
                        p.pos.z = p.pos.z + p.speed.z * seek_frame;
                    }
                    else
                    {
                        frame = p.frame;
                        alpha = frame / p.life;
                    }

                    float new_scale_x;
                    float new_scale_y;
                    float t = alpha;
                    // In the first quarter of life, width shrinks from 0.5 to 0.08 while length
                    // grows from 0.5 to 0.8. After that, the ease-out -t(t-2) takes width to 0.02
                    // and length to 0.1. Both values are halved below.
                    if (t < 0.25f)
                    {
                        t *= 4.0f;
                        new_scale_x = 0.5f + -0.42f*t;
                        new_scale_y = 0.5f + 0.3f*t;
                    }
                    else
                    {
                        t = (t-0.25f)*4/3f;
                        t = -t*(t-2);
                        new_scale_x = 0.08f+-0.06f*t;
                        new_scale_y = 0.8f+-0.7f*t;
                    }
                    scale_work.x = 0.5f*new_scale_x;
                    scale_work.y = 0.5f*new_scale_y;

                    // Green falls linearly from 0.502935 and blue from 0.753425 of the plug color,
                    // reaching zero at the end of life.
                    color_src.g = color_alpha.g * (0.502935f+-0.502935f*alpha);
                    color_src.b = color_alpha.b * (0.753425f+-0.753425f*alpha);

                    if (do_mul)
                    {
                        vtx_pos.x = p.pos.x * scale.x;
                        vtx_pos.y = p.pos.y * scale.y;
                        vtx_pos.z = p.pos.z * scale.z;
                    }
                    else
                    {
                        vtx_pos = p.pos;
                    }

                    rot_matrix.GetRotate(out vtx_pos, ref vtx_pos);
                    vtx_pos.x = vtx_pos.x + pos.x;
                    vtx_pos.y = vtx_pos.y + pos.y;
                    vtx_pos.z = vtx_pos.z + pos.z;

                    // The drop grows with the triangular number of the age; age 10 gives 55 ×
                    // 0.0015 = 0.0825 downward.
                    float fall = p.frame * 0.5f * (p.frame + 1);
                    vtx_pos.y = vtx_pos.y + fall * -0.0015f;

                // The first visible pass only records the position relative to the emitter; no
                // quad is written and pi does not advance.
                if (p.prev_pos.x == float.MaxValue)
                {
                    p.prev_pos = vtx_pos - pos;
                    if(--work == 0){break;}
                    continue;
                }

                // The direction is the movement since prev_pos, and prev_pos updates only when the
                // move exceeds 0.01 (1e-4 squared), so slow drift accumulates until it does. Below
                // that threshold the last direction is reused, and if there is none yet the
                // particle is skipped for this pass.
                vec_dir.x = vtx_pos.x - pos.x - p.prev_pos.x;
                vec_dir.y = vtx_pos.y - pos.y - p.prev_pos.y;
                vec_dir.z = vtx_pos.z - pos.z - p.prev_pos.z;
                float d;
                d = vec_dir.x * vec_dir.x + vec_dir.y * vec_dir.y + vec_dir.z * vec_dir.z;
                if (d > 1.0E-4f)
                {
                    d = 1 / Mathf.Sqrt(d);
                    vec_dir.x = vec_dir.x * d;
                    vec_dir.y = vec_dir.y * d;
                    vec_dir.z = vec_dir.z * d;
                    p.move_dir = vec_dir;
                    p.prev_pos = vtx_pos - pos;
                }
                else if(p.move_dir.x != float.MaxValue)
                {
                    vec_dir = p.move_dir;
                }else{
                    if(--work == 0){break;}
                    continue;
                }

                if (vec_dir.x==0 && vec_dir.y==0 && vec_dir.z==0)
                {
                    vec_right = rymFXObject._cam_right;
                }
                else
                {
                    // The width axis is the cross product of the motion direction and the vector
                    // to the camera, so the quad stretches along the motion while its face turns
                    // toward the camera.
                    float vx = rymFXObject._cam_pos.x - vtx_pos.x;
                    float vy = rymFXObject._cam_pos.y - vtx_pos.y;
                    float vz = rymFXObject._cam_pos.z - vtx_pos.z;

                    vec_right.x = vec_dir.y * vz - vy * vec_dir.z;
                    vec_right.y = vec_dir.z * vx - vz * vec_dir.x;
                    vec_right.z = vec_dir.x * vy - vx * vec_dir.y;
                    vec_right.Normalize();
                }

                // ofs is removed for the vertex write. The centre then moves back along the motion
                // by 0.6 of the length, so the streak trails behind the particle.
                vtx_pos.x = vtx_pos.x - ofs.x;
                vtx_pos.y = vtx_pos.y - ofs.y;
                vtx_pos.z = vtx_pos.z - ofs.z;

                float wa = scale_work.x * scale.x;
                float wb = scale_work.y * scale.y;
                float mul;
                mul = -0.6f*wb;
                vtx_pos.x = vtx_pos.x + vec_dir.x * mul;
                vtx_pos.y = vtx_pos.y + vec_dir.y * mul;
                vtx_pos.z = vtx_pos.z + vec_dir.z * mul;

                vec_right.x = vec_right.x * wa;
                vec_right.y = vec_right.y * wa;
                vec_right.z = vec_right.z * wa;
                vec_dir.x = vec_dir.x * wb;
                vec_dir.y = vec_dir.y * wb;
                vec_dir.z = vec_dir.z * wb;

                // Each drawn particle takes 4 vertices, and its color is set at the same index
                // before the cursor moves on.
                SetVtxPos_C(pi, ref vtx_pos, ref vec_right, ref vec_dir, ref uvs, ref colors);
                rymFXParticle2Base.SetVtxColor(colors, pi, ref color_src);
                pi+=4;
                if(--work == 0){break;}
            }
        }
        }
        sample.m_child_pi = pi;
    }
    public override rymFXObject CI(float ptcl_life)
    {
        // The new instance goes through child initialisation with the given particle life before
        // it is returned.
        return P2ChildObject_Script_Instantiate_Init(new EeL_btl_crumble02_km04_a02p2(), ptcl_life);
    }
    }
}
