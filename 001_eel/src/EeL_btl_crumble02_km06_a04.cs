/*
 * Builds a crumble effect from two particle emitters on the rhyme rymFXScript framework, plus a
 * second script whose factory names another emitter pair. Each script hands its data string B to
 * base._init from IS and gives the base class emitter objects through O by index. Each frame an
 * emitter's Update(Camera, float) runs E, which spawns particles into fixed pools of 16-slot
 * blocks while the plug is enabled, then the private Update ages, moves, sizes and writes every
 * live particle as a four-vertex quad into m_verts, m_uvs and m_colors. Emitter 0 throws spinning
 * pieces that drift and accelerate; emitter 1 puffs smoke that swells and fades.
 */
using UnityEngine;
using rhyme;

namespace eel
{
[AddComponentMenu( "EeL/EeL_btl_crumble02_km06_a04" )]
public class EeL_btl_crumble02_km06_a04 : rymFXScript
{
    /// <summary>
    /// Passed unchanged to base._init by IS; the emitter classes below do not read it.
    /// </summary>
    static string B = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAWAIAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAsECamZk/AAAAQWYrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAM3MTD0AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAM3MTD0AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAQAAAAAAFk4AABZOAACwTwAAMHUAAA==";
    override protected void IS()
    {
        base._init( B );
    }
    /// <summary>
    /// Factory called with an emitter index: 0 gives the pieces emitter, 1 the smoke emitter, and
    /// any other index gets null.
    /// </summary>
    override protected rymFXObject O( int i, object[] o )
    {
        switch ( i ) {
        case 0: return new EeL_btl_crumble02_km06_a04p0();
        case 1: return new EeL_btl_crumble02_km06_a04p1();
        }
        return null;
    }
    /// <summary>
    /// Constant reported to the framework; GetName returns the same string as the AddComponentMenu
    /// entry.
    /// </summary>
    public override uint GetStamp() { return 2014071712; }
    public override string GetName() { return "EeL_btl_crumble02_km06_a04"; }
}

//================ Emitter 0: pieces
class EeL_btl_crumble02_km06_a04p0 : rymFXParticle2Base
{
    /// <summary>
    /// Four blocks of 16 slots make 64 particle slots; each block owns a run of vertex indices,
    /// four vertices per slot.
    /// </summary>
    Block[] m_blocks = new Block[ 4 ];

    public EeL_btl_crumble02_km06_a04p0()
        : base( 0 )
    {
    }
    public override void Init()
    {
        // Cap of 60 live particles, below the 64 slots held in m_blocks.
        m_max_ptcl_num = 60;
        // The first argument matches the 64 slots; the tint is the same 0.502935 factor that
        // Update applies to the plug color when colors refresh.
        InitMesh( 64, new Color( 0.502935f, 0.502935f, 0.502935f, 1 ) * m_plug.real_color, new Vector2[ 4 ] { new Vector2(), new Vector2(), new Vector2(), new Vector2() } );
        for ( int i = 0 ; i < 4 ; i++ ) {
            // idx_top counts vertices: 16 slots times 4 vertices is 64 per block, so block 2
            // starts at vertex 128.
            m_blocks[ i ] = new Block( i * 64 );
        }
    }
    public override void Update( Camera camera, float elapsed_frame )
    {
        // E spawns and then advances particles; only vertices and UVs are copied back to m_mesh
        // here.
        E( elapsed_frame, m_fx.GetCurFrame(), true );
        m_mesh.vertices = m_verts;
        m_mesh.uv = m_uvs;
    }
    class Ptcl
    {
        /// <summary>
        /// float.MaxValue marks a free slot; E claims slots holding it and Update restores it when
        /// the particle dies.
        /// </summary>
        public float frame = float.MaxValue;
        public Vector3 pos;
        public Vector3 init_pos;
        public float life;
        public Vector3 speed;
        public Quaternion rot;
        public float scale_x, scale_y;
        /// <summary>
        /// Random bits 16 and 17 pick horizontal and vertical UV mirroring.
        /// </summary>
        public uint unique;
        /// <summary>
        /// fv0 is a per-frame drift and fv1 a per-frame acceleration, both fixed at spawn in the
        /// plug's rotation and scale.
        /// </summary>
        public Vector3 fv0, fv1;
    };
    class Block
    {
        /// <summary>
        /// Live slots in the block; Update uses it to skip empty blocks and to stop once every live
        /// slot has been visited.
        /// </summary>
        public int use_count;
        public int idx_top;
        public Ptcl[] ptcls = new Ptcl[ 16 ];
        public Block( int idx )
        {
            idx_top = idx;
            for ( int i = 0 ; i < 16 ; i++ ) {
                ptcls[ i ] = new Ptcl();
            }
        }
    };
    /// <summary>
    /// Counts elapsed frames against m_emit_frame and emits a batch of four every 2 frames,
    /// catching up with several batches after a long frame, then calls Update to advance all
    /// particles.
    /// </summary>
    void E( float elapsed_frame, float cur_frame, bool enable_skip )
    {
        float ef = cur_frame - m_plug.start;
        bool now_enable = m_plug.IsEnable( cur_frame );
        if ( now_enable && CanEmit() ) {
            m_emit_frame -= elapsed_frame;
            // m_emit_frame counts down to the next batch; a negative value is how far past its
            // scheduled moment the current batch is.
            if ( m_emit_frame <= 0 ) {
                Vector3 init_pos = m_plug.transform.position;
                Quaternion qu = m_plug.transform.rotation;
                rymMatrix3x3 inv_ml = new rymMatrix3x3();
                inv_ml.FromQuaternion( ref qu );

                Vector3 ps = m_plug.transform.lossyScale;
                // A lossy scale of 1 on every axis is flagged by setting ps.x to float.MaxValue,
                // which lets spawning skip multiplying fv0 and fv1 by the scale.
                if ( Mathf.Abs( 1 - ps.x ) < 0.000001f
                     && Mathf.Abs( 1 - ps.y ) < 0.000001f
                     && Mathf.Abs( 1 - ps.z ) < 0.000001f ) {
                    ps.x = float.MaxValue;
                }
                // Example: m_emit_frame at 1 with elapsed_frame 3 becomes -2; one batch spawns
                // with age 2, the countdown moves to 0, a second batch spawns with age 0, then it
                // reaches 2 and the loop ends.
                while ( m_emit_frame <= 0 ) {
                    float cf = ef;
                    float t = cf / m_plug.frame_num;
                    for ( int n = 4 ; n > 0 ; n-- ) {
                        float life = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
                        // A particle whose scheduled moment is older than its life would already
                        // be dead, so it is skipped without taking a slot.
                        if ( -m_emit_frame > life ) {
                            continue;
                        }
                        Ptcl ptcl = null;
                        // Circular search from the cursor (m_find_x slot, m_find_y block); cnt
                        // limits it to 64 slot checks, one pass over the pool.
                        int bi = m_find_x, bj = m_find_y;
                        int cnt = 64;
                        while ( cnt > 0 ) {
                            Block block = m_blocks[ bj ];
                            while ( bi < 16 ) {
                                if ( block.ptcls[ bi ].frame == float.MaxValue ) {
                                    ptcl = block.ptcls[ bi ];
                                    block.use_count++;
                                    m_active_num++;
                                    m_find_x = bi + 1;
                                    m_find_y = bj;
                                    cnt = 0;
                                    break;
                                }
                                bi++;
                                cnt--;
                            }
                            bi = 0;
                            // Wraps from block 3 back to block 0.
                            if ( ++bj >= 4 ) bj = 0;
                        }
                        // These overwrite the cursor set on a hit: by now bi has been reset to 0
                        // and bj advanced, so the next search starts at slot 0 of the following
                        // block.
                        m_find_x = bi;
                        m_find_y = bj;
                        // With every slot busy the particle is dropped, yet the batch still counts
                        // toward the countdown.
                        if ( ptcl == null ) continue;
                        ptcl.life = life;
                        // Age starts at the catch-up delay, so late batches begin part-way through
                        // their life.
                        ptcl.frame = -m_emit_frame;
                        ptcl.init_pos = init_pos;
                        {
                            Vector3 in_speed;
                            // fv0 is the local vector (0, 0.04, -0.04) taken through the plug
                            // rotation matrix, then scaled by lossy scale unless the flag is set.
                            inv_ml.GetRotate( out in_speed, 0, 0.04f, -0.04f );
                            if ( ps.x != float.MaxValue ) {
                                in_speed.x *= ps.x;
                                in_speed.y *= ps.y;
                                in_speed.z *= ps.z;
                            }
                            ptcl.fv0 = in_speed;
                        }
                        {
                            Vector3 in_speed2;
                            // fv1 is (0, -0.002, 0) handled the same way; Update applies it as a
                            // constant per-frame acceleration.
                            inv_ml.GetRotate( out in_speed2, 0, -0.002f, 0 );
                            if ( ps.x != float.MaxValue ) {
                                in_speed2.x *= ps.x;
                                in_speed2.y *= ps.y;
                                in_speed2.z *= ps.z;
                            }
                            ptcl.fv1 = in_speed2;
                        }
                        // Start position lies on the local XY plane within 2 of the center on x
                        // and 0.8 on y.
                        ptcl.pos.x = m_rand.GetFloatSymmetry( 2.0f );
                        ptcl.pos.y = m_rand.GetFloatSymmetry( 0.8f );
                        ptcl.pos.z = 0;
                        float angle = m_rand.GetFloatSymmetry( (float)Mathf.PI*2 );
                        rymUtil.QuaternionZXY( out ptcl.rot, angle, 0, 0 );
                        // Direction points outward along the start position, then jitters by up to
                        // PI/6 per axis; a start exactly at the origin normalizes to zero, so that
                        // piece never moves along speed.
                        ptcl.speed = ptcl.pos;
                        ptcl.speed.Normalize();
                        rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( (float)Mathf.PI / 6 ), m_rand.GetFloatSymmetry( (float)Mathf.PI / 6 ), m_rand.GetFloatSymmetry( (float)Mathf.PI / 6 ) );
                        {
                            float scale_p1, scale_p2;
                            // Width and height are drawn separately, each 0.2 give or take 0.125,
                            // so pieces are rarely square.
                            scale_p1 = 0.2f + m_rand.GetFloatSymmetry( 0.125f );
                            scale_p2 = 0.2f + m_rand.GetFloatSymmetry( 0.125f );
                            ptcl.scale_x = scale_p1;
                            ptcl.scale_y = scale_p2;
                        }
                        ptcl.unique = m_rand.GetUIntMax();
                    }
                    m_emit_frame += 2.0f;
                }
            }
        }
        // Runs on every call, also while the plug is disabled, so live particles keep aging and
        // die off.
        Update( elapsed_frame );
    }
    /// <summary>
    /// Advances each live particle by elapsed_frame, frees those past their life, and rebuilds
    /// their quads from the effect transform returned by GetTRS.
    /// </summary>
    void Update( float elapsed_frame )
    {
        Vector3 pos, vec_to_cam, vec_up, vec_side;
        Quaternion quaternion;
        Vector3 scaling;
        rymMatrix3x3 rot;
        Vector3 trans, all_sca, all_rot;
        bool scaling_1 = GetTRS( out pos, out quaternion, out scaling, out rot, out trans, out all_rot, out all_sca );
        // At elapsed_frame 0 or below, particles keep their age and position, but their quads are
        // still rebuilt.
        bool enable_update = elapsed_frame > 0;
        Vector2 uv_min = new Vector2( 0, 0 );
        Vector2 uv_max = new Vector2( 1, 1 );
        Vector2 uv_l = new Vector2();
        Vector2 uv_r = new Vector2();
        Color color;
        Color col2;
        color = m_plug.real_color;
        col2.r = color.r * 0.502935f;
        col2.g = color.g * 0.502935f;
        col2.b = color.b * 0.502935f;
        col2.a = color.a;
        bool update_color = m_plug.update_color || m_update_color;
        Quaternion qq;
        Vector3 scale = new Vector3( 1, 1, 1 );
        Vector2[] uvs = m_uvs;
        Color[] colors = m_colors;
        foreach ( Block block in m_blocks ) {
            if ( block == null ) break;
            if ( block.use_count <= 0 ) continue;
            // cnt counts the live particles left to visit so the slot loop can stop early.
            int cnt = block.use_count;
            for ( int i = 15 ; i >= 0 ; i-- ) {
                Ptcl ptcl = block.ptcls[ i ];
                if ( ptcl.frame == float.MaxValue ) continue;
                // Four vertices per slot: slot 5 of block 1 writes vertices 64 + 20 = 84 through
                // 87.
                int idx = block.idx_top + ( i << 2 );
                float frame_elapsed, frame, frame_r;
                if ( enable_update ) {
                    // A negative age is turned into its absolute value and used as this step's
                    // elapsed amount instead of elapsed_frame.
                    if ( ptcl.frame >= 0 ) {
                        frame_elapsed = elapsed_frame;
                        ptcl.frame += frame_elapsed;
                    } else {
                        frame_elapsed = -ptcl.frame;
                        ptcl.frame = frame_elapsed;
                    }
                    // Death clears the quad and frees the slot; the dead particle still counts
                    // toward cnt.
                    if ( ptcl.frame > ptcl.life ) {
                        ClearVtx( idx );
                        ptcl.frame = float.MaxValue;
                        block.use_count--;
                        m_active_num--;
                        if ( --cnt == 0 ) break;
                        continue;
                    }
                    frame = ptcl.frame;
                    frame_r = frame / ptcl.life;
                    // speed has unit length, so the particle moves 0.04 units per frame along it.
                    frame_elapsed *= 0.04f;
                    ptcl.pos.x += ptcl.speed.x * frame_elapsed;
                    ptcl.pos.y += ptcl.speed.y * frame_elapsed;
                    ptcl.pos.z += ptcl.speed.z * frame_elapsed;
                } else {
                    frame = ptcl.frame;
                    frame_r = frame / ptcl.life;
                }
                qq = ptcl.rot;

                {
                    float scale_p1;
                    float ri = frame_r;
                    ri *= ri;
                    // Size shrinks with the square of the life fraction r: r = 0.5 gives 1 - 0.8 *
                    // 0.25 = 0.8, and at death it is 0.2 of the start.
                    scale_p1 = 1.0f + ( -0.8f ) * ri;
                    scale.x = ptcl.scale_x * scale_p1;
                    scale.y = ptcl.scale_y * scale_p1;
                }
                //-------------------------
                if ( ( ptcl.unique & 65536 )==0 ) {
                    uv_l.x = uv_max.x;
                    uv_r.x = uv_min.x;
                } else {
                    uv_l.x = uv_min.x;
                    uv_r.x = uv_max.x;
                }
                if( ( ptcl.unique & 131072 )==0 ){
                    uv_l.y = uv_max.y;
                    uv_r.y = uv_min.y;
                } else {
                    uv_l.y = uv_min.y;
                    uv_r.y = uv_max.y;
                }

                // When GetTRS reports scaling, the local position is scaled per axis before being
                // rotated into the effect's orientation.
                if ( scaling_1 ) {
                    vec_to_cam.x = ptcl.pos.x * scaling.x;
                    vec_to_cam.y = ptcl.pos.y * scaling.y;
                    vec_to_cam.z = ptcl.pos.z * scaling.z;
                } else {
                    vec_to_cam = ptcl.pos;
                }
                rot.GetRotate( out vec_to_cam, ref vec_to_cam );

                // Adding pos here and subtracting it after the fv offsets leaves vec_to_cam
                // relative to pos, the form SetVtxPos receives.
                vec_to_cam.x += pos.x;
                vec_to_cam.y += pos.y;
                vec_to_cam.z += pos.z;
                {
                    // Drift uses total age rather than the step, so the offset is rebuilt from
                    // spawn every frame: at age 10 it is ten times fv0.
                    float offsetFrame = ptcl.frame;
                    vec_to_cam.x += offsetFrame * ptcl.fv0.x;
                    vec_to_cam.y += offsetFrame * ptcl.fv0.y;
                    vec_to_cam.z += offsetFrame * ptcl.fv0.z;
                }
                {
                    float offsetFrame = ptcl.frame;
                    // frame * (frame + 1) / 2 is the sum 1 + 2 + ... + frame, the distance covered
                    // when fv1 is added to velocity each frame: at age 10 per is 55, shifting the
                    // piece 55 * 0.002 = 0.11 along fv1.
                    float per = ( 0.5f * ( offsetFrame * ( offsetFrame + 1 ) ) );
                    vec_to_cam.x += per * ptcl.fv1.x;
                    vec_to_cam.y += per * ptcl.fv1.y;
                    vec_to_cam.z += per * ptcl.fv1.z;
                }

                // Quad axes come only from the particle's own spin.
                Rot2VecBB( out vec_up, out vec_side, ref qq );

                vec_to_cam.x -= pos.x;
                vec_to_cam.y -= pos.y;
                vec_to_cam.z -= pos.z;

                // Particle size times the transform scaling; scaleX goes onto vec_up and scaleY
                // onto vec_side.
                float scaleX = scale.x * scaling.x;
                float scaleY = scale.y * scaling.y;

                vec_up.x *= scaleX;
                vec_up.y *= scaleX;
                vec_up.z *= scaleX;

                vec_side.x *= scaleY;
                vec_side.y *= scaleY;
                vec_side.z *= scaleY;

                SetVtxPos( idx, ref vec_to_cam, ref vec_up, ref vec_side );
                SetVtxUV( uvs, idx, ref uv_l, ref uv_r );
                // Colors are written only when a flag asks for it; otherwise the vertex colors are
                // left as they were.
                if( update_color ){
                    SetVtxColor( colors, idx, ref col2 );
                }

                if ( --cnt == 0 ) break;
            }
        }
    }
};


//================ Emitter 1: smoke
class EeL_btl_crumble02_km06_a04p1 : rymFXParticle2Base
{
    /// <summary>
    /// Two blocks make 32 slots; block 1 starts at vertex 64, right after block 0's 16 quads.
    /// </summary>
    Block[] m_blocks = new Block[ 2 ];
    public EeL_btl_crumble02_km06_a04p1()
        : base( 1 )
    {
    }
    public override void Init()
    {
        // Cap of 30 live particles against 32 slots; the blue factor 0.491194 differs from red and
        // green.
        m_max_ptcl_num = 30;
        InitMesh( 32, new Color( 0.502935f, 0.502935f, 0.491194f, 1 ) * m_plug.real_color, new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() } );
        for ( int i = 0 ; i < 2 ; i++ ) {
            m_blocks[ i ] = new Block( i * 64 );
        }
    }
    public override void Update( Camera camera, float elapsed_frame )
    {
        E( elapsed_frame, m_fx.GetCurFrame(), true );
        m_mesh.vertices = m_verts;
        m_mesh.uv = m_uvs;
    }
    class Ptcl
    {
        public float frame = float.MaxValue;
        public Vector3 pos;
        public Vector3 init_pos;
        public float life;
        public Vector3 speed;
        public Quaternion rot;
        public float scale_x, scale_y;
        public uint unique;
    };
    class Block
    {
        public int use_count;
        public int idx_top;
        public Ptcl[] ptcls = new Ptcl[ 16 ];
        public Block( int idx )
        {
            idx_top = idx;
            for ( int i = 0 ; i < 16 ; i++ ) {
                ptcls[ i ] = new Ptcl();
            }
        }
    };
    void E( float elapsed_frame, float cur_frame, bool enable_skip )
    {
        float ef = cur_frame - m_plug.start;
        bool now_enable = m_plug.IsEnable( cur_frame );
        if ( now_enable && CanEmit() ) {
            m_emit_frame -= elapsed_frame;
            if ( m_emit_frame <= 0 ) {
                Vector3 init_pos = m_plug.transform.position;
                while ( m_emit_frame <= 0 ) {
                    float cf = ef;
                    float t = cf / m_plug.frame_num;
                    // Two smoke particles per batch, one batch every 2 frames.
                    for ( int n = 2 ; n > 0 ; n-- ) {
                        float life = 45.0f + m_rand.GetFloatSymmetry( 15.0f );
                        if ( -m_emit_frame > life ) {
                            continue;
                        }
                        Ptcl ptcl = null;
                        int bi = m_find_x, bj = m_find_y;
                        // 32 slot checks cover both blocks once.
                        int cnt = 32;
                        while ( cnt > 0 ) {
                            Block block = m_blocks[ bj ];
                            while ( bi < 16 ) {
                                if ( block.ptcls[ bi ].frame == float.MaxValue ) {
                                    ptcl = block.ptcls[ bi ];
                                    block.use_count++;
                                    m_active_num++;
                                    m_find_x = bi + 1;
                                    m_find_y = bj;
                                    cnt = 0;
                                    break;
                                }
                                bi++;
                                cnt--;
                            }
                            bi = 0;
                            if ( ++bj >= 2 ) bj = 0;
                        }
                        m_find_x = bi;
                        m_find_y = bj;
                        if ( ptcl == null ) continue;
                        ptcl.life = life;
                        ptcl.frame = -m_emit_frame;
                        ptcl.init_pos = init_pos;
                        {
                            // Start position uses an angle from GetFloat(PI) and a radius d that
                            // is the square root of a random value, which spreads points over the
                            // area instead of bunching them at the center, scaled to 0.1 on x and
                            // 0.75 on y.
                            float x = m_rand.GetFloat( (float)Mathf.PI );
                            float ssx, csx;
                            rymSinCos.Get( x, out ssx, out csx );
                            float d = rymUtil.FastSqrt( m_rand.GetFloat() );
                            ptcl.pos.x = 0.1f * d * ssx;
                            ptcl.pos.y = 0.75f * d * csx;
                            // qq is the cosine of d * PI / 2, so depth room shrinks to 0 at the
                            // rim: d = 0.5 gives sqrt(cos(PI/4)), about 0.84, times 0.75 and the
                            // signed factor.
                            d *= (float)Mathf.PI / 2;
                            float sso, qq;
                            rymSinCos.Get( d, out sso, out qq );
                            // The signed factor is 1 - u * u or its negative, so most values lie
                            // nearer plus or minus 1 than 0.
                            d = m_rand.GetFloatSymmetry();
                            if ( d >= 0 ) {
                                d = 1 - d * d;
                            } else {
                                d = -1 + d * d;
                            }
                            ptcl.pos.z = 0.75f * d * rymUtil.FastSqrt( qq );
                        }
                        // Spin angle is PI/2 offset by up to 3PI/2 either way, a span from -PI to
                        // 2PI.
                        float angle = (float)Mathf.PI / 2 + m_rand.GetFloatSymmetry( (float)( Mathf.PI * 3 / 2 ) );
                        rymUtil.QuaternionZXY( out ptcl.rot, angle, 0, 0 );
                        ptcl.speed = ptcl.pos;
                        ptcl.speed.Normalize();
                        rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry( (float)Mathf.PI / 6 ), m_rand.GetFloatSymmetry( (float)Mathf.PI / 6 ), m_rand.GetFloatSymmetry( (float)Mathf.PI / 6 ) );
                        {
                            float scale_p1, scale_p2;
                            // One shared variation keeps the puff square: both axes get 1 plus the
                            // same value within 0.25.
                            float scale_vari = m_rand.GetFloatSymmetry( 0.25f );
                            scale_p1 = 1 + scale_vari;
                            scale_p2 = 1 + scale_vari;
                            ptcl.scale_x = scale_p1;
                            ptcl.scale_y = scale_p2;
                        }
                        ptcl.unique = m_rand.GetUIntMax();
                    }
                    m_emit_frame += 2.0f;
                }
            }
        }
        Update( elapsed_frame );
    }
    void Update( float elapsed_frame )
    {
        Vector3 pos, vec_to_cam, vec_up, vec_side;
        Quaternion quaternion;
        Vector3 scaling;
        rymMatrix3x3 rot;
        Vector3 trans, all_sca, all_rot;
        bool scaling_1 = GetTRS( out pos, out quaternion, out scaling, out rot, out trans, out all_rot, out all_sca );
        bool enable_update = elapsed_frame > 0;
        Vector2 uv_min = new Vector2( 0, 0 );
        Vector2 uv_max = new Vector2( 1, 1 );
        Vector2 uv_l = new Vector2();
        Vector2 uv_r = new Vector2();
        Color color, col2;
        color = m_plug.real_color;
        col2 = new Color();
        // Setting m_update_color makes update_color true, so SetVtxColor writes each drawn
        // particle's color with its faded alpha.
        m_update_color = true;
        col2.r = color.r * 0.502935f;
        col2.g = color.g * 0.502935f;
        // Same per-channel factors as the tint passed to InitMesh.
        col2.b = color.b * 0.491194f;
        bool update_color = m_plug.update_color || m_update_color;
        Quaternion qq;
        Vector3 scale = new Vector3( 1, 1, 1 );
        Vector2[] uvs = m_uvs;
        Color[] colors = m_colors;
        foreach ( Block block in m_blocks ) {
            if ( block == null ) break;
            if ( block.use_count <= 0 ) continue;
            int cnt = block.use_count;
            for ( int i = 15 ; i >= 0 ; i-- ) {
                Ptcl ptcl = block.ptcls[ i ];
                if ( ptcl.frame == float.MaxValue ) continue;
                int idx = block.idx_top + ( i << 2 );
                float frame_elapsed, frame, frame_r;
                if ( enable_update ) {
                    if ( ptcl.frame >= 0 ) {
                        frame_elapsed = elapsed_frame;
                        ptcl.frame += frame_elapsed;
                    } else {
                        frame_elapsed = -ptcl.frame;
                        ptcl.frame = frame_elapsed;
                    }
                    if ( ptcl.frame > ptcl.life ) {
                        ClearVtx( idx );
                        ptcl.frame = float.MaxValue;
                        block.use_count--;
                        m_active_num--;
                        if ( --cnt == 0 ) break;
                        continue;
                    }
                    frame = ptcl.frame;
                    frame_r = frame / ptcl.life;
                    // Ease-out: the step is scaled by Lerp(0.04, 0, 2r - r * r); r = 0.5 gives t =
                    // 0.75 and 0.01 per frame, and motion stops at r = 1.
                    frame_elapsed *= Mathf.Lerp( 0.04f, 0.0f, ( -1 * ( frame_r - 2 ) * frame_r ) );
                    ptcl.pos.x += ptcl.speed.x * frame_elapsed;
                    ptcl.pos.y += ptcl.speed.y * frame_elapsed;
                    ptcl.pos.z += ptcl.speed.z * frame_elapsed;
                } else {
                    frame = ptcl.frame;
                    frame_r = frame / ptcl.life;
                }
                qq = ptcl.rot;
                {
                    float scale_p1;
                    float ri = frame_r;
                    // Size dips from 1 to 0.5 over the first tenth of life, then grows back to 1
                    // at death: r = 0.05 gives 0.75, and r = 0.55 gives 0.5 + 0.5 * 0.5 = 0.75.
                    if ( ri < 0.1f ) {
                        ri *= 10;
                        scale_p1 = 1 + ( -0.5f ) * ri;
                    } else {
                        ri = ( ri - 0.1f ) * 10 / 9;
                        scale_p1 = 0.5f + ( 0.5f ) * ri;
                    }
                    scale.x = ptcl.scale_x * scale_p1;
                    scale.y = ptcl.scale_y * scale_p1;
                }
                //-------------------------
                {
                    float alpha_p;
                    float ri = frame_r;
                    // Alpha rises over the first fifth of life and falls linearly to 0 at death: r
                    // = 0.1 gives 0.5, and r = 0.6 gives 1 - 0.4 * 1.25 = 0.5.
                    if ( ri < 0.2f ) {
                        ri *= 5;
                        alpha_p = ri;
                    } else {
                        ri = ( ri - 0.2f ) * ( 1.0f / 0.8f );
                        alpha_p = 1 - ri;
                    }
                    // col2 is shared by all particles, so its alpha is reset for each one before
                    // writing.
                    col2.a = color.a * alpha_p;
                }
                if ( ( ptcl.unique & 65536 )==0 ) {
                    uv_l.x = uv_max.x;
                    uv_r.x = uv_min.x;
                } else {
                    uv_l.x = uv_min.x;
                    uv_r.x = uv_max.x;
                }
                if( ( ptcl.unique & 131072 )==0 ){
                    uv_l.y = uv_max.y;
                    uv_r.y = uv_min.y;
                }else{
                    uv_l.y = uv_min.y;
                    uv_r.y = uv_max.y;
                }

                if ( scaling_1 ) {
                    vec_to_cam.x = ptcl.pos.x * scaling.x;
                    vec_to_cam.y = ptcl.pos.y * scaling.y;
                    vec_to_cam.z = ptcl.pos.z * scaling.z;
                } else {
                    vec_to_cam = ptcl.pos;
                }
                rot.GetRotate( out vec_to_cam, ref vec_to_cam );

                // Smoke has no fv terms, so adding and subtracting pos cancel and only the rotated
                // local position reaches SetVtxPos.
                vec_to_cam.x += pos.x;
                vec_to_cam.y += pos.y;
                vec_to_cam.z += pos.z;

                Rot2VecBB( out vec_up, out vec_side, ref qq );

                vec_to_cam.x -= pos.x;
                vec_to_cam.y -= pos.y;
                vec_to_cam.z -= pos.z;

                float scaleX = scale.x * scaling.x;
                float scaleY = scale.y * scaling.y;

                vec_up.x *= scaleX;
                vec_up.y *= scaleX;
                vec_up.z *= scaleX;

                vec_side.x *= scaleY;
                vec_side.y *= scaleY;
                vec_side.z *= scaleY;

                SetVtxPos( idx, ref vec_to_cam, ref vec_up, ref vec_side );
                SetVtxUV( uvs, idx, ref uv_l, ref uv_r );
                if( update_color ){
                    SetVtxColor( colors, idx, ref col2 );
                }else {
                    SetVtxAlpha( colors, idx, ref col2 );
                }

                if ( --cnt == 0 ) break;
            }
        }
    }
};


[AddComponentMenu("EeL/EeL_btl_crumble02_km06_a05")]
public class EeL_btl_crumble02_km06_a05 : rymFXScript
{
    /// <summary>
    /// Passed unchanged to base._init by IS.
    /// </summary>
    static string B = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAWAIAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAAACamZk/AAAAQWYrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAM3MTD0AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAM3MTD0AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAQAAAAAAFk4AABZOAACwTwAAMHUAAA==";
    override protected void IS()
    {
        base._init( B );
    }
    /// <summary>
    /// Maps index 0 and 1 to the a05p0 and a05p1 emitter classes; any other index gets null.
    /// </summary>
    override protected rymFXObject O( int i, object[] o )
    {
        switch ( i ) {
        case 0: return new EeL_btl_crumble02_km06_a05p0();
        case 1: return new EeL_btl_crumble02_km06_a05p1();
        }
        return null;
    }
    public override uint GetStamp() { return 2014071712; }
    public override string GetName() { return "EeL_btl_crumble02_km06_a05"; }
}
}
