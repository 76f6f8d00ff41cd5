/*
 * Draws a sprite that grows, fades and spins. While the plug is enabled, EmitPtcl adds one
 * particle every 15 frames into a single 16-slot block. UpdatePtcl ages the particles, frees them
 * after 45 frames and rewrites their quads, which Update then copies into the mesh. With a
 * 45-frame life and a 15-frame interval, three particles overlap at most. Each particle gets two
 * random weights at emit that fix its red and green strength for its whole life.
 */
using UnityEngine;

using rhyme;


namespace eel
{
	internal class EeL_btl_restart_03p1 : rymFXParticle2Base
	{
		/// <summary>
		/// w0 and w1 are the red and green factors, set once at emit. frame uses the same encoding
		/// as the other slots: float.MaxValue means free, a negative value means new, and any other
		/// value is the age in frames.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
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
		const float PTCL_LIFE = 45f;

		/// <summary>
		/// There is one block with 16 slots; its vertices start at 0.
		/// </summary>
		Block[] m_blocks = new Block[1];

		public EeL_btl_restart_03p1() : base( 1 ) {}
		public override void Init()
		{
			// 最大数が存在する
			m_max_ptcl_num = 3;

			// glightEL
			SetTwoColors( new Color( 0f, 0f, 0.064579f, 0f ), 0f, 1f );

			// パーティクルメッシュ初期化
			InitMesh(
				16,
				// 常設カラー
				new Color( 1f, 1f, 0f, 1f ) * m_plug.real_color,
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
								// An emission already more than 45 frames overdue would be dead on
								// arrival, so it is skipped. One 60 frames late is dropped; one 40
								// frames late starts at age 40 and lives 5 more frames.
								if ( f > PTCL_LIFE ) { continue; }

								Ptcl p = null;

								int i = m_find_x;
								int j = m_find_y;
								int cnt = 16;
								// The search starts at the saved cursor. After a hit, the outer
								// loop still resets i and wraps j, so the cursor ends at slot 0 of
								// block 0.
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

								if ( p == null ) { continue; }

								// 初期位置などを設定する
								p.frame = -f;
								p.init_pos = cur_pos;

								// ここから可変処理
								p.pos.x = p.pos.y = p.pos.z = 0f;

								// The red weight is 1 minus GetFloat( 0.2f ). The green weight is
								// 0.252446 scaled by 1 minus GetFloat( 0.5f ).
								p.w0 = ( 1f - m_rand.GetFloat( 0.2f ) );
								p.w1 = ( 0.252446f * ( 1f - m_rand.GetFloat( 0.5f ) ) );
							}
						}

						// Each emission moves the timer 15 frames forward, giving one particle per
						// 15 elapsed frames.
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
			color_V.b = 0f;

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
				// Slots are walked from 15 down. cnt starts at use_count, so the loop ends once
				// every live slot has been handled.
				for ( int i = 15; i >= 0; i-- )
				{
					Ptcl p = blk.ptcls[i];
					if ( p.frame == float.MaxValue ) { continue; }

					// Each slot uses 4 vertices starting at idx_top + 4 * i.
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
							// A new particle takes its catch-up age instead of elapsed_frame.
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
						float r_rad = n * Mathf.PI * 2f;

						// The negative angle gives one full turn over the 45-frame life, in the
						// opposite sense to a positive angle. The UV rotation below uses the same
						// negative angle.
						rymUtil.QuaternionZXY( out qz, -r_rad, 0, 0 );
					}

					{
						float v_s_x, v_s_y;
						float	t = n;
						// Scale grows linearly from 1 to 2. At n = 0.5 (age 22.5) the quad is 168
						// by 156, before plug scale.
						v_s_x = 1 + ( t );
						v_s_y = 1 + ( t );
						v_for_scale.x = 112f * v_s_x;
						v_for_scale.y = 104f * v_s_y;
					}

					{
						float g, b;
						float	t = n;
						g = p.w0;
						b = p.w1;
						// Blue is left at 0. Alpha fades linearly to 0, so at n = 0.5 it is half
						// the plug alpha.
						color_V.r = color.r * g;
						color_V.g = color.g * b;
						color_V.a = color.a * ( 1f - t );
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

						SetVtxUVRot( uvs, index, -r_rad, ref uv1_V, ref uv0_V );
					}
					SetVtxColor( vtcolors, index, ref color_V );

					if ( --cnt == 0 ) { break; }
				}
			}
		}
	}
}
