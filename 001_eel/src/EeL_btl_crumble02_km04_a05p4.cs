// auto-generated from EfElemDump
// note that coordinate systems on unity are left-handed and ry-lib is right-handed. 
using UnityEngine;
using rhyme;
///////////////////////////////////////////////////////////////////////////////////////////////////
namespace eel {
	//-----------------------------------------------------------------------------
    internal class EeL_btl_crumble02_km04_a05p4 : rymFXParticle2Base
    {
        // uv anim auto-generated from binary.
        static Vector2[] ms_uvs = 
        {
            new Vector2( 0.000f, 0.750f ),  new Vector2( 0.250f, 0.750f ),  new Vector2( 0.500f, 0.750f ), new Vector2( 0.750f, 0.750f ),
            new Vector2( 0.000f, 0.500f ),  new Vector2( 0.250f, 0.500f ),  new Vector2( 0.500f, 0.500f ), new Vector2( 0.750f, 0.500f ),
            new Vector2( 0.000f, 0.250f ),  new Vector2( 0.250f, 0.250f ),  new Vector2( 0.500f, 0.250f ), new Vector2( 0.750f, 0.250f ),
            new Vector2( 0.000f, 0.000f ),  new Vector2( 0.250f, 0.000f ),  new Vector2( 0.500f, 0.000f ), new Vector2( 0.750f, 0.000f ),
        };

        /// <summary>
        /// Four blocks of 16 slots give a pool of 64 particles.
        /// </summary>
        Block[]        m_blocks = new Block[ 4 ];

        public EeL_btl_crumble02_km04_a05p4() : base( 4 )
        {
        }

        // call after constructor
        public override void Init() {
            // Cap on live particles, set below the pool size of 64.
            m_max_ptcl_num = 60;
            var uvs = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
            // 64 matches four blocks times 16 slots, each slot with four vertices.
            base.InitMesh( 64, new Color( 1.000f, 1.000f, 1.000f, 1.000f ) * m_plug.real_color, uvs );
            // idx_top becomes 0, 64, 128 and 192, so each block owns its own run of 64 vertices.
            for ( int i = 0; i < 4; i++ ) m_blocks[ i ] = new Block( i * 64 );
        }

        public override void Update( Camera camera, float elapsed_frame ) {
            // Emits and advances particles, then copies vertices and uvs into the mesh; colours
            // are written only when Update_Ptcl decides to.
            Emit( elapsed_frame, m_fx.GetCurFrame(), true );
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        /// <summary>
        /// Same countdown scheme as the other effects: m_emit_frame drops by the elapsed time, and
        /// each time it is zero or less a batch of up to 4 particles is spawned and 2 frames are
        /// added, so a call with elapsed_frame 5 can spawn two or three batches.
        /// </summary>
        private void Emit( float elapsed_frame, float cur_frame, bool enable_skip )
        {                
            float ef_frame = cur_frame - m_plug.start;                                                                                
            bool  f_en     = m_plug.IsEnable( cur_frame );                                                                            
            if ( f_en && CanEmit() ) {
                m_emit_frame -= elapsed_frame;                                                                                        
                if ( m_emit_frame <= 0.0f )                                                                                                    
                {       
                    Vector3    pos = m_plug.transform.position;                
                    Quaternion rot = m_plug.transform.rotation;
                    // Rotation, position and scale of the plug are read once per call and shared
                    // by every particle emitted in it.
                    rymMatrix3x3 mtx = new rymMatrix3x3();
                    mtx.FromQuaternion( ref rot );
                    Vector3 scale = m_plug.transform.lossyScale;
                    // A scale within 0.000001 of 1 on all three axes is flagged by setting scale.x
                    // to float.MaxValue, which makes the per-particle code below skip the
                    // multiply.
                    if ( Mathf.Abs( 1.0f - scale.x ) < 0.000001f && Mathf.Abs( 1.0f - scale.y ) < 0.000001f && Mathf.Abs( 1.0f - scale.z ) < 0.000001f )
                    {
                        scale.x = float.MaxValue;
                    }
                    while ( m_emit_frame <= 0.0f )                                                                               
                    {                                                                                                                          
                        float tot = ef_frame / m_plug.frame_num;                                                               
                        {                                                                                                                      
                            Ptcl  pp;                                                                                                      
                            int   x;                                                                                                       
                            int   y;                                                                                                       
                            int   y_cnt;                                                                                                   
                            // Lateness of this batch in frames; stored as a negative frame so the
                            // first update catches the particle up.
                            float em_frame = -m_emit_frame;                                                                                
                            for ( int i = 4; i > 0; i-- ) {                                                                
                                // Random life per particle; a particle whose life is already
                                // shorter than its lateness is not spawned.
                                float life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
                                if ( em_frame <= life )                                                                                
                                {       
                                    // find free raw particle from start to end. 
                                    // write private-variable by using local-variable.
                                    pp      = null;
                                    x       = m_find_x;                                                                                              
                                    y       = m_find_y;                                                                                              
                                    // y_cnt 64 allows one full pass over all four blocks' slots,
                                    // starting from the shared cursor and wrapping at block 4 back
                                    // to block 0.
                                    y_cnt   = 64;                                                                                    
                                    while ( y_cnt > 0 )                                                                                        
                                    {                                                                                                      
                                        Block blk = m_blocks[ y ];                                                               
                                        for (;x<16;x++,y_cnt--)
                                        {
                                            if ( blk.ptcls[ x ].frame == float.MaxValue )                     
                                            {
                                                pp = blk.ptcls[ x ];                                       
                                                blk.use_count++;                                           
                                                m_active_num++;                                                           
                                                m_find_x = x + 1;
                                                m_find_y = y;
                                                y_cnt = 0;
                                                break;    
                                            }                                                                              
                                        }
                                        x = 0;
                                        if ( ++y >= 4 ) y = 0;                                                                    
                                    }                                                                                                      

                                    m_find_x = x;                                                                                              
                                    m_find_y = y;
                                    // Pool full: this attempt is dropped and the batch continues
                                    // with the next one.
                                    if ( pp == null )                                                                                      
                                        continue;

                                    // write raw particle. don't write common variables here.
                                    pp.life = life;     
                                    pp.frame = -em_frame;                                                                           
                                    pp.init_pos = pos;                                                                                         

                                    // fv0 is a constant per-frame drift of (0, 0.04, -0.04) turned
                                    // into the plug's orientation at emission time, and scaled by
                                    // the plug's scale unless that scale was flagged as 1.
                                    mtx.GetRotate( out pp.fv0, 0.0f, 0.04f, -0.04f );
                                    if ( scale.x != float.MaxValue )
                                    {
                                        pp.fv0.x *= scale.x;
                                        pp.fv0.y *= scale.y;
                                        pp.fv0.z *= scale.z;
                                    }

                                    // fv1 is a constant downward per-frame acceleration of 0.002,
                                    // rotated and scaled the same way; both vectors stay fixed for
                                    // the particle's life.
                                    mtx.GetRotate( out pp.fv1, 0.0f, -0.002f,  0.000f );
                                    if ( scale.x != float.MaxValue )
                                    {
                                        pp.fv1.x *= scale.x;
                                        pp.fv1.y *= scale.y;
                                        pp.fv1.z *= scale.z;
                                    }

                                    // pos
                                    pp.pos.x = m_rand.GetFloatSymmetry( 1.75f );
                                    // Spawn offset mainly along x (plus or minus 1.75), thin along
                                    // y, and z is 0.
                                    pp.pos.y = m_rand.GetFloatSymmetry( 0.1f );
                                    pp.pos.z = 0.0f;

                                    // rot
                                    float rot_z = m_rand.GetFloatSymmetry( (float)rymConst.PI_X2 );
                                    rymUtil.QuaternionZXY( out pp.rot, rot_z, 0.0f, 0.0f );

                                    // speed
                                    pp.speed = pp.pos;
                                    // Speed points outward from the emitter along the spawn
                                    // offset, then is tilted by up to 30 degrees about each axis.
                                    // A zero offset normalizes to the zero vector in Unity, and
                                    // such a particle has no outward speed.
                                    pp.speed.Normalize();
                                    rymUtil.RotateZXY( ref pp.speed, m_rand.GetFloatSymmetry(30.0f / (180.0f / (float)rymConst.PI)), m_rand.GetFloatSymmetry(30.0f / (180.0f / (float)rymConst.PI)), m_rand.GetFloatSymmetry(30.0f / (180.0f / (float)rymConst.PI)) );

                                    // Base size of about 0.2, much smaller than the sibling
                                    // effect's 0.75.
                                    float sx = 0.2f + m_rand.GetFloatSymmetry(0.125f);
                                    float sy = 0.2f + m_rand.GetFloatSymmetry(0.125f);

                                    pp.scale_x = sx;
                                    pp.scale_y = sy;

                                    // Random bits; bits 16 and 17 choose texture mirroring in
                                    // Update_Ptcl.
                                    pp.unique = m_rand.GetUIntMax();
                                 }                                                                                                     
                            }
                        }                                                  
                        // Next batch is due 2 frames later.
                        m_emit_frame += 2.0f;
                    }                                                                                                                      
                }                                                                                                                          
            }   
            // Runs on every call so existing particles age even while emission is disabled.
            Update_Ptcl( elapsed_frame );                               
        }                                                                                                                                          
    
        /// <summary>
        /// Ages each live slot, frees expired ones, then builds its quad from the outward motion in
        /// pos plus drift and gravity-like terms computed from the total frame, with a 16-cell
        /// flipbook uv.
        /// </summary>
        private void Update_Ptcl( float elapsed_frame )
        {
            Vector3    trs_t;      Vector3    trs_s;      Quaternion trs_r;      rymMatrix3x3 rot_m;    
            Vector3    ttmp;       Vector3    tvec0;      Vector3    tvec1;    
            bool       trs_valid = this.GetTRS( out trs_t, out trs_r, out trs_s, out rot_m, out ttmp, out tvec0, out tvec1 );
            // With no positive elapsed time, particles keep their frame and pos, and vertices are
            // rebuilt from that state.
            bool       ef_valid_frame = ( elapsed_frame > 0.0f );

            Vector2    sv2 = new Vector2( 0.000f, 0.000f );
            Vector2    ev2 = new Vector2( 1.000f, 1.000f );
            Vector2    s, e;

            // One colour for all particles, the plug colour unchanged; no per-age fade is applied.
            Color color = new Color( 
                      m_plug.real_color.r * 1.0f
                    , m_plug.real_color.g * 1.0f
                    , m_plug.real_color.b * 1.0f
                    , m_plug.real_color.a * 1.0f );
            
            // Vertex colours are rewritten only when the plug or this object asks for it.
            bool       c_update        = m_plug.update_color || m_update_color;
            Quaternion quat;
            Vector3    sca             = new Vector3( 1.000f, 1.000f, 1.000f );
            Vector2    [] uvs          = m_uvs;
            Color      [] colors       = m_colors;
            Ptcl       p;
            Block      blk;
            int        j, k, v;

            // Same block and slot walk as Emit's pool: null ends the scan, empty blocks are
            // skipped, and j stops the slot loop after the last live particle.
            for ( int i = 0; i < 4; i++ ) {  
                blk = m_blocks[ i ];                              
                if ( blk == null ) {
                    break;
                }
                if ( blk.use_count <= 0 ) {
                    continue;
                }

                // update particle
                j = blk.use_count;
                for ( k = 15; k >= 0; k-- ) {
                    p = blk.ptcls[ k ];   
                    if ( p.frame == float.MaxValue ) continue;                 
                    // Vertex index of this slot's first corner, four per slot.
                    v = blk.idx_top + 4 * k;   

                    float delta_frame = 0.0f;
                    float f = 0.0f;

                    // update position
                    if ( ef_valid_frame ) {
                        // A negative frame marks a new particle: its frame becomes the stored
                        // lateness and it moves by that amount in one step.
                        if ( p.frame >= 0.0f ) 
                        {
                            delta_frame = elapsed_frame;
                            p.frame += delta_frame;
                        }
                        else 
                        { 
                            delta_frame = -p.frame; 
                            p.frame = delta_frame;
                        }

                        // check finish
                        if ( p.frame > p.life ) {
                            // Frees the slot for Emit: vertices cleared, frame set back to
                            // float.MaxValue, and both live counters lowered.
                            ClearVtx( v );    
                            p.frame = float.MaxValue;                   
                            blk.use_count--;
                            m_active_num--;
                            if ( --j <= 0 ) break;
                            continue;
                        }

                        f = f = p.frame;

                        float totf = f / p.life;

                        // Outward motion is 0.04 units per frame along speed, accumulated into
                        // pos.
                        delta_frame *= 0.040f;
                        p.pos.x += p.speed.x * delta_frame; 
                        p.pos.y += p.speed.y * delta_frame;
                        p.pos.z += p.speed.z * delta_frame;
                    }
                    else {
                        f = f = p.frame;

                        var totf = f / p.life;
                    }

                    // update particle
                    quat = p.rot;

                    // calculate current scale
                    var totf2 = f / p.life;
                    
                    float w0;
                    float w1;
                    {                                                        
                        // Size shrinks along age squared toward 0.2 of the base at end of life. At
                        // totf 0.5, t0 is 0.25 and the factor is 1 - 0.8 * 0.25 = 0.8.
                        float t0 = (totf2*totf2);
                        
                        w0 = 1.000f + (-0.800f*t0);
                        w1 = 1.000f + (-0.800f*t0);
                    }

                    sca.x = p.scale_x * w0;
                    sca.y = p.scale_y * w1;

                    // calculate particle uv.
                    // check x-flip and y-flip to determine uv.
                    if ( (p.unique & (0x1<<16)) == 0 ) { s.x = ev2.x; e.x = sv2.x; }
                                                       else            { s.x = sv2.x; e.x = ev2.x; }
                    if ( (p.unique & (0x1<<17)) == 0 ) { s.y = ev2.y; e.y = sv2.y; }
                                                       else            { s.y = sv2.y; e.y = ev2.y; }

                    // Flipbook step: one cell every frame over 16 frames. animf above 1 wraps, and
                    // exactly 1 stays 1, so frame 16 gives index 15 and frame 17 gives 0.0625 and
                    // index 0.
                    float animf = p.frame * 0.0625f;
                    if ( animf > 1.0f ) animf %= 1.0f;
                    // 15.999 keeps the index within 0 to 15 even when animf is exactly 1.
                    uint index = (uint)( 15.999f * animf );
                    // Picks a 0.25-wide cell from ms_uvs and applies the mirroring chosen above.
                    // Example: frame 8 gives index 7, cell (0.75, 0.5). Unmirrored x runs from
                    // 0.75 to 1.0; mirrored x starts at 1 - 0.25 + 0.25 = 1.0 and ends at 0.75,
                    // the same cell reversed.
                    if ( ( p.unique & (0x1<<16) ) == 0 ) { s.x = s.x - ( 1.000f - ms_uvs[ index ].x ) + 0.25f; e.x = s.x - 0.25f; }
                    else                                 { s.x = s.x +             ms_uvs[ index ].x  ; e.x = s.x + 0.25f; }
                    if ( ( p.unique & (0x1<<17) ) == 0 ) { s.y = s.y - ( 1.000f - ms_uvs[ index ].y ) + 0.25f; e.y = s.y - 0.25f; }
                    else                                 { s.y = s.y +             ms_uvs[ index ].y  ; e.y = s.y + 0.25f; }

                    // With a valid transform the local offset is scaled per axis by trs_s;
                    // otherwise it is rotated unscaled.
                    if ( trs_valid )
                    {
                        tvec1.x = p.pos.x * trs_s.x;
                        tvec1.y = p.pos.y * trs_s.y;
                        tvec1.z = p.pos.z * trs_s.z;
                    }                    
                    else {
                        tvec1 = p.pos;
                    }

                    // Rotates the offset in place, then adds the translation so the drift terms
                    // below are applied in the same space.
                    rot_m.GetRotate( out tvec1, ref tvec1 );
                    tvec1.x += trs_t.x;
                    tvec1.y += trs_t.y;
                    tvec1.z += trs_t.z;
                    // linear pos
                    float magx = p.frame;
                    // Drift is computed from the particle's total frame rather than accumulated.
                    // At frame 10, fv0 (0, 0.04, -0.04) adds (0, 0.4, -0.4).
                    tvec1.x += magx * p.fv0.x;
                    tvec1.y += magx * p.fv0.y;
                    tvec1.z += magx * p.fv0.z;
                    // square pos
                    float frame = p.frame;
                    // frame * (frame + 1) / 2 is the sum 1 + 2 + ... + frame for whole frames, the
                    // distance a constant per-frame acceleration covers. At frame 10 that is 55,
                    // so fv1 (0, -0.002, 0) adds (0, -0.11, 0).
                    float eff_pow = frame * 0.5f * ( frame + 1 );
                    tvec1.x += eff_pow * p.fv1.x;
                    tvec1.y += eff_pow * p.fv1.y;
                    tvec1.z += eff_pow * p.fv1.z;
                    
                    // Edge vectors of the billboard from its fixed rotation.
                    Rot2VecBB( out tvec0, out ttmp, ref quat );
                    tvec1.x -= trs_t.x;
                    tvec1.y -= trs_t.y;
                    tvec1.z -= trs_t.z;
                    // Removing trs_t leaves the rotated offset plus drift and fall terms, which is
                    // what SetVtxPos receives; the edges are then scaled by size times the
                    // transform's x and y scale.
                    magx = sca.x  * trs_s.x;
                    float magy = sca.y  * trs_s.y;
                    tvec0.x *= magx;
                    tvec0.y *= magx;
                    tvec0.z *= magx;
                    ttmp.x  *= magy;
                    ttmp.y  *= magy;
                    ttmp.z  *= magy;

                    // Position and uv are written for every live particle, colour only when
                    // c_update is set.
                    SetVtxPos( v, ref tvec1, ref tvec0, ref ttmp );
                    SetVtxUV( uvs, v, ref s, ref e );
                    if ( c_update )
                    {
                        SetVtxColor( colors, v, ref color );
                    }
                    // Stops the slot loop once all live particles in this block are handled.
                    if ( --j <= 0 ) break;
                }
            }
        }

        #region internal

        /// <summary>
        /// Per-slot state kept between lives and overwritten on each emission.
        /// </summary>
        private class Ptcl {
            public Vector3    pos;                       // current position.
            public Vector3    init_pos;
            public float      life;
            public Vector3    speed;                     
            public Quaternion rot;                       
            public float      scale_x;
            public float      scale_y;
            public uint       unique;
            /// <summary>
            /// Per-frame drift, multiplied by the total frame in Update_Ptcl.
            /// </summary>
            public Vector3    fv0;
            /// <summary>
            /// Per-frame acceleration, multiplied by frame * (frame + 1) / 2 in Update_Ptcl.
            /// </summary>
            public Vector3    fv1;

            /// <summary>
            /// float.MaxValue marks the slot free, so every slot starts unused.
            /// </summary>
            public float      frame           = System.Single.MaxValue;
        }                                   

        /// <summary>
        /// Group of 16 slots with a live count used to skip empty blocks and end scans early.
        /// </summary>
        private class Block {
            public int     use_count;                        // use-num. 
            public int     idx_top;                          // "blk.idx_top + 4*i" is index of each u-vertex.
            public Ptcl[]  ptcls           = new Ptcl[ 16 ];

            public Block( int idx ) {
                idx_top     = idx;
                for (int i = 0; i < 16; i++) {
                    ptcls[ i ] = new Ptcl();
                }
            }
        }

        #endregion
    }
}
