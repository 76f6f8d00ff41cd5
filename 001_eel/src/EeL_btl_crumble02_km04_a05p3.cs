// auto-generated from EfElemDump
// note that coordinate systems on unity are left-handed and ry-lib is right-handed. 
using UnityEngine;
using rhyme;

///////////////////////////////////////////////////////////////////////////////////////////////////
namespace eel {
	//-----------------------------------------------------------------------------------
    internal class EeL_btl_crumble02_km04_a05p3 : rymFXParticle2Base
    {

        #region internal

        /// <summary>
        /// Pool of particle slots in a single block of 16, so up to 16 particles can hold a slot at
        /// once.
        /// </summary>
        Block[]        m_blocks = new Block[1];

        public EeL_btl_crumble02_km04_a05p3() : base (3) {
        }

        // call after constructor
        public override void Init() {
            // Cap on live particles, set here; each emission batch below tries to place 10
            // particles.
            m_max_ptcl_num = 10;
            var uvs = new Vector2[4] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
            // The count of 16 matches one block of 16 slots, and each particle gets four vertices
            // (see Block.idx_top); the base colour is white tinted by the plug's real_color.
            base.InitMesh( 16, new Color( 1.000f, 1.000f, 1.000f, 1.000f ) * m_plug.real_color, uvs );
            // With one block, i * 64 gives idx_top 0, so the block's slots use vertices 0 to 63.
            for ( int i = 0; i < 1; i++ ) m_blocks[ i ] = new Block( i * 64 );
        }

        /// <summary>
        /// Emits and advances particles first, then copies the rebuilt vertex and uv arrays into
        /// the mesh so this frame's changes are drawn.
        /// </summary>
        public override void Update( Camera camera, float elapsed_frame ) {
            Emit( elapsed_frame, m_fx.GetCurFrame(), true );
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        /// <summary>
        /// m_emit_frame is a countdown in frames shared across calls: each call subtracts the
        /// elapsed time, and every time it reaches zero or below a batch is spawned and 30 frames
        /// are added back. Update_Ptcl runs at the end whether or not anything was emitted.
        /// </summary>
        private void Emit( float elapsed_frame, float cur_frame, bool enable_skip )
        {                
            float ef_frame = cur_frame - m_plug.start;                                                                                
            bool  f_en     = m_plug.IsEnable( cur_frame );                                                                            
            if ( f_en && CanEmit() ) {
                // Example: m_emit_frame 0.5 and elapsed_frame 2 gives -1.5, so one batch is
                // spawned with em_frame 1.5, then 30 is added, leaving 28.5 and ending the while
                // loop.
                m_emit_frame -= elapsed_frame;                                                                                        
                if ( m_emit_frame <= 0.0f )                                                                                                    
                {       
                    // Read once per call, so every particle in every batch emitted in this call
                    // records the same init_pos.
                    Vector3 pos = m_plug.transform.position;                
                    while ( m_emit_frame <= 0.0f )                                                                               
                    {                                                                                                                          
                        float tot = ef_frame / m_plug.frame_num;                                                               
                        {                                                                                                                      
                            Ptcl  pp;                                                                                                      
                            int   x;                                                                                                       
                            int   y;                                                                                                       
                            int   y_cnt;                                                                                                   
                            // em_frame is how many frames late this batch is relative to its ideal
                            // emission time; it is stored below as a negative frame so the first
                            // update can catch the particle up by that amount.
                            float em_frame = -m_emit_frame;                                                                                
                            // Tries to place 10 particles per batch; attempts that draw a life
                            // shorter than em_frame, or that find no free slot, are dropped
                            // without retry.
                            for ( int i = 10; i > 0; i-- ) {                                                                
                                // Each particle gets its own random life, 45 frames plus or minus
                                // the symmetric random term.
                                float life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
                                // A particle already older than its whole life at the moment it
                                // would appear is never spawned.
                                if ( em_frame <= life )                                                                                
                                {       
                                    // find free raw particle from start to end. 
                                    // write private-variable by using local-variable.
                                    pp = null;
                                    // The search starts at the shared cursor (m_find_x, m_find_y)
                                    // rather than slot 0, and y_cnt limits it to 16 slot checks,
                                    // one full pass over the pool.
                                    x = m_find_x;                                                                                              
                                    y = m_find_y;                                                                                              
                                    y_cnt = 16;                                                                                    
                                    while ( y_cnt > 0 )                                                                                        
                                    {                                                                                                      
                                        Block blk = m_blocks[ y ];                                                               
                                        // A slot is free when its frame is float.MaxValue; taking
                                        // it raises both the block's use_count and the shared
                                        // m_active_num, which Update_Ptcl lowers again when the
                                        // particle ends.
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
                                        // Moves to the next block and wraps to block 0; with one
                                        // block y always returns to 0.
                                        if ( ++y >= 1 ) y = 0;                                                                    
                                    }                                                                                                      

                                    // The cursor is written back from the locals, so the next
                                    // search in this or a later call resumes from here.
                                    m_find_x = x;                                                                                              
                                    m_find_y = y;
                                    // No free slot in the whole pool: this particle is skipped and
                                    // the loop goes on to the next attempt.
                                    if ( pp == null )                                                                                      
                                        continue;

                                    // write raw particle. don't write common variables here.
                                    pp.life = life;     
                                    // Negative frame marks a particle that has not had its first
                                    // update; for example em_frame 1.5 stores -1.5, and
                                    // Update_Ptcl then sets frame to 1.5 and moves it by 1.5
                                    // frames at once.
                                    pp.frame = -em_frame;                                                                           
                                    pp.init_pos = pos;                                                                           

                                    // Spawn offset spreads the particles mainly along x (plus or
                                    // minus 1.75) with only a thin spread along y (plus or minus
                                    // 0.1), and z is 0.
                                    pp.pos.x = m_rand.GetFloatSymmetry(1.75f);
                                    pp.pos.y = m_rand.GetFloatSymmetry(0.1f);
                                    pp.pos.z = 0.0f;

                                    // Random spin about z within plus or minus one full turn,
                                    // stored as the particle's fixed billboard rotation.
                                    float rot_z = m_rand.GetFloatSymmetry( (float)rymConst.PI_X2 );
                                    rymUtil.QuaternionZXY( out pp.rot, rot_z, 0.0f, 0.0f );

                                    pp.speed.x = 0.0f;
                                    pp.speed.y = 1.0f;
                                    pp.speed.z = 0.0f;
                                    // Starts from straight up (0, 1, 0) and tilts it by a random
                                    // angle of up to 30 degrees about each of the three axes; 30 /
                                    // (180 / PI) converts degrees to radians.
                                    rymUtil.RotateZXY( ref pp.speed, m_rand.GetFloatSymmetry(30.0f / (180.0f / (float)rymConst.PI)), m_rand.GetFloatSymmetry(30.0f / (180.0f / (float)rymConst.PI)), m_rand.GetFloatSymmetry(30.0f / (180.0f / (float)rymConst.PI)) );

                                    // Independent base width and height of about 0.75 each, later
                                    // multiplied by the spread factors.
                                    float sx = 0.75f + m_rand.GetFloatSymmetry(0.125f);
                                    float sy = 0.75f + m_rand.GetFloatSymmetry(0.125f);
                                    pp.scale_x = sx;
                                    pp.scale_y = sy;

                                    // Random bits; bits 16 and 17 are read in Update_Ptcl to
                                    // mirror the texture per axis.
                                    pp.unique = m_rand.GetUIntMax();

                                    // One shared random term is added to w1, w3 and w5, so width,
                                    // height and the third factor all grow by the same extra
                                    // amount. With mul 0, width goes from 1.0 to 1.2 times the
                                    // base size.
                                    float mul = m_rand.GetFloatSymmetry(0.2f);
                                    pp.w0 = 1.0f      ;pp.w1 = 1.2f + mul;
                                    pp.w2 = 1.0f      ;pp.w3 = 1.2f + mul;
                                    pp.w4 = 1.0f      ;pp.w5 = 1.0f + mul;
                                 }                                                                                                     
                            }
                        }                                                  

                        // Next batch is due 30 frames later; the while loop repeats until the
                        // countdown is positive again, so a long elapsed_frame spawns several
                        // batches in one call.
                        m_emit_frame += 30.0f;                                                                                    
                    }                                                                                                                              
                }                                                                                                                          
            }   
            // Runs on every call, also when emission is disabled, so live particles keep ageing
            // and fading.
            Update_Ptcl( elapsed_frame );                               
        }                                                                                                                                          

        /// <summary>
        /// Walks every live slot, ages it, frees it once past its life, and rebuilds its four
        /// vertices' position, uv and colour from its normalized age totf = frame / life.
        /// </summary>
        private void Update_Ptcl( float elapsed_frame )
        {
            Vector3    trs_t;      Vector3    trs_s;      Quaternion trs_r;      rymMatrix3x3 rot_m;    
            Vector3    ttmp;       Vector3    tvec0;      Vector3    tvec1;    
            bool       trs_valid = this.GetTRS( out trs_t, out trs_r, out trs_s, out rot_m, out ttmp, out tvec0, out tvec1 );
            // With zero or negative elapsed time, particles neither age nor move, but their
            // vertices are still rebuilt from the stored state.
            bool       ef_valid_frame = ( elapsed_frame > 0.0f );

            Vector2    sv2 = new Vector2( 0.000f, 0.000f );
            Vector2    ev2 = new Vector2( 1.000f, 1.000f );
            Vector2    s, e;
            Color      c = m_plug.real_color;
            Color      col;

            // Set on every pass; this method writes the vertex colour of every live particle.
            m_update_color = true;
            Quaternion quat;
            Vector3    sca             = new Vector3( 1.000f, 1.000f, 1.000f );
            Vector2    [] uvs          = m_uvs;
            Color      [] colors       = m_colors;
            Ptcl       p;
            Block      blk;
            int        j, k, v;

            // Uses the same block count as Init; a null block ends the scan, and an empty block is
            // skipped without reading its slots.
            for ( int i = 0; i < 1; i++ ) {  
                blk = m_blocks[ i ];                              
                if ( blk == null ) {
                    break;
                }
                if ( blk.use_count <= 0 ) {
                    continue;
                }

                // update particle
                j = blk.use_count;
                // j counts down the block's live particles, so the slot loop can stop as soon as
                // the last live one has been handled instead of visiting all 16.
                for ( k = 15; k >= 0; k-- ) {
                    p = blk.ptcls[ k ];   
                    if ( p.frame == float.MaxValue ) continue;                 
                    // Each slot owns four consecutive vertices starting at idx_top + 4 * k; slot 3
                    // of a block with idx_top 0 uses vertices 12 to 15.
                    v = blk.idx_top + 4 * k;   

                    float delta_frame;
                    float f;
                    float totf;

                    // update
                    if ( ef_valid_frame ) {
                        // A non-negative frame advances by the elapsed time. A negative frame is a
                        // fresh particle: its frame becomes the lateness stored at emission, and
                        // it moves by that much instead.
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
                            // Expired: its vertices are cleared, the slot is marked free with
                            // float.MaxValue for Emit's search, and both counters drop to match
                            // the increments made when it was taken.
                            ClearVtx( v );    
                            p.frame = float.MaxValue;                   
                            blk.use_count--;
                            m_active_num--;
                            if ( --j <= 0 ) break;
                            continue;
                        }

                        f = f = p.frame;

                        // totf runs from 0 at birth to 1 at end of life and drives spread, colour
                        // and alpha below.
                        totf = f / p.life;
                        
                        // update position
                        delta_frame *= 0.010f;
                        // Movement is 0.01 units per frame along the speed vector, accumulated
                        // into pos.
                        p.pos.x += p.speed.x * delta_frame; 
                        p.pos.y += p.speed.y * delta_frame;
                        p.pos.z += p.speed.z * delta_frame;
                    }
                    else {
                        f = f = p.frame;

                        totf = f / p.life;
                    }

                    // update particle
                    quat = p.rot;

                    // calculate current spread
                    float w0;
                    float w1;
                    float w2;
                    {                                                        
                        float t0 = (totf*totf);
                        
                        // Each factor moves from its start weight toward its end weight along totf
                        // squared, so growth is slow early and faster late. At totf 0.5, t0 is
                        // 0.25, and with mul 0 width is 1.0 + 0.2 * 0.25 = 1.05 times scale_x.
                        w0 = p.w0 + ((p.w1-p.w0)*t0);
                        w1 = p.w2 + ((p.w3-p.w2)*t0);
                        w2 = p.w4 + ((p.w5-p.w4)*t0);
                    }

                    // calculate current scale
                    sca.x = p.scale_x * w0;
                    sca.y = p.scale_y * w1;

                    // calculate current color (transparent)
                    float r;
                    float g;
                    float b;
                    {                                          
                        // Piecewise linear colour ramp over three spans of totf. From 0 to 0.25
                        // green and blue fall from white; from 0.25 to 0.5 it moves on to grey
                        // 0.252446; after 0.5 it falls to black at totf 1. Example: totf 0.125
                        // gives t2 0.5, so g = 1 - 0.497065 * 0.5, about 0.75, and b = 0.5.
                        float t2 = totf;
                        if ( t2 < 0.25f ) {
                            t2 *= 4.000f;
                            r = 1.000f;
                            g = 1.000f + (-0.497065f*t2);
                            b = 1.000f + (-1.000f*t2);
                        }
                        else if ( t2 < 0.50f ) {
                            t2 = (t2 - 0.25f) * 4.000f;
                            r = 1.000f + (-0.747554f*t2);
                            g = 0.502935f + (-0.250489f*t2);
                            b = 0.000f + ( 0.252446f*t2);
                        }
                                                            else { 
                            t2 = (t2 - 0.50f) * 2.000f;
                            r = 0.252446f + (-0.252446f*t2);
                            g = 0.252446f + (-0.252446f*t2);
                            b = 0.252446f + (-0.252446f*t2);
                        }
                    }

                    // The ramp multiplies the plug colour read at the top of the method, so a
                    // tinted plug tints every particle.
                    col.r = c.r * r ;
                    col.g = c.g * g ;
                    col.b = c.b * b ;

                    // calculate current alpha
                    float a0;
                    {                                                          
                        // Alpha stays 1 for the first quarter of life, then falls along a square
                        // curve that reaches about 0 at totf 1. Example: totf 0.625 gives t1 =
                        // 0.375 * 1.333333 = 0.5, squared 0.25, so a0 = 0.75.
                        float t1 = totf;
                        if ( t1 < 0.25f ) {
                            t1 *= 4.000f;
                            a0 = 1.000f;
                        }
                                                            else {
                            t1 = (t1 - 0.25f) * 1.333333f;
                            t1 = t1 * t1;
                            a0 = 1.000f + (-1.000f*t1);
                        }
                    }
                    col.a = c.a * a0;

                    // calculate uv
                    if ( (p.unique & (0x1<<16)) == 0 ) { s.x = ev2.x; e.x = sv2.x; }
                                                       else            { s.x = sv2.x; e.x = ev2.x; }
                    // Bits 16 and 17 of unique choose mirroring per axis: with the bit clear,
                    // start and end are swapped (s = 1, e = 0), flipping the texture on that axis
                    // for that particle's whole life.
                    if ( (p.unique & (0x1<<17)) == 0 ) { s.y = ev2.y; e.y = sv2.y; }
                                                       else            { s.y = sv2.y; e.y = ev2.y; }

                    // calculate matrix
                    if ( trs_valid )
                    {
                        // When GetTRS reports a valid transform, the local offset is scaled per
                        // axis by trs_s before rotation; otherwise it is rotated unscaled.
                        tvec1.x = p.pos.x * trs_s.x;
                        tvec1.y = p.pos.y * trs_s.y;
                        tvec1.z = p.pos.z * trs_s.z;
                    }                    
                    else tvec1 = p.pos;

                    // Rotates the offset in place with rot_m, both in and out being tvec1.
                    rot_m.GetRotate( out tvec1, ref tvec1 );
                    tvec1.x += trs_t.x;
                    tvec1.y += trs_t.y;
                    tvec1.z += trs_t.z;
                    // Builds the billboard's two edge vectors, tvec0 and ttmp, from the particle's
                    // fixed rotation.
                    Rot2VecBB( out tvec0, out ttmp, ref quat );
                    // Subtracting trs_t again undoes the addition above, so SetVtxPos receives the
                    // rotated and scaled offset without the translation.
                    tvec1.x -= trs_t.x;
                    tvec1.y -= trs_t.y;
                    tvec1.z -= trs_t.z;

                    // Width and height scale the two edge vectors separately and also take the
                    // transform's x and y scale.
                    float magx = sca.x  * trs_s.x;
                    float magy = sca.y  * trs_s.y;
                    tvec0.x *= magx;
                    tvec0.y *= magx;
                    tvec0.z *= magx;
                    ttmp.x  *= magy ;
                    ttmp.y  *= magy ;
                    ttmp.z  *= magy ;

                    // Writes the four vertices of slot v; the uv and colour arrays are the class's
                    // own arrays, bound to locals above.
                    SetVtxPos( v, ref tvec1, ref tvec0, ref ttmp );
                    SetVtxUV( uvs, v, ref s, ref e );
                    SetVtxColor( colors, v, ref col );
                    // Counts off one live particle; once all of the block's live particles are
                    // handled, the remaining slots are not visited.
                    if ( --j <= 0 ) break;
                }
            }
        }

        /// <summary>
        /// Per-slot state reused across lives. w0 to w5 are start and end pairs for the three
        /// spread factors.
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
            public float      w0;
            public float      w1;
            public float      w2;
            public float      w3;
            public float      w4;
            public float      w5;

            /// <summary>
            /// float.MaxValue means free, so every slot begins empty.
            /// </summary>
            public float      frame           = System.Single.MaxValue;
        }                                   

        /// <summary>
        /// Fixed group of 16 slots with a shared live count used to skip empty blocks and stop
        /// scans early.
        /// </summary>
        private class Block {
            public int     use_count;                        // use-num. 
            public int     idx_top;                          // "blk.idx_top + 4*i" is index of each u-vertex.
            public Ptcl[]  ptcls           = new Ptcl[ 16 ];

            /// <summary>
            /// idx is the first vertex of the block's 64 vertices (16 slots times 4).
            /// </summary>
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
