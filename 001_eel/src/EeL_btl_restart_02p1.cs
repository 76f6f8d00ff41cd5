/*
 * Drives a pooled billboard effect drawn from the UV tile spanning u 0.25 to 0.5 and v 0 to 0.25.
 * On each Update, UpdateParticleData spends the elapsed frames against the m_emit_frame countdown
 * and takes a free slot from the one 16-slot Block every 200 frames while the emitter is enabled.
 * UpdateParticle then advances every live slot, releases it beyond frame 150 and rebuilds its quad
 * in m_verts and m_colors. INVALID_FRAME in a slot's frame marks it as free. Size, colour and
 * alpha each follow curves of the particle's own age.
 */
using UnityEngine;
using UnityEngine.UI;
using rhyme;

namespace eel{
	class EeL_btl_restart_02p1 : rymFXParticle2Base{
		public EeL_btl_restart_02p1() : base(1){
			;
		}
		public override void Init(){
			m_max_ptcl_num = 1;
			Vector2[] uvs = new Vector2[]{new Vector2(0.25f,0.0f),
				new Vector2(0.5f,0.0f),
				new Vector2(0.25f,0.25f),
				new Vector2(0.5f,0.25f),};
			base.InitMesh(16,new Color(1.0f,1.0f,1.0f,1.0f)*m_plug.real_color,uvs);
			for(int i=0;i<1;i++){
				m_blocks[i] = new Block(i*64);
			}
		}
		public override void Update(Camera camera,float elapsed_frame){
			// The vertex pass comes after emission so a slot claimed now is drawn now; the mesh
			// only sees m_verts changes when the array is assigned back here.
			this.UpdateParticleData(elapsed_frame,m_fx.GetCurFrame());
			m_mesh.vertices = m_verts;
		}
		private void UpdateParticleData(float elapsed_frame,float cur_frame,bool enable_skip=true){
			float start_frame = cur_frame - m_plug.start; // current emitter frame
			bool enable_emitter = m_plug.IsEnable(cur_frame); // emitter is enable?
			if(enable_emitter && this.CanEmit()){
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0){
					Vector3 emit_pos = m_plug.transform.position;
					while(m_emit_frame <= 0){
						float offset_frame =                 start_frame;
						float anime_time = offset_frame / m_plug.frame_num;
						float emit_offset = -m_emit_frame;
						// An overdue spawn older than the 150-frame life is skipped and only the
						// timer is pushed on; a timer of -90 still spawns, giving a particle
						// already 90 frames old.
						if(emit_offset > 150.0f){ m_emit_frame += 200.0f; continue; }
					// search item
						Ptcl p = null;
						int   find_x = m_find_x;
						int   find_y = m_find_y;
						int   find_num = 16;
						// Tries up to 16 slots from the saved cursor, wrapping over the single
						// block; the first INVALID_FRAME slot is taken and both counters rise.
						while(find_num > 0){
							Block temp_block = m_blocks[find_y];
							while(find_x < 16){
								if(temp_block.ptcls[find_x].frame == rymFXParticle2Base.INVALID_FRAME){
									p = temp_block.ptcls[find_x];
									temp_block.use_count++;
									m_active_num++;
									m_find_x = find_x+1; m_find_y = find_y;
									find_num = 0;
									break;
								}
								find_x++; find_num--;
							}
							find_x = 0;
							if(++find_y >= 1){
								find_y = 0;
							}
						}
						m_find_x = find_x;
						m_find_y = find_y;
						// If no slot is free the timer still has to move on, or the loop would
						// never exit.
						if(p == null){ m_emit_frame += 200.0f; continue; }
					// initialize
						p.frame = -emit_offset;
						p.init_pos = emit_pos;
						p.pos.x = p.pos.y = p.pos.z = 0.0f;
						m_emit_frame += 200.0f;
					}
				}
			}
			this.UpdateParticle(elapsed_frame);
		}
		private class Ptcl{
			public Vector3 pos = new Vector3();
			public Vector3 init_pos = new Vector3();
			public float   frame = rymFXParticle2Base.INVALID_FRAME;
		}
		private class Block{
			public int  use_count;
			public int  idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx){
				this.idx_top = idx;
				for(int i=0;i<16;i++){
					ptcls[i] = new Ptcl();
				}
			}
		}
		private Block[] m_blocks = new Block[1];
		private void UpdateParticle(float elapsed_frame){
			Vector3 t, p, s, x, y;
			Quaternion q;
			rymMatrix3x3 rot;
			bool has_scl = this.GetTRS(out t,out q,out s,out rot,out p,out x,out y);
			bool  move = elapsed_frame > 0;
			Color color = m_plug.real_color, temp_color = new Color();
			m_update_color = true; // always update color
			Vector3 vec1p = new Vector3(1.0f,0.0f,0.0f); // default local vec1
			Vector3 vec2p = new Vector3(0.0f,1.0f,0.0f); // default local vec2
			Vector3 scale = new Vector3(1.0f,1.0f,1.0f);
			foreach(Block b in m_blocks){
				if(b == null){ break; }
				if(b.use_count > 0){
					int count = b.use_count;
					for(int i=15;i>=0;i--){
						Ptcl p_ptcl = b.ptcls[i];
						if(p_ptcl.frame != rymFXParticle2Base.INVALID_FRAME){
							int vtx_idx = b.idx_top+(i<<2);
							float anm_time;
							if(move){
								float add_frame =               elapsed_frame;
								if(p_ptcl.frame >= 0.0f){
									p_ptcl.frame  += add_frame;
								}else{
									add_frame     = -p_ptcl.frame      ;
									p_ptcl.frame  = add_frame          ;
								}
								// A particle older than 150 frames clears its four vertices and
								// goes back to the pool; count is lowered too so the early break
								// still fires.
								if(p_ptcl.frame > 150.0f){
									ClearVtx(vtx_idx);
									p_ptcl.frame = rymFXParticle2Base.INVALID_FRAME;
									b.use_count--;
									m_active_num--;
									if(--count == 0){ break; }
									continue;
								}
								float ptcl_step_frame = p_ptcl.frame;
								anm_time = ptcl_step_frame * 0.006667f;
							}else{
								float ptcl_step_frame = p_ptcl.frame;
								anm_time = ptcl_step_frame * 0.006667f;
							}
							// Fresh unit axes are needed for each particle, since the lines below
							// scale them in place.
							vec1p = new Vector3(1.0f,0.0f,0.0f);
							vec2p = new Vector3(0.0f,1.0f,0.0f);
							switch(0){ // curve
							default:{ // scale
								float prm_l_0 = anm_time;
								float curve_x, curve_y;
								// anm_time is the age times 0.006667, so 0.1 is near frame 15.
								// Over that span the factor drops linearly from 20 to 1, taking
								// the edge from 1800 to 90 units (945 halfway), and then it holds
								// at 90.
								if(prm_l_0 < 0.1f){
									prm_l_0 *= 10.0f;
									curve_x = 20.0f + -19.0f * prm_l_0;
									curve_y = 20.0f + -19.0f * prm_l_0;
								}else{
									prm_l_0 = (prm_l_0 - 0.1f) * 1.111111f;
									curve_x = 1.0f;
									curve_y = 1.0f;
								}
								scale.x = 90.0f * curve_x;
								scale.y = 90.0f * curve_y;
							}
							break;
							}
							{ // color
								float r, g, b_;
								float prm_l_1 = anm_time;
								// Colour is piecewise: zero up to (0.252446, 0, 0.502935) by
								// anm_time 0.1, then on to (0.502935, 0.189824, 1.0) by 0.25,
								// about frame 37.5, then constant. Each piece starts where the
								// previous one ends.
								if(prm_l_1 < 0.1f){
									prm_l_1 *= 10.0f;
									r = 0.252446f * prm_l_1;
									g = 0.0f * prm_l_1;
									b_ = 0.502935f * prm_l_1;
								}else if(prm_l_1 < 0.25f){
									prm_l_1 = (prm_l_1 - 0.1f) * 6.666667f;
									r = 0.252446f + 0.250489f * prm_l_1;
									g = 0.0f + 0.189824f * prm_l_1;
									b_ = 0.502935f + 0.497065f * prm_l_1;
								}else{
									prm_l_1 = (prm_l_1 - 0.25f) * 1.333333f;
									r = 0.502935f;
									g = 0.189824f;
									b_ = 1.0f;
								}

								temp_color.r = color.r * r;
								temp_color.g = color.g * g;
								temp_color.b = color.b * b_;
							}
							{ // alpha
								float a;
								float prm_l_2 = anm_time;
								if(prm_l_2 < 0.1f){
									prm_l_2 *= 10.0f;
									a = 0.0f + 1.0f * prm_l_2;
								}else{
									prm_l_2 = (prm_l_2 - 0.1f) * 1.111111f;
									a = 1.0f + 0.0f * prm_l_2;
								}

								temp_color.a = color.a * a;
							}
							if(has_scl){
								p.x = p_ptcl.pos.x * s.x;
								p.y = p_ptcl.pos.y * s.y;
								p.z = p_ptcl.pos.z * s.z;
							}else{
								p = p_ptcl.pos;
							}
							rot.GetRotate(out p,ref p);
							Rot2Vec(ref vec1p,ref vec2p,ref rot);
							p.x += t.x;
							p.y += t.y;
							p.z += t.z;
							p.x -= t.x;
							p.y -= t.y;
							p.z -= t.z;
							// Effect scale s multiplies the curve size per axis before the edge
							// vectors are stretched.
							float scl_x = scale.x * s.x;
							float scl_y = scale.y * s.y;
							vec1p.x *= scl_x; vec1p.y *= scl_x; vec1p.z *= scl_x;
							vec2p.x *= scl_y; vec2p.y *= scl_y; vec2p.z *= scl_y;
							SetVtxPos(vtx_idx,ref p,ref vec1p,ref vec2p);
							rymFXParticle2Base.SetVtxColor(m_colors,vtx_idx,ref temp_color);
							if(--count == 0){ break; }
						}
					}
				}
			}
		}

	}
}
