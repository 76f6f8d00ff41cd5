/*
 * Simulates a spray from one block of 16 particle slots, drawn as quads stretched along each
 * particle's direction of travel. Update runs E, which emits while the plug is enabled and then
 * calls P to age, move, color and write each live particle's four vertices; Update then pushes
 * vertices and UVs to the mesh. A slot is free while its frame is float.MaxValue, and use_count
 * and m_active_num must track live slots. A particle needs a stored previous position before it
 * can be oriented, so nothing is written for it on its first pass.
 */
using UnityEngine;
using rhyme;

namespace eel {
	internal class EeL_btl_crumble01_km04_a02p1 : rymFXParticle2Base {
		/// <summary>
		/// In prev_pos and move_dir, an x of float.MaxValue means not yet known; prev_pos is kept
		/// relative to the translation t.
		/// </summary>
		private class Ptcl {
			public float frame = float.MaxValue;
			public Vector3 pos, init_pos;
			public float life;
			public Vector3 speed;
			public uint unique;
			public Vector3 prev_pos;
			public Vector3 move_dir;
			public Vector3 fv0;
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

		private Block[] m_blocks = new Block[1];
		public EeL_btl_crumble01_km04_a02p1() : base(1) {
		}

		public override void Init() {
			m_max_ptcl_num = 10;
			Vector2[] uvSeq0 = {
				new Vector2(0.0f, 0.0f),
				new Vector2(0.0f, 0.0f),
				new Vector2(0.0f, 0.0f),
				new Vector2(0.0f, 0.0f)
			};
			base.InitMesh(16, new Color(1, 1, 1, 1)*m_plug.real_color, uvSeq0);
			for (var i = 0; i < 1; ++i) {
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
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					var emit_pos = m_plug.transform.position;
					var wq = m_plug.transform.rotation;
					var wq_mat = new rymMatrix3x3();
					wq_mat.FromQuaternion(ref wq);
					var scale = m_plug.transform.lossyScale;
					// A near-unit lossy scale is flagged with scale.x = float.MaxValue, so fv0
					// stays unscaled.
					if (Mathf.Abs(1 - scale.x) < 0.000001f && Mathf.Abs(1 - scale.y) < 0.000001f && Mathf.Abs(1 - scale.z) < 0.000001f) {
						scale.x = float.MaxValue;
					}
					while (m_emit_frame <= 0) {
						var cfl = frame;
						var ela_n = cfl/m_plug.frame_num;
						var alive_max = 2;
						// Each pass tries two particles and skips one whose life is shorter than
						// the overdue time down1.
						var down1 = -m_emit_frame;
						for (; alive_max > 0; --alive_max) {
							var life = 20 + m_rand.GetFloatSymmetry(10);
							if (down1 <= life) {
								Ptcl p = null;
								var xb = m_find_x;
								var yb = m_find_y;
								var c = 1*16;
								// Circular free-slot search over the 16 slots from the saved
								// cursor; with one block, yb always wraps back to 0, and with all
								// slots live the particle is dropped.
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
									if (++yb >= 1) {
										yb = 0;
									}
								}
								m_find_x = xb;
								m_find_y = yb;

								if (p == null) {
									continue;
								}
								p.life = life;
								// A negative frame makes P advance the particle by the overdue
								// time on its first update.
								p.frame = -down1;
								p.init_pos = emit_pos;
								wq_mat.GetRotate(out p.fv0, 0, 0.05f, -0.05f);
								if (scale.x != float.MaxValue) {
									p.fv0.x *= scale.x;
									p.fv0.y *= scale.y;
									p.fv0.z *= scale.z;
								}
								p.pos.x = m_rand.GetFloatSymmetry(1f*0.8f);
								p.pos.y = m_rand.GetFloatSymmetry(1f*0.8f);
								p.pos.z = 0;
								p.speed = p.pos;
								p.speed.Normalize();
								rymUtil.RotateZXY(ref p.speed, m_rand.GetFloatSymmetry((float)System.Math.PI/6), m_rand.GetFloatSymmetry((float)System.Math.PI/6), m_rand.GetFloatSymmetry((float)System.Math.PI/6));
								p.unique = m_rand.GetUIntMax();
								// Marking both unknown makes P record a position before it
								// computes a direction.
								p.prev_pos.x = float.MaxValue;
								p.move_dir.x = float.MaxValue;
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
			var z0 = m_plug.real_color;
			var coll0 = new Color();
			// m_update_color is set so colors are written every update; red and alpha come from
			// real_color, while green and blue fade with age below.
			m_update_color = true;
			coll0.r = z0.r;
			coll0.a = z0.a;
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
							if (moved) {
								if (p.frame >= 0) {
									j_diff = elapsed_frame;
									p.frame += j_diff;
								} else {
									j_diff = -p.frame;
									p.frame = j_diff;
								}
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
								j_diff = 0.1f*j_diff;
								p.pos.x += p.speed.x*j_diff;
								p.pos.y += p.speed.y*j_diff;
								p.pos.z += p.speed.z*j_diff;
							} else {
								var df0 = p.frame;
								s_diff = df0/p.life;
							}
							float sv, svv;
							var z4 = s_diff;
							// Two-stage shrink over normalized age s: in the first quarter sv
							// falls from 1 to 0.08 and svv from 1 to 0.8, then to 0.02 and 0.2 at
							// s = 1; both branches agree at s = 0.25, so there is no jump.
							if (z4 < 0.25f) {
								z4 *= 4;
								sv = 1f - 0.92f*z4;
								svv = 1f - 0.2f*z4;
							} else {
								z4 = (z4 - 0.25f)*(1.0f/0.75f);
								sv = 0.08f - 0.06f*z4;
								svv = 0.8f - 0.6f*z4;
							}
							sf.x = 0.5f*sv;
							sf.y = 0.5f*svv;
							var z6 = s_diff;
							// z6 = 2s - s² eases from 0 to 1; s 0.5 gives 0.75, scaling green by
							// about 0.315 and blue by about 0.188.
							z6 = -z6*(z6 - 2);
							float z11, z12;
							z11 = 0.502935f - 0.250489f*z6;
							z12 = 0.753425f - 0.753425f*z6;
							coll0.g = z0.g*z11;
							coll0.b = z0.b*z12;
							// Bits 16 and 17 of unique mirror the full 0..1 texture in u and v; no
							// sheet animation is used.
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
							if (preTRS) {
								rp.x = p.pos.x*s.x;
								rp.y = p.pos.y*s.y;
								rp.z = p.pos.z*s.z;
							} else {
								rp = p.pos;
							}
							rq_mat.GetRotate(out rp, ref rp);
							rp.x += t.x;
							rp.y += t.y;
							rp.z += t.z;
							var df2 = p.frame;
							rp.x += df2*p.fv0.x;
							rp.y += df2*p.fv0.y;
							rp.z += df2*p.fv0.z;
							var z9 = p.frame;
							var z10 = z9*0.5f*(z9 + 1);
							// Gravity goes straight onto world Y as -0.002 times
							// frame*(frame+1)/2, neither rotated nor scaled, unlike fv0.
							rp.y += z10*-0.002f;
							if (p.prev_pos.x == float.MaxValue) {
								p.prev_pos = rp - t;
								if (--uc == 0) {
									break;
								}
								continue;
							}
							// d1 is the unit direction moved since prev_pos; moves of 0.01 or less
							// keep the last direction and leave prev_pos alone, so small steps add
							// up, and with no direction yet the particle is skipped.
							d1.x = rp.x - (t.x + p.prev_pos.x);
							d1.y = rp.y - (t.y + p.prev_pos.y);
							d1.z = rp.z - (t.z + p.prev_pos.z);
							var z16 = d1.x*d1.x + d1.y*d1.y + d1.z*d1.z;
							if (z16 > 1e-4f) {
								z16 = 1f/Mathf.Sqrt(z16);
								d1.x *= z16;
								d1.y *= z16;
								d1.z *= z16;
								p.move_dir = d1;
								p.prev_pos = rp - t;
							} else if (p.move_dir.x != float.MaxValue) {
								d1 = p.move_dir;
							} else {
								if (--uc == 0) {
									break;
								}
								continue;
							}
							// d0 is the normalized cross product of the motion direction and the
							// vector to the camera, giving width across the trail facing the
							// viewer; a zero d1 falls back to _cam_right.
							if (d1.x == 0 && d1.y == 0 && d1.z == 0) {
								d0 = _cam_right;
							} else {
								var z17 = _cam_pos.x - rp.x;
								var z18 = _cam_pos.y - rp.y;
								var z19 = _cam_pos.z - rp.z;
								d0.x = d1.y*z19 - z18*d1.z;
								d0.y = d1.z*z17 - z19*d1.x;
								d0.z = d1.x*z18 - z17*d1.y;
								d0.Normalize();
							}
							rp.x -= t.x;
							rp.y -= t.y;
							rp.z -= t.z;
							// Width along d0 uses sv and length along d1 uses svv, each halved and
							// multiplied by scale s.
							var z20 = sf.x*s.x;
							var z21 = sf.y*s.y;
							d0.x *= z20;
							d0.y *= z20;
							d0.z *= z20;
							d1.x *= z21;
							d1.y *= z21;
							d1.z *= z21;
							SetVtxPos(vi, ref rp, ref d0, ref d1);
							SetVtxUV(UVs, vi, ref tll, ref tll2);
							SetVtxColor(colls, vi, ref coll0);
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
