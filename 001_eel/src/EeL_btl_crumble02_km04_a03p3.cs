/*
 * Drives a burst particle effect on a single 16-slot block. Update calls E, which emits bursts of
 * up to 10 particles every 30 frames while the plugin is enabled and then calls P. P ages and
 * moves each live particle and writes its billboard quad, UVs and color into the shared vertex
 * arrays, and Update then assigns the vertices and UVs to the mesh. A slot is free when its frame
 * is float.MaxValue. E claims slots and P releases them, and both keep Block.use_count and
 * m_active_num in step, so Init must run first to create the block and the mesh buffers.
 */
namespace eel
{
	class EeL_btl_crumble02_km04_a03p3 : rhyme.rymFXParticle2Base
	{
		public EeL_btl_crumble02_km04_a03p3()
			: base(3)
		{
		}
		public override void Init()
		{
			// データのセットアップ
			m_max_ptcl_num = 10;

			var tmp_uvs = new UnityEngine.Vector2[4] { default(UnityEngine.Vector2), default(UnityEngine.Vector2), default(UnityEngine.Vector2), default(UnityEngine.Vector2) };	// 馬鹿馬鹿しいが.Net 2.0 でコンパイルできるようにしておく
			// The first argument, 16, matches the slot count of the single block built below (1
			// block × 16 particles), and each particle owns the 4 indices starting at idx_top +
			// i*4.
			base.InitMesh(16, new UnityEngine.Color(1, 1, 1, 1) * m_plug.real_color, tmp_uvs);

			for ( int i = 0; i < 1; i++ )
				m_blocks[i] = new Block(i * (4 * 4 * 4));
		}
		public override void Update(UnityEngine.Camera camera, float elapsed_frame)
		{
			// E both emits and advances particles, so the vertices and UVs are complete before
			// they are assigned to the mesh below.
			E(elapsed_frame, m_fx.GetCurFrame(), true);

			// メッシュの更新
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		class Ptcl
		{
			/// <summary>
			/// float.MaxValue marks a free slot, and a negative value marks a freshly emitted
			/// particle whose first step is still pending in P.
			/// </summary>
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
			/// Start/end pairs that P blends by the square of the life fraction: w0→w1 scales the
			/// width and w2→w3 scales the height.
			/// </summary>
			public float w0, w1;
			public float w2, w3;
			public float w4, w5;
		};
		class Block
		{
			/// <summary>
			/// Count of live particles in ptcls, which P uses to skip empty blocks and to stop
			/// scanning once every live one has been visited.
			/// </summary>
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
		private Block[] m_blocks = new Block[1];
		/// <summary>
		/// m_emit_frame counts down by the elapsed frames. Each time it reaches zero or below, a
		/// burst is emitted and 30 frames are added, so a long step can fire several bursts inside
		/// the while loop.
		/// </summary>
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
						while ( m_emit_frame <= 0 )
						{
							float cf = frame;
							float f = cf / m_plug.frame_num;
							int num = 10;
							// r is how many frames late this burst is. For example, m_emit_frame
							// at 2 with elapsed 5 gives -3, so r = 3 and the particle starts out 3
							// frames old.
							float r = -m_emit_frame;
							for ( ; num > 0; num-- )
							{
								var pt_life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
								// A particle whose life is shorter than its lateness would already
								// be dead, so it is not created and no slot is taken.
								if ( r > pt_life )
									continue;
								Ptcl emt = null;
								{
									int find_x = m_find_x;
									int find_y = m_find_y;
									// Scans at most 16 slots starting from the m_find_x/m_find_y
									// cursor, wrapping find_y over the single block.
									for ( int j = 4 * 4; j > 0; )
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
											if ( ++find_y >= 1 )
												find_y = 0;
										}
									}
									// The cursor is left at find_x 0 of the block after the last
									// one visited, and with one block that is slot 0 again.
									m_find_x = find_x;
									m_find_y = find_y;
								}
								// All 16 slots are busy, so this particle of the burst is dropped.
								if ( emt == null )
									continue;
								emt.life = pt_life;
								// A negative frame tells P to use r as the first step instead of
								// elapsed_frame.
								emt.frame = -r;
								emt.init_pos = p;
								emt.pos.x = m_rand.GetFloatSymmetry(0.8f);
								emt.pos.y = m_rand.GetFloatSymmetry(0.8f);
								emt.pos.z = 0.0f;
								{
									float rot = m_rand.GetFloatSymmetry( rhyme.rymMath.PI2 );
									rhyme.rymUtil.QuaternionZXY(out emt.rot, rot, 0.0f, 0.0f);
								}
								emt.speed.x = 0.0f;
								emt.speed.y = 1.0f;
								emt.speed.z = 0.0f;
								// Speed starts straight up at (0,1,0) and is tilted about each
								// axis by random angles from GetFloatSymmetry(30 degrees).
								rhyme.rymUtil.RotateZXY(ref emt.speed, m_rand.GetFloatSymmetry(30.0f * rhyme.rymMath.DEG_RAD), m_rand.GetFloatSymmetry(30.0f * rhyme.rymMath.DEG_RAD), m_rand.GetFloatSymmetry(30.0f * rhyme.rymMath.DEG_RAD));
								{
									float size_x = 0.75f + m_rand.GetFloatSymmetry( 1.0f / 8.0f );
									float size_y = 0.75f + m_rand.GetFloatSymmetry( 1.0f / 8.0f );
									emt.scale_x = size_x;
									emt.scale_y = size_y;
								}
								// Bits 0x10000 and 0x20000 of unique select horizontal and
								// vertical UV mirroring in P.
								emt.unique = m_rand.GetUIntMax();
								{
									float sz = m_rand.GetFloatSymmetry(0.2f);
									emt.w0 = 1.0f;
									emt.w1 = 1.2f + sz;
									emt.w2 = 1.0f;
									emt.w3 = 1.2f + sz;
									emt.w4 = 1.0f;
									emt.w5 = 1.0f + sz;
								}
							}
							// 次のフレームの整数を求める
							m_emit_frame += 30.0f;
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

			// With a zero or negative step, particles neither age nor move, but their quads are
			// still rebuilt from the stored frame.
			bool update_frame = elapsed_frame > 0.0f;

			var uv_e = new UnityEngine.Vector2(0.0f, 0.0f);
			var uv_s = new UnityEngine.Vector2(1.0f, 1.0f);
			var uv0 = new UnityEngine.Vector2(0.0f, 0.0f);
			var uv1 = new UnityEngine.Vector2(0.0f, 0.0f);
			var color = m_plug.real_color;
			var cur_vtx_color = new UnityEngine.Color(0.0f, 0.0f, 0.0f, 0.0f);
			m_update_color = true;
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
					// use_count is a local countdown of the live particles left in this block,
					// which lets the loop break early once all of them have been handled.
					for ( int i = 4 * 4 - 1; i >= 0; i-- )
					{
						Ptcl pt = blk.ptcls[i];
						int idx_top_to = idx_top + i * 4;
						if ( pt.frame != float.MaxValue )
						{
							float frame;
							float t;
							float dt;
							if ( update_frame )
							{
								if ( pt.frame >= 0.0f )
								{
									dt = elapsed_frame;
									pt.frame += dt;
								}
								else
								{
									// On the first step of a late particle, frame jumps from -r to
									// r (for example -3 becomes 3), and dt is r regardless of
									// elapsed_frame.
									dt = -pt.frame;
									pt.frame = dt;
								}
								// When the particle has expired, its vertices are cleared with
								// ClearVtx and the slot is returned by resetting frame to
								// float.MaxValue.
								if ( pt.frame > pt.life )
								{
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
								// Speed is in units per 100 frames, so a speed.y of 1 moves 0.01
								// per frame.
								dt *= 1.0f / 100.0f;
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
								float vw, vh, vv;
								{
									float tt = t;
									// The squared life fraction eases the size change in: at t =
									// 0.5, only a quarter of the w0→w1 change is applied.
									tt *= tt;
									vw = pt.w0 + (pt.w1 - pt.w0) * tt;
									vh = pt.w2 + (pt.w3 - pt.w2) * tt;
									vv = pt.w4 + (pt.w5 - pt.w4) * tt;
								}
								scale.x = pt.scale_x * vw;
								scale.y = pt.scale_y * vh;
								{
									float r, g, b;
									float alpha;
									{
										float tt = t;
										// Color follows a ramp over life: (1,1,1) at t 0,
										// (1,0.503,0) at 0.25, grey 0.252 at 0.5, and black at 1.
										// Each segment is linear over its own 0..1 sub-range.
										if ( tt < (1.0f / 4.0f) )
										{
											tt *= 4.0f;
											r = 1.0f;
											g = 1.0f + (0.502935f - 1.0f) * tt;
											b = 1.0f + (0.0f - 1.0f) * tt;
										}
										else
										if ( tt < (2.0f / 4.0f) )
										{
											tt = (tt - (1.0f / 4.0f)) * 4.0f;
											r = 1.0f + (0.252446f - 1.0f) * tt;
											g = (0.502935f + (0.252446f - 0.502935f) * tt);
											b = (0.0f + (0.252446f - 0.0f) * tt);
										}
										else
										{
											tt = (tt - (2.0f / 4.0f)) * 2.0f;
											r = (0.252446f + (0.0f - 0.252446f) * tt);
											g = (0.252446f + (0.0f - 0.252446f) * tt);
											b = (0.252446f + (0.0f - 0.252446f) * tt);
										}
									}
									{
										float tt = t;
										if ( tt < (1.0f / 4.0f) )
										{
											tt *= 4.0f;
											alpha = 1.0f;
										}
										else
										{
											// After the first quarter, alpha falls as 1 minus the
											// square of the remaining fraction, so t = 0.625 gives
											// tt 0.5 and alpha 0.75.
											tt = (tt - (1.0f / 4.0f)) * (1.0f / ( 3.0f / 4.0f ));
											tt *= tt;
											alpha = 1.0f - tt;
										}
									}
									{
										// The ramp color and alpha are multiplied by the plugin's
										// real_color.
										cur_vtx_color.r = color.r * r;
										cur_vtx_color.g = color.g * g;
										cur_vtx_color.b = color.b * b;
										cur_vtx_color.a = color.a * alpha;
									}
								}
							}
							// (3) UV 設定 (使用する頂点情報だけ書き換えれば良い)
							if ( (pt.unique & 0x10000) == 0 )
							{
								// With the bit clear, u runs from 1 at uv0 to 0 at uv1, and with
								// the bit set it runs from 0 to 1, which mirrors the texture per
								// particle. Bit 0x20000 does the same for v.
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
							// (4) 位置の再計算
							if ( is_enable_TRS )
							{
								// When TRS is enabled, the local offset is scaled by scl before
								// t_dummy rotates it.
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
							// (5) ビルボード計算
							base.Rot2VecBB(out dir_bb_h, out dir_bb_v, ref rot);
							// (6) 頂点のセット
							// (6.1) 準備
							zero.x -= loc.x;
							// The loc added above is removed again, so the center passed to
							// SetVtxPos is the rotated offset alone.
							zero.y -= loc.y;
							zero.z -= loc.z;
							{
								// The billboard axes from the particle's own rotation are
								// stretched by the particle scale times scl before SetVtxPos
								// receives them.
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
							SetVtxColor(colors, idx_top_to, ref cur_vtx_color);
							// Once the last live particle of this block has been written, the rest
							// of the block is not scanned.
							if ( --use_count == 0 )
								break;
						}
					}
				}
			}
		}
	}
}
