/*
 * Draws a short-lived glow sprite that spins and pulses. While the plug is enabled, EmitPtcl
 * spends an emit timer that allows one particle every 15 frames and puts it in a free slot of a
 * single 16-slot block. UpdatePtcl then ages each live particle, frees those older than 15 frames
 * and rewrites their quad vertices, UVs and colors. Update must call EmitPtcl before copying
 * m_verts and m_uvs into the mesh, because UpdatePtcl fills those arrays. A new particle is marked
 * by a negative frame that holds how many frames late it was, so its first update starts it at
 * that age.
 */
using UnityEngine;

using rhyme;


namespace eel
{
	internal class EeL_btl_restart_03p0 : rymFXParticle2Base
	{
		/// <summary>
		/// One particle slot. A frame of float.MaxValue marks the slot free, a negative frame marks
		/// a particle emitted this update, and any other value is its age in frames. pos is zeroed
		/// at emit and never changed in this class, so every quad is centred on the same point.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;

			public float frame = float.MaxValue;
		}
		/// <summary>
		/// Groups 16 slots that share one vertex range. idx_top is the first vertex of slot 0, and
		/// use_count is the number of live slots, which lets UpdatePtcl stop scanning early.
		/// </summary>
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
		const float PTCL_LIFE = 15f;

		Block[] m_blocks = new Block[1];

		public EeL_btl_restart_03p0() : base( 0 ) {}
		public override void Init()
		{
			// 最大数が存在する
			m_max_ptcl_num = 1;

			// glightEL
			SetTwoColors( new Color( 0.189824f, 0f, 0f, 0f ), 0f, 2f );

			// パーティクルメッシュ初期化
			InitMesh(
				16,
				// 常設カラー
				new Color( 1f, 1f, 1f, 1f ) * m_plug.real_color,
				// 常設ＵＶ
				new Vector2[] {
					new Vector2(),
					new Vector2(),
					new Vector2(),
					new Vector2(),
				}
			);

			// ブロック初期化
			for ( int i = 0 ; i < 1 ; i++ )
			{
				// Each slot owns 4 vertices, so a block of 16 spans 64 and block i starts at
				// vertex i * 64.
				m_blocks[i] = new Block( i * 64 );
			}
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

					while ( m_emit_frame <= 0f )
					{
						// frame_num に規格化
						float n = self_frame / m_plug.frame_num;
						
						// 発生数
						int num = 1;
						float f = -m_emit_frame;
						for ( ; num > 0 ; --num )
						{
							// パーティクル追加
							{
								// Worked example: 40 frames elapse with 5 left on the timer, so it
								// reaches -35. The emissions at f = 35 and f = 20 are skipped
								// because they would already be past PTCL_LIFE. The one at f = 5
								// is emitted with frame -5.
								if ( f > PTCL_LIFE ) { continue; }

								Ptcl p = null;

								int i = m_find_x;
								int j = m_find_y;
								int cnt = 16;
								// The search starts at the stored cursor. After a hit, the outer
								// loop still resets i to 0 and advances j, so the cursor saved
								// below ends at slot 0 of the next block. With one block, that is
								// slot 0 of block 0 again.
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
									if ( ++j >= 1 ) { j = 0; }
								}
								m_find_x = i;
								m_find_y = j;

								// No slot is free: this emission is dropped, but the timer below
								// still advances.
								if ( p == null ) { continue; }

								// 初期位置などを設定する
								p.frame = -f;
								p.init_pos = cur_pos;

								// ここから可変処理
								p.pos.x = p.pos.y = p.pos.z = 0f;
							}
						}

						// Each emission moves the timer 15 frames forward, so the loop emits once
						// per 15 elapsed frames until the timer is positive again.
						m_emit_frame += 15f;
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

			Vector2	uv1 = new Vector2( -0.125f, -0.125f );
			Vector2	uv0 = new Vector2( 1.125f, 1.125f );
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
				// Slots are walked from 15 down. cnt starts at use_count, and the loop breaks once
				// every live slot, including those freed in this pass, has been visited.
				for ( int i = 15; i >= 0; i-- )
				{
					Ptcl p = blk.ptcls[i];
					if ( p.frame == float.MaxValue ) { continue; }

					// This is the first of the slot's 4 vertices; for example, slot 3 of block 0
					// gives vertex 12.
					int index = blk.idx_top + ( i << 2 );

					float now;
					float n;
					if ( time_is_flowing )
					{
						// 生き残りが描画されることもあるので
						if ( p.frame < 0f )
						{
							// 降りて来た奴
							float s = -p.frame;
							// A new particle takes its catch-up age instead of elapsed_frame, so
							// it is not advanced twice for the same frames.
							now = p.frame = s;
						}
						else
						{
							float t = elapsed_frame;
							now = p.frame += t;
						}

						// 寿命終了
						if ( p.frame > PTCL_LIFE ) 
						{
							// Freeing a particle clears its quad and marks the slot free, keeping
							// use_count and m_active_num equal to the number of live slots.
							ClearVtx( index );							

							p.frame = float.MaxValue;
							--blk.use_count;
							--m_active_num;
							if ( --cnt == 0 ) { break; }
							continue;
						}

						float frame = p.frame;
						n = frame / PTCL_LIFE;
					}
					else
					{
						float frame = p.frame;
						n = frame / PTCL_LIFE;
					}

					{
						// n goes from 0 at emit to 1 at PTCL_LIFE, giving one full turn over the
						// life. At age 7.5, n = 0.5 and the quad is turned by pi; the UVs are
						// later turned by the same angle.
						float r_rad = n * Mathf.PI * 2f;

						rymUtil.QuaternionZXY( out qz, r_rad, 0, 0 );
					}

					{
						float v_s_x, v_s_y;
						float	t = n;
						// Scale rises linearly from 1 to 1.15 at mid-life and falls back to 1. At
						// n = 0.5 the quad is 112 * 1.15 = 128.8 by 104 * 1.15 = 119.6, before
						// plug scale.
						if ( t < 0.5f )
						{
							t *= 2;
							v_s_x = 1 + ( 0.15f * t );
							v_s_y = 1 + ( 0.15f * t );
						}
						else
						{
							t = ( t - 0.5f ) * 2;
							v_s_x = 1.15f + ( -0.15f * t );
							v_s_y = 1.15f + ( -0.15f * t );
						}
						v_for_scale.x = 112f * v_s_x;
						v_for_scale.y = 104f * v_s_y;
					}

					{
						float g, b;
						float	t = n;
						// Green and blue rise over the first 30 % of the life, then fall to 0 at
						// the end. At n = 0.3, green is 0.753425 and blue is 0.502935 of the plug
						// color; red and alpha stay at the plug's values.
						if ( t < 0.3f )
						{
							t *= 10f / 3f;
							g = 0.252446f + ( 0.500979f * t );
							b = 0.127202f + ( 0.375733f * t );
						}
						else
						{
							t = ( t - 0.3f ) * 10f / 7f;
							g = 0.753425f + ( -0.753425f * t );
							b = 0.502935f + ( -0.502935f * t );
						}
						color_V.g = color.g * g;
						color_V.b = color.b * b;
					}

					// uv 
					{
						uv1_V.x = uv1.x;
						uv0_V.x = uv0.x;

						uv1_V.y = uv1.y;
						uv0_V.y = uv0.y;
					}


					if ( is_local )
					{
						vtxpos_l.x = p.pos.x * plug_scale.x;
						vtxpos_l.y = p.pos.y * plug_scale.y;
						vtxpos_l.z = p.pos.z * plug_scale.z;
					}
					else
					{
						vtxpos_l = p.pos;
					}

					// パーティクル自体の回転
					rot_m.GetRotate( out vtxpos_l, ref vtxpos_l );

					// パーティクル自体の回転
					rymUtil.QuaternionMul( ref qz, ref rot );

					vtxpos_l.x += pivot.x;
					vtxpos_l.y += pivot.y;
					vtxpos_l.z += pivot.z;
					// The quad's right and up edge vectors come from qz after QuaternionMul with
					// rot from GetTRS. They are then scaled, so their lengths set the quad size.
					Rot2Vec( out vtxpos_r, out vtxpos_u, ref qz );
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
					{
						float r_rad = n * Mathf.PI * 2f;

						SetVtxUVRot( uvs, index, r_rad, ref uv1_V, ref uv0_V );
					}
					SetVtxColor( vtcolors, index, ref color_V );

					if ( --cnt == 0 ) { break; }
				}
			}
		}
	}
}
