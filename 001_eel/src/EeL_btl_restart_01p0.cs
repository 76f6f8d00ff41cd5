/*
 * Animates a single textured quad particle. Update calls SetPtclData, which counts down an
 * emission timer and, when it expires, claims a free slot in the one 16-slot block. UpdatePtclData
 * then ages every live slot, frees it after 150 frames, and rebuilds its vertices and colors from
 * its normalized age, after which Update hands the vertex array to the mesh. The two methods share
 * slot state through Block and Ptcl, where a frame of float.MaxValue means the slot is free. Init
 * must run first, because it creates the mesh buffers and the block.
 */
using UnityEngine;
using rhyme;

namespace eel
{
internal class EeL_btl_restart_01p0 : rymFXParticle2Base
{
    Block[] m_blocks = new Block[1];


    public EeL_btl_restart_01p0() : base(0)
    {
    }


    public override void Init()
    {
        m_max_ptcl_num = 1;

        // The four UV corners select the 0.25 by 0.25 texture cell spanning u 0 to 0.25 and v 0.25
        // to 0.5.
        Vector2[] uvs = {
            new Vector2(0, 0.25f),
            new Vector2(0.25f, 0.25f),
            new Vector2(0, 0.5f),
            new Vector2(0.25f, 0.5f)
        };

        InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);

        for ( int i=0; i<1; i++ ) {
            // Each block covers 16 quads of 4 vertices, so block i starts at vertex i*64 and the
            // only block starts at 0.
            m_blocks[i] = new Block( i*64 );
        }
    }


    public override void Update( Camera camera, float elapsed_frame )
    {
        // The vertex array is reassigned after the particle pass so the mesh picks up this frame's
        // positions.
        SetPtclData( elapsed_frame, m_fx.GetCurFrame(), true );

        m_mesh.vertices = m_verts;
    }


    void SetPtclData( float elapsed_frame, float cur_frame, bool enable_skip )
    {
        float  frame  = cur_frame - m_plug.start;
        bool   enable = m_plug.IsEnable( cur_frame );

        if ( enable && CanEmit() ) {
            m_emit_frame -= elapsed_frame;

            if ( m_emit_frame <= 0 ) {
                Vector3 emit_pos = m_plug.transform.position;

                // Each pass emits at most one particle and moves the timer 200 frames forward, so
                // a large elapsed value can emit several times in one call. Example: a timer at 0
                // with elapsed 2 becomes -2, one particle is emitted with ptcl_frame 2, the timer
                // becomes 198 and the loop ends.
                for ( ; m_emit_frame <= 0; m_emit_frame += 200 ) {
                    float start_frame   = frame;
                    float f             = start_frame / m_plug.frame_num;
                    // This is how many frames overdue the emission is, and the particle starts
                    // that far into its life.
                    float ptcl_frame    = -m_emit_frame;

                    // A particle more than 150 frames overdue would already be past its lifetime,
                    // so it is never allocated.
                    if ( ptcl_frame > 150 ) continue;


                    Ptcl ptcl = null;
                    int next_x = m_find_x;
                    int start_y = m_find_y;
                    int block_num = 16;

                    while ( block_num > 0 ) {
                        Block block = m_blocks[start_y];

                        for ( ; next_x < 16; next_x++, block_num-- ) {
                            // float.MaxValue marks a free slot. Claiming one raises both the
                            // block's count and the global count, and UpdatePtclData lowers them
                            // again.
                            if ( block.ptcls[next_x].frame == 3.402823E+38F ) {
                                ptcl = block.ptcls[next_x];
                                block.use_count++;
                                m_active_num++;
                                m_find_x = next_x + 1;
                                m_find_y = start_y;
                                block_num = 0;
                                break;
                            }
                        }

                        next_x = 0;

                        if ( ++start_y >= 1 ) {
                            start_y = 0;
                        }
                    }

                    // next_x is reset to 0 after the pass, and start_y wraps back to 0 because
                    // there is only one block, so the stored cursor ends as (0, 0) and the next
                    // search starts at slot 0.
                    m_find_x = next_x;
                    m_find_y = start_y;

                    // When no slot is free, this emission is dropped, but the timer still
                    // advances.
                    if ( ptcl == null ) {
                        continue;
                    }

                    // A newly emitted particle is stored as a negative frame so UpdatePtclData
                    // flips its sign instead of adding elapsed time. Example: ptcl_frame 2 is
                    // stored as -2 and becomes 2 on that update. An on-time emission stores -0,
                    // which passes the >= 0 test and so gets elapsed added.
                    ptcl.frame = -ptcl_frame;
                    ptcl.init_pos = emit_pos;
                    ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
                }
            }
        }


        // Aging runs even while emission is off, so live particles still finish their 150 frames.
        UpdatePtclData( elapsed_frame );
    }


    void UpdatePtclData( float elapsed_frame )
    {
        Vector3 trans_pos, scale, pos, side, up;
        Quaternion init_rot;
        rymMatrix3x3 m;
        bool trs = GetTRS( out trans_pos, out init_rot, out scale, out m, out pos, out side, out up );

        bool  enable    = ( elapsed_frame > 0 );
        Color real_color = m_plug.real_color;
        Color color;

        color = new Color();

        m_update_color = true;

        Vector3 ori_side, ori_up, sca3;
        ori_side = new Vector3( 1, 0, 0 );
        ori_up   = new Vector3( 0, 1, 0 );
        sca3     = new Vector3( 1, 1, 1 );

        Vector2[] uvs    = m_uvs;
        Color[]   colors = m_colors;

        foreach ( var block in m_blocks ) {
            if ( block == null ) break;

            if ( block.use_count > 0 ) {
                int use_count = block.use_count;

                // The walk goes from the last slot to the first, and the local use_count ends it
                // once every live slot in the block has been visited.
                for ( int i=15; i>=0; i-- ) {
                    Ptcl ptcl = block.ptcls[i];

                    if ( ptcl.frame != 3.402823E+38F ) {
                        // Slot i owns vertices idx_top + 4*i through +3, so slot 3 of block 0
                        // starts at vertex 12.
                        int top = block.idx_top + (i<<2);
                        float f, tmp, frame;

                        if ( enable ) {
                            if ( ptcl.frame >= 0.0F ) {
                                tmp = elapsed_frame;
                                ptcl.frame += tmp;
                            }
                            else {
                                tmp = -ptcl.frame;
                                ptcl.frame = tmp;
                            }

                            // Past 150 frames the quad is cleared and the slot is marked free,
                            // which keeps block.use_count and m_active_num matched with the
                            // allocation in SetPtclData.
                            if ( ptcl.frame > 150.0F ) {
                                ClearVtx( top );
                                ptcl.frame = 3.402823E+38F;
                                block.use_count -= 1;
                                m_active_num -= 1;
                                if ( --use_count == 0 ) break;
                                continue;
                            }

                            frame = ptcl.frame;
                            // 0.006667 is about 1/150, which maps the 150-frame life onto 0 to 1.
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
                        // Over the first 10% of life (15 frames) the size factor falls from 20 to
                        // 1, then it holds, so 90*factor shrinks from 1800 to 90. Example: frame
                        // 7.5 gives f 0.05, t 0.5, factor 10.5 and size 945.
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
                        // The color envelope has three stages. From 0 to 10% red and green rise
                        // from 0 while blue stays 0, from 10% to 25% all three move to their final
                        // values, and after that they hold. Example: f 0.175 gives t 0.5 and red
                        // 0.502935 + 0.2485 = 0.7515 times the plug's red.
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
                        // Alpha rises linearly from 0 to the plug's alpha over the first 15
                        // frames.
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

                        m.GetRotate( out pos, ref pos );
                        Rot2Vec( ref side, ref up, ref m );
                        pos.x = (pos.x + trans_pos.x);
                        pos.y = (pos.y + trans_pos.y);
                        pos.z = (pos.z + trans_pos.z);
                        pos.x = (pos.x - trans_pos.x);
                        pos.y = (pos.y - trans_pos.y);
                        pos.z = (pos.z - trans_pos.z);
                        // The size on each axis is the envelope size times the plug's scale on
                        // that axis.
                        float fI = sca3.x * scale.x;
                        float fJ = sca3.y * scale.y;
                        side.x = (side.x * fI);
                        side.y = (side.y * fI);
                        side.z = (side.z * fI);
                        up.x = (up.x * fJ);
                        up.y = (up.y * fJ);
                        up.z = (up.z * fJ);
                        SetVtxPos( top, ref pos, ref side, ref up );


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
        /// float.MaxValue means free, a negative value means just emitted, and any other value is
        /// the number of frames lived.
        /// </summary>
        public float frame = 3.402823E+38F;
    }


    class Block
    {
        /// <summary>
        /// This counts live slots, so the update loop can stop early.
        /// </summary>
        public int use_count;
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
