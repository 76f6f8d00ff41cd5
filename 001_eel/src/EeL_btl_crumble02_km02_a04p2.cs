/*
 * Runs a pooled billboard particle emitter. Update counts down an emission timer, and each time it
 * runs out it takes two free slots from two 16-slot blocks and seeds them with a random offset,
 * roll, drift direction, size and speed. Transform then ages every live particle and writes four
 * vertices per particle into the shared mesh arrays. A slot is free while its frame is
 * float.MaxValue, and use_count and m_active_num must change together on spawn and on expiry. Init
 * must run before Update, because it builds the mesh and the blocks.
 */
using UnityEngine;
using rhyme;

namespace eel{
internal class EeL_btl_crumble02_km02_a04p2 : rymFXParticle2Base
{
	/// <summary>
	/// Per-particle state. frame is the age in frames: float.MaxValue marks a free slot, and a
	/// negative value holds catch-up time that Transform has not applied yet.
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
		
		public float frame = float.MaxValue;
	}
	/// <summary>
	/// Fixed group of 16 slots. idx_top is the group's first vertex index, and use_count is the
	/// number of its live slots, which lets Transform stop scanning early.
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



	public EeL_btl_crumble02_km02_a04p2() : base(2){
	}
	public override void Init() {
		m_max_ptcl_num = 30;
		Vector2[] uvs = {
			new Vector2(),
			new Vector2(),
			new Vector2(),
			new Vector2(),
		};

		// 32 quads match the 2 blocks of 16 slots, and the base tint is multiplied by the plug's
		// color.
		InitMesh(32,new Color(0.502935f,0.502935f,0.491194f,1) * m_plug.real_color,uvs);
	
		for(int i = 0 ; i < 2 ; i++){
			// Each slot owns four vertices, so block 0 starts at vertex 0 and block 1 at vertex
			// 64.
			m_blocks[i] = new Block(i * 16 * 4);
		}
	}
	public override void Update(Camera camera,float elapsed_frame) {
		Update(elapsed_frame,m_fx.GetCurFrame(),true);
	
		// Transform has already rewritten the position and UV arrays, so they are pushed to the
		// mesh only after the simulation step.
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}
	private void Update(float elapsed_frame,float cur_frame,bool enable_skip) {
		float frame = cur_frame - m_plug.start;
		bool enable = m_plug.IsEnable(cur_frame);
		
		if(enable){
			if(CanEmit()){
				// A round of emission is owed whenever the timer reaches zero, and each round adds
				// 2 back. Rounds therefore come every 2 frames, and one long step can owe several.
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0.0f){
				Vector3 pos = m_plug.transform.position;
				while(m_emit_frame <= 0.0f){
					float f = frame;
					float ratio = f / m_plug.frame_num ;
					int i = 2;
				// Says how far in the past this round lies. For example, a timer of 0.5 and a
				// 3-frame step give -2.5, so the first round is 2.5 frames old; after 2 is added
				// the next round is 0.5 frames old.
				float emit_frame = -m_emit_frame;
				for(;i > 0;i--){

				float life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
				// A particle whose backlog already exceeds its 30 to 60 frame life would be dead
				// on arrival, so it is not spawned.
				if(emit_frame <= life){
						
					Ptcl ptcl = null;
					int x = m_find_x;
					int y = m_find_y;
					// Checks at most 32 slots, starting at the saved cursor and wrapping across
					// both blocks. If no slot is free, ptcl stays null and this spawn is dropped.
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
						// The backlog is stored as a negative age, so Transform's first pass
						// advances the particle by exactly that amount instead of by
						// elapsed_frame.
						ptcl.frame = -emit_frame;
						
						ptcl.init_pos = pos;
						
						// Offset from the emitter within ±3 on x and ±1 on y.
						ptcl.pos.x = m_rand.GetFloatSymmetry(3.0f);
						ptcl.pos.y = m_rand.GetFloatSymmetry(1.0f);
						ptcl.pos.z = 0;
						
						// The roll lies between -3.141593 and 6.283185.
						float a = 1.570796f + m_rand.GetFloatSymmetry(4.712389f);
					
						rymUtil.QuaternionZXY(out ptcl.rot,a,0,0);
						ptcl.speed.x = 0;
						ptcl.speed.y = -0.5f;
						ptcl.speed.z = -0.866026f;
						
						// Tilts the fixed drift direction by up to ±0.261799 about each axis.
						rymUtil.RotateZXY(
							ref ptcl.speed
							,m_rand.GetFloatSymmetry(0.261799f)
							,m_rand.GetFloatSymmetry(0.261799f)
							,m_rand.GetFloatSymmetry(0.261799f)
						);

				float w_scale = 2.0f + m_rand.GetFloatSymmetry(0.25f);
				float h_scale = w_scale;
						
						ptcl.scale_x = w_scale;
						ptcl.scale_y = h_scale;

						ptcl.unique = m_rand.GetUIntMax();
					
						// Starting speed factor from 0.05 to 0.15. With w1 at 0 the speed eases to
						// a stop.
						ptcl.w0 = 0.1f + m_rand.GetFloatSymmetry(0.05f);
						
						ptcl.w1 = 0;
				}
				}
			}
					m_emit_frame += 2.0f;
				}
				}
			}
		}
		// Runs on every call, even while the plug is disabled, so particles already alive keep
		// aging and expire.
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

		// With no elapsed time, particles are neither moved nor expired, and their vertices are
		// rebuilt from the stored age.
		bool enable = elapsed_frame > 0;
	
		Vector2 left_vec = new Vector2(0,0);
		Vector2 right_vec = new Vector2(1,1);

		Vector2 left_uv = new Vector2();
		Vector2 right_uv = new Vector2();

		Color c = m_plug.real_color;
		Color color = new Color();
		// This makes update_color true, so every particle writes its full tint together with its
		// alpha.
		m_update_color = true;


		color.r	= c.r * 0.502935f;
		color.g	= c.g * 0.502935f;
		color.b	= c.b * 0.491194f;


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
			// Walks the slots from the top down. remain counts the live slots still to handle, so
			// the loop ends once all use_count of them are done.
			for(int i = (block.ptcls.Length-1) ; i >= 0 ; i--){
				Ptcl ptcl = block.ptcls[i];
				if(ptcl.frame == float.MaxValue){
					continue;
				}
				// For example, slot 5 of block 1 starts at vertex 64 + 20 = 84.
				int idx = block.idx_top + (i << 2);
				
				float f;
				float dt;
				float c_t;
			if(enable){

				if(ptcl.frame >= 0){
					dt = elapsed_frame;
					ptcl.frame += dt;
				}else{
					// A negative age is the emission backlog, and it becomes both this step and
					// the new age.
					dt = -ptcl.frame;
					ptcl.frame = dt;
				}

				// Expiry clears the quad and frees the slot, and it keeps use_count and
				// m_active_num in step.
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
			
				float rise = f;
		
			float a_spd;
				
				// Eases out from w0 to w1, because 2r − r² runs from 0 to 1. At r = 0.5 the curve
				// is 0.75, so the factor is w0 × 0.25 when w1 is 0.
				a_spd = ptcl.w0 + (ptcl.w1-ptcl.w0)*(-rise*(rise-2));

				float step = dt * a_spd;
				
				ptcl.pos.x += ptcl.speed.x * step;
				ptcl.pos.y += ptcl.speed.y * step;
				ptcl.pos.z += ptcl.speed.z * step;

			}else{
				c_t = ptcl.frame;
				f = c_t / ptcl.life;
			}	
				rot = ptcl.rot;
			
				float w;
				float h;
				
			{
				float r = f;
				const float NEAR = 0.1f;
				// Size shrinks from 1 to 0.5 over the first tenth of life, then grows back to 1.
				// For example, f = 0.55 gives r = 0.5 and a scale of 0.75.
				if(r < NEAR){
					r *= 10f;
					w = 1.0f + -1.0f*0.5f*r;
					h = 1.0f + -0.5f*r;
				}else{
					r = (r-NEAR) * 1.111111f;
					w = 0.5f + 0.5f*r;
					h = 0.5f + 0.5f*r;
				}
			}
				scale.x = ptcl.scale_x * w;
				scale.y = ptcl.scale_y * h;
				
				
				float a;
				
			{
				float r = f;
				const float NEAR = 0.2f;
				// Alpha rises linearly to 1 by f = 0.2, then falls to 0 at f = 1. For example, f =
				// 0.6 gives 1 − 0.5 = 0.5.
				if(r < NEAR){
					r *= 5.0f;
					a = r;
				}else{
					r = (r-NEAR) * 1.25f;
					a = 1.0f-r;
				}
			}
				
				color.a = c.a * a;
				// Bits 16 and 17 of the random value decide whether the texture is mirrored
				// horizontally and vertically. A clear bit swaps the 0 and 1 coordinates.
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
				// When the global TRS is enabled, the local offset is scaled per axis by
				// global_parallel, and then it is rotated by rot_mat.
				if(enable_global_trs){
					pos.x = ptcl.pos.x * global_parallel.x;
					pos.y = ptcl.pos.y * global_parallel.y;
					pos.z = ptcl.pos.z * global_parallel.z;
				}else{
					pos = ptcl.pos;
				}
				
				rot_mat.GetRotate(out pos,ref pos);
				
				// pos is a local that is not passed to Rot2VecBB, so the offset added here is
				// taken off again below. SetVtxPos therefore receives the rotated offset without
				// global_pos.
				pos.x += global_pos.x;
				pos.y += global_pos.y;
				pos.z += global_pos.z;
				
				Vector3 vec0;
				Vector3 vec1;
				// Derives the quad's two edge vectors from the particle's roll. They are then
				// scaled by width and by height.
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
				
				if(update_color){
					SetVtxColor(_colors,idx,ref color);
				}else{
					SetVtxAlpha(_colors,idx,ref color);
				}
				// Each live slot counts once, and stopping here skips the scan of any free slots
				// that remain.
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
