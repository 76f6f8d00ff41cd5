/*
 * Defines an effect script and one of its particle emitters. EeL_btl_crumble01_km06_a02 hands its
 * embedded data string to base._init and builds particle objects by index through O.
 * EeL_btl_crumble01_km06_a02p0 pools 64 billboard particles in four Block objects, using the same
 * free-slot marker, counters and persistent search cursor as the other crumble emitters. Emitter
 * fixes a world-space drift and a growing pull for each particle from the plug's rotation and
 * scale at spawn time. Move then adds both to the slowly expanding local offset, so particles keep
 * that spawn-time orientation even if the plug turns later.
 */
using System;
using UnityEngine;

using rhyme;

namespace eel
{
    [AddComponentMenu("EeL/EeL_btl_crumble01_km06_a02")]
	public class EeL_btl_crumble01_km06_a02 : rymFXScript
	{
   	    static string B = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgEAAAMA/AADAP2YrAAAAAAAA2w/JPwAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAADNzEy+ZisAAAAAAADbD8k/AAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAsE8AADB1AAA=";

		/// <summary>
		/// Passes the embedded data string to the base initializer; the string is used as-is and
		/// nothing here reads it.
		/// </summary>
		protected override void IS()
		{
			base._init(B);
		}

		/// <summary>
		/// Factory for particle objects by index: 0 and 1 create the matching emitter classes, and
		/// any other index returns null.
		/// </summary>
		protected override rymFXObject O(int i, object[] o)
		{
			switch (i)
			{
				case 0: { return new EeL_btl_crumble01_km06_a02p0(); }
				case 1: { return new EeL_btl_crumble01_km06_a02p1(); }
			}

			return null;
		}

		public override uint GetStamp() { return 2014071712; }
		public override String GetName() { return "EeL_btl_crumble01_km06_a02"; }
    }

    // 3D細長板.
    class EeL_btl_crumble01_km06_a02p0 : rymFXParticle2Base
    {
        /// <summary>
        /// Besides the usual state, fv0 and fv1 hold a per-frame drift and a per-frame pull, both
        /// fixed in world space at spawn.
        /// </summary>
        class Ptcl
        {
            public Vector3 pos;
            public Vector3 init_pos;
            public float life;
            public Vector3 speed;
            public Quaternion rot;
            public float scale_x;
            public float scale_y;
            public uint unique;
            public Vector3 fv0, fv1;
            public float frame = float.MaxValue;
        };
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
        /// Four blocks of sixteen give 64 slots, matching InitMesh(64) and the search bound of 64.
        /// </summary>
        Block[] m_blocks = new Block[4];

        public EeL_btl_crumble01_km06_a02p0()
            :	base(0)
        {
        }

        public override void Init()
        {
            m_max_ptcl_num = 60;

            Vector2[] uvs = { new Vector2(), new Vector2(), new Vector2(), new Vector2() };

            InitMesh(64, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * m_plug.real_color, uvs);

            for (int i = 0; i < 4; i++)
            {
                // Block i starts at vertex i*64, sixteen particles times four vertices.
                m_blocks[i] = new Block(i * 64);
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            Emitter(elapsed_frame, m_fx.GetCurFrame(), true);

            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;
        }

        private void Emitter(float elapsed_frame, float cur_frame, bool unused_skip)
        {
            bool enable = m_plug.IsEnable(cur_frame);

            if (enable && CanEmit())
            {
                m_emit_frame -= elapsed_frame;

                if (m_emit_frame <= 0)
                {
                    Vector3 bpos = m_plug.transform.position;
                    // The plug rotation is taken once per emission batch, so every particle
                    // spawned in this call shares it.
                    Quaternion bqut = m_plug.transform.rotation;
                    rymMatrix3x3 brot = new rymMatrix3x3();
                    brot.FromQuaternion(ref bqut);

                    Vector3 fv1 = m_plug.transform.lossyScale;
                    // When lossyScale is within 1e-6 of 1 on every axis, x is set to
                    // float.MaxValue as a flag to skip the per-axis multiply below.
                    if (Mathf.Abs(1f-fv1.x) < 0.000001f && Mathf.Abs(1f-fv1.y) < 0.000001f && Mathf.Abs(1f-fv1.z) < 0.000001f)
                    {
                        fv1.x = float.MaxValue;
                    }

                    int emit_num;

                    while (m_emit_frame <= 0)
                    {
                        // Four particles are spawned per round, and each round pushes the
                        // countdown back by 2 frames.
                        emit_num = 4;

                        float ce = -m_emit_frame;

                        while (--emit_num >= 0)
                        {
                            float life = 45f + m_rand.GetFloatSymmetry(15);

                            if (ce <= life)
                            {
                                Ptcl ptcl = null;
                                int find_x = m_find_x, find_y = m_find_y;
                                // At most 64 slot checks, one per slot, so a full pool drops the
                                // particle instead of looping.
                                int loop_counter = 64;

                                //空きブロックループ
                                for (; loop_counter > 0; )
                                {
                                    Block block = m_blocks[find_y];
                                    //空き検索
                                    for (; find_x < 16; find_x++)
                                    {
                                        if (block.ptcls[find_x].frame == float.MaxValue)
                                        {
                                            ptcl = block.ptcls[find_x];
                                            block.use_count += 1;

                                            m_active_num += 1;

                                            m_find_x = find_x + 1;
                                            m_find_y = find_y;
                                            loop_counter = 0;

                                            break;
                                        }

                                        --loop_counter;
                                    }
                                    find_x = 0;

                                    find_y += 1;
                                    if (find_y >= 4)
                                        find_y = 0;
                                }
                                m_find_x = find_x;
                                m_find_y = find_y;

                                if (ptcl == null)
                                    continue;

                                // グローバル変換　初期座標
                                ptcl.life = life;
                                ptcl.frame = -ce;
                                ptcl.init_pos = bpos;

                                // fv0 is the local vector (0, 0.04, -0.04) turned into world
                                // space, optionally scaled per axis by the plug's lossyScale.
                                brot.GetRotate(out ptcl.fv0, 0, 0.04f, -0.04f);
                                if (fv1.x != float.MaxValue)
                                {
                                    ptcl.fv0.x *= fv1.x;
                                    ptcl.fv0.y *= fv1.y;
                                    ptcl.fv0.z *= fv1.z;
                                }

                                // fv1 is a small downward pull of (0, -0.002, 0), rotated and
                                // scaled the same way as fv0.
                                brot.GetRotate(out ptcl.fv1, 0, -0.002f, 0);
                                if (fv1.x != float.MaxValue)
                                {
                                    ptcl.fv1.x *= fv1.x;
                                    ptcl.fv1.y *= fv1.y;
                                    ptcl.fv1.z *= fv1.z;
                                }

                                //--
                                ptcl.pos.x = m_rand.GetFloatSymmetry(2);
                                // Spawn offsets are spread over a flat rectangle, about ±2 by
                                // ±0.8, with z left at 0.
                                ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
                                ptcl.pos.z = 0f;

                                float rad = m_rand.GetFloatSymmetry(2 * Mathf.PI);
                                rymUtil.QuaternionZXY(out ptcl.rot, rad,0f,0f);

                                ptcl.speed = ptcl.pos;
                                ptcl.speed.Normalize();
                                rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(Mathf.PI / 6), m_rand.GetFloatSymmetry(Mathf.PI / 6), m_rand.GetFloatSymmetry(Mathf.PI / 6));

                                //--
                                float sx, sy;
                                // Width and height are drawn independently, so each particle gets
                                // its own aspect ratio around 0.2.
                                sx = 0.2f + m_rand.GetFloatSymmetry(0.125f);
                                sy = 0.2f + m_rand.GetFloatSymmetry(0.125f);
                                ptcl.scale_x = sx;
                                ptcl.scale_y = sy;

                                ptcl.unique = m_rand.GetUIntMax();
                            }
                        }

                        m_emit_frame += 2f;
                    }
                }
            }

            Move(elapsed_frame);
        }
        
        private void Move(float elapsed_frame)
        {
            Vector3 mpos, mscale, ipos, mu, mv;
            Quaternion mrot;
            rymMatrix3x3 mr;
            bool useMat = GetTRS(out mpos, out mrot, out mscale, out mr, out ipos, out mu, out mv);


            bool advance = elapsed_frame > 0;

            Vector2 uv0 = new Vector2(0, 0);
            Vector2 uv1 = new Vector2(1, 1);
            Vector2 uv = new Vector2();
            Vector2 uv_flip = new Vector2();

            Color col = new Color(m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a);

            bool update_color = (m_plug.update_color || m_update_color);

            Quaternion rot = new Quaternion();
            Vector3 vscale = new Vector3(1f, 1f, 1f);

            Vector2[] uvs = m_uvs;
            Color[] colors = m_colors;

            foreach (Block block in m_blocks)
            {
                if (block == null)
                    break;

                if (block.use_count > 0)
                {
                    int use_count = block.use_count;

                    for (int idx = 15; idx >= 0; --idx)
                    {
                        Ptcl ptcl = block.ptcls[idx];

                        // Free slots are skipped; the countdown copy of use_count ends the scan
                        // once all live particles are seen.
                        if (ptcl.frame == float.MaxValue) continue;

                        int ii = block.idx_top + (idx << 2);

                        float frame, elapsed;

                        if (advance)
                        {
                            if (ptcl.frame >= 0f)
                            {
                                elapsed = elapsed_frame;
                                ptcl.frame += elapsed;
                            }
                            else
                            {
                                elapsed = -ptcl.frame;
                                // A freshly emitted particle takes its lateness as both its age
                                // and this step's integration time.
                                ptcl.frame = elapsed;
                            }
                            // An expired particle clears its quad and frees its slot before it is
                            // drawn.
                            if (ptcl.frame > ptcl.life)
                            {
                                ClearVtx(ii);
                                {//
                                    ptcl.frame = float.MaxValue;
                                }
                                block.use_count -= 1;
                                m_active_num -= 1;

                                // 最初の1個のみでok.
                                if (--use_count == 0)
                                    break;

                                continue;
                            }

                            frame = ptcl.frame;
                            {
                                // Unlike the eased variant, the outward speed is a constant 0.04
                                // per frame for the whole life.
                                float dt = 0.04f * elapsed;

                                ptcl.pos.x += ptcl.speed.x * dt;
                                ptcl.pos.y += ptcl.speed.y * dt;
                                ptcl.pos.z += ptcl.speed.z * dt;
                            }
                        }
                        else
                        {
                            frame = ptcl.frame;
                        }

                        {//inline
                            rot = ptcl.rot;
                        }

                        float scale_x, scale_y;
                        {
                            // 1-0.8*t^2
                            float t = frame / ptcl.life;
                            // Size falls as 1-0.8t²: 1 at birth, 0.8 at half life and 0.2 at
                            // death.
                            t *= t;

                            scale_x = 1f + (-0.8f) * t;
                            scale_y = 1f + (-0.8f) * t;
                        }

                        vscale.x = ptcl.scale_x * scale_x;
                        vscale.y = ptcl.scale_y * scale_y;

                        {//inline
                            // Bits 16 and 17 of unique choose flips in x and y.
                            if ((ptcl.unique & 0x00010000) == 0)
                            {
                                uv.x = uv1.x;
                                uv_flip.x = uv0.x;
                            }
                            else
                            {
                                uv.x = uv0.x;
                                uv_flip.x = uv1.x;
                            }

                            if ((ptcl.unique & 0x00020000) == 0)
                            {
                                uv.y = uv1.y;
                                uv_flip.y = uv0.y;
                            }
                            else
                            {
                                uv.y = uv0.y;
                                uv_flip.y = uv1.y;
                            }
                        }
                        {
                            if (useMat)
                            {
                                ipos.x = ptcl.pos.x * mscale.x;
                                ipos.y = ptcl.pos.y * mscale.y;
                                ipos.z = ptcl.pos.z * mscale.z;
                            }
                            else
                            {
                                ipos = ptcl.pos;
                            }
                            mr.GetRotate(out ipos, ref ipos);
                            ipos.x += mpos.x;
                            ipos.y += mpos.y;
                            ipos.z += mpos.z;
                            // The drift adds frame*fv0, and the pull adds frame*(frame+1)/2*fv1,
                            // which is the sum 1+2+…+frame. Example: at frame 10 the drift factor
                            // is 10 and the pull factor is 55, so the unrotated pull reaches
                            // 55*(-0.002) = -0.11 in y.
                            float v = ptcl.frame;
                            ipos.x += v * ptcl.fv0.x;
                            ipos.y += v * ptcl.fv0.y;
                            ipos.z += v * ptcl.fv0.z;
                            v = ptcl.frame;
                            v = (v * 0.5f) * (v + 1);

                            ipos.x += v * ptcl.fv1.x;
                            ipos.y += v * ptcl.fv1.y;
                            ipos.z += v * ptcl.fv1.z;

                            Rot2VecBB(out mu, out mv, ref rot);

                            // Removing mpos again leaves the rotated offset plus drift and pull as
                            // the position given to SetVtxPos.
                            ipos.x -= mpos.x;
                            ipos.y -= mpos.y;
                            ipos.z -= mpos.z;


                            float a = vscale.x * mscale.x;
                            float b = vscale.y * mscale.y;
                            mu.x *= a;
                            mu.y *= a;
                            mu.z *= a;
                            mv.x *= b;
                            mv.y *= b;
                            mv.z *= b;
                        }
                        SetVtxPos(ii, ref ipos, ref mu, ref mv);

                        {//inline
                            SetVtxUV(uvs, ii, ref uv, ref uv_flip);
                        }

                        // Colour is a fixed tint with the plug's alpha and no fade over life, and
                        // it is only rewritten when an update is requested.
                        if (update_color)
                        {
                            SetVtxColor(colors, ii, ref col);
                        }

                        if (--use_count == 0) break;
                    }
                }
            }
        }
    };

}
