/*
 * Spawns pairs of sprites in a disc around the emit point. They fly outward, shrink, lose green
 * and step through a 4 by 4 texture atlas. EmitPtcl spends an emit timer whose interval widens
 * from 1 to 4 frames over the first fifth of the plug's normalized time. Each particle is stored
 * in one of 48 slots across three 16-slot blocks, with its emit-time position and rotation, random
 * life, size, speed and flip bits. UpdatePtcl ages and moves each live particle, frees it once its
 * own life is exceeded, and writes its quad, UVs and color, which Update copies into the mesh.
 */
using UnityEngine;

using rhyme;


namespace eel
{
	internal class EeL_btl_restart_03p2 : rymFXParticle2Base
	{
		/// <summary>
		/// init_pos and init_rot keep the plug's world position and rotation from the moment of
		/// emit. fv0 is a drift vector fixed at emit, and unique supplies random flip bits. w0 and
		/// w1 are the start and end speed multipliers, and life is the age after which the slot is
		/// freed.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public rymMatrix3x3 init_rot;

			public float life;

			public Vector3 speed;
			public Quaternion rot;
			public float scale_x, scale_y;

			public uint unique;

			public Vector3 fv0;
			public float w0, w1;
			public float frame = float.MaxValue;
		}
		class Block
		{
			public int use_count;
			public int idx_top;

			public Ptcl[] ptcls = new Ptcl[16];

			public Block( int idx )
			{
				idx_top = idx;
				for ( int i = 0 ; i < 16 ; i++ ) { ptcls[i] = new Ptcl(); }
			}
		}
		const int PTCL_NUM = 48;

		/// <summary>
		/// PTCL_NUM / 16 gives 3 blocks. Because each slot uses 4 vertices, their idx_top values
		/// are 0, 64 and 128.
		/// </summary>
		Block[] m_blocks = new Block[PTCL_NUM / 16];

		public EeL_btl_restart_03p2() : base( 2 ) {}

		// 基本形
		static Vector2[] ms_uvs = new Vector2[]
		{
			new Vector2( 0, 0.75f ),
			new Vector2( 0.25f, 0.75f ),
			new Vector2( 0.5f, 0.75f ),
			new Vector2( 0.75f, 0.75f ),
			new Vector2( 0, 0.5f ),
			new Vector2( 0.25f, 0.5f ),
			new Vector2( 0.5f, 0.5f ),
			new Vector2( 0.75f, 0.5f ),
			new Vector2( 0, 0.25f ),
			new Vector2( 0.25f, 0.25f ),
			new Vector2( 0.5f, 0.25f ),
			new Vector2( 0.75f, 0.25f ),
			new Vector2( 0, 0 ),
			new Vector2( 0.25f, 0 ),
			new Vector2( 0.5f, 0 ),
			new Vector2( 0.75f, 0 ),
		};

		public override void Init()
		{
			// 最大数が存在する
			m_max_ptcl_num = PTCL_NUM;

			// パーティクルメッシュ初期化
			InitMesh(
				// 最大個数
				48,
				// 常設カラー
				new Color( 1.0f, 1.0f, 0.0f, 1.0f ) * m_plug.real_color,
				// 常設ＵＶ
				new Vector2[] {
					new Vector2(),
					new Vector2(),
					new Vector2(),
					new Vector2(),
				}
			);

			// ブロック初期化
			for ( int i = 0 ; i < ( PTCL_NUM / 16 ) ; i++ ) { m_blocks[i] = new Block( i * 64 ); }
		}
		public override void Update( Camera camera, float elapsed_frame )
		{
			EmitPtcl( elapsed_frame, m_fx.GetCurFrame(), true );

			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}
		void EmitPtcl(  float elapsed_frame, float cur_frame, bool enable_skip )
		{
			// ワールド－ローカル、自身の開始フレーム
			float self_frame = cur_frame - m_plug.start;
			bool enable = m_plug.IsEnable( cur_frame );

			// パーティクル展開可能
			if ( enable && CanEmit() )
			{
				// 発生フレーム数が nowframe に達するまでの if 文の繰り返し
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0f )
				{
					// 現在の座標
					Vector3 cur_pos = m_plug.transform.position;
					// 現在の回転
					Quaternion cur_rot = m_plug.transform.rotation;
					rymMatrix3x3 cur_rot_m = new rymMatrix3x3();
					cur_rot_m.FromQuaternion( ref cur_rot );
					// 現在のスケール
					Vector3 cur_scale = m_plug.transform.lossyScale;
					// ローカルスケールを利用するために反映せず
					if ( Mathf.Abs( 1f - cur_scale.x ) < 1e-6f && Mathf.Abs( 1f - cur_scale.y ) < 1e-6f && Mathf.Abs( 1f - cur_scale.z ) < 1e-6f ) { cur_scale.x = float.MaxValue; }

					while ( m_emit_frame <= 0f )
					{
						// frame_num に規格化
						float n = self_frame / m_plug.frame_num;
						
						// 発生数
						int num = 2;
						float f = -m_emit_frame;
						for ( ; num > 0 ; --num )
						{
							// パーティクル追加
							{
								// Each particle draws its own life: 32 plus GetFloatSymmetry( 8f
								// ). An emission already older than that life is skipped.
								float life = ( 32f + m_rand.GetFloatSymmetry( 8f ) );
								if ( f > life ) { continue; }

								Ptcl p = null;

								int i = m_find_x;
								int j = m_find_y;
								// The search scans up to 48 slots across the three blocks,
								// wrapping from block 2 to block 0. After a hit, the cursor ends
								// at slot 0 of the block after the one used.
								int cnt = (int)PTCL_NUM;
								while ( cnt > 0 )
								{
									Block blk = m_blocks[j];
									while ( i < 16 )
									{
										// 空きスロットを探す
										if ( blk.ptcls[i].frame == float.MaxValue )
										{
											p = blk.ptcls[i];
											++blk.use_count;
											++m_active_num;

											// 次に探す位置をメンバに保存しておく
											m_find_x = i + 1;
											m_find_y = j;
											cnt = 0;
											break;
										}
										else
										{
											++i;
											--cnt;
										}
									}

									i = 0;
									if ( ++j >= 3 ) { j = 0; }
								}
								m_find_x = i;
								m_find_y = j;

								if ( p == null ) { continue; }

								p.life = life;

								// 初期位置などを設定する
								p.frame = -f;
								p.init_pos = cur_pos;

								p.init_rot = cur_rot_m;
								// fv0 is (0.1, 0.2, 0) turned by the emit-time rotation.
								// UpdatePtcl adds it in growing multiples, which makes the
								// particle drift.
								p.init_rot.GetRotate( out p.fv0, 0.1f, 0.2f, 0f );
								// cur_scale.x holds float.MaxValue when the lossy scale was 1 on
								// every axis. So fv0 is scaled only when the emitter was actually
								// scaled.
								if ( cur_scale.x != float.MaxValue )
								{
									p.fv0.x *= cur_scale.x;
									p.fv0.y *= cur_scale.y;
									p.fv0.z *= cur_scale.z;
								}

								// ここから可変処理
								float xy_rad = m_rand.GetFloat( Mathf.PI * 2 );
								// The start position uses a random angle and a radius of 75 times
								// the square root of a random value, placing the particle in the
								// XY plane. Its outward direction becomes the speed direction.
								float xy_dist = rymUtil.FastSqrt( m_rand.GetFloat() );

								p.pos.x = xy_dist * rymSinCos.Sin( xy_rad ) * 75f;
								p.pos.y = xy_dist * rymSinCos.Cos( xy_rad ) * 75f;
								p.pos.z = 0;

								float z_rad = m_rand.GetFloatSymmetry( Mathf.PI * 2f );
								rymUtil.QuaternionZXY( out p.rot, z_rad, 0, 0 );

								p.speed = p.pos;
								p.speed.Normalize();
								float speed;
								{
									float s;
									float	t = n;
									// The speed factor falls linearly from 1.2 to 0.2 over the
									// first 20 % of the plug's normalized time, then stays at 0.2.
									// For example, n = 0.1 gives 0.7.
									if ( t < 0.2f )
									{
										t *= 5f;
										s = 1.2f - t;
									}
									else
									{
										t = ( t - 0.2f ) * 1.25f;
										s = 0.2f;
									}
									speed = s;
								}
								p.speed.x = p.speed.x * speed;
								p.speed.y = p.speed.y * speed;
								p.speed.z = p.speed.z * speed;

								float s_x, s_y;
								// Width and height share one random offset r, so a particle is 40
								// + r by 50 + r and always 10 units taller than wide.
								float s_r = m_rand.GetFloatSymmetry( 10f );
								s_x = 40f + s_r;
								s_y = 50f + s_r;
								p.scale_x = s_x;
								p.scale_y = s_y;

								p.unique = m_rand.GetUIntMax();

								// frame でアニメーションさせる
								p.w0 = 5f + m_rand.GetFloatSymmetry( 2f );
								p.w1 = 0f;
							}
						}

						float step;
						{
							float sl;
							float	t = n;
							// The emit interval is 1 + 3 * (5n)^2, rising from 1 frame at n = 0 to
							// 4 frames at n = 0.2, then fixed at 4. For example, n = 0.1 gives
							// 1.75. self_frame does not change inside this loop, so every catch-up
							// step in one call uses the same interval.
							if ( t < 0.2f )
							{
								t *= 5f;
								t *= t;
								sl = 1f + 3f * t;
							}
							else
							{
								t = ( t - 0.2f ) * 1.25f;
								sl = 4f;
							}
							step = ( sl >= 1f ) ? sl : 1f;
						}
						m_emit_frame += step;
					}

				}
			}

			// パーティクル更新
			UpdatePtcl( elapsed_frame );
		}
		void UpdatePtcl( float elapsed_frame )
		{
			Vector3 pivot, plug_scale, vtxpos_l, vtxpos_r, vtxpos_u;
			Quaternion rot;
			rymMatrix3x3 rot_m; 
			bool is_local = GetTRS( out pivot, out rot, out plug_scale, out rot_m, out vtxpos_l, out vtxpos_r, out vtxpos_u );

			// フレームが進んでなければずっと消えない
			bool time_is_flowing = elapsed_frame > 0f;

			Vector2	uv1 = new Vector2( 0f, 0f );
			Vector2	uv0 = new Vector2( 1f, 1f );
			Vector2 uv1_V, uv0_V;
			uv1_V = new Vector2();
			uv0_V = new Vector2();

			// 色ワーク
			Color color = m_plug.real_color;

			Color color_V;
			color_V = new Color();

			// glightEL
			m_update_color = true;	// 色を勝手に更新する
			color_V.r = color.r;
			color_V.b = 0f;	// 橙色固定なので 0 を代入しておく
			color_V.a = color.a;

			Quaternion qz;
			qz = new Quaternion();

			Vector3 v_for_scale = new Vector3( 1f, 1f, 1f );


			Vector2[] uvs = m_uvs;
			Color[] vtcolors = m_colors;

			// 描画
			foreach ( Block blk in m_blocks )
			{
				if ( blk == null ) { break; }
				if ( blk.use_count <= 0 ) { continue; }

				// シェーダの値を使えば頂点更新無しで出来るかもだけど
				// 描画だけで手間が取れるのかをしっかりと把握してないので手堅くやる
				int cnt = blk.use_count;
				for ( int i = 15; i >= 0; i-- )
				{
					Ptcl p = blk.ptcls[i];
					if ( p.frame == float.MaxValue ) { continue; }

					int index = blk.idx_top + ( i << 2 );

					float delta;
					float n;
					if ( time_is_flowing )
					{
						// 生き残りが描画されることもあるので
						if ( p.frame < 0f )
						{
							// 降りて来た奴
							float s = -p.frame;
							// A new particle advances by its catch-up age, which is also used as
							// its first movement step.
							delta = p.frame = s;
						}
						else
						{
							float t = elapsed_frame;
							p.frame += t;
							delta = t;
						}

						// 寿命終了
						if ( p.frame > p.life ) 
						{
							ClearVtx( index );							

							p.frame = float.MaxValue;
							--blk.use_count;
							--m_active_num;
							// The particle expires against its own life rather than a shared
							// constant.
							if ( --cnt == 0 ) { break; }
							continue;
						}

						float frame = p.frame;
						n = frame / p.life;

						// 移動
						{
							// The speed multiplier eases from w0 to w1 by n squared. At n = 0.5
							// with w0 = 5 it is 3.75, so a particle with speed factor 0.7 moves
							// 2.625 units per elapsed frame along its outward direction.
							float xy_speed = p.w0 + ( p.w1 - p.w0 ) * n * n;
							float	t = xy_speed * delta;

							p.pos.x += p.speed.x * t;
							p.pos.y += p.speed.y * t;
							p.pos.z += p.speed.z * t;
						}
					}
					else
					{
						float frame = p.frame;
						n = frame / p.life;
					}

					// Only the particle's own random Z rotation is used; rot from GetTRS is not
					// combined in here.
					qz = p.rot;

					// スケールアニメ
					{
						float s_x, s_y;
						float	t = n;
						// t = n * (2 - n) eases from 0 to 1, so scale goes from 1.2 down to 1.0.
						// At n = 0.5, t = 0.75 and the scale is 1.05.
						t = -t * ( t - 2 );	// ( t - 1 )(t - 1) - 1
						s_x = 1.2f + -0.2f * t;
						s_y = 1.2f + -0.2f * t;
						v_for_scale.x = p.scale_x * s_x;
						v_for_scale.y = p.scale_y * s_y;
					}

					// 色アニメ
					{
						float g;
						float	t = n;
						t = -t * ( t - 2 );	// ( t - 1 )(t - 1) - 1
						// With the same ease, green falls from 0.502935 to 0 of the plug green; at
						// n = 0.5 it is about 0.126.
						g = 0.502935f + -0.502935f * t;
						color_V.g = color.g * g;
					}

					// 乱数で uv を 反転
					if ( ( p.unique & 0x00010000 ) == 0 )
					{
						// Bits 16 and 17 of unique choose a horizontal and a vertical mirror for
						// each particle. A clear bit swaps the ends here, so the cell formulas
						// below produce a reversed range.
						uv0_V.x = uv1.x;
						uv1_V.x = uv0.x;
					}
					else
					{
						uv0_V.x = uv0.x;
						uv1_V.x = uv1.x;
					}
					// 乱数で uv を 反転
					if ( ( p.unique & 0x00020000 ) == 0 )
					{
						uv0_V.y = uv1.y;
						uv1_V.y = uv0.y;
					}
					else
					{
						uv0_V.y = uv0.y;
						uv1_V.y = uv1.y;
					}

					// ms_uvs holds the lower-left corners of 0.25-wide atlas cells, top row first.
					// n from 0 to 1 steps through cells 0 to 15 in order, and the 15.999 factor
					// keeps n = 1 at cell 15. For example, n = 0.5 gives cell 7, corner (0.75,
					// 0.5).
					uint uv_idx = (uint)( ( 16 - 0.001f ) * n );	// 16 パターンのインデックス

					// uv 指定
					if ( ( p.unique & 0x00010000 ) == 0 )
					{
						// Mirrored case: uv1 becomes the cell's right edge and uv0 its left. For a
						// cell at x 0.25, the range is 0.5 down to 0.25.
						uv1_V.x = uv1_V.x - ( 1f - ms_uvs[uv_idx].x ) + 2 * 0.125f;
						uv0_V.x = uv1_V.x - 2 * 0.125f;
					}
					else
					{
						// Not mirrored: uv1 is the cell's left edge and uv0 is 0.25 further right.
						uv1_V.x = uv1_V.x + ms_uvs[uv_idx].x;
						uv0_V.x = uv1_V.x + 2 * 0.125f;
					}
					// uv 指定
					if ( ( p.unique & 0x00020000 ) == 0 )
					{
						uv1_V.y = uv1_V.y - ( 1f - ms_uvs[uv_idx].y ) + 2 * 0.125f;
						uv0_V.y = uv1_V.y - 2 * 0.125f;
					}
					else
					{
						uv1_V.y = uv1_V.y + ms_uvs[uv_idx].y;
						uv0_V.y = uv1_V.y + 2 * 0.125f;
					}

					// 頂点情報更新
					// 位置
					if ( is_local )
					{
						// The local offset, scaled by plug scale in local mode, is turned by the
						// emit-time rotation and moved to the emit-time position. So later plug
						// movement does not drag live particles.
						vtxpos_l.x = p.pos.x * plug_scale.x;
						vtxpos_l.y = p.pos.y * plug_scale.y;
						vtxpos_l.z = p.pos.z * plug_scale.z;
					}
					else
					{
						vtxpos_l = p.pos;
					}

					// exモデル用　初期回転
					p.init_rot.GetRotate( out vtxpos_l, ref vtxpos_l );

					// exモデル用　初期移動
					vtxpos_l.x += p.init_pos.x;
					vtxpos_l.y += p.init_pos.y;
					vtxpos_l.z += p.init_pos.z;

					// 寿命減衰
					{
						float t = p.frame;
						// Drift starts after the first frame. The offset is fv0 times t(t+1)/2,
						// where t is the number of frames past 1. Frame 5 gives 4 * 5 / 2 = 10
						// times fv0, so the offset grows roughly with the square of age.
						if ( 1f <= t )
						{
							t -= 1f;
							float	this_t = t * 0.5f * ( t + 1f );

							// 初期加速計算
							// このフレームの分を追加
							vtxpos_l.x += this_t * p.fv0.x;
							vtxpos_l.y += this_t * p.fv0.y;
							vtxpos_l.z += this_t * p.fv0.z;
						}
					}

					Rot2Vec( out vtxpos_r, out vtxpos_u, ref qz );
					// The position is made relative to pivot before SetVtxPos writes the quad.
					vtxpos_l.x -= pivot.x;
					vtxpos_l.y -= pivot.y;
					vtxpos_l.z -= pivot.z;
						
					// スケール
					{
						float sx = v_for_scale.x * plug_scale.x;
						float sy = v_for_scale.y * plug_scale.y;
						vtxpos_r.x *= sx;
						vtxpos_r.y *= sx;
						vtxpos_r.z *= sx;
						vtxpos_u.x *= sy;
						vtxpos_u.y *= sy;
						vtxpos_u.z *= sy;
					}

					// 更新
					SetVtxPos( index, ref vtxpos_l, ref vtxpos_r, ref vtxpos_u );
					SetVtxUV( uvs, index, ref uv1_V, ref uv0_V );
					SetVtxColor( vtcolors, index, ref color_V );

					if ( --cnt == 0 ) { break; }
				}
			}
		}
	}
}
