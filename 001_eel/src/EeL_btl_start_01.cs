/*
 * Builds the particles of a Unity effect and the rymFXScript component that creates the effect's
 * parts by index. Each emitter class keeps one Block of 16 particle slots: a frame of
 * float.MaxValue marks a free slot, and each slot owns four consecutive vertices starting at the
 * block's idx_top. The public Update runs the private Update, which counts m_emit_frame down by
 * the elapsed frames and claims a free slot for each emission that falls due. UpdatePtcl then ages
 * every live particle, frees those past their life, and rewrites each survivor's quad position,
 * color and, in one emitter, UVs before the arrays are copied back into m_mesh. Init must run
 * first, because it creates the block that the slot search and UpdatePtcl index.
 */
using UnityEngine;
using rhyme;

namespace eel {
//Α パーティクル・シーケンス
internal class EeL_btl_slot_triple_01p2 : rymFXParticle2Base {
    public EeL_btl_slot_triple_01p2() : base( 2 ) {}

    /// <summary>
    /// Lower-left corners of the four cells of a 2x2 texture sheet, each cell 0.5 wide and high.
    /// UpdatePtcl picks a cell by life ratio, so a particle plays index 0 at birth through index 3
    /// at the end of its life.
    /// </summary>
    static Vector2[] ms_uvs = new Vector2[]{
        new Vector2( 0, 0.5f ),
        new Vector2( 0.5f, 0.5f ),
        new Vector2( 0, 0 ),
        new Vector2( 0.5f, 0 )
    };

    /// <summary>
    /// Sets up a mesh for 16 quads with all-zero UVs, because UpdatePtcl writes every particle's
    /// UVs each frame. Then creates the single block whose vertices start at index 0.
    /// </summary>
    public override void Init()
    {
        m_max_ptcl_num = 1;

        Vector2[] uvs = new Vector2[]{
            new Vector2( 0, 0 ),
            new Vector2( 0, 0 ),
            new Vector2( 0, 0 ),
            new Vector2( 0, 0 )
        };

        base.InitMesh( 16, Color.white * m_plug.real_color, uvs );

        // Block(i * 64) gives each block 16 particles times 4 vertices, so a second block would
        // start at vertex 64.
        for( int i = 0; i < 1; ++i )
            m_blocks[i] = new Block( i * 64 );
    }

    //Β パーティクルの更新 
    public override void Update( Camera camera, float elapsed_frame )
    {
        // Emits and updates first, then copies both the vertex and the UV arrays into the mesh;
        // the UV copy is needed here because this emitter animates its UVs.
        Update( elapsed_frame, m_fx.GetCurFrame(), true );

        m_mesh.vertices = m_verts;
        m_mesh.uv = m_uvs;
    }

    //Γ 更新 
    void Update( float elapsed_frame, float cur_frame, bool enable_skip )
    {
        float passed   = cur_frame - m_plug.start;

        bool  active   = m_plug.IsEnable( cur_frame );

        // The emission countdown only advances while the plug is enabled at this frame and CanEmit
        // allows it. Live particles still age below in UpdatePtcl either way.
        if( active && CanEmit() )
        {
            // m_emit_frame is the number of frames left until the next emission. Subtracting the
            // step can push it below zero, and the amount below zero tells how late the emission
            // is.
            m_emit_frame  -= elapsed_frame;

            if( m_emit_frame <= 0 )
            {
                // The emitter position is read once for this step and stored in every particle
                // emitted during it.
                Vector3 ppos = m_plug.transform.position; 
                // Runs once for each emission owed in this step, and each pass adds at least 1
                // frame back, so the loop always ends. Example: starting at -30 with intervals of
                // 12, 13 and 13, it runs at -30, -18 and -5, then stops at 8.
                while( m_emit_frame <= 0 )
                {
                    float frame       = passed ;
                    float local_ratio = frame / m_plug.frame_num;
                    // ratio is how many frames ago this emission was due. The particle starts that
                    // old, so emissions owed within one long step get spread-out ages instead of
                    // all starting together.
                    float ratio       = -m_emit_frame;

                    // Emission stops once m_emit_count reaches 4. The count rises even when no
                    // particle is created below, so a late or unplaced emission still uses up one
                    // of the four.
                    if( m_emit_count < 4 )
                    {
                        m_emit_count += 1;
                        // Lifetime in frames: 12 plus a random offset from GetFloatSymmetry(4).
                        float life = 12 + m_rand.GetFloatSymmetry(  4 );
                        // An emission already later than its own lifetime would expire at once, so
                        // no slot is claimed for it.
                        if( ratio <= life )
                        {
                            Ptcl ptcl = null;
                            {
                                // Searches from the stored cursor for a slot whose frame is
                                // float.MaxValue and claims the first one found, counting it in
                                // the block's use_count and in m_active_num. With one block, each
                                // of up to 16 passes rescans the same block from slot 0; if no
                                // slot is free, ptcl stays null and nothing is emitted.
                                int sx = m_find_x;
                                int sy = m_find_y;
                                for( int i = 16; i > 0; --i )
                                {
                                    Block block = m_blocks[sy];
                                    for( int x = sx; x < 16; ++x ) 
                                    {
                                        if( block.ptcls[x].frame == float.MaxValue )
                                        {
                                            ptcl = block.ptcls[x]; 
                                            block.use_count += 1;
                                            m_active_num += 1; 
                                            m_find_x = x + 1;
                                            m_find_y = sy;
                                            // Setting i to 0 ends the outer search loop after this
                                            // pass.
                                            i = 0;
                                            break;
                                        }
                                    }
                                    sx = 0;
                                    // Wraps the block index; with a single block it is always 0.
                                    if( ++sy >= 1 ) sy = 0;
                                }
                                m_find_x = sx;
                                m_find_y = sy;
                            }

                            if( ptcl != null )
                            {
                                ptcl.life = life;
                                // A negative frame marks a particle that has not yet been stepped.
                                // On its first step UpdatePtcl turns it into the positive lateness
                                // instead of adding the step on top.
                                ptcl.frame = -ratio;

                                ptcl.init_pos = ppos;

                                float m = m_rand.GetFloatSymmetry();
                                // Places the particle on one edge of a 40 by 40 square around the
                                // anchor. Cases 0 and 1 use y = 20 or y = -20 with x = m * 20;
                                // cases 2 and 3 use x = 20 or x = -20 with y = m * 20.
                                switch( m_rand.GetUInt( 4 ) )
                                {
                                case 0: // 上
                                    ptcl.pos.x = m * 20;
                                    ptcl.pos.y = 20;
                                    ptcl.pos.z = 0;
                                    break;
                                case 1: // 下
                                    ptcl.pos.x = m * 20;
                                    ptcl.pos.y = -20;
                                    ptcl.pos.z = 0;
                                    break;
                                case 2: // 右
                                    ptcl.pos.x = 20;
                                    ptcl.pos.y = m * 20;
                                    ptcl.pos.z = 0;
                                    break;
                                case 3: // 左
                                    ptcl.pos.x = -20;
                                    ptcl.pos.y = m * 20;
                                    ptcl.pos.z = 0;
                                    break;
                                }

                                // A random spin about Z only, made into a quaternion by
                                // QuaternionZXY with zero X and Y angles.
                                float RotZ = m_rand.GetFloatSymmetry( 2 * Mathf.PI );
                                rymUtil.QuaternionZXY( out ptcl.rot, RotZ, 0,0);

                                // Width and height are drawn separately, each 40 plus
                                // GetFloatSymmetry(10), so a quad need not be square.
                                float scl    = 40.0f + m_rand.GetFloatSymmetry( 10 );
                                float scl_x  = 40.0f + m_rand.GetFloatSymmetry( 10 );
                                
                                ptcl.scale_x    = scl;
                                ptcl.scale_y    = scl_x;

                                // Random bits read by UpdatePtcl: bit 0x10000 mirrors the UVs
                                // horizontally and bit 0x20000 mirrors them vertically.
                                ptcl.unique = (uint)m_rand.GetUIntMax();
                            }
                        }
                    }

                    // The next interval is 12 plus a random offset, clamped to at least 1 so the
                    // while loop always makes progress.
                    float emit_next = 12 + m_rand.GetFloatSymmetry(  4 );
                    m_emit_frame += (emit_next<1) ? 1:emit_next;
                }
            }
        }

        UpdatePtcl( elapsed_frame );
    }

    /// <summary>
    /// Ages each live particle, frees expired ones, and rebuilds every survivor's quad from its
    /// offset, spin, size, life ratio and the anchor transform returned by GetTRS.
    /// </summary>
    void UpdatePtcl( float elapsed_frame )
    {
        Vector3 anc_trans;
        Vector3 anc_scale; 
        Vector3 all_trans;
        Quaternion anc_rot;
        rymMatrix3x3 anc_rot_mtx;
        Vector3 mat_h;
        Vector3 mat_v;

        // When srt is true, particle offsets are multiplied by anc_scale below; otherwise they are
        // used as is. anc_rot_mtx rotates the offsets, and anc_rot turns the quads.
        bool srt = base.GetTRS( out anc_trans, out anc_rot, out anc_scale,
                                out anc_rot_mtx, out all_trans, out mat_h, out mat_v );

        // With zero or negative elapsed frames, nothing ages or expires, and quads are only
        // rebuilt at their current age.
        bool do_step    = ( elapsed_frame > 0 );

        // mnul (0,0) and muvs (1,1) are the starting offsets for the two opposite UV corners muv
        // and muv2, which SetVtxUV receives after the sheet cell is added.
        Vector2 mnul = new Vector2( 0, 0 );
        Vector2 muvs = new Vector2( 1, 1 );
        Vector2 muv = new Vector2();
        Vector2 muv2 = new Vector2(); 

        // 頂点カラー
        Color ff       = m_plug.real_color;
        Color cur_col = new Color();
        m_update_color = true;
        // Blue and alpha follow the plug color unchanged; only red and green fade with age below.
        cur_col.b = ff.b;
        cur_col.a = ff.a;

        // 回転
        // 行列を使わずに 軸ベクトルを計算できる
        Quaternion cur_rot = new Quaternion();
        Vector3 cur_scale = new Vector3( 1,1,1);
        Vector2[] uvs  = m_uvs;
        Color[]  cols = m_colors;

        int visit_num;

        // Blocks are visited in order, and the first null entry stops the scan.
        foreach( Block block in m_blocks )
        {
            if( block == null ) break; 

            if( block.use_count > 0 )
            {
                // visit_num counts down the live particles still to be found, so the slot loop can
                // stop as soon as all of them are handled.
                visit_num = block.use_count; 
                // Scans slots from 15 down to 0; only slots whose frame is not float.MaxValue are
                // live.
                for( int pp = 16-1; pp >= 0; --pp )
                {
                    Ptcl ptcl = block.ptcls[pp];

                    if( ptcl.frame != float.MaxValue )
                    {
                        // Each particle owns four vertices, so slot pp starts at idx_top + pp * 4.
                        // For example, slot 3 of the block at 0 uses vertices 12 to 15.
                        int top = block.idx_top + (pp<<2);

                        float frame, ratio;
                        float frame2;

                        if( do_step )
                        {
                            // A non-negative frame belongs to a particle already running, which
                            // gains this step. A negative one was just emitted and takes its
                            // lateness as its age instead. Example: emitted 5 frames late, frame
                            // -5 becomes 5, not 5 plus the step.
                            if( ptcl.frame >=0)
                            {
                                frame2 = elapsed_frame;
                                ptcl.frame += frame2;
                            }
                            else
                            {
                                frame2 = -ptcl.frame;
                                ptcl.frame = frame2;
                            }
                        
                            // Past its lifetime, the particle's vertices are cleared and its slot
                            // is freed by setting frame back to float.MaxValue. The counts drop so
                            // a later search can reuse the slot.
                            if( ptcl.frame > ptcl.life ) {
                                base.ClearVtx( top );
                                ptcl.frame  = float.MaxValue;
                                block.use_count -= 1;
                                m_active_num -= 1; 
                        
                                if( (--visit_num) == 0 ) break;
                                continue;
                            }
                            else
                            {
                                frame = ptcl.frame;
                                // ratio runs from 0 at birth to 1 at the end of life, and drives
                                // both the color and the sheet cell.
                                ratio = (frame/ptcl.life);
                            }
                        }
                        else
                        {
                            frame = ptcl.frame;
                            ratio = (frame/ptcl.life);
                        }

                        // 自転軸
                        cur_rot   = ptcl.rot; 

                        cur_scale.x = ptcl.scale_x;
                        cur_scale.y = ptcl.scale_y;

                        // 頂点カラー
                        {
                            float calc,calc2;
                            
                            // Red and green fade with the square of ratio: red reaches 0 and green
                            // about 0.127 of the plug value at end of life. Example: ratio 0.5
                            // gives red 0.75 and green about 0.78 of the plug color.
                            float calc3 = ratio;
                            calc3 = calc3*calc3;
                            calc = 1-calc3;
                            
                            calc2 = 1+(-0.872798f)*calc3;
                            cur_col.r = ff.r * calc;
                            cur_col.g = ff.g * calc2;
                        }

                        // アニメーション
                        if( (ptcl.unique & 0x10000) == 0 )
                        {
                            // Unmirrored axes start muv at the full offset and muv2 at zero;
                            // mirrored axes swap them, so the two corners end up in reversed
                            // order.
                            muv.x = muvs.x;
                            muv2.x = mnul.x;
                        }
                        else
                        {
                            muv.x = mnul.x;
                            muv2.x = muvs.x;
                        }

                        if( (ptcl.unique & 0x20000) == 0 )
                        {
                            muv.y = muvs.y;
                            muv2.y = mnul.y;
                        }
                        else
                        {
                            muv.y = mnul.y;
                            muv2.y = muvs.y;
                        }

                        // Maps ratio 0..1 to cells 0..3; using 3.999 rather than 4 keeps ratio 1
                        // at index 3, inside ms_uvs. Example: ratio 0.6 gives 2.399, which is cell
                        // 2.
                        uint uvidx = (uint)(3.999f*ratio);
                        if( (ptcl.unique & 0x10000) == 0 )
                        {
                            // Unmirrored, muv.x ends at cell.x + 0.5 and muv2.x at cell.x. Example
                            // for cell 1 with x 0.5: muv.x = 1 - 0.5 + 0.5 = 1.0 and muv2.x = 0.5.
                            // The mirrored branch gives 0.5 and 1.0, which flips the picture.
                            muv.x   += -(1-ms_uvs[uvidx].x) + 0.5f;
                            muv2.x = muv.x - 0.5f;
                        }
                        else
                        {
                            muv.x   +=  ms_uvs[uvidx].x;
                            muv2.x = muv.x + 0.5f;
                        }

                        if( (ptcl.unique & 0x20000) == 0 )
                        {
                            // The same corner calculation on the vertical axis, mirrored by bit
                            // 0x20000 instead.
                            muv.y   += -(1-ms_uvs[uvidx].y) + 0.5f;
                            muv2.y = muv.y - 0.5f;
                        }
                        else
                        {
                            muv.y   +=  ms_uvs[uvidx].y ;
                            muv2.y = muv.y + 0.5f;
                        }

                        // The particle offset is scaled by the anchor scale when srt is set, then
                        // rotated by the anchor rotation matrix.
                        if( srt ) 
                        {
                            all_trans.x = ptcl.pos.x * anc_scale.x;
                            all_trans.y = ptcl.pos.y * anc_scale.y;
                            all_trans.z = ptcl.pos.z * anc_scale.z;
                        }
                        else {
                            all_trans = ptcl.pos; 
                        }

                        anc_rot_mtx.GetRotate( out all_trans, ref all_trans );
                        // Combines the anchor rotation into the particle's own Z spin, so the quad
                        // turns with the anchor.
                        rymUtil.QuaternionMul( ref cur_rot, ref anc_rot );
                        
                        // The anchor translation is added and then removed again, so the position
                        // given to SetVtxPos stays relative to the anchor.
                        all_trans.x += anc_trans.x;
                        all_trans.y += anc_trans.y;
                        all_trans.z += anc_trans.z;
                        
                        // Derives the quad's horizontal and vertical axis vectors from the
                        // combined rotation, before they are scaled below.
                        base.Rot2Vec( out mat_h, out mat_v, ref cur_rot );
                        
                        all_trans.x -= anc_trans.x; 
                        all_trans.y -= anc_trans.y; 
                        all_trans.z -= anc_trans.z;
                        
                        // Axis lengths are the particle's width and height times the anchor scale,
                        // so the quad is sized by scaling its axes, not its centre.
                        float scaleh = cur_scale.x * anc_scale.x;
                        float scalev = cur_scale.y * anc_scale.y;
                        mat_h.x *= scaleh;
                        mat_h.y *= scaleh;
                        mat_h.z *= scaleh;

                        mat_v.x *= scalev;
                        mat_v.y *= scalev;
                        mat_v.z *= scalev;

                        // Writes the four vertices at top from the centre and the two axes, then
                        // this particle's UV corners and color.
                        base.SetVtxPos( top, ref all_trans, ref mat_h, ref mat_v );
                        SetVtxUV( uvs, top, ref muv, ref muv2 ); 

                        SetVtxColor( cols, top, ref cur_col ); // 色
                            
                        // Stops once every live particle counted in use_count has been visited.
                        if( (--visit_num) == 0 ) break; 
                    }
                }
            }
        }
    }

    //Δ パーティクルクラス
    class Ptcl
    {
        /// <summary>
        /// float.MaxValue marks a free slot, and a negative value marks a particle emitted but not
        /// yet stepped; otherwise it is the age in frames.
        /// </summary>
        public float       frame = float.MaxValue;
        public Vector3     pos;
        public Vector3     init_pos;
        public float       life;
        public Quaternion  rot;
        public float       scale_x;
        public float       scale_y;
        public uint        unique;
    }

    //Β ブロッククラス
    class Block
    {
        /// <summary>
        /// Sixteen slots, all created free by the constructor.
        /// </summary>
        public Ptcl[]     ptcls = new Ptcl[16]; 
        /// <summary>
        /// The number of live slots; UpdatePtcl uses it to stop scanning early, and the slot search
        /// and expiry keep it in step with m_active_num.
        /// </summary>
        public int       use_count;

        /// <summary>
        /// Index of the first vertex of this block's quads.
        /// </summary>
        public int idx_top;

        public Block( int idx )
        {
            idx_top = idx;
            for( int i = 0; i < 16; ++i ) ptcls[i] = new Ptcl();
        }
    }

    /// <summary>
    /// Only one block exists, so at most 16 particles can be live at once.
    /// </summary>
    Block[] m_blocks = new Block[1];
}

//Α パーティクル・シーケンス
internal class EeL_btl_slot_triple_01p3 : rymFXParticle2Base {
    public EeL_btl_slot_triple_01p3() : base( 3 ) {}

    /// <summary>
    /// Uses fixed full-texture UVs, so Update never rewrites or re-uploads them. SetTwoColors is
    /// called before InitMesh, and the mesh color is yellow times the plug color.
    /// </summary>
    public override void Init()
    {
        m_max_ptcl_num = 1;

        Vector2[] uvs = new Vector2[]{
            new Vector2( 0, 0 ),
            new Vector2( 1, 0 ),
            new Vector2( 0, 1 ),
            new Vector2( 1, 1 )
        };

        SetTwoColors( new Color( 1, 0, 0, 0 ), 0, 2 );

        base.InitMesh( 16, new Color( 1, 1, 0, 1 ) * m_plug.real_color, uvs );

        for( int i = 0; i < 1; ++i )
            m_blocks[i] = new Block( i * 64 );
    }

    //Β パーティクルの更新 
    public override void Update( Camera camera, float elapsed_frame )
    {

        // Only vertices are copied back to the mesh; the UVs stay as InitMesh set them.
        Update( elapsed_frame, m_fx.GetCurFrame(), true );


        m_mesh.vertices = m_verts;
    }

    //Γ 更新 
    void Update( float elapsed_frame, float cur_frame, bool enable_skip )
    {
        float passed   = cur_frame - m_plug.start;

        bool  active   = m_plug.IsEnable( cur_frame );
        
        // As in the other emitters, the countdown runs only while the plug is enabled and CanEmit
        // allows it, but UpdatePtcl still ages live particles.
        if( active && CanEmit() )
        {
            m_emit_frame  -= elapsed_frame;

            if( m_emit_frame <= 0 )
            {
                Vector3 ppos = m_plug.transform.position; 
                while( m_emit_frame <= 0 )
                {
                    float frame       = passed ;
                    float local_ratio = frame / m_plug.frame_num;
                    float ratio       = -m_emit_frame;

                    // An emission is skipped if it is more than 30 frames late (the particle
                    // lifetime) or once four have been counted. The count rises before the slot
                    // search, so a failed search still uses one of the four.
                    if( ratio <= 30.0f && m_emit_count < 4 )
                    {
                        m_emit_count += 1;
                        
                        {
                            Ptcl ptcl = null;
                            {
                                // The same first-free-slot search over the single block; ptcl
                                // stays null when all 16 slots are in use.
                                int sx = m_find_x;
                                int sy = m_find_y;
                                for( int i = 16; i > 0; --i )
                                {
                                    Block block = m_blocks[sy];
                                    for( int x = sx; x < 16; ++x ) 
                                    {
                                        if( block.ptcls[x].frame == float.MaxValue )
                                        {
                                            ptcl = block.ptcls[x]; 
                                            block.use_count += 1;
                                            m_active_num += 1; 
                                            m_find_x = x + 1;
                                            m_find_y = sy;
                                            i = 0;
                                            break;
                                        }
                                    }
                                    sx = 0;
                                    if( ++sy >= 1 ) sy = 0;
                                }
                                m_find_x = sx;
                                m_find_y = sy;
                            }

                            if( ptcl != null )
                            {
                                // Negative lateness marks a particle not yet stepped, and every
                                // particle starts at the anchor origin.
                                ptcl.frame = -ratio;

                                ptcl.init_pos = ppos;

                                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
                            }
                        }
                    }

                    // A fixed 30-frame interval between emissions.
                    m_emit_frame += 30;
                }
            }
        }

        UpdatePtcl( elapsed_frame );
    }

    /// <summary>
    /// Ages live particles, frees those older than 30 frames, and redraws the rest as camera-facing
    /// quads that grow while their green and alpha fade.
    /// </summary>
    void UpdatePtcl( float elapsed_frame )
    {
        Vector3 anc_trans;
        Vector3 anc_scale; 
        Vector3 all_trans;
        Quaternion anc_rot;
        rymMatrix3x3 anc_rot_mtx;
        Vector3 mat_h;
        Vector3 mat_v;

        bool srt = base.GetTRS( out anc_trans, out anc_rot, out anc_scale,
                                out anc_rot_mtx, out all_trans, out mat_h, out mat_v );

        bool do_step    = ( elapsed_frame > 0 );
        
        Vector3 use_h,use_v;

        // 回転
        {
            // Camera rotation times the identity quaternion (0,0,0,1 in x, y, z, w order), so the
            // quads take the camera's axes and face it. The axes are computed once and shared by
            // every particle.
            Quaternion use_rot_mtx = rymFXObject._cam_rot * new Quaternion(0,0,0,1);

            base.Rot2Vec( out use_h, out use_v, ref use_rot_mtx );
        }

        // 頂点カラー
        Color ff       = m_plug.real_color; 
        Color cur_col = new Color();
        m_update_color = true;
        // Red follows the plug color and blue is forced to 0; green and alpha are set per particle
        // from its age.
        cur_col.r = ff.r;
        cur_col.b = 0; 

        Vector3 cur_scale = new Vector3( 1,1,1);
        Vector2[] uvs  = m_uvs;
        Color[]  cols = m_colors;

        int visit_num;

        foreach( Block block in m_blocks )
        {
            if( block == null ) break; 

            if( block.use_count > 0 )
            {
                visit_num = block.use_count; 
                for( int pp = 16-1; pp >= 0; --pp )
                {
                    Ptcl ptcl = block.ptcls[pp];

                    if( ptcl.frame != float.MaxValue )
                    {
                        int top = block.idx_top + (pp<<2);

                        float frame, ratio;
                        float frame2;

                        if( do_step )
                        {
                            if( ptcl.frame >=0)
                            {
                                frame2 = elapsed_frame;
                                ptcl.frame += frame2;
                            }
                            else
                            {
                                frame2 = -ptcl.frame;
                                ptcl.frame = frame2;
                            }
                        
                            // A fixed 30-frame life; ratio below is frame * 0.033333, about frame
                            // / 30.
                            if( ptcl.frame > 30 ) {
                                base.ClearVtx( top );
                                ptcl.frame  = float.MaxValue;
                                block.use_count -= 1;
                                m_active_num -= 1; 
                        
                                if( (--visit_num) == 0 ) break;
                                continue;
                            }
                            else
                            {
                                frame = ptcl.frame;
                                ratio = (frame*0.033333f);
                            }
                        }
                        else
                        {
                            frame = ptcl.frame;
                            ratio = (frame*0.033333f);
                        }
                        
                        // Copies the shared camera axes, because they are scaled in place further
                        // down.
                        mat_h = use_h;
                        mat_v = use_v;

                        float scaleh,scalev;
                        {
                            // Size grows linearly from 27 at birth to 54 at ratio 1.
                            float duration = ratio;
                            scaleh = 1 + duration;
                            scalev = 1 + duration;

                            cur_scale.x = 27.0f * scaleh;
                            cur_scale.y = 27.0f * scalev; 
                        }

                        // 頂点カラー
                        {
                            float colg,cola;
                                
                            // Green eases out from about 0.503 of the plug value down to 0, since
                            // calcg = ratio * (2 - ratio) rises fast and then flattens. Alpha is 1
                            // minus ratio squared. Example: ratio 0.5 gives calcg 0.75, green
                            // about 0.126 and alpha 0.75 of the plug values.
                            float calcg = ratio;
                            calcg = -calcg*(calcg-2);
                            colg = 0.502935f+ (-0.502935f)*calcg;

                            cola = (1-(ratio*ratio));

                            cur_col.g = ff.g * colg;
                            cur_col.a = ff.a * cola;
                        }

                        // Offsets are scaled by the anchor scale when srt is set; here they are
                        // always zero, because emission puts every particle at the origin.
                        if( srt ) 
                        {
                            all_trans.x = ptcl.pos.x * anc_scale.x;
                            all_trans.y = ptcl.pos.y * anc_scale.y;
                            all_trans.z = ptcl.pos.z * anc_scale.z;
                        }
                        else {
                            all_trans = ptcl.pos; 
                        }

                        anc_rot_mtx.GetRotate( out all_trans, ref all_trans );
                        
                        // Adding and then subtracting the anchor translation leaves the position
                        // relative to the anchor.
                        all_trans.x += anc_trans.x;
                        all_trans.y += anc_trans.y;
                        all_trans.z += anc_trans.z;
                        
                        all_trans.x -= anc_trans.x; 
                        all_trans.y -= anc_trans.y; 
                        all_trans.z -= anc_trans.z;
                        
                        // The quad size is the grown particle size times the anchor scale, applied
                        // to the camera axes.
                        scaleh = cur_scale.x * anc_scale.x;
                        scalev = cur_scale.y * anc_scale.y;
                        mat_h.x *= scaleh;
                        mat_h.y *= scaleh;
                        mat_h.z *= scaleh;

                        mat_v.x *= scalev;
                        mat_v.y *= scalev;
                        mat_v.z *= scalev;

                        // Writes position and color only; the UVs are left as Init set them.
                        base.SetVtxPos( top, ref all_trans, ref mat_h, ref mat_v );

                        SetVtxColor( cols, top, ref cur_col ); // 色
                            
                        if( (--visit_num) == 0 ) break; 
                    }
                }
            }
        }
    }


    //Δ パーティクルクラス
    class Ptcl
    {
        /// <summary>
        /// float.MaxValue marks a free slot, a negative value a particle not yet stepped, and
        /// otherwise the age in frames.
        /// </summary>
        public float       frame = float.MaxValue;
        public Vector3     pos;
        public Vector3     init_pos;
    }

    //Β ブロッククラス
    class Block
    {
        /// <summary>
        /// Sixteen slots, all created free by the constructor.
        /// </summary>
        public Ptcl[]     ptcls = new Ptcl[16]; 
        public int       use_count;

        public int idx_top;

        public Block( int idx )
        {
            idx_top = idx;
            for( int i = 0; i < 16; ++i ) ptcls[i] = new Ptcl();
        }
    }

    /// <summary>
    /// Only one block exists, so at most 16 particles can be live at once.
    /// </summary>
    Block[] m_blocks = new Block[1];
}

//Α エントリポイント
[AddComponentMenu("EeL/EeL_btl_start_01")]
public class EeL_btl_start_01 : rymFXScript
{
    //ld-header * EeL_btl_start_01 15 2014/07/17 12:00

        //0 : EeL_btl_start_01p0 <default>
        //1 : EeL_btl_start_01p1 <default>
        //2 : EeL_btl_start_01p2 <default>
        //3 : EeL_btl_start_01p3 <default>
        //4 : EeL_btl_start_01p4 <default>
        //5 : EeL_btl_start_01p5 <default>
        //6 : EeL_btl_start_01p6 <default>
        //7 : EeL_btl_start_01p7 <default>
        //8 : EeL_btl_start_01p8 <default>
        //9 : EeL_btl_start_01p9 <default>
        //10 : EeL_btl_start_01p10 <default>
        //11 : EeL_btl_start_01p11 <default>

    //ld-data * EeL_btl_start_01
    static string B = "DAMAAwADAAMAAwADAAMAAwADAAMAAwADAAIxXzQAgICAAjUAAjUAAjUAAjUAAjVjMgCIiIgHZWZfdGV4dF9kAICAgICAgICAgICAlgAAAAAAAACWAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAPAAAA/////wAAAAAAAAEAECcDAAAAAAAAAIA/AAAAAAAAAAAQJwQAAAAAAAAAgD8AAAAAAAAAAPgqAQDeKwAABAAAAAAAAAAAAAA/zcxMPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAAA/AAAAAAAAgD8AAAAAAAAAAAAAAAAAAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAcMMAAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAzczMPQAAgD8AAAAAAAAAAPgqAQBcKwAAAACgwgAAAAAAAAAA4C4BAKgvAQAAAAAAFk4AABAnAADNzEw+AACAPwAAAAAAAAAA+CoBAFwrAAAAAKBCAAAAAAAAAADgLgEAqC8CAAAAAAAWTgAAECcAAJqZmT4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAcEMAAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAWTgAAECcEAPru7j6amRk/AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAABwwwAAAAAAAAAA4C4BAKgvBAAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAKDCAAAAAAAAAADgLgEAqC8FAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAoEIAAAAAAAAAAOAuAQCoLwYAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAABwQwAAAAAAAAAA4C4BAKgvBwAAAAAAFk4AABZOAAAQJwQAzczMPvru7j4AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAHDDAAAAAAAAAADgLgEAqC8IAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAoMIAAAAAAAAAAOAuAQCoLwkAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAACgQgAAAAAAAAAA4C4BAKgvCgAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAHBDAAAAAAAAAADgLgEAqC8LAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";

    //Λ ld-build-begin
    protected override void IS() { _init( B ); }
    /// <summary>
    /// Factory for the effect's parts: index 0 to 11 returns a new instance of the matching class,
    /// and any other index returns null.
    /// </summary>
    protected override rymFXObject O( int i, object[] o )
    {
        switch( i )
        {
        case  0: return new EeL_btl_start_01p0();
        case  1: return new EeL_btl_start_01p1();
        case  2: return new EeL_btl_start_01p2();
        case  3: return new EeL_btl_start_01p3();
        case  4: return new EeL_btl_start_01p4();
        case  5: return new EeL_btl_start_01p5();
        case  6: return new EeL_btl_start_01p6();
        case  7: return new EeL_btl_start_01p7();
        case  8: return new EeL_btl_start_01p8();
        case  9: return new EeL_btl_start_01p9();
        case 10: return new EeL_btl_start_01p10();
        case 11: return new EeL_btl_start_01p11();
      
        default: return null;
        }
    } 

    /*overrire*/ public override uint   GetStamp() { return 2014071712; }
    /*overrire*/ public override string GetName () { return "EeL_btl_start_01"; }
    //Λ ld-build-end
}

//Α パーティクル・シーケンス
internal class EeL_btl_start_01p0 : rymFXParticle2Base {
    /// <summary>
    /// Passes 0 to the base constructor, the same index under which the factory above creates this
    /// class.
    /// </summary>
    public EeL_btl_start_01p0() : base( 0 ) {}

    /// <summary>
    /// Uses a fixed UV rectangle covering one quarter of the texture in each direction, from (0,
    /// 0.25) to (0.25, 0.5), with the mesh color set to white times the plug color.
    /// </summary>
    public override void Init()
    {
        m_max_ptcl_num = 1;

        Vector2[] uvs = new Vector2[]{
            new Vector2( 0,    0.25f ),
            new Vector2( .25f, .25f ),
            new Vector2( 0,    .5f ),
            new Vector2( .25f, .5f )
        };

        base.InitMesh( 16, Color.white * m_plug.real_color, uvs );

        for( int i = 0; i < 1; ++i )
            m_blocks[i] = new Block( i * 64 );
    }

    //Β パーティクルの更新 
    public override void Update( Camera camera, float elapsed_frame )
    {

        // Only vertices are copied back to the mesh, since the UVs stay fixed.
        Update( elapsed_frame, m_fx.GetCurFrame(), true );


        m_mesh.vertices = m_verts;
    }

    //Γ 更新 
    void Update( float elapsed_frame, float cur_frame, bool enable_skip )
    {
        float passed   = cur_frame - m_plug.start;

        bool  active   = m_plug.IsEnable( cur_frame );
        
        // There is no emission-count limit here: while the plug is enabled and CanEmit allows it,
        // one particle is due every 200 frames.
        if( active && CanEmit() )
        {
            m_emit_frame  -= elapsed_frame;

            if( m_emit_frame <= 0 )
            {
                Vector3 ppos = m_plug.transform.position; 
                while( m_emit_frame <= 0 )
                {
                    float frame       = passed ;
                    float local_ratio = frame / m_plug.frame_num;
                    float ratio       = -m_emit_frame;

                    // Emissions more than 150 frames late (the particle lifetime) are skipped
                    // without claiming a slot.
                    if( ratio <= 150 )
                    {
                        {
                            Ptcl ptcl = null;
                            {
                                int sx = m_find_x;
                                int sy = m_find_y;
                                for( int i = 16; i > 0; --i )
                                {
                                    Block block = m_blocks[sy];
                                    for( int x = sx; x < 16; ++x ) 
                                    {
                                        if( block.ptcls[x].frame == float.MaxValue )
                                        {
                                            ptcl = block.ptcls[x]; 
                                            block.use_count += 1;
                                            m_active_num += 1; 
                                            m_find_x = x + 1;
                                            m_find_y = sy;
                                            i = 0;
                                            break;
                                        }
                                    }
                                    sx = 0;
                                    if( ++sy >= 1 ) sy = 0;
                                }
                                m_find_x = sx;
                                m_find_y = sy;
                            }

                            if( ptcl != null )
                            {
                                // A negative frame marks a particle not yet stepped, and it starts
                                // at the anchor origin.
                                ptcl.frame = -ratio;

                                ptcl.init_pos = ppos;

                                ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
                            }
                        }
                    }

                    // The 200-frame interval leaves a gap of about 50 frames after each 150-frame
                    // life.
                    m_emit_frame += 200;
                }
            }
        }

        UpdatePtcl( elapsed_frame );
    }

    /// <summary>
    /// Ages live particles, frees those older than 150 frames, and redraws each as an
    /// anchor-aligned quad that shrinks into place while its color warms up and its alpha fades in.
    /// </summary>
    void UpdatePtcl( float elapsed_frame )
    {
        Vector3 anc_trans;
        Vector3 anc_scale; 
        Vector3 all_trans;
        Quaternion anc_rot;
        rymMatrix3x3 anc_rot_mtx;
        Vector3 mat_h;
        Vector3 mat_v;

        bool srt = base.GetTRS( out anc_trans, out anc_rot, out anc_scale,
                                out anc_rot_mtx, out all_trans, out mat_h, out mat_v );

        bool do_step    = ( elapsed_frame > 0 );
        
        // 頂点カラー
        Color ff       = m_plug.real_color; 
        Color cur_col = new Color();
        m_update_color = true;

        // Unit X and Y axes. They are reset for every particle below, because Rot2Vec and the
        // scaling change them in place.
        Vector3 vx = new Vector3(1,0,0);
        Vector3 vy = new Vector3(0,1,0);

        Vector3 cur_scale = new Vector3( 1,1,1);
        Vector2[] uvs  = m_uvs;
        Color[]  cols = m_colors;

        int visit_num;

        foreach( Block block in m_blocks )
        {
            if( block == null ) break; 

            if( block.use_count > 0 )
            {
                visit_num = block.use_count; 
                for( int pp = 16-1; pp >= 0; --pp )
                {
                    Ptcl ptcl = block.ptcls[pp];

                    if( ptcl.frame != float.MaxValue )
                    {
                        int top = block.idx_top + (pp<<2);

                        float frame, ratio;
                        float frame2;

                        if( do_step )
                        {
                            if( ptcl.frame >=0)
                            {
                                frame2 = elapsed_frame;
                                ptcl.frame += frame2;
                            }
                            else
                            {
                                frame2 = -ptcl.frame;
                                ptcl.frame = frame2;
                            }
                        
                            // A fixed 150-frame life; ratio is frame * 0.006667, about frame /
                            // 150, so the 0.1 and 0.25 thresholds below fall at 15 and 37.5
                            // frames.
                            if( ptcl.frame > 150 ) {
                                base.ClearVtx( top );
                                ptcl.frame  = float.MaxValue;
                                block.use_count -= 1;
                                m_active_num -= 1; 
                        
                                if( (--visit_num) == 0 ) break;
                                continue;
                            }
                            else
                            {
                                frame = ptcl.frame;
                                ratio = (frame*0.006667f);
                            }
                        }
                        else
                        {
                            frame = ptcl.frame;
                            ratio = (frame*0.006667f);
                        }

                        // Ｓ回転
                        {
                            // The reset is needed, or each particle would start from the previous
                            // particle's rotated and scaled axes.
                            vx = new Vector3( 1,0,0 );
                            vy = new Vector3( 0,1,0 );
                        }

                        {
                            float scl_h,scl_v;
                            float sclprogram = ratio;
                            // Over the first 15 frames the size drops from 90 * 20 = 1800 to 90,
                            // then stays at 90. Example: ratio 0.05 gives sclprogram 0.5, a factor
                            // of 10.5 and a size of 945.
                            if( sclprogram < 0.1f )
                            {
                                sclprogram *= 10;
                                scl_h = 20.0f+(-19.0f)*sclprogram;
                                scl_v = 20.0f+(-19.0f)*sclprogram;
                            }
                            else
                            {
                                sclprogram = (sclprogram-0.1f)*1.111111f;
                                scl_h = 1.0f;
                                scl_v = 1.0f;
                            }
                            
                            cur_scale.x = 90.0f*scl_h;
                            cur_scale.y = 90.0f*scl_v; 
                        }

                        // 頂点カラー
                        {
                            float colr,colg,colb;
                            float colprogram = ratio;
                            // Color changes in three stages. During the first 15 frames, red and
                            // green rise from 0 to about 0.503 and 0.127. Until frame 37.5 they
                            // rise to 1.0 and about 0.503, while blue rises to about 0.127. After
                            // that all three stay fixed. Example: ratio 0.175 gives colprogram
                            // 0.5: red about 0.75, green about 0.315, blue about 0.064.
                            if( colprogram < 0.1f )
                            {
                                colprogram *= 10;
                                colr = 0.502935f*colprogram;
                                colg = 0.127202f*colprogram;
                                colb = 0.0f;
                            }
                            else if( colprogram < 0.25f )
                            {
                                colprogram = (colprogram-0.1f)*6.6666666f;
                                colr = 0.502935f+0.497065f*colprogram;
                                colg = 0.127202f+0.375733f*colprogram;
                                colb = 0.127202f*colprogram; 
                            }
                            else
                            {
                                colprogram = (colprogram-0.25f)*1.333333f;
                                colr = 1.0f;
                                colg = 0.502935f;
                                colb = 0.127202f;
                            }

                            cur_col.r = ff.r * colr;
                            cur_col.g = ff.g * colg;
                            cur_col.b = ff.b * colb;
                        }
                        {
                            float cola;
                            float colprogram = ratio;
                            // Alpha fades in linearly over the first 15 frames, then stays at the
                            // plug alpha.
                            if( colprogram < 0.1f )
                            {
                                colprogram *= 10;
                                cola = colprogram;
                            }
                            else
                            {
                                colprogram = (colprogram-0.1f)/(1-0.1f);
                                cola = 1;
                            }

                            cur_col.a = ff.a * cola;
                        }

                        if( srt ) 
                        {
                            all_trans.x = ptcl.pos.x * anc_scale.x;
                            all_trans.y = ptcl.pos.y * anc_scale.y;
                            all_trans.z = ptcl.pos.z * anc_scale.z;
                        }
                        else {
                            all_trans = ptcl.pos; 
                        }

                        // Rotates the offset by the anchor rotation matrix, then hands the unit
                        // axes and the same matrix to Rot2Vec, which rewrites the axes in place.
                        anc_rot_mtx.GetRotate( out all_trans, ref all_trans );

                        base.Rot2Vec( ref vx, ref vy, ref anc_rot_mtx );

                        // Adding and then subtracting the anchor translation leaves the position
                        // relative to the anchor.
                        all_trans.x += anc_trans.x;
                        all_trans.y += anc_trans.y;
                        all_trans.z += anc_trans.z;
                        
                        all_trans.x -= anc_trans.x; 
                        all_trans.y -= anc_trans.y; 
                        all_trans.z -= anc_trans.z;
                        
                        // The axes are lengthened by the particle size times the anchor scale,
                        // which sets the quad's width and height.
                        float scaleh = cur_scale.x * anc_scale.x;
                        float scalev = cur_scale.y * anc_scale.y;
                        vx.x *= scaleh;
                        vx.y *= scaleh;
                        vx.z *= scaleh;

                        vy.x *= scalev;
                        vy.y *= scalev;
                        vy.z *= scalev;

                        // Writes the quad's vertices from the centre and the two axes, then its
                        // color; the UVs are left unchanged.
                        base.SetVtxPos( top, ref all_trans, ref vx, ref vy );

                        SetVtxColor( cols, top, ref cur_col ); // 色
                            
                        if( (--visit_num) == 0 ) break; 
                    }
                }
            }
        }
    }


    //Δ パーティクルクラス
    class Ptcl
    {
        /// <summary>
        /// float.MaxValue marks a free slot, a negative value a particle not yet stepped, and
        /// otherwise the age in frames.
        /// </summary>
        public float       frame = float.MaxValue;
        public Vector3     pos;
        public Vector3     init_pos;
    }

    //Β ブロッククラス
    class Block
    {
        /// <summary>
        /// Sixteen slots, all created free by the constructor.
        /// </summary>
        public Ptcl[]     ptcls = new Ptcl[16]; 
        public int       use_count;

        public int idx_top;

        public Block( int idx )
        {
            idx_top = idx;
            for( int i = 0; i < 16; ++i ) ptcls[i] = new Ptcl();
        }
    }

    /// <summary>
    /// Only one block exists, so at most 16 particles can be live at once.
    /// </summary>
    Block[] m_blocks = new Block[1];
}

}
