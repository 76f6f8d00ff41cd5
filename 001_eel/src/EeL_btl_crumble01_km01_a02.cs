/*
 * Builds a scripted effect from two particle emitters. The script passes its encoded data string
 * to the base initializer, and its factory builds the matching emitter for object index 0 or 1.
 * Each emitter keeps blocks of 16 particle slots, and each slot owns a four-vertex quad at a fixed
 * offset in one shared mesh. On every Update an emitter first spawns particles on a two-frame
 * timer, claiming free slots through a saved search cursor. It then ages, moves and lays out every
 * live particle and copies the vertex and UV arrays into the mesh. Init must run before Update,
 * because emission reads the blocks that Init creates.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel {
//------------------------------------------------------------
// EeL_btl_crumble01_km01_a02
//------------------------------------------------------------
[AddComponentMenu("EeL/EeL_btl_crumble01_km01_a02")]
public class EeL_btl_crumble01_km01_a02 : rhyme.rymFXScript
{
	/// <summary>
	/// Encoded effect data, kept as an opaque string and handed unchanged to base._init by IS.
	/// </summary>
	static string B = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgECamZk/AACAP2YrAAAAAAAA2w/JPwAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAADNzEy+ZisAAAAAAADbD8k/AAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAsE8AADB1AAA=";
	/// <summary>
	/// Runs the base initialization with the data in B.
	/// </summary>
	protected override void IS() { base._init(B); }
	/// <summary>
	/// Factory for the effect's sub-objects: index 0 builds the flat-spread emitter and index 1 the
	/// elliptical one. Any other index yields null, so callers must handle a null result.
	/// </summary>
	protected override rhyme.rymFXObject O(int i, object[] o) {
		switch (i) {
		case 0: return new EeL_btl_crumble01_km01_a02p0();
		case 1: return new EeL_btl_crumble01_km01_a02p1();
		}
		return null;
	}
	public override uint GetStamp()
	{
		// A fixed number returned as is; nothing in this script computes or checks it.
		return 2014071712;
	}
	public override string GetName()
	{
		return "EeL_btl_crumble01_km01_a02";
	}
}
//------------------------------------------------------------
// EeL_btl_crumble01_km01_a02p0
//------------------------------------------------------------
class EeL_btl_crumble01_km01_a02p0 : rhyme.rymFXParticle2Base 
{
	/// <summary>
	/// Four blocks of 16 slots, 64 particles in all. Entries stay null until Init fills them, and
	/// UpdatePtcl relies on that when it stops at the first null block.
	/// </summary>
	Block[] m_blocks = new Block[4];
	public EeL_btl_crumble01_km01_a02p0() : base(0) {
	}
	public override void Init()
	{
		m_max_ptcl_num = 60;
		Vector2[] tbl = new Vector2[]{
			new Vector2(0.000000f, 0.000000f), 
			new Vector2(0.000000f, 0.000000f), 
			new Vector2(0.000000f, 0.000000f), 
			new Vector2(0.000000f, 0.000000f), 
		};
		// The mesh is sized with 16 * 4, matching 4 blocks of 16 slots. Its base color is a fixed
		// grey factor times the plug color, and the table of four zero vectors is passed along
		// with it.
		this.InitMesh(16 * 4, new Color(0.502935f, 0.502935f, 0.502935f, 1.000000f) * m_plug.real_color, tbl);
		for (int bi=0;bi<4;bi++) {
			// A block's vertex offset is bi * 64 because each of its 16 particles owns 4 vertices.
			// For example, block 2 starts at vertex 128, and its slot 3 starts at 128 + 12 = 140.
			m_blocks[bi] = new Block(bi * 16 * 4);
		}
	}
	public override void Update(UnityEngine.Camera camera, float elapsed_frame)
	{
		UpdateAll(elapsed_frame, m_fx.GetCurFrame(), true);
		// The vertex and UV arrays are copied into the mesh only after every particle has been
		// written, so the mesh sees one finished frame.
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}
	/// <summary>
	/// Emission runs only while the plug is enabled at the current frame and the base class allows
	/// it. Existing particles are updated regardless, so live ones finish their life after emission
	/// stops.
	/// </summary>
	void UpdateAll(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float frame = cur_frame - m_plug.start;
		bool is_enable = m_plug.IsEnable(cur_frame);
		// エミット
		if (is_enable && CanEmit()) {
			// The emit timer counts down by the elapsed frames; a batch is due once it reaches
			// zero or below.
			m_emit_frame -= elapsed_frame;
			if (m_emit_frame <= 0.0f) {
				// The emitter's world position, rotation and scale are sampled once per call and
				// shared by every particle born in it.
				Vector3 emit_pos = m_plug.transform.position;
				Quaternion emit_q = m_plug.transform.rotation;
				rymMatrix3x3 emit_m;
				emit_m = new rymMatrix3x3();
				emit_m.FromQuaternion(ref emit_q);
				Vector3 emit_sc = m_plug.transform.lossyScale;
				if (Mathf.Abs(1.0f - emit_sc.x) < 0.000001f && Mathf.Abs(1.0f - emit_sc.y) < 0.000001f && Mathf.Abs(1.0f - emit_sc.z) < 0.000001f) {
					emit_sc.x = float.MaxValue;	// 1.0fのままスケーリング計算を行わないように
				}
				// Catch-up loop: each pass emits one batch and adds 2 frames to the timer, and it
				// repeats while the timer is still non-positive. Example: timer 0.5 and elapsed 3
				// give -2.5, so a batch with emit_time 2.5 runs. The timer becomes -0.5, a second
				// batch with emit_time 0.5 runs, and the loop ends at 1.5.
				do {
					float base_frame = frame;
					float loop_time = base_frame / m_plug.frame_num;	// ループ数
					int emit_num = 4;
					// How many frames ago this batch was due. It becomes each particle's negative
					// start frame so that UpdatePtcl can move the particle forward by that lag.
					float emit_time = -m_emit_frame;
					for (; emit_num > 0; emit_num--) {
						float life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
						// A particle whose lag already exceeds its life (45 plus a random term
						// scaled by 15) is not spawned.
						if (emit_time <= life) {
							Ptcl ptcl = null;
							// The free-slot search starts at the saved cursor, walks slot by slot
							// and wraps to block 0 after the last block. fi falls by one for each
							// occupied slot, so the search gives up once it has seen every slot
							// taken.
							int find_x = m_find_x;
							int find_y = m_find_y;
							// 空きを探す
							for (int fi=4 * 16;fi>0;) {
								// 使用中
								Block blk = m_blocks[find_y];
								while (find_x < 16) {
									// A frame of float.MaxValue marks a free slot. Claiming it
									// raises both the block count and the emitter count, which
									// UpdatePtcl lowers again on expiry.
									if (blk.ptcls[find_x].frame == float.MaxValue) {
										ptcl = blk.ptcls[find_x];
										blk.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										fi = 0;
										break;
									}
									find_x++;
									fi--;
								}
								find_x = 0;
								find_y++;
								if (find_y >= 4) {
									find_y = 0;
								}
							}
							// The cursor is stored so the next search resumes where this one
							// stopped instead of at slot 0 of block 0.
							m_find_x = find_x;
							m_find_y = find_y;
							// With no free slot, this particle is dropped and the batch moves on
							// to the next one.
							if (ptcl == null) {
								continue;
							}
							ptcl.life = life;
							// The negative start frame carries the lag, and UpdatePtcl turns it
							// positive on its first pass.
							ptcl.frame = -emit_time;

							// 初期位置
							ptcl.init_pos = emit_pos;
							// fv0 is a per-frame drift and fv1 a per-frame acceleration, both
							// built from the emitter rotation at birth, so they stay fixed for the
							// particle's whole life.
							emit_m.GetRotate(out ptcl.fv0, 0.0f, 0.04f, -0.04f);
							// Skipped when the unit-scale sentinel was set above, which leaves the
							// rotated vector unscaled.
							if (emit_sc.x != float.MaxValue) {
								ptcl.fv0.x *= emit_sc.x;
								ptcl.fv0.y *= emit_sc.y;
								ptcl.fv0.z *= emit_sc.z;
							}
							emit_m.GetRotate(out ptcl.fv1, 0.0f, -0.002f, 0.0f);
							if (emit_sc.x != float.MaxValue) {
								ptcl.fv1.x *= emit_sc.x;
								ptcl.fv1.y *= emit_sc.y;
								ptcl.fv1.z *= emit_sc.z;
							}
							// The start offset lies on a flat patch spread by 2 in x and 0.8 in y
							// around the emitter, with z fixed at 0.
							ptcl.pos.x = m_rand.GetFloatSymmetry(2.0f);
							ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.z = 0.0f;
							float ptcl_p_rot = m_rand.GetFloatSymmetry(2.0f*Mathf.PI);
							rymUtil.QuaternionZXY(out ptcl.rot, ptcl_p_rot, 0.0f, 0.0f);
							// The direction of travel points outward along the start offset. It is
							// then turned on each axis by a random angle scaled by pi/6.
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.5f*Mathf.PI/3.0f), m_rand.GetFloatSymmetry(0.5f*Mathf.PI/3.0f), m_rand.GetFloatSymmetry(0.5f*Mathf.PI/3.0f));
							// Width and height are drawn separately around 0.2, so the pieces are
							// usually not square.
							float sc_x = 0.20f + m_rand.GetFloatSymmetry(0.125f);
							float sc_y = 0.20f + m_rand.GetFloatSymmetry(0.125f);
							ptcl.scale_x = sc_x;
							ptcl.scale_y = sc_y;
							// Random bits kept for layout; UpdatePtcl reads bits 16 and 17 to
							// mirror the texture for each particle.
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
					m_emit_frame += 2.0f;	// 1/30秒間隔
				} while (m_emit_frame <= 0.0f);
			}
		}
		// 更新
		UpdatePtcl(elapsed_frame);
	}
	/// <summary>
	/// Advances every live particle by elapsed_frame and writes its quad. When elapsed_frame is
	/// zero or less, ages and positions stay as they are and only the quad is rebuilt from the
	/// current state.
	/// </summary>
	void UpdatePtcl(float elapsed_frame)
	{
		// TRS
		Vector3 trans;
		Vector3 mesh2world_scale;
		Vector3 mesh2local_scale;
		Vector3 mesh2local_work;
		Vector3 tpos_p;
		Vector3 tpos_r;
		Vector3 vec0;
		Vector3 vec1;
		Quaternion q;
		rymMatrix3x3 m;
		bool trs_enable = GetTRS(out trans, out q, out mesh2world_scale, out m, out mesh2local_scale, out mesh2local_work, out tpos_r);
		bool is_elapsed = elapsed_frame > 0.0f;
		// UV座標
		Vector2 uv0 = new Vector2(0.0f, 0.0f);
		Vector2 uv1 = new Vector2(1.0f, 1.0f);
		Vector2 uv0wk = new Vector2();
		Vector2 uv1wk = new Vector2();
		// カラー
		Color p_color = new Color(m_plug.real_color.r * 0.502935f, m_plug.real_color.g * 0.502935f, m_plug.real_color.b * 0.502935f, m_plug.real_color.a);
		bool update_color = m_plug.update_color || m_update_color;
		// レンダリング用ワーク
		Quaternion wp_rot;
		Vector3 wp_scale = new Vector3(1.0f, 1.0f, 1.0f);
		rymFXParticle2Base my = this;
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		// A null block means Init has not run, so the walk stops there.
		foreach (Block blk in m_blocks) {
			if (blk == null) {
				break;
			}
			if (blk.use_count > 0) {
				int use_count = blk.use_count;
				// Slots are visited from 15 down. The local use_count lets the loop stop as soon
				// as every live slot of the block has been handled.
				for (int ptcl_idx=16-1;ptcl_idx>=0;ptcl_idx--) {
					Ptcl ptcl = blk.ptcls[ptcl_idx];
					if (ptcl.frame != float.MaxValue) {
						// パーティクル更新
						int idx_top = blk.idx_top + ptcl_idx * 4;
						float frame;
						float life_rate;
						float mx;
						if (is_elapsed) {
							// A negative frame is a newborn's lag, so the particle jumps straight
							// to that age instead of adding this frame's time. For example, a
							// particle due 2.5 frames ago starts at frame 2.5 and also moves 2.5
							// frames' worth.
							if (ptcl.frame >= 0) {
								mx = elapsed_frame;
								ptcl.frame += mx;
							} else {
								mx = -ptcl.frame;
								ptcl.frame = mx;
							}
							// 動作
							if (ptcl.frame > ptcl.life) {
								this.ClearVtx(idx_top);
								ptcl.frame = float.MaxValue;
								blk.use_count--;
								this.m_active_num--;
								use_count--;
								if (use_count == 0) {
									break;
								}
								continue;
							}
							frame = ptcl.frame;
							life_rate = frame / ptcl.life;
							// Motion is 0.04 units per elapsed frame along the direction of
							// travel.
							mx = 0.04f*mx;
							ptcl.pos.x += ptcl.speed.x * mx;
							ptcl.pos.y += ptcl.speed.y * mx;
							ptcl.pos.z += ptcl.speed.z * mx;
						} else {
							frame = ptcl.frame;
							life_rate = frame / ptcl.life;
						}
						wp_rot = ptcl.rot;
						float sc_x;
						float sc_y;
						{
							// Size shrinks with the square of life progress t, using the factor 1
							// - 0.8 t². That gives 0.8 at half life and 0.2 at the end.
							float zoomInTRate = life_rate;
							zoomInTRate *= zoomInTRate;
							sc_x = 1.0f + -0.8f * zoomInTRate;
							sc_y = 1.0f + -0.8f * zoomInTRate;
						}
						wp_scale.x = ptcl.scale_x * sc_x;
						wp_scale.y = ptcl.scale_y * sc_y;
						// UV座標
						if ((ptcl.unique & 0x00010000) == 0) {
							uv0wk.x = uv1.x;
							uv1wk.x = uv0.x;
						} else {
							uv0wk.x = uv0.x;
							uv1wk.x = uv1.x;
						}
						if ((ptcl.unique & 0x00020000) == 0) {
							uv0wk.y = uv1.y;
							uv1wk.y = uv0.y;
						} else {
							uv0wk.y = uv0.y;
							uv1wk.y = uv1.y;
						}
						// 位置
						if (trs_enable) {
							tpos_p.x = ptcl.pos.x * mesh2world_scale.x;
							tpos_p.y = ptcl.pos.y * mesh2world_scale.y;
							tpos_p.z = ptcl.pos.z * mesh2world_scale.z;
						} else {
							tpos_p = ptcl.pos;
						}
						// ローカル座標→ローカル軸に合わせた回転後のワールド座標
						m.GetRotate(out tpos_p, ref tpos_p);
						// 生成された時のパーティクル座標を加算し、初期ワールド座標に
						tpos_p.x += trans.x; tpos_p.y += trans.y; tpos_p.z += trans.z;
						{
							// Closed-form motion: frame times fv0, plus frame(frame+1)/2 times
							// fv1, which sums a constant per-frame acceleration. At frame 10 this
							// is 10 fv0 + 55 fv1, so fv1's -0.002 contributes -0.11 along the
							// rotated y axis.
							float frame2 = ptcl.frame;
							tpos_p.x += frame2 * ptcl.fv0.x;
							tpos_p.y += frame2 * ptcl.fv0.y;
							tpos_p.z += frame2 * ptcl.fv0.z;
						}
						{
							float frame2 = ptcl.frame;
							float frame_acc = (frame2 * 0.5f * (frame2 + 1.0f));
							tpos_p.x += frame_acc * ptcl.fv1.x;
							tpos_p.y += frame_acc * ptcl.fv1.y;
							tpos_p.z += frame_acc * ptcl.fv1.z;
						}
						// ベクトルは張り合わせて先に計算
						my.Rot2VecBB(out vec0, out vec1, ref wp_rot);
						// 位置を戻す
						tpos_p.x -= trans.x; tpos_p.y -= trans.y; tpos_p.z -= trans.z;
						// スケール値を合わせておく
						float vec0_tx = wp_scale.x * mesh2world_scale.x;
						float vec0_ty = wp_scale.y * mesh2world_scale.y;
						vec0.x *= vec0_tx; vec0.y *= vec0_tx; vec0.z *= vec0_tx;
						vec1.x *= vec0_ty; vec1.y *= vec0_ty; vec1.z *= vec0_ty;
						// 反映
						my.SetVtxPos(idx_top, ref tpos_p, ref vec0, ref vec1);
						SetVtxUV(uvs, idx_top, ref uv0wk, ref uv1wk);
						if (update_color) {
							SetVtxColor(colors, idx_top, ref p_color);
						}
						use_count--;
						if (use_count == 0) {
							break;
						}
						
					}
				}
			}
			
		}
	}
	//------------------------------------------------------------
	class Ptcl
	{
		/// <summary>
		/// Slot state: float.MaxValue when free, negative while holding a newborn's lag, and
		/// otherwise the age in frames that is compared against life.
		/// </summary>
		public float frame = float.MaxValue;	// 決定者かつオフフラグ
		public Vector3 pos;
		public Vector3 init_pos;
		public float life;
		/// <summary>
		/// Unit direction, multiplied each frame by the distance moved.
		/// </summary>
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
		/// <summary>
		/// Live particles in this block; the emit search raises it and expiry lowers it.
		/// </summary>
		public int use_count;
		/// <summary>
		/// First vertex index of this block's quads.
		/// </summary>
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];
		public Block(int idx)
		{
			idx_top = idx;
			for (int i=0;i<16;i++) {
				ptcls[i] = new Ptcl();
			}
		}
	}
}

//------------------------------------------------------------
// EeL_btl_crumble01_km01_a02p1
//------------------------------------------------------------
class EeL_btl_crumble01_km01_a02p1 : rhyme.rymFXParticle2Base 
{
	/// <summary>
	/// Two blocks, so 32 slots in all.
	/// </summary>
	Block[] m_blocks = new Block[2];
	public EeL_btl_crumble01_km01_a02p1() : base(1) {
	}
	public override void Init()
	{
		m_max_ptcl_num = 30;
		Vector2[] tbl = new Vector2[]{
			new Vector2(0.000000f, 0.000000f), 
			new Vector2(0.000000f, 0.000000f), 
			new Vector2(0.000000f, 0.000000f), 
			new Vector2(0.000000f, 0.000000f), 
		};
		// Uses the same grey factor as the first emitter on red and green but a slightly lower one
		// on blue, and UpdatePtcl repeats these factors.
		this.InitMesh(8 * 4, new Color(0.502935f, 0.502935f, 0.491194f, 1.000000f) * m_plug.real_color, tbl);
		for (int bi=0;bi<2;bi++) {
			m_blocks[bi] = new Block(bi * 16 * 4);
		}
	}
	public override void Update(UnityEngine.Camera camera, float elapsed_frame)
	{
		UpdateAll(elapsed_frame, m_fx.GetCurFrame(), true);
		m_mesh.vertices = m_verts;
		m_mesh.uv = m_uvs;
	}
	void UpdateAll(float elapsed_frame, float cur_frame, bool enable_skip)
	{
		float frame = cur_frame - m_plug.start;
		bool is_enable = m_plug.IsEnable(cur_frame);
		// エミット
		if (is_enable && CanEmit()) {
			m_emit_frame -= elapsed_frame;
			if (m_emit_frame <= 0.0f) {
				Vector3 emit_pos = m_plug.transform.position;
				do {
					float base_frame = frame;
					float loop_time = base_frame / m_plug.frame_num;	// ループ数
					// Two particles per batch, on the same two-frame timer as the first emitter.
					int emit_num = 2;
					float emit_time = -m_emit_frame;
					for (; emit_num > 0; emit_num--) {
						float life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
						if (emit_time <= life) {
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// 空きを探す
							for (int fi=2 * 16;fi>0;) {
								// 使用中
								Block blk = m_blocks[find_y];
								while (find_x < 16) {
									if (blk.ptcls[find_x].frame == float.MaxValue) {
										ptcl = blk.ptcls[find_x];
										blk.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										fi = 0;
										break;
									}
									find_x++;
									fi--;
								}
								find_x = 0;
								find_y++;
								if (find_y >= 2) {
									find_y = 0;
								}
							}
							m_find_x = find_x;
							m_find_y = find_y;
							if (ptcl == null) {
								continue;
							}
							ptcl.life = life;
							ptcl.frame = -emit_time;

							ptcl.init_pos = emit_pos;
							float cth_d, sth_d;
							// The start point uses an angle from GetFloat(PI) and the square root
							// of a random radius. Taking the square root pushes points outward,
							// which evens out their density by area. x is squeezed by 0.1 and y
							// stretched by 0.75, so the points lie in a tall ellipse.
							rymSinCos.Get(m_rand.GetFloat(Mathf.PI), out cth_d, out sth_d);
							float work_range = rymUtil.FastSqrt(m_rand.GetFloat());
							ptcl.pos.x = 0.1f * work_range * cth_d;	// cosθ、sinθを両方掛けて投入確率を適正に
							ptcl.pos.y = 0.75f * work_range * sth_d;	// 縦横比
							work_range *= 0.5f * Mathf.PI;
							float cos_f, sin_f;
							rymSinCos.Get(work_range, out cos_f, out sin_f);
							work_range = m_rand.GetFloatSymmetry();
							// 奥行き
							if (work_range >= 0) {
								work_range = 1.0f - (work_range * work_range);
							} else {
								work_range = -1.0f + (work_range * work_range);
							}
							ptcl.pos.z = 2.0f * work_range * rymUtil.FastSqrt(sin_f);
							// Spin starts at pi/2 plus a random term scaled by 1.5 pi.
							float ptcl_p_rot = 0.5f * Mathf.PI + m_rand.GetFloatSymmetry(1.5f*Mathf.PI);
							rymUtil.QuaternionZXY(out ptcl.rot, ptcl_p_rot, 0.0f, 0.0f);
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.5f*Mathf.PI/3.0f), m_rand.GetFloatSymmetry(0.5f*Mathf.PI/3.0f), m_rand.GetFloatSymmetry(0.5f*Mathf.PI/3.0f));
							float sc_x;
							float sc_y;
							{
								// One random term sets both axes, so these quads stay square at 1
								// plus a term scaled by 0.25.
								float work = m_rand.GetFloatSymmetry(0.25f);
								sc_x = 1.0f + work;
								sc_y = 1.0f + work;
							}
							ptcl.scale_x = sc_x;
							ptcl.scale_y = sc_y;
							ptcl.unique = m_rand.GetUIntMax();
						}
					}
					m_emit_frame += 2.0f;	// 1/30秒間隔
				} while (m_emit_frame <= 0.0f);
			}
		}
		// 更新
		UpdatePtcl(elapsed_frame);
	}
	/// <summary>
	/// Follows the same walk as the first emitter's UpdatePtcl, with three differences: speed eases
	/// to zero, size dips and recovers, and alpha fades in then out. There is no fv drift term.
	/// </summary>
	void UpdatePtcl(float elapsed_frame)
	{
		// TRS
		Vector3 trans;
		Vector3 mesh2world_scale;
		Vector3 mesh2local_scale;
		Vector3 mesh2local_work;
		Vector3 tpos_p;
		Vector3 tpos_r;
		Vector3 vec0;
		Vector3 vec1;
		Quaternion q;
		rymMatrix3x3 m;
		bool trs_enable = GetTRS(out trans, out q, out mesh2world_scale, out m, out mesh2local_scale, out mesh2local_work, out tpos_r);
		bool is_elapsed = elapsed_frame > 0.0f;
		// UV座標
		Vector2 uv0 = new Vector2(0.0f, 0.0f);
		Vector2 uv1 = new Vector2(1.0f, 1.0f);
		Vector2 uv0wk = new Vector2();
		Vector2 uv1wk = new Vector2();
		// カラー
		Color plugColor = m_plug.real_color;
		Color p_color = new Color();
		// Forcing this flag makes update_color true, so the per-particle alpha set below reaches
		// the vertices through SetVtxColor every frame.
		m_update_color = true;
		p_color.r = plugColor.r * 0.502935f;
		p_color.g = plugColor.g * 0.502935f;
		p_color.b = plugColor.b * 0.491194f;
		bool update_color = m_plug.update_color || m_update_color;
		// レンダリング用ワーク
		Quaternion wp_rot;
		Vector3 wp_scale = new Vector3(1.0f, 1.0f, 1.0f);
		rymFXParticle2Base my = this;
		Vector2[] uvs = m_uvs;
		Color[] colors = m_colors;
		foreach (Block blk in m_blocks) {
			if (blk == null) {
				break;
			}
			if (blk.use_count > 0) {
				int use_count = blk.use_count;
				for (int ptcl_idx=16-1;ptcl_idx>=0;ptcl_idx--) {
					Ptcl ptcl = blk.ptcls[ptcl_idx];
					if (ptcl.frame != float.MaxValue) {
						// パーティクル更新
						int idx_top = blk.idx_top + ptcl_idx * 4;
						float frame;
						float life_rate;
						float mx;
						if (is_elapsed) {
							if (ptcl.frame >= 0) {
								mx = elapsed_frame;
								ptcl.frame += mx;
							} else {
								mx = -ptcl.frame;
								ptcl.frame = mx;
							}
							// 動作
							if (ptcl.frame > ptcl.life) {
								this.ClearVtx(idx_top);
								ptcl.frame = float.MaxValue;
								blk.use_count--;
								this.m_active_num--;
								use_count--;
								if (use_count == 0) {
									break;
								}
								continue;
							}
							frame = ptcl.frame;
							life_rate = frame / ptcl.life;
							float velSpd;
							float sLRate = life_rate;
							// Ease-out: 2t - t² runs from 0 to 1, so velSpd falls from 0.04 at
							// birth to 0 at death. At t = 0.5 it is 0.04 × 0.25 = 0.01.
							sLRate = -sLRate*(sLRate-2.0f);
							velSpd = 0.04f + -0.04f*sLRate;
							mx = velSpd*mx;
							ptcl.pos.x += ptcl.speed.x * mx;
							ptcl.pos.y += ptcl.speed.y * mx;
							ptcl.pos.z += ptcl.speed.z * mx;
						} else {
							frame = ptcl.frame;
							life_rate = frame / ptcl.life;
						}
						wp_rot = ptcl.rot;
						float sc_x;
						float sc_y;
						{
							// スケール1.0に
							float zoomInTRate = life_rate;
							float offsetZLive;
							const float nonNarrowRate = 0.1f;
							// Size drops from 1 to 0.5 over the first tenth of life, then climbs
							// back to 1 by the end. At t = 0.55 it is 0.5 + 0.5 × 0.5 = 0.75.
							if (zoomInTRate < nonNarrowRate) {
								zoomInTRate *= 1.0f / nonNarrowRate;
								offsetZLive = 1.0f;
								sc_x = offsetZLive + -0.5f*zoomInTRate;
								sc_y = sc_x;
							} else {
								zoomInTRate = (zoomInTRate - nonNarrowRate)*(1.0f/(1.0f-nonNarrowRate));
								offsetZLive = 0.5f;
								sc_x = offsetZLive + 0.5f * zoomInTRate;
								sc_y = sc_x;
							}
						}
						wp_scale.x = ptcl.scale_x * sc_x;
						wp_scale.y = ptcl.scale_y * sc_y;
						float alphaRate;
						{
							float zoomInTRate = life_rate;
							const float nonNarrowRate = 0.2f;
							// Alpha rises from 0 to 1 over the first fifth of life, then falls to
							// 0 by the end. At t = 0.6 it is 1 - 0.4/0.8 = 0.5.
							if (zoomInTRate < nonNarrowRate) {
								zoomInTRate *= 1.0f / nonNarrowRate;
							} else {
								zoomInTRate = (zoomInTRate - nonNarrowRate)*(1.0f/(1.0f-nonNarrowRate));
								zoomInTRate = 1.0f - zoomInTRate;
							}
							alphaRate = zoomInTRate;
						}
						p_color.a = plugColor.a * alphaRate;
						// UV座標
						if ((ptcl.unique & 0x00010000) == 0) {
							uv0wk.x = uv1.x;
							uv1wk.x = uv0.x;
						} else {
							uv0wk.x = uv0.x;
							uv1wk.x = uv1.x;
						}
						if ((ptcl.unique & 0x00020000) == 0) {
							uv0wk.y = uv1.y;
							uv1wk.y = uv0.y;
						} else {
							uv0wk.y = uv0.y;
							uv1wk.y = uv1.y;
						}
						// 位置
						if (trs_enable) {
							tpos_p.x = ptcl.pos.x * mesh2world_scale.x;
							tpos_p.y = ptcl.pos.y * mesh2world_scale.y;
							tpos_p.z = ptcl.pos.z * mesh2world_scale.z;
						} else {
							tpos_p = ptcl.pos;
						}
						// ローカル座標→ローカル軸に合わせた回転後のワールド座標
						m.GetRotate(out tpos_p, ref tpos_p);
						// 生成された時のパーティクル座標を加算し、初期ワールド座標に
						tpos_p.x += trans.x; tpos_p.y += trans.y; tpos_p.z += trans.z;
						// ベクトルは張り合わせて先に計算
						my.Rot2VecBB(out vec0, out vec1, ref wp_rot);
						// 位置を戻す
						tpos_p.x -= trans.x; tpos_p.y -= trans.y; tpos_p.z -= trans.z;
						// スケール値を合わせておく
						float vec0_tx = wp_scale.x * mesh2world_scale.x;
						float vec0_ty = wp_scale.y * mesh2world_scale.y;
						vec0.x *= vec0_tx; vec0.y *= vec0_tx; vec0.z *= vec0_tx;
						vec1.x *= vec0_ty; vec1.y *= vec0_ty; vec1.z *= vec0_ty;
						// 反映
						my.SetVtxPos(idx_top, ref tpos_p, ref vec0, ref vec1);
						SetVtxUV(uvs, idx_top, ref uv0wk, ref uv1wk);
						if (update_color) {
							SetVtxColor(colors, idx_top, ref p_color);
						} else {
							SetVtxAlpha(colors, idx_top, ref p_color);
						}
						use_count--;
						if (use_count == 0) {
							break;
						}
						
					}
				}
			}
			
		}
	}
	//------------------------------------------------------------
	class Ptcl
	{
		/// <summary>
		/// Same slot states as the first emitter's Ptcl: MaxValue when free, negative while holding
		/// a pending lag, otherwise the age.
		/// </summary>
		public float frame = float.MaxValue;	// 決定者かつオフフラグ
		public Vector3 pos;
		public Vector3 init_pos;
		public float life;
		public Vector3 speed;
		public Quaternion rot;

		public float scale_x;
		public float scale_y;
		public uint unique;
	}
	class Block
	{
		public int use_count;
		public int idx_top;
		public Ptcl[] ptcls = new Ptcl[16];
		public Block(int idx)
		{
			idx_top = idx;
			for (int i=0;i<16;i++) {
				ptcls[i] = new Ptcl();
			}
		}
	}
}

} // namespace eel
