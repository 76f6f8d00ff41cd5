/*
 * Runs a pooled billboard particle emitter driven by the effect's frame clock. Update first
 * refreshes the child samples. E then spawns batches into free Block slots while the plug is
 * enabled, and P ages and moves every live Ptcl and writes its quad's positions, UVs and colors.
 * Update then hands the vertex and UV arrays to the mesh. A Ptcl slot is free when its frame is
 * float.MaxValue, holds a pending catch-up offset when negative, and holds its age otherwise. P
 * also passes each particle's world position, rotation, scale, color and life to its child
 * objects, and Draw renders the mesh before the samples.
 */
using UnityEngine;
using rhyme;
using rhyme.gfl;

namespace eel
{
    internal class EeL_btl_crumble02_km04_a02p1 : rymFXParticle2Base
    {
        /// <summary>
        /// Pool of particle blocks. Init fills the single entry, and P stops at the first null
        /// entry, so nothing is simulated until Init has run.
        /// </summary>
        Block[] m_blocks = new Block[1];

        public EeL_btl_crumble02_km04_a02p1(object[] child_objects)
            : base(1)
        {
            P2ChildObject_Script_InitChildSamples(child_objects);
            P2ChildObject_Script_InitChildSamples(this);
        }
        public override void Init()
        {
            m_max_ptcl_num = 1;

            Vector2[] uvs = new Vector2[]
            {
                new Vector2(),
                new Vector2(),
                new Vector2(),
                new Vector2(),
            };
            // White tinted by the plug's color is the base vertex color; the four zero UVs are
            // placeholders, since P sets each live quad's UVs through SetVtxUV.
            InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);

            for (int i = 0; i < 1; i++)
            {
                // Each block's first vertex index is its position times 64, which covers 16
                // particles of 4 vertices each; slot 15 starts at vertex 60.
                m_blocks[i] = new Block(i * 64);
            }

            InitSamples();
        }
        public override void Update(Camera camera, float elapsed_frame)
        {
            // Samples are refreshed before emission and simulation, and the arrays are reassigned
            // only after E, so the mesh receives this frame's quad data.
            UpdateSamples();
            E(elapsed_frame, m_fx.GetCurFrame(), true);

            m_mesh.vertices = m_verts;
            m_mesh.uv       = m_uvs;
        }
        void E(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            // The unshifted frame goes to IsEnable, while the emission below works with the frame
            // relative to the plug's start.
            float input_cur_frame = cur_frame;
            cur_frame -= m_plug.start;
            bool enable = m_plug.IsEnable(input_cur_frame);

            if (enable && CanEmit())
            {
                // m_emit_frame is a countdown in frames; if elapsed_frame spans more than one
                // interval, the while loop fires several batches in one update.
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0)
                {
                    Vector3 init_pos = m_plug.transform.position;

                    while (m_emit_frame <= 0)
                    {
                        float src_frame = cur_frame;
                        float alpha     = src_frame / m_plug.frame_num;

                        float e = 2 + m_rand.GetFloatSymmetry(1);
                        // e lies in [1, 3], and adding 0.1 before truncation gives a batch of 1 to
                        // 3 particles; for example, e = 1.95 gives 2.
                        int emit_num = (int)(e + 0.1f);
                        if (emit_num > 0)
                        {
                            // How far past its due time this batch is. A countdown of 1 with
                            // elapsed_frame 3 leaves -2, so the batch starts 2 frames old.
                            float emit_offset = -m_emit_frame;

                            while (emit_num-- > 0)
                            {
                                float life = 30 + m_rand.GetFloatSymmetry(15);
                                // A particle whose life is shorter than its catch-up offset would
                                // already be dead, so it is not spawned.
                                if (emit_offset <= life)
                                {
                                    Ptcl skp = null;

                                    {// skp
                                        // Scans for a slot whose frame is float.MaxValue, starting
                                        // from the stored cursor, and _y caps the scan at 16
                                        // checks. With a single block, y always wraps back to 0. A
                                        // found slot raises both the block's and the emitter's
                                        // live counts; if no slot is free, this particle is
                                        // dropped.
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
                                    // The negated offset marks a fresh spawn. On its first pass, P
                                    // turns it into a positive age and advances the position by
                                    // that same amount.
                                    skp.frame = -emit_offset;
                                    skp.init_pos = init_pos;
                                    // The start offset is random within ±0.8 in x and y around the
                                    // emitter, and init_pos keeps the emitter's world position at
                                    // spawn.
                                    skp.pos.x = m_rand.GetFloatSymmetry(0.8f);
                                    skp.pos.y = m_rand.GetFloatSymmetry(0.8f);
                                    skp.pos.z = 0;

                                    float f = m_rand.GetFloatSymmetry(2 * Mathf.PI);
                                    // Random spin within ±2π about a single axis; P combines it
                                    // with the emitter rotation to orient the quad.
                                    rymUtil.QuaternionZXY(out skp.rot, f,0,0);

                                    skp.speed.x = 0;
                                    skp.speed.y = 1;
                                    skp.speed.z = 0;
                                    // Velocity starts as unit +y and is tilted up to ±π/6 about
                                    // each axis, so particles drift within a cone around +y.
                                    rymUtil.RotateZXY(ref skp.speed, m_rand.GetFloatSymmetry(Mathf.PI / 6), m_rand.GetFloatSymmetry(Mathf.PI / 6), m_rand.GetFloatSymmetry(Mathf.PI / 6));

                                    float scale_x = 0.75f + m_rand.GetFloatSymmetry(0.125f);
                                    float scale_y = 0.75f + m_rand.GetFloatSymmetry(0.125f);
                                    skp.scale_x = scale_x;
                                    skp.scale_y = scale_y;

                                    // Random bits; bits 16 and 17 later choose the horizontal and
                                    // vertical UV flip.
                                    skp.unique = m_rand.GetUIntMax();

                                    // End values of the shape wobble: P eases x and y from 1
                                    // toward 1.2 + wave, and z from 1 toward 1 + wave.
                                    float wave = m_rand.GetFloatSymmetry(0.2f);
                                    skp.w0 = 1;
                                    skp.w1 = (1.2f+wave);
                                    skp.w2 = 1;
                                    skp.w3 = (1.2f + wave);
                                    skp.w4 = 1;
                                    skp.w5 = (1+wave);
                                }
                            }
                        }

                        float sec = 30 + m_rand.GetFloatSymmetry(20);
                        // The next batch comes in 30 ± 20 frames, never fewer than 1, so each loop
                        // pass moves the countdown forward.
                        m_emit_frame += sec >= 1 ? sec : 1;
                    }
                }
            }

            P(elapsed_frame);
        }

        void P(float elapsed_frame)
        {
            Vector3 pos, scale, vtx_pos, vec_right, vec_up;
            Quaternion quaternion;
            rymMatrix3x3 rot_matrix;
            // do_mul tells whether local particle offsets must be multiplied by the emitter scale
            // before rotation.
            bool do_mul = GetTRS(out pos, out quaternion, out scale, out rot_matrix, out vtx_pos, out vec_right, out vec_up);

            // With no elapsed time, particles are redrawn at their current age without moving or
            // expiring.
            bool do_calc_frame = elapsed_frame > 0;

            P2ChildObject_Script_ChildProcInfo info = new P2ChildObject_Script_ChildProcInfo(elapsed_frame, m_child_samples);
            // Emitter-level children are processed once per update; per-particle children are
            // driven further down through info.
            P2ChildObject_Script_Proc(m_child_objs, elapsed_frame);

            Vector2 vc0 = new Vector2(0, 0);
            Vector2 vc1 = new Vector2(1, 1);
            Vector2 vc0_tmp = new Vector2();
            Vector2 vc1_tmp = new Vector2();

            Color color_src = m_plug.real_color;
            Color color = new Color();
            m_update_color = true;

            Quaternion rot;
            Vector3 scl = new Vector3(1, 1, 1);
            Vector2[] uvs = m_uvs;
            Color[] colors = m_colors;
            foreach (Block block in m_blocks)
            {
                if (block == null) break;
                if (block.use_count > 0)
                {
                    int work = block.use_count;
                    // Slots are visited from last to first, and work counts the live particles
                    // still to find, so the scan ends once all use_count of them are handled.
                    for (int i = 15; i >= 0; i--)
                    {
                        Ptcl p = block.ptcls[i];
                        if (p.frame == float.MaxValue)
                        {
                            continue;
                        }
                        int vpi = block.idx_top +(i<<2);

                        bool active;
                        float frame;
                        float seek_frame;
                        float alpha;
                        if (do_calc_frame == true)
                        {
                            // A non-negative age simply advances. A negative one is a fresh spawn,
                            // whose age becomes the catch-up offset and whose movement step equals
                            // that offset.
                            if (p.frame >= 0)
                            {
                                seek_frame  = elapsed_frame;
                                p.frame    += elapsed_frame;
                            }
                            else
                            {
                                seek_frame = -p.frame;
                                p.frame = seek_frame;
                            }

                            // Past its life, the movement step is cut by the overshoot so the
                            // particle stops exactly at its end. For example, life 30 and age 29
                            // plus elapsed 3 gives a step of 3 - 2 = 1. It is then treated as
                            // fully aged and freed below.
                            if (p.frame > p.life)
                            {
                                seek_frame -= p.frame - p.life;

                                p.frame = p.life;
                                active = false;
                                frame = p.life;
                                alpha = 1.0f;
                            }
                            else
                            {
                                active = true;
                                frame = p.frame;
                                alpha = frame / p.life;
                            }
                            // Velocity is in units per 100 frames.
                            seek_frame = 0.01f * seek_frame;
                            p.pos.x = p.pos.x + p.speed.x * seek_frame;
                            p.pos.y = p.pos.y + p.speed.y * seek_frame;
                            p.pos.z = p.pos.z + p.speed.z * seek_frame;
                        }
                        else
                        {
                            active = true;
                            frame = p.frame;
                            alpha = frame / p.life;
                        }

                        rot = p.rot;
                        float wx, wy, wz;
                        float a = alpha;
                        // Squaring alpha makes the wobble slow at first and fast near the end. For
                        // example, wave 0.1 at alpha 0.5 gives wx = 1 + 0.3 × 0.25 = 1.075.
                        a *= a;
                        wx = p.w0 + (p.w1 - p.w0) * a;
                        wy = p.w2 + (p.w3 - p.w2) * a;
                        wz = p.w4 + (p.w5 - p.w4) * a;
                        scl.x = p.scale_x * wx;
                        scl.y = p.scale_y * wy;
                        // Children receive the wobble multiplied by the emitter scale, without the
                        // particle's own scale_x and scale_y.
                        info.scale.x = wx * scale.x;
                        info.scale.y = wy * scale.y;
                        info.scale.z = wz * scale.z;

                        float ff = alpha;
                        float r, g, b;
                        // Three linear color segments over alpha, joined at 0.25 and 0.5 and
                        // ending at black. For example, alpha 0.1 gives ff 0.4, r 1, g ≈ 0.801 and
                        // b 0.6.
                        if(ff<0.25f){
                            ff *= 4;
                            r = 1;
                            g = 1+-0.497065f*ff;
                            b = 1-ff;
                        }else if(ff<0.5f){
                            ff = (ff-0.25f)*4;
                            r = 1+-0.747554f*ff;
                            g = 0.502935f+-0.250489f*ff;
                            b = 0.252446f*ff;
                        }else{
                            ff = (ff-0.5f)*2;
                            r = 0.252446f+-0.252446f*ff;
                            g = 0.252446f+-0.252446f*ff;
                            b = 0.252446f+-0.252446f*ff;
                        }
                        color.r = color_src.r*r;
                        color.g = color_src.g*g;
                        color.b = color_src.b*b;

                        float ax;
                        ff = alpha;
                        // Opacity stays full for the first quarter of life, then falls as 1 minus
                        // the squared progress through the rest. Alpha 0.625 gives ff 0.5 and ax
                        // 0.75, and alpha 1 gives 0.
                        if (ff<0.25f)
                        {
                            ff *= 4;
                            ax = 1;
                        }
                        else
                        {
                            ff = (ff-0.25f)*4/3f;
                            ff*=ff;
                            ax = 1-ff;
                        }
                        color.a = color_src.a * ax;

                        // A clear bit swaps the u ends, which mirrors the texture horizontally;
                        // bit 17 does the same for v.
                        if((p.unique&65536)==0)
                        {
                            vc0_tmp.x = vc1.x;
                            vc1_tmp.x = vc0.x;
                        }else{
                            vc0_tmp.x = vc0.x;
                            vc1_tmp.x = vc1.x;
                        }

                        if ((p.unique & 131072) == 0)
                        {
                            vc0_tmp.y = vc1.y;
                            vc1_tmp.y = vc0.y;
                        }
                        else
                        {
                            vc0_tmp.y = vc0.y;
                            vc1_tmp.y = vc1.y;
                        }

                        // The local offset is scaled, rotated by the emitter basis and placed at
                        // the emitter position to give the world position sent to children. The
                        // emitter position is then subtracted again for the vertex write.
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
                        rymUtil.QuaternionMul(ref rot,ref quaternion);
                        vtx_pos.x = vtx_pos.x + pos.x;
                        vtx_pos.y = vtx_pos.y + pos.y;
                        vtx_pos.z = vtx_pos.z + pos.z;

                        Rot2Vec(out vec_right, out vec_up, ref rot);

                        info.pos = vtx_pos;

                        vtx_pos.x -= pos.x;
                        vtx_pos.y -= pos.y;
                        vtx_pos.z -= pos.z;
                        // Quad half-axes are the particle scale times the wobble times the emitter
                        // scale.
                        float wa = scl.x * scale.x;
                        float wb = scl.y * scale.y;
                        vec_right.x = vec_right.x * wa;
                        vec_right.y = vec_right.y * wa;
                        vec_right.z = vec_right.z * wa;
                        vec_up.x = vec_up.x * wb;
                        vec_up.y = vec_up.y * wb;
                        vec_up.z = vec_up.z * wb;

                        // A dying particle writes no quad on this pass; its vertices are cleared
                        // below.
                        if(active)
                        {
                            SetVtxPos(vpi, ref vtx_pos, ref vec_right, ref vec_up);
                            SetVtxUV(uvs, vpi, ref vc0_tmp, ref vc1_tmp);
                            SetVtxColor(colors, vpi, ref color);
                        }

                        info.life = p.life;
                        info.rot = rot;
                        info.color = color;
                        // Children get this particle's state and life fraction, including on the
                        // dying pass, where alpha is 1.
                        P2ChildObject_Script_Proc(ref info, p.child_objects, alpha);

                        // Resetting frame to float.MaxValue makes the slot free for E, and the two
                        // counters drop to match the increments made when it was taken.
                        if (!active)
                        {
                            ClearVtx(vpi);
                            FreeChild(p.child_objects);
                            p.frame = float.MaxValue;
                            block.use_count--;
                            m_active_num--;
                        }

                        if(--work == 0){break;}
                    }
                }
            }
        }
        public override void Draw(Camera camera)
        {
            // The particle mesh is drawn before the child samples.
            base.Draw(camera);
            DrawSamples();
        }

        /// <summary>
        /// One pooled particle. frame doubles as the free marker, so a newly constructed slot
        /// starts free.
        /// </summary>
        class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            public float frame = float.MaxValue;
            public float life;
            public Vector3 speed;

            public Quaternion rot;

            public float scale_x;
            public float scale_y;

            public uint unique;

            public float w0, w1, w2, w3, w4, w5;

            /// <summary>
            /// One child object slot per particle, released through FreeChild when the particle
            /// expires.
            /// </summary>
            public rymFXObjectBase[] child_objects = new rymFXObjectBase[1];
        }
        /// <summary>
        /// Fixed group of 16 particle slots. use_count is the number live, and idx_top is the first
        /// vertex index of slot 0.
        /// </summary>
        class Block
        {
            public int use_count;
            public int idx_top;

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
