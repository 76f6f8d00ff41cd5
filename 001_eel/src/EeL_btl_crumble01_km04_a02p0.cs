/*
 * Simulates a crumbling burst from a pool of 64 particle slots in four blocks of sixteen, each
 * slot drawn as a quad of four vertices. Update runs E, which emits while the plug is enabled and
 * then calls P to age, move and write every live particle into the vertex, UV and color arrays;
 * Update then pushes vertices and UVs to the mesh. A slot is free while its frame is
 * float.MaxValue, and use_count and m_active_num must match the live slots because P stops
 * scanning on them.
 */
using UnityEngine;
using rhyme;

namespace eel {
	internal class EeL_btl_crumble01_km04_a02p0 : rymFXParticle2Base {
		/// <summary>
		/// frame is float.MaxValue for a free slot, negative for a new particle whose first update
		/// must catch up on overdue time, and otherwise its age in frames.
		/// </summary>
		private class Ptcl {
			public float frame = float.MaxValue;
			public Vector3 pos, init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x, scale_y;
			public uint unique;
			public Vector3 fv0, fv1;
		}
		private class Block {
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];

			public Block(int idx) {
				idx_top = idx;
				for (var i = 0; i < 16; ++i) {
					ptcls[i] = new Ptcl();
				}
			}
		}
		/// <summary>
		/// Lower-left corners of the 16 cells, each 0.25 wide, of a 4x4 sprite sheet; P picks one
		/// from the particle's age.
		/// </summary>
		private static Vector2[] ms_uvs = {
new Vector2(0f, 0.75f),
new Vector2(0.25f, 0.75f),
new Vector2(0.5f, 0.75f),
new Vector2(0.75f, 0.75f),
new Vector2(0f, 0.5f),
new Vector2(0.25f, 0.5f),
new Vector2(0.5f, 0.5f),
new Vector2(0.75f, 0.5f),
new Vector2(0f, 0.25f),
new Vector2(0.25f, 0.25f),
new Vector2(0.5f, 0.25f),
new Vector2(0.75f, 0.25f),
new Vector2(0f, 0f),
new Vector2(0.25f, 0f),
new Vector2(0.5f, 0f),
new Vector2(0.75f, 0f)
		};

		private Block[] m_blocks = new Block[4];
		public EeL_btl_crumble01_km04_a02p0() : base(0) {
		}

		public override void Init() {
			m_max_ptcl_num = 60;
			Vector2[] uvSeq0 = {
				new Vector2(0.0f, 0.0f),
				new Vector2(0.0f, 0.0f),
				new Vector2(0.0f, 0.0f),
				new Vector2(0.0f, 0.0f)
			};
			base.InitMesh(64, new Color(1, 1, 1, 1)*m_plug.real_color, uvSeq0);
			// Block i owns vertices i*64 to i*64+63, four per slot, matching vi in P.
			for (var i = 0; i < 4; ++i) {
				m_blocks[i] = new Block(i*64);
			}
		}

		public override void Update(Camera camera, float elapsed_frame) {
			E(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		private void E(float elapsed_frame, float cur_frame, bool enable_skip) {
			var frame = cur_frame - m_plug.start;
			var enable = m_plug.IsEnable(cur_frame);
			if (enable && CanEmit()) {
				// Each pass of the loop below adds 2.0 back, so one emission pass runs per 2
				// frames of overdue time.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					var emit_pos = m_plug.transform.position;
					var wq = m_plug.transform.rotation;
					var wq_mat = new rymMatrix3x3();
					wq_mat.FromQuaternion(ref wq);
					var scale = m_plug.transform.lossyScale;
					// A lossy scale within 1e-6 of one on every axis is flagged by setting scale.x
					// to float.MaxValue, and fv0 and fv1 then stay unscaled.
					if (Mathf.Abs(1 - scale.x) < 0.000001f && Mathf.Abs(1 - scale.y) < 0.000001f && Mathf.Abs(1 - scale.z) < 0.000001f) {
						scale.x = float.MaxValue;
					}
					while (m_emit_frame <= 0) {
						var cfl = frame;
						var ela_n = cfl/m_plug.frame_num;
						var alive_max = 4;
						// down1 is how many frames ago this pass was due; each pass tries four
						// particles and skips one whose life is shorter than down1.
						var down1 = -m_emit_frame;
						for (; alive_max > 0; --alive_max) {
							var life = 45 + m_rand.GetFloatSymmetry(15);
							if (down1 <= life) {
								Ptcl p = null;
								// Circular search for a free slot from the cursor; c counts the
								// slots left, so a full pool is scanned once, and it is zeroed on
								// a hit to end the outer loop.
								var xb = m_find_x;
								var yb = m_find_y;
								var c = 4*16;
								while (c > 0) {
									var block = m_blocks[yb];
									for (; xb < 16; ++xb, --c) {
										if (block.ptcls[xb].frame == float.MaxValue) {
											p = block.ptcls[xb];
											block.use_count++;
											++m_active_num;
											m_find_x = xb+1;
											m_find_y = yb;
											c = 0;
											break;
										}
									}
									xb = 0;
									if (++yb >= 4) {
										yb = 0;
									}
								}
								// The cursor is saved as the loop leaves xb and yb, so the next
								// search starts at the block after the last one scanned; with all
								// slots live, p stays null and the particle is dropped.
								m_find_x = xb;
								m_find_y = yb;

								if (p == null) {
									continue;
								}
								p.life = life;
								p.frame = -down1;
								p.init_pos = emit_pos;
								// fv0, a per-frame drift of (0, 0.04, -0.04), and fv1, a per-frame
								// acceleration of (0, -0.002, 0), are both rotated by wq_mat at
								// emission.
								wq_mat.GetRotate(out p.fv0, 0, 0.04f, -0.04f);
								if (scale.x != float.MaxValue) {
									p.fv0.x *= scale.x;
									p.fv0.y *= scale.y;
									p.fv0.z *= scale.z;
								}
								wq_mat.GetRotate(out p.fv1, 0, -0.002f, 0);
								if (scale.x != float.MaxValue) {
									p.fv1.x *= scale.x;
									p.fv1.y *= scale.y;
									p.fv1.z *= scale.z;
								}
								// Position is random in the local XY plane, and speed is its
								// normalized direction tilted by random ZXY angles, so particles
								// spread outward.
								p.pos.x = m_rand.GetFloatSymmetry(1f*0.8f);
								p.pos.y = m_rand.GetFloatSymmetry(1f*0.8f);
								p.pos.z = 0;
								var z0 = m_rand.GetFloatSymmetry((float)System.Math.PI*2);
								rymUtil.QuaternionZXY(out p.rot, z0, 0.0f, 0.0f);
								p.speed = p.pos;
								p.speed.Normalize();
								rymUtil.RotateZXY(ref p.speed, m_rand.GetFloatSymmetry((float)System.Math.PI/6), m_rand.GetFloatSymmetry((float)System.Math.PI/6), m_rand.GetFloatSymmetry((float)System.Math.PI/6));
								var sx = 0.2f + m_rand.GetFloatSymmetry(0.125f);
								var sy = 0.2f + m_rand.GetFloatSymmetry(0.125f);
								p.scale_x = sx;
								p.scale_y = sy;
								p.unique = m_rand.GetUIntMax();
							}
						}
						m_emit_frame += 2.0f;
					}
				}
			}
			P(elapsed_frame);
		}

		private void P(float elapsed_frame) {
			Vector3 t, s, rp, d0, d1;
			Quaternion wq;
			rymMatrix3x3 rq_mat;
			var preTRS = GetTRS(out t, out wq, out s, out rq_mat, out rp, out d0, out d1);
			var moved = elapsed_frame > 0;
			var tl = new Vector2(0, 0);
			var tr = new Vector2(1, 1);
			var tll = new Vector2();
			var tll2 = new Vector2();
			var coll0 = new Color(m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a);
			var update_color = m_plug.update_color || m_update_color;
			Quaternion qq;
			var sf = new Vector3(1, 1, 1);
			var UVs = m_uvs;
			var colls = m_colors;
			foreach (var block in m_blocks) {
				if (block == null) {
					break;
				}
				if (block.use_count > 0) {
					var uc = block.use_count;
					for (var i = 15; i >= 0; --i) {
						var p = block.ptcls[i];
						if (p.frame != float.MaxValue) {
							var vi = block.idx_top + (i << 2);
							float j_diff, s_diff;
							// With no elapsed time the particle is redrawn unchanged, neither aged
							// nor moved.
							if (moved) {
								if (p.frame >= 0) {
									j_diff = elapsed_frame;
									p.frame += j_diff;
								} else {
									j_diff = -p.frame;
									p.frame = j_diff;
								}
								// Past its life the slot is freed: vertices cleared, frame reset
								// to float.MaxValue and both live counts reduced.
								if (p.frame > p.life) {
									ClearVtx(vi);
									p.frame = float.MaxValue;
									block.use_count--;
									--m_active_num;
									if (--uc == 0) {
										break;
									}
									continue;
								}
								var df1 = p.frame;
								s_diff = df1/p.life;
								j_diff = 0.04f*j_diff;
								p.pos.x += p.speed.x*j_diff;
								p.pos.y += p.speed.y*j_diff;
								p.pos.z += p.speed.z*j_diff;
							} else {
								var df0 = p.frame;
								s_diff = df0/p.life;
							}
							qq = p.rot;
							float sv;
							// Both axes shrink by 1 - 0.8*s² for normalized age s: s 0.5 gives
							// 0.8, the end of life 0.2.
							var z4 = s_diff;
							z4 *= z4;
							sv = 1f - 0.8f*z4;
							float svv;
							svv = 1f - 0.8f*z4;
							sf.x = (svv)*(p.scale_x);
							sf.y = (sv)*(p.scale_y);
							if ((uint)(p.unique & 65536) == 0) {
								tll.x = tr.x;
								tll2.x = tl.x;
							} else {
								tll.x = tl.x;
								tll2.x = tr.x;
							}
							if ((uint)(p.unique & 131072) == 0) {
								tll.y = tr.y;
								tll2.y = tl.y;
							} else {
								tll.y = tl.y;
								tll2.y = tr.y;
							}
							// The sheet cell cycles every 16 frames: frame 5 gives rf1 0.3125 and
							// index 4, the cell at (0, 0.5); later ages wrap with % 1.
							var rf1 = p.frame*0.0625f;
							if (rf1 > 1) {
								rf1 %= 1;
							}
							var rui = (uint)(15.999f*rf1);
							// Unmirrored u gives tll.x as the cell x plus 0.25 and tll2.x as the
							// cell x; mirrored swaps them, so both stay inside the cell, and v
							// works the same way.
							if ((uint)(p.unique & 65536) == 0) {
								var z0 = ms_uvs[rui];
								tll.x = tll.x - (1f - z0.x) + 0.25f;
								tll2.x = tll.x - 0.25f;
							} else {
								tll.x = tll.x + ms_uvs[rui].x;
								tll2.x = tll.x + 0.25f;
							}
							if ((uint)(p.unique & 131072) == 0) {
								var z1 = ms_uvs[rui];
								tll.y = tll.y - (1f - z1.y) + 0.25f;
								tll2.y = tll.y - 0.25f;
							} else {
								tll.y = tll.y + ms_uvs[rui].y;
								tll2.y = tll.y + 0.25f;
							}
							if (preTRS) {
								rp.x = p.pos.x*s.x;
								rp.y = p.pos.y*s.y;
								rp.z = p.pos.z*s.z;
							} else {
								rp = p.pos;
							}
							rq_mat.GetRotate(out rp,  ref rp);
							rp.x += t.x;
							rp.y += t.y;
							rp.z += t.z;
							// Drift adds frame*fv0 plus fv1 times the triangular number
							// frame*(frame+1)/2, the sum of a constant per-frame acceleration; at
							// frame 10 that is 55*fv1, -0.11 along rotated Y at unit scale.
							var df2 = p.frame;
							rp.x += df2*p.fv0.x;
							rp.y += df2*p.fv0.y;
							rp.z += df2*p.fv0.z;
							var z6 = p.frame;
							var z7 = z6*0.5f*(z6 + 1);
							rp.x += z7*p.fv1.x;
							rp.y += z7*p.fv1.y;
							rp.z += z7*p.fv1.z;
							Rot2VecBB(out d0, out d1,  ref qq);
							// t was added above and is removed here, so rp is relative to t when
							// the vertices are written.
							rp.x -= t.x;
							rp.y -= t.y;
							rp.z -= t.z;
							var z12 = sf.x*s.x;
							var z13 = sf.y*s.y;
							d0.x *= z12;
							d0.y *= z12;
							d0.z *= z12;
							d1.x *= z13;
							d1.y *= z13;
							d1.z *= z13;
							SetVtxPos(vi, ref rp, ref d0, ref d1);
							SetVtxUV(UVs, vi, ref tll, ref tll2);
							if (update_color) {
								SetVtxColor(colls, vi, ref coll0);
							}
							if (--uc == 0) {
								break;
							}
						}
					}
				}
			}
		}
	}
}
