/*
 * Emits a falling, flipbook-animated effect across four 16-slot blocks. Update calls E, which
 * emits bursts of up to 4 particles every 2 frames while the plugin is enabled and then calls P. P
 * ages and moves each live particle and writes its quad into the shared vertex, UV and color
 * arrays. Each particle stores two vectors taken from the plugin transform at emission, and P
 * applies them as drift and accumulated fall measured from the particle's age. Free slots are
 * marked by a frame of float.MaxValue, and E and P keep use_count and m_active_num in step.
 */
namespace eel
{
	class EeL_btl_crumble02_km04_a03p4 : rhyme.rymFXParticle2Base
	{
		public EeL_btl_crumble02_km04_a03p4() : base(4) { }
		public override void Init()
		{
			// データのセットアップ
			m_max_ptcl_num = 60;

			var tmp_uvs = new UnityEngine.Vector2[4] { default(UnityEngine.Vector2), default(UnityEngine.Vector2), default(UnityEngine.Vector2), default(UnityEngine.Vector2) };	// 馬鹿馬鹿しいが.Net 2.0 でコンパイルできるようにしておく
			// 64 matches the slot count of the four blocks (4 × 16 particles).
			base.InitMesh(4 * 4 * 4, new UnityEngine.Color(1, 1, 1, 1) * m_plug.real_color, tmp_uvs);

			for ( int i = 0; i < 4; i++ )
				m_blocks[i] = new Block(i * (4 * 4 * 4));
		}
		public override void Update(UnityEngine.Camera camera, float elapsed_frame)
		{
			E(elapsed_frame, m_fx.GetCurFrame(), true);

			// メッシュの更新
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		/// <summary>
		/// Corners of a 4×4 grid of quarter-size cells, listed row by row from v 0.75 down to 0. P
		/// indexes them as flipbook frames 0..15.
		/// </summary>
		static UnityEngine.Vector2[] ms_uvs = new UnityEngine.Vector2[4*4]
		{
			// line 0..3
			new UnityEngine.Vector2(0.0f * 1.0f / 4.0f, 3.0f * 1.0f / 4.0f),
			new UnityEngine.Vector2(1.0f * 1.0f / 4.0f, 3.0f * 1.0f / 4.0f),
			new UnityEngine.Vector2(2.0f * 1.0f / 4.0f, 3.0f * 1.0f / 4.0f),
			new UnityEngine.Vector2(3.0f * 1.0f / 4.0f, 3.0f * 1.0f / 4.0f),
			// line 4..7
			new UnityEngine.Vector2(0.0f * 1.0f / 4.0f, 2.0f * 1.0f / 4.0f),
			new UnityEngine.Vector2(1.0f * 1.0f / 4.0f, 2.0f * 1.0f / 4.0f),
			new UnityEngine.Vector2(2.0f * 1.0f / 4.0f, 2.0f * 1.0f / 4.0f),
			new UnityEngine.Vector2(3.0f * 1.0f / 4.0f, 2.0f * 1.0f / 4.0f),
			// line 8..11
			new UnityEngine.Vector2(0.0f * 1.0f / 4.0f, 1.0f * 1.0f / 4.0f),
			new UnityEngine.Vector2(1.0f * 1.0f / 4.0f, 1.0f * 1.0f / 4.0f),
			new UnityEngine.Vector2(2.0f * 1.0f / 4.0f, 1.0f * 1.0f / 4.0f),
			new UnityEngine.Vector2(3.0f * 1.0f / 4.0f, 1.0f * 1.0f / 4.0f),
			// line 12..15
			new UnityEngine.Vector2(0.0f * 1.0f / 4.0f, 0.0f),
			new UnityEngine.Vector2(1.0f * 1.0f / 4.0f, 0.0f),
			new UnityEngine.Vector2(2.0f * 1.0f / 4.0f, 0.0f),
			new UnityEngine.Vector2(3.0f * 1.0f / 4.0f, 0.0f),
		};
		class Ptcl
		{
			public float frame = float.MaxValue;
			public UnityEngine.Vector3 pos;
			public UnityEngine.Vector3 init_pos;
			public float life;
			public UnityEngine.Vector3 speed;
			public UnityEngine.Quaternion rot;
			public float scale_x;
			public float scale_y;
			public uint unique;
			/// <summary>
			/// Vectors fixed at emission: fv0 is applied once per frame of age, and fv1 is weighted
			/// by age*(age+1)/2.
			/// </summary>
			public UnityEngine.Vector3 fv0, fv1;
		};
		class Block
		{
			public int use_count;
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[4 * 4];
			public Block(int idx)
			{
				idx_top = idx;
				for ( int i = 0; i < 4 * 4; i++ )
					ptcls[i] = new Ptcl();
			}
		};
		/// <summary>
		/// The four blocks start at indices 0, 64, 128 and 192.
		/// </summary>
		private Block[] m_blocks = new Block[4];
		void E(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			// パーティクルの生成
			float frame = cur_frame - m_plug.start;
			bool emit = m_plug.IsEnable(cur_frame);
			if ( emit )
			{
				// 生成
				if ( base.CanEmit() )
				{
					m_emit_frame -= elapsed_frame;
					if ( m_emit_frame <= 0 )
					{
						var p = m_plug.transform.position;
						// The plugin's rotation and lossy scale at burst time are baked into each
						// particle's fv0 and fv1, so later transform changes do not bend particles
						// that are already in flight.
						var rot_zxy = m_plug.transform.rotation;
						rhyme.rymMatrix3x3 rot_zxy_m = new rhyme.rymMatrix3x3();
						rot_zxy_m.FromQuaternion(ref rot_zxy);
						var lossy_scale = m_plug.transform.lossyScale;
						// When the scale is within 1e-6 of (1,1,1) on every axis, fv0 and fv1 are
						// left unscaled.
						bool fall_info_scale = UnityEngine.Mathf.Abs(1.0f - lossy_scale.x) < 1.0e-6f && UnityEngine.Mathf.Abs(1.0f - lossy_scale.y) < 1.0e-6f && UnityEngine.Mathf.Abs(1.0f - lossy_scale.z) < 1.0e-6f;	// エフェクト表示板でスケールをセットしているえふぇもある
						if ( fall_info_scale )
							lossy_scale.x = float.MaxValue;
						while ( m_emit_frame <= 0 )
						{
							float cf = frame;
							float f = cf / m_plug.frame_num;
							int num = 4;
							// This is the burst's lateness: particles start at frame -r, and P
							// gives them r as their first step.
							float r = -m_emit_frame;
							for ( ; num > 0; num-- )
							{
								float pt_life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
								if ( r > pt_life )
									continue;
								Ptcl emt = null;
								{
									int find_x = m_find_x;
									int find_y = m_find_y;
									// Scans at most 64 slots, walking through all four blocks and
									// wrapping find_y from 3 back to 0.
									for ( int j = 4 * 4 * 4; j > 0; )
									{
										{
											Block blk = m_blocks[find_y];
											for ( ; find_x < 4 * 4; find_x++, j-- )
											{
												if ( blk.ptcls[find_x].frame == float.MaxValue )
												{
													emt = blk.ptcls[find_x];
													blk.use_count++;
													m_active_num++;
													m_find_x = find_x + 1;
													m_find_y = find_y;
													j = 0;
													break;
												}
											}
											find_x = 0;
											if ( ++find_y >= 4 )
												find_y = 0;
										}
									}
									// The cursor ends at slot 0 of the block after the last one
									// visited.
									m_find_x = find_x;
									m_find_y = find_y;
								}
								// Every slot is busy, so this particle is skipped and the burst
								// continues.
								if ( emt == null )
									continue;
								emt.life = pt_life;
								emt.frame = -r;
								emt.init_pos = p;
								// Drift of (0, 0.04, -0.04) per frame, rotated into the plugin's
								// orientation.
								rot_zxy_m.GetRotate(out emt.fv0, 0.0f, 0.04f, -0.04f);
								if ( !fall_info_scale )
								{
									emt.fv0.x *= lossy_scale.x;
									emt.fv0.y *= lossy_scale.y;
									emt.fv0.z *= lossy_scale.z;
								}
								// A downward step that P counts once more for each further frame
								// of age, which makes the fall accelerate.
								rot_zxy_m.GetRotate(out emt.fv1, 0.0f, -0.002f, 0.0f);
								if ( !fall_info_scale )
								{
									emt.fv1.x *= lossy_scale.x;
									emt.fv1.y *= lossy_scale.y;
									emt.fv1.z *= lossy_scale.z;
								}
								emt.pos.x = m_rand.GetFloatSymmetry(0.8f);
								emt.pos.y = m_rand.GetFloatSymmetry(0.8f);
								emt.pos.z = 0.0f;
								{
									float rot = m_rand.GetFloatSymmetry( rhyme.rymMath.PI2 );
									rhyme.rymUtil.QuaternionZXY(out emt.rot, rot, 0.0f, 0.0f);
								}
								// Particles fly outward: speed is the unit direction of the random
								// XY offset, tilted by random angles. Unity's Normalize yields
								// zero for a near-zero offset.
								emt.speed = emt.pos;
								emt.speed.Normalize();
								rhyme.rymUtil.RotateZXY(ref emt.speed, m_rand.GetFloatSymmetry(30.0f * rhyme.rymMath.DEG_RAD), m_rand.GetFloatSymmetry(30.0f * rhyme.rymMath.DEG_RAD), m_rand.GetFloatSymmetry(30.0f * rhyme.rymMath.DEG_RAD));
								{
									float size_x = 0.2f + m_rand.GetFloatSymmetry( 1.0f / 8.0f );
									float size_y = 0.2f + m_rand.GetFloatSymmetry( 1.0f / 8.0f );
									emt.scale_x = size_x;
									emt.scale_y = size_y;
								}
								emt.unique = m_rand.GetUIntMax();
							}
							// 次のフレームの整数を求める
							m_emit_frame += 2.0f;
						}
					}
				}
			}

			// パーティクルの動き
			P(elapsed_frame);
		}
		void P(float elapsed_frame)
		{
			// 足下、座標返還行列、ビルボードベクトル
			UnityEngine.Vector3 loc, scl, zero, dir_bb_h, dir_bb_v;
			UnityEngine.Quaternion rot_dummy;
			rhyme.rymMatrix3x3 t_dummy;
			bool is_enable_TRS = base.GetTRS(out loc, out rot_dummy, out scl, out t_dummy, out zero, out dir_bb_h, out dir_bb_v);

			// When elapsed_frame is not positive, particles do not age or move, but their quads,
			// UVs and fall offsets are rebuilt from the stored frame.
			bool update_frame = elapsed_frame > 0.0f;

			var uv_e = new UnityEngine.Vector2(0.0f, 0.0f);
			var uv_s = new UnityEngine.Vector2(1.0f, 1.0f);
			var uv0 = new UnityEngine.Vector2(0.0f, 0.0f);
			var uv1 = new UnityEngine.Vector2(0.0f, 0.0f);
			var colors_1 = m_plug.real_color;
			var color = new UnityEngine.Color(colors_1.r, colors_1.g, colors_1.b, colors_1.a);
			// Colors are written only when the plugin or this effect requests it, and the color is
			// the same for every particle.
			var update_color = m_plug.update_color || m_update_color;
			var rot = new UnityEngine.Quaternion(0.0f, 0.0f, 0.0f, 0.0f);
			var scale = new UnityEngine.Vector3(1.0f, 1.0f, 1.0f);
			var uvs = m_uvs;
			var colors = m_colors;

			foreach ( Block blk in m_blocks )
			{
				if ( blk == null )
					break;
				if ( blk.use_count > 0 )
				{
					int use_count = blk.use_count;
					int idx_top = blk.idx_top;
					for ( int i = 4 * 4 - 1; i >= 0; i-- )
					{
						Ptcl pt = blk.ptcls[i];
						int idx_top_to = idx_top + i * 4;
						if ( pt.frame != float.MaxValue )
						{
							float frame;
							float t;
							if ( update_frame )
							{
								float dt;
								if ( pt.frame >= 0.0f )
								{
									dt = elapsed_frame;
									pt.frame += dt;
								}
								else
								{
									// On the first step after a late emission, frame jumps from -r
									// to r and dt is r.
									dt = -pt.frame;
									pt.frame = dt;
								}
								if ( pt.frame > pt.life )
								{
									// When the particle has expired, its vertices are cleared and
									// the slot is freed.
									base.ClearVtx(idx_top_to);
									pt.frame = float.MaxValue;
									blk.use_count--;
									m_active_num--;
									if ( --use_count == 0 )
										break;
									continue;
								}
								frame = pt.frame;
								t = frame / pt.life;
								// Speed is in units per 25 frames, so a unit speed moves 0.04 per
								// frame.
								dt *= 4.0f / 100.0f;
								// (1) 位置の更新
								pt.pos.x += pt.speed.x * dt;
								pt.pos.y += pt.speed.y * dt;
								pt.pos.z += pt.speed.z * dt;
							}
							else
							{
								frame = pt.frame;
								t = frame / pt.life;
							}
							rot = pt.rot;
							{
								float vw, vh;
								{
									float tt = t;
									tt *= tt;
									// Size shrinks from 1 to 0.2 by the squared life fraction, so
									// at t 0.5 it is 1 - 0.8*0.25 = 0.8.
									vw = 1.0f + (0.2f - 1.0f) * tt;
									vh = 1.0f + (0.2f - 1.0f) * tt;
								}
								scale.x = pt.scale_x * vw;
								scale.y = pt.scale_y * vh;
							}
							// (3) UV 設定 (使用する頂点情報だけ書き換えれば良い)
							if ( (pt.unique & 0x10000) == 0 )
							{
								uv0.x = uv_s.x;
								uv1.x = uv_e.x;
							}
							else
							{
								uv0.x = uv_e.x;
								uv1.x = uv_s.x;
							}
							if ( (pt.unique & 0x20000) == 0 )
							{
								uv0.y = uv_s.y;
								uv1.y = uv_e.y;
							}
							else
							{
								uv0.y = uv_e.y;
								uv1.y = uv_s.y;
							}
							{
								// The flipbook shows 16 cells over 16 frames of age (frame/16) and
								// wraps with %1 beyond 1. The factor 15.999 keeps idx2 at 15 when
								// tt is exactly 1. Frame 8 gives tt 0.5, idx2 7 and cell (0.75,
								// 0.5).
								float tt = pt.frame * (4.0f / 64.0f);
								if ( tt > 1.0f )
									tt %= 1.0f;
								uint idx2 = (uint)(15.999f * tt);
								if ( (pt.unique & 0x10000) == 0 )
								{
									// Unflipped, uv0.x = 1 - (1 - x) + 0.25 = x + 0.25 and uv1.x =
									// x, so the cell x..x+0.25 is mirrored. The flipped branch
									// gives x and then x + 0.25. v follows the same rule.
									uv0.x = uv0.x - (1.0f - ms_uvs[idx2].x) + (1.0f / 4.0f);
									uv1.x = uv0.x - (1.0f / 4.0f);
								}
								else
								{
									uv0.x = uv0.x + ms_uvs[idx2].x;
									uv1.x = uv0.x + (1.0f / 4.0f);
								}
								if ( (pt.unique & 0x20000) == 0 )
								{
									uv0.y = uv0.y - (1.0f - ms_uvs[idx2].y) + (1.0f / 4.0f);
									uv1.y = uv0.y - (1.0f / 4.0f);
								}
								else
								{
									uv0.y = uv0.y + ms_uvs[idx2].y;
									uv1.y = uv0.y + (1.0f / 4.0f);
								}
							}
							// (4) 位置の再計算
							if ( is_enable_TRS )
							{
								zero.x = pt.pos.x * scl.x;
								zero.y = pt.pos.y * scl.y;
								zero.z = pt.pos.z * scl.z;
							}
							else
								zero = pt.pos;
							// (4.1) 概形の座標 -> T-pose の座標に変換
							t_dummy.GetRotate(out zero, ref zero);
							// (4.2) 座標ワークの更新
							zero.x += loc.x;
							zero.y += loc.y;
							zero.z += loc.z;
							{
								// The offsets use the absolute age rather than dt. At frame 10
								// with an unrotated, unit-scale plugin, y is displaced by 10*0.04
								// - 55*0.002 = 0.29.
								float tt = pt.frame;
								zero.x += tt * pt.fv0.x;
								zero.y += tt * pt.fv0.y;
								zero.z += tt * pt.fv0.z;
							}
							{
								float s = pt.frame;
								float tt = s * 0.5f * (s + 1.0f);
								zero.x += tt * pt.fv1.x;
								zero.y += tt * pt.fv1.y;
								zero.z += tt * pt.fv1.z;
							}
							// (5) ビルボード計算
							base.Rot2VecBB(out dir_bb_h, out dir_bb_v, ref rot);
							// (6) 頂点のセット
							// (6.1) 準備
							zero.x -= loc.x;
							// Removing loc leaves the particle's offset plus drift and fall as the
							// center passed to SetVtxPos.
							zero.y -= loc.y;
							zero.z -= loc.z;
							{
								float size_x = scale.x * scl.x;
								float size_y = scale.y * scl.y;
								dir_bb_h.x *= size_x;
								dir_bb_h.y *= size_x;
								dir_bb_h.z *= size_x;
								dir_bb_v.x *= size_y;
								dir_bb_v.y *= size_y;
								dir_bb_v.z *= size_y;
							}
							// (6.2) ポジション
							base.SetVtxPos(idx_top_to, ref zero, ref dir_bb_h, ref dir_bb_v);
							// (6.3) UV
							SetVtxUV(uvs, idx_top_to, ref uv0, ref uv1);
							// (6.4) 色
							if ( update_color )
								SetVtxColor(colors, idx_top_to, ref color);
							// Scanning stops once every live particle in this block has been
							// handled.
							if ( --use_count == 0 )
								break;
						}
					}
				}
			}
		}
	}
}
