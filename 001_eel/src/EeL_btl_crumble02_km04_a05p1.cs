/*
 * Emits bursts of small spinning quads that drift along local +Y from a flat strip at the plug's
 * position, run through a fixed color and fade ramp, and pass each particle's state to its own
 * child-object slot. Init builds the mesh and a single 16-slot block pool. Each Update first calls
 * _Update, which spawns particles when the countdown m_emit_frame runs out. It then calls
 * _Update2, which ages, moves and writes every live particle into the base-class vertex, UV and
 * color arrays, and Update copies vertices and UVs into the mesh. A slot is free exactly when its
 * frame is float.MaxValue, and use_count and m_active_num count the taken slots.
 */
using UnityEngine;

using rhyme;

namespace eel
{
    class EeL_btl_crumble02_km04_a05p1 : rymFXParticle2Base
    {
        /// <summary>
        /// One particle slot. frame is float.MaxValue while the slot is free. A negative frame
        /// holds an age still to be caught up on the next _Update2. Otherwise frame is the age in
        /// frames, capped at life.
        /// </summary>
        class Ptcl
        {
            public Vector3 pos;		//!<位置。
            public Vector3 init_pos;
            public float life;		//!<寿命。
            public Vector3 speed;	//!<オフセットを計算する際に使われる速度。
            public Quaternion rot;

            public float scale_x;	//!<等倍したスケール。
            public float scale_y;

            public uint unique;

            /// <summary>
            /// Start/end pairs for the squared-alpha scale ramp: w0→w1 for X, w2→w3 for Y, and
            /// w4→w5 for the child's Z scale.
            /// </summary>
            public float w0;
            public float w1;
            public float w2;
            public float w3;
            public float w4;
            public float w5;

            public float frame = float.MaxValue;

            /// <summary>
            /// One child object per particle, run by P2ChildObject_Script_Proc each frame and
            /// released with FreeChild when the particle expires.
            /// </summary>
            public rymFXObjectBase[] child_objects = new rymFXObjectBase[1];
        }
        /// <summary>
        /// Fixed pool of 16 slots. use_count lets _Update2 stop scanning after the last live slot.
        /// idx_top is the block's first vertex index, and slot j owns the four vertices from
        /// idx_top + 4·j.
        /// </summary>
        class Block
        {
            public int use_count;
            public int idx_top;
            public Ptcl[] ptcls = new Ptcl[16];

            public Block(int idx)
            {
                idx_top = idx;
                for (int i = 0; i < 16; i++)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }

        /// <summary>
        /// One block, so at most 16 particles are alive at once; Init fills it.
        /// </summary>
        Block[] m_blocks = new Block[1];

        public EeL_btl_crumble02_km04_a05p1(object[] child_objects)
            : base(1)		//!< 1  子オブジョジェクト数。
        {
            // Registers the given child objects, then this instance, as child samples;
            // InitSamples, UpdateSamples and DrawSamples act on them later.
            P2ChildObject_Script_InitChildSamples(child_objects);
            P2ChildObject_Script_InitChildSamples(this);
        }

        //!	初期化。
        override public void Init()
        {
            m_max_ptcl_num = 1;
            Vector2[] uvs =
            {
                new Vector2(),
                new Vector2(),
                new Vector2(),
                new Vector2()
            };
            // Builds the quad mesh tinted by the plug color; SetVtxUV in _Update2 overwrites the
            // UVs given here for each drawn particle.
            InitMesh(
                 16,
                 new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color,
                 uvs
            );
            for (int i = 0; i < 1; i++)
            {
                // Block i starts at vertex i·64; with one block that is vertex 0.
                m_blocks[i] = new Block(i * 64);
            }
            InitSamples();
        }
        //!	アップデート。
        /*!
         * 	\param camera カメラ。
         */
        override public void Update(Camera camera, float elapsed_frame)
        {
            UpdateSamples();
            // Spawning and simulation run before the arrays go to the mesh, so the mesh shows this
            // frame's state.
            _Update(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }


        //!	更新。
        protected void _Update(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float prog_frame = cur_frame - m_plug.start;
            bool enable = m_plug.IsEnable(cur_frame);
            if (enable)
            {
                if (CanEmit())
                {
                    // m_emit_frame counts down to the next burst. Once it reaches zero, the loop
                    // below emits bursts until it is positive again, so one long elapsed_frame can
                    // produce several catch-up bursts.
                    m_emit_frame -= elapsed_frame;
                    if (m_emit_frame <= 0)
                    {
                        Vector3 init_pos = m_plug.transform.position;
                        while (m_emit_frame <= 0)
                        {
                            float cur_emit_frame_ = prog_frame;
                            float t = cur_emit_frame_ / m_plug.frame_num;
                            // 2 ± 1 particles per burst. The +0.1 before truncation lets values
                            // just under an integer round up, e.g. 1.95 → 2, while 1.5 → 1.
                            float emit_num = 2 + m_rand.GetFloatSymmetry(1.0f);
                            int emit_num_i = (int)(emit_num + 0.1f);
                            if (emit_num_i > 0)
                            {
                                // How many frames late this burst is; each particle is spawned
                                // already that old.
                                float base_roop_elapsed_frame = -m_emit_frame;
                                for (; emit_num_i > 0; --emit_num_i)
                                {
                                    float ptcl_life = 30 + m_rand.GetFloatSymmetry(15);
                                    float roop_elapsed_frame = base_roop_elapsed_frame;
                                    // A particle whose whole life would already be over is not
                                    // spawned.
                                    if (roop_elapsed_frame > ptcl_life)
                                    {
                                        continue;
                                    }
                                    Ptcl ptcl = null;
                                    int find_x = m_find_x;
                                    int find_y = m_find_y;
                                    // Scans at most 16 slots, starting from the saved cursor and
                                    // wrapping, for one whose frame is float.MaxValue; if none is
                                    // free the particle is dropped.
                                    int rest = 16;
                                    while (rest > 0)
                                    {
                                        var block = m_blocks[find_y];
                                        while (find_x < 16)
                                        {
                                            if (block.ptcls[find_x].frame == float.MaxValue)
                                            {
                                                ptcl = block.ptcls[find_x];
                                                block.use_count++;
                                                m_active_num++;
                                                m_find_x = find_x + 1;
                                                m_find_y = find_y;
                                                rest = 0;
                                                break;
                                            }
                                            find_x++;
                                            rest--;
                                        }
                                        find_x = 0;
                                        if (++find_y >= 1)
                                        {
                                            find_y = 0;
                                        }
                                    }
                                    m_find_x = find_x;
                                    m_find_y = find_y;
                                    if (ptcl == null)
                                    {
                                        continue;
                                    }
                                    ptcl.life = ptcl_life;
                                    // The negative age tells _Update2 to advance this particle by
                                    // the overdue frames on its first step instead of by
                                    // elapsed_frame.
                                    ptcl.frame = -roop_elapsed_frame;
                                    ptcl.init_pos = init_pos;
                                    // Starts on a flat strip in local space: X in ±1.75, Y in
                                    // ±0.1, Z at 0, before root scale and rotation.
                                    ptcl.pos.x = m_rand.GetFloatSymmetry(1.75f);
                                    ptcl.pos.y = m_rand.GetFloatSymmetry(0.1f);
                                    ptcl.pos.z = 0;
                                    // Random spin about Z for the quad, within ±PI2.
                                    float a = m_rand.GetFloatSymmetry(rymUtil.PI2);
                                    rymUtil.QuaternionZXY(out ptcl.rot, a, 0, 0 );
                                    ptcl.speed.x = 0;
                                    ptcl.speed.y = 1.0f;
                                    ptcl.speed.z = 0;

                                    // Unit velocity along +Y tilted by up to ±PI2/12 around each
                                    // axis, which spreads the particles in a cone.
                                    rymUtil.RotateZXY(
                                        ref ptcl.speed,
                                         m_rand.GetFloatSymmetry( (rymUtil.PI2 / 12) ),
                                         m_rand.GetFloatSymmetry( (rymUtil.PI2 / 12) ),
                                         m_rand.GetFloatSymmetry( (rymUtil.PI2 / 12) )
                                    );
                                    float scale_x = 0.75f + m_rand.GetFloatSymmetry(0.125f);
                                    float scale_y = 0.75f + m_rand.GetFloatSymmetry(0.125f);
                                    ptcl.scale_x = scale_x;
                                    ptcl.scale_y = scale_y;
                                    // Random bits; bits 16 and 17 choose horizontal and vertical
                                    // UV mirroring in _Update2.
                                    ptcl.unique = m_rand.GetUIntMax();
                                    // One shared random offset, so X and Y both grow to 1.2 + szs
                                    // and the child's Z grows to 1.0 + szs.
                                    float szs = m_rand.GetFloatSymmetry(0.2f);
                                    {
                                        ptcl.w0 = 1.0f;
                                        ptcl.w1 = 1.2f + szs;
                                        ptcl.w2 = 1.0f;
                                        ptcl.w3 = 1.2f + szs;
                                        ptcl.w4 = 1.0f;
                                        ptcl.w5 = 1.0f + szs;
                                    }
                                }
                            }

                            // Next burst comes in 30 ± 20 frames. The clamp to at least 1 makes
                            // m_emit_frame rise on each pass, so the while loop ends.
                            float add_emit_frame = 30 + m_rand.GetFloatSymmetry(20);
                            m_emit_frame += add_emit_frame >= 1 ? add_emit_frame : 1;
                        }
                    }
                }
            }
            _Update2(elapsed_frame);
        }

        /// <summary>
        /// Ages, moves and draws every live particle, then frees those past their life. Child
        /// objects receive position, rotation, scale, color and life through ci.
        /// </summary>
        protected void _Update2(float elapsed_frame)
        {
            Vector3 trans;
            Vector3 scale;
            Quaternion rot;
            Vector3 root_scale;
            rymMatrix3x3 mtx;
            Vector3 pos, px, py;
            // trans, rot, root_scale and mtx describe the root transform; pos, px and py are
            // overwritten for each particle.
            bool trs_flag = GetTRS(out trans, out rot, out root_scale, out mtx, out pos, out px, out py);
            bool update_frame_flag = elapsed_frame > 0;
            P2ChildObject_Script_ChildProcInfo ci = new P2ChildObject_Script_ChildProcInfo(elapsed_frame, m_child_samples);
            // Runs the effect-level child objects before the per-particle ones.
            P2ChildObject_Script_Proc(m_child_objs, elapsed_frame);
            Vector2 uv00 = new Vector2(0, 0);
            Vector2 uv10 = new Vector2(1, 1);
            Vector2 uv0;
            Vector2 uv1;
            Color color = m_plug.real_color;
            Color ptcl_color = new Color();
            m_update_color = true;
            Quaternion qua = new Quaternion();

            scale = new Vector3(1, 1, 1);
            Vector2[] uvs = m_uvs;
            Color[] colors = m_colors;
            foreach (var b0 in m_blocks)
            {
                if (b0 == null)
                {
                    break;
                }
                if (b0.use_count > 0)
                {
                    int n = b0.use_count;
                    // Walks slots from 15 down. n counts the live particles left in the block, so
                    // the loop stops after the last one.
                    for (int j = 15; j >= 0; --j)
                    {
                        var ptcl = b0.ptcls[j];
                        if (ptcl.frame != float.MaxValue)
                        {
                            // First of this slot's four quad vertices, e.g. j = 3 → vertex 12.
                            int oi = b0.idx_top + (j << 2);
                            float alpha;
                            float cur_frame;
                            bool update;
                            if (update_frame_flag)
                            {
                                float ptcl_elapsed;
                                // A negative frame is the overdue age set at spawn; it becomes
                                // both the age and the step size for this first move.
                                if (ptcl.frame >= 0)
                                {
                                    ptcl_elapsed = elapsed_frame;
                                    ptcl.frame += ptcl_elapsed;
                                }
                                else
                                {
                                    ptcl_elapsed = -ptcl.frame;
                                    ptcl.frame = ptcl_elapsed;
                                }
                                // Past its life, the step is cut to the part that falls within
                                // life. E.g. life 30, frame 29, step 2 → frame 31, so the step
                                // becomes 1 and frame becomes 30. update = false marks the
                                // particle for removal below.
                                if (ptcl.frame > ptcl.life)
                                {
                                    ptcl_elapsed -= ptcl.frame - ptcl.life;
                                    ptcl.frame = ptcl.life;
                                    update = false;
                                    cur_frame = ptcl.life;
                                    alpha = 1.0f;
                                }
                                else
                                {
                                    update = true;
                                    cur_frame = ptcl.frame;
                                    alpha = cur_frame / ptcl.life;
                                }
                                {
                                    // Velocity is scaled by 0.01, so a unit speed moves 0.01 local
                                    // units per frame.
                                    ptcl_elapsed = 0.01f * ptcl_elapsed;
                                    ptcl.pos.x += ptcl.speed.x * ptcl_elapsed;
                                    ptcl.pos.y += ptcl.speed.y * ptcl_elapsed;
                                    ptcl.pos.z += ptcl.speed.z * ptcl_elapsed;
                                }
                            }
                            else
                            {
                                // With no elapsed time, the particle is redrawn at its current age
                                // without moving.
                                update = true;
                                cur_frame = ptcl.frame;
                                alpha = cur_frame / ptcl.life;
                            }
                            qua = ptcl.rot;
                            {
                                float w0;
                                float w2;
                                float w4;
                                {
                                    // Squaring alpha makes growth start slowly and speed up toward
                                    // the end of life.
                                    float t = alpha;
                                    t *= t;
                                    w0 = ptcl.w0 + (ptcl.w1 - ptcl.w0) * t;
                                    w2 = ptcl.w2 + (ptcl.w3 - ptcl.w2) * t;
                                    w4 = ptcl.w4 + (ptcl.w5 - ptcl.w4) * t;
                                }
                                scale.x = ptcl.scale_x * w0;
                                scale.y = ptcl.scale_y * w2;
                                // The child gets the raw weights times root scale, not the
                                // particle's own scale_x and scale_y.
                                ci.scale.x = w0 * root_scale.x;
                                ci.scale.y = w2 * root_scale.y;
                                ci.scale.z = w4 * root_scale.z;
                            }
                            {
                                float a;
                                float b;
                                float c;
                                {
                                    // Piecewise-linear ramp over life. In the first quarter red
                                    // stays at 1 while green falls to about 0.503 and blue to 0.
                                    // In the second quarter all three move to about 0.252, and in
                                    // the second half all fade to 0. Each segment starts where the
                                    // previous one ends.
                                    float t = alpha;
                                    if (t < 0.25f)
                                    {
                                        t *= 4.0f;
                                        a = 1.0f;
                                        b = 1.0f - 0.497065f * t;
                                        c = 1.0f - 1.0f * t;
                                    }
                                    else
                                    {
                                        if (t < 0.5f)
                                        {
                                            t = (t - 0.25f) * 4.0f;
                                            a = 1.0f - 0.747554f * t;
                                            b = 0.502935f - 0.250489f * t;
                                            c = 0.252446f * t;
                                        }
                                        else
                                        {
                                            t = (t - 0.5f) * 2.0f;
                                            a = 0.252446f - 0.252446f * t;
                                            b = 0.252446f - 0.252446f * t;
                                            c = 0.252446f - 0.252446f * t;
									}
								}
								}
								ptcl_color.r = color.r * a;
								ptcl_color.g = color.g * b;
								ptcl_color.b = color.b * c;

							}
							{
								float master_alpha;
								//			明るさ
								{
									// Opacity stays 1 for the first quarter, then falls as 1 - s²
									// with s = (alpha - 0.25)·4/3, reaching 0 at alpha 1; e.g.
									// alpha 0.625 gives s = 0.5 and opacity 0.75.
									float t = alpha;
									if( t < 0.25f )
									{
										t *= 4.0f;
										master_alpha = 1.0f;
									}
									else
									{
										t = ( t - 0.25f ) * 1.333333333f;
										t *= t;
										master_alpha = 1.0f - t;
									}
									ptcl_color.a = color.a * master_alpha;
								}
							}
							//		テクスチャのラッピングモード
							if( ( ptcl.unique & ( 1 << 16 ) ) == 0 )
							{
								// When bit 16 of unique is clear, U runs 1→0 and the texture is
								// mirrored horizontally; bit 17 does the same for V below.
								uv0.x = uv10.x;
								uv1.x = uv00.x;
							}
							else
							{
								uv0.x = uv00.x;
								uv1.x = uv10.x;
							}
							if( ( ptcl.unique & ( 1 << 17 ) ) == 0 )
							{
								uv0.y = uv10.y;
								uv1.y = uv00.y;
							}
							else
							{
								uv0.y = uv00.y;
								uv1.y = uv10.y;
							}
							// Root scale applies to the offset only when GetTRS reports it.
							if( trs_flag )
							{
								pos.x = ptcl.pos.x * root_scale.x;
								pos.y = ptcl.pos.y * root_scale.y;
								pos.z = ptcl.pos.z * root_scale.z;
							}
							else
							{
								pos = ptcl.pos;
							}
							// Rotates the offset into the root frame. It also combines the
							// particle's spin with the root rotation rot into qua, which Rot2Vec
							// turns into the quad axes.
							mtx.GetRotate( out pos, ref pos );
							rymUtil.QuaternionMul( ref qua, ref rot );
							// The child receives the position with trans added; the vertices
							// receive it with trans removed again.
							pos.x += trans.x;
							pos.y += trans.y;
							pos.z += trans.z;
							Rot2Vec( out px, out py, ref qua );
							ci.pos = pos;
							pos.x -= trans.x;
							pos.y -= trans.y;
							pos.z -= trans.z;
							{
								// Quad axes are scaled by the particle scale times root scale.
								float scale_x = scale.x * root_scale.x;
								float scale_y = scale.y * root_scale.y;
								px.x *= scale_x;
								px.y *= scale_x;
								px.z *= scale_x;
								py.x *= scale_y;
								py.y *= scale_y;
								py.z *= scale_y;
							}
							// Vertices are written only while the particle is alive; on the
							// expiring frame ClearVtx below clears them instead.
							if( update )
							{
								SetVtxPos(
									oi,
									ref pos, ref px, ref py
								);
								rymFXParticle2Base.SetVtxUV(
									uvs,
									oi,
									ref uv0, ref uv1
								);
								rymFXParticle2Base.SetVtxColor(
									colors,
									oi,
									ref ptcl_color
								);
							}
							ci.life = ptcl.life;
							ci.rot = qua;
							ci.color = ptcl_color;
							// Children run on every frame including the last one, when alpha is 1.
							P2ChildObject_Script_Proc(ref ci, ptcl.child_objects, alpha);
							// Releases the slot: clears the quad, frees the child and restores the
							// free marker so _Update can reuse the slot.
							if( !update )
							{
								ClearVtx( oi );
								FreeChild( ptcl.child_objects );
								ptcl.frame = float.MaxValue;
								b0.use_count--;
								m_active_num--;
							}
							if( --n == 0 )
							{
								break;
							}
						}
					}
				}
			}
		}



		//!	描画。
		/*!
		 * 	\param camera カメラ。
		 */
		override public void Draw(Camera camera)
		{
			// Draws the particle mesh, then the registered child samples.
			base.Draw(camera);
			DrawSamples();
		}
	}
}
