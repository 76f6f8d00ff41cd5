/*
 * Displays one spinning textured quad particle. Update runs SetPtclData, which counts down an
 * emission timer and fills a free slot in the single 16-slot block when the timer expires.
 * UpdatePtclData then ages the live slot, frees it after 150 frames, and spins, sizes and fades
 * its quad from its normalized age. The RGB is fixed from the plug's color, so only alpha varies
 * per particle. Both methods share slot state through Block and Ptcl, where float.MaxValue marks a
 * free slot, and Init must run first to build the mesh buffers and the block.
 */
using UnityEngine;
using rhyme;

namespace eel
{
internal class EeL_btl_restart_01p2 : rymFXParticle2Base
{
    Block[] m_blocks = new Block[1];


    public EeL_btl_restart_01p2() : base(2)
    {
    }


    public override void Init()
    {
        m_max_ptcl_num = 1;

        // These UVs select the cell from u 0.25 to 0.5 and v 0.5 to 0.75.
        Vector2[] uvs = {
            new Vector2(0.25f, 0.5f),
            new Vector2(0.5f, 0.5f),
            new Vector2(0.25f, 0.75f),
            new Vector2(0.5f, 0.75f)
        };

        // The starting vertex tint uses the same channel factors that UpdatePtclData applies to
        // the plug's color.
        InitMesh(16, new Color(1, 0.127202f, 0.064579f, 1) * m_plug.real_color, uvs);

        for ( int i=0; i<1; i++ ) {
            // There is one block, so its vertex range starts at 0 and spans 64 vertices.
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
        float  frame  = cur_frame - m_plug.start;
        bool   enable = m_plug.IsEnable( cur_frame );

        if ( enable && CanEmit() ) {
            m_emit_frame -= elapsed_frame;

            if ( m_emit_frame <= 0 ) {
                Vector3 emit_pos = m_plug.transform.position;

                // Each iteration emits at most once and adds 200 to the timer. Example: a timer of
                // -5 produces one particle 5 frames into its life, then reads 195 and the loop
                // stops.
                for ( ; m_emit_frame <= 0; m_emit_frame += 200 ) {
                    float start_frame   = frame;
                    float f             = start_frame / m_plug.frame_num;
                    float ptcl_frame    = -m_emit_frame;

                    // Emissions overdue by more than the 150-frame lifetime are skipped, because
                    // they would expire immediately.
                    if ( ptcl_frame > 150 ) continue;


                    Ptcl ptcl = null;
                    int next_x = m_find_x;
                    int start_y = m_find_y;
                    int block_num = 16;

                    while ( block_num > 0 ) {
                        Block block = m_blocks[start_y];

                        for ( ; next_x < 16; next_x++, block_num-- ) {
                            // float.MaxValue marks a free slot, and claiming it increments the
                            // block's count and the global active count.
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

                    // The cursor saved here is (0, 0): next_x resets after the pass and start_y
                    // wraps with a single block, so the next search starts at slot 0.
                    m_find_x = next_x;
                    m_find_y = start_y;

                    // If every slot is busy, the emission is lost and the timer still moves on.
                    if ( ptcl == null ) {
                        continue;
                    }

                    // A new particle is stored as a negative frame, and the next update flips it
                    // to positive age rather than adding elapsed time.
                    ptcl.frame = -ptcl_frame;
                    ptcl.init_pos = emit_pos;
                    ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
                }
            }
        }


        // Aging and redraw happen on every call, whether or not emission ran.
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


        // Red, green and blue are set once before the loop because they do not depend on particle
        // age; the loop only sets alpha.
        color.r = real_color.r;
        color.g = real_color.g * 0.127202f;
        color.b = real_color.b * 0.064579f;

        bool   update_color = ( m_plug.update_color || m_update_color );
        Quaternion rot;

        rot = new Quaternion();

        Vector3    sca3;
        sca3 = new Vector3( 1, 1, 1 );

        Vector2[] uvs    = m_uvs;
        Color[]   colors = m_colors;

        foreach ( var block in m_blocks ) {
            if ( block == null ) break;

            if ( block.use_count > 0 ) {
                int use_count = block.use_count;

                // Slots are scanned from the last to the first, and the scan ends once the local
                // count of live slots reaches zero.
                for ( int i=15; i>=0; i-- ) {
                    Ptcl ptcl = block.ptcls[i];

                    if ( ptcl.frame != 3.402823E+38F ) {
                        // Slot i's quad occupies vertices idx_top + 4*i through +3.
                        int top = block.idx_top + (i<<2);
                        float f, tmp, frame;

                        // With elapsed time above 0, particles age and can expire; otherwise they
                        // are only redrawn at their current age.
                        if ( enable ) {
                            if ( ptcl.frame >= 0.0F ) {
                                tmp = elapsed_frame;
                                ptcl.frame += tmp;
                            }
                            else {
                                tmp = -ptcl.frame;
                                ptcl.frame = tmp;
                            }

                            // Past 150 frames the quad is cleared, the slot is marked free, and
                            // both counters are decremented.
                            if ( ptcl.frame > 150.0F ) {
                                ClearVtx( top );
                                ptcl.frame = 3.402823E+38F;
                                block.use_count -= 1;
                                m_active_num -= 1;
                                if ( --use_count == 0 ) break;
                                continue;
                            }

                            frame = ptcl.frame;
                            f = frame * 0.006667F;
                        }
                        else {
                            frame = ptcl.frame;
                            f = frame * 0.006667F;
                        }

                        float fA;
                        fA = f;
                        // The spin angle goes from 0 to 6.283185 radians (one full turn) over the
                        // first 15 frames, then holds at a full turn. Example: frame 7.5 gives t
                        // 0.5 and an angle of 3.14159.
                        if ( fA < 0.1F ) {
                            fA = (fA * 10.0F);
                            fA = (6.283185F * fA);
                        }
                        else {
                            fA = ((fA - 0.1F) * 1.111111F);
                            fA = 6.283185F;
                        }
                        rymUtil.QuaternionZXY( out rot, fA, 0.0F, 0.0F );

                        float fB, fC, fD;
                        fA = f;
                        // The size factor falls from 20 to 1 over the first 10% of life, so the
                        // quad shrinks from 1800 to 90 before the plug's scale is applied.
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

                        float fE;
                        fA = f;
                        // Alpha fades in linearly over the first 15 frames, then stays at the
                        // plug's alpha.
                        if ( fA < 0.1F ) {
                            fA = (fA * 10.0F);
                            fE = fA;
                        }
                        else {
                            fA = ((fA - 0.1F) * 1.111111F);
                            fE = 1.0F;
                        }
                        color.a = (real_color.a * fE);

                        if ( trs ) {
                            pos.x = (ptcl.pos.x * scale.x);
                            pos.y = (ptcl.pos.y * scale.y);
                            pos.z = (ptcl.pos.z * scale.z);
                        }
                        else {
                            pos = ptcl.pos;
                        }

                        m.GetRotate( out pos, ref pos );
                        // The per-particle spin is combined with the plug's rotation from GetTRS,
                        // and Rot2Vec then derives the side and up axes from that combined
                        // rotation.
                        rymUtil.QuaternionMul( ref rot, ref init_rot );
                        pos.x = (pos.x + trans_pos.x);
                        pos.y = (pos.y + trans_pos.y);
                        pos.z = (pos.z + trans_pos.z);
                        Rot2Vec( out side, out up, ref rot );
                        pos.x = (pos.x - trans_pos.x);
                        pos.y = (pos.y - trans_pos.y);
                        pos.z = (pos.z - trans_pos.z);
                        // Each axis of the quad is the envelope size times the plug's scale on
                        // that axis.
                        float fF = sca3.x * scale.x;
                        float fG = sca3.y * scale.y;
                        side.x = (side.x * fF);
                        side.y = (side.y * fF);
                        side.z = (side.z * fF);
                        up.x = (up.x * fG);
                        up.y = (up.y * fG);
                        up.z = (up.z * fG);
                        SetVtxPos( top, ref pos, ref side, ref up );

                        // When update_color is set the whole color is written; otherwise only the
                        // alpha is written.
                        if ( update_color ) {
                            rymFXParticle2Base.SetVtxColor( colors, top, ref color );
                        }
                        else {
                            rymFXParticle2Base.SetVtxAlpha( colors, top, ref color );
                        }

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
        /// the frames lived.
        /// </summary>
        public float frame = 3.402823E+38F;
    }


    class Block
    {
        /// <summary>
        /// This counts live slots in the block, so scans can stop early.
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
