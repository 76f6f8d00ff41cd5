/*
 * Drives one particle layer of an effect. Each update, Main spawns two particles per 2-frame step
 * into a pool of 32 slots split over two blocks of 16. CT then ages each live particle, slows it,
 * shrinks and regrows its quad, and fades its alpha in and out, after which Update pushes vertices
 * and UVs to the mesh. A slot is free while its frame is float.MaxValue, and use_count per block
 * lets CT skip empty blocks and stop early. CT sets m_update_color to true, so vertex colors are
 * rewritten on every call.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    class EeL_btl_crumble02_km02_a05p2 : rhyme.rymFXParticle2Base
    {
        /// <summary>
        /// Per-particle state. pos is a local offset, and w0 and w1 are the start and end speed
        /// factors.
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
			/// <summary>
			/// float.MaxValue means the slot is free. A negative value means a late spawn that CT
			/// has not aged yet.
			/// </summary>
			public float frame = float.MaxValue;
		}
		/// <summary>
		/// Holds 16 slots. The quad of slot bit starts at vertex idx_top + bit*4, for example 64 +
		/// 20 = 84 for block 1, slot 5.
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


		public EeL_btl_crumble02_km02_a05p2()
			: base(2)
		{
		}

		public override void Init()
		{
			m_max_ptcl_num = 30u;
			var z = new Vector2[4];
			InitMesh(
				32,
				new Color(0.502935f, 0.502935f, 0.491194f, 1.000000f) * m_plug.real_color,
				z);
			for(int i=0; i<2; ++i){
				// 16 slots times 4 vertices gives each block 64 vertices.
				m_blocks[i] = new Block(i * 64);
			}
		}
		/// <summary>
		/// The mesh receives the arrays only after Main has rebuilt them for this frame.
		/// </summary>
		public override void Update(Camera camera, float elapsed_frame)
		{
			Main(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
			m_mesh.uv		= m_uvs;
		}

		/// <summary>
		/// CT runs even when spawning is off, so existing particles still age and expire.
		/// </summary>
		void Main(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;
			var enable = m_plug.IsEnable(cur_frame);
			if( enable && CanEmit() ){
				// m_emit_frame counts down by elapsed frames, and each pass of the outer loop adds
				// 2. For example, from 1 with 3 frames elapsed it goes to -2, two passes run, and
				// four spawns are attempted.
				m_emit_frame -= elapsed_frame;
				if( m_emit_frame <= 0.0f ){
					Vector3 init_pos = m_plug.transform.position;
					while( m_emit_frame <= 0.0f ){
						// Each step attempts two spawns. Both use the same end_frame but roll
						// their own life.
						int loop0 = 2;
						while( loop0 != 0 ){
							float bs_frame = frame;
							float bs_t = bs_frame / m_plug.frame_num;
							float end_frame = -m_emit_frame;
							float max_life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
							// A spawn is skipped if it is due further back than the rolled life of
							// 45 offset by GetFloatSymmetry(15).
							if( end_frame <= max_life ){
								Ptcl ptcl_opt = null;
								int find_x = m_find_x;
								int find_y = m_find_y;
								// The scan starts at the saved cursor and wraps between the two
								// blocks. It stops after at least 32 slot checks, leaving ptcl_opt
								// null if all slots are live.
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
								// These replace the cursor set on a hit, so the next scan begins
								// at slot 0 of the block after the one that was searched last.
								m_find_x = find_x;
								m_find_y = find_y;
								if( ptcl_opt != null ){
									var ptcl = ptcl_opt;
									ptcl.life = max_life;
									// The negative frame makes CT's first step catch the particle
									// up by its lateness.
									ptcl.frame = -end_frame;
									ptcl.init_pos = init_pos;
									ptcl.pos.x = m_rand.GetFloatSymmetry(4.0f);
									ptcl.pos.y = m_rand.GetFloatSymmetry(1.0f);
									ptcl.pos.z = 0.0f;
									// The spawn roll is π/2 plus GetFloatSymmetry(3π/2). This
									// rotation is reused unchanged every frame.
									float rand = 1.570796f + m_rand.GetFloatSymmetry(4.712389f);
									rymUtil.QuaternionZXY(out ptcl.rot, rand, 0.0f, 0.0f);
									ptcl.speed.x = 0.0f;
									// This is a unit vector tilted 30 degrees from -z toward -y.
									// It is jittered about each axis by
									// GetFloatSymmetry(0.261799), which is 15 degrees in radians.
									ptcl.speed.y = -0.5f;
									ptcl.speed.z = -0.8660254f;
									rymUtil.RotateZXY(ref ptcl.speed,
										m_rand.GetFloatSymmetry(0.261799f),
										m_rand.GetFloatSymmetry(0.261799f),
										m_rand.GetFloatSymmetry(0.261799f));
									var max_scale = 2.0f + m_rand.GetFloatSymmetry(0.25f);
									ptcl.scale_x = max_scale;
									ptcl.scale_y = max_scale;
									// Bits 16 and 17 of unique later choose the UV mirroring.
									ptcl.unique = m_rand.GetUIntMax();
									ptcl.w0 = 0.1f + m_rand.GetFloatSymmetry(0.05f);
									// With w1 at 0, CT slows the particle to a stop by the end of
									// its life.
									ptcl.w1 = 0.0f;
								}
							}
							--loop0;
						}
						m_emit_frame += 2.0f;
					}
				}
			}
			CT(elapsed_frame);
		}

		/// <summary>
		/// Ages, expires and lays out the live particles. With elapsed_frame at 0 or below, nothing
		/// moves or expires, and only the quads are rebuilt.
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
			var mult = m_plug.real_color;
			var local_color = new Color();
			// This forces update_color to true, so every quad gets local_color through
			// SetVtxColor.
			m_update_color = true;
			local_color.r = mult.r * 0.502935f;
			local_color.g = mult.g * 0.502935f;
			local_color.b = mult.b * 0.491194f;
			var update_color = m_plug.update_color || m_update_color;
			var tmp_rot = new Quaternion();
			var tmp_scl = new Vector3(1.0f, 1.0f, 1.0f);
			var uvs = m_uvs;
			var colors = m_colors;
			foreach(var block in m_blocks){
				// m_blocks stays null until Init.
				if( block == null ){
					break;
				}
				if( block.use_count <= 0 ){
					continue;
				}
				// count is the number of live slots remaining, and the loop stops once all of them
				// have been handled.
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
							// A late spawn is advanced by its lateness, so frame -3 becomes 3.
							rate = -ptcl.frame;
							ptcl.frame = rate;
						}
						// Past its life, the quad is cleared, the slot freed, and both live counts
						// lowered.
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
						float mtx_45 = t;
						// This eases t out as t(2 - t), so the factor is w0(1 - t)². For example,
						// at t 0.5 the ease is 0.75 and the speed is 0.25 of w0.
						mtx_45 = -mtx_45 * (mtx_45 - 2.0f);
						var mtx_43 = ptcl.w0 + ((ptcl.w1 - ptcl.w0)*mtx_45);
						rate = mtx_43 * rate;
						ptcl.pos.x = ptcl.pos.x + (ptcl.speed.x*rate);
						ptcl.pos.y = ptcl.pos.y + (ptcl.speed.y*rate);
						ptcl.pos.z = ptcl.pos.z + (ptcl.speed.z*rate);
					}else {
						frame = ptcl.frame;
						t = frame / ptcl.life;
					}
					tmp_rot = ptcl.rot;
					float scale0, scale1;
					// The scale drops from 1 to 0.5 over the first tenth of the life, then climbs
					// back to 1 at t = 1, since 1.1111112 is 1/0.9. Both t 0.05 and t 0.55 give
					// 0.75.
					if( t < 0.1f ){
						float mtx_84 = t * 10.0f;
						scale0 = 1.0f + (-0.5f * mtx_84);
						scale1 = 1.0f + (-0.5f * mtx_84);
					}else {
						float mtx_89 = (t - 0.1f) * 1.1111112f;
						scale0 = 0.5f + (0.5f * mtx_89);
						scale1 = 0.5f + (0.5f * mtx_89);
					}
					tmp_scl.x = ptcl.scale_x * scale0;
					tmp_scl.y = ptcl.scale_y * scale1;
					// Alpha ramps up over the first fifth of the life, then falls linearly to 0 at
					// t = 1. For example, t 0.1 gives 0.5 and t 0.6 gives 1 - 0.5 = 0.5.
					if( t < 0.2f ){
						float mtx_120 = t * 5.0f;
						local_color.a = mult.a * mtx_120;
					}else {
						float mtx_126 = (t - 0.2f) * 1.25f;
						local_color.a = mult.a * (1.0f - mtx_126);
					}
					// When the bit is clear, u is mirrored from 1 to 0. Bit 17 does the same for
					// v.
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
					// With a local matrix, the offset is scaled per axis before the rotation.
					// Otherwise it is rotated as is.
					if( local_use_mtx ){
						vtx_pos.x = ptcl.pos.x * local_scl.x;
						vtx_pos.y = ptcl.pos.y * local_scl.y;
						vtx_pos.z = ptcl.pos.z * local_scl.z;
					}else {
						vtx_pos = ptcl.pos;
					}

					local_mtx.GetRotate(out vtx_pos, ref vtx_pos);

					// Adding and then removing local_pos leaves the rotated offset unchanged.
					vtx_pos.x += local_pos.x;
					vtx_pos.y += local_pos.y;
					vtx_pos.z += local_pos.z;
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
						SetVtxColor(colors, i, ref local_color);
					}else {
						SetVtxAlpha(colors, i, ref local_color);
					}

					if( --count == 0 ){
						break;
					}
				}
			}
		}
    }
}
