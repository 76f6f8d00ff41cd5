/*
 * Runs a pooled emitter of small spinning quads. Every 2 frames, Update takes one free slot from
 * two 16-slot blocks and seeds it with a random offset, roll, spin amount, drift direction, size
 * and speed. Transform ages each live particle and moves it with a speed that eases from w0 toward
 * w1. It also adds a growing downward drop, spins and shrinks the quad, and writes four vertices
 * per particle. A frame of float.MaxValue marks a free slot, and use_count and m_active_num change
 * together on spawn and on expiry.
 */
using UnityEngine;
using rhyme;

namespace eel{
internal class EeL_btl_crumble02_km02_a04p3 : rymFXParticle2Base
{
	/// <summary>
	/// frame is the age in frames, where negative means catch-up time not yet applied. w2 and w3
	/// are the start and end spin angles.
	/// </summary>
	private class Ptcl{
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
		
		public float frame = float.MaxValue;
	}
	/// <summary>
	/// Group of 16 slots. idx_top is its first vertex index, and use_count lets Transform stop once
	/// every live slot has been visited.
	/// </summary>
	private class Block{
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];
		public Block(int idx){
			idx_top = idx;
			for(int i = 0 ; i < 16 ; i++){
				ptcls[i] = new Ptcl();
			}
		}
	}
	
	private Block[] m_blocks = new Block[2];



	public EeL_btl_crumble02_km02_a04p3() : base(3){
	}
	public override void Init() {
		m_max_ptcl_num = 30;
		Vector2[] uvs = {
			new Vector2(),
			new Vector2(),
			new Vector2(),
			new Vector2(),
		};

		// One quad for each of the 32 slots.
		InitMesh(32,new Color(0.502935f,0.502935f,0.502935f,1) * m_plug.real_color,uvs);
	
		for(int i = 0 ; i < 2 ; i++){
			// With four vertices per slot, block 1 starts at vertex 64.
			m_blocks[i] = new Block(i * 16 * 4);
		}
	}
	public override void Update(Camera camera,float elapsed_frame) {
		Update(elapsed_frame,m_fx.GetCurFrame(),true);
	
		// Positions and UVs have just been rewritten by Transform, so they are pushed to the mesh
		// here.
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}
	private void Update(float elapsed_frame,float cur_frame,bool enable_skip) {
		float frame = cur_frame - m_plug.start;
		bool enable = m_plug.IsEnable(cur_frame);
		
		if(enable){
			if(CanEmit()){
				// Each time the timer reaches zero one particle is owed, and 2 is added back each
				// time.
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0.0f){
				Vector3 pos = m_plug.transform.position;
				while(m_emit_frame <= 0.0f){
					float f = frame;
					float ratio = f / m_plug.frame_num ;
				// Age that the new particle already has. For example, a timer at -3 gives 3, so
				// the particle's first Transform step is 3 frames.
				float emit_frame = -m_emit_frame;

				float life = 90.0f + m_rand.GetFloatSymmetry(30.0f);
				// The life is 60 to 120 frames, and a backlog longer than that would leave the
				// particle dead on spawn, so it is skipped.
				if(emit_frame <= life){
						
					Ptcl ptcl = null;
					int x = m_find_x;
					int y = m_find_y;
					// Checks at most 32 slots, starting from the saved cursor and wrapping between
					// the blocks. If none is free, ptcl stays null and nothing is spawned.
					for(int j = 32;j > 0;){
						Block block = m_blocks[y];
						while(x < 16){
							if(block.ptcls[x].frame == float.MaxValue){
								ptcl = block.ptcls[x];
								block.use_count++;
								m_active_num++;
								
								m_find_x = x+1;
								m_find_y = y;
								j = 0;
								break;
							}
							
							x++;
							j--;
						}
						x = 0;
						y++;
						if(y >= 2){
							y = 0;
						}
						
					}
					
					m_find_x = x;
					m_find_y = y;


					if(ptcl != null){
						ptcl.life = life;
						// A negative age lets Transform apply the backlog as the first step.
						ptcl.frame = -emit_frame;
						
						ptcl.init_pos = pos;
						
						// Offset within ±2.5 on x and ±0.5 on y.
						ptcl.pos.x = m_rand.GetFloatSymmetry(2.5f);
						ptcl.pos.y = m_rand.GetFloatSymmetry(0.5f);
						ptcl.pos.z = 0;
						
						// Initial roll anywhere within ±6.283185.
						float a = m_rand.GetFloatSymmetry(6.283185f);
					
						rymUtil.QuaternionZXY(out ptcl.rot,a,0,0);
						ptcl.speed.x = 0;
						ptcl.speed.y = -0.173648f;
						ptcl.speed.z = -0.984808f;
						
						// Tilts the drift direction by up to ±0.174533 about each axis.
						rymUtil.RotateZXY(
							ref ptcl.speed
							,m_rand.GetFloatSymmetry(0.174533f)
							,m_rand.GetFloatSymmetry(0.174533f)
							,m_rand.GetFloatSymmetry(0.174533f)
						);

				// Width and height are drawn separately, each from 0.15 to 0.35.
				float w_scale = 0.25f + m_rand.GetFloatSymmetry(0.1f);
				float h_scale = 0.25f + m_rand.GetFloatSymmetry(0.1f);
						
						ptcl.scale_x = w_scale;
						ptcl.scale_y = h_scale;

						ptcl.unique = m_rand.GetUIntMax();
					
						// Speed factor starts at 0.09 to 0.15 and heads toward 0.03 to 0.05.
						ptcl.w0 = 0.12f + m_rand.GetFloatSymmetry(0.03f);
						ptcl.w1 = 0.04f + m_rand.GetFloatSymmetry(0.01f);
						
						ptcl.w2 = 0;
						// Total spin over the particle's life, within ±3.141593. It starts from
						// w2, which is 0.
						ptcl.w3 = m_rand.GetFloatSymmetry(3.141593f);
				}
				}
					m_emit_frame += 2.0f;
				}
				}
			}
		}
		// Runs even while the plug is disabled, so existing particles still age out.
		Transform(elapsed_frame);
	}
	private void Transform(float elapsed_frame) {
		Vector3 shake;
		Vector3 global_scale;
		Vector3 global_parallel;
		Vector3 global_pos;
		Quaternion global_rot;
		rymMatrix3x3 rot_mat;
		bool enable_global_trs = GetTRS(out global_pos,out global_rot,out global_parallel,out rot_mat,out shake,out global_scale,out global_scale);

		// With no elapsed time, particles keep their age and position, and their quads are rebuilt
		// unchanged.
		bool enable = elapsed_frame > 0;
	
		Vector2 left_vec = new Vector2(0,0);
		Vector2 right_vec = new Vector2(1,1);

		Vector2 left_uv = new Vector2();
		Vector2 right_uv = new Vector2();

		// The alpha is the plug's own and is never faded per particle.
		Color color = new Color(m_plug.real_color.r*0.502935f,m_plug.real_color.g*0.502935f,m_plug.real_color.b*0.502935f,m_plug.real_color.a);
		bool update_color = m_plug.update_color || m_update_color;


		Quaternion rot = new Quaternion();
		Vector3 scale = new Vector3(1,1,1);
		Vector2[] _uvs = m_uvs;
		Color[] _colors = m_colors;

		
		foreach(Block block in m_blocks){
			if(block == null){
				break;
			}
			if(block.use_count > 0){
				int remain = block.use_count;
			// Scans from the top slot down. remain falls once per live slot, so the scan ends
			// after the last one.
			for(int i = (block.ptcls.Length-1) ; i >= 0 ; i--){
				Ptcl ptcl = block.ptcls[i];
				if(ptcl.frame == float.MaxValue){
					continue;
				}
				// Four vertices per slot. For example, slot 3 of block 0 starts at vertex 12.
				int idx = block.idx_top + (i << 2);
				
				float f;
				float dt;
				float c_t;
			if(enable){

				if(ptcl.frame >= 0){
					dt = elapsed_frame;
					ptcl.frame += dt;
				}else{
					// A negative age is the emission backlog, and it is used both as the step and
					// as the new age.
					dt = -ptcl.frame;
					ptcl.frame = dt;
				}

				// Clears the quad and frees the slot once it outlives its life.
				if(ptcl.frame > ptcl.life){
					ClearVtx(idx);
					ptcl.frame = float.MaxValue;
					block.use_count--;
					m_active_num--;
					remain--;
					if(remain == 0){
						break;
					}
					continue;
				}
				
				c_t = ptcl.frame;
				f = c_t / ptcl.life;
		
			float a_spd;
	
			float ratio = f;
				
				// Eases in from w0 to w1 along f². For example, f = 0.5 gives w0 + 0.25 × (w1 −
				// w0).
				a_spd = ptcl.w0 + (ptcl.w1-ptcl.w0)*(ratio*ratio);

				float step = dt * a_spd;
				
				ptcl.pos.x += ptcl.speed.x * step;
				ptcl.pos.y += ptcl.speed.y * step;
				ptcl.pos.z += ptcl.speed.z * step;

			}else{
				c_t = ptcl.frame;
				f = c_t / ptcl.life;
			}	
				
				// The spin angle grows linearly from w2 to w3 and is combined with the initial
				// roll.
				float _ratio = ptcl.w2 + (ptcl.w3-ptcl.w2)*f;
				rymUtil.QuaternionZXY(out rot,_ratio,0,0);
				rymUtil.QuaternionMul(ref rot,ref ptcl.rot);
			
				float w;
				float h;
				
			{
				// Both sides shrink along 1 − 0.6f², from 1 at birth to 0.4 at death. For example,
				// f = 0.5 gives 0.85.
				float r = f;
				r *= r;
					w = 1.0f + -0.6f*r;
					h = 1.0f + -0.6f*r;
			}
				scale.x = ptcl.scale_x * w;
				scale.y = ptcl.scale_y * h;
				
				// Bits 16 and 17 of the random value pick horizontal and vertical mirroring of the
				// texture.
				if((ptcl.unique & 0x00010000) == 0){
					left_uv.x = right_vec.x;
					right_uv.x = left_vec.x;
				}else{
					left_uv.x = left_vec.x;
					right_uv.x = right_vec.x;
				}
				if((ptcl.unique & 0x00020000) == 0){
					left_uv.y = right_vec.y;
					right_uv.y = left_vec.y;
				}else{
					left_uv.y = left_vec.y;
					right_uv.y = right_vec.y;
				}
				
				Vector3 pos;
				// The offset is scaled by global_parallel when the global TRS is enabled, and then
				// rotated.
				if(enable_global_trs){
					pos.x = ptcl.pos.x * global_parallel.x;
					pos.y = ptcl.pos.y * global_parallel.y;
					pos.z = ptcl.pos.z * global_parallel.z;
				}else{
					pos = ptcl.pos;
				}
				
				rot_mat.GetRotate(out pos,ref pos);
				
				pos.x += global_pos.x;
				pos.y += global_pos.y;
				pos.z += global_pos.z;
				
				float pos_ratio = ptcl.frame;
				// Drop that grows with age as frame × (frame + 1) / 2. For example, frame 60 gives
				// 1830 × 0.002 = 3.66 downward. It is applied after rotation, so it stays in world
				// y.
				float pos_ratio2 = pos_ratio * 0.5f*(pos_ratio+1);
				pos.y += pos_ratio2 * -0.002f;
				
				Vector3 vec0;
				Vector3 vec1;
				// Builds the quad's edge vectors from the spun rotation. pos is not passed in, so
				// subtracting global_pos below leaves the rotated offset plus the drop.
				Rot2VecBB(out vec0,out vec1,ref rot);
				pos.x -= global_pos.x;
				pos.y -= global_pos.y;
				pos.z -= global_pos.z;
				
				
				float w_scale = scale.x * global_parallel.x;
				float h_scale = scale.y * global_parallel.y;
				
				vec0.x *= w_scale;
				vec0.y *= w_scale;
				vec0.z *= w_scale;
				vec1.x *= h_scale;
				vec1.y *= h_scale;
				vec1.z *= h_scale;
				
				SetVtxPos(idx,ref pos,ref vec0,ref vec1);
				
				SetVtxUV(_uvs,idx,ref left_uv,ref right_uv);
				
				// Colors are written only when the plug or the base flags request it.
				if(update_color){
					SetVtxColor(_colors,idx,ref color);
				}
				remain--;
				if(remain == 0){
					break;
				}
			}
			}
		}
	}
}
}
