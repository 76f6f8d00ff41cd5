/*
 * Emits a short-lived warning quad every 20 frames for as long as the plug is enabled and the base
 * allows emission, with no emission-count cap. upd_001 claims a free slot among 16, and upd_002
 * ages each live particle, retires it after 20 frames and writes its vertices and colors. Over its
 * life the quad grows from 250 by 62.5 to 300 by 75 and darkens from the plug color to black,
 * fading in over the first 2 frames.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_warning_01p3 : rhyme.rymFXParticle2Base
	{
		// -----------------------------------------------
		public EeL_btl_warning_01p3() : base(4) {}
		// -----------------------------------------------
		private class Ptcl
		{
			public Vector3 pos; // パーティクルのローカル座標
			public Vector3 init_pos;
			public float  frame = float.MaxValue; // パーティクルの年齢
		}

		// -----------------------------------------------
		private class Block
		{
			// !! number of ptcl must be power of 2 !!
			public int use_count; // エミッタが使っている数
			public int idx_top;   // 頂点トップのインデックス
			public Ptcl[] ptcls = new Ptcl[16];

			// コンストラクタ
			public Block(int idx)
			{
				idx_top = idx;
				for ( int i = 0; i < 16; i++ )
				{
					ptcls[i] = new Ptcl();
				}
			}
		}
		private Block[] m_blocks = new Block[1];

		// -----------------------------------------------
		/**
		 * 初期化処理。
		 */
		public override void Init()
		{
			m_max_ptcl_num    = 1;
			// These full-texture corner UVs are set once; no method here rewrites m_uvs, so Update
			// assigns only vertices.
			Vector2[] vec2 = new Vector2[] {
				new Vector2(0, 0),
				new Vector2(1, 0),
				new Vector2(0, 1),
				new Vector2(1, 1),
			};
			this.InitMesh(16,
				new Color(1,1,1,1) * m_plug.real_color,
				vec2);

			for ( int i = 0; i < 1; i++ )
			{
				m_blocks[i] = new Block(i * 64);
			}
		}
		public override void Update( Camera camera, float elapsed_frame )
		{
			this.upd_001(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
		}

		private void upd_001( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float now = cur_frame - m_plug.start;
			bool is_emit = m_plug.IsEnable(cur_frame);

			if ( is_emit && this.CanEmit() )
			{
				// Overshoot carries over. If 25 frames elapse from 0, the timer reaches -25; it
				// skips ot 25 as older than the lifetime, emits at ot 5, and ends at 15.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0 )
				{
					Vector3 init_pos = m_plug.transform.position;
					// ローカル座標にした場合でも、発生時は親座標で生成
					for ( ; m_emit_frame<=0 ; m_emit_frame+=20 )
					{
						float t  = now;
						float et = t/m_plug.frame_num;
						float ot = -m_emit_frame;
						if ( ot > 20f )
						{
							continue;
						}

						// エミット位置のパーティクルを取得
						Ptcl ptcl = null;
						int find_x = m_find_x;
						int find_y = m_find_y;
						// The first pass scans from the saved cursor to slot 15, then a second
						// pass starts from slot 0. Setting a to 0 stops the search after a hit.
						for ( int a=2; a > 0 ; a-- )
						{
							Block blk = m_blocks[find_y];
							for ( ; find_x < 16; find_x++ )
							{
								if ( blk.ptcls[find_x].frame == float.MaxValue )
								{
									ptcl = blk.ptcls[find_x];
									blk.use_count++;

									m_active_num++;
									
									find_x++;
									m_find_x = find_x;
									m_find_y = find_y;
                                    a = 0;
									break;
								}
							}
							find_x = 0;

							find_y++;

							if ( find_y >= 1 )
							{
								find_y = 0;
							}
						}
						m_find_x = find_x;
						m_find_y = find_y;

						// When all 16 slots are live, this emission is dropped.
						if (ptcl == null)
						{
							continue;
						}

						// 値を初期化
						ptcl.frame = -ot;
						ptcl.init_pos = init_pos;
						ptcl.pos.x = ptcl.pos.y = ptcl.pos.z = 0f;
					}
				}
			}

			// This runs even while emission is off, letting live particles age out.
			this.upd_002(elapsed_frame);

		}

		private void upd_002( float elapsed_frame )
		{
			Vector3 trans;
			Vector3 scl;
			Vector3 pos;
			Vector3 vec_x;
			Vector3 vec_y;
			Quaternion qt;
			rymMatrix3x3 mtx;
			bool is_trans = GetTRS( out trans, out qt, out scl, out mtx, out pos, out vec_x, out vec_y);
			bool update_anim = elapsed_frame > 0f;

			Color col = m_plug.real_color;
			Color c;
			m_update_color = true;

			
			Vector3 scale = new Vector3(1, 1, 1);
			Vector3 vec1 = new Vector3(1, 0, 0);
			Vector3 vec2 = new Vector3(0, 1, 0);

			// ローカル変数にキャッシュ。コンパイラが読み出しを省略してくれる
			Vector2[] uvv_arr	= m_uvs;
			Color[]   cc_arr	= m_colors;

			for (int blk_idx=0, blks_length=m_blocks.Length ; blk_idx < blks_length ; blk_idx++)
			{
				Block blk = m_blocks[blk_idx];

				// if there is no emitter, there is no use for subsequent blocks, too.
				if (blk == null)
				{
					break;
				}

				// is there any particles in this block?
				if (blk.use_count <= 0)
				{
					continue;
				}

				// This countdown lets the slot loop end after the last live particle.
				int use_count = blk.use_count;

				{ // アニメ＆ビルボード行列計算
				for ( int i=15; i >= 0 ; i-- )
				{
					Ptcl ptcl = blk.ptcls[i];

					// 有効なパーティクルのみ処理
					if ( ptcl.frame == float.MaxValue )
					{
						continue;
					}

					// Each slot owns four consecutive vertices starting at idx_top + i*4.
					int idx  = blk.idx_top + (i << 2);

					float et; // 正規化経過時間（0～1f）
					{
						float ot;
						if ( update_anim )
						{
							if ( ptcl.frame >= 0f )
							{
								float f = elapsed_frame;
								ot = f;
								ptcl.frame += f;
							}
							else
							{
								float f = -ptcl.frame;
								ot = f;
								ptcl.frame = f;
							}

							// After 20 frames the quad is cleared and the slot is freed for
							// upd_001.
							if ( ptcl.frame > 20 )
							{
								this.ClearVtx(idx);
								ptcl.frame = float.MaxValue;
								blk.use_count--;
								m_active_num--;
								if((use_count=use_count-1) == 0)
								{
									break;
								}
								continue;
							}
							else
							{
								float val = ptcl.frame;
								// et runs from 0 to 1 over the life; frame 10 gives 0.5.
								et = val/20f;
							}

						}
						else
						{
							float val = ptcl.frame;
							et = val/20f;
						}
					}

					{ // ビルボード処理
						// The quad starts from fixed unit x and y axes, which Rot2Vec then turns
						// by the transform matrix mtx.
						vec_x = vec1;
						vec_y = vec2;
					}

					{ // スケール処理
						float func = et;
						float vx;
						// The quad grows 20% over its life: at et 0.5, vx is 1.1, so scale.x is
						// 275 and scale.y is 68.75.
						vx = 1+0.2000000f*func;

						float vy;
						vy = 1+0.2000000f*func;

						scale.x = 250.000000f * vx;
						scale.y = 62.5000000f * vy;
					}
					{ // カラー処理

						float r;
						float g;
						float b;
						{
							float ot_inner = et;
							float func;
							func = ot_inner;
							// RGB falls linearly from the plug color to black, so et 0.5 halves
							// each channel.
							r = 1f - func;
							g = 1f - func;
							b = 1f - func;

						}
						c.r = col.r * r;
						c.g = col.g * g;
						c.b = col.b * b;
						
						float a;
						{
							float et_inner = et;

							// Alpha ramps in over the first tenth of life, which is 2 frames, and
							// then holds.
							if ( et_inner < 0.1000000f )
							{
								et_inner *= 10;
								a = et_inner;
							}
							else
							{
								et_inner = (et_inner - 0.1000000f) * 1.111111f;

								a = 1;
							}
						}
						c.a = col.a * a;
						

					}
					if( is_trans ) // 親の座標変換が要る時
					{
						pos.x = ptcl.pos.x * scl.x;
						pos.y = ptcl.pos.y * scl.y;
						pos.z = ptcl.pos.z * scl.z;
					}
					else
					{
						pos = ptcl.pos;
					}

					mtx.GetRotate(out pos, ref pos);
					this.Rot2Vec(ref vec_x, ref vec_y, ref mtx);
					pos.x	+= trans.x;
					pos.y	+= trans.y;
					pos.z	+= trans.z;
					pos.x	-= trans.x;
					pos.y	-= trans.y;
					pos.z	-= trans.z;

					// The final edge lengths combine the growth scale with the transform scale
					// scl.
					float scl_x	= scale.x * scl.x;
					float scl_y	= scale.y * scl.y;
					vec_x.x		*= scl_x;
					vec_x.y		*= scl_x;
					vec_x.z		*= scl_x;

					vec_y.x		*= scl_y;
					vec_y.y		*= scl_y;
					vec_y.z		*= scl_y;

					this.SetVtxPos( idx, ref pos, ref vec_x, ref vec_y );
					rymFXParticle2Base.SetVtxColor(  cc_arr, idx, ref c);

					// This ends the slot loop once all live particles have been handled.
					if((use_count=use_count-1) == 0)
					{
						break;
					}
				}}
			}
		}
		// -----------------------------------------------
	}
}
