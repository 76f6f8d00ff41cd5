/*
 * Drives a pooled sprite-particle emitter for a Unity effect. Update calls Emit, which spawns
 * batches on a fixed two-frame cadence while the plug is enabled and then calls Move; Update then
 * copies the vertex and UV arrays into the mesh. Particles sit in three blocks of sixteen slots,
 * and each slot owns one quad of four vertices. Emit fills free slots with a random offset, spin,
 * size and drift vectors, taking orientation and scale from the emitter at that moment. Move ages
 * every live particle, eases its outward motion, shrinks it, picks a frame from a 4x4 texture
 * atlas and writes its quad. Init must run before Update, because it builds the mesh and the
 * blocks.
 */
using UnityEngine;
using rhyme;

namespace eel {
    internal class EeL_btl_crumble01_km03_a06p1 : rymFXParticle2Base {
		/// <summary>
		/// Top-left UV corner of each cell in a 4x4 atlas, in row order from the top row (v 0.75)
		/// down; Move indexes it by age and adds 0.25 to reach the cell's far edge.
		/// </summary>
		static Vector2[] ms_uvs = {
			new Vector2( 0.0f, 0.75f),
			new Vector2( 0.25f, 0.75f),
			new Vector2( 0.5f, 0.75f),
			new Vector2( 0.75f, 0.75f),
			new Vector2( 0.0f, 0.5f),
			new Vector2( 0.25f, 0.5f),
			new Vector2( 0.5f, 0.5f),
			new Vector2( 0.75f, 0.5f),
			new Vector2( 0.0f, 0.25f),
			new Vector2( 0.25f, 0.25f),
			new Vector2( 0.5f, 0.25f),
			new Vector2( 0.75f, 0.25f),
			new Vector2( 0.0f, 0.0f),
			new Vector2( 0.25f, 0.0f),
			new Vector2( 0.5f, 0.0f),
			new Vector2( 0.75f, 0.0f),
		};
		class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// float.MaxValue marks a free slot: Emit claims only slots holding it, and Move writes
			/// it back when the particle dies.
			/// </summary>
			public float frame = float.MaxValue;
			public float life;
			public Vector3 speed;
			public  Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public Vector3 fv0;
			public Vector3 fv1;
		}
		class Block {
			public int use_count;
			public int idx_top;
			public Ptcl []ptcls = new Ptcl[16];
			public Block( int idx) {
				idx_top = idx;
				for(int i = 0; i < 16; i++) {
					ptcls[i] = new Ptcl();
				}
			}
		}

		Block []m_blocks = new Block[3];

        public EeL_btl_crumble01_km03_a06p1() : base(1) {
        }
        public override void Init() {
			m_max_ptcl_num = 45;
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Vector2 uv2 = new Vector2();
			Vector2 uv3 = new Vector2();
			Vector2[] uvs = {
				uv0,
				uv1,
				uv2,
				uv3,
			};
			InitMesh(16*3, new Color(1f,1f,1f,1f) *m_plug.real_color , uvs );
			for(int i = 0; i < 3; i++) {
				// Block i starts at vertex i*64, because each of its 16 quads takes 4 vertices;
				// Move addresses slot j at idx_top + 4*j.
				m_blocks[i] = new Block(i*(16*4));
			}
        }
        public override void Update(Camera camera, float elapsed_frame) {
			Emit(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
        void Emit(float elapsed_frame, float cur_frame, bool enable_skip ) {
			//エミッタ稼働
			float live_frame = cur_frame-m_plug.start;
			bool is_enable = m_plug.IsEnable(cur_frame);
			if(is_enable && CanEmit() ) {
				//エミット
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0f) {
					Vector3 pivot_pos = m_plug.transform.position;
					Quaternion ang = m_plug.transform.rotation;
					rymMatrix3x3 mat = new rymMatrix3x3();
					mat.FromQuaternion(ref ang);
					Vector3 scale = m_plug.transform.lossyScale;
					// A lossy scale within 1e-6 of one on every axis is flagged by setting scale.x
					// to float.MaxValue, so fv0 and fv1 skip per-axis scaling below.
					if(Mathf.Abs(1f-scale.x)< 1e-06f && Mathf.Abs(1f-scale.y)< 1e-06f && Mathf.Abs(1f-scale.z)< 1e-06f) {
						scale.x = float.MaxValue;
					}
					// Each pass emits one batch and pushes the timer forward by 2 frames, so a
					// long frame catches up on every missed batch; for example, -5 runs passes at
					// -5, -3 and -1 and ends at 1.
					while(m_emit_frame <= 0f) {
						float emit_live_frame = live_frame;
						float t = emit_live_frame/m_plug.frame_num;
						int emit_num = 2;
						// Frames since this batch was due; it becomes the particle's negative
						// starting frame, which Move uses to fast-forward the particle by that
						// amount.
						float align_emit_frame = -m_emit_frame;
						while(emit_num > 0) {
							float life = 60f  + m_rand.GetFloatSymmetry(15f);
							if(align_emit_frame > life) {
								--emit_num;
								continue;
							}
							//パーティクル出現時パラメータ
							Ptcl ptcl = null;
							int search_x = m_find_x;
							int search_y = m_find_y;
							// Scans at most all 48 slots from the saved cursor, wrapping from the
							// last block to the first; if every slot is busy the particle is
							// dropped.
							int search_num = 48;
							while(search_num > 0) {
								Block blk = m_blocks[search_y];
								while(search_x < 16) {
									if(blk.ptcls[search_x].frame == float.MaxValue) {
										ptcl = blk.ptcls[search_x];
										blk.use_count++;
										++m_active_num;
										m_find_x = (search_x+1);
										m_find_y = search_y;
										search_num = 0;
										break;
									}
									++search_x;
									--search_num;
								}
								search_x = 0;
								if(++search_y >= 3) { search_y = 0; }
							}
							m_find_x = search_x;
							m_find_y = search_y;
							if(ptcl == null) {
								--emit_num;
								continue;
							}
							ptcl.life = life;
							ptcl.frame = -align_emit_frame;
							ptcl.init_pos = pivot_pos;
							// Drift vectors are rotated by the emitter rotation at emission time,
							// so later turns of the emitter do not bend particles that are already
							// out.
							mat.GetRotate(out ptcl.fv0 , 0.0f,0.04f,-0.04f );
							if(scale.x != float.MaxValue) {
								ptcl.fv0.x *= scale.x;
								ptcl.fv0.y *= scale.y;
								ptcl.fv0.z *= scale.z;
							}
							mat.GetRotate(out ptcl.fv1 , 0.0f,-0.002f,0.0f );
							if(scale.x != float.MaxValue) {
								ptcl.fv1.x *= scale.x;
								ptcl.fv1.y *= scale.y;
								ptcl.fv1.z *= scale.z;
							}
							ptcl.pos.x = m_rand.GetFloatSymmetry(0.5f);
							ptcl.pos.y = m_rand.GetFloatSymmetry(0.5f);
							ptcl.pos.z = 0f;
							float rotZ = m_rand.GetFloatSymmetry(Mathf.PI*2f);
							rymUtil.QuaternionZXY(out ptcl.rot, rotZ, 0f, 0f );
							// Speed points outward along the start offset and is then turned by up
							// to ±30 degrees on each axis; Unity's Normalize turns a near-zero
							// offset into a zero vector.
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(Mathf.PI/6f), m_rand.GetFloatSymmetry(Mathf.PI/6f), m_rand.GetFloatSymmetry(Mathf.PI/6f) );
							float scalex;
							scalex = 0.25f + m_rand.GetFloatSymmetry(0.125f);
							float scaley;
							scaley = 0.25f + m_rand.GetFloatSymmetry(0.125f);
							ptcl.scale_x = scalex;
							ptcl.scale_y = scaley;
							ptcl.unique = m_rand.GetUIntMax();
							--emit_num;
						}
						m_emit_frame += 2f;
					}
				}
			}
			//粒子稼働
			Move(elapsed_frame);
		}

		void Move(float elapsed_frame) {
			Vector3 loc_scale;
			Vector3 scale;
			Vector3 pos;
			Vector3 vx;
			Vector3 vy;
			Quaternion rot;
			rymMatrix3x3 rot_mat;
			bool use_trs = GetTRS(out loc_scale, out rot, out scale, out rot_mat, out pos, out vx, out vy );
			bool is_elapsed = elapsed_frame > 0f;
			Vector2 uv0 = new Vector2(0.0f, 0.0f);
			Vector2 uv1 = new Vector2(1.0f, 1.0f);
			Vector2 uv_min = new Vector2();
			Vector2 uv_max = new Vector2();
			Color mp_color = new Color(m_plug.real_color.r,m_plug.real_color.g,m_plug.real_color.b,m_plug.real_color.a);
			bool update_color = m_plug.update_color || m_update_color;
			Quaternion tmp_rot;
			Vector3 ret_scale = new Vector3(1.0f, 1.0f, 1.0f);
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;
			foreach(Block blk in m_blocks) {
				if(blk == null) {
					break;
				}
				if(blk.use_count <= 0) {
					continue;
				}
				int n = blk.use_count;
				for(int j = 15; j >= 0; --j) {
					Ptcl ptcl = blk.ptcls[j];
					if(ptcl.frame == float.MaxValue) {
						continue;
					}
					int idx = blk.idx_top + (j<<2);
					float p;
					float elapsed_live;
					if(is_elapsed) {
						// A negative frame means a late catch-up particle: it jumps straight to
						// the age it is owed instead of adding this frame's elapsed time.
						if(ptcl.frame >= 0f) {
							elapsed_live = elapsed_frame;
							ptcl.frame += elapsed_live;
						} else {
							elapsed_live = -ptcl.frame;
							ptcl.frame = elapsed_live;
						}
						// Past its life, the particle's quad is cleared and its slot freed, which
						// keeps use_count and m_active_num in step with the slots in use.
						if(ptcl.frame > ptcl.life) {
							ClearVtx(idx);
							ptcl.frame = float.MaxValue;
							blk.use_count--;
							--m_active_num;
							if(--n == 0) {
								break;
							}
							continue;
						}
						float live = ptcl.frame-0f;
						p = live/ptcl.life;
						float val;
						float p00 = p;
						// Ease-out: p00 = p(2-p) rises from 0 to 1, so the speed factor
						// 0.04(1-p00) falls from 0.04 to 0; at p 0.5, p00 is 0.75 and the factor
						// is 0.01.
						p00 = -p00*(p00-2f);
						val = 0.04f + -0.04f*p00;
						elapsed_live *= val;
						ptcl.pos.x = ptcl.pos.x + ptcl.speed.x*elapsed_live;
						ptcl.pos.y = ptcl.pos.y + ptcl.speed.y*elapsed_live;
						ptcl.pos.z = ptcl.pos.z + ptcl.speed.z*elapsed_live;
					} else {
						float live = ptcl.frame - 0f;
						p = live/ptcl.life;
					}
					tmp_rot = ptcl.rot;
{
	// Size shrinks as 1-0.8p², from full size at birth to a fifth at death; p 0.5 gives 0.8, which
	// is then multiplied by the particle's own random scale.
	ret_scale.x = 1f+-0.8f*(
		((p)*(p))
	);
	ret_scale.y = 1f+-0.8f*(
		((p)*(p))
	);
}

ret_scale.x = ptcl.scale_x * ret_scale.x ;
ret_scale.y = ptcl.scale_y * ret_scale.y ; 
					// Bits 16 and 17 of the particle's random value choose whether the sprite is
					// mirrored horizontally and vertically; a clear bit swaps min and max.
					if((ptcl.unique & 65536u) == 0) {
						uv_min.x = uv1.x;
						uv_max.x = uv0.x;
					} else {
						uv_min.x = uv0.x;
						uv_max.x = uv1.x;
					}
					if((ptcl.unique & 131072u) == 0) {
						uv_min.y = uv1.y;
						uv_max.y = uv0.y;
					} else {
						uv_min.y = uv0.y;
						uv_max.y = uv1.y;
					}
						// Frame index comes from age, stepping through the 16 cells once every 32
						// frames and wrapping after that; frame 16 gives 0.5, index 7 and cell
						// (0.75, 0.5).
						float tu_val = ptcl.frame*0.03125f;
						if(tu_val > 1.0f) {
							tu_val = tu_val%1.0f;
						}
						uint uv_index = (uint)(15.999f*(tu_val));

					if((ptcl.unique & 65536u) == 0) {
						// In the mirrored case min becomes cell + 0.25 and max becomes the cell's
						// near edge; a cell u of 0.5 gives min 0.75 and max 0.5.
						uv_min.x = uv_min.x - (1f-ms_uvs[uv_index].x) +(0.25f);
						uv_max.x = uv_min.x -(0.25f);
					} else {
						uv_min.x = ms_uvs[uv_index].x + uv_min.x;
						uv_max.x = uv_min.x +(0.25f);
					}
					if((ptcl.unique & 131072u) == 0) {
						uv_min.y = uv_min.y - (1f-ms_uvs[uv_index].y) +(0.25f);
						uv_max.y = uv_min.y -(0.25f);
					} else {
						uv_min.y = ms_uvs[uv_index].y + uv_min.y;
						uv_max.y = uv_min.y +(0.25f);
					}
					if(use_trs) {
						pos.x = ptcl.pos.x*scale.x;
						pos.y = ptcl.pos.y*scale.y;
						pos.z = ptcl.pos.z*scale.z;
					} else {
						pos = ptcl.pos;
					}
					rot_mat.GetRotate(out pos, ref pos);
					pos.x = pos.x + loc_scale.x;
					pos.y = pos.y + loc_scale.y;
					pos.z = pos.z + loc_scale.z;
					
					float t;
					t = ptcl.frame;
					pos.x = pos.x + t*ptcl.fv0.x;
					pos.y = pos.y + t*ptcl.fv0.y;
					pos.z = pos.z + t*ptcl.fv0.z; 
					float t2;
					// t2 = f(f+1)/2 adds fv1 once per elapsed frame, giving constant acceleration;
					// frame 10 adds 55 times fv1 on top of 10 times fv0.
					t2 = ptcl.frame*0.5f*(ptcl.frame+1);
					pos.x = pos.x + t2*ptcl.fv1.x;
					pos.y = pos.y + t2*ptcl.fv1.y;
					pos.z = pos.z + t2*ptcl.fv1.z;
					Rot2VecBB(out vx, out vy, ref tmp_rot);
					pos.x -= loc_scale.x;
					pos.y -= loc_scale.y;
					pos.z -= loc_scale.z;
				float sx;
				float sy;
				sx = ret_scale.x*scale.x;
				sy = ret_scale.y*scale.y;
				vx.x *= sx;
				vx.y *= sx;
				vx.z *= sx;
				vy.x *= sy;
				vy.y *= sy;
				vy.z *= sy;						
					SetVtxPos(idx, ref pos, ref vx, ref vy);
					rymFXParticle2Base.SetVtxUV(uvs, idx, ref uv_min, ref uv_max );
					if(update_color) { 
						rymFXParticle2Base.SetVtxColor(colors, idx, ref mp_color );
					}
					// Stop once the last live particle in this block has been drawn.
					if(--n == 0) {
						break;
					}
				}
			}
		}
	}
}
