/*
 * Emits a flash quad every 8 frames of emitter time; each lives 15 frames. Every quad holds a
 * random rotation plus the plug's position and rotation at the moment it was spawned. The mesh
 * pass ages each live slot, grows the quad from 60 to 600 units and runs a white-to-red-to-black
 * color ramp at the plug's alpha. It places the quad from the stored spawn position and rotation
 * rather than from the live transform.
 */
namespace eel {
	using UnityEngine;
	using rhyme;

	class EeL_btl_bakuso_start_01p11 : rymFXParticle2Base {
		public EeL_btl_bakuso_start_01p11 () : base(16) {
		}

		static class Constants {
			public const float INFINITY = float.MaxValue;	// free-slot mark
			public const float PI2 = Mathf.PI * 2;
			public const float PI2_4 = Mathf.PI * 2 / 4;
			public const float PI4 = Mathf.PI / 4;
		}

		/// <summary>
		/// m_max_ptcl_num is set from this, while the block still holds 16 slots.
		/// </summary>
		const uint PTCL_NUM = 1;
		const uint PTCL_BLOCK_SIZE = 1;

		class Ptcl {
			public float frame = Constants.INFINITY;
			public Vector3 pos;
			public Vector3 init_pos;
			/// <summary>
			/// init_rot and init_pos keep the plug's rotation and position from spawn time for the
			/// mesh pass.
			/// </summary>
			public rymMatrix3x3 init_rot;
			public Quaternion rot;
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
					var rot = m_plug.transform.rotation;
					var rotMatrix = new rymMatrix3x3 ();
					rotMatrix.FromQuaternion (ref rot);

					// The countdown gains 8 per particle, so one is due every 8 frames; one
					// overdue by more than 15 frames, the fixed life, is skipped.
					for (; m_emit_frame <= 0; m_emit_frame += 8) {
						var f1 = frame;
						var local_frame = f1 / m_plug.frame_num;
						var emit_index = -m_emit_frame;
						const int MAX_FRAME = 15;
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
							// A full pool drops this emission, yet the countdown still moves on.
							if (ptcl == null) {
								continue;
							}
							// The negative backlog becomes the particle's starting age on its
							// first mesh pass.
							ptcl.frame = -emit_index;
							ptcl.init_pos = center_pos;

							ptcl.init_rot = rotMatrix;
							
							ptcl.pos.x =
							ptcl.pos.y =
							ptcl.pos.z = 0;

							// The middle angle is a quarter turn plus a random term from
							// GetFloatSymmetry(PI/4); the other two are random terms from
							// GetFloatSymmetry(2·PI).
							var _rot_rand = Constants.PI2_4 + m_rand.GetFloatSymmetry (Constants.PI4);
							var rot_rand = m_rand.GetFloatSymmetry (Constants.PI2);
							var rot_rand1 = m_rand.GetFloatSymmetry (Constants.PI2);

							rymUtil.QuaternionZXY (out ptcl.rot, rot_rand1, _rot_rand, rot_rand);
							// Only bits 16 and 17 of this value are read, to mirror the UVs.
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
				// count stops the scan after use_count live slots have been handled.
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
						// The life is fixed at 15 frames; past it the quad is cleared and the slot
						// freed.
						if (ptcl.frame > 15) {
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
						// t runs from 0 to 1 over the life: frame 6 gives t = 0.4.
						t = frame * (1.0f / 15f);
					} else {
						var frame = ptcl.frame;
						t = frame * (1.0f / 15f);
					}

					mov_rot = ptcl.rot;

					// Size grows linearly from 60 at t=0 to 600 at t=1; t=0.5 gives 600·0.55 =
					// 330.
					var scale_x = 600 * (0.1f + 0.9f * t);
					var scale_y = 600 * (0.1f + 0.9f * t);
					mov_scale.x = scale_x;
					mov_scale.y = scale_y;

					var color_t = t;
					float r, g, b;
					// The color goes from white at t=0 through (1, 0.75, 0) at t=0.2 and (0.5, 0,
					// 0) at t=0.5 to black at t=1. For example, t=0.35 maps to color_t 0.5 and
					// gives r≈0.75, g≈0.38, b=0.
					if (color_t < 0.2f) {
						color_t *= 5f;
						r = 1;
						g = 1 - 0.246575f * color_t;
						b = 1 - color_t;
					} else if (color_t < 0.5f) {
						color_t = (color_t - 0.2f) * (10f / 3f);
						r = 1 - 0.497065f * color_t;
						g = 0.753425f - 0.753425f * color_t;
						b = 0;
					} else {
						color_t = (color_t - 0.5f) * 2f;
						r = 0.502935f - 0.502935f * color_t;
						g = 0;
						b = 0;
					}
					color.r = col_base.r * r;
					color.g = col_base.g * g;
					color.b = col_base.b * b;

					if ((ptcl.unique & (1 << 16)) == 0) {
						uv0.x = uv11.x;
						uv1.x = uv00.x;
					} else {
						uv0.x = uv00.x;
						uv1.x = uv11.x;
					}
					if ((ptcl.unique & (1 << 17)) == 0) {
						uv0.y = uv11.y;
						uv1.y = uv00.y;
					} else {
						uv0.y = uv00.y;
						uv1.y = uv11.y;
					}

					if (local_mode) {
						pos.x = ptcl.pos.x * trans_scale.x;
						pos.y = ptcl.pos.y * trans_scale.y;
						pos.z = ptcl.pos.z * trans_scale.z;
					} else {
						pos = ptcl.pos;
					}
					// The zero offset is turned by the spawn-time rotation and placed at the spawn
					// position; subtracting trans_pos then makes it relative to the current
					// transform position.
					ptcl.init_rot.GetRotate (out pos, ref pos);
					pos.x += ptcl.init_pos.x;
					pos.y += ptcl.init_pos.y;
					pos.z += ptcl.init_pos.z;

					Rot2VecBB (out T_vertex_right, out T_vertex_up, ref mov_rot);
					pos.x -= trans_pos.x;
					pos.y -= trans_pos.y;
					pos.z -= trans_pos.z;


					// The axes from Rot2VecBB are stretched by the animated size times the
					// transform scale.
					var trans_scale_x = mov_scale.x * trans_scale.x;
					var trans_scale_y = mov_scale.y * trans_scale.y;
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
