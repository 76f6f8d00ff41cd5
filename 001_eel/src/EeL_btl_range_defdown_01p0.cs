/*
 * Runs a pooled particle effect in which each particle starts at the emitter's origin and drifts
 * along the direction (0, -0.707, 0.707). Each particle is drawn as a quad that faces the camera,
 * is stretched along its travel, and scrolls through four UV cells. Update calls DoUpdate, which
 * emits one particle every kEMIT_SPAN frames into a free slot of the single Block. DoUpdate then
 * calls UpdatePtcl, which ages, moves, frees and writes the vertices of each live particle, and
 * Update finally copies m_verts and m_uvs into m_mesh. A slot is free when its frame is
 * float.MaxValue, and use_count and m_active_num count the live particles, so Init must build the
 * mesh and block first.
 */
using System;
using UnityEngine;

namespace eel
{
    // スキルエフェクト炸裂系（炸裂亜種 向かって四角をUvスクロールする感じかも・・・）
    internal class EeL_btl_range_defdown_01p0 : rhyme.rymFXParticle2Base
    {
        // 構造体類
        private class Ptcl
        {
            /// <summary>
            /// Offset from the emitter before scale, rotation and translation are applied; it
            /// starts at zero and grows by speed each aged frame.
            /// </summary>
            public Vector3	pos = new Vector3();
            public Vector3	init_pos = new Vector3();
            /// <summary>
            /// Direction of travel, set at emit time; its length is about 1, so 0.01 × elapsed
            /// frames gives the distance moved.
            /// </summary>
            public Vector3	speed = new Vector3();
            /// <summary>
            /// Random value from m_rand; only bit 16 is read, and it decides whether the UV cell is
            /// mirrored horizontally.
            /// </summary>
            public uint		unique;
            /// <summary>
            /// float.MaxValue marks a free slot. A negative value holds the emit delay until the
            /// first update, and after that the value is the particle's age in frames.
            /// </summary>
            public float	frame = float.MaxValue;	// 適応カット用
            /// <summary>
            /// Transformed offset last used to measure movement; an x of float.MaxValue means
            /// nothing has been recorded yet.
            /// </summary>
            public Vector3  prev_pos = new Vector3();
            /// <summary>
            /// Last normalized travel direction, reused when a frame's movement is too small to
            /// normalize; an x of float.MaxValue means none has been recorded yet.
            /// </summary>
            public Vector3  move_dir = new Vector3();
        }
        /// <summary>
        /// Fixed pool of kPTCL_NUM_MAX particles that is reused instead of being reallocated.
        /// </summary>
        private class Block
        {
            /// <summary>
            /// Number of slots whose frame is not float.MaxValue; UpdatePtcl uses it to stop
            /// scanning once every live particle has been visited.
            /// </summary>
            public int   use_count;
            /// <summary>
            /// First vertex index of this block; the particle in slot i uses the four vertices
            /// starting at idx_top + i × 4.
            /// </summary>
            public int	 idx_top;			// memo:(ptcl_index << 2)で算出可能
            public Ptcl[] ptcls = new Ptcl[kPTCL_NUM_MAX];

            /// <summary>
            /// Creates every Ptcl up front, so emission only rewrites the fields of an existing
            /// object.
            /// </summary>
            public Block(int idx) {
                idx_top = idx;
                for (int i = 0; i < kPTCL_NUM_MAX; i++) ptcls [i] = new Ptcl ();
            }
        }

        //===============================
        private Block[] m_blocks = new Block[1];

        // コンストラクタ
        public EeL_btl_range_defdown_01p0() 
            : base(0)
		{
		}

        // 初期化
        const float ptcl_y_offset	= 0.5f; 
        /// <summary>
        /// Becomes emit_scale.y, which is used both to shift the quad forward and to scale its
        /// length along travel.
        /// </summary>
        const float ptcl_height		= 2.5f; 

        const int   kPTCL_NUM_MAX        = 16;
        const int   kMAX_BLOCK_NUM       = 1;
        const int   kMAX_VERTS           = 16;
        /// <summary>
        /// The emit accumulator is refilled by this many frames per particle, so one particle is
        /// emitted every 4 frames.
        /// </summary>
        const float kEMIT_SPAN           = 4.0f;
        /// <summary>
        /// A particle is freed as soon as its age exceeds 8 frames.
        /// </summary>
        const float kPTCL_LIFE           = 8.0f;
        /// <summary>
        /// One full pass through the UV cells takes 8 frames, the same as the life, so each
        /// particle shows each cell once.
        /// </summary>
        const float kCYCLE_FAMES         = 8.0f;
        const int   kCYCLE_FRAME_NUM_MAX = 4;

        /// <summary>
        /// Left u of each quarter-width cell; every v is 0.
        /// </summary>
        static Vector2[] ms_uvs = new Vector2[]
        {
            new Vector2(0, 0),
            new Vector2((1.0f/4),0),
            new Vector2(0.5f,0),
            new Vector2((3.0f/4),0),
        };
        /// <summary>
        /// Must run before Update, because it creates the mesh and the block; with one block,
        /// Block(i × 64) gets idx_top 0.
        /// </summary>
        public override void Init()
        {
            m_max_ptcl_num = 2;

            Vector2[] uv_sets = new Vector2[] { new Vector2(), new Vector2(), new Vector2(), new Vector2() };
            // White multiplied by real_color gives real_color itself as the starting vertex
            // colour.
            InitMesh(kMAX_VERTS, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uv_sets);

            // ブロック作成
            for (int i = 0; i < kMAX_BLOCK_NUM; i++) m_blocks[i] = new Block(i * 64);
        }

        // 更新
        public override void Update(Camera camera, float elapsed_frame)
        {
            // Emits and rebuilds the vertex and UV arrays, which are then assigned to the mesh so
            // that the changes show.
            DoUpdate(elapsed_frame, m_fx.GetCurFrame(), true);

            // 頂点転送
            m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
        }

        private void DoUpdate(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float frame = cur_frame - m_plug.start;
            bool en     = m_plug.IsEnable (cur_frame);

            // Emission happens only while the plug is enabled and CanEmit allows it; live
            // particles keep updating either way.
            if (en && CanEmit())
            {
			    // Accumulator example: if m_emit_frame is 1 and elapsed_frame is 5, it drops to
			    // -4. The loop then emits at eframe 4 and at eframe 0 and leaves m_emit_frame at
			    // 4, so emissions that fall inside a long frame are caught up.
			    m_emit_frame -= elapsed_frame;
			    if(m_emit_frame <= 0.0f)
			    {
				    Vector3 center_pos = m_plug.transform.position;

                    for(; m_emit_frame <= 0.0f; m_emit_frame += kEMIT_SPAN)
				    {
					    float frame1		= frame;
                        float raito         = frame1 / m_plug.frame_num;
					    // Number of frames that have passed since the exact moment this emission
					    // was due.
					    float eframe        = -m_emit_frame;

                        // A particle this late would already be older than kPTCL_LIFE on its first
                        // update, so it is skipped; the loop increment still advances the
                        // accumulator.
                        if (eframe > 8) continue;
                        
                        // ブロック内検索
						Ptcl p0 = null;
						int  x, y;
						int  rest = kPTCL_NUM_MAX;
						// Scans from m_find_x/m_find_y for a slot whose frame is float.MaxValue;
						// the first one found is claimed and counted in both use_count and
						// m_active_num.
						for(x=m_find_x, y=m_find_y; rest > 0; )
                        {
							Block b0 = m_blocks[y];
							for(; x<kPTCL_NUM_MAX; x++)
							{
								if(b0.ptcls[x].frame==float.MaxValue)
								{
									p0              = b0.ptcls[x];
									b0.use_count++;
                                    m_active_num++;
									m_find_x = x + 1;
									m_find_y = y;
									rest = 0;
									break;
								}
								rest--;
							}
                            x = 0;
							// Moves to the next block and wraps to block 0 after the last one.
							if(++y >= kMAX_BLOCK_NUM) y = 0;
						}
						// The search position is overwritten with the x and y at which the loop
						// stopped.
						m_find_x = x;
						m_find_y = y;

						// p0 stays null when all 16 slots are busy; that emission is then dropped,
						// but the accumulator still advances.
						if(p0!=null)
						{
							// UpdatePtcl, which runs later in this same call, turns the negative
							// value into a positive age.
							p0.frame	= -eframe; // emit遅延分（ptclのframeが負のものは、frameが正になるまで描画しない
							p0.init_pos	= center_pos;

                            // Resets the offset, because the slot may still hold the values of an
                            // earlier particle.
                            p0.pos.x = 0.0f;
                            p0.pos.y = 0.0f;
                            p0.pos.z = 0.0f;

                            // Fixed unit direction that heads down and toward +z at 45 degrees.
                            p0.speed.x = 0;
                            p0.speed.y = -0.707106f;
                            p0.speed.z = 0.707107f;

							p0.unique	= m_rand.GetUIntMax();

                            // Sentinels telling UpdatePtcl that neither a previous position nor a
                            // direction is known yet.
                            p0.prev_pos.x = float.MaxValue;
                            p0.move_dir.x = float.MaxValue;
						}
				    }
                }
            }

            // パーティクル更新
            UpdatePtcl(elapsed_frame);
        }

        /// <summary>
        /// Ages, moves and frees live particles, then builds a quad for each drawable one. A
        /// particle needs at least two sightings with enough movement between them before it has a
        /// direction and can be drawn.
        /// </summary>
        private void UpdatePtcl(float elapsed_frame)
        {
            Vector3      tra, sca, dir_x, dir_y, dir_z;
            Quaternion rot;
            rhyme.rymMatrix3x3 mtx;
            // Gets the effect's translation, scale and rotation matrix; enable_tr decides below
            // whether the scale is applied to positions.
            bool enable_tr = GetTRS(out tra, out rot, out sca, out mtx, out dir_x, out dir_y, out dir_z);

            // When elapsed_frame is 0 or negative, nothing ages or moves, and quads are rebuilt
            // from the stored state.
            bool en = (elapsed_frame > 0.0f);
            
            Vector2 min_uv = new Vector2(0.0f, 0.0f);
            Vector2 max_uv = new Vector2(1.0f, 1.0f);
            Vector2 vert_uv_min = new Vector2();
            Vector2 vert_uv_max = new Vector2();

            Color emit_color = new Color(m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a);

            bool update_color = m_plug.update_color || m_update_color;

            // Width 0.5 and length 2.5 are multiplied by the effect's scale on each axis; z is not
            // read below.
            Vector3 emit_scale = new Vector3(ptcl_y_offset, ptcl_height, 1.0f);
            emit_scale.x *= sca.x;
            emit_scale.y *= sca.y;
            emit_scale.z *= sca.z;

            Vector2[] uvs = this.m_uvs;
            Color[] colors = this.m_colors;
            foreach (Block b in m_blocks)
            {
                // Blocks are filled from the front, so the first null entry ends the scan.
                if (b == null) break;
                if (b.use_count > 0)
                {
                    int cnt = b.use_count;
                    // Walks the slots from the last to the first; cnt counts down the live
                    // particles so the loop can stop early.
                    for (int i = kPTCL_NUM_MAX - 1; i >= 0; i--)
                    {
                        Ptcl p = b.ptcls[i];
                        if (p.frame == float.MaxValue) continue;        // フレーム判定

                        // Example: slot 3 in the block with idx_top 0 writes vertices 12 to 15.
                        int vtx_idx = b.idx_top + (i << 2);

                        // ポジション
                        float tm, t1, tframe;
                        if (en)
                        {
                            // フレーム更新
                            if (p.frame >= 0)
                            {
                                tm = elapsed_frame;
                                p.frame += tm;
                            }
                            else
                            {
                                // A particle emitted 4 frames late arrives with frame -4 and
                                // leaves with age 4 and a 4-frame move, so it is placed as if it
                                // had been emitted on time.
                                tm = -p.frame;         // 遅延分
                                p.frame = tm;
                            }

                            // 終了判定
                            if (p.frame > kPTCL_LIFE)
                            {
                                // Clears the quad and returns the slot to the free pool, keeping
                                // both live counters in step.
                                ClearVtx(vtx_idx);

                                p.frame = float.MaxValue;
                                b.use_count--;
                                m_active_num--;

                                // Stops once every live particle in the block has been handled,
                                // including this freed one.
                                if (--cnt == 0) break;
                                continue;
                            }

                            tframe = p.frame;
                            t1 = tframe * (1.0f / kPTCL_LIFE);   // 時間正規化

                            // Step is speed × elapsed × 0.01; with elapsed 1, a particle moves
                            // 0.01 per frame, about 0.08 over its life.
                            tm *= 0.01f;            // 計算速度は100倍scaleになった

                            p.pos.x += (p.speed.x * tm);
                            p.pos.y += (p.speed.y * tm);
                            p.pos.z += (p.speed.z * tm);
                        }
                        else
                        {
                            tframe = p.frame;
                            t1 = tframe * (1.0f / kPTCL_LIFE);   // 時間正規化
                        }

                        // アニメーション番号セット
                        if ((p.unique & (1 << 16)) == 0)
                        {
                            // When bit 16 is clear, u runs from 1 down to 0, which mirrors the
                            // texture horizontally.
                            vert_uv_min.x = max_uv.x;
                            vert_uv_max.x = min_uv.x;
                        }
                        else
                        {
                            vert_uv_min.x = min_uv.x;
                            vert_uv_max.x = max_uv.x;
                        }
                        vert_uv_min.y = min_uv.y;
                        vert_uv_max.y = max_uv.y;

                        // p.frame never exceeds kPTCL_LIFE here, so t2 stays between 0 and 1; the
                        // modulo would fold longer ages back into one cycle.
                        float t2 = p.frame * (1.0f/kCYCLE_FAMES);
                        if(t2 > 1.0f) t2 %= 1.0f;
                        // Using 3.999 keeps temp at 3 when t2 is 1. Example: frame 3 gives t2
                        // 0.375 and 3.999 × 0.375 ≈ 1.5, so temp is 1.
                        uint temp = (uint)((kCYCLE_FRAME_NUM_MAX-0.001f) * t2);

                        if ((p.unique & (1 << 16)) == 0)
                        {
                            // Mirrored case: min.x becomes cell + 0.25 and max.x becomes cell, so
                            // for temp 1 u runs from 0.5 to 0.25, the same quarter flipped.
                            vert_uv_min.x = vert_uv_min.x - (max_uv.x - ms_uvs[temp].x) + (1.0f / kCYCLE_FRAME_NUM_MAX);
                            vert_uv_max.x = vert_uv_min.x - (1.0f / kCYCLE_FRAME_NUM_MAX);
                        }
                        else
                        {
                            // Unmirrored case: for temp 1, u runs from 0.25 to 0.5; v always spans
                            // 0 to 1 because every cell's y is 0.
                            vert_uv_min.x += ms_uvs[temp].x;
                            vert_uv_max.x = vert_uv_min.x + (1.0f / kCYCLE_FRAME_NUM_MAX);
                        }
                        vert_uv_min.y += ms_uvs[temp].y;
                        vert_uv_max.y = vert_uv_min.y + 1.0f;

                        // ポジション
                        Vector3 wk1, wk2;

                        if (enable_tr)
                        {
                            // Applies the effect's scale to the offset only when GetTRS reports
                            // that the transform is enabled.
                            wk1.x = (p.pos.x * sca.x);
                            wk1.y = (p.pos.y * sca.y);
                            wk1.z = (p.pos.z * sca.z);
                        }
                        else
                        {
                            wk1 = p.pos;
                        }
                        // Rotates the offset by the effect matrix, writing the result back into
                        // wk1; tra is then added to give a world position.
                        mtx.GetRotate(out wk1, ref wk1);

                        wk1.x += tra.x;
                        wk1.y += tra.y;
                        wk1.z += tra.z;

                        {
                            // エミットした値(xyz)が最初に分かった場合は、それを代入してreturn
                            if (p.prev_pos.x == float.MaxValue)
                            {
                                // First sighting: the transformed offset is stored and the
                                // particle is not drawn, because no direction can be measured yet.
                                p.prev_pos = wk1 - tra;
                                if (--cnt == 0) break;
                                continue;
                            }

                            // Movement since prev_pos, measured on offsets with tra removed, so
                            // moving the whole effect does not count as particle travel.
                            wk2.x = wk1.x - tra.x - p.prev_pos.x;
                            wk2.y = wk1.y - tra.y - p.prev_pos.y;
                            wk2.z = wk1.z - tra.z - p.prev_pos.z;
                            float temp_write_dir = wk2.x * wk2.x + wk2.y * wk2.y + wk2.z * wk2.z;
                            // Moves of more than 0.01 pass, since squared length must exceed
                            // 0.0001 (0.02 gives 0.0004). Smaller moves leave prev_pos unchanged,
                            // so the distance builds up across frames.
                            if( 0.0001f < temp_write_dir){
                                temp_write_dir = 1.0f / Mathf.Sqrt(temp_write_dir);
                                wk2.x *= temp_write_dir;
                                wk2.y *= temp_write_dir;
                                wk2.z *= temp_write_dir;

                                // The unit direction and the new reference position are saved
                                // together.
                                p.move_dir = wk2;
                                p.prev_pos = wk1 - tra;
                            }else{
                                // 正規化の計算結果が0.0001以下な場合は、値が大きく狂うため、保存されているデータから計算する。
                                // それすらも無い場合はreturn
                                if (p.move_dir.x != float.MaxValue)         wk2 = p.move_dir;
                                else{
                                    // With no usable movement and no saved direction, the particle
                                    // is not drawn this frame.
                                    if (--cnt == 0) break;
                                    continue;
                                }
                            }
                            
                            // 進行方向と法線に垂直な向きに行列参照があったら向きに合わせて反映
                            {
                                if (wk2.x == 0 && wk2.y == 0 && wk2.z == 0)
                                {
                                    // A zero direction has no usable cross product, so the
                                    // camera's right vector is used as the side axis instead.
                                    dir_z = rhyme.rymFXObject._cam_right;
                                }
                                else
                                {
                                    Vector3 camflont;
                                    camflont.x = (rhyme.rymFXObject._cam_pos.x - wk1.x);
                                    camflont.y = (rhyme.rymFXObject._cam_pos.y - wk1.y);
                                    camflont.z = (rhyme.rymFXObject._cam_pos.z - wk1.z);

                                    // The cross product of travel direction and the vector to the
                                    // camera is perpendicular to both, so the quad lies along its
                                    // travel while facing the camera.
                                    dir_z.x = (wk2.y*camflont.z - camflont.y*wk2.z);
                                    dir_z.y = (wk2.z*camflont.x - camflont.z*wk2.x);
                                    dir_z.z = (wk2.x*camflont.y - camflont.x*wk2.y);

                                    // Made unit length so that emit_scale.x alone sets the width.
                                    dir_z.Normalize();
                                   
                                }

                                // SetVtxPos receives the centre as an offset from tra.
                                wk1.x -= tra.x;
                                wk1.y -= tra.y;
                                wk1.z -= tra.z;

                                // ポリゴンのparticle進行方向にずらすオフセット
                                float _offset = emit_scale.y;
                                // Moves the centre forward along travel by emit_scale.y (2.5 ×
                                // sca.y).
                                wk1.x += _offset * wk2.x;
                                wk1.y += _offset * wk2.y;
                                wk1.z += _offset * wk2.z;

                                
                                // 横向きへのサブ リボンの場合は() 水平に広がらないため(高さのオフセット 横幅成分)
                                dir_z.x *= emit_scale.x;
                                // The side axis becomes 0.5 × sca.x long.
                                dir_z.y *= emit_scale.x;
                                dir_z.z *= emit_scale.x;

                                // 非対称拡大 horizontal成分 vertia成分 非対象こんな感じ(アスペクト比は変わるが)
                                wk2.x *= emit_scale.y;
                                // The forward axis becomes 2.5 × sca.y long, so the quad is longer
                                // than it is wide.
                                wk2.y *= emit_scale.y;
                                wk2.z *= emit_scale.y;
                            }

                            // Writes the four vertices of this particle's quad from its centre,
                            // side axis and forward axis.
                            SetVtxPos(vtx_idx,ref wk1, ref dir_z, ref wk2);

                            // Writes the UV rectangle chosen above, which may be mirrored.
                            SetVtxUV(uvs, vtx_idx, ref vert_uv_min, ref vert_uv_max);

                            // 頂点カラー
                            if (update_color) SetVtxColor(colors, vtx_idx, ref emit_color);


                            // Counts this drawn particle and ends the scan once no live ones
                            // remain.
                            if (--cnt == 0) break;
                        }
                    }
                }
            }
        }
    }

}
