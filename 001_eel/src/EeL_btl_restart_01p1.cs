/*
 * Renders one textured quad particle on a timer. Update runs SetPtclData, which decrements an
 * emission countdown and, once it reaches zero, places a particle in a free slot of the single
 * 16-slot block. UpdatePtclData then advances each live particle, frees it after 150 frames, and
 * writes its quad's vertices and colors from its age; Update pushes the vertices to the mesh
 * afterwards. Slots are shared through Block and Ptcl, where a frame of float.MaxValue marks a
 * free slot. Init has to run before Update, because it allocates the mesh buffers and the block.
 */
using UnityEngine;
using rhyme;

namespace eel
{
internal class EeL_btl_restart_01p1 : rymFXParticle2Base
{
    Block[] m_blocks = new Block[1];


    public EeL_btl_restart_01p1() : base(1)
    {
    }


    public override void Init()
    {
        m_max_ptcl_num = 1;

        // These UVs pick the texture cell from u 0.25 to 0.5 and v 0.25 to 0.5.
        Vector2[] uvs = {
            new Vector2(0.25f, 0.25f),
            new Vector2(0.5f, 0.25f),
            new Vector2(0.25f, 0.5f),
            new Vector2(0.5f, 0.5f)
        };

        // The mesh is built for 16 quads, matching the 16 slots of the block, and is tinted by the
        // plug's color.
        InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);

        for ( int i=0; i<1; i++ ) {
            // Block i's vertices begin at i*64 (16 quads times 4 vertices).
            m_blocks[i] = new Block( i*64 );
        }
    }


    public override void Update( Camera camera, float elapsed_frame )
    {
        SetPtclData( elapsed_frame, m_fx.GetCurFrame(), true );

        m_mesh.vertices = m_verts;
    }


    void SetPtclData( float elapsed_frame, float cur_frame, bool enable_skip )
    {
        // This is the current frame measured from the plug's start.
        float  frame  = cur_frame - m_plug.start;
        bool   enable = m_plug.IsEnable( cur_frame );

        if ( enable && CanEmit() ) {
            m_emit_frame -= elapsed_frame;

            if ( m_emit_frame <= 0 ) {
                Vector3 emit_pos = m_plug.transform.position;

                // Every iteration advances the timer by 200 frames, so one call can emit several
                // times if elapsed is large. Example: a timer of -3 emits one particle that is 3
                // frames old, then becomes 197 and stops.
                for ( ; m_emit_frame <= 0; m_emit_frame += 200 ) {
                    float start_frame   = frame;
                    float f             = start_frame / m_plug.frame_num;
                    float ptcl_frame    = -m_emit_frame;

                    // An emission overdue by more than the 150-frame life would be dead on
                    // arrival, so it is skipped.
                    if ( ptcl_frame > 150 ) continue;


                    Ptcl ptcl = null;
                    int next_x = m_find_x;
                    int start_y = m_find_y;
                    // This caps the search at 16 checks, which is one full pass over the single
                    // block.
                    int block_num = 16;

                    while ( block_num > 0 ) {
                        Block block = m_blocks[start_y];

                        for ( ; next_x < 16; next_x++, block_num-- ) {
                            // A slot holding float.MaxValue is free. Taking it increments both use
                            // counts, and UpdatePtclData decrements them when the slot is
                            // released.
                            if ( block.ptcls[next_x].frame == 3.402823E+38F ) {
                                ptcl = block.ptcls[next_x];
                                block.use_count++;
                                m_active_num++;
                                m_find_x = next_x + 1;
                                m_find_y = start_y;
                                // Setting block_num to 0 ends the outer while loop once this break
                                // leaves the for loop.
                                block_num = 0;
                                break;
                            }
                        }

                        next_x = 0;

                        if ( ++start_y >= 1 ) {
                            start_y = 0;
                        }
                    }

                    // After the while loop next_x is 0, and start_y has wrapped to 0 because there
                    // is one block, so searches always resume at slot 0.
                    m_find_x = next_x;
                    m_find_y = start_y;

                    if ( ptcl == null ) {
                        continue;
                    }

                    // The negative frame flags a just-emitted particle, and the next update turns
                    // it positive instead of adding elapsed time. Example: 3 frames overdue is
                    // stored as -3 and becomes 3.
                    ptcl.frame = -ptcl_frame;
                    ptcl.init_pos = emit_pos;
                    // The local offset is zeroed here and not changed afterwards, so the quad is
                    // centered on the transformed origin.
                    ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
                }
            }
        }


        UpdatePtclData( elapsed_frame );
    }


    void UpdatePtclData( float elapsed_frame )
    {
        Vector3 trans_pos, scale, pos, side, up;
        Quaternion init_rot;
        rymMatrix3x3 m;
        bool trs = GetTRS( out trans_pos, out init_rot, out scale, out m, out pos, out side, out up );

        // With no elapsed time, particles are redrawn but neither aged nor retired.
        bool  enable    = ( elapsed_frame > 0 );
        Color real_color = m_plug.real_color;
        Color color;

        color = new Color();

        m_update_color = true;

        Vector3 ori_side, ori_up, sca3;
        // These are the untransformed side and up axes, copied into side and up for every particle
        // before Rot2Vec rotates them.
        ori_side = new Vector3( 1, 0, 0 );
        ori_up   = new Vector3( 0, 1, 0 );
        sca3     = new Vector3( 1, 1, 1 );

        Vector2[] uvs    = m_uvs;
        Color[]   colors = m_colors;

        foreach ( var block in m_blocks ) {
            if ( block == null ) break;

            if ( block.use_count > 0 ) {
                int use_count = block.use_count;

                // The loop scans slots from the last to the first and exits early once the local
                // count of live slots reaches zero.
                for ( int i=15; i>=0; i-- ) {
                    Ptcl ptcl = block.ptcls[i];

                    if ( ptcl.frame != 3.402823E+38F ) {
                        // Four vertices per slot: slot i starts at idx_top + 4*i, so slot 15
                        // starts at vertex 60.
                        int top = block.idx_top + (i<<2);
                        float f, tmp, frame;

                        if ( enable ) {
                            // A particle already aging adds elapsed time, while a fresh one only
                            // flips its sign because its overdue time stands in for this frame's
                            // aging.
                            if ( ptcl.frame >= 0.0F ) {
                                tmp = elapsed_frame;
                                ptcl.frame += tmp;
                            }
                            else {
                                tmp = -ptcl.frame;
                                ptcl.frame = tmp;
                            }

                            // After 150 frames the quad is cleared and the slot returned to the
                            // free state, with both counters decremented to match allocation.
                            if ( ptcl.frame > 150.0F ) {
                                ClearVtx( top );
                                ptcl.frame = 3.402823E+38F;
                                block.use_count -= 1;
                                m_active_num -= 1;
                                if ( --use_count == 0 ) break;
                                continue;
                            }

                            frame = ptcl.frame;
                            // Multiplying by about 1/150 normalizes age to 0 to 1 across the
                            // lifetime.
                            f = frame * 0.006667F;
                        }
                        else {
                            frame = ptcl.frame;
                            f = frame * 0.006667F;
                        }

                        side   = ori_side;
                        up     = ori_up;

                        float fA, fB, fC, fD;
                        fA = f;
                        // The size factor falls from 20 to 1 over the first 15 frames, then stays
                        // at 1, so the quad shrinks from 1800 to 90 units before scale. Example:
                        // frame 3 gives f 0.02, t 0.2, factor 16.2 and size 1458.
                        if ( fA < 0.1F ) {
                            fA = (fA * 10.0F);
                            fB = (20.0F + (-19.0F * fA));
                            fC = (20.0F + (-19.0F * fA));
                            fD = (1.0F - fA);
                        }
                        else {
                            fA = ((fA - 0.1F) * 1.111111F);
                            fB = 1.0F;
                            fC = 1.0F;
                            fD = 0.0F;
                        }
                        sca3.x = (90.0F * fB);
                        sca3.y = (90.0F * fC);

                        float fE, fF, fG;
                        fA = f;
                        // Color runs in three stages: up to 10% red and green ramp from 0 with
                        // blue at 0, from 10% to 25% each channel ramps to its final value, and
                        // beyond 25% they are constant. Example: f 0.05 gives red 0.2515 times the
                        // plug's red.
                        if ( fA < 0.1F ) {
                            fA = (fA * 10.0F);
                            fE = (0.502935F * fA);
                            fF = (0.127202F * fA);
                            fG = 0.0F;
                        }
                        else if ( fA < 0.25F ) {
                            fA = ((fA - 0.1F) * 6.666667F);
                            fE = (0.502935F + (0.497065F * fA));
                            fF = (0.127202F + (0.375733F * fA));
                            fG = (0.127202F * fA);
                        }
                        else {
                            fA = ((fA - 0.25F) * 1.333333F);
                            fE = 1.0F;
                            fF = 0.502935F;
                            fG = 0.127202F;
                        }
                        color.r = (real_color.r * fE);
                        color.g = (real_color.g * fF);
                        color.b = (real_color.b * fG);

                        float fH;
                        fA = f;
                        // Alpha fades in linearly over the first 10% of life, then stays at the
                        // plug's alpha.
                        if ( fA < 0.1F ) {
                            fA = (fA * 10.0F);
                            fH = fA;
                        }
                        else {
                            fA = ((fA - 0.1F) * 1.111111F);
                            fH = 1.0F;
                        }
                        color.a = (real_color.a * fH);

                        if ( trs ) {
                            pos.x = (ptcl.pos.x * scale.x);
                            pos.y = (ptcl.pos.y * scale.y);
                            pos.z = (ptcl.pos.z * scale.z);
                        }
                        else {
                            pos = ptcl.pos;
                        }

                        // The plug's matrix rotates both the offset and the side and up axes.
                        m.GetRotate( out pos, ref pos );
                        Rot2Vec( ref side, ref up, ref m );
                        pos.x = (pos.x + trans_pos.x);
                        pos.y = (pos.y + trans_pos.y);
                        pos.z = (pos.z + trans_pos.z);
                        pos.x = (pos.x - trans_pos.x);
                        pos.y = (pos.y - trans_pos.y);
                        pos.z = (pos.z - trans_pos.z);
                        float fI = sca3.x * scale.x;
                        float fJ = sca3.y * scale.y;
                        side.x = (side.x * fI);
                        side.y = (side.y * fI);
                        side.z = (side.z * fI);
                        up.x = (up.x * fJ);
                        up.y = (up.y * fJ);
                        up.z = (up.z * fJ);
                        SetVtxPos( top, ref pos, ref side, ref up );


                        // The full color is written every frame, because RGB and alpha both change
                        // with age.
                        rymFXParticle2Base.SetVtxColor( colors, top, ref color );


                        if ( --use_count == 0 ) break;
                    }
                }
            }
        }
    }


    class Ptcl
    {
        public Vector3 pos;
        public Vector3 init_pos;
        /// <summary>
        /// float.MaxValue means the slot is free, a negative value means the particle was just
        /// emitted, and any other value is the frames lived.
        /// </summary>
        public float frame = 3.402823E+38F;
    }


    class Block
    {
        public int use_count;
        /// <summary>
        /// This is the first vertex index of the block's 16 quads.
        /// </summary>
        public int idx_top;
        public Ptcl[] ptcls = new Ptcl[16];


        public Block( int idx )
        {
            idx_top = idx;

            for ( int i=0; i<16; i++ ) {
                ptcls[i] = new Ptcl();
            }
        }
    }
}
}
