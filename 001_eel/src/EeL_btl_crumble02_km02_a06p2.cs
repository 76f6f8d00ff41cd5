/*
 * Drives a smaller pooled billboard effect. Each Update, Particle_ctrl1 emits swarms of two
 * particles every two frames while the plug is enabled and CanEmit allows it. Particle_ctrl2 ages,
 * moves, scales and fades every live particle into the shared vertex, UV and colour arrays, and
 * Update pushes vertices and UVs to the mesh. The pool holds two blocks of sixteen slots, a slot
 * being free while its frame is float.MaxValue, and the search cursor in m_find_x and m_find_y
 * persists between emissions.
 */
using UnityEngine;
using rhyme;

namespace eel {
internal class EeL_btl_crumble02_km02_a06p2 : rymFXParticle2Base
{
	/// <summary>
	/// frame is float.MaxValue while free, negative just after a late emission, otherwise age in
	/// frames compared with life; w0 and w1 are start and end speed multipliers.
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
	}
	/// <summary>
	/// Sixteen slots whose quads start at vertex idx_top; use_count allows skipping empty blocks
	/// and stopping early.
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

	Block[] m_blocks = new Block[2];

	public EeL_btl_crumble02_km02_a06p2() : base(2)
	{
	}
	public override void Init()
	{
		m_max_ptcl_num = 30;
		Vector2[] uv = new Vector2[]{
			new Vector2(0.000000f,0.000000f),
			new Vector2(0.000000f,0.000000f),
			new Vector2(0.000000f,0.000000f),
			new Vector2(0.000000f,0.000000f),
		};
		InitMesh(32,new Color(0.502935f, 0.502935f, 0.491194f, 1)*m_plug.real_color,uv);
		for(int i=0;i<2;i++){
			// Block starts use a 64-vertex stride, so block 1 begins at vertex 64 and its last
			// slot at 64 + 15*4 = 124.
			m_blocks[i] = new Block(i*64);
		}
	}
	public override void Update(Camera camera,float elapsed_frame)
	{
		//Update
		Particle_ctrl1((elapsed_frame),m_fx.GetCurFrame(),true);
		// Colours are written to m_colors in Particle_ctrl2; only positions and UVs are assigned
		// here.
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
						float life = 45.000000f + m_rand.GetFloatSymmetry(15.000000f);
						// Too-late particles are dropped but still use a swarm count.
						if(emit_elapsed > life) continue;
						Ptcl ptcl = null;
						int find_idx = m_find_x;
						int find_block = m_find_y;
						// The search tries at most the 32 slots of both blocks from the cursor;
						// with none free, ptcl stays null and the particle is skipped.
						int assert_num = 32;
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
							if(++find_block >= 2) find_block = 0;
						}
						// The cursor is left at slot 0 of the block after the last one visited.
						m_find_x = find_idx;
						m_find_y = find_block;
						if(ptcl == null) continue;
						ptcl.life = life;
						// A negative frame makes the first update advance the particle by only
						// emit_elapsed.
						ptcl.frame = -emit_elapsed;
						ptcl.init_pos = emit_pos;
						ptcl.pos.x = m_rand.GetFloatSymmetry(5.000000f);
						ptcl.pos.y = m_rand.GetFloatSymmetry(1.000000f);
						ptcl.pos.z = 0.000000f;
						float r_add_z = 1.570796f + m_rand.GetFloatSymmetry(4.712389f);
						rymUtil.QuaternionZXY(out ptcl.rot,r_add_z,0.000000f,0.000000f);
						ptcl.speed.x = 0.000000f;
						ptcl.speed.y = -0.500000f;
						// The base direction (0, -0.5, -0.866026) has unit length and gets a small
						// random tilt on each axis.
						ptcl.speed.z = -0.866026f;
						rymUtil.RotateZXY(ref ptcl.speed,m_rand.GetFloatSymmetry(0.261799f),m_rand.GetFloatSymmetry(0.261799f),m_rand.GetFloatSymmetry(0.261799f));
						float _sclx;
						float _scly;
						// A shared offset keeps width and height equal.
						float rand_size = m_rand.GetFloatSymmetry(0.250000f);
						_sclx = 2.000000f + rand_size;
						_scly = 2.000000f + rand_size;
						ptcl.scale_x = _sclx;
						ptcl.scale_y = _scly;
						ptcl.unique = m_rand.GetUIntMax();
						// w1 of zero makes the particle ease to a stop by the end of its life.
						ptcl.w0 = 0.100000f + m_rand.GetFloatSymmetry(0.050000f);
						ptcl.w1 = 0.000000f;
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
		// GetTRS supplies translation sc2, rotation sc4, scale out_scale and whether positions are
		// scaled.
		bool emitter_653_3_viewport = GetTRS(out sc2, out sc3, out out_scale, out sc4, out out_pos, out out_x, out out_y);
		bool is_incframe = (elapsed_frame > 0.0f);
		Vector2 uv0 = new Vector2(0.000000f,0.000000f);
		Vector2 uv1 = new Vector2(1.000000f,1.000000f);
		Vector2 uv_offs_0;
		uv_offs_0 = new Vector2();
		Vector2 uv_offs_1;
		uv_offs_1 = new Vector2();
		Color emitter_653_3_color = m_plug.real_color;
		Color _sc5;
		_sc5 = new Color();
		// Setting this each call keeps v_update_color true, so full colours are written.
		m_update_color = true;
		_sc5.r = emitter_653_3_color.r * 0.502935f;
		_sc5.g = emitter_653_3_color.g * 0.502935f;
		_sc5.b = emitter_653_3_color.b * 0.491194f;
		bool v_update_color = (m_plug.update_color || m_update_color);
		Quaternion q_one;
		q_one = new Quaternion();
		Vector3 sc6 = new Vector3(1.000000f,1.000000f,1.000000f);
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		foreach(Block block in m_blocks){
			if(block == null) break;
			if(block.use_count <= 0) continue;
			// Counts down live slots still to visit so the scan can stop early.
			int find_num = block.use_count;
			for(int idx=15;idx>=0;idx--){
				Ptcl ptcl = block.ptcls[idx];
				if(ptcl.frame == float.MaxValue) continue;
				// Four vertices per slot from the block's first vertex.
				int vi = block.idx_top + (idx << 2);
				float norm_time,calc_elapsed_frm,cur_frame_ptcl;
				if(is_incframe){//Update Ptcl
					if(ptcl.frame >= 0.0f){
						calc_elapsed_frm = elapsed_frame;
						ptcl.frame += calc_elapsed_frm;
					} else {
						calc_elapsed_frm = -ptcl.frame;
						ptcl.frame = calc_elapsed_frm;
					}
					// Expired particles clear their quad and free their slot, and the counters
					// drop.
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
					{ //EaseOutQuad
						float t;
						t = norm_time;
						// EaseOutQuad, t*(2-t): norm_time 0.5 gives 0.75; with w0 0.1 the
						// multiplier becomes 0.025.
						t = -t*(t - 2.0f);
						es_time = t;
					}
					float mix_num;
					mix_num = ptcl.w0 + (ptcl.w1 - ptcl.w0) * es_time;
					// The move covers the eased multiplier times the frames advanced.
					calc_elapsed_frm = mix_num * calc_elapsed_frm;
					ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * calc_elapsed_frm;
					ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * calc_elapsed_frm;
					ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * calc_elapsed_frm;
				} else {
					cur_frame_ptcl = ptcl.frame;
					norm_time = cur_frame_ptcl/ptcl.life;
				}
				Quaternion sc7;
				sc7 = ptcl.rot;
				float sc_blk_x;
				float sc_blk_y;
				//ScaleBlock
				float sc_time = norm_time;
				// Scale shrinks to 0.5 during the first tenth of life, then returns to 1;
				// norm_time 0.55 gives about 0.75.
				if(sc_time < 0.1f){
					sc_time = sc_time * 10;
					sc_blk_x = 1 + -0.5f * sc_time;
					sc_blk_y = 1 + -0.5f * sc_time;
				} else {
					sc_time = (sc_time - 0.1f)*1.111111f;
					sc_blk_x = 0.5f + 0.5f * sc_time;
					sc_blk_y = 0.5f + 0.5f * sc_time;
				}
				sc6.x = ptcl.scale_x * sc_blk_x;
				sc6.y = ptcl.scale_y * sc_blk_y;
				float sc_blk_alpha;
				//AlphaBlock
				float _time = norm_time;
				// Alpha fades in over the first fifth of life and out to 0 at the end; norm_time
				// 0.6 gives 0.5.
				if(_time < 0.2f){
					_time = _time * 5;
					sc_blk_alpha = _time;
				}else{
					_time = (_time - 0.2f)*1.25f;
					sc_blk_alpha = 1 + -_time;
				}
				_sc5.a = emitter_653_3_color.a * sc_blk_alpha;
				// Bits 16 and 17 of unique pick whether U and V run 1-to-0, mirroring the quad.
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
				// sc2 is added and later removed, so SetVtxPos receives the rotated local
				// position.
				out_pos.x = out_pos.x + sc2.x;
				out_pos.y = out_pos.y + sc2.y;
				out_pos.z = out_pos.z + sc2.z;
				// The particle rotation becomes the quad's two edge vectors, scaled next by size
				// and emitter scale.
				Rot2VecBB(out out_x, out out_y,ref sc7);
				out_pos.x = out_pos.x - sc2.x;
				out_pos.y = out_pos.y - sc2.y;
				out_pos.z = out_pos.z - sc2.z;
				float xscl = sc6.x * out_scale.x;
				float yscl = sc6.y * out_scale.y;
				out_x.x = out_x.x * xscl;
				out_x.y = out_x.y * xscl;
				out_x.z = out_x.z * xscl;
				out_y.x = out_y.x * yscl;
				out_y.y = out_y.y * yscl;
				out_y.z = out_y.z * yscl;
				SetVtxPos(vi,ref out_pos,ref out_x,ref out_y);
				SetVtxUV(uvs,vi,ref uv_offs_0,ref uv_offs_1);
				if(v_update_color){
					// Colour is real_color tinted per channel, with alpha from the fade.
					SetVtxColor(colors,vi,ref _sc5);
				} else SetVtxAlpha(colors,vi,ref _sc5);
				// Stop once every live slot has been visited.
				if(--find_num == 0) break;
			}
		}
	}
}
}
