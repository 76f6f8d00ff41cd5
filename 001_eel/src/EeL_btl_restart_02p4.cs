/*
 * Animates up to 16 textured quads for an effect plug from one 16-slot pool. Init must run first
 * to build the mesh and the block. After that, each Update(Camera) call runs Emit, which claims
 * free slots at the plug position every 12 frames while m_emit_count is below 2. It then runs the
 * private Update, which ages, moves, sizes and colours each live slot and writes its vertices
 * before they are pushed to the mesh. A particle lives 40 frames, slides along local -X at 15
 * units per frame, grows from 90 to 360 and fades out while turning from white through red-orange
 * to blue.
 */
using UnityEngine;

namespace eel
{
    class EeL_btl_restart_02p4 : rhyme.rymFXParticle2Base
    {
        public EeL_btl_restart_02p4() : base(4)
        {
        }
        public override void Init()
        {
            m_max_ptcl_num = 3;
            // These corners select the atlas cell from 0 to 0.25 on both U and V.
            Vector2[] uvs = new Vector2[]{
                new Vector2(0.0f,0.0f),
                new Vector2(0.25f,0.0f),
                new Vector2(0.0f,0.25f),
                new Vector2(0.25f,0.25f),
            };
            InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);
            for (int i = 0; i < 1; i++)
            {
                // Each block owns 16 quads of 4 vertices, 64 vertices in all, so block i starts at
                // vertex i * 64; the single block here starts at 0.
                m_blocks[i] = new Block(i * 64);
            }
        }
        public override void Update(Camera camera, float elapsed_frame)
        {
            // 時間进展．
            Emit(elapsed_frame, m_fx.GetCurFrame(), true);
            m_mesh.vertices = m_verts;
        }
        private void Emit(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float elapsed_frame_from_plug_start = cur_frame - m_plug.start;
            bool bIsEnable = m_plug.IsEnable(cur_frame);
            if (bIsEnable && CanEmit())
            {
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0)
                {
                    Vector3 pos = m_plug.transform.position;
                    // Example: with m_emit_frame at 3 and elapsed_frame 5, the countdown reaches
                    // -2 and one particle is emitted 2 frames late. Adding 12 then leaves 10,
                    // which ends the loop.
                    for (; m_emit_frame <= 0; m_emit_frame += 12)
                    {
                        float Frame = elapsed_frame_from_plug_start;
                        float RateTime = Frame / m_plug.frame_num;
                        // This is how many frames ago the emission was due. It is stored negated
                        // in the particle so its first update can catch up.
                        float elapsed_emit_frame = -m_emit_frame;
                        if (elapsed_emit_frame <= 40 && m_emit_count < 2)
                        {
                            // The count rises before a slot is searched for, so an emission that
                            // finds the pool full still uses up one of the two.
                            m_emit_count += 1;
                            Block block;
                            Ptcl _ptcl = null;
                            int find_x = m_find_x;
                            int find_y = m_find_y;
                            // Scans at most 16 slots from the saved cursor, wrapping across
                            // blocks, for a slot whose frame is float.MaxValue, the free marker.
                            // Setting k to 0 ends the scan once one is claimed.
                            for (int k = 16; k > 0; )
                            {
                                block = m_blocks[find_y];
                                for (; find_x < 16; find_x++, k--)
                                {
                                    if (block.ptcls[find_x].frame == float.MaxValue)
                                    {
                                        _ptcl = block.ptcls[find_x];
                                        block.use_count++; ;
                                        m_active_num++;

                                        m_find_x = find_x + 1;
                                        m_find_y = find_y;
                                        k = 0;
                                        break;
                                    }
                                }
                                find_x = 0;
                                if (++find_y >= m_blocks.Length) find_y = 0;
                            }
                            m_find_x = find_x;
                            m_find_y = find_y;
                            // With no free slot this emission is dropped and the countdown loop
                            // goes on.
                            if (_ptcl == null) continue;
                            _ptcl.frame = -elapsed_emit_frame;
                            _ptcl.init_pos = pos;
                            _ptcl.pos.x = _ptcl.pos.y = _ptcl.pos.z = 0;
                            // Unit speed on -X. Update multiplies elapsed frames by 15, giving 15
                            // units per frame and 600 over the 40-frame life.
                            _ptcl.speed.x = -1;
                            _ptcl.speed.y = 0;
                            _ptcl.speed.z = 0;
                        }
                    }
                }
            }
            Update(elapsed_frame);
        }
        /// <summary>
        /// Advances and redraws every live particle. When elapsed_frame is 0 or less, ages and
        /// positions stay fixed and only the quads are rebuilt from the current transform.
        /// </summary>
        private void Update(float elapsed_frame)
        {
            Vector3 translate, scale, _translate, lpos, lpos2;
            Quaternion quat;
            rhyme.rymMatrix3x3 matrix;
            bool simple_mtx = GetTRS(out translate, out quat, out scale, out matrix, out _translate, out lpos, out lpos2);
            bool enable_update = elapsed_frame > 0;
            {
                Color plug_color = m_plug.real_color;
                Color tmp_color = new Color();
                m_update_color = true;//色情報更新
                Vector3 AxsX = new Vector3(1, 0, 0);
                Vector3 AxsY = new Vector3(0, 1, 0);
                Vector3 SIZE = new Vector3(1, 1, 1);
                Vector2[] uvs = m_uvs;
                Color[] colors = m_colors;
                foreach (Block block in m_blocks)
                {
                    if (block == null) break;
                    if (block.use_count <= 0) continue;
                    // Counts down the live particles still to visit, so the slot loop stops once
                    // the last one is handled.
                    int ptcl_num = block.use_count;
                    for (int i = 15; i >= 0; i--)//パーティクルひとつあたり描画時間が変わるから逆向きだと片付けが効率がよい
                    {
                        Ptcl ptcl = block.ptcls[i];
                        if (ptcl.frame == float.MaxValue) continue;
                        int pt = block.idx_top + (i << 2);
                        float ptcl_rate;
                        {
                            float elapsed, elapsedFrame;
                            if (enable_update)
                            {
                                // On a particle's first update its negative frame becomes its
                                // lateness, and it moves by that much instead of by elapsed_frame;
                                // for example, -2 becomes age 2.
                                if (ptcl.frame >= 0)
                                {
                                    elapsed = elapsed_frame; ptcl.frame += elapsed;
                                }
                                else
                                {
                                    elapsed = -ptcl.frame; ptcl.frame = elapsed;
                                }
                                // Past 40 frames the quad is cleared and the slot is returned by
                                // restoring float.MaxValue. This keeps use_count and m_active_num
                                // equal to the slots in use.
                                if (ptcl.frame > 40)
                                {
                                    ClearVtx(pt);
                                    ptcl.frame = float.MaxValue;
                                    block.use_count--; m_active_num--;
                                    if (--ptcl_num == 0) break;
                                    continue;
                                }
                                elapsedFrame = ptcl.frame;
                                // Normalised age, 0 at birth and 1 at frame 40, which drives size,
                                // colour and alpha.
                                ptcl_rate = elapsedFrame * (1.0f / 40.0f);
                                elapsed *= 15;
                                ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * elapsed;
                                ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * elapsed;
                                ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * elapsed;
                            }
                            else
                            {
                                elapsedFrame = ptcl.frame;
                                ptcl_rate = elapsedFrame * (1.0f / 40.0f);
                            }
                        }
                        {
                            Vector3 rotX = AxsX;
                            Vector3 rotY = AxsY;
                            Vector3 rotZ = SIZE;
                            float __s;
                            float __t = ptcl_rate;
                            // Size scales linearly from 90 at birth to 360 at frame 40; at rate
                            // 0.5 it is 2.5 * 90 = 225.
                            __s = 1 + 3 * __t;
                            rotZ.x = __s * (90);
                            __s = 1 + 3 * __t;
                            rotZ.y = __s * (90);
                            Color ColorRGBA = tmp_color;
                            {
                                float __r, __g, __b;
                                float __c = ptcl_rate;
                                // In the first tenth of life, red stays 1 while green falls to
                                // 0.252446 and blue to 0.127202. At rate 0.05, __c is 0.5, giving
                                // green 0.626 and blue 0.564.
                                if (__c < 0.1f)
                                {
                                    __c *= 10;
                                    __r = 1;
                                    __g = 1 + -0.747554f * __c;
                                    __b = 1 + -0.872798f * __c;
                                }
                                else
                                {
                                    // Maps the remaining 0.1 to 1 of life onto 0 to 1: red falls
                                    // to 0, green to 0.127202 and blue climbs to 1. Both segments
                                    // meet at rate 0.1.
                                    __c = (__c - 0.1f) * 1.111111f;
                                    __r = 1 - __c;
                                    __g = 0.252446f + -0.125244f * __c;
                                    __b = 0.127202f + 0.872798f * __c;
                                }
                                ColorRGBA.r = __r * plug_color.r;
                                ColorRGBA.g = __g * plug_color.g;
                                ColorRGBA.b = __b * plug_color.b;
                                {
                                    float __alpha;
                                    // Alpha fades linearly to 0 at frame 40, scaled by the plug
                                    // alpha.
                                    __alpha = 1 - __t;
                                    ColorRGBA.a = __alpha * plug_color.a;
                                }
                            }

                            if (simple_mtx)
                            {
                                lpos.x = ptcl.pos.x * scale.x;
                                lpos.y = ptcl.pos.y * scale.y;
                                lpos.z = ptcl.pos.z * scale.z;
                            }
                            else
                            {
                                lpos = ptcl.pos;
                            }
                            // The offset is rotated by the GetTRS matrix, and Rot2Vec derives the
                            // quad's edge vectors from the same matrix.
                            matrix.GetRotate(out lpos, ref lpos);
                            Rot2Vec(ref rotX, ref rotY, ref matrix);
                            lpos.x += translate.x;
                            lpos.y += translate.y;
                            lpos.z += translate.z;
                            lpos.x -= translate.x;
                            lpos.y -= translate.y;
                            lpos.z -= translate.z;
                            float rx = rotZ.x * scale.x;
                            float ry = rotZ.y * scale.y;
                            rotX.x *= rx;
                            rotX.y *= rx;
                            rotX.z *= rx;
                            rotY.x *= ry;
                            rotY.y *= ry;
                            rotY.z *= ry;
                            // pt is idx_top + i * 4, the first of this slot's four vertices.
                            SetVtxPos(pt, ref lpos, ref rotX, ref rotY);
                            SetVtxColor(colors, pt, ref ColorRGBA);
                        }
                        if (--ptcl_num == 0) break;
                    }
                }
            }
        }
        private Block[] m_blocks = new Block[1];
        /// <summary>
        /// frame is float.MaxValue while the slot is free, negative just after emission, and
        /// otherwise the age in frames.
        /// </summary>
        private class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            public Vector3 speed;
            public float frame = float.MaxValue;
        }
        private class Block
        {
            public int use_count;
            public int idx_top;
            public Ptcl[] ptcls = new Ptcl[16];
            public Block(int idx)
            {
                idx_top = idx; for (int i = 0; i < 16; i++) ptcls[i] = new Ptcl();
            }
        }
    }
}
