/*
 * Emits a ring burst of quads around the plug's position. Each emission step claims a free slot in
 * the single 16-slot block and fills it in: a point on a radius-40 circle, an outward unit
 * direction, a random spin, a size and speed weight, and a small drift vector taken from the
 * plug's rotation. Update runs emission first, then the per-particle pass. That pass ages each
 * live slot and frees it once it passes its life. It then writes positions, UVs and colors into
 * the shared vertex arrays, which are handed to the mesh afterwards.
 */
namespace eel {
	using UnityEngine;
	using rhyme;

	class EeL_btl_bakuso_start_01p10 : rhyme.rymFXParticle2Base {
		public EeL_btl_bakuso_start_01p10 () : base(15) {
		}

		static class Constants {
			/// <summary>
			/// Both the slot search and the mesh pass test a Ptcl's frame against this value, so
			/// setting frame to it is what returns a slot to the pool.
			/// </summary>
			public const float INFINITY = float.MaxValue;	// free-slot mark
			public const float PI2 = Mathf.PI * 2;
		}

		const uint PTCL_NUM = 10;
		const uint PTCL_BLOCK_SIZE = 1;

		/// <summary>
		/// frame is the particle's age in frames; a newly claimed slot holds a negative value until
		/// its first mesh pass turns it into that age.
		/// </summary>
		class Ptcl {
			public float frame = Constants.INFINITY;
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			public Vector3 fv0;
			public float w0, w1;
		};
		/// <summary>
		/// use_count counts live slots so the mesh pass can skip an empty block and stop early;
		/// idx_top is the block's first vertex index, with four vertices per slot.
		/// </summary>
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
			new Vector2[] { new Vector2 (0.0f, 0.0f), new Vector2 (0.0f, 0.0f), new Vector2 (0.0f, 0.0f), new Vector2 (0.0f, 0.0f) };
			InitMesh (
			16,
			new Color (1.0f, 1.0f, 1.0f, 1.0f) * m_plug.real_color,
			uvs);
			// Each block's vertex range starts 16·4 = 64 vertices after the previous one; the one
			// block here starts at 0.
			for (int i = 0; i < PTCL_BLOCK_SIZE; i++) {
				m_blocks[ i ] = new Block (i * 16 * 4);
			}
		}

		/// <summary>
		/// Emission and aging both finish before vertices and UVs are copied to the mesh, so new
		/// particles show this frame; colors are not assigned here, the mesh pass only raises
		/// m_update_color.
		/// </summary>
		public override void Update (Camera camera, float elapsed_frame) {
			Update_Emittion (elapsed_frame, m_fx.GetCurFrame (), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		void Update_Emittion (float elapsed_frame, float cur_frame, bool enable_skip) {
			var frame = cur_frame - m_plug.start;
			var enable = m_plug.IsEnable (cur_frame);
			if (enable && CanEmit ()) {
				// m_emit_frame is a countdown in frames; once it is zero or below, one particle is
				// due per whole frame of overdue time.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					// このフレームで配置すべきパーティクルをセット
					var center_pos = m_plug.transform.position;
					var rot = m_plug.transform.rotation;
					var rotMatrix = new rymMatrix3x3 ();
					rotMatrix.FromQuaternion (ref rot);
					var lossyScale = m_plug.transform.lossyScale;
					// If the world scale is 1 on every axis within 1e-6, lossyScale.x is set to
					// INFINITY as a flag so the drift vector is left unscaled.
					if (Mathf.Abs (1 - lossyScale.x) < 0.000001f && Mathf.Abs (1 - lossyScale.y) < 0.000001f &&
					Mathf.Abs (1 - lossyScale.z) < 0.000001f) {
						lossyScale.x = Constants.INFINITY;
					}


					// Each pass emits one particle and adds 1, so the interval is one frame: a
					// countdown of 0.5 with 2.5 elapsed gives -2.0, and passes at -2, -1 and 0
					// emit three particles before it stops at 1.
					for (; m_emit_frame <= 0; m_emit_frame += 1) {
						var f1 = frame;
						var local_frame = f1 / m_plug.frame_num;
						var emit_index = -m_emit_frame;
						const int MAX_FRAME = 30;
						var emit_frame = MAX_FRAME + m_rand.GetFloatSymmetry (20);
						// A particle overdue by more than its own random life would already be
						// dead, so it is not spawned.
						if (emit_index <= emit_frame) {
							Ptcl ptcl = null;
							var find_x = m_find_x;
							var find_y = m_find_y;
							// Tries up to 16 slots for a free one, wrapping over the blocks; with
							// one block find_y returns to 0.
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
							// When every slot is live the due particle is dropped, but the
							// countdown still advances.
							if (ptcl == null) {
								continue;
							}
							ptcl.life = emit_frame;
							// The negative backlog makes the first mesh pass set frame to that age
							// instead of adding elapsed time.
							ptcl.frame = -emit_index;
							ptcl.init_pos = center_pos;
							


							// fv0 is the plug's rotation applied to a 0.001 step on Y; the mesh
							// pass adds it times frame·(frame+1)/2, e.g. 55 times at frame 10, so
							// the drift speeds up with age.
							rotMatrix.GetRotate (out ptcl.fv0, 0, 0.001f, 0);
							if (lossyScale.x != Constants.INFINITY) {
								ptcl.fv0.x *= lossyScale.x;
								ptcl.fv0.y *= lossyScale.y;
								ptcl.fv0.z *= lossyScale.z;
							}
							
							// speed is the unit vector from the center to this point, so the ring
							// expands outward.
							var _rand = m_rand.GetFloat (Constants.PI2);
							ptcl.pos.x = rymSinCos.Sin (_rand) * 40.0f;
							ptcl.pos.y = rymSinCos.Cos (_rand) * 40.0f;
							ptcl.pos.z = 0;

							var _rot_rand = m_rand.GetFloatSymmetry (Constants.PI2);
							rymUtil.QuaternionZXY (out ptcl.rot, _rot_rand, 0.0f, 0);
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize ();


							// One random term feeds both axes, so the quad stays square around a
							// base size of 75.
							var _scale_rand = m_rand.GetFloatSymmetry (10f);
							var scale_x = 70 + 5 + _scale_rand;
							var scale_y = 70 + 5 + _scale_rand;
							ptcl.scale_x = scale_x;
							ptcl.scale_y = scale_y;
							ptcl.unique = (uint)m_rand.GetUIntMax ();
							// w0 is the starting step per frame; with w1 at 0 the mesh pass slows
							// the particle to a stop at the end of its life.
							ptcl.w0 = 4 + m_rand.GetFloatSymmetry (2);
							ptcl.w1 = 0;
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

			// With zero or negative elapsed time nothing ages or moves; the quads are only rebuilt
			// from stored state.
			bool rotate = elapsed_frame > 0;

			Vector2 uv00 = new Vector2 (0, 0);
			Vector2 uv11 = new Vector2 (1, 1);
			Vector2 uv0 = new Vector2 (), uv1 = new Vector2 ();
			Color col_base = m_plug.real_color;
			var color = new Color ();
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
				// count stops the scan once all use_count live slots have been handled.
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
						// Past its life the quad is cleared and the slot freed, keeping use_count
						// and m_active_num in step.
						if (ptcl.frame > ptcl.life) {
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
						t = frame / ptcl.life;

						var w_t = t * t;
						// The weight goes from w0 to w1 along t²: at t=0.5 with w0=4 the step is
						// 4·(1−0.25) = 3 units per frame.
						var w = ptcl.w0 + (ptcl.w1 - ptcl.w0) * w_t;
						add_frame = w * add_frame;
						ptcl.pos.x += ptcl.speed.x * add_frame;
						ptcl.pos.y += ptcl.speed.y * add_frame;
						ptcl.pos.z += ptcl.speed.z * add_frame;
					} else {
						var frame = ptcl.frame;
						t = frame / ptcl.life;
					}

					mov_rot = ptcl.rot;

					// force = 2t − t² eases from 0 at birth to 1 at death, so the quad grows to
					// 1.5 times its base size, fastest early.
					var force = -t * (t - 2);
					var scale_x = 1 + 0.5f * force;
					var scale_y = 1 + 0.5f * force;
					mov_scale.x = ptcl.scale_x * scale_x;
					mov_scale.y = ptcl.scale_y * scale_y;

					var color_t = t;
					float r, g, b;
					// Red stays 1 while green and blue about halve by t=0.2; red then falls to
					// 0.2524 by t=0.4, and all three fade to black by t=1.
					if (color_t < 0.2f) {
						color_t *= 5f;
						r = 1;
						g = 0.753425f - 0.375734f * color_t;
						b = 0.502935f - 0.250489f * color_t;
					} else if (color_t < 0.4f) {
						color_t = (color_t - 0.2f) * 5f;
						r = 1 - 0.747554f * color_t;
						g = 0.377691f - 0.125245f * color_t;
						b = 0.252446f;
					} else {
						color_t = (color_t - 0.4f) * 1.666667f;
						r = 0.252446f - 0.252446f * color_t;
						g = 0.252446f - 0.252446f * color_t;
						b = 0.252446f - 0.252446f * color_t;
					}
					color.r = col_base.r * r;
					color.g = col_base.g * g;
					color.b = col_base.b * b;

					var alpha_base = t;
					float alpha;
					// Alpha holds at 1 until t=0.25, then falls linearly to 0 at t=1; t=0.625
					// gives 1 − 0.375·1.333 = 0.5.
					if (alpha_base < 0.1f) {
						alpha_base *= 10;
						alpha = 1;
					} else if (alpha_base < 0.25f) {
						alpha_base = (alpha_base - 0.1f) * 6.666667f;
						alpha = 1;
					} else {
						alpha_base = (alpha_base - 0.25f) * 1.333333f;
						alpha = 1 - alpha_base;
					}
					color.a = col_base.a * alpha;

					// Bits 16 and 17 of the random unique value choose whether the texture is
					// mirrored horizontally and vertically.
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
					// Adding trans_pos and removing it again after Rot2VecBB cancel out, leaving
					// pos as the rotated offset plus the drift.
					trans_rot_matrix.GetRotate (out pos, ref pos);

					pos.x += trans_pos.x;
					pos.y += trans_pos.y;
					pos.z += trans_pos.z;
					var fv_frame = ptcl.frame;
					var fv_t = fv_frame * 0.5f * (fv_frame + 1);
					pos.x += fv_t * ptcl.fv0.x;
					pos.y += fv_t * ptcl.fv0.y;
					pos.z += fv_t * ptcl.fv0.z;
					Rot2VecBB (out T_vertex_right, out T_vertex_up, ref mov_rot);
					pos.x -= trans_pos.x;
					pos.y -= trans_pos.y;
					pos.z -= trans_pos.z;

					// The quad axes from Rot2VecBB are stretched by the animated size times the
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
