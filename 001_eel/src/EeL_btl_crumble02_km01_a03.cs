namespace eel
{
	using UnityEngine;

	[AddComponentMenu("EeL/EeL_btl_crumble02_km01_a03")]
	public class EeL_btl_crumble02_km01_a03 : rhyme.rymFXScript
	{
		/// <summary>
		/// Encoded data string; IS hands it unchanged to base._init, and nothing else in this class
		/// reads it.
		/// </summary>
		const string B = "BAMAAzEAAzEAAwACMQACMQACMQACMQAHZWZfcGllY2VfYQAHZWZfc21va2VfYQCBgFgCAAAeAAAAHgAAAAIAAAAAAIDAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAwAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAIDAmpmZPwAAgL9mKwAAAAAAANsPyb8AAAAAECcAAJqZGT7NzEw+AAAAAAAAAADgLgEAqC8AAAAAAAAWTgAAECcAAJqZGT7NzEw+AAAAAAAAAAD4KgIAXCsAAAAAAAAAAAAAzcxMvmYrAAAAAAAA2w/JPwAAAADgLgEAqC8BAAAAAAAWTgAAECcAAJqZGT5mZuY+AAAAAAAAAAD4KgIAXCsAAAAAAAAAAIC/AADAP2YrAADbD8k/AAAAAAAAAADgLgIAqC8CAAAAAACoLwMAAAAAABZOAAAWTgAAsE8AADB1AAA=";
		protected override void IS() { base._init(B); }
		/// <summary>
		/// Maps an index to a freshly constructed particle object: 0 to 3 each give a new instance
		/// of the matching class, and any other index, negative included, falls through to null.
		/// The object array argument is not read.
		/// </summary>
		protected override rhyme.rymFXObject O(int i, object[] o)
		{
			switch (i)
			{
				case 0: return new EeL_btl_crumble02_km01_a03p0();
				case 1: return new EeL_btl_crumble02_km01_a03p1();
				case 2: return new EeL_btl_crumble02_km01_a03p2();
				case 3: return new EeL_btl_crumble02_km01_a03p3();
			}
			return null;
		}

		/// <summary>
		/// Returns a fixed constant that does not depend on instance state.
		/// </summary>
		public override uint GetStamp()
		{
			return 2014071712;
		}
		/// <summary>
		/// Returns the same text as the class name and the last segment of the AddComponentMenu
		/// path.
		/// </summary>
		public override string GetName()
		{
			return "EeL_btl_crumble02_km01_a03";
		}
	}
}

namespace eel
{
	using System;
	using UnityEngine;
	using rhyme;


	//!< パーティクル
	class EeL_btl_crumble02_km01_a03p0 : rhyme.rymFXParticle2Base
	{
		#region メンバ
		/// <summary>
		/// One pooled particle slot. A frame of float.MaxValue marks the slot free. A negative
		/// frame marks a particle born partway through the current step, which _Update converts to
		/// positive age on its first pass.
		/// </summary>
		class Ptcl
		{
			public Vector3	pos = new Vector3();	//!< 座標
			public Vector3	init_pos = new Vector3();	//!< 初期座標
			public float	frame = float.MaxValue;		//!< 現在フレーム
			public float	life;		//!< 寿命
			public Vector3	speed = new Vector3();	//!< 速度
			public Quaternion	rot = new Quaternion();	//!< 回転値
			public float	scale_x;	//!< スケール
			public float	scale_y;	//!< スケール
			public uint		unique;
			/// <summary>
			/// Per-particle offsets fixed at emission from the plug's rotation and scale. _Update
			/// adds fv0 times the age and fv1 times a triangular number of the age, so fv0 acts as
			/// steady drift and fv1 as constant acceleration.
			/// </summary>
			public Vector3	fv0 = new Vector3();
			public Vector3	fv1 = new Vector3();
		};
		/// <summary>
		/// Sixteen slots that share one vertex range. Slot i owns four vertices starting at idx_top
		/// + i * 4. use_count tracks live slots so _Update can stop scanning early.
		/// </summary>
		class Block
		{
			public int		use_count = 0;
			public int		idx_top;
			public Ptcl[]	ptcls = new Ptcl[16];
			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		};
		Block[]		m_blocks = new Block[1];

		#endregion
		//---------------------------------
		// 初期化.
		//---------------------------------
		public EeL_btl_crumble02_km01_a03p0()
			: base(0)
		{
		}
		public override void Init()
		{
			// The slot pool built below holds 16 particles, one more than this cap.
			m_max_ptcl_num = 15;
			Vector2[] uva = new Vector2[4];
			// The mesh gets 16 quads, one per slot, tinted by a fixed grey factor times the plug's
			// colour.
			InitMesh(
				16,
				new Color(0.5029349f, 0.5029349f, 0.5029349f, 1.0f) * m_plug.real_color,
				uva
			);
			for (int i = 0; i < 1; i++)
			{
				// Each block spans 16 * 4 = 64 vertices, so i * 64 keeps block ranges adjacent.
				// With one block, idx_top is 0.
				m_blocks[i] = new Block(i * 64);
			}
		}

		//---------------------------------
		// 更新.
		//---------------------------------
		public override void Update(Camera camera, float elapsed_frame)
		{
			// _Calculation writes m_verts and m_uvs, so the mesh copies must come after it or the
			// mesh would show the previous step.
			_Calculation(elapsed_frame, m_fx.GetCurFrame(), true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		private void _Calculation(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			// Emission only happens while the plug is enabled at the current frame. Existing
			// particles are still aged and redrawn by _Update below either way.
			bool enable = m_plug.IsEnable(cur_frame);
			if (enable)
			{
				if (CanEmit())
				{
					// m_emit_frame counts down to the next emission, and one particle is due for
					// every 2 frames of overdue time. Example: 0.5 remaining and 3 elapsed gives
					// -2.5. A particle is emitted at offset 2.5, then the counter moves to -0.5
					// and another is emitted at 0.5, then it moves to 1.5 and the loop stops.
					m_emit_frame -= elapsed_frame;
					if (m_emit_frame <= 0.0f)
					{
						Vector3 base_pos = m_plug.transform.position;
						for (; m_emit_frame <= 0.0f; m_emit_frame += 2.0f)
						{
							// Time the particle has already been alive by the end of this step. It
							// is stored negated in frame so _Update advances it by exactly that
							// much on its first pass.
							float cur_emit_frame = -m_emit_frame;
							// Life is 45 ± 15 frames. A particle whose catch-up time already
							// exceeds its life is never allocated.
							float life = 45.0f + m_rand.GetFloatSymmetry(15);
							if (cur_emit_frame <= life)
							{
								// Scans for a free slot starting at the m_find_x/m_find_y cursor,
								// wrapping across blocks and checking at most cnt slots. After the
								// scan the cursor is left at slot 0 of the block after the last
								// one visited, so with a single block the next search starts at
								// slot 0.
								Ptcl ptcl = null;
								int x = m_find_x;
								int y = m_find_y;
								int cnt = 16;
								while (cnt > 0)
								{
									Block block = m_blocks[y];
									while (x < 16)
									{
										if (block.ptcls[x].frame == float.MaxValue)
										{
											ptcl = block.ptcls[x];
											block.use_count++;
											m_active_num++;
											m_find_x = (x + 1);
											m_find_y = y;
											cnt = 0;
											break;
										}
										x++;
										cnt--;
									}
									x = 0;
									y++;
									if (y >= 1) y = 0;
								}
								m_find_x = x;
								m_find_y = y;
								// Pool full: this emission tick is dropped, but the countdown
								// still advances by 2.
								if (ptcl == null) continue;

								ptcl.life = life;
								ptcl.frame = -cur_emit_frame;
								ptcl.init_pos = base_pos;
								{
									rymMatrix3x3 m = new rymMatrix3x3();
									Quaternion q = m_plug.transform.rotation;
									m.FromQuaternion(ref q);
									Vector3 sc = m_plug.transform.lossyScale;
									// When lossyScale is 1 on every axis within 1e-06, sc.x is set
									// to float.MaxValue as a sentinel so the per-axis
									// multiplications below are skipped.
									if (Mathf.Abs(1.0f - sc.x) < 1e-06f && Mathf.Abs(1.0f - sc.y) < 1e-06f && Mathf.Abs(1.0f - sc.z) < 1e-06f)
									{
										sc.x = float.MaxValue;
									}
									// 回転加速抽出
									m.GetRotate(out ptcl.fv0, 0.0f, 0.04f, -0.04f);
									if (sc.x != float.MaxValue)
									{
										ptcl.fv0.x *= sc.x;
										ptcl.fv0.y *= sc.y;
										ptcl.fv0.z *= sc.z;
									}
									// 移動加速抽出
									m.GetRotate(out ptcl.fv1, 0.0f, -0.002f, 0.0f);
									if (sc.x != float.MaxValue)
									{
										ptcl.fv1.x *= sc.x;
										ptcl.fv1.y *= sc.y;
										ptcl.fv1.z *= sc.z;
									}
								}

								// Local spawn point is uniform-ish in a flat box: x within ±4, y
								// within ±0.8, z fixed at 0.
								ptcl.pos.x = m_rand.GetFloatSymmetry(4.000000f);
								ptcl.pos.y = m_rand.GetFloatSymmetry(0.800000f);
								ptcl.pos.z = 0.000000f;

								float angle = m_rand.GetFloatSymmetry(6.283185f);

								rymUtil.QuaternionZXY(out ptcl.rot, angle, 0, 0);

								// Direction of travel points outward from the origin through the
								// spawn point, then is jittered by up to ±0.523599 radians per
								// axis. A spawn point at the origin normalizes to the zero vector,
								// so that particle does not move from speed.
								ptcl.speed = ptcl.pos;
								ptcl.speed.Normalize();
								rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f));

								float sx, sy;
								float val;
								// Width and height are drawn independently, each 0.2 ± 0.125,
								// giving 0.075 to 0.325.
								val = 0.2f + m_rand.GetFloatSymmetry(0.125f);
								sx = val;
								val = 0.2f + m_rand.GetFloatSymmetry(0.125f);
								sy = val;

								ptcl.scale_x = sx;
								ptcl.scale_y = sy;
								// Random bits kept for the particle's life. Bits 16 and 17 choose
								// horizontal and vertical texture flips in _Update.
								ptcl.unique = m_rand.GetUIntMax();
							}
						}
					}
				}
			}

			// 更新.
			_Update(elapsed_frame);
		}
		private void _Update(float elapsed_frame)
		{
			Vector3 position;
			Vector3 scale;
			Vector3 vtx_pos, att_x, att_y;
			Quaternion orientation;
			rymMatrix3x3 matrix;
			// GetTRS fills the plug transform. isTRS decides whether local positions are scaled
			// per axis before rotation.
			bool isTRS = GetTRS(out position, out orientation, out scale, out matrix, out vtx_pos, out att_x, out att_y);

			// With zero elapsed time particles keep their age and position and are only redrawn.
			bool calc_frame = elapsed_frame > 0.0f;

			// UVアニメーション情報.
			Vector2 uvaMin = new Vector2(0.0f, 0.0f);
			Vector2 uvaMax = new Vector2(1.0f, 1.0f);
			Vector2 uvaX, uvaY;
			{
				uvaX = new Vector2();
				uvaY = new Vector2();
			}
			// Colour is the same for every particle here, computed once per call.
			Color col = new Color(m_plug.real_color.r * 0.5029349f, m_plug.real_color.g * 0.5029349f, m_plug.real_color.b * 0.5029349f, m_plug.real_color.a);
			bool enable_new_color = m_plug.update_color || m_update_color;
			Quaternion rot;
			{
				rot = new Quaternion();
			}
			Vector3 scale_tmp = new Vector3(1, 1, 1);
			Vector2[] tmp_uvs = m_uvs;
			Color[] tmp_cols = m_colors;
			foreach (Block block in m_blocks)
			{
				// Blocks are filled from index 0 in Init, so the first null ends the walk.
				if (block == null) break;
				if (block.use_count > 0)
				{
					// Local countdown of live slots. Reaching 0 breaks out without touching the
					// remaining free slots.
					int use_count = block.use_count;
					for (int i = 16 - 1; i >= 0; i--)
					{
						Ptcl ptcl = block.ptcls[i];
						if (ptcl.frame != float.MaxValue)
						{
							// Vertex base for this slot, e.g. slot 3 in the first block gives 0 +
							// 12.
							int idx = block.idx_top + (i << 2);

							// フレーム更新
							// 更新.
							float bl_frame, bl, bl_move;
							if (calc_frame)
							{
								// A fresh particle with frame -2.5 becomes age 2.5 and moves 2.5
								// frames' worth. Older particles move by elapsed_frame.
								if (ptcl.frame >= 0.0f)
								{
									bl_move = elapsed_frame;
									ptcl.frame += bl_move;
								}
								else
								{
									bl_move = -ptcl.frame;
									ptcl.frame = bl_move;
								}
								// Expired: its quad is cleared, the slot is marked free, and both
								// the block and global counts drop so emission can reuse it.
								if (ptcl.frame > ptcl.life)
								{
									// 削除.
									ClearVtx(idx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									if (--use_count == 0) break;
									continue;
								}
								bl_frame = ptcl.frame;

								bl = bl_frame / ptcl.life;

								// Unit-length speed covers 0.04 local units per frame, e.g. 0.12
								// over a 3-frame step.
								bl_move = 0.040000f * bl_move;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * bl_move;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * bl_move;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * bl_move;
							}
							else
							{
								bl_frame = ptcl.frame;
								bl = bl_frame / ptcl.life;
							}

							rot = ptcl.rot;

							// Size shrinks quadratically with life fraction: 1 - 0.8·bl², giving 1
							// at birth, 0.8 at half life and 0.2 at death.
							float sx, sy;
							{
								float val;
								val = bl;
								val *= val;
								val = 1.0f + -0.800000f * val;
								sx = val;
								val = bl;
								val *= val;
								val = 1.0f + -0.800000f * val;
								sy = val;
							}
							scale_tmp.x = ptcl.scale_x * sx;
							scale_tmp.y = ptcl.scale_y * sy;

							// Bit 16 clear keeps the default UV orientation; set swaps min and max
							// on x. Bit 17 does the same for y.
							if ((ptcl.unique & 0x00010000) == 0x00000000)
							{
								uvaX.x = uvaMax.x;
								uvaY.x = uvaMin.x;
							}
							else
							{
								uvaX.x = uvaMin.x;
								uvaY.x = uvaMax.x;
							}
							if ((ptcl.unique & 0x00020000) == 0x00000000)
							{
								uvaX.y = uvaMax.y;
								uvaY.y = uvaMin.y;
							}
							else
							{
								uvaX.y = uvaMin.y;
								uvaY.y = uvaMax.y;
							}

							// 計算処理.
							// 移動.
							if (isTRS)
							{
								vtx_pos.x = ptcl.pos.x * scale.x;
								vtx_pos.y = ptcl.pos.y * scale.y;
								vtx_pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								vtx_pos = ptcl.pos;
							}
							// Local position is rotated by the plug matrix. position is added and
							// later subtracted again, so the vertex ends up relative to the
							// transform origin.
							matrix.GetRotate(out vtx_pos, ref vtx_pos);
							vtx_pos.x = vtx_pos.x + position.x;
							vtx_pos.y = vtx_pos.y + position.y;
							vtx_pos.z = vtx_pos.z + position.z;
							{
								float bl2;
								// Linear drift: age 10 adds 10·fv0.
								bl2 = ptcl.frame;
								vtx_pos.x = vtx_pos.x + bl2 * ptcl.fv0.x;
								vtx_pos.y = vtx_pos.y + bl2 * ptcl.fv0.y;
								vtx_pos.z = vtx_pos.z + bl2 * ptcl.fv0.z;
							}
							{
								float bl2;
								bl2 = ptcl.frame;
								float bl3;
								// frame·(frame+1)/2 is the sum 1..frame, so age 10 adds 55·fv1,
								// matching per-frame accumulation of a constant acceleration.
								bl3 = bl2 * 0.500000f * (bl2 + 1.0f);
								vtx_pos.x = vtx_pos.x + bl3 * ptcl.fv1.x;
								vtx_pos.y = vtx_pos.y + bl3 * ptcl.fv1.y;
								vtx_pos.z = vtx_pos.z + bl3 * ptcl.fv1.z;
							}

							// 回転/ビルボード.
							Rot2VecBB(out att_x, out att_y, ref rot);

							vtx_pos.x = vtx_pos.x - position.x;
							vtx_pos.y = vtx_pos.y - position.y;
							vtx_pos.z = vtx_pos.z - position.z;

							// スケール
							{
								// Edge vectors are scaled by the particle size and the transform
								// scale, giving the final quad extent.
								float bl_x = scale_tmp.x * scale.x;
								float bl_y = scale_tmp.y * scale.y;
								att_x.x = att_x.x * bl_x;
								att_x.y = att_x.y * bl_x;
								att_x.z = att_x.z * bl_x;
								att_y.x = att_y.x * bl_y;
								att_y.y = att_y.y * bl_y;
								att_y.z = att_y.z * bl_y;
							}
							// 頂点を更新.
							SetVtxPos(idx, ref vtx_pos, ref att_x, ref att_y);
							// UVアニメを更新.
							SetVtxUV(tmp_uvs, idx, ref uvaX, ref uvaY);

							// Per-vertex colour is only rewritten when the plug or this object
							// flags a colour change.
							if (enable_new_color)
							{
								// 色の更新.
								SetVtxColor(tmp_cols, idx, ref col);
							}

							if (--use_count == 0) break;
						}
					}
				}
			}
		}
	};
}


namespace eel
{
	using System;
	using UnityEngine;
	using rhyme;


	//!< パーティクル
	class EeL_btl_crumble02_km01_a03p1 : rhyme.rymFXParticle2Base
	{
		#region メンバ
		class Ptcl
		{
			public Vector3	pos = new Vector3();	//!< 座標
			public Vector3	init_pos = new Vector3();	//!< 初期座標
			public float	frame = float.MaxValue;		//!< 現在フレーム
			public float	life;		//!< 寿命
			public Vector3	speed = new Vector3();	//!< 速度
			public Quaternion	rot = new Quaternion();	//!< 回転値
			public float	scale_x;	//!< スケール
			public float	scale_y;	//!< スケール
			public uint		unique;
		};
		class Block
		{
			public int		use_count = 0;
			public int		idx_top;
			public Ptcl[]	ptcls = new Ptcl[16];
			public Block(int idx)
			{
				idx_top = idx;
				for (int i = 0; i < 16; i++)
				{
					ptcls[i] = new Ptcl();
				}
			}
		};
		/// <summary>
		/// Three blocks of 16 give 48 slots, matching the 48 quads passed to InitMesh, with vertex
		/// bases 0, 64 and 128.
		/// </summary>
		Block[]		m_blocks = new Block[3];

		#endregion
		//---------------------------------
		// 初期化.
		//---------------------------------
		public EeL_btl_crumble02_km01_a03p1()
			: base(1)
		{
		}
		public override void Init()
		{
			// The 48-slot pool is three more than this cap.
			m_max_ptcl_num = 45;
			Vector2[] uva = new Vector2[4];
			InitMesh(
				48,
				new Color(0.5029349f, 0.5029349f, 0.4911942f, 1.0f) * m_plug.real_color,
				uva
			);
			for (int i = 0; i < 3; i++)
			{
				m_blocks[i] = new Block(i * 64);
			}
		}

		//---------------------------------
		// 更新.
		//---------------------------------
		public override void Update(Camera camera, float elapsed_frame)
		{
			_Calculation(elapsed_frame, m_fx.GetCurFrame(), true);

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		private void _Calculation(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			bool enable = m_plug.IsEnable(cur_frame);
			if (enable)
			{
				if (CanEmit())
				{
					m_emit_frame -= elapsed_frame;
					if (m_emit_frame <= 0.0f)
					{
						Vector3 base_pos = m_plug.transform.position;
						// Each 2-frame emission tick tries to spawn three particles sharing the
						// same catch-up offset. Each draws its own life, so some may be skipped
						// while others are kept.
						do
						{
							int emit_num = 3;
							float cur_emit_frame = -m_emit_frame;
							for (; emit_num > 0; emit_num--)
							{
								float life = 45.0f + m_rand.GetFloatSymmetry(15);
								if (cur_emit_frame <= life)
								{
									Ptcl ptcl = null;
									int x = m_find_x;
									int y = m_find_y;
									// 48 equals the total slot count, so one scan can visit every
									// slot once.
									int cnt = 48;
									while (cnt > 0)
									{
										Block block = m_blocks[y];
										while (x < 16)
										{
											if (block.ptcls[x].frame == float.MaxValue)
											{
												ptcl = block.ptcls[x];
												block.use_count++;
												m_active_num++;
												m_find_x = (x + 1);
												m_find_y = y;
												cnt = 0;
												break;
											}
											x++;
											cnt--;
										}
										x = 0;
										y++;
										if (y >= 3) y = 0;
									}
									m_find_x = x;
									m_find_y = y;
									// Pool full: only this particle of the three is skipped, and
									// the loop goes on to the next.
									if (ptcl == null) continue;

									ptcl.life = life;
									ptcl.frame = -cur_emit_frame;
									ptcl.init_pos = base_pos;

									float s, c;
									// x and y lie in a narrow ellipse (0.1 by 0.75 radii), with r
									// = sqrt of a random value.
									rymSinCos.Get(m_rand.GetFloat(3.141593f), out s, out c);
									float r = rymUtil.FastSqrt(m_rand.GetFloat());
									ptcl.pos.x = 0.100000f * r * s;
									ptcl.pos.y = 0.750000f * r * c;
									// z extent is 4·sqrt(cos(r·1.570796)). r near 0 allows up to
									// ±4, and r near 1 collapses toward 0, so particles near the
									// ellipse centre spread farthest in depth.
									r *= 1.570796f;
									float s2, c2;
									rymSinCos.Get(r, out s2, out c2);
									// A symmetric random value v is bent toward ±1: v = 0.5
									// becomes 0.75 and v = -0.5 becomes -0.75, which biases depth
									// toward the outer limits.
									r = m_rand.GetFloatSymmetry();
									if (r >= 0.0f)
									{
										r = 1.0f - r * r;
									}
									else
									{
										r = -1.0f + r * r;
									}
									ptcl.pos.z = 4.000000f * r * rymUtil.FastSqrt(c2);

									float angle = 1.570796f + m_rand.GetFloatSymmetry(4.712389f);

									rymUtil.QuaternionZXY(out ptcl.rot, angle, 0, 0);

									ptcl.speed = ptcl.pos;
									ptcl.speed.Normalize();
									rymUtil.RotateZXY(ref ptcl.speed, m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f));

									float sx, sy;
									float val;
									// One random offset is shared by both axes, so quads stay
									// square at 1 ± 0.25.
									val = m_rand.GetFloatSymmetry(0.250000f);
									sx = 1.0f + val;
									sy = 1.0f + val;

									ptcl.scale_x = sx;
									ptcl.scale_y = sy;
									ptcl.unique = m_rand.GetUIntMax();
								}
							}
							m_emit_frame += 2.0f;
						} while (m_emit_frame <= 0.0f);
					}
				}
			}

			// 更新.
			_Update(elapsed_frame);
		}
		private void _Update(float elapsed_frame)
		{
			Vector3 position;
			Vector3 scale;
			Vector3 vtx_pos, att_x, att_y;
			Quaternion orientation;
			rymMatrix3x3 matrix;
			bool isTRS = GetTRS(out position, out orientation, out scale, out matrix, out vtx_pos, out att_x, out att_y);

			bool calc_frame = elapsed_frame > 0.0f;

			// UVアニメーション情報.
			Vector2 uvaMin = new Vector2(0.0f, 0.0f);
			Vector2 uvaMax = new Vector2(1.0f, 1.0f);
			Vector2 uvaX, uvaY;
			{
				uvaX = new Vector2();
				uvaY = new Vector2();
			}
			Color col0 = m_plug.real_color;
			Color col = new Color();
			// Forced true each call, so every visible particle has its colour, including the
			// per-particle alpha, written below.
			m_update_color = true;
			{
				col.r = col0.r * 0.5029349f;
				col.g = col0.g * 0.5029349f;
				col.b = col0.b * 0.4911942f;
			}
			bool enable_new_color = m_plug.update_color || m_update_color;
			Quaternion rot;
			{
				rot = new Quaternion();
			}
			Vector3 scale_tmp = new Vector3(1, 1, 1);
			Vector2[] tmp_uvs = m_uvs;
			Color[] tmp_cols = m_colors;
			foreach (Block block in m_blocks)
			{
				if (block == null) break;
				if (block.use_count > 0)
				{
					int use_count = block.use_count;
					for (int i = 16 - 1; i >= 0; i--)
					{
						Ptcl ptcl = block.ptcls[i];
						if (ptcl.frame != float.MaxValue)
						{
							int idx = block.idx_top + (i << 2);

							// フレーム更新
							// 更新.
							float bl_frame, bl, bl2, bl_move;
							if (calc_frame)
							{
								if (ptcl.frame >= 0.0f)
								{
									bl_move = elapsed_frame;
									ptcl.frame += bl_move;
								}
								else
								{
									bl_move = -ptcl.frame;
									ptcl.frame = bl_move;
								}
								if (ptcl.frame > ptcl.life)
								{
									// 削除.
									ClearVtx(idx);
									ptcl.frame = float.MaxValue;
									block.use_count--;
									m_active_num--;
									if (--use_count == 0) break;
									continue;
								}
								bl_frame = ptcl.frame;

								bl = bl_frame / ptcl.life;
								{
									// Ease-out on the life fraction: bl3 = bl(2 - bl). The speed
									// factor falls from 0.04 at birth to 0 at death; bl = 0.5
									// gives bl3 = 0.75 and factor 0.01.
									float bl3 = bl;
									bl3 = -bl3 * (bl3 - 2.0f);
									bl2 = 0.040000f + -0.040000f * bl3;
								}
								bl_move = bl2 * bl_move;
								ptcl.pos.x = ptcl.pos.x + ptcl.speed.x * bl_move;
								ptcl.pos.y = ptcl.pos.y + ptcl.speed.y * bl_move;
								ptcl.pos.z = ptcl.pos.z + ptcl.speed.z * bl_move;
							}
							else
							{
								bl_frame = ptcl.frame;
								bl = bl_frame / ptcl.life;
							}

							rot = ptcl.rot;

							float sx, sy;
							bl2 = bl;
							// The quad shrinks from 1 to 0.5 over the first tenth of life, then
							// grows back to 1 by the end, since 1.111111 rescales the remaining
							// 0.9 to 0..1. Example: bl = 0.55 gives 0.5 and a size of 0.75.
							if (bl2 < 0.1f)
							{
								bl2 *= 10f;
								{
									float val;
									val = bl2;
									val = 1.0f + -0.500000f * val;
									sx = val;
								}
								{
									float val;
									val = bl2;
									val = 1.0f + -0.500000f * val;
									sy = val;
								}
							}
							else
							{
								bl2 = (bl2 - 0.1f) * 1.111111f;
								{
									float val;
									val = bl2;
									val = 0.500000f + 0.500000f * val;
									sx = val;
								}
								{
									float val;
									val = bl2;
									val = 0.500000f + 0.500000f * val;
									sy = val;
								}
							}
							scale_tmp.x = ptcl.scale_x * sx;
							scale_tmp.y = ptcl.scale_y * sy;

							float alpha;
							bl2 = bl;
							// Fades in over the first fifth of life, then out linearly; 1.25
							// rescales the remaining 0.8. Example: bl = 0.6 gives alpha 0.5.
							if (bl2 < 0.2f)
							{
								bl2 *= 5f;
								alpha = bl2;
							}
							else
							{
								bl2 = (bl2 - 0.2f) * 1.25f;
								alpha = 1.0f - bl2;
							}
							// col is shared across particles and only its alpha changes per
							// particle, so it must be set before each colour write.
							col.a = col0.a * alpha;

							if ((ptcl.unique & 0x00010000) == 0x00000000)
							{
								uvaX.x = uvaMax.x;
								uvaY.x = uvaMin.x;
							}
							else
							{
								uvaX.x = uvaMin.x;
								uvaY.x = uvaMax.x;
							}
							if ((ptcl.unique & 0x00020000) == 0x00000000)
							{
								uvaX.y = uvaMax.y;
								uvaY.y = uvaMin.y;
							}
							else
							{
								uvaX.y = uvaMin.y;
								uvaY.y = uvaMax.y;
							}

							// 計算処理.
							// 移動.
							if (isTRS)
							{
								vtx_pos.x = ptcl.pos.x * scale.x;
								vtx_pos.y = ptcl.pos.y * scale.y;
								vtx_pos.z = ptcl.pos.z * scale.z;
							}
							else
							{
								vtx_pos = ptcl.pos;
							}
							matrix.GetRotate(out vtx_pos, ref vtx_pos);
							vtx_pos.x = vtx_pos.x + position.x;
							vtx_pos.y = vtx_pos.y + position.y;
							vtx_pos.z = vtx_pos.z + position.z;
							// 回転/ビルボード.
							Rot2VecBB(out att_x, out att_y, ref rot);

							vtx_pos.x = vtx_pos.x - position.x;
							vtx_pos.y = vtx_pos.y - position.y;
							vtx_pos.z = vtx_pos.z - position.z;

							// スケール
							{
								float bl_x = scale_tmp.x * scale.x;
								float bl_y = scale_tmp.y * scale.y;
								att_x.x = att_x.x * bl_x;
								att_x.y = att_x.y * bl_x;
								att_x.z = att_x.z * bl_x;
								att_y.x = att_y.x * bl_y;
								att_y.y = att_y.y * bl_y;
								att_y.z = att_y.z * bl_y;
							}
							// 頂点を更新.
							SetVtxPos(idx, ref vtx_pos, ref att_x, ref att_y);
							// UVアニメを更新.
							SetVtxUV(tmp_uvs, idx, ref uvaX, ref uvaY);

							if (enable_new_color)
							{
								// 色の更新.
								SetVtxColor(tmp_cols, idx, ref col);
							}
							else
							{
								// アルファの更新.
								SetVtxAlpha(tmp_cols, idx, ref col);
							}
							if (--use_count == 0) break;
						}
					}
				}
			}
		}
	}
};
