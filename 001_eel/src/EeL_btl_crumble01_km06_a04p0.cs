/*
 * Drives another particle layer with 64 pooled slots in four blocks of 16. While the plug is
 * enabled, EmitAndMove releases four particles every two frames inside a flat rectangle around the
 * emitter, then ParticleMove advances, positions and writes the quad vertices of each live one.
 * Besides a constant outward drift, each particle keeps two vectors taken from the emitter's
 * rotation and scale at birth, which ParticleMove accumulates as a linear drift plus a growing
 * pull along the emitter's negative Y. Particles shrink with age, and color is rewritten only when
 * a color update is flagged.
 */
using UnityEngine;
using rhyme;

namespace eel {
internal class EeL_btl_crumble01_km06_a04p0 : rymFXParticle2Base
{
	/// <summary>
	/// Same slot layout as the other layer, plus fv0 and fv1, the per-frame drift and its per-frame
	/// increase captured at birth.
	/// </summary>
	class Ptcl
	{
		public float frame = float.MaxValue;
		public Vector3 pos;
		public Vector3 init_pos;
		public float life;
		public Vector3 speed;
		public Quaternion rot;
		public float scale_x;
		public float scale_y;
		public uint unique;
		public Vector3 fv0;
		public Vector3 fv1;
	}
	
	class Block
	{
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];
		public Block(int idx)
		{
			idx_top = idx;
			for (int i=0; i<16; i++) {
				ptcls[i] = new Ptcl();
			}
		}
	}
	
	/// <summary>
	/// Four blocks of 16 slots, 64 vertices each.
	/// </summary>
	private Block[] m_blocks = new Block[4];
	
	public EeL_btl_crumble01_km06_a04p0() : base(0)
	{
	}

	public override void Init()
	{
		m_max_ptcl_num = 60;
		
		Vector2[] uvs = {
			new Vector2(),
			new Vector2(),
			new Vector2(),
			new Vector2(),
		};
		// Mesh for 64 particles, tinted by a fixed grey times the plug color.
		InitMesh(64, new Color(0.502935f, 0.502935f, 0.502935f, 1f) * m_plug.real_color, uvs);
		
		for (int i=0; i<4; i++) {
			m_blocks[i] = new Block(i * 64);
		}
	}
	
	public override void Update(Camera camera, float elapsed_frame)
	{
		EmitAndMove(elapsed_frame, m_fx.GetCurFrame(), true);
		
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}
	
	private void EmitAndMove(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float frame = (cur_frame - m_plug.start);
		
		bool is_emit = m_plug.IsEnable(cur_frame);
		if (is_emit && CanEmit()) {
			m_emit_frame -= elapsed_frame;
			if (m_emit_frame <= 0f) {
				Vector3 onwpos = m_plug.transform.position;
				Quaternion onwrot = m_plug.transform.rotation;
				rymMatrix3x3 obj_mat = new rymMatrix3x3();
				obj_mat.FromQuaternion(ref onwrot);
				Vector3 obj_sc = m_plug.transform.lossyScale;
				// A lossy scale within 1e-6 of 1 on every axis is flagged by storing
				// float.MaxValue in obj_sc.x, letting the spawn code skip scaling fv0 and fv1.
				if (Mathf.Abs(1f - obj_sc.x) < 1e-06f && Mathf.Abs(1f - obj_sc.y) < 1e-06f && Mathf.Abs(1f - obj_sc.z) < 1e-06f) {
					obj_sc.x = float.MaxValue;
				}
				// Each pass spawns four particles sharing one catch-up age, then adds two frames
				// to the timer.
				while (m_emit_frame <= 0f) {
					
					float sub_frame = frame;
					float ratio = sub_frame / m_plug.frame_num;
					const int em = 4;
					float cur_time = -m_emit_frame;
					
					for (int i=em; i > 0; i--) {
						
						float max_time = 45.0f + m_rand.GetFloatSymmetry(15.0f);
						
						// Each particle draws its own life of 45 plus a symmetric offset up to 15
						// and is skipped if the catch-up age already passes it.
						if (cur_time <= max_time) {
							Ptcl ptcl = null;
							int id_x = m_find_x;
							int id_y = m_find_y;
							// Scans up to all 64 slots from the cursor across the four blocks,
							// wrapping to block 0; a full pool drops the spawn.
							for (int loop=64; loop > 0; ) {
								Block blc = m_blocks[id_y];
								while (id_x < 16) {
									if (blc.ptcls[id_x].frame == float.MaxValue) {
										ptcl = blc.ptcls[id_x];
										blc.use_count ++;
										m_active_num ++;
										m_find_x = id_x + 1;
										m_find_y = id_y;
										loop = 0;
										break;
									}
									id_x ++;
									loop --;
								}
								id_x = 0;
								if ((++id_y) >= 4) id_y = 0;
							}
							m_find_x = id_x;
							m_find_y = id_y;
							if (ptcl == null) continue;
							
							ptcl.life = max_time;
							ptcl.frame = -cur_time;
							ptcl.init_pos = onwpos;
							
							// fv0 is (0, 0.04, -0.04) and fv1 is (0, -0.002, 0), both rotated by
							// the emitter's rotation and, unless unit, multiplied by its lossy
							// scale at birth.
							obj_mat.GetRotate(out ptcl.fv0, 0f, 0.04f, -0.04f);
							if (obj_sc.x != float.MaxValue) {
								ptcl.fv0.x *= obj_sc.x;
								ptcl.fv0.y *= obj_sc.y;
								ptcl.fv0.z *= obj_sc.z;
							}
							obj_mat.GetRotate(out ptcl.fv1, 0f, -0.002f, 0f);
							if (obj_sc.x != float.MaxValue) {
								ptcl.fv1.x *= obj_sc.x;
								ptcl.fv1.y *= obj_sc.y;
								ptcl.fv1.z *= obj_sc.z;
							}
							
							// Spawn point lies in a flat rectangle, ±2 on x and ±0.8 on y, with a
							// random spin about Z from kPI2.
							ptcl.pos.x = m_rand.GetFloatSymmetry(2f);
							ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.z = 0f;
							float rad = m_rand.GetFloatSymmetry(rymUtil.kPI2);
							rymUtil.QuaternionZXY(out ptcl.rot, rad, 0.0f, 0.0f);
							
							// Outward direction from the spawn offset, each axis jittered by up to
							// ±π/6.
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(rymUtil.kPI_OVER6), m_rand.GetFloatSymmetry(rymUtil.kPI_OVER6), m_rand.GetFloatSymmetry(rymUtil.kPI_OVER6));
							
							{
								const float kAmi = 0.125f;
								float sc_x, sc_y;
								// Width and height are drawn separately around 0.2 with up to
								// ±0.125, so quads need not be square.
								sc_x = 0.2f + m_rand.GetFloatSymmetry(kAmi);
								sc_y = 0.2f + m_rand.GetFloatSymmetry(kAmi);
								ptcl.scale_x = sc_x;
								ptcl.scale_y = sc_y;
							}
							
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
				m_emit_frame += 2f;
				}
			}
		}
		
		ParticleMove(elapsed_frame);
	}
	
	private void ParticleMove(float elapsed_frame)
	{
		Vector3 trans, tscale, vb, vc, vd;
		Quaternion qrot;
		rymMatrix3x3 trot;
		bool is_local = GetTRS(out trans, out qrot, out tscale, out trot, out vb, out vc, out vd);
		bool is_frame_advance = elapsed_frame > 0f;
		Vector2 one = new Vector2(1f, 1f);
		Vector2 zero = new Vector2(0f, 0f);
		Vector2 uv_tmp = new Vector2();
		Vector2 uv_tmp2 = new Vector2();
		Color color_tmp = new Color(m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a);
		bool is_upd_color = m_plug.update_color || m_update_color;
		
		Quaternion qrot_tmp = new Quaternion();
		Vector3 scale_tmp = new Vector3(1f, 1f, 1f);
		
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		
		foreach(Block bl in m_blocks) {
			if (bl == null) break;
			if (bl.use_count > 0) {
				int use_count = bl.use_count;
				// Same reverse walk as the other layer, leaving once every live slot is visited.
				for (int idx=15; idx >= 0; idx--) {
					Ptcl pt = bl.ptcls[idx];
					if (pt.frame != float.MaxValue) {
						int draw_idx = bl.idx_top + (idx << 2);
						
						float frame;
						float mult;
						if (is_frame_advance) {
							
							float cur_time;
							if (pt.frame >= 0.0f) {
								cur_time = elapsed_frame;
								pt.frame += cur_time;
							} else {
								cur_time = -pt.frame;
								pt.frame = cur_time;
							}
							
							// Expired slots are cleared from the mesh and freed.
							if (pt.frame > pt.life) {
								ClearVtx(draw_idx);
								pt.frame = float.MaxValue;
								bl.use_count --;
								m_active_num --;
								if (-- use_count == 0) break;
								continue;
							}
							
							frame = pt.frame;
							mult = frame / pt.life;
							
							// Constant speed of 0.04 units per frame along the outward direction.
							cur_time *= 0.04f;
							pt.pos.x += pt.speed.x * cur_time;
							pt.pos.y += pt.speed.y * cur_time;
							pt.pos.z += pt.speed.z * cur_time;
						} else {
							frame = pt.frame;
							mult = frame / pt.life;
						}
						
						
						qrot_tmp = pt.rot;
						float scale_x, scale_y;
						// Size falls with the square of the life fraction: 1 - 0.8t², so t = 0.5
						// gives 0.8 and the end gives 0.2.
						float rr = mult;
						rr *= rr;
						scale_x = 1f + -0.8f * rr;
						scale_y = 1f + -0.8f * rr;
						scale_tmp.x = pt.scale_x * scale_x;
						scale_tmp.y = pt.scale_y * scale_y;
						
						if ((pt.unique & 0x10000u) == 0u) {
							uv_tmp.x = one.x;
							uv_tmp2.x = zero.x;
						} else {
							uv_tmp.x = zero.x;
							uv_tmp2.x = one.x;
						}
						if ((pt.unique & 0x20000u) == 0u) {
							uv_tmp.y = one.y;
							uv_tmp2.y = zero.y;
						} else {
							uv_tmp.y = zero.y;
							uv_tmp2.y = one.y;
						}

						Vector3 pos;
						if (is_local) {
							pos.x = pt.pos.x * tscale.x;
							pos.y = pt.pos.y * tscale.y;
							pos.z = pt.pos.z * tscale.z;
						} else {
							pos = pt.pos;
						}
						
						trot.GetRotate(out pos, ref pos);
						
						pos.x += trans.x;
						pos.y += trans.y;
						pos.z += trans.z;
						
						// Drift and pull are added in closed form rather than stepped: frame*fv0
						// plus frame*(frame+1)/2*fv1, the running sum of a velocity that grows by
						// fv1 each frame. At frame 10 with unrotated, unit-scale vectors, y gains
						// 0.4 - 0.11 = 0.29 and z loses 0.4.
						float ee = pt.frame;
						pos.x += ee * pt.fv0.x;
						pos.y += ee * pt.fv0.y;
						pos.z += ee * pt.fv0.z;
						
						float frt0 = pt.frame;
						float fr0 = frt0 * 0.5f * (frt0 + 1f);
						pos.x += fr0 * pt.fv1.x;
						pos.y += fr0 * pt.fv1.y;
						pos.z += fr0 * pt.fv1.z;
						
						Vector3 vec0, vec1;
						Rot2VecBB(out vec0, out vec1, ref qrot_tmp);
						
						// Removing trans leaves the rotated offset plus drift for SetVtxPos.
						pos.x -= trans.x;
						pos.y -= trans.y;
						pos.z -= trans.z;
						
						float sx = scale_tmp.x * tscale.x;
						float sy = scale_tmp.y * tscale.y;
						
						vec0.x *= sx;
						vec0.y *= sx;
						vec0.z *= sx;
						vec1.x *= sy;
						vec1.y *= sy;
						vec1.z *= sy;
						
						SetVtxPos(draw_idx, ref pos, ref vec0, ref vec1);
						
						SetVtxUV(uvs, draw_idx, ref uv_tmp, ref uv_tmp2);
						
						// Color is written only when flagged; in this layer alpha does not change
						// with age.
						if (is_upd_color) {
							SetVtxColor(colors, draw_idx, ref color_tmp);
						}
						
						if (--use_count == 0) break;
					}
				}
			}
		}
	}
}
}
