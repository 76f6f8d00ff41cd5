/*
 * Runs a particle effect that emits four small quads every two frames over a flat rectangle around
 * the plug. Each quad moves outward at constant speed and also drifts along two per-particle world
 * vectors, one fixed and one accumulating. _Update handles the timed emission into a pool of four
 * 16-slot blocks. At emission it captures the emitter's rotation and scale into each particle's
 * drift vectors. _Act then ages each particle, shrinks it with a quadratic curve and writes its
 * four vertices into the shared mesh arrays that Update pushes to the mesh.
 */
using UnityEngine;
using rhyme;
using Random = System.Random;



//## clsdef EeL_btl_crumble01_km05_a05p0
namespace eel {
//## extends rhyme.rymFXParticle2Base
internal class EeL_btl_crumble01_km05_a05p0 : rymFXParticle2Base
{
//## decl
	class Ptcl {
		public Vector3 pos;
		public Vector3 init_pos;
		public float life;
		public Vector3 speed;
		public Quaternion rot;
		public float scale_x, scale_y;
		public uint unique;
		/// <summary>
		/// Per-frame drift: the emitter-rotated (0, 0.04, -0.04), scaled by the emitter's lossy
		/// scale when that scale is not 1.
		/// </summary>
		public Vector3 fv0;
		/// <summary>
		/// Accumulating drift, built from (0, -0.002, 0) in the same way as fv0.
		/// </summary>
		public Vector3 fv1;
		/// <summary>
		/// float.MaxValue marks a free slot; a negative value is the frame delay before the
		/// particle's clock starts.
		/// </summary>
		public float frame = float.MaxValue;
	}
//## end

	class Block {
		public int use_count;
		/// <summary>
		/// Vertex base for the block: 16 slots times 4 vertices, so block i starts at i * 64.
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

	/// <summary>
	/// Four blocks give 64 slots, matching InitMesh(64, ...).
	/// </summary>
	Block[] m_blocks = new Block[4];



//## constructor( %EEL_TYPE_FX_PPTCLComp )
public EeL_btl_crumble01_km05_a05p0()
	: base(0)
//## body
{
}
//## end



//## method_body void Init()
override public void Init()
{
	m_max_ptcl_num = 60;

	Vector2[] atlas_uvs = new Vector2[]{
		new Vector2(0, 0),
		new Vector2(0, 0),
		new Vector2(0, 0),
		new Vector2(0, 0),
	};
	InitMesh(64, new Color(0.5029351f,0.5029351f,0.5029351f,1.0f) * m_plug.real_color, atlas_uvs);

	for (int i = 0; i < 4; i++) {
		m_blocks[i] = new Block(i * 64);
	}
}
//## end



//## method_body void Update(Camera camera, float elapsed_frame)
override public void Update(Camera camera, float elapsed_frame)
{
	_Update(elapsed_frame, m_fx.GetCurFrame(), true);

	m_mesh.vertices = m_verts;
	m_mesh.uv = m_uvs;
}
//## end



//## method void _Update(float elapsed_frame, float cur_frame, bool enable_skip)
void _Update(float elapsed_frame, float cur_frame, bool enable_skip)
{
	// エミットパラメータの計算.
	float plug_frame = cur_frame - m_plug.start;
	bool is_emit = m_plug.IsEnable(cur_frame);

	if (is_emit && CanEmit()) {
		// Emission pacing: each loop pass emits one batch of four and adds 2 frames, so a 5-frame
		// step from 0 emits batches 5, 3 and 1 frames late.
		m_emit_frame -= elapsed_frame;

		if (m_emit_frame <= 0) {
			Vector3 emit_pos = m_plug.transform.position;
			Quaternion emit_rot = m_plug.transform.rotation;
			rymMatrix3x3 mtx_l2w = new rymMatrix3x3();
			mtx_l2w.FromQuaternion(ref emit_rot);
			Vector3 emit_scl = m_plug.transform.lossyScale;
			// A scale within 1e-6 of 1 on every axis is marked by setting x to MaxValue, which
			// makes the drift-vector scaling below skip.
			if (Mathf.Abs(1 - emit_scl.x) < 0.000001f
				&& Mathf.Abs(1 - emit_scl.y) < 0.000001f
				&& Mathf.Abs(1 - emit_scl.z) < 0.000001f) {
				emit_scl.x = float.MaxValue;
			}

			// エミット且つ、エミットする時間を越えていたら(スキップなら全ての命令が実行されている).
			while (m_emit_frame <= 0) {
				float start_frame = plug_frame;
				float plug_t = start_frame / m_plug.frame_num;

				int emit_per_frame = 4;
				// Lateness of this batch; it becomes the new particle's negative start frame.
				float emit_stack_count = -m_emit_frame;
				for (int ei = emit_per_frame; ei > 0; ei--) {
					float life = 45 + m_rand.GetFloatSymmetry(15.0f);
					// Life is 30 to 60 frames; a particle already past its life at the current
					// update is not created.
					if (emit_stack_count <= life) {
						// 粒の発生.
						Ptcl ptcl = null;
						{
							// パーティクルの空きを見つける.
							int find_x = m_find_x;
							int find_y = m_find_y;
							// 64 tries covers all four blocks once from the stored search
							// position.
							int vtx_try_count = 64;
							for (; vtx_try_count > 0;) {
								Block block = m_blocks[find_y];
								for (; find_x < 16; find_x++, vtx_try_count--) {
									if (block.ptcls[find_x].frame == float.MaxValue) {
										ptcl = block.ptcls[find_x];
										block.use_count++;
										m_active_num++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										vtx_try_count = 0;
										break;
									}
								}
								find_x = 0;
								if (++find_y >= 4) {
									find_y = 0;
								}
							}

							// 次回検索初期位置.
							m_find_x = find_x;
							m_find_y = find_y;

							if (ptcl == null) {
								// With no free slot, only this particle of the batch is skipped.
								continue;
							}
						}
						ptcl.life = life;
						ptcl.frame = -emit_stack_count;
						ptcl.init_pos = emit_pos;
						mtx_l2w.GetRotate(out ptcl.fv0, 0, 0.04f, -0.04f);
						if (emit_scl.x != float.MaxValue) {
							ptcl.fv0.x *= emit_scl.x;
							ptcl.fv0.y *= emit_scl.y;
							ptcl.fv0.z *= emit_scl.z;
						}
						mtx_l2w.GetRotate(out ptcl.fv1, 0, -0.002f, 0);
						if (emit_scl.x != float.MaxValue) {
							ptcl.fv1.x *= emit_scl.x;
							ptcl.fv1.y *= emit_scl.y;
							ptcl.fv1.z *= emit_scl.z;
						}
						{
							// The start lies in a flat rectangle 4 wide and 1.6 tall, with z = 0.
							ptcl.pos.x = m_rand.GetFloatSymmetry(2.0f);
							ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.z = 0.0f;
						}
						{
							// Spin about Z ranges over ±2 PI.
							float rad_dir = m_rand.GetFloatSymmetry(rymUtil.PI * 2);
							rymUtil.QuaternionZXY(out ptcl.rot, rad_dir, 0, 0);

							ptcl.speed = ptcl.pos;
							// The direction from the centre, tilted up to ±PI/6 per axis, becomes
							// the flight direction.
							ptcl.speed.Normalize();
							rymUtil.RotateZXY(ref ptcl.speed,
								m_rand.GetFloatSymmetry(rymUtil.PI / 6),
								m_rand.GetFloatSymmetry(rymUtil.PI / 6),
								m_rand.GetFloatSymmetry(rymUtil.PI / 6));
						}
						{
							// Width and height are drawn independently, each 0.075 to 0.325.
							float r = 0.2f + m_rand.GetFloatSymmetry(0.125f);
							float v = 0.2f + m_rand.GetFloatSymmetry(0.125f);
							ptcl.scale_x = r;
							ptcl.scale_y = v;
						}
						ptcl.unique = m_rand.GetUIntMax();
					}
				}
				// 2フレームに一回.
				m_emit_frame += 2.0f;
			}
		}
	}

	_Act(elapsed_frame);
}
//## end



//## method void _Act(float elapsed_frame)
private void _Act(float elapsed_frame)
{
	Vector3 l2g_offset, l2g_scale, _tmp_v0, _tmp_v1, _tmp_v2;
	Quaternion l2g_rot;
	rymMatrix3x3 l2g_mtx;
	bool l2g_trs = GetTRS(out l2g_offset, out l2g_rot, out l2g_scale, out l2g_mtx, out _tmp_v0, out _tmp_v1, out _tmp_v2);

	// 経過がなければパラメータ計算をスキップ可能.
	bool first = elapsed_frame > 0;
	// UV.
	Vector2 uv_zerozero = new Vector2(0.0f, 0.0f);
	Vector2 uv_oneone = new Vector2(1.0f, 1.0f);
	Vector2 uv_horz0 = new Vector2();
	Vector2 uv_horz1 = new Vector2();
{
	// 色.
	Color color = new Color(
		m_plug.real_color.r * 0.5029351f,
		m_plug.real_color.g * 0.5029351f,
		m_plug.real_color.b * 0.5029351f,
		m_plug.real_color.a);
	bool update_color = m_plug.update_color || m_update_color;

	Quaternion l_rot = new Quaternion();
	Vector3 l_scale = new Vector3(1, 1, 1);

	// メッシュの頂点情報テーブル.
	Vector2[] uvs = m_uvs;
	Color[] cols = m_colors;

	foreach (Block block in m_blocks) {
		if (block == null) break;
		if (block.use_count > 0) {
			// Live particles left to visit in this block; it reaches zero after the last one and
			// ends the scan.
			int find_num = block.use_count;

			// 逆順によるコヒーレンシの向上.
			for (int pi = 16 - 1; pi >= 0; pi--) {
				Ptcl ptcl = block.ptcls[pi];
				if (ptcl.frame != float.MaxValue) {
					int vi = block.idx_top + (pi << 2);
					float t, dt;
					if (first) {
						if (ptcl.frame >= 0) {
							dt = elapsed_frame;
							ptcl.frame += dt;
						} else {
							// 遅延発生.
							dt = -(float)ptcl.frame;
							// A delayed particle catches up its whole lateness in its first step.
							ptcl.frame = dt;
						}

						// 死滅チェック.
						if (ptcl.frame > ptcl.life) {
							// Expired particles release their vertices and slot.
							ClearVtx(vi);
							ptcl.frame = float.MaxValue;
							block.use_count--;
							m_active_num--;
							if (--find_num == 0) {
								break;
							}
							continue;
						}

						t = ptcl.frame / ptcl.life;

						// カスタム挙動 : 等速移動.
						dt = 0.04f * dt;
						ptcl.pos.x += ptcl.speed.x * dt;
						ptcl.pos.y += ptcl.speed.y * dt;
						ptcl.pos.z += ptcl.speed.z * dt;
					} else {
						dt = ptcl.frame;
						t = dt / ptcl.life;
					}

					l_rot = ptcl.rot;

					// スケールカーブ.
					float sx, sy;
{
	float st = t;
					// Size falls as 1 - 0.8t², so it is 0.8 at half life and 0.2 at death.
					st *= st;
					sx = 1 + -0.8f * st;
					sy = 1 + -0.8f * st;
}
					l_scale.x = ptcl.scale_x * sx;
					l_scale.y = ptcl.scale_y * sy;

					// UV0 or UV1.
					if ((ptcl.unique & 0x00010000) == 0) {
						// Clear bit 16 swaps the quad's U ends; bit 17 below does the same for V.
						uv_horz0.x = uv_oneone.x;
						uv_horz1.x = uv_zerozero.x;
					} else {
						uv_horz0.x = uv_zerozero.x;
						uv_horz1.x = uv_oneone.x;
					}

					if ((ptcl.unique & 0x00020000) == 0) {
						uv_horz0.y = uv_oneone.y;
						uv_horz1.y = uv_zerozero.y;
					} else {
						uv_horz0.y = uv_zerozero.y;
						uv_horz1.y = uv_oneone.y;
					}

{
					// 座標変換.
					if (l2g_trs == true) {
						_tmp_v0.x = ptcl.pos.x * l2g_scale.x;
						_tmp_v0.y = ptcl.pos.y * l2g_scale.y;
						_tmp_v0.z = ptcl.pos.z * l2g_scale.z;
					} else {
						_tmp_v0 = ptcl.pos;
					}
					// The local position, scaled when GetTRS reports a scale, is rotated into
					// global orientation.
					l2g_mtx.GetRotate(out _tmp_v0, ref _tmp_v0);
					_tmp_v0.x += l2g_offset.x;
					_tmp_v0.y += l2g_offset.y;
					_tmp_v0.z += l2g_offset.z;

	float st = ptcl.frame;
	// sw is the triangular number 1 + 2 + ... + frame, so fv1 builds up like constant
	// acceleration. At frame 10, sw is 55 and the drift is 10·fv0 + 55·fv1, which is (0, 0.29,
	// -0.4) before emitter rotation.
	float sw = st * 0.5f * (st + 1.0f);
					_tmp_v0.x += sw * ptcl.fv1.x;
					_tmp_v0.y += sw * ptcl.fv1.y;
					_tmp_v0.z += sw * ptcl.fv1.z;
					_tmp_v0.x += st * ptcl.fv0.x;
					_tmp_v0.y += st * ptcl.fv0.y;
					_tmp_v0.z += st * ptcl.fv0.z;
}
					// The two quad edge vectors come from the particle's spin and are scaled below
					// by curved width and height.
					Rot2VecBB(out _tmp_v1, out _tmp_v2, ref l_rot);
					_tmp_v0.x -= l2g_offset.x;
					_tmp_v0.y -= l2g_offset.y;
					_tmp_v0.z -= l2g_offset.z;

					// スケール.
					float sclx = l_scale.x * l2g_scale.x;
					float scly = l_scale.y * l2g_scale.y;
					_tmp_v1.x *= sclx;
					_tmp_v1.y *= sclx;
					_tmp_v1.z *= sclx;
					_tmp_v2.x *= scly;
					_tmp_v2.y *= scly;
					_tmp_v2.z *= scly;

					// 頂点反映.
					SetVtxPos(vi, ref _tmp_v0, ref _tmp_v1, ref _tmp_v2);
					SetVtxUV(uvs, vi, ref uv_horz0, ref uv_horz1);
					if (update_color) {
						// Colour is rewritten only when an update is flagged; otherwise the
						// vertices keep their colour.
						SetVtxColor(cols, vi, ref color);
					}

					// Stops after the block's last live particle.
					if (--find_num == 0) {
						break;
					}
				}
			}
		}
	}
}
}
//## end



}
//## end
}
