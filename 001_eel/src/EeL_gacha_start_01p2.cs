/*
 * A child-particle script: CI creates one instance, CSI sizes and tints the sample mesh, and Init
 * allocates one block of sixteen slots. Update emits particles every 10 frames while the current
 * frame is at most the child plug's end. CA ages each particle over a 10-frame life, fading its
 * alpha linearly from 1 to 0, and writes its quad into the sample's shared arrays. The elapsed
 * time seen by Update is stored and consumed by CA, so particles age only when CA follows an
 * Update. Quads are appended at the sample's cursor m_child_pi, and CA advances it four vertices
 * per particle and writes it back.
 */
using rhyme;
using UnityEngine;

namespace eel
{
    internal class EeL_gacha_start_01p2 : rymFXParticle2Base
    {
        private const int PTCL_ARRAY_LEN = 16;
        private const int BLOCK_LEN = 1;
        private const int NODE_VTX_NUM = 1;
        private const float MAKE_SPAN = 10f;

        /// <summary>
        /// A slot is free while frame is float.MaxValue; a non-negative frame is the particle's age
        /// in frames.
        /// </summary>
        private class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            public float frame = float.MaxValue; // < 0... 発生待ち
        }

        private class Block
        {
            public int use_count;
            public Ptcl[] ptcls = new Ptcl[PTCL_ARRAY_LEN];

            public Block()
            {
                for (int i = 0; i < PTCL_ARRAY_LEN; ++i)
                {
                    ptcls[i] = new Ptcl();
                }
            }
        }

        private Block[] m_blocks;
        private float m_elapsed_frame;


        public EeL_gacha_start_01p2()
            : base(2)
        {
        }

        public override void CSI(int num)
        {
            m_max_ptcl_num = 1u;
            var uvs = new Vector2[]
            {
                new Vector2(0.75f, 0.375f),
                new Vector2(0.875f, 0.375f),
                new Vector2(0.75f, 0.5f),
                new Vector2(0.875f, 0.5f),
            };
            // The mesh size comes from the caller's num. The base colour is a fixed colour
            // multiplied by the root effect's plug colour, reached through m_p2child_work.root.
            InitMesh(num * NODE_VTX_NUM, new Color(0f, 0.502935f, 1f, 1f) * ((rymFXObject)m_p2child_work.root).m_plug.real_color, uvs);
        }

        public override void Init()
        {
            // The pool exists only once Init has run, and both UpdateMain and CA read m_blocks.
            m_blocks = new Block[BLOCK_LEN];
            for (int i = 0; i < BLOCK_LEN; ++i)
            {
                m_blocks[i] = new Block();
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            UpdateMain(elapsed_frame, m_fx_cur_frame, true);
        }

        private void UpdateMain(float elapsed_frame, float cur_frame, bool enable_skip)
        {
            float frame = cur_frame;
            bool fx_update = cur_frame <= m_p2child_plug.end;

            if (fx_update && CanEmit())
            {
                // Countdown as in a top-level emitter, but with no emit-count limit. With
                // countdown 3 and elapsed 25, attempts run at lateness 22, 12 and 2. Only the last
                // passes the child_life <= 10 test, since the others would already be past the
                // 10-frame life.
                m_emit_frame -= elapsed_frame;
                if (m_emit_frame <= 0f)
                {
                    var pos = m_p2child_plug.pos;
                    for (; m_emit_frame <= 0f; m_emit_frame += MAKE_SPAN)
                    {
                        float emit_frame = frame;
                        float emit_progress = emit_frame / m_p2child_plug.end;

                        float child_life = -m_emit_frame;
                        if (child_life <= 10f)
                        {
                            Ptcl ptcl = null;
                            // Same wrap-around free-slot search; with one block, f_j stays 0 and
                            // the cursor ends at slot 0.
                            int f_i = m_find_x, f_j = m_find_y;
                            for (int l = PTCL_ARRAY_LEN * BLOCK_LEN; l > 0;)
                            {
                                Block block = m_blocks[f_j];
                                for (; f_i < 16; ++f_i, --l)
                                {
                                    if (block.ptcls[f_i].frame == float.MaxValue)
                                    {
                                        ptcl = block.ptcls[f_i];
                                        ++block.use_count;
                                        ++m_active_num;
                                        m_find_x = f_i + 1;
                                        m_find_y = f_j;
                                        l = 0;
                                        break;
                                    }
                                }
                                f_i = 0;
                                if (++f_j >= BLOCK_LEN)
                                {
                                    f_j = 0;
                                }
                            }
                            m_find_x = f_i;
                            m_find_y = f_j;
                            if (ptcl == null)
                            {
                                continue;
                            }
                            // The negative frame records the lateness, and CA turns it into the
                            // particle's starting age.
                            ptcl.frame = -child_life;
                            ptcl.init_pos = pos;
                            ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
                        }
                    }
                }
            }

            // Kept for CA, which reads it once and zeroes it.
            m_elapsed_frame = elapsed_frame;
        }

        public override void CA()
        {
            // Because the value is zeroed here, a second CA without an Update in between advances
            // nothing, and particles are drawn again at their current age.
            float elapsed_frame = m_elapsed_frame;
            m_elapsed_frame = 0f;

            Vector3 center_pos, offset_pos, scale, target_pos, dx_axis, dy_axis;
            Quaternion quat;
            rymMatrix3x3 inv_mat;
            // GetTRS_C_ExendScale also yields offset_pos, which is subtracted from every position
            // below. The returned axes are overwritten by the fixed ones built next.
            var is_mul_scale = GetTRS_C_ExendScale(out center_pos, 
                                                    out offset_pos, 
                                                    out quat, 
                                                    out scale, 
                                                    out inv_mat,
                                                    out target_pos, 
                                                    out dx_axis, 
                                                    out dy_axis);

            bool elapsed_gt0 = elapsed_frame > 0f;

            Color color = m_p2child_plug.color;
            m_update_color = true;
            // Red is forced to 0, green is scaled by 0.502935 and blue is kept; alpha is set per
            // particle.
            Color temp_color = new Color { r = 0f, g = color.g * 0.502935f, b=color.b };
            bool update_vtx_color = m_update_color;

            // Every particle here shares the same quad axes. They are 89 units along X and Y,
            // scaled by the effect scale and rotated by inv_mat once, outside the loop.
            Vector3 X = new Vector3(89f * 1f, 0f, 0f), Y = new Vector3(0f, 89f, 0f);
            X *= scale.x;
            Y *= scale.y;
            inv_mat.GetRotate(out X, ref X);
            inv_mat.GetRotate(out Y, ref Y);
            dx_axis = X;
            dy_axis = Y;

            var sample = m_p2child_work.sample;
            // vi is the next free vertex in the sample's shared arrays; each particle written
            // takes four.
            int vi = sample.m_child_pi;
            var uvs = sample.m_uvs;
            var colors = sample.m_colors;
            foreach (var block in m_blocks)
            {
                if (block == null)
                {
                    break;
                }
                if (block.use_count > 0)
                {
                    int rest_num = block.use_count;
                    for (int j = (PTCL_ARRAY_LEN - 1); j >= 0; --j)
                    {
                        var ptcl = block.ptcls[j];
                        if (ptcl.frame != float.MaxValue)
                        {

                            float ptcl_frame, elapsed_tmp;
                            if (elapsed_gt0)
                            {
                                if (ptcl.frame >= 0f)
                                {
                                    elapsed_tmp = elapsed_frame;
                                    ptcl.frame += elapsed_tmp;
                                }
                                else // 発生待ち
                                {
                                    elapsed_tmp = -ptcl.frame;
                                    ptcl.frame = elapsed_tmp;
                                }
                                // Past 10 frames, the slot is freed at once and no quad is
                                // written, so vi does not advance for it.
                                if (ptcl.frame > 10f)
                                {
                                    ptcl.frame = float.MaxValue;
                                    --block.use_count;
                                    --m_active_num;

                                    if (--rest_num == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                ptcl_frame = ptcl.frame;
                                // Normalized progress is age * 0.1, so age 10 maps to 1.
                                elapsed_tmp =ptcl_frame * (0.6f/6);
                            }
                            else
                            {
                                ptcl_frame = ptcl.frame;
                                elapsed_tmp = ptcl_frame * (0.6f / 6);
                            }

                            float a;
                            float t = elapsed_tmp;
                            {
                                // Alpha falls linearly with progress. Age 4 gives progress 0.4 and
                                // a = 0.6, which then scales the plug's alpha.
                                a = (1.0f -  t); // 1...0
                            }

                            temp_color.a = color.a * a;

                            if (is_mul_scale)
                            {
                                target_pos.x = ptcl.pos.x * scale.x;
                                target_pos.y = ptcl.pos.y * scale.y;
                                target_pos.z = ptcl.pos.z * scale.z;
                            }
                            else
                            {
                                target_pos = ptcl.pos;
                            }
                            // The offset is scaled if needed, rotated, moved to the centre and
                            // then shifted back by offset_pos.
                            inv_mat.GetRotate(out target_pos, ref target_pos);
                            target_pos.x += center_pos.x;
                            target_pos.y += center_pos.y;
                            target_pos.z += center_pos.z;

                            target_pos.x -= offset_pos.x;
                            target_pos.y -= offset_pos.y;
                            target_pos.z -= offset_pos.z;

                            SetVtxPos_C(vi, ref target_pos, ref dx_axis, ref dy_axis, ref uvs, ref colors);
                            SetVtxColor(colors, vi, ref temp_color);

                            vi += 4;

                            if (--rest_num == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // Storing the advanced cursor lets the next writer append its quads after these.
            sample.m_child_pi = vi;
        }

        /// <summary>
        /// Builds a fresh instance and initializes it through the base helper with the given
        /// particle life.
        /// </summary>
        public override rymFXObject CI(float ptcl_life)
        {
            return P2ChildObject_Script_Instantiate_Init(new EeL_gacha_start_01p2(), ptcl_life);
        }
    }
}
