/*
 * Runs a particle effect that emits two particles every two frames at the plug's position. Each
 * particle gets a random point in a flattened ellipsoid, a spin about Z, a jittered outward
 * direction and a uniform size. _Update does the timed emission into a fixed pool of two 16-slot
 * blocks. It then calls _Act, which ages, moves and fades each live particle and writes its four
 * vertices into the shared mesh arrays. Update then pushes the vertex and UV arrays to the mesh.
 */
using UnityEngine;
using rhyme;
using Random = System.Random;



//## clsdef EeL_btl_crumble01_km05_a04p1
namespace eel {
//## extends rhyme.rymFXParticle2Base
internal class EeL_btl_crumble01_km05_a04p1 : rymFXParticle2Base
{
//## decl
	class Ptcl {
		public Vector3 pos;
		public Vector3 init_pos;
		public float life;
		public Vector3 speed;
		public Quaternion rot;
		public float scale_x, scale_y;
		/// <summary>
		/// Random bits; in _Act, bit 16 and bit 17 each decide whether the quad's UVs are flipped
		/// on one axis.
		/// </summary>
		public uint unique;
		/// <summary>
		/// float.MaxValue marks a free slot; a negative value means the particle was emitted that
		/// many frames before the current update.
		/// </summary>
		public float frame = float.MaxValue;
	}
//## end

	class Block {
		/// <summary>
		/// Number of live particles in this block; _Act stops scanning the block once it has
		/// visited this many.
		/// </summary>
		public int use_count;
		/// <summary>
		/// First vertex index of the block; each slot owns four vertices, so 16 slots span 64 and
		/// block i starts at i * 64.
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
	/// Two blocks give 32 slots, the same count passed to InitMesh.
	/// </summary>
	Block[] m_blocks = new Block[2];



//## constructor( %EEL_TYPE_FX_PPTCL )
public EeL_btl_crumble01_km05_a04p1()
	: base(1)
//## body
{
}
//## end



//## method_body void Init()
override public void Init()
{
	m_max_ptcl_num = 30;

	Vector2[] atlas_uvs = new Vector2[]{
		new Vector2(0, 0),
		new Vector2(0, 0),
		new Vector2(0, 0),
		new Vector2(0, 0),
	};
	InitMesh(32, new Color(0.5029351f,0.5029351f,0.4911937f,1.0f) * m_plug.real_color, atlas_uvs);

	for (int i = 0; i < 2; i++) {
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
		// Emission is paced by a frame countdown: each loop pass below emits one batch and adds 2
		// frames. For example, 5 elapsed frames from 0 give -5, so batches are emitted 5, 3 and 1
		// frames late, leaving +1.
		m_emit_frame -= elapsed_frame;

		if (m_emit_frame <= 0) {
			Vector3 emit_pos = m_plug.transform.position;

			// エミット且つ、エミットする時間を越えていたら(スキップなら全ての命令が実行されている).
			while (m_emit_frame <= 0) {
				float start_frame = plug_frame;
				float plug_t = start_frame / m_plug.frame_num;

				int emit_per_frame = 2;
				// How many frames late this batch is; the new particle's clock starts at minus
				// this value, so particles from a long step stay staggered.
				float emit_stack_count = -m_emit_frame;
				for (int ei = emit_per_frame; ei > 0; ei--) {
					float life = 45 + m_rand.GetFloatSymmetry(15.0f);
					// Life is 30 to 60 frames; a particle that would already be dead by the
					// current update is never created.
					if (emit_stack_count <= life) {
						// 粒の発生.
						Ptcl ptcl = null;
						{
							// パーティクルの空きを見つける.
							int find_x = m_find_x;
							int find_y = m_find_y;
							// 32 tries covers every slot once, starting from the stored search
							// position and wrapping across both blocks.
							int vtx_try_count = 32;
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
								if (++find_y >= 2) {
									find_y = 0;
								}
							}

							// 次回検索初期位置.
							m_find_x = find_x;
							m_find_y = find_y;

							if (ptcl == null) {
								// With every slot busy, this particle is dropped and the rest of
								// the batch is still attempted.
								continue;
							}
						}
						ptcl.life = life;
						ptcl.frame = -emit_stack_count;
						ptcl.init_pos = emit_pos;
						{
							float rxy, rz;
							rymSinCos.Get(m_rand.GetFloat(rymUtil.PI), out rxy, out rz);
							// The square root of a uniform value spreads points evenly over the
							// disc area rather than bunching them at the centre.
							float r = rymUtil.FastSqrt(m_rand.GetFloat());
							ptcl.pos.x = 0.1f * r * rxy;
							ptcl.pos.y = 0.75f * r * rz;

							float pz;
							r *= rymUtil.PI * 0.5f;
							rymSinCos.Get(r, out r, out pz);
							// The symmetric random value r is mapped to a sign with magnitude 1 -
							// r², so depth is pushed toward the ends. For example, 0.5 gives 0.75
							// and -0.5 gives -0.75.
							r = m_rand.GetFloatSymmetry();
							if (r >= 0) {
								r = 1 - r * r;
							} else {
								r = -1 + r * r;
							}
							ptcl.pos.z = 0.75f * r * rymUtil.FastSqrt(pz);
						}
						{
							// Spin about Z is PI/2 plus up to ±1.5 PI.
							float rad_dir = rymUtil.PI * 0.5f + m_rand.GetFloatSymmetry(rymUtil.PI * 1.5f);
							rymUtil.QuaternionZXY(out ptcl.rot, rad_dir, 0, 0);

							ptcl.speed = ptcl.pos;
							// The start offset sets the flight direction, and each axis is then
							// tilted by up to ±PI/6.
							ptcl.speed.Normalize();
							rymUtil.RotateZXY(ref ptcl.speed,
								m_rand.GetFloatSymmetry(rymUtil.PI / 6),
								m_rand.GetFloatSymmetry(rymUtil.PI / 6),
								m_rand.GetFloatSymmetry(rymUtil.PI / 6));
						}
						{
							float r, v;
							// A single w is used for both axes, so the quad keeps its proportions,
							// at 0.75 to 1.25 of the base size.
							float w = m_rand.GetFloatSymmetry(0.25f);
							r = 1 + w;
							v = 1 + w;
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
	Color color = m_plug.real_color;
	Color v_color = new Color();
	m_update_color = true;
{
	v_color.r = color.r * 0.5029351f;
	v_color.g = color.g * 0.5029351f;
	v_color.b = color.b * 0.4911937f;
}
	bool update_color = m_plug.update_color || m_update_color;

	Quaternion l_rot = new Quaternion();
	Vector3 l_scale = new Vector3(1, 1, 1);

	// メッシュの頂点情報テーブル.
	Vector2[] uvs = m_uvs;
	Color[] cols = m_colors;

	foreach (Block block in m_blocks) {
		if (block == null) break;
		if (block.use_count > 0) {
			// Counts down the live particles still to visit, so the reverse scan can stop early.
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
							// A delayed particle is advanced by its whole lateness in its first
							// step, so a frame of -3 becomes 3 with dt = 3.
							ptcl.frame = dt;
						}

						// 死滅チェック.
						if (ptcl.frame > ptcl.life) {
							// The slot is freed by clearing its vertices and restoring the
							// MaxValue marker.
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

						// カスタム挙動 : 減速移動.
						{
							// The ease-out ht = t(2 - t) makes the speed factor 0.04(1 - ht). This
							// is 0.04 at birth, 0.01 at t = 0.5 and 0 at the end of life.
							float ht = t;
							ht = -ht * (ht - 2.0f);
							float ofs = 0.04f + (-0.04f) * ht;
							dt = ofs * dt;
						}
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
	// Scale shrinks from 1 to 0.5 over the first tenth of life and then grows back to 1. For
	// example, t = 0.55 gives st = 0.5 and a scale of 0.75.
	float st = t;
					if (st < 0.1f) {
						st *= 10;
						sx = 1 + -0.5f * st;
						sy = 1 + -0.5f * st;
					} else {
						st = (st - 0.1f) * (1 / (1 - 0.1f));
						sx = 0.5f + 0.5f * st;
						sy = 0.5f + 0.5f * st;
					}
}
					l_scale.x = ptcl.scale_x * sx;
					l_scale.y = ptcl.scale_y * sy;

					// アルファカーブ.
					float alpha;
{
	// Alpha rises from 0 to 1 over the first fifth of life and then falls to 0. For example, t =
	// 0.6 gives at = 0.5 and alpha 0.5.
	float at = t;
					if (at < 0.2f) {
						at *= 5;
						alpha = at;
					} else {
						at = (at - 0.2f) * (1 / (1 - 0.2f));
						alpha = (1 - at);
					}
}
					v_color.a = color.a * alpha;

					// UV0 or UV1.
					if ((ptcl.unique & 0x00010000) == 0) {
						// Clear bit 16 swaps the U ends of the quad; bit 17 below does the same
						// for V.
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
					// The local position, scaled per axis when GetTRS reports a scale, is rotated
					// into global orientation.
					l2g_mtx.GetRotate(out _tmp_v0, ref _tmp_v0);
					_tmp_v0.x += l2g_offset.x;
					_tmp_v0.y += l2g_offset.y;
					_tmp_v0.z += l2g_offset.z;
}
					// Two edge vectors are built from the particle's Z spin and are scaled below
					// by the curved width and height.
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
					// The vertex index vi ties position, UV and colour writes to the same four
					// vertices.
					SetVtxUV(uvs, vi, ref uv_horz0, ref uv_horz1);
					if (update_color) {
						SetVtxColor(cols, vi, ref v_color);
					} else {
						SetVtxAlpha(cols, vi, ref v_color);
					}

					// Once the last live particle in the block has been handled, the scan moves on
					// to the next block.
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
