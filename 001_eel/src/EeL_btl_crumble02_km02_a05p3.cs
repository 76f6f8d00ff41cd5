/*
 * Drives one particle layer of an effect. Each update, Main spawns one particle per 2 frames into
 * a 32-slot pool of two 16-slot blocks. CT then ages each live particle, slows it, spins it,
 * shrinks it, lets it sink, and rebuilds its quad, and Update hands the vertex and UV arrays to
 * the mesh. Free slots hold float.MaxValue in frame, and use_count per block lets CT skip empty
 * blocks and exit early. m_find_x and m_find_y carry the free-slot search cursor between calls.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    class EeL_btl_crumble02_km02_a05p3 : rhyme.rymFXParticle2Base
    {
        /// <summary>
        /// Per-particle state. w0 and w1 set the speed factor at birth and at death, and w2 and w3
        /// set the extra roll at birth and at death.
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
			/// float.MaxValue marks a free slot. A negative value marks a late spawn that has not
			/// been aged yet.
			/// </summary>
			public float frame = float.MaxValue;
		}
		/// <summary>
		/// Holds 16 slots. Slot bit owns the quad starting at vertex idx_top + bit*4, so block 0,
		/// slot 15 starts at 60.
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


		public EeL_btl_crumble02_km02_a05p3()
			: base(3)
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
				// Block starts are 64 vertices apart, which is 16 slots times 4.
				m_blocks[i] = new Block(i * 64);
			}
		}
		/// <summary>
		/// Main runs first so the mesh gets this frame's vertex data.
		/// </summary>
		public override void Update(Camera camera, float elapsed_frame)
		{
			Main(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
			m_mesh.uv		= m_uvs;
		}

		/// <summary>
		/// Spawning needs the plug to be enabled and CanEmit to agree. CT runs regardless, so
		/// particles keep aging.
		/// </summary>
		void Main(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;
			var enable = m_plug.IsEnable(cur_frame);
			if( enable && CanEmit() ){
				// The countdown loses the elapsed frames, and each spawn pass adds 2. For example,
				// 0.5 minus 1 gives -0.5, one pass runs, and it ends at 1.5.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0.0f ){
					Vector3 init_pos = m_plug.transform.position;
					while( m_emit_frame <= 0.0f ){
						float bs_frame = frame;
						float bs_t = bs_frame / m_plug.frame_num;
						// end_frame is the lateness of this spawn. It is skipped when the lateness
						// exceeds the rolled life of 90 offset by GetFloatSymmetry(30).
						float end_frame = -m_emit_frame;
						float max_life = 90.0f + m_rand.GetFloatSymmetry(30.0f);
						if( end_frame <= max_life ){
							Ptcl ptcl_opt = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// The scan starts at the cursor and wraps from block 1 back to block
							// 0. It ends after at least 32 checks, and ptcl_opt stays null when
							// the pool is full.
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
							// This overwrites the hit position: the next scan starts at slot 0 of
							// the block after the last one searched.
							m_find_x = find_x;
							m_find_y = find_y;
							if( ptcl_opt != null ){
								var ptcl = ptcl_opt;
								ptcl.life = max_life;
								// The negative frame makes CT's first step advance the particle by
								// its lateness.
								ptcl.frame = -end_frame;
								ptcl.init_pos = init_pos;
								// The spawn offset is random in x and y and flat in z, wider in x
								// than in y. 6.283185 is 2π, so any roll is possible.
								ptcl.pos.x = m_rand.GetFloatSymmetry(3.75f);
								ptcl.pos.y = m_rand.GetFloatSymmetry(0.5f);
								ptcl.pos.z = 0.0f;
								float rand = m_rand.GetFloatSymmetry(6.283185f);
								rymUtil.QuaternionZXY(out ptcl.rot, rand, 0.0f, 0.0f);
								ptcl.speed.x = 0.0f;
								// This is a unit vector 10 degrees off -z toward -y, jittered per
								// axis by GetFloatSymmetry of 10 degrees in radians.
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
								// Bits 16 and 17 of unique pick the UV mirroring in CT.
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
		/// Ages, expires and lays out the live particles. When elapsed_frame is 0 or less, the
		/// particles are frozen and only their quads are rebuilt.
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
			// Colors are rewritten only on request from the plug or from m_update_color. Otherwise
			// CT leaves them as they are.
			var update_color = m_plug.update_color || m_update_color;
			var tmp_rot = new Quaternion();
			var tmp_scl = new Vector3(1.0f, 1.0f, 1.0f);
			var uvs = m_uvs;
			var colors = m_colors;
			foreach(var block in m_blocks){
				// m_blocks holds nulls until Init.
				if( block == null ){
					break;
				}
				if( block.use_count <= 0 ){
					continue;
				}
				// count is the number of live slots left, so the scan stops once the last live one
				// is handled.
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
							// A late spawn jumps to its lateness in one step, for example -1.5
							// becomes 1.5.
							rate = -ptcl.frame;
							ptcl.frame = rate;
						}
						// An expired particle has its quad cleared and its slot released, and both
						// live counts drop.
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
						// The speed factor moves from w0 to w1 along t². For example, with w0
						// 0.15, w1 0.05 and t 0.4, the factor is 0.15 - 0.1*0.16 = 0.134.
						var mtx_26 = ptcl.w0 + ((ptcl.w1 - ptcl.w0)*((t*t)));
						rate = mtx_26 * rate;
						ptcl.pos.x = ptcl.pos.x + (ptcl.speed.x*rate);
						ptcl.pos.y = ptcl.pos.y + (ptcl.speed.y*rate);
						ptcl.pos.z = ptcl.pos.z + (ptcl.speed.z*rate);
					}else {
						frame = ptcl.frame;
						t = frame / ptcl.life;
					}
					// The extra roll grows linearly from w2 to w3 and is multiplied onto the spawn
					// rotation.
					float rand = ptcl.w2 + (ptcl.w3 - ptcl.w2) * t;
					rymUtil.QuaternionZXY(out tmp_rot, rand, 0.0f, 0.0f);
					rymUtil.QuaternionMul(ref tmp_rot, ref ptcl.rot);
					float scale0, scale1;
					{
						// The scale falls as 1 - 0.6t²; at t 0.5 it is 0.85.
						var mtx_57 = t * t;
						scale0 = 1.0f + (-0.6f * mtx_57);
						scale1 = 1.0f + (-0.6f * mtx_57);
					}
					tmp_scl.x = ptcl.scale_x * scale0;
					tmp_scl.y = ptcl.scale_y * scale1;
					// The bit picks between u running from 1 to 0 and from 0 to 1. Bit 17 does the
					// same for v.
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
					// When a local matrix is in use, the offset takes the local scale per axis
					// before rotation.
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
					// The particle sinks by 0.002 * f(f+1)/2, so frame 20 gives 210 * 0.002 =
					// 0.42. The local_pos add and subtract around it cancel out.
					float mtx_17 = 0.5f * cal_frame * (cal_frame + 1.0f);
					vtx_pos.y += mtx_17 * -0.002f;

					Rot2VecBB(out vec_1_0, out vec_0_1, ref tmp_rot);
					vtx_pos.x -= local_pos.x;
					vtx_pos.y -= local_pos.y;
					vtx_pos.z -= local_pos.z;
					// The billboard edges are scaled by the particle scale times the local scale.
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
