/*
 * Emits one streak quad per frame of emitter time; each lives 10 frames at the local origin and
 * has one random angle and a random width and length. The mesh pass ages each slot and widens and
 * lengthens it along t². It runs a color ramp from yellow through pale to red and then dark. It
 * also combines the particle's rotation with the transform rotation and shifts the quad along its
 * own up axis, so the quad extends out from the emitter.
 */
namespace eel {
	using UnityEngine;
	using rhyme;

	class EeL_btl_bakuso_start_01p12 : rymFXParticle2Base {
		public EeL_btl_bakuso_start_01p12 () : base(17) {
		}

		static class Constants {
			public const float INFINITY = float.MaxValue;	// free-slot mark
			public const float PI2 = Mathf.PI * 2;
		}

		const uint PTCL_NUM = 10;
		const uint PTCL_BLOCK_SIZE = 1;

		class Ptcl {
			public float frame = Constants.INFINITY;
			public Vector3 pos;
			public Vector3 init_pos;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
		};
		class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[ 16 ];

			public Block (int idx) {
				idx_top = idx;
				for (int i = 0; i < 16; i++) {
					ptcls[ i ] = new Ptcl ();
				}
			}
		};
		Block[] m_blocks = new Block[ PTCL_BLOCK_SIZE ];

		public override void Init () {
			m_max_ptcl_num = PTCL_NUM;
			var uvs =
			new Vector2[] { new Vector2 (0.0f, 0.0f), new Vector2 (0.0f, 0.0f), new Vector2 (0.0f, 0.0f),
				new Vector2 (0.0f, 0.0f) };
			InitMesh (
			16,
			new Color (1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color,
			uvs);
			for (int i = 0; i < PTCL_BLOCK_SIZE; i++) {
				m_blocks[ i ] = new Block (i * 16 * 4);
			}
		}

		public override void Update (Camera camera, float elapsed_frame) {
			Update_Emittion (elapsed_frame, m_fx.GetCurFrame (), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void Update_Emittion (float elapsed_frame, float cur_frame, bool enable_skip) {
			var frame = cur_frame - m_plug.start;
			var enable = m_plug.IsEnable (cur_frame);
			if (enable && CanEmit ()) {
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					// このフレームで配置すべきパーティクルをセット
					var center_pos = m_plug.transform.position;

					// The countdown gains 1 per particle, so one is due every frame; one overdue
					// by more than 10 frames, the fixed life, is skipped.
					for (; m_emit_frame <= 0; m_emit_frame ++) {
						var f1 = frame;
						var local_frame = f1 / m_plug.frame_num;
						var emit_index = -m_emit_frame;
						const int MAX_FRAME = 10;
						if (emit_index <= MAX_FRAME) {
							Ptcl ptcl = null;
							var find_x = m_find_x;
							var find_y = m_find_y;
							for (int count = 16; count > 0; ) {
								var block = m_blocks[ find_y ];
								while (find_x < 16) {
									if (block.ptcls[ find_x ].frame == Constants.INFINITY) {
										ptcl = block.ptcls[ find_x ];
										block.use_count++;
										
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										count = 0;
										break;
									}
									++find_x;
									--count;
								}
								find_x = 0;
								if (++find_y >= 1) {
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							if (ptcl == null) {
								continue;
							}
							// The negative backlog becomes the particle's starting age on its
							// first mesh pass.
							ptcl.frame = -emit_index;
							ptcl.init_pos = center_pos;
							
							// Particles start at the origin and the mesh pass never moves them;
							// only rotation, size and color animate.
							ptcl.pos.x =
							ptcl.pos.y =
							ptcl.pos.z = 0;

							var _rot_rand = m_rand.GetFloatSymmetry (Constants.PI2);
							rymUtil.QuaternionZXY (out ptcl.rot, _rot_rand, 0,0);


							// Base width is 40 and base length 150, each plus its own random term,
							// so the streaks differ in shape.
							var _scale_rand_x = m_rand.GetFloatSymmetry (10f);
							var _scale_rand_y = m_rand.GetFloatSymmetry (40f);
							var scale_x = 40 + _scale_rand_x;
							var scale_y = 150 + _scale_rand_y;
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
							ptcl.unique = (uint)m_rand.GetUIntMax ();
						}
					}
				}
			}
			Update_ParticleMesh (elapsed_frame);
		}

		void Update_ParticleMesh (float elapsed_frame) {
			Vector3 trans_pos, trans_scale, pos, T_vertex_right, T_vertex_up;
			Quaternion trans_rot;
			rymMatrix3x3 trans_rot_matrix;
			bool local_mode = GetTRS (out trans_pos, out trans_rot, out trans_scale, out trans_rot_matrix, out pos,
			out T_vertex_right, out T_vertex_up);

			bool rotate = elapsed_frame > 0;

			Vector2 uv00 = new Vector2 (0, 0);
			Vector2 uv11 = new Vector2 (1, 1);
			Vector2 uv0 = new Vector2 (), uv1 = new Vector2 ();
			Color col_base = m_plug.real_color;
			var color = new Color ();
			// Alpha is set once from the plug color, so every quad in this pass shares it.
			color.a = col_base.a;
			m_update_color = true;
			Quaternion mov_rot = new Quaternion ();
			var mov_scale = new Vector3 (1.0f, 1.0f, 1.0f);
			var uvs = m_uvs;
			var cols = m_colors;
			foreach (var block in m_blocks) {
				if (block == null) {
					break;
				}
				if (block.use_count <= 0) {
					continue;
				}
				for (int idx = 15, count = block.use_count; idx >= 0; idx--) {
					var ptcl = block.ptcls[ idx ];
					if (ptcl.frame == Constants.INFINITY) {
						continue;
					}
					var idx_top = block.idx_top + (idx << 2);
					float t;
					if (rotate) {
						float add_frame;
						if (ptcl.frame >= 0) {
							add_frame = elapsed_frame;
							ptcl.frame += add_frame;
						} else {
							add_frame = -ptcl.frame;
							ptcl.frame = add_frame;
						}
						// The life is fixed at 10 frames; past it the quad is cleared and the slot
						// freed.
						if (ptcl.frame > 10) {
							ClearVtx (idx_top);
							ptcl.frame = Constants.INFINITY;
							block.use_count--;
							m_active_num--;
							if (--count == 0) {
								break;
							}
							continue;
						}

						var frame = ptcl.frame;
						// t = frame/10, so frame 5 gives 0.5.
						t = frame * 0.1f;
					} else {
						var frame = ptcl.frame;
						t = frame * 0.1f;
					}

					mov_rot = ptcl.rot;

					// Width goes from 0.2 to 1 times its base and length from 1 to 2 times along
					// t²; at t=0.5 a 40×150 quad becomes 16 by 187.5.
					var _t = t * t;
					var scale_x = ptcl.scale_x * (0.2f + 0.8f * _t);
					var scale_y = ptcl.scale_y * (1f + 1f * _t);
					mov_scale.x = scale_x;
					mov_scale.y = scale_y;

					var color_t = t;
					float r, g, b;
					// The color goes from (1, 1, 0) at t=0 to (1, 0.88, 0.75) at t=0.25, then (1,
					// 0.25, 0) at t=0.75, and fades to black at t=1. For example, t=0.5 gives
					// g≈0.57 and b≈0.38.
					if (color_t < 0.25f) {
						color_t *= 4f;
						r = 1;
						g = 1 - 0.121331f * color_t;
						b = 0.753425f * color_t;
					} else if (color_t < 0.75f) {
						color_t = (color_t - 0.25f) * 2f;
						r = 1;
						g = 0.878669f - 0.626223f * color_t;
						b = 0.753425f - 0.753425f * color_t;
					} else {
						color_t = (color_t - 0.75f) * 4f;
						r = 1 - 1f * color_t;
						g = 0.252446f - 0.252446f * color_t;
						b = 0;
					}
					color.r = col_base.r * r;
					color.g = col_base.g * g;
					color.b = col_base.b * b;

					// Only the horizontal UV is mirrored, by bit 16; the vertical mapping stays
					// fixed.
					if ((ptcl.unique & (1 << 16)) == 0) {
						uv0.x = uv11.x;
						uv1.x = uv00.x;
					} else {
						uv0.x = uv00.x;
						uv1.x = uv11.x;
					}
					uv0.y = uv00.y;
					uv1.y = uv11.y;

					if (local_mode) {
						pos.x = ptcl.pos.x * trans_scale.x;
						pos.y = ptcl.pos.y * trans_scale.y;
						pos.z = ptcl.pos.z * trans_scale.z;
					} else {
						pos = ptcl.pos;
					}
					// The origin offset stays zero after rotation; QuaternionMul combines the
					// particle's rotation with the transform rotation before Rot2Vec turns it into
					// quad axes, so the streaks turn with the emitter.
					trans_rot_matrix.GetRotate (out pos, ref pos);
					rymUtil.QuaternionMul (ref mov_rot, ref trans_rot);
					pos.x += trans_pos.x;
					pos.y += trans_pos.y;
					pos.z += trans_pos.z;
					Rot2Vec (out T_vertex_right, out T_vertex_up, ref mov_rot);
					pos.x -= trans_pos.x;
					pos.y -= trans_pos.y;
					pos.z -= trans_pos.z;


					var trans_scale_x = mov_scale.x * trans_scale.x;
					var trans_scale_y = mov_scale.y * trans_scale.y;
					// The center is pushed along the unscaled up vector by the same length that up
					// is scaled to below, so the quad moves out from the emitter by more as its
					// length grows.
					var trans_scale_z = trans_scale_y;
					pos.x += T_vertex_up.x * trans_scale_z;
					pos.y += T_vertex_up.y * trans_scale_z;
					pos.z += T_vertex_up.z * trans_scale_z;
					T_vertex_right.x = T_vertex_right.x * trans_scale_x;
					T_vertex_right.y = T_vertex_right.y * trans_scale_x;
					T_vertex_right.z = T_vertex_right.z * trans_scale_x;
					T_vertex_up.x = T_vertex_up.x * trans_scale_y;
					T_vertex_up.y = T_vertex_up.y * trans_scale_y;
					T_vertex_up.z = T_vertex_up.z * trans_scale_y;

					SetVtxPos (idx_top, ref pos, ref T_vertex_right, ref T_vertex_up);
					rymFXParticle2Base.SetVtxUV (uvs, idx_top, ref uv0, ref uv1);
					rymFXParticle2Base.SetVtxColor (cols, idx_top, ref color);

					if (--count == 0) {
						break;
					}
				}
			}

		}
	};
}
