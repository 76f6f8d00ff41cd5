/*
 * Drives a pooled particle layer of small spinning flakes. Particle_ctrl1 emits two particles
 * every two frames while the plug is enabled and CanEmit allows it, giving each a life of 90
 * frames plus a random offset. Particle_ctrl2 then ages, moves, spins, shrinks and drops every
 * live particle and writes its quad into the shared vertex, UV and colour arrays. Update passes
 * vertices and UVs to the mesh. Four blocks of sixteen slots form the pool, a slot being free
 * while its frame is float.MaxValue, with a search cursor in m_find_x and m_find_y.
 */
using UnityEngine;
using rhyme;

namespace eel {
internal class EeL_btl_crumble02_km02_a06p1 : rymFXParticle2Base
{
	/// <summary>
	/// frame is float.MaxValue while free, negative right after a late emission, otherwise the age
	/// in frames; w0 and w1 are start and end speed multipliers, w2 and w3 the start and end spin
	/// angle.
	/// </summary>
	class Ptcl
	{
		public float frame = float.MaxValue;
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
	}
	/// <summary>
	/// Sixteen slots whose quads start at vertex idx_top; use_count lets the update skip empty
	/// blocks.
	/// </summary>
	class Block
	{
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];
		public Block(int idx){
			idx_top = idx;
			for(int i=0;i<16;i++) ptcls[i] = new Ptcl();
		}
	}

	Block[] m_blocks = new Block[4];

	public EeL_btl_crumble02_km02_a06p1() : base(1)
	{
	}
	public override void Init()
	{
		m_max_ptcl_num = 60;
		Vector2[] uv = new Vector2[]{
			new Vector2(0.000000f,0.000000f),
			new Vector2(0.000000f,0.000000f),
			new Vector2(0.000000f,0.000000f),
			new Vector2(0.000000f,0.000000f),
		};
		InitMesh(64,new Color(0.502935f, 0.502935f, 0.502935f, 1)*m_plug.real_color,uv);
		for(int i=0;i<4;i++){
			// Four vertices per slot: block i starts at vertex i*64.
			m_blocks[i] = new Block(i*64);
		}
	}
	public override void Update(Camera camera,float elapsed_frame)
	{
		//Update
		Particle_ctrl1((elapsed_frame),m_fx.GetCurFrame(),true);
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}
	void Particle_ctrl1(float elapsed_frame,float cur_frame,bool enable_skip)
	{
		//Particle_ctrl1
		float local_frame = cur_frame - m_plug.start;
		bool emitting = m_plug.IsEnable(cur_frame);
		if(emitting && CanEmit()){
			//Emit Ptcl3
			m_emit_frame -= elapsed_frame;
			if(m_emit_frame <= 0.0f){
				Vector3 emit_pos = m_plug.transform.position;
				while(m_emit_frame <= 0.0f){
					float target_frame = local_frame;
					float norm_frame = (target_frame) / (m_plug.frame_num);
					int swarm_cnt = 2;
					float emit_elapsed = -m_emit_frame;
					while(swarm_cnt-- > 0){
						float life = 90.000000f + m_rand.GetFloatSymmetry(30.000000f);
						// A particle older than its life is dropped but uses up a swarm count.
						if(emit_elapsed > life) continue;
						Ptcl ptcl = null;
						int find_idx = m_find_x;
						int find_block = m_find_y;
						// At most all 64 slots are tried from the cursor, wrapping over blocks; if
						// none is free ptcl stays null and the particle is skipped.
						int assert_num = 64;
						while(assert_num > 0){ //find
							Block block = m_blocks[find_block];
							while(find_idx < 16){
								if(block.ptcls[find_idx].frame == float.MaxValue){
									ptcl = block.ptcls[find_idx];
									block.use_count++;
									m_active_num++;
									m_find_x = find_idx+1;
									m_find_y = find_block;
									assert_num = 0;
									break;
								}
								find_idx++;
								assert_num--;
							}
							find_idx = 0;
							if(++find_block >= 4) find_block = 0;
						}
						// The next search starts at slot 0 of the block after the last one
						// visited.
						m_find_x = find_idx;
						m_find_y = find_block;
						if(ptcl == null) continue;
						ptcl.life = life;
						// The negative frame tells Particle_ctrl2 to advance this particle by only
						// emit_elapsed on its first step.
						ptcl.frame = -emit_elapsed;
						ptcl.init_pos = emit_pos;
						ptcl.pos.x = m_rand.GetFloatSymmetry(7.500000f);
						ptcl.pos.y = m_rand.GetFloatSymmetry(0.500000f);
						ptcl.pos.z = 0.000000f;
						float r_add_z = m_rand.GetFloatSymmetry(6.283185f);
						rymUtil.QuaternionZXY(out ptcl.rot,r_add_z,0.000000f,0.000000f);
						ptcl.speed.x = 0.000000f;
						ptcl.speed.y = -0.173648f;
						// (0, -0.173648, -0.984808) has unit length before the small random tilt.
						ptcl.speed.z = -0.984808f;
						rymUtil.RotateZXY(ref ptcl.speed,m_rand.GetFloatSymmetry(0.174533f),m_rand.GetFloatSymmetry(0.174533f),m_rand.GetFloatSymmetry(0.174533f));
						float _sclx;
						float _scly;
						// Width and height get separate random offsets, so quads need not be
						// square.
						_sclx = 0.250000f + m_rand.GetFloatSymmetry(0.100000f);
						_scly = 0.250000f + m_rand.GetFloatSymmetry(0.100000f);
						ptcl.scale_x = _sclx;
						ptcl.scale_y = _scly;
						ptcl.unique = m_rand.GetUIntMax();
						ptcl.w0 = 0.120000f + m_rand.GetFloatSymmetry(0.030000f);
						ptcl.w1 = 0.040000f + m_rand.GetFloatSymmetry(0.010000f);
						ptcl.w2 = 0.000000f;
						// With w2 at zero, w3 is the total spin over the particle's life.
						ptcl.w3 = m_rand.GetFloatSymmetry(3.141593f);
					}
					m_emit_frame += 2.000000f;
				}
			}
		}
		Particle_ctrl2((elapsed_frame)); //ParticleBaseControlTRS
	}
	void Particle_ctrl2(float elapsed_frame)
	{
		//Particle_ctrl2 - ParticleBaseControlTRS
		Vector3 sc2;
		Quaternion sc3;
		rymMatrix3x3 sc4;
		Vector3 out_scale;
		Vector3 out_pos;
		Vector3 out_x;
		Vector3 out_y;
		// GetTRS supplies translation sc2, rotation sc4, scale out_scale and whether positions
		// take that scale.
		bool emitter_653_3_viewport = GetTRS(out sc2, out sc3, out out_scale, out sc4, out out_pos, out out_x, out out_y);
		bool is_incframe = (elapsed_frame > 0.0f);
		Vector2 uv0 = new Vector2(0.000000f,0.000000f);
		Vector2 uv1 = new Vector2(1.000000f,1.000000f);
		Vector2 uv_offs_0;
		uv_offs_0 = new Vector2();
		Vector2 uv_offs_1;
		uv_offs_1 = new Vector2();
		// The tint is fixed for the whole call and keeps the plug's alpha; no per-particle fade is
		// applied.
		Color emitter_653_3_color = new Color(m_plug.real_color.r*0.502935f,m_plug.real_color.g*0.502935f,m_plug.real_color.b*0.502935f,m_plug.real_color.a);
		bool v_update_color = (m_plug.update_color || m_update_color);
		Quaternion q_one;
		q_one = new Quaternion();
		Vector3 sc5 = new Vector3(1.000000f,1.000000f,1.000000f);
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		foreach(Block block in m_blocks){
			if(block == null) break;
			if(block.use_count <= 0) continue;
			// Remaining live slots to visit; the loop breaks when it reaches zero.
			int find_num = block.use_count;
			for(int idx=15;idx>=0;idx--){
				Ptcl ptcl = block.ptcls[idx];
				if(ptcl.frame == float.MaxValue) continue;
				int vi = block.idx_top + (idx << 2);
				float norm_time,calc_elapsed_frm,cur_frame_ptcl;
				if(is_incframe){//Update Ptcl
					if(ptcl.frame >= 0.0f){
						calc_elapsed_frm = elapsed_frame;
						ptcl.frame += calc_elapsed_frm;
					} else {
						// First step of a late-emitted particle covers only its head start.
						calc_elapsed_frm = -ptcl.frame;
						ptcl.frame = calc_elapsed_frm;
					}
					// Expired particles have their quad cleared and their slot freed.
					if(ptcl.frame > ptcl.life){
						//Destroy
						ClearVtx(vi);
						ptcl.frame = float.MaxValue;
						block.use_count--;
						m_active_num--;
						if(--find_num == 0) break;
						continue;
					}
					cur_frame_ptcl = ptcl.frame;
					norm_time = cur_frame_ptcl / ptcl.life;
					float es_time;
					//Easing
					{ //EaseInQuad
						float t;
						t = norm_time;
						// EaseInQuad: norm_time 0.5 gives 0.25, so with w0 0.12 and w1 0.04 the
						// multiplier is 0.12 - 0.08*0.25 = 0.10.
						t = t*t;
						es_time = t;
					}
					float mix_num;
					mix_num = ptcl.w0 + (ptcl.w1 - ptcl.w0) * es_time;
					calc_elapsed_frm = mix_num * calc_elapsed_frm;
					ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * calc_elapsed_frm;
					ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * calc_elapsed_frm;
					ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * calc_elapsed_frm;
				} else {
					cur_frame_ptcl = ptcl.frame;
					norm_time = cur_frame_ptcl/ptcl.life;
				}
				float r_offs;
				float mix_num1;
				// Spin grows linearly with uneased norm_time; at half life the angle is w3/2.
				mix_num1 = ptcl.w2 + (ptcl.w3 - ptcl.w2) * norm_time;
				r_offs = mix_num1;
				Quaternion sc6;
				rymUtil.QuaternionZXY(out sc6,r_offs,0.000000f,0.000000f);
				// The spin is combined with the fixed emission rotation.
				rymUtil.QuaternionMul(ref sc6,ref ptcl.rot);
				float sc_blk_x;
				float sc_blk_y;
				//ScaleBlock
				float _time = norm_time;
				// Scale falls as 1 - 0.6*t², from 1 at birth to 0.4 at death; t 0.5 gives 0.85.
				_time *= _time;
				sc_blk_x = 1 + -0.6f * _time;
				sc_blk_y = 1 + -0.6f * _time;
				sc5.x = ptcl.scale_x * sc_blk_x;
				sc5.y = ptcl.scale_y * sc_blk_y;
				// Bit 16 clear maps U from 1 to 0, mirroring the texture; bit 17 does the same for
				// V.
				if((ptcl.unique & 0x00010000) == 0){
					//uv_scrollblock
					uv_offs_0.x = uv1.x;
					uv_offs_1.x = uv0.x;
				//x_end
				}else{
					//uv_scrollblock
					uv_offs_0.x = uv0.x;
					uv_offs_1.x = uv1.x;
				//x_end
				}
				if((ptcl.unique & 0x00020000) == 0){
					//uv_scrollblock
					uv_offs_0.y = uv1.y;
					uv_offs_1.y = uv0.y;
				}else{
					//uv_scrollblock
					uv_offs_0.y = uv0.y;
					uv_offs_1.y = uv1.y;
				}//y_end
				//PtclToParticleVertex
				if(emitter_653_3_viewport){
					out_pos.x = ptcl.pos.x * out_scale.x;
					out_pos.y = ptcl.pos.y * out_scale.y;
					out_pos.z = ptcl.pos.z * out_scale.z;
				} else out_pos = ptcl.pos;
				sc4.GetRotate(out out_pos,ref out_pos);
				// sc2 is added and removed again, so the vertex position is the rotated local
				// position plus the drop below.
				out_pos.x = out_pos.x + sc2.x;
				out_pos.y = out_pos.y + sc2.y;
				out_pos.z = out_pos.z + sc2.z;
				float timeline_execute_4a784e5ahbu4_frame = ptcl.frame;
				float timeline_ln_frame = timeline_execute_4a784e5ahbu4_frame;
				float calc_frame_ease;
				// frame*(frame+1)/2 makes the drop accelerate; at frame 10 it is 55, lowering y by
				// 0.11. It is recomputed from age each call and never stored in pos.
				calc_frame_ease = ((timeline_ln_frame * 0.5f) * (timeline_ln_frame + 1.0f));
				out_pos.y = out_pos.y + calc_frame_ease * -0.002000f;
				// The combined rotation gives the quad's edge vectors, scaled next by size and
				// emitter scale.
				Rot2VecBB(out out_x, out out_y,ref sc6);
				out_pos.x = out_pos.x - sc2.x;
				out_pos.y = out_pos.y - sc2.y;
				out_pos.z = out_pos.z - sc2.z;
				float xscl = sc5.x * out_scale.x;
				float yscl = sc5.y * out_scale.y;
				out_x.x = out_x.x * xscl;
				out_x.y = out_x.y * xscl;
				out_x.z = out_x.z * xscl;
				out_y.x = out_y.x * yscl;
				out_y.y = out_y.y * yscl;
				out_y.z = out_y.z * yscl;
				SetVtxPos(vi,ref out_pos,ref out_x,ref out_y);
				SetVtxUV(uvs,vi,ref uv_offs_0,ref uv_offs_1);
				// Colour is written only when an update is flagged.
				if(v_update_color){
					SetVtxColor(colors,vi,ref emitter_653_3_color);
				}
				// Stop once all live slots counted at the start have been handled.
				if(--find_num == 0) break;
			}
		}
	}
}
}
