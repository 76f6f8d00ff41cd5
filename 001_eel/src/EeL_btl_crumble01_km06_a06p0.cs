/*
 * Runs a 64-slot particle pool (four blocks of sixteen, four vertices per slot) that scatters
 * small flat quads across a rectangle around the plug. While the plug is enabled and CanEmit
 * allows, Emit spawns up to four particles every two frames. Each particle gets an outward speed,
 * a random spin and two drift vectors fixed from the plug's rotation and scale at spawn. The
 * private Update then ages each live slot and frees expired ones. For the rest, it moves them at
 * constant speed and adds the drift. It also shrinks them toward a fifth of their size and writes
 * vertices, which are then copied into the mesh.
 */
namespace eel {
	using UnityEngine;
	using rhyme;

	internal class EeL_btl_crumble01_km06_a06p0 : rymFXParticle2Base {
		class Ptcl {
			/// <summary>
			/// float.MaxValue marks a free slot. A negative value is the negated overdue time,
			/// which the first Update turns into age.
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
			/// <summary>
			/// Per-frame drift in world orientation, added as age × fv0.
			/// </summary>
			public Vector3 fv0;
			/// <summary>
			/// Per-frame change of that drift, added as its running sum age·(age+1)/2 × fv1.
			/// </summary>
			public Vector3 fv1;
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
		public EeL_btl_crumble01_km06_a06p0() : base(0) {
		}
		public override void Init() {
			m_max_ptcl_num = 60;
			InitMesh(
				64,
				new UnityEngine.Color(
					0.502935F,
					0.502935F,
					0.502935F,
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
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0) {
					Vector3 pos = m_plug.transform.position;
					Quaternion rot = m_plug.transform.rotation;
					rymMatrix3x3 mtx = new rymMatrix3x3();
					mtx.FromQuaternion(ref rot);
					Vector3 mod_scale = m_plug.transform.lossyScale;
					// If lossyScale is within 1e-6 of 1 on every axis, mod_scale.x is set to
					// float.MaxValue as a flag that the drift vectors need no scaling.
					if((UnityEngine.Mathf.Abs(1-mod_scale.x) < 1e-06F) &&
					   (UnityEngine.Mathf.Abs(1-mod_scale.y) < 1e-06F) &&
					   (UnityEngine.Mathf.Abs(1-mod_scale.z) < 1e-06F)) {
						mod_scale.x = float.MaxValue;
					}
					while(m_emit_frame <= 0) {
						float frame = skip_frame;
						float julian = frame / m_plug.frame_num;
						int loop = 4;
						// How many frames ago this burst was due. A particle with a shorter life
						// is skipped because it would already be dead.
						float emit_frame = - m_emit_frame;
						for(;loop > 0;loop--) {
							float life = 45 + m_rand.GetFloatSymmetry(15);
							if(emit_frame <= life) {
								Ptcl ptcl = null;
								// Round-robin search from the stored cursor over at most all 64
								// slots, wrapping from block 3 to 0. If the pool is full, the
								// particle is dropped.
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
								m_find_x = find_x;
								m_find_y = find_y;
								if(ptcl == null) {
									continue;
								}
								ptcl.life = life;
								// Stored negated so the first Update ages it by exactly the
								// overdue time.
								ptcl.frame = - emit_frame;
								ptcl.init_pos = pos;
								Vector3 f0;
								f0 = new Vector3();
								// Unrotated, fv0 is (0, 0.04, −0.04) and fv1 is (0, −0.002, 0).
								// This gives a steady drift up and back that is slowly pulled
								// down.
								mtx.GetRotate(out f0,0,0.04F,-0.04F);
								if(mod_scale.x != float.MaxValue) {
									f0.x *= mod_scale.x;
									f0.y *= mod_scale.y;
									f0.z *= mod_scale.z;
								}
								ptcl.fv0 = f0;
								Vector3 f1;
								f1 = new Vector3();
								mtx.GetRotate(out f1,0,-0.002F,0);
								if(mod_scale.x != float.MaxValue) {
									f1.x *= mod_scale.x;
									f1.y *= mod_scale.y;
									f1.z *= mod_scale.z;
								}
								ptcl.fv1 = f1;
								// Spawn offsets lie within ±2 in x and ±0.8 in y on the local z =
								// 0 plane.
								ptcl.pos.x = m_rand.GetFloatSymmetry(2.0F);
								ptcl.pos.y = m_rand.GetFloatSymmetry(0.8F);
								ptcl.pos.z = 0F;
								float d = m_rand.GetFloatSymmetry(2.0F*Mathf.PI);
								rymUtil.QuaternionZXY(out ptcl.rot,d,0,0);
								// Velocity points away from the centre with up to ±π/6 jitter per
								// axis. A near-zero offset normalizes to zero.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(ref ptcl.speed,m_rand.GetFloatSymmetry(Mathf.PI/6),m_rand.GetFloatSymmetry(Mathf.PI/6),m_rand.GetFloatSymmetry(Mathf.PI/6));
								// Width and height are drawn separately around 0.2, so quads vary
								// in aspect.
								float scale_x = 0.2F + m_rand.GetFloatSymmetry(0.125F);
								float scale_y = 0.2F + m_rand.GetFloatSymmetry(0.125F);
								ptcl.scale_x = scale_x;
								ptcl.scale_y = scale_y;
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
			// The tint keeps the plug's alpha, so these particles never fade; they only shrink.
			UnityEngine.Color col = new UnityEngine.Color(
				real.r * 0.502935F,
				real.g * 0.502935F,
				real.b * 0.502935F,
				real.a
			);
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
							// First update after spawn: age becomes the saved overdue time, which
							// is also this step's motion.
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
						// Constant speed of 0.04 per frame along the spawn direction, with no
						// slowdown.
						frame *= 0.04F;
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
					float j = maxf / ptcl.life;
					// Size follows 1 − 0.8·j², ending at 0.2 of the start. At half life it is 0.8.
					j *= j;
					scale_x = 1.0F - (0.8F*j);
					scale_y = 1.0F - (0.8F*j);
					vs1.x = ptcl.scale_x * scale_x;
					vs1.y = ptcl.scale_y * scale_y;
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
					// Drift uses the absolute age: age·fv0 + age·(age+1)/2·fv1, the total of a
					// velocity that gains fv1 each frame. Example with identity rotation and age
					// 40: y gets 40·0.04 − 820·0.002 = −0.04, so the rise has just been cancelled.
					float frame2 = ptcl.frame;
					pp.x += frame2 * ptcl.fv0.x;
					pp.y += frame2 * ptcl.fv0.y;
					pp.z += frame2 * ptcl.fv0.z;
					float speeda = ptcl.frame;
					float speedf = 0.5F * speeda * (speeda+1);
					pp.x += speedf * ptcl.fv1.x;
					pp.y += speedf * ptcl.fv1.y;
					pp.z += speedf * ptcl.fv1.z;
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
					if(--count == 0) {
						break;
					}
				}
			}
		}
	}
}
