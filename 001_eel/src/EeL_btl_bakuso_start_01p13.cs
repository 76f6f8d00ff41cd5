/*
 * Drives a camera-facing particle effect: while the plug is enabled and CanEmit allows, it spawns
 * one quad every 4 frames at the plug's transform, then shrinks and recolours each quad over 30
 * frames before freeing it. Update runs L_draw_control, which fills free slots of the single
 * 16-slot block and then calls L_update_ptcls to rewrite vertex positions, UVs and colours. Only
 * after that does Update push m_verts and m_uvs to the mesh. A slot is free when its frame equals
 * float.MaxValue, and the block's use_count and m_active_num must change together with that
 * marker.
 */
using UnityEngine;
using PRJUtil;
using rhyme;

namespace eel
{
	internal class EeL_btl_bakuso_start_01p13 : rymFXParticle2Base
	{
		/// <summary>
		/// Per-quad state: frame is the age, float.MaxValue while the slot is free and negative
		/// right after emission to carry catch-up time; unique holds random bits used for UV
		/// mirroring.
		/// </summary>
		class Ptcl {
			public Vector3 pos = new Vector3();
			public float frame = float.MaxValue;
			public Vector3 init_pos = new Vector3();
			public rymMatrix3x3 init_rot = new rymMatrix3x3();
			public uint unique;
		}
		/// <summary>
		/// Group of 16 slots whose quads start at vertex idx_top, four vertices each; use_count
		/// counts occupied slots so the update loop can stop early.
		/// </summary>
		class Block {
			public Block(int idx) {
				idx_top = idx;

				for(int i = 0; i < 16; i++) {
					ptcls[i] = new Ptcl();
				}
			}

			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
		}

		private Block[] m_blocks = new Block[1];	//!<ブロック

		public EeL_btl_bakuso_start_01p13()
			:base(18)
		{
		}

		public override void Init() {
			// m_max_ptcl_num is 7, while InitMesh reserves 16 quads, one per slot of the single
			// block.
			m_max_ptcl_num = 7;
			Vector2[] uvs = new Vector2[4];
			base.InitMesh(16, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);

			for(int i = 0; i < 1; i++) {
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame) {
			L_draw_control(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void L_draw_control(float elapsed_frame, float cur_frame, bool enable_skip) {
			bool enable = m_plug.IsEnable(cur_frame);
			if(enable && base.CanEmit()) {
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0.0f) {
					Vector3 emit_pos = m_plug.transform.position;
					Quaternion emit_q = m_plug.transform.rotation;
					rymMatrix3x3 emit_rot = new rymMatrix3x3();
					emit_rot.FromQuaternion(ref emit_q);
					// Emits once for each 4-frame step the timer has fallen past zero, so one long
					// frame can emit several; e.g. timer 2 with elapsed 10 becomes -8 and emits at
					// overshoots 8, 4 and 0, ending at 4.
					for(; m_emit_frame <= 0.0f; m_emit_frame += 4.0f) {
						float over_frame = -m_emit_frame;
						// An overshoot beyond the 30-frame life would already be dead, so that
						// step emits nothing but still uses up its 4 frames.
						if(over_frame <= 30.0f) {
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// Scans at most 16 slots from the stored cursor, wrapping across
							// blocks; if none is free the emission is dropped.
							int rest = 16;
							while(rest > 0) {
								Block block = m_blocks[find_y];
								while(find_x < 16) {
									if(block.ptcls[find_x].frame == float.MaxValue) {
										ptcl = block.ptcls[find_x];
										block.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										rest = 0;
										break;
									}
									find_x++;
									rest--;
								}
								find_x = 0;
								if(++find_y >= 1) {
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							if(ptcl == null) {
								continue;
							}
							// Stored negated so L_update_ptcls ages it by exactly the overshoot on
							// its first step instead of by elapsed_frame.
							ptcl.frame = -over_frame;
							ptcl.init_pos = emit_pos;
							ptcl.init_rot = emit_rot;
							ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0.0f;
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				}
			}
			L_update_ptcls(elapsed_frame);
		}

		private void L_update_ptcls(float elapsed_frame) {
			Vector3 trs_pos, trs_scale, pos, vec_x, vec_y;
			Quaternion trs_rot;
			rymMatrix3x3 trs_mtx;
			bool use_scale = base.GetTRS(out trs_pos, out trs_rot, out trs_scale, out trs_mtx, out pos, out vec_x, out vec_y);
			bool advance = elapsed_frame > 0.0f;
			Vector2 uv_min = new Vector2(0.0f, 0.0f);
			Vector2 uv_max = new Vector2(1.0f, 1.0f);
			Vector2 uv0 = new Vector2();
			Vector2 uv1 = new Vector2();
			Color base_color = m_plug.real_color;
			Color color = new Color();
			m_update_color = true;
			color.a = base_color.a;
			Vector3 bill_x, bill_y;
			// Quad axes come from the camera rotation, so every quad faces the camera.
			Quaternion bill_rot = rymFXObject._cam_rot * new Quaternion(0.0f, 0.0f, 0.0f, 1.0f);
			base.Rot2Vec(out bill_x, out bill_y, ref bill_rot);
			Vector3 scale = new Vector3(1.0f, 1.0f, 1.0f);
			Vector2[] uvs = m_uvs;
			Color[] colors = m_colors;

			foreach(Block block in m_blocks) {
				if(block == null) {
					break;
				}
				if(block.use_count <= 0) {
					continue;
				}
				// rest counts live particles still to visit, so the walk down from slot 15 stops
				// after the last one.
				int rest = block.use_count;
				for(int i = 15; i >= 0; i--) {
					Ptcl ptcl = block.ptcls[i];
					if(ptcl.frame == float.MaxValue) {
						continue;
					}
					int vtx = block.idx_top + (i << 2);
					float t;
					// With no elapsed time, particles are redrawn without aging or retiring.
					if(advance) {
						if(ptcl.frame >= 0.0f) {
							ptcl.frame += elapsed_frame;
						} else {
							ptcl.frame = -ptcl.frame;
						}
						if(ptcl.frame > 30.0f) {
							base.ClearVtx(vtx);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if(--rest == 0) {
								break;
							}
							continue;
						}
					}
					// Multiplying by 0.033333 maps the 30-frame life onto t from 0 to 1.
					t = ptcl.frame * 0.033333f;

					vec_x = bill_x;
					vec_y = bill_y;

					float st = t;
					// Ease-out curve -t(t-2) gives 0 at t=0, 0.75 at t=0.5 and 1 at t=1, so the
					// quad shrinks fast at first, from 250x200 to 25x20.
					st = -st * (st - 2.0f);
					float sx = 1.0f + -0.9f * st;
					float sy = 1.0f + -0.9f * st;
					scale.x = 250.0f * sx;
					scale.y = 200.0f * sy;

					float cr, cg, cb;
					float ct = t;
					// Three linear phases scale the plug colour: all channels rise 0 to 1 until
					// t=0.2, then green falls to 0.502935 and blue to 0 by t=0.5, then red and
					// green fall to 0 by t=1; alpha stays the plug alpha.
					if(ct < 0.2f) {
						ct *= 5.0f;
						cr = ct;
						cg = ct;
						cb = ct;
					} else if(ct < 0.5f) {
						ct = (ct - 0.2f) * 3.333333f;
						cr = 1.0f;
						cg = 1.0f + -0.497065f * ct;
						cb = 1.0f - ct;
					} else {
						ct = (ct - 0.5f) * 2.0f;
						cr = 1.0f - ct;
						cg = 0.502935f + -0.502935f * ct;
						cb = 0.0f;
					}
					color.r = base_color.r * cr;
					color.g = base_color.g * cg;
					color.b = base_color.b * cb;

					// Bits 16 and 17 of the random value mirror the texture horizontally and
					// vertically per particle.
					if((ptcl.unique & 0x10000u) == 0u) {
						uv0.x = uv_max.x;
						uv1.x = uv_min.x;
					} else {
						uv0.x = uv_min.x;
						uv1.x = uv_max.x;
					}
					if((ptcl.unique & 0x20000u) == 0u) {
						uv0.y = uv_max.y;
						uv1.y = uv_min.y;
					} else {
						uv0.y = uv_min.y;
						uv1.y = uv_max.y;
					}

					if(use_scale) {
						pos.x = ptcl.pos.x * trs_scale.x;
						pos.y = ptcl.pos.y * trs_scale.y;
						pos.z = ptcl.pos.z * trs_scale.z;
					} else {
						pos = ptcl.pos;
					}
					// The local offset, which stays zero in this effect, is rotated by the emit
					// rotation, placed at the emit position, then made relative to the effect's
					// transform position.
					ptcl.init_rot.GetRotate(out pos, ref pos);
					pos.x = pos.x + ptcl.init_pos.x;
					pos.y = pos.y + ptcl.init_pos.y;
					pos.z = pos.z + ptcl.init_pos.z;
					pos.x = pos.x - trs_pos.x;
					pos.y = pos.y - trs_pos.y;
					pos.z = pos.z - trs_pos.z;

					float scale_x = scale.x * trs_scale.x;
					float scale_y = scale.y * trs_scale.y;
					vec_x.x = vec_x.x * scale_x;
					vec_x.y = vec_x.y * scale_x;
					vec_x.z = vec_x.z * scale_x;
					vec_y.x = vec_y.x * scale_y;
					vec_y.y = vec_y.y * scale_y;
					vec_y.z = vec_y.z * scale_y;

					base.SetVtxPos(vtx, ref pos, ref vec_x, ref vec_y);
					SetVtxUV(uvs, vtx, ref uv0, ref uv1);
					SetVtxColor(colors, vtx, ref color);
					if(--rest == 0) {
						break;
					}
				}
			}
		}
	}
}
