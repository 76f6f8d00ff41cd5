/*
 * Draws a ring-shaped burst of stretched quads. Every 2 frames while the plug is enabled, Emit
 * claims a free slot in two 16-slot blocks and places a particle on a radius-5 circle around the
 * emitter. Each new particle gets an outward unit speed, a random base rotation and a random
 * width. Proc runs at the end of every Emit: it ages each live particle, moves it outward, spins,
 * stretches and fades it in then out over 40 frames, then writes its four vertices and its color.
 * A frame of float.MaxValue marks a free slot, and each block's use_count and m_active_num count
 * the live ones.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    class EeL_item_evolve_01p1 : rymFXParticle2Base
    {
        /// <summary>
        /// State of one particle slot. frame is its age in frames: float.MaxValue means the slot is
        /// free, and a negative value means the particle was just emitted and Proc still has to
        /// apply its owed age. pos is the offset from the emitter and speed its unit outward
        /// direction. rot is the fixed base rotation, and w0 and w1 are the start and end of the
        /// extra spin angle that Proc blends by age.
        /// </summary>
        class Ptcl
        {
            public float        frame = float.MaxValue;
            public Vector3      pos;
            public Vector3      init_pos;
            public Vector3      speed;
            public Quaternion   rot;
            public float        scale_x;
            public float        w0;
            public float        w1;
        }

        /// <summary>
        /// Sixteen particle slots drawn as quads starting at vertex idx_top. Each slot owns four
        /// vertices, so slot i starts at idx_top + 4*i. use_count is the number of live slots, and
        /// Emit and Proc keep it in step with m_active_num.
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
                    // Every slot is preallocated once and then reused, so no Ptcl is created while
                    // the effect runs.
                    ptcls[i]    = new Ptcl();
                }
            }
        }

        /*================================================================================================*/
        Block[] m_blocks = new Block[2];

        /* ---------------------------------- */
        public EeL_item_evolve_01p1() : base( 2 )
        {
        }

        /* ---------------------------------- */
        public override void Init()
        {
            // m_max_ptcl_num is a base-class field and is set to 20 here, separately from the 32
            // slots allocated below.
            m_max_ptcl_num  = 20;

            // One quad's corner UVs covering the whole texture. Proc never writes UVs in this
            // class, and Update does not push m_mesh.uv.
            Vector2[] uvs   = {
                        new Vector2(       0.000000000f,        1.000000000f ),
                        new Vector2(       0.000000000f,        0.000000000f ),
                        new Vector2(       1.000000000f,        1.000000000f ),
                        new Vector2(       1.000000000f,        0.000000000f ),
                    };

            // The count 32 equals the slot total in m_blocks. The tint is scaled by the plug's
            // real_color, the same product Proc rebuilds each call as work_color, with red at
            // zero.
            InitMesh( 32 , new Color( 0.000000000f , 0.377691388f , 0.502935171f , 1.000000000f ) * m_plug.real_color , uvs );

            // Block i starts at vertex i*64 because its 16 slots take four vertices each, so block
            // 1 begins right after block 0's 64 vertices.
            for( int i=0; i<2; ++i ){
                m_blocks[i]     = new Block( i*64 );
            }
        }

        /* ---------------------------------- */
        public override void Update( Camera camera , float elapsed_frame )
        {
            // Emit ends by running Proc, so every live particle has been aged and written before
            // the vertices are pushed.
            Emit( elapsed_frame , m_fx.GetCurFrame() , true );

            // Assigning the array hands the updated positions to the Unity mesh; changes to
            // m_verts reach the mesh only through this assignment.
            m_mesh.vertices     = m_verts;
        }

        /* ---------------------------------- */
        void Emit( float elapsed_frame , float cur_frame , bool enable_skip )
        {
            float al_frame  = cur_frame - m_plug.start;
            // IsEnable decides from the effect's current frame whether this plug may emit. When it
            // is false no particles appear, but Proc still runs below so live ones finish their
            // 40-frame life.
            bool is_enable  = m_plug.IsEnable( cur_frame );

            if( is_enable && CanEmit() == true ){
                // m_emit_frame is a countdown kept across calls. Each call subtracts the frames
                // that passed, and the loop below emits one particle per 2 frames of debt, adding
                // 2 back each time. Example: at 0.5 with elapsed 4 it becomes -3.5, emits
                // particles aged 3.5 and 1.5, and ends at 0.5.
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
                        // emit_frame is how many frames ago, within the elapsed span, this
                        // particle was due to be born.
                        float emit_frame    = -m_emit_frame;

                        // A particle owed more than 40 frames ago would already be past its
                        // 40-frame life, so it is skipped without taking a slot. This also bounds
                        // the work after a long stall.
                        if( emit_frame <= 40.0f ){
                            /* ---------------------------------- */
                            Ptcl ptcl   = null;
                            // The search starts from a cursor saved in m_find_x (slot) and
                            // m_find_y (block), so successive emissions walk through the pool
                            // instead of rescanning from the first slot.
                            int find_x  = m_find_x;
                            int find_y  = m_find_y;

                            // j counts the slot checks left. It starts at 32, the pool size, and
                            // drops by one per slot checked, so when every slot is live the search
                            // ends with ptcl still null.
                            for( int j=32 ; j>0 ; ){
                                Block block = m_blocks[ find_y ];

                                for( ; find_x<16 ; ++find_x, --j ){
                                    // A frame of float.MaxValue is the free-slot marker that Proc
                                    // sets when a particle expires.
                                    if( block.ptcls[find_x].frame == float.MaxValue ){
                                        ptcl            = block.ptcls[find_x];
                                        // Both counters rise together, and Proc lowers both when
                                        // this particle dies.
                                        block.use_count ++;
                                        m_active_num    ++;
                                        m_find_x        = find_x + 1;
                                        m_find_y        = find_y;
                                        break;
                                    }
                                }

                                // After each block the cursor moves to slot 0 of the next block,
                                // wrapping from block 1 back to block 0.
                                find_x      = 0;
                                find_y      += 1;
                                if( find_y >= 2 ){
                                    find_y      = 0;
                                }

                                if( ptcl != null ){
                                    break;
                                }
                            }

                            // The saved cursor is what remains after the break: slot 0 of the
                            // block after the one that just supplied a slot.
                            m_find_x        = find_x;
                            m_find_y        = find_y;

                            // With every slot live, this emission is dropped and the countdown
                            // still advances by 2. Otherwise the slot's frame is set to minus the
                            // owed age, and on its first pass Proc turns that into the real age
                            // and moves the particle by that much.
                            if( ptcl == null ){
                                continue;
                            }

                            /* ---------------------------------- */
                            ptcl.frame      = -emit_frame;
                            ptcl.init_pos   = emitter_pos;

                            /* ---------------------------------- */
                            float rot_z ;
                            // rot_z is a random angle (6.283185482 is 2π) that places the particle
                            // on a circle of radius 5 in the emitter's XY plane. Sin gives x and
                            // Cos gives y, so angle 0 puts it at (0, 5, 0).
                            rot_z       = m_rand.GetFloat( 6.283185482f );

                            ptcl.pos.x      = rymSinCos.Sin( rot_z ) * 5.000000000f;
                            ptcl.pos.y      = rymSinCos.Cos( rot_z ) * 5.000000000f;
                            ptcl.pos.z      = 0.000000000f;

                            float rot_x ;
                            // rot_x is a separate random angle from GetFloatSymmetry and sets the
                            // particle's fixed base rotation.
                            rot_x       = m_rand.GetFloatSymmetry( 6.283185482f );

                            rymUtil.QuaternionZXY( out ptcl.rot , rot_x , 0.000000000f , 0.000000000f );

                            // speed copies the start offset and normalizes it, giving a unit
                            // vector pointing straight out from the emitter, so the motion in Proc
                            // is radial. The offset always has length 5, so it is never zero here.
                            ptcl.speed          = ptcl.pos;
                            ptcl.speed.Normalize();

                            /* ---------------------------------- */
                            ptcl.scale_x    = 50.000000000f + m_rand.GetFloatSymmetry( 10.000000000f );

                            // scale_x, set just above as 50 plus a GetFloatSymmetry(10) spread, is
                            // the quad's base width. The extra spin blends from w0 = 0 at birth to
                            // w1 at death. w1 is about -20 degrees with a GetFloatSymmetry spread
                            // of 10 degrees, converted to radians.
                            ptcl.w0         = 0.000000000f;
                            ptcl.w1         = -20.000000000f * Mathf.Deg2Rad
                                                + m_rand.GetFloatSymmetry( 10.000000000f * Mathf.Deg2Rad );
                        }
                    }
                }
            }

            // Proc runs on every call, even when emission is off, so existing particles keep aging
            // and then expire.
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

            // GetTRS fills the emitter's position, rotation, scale and rotation matrix. is_trs
            // chooses below whether particle offsets are multiplied by emitter_scale. work_vec1,
            // vtx_dir0 and vtx_dir1 are overwritten for each particle.
            bool is_trs = GetTRS( out emitter_pos , out emitter_rot , out emitter_scale , out emitter_mtx
                                    , out work_vec1 , out vtx_dir0 , out vtx_dir1 );

            // With zero or negative elapsed_frame, particles are redrawn at their current age
            // without aging, moving or expiring.
            bool add_frame          = ( elapsed_frame > 0.0f );

            Color color = m_plug.real_color;

            // Red is zero and green and blue carry the same factors as the InitMesh tint; alpha is
            // filled in for each particle.
            Color work_color = new Color( 0.000000000f , color.g * 0.377691388f, color.b * 0.502935171f );

            /* ---------------------------------- */
            m_update_color          = true;
            // m_update_color was set just above, so is_update_color is true and each particle
            // writes its full color.
            bool is_update_color    = m_plug.update_color || m_update_color;

            /* ---------------------------------- */
            Quaternion work_rot = new Quaternion();
            work_rot.Set( 0.000000000f , 0.000000000f , 0.000000000f , 1.000000000f );

            Vector3     work_vec0   = new Vector3( 1.000000000f, 1.000000000f, 1.000000000f );

            /* ---------------------------------- */
            Vector2[]   uvs         = m_uvs;
            Color[]     colors      = m_colors;

            /* ---------------------------------- */
            foreach( Block block in m_blocks ){
                // Blocks are created in Init, so a null entry means Init has not run, and the walk
                // stops.
                if( block == null ){
                    break;
                }

                // A block with no live slots is skipped without looking at its 16 entries.
                if( block.use_count == 0 ){
                    continue;
                }

                // work_use_count counts down the live particles still to visit. The walk over
                // slots 15 down to 0 can then stop at the block's last live particle instead of
                // scanning the remaining free slots.
                int work_use_count  = block.use_count;

                for( int i=15; i>=0 ; --i ){
                    Ptcl ptcl   = block.ptcls[i];

                    if( ptcl.frame == float.MaxValue ){
                        continue;
                    }

                    // Four vertices per slot, offset by the block's first vertex: slot 3 of block
                    // 1 uses vertices 64 + 12 = 76 to 79.
                    int vtx_id  = block.idx_top + (i<<2);

                    float f_rate ;

                    float elapsed, rate ;

                    /* ---------------------------------- */
                    if( add_frame == true ){
                        // A particle emitted in this call has a negative frame holding its owed
                        // age. Its frame is set to that age instead of adding elapsed_frame, so
                        // its first step covers only the time since its birth. Example: frame -3.5
                        // becomes 3.5, and the particle moves 3.5 frames' worth.
                        if( ptcl.frame >= 0 ){
                            elapsed     = elapsed_frame;
                            ptcl.frame      += elapsed;
                        }else{
                            elapsed     = -ptcl.frame;
                            ptcl.frame      = elapsed;
                        }

                        // Past its 40-frame life, the particle's quad is cleared, the slot is
                        // marked free with float.MaxValue, and both counters drop so Emit can
                        // reuse the slot.
                        if( ptcl.frame > 40.000000000f ){
                            ClearVtx( vtx_id );

                            ptcl.frame      = float.MaxValue;
                            block.use_count --;
                            m_active_num    --;

                            work_use_count -- ;
                            // A particle that dies still counts as one of the live slots visited.
                            if( work_use_count == 0 ){
                                break;
                            }

                            continue;
                        }

                        rate        = ptcl.frame;

                        // f_rate is the normalized age, frame / 40: 0 at birth, 1 at death, and
                        // 0.5 at frame 20.
                        f_rate  = rate * 0.025000f                ;

                        /* ---------------------------------- */
                        elapsed     = 0.010000000f * elapsed                ;
                        // elapsed was scaled by 0.01 just above, so a particle drifts outward 0.01
                        // units per frame along its unit speed, 0.4 over its whole life, starting
                        // from radius 5.
                        ptcl.pos.x  = ptcl.pos.x + ptcl.speed.x * elapsed   ;
                        ptcl.pos.y  = ptcl.pos.y + ptcl.speed.y * elapsed   ;
                        ptcl.pos.z  = ptcl.pos.z + ptcl.speed.z * elapsed   ;
                    }else{
                        // Without elapsed time, the stored age is used unchanged and the position
                        // is not advanced.
                        rate        = ptcl.frame;

                        f_rate  = rate * 0.025000f                ;
                    }

                    float work_work0    = f_rate                    ;
                    // The extra spin angle moves linearly from w0 to w1 with age; at f_rate 0.5 it
                    // is halfway, about -10 degrees. It is then combined with the particle's fixed
                    // rot.
                    float rot_z         = ptcl.w0 + ( ptcl.w1 - ptcl.w0 ) * work_work0                  ;

                    rymUtil.QuaternionZXY( out work_rot , rot_z , 0.000000000f , 0.000000000f )       ;
                    rymUtil.QuaternionMul( ref work_rot , ref ptcl.rot );

                    float work_work1    = f_rate                    ;
                    // The width factor falls from 1 to 0.2 and the height factor rises from 0.5 to
                    // 1 over the life. At f_rate 0.5, a particle with scale_x 50 is 50 × 0.6 = 30
                    // wide and 400 × 0.75 = 300 tall.
                    float scale_x       = 1.000000000f + -0.800000012f * work_work1                  ;
                    float scale_y       = 0.500000000f + 0.500000000f * work_work1                   ;

                    work_vec0.x     = ptcl.scale_x * scale_x     ;
                    work_vec0.y     = 400.000000000f * scale_y        ;

                    float work_work2    = f_rate         ;
                    float alpha ;
                    // Alpha rises as (2.5 × f_rate)² up to f_rate 0.4 (frame 16), where it reaches
                    // 1, then falls linearly to 0 at f_rate 1. Frame 8 gives 0.5² = 0.25; frame 28
                    // gives 1 − 0.3 × 1.667 = 0.5.
                    if( work_work2 < 0.400000006f ){
                        work_work2      *= 2.500000000f;
                        work_work2      *= work_work2;
                        alpha       = work_work2 ;
                    }else{
                        work_work2      = ( work_work2 - 0.400000006f ) * 1.666666627f;
                        alpha       = 1.000000000f - work_work2;
                    }

                    // The plug's alpha scales the curve, so over the 0 to 1 age range the
                    // particle's alpha stays within color.a.
                    work_color.a    = color.a * alpha;

                    /* ---------------------------------- */
                    if( is_trs == true ){
                        // When is_trs is set, the emitter's scale stretches the offset per axis
                        // before the emitter rotation is applied.
                        work_vec1.x     = ptcl.pos.x * emitter_scale.x        ;
                        work_vec1.y     = ptcl.pos.y * emitter_scale.y        ;
                        work_vec1.z     = ptcl.pos.z * emitter_scale.z        ;
                    }else{
                        work_vec1       = ptcl.pos;
                    }

                    // emitter_mtx rotates the offset into the emitter's orientation.
                    emitter_mtx.GetRotate( out work_vec1 , ref work_vec1 )        ;

                    // The quad orientation gets the emitter rotation on top of the particle's own
                    // spin, so the streaks turn with the emitter.
                    rymUtil.QuaternionMul( ref work_rot , ref emitter_rot );

                    work_vec1.x     += emitter_pos.x;
                    work_vec1.y     += emitter_pos.y;
                    work_vec1.z     += emitter_pos.z;

                    // Rot2Vec derives the quad's two edge directions from the combined rotation.
                    // vtx_dir1 is the axis whose length becomes the height below.
                    Rot2Vec( out vtx_dir0 , out vtx_dir1 , ref work_rot );

                    work_vec1.x     -= emitter_pos.x;
                    work_vec1.y     -= emitter_pos.y;
                    work_vec1.z     -= emitter_pos.z;

                    float work_scale_x  = work_vec0.x * emitter_scale.x;
                    float work_scale_y  = work_vec0.y * emitter_scale.y;
                    // This offset is taken while vtx_dir1 is still unscaled; doing it after the
                    // scaling below would multiply by the height twice. It shifts the quad center
                    // along vtx_dir1 by 0.8 of the scaled height, so a 300-unit height moves it
                    // 240 × vtx_dir1.
                    float work_val      = 0.800000012f * work_scale_y;

                    work_vec1.x     += vtx_dir1.x * work_val      ;
                    work_vec1.y     += vtx_dir1.y * work_val      ;
                    work_vec1.z     += vtx_dir1.z * work_val      ;

                    // The edge vectors are scaled last, so SetVtxPos receives the offset center
                    // and both sized edges. The size includes emitter_scale, so the quads grow and
                    // shrink with the emitter.
                    vtx_dir0.x      *= work_scale_x          ;
                    vtx_dir0.y      *= work_scale_x          ;
                    vtx_dir0.z      *= work_scale_x          ;

                    vtx_dir1.x      *= work_scale_y          ;
                    vtx_dir1.y      *= work_scale_y          ;
                    vtx_dir1.z      *= work_scale_y          ;

                    SetVtxPos( vtx_id , ref work_vec1 , ref vtx_dir0 , ref vtx_dir1 )     ;

                    /* ---------------------------------- */
                    if( is_update_color == true ){
                        SetVtxColor( colors , vtx_id , ref work_color )                  ;
                    }else{
                        SetVtxAlpha( colors , vtx_id , ref work_color )                  ;
                    }

                    /* ---------------------------------- */
                    work_use_count --;
                    // Once every live particle of this block is drawn, the lower slots left are
                    // all free, so the loop ends.
                    if( work_use_count == 0 ){
                        break;
                    }
                }
            }
        }
    }
}
