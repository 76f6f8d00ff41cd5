/*
 * Animates a pool of up to 16 billboard quads held in one block of a shared mesh. Each Update call
 * runs _Update, which counts down the emission timer and claims free slots for new particles,
 * stamping each with the emitter's position and rotation at that moment. Update_Each then ages
 * every live particle, retires it once its age passes 15 frames, and rewrites its four vertex
 * positions, UVs and colors. Update then copies the vertex and UV arrays into the mesh. A slot is
 * free exactly when its frame equals inf_frame, and use_count and m_active_num go up and down
 * together on each claim and retirement.
 */
using rhyme;
using UnityEngine;

namespace eel
{
    #region Basic Particle Class

    class EeL_btl_shot_tornado_01p2 : rymFXParticle2Base
    {
        /// <summary>
        /// Sentinel age marking a free slot: such a slot is skipped when drawing and may be claimed
        /// when emitting.
        /// </summary>
        const float	inf_frame = float.MaxValue;
        const int	ptcl_num_per_block = 16;
        const int	mesh_block_num = 1;
        const int	vtx_num_per_ptcl = 4;
        /// <summary>
        /// 16 particles times 4 corners gives 64, the vertex stride between blocks used for
        /// idx_top.
        /// </summary>
        const int	vtx_num_per_block = ptcl_num_per_block * vtx_num_per_ptcl;
        /// <summary>
        /// Lifetime in frames: a particle is retired once its age exceeds 15, and its normalized
        /// age is age times roughly 1/15.
        /// </summary>
        const float	anim_len = 15.0f;
        /// <summary>
        /// Frames between emissions, refilled into m_emit_frame after each emission step.
        /// </summary>
        const float	emit_delay_frame = 100.0f;

        /// <summary>
        /// pos is zeroed at emission and not changed afterwards. init_pos and init_rot keep the
        /// emitter transform from emission time, so the quad stays where it was emitted. frame is
        /// negative right after emission, counts up while live, and is inf_frame when free.
        /// </summary>
        class Ptcl
        {
            public Vector3	pos;
            public Vector3			init_pos;
            public rymMatrix3x3	init_rot;
            public float	frame = inf_frame;
            public uint		unique;
        };

        /// <summary>
        /// use_count is the number of live slots in this block, and idx_top is the first mesh
        /// vertex belonging to it.
        /// </summary>
        class Block
        {
            public int			use_count;
            public int			idx_top;
            public Ptcl []	ptcls = new Ptcl[ptcl_num_per_block];

            public Block( int idx )
            {
                idx_top = idx;
                for ( int i=0; i<ptcl_num_per_block; i++ )
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }
        private Block []	m_blocks = new Block[mesh_block_num];

        /// <summary>
        /// Passes 2 to the base constructor.
        /// </summary>
        public EeL_btl_shot_tornado_01p2() : base(2)
        { 
        }
        
        public override void Init()
        {
            m_max_ptcl_num = 1;
            // Placeholder UVs only; Update_Each writes real per-particle UVs with SetVtxUV, and
            // Update uploads them.
            Vector2 [] uvs = new Vector2[]{
                new Vector2(0,0),
                new Vector2(0,0),
                new Vector2(0,0),
                new Vector2(0,0),
            };
            // The mesh gets one quad per slot, tinted with white times the plug's real_color.
            InitMesh( ptcl_num_per_block, new Color( 1,1,1,1 ) * m_plug.real_color, uvs );

            for ( int i=0; i<mesh_block_num; i++ )
            {
                // Block i owns vertices starting at i * 64, so block 0 starts at vertex 0.
                m_blocks[i] = new Block( i * vtx_num_per_block );
            }       
        }
        
        public override void Update( Camera camera, float elapsed_frame )
        {
            _Update( elapsed_frame, m_fx.GetCurFrame(), true );
            // Must follow _Update so the mesh receives the vertices written this frame, not the
            // previous ones.
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        #region Update

        // -----------------------------------------------------------------------------------
        void _Update( float elapsed_frame, float cur_frame, bool enable_skip )
        {
            float	now_frame = cur_frame - m_plug.start;
            bool	enable = m_plug.IsEnable( cur_frame );
            // Emit
            if ( enable && CanEmit() )
            {
                // The timer counts down by elapsed frames, and emission happens only once it
                // reaches zero or below.
                m_emit_frame -= elapsed_frame;
                if ( m_emit_frame <= 0 )
                {
                    // The emitter transform is read once and shared by every particle emitted in
                    // this call, with the rotation converted to a 3x3 matrix.
                    Vector3				emit_pos = m_plug.transform.position;
                    Quaternion			emit_rot = m_plug.transform.rotation;
                    rymMatrix3x3		emit_mtx = new rymMatrix3x3();
                    emit_mtx.FromQuaternion( ref emit_rot );

                    // Catch-up loop that emits once per overdue interval. Example: m_emit_frame 5
                    // and elapsed 10 give -5, so one particle is emitted 5 frames late and the
                    // timer becomes 95, which ends the loop.
                    for ( ; m_emit_frame <= 0; m_emit_frame += emit_delay_frame )
                    {
                        float	loop_neo_frame = now_frame;
                        float	loop_frame = loop_neo_frame / m_plug.frame_num;
                        // How many frames late this emission is, used below as the particle's
                        // starting age.
                        float	frame = -m_emit_frame;

                        // An emission overdue by more than the lifetime produces no particle, but
                        // the loop still adds the delay to the timer.
                        if ( frame <= anim_len )
                        {
                            Ptcl	ptcl = null;
                            int		idx = m_find_x;
                            int		bi = m_find_y;
                            // Caps the scan at one pass over all 16 slots: every occupied slot
                            // checked decrements rest, so a full pool leaves ptcl null.
                            int		rest = ptcl_num_per_block * mesh_block_num;
                            while ( rest > 0 )
                            {
                                Block block = m_blocks[bi];
                                for ( ; idx<ptcl_num_per_block; idx++ )
                                {
                                    if ( block.ptcls[idx].frame == inf_frame )
                                    {
                                        ptcl = block.ptcls[idx];
                                        block.use_count ++;
                                        m_active_num ++;
                                        m_find_x = idx+1;
                                        m_find_y = bi;
                                        rest = 0;
                                        break;
                                    }
                                    rest --;
                                }
                                idx = 0;
                                bi ++;
                                if ( bi >= mesh_block_num ) bi = 0;
                            }
                            // By this point idx has been reset to 0 and bi advanced and wrapped,
                            // so with a single block the next search starts at slot 0.
                            m_find_x = idx;
                            m_find_y = bi;
                            // The pool is full, so this emission is dropped.
                            if ( ptcl == null ) continue;
                            // A negative age marks a fresh particle: Update_Each turns it into the
                            // positive age instead of adding elapsed_frame, so lateness is counted
                            // once.
                            ptcl.frame = -frame;
                            ptcl.init_pos = emit_pos;
                            ptcl.init_rot = emit_mtx;
                            ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0;
                            // Random bits fixed for the particle's life; bits 16 and 17 pick its
                            // UV mirroring.
                            ptcl.unique = m_rand.GetUIntMax(); 
                        }
                    }
                }
            }
            // Runs whether or not emission is enabled, so live particles keep aging and get
            // retired after the plug stops.
            Update_Each( elapsed_frame );
        }
        #endregion // Update

        #region Update_Each
        // -----------------------------------------------------------------------------------
        void Update_Each( float elapsed_frame )
        {
            Vector3		uScale,pScale,pos,front,half;
            Quaternion	cam_rot;
            rymMatrix3x3	cam_mtx;
            // GetTRS fills the transform values; par says whether pScale is applied to particle
            // offsets.
            bool		par = GetTRS( out uScale, out cam_rot, out pScale, out cam_mtx, out pos, out front, out half );
            // When elapsed_frame is zero or negative, particles are neither aged nor retired, only
            // redrawn at their current age.
            bool		acc = elapsed_frame > 0;
            Vector2		t0 = new Vector2( 0.0f, 0.0f );
            Vector2		t1 = new Vector2( 1.0f, 1.0f );
            Vector2		uv0, uv1;
            Color		tColor = m_plug.real_color;
            Color		color = new Color();
            m_update_color = true;
            color.a = tColor.a;

            Vector3	flipbbx, flipbby;
            // (0,0,0,1) is the identity quaternion, so view equals _cam_rot, and Rot2Vec derives
            // the quad's two edge vectors from it.
            Quaternion	view = _cam_rot * new Quaternion( 0,0,0,1 );
            Rot2Vec( out flipbbx, out flipbby, ref view );
            Vector3	scale2 = new Vector3( 1,1,1 );

            Vector2[]	uvs = m_uvs;
            Color[]		cols = m_colors;

            // バルット
            foreach ( Block block in m_blocks )
            {
                // Blocks are created in order, so the first null slot ends the walk.
                if ( block == null ) break;
                if ( block.use_count <= 0 ) continue;
                {
                    // The walk runs from the last slot down and stops as soon as use_count live
                    // particles have been handled.
                    int		remain = block.use_count;
                    for ( int j=(ptcl_num_per_block-1); j>=0; j-- )
                    {
                        Ptcl	ptcl = block.ptcls[j];
                        if ( ptcl.frame == inf_frame ) continue;
                        {
                            // Each particle owns four consecutive vertices after the block's first
                            // one.
                            int bi		= block.idx_top + ( j * vtx_num_per_ptcl );
                            float	max_frame = anim_len;

                            // パーティクルのフレーム経過
                            float	frame;
                            float	loop_frame;
                            if ( acc )
                            {
                                // An already aged particle adds this frame's elapsed time; a fresh
                                // one takes its pre-age as its age.
                                if ( ptcl.frame >= 0 )
                                {
                                    frame = elapsed_frame;
                                    ptcl.frame += frame;
                                }
                                else
                                {
                                    frame = -ptcl.frame;
                                    ptcl.frame = frame;
                                }
                                // On expiry the quad is cleared, the slot is freed, and both
                                // counters drop before moving on.
                                if ( ptcl.frame > max_frame )
                                {
                                    ClearVtx( bi );
                                    ptcl.frame = inf_frame;
                                    block.use_count --;
                                    m_active_num --;
                                    remain --;
                                    if ( remain == 0 ) break;
                                    continue;
                                }
                                loop_frame = ptcl.frame;
                                // 0.066667 is about 1/15, so age 7.5 gives a normalized frame of
                                // 0.5.
                                frame = loop_frame * 0.066667f;
                            }
                            else
                            {
                                loop_frame = ptcl.frame;
                                frame = loop_frame * 0.066667f;
                            }

                            front = flipbbx;
                            half = flipbby;

                            float alp;
                            {
                                {
                                    // Width grows from 0.1 to 1.0 and height from 0 to 1, both
                                    // times 2.5. At frame 0.5, alp is 0.55, so the quad is 1.375
                                    // wide and 1.25 tall.
                                    alp = 0.1f + 0.9f * frame;
                                }

                                scale2.x = 2.5f * alp;
                                scale2.y = 2.5f * frame;
                            }
                            {
                                // Piecewise-linear tint multipliers whose segments meet at 0.2 and
                                // 0.5, with r and g at 0.753425 and then r 0.189824, g 0, b
                                // 0.502935; every channel reaches 0 at frame 1 while alpha stays
                                // tColor.a. Example: frame 0.35 maps to 0.5 in the middle segment,
                                // giving about r 0.472, g 0.377, b 0.751.
                                if ( frame < 0.2f )
                                {
                                    frame *= 5.0f;
                                    color.r = tColor.r * (1.0f + (-0.246575f) * frame);
                                    color.g = tColor.g * (1.0f + (-0.246575f) * frame);
                                    color.b = tColor.b * (1.0f);
                                }
                                else if ( frame < 0.5f )
                                {
                                    frame = (frame - 0.2f) * (1.0f / 0.3f);
                                    color.r = tColor.r * (0.753425f + (-0.563601f) * frame);
                                    color.g = tColor.g * (0.753425f + (-0.753425f) * frame);
                                    color.b = tColor.b * (1.0f + (-0.497065f) * frame);
                                }
                                else
                                {
                                    frame = (frame - 0.5f) * (1.0f / 0.5f);
                                    color.r = tColor.r * (0.189824f + (-0.189824f) * frame);
                                    color.g = tColor.g * (0.0f);
                                    color.b = tColor.b * (0.502935f + (-0.502935f) * frame);
                                }
                            }
                            uv0 = t0;
                            uv1 = t1;
                            {
                                // If bit 16 is clear, u runs from 1 to 0, mirroring the quad
                                // horizontally.
                                if ( (ptcl.unique & 0x00010000) == 0 )
                                {
                                    uv0.x = t1.x;
                                    uv1.x = t0.x;
                                }
                                else
                                {
                                    uv0.x = t0.x;
                                    uv1.x = t1.x;
                                }

                                // If bit 17 is clear, v runs from 1 to 0, mirroring the quad
                                // vertically.
                                if ( (ptcl.unique & 0x00020000) == 0 )
                                {
                                    uv0.y = t1.y;
                                    uv1.y = t0.y;
                                }
                                else
                                {
                                    uv0.y = t0.y;
                                    uv1.y = t1.y;
                                }
                            }
                            {
                                if ( par )
                                {
                                    pos.x = ptcl.pos.x * pScale.x;
                                    pos.y = ptcl.pos.y * pScale.y;
                                    pos.z = ptcl.pos.z * pScale.z;
                                }
                                else
                                {
                                    pos = ptcl.pos;
                                }

                                // The offset is rotated by the emission rotation and moved to the
                                // emission position, so the emitter's later movement does not
                                // carry the particle.
                                ptcl.init_rot.GetRotate( out pos, ref pos );
                                
                                pos.x += ptcl.init_pos.x;
                                pos.y += ptcl.init_pos.y;
                                pos.z += ptcl.init_pos.z;

                                pos.x -= uScale.x;
                                pos.y -= uScale.y;
                                pos.z -= uScale.z;
                                
                                {
                                    // The edge vectors are scaled to the animated width and
                                    // height, each multiplied by the matching pScale component.
                                    float	nnn = scale2.x * pScale.x;
                                    front.x *= nnn;
                                    front.y *= nnn;
                                    front.z *= nnn;
                                    
                                    nnn = scale2.y * pScale.y;
                                    half.x  *= nnn;
                                    half.y  *= nnn;
                                    half.z  *= nnn;
                                }
                            }
                            SetVtxPos( bi, ref pos, ref front, ref half );
                            SetVtxUV( uvs, bi, ref uv0, ref uv1 );
                            SetVtxColor( cols, bi, ref color );
                            
                            // Counts down the live particles still to visit in this block, so the
                            // walk can end before slot 0.
                            remain --;
                            if ( remain == 0 ) break;
                        }
                    }
                }
            }
        }
        #endregion // Update_Each
    }
    #endregion // Basic Particle Class
}
