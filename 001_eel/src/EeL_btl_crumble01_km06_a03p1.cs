/*
 * Drives one particle layer of an effect. Update calls EmitAndMove, which spawns billboard
 * particles into a pool of one 16-slot block while the plug is enabled. ParticleMove then ages,
 * moves, scales and fades each live particle and writes its four quad vertices into the mesh
 * arrays, which Update assigns to m_mesh. A slot is free while its frame equals float.MaxValue;
 * m_find_x/m_find_y are the search cursor, and m_active_num plus each block's use_count count live
 * slots. Particles spread outward from an elliptical spawn area, slow down over their life, shrink
 * then regrow, and fade in then out.
 */
using UnityEngine;
using rhyme;

namespace eel {
internal class EeL_btl_crumble01_km06_a03p1 : rymFXParticle2Base
{
	/// <summary>
	/// Per-slot particle state: frame is float.MaxValue while the slot is free, negative for a
	/// newly spawned particle not yet advanced, and otherwise its age in frames.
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
	}
	
	/// <summary>
	/// A group of 16 slots; each particle uses four vertices, so a block spans 64 vertices and
	/// block i starts at vertex i * 64.
	/// </summary>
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
	
	private Block[] m_blocks = new Block[1];
	
	public EeL_btl_crumble01_km06_a03p1() : base(1)
	{
	}

	public override void Init()
	{
		m_max_ptcl_num = 15;
		
		Vector2[] uvs = {
			new Vector2(),
			new Vector2(),
			new Vector2(),
			new Vector2(),
		};
		// Mesh for 16 particles, tinted by a fixed grey times the plug color; the zero uvs given
		// here are overwritten per particle by SetVtxUV in ParticleMove.
		InitMesh(16, new Color(0.502935f, 0.502935f, 0.491194f, 1f) * m_plug.real_color, uvs);
		
		for (int i=0; i<1; i++) {
			m_blocks[i] = new Block(i * 64);
		}
	}
	
	public override void Update(Camera camera, float elapsed_frame)
	{
		// Emission and motion write into m_verts and m_uvs, so they must run before those arrays
		// are pushed to the mesh below.
		EmitAndMove(elapsed_frame, m_fx.GetCurFrame(), true);
		
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}
	
	private void EmitAndMove(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float frame = (cur_frame - m_plug.start);
		
		bool is_emit = m_plug.IsEnable(cur_frame);
		if (is_emit && CanEmit()) {
			// Emission timer: elapsed time counts it down, and each time it is at or below zero
			// one particle spawns and two frames are added back, so one particle per two frames.
			// Example: timer 0.5 with elapsed 3 gives -2.5, spawning at ages 2.5 and 0.5, and the
			// timer ends at 1.5.
			m_emit_frame -= elapsed_frame;
			if (m_emit_frame <= 0f) {
				Vector3 onwpos = m_plug.transform.position;
				for (; m_emit_frame <= 0f; m_emit_frame += 2f) {
					float sub_frame = frame;
					float ratio = sub_frame / m_plug.frame_num;
					// How many frames ago this spawn was due; the particle is born that much older
					// so it matches its emission time.
					float cur_time = -m_emit_frame;
					
					float max_time = 45.0f + m_rand.GetFloatSymmetry(15.0f);
					
					// A spawn so overdue that its age already exceeds its life is skipped.
					if (cur_time <= max_time) {
						Ptcl ptcl = null;
						int id_x = m_find_x;
						int id_y = m_find_y;
						// Scans at most 16 slots from the saved cursor, wrapping across blocks,
						// for one whose frame marks it free; if none is found the spawn is
						// dropped.
						for (int loop=16; loop > 0; ) {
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
							if ((++id_y) >= 1) id_y = 0;
						}
						m_find_x = id_x;
						m_find_y = id_y;
						if (ptcl == null) continue;
						
						ptcl.life = max_time;
						// The negative frame tells ParticleMove to step this particle by its
						// catch-up age on its first update instead of by elapsed_frame.
						ptcl.frame = -cur_time;
						ptcl.init_pos = onwpos;
						
						{
							float vx, vy;
							rymSinCos.Get(m_rand.GetFloat(rymUtil.kPI), out vx, out vy);
							// The square root of a uniform value spreads points evenly over the
							// area rather than bunching them at the center; the radius is then
							// stretched to 0.1 on x and 0.75 on y, a tall narrow ellipse.
							float l = rymUtil.FastSqrt(m_rand.GetFloat());
							ptcl.pos.x = 0.1f * l * vx;
							ptcl.pos.y = 0.75f * l * vy;
							// The same radius, as an angle up to π/2, gives through rymSinCos's
							// second output the depth magnitude used for z.
							l *= rymUtil.kPI_OVER2;
							float dummy;
							float vz;
							rymSinCos.Get(l, out dummy, out vz);
							// A symmetric random u becomes sign(u)*(1-u²), pushing values toward
							// ±1: u = 0.5 gives 0.75 and u = -0.5 gives -0.75.
							l = m_rand.GetFloatSymmetry();
							if (l >= 0f) {
								l = (1f - l * l);
							} else {
								l = (-1f + l * l);
							}
							ptcl.pos.z = 0.5f * l * rymUtil.FastSqrt(vz);
							// Initial spin about Z: π/2 plus a symmetric random offset of up to
							// 3π/2.
							float rad = rymUtil.kPI_OVER2 + m_rand.GetFloatSymmetry(rymUtil.kPI_OVER2 * 3f);
							rymUtil.QuaternionZXY(out ptcl.rot, rad, 0f, 0f);
						}
						
						// Particles fly outward along their spawn offset, each axis jittered by up
						// to ±π/6; a zero offset leaves a zero direction.
						ptcl.speed = ptcl.pos;
						ptcl.speed.Normalize();
						rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(rymUtil.kPI_OVER6), m_rand.GetFloatSymmetry(rymUtil.kPI_OVER6), m_rand.GetFloatSymmetry(rymUtil.kPI_OVER6));
						
						{
							const float kAmi = 0.25f;
							float sc_x, sc_y;
							// One random value feeds both axes, so the scale stays uniform at 1
							// plus up to ±0.25.
							float l = m_rand.GetFloatSymmetry(kAmi);
							sc_x = 1f + l;
							sc_y = 1f + l;
							ptcl.scale_x = sc_x;
							ptcl.scale_y = sc_y;
						}
						
						// Random bits; bits 16 and 17 later decide whether the texture is mirrored
						// on each axis.
						ptcl.unique = m_rand.GetUIntMax();
					}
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
		// is_local decides whether offsets are multiplied by tscale; trot rotates them and trans
		// places them.
		bool is_local = GetTRS(out trans, out qrot, out tscale, out trot, out vb, out vc, out vd);
		bool is_frame_advance = elapsed_frame > 0f;
		Vector2 one = new Vector2(1f, 1f);
		Vector2 zero = new Vector2(0f, 0f);
		Vector2 uv_tmp = new Vector2();
		Vector2 uv_tmp2 = new Vector2();
		Color prm_color = m_plug.real_color;
		Color color_tmp = new Color();
		m_update_color = true;
		color_tmp.r = prm_color.r * 0.502935f;
		color_tmp.g = prm_color.g * 0.502935f;
		color_tmp.b = prm_color.b * 0.491194f;
		bool is_upd_color = m_plug.update_color || m_update_color;
		
		Quaternion qrot_tmp = new Quaternion();
		Vector3 scale_tmp = new Vector3(1f, 1f, 1f);
		
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		
		foreach(Block bl in m_blocks) {
			if (bl == null) break;
			if (bl.use_count > 0) {
				int use_count = bl.use_count;
				// Walks slots from last to first and counts down a copy of use_count, leaving the
				// block once every live particle in it has been visited.
				for (int idx=15; idx >= 0; idx--) {
					Ptcl pt = bl.ptcls[idx];
					if (pt.frame != float.MaxValue) {
						// Slot idx owns vertices idx_top + 4*idx through idx_top + 4*idx + 3.
						int draw_idx = bl.idx_top + (idx << 2);
						
						float frame;
						float mult;
						if (is_frame_advance) {
							
							float cur_time;
							// A non-negative frame is an ordinary age advanced by elapsed_frame; a
							// negative one is replaced by its catch-up age, which also becomes
							// this step's length.
							if (pt.frame >= 0.0f) {
								cur_time = elapsed_frame;
								pt.frame += cur_time;
							} else {
								cur_time = -pt.frame;
								pt.frame = cur_time;
							}
							
							// Expired particles are cleared from the mesh and their slot is freed
							// for the emitter's scan.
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
							
							float r;
							{
								// Speed factor eases from 0.04 to 0 over the life: with t =
								// frame/life, r = 0.04*(1 - t(2-t)); t = 0.5 gives 0.01 and t = 1
								// gives 0.
								float ri = mult; ri = -ri * (ri - 2f); r = 0.04f - 0.04f * ri;
							}
							cur_time *= r;
							pt.pos.x += pt.speed.x * cur_time;
							pt.pos.y += pt.speed.y * cur_time;
							pt.pos.z += pt.speed.z * cur_time;
						} else {
							// With no time advance the particle keeps its age and position and is
							// only redrawn.
							frame = pt.frame;
							mult = frame / pt.life;
						}
						
						
						qrot_tmp = pt.rot;
						float scale_x, scale_y;
						// Size shrinks from 1 to 0.5 over the first 10% of life and grows back to
						// 1 over the rest; t = 0.05 and t = 0.55 both give 0.75.
						if (mult < 0.1f) {
							mult *= 10f;
							scale_x = 1f + -0.5f * mult;
							scale_y = 1f + -0.5f * mult;
						} else {
							mult = (mult - 0.1f) * 1f/(1f-0.1f);
							scale_x = 0.5f + 0.5f * mult;
							scale_y = 0.5f + 0.5f * mult;
						}
						scale_tmp.x = pt.scale_x * scale_x;
						scale_tmp.y = pt.scale_y * scale_y;
						
						float amp;
						{
							// Alpha rises from 0 to 1 over the first 20% of life and falls back to
							// 0 by the end; t = 0.6 gives 0.5.
							mult = frame / pt.life;
							if (mult < 0.2f) {
								mult *= 5f;
								amp = mult;
							} else {
								mult = (mult - 0.2f) * 1f/(1f-0.2f);
								amp = 1f - mult;
							}
						}
						color_tmp.a = prm_color.a * amp;
						
						
						// Each flag bit swaps the 0 and 1 coordinates on its axis, mirroring the
						// texture.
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
						
						// The offset is rotated by the transform; trans is added before Rot2VecBB
						// and removed after, so SetVtxPos receives the rotated offset without the
						// translation.
						trot.GetRotate(out pos, ref pos);
						
						pos.x += trans.x;
						pos.y += trans.y;
						pos.z += trans.z;
						
						Vector3 vec0, vec1;
						Rot2VecBB(out vec0, out vec1, ref qrot_tmp);
						
						pos.x -= trans.x;
						pos.y -= trans.y;
						pos.z -= trans.z;
						
						// Billboard corner vectors are scaled by particle size times the transform
						// scale.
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
						
						// Full color is written when either flag asks for it, otherwise only
						// alpha.
						if (is_upd_color) {
							SetVtxColor(colors, draw_idx, ref color_tmp);
						} else {
							SetVtxAlpha(colors, draw_idx, ref color_tmp);
						}
						
						if (--use_count == 0) break;
					}
				}
			}
		}
	}
}
}
