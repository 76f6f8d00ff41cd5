/*
 * Three billboard particle emitters derive from rymFXParticle2Base, and each keeps 16 particle
 * slots in one Block whose quads use four consecutive vertices starting at the block's idx_top.
 * Update calls _calc and then pushes m_verts (and, in the third class, m_uvs) into the mesh. _calc
 * counts the emission timer down, claims free slots and seeds new particles, then calls _move.
 * _move ages every live particle, frees the expired ones and writes their vertices, colours and
 * UVs. A slot is free when its frame is float.MaxValue, and a negative frame marks a particle born
 * partway through the current step.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
    /// <summary>
    /// Camera-facing quad emitter that emits only while m_emit_count is below 1. Each particle
    /// lives 60 frames, keeps the zero local offset it was emitted with, and fades out over the
    /// last fifth of its life.
    /// </summary>
    internal class EeL_btl_redturn_01p1 : rymFXParticle2Base
    {
        /// <summary>
        /// Per-slot state: frame is the particle's age in frames, float.MaxValue marks the slot as
        /// free, and a negative value is the age a newborn takes on at its first update.
        /// </summary>
        private class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            /// <summary>
            /// Starting at float.MaxValue means every slot begins free.
            /// </summary>
            public float frame = float.MaxValue;
        }

        /// <summary>
        /// Fixed pool of 16 slots: use_count lets _move stop scanning once every live slot is
        /// handled, and idx_top is the first vertex index of the block's quads.
        /// </summary>
        private class Block
        {
            public int use_count;
            public int idx_top;
            public Ptcl[] ptcls = new Ptcl[16];

            public Block( int idx )
            {
                idx_top = idx;
                // Every slot is allocated up front, so emission and _move never allocate and never
                // see null entries.
                for ( int i = 16 - 1 ; i >= 0 ; i-- ) ptcls[ i ] = new Ptcl();
            }
        }
        
        /// <summary>
        /// There is only one block, so the slot search wraps y back to 0 and vertex indices run
        /// from 0 to 63.
        /// </summary>
        private Block[] m_blocks = new Block[ 1 ];

        public EeL_btl_redturn_01p1() : base( 2 )
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 6;

            // Each quad samples the whole texture, from 0 to 1 on both axes.
            Vector2[] uvs = new Vector2[]
            {
                new Vector2( 0, 0 ), new Vector2( 1, 0 ), new Vector2( 0, 1 ), new Vector2( 1, 1 )
            };

            SetTwoColors( new Color( 1.000000f, 0.377691f, 0.502935f, 0.000000f ), 1, 2 );
            // The base vertex colour uses the same green and blue factors (0.064579 and 0.189824)
            // that _move applies to real_color on each frame; only the alpha differs.
            InitMesh( 16, new Color( 1.000000f, 0.064579f, 0.189824f, 1.000000f ) * m_plug.real_color, uvs );

            for ( int i = 0 ; i < 1 ; i++ )
            {
                // i * 64 gives each block its own run of 16 quads × 4 vertices.
                m_blocks[ i ] = new Block( i * 64 );
            }
        }
        
        /// <summary>
        /// _calc and _move edit the shared m_verts array. Assigning it back to m_mesh.vertices
        /// afterwards is what puts the new positions into the mesh.
        /// </summary>
        public override void Update( Camera camera, float elapsed_frame )
        {
            _calc( elapsed_frame, m_fx.GetCurFrame(), true );
            m_mesh.vertices = m_verts;
        }

        /// <summary>
        /// m_emit_frame counts down by the elapsed frames. Each time it is at or below zero, one
        /// emission attempt is made and the 10-frame interval is added back, so one long step can
        /// make several attempts.
        /// </summary>
        private void _calc( float elapsed_frame, float cur_frame, bool enable_skip )
        {
            //  フレーム
            float frame = cur_frame - m_plug.start;
            
            //  有効チェック
            bool enable = m_plug.IsEnable( cur_frame );
            
            //  生成中？
            if ( enable && CanEmit() )
            {
                //  生成タイマ更新
                m_emit_frame -= elapsed_frame;
                // The emission position is read once per step, so every particle emitted in this
                // step starts from the same transform position.
                if ( m_emit_frame <= 0 )
                {
                    //  生成位置
                    Vector3 gen_pos = m_plug.transform.position;

                    //  生成タイマ消化
                    while ( m_emit_frame <= 0 )
                    {
                        //  総合進行率
                        float fff = ( frame );
                        float ratio = fff / m_plug.frame_num;

                        // age is how long before the end of this step the emission moment fell.
                        // For example, a timer of 1 stepped by 3 becomes -2, so the particle is
                        // already 2 frames old.
                        float age = ( - m_emit_frame );
                        
                        // An emission that would already be past the 60-frame lifetime is skipped
                        // but still uses up an interval. Once m_emit_count reaches 1, no more
                        // particles are created.
                        bool b = true;
                        if ( age > 60f ) b = false;
                        if ( m_emit_count >= 1 ) b = false;
                        if ( b )
                        {
                            m_emit_count++;
                            //  空きを探す
                            Ptcl target = null;
                            // The free-slot search starts from the stored cursor (m_find_x,
                            // m_find_y), counts j down for each slot it examines, wraps x to 0 and
                            // y back to block 0, and sets j to 0 to end the outer loop once a slot
                            // is taken.
                            int x = m_find_x;
                            int y = m_find_y;
                            for ( int j = 16 ; j > 0 ; )
                            {
                                Block block = m_blocks[ y ];
                                for ( ; x < 16 ; x++, j-- )
                                {
                                    if ( block.ptcls[ x ].frame == float.MaxValue )
                                    {
                                        target = block.ptcls[ x ];
                                        // The claim raises both counters; _move reads use_count to
                                        // know how many live slots to visit and lowers both
                                        // counters again when the particle expires.
                                        block.use_count++;
                                        m_active_num++;
                                        m_find_x = x + 1;
                                        m_find_y = y;
                                        j = 0;
                                        break;
                                    }
                                }
                                x = 0;
                                if ( ++y >= 1 ) y = 0;
                            }
                            m_find_x = x;
                            m_find_y = y;
                            // When every slot is busy, target stays null and this emission is
                            // dropped, though m_emit_count has already been incremented.
                            if ( target != null )
                            {
                                // Storing -age leaves the catch-up to _move, which on the
                                // particle's first update sets frame to this age instead of adding
                                // the step.
                                target.frame = - age;
                                target.init_pos = gen_pos;

                                // pos is the local offset. It is reset to zero because a reused
                                // slot still holds the values of its previous particle.
                                target.pos.x = target.pos.y = target.pos.z = 0;
                            }
                        }

                        // Adding the interval, rather than assigning it, keeps any overshoot, so
                        // emissions stay evenly spaced across uneven steps.
                        m_emit_frame += 10f;
                    }
                }
            }
        
            // _move runs on every update, even while emission is disabled, so existing particles
            // keep ageing and can expire.
            _move( elapsed_frame );
        }

        /// <summary>
        /// Ages each live particle, frees the ones past 60 frames, and writes one camera-facing
        /// quad per particle. The colour is shared, and its alpha fades late in life.
        /// </summary>
        private void _move( float elapsed_frame )
        {
            Vector3 vec_s, vec_t, side_vec, above_vec, emitter_pos;
            Quaternion qua;
            rymMatrix3x3 mtx;
            // GetTRS supplies the emitter position, rotation matrix and scale. bSRT decides
            // whether the local offset is multiplied by that scale.
            bool bSRT = GetTRS( out emitter_pos, out qua, out vec_s, out mtx, out vec_t, out side_vec, out above_vec );

            // With a zero or negative step, particles neither age nor expire; they are only
            // redrawn at their current frame.
            bool b_draw = elapsed_frame > 0;

            Color renew_col = m_plug.real_color;
            Color col = new Color();
// Setting m_update_color makes update_color true, so the full tinted colour is rewritten on every
// frame.
m_update_color = true;
col.r = renew_col.r;
 col.g = renew_col.g * 0.064579f;
 col.b = renew_col.b * 0.189824f;
bool update_color = ( m_plug.update_color || m_update_color );

Vector3 side, above;
// Multiplying by the identity quaternion leaves the camera rotation unchanged. Rot2Vec turns that
// rotation into side and up axes, so the quads face the camera.
Quaternion cam_rot = ( rymFXObject._cam_rot * new Quaternion( 0.000000f, 0.000000f, 0.000000f, 1.000000f ) );
Rot2Vec( out side, out above, ref cam_rot );
float sc_x = vec_s.x * 200.000000f; float sc_y = vec_s.y * 200.000000f; 
side *= sc_x; above *= sc_y;
side_vec = side; above_vec = above;


            Vector2[] uvs = m_uvs;
            Color[] cols = m_colors;

            //  パーティクル数偏り型
            foreach ( Block block in m_blocks )
            {
                // The loop stops at the first block entry that Init has not filled.
                if ( block == null ) break;
                if ( block.use_count <= 0 ) continue;

                // num counts the live slots still to visit, so the scan can stop after the last
                // one instead of walking all 16.
                int num = block.use_count;
                for ( int j = 16 - 1 ; j >= 0 ; j-- )
                {
                    Ptcl target = block.ptcls[ j ];
                    if ( target.frame == float.MaxValue ) continue;

                    // Each slot owns four vertices; slot 3 in a block starting at 0 uses vertices
                    // 12 to 15.
                    int vi = block.idx_top + ( j << 2 );

                    //  フレームの進行
                    float life_ratio, frame;
                    if ( b_draw )
                    {
                        // An established particle advances by the step. A negative frame marks a
                        // newborn, whose first update jumps straight to its emission age.
                        if ( target.frame >= 0 )
                        {
                            frame = elapsed_frame;
                            target.frame += frame;
                        }
                        else
                        {
                            frame = (-target.frame);
                            target.frame = (frame);
                        }

                        //  寿命
                        if ( target.frame > 60f )
                        {
                            // Past 60 frames, ClearVtx collapses the quad, the slot is marked free
                            // and both counters drop. num also drops, so the early exit still
                            // counts this slot.
                            ClearVtx( vi );
                            target.frame = float.MaxValue;
                            block.use_count--;
                            m_active_num--;
                            if ( --num == 0 ) break;

                            continue;
                        }

                        frame = ((float)target.frame);
                        // life_ratio runs from 0 at birth to 1 at the 60-frame limit.
                        life_ratio = frame * (1.0f/60f);
                    }
                    else
                    {
                        // Without a positive step, the stored frame is used as it is; for a
                        // newborn it is still negative here.
                        frame = ((float)target.frame);
                        life_ratio = frame * (1.0f/60f);
                    }

                    //  比率
                    
                    float force_ratio;
                    {
                        float r = life_ratio;
                        // Alpha stays at full strength for the first 80% of life, then falls
                        // linearly to 0. For example, a life_ratio of 0.9 gives r = 0.5 and
                        // force_ratio 0.5.
                        if ( r < 0.8000f )
                        {
                            r *= 1.2500f;
                            force_ratio = 1.000000f;
                        }
                        else
                        {
                            r = ( r - 0.8000f ) * 5.0000f;
                            force_ratio = ( 1.0000f - r );
                        }
                    }

                    //  強制
                    col.a = renew_col.a * force_ratio;

                    //  移動
                    Vector3 pos = target.pos;
                    if ( bSRT )
                    {
                        // With bSRT, the local offset is scaled per axis by the emitter scale
                        // before it is rotated.
                        pos.x = target.pos.x * vec_s.x;
                        pos.y = target.pos.y * vec_s.y;
                        pos.z = target.pos.z * vec_s.z;
                    }
                    else
                    {
                        pos = target.pos;
                    }
                    // Rotating by the emitter matrix and then adding and subtracting emitter_pos
                    // leaves pos as the rotated local offset, relative to the emitter. Here that
                    // offset keeps the zero it was emitted with.
                    mtx.GetRotate( out pos, ref pos );
                    pos.x += ( emitter_pos.x );
                    pos.y += ( emitter_pos.y );
                    pos.z += ( emitter_pos.z );

                    pos.x -= ( emitter_pos.x );
                    pos.y -= ( emitter_pos.y );
                    pos.z -= ( emitter_pos.z );

                    // Writes the quad's four corners around pos from the shared side and up
                    // vectors.
                    SetVtxPos( vi, ref pos, ref side_vec, ref above_vec );

                    if ( update_color )
                    {
                        SetVtxColor( cols, vi, ref col );
                    }
                    else
                    {
                        SetVtxAlpha( cols, vi, ref col );
                    }

                    // Leaves the block once every live slot has been drawn.
                    if ( --num == 0 ) break;
                }
            }
        }
    }



    /// <summary>
    /// Works like the class above, but with a 30-frame lifetime and a 20-frame interval, and it
    /// emits only while m_emit_count is below 4. Each quad grows to double size, while its green,
    /// blue and alpha fall off with the square of its life ratio.
    /// </summary>
    internal class EeL_btl_redturn_01p2 : rymFXParticle2Base
    {
        private class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            public float frame = float.MaxValue;
        }

        private class Block
        {
            public int use_count;
            public int idx_top;
            public Ptcl[] ptcls = new Ptcl[16];

            public Block( int idx )
            {
                idx_top = idx;
                for ( int i = 16 - 1 ; i >= 0 ; i-- ) ptcls[ i ] = new Ptcl();
            }
        }
        
        /// <summary>
        /// There is one block here as well, covering vertices 0 to 63.
        /// </summary>
        private Block[] m_blocks = new Block[ 1 ];

        public EeL_btl_redturn_01p2() : base( 3 )
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 1;

            Vector2[] uvs = new Vector2[]
            {
                new Vector2( 0, 0 ), new Vector2( 1, 0 ), new Vector2( 0, 1 ), new Vector2( 1, 1 )
            };

            SetTwoColors( new Color( 1.000000f, 0.000000f, 0.000000f, 0.000000f ), 0, 2 );
            // The vertex colour starts as plain real_color; _move overwrites it with the tinted
            // colour on every frame it draws.
            InitMesh( 16, new Color( 1.000000f, 1.000000f, 1.000000f, 1.000000f ) * m_plug.real_color, uvs );

            for ( int i = 0 ; i < 1 ; i++ )
            {
                m_blocks[ i ] = new Block( i * 64 );
            }
        }
        
        public override void Update( Camera camera, float elapsed_frame )
        {
            _calc( elapsed_frame, m_fx.GetCurFrame(), true );
            m_mesh.vertices = m_verts;
        }

        private void _calc( float elapsed_frame, float cur_frame, bool enable_skip )
        {
            //  フレーム
            float frame = cur_frame - m_plug.start;
            
            //  有効チェック
            bool enable = m_plug.IsEnable( cur_frame );
            
            //  生成中？
            if ( enable && CanEmit() )
            {
                //  生成タイマ更新
                m_emit_frame -= elapsed_frame;
                // The timer logic matches the class above, with a 30-frame age cutoff and a
                // 20-frame interval. For example, a timer of -25 makes an attempt with age 25,
                // then -5 gives another with age 5, and the timer ends at 15.
                if ( m_emit_frame <= 0 )
                {
                    //  生成位置
                    Vector3 gen_pos = m_plug.transform.position;

                    //  生成タイマ消化
                    while ( m_emit_frame <= 0 )
                    {
                        //  総合進行率
                        float fff = ( frame );
                        float ratio = fff / m_plug.frame_num;

                        float age = ( - m_emit_frame );
                        
                        bool b = true;
                        if ( age > 30f ) b = false;
                        // Emission stops after four particles.
                        if ( m_emit_count >= 4 ) b = false;
                        if ( b )
                        {
                            m_emit_count++;
                            //  空きを探す
                            Ptcl target = null;
                            int x = m_find_x;
                            int y = m_find_y;
                            for ( int j = 16 ; j > 0 ; )
                            {
                                Block block = m_blocks[ y ];
                                for ( ; x < 16 ; x++, j-- )
                                {
                                    if ( block.ptcls[ x ].frame == float.MaxValue )
                                    {
                                        target = block.ptcls[ x ];
                                        block.use_count++;
                                        m_active_num++;
                                        m_find_x = x + 1;
                                        m_find_y = y;
                                        j = 0;
                                        break;
                                    }
                                }
                                x = 0;
                                if ( ++y >= 1 ) y = 0;
                            }
                            m_find_x = x;
                            m_find_y = y;
                            if ( target != null )
                            {
                                target.frame = - age;
                                target.init_pos = gen_pos;

                                target.pos.x = target.pos.y = target.pos.z = 0;
                            }
                        }

                        m_emit_frame += 20f;
                    }
                }
            }
        
            _move( elapsed_frame );
        }

        private void _move( float elapsed_frame )
        {
            Vector3 vec_s, vec_t, side_vec, above_vec, emitter_pos;
            Quaternion qua;
            rymMatrix3x3 mtx;
            bool bSRT = GetTRS( out emitter_pos, out qua, out vec_s, out mtx, out vec_t, out side_vec, out above_vec );

            bool b_draw = elapsed_frame > 0;

            Color renew_col = m_plug.real_color;
            Color col = new Color();
// col.r is set once here. g, b and a are recomputed for each particle below, because they depend
// on that particle's life ratio.
m_update_color = true;
col.r = renew_col.r;
Vector3 side, above;
// The side and up axes come from the camera rotation, as in the class above, but here they are
// scaled for each particle.
Quaternion cam_rot = ( rymFXObject._cam_rot * new Quaternion( 0.000000f, 0.000000f, 0.000000f, 1.000000f ) );
Rot2Vec( out side, out above, ref cam_rot );


            Vector2[] uvs = m_uvs;
            Color[] cols = m_colors;

            

            //  パーティクル数偏り型
            foreach ( Block block in m_blocks )
            {
                if ( block == null ) break;
                if ( block.use_count <= 0 ) continue;

                int num = block.use_count;
                for ( int j = 16 - 1 ; j >= 0 ; j-- )
                {
                    Ptcl target = block.ptcls[ j ];
                    if ( target.frame == float.MaxValue ) continue;

                    int vi = block.idx_top + ( j << 2 );

                    //  フレームの進行
                    float life_ratio, frame;
                    if ( b_draw )
                    {
                        if ( target.frame >= 0 )
                        {
                            frame = elapsed_frame;
                            target.frame += frame;
                        }
                        else
                        {
                            frame = (-target.frame);
                            target.frame = (frame);
                        }

                        //  寿命
                        if ( target.frame > 30f )
                        {
                            // Past 30 frames, the slot is freed and its quad is cleared.
                            ClearVtx( vi );
                            target.frame = float.MaxValue;
                            block.use_count--;
                            m_active_num--;
                            if ( --num == 0 ) break;

                            continue;
                        }

                        frame = ((float)target.frame);
                        // life_ratio reaches 1 at the 30-frame limit.
                        life_ratio = frame * (1.0f/30f);
                    }
                    else
                    {
                        frame = ((float)target.frame);
                        life_ratio = frame * (1.0f/30f);
                    }

                    // side_vec and above_vec are copied fresh for each particle because the
                    // scaling below multiplies them in place; without this reset, each particle's
                    // size would compound onto the previous one's.
                    side_vec = side; above_vec = above;
                    
					// The size factor grows linearly from 200 to 400 over the lifetime, before the
					// emitter scale is applied; a life_ratio of 0.5 gives 300.
					float sc_x = 1.0f+life_ratio;
					float sc_y = 1.0f+life_ratio;
                    {
						sc_x = 200f * sc_x;
						sc_y = 200f * sc_y;
                    }
float g_ratio, b_ratio;
{
	float rr = life_ratio;
	// The green and blue tints fall with the square of life_ratio and reach zero at the end. At a
	// life_ratio of 0.5, rr is 0.25 and g_ratio is 0.127202 × 0.75 ≈ 0.0954.
	rr *= rr; g_ratio = 0.127202f + -0.127202f * rr; b_ratio = 0.252446f + -0.252446f * rr;
}
col.g = renew_col.g * g_ratio;
col.b = renew_col.b * b_ratio;
float force_ratio;
{
	float rr = life_ratio;
	// Alpha uses the same quadratic falloff, 1 - life_ratio², so it is 0.75 halfway through life.
	rr *= rr; force_ratio = 1 - rr;
}
col.a = renew_col.a * force_ratio;
Vector3 pos = target.pos;
if ( bSRT )
{
    pos.x = target.pos.x * vec_s.x;
    pos.y = target.pos.y * vec_s.y;
    pos.z = target.pos.z * vec_s.z;
}
else
{
    pos = target.pos;
}
// The offset is rotated, and adding and then subtracting emitter_pos leaves it relative to the
// emitter; it keeps the zero set at emission.
mtx.GetRotate( out pos, ref pos );
pos.x += ( emitter_pos.x ); pos.y += ( emitter_pos.y ); pos.z += ( emitter_pos.z );
pos.x -= ( emitter_pos.x ); pos.y -= ( emitter_pos.y ); pos.z -= ( emitter_pos.z );
// Each particle's size is combined with the emitter scale and applied to the freshly copied axis
// vectors.
float sc_sc_x = sc_x * vec_s.x; float sc_sc_y = sc_y * vec_s.y;
side_vec.x *= sc_sc_x; side_vec.y *= sc_sc_x; side_vec.z *= sc_sc_x;
above_vec.x *= sc_sc_y; above_vec.y *= sc_sc_y; above_vec.z *= sc_sc_y;
SetVtxPos( vi, ref pos, ref side_vec, ref above_vec );
// The colour is written unconditionally, because g, b and a change on every frame.
SetVtxColor( cols, vi, ref col );

                    if ( --num == 0 ) break;
                }
            }
        }
    }


    /// <summary>
    /// Sprite emitter that emits continuously while enabled. Each particle starts on an ellipse
    /// around its spawn point, moves outward along that direction, drifts by an accelerating offset
    /// and keeps a fixed random rotation. Over a randomised lifetime, it plays a 16-cell texture
    /// atlas animation.
    /// </summary>
    internal class EeL_btl_redturn_01p3 : rymFXParticle2Base
    {
        private class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            /// <summary>
            /// Spawn-time rotation and position are stored per particle, so later emitter motion
            /// does not carry existing particles along.
            /// </summary>
            public rymMatrix3x3 init_rot;
            public float life;
            /// <summary>
            /// speed is the outward direction times the launch factor ss. _move multiplies it by w0
            /// and the step length before adding it to pos.
            /// </summary>
            public Vector3 speed;
            public Quaternion rot;
            public float scale_x, scale_y;
            /// <summary>
            /// unique holds random bits; bits 0x10000 and 0x20000 choose whether the atlas cell is
            /// mirrored horizontally and vertically.
            /// </summary>
            public uint unique;
            
            /// <summary>
            /// fv0 is the drift vector and w0 the movement multiplier; both are fixed at emission.
            /// </summary>
            public Vector3 fv0;
            public float w0;

            public float frame = float.MaxValue;
        }

        private class Block
        {
            public int use_count;
            public int idx_top;
            public Ptcl[] ptcls = new Ptcl[16];

            public Block( int idx )
            {
                idx_top = idx;
                for ( int i = 16 - 1 ; i >= 0 ; i-- ) ptcls[ i ] = new Ptcl();
            }
        }
        
        private Block[] m_blocks = new Block[ 1 ];
        /// <summary>
        /// A 4×4 grid of atlas cells, each 0.25 wide, listed row by row from the v = 0.75 row down
        /// to v = 0. The life ratio indexes them as animation frames.
        /// </summary>
        private static Vector2[] ms_uvs = new Vector2[]
        {
            new Vector2( 0, 0.75f ), new Vector2( 0.25f, 0.75f ), new Vector2( 0.5f, 0.75f ), new Vector2( 0.75f, 0.75f ), new Vector2( 0, 0.5f ), new Vector2( 0.25f, 0.5f ), new Vector2( 0.5f, 0.5f ), new Vector2( 0.75f, 0.5f ), new Vector2( 0, 0.25f ), new Vector2( 0.25f, 0.25f ), new Vector2( 0.5f, 0.25f ), new Vector2( 0.75f, 0.25f ), new Vector2( 0, 0 ), new Vector2( 0.25f, 0 ), new Vector2( 0.5f, 0 ), new Vector2( 0.75f, 0 )
        };

        public EeL_btl_redturn_01p3() : base( 4 )
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 16;

            // The initial UVs are all zero. _move writes real cell coordinates for every live
            // particle.
            Vector2[] uvs = new Vector2[]
            {
                new Vector2( 0.0f, 0.0f ),new Vector2( 0.0f, 0.0f ),new Vector2( 0.0f, 0.0f ),new Vector2( 0.0f, 0.0f )
            };

            SetTwoColors( new Color( 1.000000f, 0.127202f, 0.502935f, 1.000000f ), 1, 1 );
            InitMesh( 16, new Color( 1.000000f, 0.000000f, 0.000000f, 1.000000f ) * m_plug.real_color, uvs );

            for ( int i = 0 ; i < 1 ; i++ )
            {
                m_blocks[ i ] = new Block( i * 64 );
            }
        }
        
        public override void Update( Camera camera, float elapsed_frame )
        {
            _calc( elapsed_frame, m_fx.GetCurFrame(), true );
            m_mesh.vertices = m_verts;
            // This class animates UVs, so m_uvs must also be assigned to the mesh on every frame.
            m_mesh.uv = m_uvs;
            
        }

        private void _calc( float elapsed_frame, float cur_frame, bool enable_skip )
        {
            //  フレーム
            float frame = cur_frame - m_plug.start;
            
            //  有効チェック
            bool enable = m_plug.IsEnable( cur_frame );
            
            //  生成中？
            if ( enable && CanEmit() )
            {
                //  生成タイマ更新
                m_emit_frame -= elapsed_frame;
                if ( m_emit_frame <= 0 )
                {
                    //  生成位置
                    Vector3 gen_pos = m_plug.transform.position;
                    // The spawn rotation is converted to a matrix once per step and copied into
                    // each new particle.
                    Quaternion rot = m_plug.transform.rotation;
                    rymMatrix3x3 gen_mtx = new rymMatrix3x3(); gen_mtx.FromQuaternion( ref rot );
                    Vector3 lossyScale = m_plug.transform.lossyScale;
                    // A lossy scale within 1e-6 of 1 on every axis is flagged by setting x to
                    // float.MaxValue, which tells emission to skip scaling fv0.
                    if ( Math.Abs( 1 - lossyScale.x ) < 1e-06f && Math.Abs( 1 - lossyScale.y ) < 1e-06f && Math.Abs( 1 - lossyScale.z ) < 1e-06f ) lossyScale.x = float.MaxValue;

                    //  生成タイマ消化
                    while ( m_emit_frame <= 0 )
                    {
                        //  総合進行率
                        float fff = ( frame );
                        // ratio is the effect's progress: the current frame minus start, divided
                        // by frame_num. It shapes both the launch speed and the emission interval.
                        float ratio = fff / m_plug.frame_num;

                        float age = ( - m_emit_frame );

                        // The lifetime is 24 frames plus m_rand.GetFloatSymmetry(8). It is drawn
                        // before the age check, so the cutoff uses this particle's own life.
                        float life = ( 4f * 6 + m_rand.GetFloatSymmetry( 8f ) );
                        
                        bool b = true;
                        // There is no emission count cap; only emissions already older than their
                        // own lifetime are skipped.
                        if ( age > life ) b = false;
                        if ( b )
                        {
                            //  空きを探す
                            Ptcl target = null;
                            int x = m_find_x;
                            int y = m_find_y;
                            for ( int j = 16 ; j > 0 ; )
                            {
                                Block block = m_blocks[ y ];
                                for ( ; x < 16 ; x++, j-- )
                                {
                                    if ( block.ptcls[ x ].frame == float.MaxValue )
                                    {
                                        target = block.ptcls[ x ];
                                        block.use_count++;
                                        m_active_num++;
                                        m_find_x = x + 1;
                                        m_find_y = y;
                                        j = 0;
                                        break;
                                    }
                                }
                                x = 0;
                                if ( ++y >= 1 ) y = 0;
                            }
                            m_find_x = x;
                            m_find_y = y;
                            // If all 16 slots are busy, the particle is dropped, but the interval
                            // still elapses.
                            if ( target != null )
                            {
                                target.life = life;
                                target.frame = - age;
                                target.init_pos = gen_pos;
                                target.init_rot = gen_mtx;

                                // The drift vector (0.3, 0.2, 0) is rotated into the spawn
                                // orientation and then scaled by lossyScale, unless the unit-scale
                                // flag is set.
                                target.init_rot.GetRotate( out target.fv0, 0.300000f, 0.200000f, 0.000000f );
                                if ( lossyScale.x != float.MaxValue ) { target.fv0.x *= lossyScale.x; target.fv0.y *= lossyScale.y; target.fv0.z *= lossyScale.z; }

                                {
                                    float angle = m_rand.GetFloat( 6.28318548f );
                                    // The start offset lies on an ellipse with radius 100 in x and
                                    // 50 in y, at an angle taken from m_rand.GetFloat(2π).
                                    target.pos.x = rymSinCos.Sin( angle ) * 100f; target.pos.y = rymSinCos.Cos( angle ) * 50f; target.pos.z = 0;
                                    float angle2 = m_rand.GetFloatSymmetry( 6.28318548f );
                                    rymUtil.QuaternionZXY( out target.rot, angle2, 0, 0 );
                                    // The launch direction points outward from the centre, along
                                    // the start offset.
                                    target.speed = target.pos; target.speed.Normalize();
                                    float ss; float rr = ratio;
	                                // The launch factor falls linearly from 2 to 0.2 over the
	                                // first half of the effect and then holds at 0.2. For example,
	                                // a ratio of 0.25 gives rr = 0.5 and ss = 1.1.
	                                if ( rr < 0.5f ) { rr *= 2f; ss = 2f + -1.8f * rr; }
	                                else { rr = ( rr - 0.5f ) * 2f;  ss = 0.2f; }
                                    target.speed.x *= ss; target.speed.y *= ss; target.speed.z *= ss;
                                    float scale_x, scale_y;

                                    float r1 = m_rand.GetFloatSymmetry( 10 );
                                    // One r1 is shared by both axes, so width and height shift
                                    // together and the height stays 10 larger than the width.
                                    scale_x = 50f + r1; scale_y = 60f + r1;
                                    target.scale_x = scale_x; target.scale_y = scale_y;
                                    target.unique = m_rand.GetUIntMax();
                                    // w0 is 5 plus m_rand.GetFloatSymmetry(2), and it multiplies
                                    // each step's movement.
                                    target.w0 = 5f + m_rand.GetFloatSymmetry( 2f );
                                }
                            }
                        }

                        float em_time;
                        {
	                        float r = ratio;
	                        // The interval grows quadratically from 1 to 2 frames over the first
	                        // half of the effect, then stays at 2. For example, a ratio of 0.25
	                        // gives r = 0.5, r² = 0.25 and an em_time of 1.25.
	                        if ( r < 0.5000f ) {r *= 2.0000f;r *= r; em_time = 1.0000f + r;  }
	                        else { r = ( r - 0.5000f ) * 2.0000f; em_time = 2.0000f; }
                        }
                        // Adding at least 1 frame each pass keeps the while loop moving toward a
                        // positive timer.
                        m_emit_frame += em_time >= 1.0f ? em_time : 1.0f;
                    }
                }
            }
        
            _move( elapsed_frame );
        }

        private void _move( float elapsed_frame )
        {
            Vector3 vec_s, vec_t, side_vec, above_vec, emitter_pos;
            Quaternion qua;
            rymMatrix3x3 mtx;
            bool bSRT = GetTRS( out emitter_pos, out qua, out vec_s, out mtx, out vec_t, out side_vec, out above_vec );

            bool b_draw = elapsed_frame > 0;

            Vector2 ud_uv = new Vector2( 0, 0 ), lr_uv = new Vector2( 1, 1 ), uvL = new Vector2(), uvR = new Vector2();
            // Only red and alpha come from real_color; green and blue are forced to 0.
            Color renew_col = new Color( m_plug.real_color.r, 0, 0, m_plug.real_color.a ), col;
            // update_color is not forced here, so vertex colours are rewritten only when the plug
            // or the base flag asks for it.
            bool update_color = ( m_plug.update_color || m_update_color );

            Quaternion rot = new Quaternion( );
            Vector3 sc = new Vector3( 1f, 1f, 1f );


            Vector2[] uvs = m_uvs;
            Color[] cols = m_colors;

            

            //  パーティクル数偏り型
            foreach ( Block block in m_blocks )
            {
                if ( block == null ) break;
                if ( block.use_count <= 0 ) continue;

                int num = block.use_count;
                for ( int j = 16 - 1 ; j >= 0 ; j-- )
                {
                    Ptcl target = block.ptcls[ j ];
                    if ( target.frame == float.MaxValue ) continue;

                    int vi = block.idx_top + ( j << 2 );

                    //  フレームの進行
                    float life_ratio, frame;
                    if ( b_draw )
                    {
                        // An established particle steps by elapsed_frame; a newborn's first step
                        // is its emission age.
                        if ( target.frame >= 0 )
                        {
                            frame = elapsed_frame;
                            target.frame += frame;
                        }
                        else
                        {
                            frame = (-target.frame);
                            target.frame = (frame);
                        }

                        //  寿命
                        if ( target.frame > target.life )
                        {
                            // Past its own life, the particle's slot is freed and its quad is
                            // cleared.
                            ClearVtx( vi );
                            target.frame = float.MaxValue;
                            block.use_count--;
                            m_active_num--;
                            if ( --num == 0 ) break;

                            continue;
                        }

                        life_ratio = ((float)target.frame) / target.life;
                        {
                            float rr = target.w0;
                            // Each update moves the particle by speed × w0 × step. For example, a
                            // speed of magnitude 1.1 with w0 of 5 over a 2-frame step moves it 11
                            // units.
                            frame *= rr;
                            target.pos.x = target.pos.x + target.speed.x * frame;
                            target.pos.y = target.pos.y + target.speed.y * frame;
                            target.pos.z = target.pos.z + target.speed.z * frame;
                        }
                    }
                    else
                    {
                        // Without a positive step, the particle is not moved.
                        frame = ((float)target.frame);
                        life_ratio = frame / target.life;
                    }

                    rot = target.rot;
                    float sx, sy;
                    {
                        float rr = life_ratio;
                        // rr = 2·lr − lr² eases from 0 to 1, so the size factor shrinks quickly at
                        // first, from 1.2 toward 1.0. For example, a life_ratio of 0.5 gives rr =
                        // 0.75 and a factor of 1.05.
                        rr = -rr * ( rr - 2 );
	                    sx = 1.2f + -0.2f * rr;
	                    sy = 1.2f + -0.2f * rr;
                    }
                    sc.x = target.scale_x * sx; sc.y = target.scale_y * sy;
                    // Start corners: with the bit clear, the left corner takes u = 1 and the right
                    // u = 0; with the bit set, they take 0 and 1.
                    if ( ( target.unique & 0x10000 ) == 0 ) { uvL.x = lr_uv.x; uvR.x = ud_uv.x; }
                    else { uvL.x = ud_uv.x; uvR.x = lr_uv.x; }
                    if ( ( target.unique & 0x20000 ) == 0 ) { uvL.y = lr_uv.y; uvR.y = ud_uv.y; }
                    else { uvL.y = ud_uv.y; uvR.y = lr_uv.y; }
                    // Atlas frames run 0 to 15 from life_ratio, and the factor 15.999 keeps a
                    // life_ratio of 1 inside the table. A life_ratio of 0.5 picks cell 7, at
                    // (0.75, 0.5).
                    uint anim = (uint)( 15.999f * life_ratio );
                    // With the bit clear, the left edge becomes cell.x + 0.25 and the right edge
                    // cell.x, so cell 7 gives 1.0 and 0.75. With the bit set, cell 7 gives 0.75
                    // and 1.0.
                    if ( ( target.unique & 0x10000 ) == 0 ) { uvL.x += ( -1 + ms_uvs[ anim ].x + 0.250000f ); uvR.x = uvL.x - 0.250000f; }
                    else { uvL.x += ( ms_uvs[ anim ].x ); uvR.x = uvL.x + 0.250000f; }
                    if ( ( target.unique & 0x20000 ) == 0 ) { uvL.y += ( -1 + ms_uvs[ anim ].y + 0.250000f ); uvR.y = uvL.y - 0.250000f; }
                    else { uvL.y += ( ms_uvs[ anim ].y ); uvR.y = uvL.y + 0.250000f; }
                    col = renew_col;

                    Vector3 side, above;
                    Vector3 pos = target.pos;
                    if ( bSRT )
                    {
                        pos.x = target.pos.x * vec_s.x;
                        pos.y = target.pos.y * vec_s.y;
                        pos.z = target.pos.z * vec_s.z;
                    }
                    else
                    {
                        pos = target.pos;
                    }
                    // The local offset is rotated by the particle's spawn rotation and placed at
                    // its spawn position, not at the current emitter transform.
                    target.init_rot.GetRotate( out pos, ref pos );
                    pos.x += target.init_pos.x; pos.y += target.init_pos.y; pos.z += target.init_pos.z;
    float ff = target.frame;
    // The drift grows with a triangular number of frames. At frame 4, ff is 3 and zz = 3 × 0.5 × 4
    // = 6, so pos moves by 6 × fv0; below frame 1 there is no drift.
    if ( 1.000000f <= ff ){ --ff; float zz = ff * 0.500000f * (ff+1) * 1.000000f; pos.x += zz * target.fv0.x; pos.y += zz * target.fv0.y; pos.z += zz * target.fv0.z; }
// The quad axes come from the particle's own rotation rather than from the camera.
Rot2Vec( out side, out above, ref rot );
// Vertices are written relative to the current emitter position.
pos.x -= emitter_pos.x; pos.y -= emitter_pos.y; pos.z -= emitter_pos.z;
// The particle's eased size is combined with the emitter's x and y scale to size the quad axes.
float sc_sc_x = sc.x * vec_s.x; float sc_sc_y = sc.y * vec_s.y;
side.x *= sc_sc_x; side.y *= sc_sc_x; side.z *= sc_sc_x;
above.x *= sc_sc_y; above.y *= sc_sc_y; above.z *= sc_sc_y;
SetVtxPos( vi, ref pos, ref side, ref above );
// Writes the left and right UV corners computed above.
SetVtxUV( uvs, vi, ref uvL, ref uvR );
if ( update_color ){SetVtxColor( cols, vi, ref col );}

                    if ( --num == 0 ) break;
                }
            }
        }
    }
}
