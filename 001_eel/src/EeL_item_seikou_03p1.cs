/*
 * Runs a ring-burst particle effect with one Block of 16 particle slots. Update calls E, which
 * counts down an emit timer while the plug is enabled. Each time the timer reaches zero or below,
 * E claims a free slot and seeds it on a 40-unit ring with a random spin, size, speed factor and
 * lifetime. E then calls P, which ages every live particle, frees the expired ones and writes quad
 * positions, UVs and colors. Update then copies the vertex and UV arrays into the mesh. A slot is
 * free while its frame equals float.MaxValue.
 */
using UnityEngine;

using Random = rhyme.rymRand;
using Util = rhyme.rymUtil;
using Sincos = rhyme.rymSinCos;
using Matrix = rhyme.rymMatrix3x3;

namespace eel {

// [ SHARED INCLUDE START ]
#region SHARED
internal class EeL_item_seikou_03p1 : rhyme.rymFXParticle2Base {
	private Block[] m_blocks = new Block[1];
	public EeL_item_seikou_03p1() : base(2) {
	}


	public override void Init() {
		m_max_ptcl_num = 10;

		var uvs = new Vector2[]
		{
			new Vector2(), new Vector2(),
			new Vector2(), new Vector2()
		};
		InitMesh(16, new Color(1, 1, 1, 1) * m_plug.real_color, uvs);


		for (int i = 0; i < 1; i++) {
			// Each particle takes four vertices (count<<2), so 16 slots fill 64 vertices, and
			// block i starts at vertex i*64.
			m_blocks[i] = new Block(i*64);
		}
	}

	public override void Update(Camera camera, float elapsed_frame) {
		E(elapsed_frame, m_fx.GetCurFrame(), true);
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}

	void E(float elapsed_frame, float cur_frame, bool enable_skip) {
		float local_frame = cur_frame - m_plug.start;
		bool in_action = m_plug.IsEnable(cur_frame);


		if (in_action && CanEmit()) {
			// One particle is emitted per whole frame owed. For example, a timer of 0.3 with
			// elapsed 1.8 becomes -1.5. The loop then emits at -1.5 and -0.5 and stops at 0.5.
			m_emit_frame -= elapsed_frame;

			if (m_emit_frame <= 0) {
				Vector3 reserved_pos = m_plug.transform.position;
				Quaternion reserved_rot = m_plug.transform.rotation;

				Matrix _rot;
				{
					_rot = new Matrix();
					_rot.FromQuaternion(ref reserved_rot);
				}

				Vector3 _scl = m_plug.transform.lossyScale;
				// A scale within 0.000001 of 1 on every axis is flagged by setting x to
				// float.MaxValue, so the drift vector is left unscaled.
				if (
						Mathf.Abs(1 - _scl.x) < 0.000001f
					&&	Mathf.Abs(1 - _scl.y) < 0.000001f
					&&	Mathf.Abs(1 - _scl.z) < 0.000001f
				) {
					_scl.x = float.MaxValue;
				}


				for (; m_emit_frame <= 0; m_emit_frame++) {
					var pframe = local_frame;
					var prate = pframe / m_plug.frame_num;

					float frame = -m_emit_frame;
					// The lifetime is drawn around 30 by GetFloatSymmetry(20). A particle whose
					// owed age already exceeds it is not spawned.
					var lf = 30 + m_rand.GetFloatSymmetry(20f);

					if (frame <= lf) {
						Ptcl ptcl = null;

						int bx = m_find_x, by = m_find_y;
						// Scans up to 16 slots for a free one, starting at the stored cursor and
						// wrapping to the block's first slot.
						for (int bz = 16; bz > 0; ) {
							Block block = m_blocks[by];
							for (; bx < 16; bx++, bz--) {
								if (block.ptcls[bx].frame == float.MaxValue) {
									ptcl = block.ptcls[bx];
									block.use_count++;
									m_active_num++;
									m_find_x = bx + 1;
									m_find_y = by;
									bz = 0;
									break;
								}
							}
							bx = 0;
							if (++by >= 1) {
								by = 0;
							}
						}
						m_find_x = bx;
						m_find_y = by;

						// When all 16 slots are live, this emission is dropped, but the timer
						// still advances.
						if (ptcl == null) {
							continue;
						}

						ptcl.life = lf;
						// The negative frame tells P this is the particle's first update, where it
						// advances by the owed age.
						ptcl.frame = -frame;
						ptcl.init_pos = reserved_pos;
						// Gives a per-frame drift of 0.001 along the plug's rotated up axis. P
						// adds it as base_dist times fv0.
						_rot.GetRotate(out ptcl.fv0, 0, 0.001f, 0);
						if (_scl.x != float.MaxValue) {
							ptcl.fv0.x *= _scl.x;
							ptcl.fv0.y *= _scl.y;
							ptcl.fv0.z *= _scl.z;
						}

						float dir = m_rand.GetFloat(Mathf.PI*2);
						// Picks a point on a radius-40 circle in XY. speed then becomes the unit
						// outward direction from the centre.
						ptcl.pos.x = Sincos.Sin(dir) * 40.0f;
						ptcl.pos.y = Sincos.Cos(dir) * 40.0f;
						ptcl.pos.z = 0;

						float pq_ang = m_rand.GetFloatSymmetry(Mathf.PI*2);
						Util.QuaternionZXY(out ptcl.rot, pq_ang, 0, 0);

						ptcl.speed = ptcl.pos;
						ptcl.speed.Normalize();


						float p_scl_x = 75;
						float p_scl_y = 75;
						// The same offset goes to both axes, so each quad stays square at 75 plus
						// or minus up to 10.
						float div = m_rand.GetFloatSymmetry(10.0f);
						p_scl_x = (p_scl_x + div);
						p_scl_y = (p_scl_y + div);
						ptcl.scale_x = p_scl_x;
						ptcl.scale_y = p_scl_y;
						

						// Bits 16 and 17 of unique later choose horizontal and vertical UV flips.
						ptcl.unique = m_rand.GetUIntMax();

						ptcl.w0 = (m_rand.GetFloatSymmetry(2f)+4f);
						
						ptcl.w1 = (0f);
					}
				}
			}
		}

		P(elapsed_frame);
	}

	void P(float elapsed_frame) {
		Vector3 global_pos, scale, offset, vec_right, vec_top;
		Quaternion bj;
		Matrix	global_rot;
		bool update_trs = GetTRS(
			out /*0*/global_pos,
			out /*1*/bj,
			out /*2*/scale,
			out /*3*/global_rot,
			out /*1*/offset,
			out /*1*/vec_right,
			out /*1*/vec_top
		);
		// With no elapsed time, particles are redrawn but neither aged nor moved.
		bool is_update = elapsed_frame > 0;

		Vector2 tpos0 = new Vector2(0,0);
		Vector2 tpos1 = new Vector2(1,1);
		Vector2 vpos0 = new Vector2(), vpos1 = new Vector2();
		Color color = m_plug.real_color, ccolor = new Color();
		m_update_color = true;


		Vector3 NV_scale = new Vector3(1,1,1);
		{
			Vector2[] luvs = m_uvs;
			Color[] lcolors = m_colors;


			foreach (Block block in m_blocks) {
				if (block == null) {
					break;
				}

				if (block.use_count > 0) {
					// This counts the live particles still to visit, so the loop can stop early.
					var blk_ptcl_num = block.use_count;

					for (int count = 16-1; count >= 0; count--) {
						Ptcl ptcl = block.ptcls[count];
						if (ptcl.frame != float.MaxValue) {
							int idx_vtx = block.idx_top + (count<<2);

							float frame, frate, rate;
							if (is_update) {
								// On the first update the owed age becomes both the frame and the
								// step, so movement covers the time since emission.
								if (ptcl.frame >= 0) {
									frate = elapsed_frame;
									ptcl.frame += frate;
								} else {
									frate = -ptcl.frame;
									ptcl.frame = frate;
								}


								// An expired particle has its quad cleared and its slot marked
								// free.
								if (ptcl.frame > ptcl.life) {
									ClearVtx(idx_vtx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;

									if (--blk_ptcl_num == 0) {
										break;
									}
									continue;
								}

								frame = ptcl.frame;
								rate = frame / ptcl.life;

								// The speed factor eases from w0 to w1 by the square of the age
								// ratio. With w0=4 and rate 0.5: 4 + (0-4)*0.25 = 3.
								float add_speed_spd = (frame/ptcl.life);
								add_speed_spd *= add_speed_spd;
								float add_speed =
									ptcl.w0 +(ptcl.w1-ptcl.w0) * add_speed_spd;
								frate *= add_speed;

								ptcl.pos.x += (ptcl.speed.x * frate);
								ptcl.pos.y += (ptcl.speed.y * frate);
								ptcl.pos.z += (ptcl.speed.z * frate);
							} else {
								frame = ptcl.frame;
								rate = frame / ptcl.life;
							}

							bj = ptcl.rot;

							{
								var ff = rate;
								// ff = rate*(2-rate) is an ease-out, so size grows from 1x to
								// 1.5x. At rate 0.5, ff is 0.75 and the scale is 1.375.
								ff = - ff * (ff -2);
								float scale_rate = 1f + ( 0.5f * ff );
								NV_scale.x = ptcl.scale_x*scale_rate;
								NV_scale.y = ptcl.scale_y*scale_rate;
							}


							float color_scale = rate;

							// Color follows three segments of rate (0-0.2, 0.2-0.4 and 0.4-1),
							// each remapped to 0..1. The last segment reaches zero RGB at rate 1.
							if (color_scale < 0.2f) {
								color_scale *= 5f;
								ccolor.r = color.r;
								ccolor.g = color.g*( 0.753425f+-0.375734f*color_scale );
								ccolor.b = color.b*( 0.502935f+-0.250489f*color_scale );
							} else if (color_scale < 0.4f) {
								color_scale = ((color_scale-0.2f) * 5f);
								ccolor.r = color.r*( 1f+-0.747554f*color_scale );
								ccolor.g = color.g*( 0.377691f+-0.125245f*color_scale );
								ccolor.b = color.b*( 0.252446f );
							} else {
								color_scale = ((color_scale-0.4f) * 1.666667f);
								ccolor.r = color.r*( 0.252446f+-0.252446f*color_scale );
								ccolor.g = color.g*( 0.252446f+-0.252446f*color_scale );
								ccolor.b = color.b*( 0.252446f+-0.252446f*color_scale );
							}

							{
								float alpha_scale = rate;
								float alpha_rate;
								// Alpha stays full until rate 0.25, then falls linearly to 0 at
								// rate 1. For example, rate 0.625 gives alpha 0.5.
								if (alpha_scale < 0.1f) {
									alpha_scale *= 10;
									alpha_rate = 1;
								} else if (alpha_scale < 0.25f) {
									alpha_scale = ((alpha_scale-0.1f) * (1f/(0.25f-0.1f)));
									alpha_rate = 1;
								} else {
									alpha_scale = ((alpha_scale-0.25f) * (1f/(1f-0.25f)));
									alpha_rate = 1.0f-(alpha_scale*1);
								}

								ccolor.a = color.a*alpha_rate;
							}


							// A clear bit swaps the UV ends, which mirrors the quad's texture on
							// that axis.
							if ((ptcl.unique & 0x10000U) == 0) {
								vpos0.x = tpos1.x;
								vpos1.x = tpos0.x;
							} else {
								vpos0.x = tpos0.x;
								vpos1.x = tpos1.x;
							}
							if ((ptcl.unique & 0x20000U) == 0) {
								vpos0.y = tpos1.y;
								vpos1.y = tpos0.y;
							} else {
								vpos0.y = tpos0.y;
								vpos1.y = tpos1.y;
							}

							Vector3 pos = ptcl.pos;

							if (update_trs) {
								pos.x = ptcl.pos.x * scale.x;
								pos.y = ptcl.pos.y * scale.y;
								pos.z = ptcl.pos.z * scale.z;
							} else {
								pos = ptcl.pos;
							}
							// The local position is rotated and moved into world space, then the
							// drift is added. Subtracting global_pos again leaves the vertex
							// position relative to global_pos.
							global_rot.GetRotate(out pos, ref pos);
							pos.x += global_pos.x;
							pos.y += global_pos.y;
							pos.z += global_pos.z;


							float iframe = ptcl.frame;
							// This is the triangular sum 0.5*f*(f+1), so drift accelerates. At
							// frame 10 it is 55, or 0.055 units along fv0's direction.
							float base_dist = 0.5f*iframe*(iframe+1);
							pos.x += (base_dist) * ptcl.fv0.x;
							pos.y += (base_dist) * ptcl.fv0.y;
							pos.z += (base_dist) * ptcl.fv0.z;

							// Billboard axes come from the particle's own rotation and are then
							// stretched by particle size times TRS scale.
							Rot2VecBB(out vec_right, out vec_top,
								ref bj);

							pos.x -= global_pos.x;
							pos.y -= global_pos.y;
							pos.z -= global_pos.z;
							
							float Nm_scale_x = NV_scale.x;
							float Nm_scale_y = NV_scale.y;

							// [ PIND_003 ] SCALED TRS SET
							Nm_scale_x *= scale.x;
							Nm_scale_y *= scale.y;
							vec_right.x *= Nm_scale_x;
							vec_right.y *= Nm_scale_x;
							vec_right.z *= Nm_scale_x;
							vec_top.x *= Nm_scale_y;
							vec_top.y *= Nm_scale_y;
							vec_top.z *= Nm_scale_y;

							// set vertz
							SetVtxPos(idx_vtx,
								ref pos,
								ref vec_right, ref vec_top);
							rhyme.rymFXParticle2Base.SetVtxUV(luvs, idx_vtx, ref vpos0, ref vpos1);
							rhyme.rymFXParticle2Base.SetVtxColor(lcolors, idx_vtx, ref ccolor);

							if (--blk_ptcl_num == 0) {
								break;
							}
						}
					}
				}
			}
		}
	}
	#endregion
// [ SHARED INCLUDE END ]

// [ CLS_MOD ]
	#region CLSMOD
	private class Ptcl {
		/// <summary>
		/// float.MaxValue marks a free slot. A negative value marks a particle just emitted that
		/// still carries its owed age.
		/// </summary>
		public float frame = float.MaxValue;
		public Vector3 pos;
		public Vector3 init_pos;

		public float life;
		public Vector3/*v3*/ speed;

		public Quaternion/*qu*/ rot;
		public float scale_x;
		public float scale_y;

		public uint unique;
		public Vector3 fv0;

		public float w0;
		public float w1;
	}

	private class Block {
		public int use_count;
		/// <summary>
		/// This is the index of the block's first vertex in the mesh arrays.
		/// </summary>
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];

		public Block(int idx) {
			idx_top = idx;
			for (int i = 0; i < 16; i++) {
				ptcls[i] = new Ptcl();
			}
		}
	}
	#endregion
// [ CLS_MOD END ]
}
}
