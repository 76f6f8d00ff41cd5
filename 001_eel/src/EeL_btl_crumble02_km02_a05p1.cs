/*
 * Drives one particle layer of an effect. Each update, Main spawns particles on a fixed cadence
 * into a pool of 32 slots split over two blocks of 16. CT then ages each live particle, moves it
 * and rebuilds its quad, and Update copies the vertex and UV arrays into the mesh. A slot is free
 * while its frame holds float.MaxValue, and each block's use_count lets CT skip empty blocks and
 * stop early. The search cursor for free slots is kept in m_find_x and m_find_y between calls.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    class EeL_btl_crumble02_km02_a05p1 : rhyme.rymFXParticle2Base
    {
        /// <summary>
        /// Per-particle state. pos is a local offset that CT rotates and scales. w0 and w1 are the
        /// start and end speed factors, and w2 and w3 are the start and end extra roll angles.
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
            public float w0;
            public float w1;
            public float w2;
            public float w3;
			/// <summary>
			/// float.MaxValue marks a free slot. A negative value marks a particle that was spawned
			/// late and has not been aged yet.
			/// </summary>
			public float frame = float.MaxValue;
		}
		/// <summary>
		/// Holds 16 slots. Slot bit writes its quad at vertex index idx_top + bit*4, so block 1,
		/// slot 3 starts at 64 + 12 = 76.
		/// </summary>
		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx)
			{
				idx_top = idx;
				for(int i=0; i<16; ++i){
					ptcls[i] = new Ptcl();
				}
			}
		}
		Block[]					m_blocks			= new Block[2];


		public EeL_btl_crumble02_km02_a05p1()
			: base(1)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 30u;
			var z = new Vector2[4];
			InitMesh(
				32,
				new Color(0.502935f, 0.502935f, 0.502935f, 1.000000f) * m_plug.real_color,
				z);
			for(int i=0; i<2; ++i){
				// Each block gets 16 slots times 4 vertices, so block 1 starts at vertex 64.
				m_blocks[i] = new Block(i * 64);
			}
		}
		/// <summary>
		/// Main has to run before the arrays are handed to the mesh, so that the mesh shows this
		/// frame's positions and UVs.
		/// </summary>
		public override void Update(Camera camera, float elapsed_frame)
		{
			Main(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
			m_mesh.uv		= m_uvs;
		}

		/// <summary>
		/// Spawning happens only while the plug is enabled and CanEmit allows it. CT runs either
		/// way, so live particles keep aging and expiring.
		/// </summary>
		void Main(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;
			var enable = m_plug.IsEnable(cur_frame);
			if( enable && CanEmit() ){
				// m_emit_frame counts down by elapsed frames, and each loop pass adds 2, giving
				// one spawn every 2 frames. For example, from 1 with 3 frames elapsed it drops to
				// -2, the loop spawns twice, and it ends at 2.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0.0f ){
					Vector3 init_pos = m_plug.transform.position;
					while( m_emit_frame <= 0.0f ){
						float bs_frame = frame;
						float bs_t = bs_frame / m_plug.frame_num;
						// end_frame is how many frames ago this spawn was due. The spawn is
						// skipped if that exceeds the rolled life, because the particle would
						// already be dead.
						float end_frame = -m_emit_frame;
						float max_life = 90.0f + m_rand.GetFloatSymmetry(30.0f);
						if( end_frame <= max_life ){
							Ptcl ptcl_opt = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// The scan starts at the saved cursor and wraps from block 1 to block
							// 0. The countdown loses one per checked slot, so the scan ends after
							// at least 32 checks, and ptcl_opt stays null if no slot is free.
							int cnt = 32;
							while( cnt > 0 ){
								var block = m_blocks[find_y];
								for(int x=find_x; x<16; ++x, --cnt){
									if( block.ptcls[x].frame == float.MaxValue ){
										ptcl_opt = block.ptcls[x];
										++block.use_count;
										++m_active_num;
										m_find_x = x + 1;
										m_find_y = find_y;
										cnt = 0;
										break;
									}
								}
								find_x = 0;
								if( ++find_y >= 2 ){
									find_y = 0;
								}
							}
							// These overwrite the cursor set inside the loop. After a hit, find_x
							// is already 0 and find_y has moved on, so the next scan starts at the
							// top of the following block.
							m_find_x = find_x;
							m_find_y = find_y;
							if( ptcl_opt != null ){
								var ptcl = ptcl_opt;
								ptcl.life = max_life;
								// The value is stored negative so that CT's first step advances
								// the particle by exactly the frames it is late.
								ptcl.frame = -end_frame;
								ptcl.init_pos = init_pos;
								ptcl.pos.x = m_rand.GetFloatSymmetry(2.5f);
								ptcl.pos.y = m_rand.GetFloatSymmetry(0.5f);
								ptcl.pos.z = 0.0f;
								// 6.283185 is 2π, so the starting roll can be any angle.
								float rand = m_rand.GetFloatSymmetry(6.283185f);
								rymUtil.QuaternionZXY(out ptcl.rot, rand, 0.0f, 0.0f);
								ptcl.speed.x = 0.0f;
								// This is a unit vector tilted 10 degrees from -z toward -y. It is
								// then jittered about each axis by GetFloatSymmetry(0.174533),
								// where 0.174533 is 10 degrees in radians.
								ptcl.speed.y = -0.1736482f;
								ptcl.speed.z = -0.9848078f;
								rymUtil.RotateZXY(ref ptcl.speed,
									m_rand.GetFloatSymmetry(0.174533f),
									m_rand.GetFloatSymmetry(0.174533f),
									m_rand.GetFloatSymmetry(0.174533f));
								float scale_x = 0.25f + m_rand.GetFloatSymmetry(0.1f);
								float scale_y = 0.25f + m_rand.GetFloatSymmetry(0.1f);
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
								// Bits 16 and 17 of unique later pick the UV mirroring in u and v.
								ptcl.unique = m_rand.GetUIntMax();
								ptcl.w0 = 0.12f + m_rand.GetFloatSymmetry(0.03f);
								ptcl.w1 = 0.04f + m_rand.GetFloatSymmetry(0.01f);
								ptcl.w2 = 0.0f;
								ptcl.w3 = m_rand.GetFloatSymmetry(3.141593f);
							}
						}
						m_emit_frame += 2.0f;
					}
				}
			}
			CT(elapsed_frame);
		}

		/// <summary>
		/// Ages, expires and lays out every live particle. When elapsed_frame is 0 or less, nothing
		/// moves or expires, and the quads are rebuilt at the current frame.
		/// </summary>
		void CT(float elapsed_frame)
		{
			Vector3 local_pos, local_scl, vtx_pos, vec_1_0, vec_0_1;
			Quaternion local_rot;
			rymMatrix3x3 local_mtx;
			bool local_use_mtx = GetTRS(out local_pos, out local_rot, out local_scl, out local_mtx,
				out vtx_pos, out vec_1_0, out vec_0_1);
			bool simulate = elapsed_frame > 0.0f;
			var tex_pos_l = new Vector2(0.0f, 0.0f);
			var tex_pos_h = new Vector2(1.0f, 1.0f);
			var tex_pos0 = new Vector2();
			var tex_pos1 = new Vector2();
			var mult = new Color(
				m_plug.real_color.r * 0.502935f,
				m_plug.real_color.g * 0.502935f,
				m_plug.real_color.b * 0.502935f,
				m_plug.real_color.a);
			// Vertex colors are rewritten only when the plug or m_update_color asks for it.
			// Otherwise CT leaves them untouched.
			var update_color = m_plug.update_color || m_update_color;
			var tmp_rot = new Quaternion();
			var tmp_scl = new Vector3(1.0f, 1.0f, 1.0f);
			var uvs = m_uvs;
			var colors = m_colors;
			foreach(var block in m_blocks){
				// Entries stay null until Init fills them.
				if( block == null ){
					break;
				}
				if( block.use_count <= 0 ){
					continue;
				}
				// count is the number of live slots still to visit, and the slot loop exits as
				// soon as it reaches zero.
				int count = block.use_count;
				for(int bit=15; bit>=0; --bit){
					var ptcl = block.ptcls[bit];
					if( ptcl.frame == float.MaxValue ){
						continue;
					}
					int i = block.idx_top + (bit<<2);
					float frame, t, rate;
					if( simulate ){
						if( ptcl.frame >= 0.0f ){
							rate = elapsed_frame;
							ptcl.frame += rate;
						}else {
							// A late particle jumps straight to its lateness. For example, frame
							// -2 becomes 2 with a step of 2.
							rate = -ptcl.frame;
							ptcl.frame = rate;
						}
						// An expired particle has its quad cleared, its slot freed, and both live
						// counters lowered.
						if( ptcl.frame > ptcl.life ){
							ClearVtx(i);
							ptcl.frame = float.MaxValue;
							--block.use_count;
							--m_active_num;
							if( --count == 0 ){
								break;
							}
							continue;
						}
						frame = ptcl.frame;
						t = frame / ptcl.life;
						// The speed factor eases from w0 to w1 with t squared. For example, w0
						// 0.12, w1 0.04 and t 0.5 give 0.12 - 0.08*0.25 = 0.10 per frame along
						// speed.
						var mtx_100 = ptcl.w0 + ((ptcl.w1 - ptcl.w0)*t*t);
						rate = mtx_100 * rate;
						ptcl.pos.x = ptcl.pos.x + (ptcl.speed.x*rate);
						ptcl.pos.y = ptcl.pos.y + (ptcl.speed.y*rate);
						ptcl.pos.z = ptcl.pos.z + (ptcl.speed.z*rate);
					}else {
						frame = ptcl.frame;
						t = frame / ptcl.life;
					}
					// The extra roll goes linearly from w2 to w3 and is multiplied onto the spawn
					// rotation.
					float rand = ptcl.w2 + (ptcl.w3 - ptcl.w2) * t;
					rymUtil.QuaternionZXY(out tmp_rot, rand, 0.0f, 0.0f);
					rymUtil.QuaternionMul(ref tmp_rot, ref ptcl.rot);
					float scale0, scale1;
					{
						// Both axes shrink by 1 - 0.6t², reaching 0.4 of the spawn scale at t = 1.
						var mtx_57 = t * t;
						scale0 = 1.0f + (-0.6f * mtx_57);
						scale1 = 1.0f + (-0.6f * mtx_57);
					}
					tmp_scl.x = ptcl.scale_x * scale0;
					tmp_scl.y = ptcl.scale_y * scale1;
					// When the bit is clear, u runs from 1 to 0; when it is set, u runs from 0 to
					// 1. Bit 17 does the same for v.
					if( (ptcl.unique & 0x00010000u) == 0u ){
						tex_pos0.x = tex_pos_h.x;
						tex_pos1.x = tex_pos_l.x;
					}else {
						tex_pos0.x = tex_pos_l.x;
						tex_pos1.x = tex_pos_h.x;
					}
					if( (ptcl.unique & 0x00020000u) == 0u ){
						tex_pos0.y = tex_pos_h.y;
						tex_pos1.y = tex_pos_l.y;
					}else {
						tex_pos0.y = tex_pos_l.y;
						tex_pos1.y = tex_pos_h.y;
					}
					// With a local matrix in use, the local scale is applied per axis before
					// rotating. Otherwise the offset is rotated unscaled.
					if( local_use_mtx ){
						vtx_pos.x = ptcl.pos.x * local_scl.x;
						vtx_pos.y = ptcl.pos.y * local_scl.y;
						vtx_pos.z = ptcl.pos.z * local_scl.z;
					}else {
						vtx_pos = ptcl.pos;
					}

					local_mtx.GetRotate(out vtx_pos, ref vtx_pos);

					vtx_pos.x += local_pos.x;
					vtx_pos.y += local_pos.y;
					vtx_pos.z += local_pos.z;

					var cal_frame = ptcl.frame;
					// This is a downward drift of 0.002 * f(f+1)/2, so at frame 10 it is 55 *
					// 0.002 = 0.11. The add and subtract of local_pos around it cancel out.
					float mtx_17 = 0.5f * cal_frame * (cal_frame + 1.0f);
					vtx_pos.y += mtx_17 * -0.002f;

					Rot2VecBB(out vec_1_0, out vec_0_1, ref tmp_rot);
					vtx_pos.x -= local_pos.x;
					vtx_pos.y -= local_pos.y;
					vtx_pos.z -= local_pos.z;
					// The billboard edge vectors scale by the particle scale times the local
					// scale.
					float mtx_38 = tmp_scl.x * local_scl.x;
					float mtx_44 = tmp_scl.y * local_scl.y;
					vec_1_0.x *= mtx_38;
					vec_1_0.y *= mtx_38;
					vec_1_0.z *= mtx_38;
					vec_0_1.x *= mtx_44;
					vec_0_1.y *= mtx_44;
					vec_0_1.z *= mtx_44;
					SetVtxPos(i, ref vtx_pos, ref vec_1_0, ref vec_0_1);

					SetVtxUV(uvs, i, ref tex_pos0, ref tex_pos1);
					if( update_color ){
						SetVtxColor(colors, i, ref mult);
					}

					if( --count == 0 ){
						break;
					}
				}
			}
		}
    }
}
