/*
 * Emits particles on an ellipse around the plug's transform; each flies outward at a slowing speed
 * and is pushed by a constant rotated acceleration. Each also turns at a random z angle and steps
 * through a 4x4 texture atlas over a random life near 32 frames. Launch speed and emission spacing
 * both depend on how far the plug is through its frames. L_draw_control fills free slots across
 * two 16-slot blocks, then calls L_update_ptcls to move, age and redraw them, after which Update
 * pushes vertices and UVs to the mesh. A slot is free when frame is float.MaxValue, and use_count
 * and m_active_num follow that marker.
 */
using UnityEngine;
using System;
using PRJUtil;
using rhyme;

namespace eel
{
	internal class EeL_btl_bakuso_start_01p14 : rymFXParticle2Base
	{
		/// <summary>
		/// Per-particle state: frame is the age (float.MaxValue when free, negative just after
		/// emission) and life the random lifetime. speed is the outward direction times launch
		/// speed, fv0 the per-frame acceleration in world space, and w0/w1 the speed weight at
		/// birth and at death.
		/// </summary>
		class Ptcl {
			public Vector3 pos = new Vector3();
			public float frame = float.MaxValue;
			public Vector3 init_pos = new Vector3();
			public rymMatrix3x3 init_rot = new rymMatrix3x3();
			public float life;
			public Vector3 speed = new Vector3();
			public Quaternion rot = new Quaternion();
			public float scale_x;
			public float scale_y;
			public uint unique;
			public Vector3 fv0 = new Vector3();
			public float w0;
			public float w1;
		}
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

		private Block[] m_blocks = new Block[2];	//!<ブロック

		public EeL_btl_bakuso_start_01p14()
			:base(19)
		{
		}

		/// <summary>
		/// Lower-left corners of the 16 cells of a 4x4 atlas in 0.25 steps, left to right with the
		/// top row first; index 5 is the cell spanning x 0.25 to 0.5 and y 0.5 to 0.75.
		/// </summary>
		static private Vector2[] ms_uvs = {
			new Vector2(0.0f, 0.75f),
			new Vector2(0.25f, 0.75f),
			new Vector2(0.5f, 0.75f),
			new Vector2(0.75f, 0.75f),
			new Vector2(0.0f, 0.5f),
			new Vector2(0.25f, 0.5f),
			new Vector2(0.5f, 0.5f),
			new Vector2(0.75f, 0.5f),
			new Vector2(0.0f, 0.25f),
			new Vector2(0.25f, 0.25f),
			new Vector2(0.5f, 0.25f),
			new Vector2(0.75f, 0.25f),
			new Vector2(0.0f, 0.0f),
			new Vector2(0.25f, 0.0f),
			new Vector2(0.5f, 0.0f),
			new Vector2(0.75f, 0.0f)
		};

		public override void Init() {
			m_max_ptcl_num = 24;
			Vector2[] uvs = new Vector2[4];
			base.InitMesh(16*2, new Color(1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color, uvs);

			for(int i = 0; i < 2; i++) {
				// Block i's quads start at vertex i*64, because 16 quads of 4 vertices fill 64
				// vertices; block 1 starts at 64.
				m_blocks[i] = new Block(i * 64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame) {
			L_draw_control(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void L_draw_control(float elapsed_frame, float cur_frame, bool enable_skip) {
			float local_frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable(cur_frame);
			if(enable && base.CanEmit()) {
				m_emit_frame -= elapsed_frame;
				if(m_emit_frame <= 0.0f) {
					Vector3 emit_pos = m_plug.transform.position;
					Quaternion emit_q = m_plug.transform.rotation;
					rymMatrix3x3 emit_rot = new rymMatrix3x3();
					emit_rot.FromQuaternion(ref emit_q);
					Vector3 emit_scale = m_plug.transform.lossyScale;
					// A lossy scale within 1e-6 of one on every axis is marked by setting x to
					// float.MaxValue, which later skips scaling fv0.
					if(Mathf.Abs(1.0f - emit_scale.x) < 1e-06f && Mathf.Abs(1.0f - emit_scale.y) < 1e-06f && Mathf.Abs(1.0f - emit_scale.z) < 1e-06f) {
						emit_scale.x = float.MaxValue;
					}
					while(m_emit_frame <= 0.0f) {
						// rate is the fraction of the plug's frames already played; it sets both
						// launch speed and emission spacing.
						float rate = local_frame / m_plug.frame_num;
						float over_frame = -m_emit_frame;
						// A random life is drawn for each step, and the step emits nothing when
						// its overshoot already exceeds that life.
						float life = 32.0f + m_rand.GetFloatSymmetry(8.0f);
						if(over_frame <= life) {
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// Searches up to all 32 slots from the stored cursor, wrapping from
							// block 1 back to block 0.
							int rest = 32;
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
								if(++find_y >= 2) {
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							if(ptcl != null) {
								ptcl.life = life;
								ptcl.frame = -over_frame;
								ptcl.init_pos = emit_pos;
								ptcl.init_rot = emit_rot;
								// fv0 is the emit rotation applied to (0.3, 0.2, 0), summed into
								// the position while drawing as a constant acceleration.
								ptcl.init_rot.GetRotate(out ptcl.fv0, 0.3f, 0.2f, 0.0f);
								if(emit_scale.x != float.MaxValue) {
									ptcl.fv0.x *= emit_scale.x;
									ptcl.fv0.y *= emit_scale.y;
									ptcl.fv0.z *= emit_scale.z;
								}
								float angle = m_rand.GetFloat(6.283185f);
								// The start point lies on an ellipse with radii 60 and 25 in the
								// emitter's local plane; the launch direction is that point
								// normalised, so particles fly straight outward.
								ptcl.pos.x = rymSinCos.Sin(angle) * 60.0f;
								ptcl.pos.y = rymSinCos.Cos(angle) * 25.0f;
								ptcl.pos.z = 0.0f;
								float rot_z = m_rand.GetFloatSymmetry(6.283185f);
								rymUtil.QuaternionZXY(out ptcl.rot, rot_z, 0.0f, 0.0f);
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								float spd;
								float st = rate;
								// Launch speed falls linearly from 2 to 0.2 over the first half of
								// the plug's frames and then stays 0.2; at rate 0.25 it is 2 -
								// 1.8*0.5 = 1.1.
								if(st < 0.5f) {
									st *= 2.0f;
									spd = 2.0f + -1.8f * st;
								} else {
									spd = 0.2f;
								}
								ptcl.speed.x = ptcl.speed.x * spd;
								ptcl.speed.y = ptcl.speed.y * spd;
								ptcl.speed.z = ptcl.speed.z * spd;
								float rnd = m_rand.GetFloatSymmetry(10.0f);
								// One random offset is shared by both axes, so width and height
								// change together.
								ptcl.scale_x = 40.0f + rnd;
								ptcl.scale_y = 50.0f + rnd;
								ptcl.unique = m_rand.GetUIntMax();
								ptcl.w0 = 5.0f + m_rand.GetFloatSymmetry(2.0f);
								ptcl.w1 = 0.0f;
							}
						}
						float interval;
						float it = rate;
						// Spacing grows from 1 to 2 frames as 1 + (2*rate)^2 over the first half,
						// e.g. rate 0.25 gives 1.25, then stays 2; the floor of 1 keeps the loop
						// advancing.
						if(it < 0.5f) {
							it *= 2.0f;
							it *= it;
							interval = 1.0f + it;
						} else {
							interval = 2.0f;
						}
						m_emit_frame += interval >= 1.0f ? interval : 1.0f;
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
			color.r = base_color.r;
			color.a = base_color.a;
			Quaternion rot = new Quaternion();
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
				int rest = block.use_count;
				for(int i = 15; i >= 0; i--) {
					Ptcl ptcl = block.ptcls[i];
					if(ptcl.frame == float.MaxValue) {
						continue;
					}
					int vtx = block.idx_top + (i << 2);
					float t;
					if(advance) {
						float delta;
						if(ptcl.frame >= 0.0f) {
							delta = elapsed_frame;
							ptcl.frame += delta;
						} else {
							// A negative frame holds the emission overshoot, so the first step
							// moves the particle by that catch-up time rather than elapsed_frame.
							delta = -ptcl.frame;
							ptcl.frame = delta;
						}
						if(ptcl.frame > ptcl.life) {
							base.ClearVtx(vtx);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if(--rest == 0) {
								break;
							}
							continue;
						}
						t = ptcl.frame / ptcl.life;
						float wt = t;
						wt *= wt;
						// Speed weight goes from w0 to w1 (zero) by t squared, so motion slows
						// toward death; at t=0.5 the weight is 0.75*w0.
						float weight = ptcl.w0 + (ptcl.w1 - ptcl.w0) * wt;
						delta = weight * delta;
						ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * delta;
						ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * delta;
						ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * delta;
					} else {
						// With no elapsed time the particle is redrawn in place at its current
						// age.
						t = ptcl.frame / ptcl.life;
					}

					rot = ptcl.rot;

					float st = t;
					st = -st * (st - 2.0f);
					// Size eases from 1.2 times the base size at birth to 1.0 at death.
					float sx = 1.2f + -0.2f * st;
					float sy = 1.2f + -0.2f * st;
					scale.x = ptcl.scale_x * sx;
					scale.y = ptcl.scale_y * sy;

					float ct = t;
					// Red stays the plug red while green eases to 0.252446 and blue to 0 of the
					// plug colour as the ease-out curve reaches 1.
					ct = -ct * (ct - 2.0f);
					float cg = 1.0f + -0.747554f * ct;
					float cb = 1.0f - ct;
					color.g = base_color.g * cg;
					color.b = base_color.b * cb;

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

					// The atlas cell advances with age, and 15.999 keeps t=1 on cell 15 instead of
					// indexing past the table.
					uint tile = (uint)(15.999f * t);
					if((ptcl.unique & 0x10000u) == 0u) {
						// Both orderings cover the same 0.25-wide cell, only mirrored: a clear bit
						// gives uv0.x = cell x + 0.25 and uv1.x = cell x, and a set bit gives the
						// reverse.
						uv0.x = uv0.x - (1.0f - ms_uvs[tile].x) + 0.25f;
						uv1.x = uv0.x - 0.25f;
					} else {
						uv0.x = uv0.x + ms_uvs[tile].x;
						uv1.x = uv0.x + 0.25f;
					}
					if((ptcl.unique & 0x20000u) == 0u) {
						uv0.y = uv0.y - (1.0f - ms_uvs[tile].y) + 0.25f;
						uv1.y = uv0.y - 0.25f;
					} else {
						uv0.y = uv0.y + ms_uvs[tile].y;
						uv1.y = uv0.y + 0.25f;
					}

					if(use_scale) {
						pos.x = ptcl.pos.x * trs_scale.x;
						pos.y = ptcl.pos.y * trs_scale.y;
						pos.z = ptcl.pos.z * trs_scale.z;
					} else {
						pos = ptcl.pos;
					}
					ptcl.init_rot.GetRotate(out pos, ref pos);
					pos.x = pos.x + ptcl.init_pos.x;
					pos.y = pos.y + ptcl.init_pos.y;
					pos.z = pos.z + ptcl.init_pos.z;

					// For age f the offset is fv0*(f-1)f/2, the sum of fv0 added once per whole
					// frame; at frame 4 it is 6*fv0 (1+2+3), and nothing applies before frame 1.
					float fall = ptcl.frame;
					if(1.0f <= fall) {
						fall--;
						float acc = fall * 0.5f * (fall + 1.0f);
						pos.x = pos.x + acc * ptcl.fv0.x;
						pos.y = pos.y + acc * ptcl.fv0.y;
						pos.z = pos.z + acc * ptcl.fv0.z;
					}

					// Quad axes come from the particle's own z rotation, not the camera, and are
					// then scaled by its size and the transform scale.
					base.Rot2Vec(out vec_x, out vec_y, ref rot);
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
