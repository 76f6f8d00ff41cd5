/*
 * Runs a pooled quad-particle effect: while the plug is enabled, `_Update` emits particles on a
 * timer, placing each on a flat ellipse around the emitter and sending it outward. The
 * parameterless `Update` then ages every live particle, moves it, animates its size, colour and
 * sprite-sheet cell, and writes its four vertices into the shared arrays. Particles live in two
 * blocks of 16 slots, and a slot whose `frame` is `float.MaxValue` is free. `Init` must run before
 * any update, because it builds the mesh and the blocks. The public `Update` copies the vertex and
 * UV arrays into the mesh after each step.
 */
using rhyme;
using UnityEngine;

namespace eel {
    class EeL_btl_bakuso_end_01p0 : rymFXParticle2Base {
        /// <summary>
        /// Two blocks of 16 slots give 32 particle slots, matching the 32 passed to `InitMesh`;
        /// entries stay null until `Init` fills them.
        /// </summary>
        Block[] m_blocks = new Block[2];

        public EeL_btl_bakuso_end_01p0() : base(6) {
        }

        class Ptcl {
            /// <summary>
            /// `float.MaxValue` marks a free slot. A negative value marks a particle emitted this
            /// step, holding minus its overdue age, and any other value is its age in frames.
            /// </summary>
            public float    frame = float.MaxValue;
            public Vector3  pos;
            public Vector3  init_pos;
            public rymMatrix3x3 init_rot;
            public float    life;
            public Vector3  speed;
            public Quaternion   rot;
            public float    scale_x;
            public float    scale_y;
            public uint     unique;

            /// <summary>
            /// `fv0` is a per-frame drift added in triangular steps by `Update`; `w0` and `w1` are
            /// the speed weights at birth and at end of life.
            /// </summary>
            public Vector3  fv0;
            public float    w0;
            public float    w1;
        }

        /// <summary>
        /// `idx_top` is the first vertex index of the block, and each slot owns the four vertices
        /// that follow at `idx_top + slot * 4`.
        /// </summary>
        class Block {
            public int      use_count;
            public int      idx_top;
            public Ptcl[]   ptcls = new Ptcl[16];

            public Block(int idx) {
                idx_top = idx;
                for( int i = 0 ; i < 16 ; i++ ) { 
                    ptcls[i] = new Ptcl();
                }
            }
        }

        /// <summary>
        /// A 4x4 sprite sheet of cell origins, 0.25 wide, ordered from the top row (v = 0.75) down,
        /// so that cell indices 0 to 15 play top-left to bottom-right over a particle's life.
        /// </summary>
        static Vector2[] ms_uvs = new Vector2[]{
            // z = 3
            new Vector2( 0.00f, 0.75f+0.0f ),
            new Vector2( 0.25f, 0.75f+0.0f ),
            new Vector2( 0.50f, 0.75f+0.0f ),
            new Vector2( 0.75f, 0.75f+0.0f ),

            // z = 2
            new Vector2( 0.00f, 0.50f+0.0f ),
            new Vector2( 0.25f, 0.50f+0.0f ),
            new Vector2( 0.50f, 0.50f+0.0f ),
            new Vector2( 0.75f, 0.50f+0.0f ),

            // z = 1
            new Vector2( 0.00f, 0.25f+0.0f ),
            new Vector2( 0.25f, 0.25f+0.0f ),
            new Vector2( 0.50f, 0.25f+0.0f ),
            new Vector2( 0.75f, 0.25f+0.0f ),

            // z = 0
            new Vector2( 0.00f, 0.00f+0.0f ),
            new Vector2( 0.25f, 0.00f+0.0f ),
            new Vector2( 0.50f, 0.00f+0.0f ),
            new Vector2( 0.75f, 0.00f+0.0f ),
        };

        public override void Init() {
            m_max_ptcl_num = ( 16 + 8 );
            Vector2[] uvs = new Vector2[]{
                new Vector2( 0.00f, 0.00f ),
                new Vector2( 0.00f, 0.00f ),
                new Vector2( 0.00f, 0.00f ),
                new Vector2( 0.00f, 0.00f ),
            };
            // The zero UVs are placeholders; `Update` overwrites each live quad's UVs from
            // `ms_uvs` every step.
            InitMesh( 32, new Color( 1, 1, 1, 1 ) * m_plug.real_color, uvs );

            // Block tops are 0 and 64, because each block holds 16 particles of 4 vertices.
            for( int i = 0 ; i < 2 ; i++ ) { 
                m_blocks[i] = new Block( i * 4 * 16 );
            }
        }

        public override void Update( Camera camera, float elapsed_frame ) {
            // `enable_skip` is not read by `_Update`.
            _Update( elapsed_frame, m_fx.GetCurFrame(), enable_skip: true );

            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        void _Update( float elapsed_frame, float cur_frame, bool enable_skip ) {
            float local_frame = cur_frame - m_plug.start;
            bool enable = m_plug.IsEnable( cur_frame );

            // `m_emit_frame` counts down; each time it reaches zero or below, one particle is
            // emitted and the interval is added back, so several particles can be emitted in one
            // large step.
            if( enable && CanEmit() ) {
                m_emit_frame -= elapsed_frame;
                if( m_emit_frame <= 0 ) {
                    Vector3 emit_pos = m_plug.transform.position;
                    Quaternion quat = m_plug.transform.rotation;
                    rymMatrix3x3 rot_matrix = new rymMatrix3x3();
                    rot_matrix.FromQuaternion( ref quat );
                    Vector3 scale = m_plug.transform.lossyScale;

                    // A lossy scale of 1 on all axes is flagged by setting `scale.x` to
                    // `float.MaxValue`, which lets emission skip scaling `fv0`.
                    if( ( Mathf.Abs( 1 - scale.x ) < 1e-6 ) &&
                        ( Mathf.Abs( 1 - scale.y ) < 1e-6 ) &&
                        ( Mathf.Abs( 1 - scale.z ) < 1e-6 ) ) {
                        scale.x = float.MaxValue;
                    }

                    while( m_emit_frame <= 0 ) {
                        float time = (float)local_frame;
                        float ratio = (float)time / ( (float)m_plug.frame_num );
                        // `epsilon` is how many frames late this emission is, and it becomes the
                        // new particle's starting age.
                        float epsilon = -m_emit_frame;

                        // Life is 32 ± 8 frames. It is drawn even when no particle is created, and
                        // an emission later than its own life is dropped.
                        float emit_life = 32 + m_rand.GetFloatSymmetry( 8 );
                        if( epsilon <= emit_life ) {
                            Ptcl ptcl = null;
                            int x, y;

                            // The free-slot search resumes from the saved cursor and wraps from
                            // block 1 back to block 0. When it exits, `x` has been reset to 0 and
                            // `y` advanced, so the cursor is left at the start of the block after
                            // the one searched last.
                            x = m_find_x;
                            y = m_find_y;
                            int count = ( 16 )+( 8 ) * 2;
                            while( count > 0 ) {
                                Block blk = m_blocks[y];
                                for( ; x < 16 ; x++ ) {
                                    if( blk.ptcls[x].frame == float.MaxValue ) {
                                        ptcl = blk.ptcls[x];
                                        blk.use_count++;

                                        m_active_num++;

                                        m_find_x = x + 1;
                                        m_find_y = y;
                                        count = 0;

                                        break;
                                    }
                                    count--;
                                }
                                x = 0;
                                if( ( ++y ) >= 2 ) {
                                    y = 0;
                                }
                            }
                            m_find_x = x;
                            m_find_y = y;


                            if( ptcl != null ) {
                                ptcl.life = emit_life;
                                // Storing the negative age lets `Update` recognise a newborn and
                                // set its age to exactly `epsilon` rather than adding
                                // `elapsed_frame`.
                                ptcl.frame = -epsilon;


                                ptcl.init_pos = emit_pos;


                                ptcl.init_rot = rot_matrix;
                                // `fv0` comes from the emission rotation and the constants (0.10,
                                // 0.05, 0), then is scaled per axis unless the scale was flagged
                                // as unit.
                                ptcl.init_rot.GetRotate( out ptcl.fv0, 0.10f, 0.05f, 0 );
                                if( scale.x != float.MaxValue ) { 
                                    ptcl.fv0.x *= scale.x;
                                    ptcl.fv0.y *= scale.y;
                                    ptcl.fv0.z *= scale.z;
                                }


                                // The start point lies on an ellipse with semi-axes 250 in x and
                                // 25 in y. Because `speed` is that point normalised, each particle
                                // moves straight outward from the centre at unit speed before
                                // weighting.
                                float rand_pos_ang = m_rand.GetFloat( 6.283185f );
                                ptcl.pos.x = rymSinCos.Sin( rand_pos_ang ) * 250;
                                ptcl.pos.y = rymSinCos.Cos( rand_pos_ang ) * 25;
                                ptcl.pos.z = 0;


                                // The angle spans ±2π and is fixed for the particle's life.
                                float speed_ang = m_rand.GetFloatSymmetry( Mathf.PI * 2 );
                                rymUtil.QuaternionZXY( out ptcl.rot, speed_ang, 0, 0 );
                                ptcl.speed = ptcl.pos;
                                ptcl.speed.Normalize();


                                // A shared random offset of ±10 keeps the aspect near 40:50. For
                                // example, an offset of -4 gives 36 by 46.
                                float size = m_rand.GetFloatSymmetry( 10 );
                                float size_x = 40 + size, size_y = 50 + size;
                                ptcl.scale_x = size_x;
                                ptcl.scale_y = size_y;


                                // Bits 16 and 17 of `unique` choose a horizontal and a vertical UV
                                // mirror for this particle.
                                ptcl.unique = m_rand.GetUIntMax(); 
                                // The speed weight starts at 1 ± 0.4 and falls to `w1` (zero) by
                                // the end of life.
                                ptcl.w0 = 1 + m_rand.GetFloatSymmetry( 0.4f );
                                ptcl.w1 = -0;
                            }
                        }


                        // Emission slows over the plug's span. At ratio r < 0.5 the interval is 1
                        // + (2r)², so r = 0.25 gives 1.25 frames, and from r = 0.5 on the interval
                        // is 2 frames. The clamp keeps the interval at 1 frame or more.
                        float next_frame;
                        float emit_epsilon = ratio;
                        if( emit_epsilon < 0.5f ) {
                            emit_epsilon *= 2;
                            emit_epsilon *= emit_epsilon;
                            next_frame = 1 + emit_epsilon;
                        } else {
                            emit_epsilon = ( emit_epsilon - 0.5f ) * 2;
                            next_frame = 2.0f;
                        }

                        next_frame = ( next_frame >= 1 ) ? next_frame : 1;
                        m_emit_frame += next_frame;    
                    }
                }
            }


            Update( elapsed_frame );
        }  


        /// <summary>
        /// Ages, moves and kills particles, then rebuilds each live quad's vertices, UVs and
        /// colour. With `elapsed_frame` at zero or below, ages and positions are left alone and the
        /// quads are only redrawn.
        /// </summary>
        void Update( float elapsed_frame ) {
            Vector3 trans_pos, trans_scale, glob_scale, pos, rot, vel;
            Quaternion emit_quat;
            rymMatrix3x3 emit_mtx;
            bool trans_enable = GetTRS( out trans_pos, out emit_quat, out trans_scale, out emit_mtx,
                                            out glob_scale, out rot, out vel );
            bool enable_update = ( elapsed_frame > 0 );

            Vector2 uv0 = new Vector2( 0, 0 );
            Vector2 uv1 = new Vector2( 1, 1 ); 
            Vector2 uv, uv_rev;
            Color col = m_plug.real_color;
            // Red and alpha follow the plug colour unchanged; green and blue are set per particle
            // below.
            Color curr_col = new Color(); m_update_color = true; curr_col.r = col.r;  curr_col.a = col.a;
            Quaternion _rot = new Quaternion();
            Vector3 scale = new Vector3( 1, 1, 1 );

            Vector2[]   uvs     = m_uvs;
            Color[]     colors  = m_colors;

            // Block
            foreach( Block blk in m_blocks ) {
                if( blk == null ) {
                    break;
                }

                // The local `use_count` lets the slot loop stop as soon as every live particle in
                // the block has been handled.
                if( blk.use_count > 0 ) {
                    int use_count = blk.use_count;

                    for( int k = 16; k-- > 0; ) {
                        Ptcl p = blk.ptcls[k];
                        if( p.frame != float.MaxValue ) {
                            // Each particle owns four consecutive vertices.
                            int vi = blk.idx_top + ( k << 2 );



                            // ParticleParam
                            float frame, ratio, epsilon;
                            // A newborn takes its stored overdue age as both its age and this
                            // step's movement time.
                            if( enable_update ) {
                                if( p.frame >= 0 ) {
                                    frame = elapsed_frame;
                                    p.frame += ( frame );
                                } else {
                                    frame = -p.frame;
                                    p.frame = frame;
                                }

                                // An expired particle has its quad cleared and its slot freed, and
                                // both the block and global counts are decremented.
                                if( p.frame > p.life ) {
                                    ClearVtx( vi );
                                    p.frame = float.MaxValue;

                                    blk.use_count--;

                                    m_active_num--;

                                    if( ( --use_count ) <= 0 ) {
                                        break;
                                    }
                                    continue;
                                }

                                epsilon = p.frame;

                                ratio = epsilon / p.life;
                                float ratio2 = ratio * ratio;

                                // The weight is `w0 * (1 - ratio²)` because `w1` is zero. For
                                // example, with `w0` = 1.2 at ratio 0.5, motion is scaled by 0.9.
                                epsilon = p.w0 + ( p.w1 - p.w0 ) * ratio2;
                                frame = ( epsilon * frame );


                                p.pos.x += ( p.speed.x * frame );
                                p.pos.y += ( p.speed.y * frame );
                                p.pos.z += ( p.speed.z * frame );
                            } else {
                                epsilon = p.frame;
                                ratio = epsilon / p.life;
                            }

                            _rot = p.rot;

                            float t;
                            t = ratio;
                            // `t = 2r - r²` eases out from 0 to 1. It shrinks the quad from 1.2
                            // times its size at birth to 1.0 times at death.
                            t = -t * ( t - 2 );
                            scale.x = p.scale_x * ( 1.2f - 0.2f * t );
                            scale.y = p.scale_y * ( 1.2f - 0.2f * t );
             
                            float col_ratio, col_ratio_rev;
                            t = ratio;
                            t = -t * ( t - 2 );
                            // Over the life, green falls to about 0.2524 of the plug value and
                            // blue falls to zero.
                            col_ratio = 1 + -0.747554f * t;
                            col_ratio_rev = 1 + -t;

                            curr_col.g = col.g * col_ratio;
                            curr_col.b = col.b * col_ratio_rev;




                            // By default `uv` takes the (1, 1) corner and `uv_rev` the (0, 0)
                            // corner; a set bit swaps them on that axis.
                            if( ( p.unique & ( 1 << 16 ) ) == 0 ) {
                                uv.x = uv1.x;  uv_rev.x = uv0.x;
                            } else {
                                uv.x = uv0.x;  uv_rev.x = uv1.x;
                            }
                            if( ( p.unique & ( 1 << 17 ) ) == 0 ) {
                                uv.y = uv1.y;  uv_rev.y = uv0.y;
                            } else {
                                uv.y = uv0.y;  uv_rev.y = uv1.y;
                            }



                            // The sprite cell advances with age. Because `ratio` is at most 1
                            // here, the index stays within 0 to 15.
                            uint index = (uint)( 15.999f * ratio );
                            if( ( p.unique & ( 1 << 16 ) ) == 0 ) {
                                // Unmirrored, this gives `uv.x` = cell x + 0.25 and `uv_rev.x` =
                                // cell x. For cell 5, at (0.25, 0.5), `uv` becomes (0.5, 0.75) and
                                // `uv_rev` becomes (0.25, 0.5); mirrored, the pair is swapped.
                                uv.x     = uv.x - ( 1 - ms_uvs[index].x ) + 0.25f;
                                uv_rev.x = uv.x - 0.25f;
                            } else {
                                uv.x     = uv.x + ms_uvs[index].x ;
                                uv_rev.x = uv.x + 0.25f;
                            }

                            if( ( p.unique & ( 1 << 17 ) ) == 0 ) {
                                uv.y     = uv.y - ( 1 - ms_uvs[index].y ) + 0.25f;
                                uv_rev.y = uv.y - 0.25f;
                            } else {
                                uv.y     = uv.y + ms_uvs[index].y;
                                uv_rev.y = uv.y + 0.25f;
                            }



                            Vector3 v = new Vector3();

                            // The local position is scaled by the current transform scale, then
                            // rotated and placed by the rotation and position captured at
                            // emission.
                            if( trans_enable ) {
                                v.x = p.pos.x * trans_scale.x;   
                                v.y = p.pos.y * trans_scale.y;
                                v.z = p.pos.z * trans_scale.z;
                            } else {
                                v = p.pos;
                            }

                            p.init_rot.GetRotate( out v, ref v );   
                            v.x += p.init_pos.x;
                            v.y += p.init_pos.y;
                            v.z += p.init_pos.z;

                            // From age 1 on, the drift is `fv0` times the triangular number (f)(f
                            // + 1)/2, where f = age - 1. At age 5 this gives 10 × `fv0`, which
                            // acts like a constant acceleration.
                            float frame2 = p.frame;
                            if( 1 <= frame2 ) {
                                frame2 -= 1;
                                float frame2_triangle = frame2 * ( 1 / 2.0f ) * ( frame2 + 1 );
                                v.x += frame2_triangle * p.fv0.x;
                                v.y += frame2_triangle * p.fv0.y;
                                v.z += frame2_triangle * p.fv0.z;
                            }

                            Rot2Vec( out pos, out rot, ref _rot );

                            // Vertices are written relative to the current transform position.
                            v.x -= trans_pos.x;
                            v.y -= trans_pos.y;
                            v.z -= trans_pos.z;
                            // Both vectors from `Rot2Vec` share `trans_scale.x`, which makes the
                            // first vector span the width and the second the height.
                            float x = scale.x * trans_scale.x;
                            float y = scale.y * trans_scale.y;
                            pos.x *= x;
                            pos.y *= x;
                            pos.z *= x;
                            rot.x *= y;
                            rot.y *= y;
                            rot.z *= y;

                            SetVtxPos( vi, ref v, ref pos, ref rot );
                            rymFXParticle2Base.SetVtxUV( uvs, vi, ref uv, ref uv_rev );
                            rymFXParticle2Base.SetVtxColor( colors, vi, ref curr_col );


                            // Stop once every live particle counted at the start of the block has
                            // been visited.
                            if( ( --use_count ) <= 0 ) {
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
