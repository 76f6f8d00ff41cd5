/*
 * Runs a pool of 64 particle slots (four blocks of sixteen), where each slot owns four consecutive
 * vertices of one quad mesh. Each frame, Update(Camera,float) calls Emit. While the plug is
 * enabled and CanEmit allows, Emit spawns bursts of up to four particles every two frames in an
 * elliptical, lens-thick cloud, each moving outward. Emit then calls the private Update, which
 * ages live slots, frees expired ones, and moves the rest with fading speed. It also pulses their
 * size, fades alpha in and out, and writes their vertices, which are finally copied into the mesh.
 */
namespace eel {
	using UnityEngine;
	using rhyme;

	internal class EeL_btl_crumble01_km06_a05p1 : rymFXParticle2Base {
		class Ptcl {
			/// <summary>
			/// float.MaxValue marks a free slot. A negative value is the negated time the particle
			/// was overdue at spawn, which its first Update turns into its age.
			/// </summary>
			public float frame = float.MaxValue;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
		}
		class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx) {
				idx_top = idx;
				for(int i=0;i<16;i++) {
					ptcls[i] = new Ptcl();
				}
			}
		}
		Block[] m_blocks = new Block[4];
		public EeL_btl_crumble01_km06_a05p1() : base(1) {
		}
		public override void Init() {
			m_max_ptcl_num = 60;
			InitMesh(
				64,
				new UnityEngine.Color(
					0.502935F,
					0.502935F,
					0.491194F,
					1F
				) * m_plug.real_color,
				new Vector2[]{
					new Vector2(),
					new Vector2(),
					new Vector2(),
					new Vector2()
				}
			);
			for(int i=0;i<4;i++) {
				m_blocks[i] = new Block(i<<6);
			}
		}
		public override void Update(Camera camera,float elapsed_frame) {
			Emit(elapsed_frame,m_fx.GetCurFrame(),true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void Emit(float elapsed_frame,float cur_frame,bool enable_skip) {
			float skip_frame = cur_frame - m_plug.start;
			bool event_f = m_plug.IsEnable(cur_frame);
			if(event_f && CanEmit()) {
				// m_emit_frame is a countdown, and each burst adds 2, so one burst fires per two
				// frames and a long step catches up. Example: countdown 1 and a 5-frame step give
				// -4, so bursts run at overdue 4, 2 and 0, and the countdown ends at 2.
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0) {
					Vector3 pos = m_plug.transform.position;
					while(m_emit_frame <= 0) {
						float frame = skip_frame;
						float julian = frame / m_plug.frame_num;
						int loop = 4;
						float emit_frame = - m_emit_frame;
						for(;loop > 0;loop--) {
							float life = 45 + m_rand.GetFloatSymmetry(15);
							// A particle whose life is shorter than the burst's overdue time would
							// already be dead, so it is not spawned.
							if(emit_frame <= life) {
								Ptcl ptcl = null;
								// Round-robin search for a free slot starting at the stored
								// cursor, visiting at most 64 slots and wrapping from block 3 to
								// block 0. If every slot is taken, the particle is dropped by the
								// continue below.
								int find_x = m_find_x;
								int find_y = m_find_y;
								int count = 64;
								while(count > 0) {
									Block block = m_blocks[find_y];
									for(;find_x < 16;find_x++,count--) {
										if(block.ptcls[find_x].frame == float.MaxValue) {
											ptcl = block.ptcls[find_x];
											block.use_count++;
											m_active_num++;
											m_find_x = find_x+1;
											m_find_y = find_y;
											count = 0;
											break;
										}
									}
									find_x = 0;
									if(++find_y >= 4) {
										find_y = 0;
									}
								}
								// The next search starts at the first slot of the block after the
								// last one examined.
								m_find_x = find_x;
								m_find_y = find_y;
								if(ptcl == null) {
									continue;
								}
								ptcl.life = life;
								ptcl.frame = - emit_frame;
								ptcl.init_pos = pos;
								float sin,cos;
								rymSinCos.Get(m_rand.GetFloat(Mathf.PI),out sin,out cos);
								// The square root of the random radius spreads points evenly over
								// the ellipse's area, whose half-widths are 0.1 in x and 0.75 in
								// y.
								float length = rymUtil.FastSqrt(m_rand.GetFloat());
								ptcl.pos.x = 0.1F * length * sin;
								ptcl.pos.y = 0.75F * length * cos;
								// cos(length·π/2) is 1 at the centre and 0 at the rim. Together
								// with ±(1 − v²), which keeps the sign but pushes magnitudes
								// toward 1, this makes depth reach ±3 mid-cloud and 0 at the edge.
								length *= 0.5F*Mathf.PI;
								float sin2,cos2;
								rymSinCos.Get(length,out sin2,out cos2);
								length = m_rand.GetFloatSymmetry();
								if(length >= 0) {
									length = 1.0F - length * length;
								}
								else{
									length = -1.0F + length * length;
								}
								ptcl.pos.z = 3.0F * length * rymUtil.FastSqrt(cos2);
								float d = 0.5F*Mathf.PI + m_rand.GetFloatSymmetry(1.5F*Mathf.PI);
								rymUtil.QuaternionZXY(out ptcl.rot,d,0,0);
								// Velocity points away from the spawn centre, with each axis
								// jittered by up to ±π/6. Vector3.Normalize turns a near-zero
								// offset into zero, leaving that particle still.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(ref ptcl.speed,m_rand.GetFloatSymmetry(Mathf.PI/6),m_rand.GetFloatSymmetry(Mathf.PI/6),m_rand.GetFloatSymmetry(Mathf.PI/6));
								// One random factor feeds both axes, so each quad keeps its aspect
								// at 0.75 to 1.25 size.
								float scale = m_rand.GetFloatSymmetry(0.25F);
								length = 1.0F + scale;
								float width = 1.0F + scale;
								ptcl.scale_x = length;
								ptcl.scale_y = width;
								ptcl.unique = m_rand.GetUIntMax();
							}
						}
						m_emit_frame += 2;
					}
				}
			}
			Update(elapsed_frame);
		}
		void Update(float elapsed_frame) {
			Vector3 pos,scale,scale_decre,vx,vy,pp;
			Quaternion rot;
			rymMatrix3x3 mtx;
			bool is_scale = GetTRS(out pos,out rot,out scale,out mtx,out scale_decre,out vx,out vy);
			bool is_update = elapsed_frame > 0;
			Vector2 vua = new Vector2(0,0);
			Vector2 vub = new Vector2(1,1);
			Vector2 vu = new Vector2();
			Vector2 v1u = new Vector2();
			UnityEngine.Color real = m_plug.real_color;
			UnityEngine.Color col;
			col = new UnityEngine.Color();
			m_update_color = true;
			col.r = real.r * 0.502935F;
			col.g = real.g * 0.502935F;
			col.b = real.b * 0.491194F;
			bool is_color = m_plug.update_color || m_update_color;
			Quaternion qt;
			qt = new Quaternion();
			Vector3 vs1 = new Vector3(1,1,1);
			var uvs = m_uvs;
			var colors = m_colors;
			foreach(Block block in m_blocks) {
				if(block == null) {
					break;
				}
				if(block.use_count <= 0) {
					continue;
				}
				int count = block.use_count;
				for(int i=15;i>=0;i--) {
					Ptcl ptcl = block.ptcls[i];
					if(ptcl.frame == float.MaxValue) {
						continue;
					}
					int idx = block.idx_top + (i<<2);
					float maxf,frame;
					if(is_update) {
						if(ptcl.frame >= 0) {
							frame = elapsed_frame;
							ptcl.frame += frame;
						}
						else{
							// First update after spawn: the age becomes the saved overdue time,
							// and that same amount is this step's motion.
							frame = - ptcl.frame;
							ptcl.frame = frame;
						}
						if(ptcl.frame > ptcl.life) {
							ClearVtx(idx);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if(--count == 0) {
								break;
							}
							continue;
						}
						maxf = ptcl.frame;
						float julian = maxf / ptcl.life;
						// Equals 0.04·(1−j)², so speed falls from 0.04 per frame to zero at death.
						// At half life it is 0.01.
						float speed = 0.04F + -0.04F*(julian*(2.0F - julian));
						frame *= speed;
						ptcl.pos.x += ptcl.speed.x*frame; 
						ptcl.pos.y += ptcl.speed.y*frame; 
						ptcl.pos.z += ptcl.speed.z*frame;
					}
					else{
						maxf = ptcl.frame;
						float julian = maxf / ptcl.life;
					}
					qt = ptcl.rot;
					float scale_x , scale_y;
					// Size dips from 1 to 0.5 over the first tenth of life, then grows back to 1.
					// The factor 1.111111 is 1/0.9. Example: j = 0.55 gives 0.5, so scale 0.75.
					float j = maxf / ptcl.life;
					if(j < 0.1f) {
						j *= 10f;
						scale_x = 1.0F - (0.5F*j);
						scale_y = 1.0F - (0.5F*j);
					}
					else{
						j = (j-0.1f)*1.111111f;
						scale_x = 0.5F + (0.5F*j);
						scale_y = 0.5F + (0.5F*j);
					}
					vs1.x = ptcl.scale_x * scale_x;
					vs1.y = ptcl.scale_y * scale_y;
					float alpha;
					// Alpha rises over the first 20% of life, then falls linearly to zero. The
					// factor 1.25 is 1/0.8. Example: j = 0.6 gives 0.5.
					j = maxf / ptcl.life;
					if(j < 0.2f) {
						j = j * 5f;
						alpha = j;
					}
					else{
						j = (j - 0.2f) * 1.25f;
						alpha = 1f - j;
					}
					col.a = real.a * alpha;
					// Bits 16 and 17 of unique swap UV corners, mirroring the texture per
					// particle.
					if((ptcl.unique & 0x010000) == 0) {
						vu.x = vub.x;
						v1u.x = vua.x;
					}
					else{
						vu.x = vua.x;
						v1u.x = vub.x;
					}
					if((ptcl.unique & 0x020000) == 0) {
						vu.y = vub.y;
						v1u.y = vua.y;
					}
					else{
						vu.y = vua.y;
						v1u.y = vub.y;
					}
					if(is_scale) {
						pp.x = ptcl.pos.x * scale.x;
						pp.y = ptcl.pos.y * scale.y;
						pp.z = ptcl.pos.z * scale.z;
					}
					else{
						pp = ptcl.pos;
					}
					mtx.GetRotate(out pp,ref pp);
					pp.x += pos.x;
					pp.y += pos.y;
					pp.z += pos.z;
					Rot2VecBB(out vx,out vy,ref qt);
					pp.x -= pos.x;
					pp.y -= pos.y;
					pp.z -= pos.z;
					float length = vs1.x * scale.x;
					float width = vs1.y * scale.y;
					vx.x *= length;
					vx.y *= length;
					vx.z *= length;
					vy.x *= width;
					vy.y *= width;
					vy.z *= width;
					SetVtxPos(idx,ref pp,ref vx,ref vy);
					SetVtxUV(uvs,idx,ref vu,ref v1u);
					if(is_color) {
						SetVtxColor(colors,idx,ref col);
					}
					else{
						SetVtxAlpha(colors,idx,ref col);
					}
					if(--count == 0) {
						break;
					}
				}
			}
		}
	}
}
