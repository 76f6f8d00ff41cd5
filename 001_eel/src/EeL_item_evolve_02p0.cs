/*
 * Scatters a soft cloud of fading quads over a disk of radius 100 around the emitter. Every 2
 * frames while the plug is enabled, Emit claims a free slot in one 16-slot block and gives the
 * particle a random spot, rotation, square size around 250 and random bits. Proc, called at the
 * end of each Emit, ages particles over 20 frames, swells then shrinks them, darkens red and
 * green, and fades alpha as 1 − age². It then mirrors textures by two bits and writes vertices,
 * UVs and colors. Particles stay where they were placed, and EeL_item_evolve_02 creates this class
 * for index 0.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    class EeL_item_evolve_02p0 : rymFXParticle2Base
    {
        /// <summary>
        /// Per-slot state. frame is the age: float.MaxValue when free, negative for a just-emitted
        /// particle still owed its age. pos is the fixed offset on the disk and rot the quad
        /// rotation. scale_x and scale_y give the base size, and unique holds the random bits for
        /// UV mirroring.
        /// </summary>
        class Ptcl
        {
            public float        frame = float.MaxValue;
            public Vector3      pos;
            public Vector3      init_pos;
            public Quaternion   rot;
            public float        scale_x;
            public float        scale_y;
            public uint         unique;
        }

        /// <summary>
        /// Sixteen preallocated slots; slot i writes the four vertices starting at idx_top + 4*i.
        /// </summary>
        class Block
        {
            public int          use_count = 0;
            public int          idx_top;
            public Ptcl[]       ptcls = new Ptcl[16];

            /* ---------------------------------- */
            public Block( int idx )
            {
                idx_top     = idx;
                for( int i=0; i<16; ++i ){
                    ptcls[i]    = new Ptcl();
                }
            }
        }

        /*================================================================================================*/
        Block[] m_blocks = new Block[1];

        /* ---------------------------------- */
        public EeL_item_evolve_02p0() : base( 0 )
        {
        }

        /* ---------------------------------- */
        public override void Init()
        {
            // m_max_ptcl_num is 10, which matches one particle per 2 frames over a 20-frame life;
            // the block itself has 16 slots.
            m_max_ptcl_num  = 10;

            // Placeholder UVs; the real ones are written per particle by SetVtxUV and pushed in
            // Update.
            Vector2[] uvs   = {
                        new Vector2(),
                        new Vector2(),
                        new Vector2(),
                        new Vector2(),
                    };

            // The tint scales blue by the same factor Proc applies to color.b; the count 16
            // matches the block's slots.
            InitMesh( 16 , new Color( 1.000000000f , 1.000000000f , 0.502935171f , 1.000000000f ) * m_plug.real_color , uvs );

            for( int i=0; i<1; ++i ){
                m_blocks[i]     = new Block( i*64 );
            }
        }

        /* ---------------------------------- */
        public override void Update( Camera camera , float elapsed_frame )
        {
            // Emit runs Proc, so vertices and UVs are final before they are handed to the mesh.
            Emit( elapsed_frame , m_fx.GetCurFrame() , true );

            m_mesh.vertices     = m_verts;
            m_mesh.uv           = m_uvs;
        }

        /* ---------------------------------- */
        void Emit( float elapsed_frame , float cur_frame , bool enable_skip )
        {
            float al_frame  = cur_frame - m_plug.start;
            // IsEnable gates emission only; Proc still ages and retires live particles when it is
            // false.
            bool is_enable  = m_plug.IsEnable( cur_frame );

            if( is_enable && CanEmit() == true ){
                // Emission debt: each call subtracts the elapsed frames, and the loop adds 2 back
                // per particle. From 1.5 with elapsed 5 it reaches -3.5, emits particles aged 3.5
                // and 1.5, and ends at 0.5.
                m_emit_frame    -= elapsed_frame;

                if( m_emit_frame <= 0.0f ){
                    /**
                     * For呼ぶと、その度に参照を呼ぶ
                     */
                    Vector3 emitter_pos = m_plug.transform.position;

                    /* ---------------------------------- */
                    /**
                     * 発生
                     */
                    for( ; m_emit_frame <= 0.0f ; m_emit_frame += 2.000000000f ){
                        float frame     = al_frame;
                        float rate      = frame / m_plug.frame_num;
                        float emit_frame    = -m_emit_frame;

                        // Ages owed past the 20-frame life are dropped without using a slot.
                        if( emit_frame <= 20.0f ){
                            /* ---------------------------------- */
                            Ptcl ptcl   = null;
                            // The cursor pair resumes the slot search; find_y stays 0 because
                            // there is one block.
                            int find_x  = m_find_x;
                            int find_y  = m_find_y;

                            // Up to 16 slot checks; if none is free, ptcl remains null.
                            for( int j=16 ; j>0 ; ){
                                Block block = m_blocks[ find_y ];

                                for( ; find_x<16 ; ++find_x, --j ){
                                    if( block.ptcls[find_x].frame == float.MaxValue ){
                                        ptcl            = block.ptcls[find_x];
                                        block.use_count ++;
                                        m_active_num    ++;
                                        m_find_x        = find_x + 1;
                                        m_find_y        = find_y;
                                        break;
                                    }
                                }

                                find_x      = 0;
                                find_y      += 1;
                                if( find_y >= 1 ){
                                    find_y      = 0;
                                }

                                if( ptcl != null ){
                                    break;
                                }
                            }

                            // After a hit the cursor is left at slot 0, so the next search starts
                            // from the front of the block.
                            m_find_x        = find_x;
                            m_find_y        = find_y;

                            // No free slot drops this emission; otherwise frame holds minus the
                            // owed age.
                            if( ptcl == null ){
                                continue;
                            }

                            /* ---------------------------------- */
                            ptcl.frame      = -emit_frame;
                            ptcl.init_pos   = emitter_pos;

                            /* ---------------------------------- */
                            float rot_z ;
                            // A random angle (6.283185482 is 2π) and a radius factor pick the spot
                            // on a disk of radius 100 in the emitter's XY plane.
                            rot_z       = m_rand.GetFloat( 6.283185482f );

                            float work0 ;
                            // The radius factor is the square root of GetFloat(). For a uniform 0
                            // to 1 input, this gives even density over the disk's area instead of
                            // crowding the center. Example: 0.25 gives 0.5, a radius of 50.
                            work0       = rymUtil.FastSqrt( m_rand.GetFloat() );

                            ptcl.pos.x      = work0 * rymSinCos.Sin( rot_z ) * 100.000000000f;
                            ptcl.pos.y      = work0 * rymSinCos.Cos( rot_z ) * 100.000000000f;
                            ptcl.pos.z      = 0.000000000f;

                            float rot_x ;
                            // A separate random angle sets the quad's fixed rotation.
                            rot_x       = m_rand.GetFloatSymmetry( 6.283185482f );

                            rymUtil.QuaternionZXY( out ptcl.rot , rot_x , 0.000000000f , 0.000000000f );

                            /* ---------------------------------- */
                            float scale_x, scale_y ;
                            // One random spread shared by both axes keeps the quad square: 250
                            // plus GetFloatSymmetry(75).
                            float work2 = m_rand.GetFloatSymmetry( 75.000000000f );
                            scale_x = 250.000000000f + work2;
                            scale_y     = 250.000000000f + work2;
                            ptcl.scale_x    = scale_x;
                            ptcl.scale_y    = scale_y;

                            // Random bits; Proc tests 0x10000 and 0x20000 to pick the UV order.
                            ptcl.unique     = m_rand.GetUIntMax();
                        }
                    }
                }
            }

            // Proc runs on every call, so existing particles keep aging after emission stops.
            Proc( elapsed_frame );
        }

        /* ---------------------------------- */
        void Proc( float elapsed_frame )
        {
            Vector3         emitter_pos;
            Vector3         emitter_scale;
            rymMatrix3x3    emitter_mtx;
            Quaternion      emitter_rot;
            Vector3         work_vec1;
            Vector3         vtx_dir0;
            Vector3         vtx_dir1;

            // The emitter's position, rotation, scale and matrix come from GetTRS; is_trs selects
            // whether offsets are scaled.
            bool is_trs = GetTRS( out emitter_pos , out emitter_rot , out emitter_scale , out emitter_mtx
                                    , out work_vec1 , out vtx_dir0 , out vtx_dir1 );

            // Zero or negative elapsed time redraws particles without aging them.
            bool add_frame          = ( elapsed_frame > 0.0f );

            // Texture corners (0,0) and (1,1); Proc orders them for each particle.
            Vector2 uv_base0 = new Vector2(0,0);
            Vector2 uv_base1 = new Vector2(1,1);
            Vector2 uv_tex0 = new Vector2();
            Vector2 uv_tex1 = new Vector2();

            Color color = m_plug.real_color;

            Color work_color = new Color();

            /* ---------------------------------- */
            m_update_color          = true;

            // Blue is fixed at 0.5029 of the plug's blue for every particle, matching the InitMesh
            // tint; red, green and alpha are set per particle.
            work_color.b            = color.b * 0.502935171f;

            /* ---------------------------------- */
            Quaternion work_rot = new Quaternion();
            work_rot.Set( 0.000000000f , 0.000000000f , 0.000000000f , 1.000000000f );

            Vector3     work_vec0   = new Vector3( 1.000000000f, 1.000000000f, 1.000000000f );

            /* ---------------------------------- */
            Vector2[]   uvs         = m_uvs;
            Color[]     colors      = m_colors;

            /* ---------------------------------- */
            foreach( Block block in m_blocks ){
                // A block is null only before Init has created it.
                if( block == null ){
                    break;
                }

                if( block.use_count == 0 ){
                    continue;
                }

                // Counts the live particles left to visit; the walk stops when it reaches zero.
                int work_use_count  = block.use_count;

                for( int i=15; i>=0 ; --i ){
                    Ptcl ptcl   = block.ptcls[i];

                    if( ptcl.frame == float.MaxValue ){
                        continue;
                    }

                    // Four vertices per slot, so slot 15 starts at vertex 60.
                    int vtx_id  = block.idx_top + (i<<2);

                    float f_rate ;

                    float elapsed, rate ;

                    /* ---------------------------------- */
                    if( add_frame == true ){
                        // A negative frame comes from Emit and is replaced by the owed age;
                        // otherwise elapsed_frame is added.
                        if( ptcl.frame >= 0 ){
                            elapsed     = elapsed_frame;
                            ptcl.frame      += elapsed;
                        }else{
                            elapsed     = -ptcl.frame;
                            ptcl.frame      = elapsed;
                        }

                        // After 20 frames the quad is cleared, the slot freed and both counters
                        // decremented.
                        if( ptcl.frame > 20.000000000f ){
                            ClearVtx( vtx_id );

                            ptcl.frame      = float.MaxValue;
                            block.use_count --;
                            m_active_num    --;

                            work_use_count -- ;
                            if( work_use_count == 0 ){
                                break;
                            }

                            continue;
                        }

                        rate        = ptcl.frame;

                        // Normalized age frame / 20; frame 10 gives 0.5.
                        f_rate  = rate * 0.050000f                ;
                    }else{
                        rate        = ptcl.frame;

                        f_rate  = rate * 0.050000f                ;
                    }
                    // The rotation stays as it was at emission.
                    work_rot        = ptcl.rot;

                    float wave ;
                    wave        = f_rate;
                    // The size grows from 0.8 to 1 of the base by f_rate 0.5, then shrinks to 0.5
                    // at death. At f_rate 0.75, wave is 0.5, so a 250 base gives 250 × 0.75 =
                    // 187.5.
                    if( wave < 0.500000000f ){
                        wave        *= 2.000000000f;
                        work_vec0.x     = ptcl.scale_x * ( 0.800000012f + 0.200000003f * wave );
                        work_vec0.y     = ptcl.scale_y * ( 0.800000012f + 0.200000003f * wave );
                    }else{
                        wave        = ( wave - 0.500000000f ) * 2.000000000f;
                        work_vec0.x     = ptcl.scale_x * ( 1.000000000f + -0.500000000f * wave );
                        work_vec0.y     = ptcl.scale_y * ( 1.000000000f + -0.500000000f * wave );
                    }

                    float red, green ;
                    float ease ;
                    ease        = f_rate                    ;
                    // ease = f_rate × (2 − f_rate) runs from 0 to 1, fast at first. Red goes from
                    // about 0.7534 to 0.5029 of the plug color and green from 0.7065 to 0.5029,
                    // ending at the blue factor. At f_rate 0.5, ease is 0.75 and red is about
                    // 0.5656.
                    ease        = -ease * ( ease - 2.000000000f )                 ;
                    red         = 0.753424942f + -0.250490099f * ease                ;
                    green       = 0.706458211f + -0.203522995f * ease                ;

                    work_color.r    = color.r * red;
                    work_color.g    = color.g * green;

                    float alpha ;
                    // Alpha is 1 − f_rate², staying high early and dropping fast near the end:
                    // frame 10 gives 0.75 and frame 20 gives 0.
                    rate        = f_rate                  ;
                    rate        *= rate                   ;
                    alpha       = 1.000000000f - rate                ;

                    work_color.a    = color.a * alpha;

                    /* ---------------------------------- */
                    if( ( ptcl.unique & 0x00010000 ) == 0x00 ){
                        // This branch runs when bit 0x10000 of unique is clear and reverses the x
                        // corner order. Bit 0x20000 below does the same for y, and each particle
                        // keeps its mirroring for life.
                        uv_tex0.x       = uv_base1.x;
                        uv_tex1.x       = uv_base0.x;
                    }else{
                        uv_tex0.x       = uv_base0.x;
                        uv_tex1.x       = uv_base1.x;
                    }

                    if( ( ptcl.unique & 0x00020000 ) == 0x00 ){
                        uv_tex0.y       = uv_base1.y;
                        uv_tex1.y       = uv_base0.y;
                    }else{
                        uv_tex0.y       = uv_base0.y;
                        uv_tex1.y       = uv_base1.y;
                    }

                    /* ---------------------------------- */
                    if( is_trs == true ){
                        // With is_trs, the emitter scale stretches the disk offset per axis: pos
                        // (30, 40, 0) with scale (2, 2, 1) becomes (60, 80, 0).
                        work_vec1.x     = ptcl.pos.x * emitter_scale.x        ;
                        work_vec1.y     = ptcl.pos.y * emitter_scale.y        ;
                        work_vec1.z     = ptcl.pos.z * emitter_scale.z        ;
                    }else{
                        work_vec1       = ptcl.pos;
                    }

                    // emitter_mtx rotates the offset, so the disk follows the emitter's
                    // orientation.
                    emitter_mtx.GetRotate( out work_vec1 , ref work_vec1 )        ;

                    work_vec1.x     += emitter_pos.x;
                    work_vec1.y     += emitter_pos.y;
                    work_vec1.z     += emitter_pos.z;

                    // The edge directions come from the particle's rotation alone, through
                    // Rot2VecBB.
                    Rot2VecBB( out vtx_dir0 , out vtx_dir1 , ref work_rot );

                    work_vec1.x     -= emitter_pos.x;
                    work_vec1.y     -= emitter_pos.y;
                    work_vec1.z     -= emitter_pos.z;

                    // Both edges carry the animated size times the emitter scale.
                    float work_scale_x  = work_vec0.x * emitter_scale.x;
                    float work_scale_y  = work_vec0.y * emitter_scale.y;

                    vtx_dir0.x      *= work_scale_x          ;
                    vtx_dir0.y      *= work_scale_x          ;
                    vtx_dir0.z      *= work_scale_x          ;

                    vtx_dir1.x      *= work_scale_y          ;
                    vtx_dir1.y      *= work_scale_y          ;
                    vtx_dir1.z      *= work_scale_y          ;

                    SetVtxPos( vtx_id , ref work_vec1 , ref vtx_dir0 , ref vtx_dir1 )     ;

                    // The corner order chosen above goes into m_uvs.
                    SetVtxUV( uvs , vtx_id , ref uv_tex0 , ref uv_tex1 )                 ;

                    /* ---------------------------------- */
                    SetVtxColor( colors , vtx_id , ref work_color )                  ;

                    /* ---------------------------------- */
                    work_use_count --;
                    // Past the last live particle, all lower slots are free, so the walk ends.
                    if( work_use_count == 0 ){
                        break;
                    }
                }
            }
        }
    }
}
